// Stand-in for the instrument's FPGA card and its Linux driver, which these machines lack. It keeps
// a register file, the serial-flash engine that N25Q128FlashController drives (the flash is kept in
// a file), the test-pattern RAM, the front-panel button (pressed by writing the press time in ms
// to register 0x21) and rings of peak and spectrum frames, one per laser sweep at the period that
// the laser registers hold. The test-pattern RAM stands in for the optical signal: spectrum frames
// carry its samples, peak frames carry its peaks, and the reference channels carry the AFPI comb
// and the FBG peak that the calibration and laser registers describe.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using LanraTix.Hyperion.Extensions;
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Device
{
    public unsafe class LinuxDeviceDriver : IDeviceDriver
    {
        public const string FlashFileVariable = "HYPERION_FLASH";
        public const string FlashFileDefault = "/var/tmp/hyperion-flash.bin";
        public const uint FpgaVersionValue = 0x0B000000; // 11.0.0.0, a user image
        const uint ButtonPressedTime = RegisterAddress.ButtonPressedTime;
        const int FlashSizeInBytes = 256 * 65536;
        const int RamChannelWords = 32768, RamSamplesPerChannel = 20000, RamChannels = 4;
        const int HeaderSizeInBytes = 128, ReferenceChannels = 4, ReferenceBlockInBytes = 1024;
        const int PeakBufferSizeInBytes = 65536, PeakBufferCount = 512;
        const int SpectrumBufferSizeInBytes = 1310720, SpectrumBufferCount = 32;

        readonly bool _enableGpio;
        readonly object _lock = new object();
        readonly object _signal = new object();
        readonly object _peakLock = new object();
        readonly object _spectrumLock = new object();
        readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>
        {
            { RegisterAddress.SystemConfiguration, 0x01000001 }, // model code 1, sweeping
            { 0x43, 20000 }, { 0x45, 500 },                      // samples per scan, half the sweep period in us
            { 0x180, 0x34 },                                     // control mode both, AFPI reference 1, FBG reference 0
            { 0x183, 12000 }, { 0x186, 16000 }, { 0x188, (55u << 16) | 99 },
            { 0x1B0, 49664 }, { 0x1B1, 419430 }, { 0x1B2, 813694976 }, { 0x1B3, 5424 },
            { Registers.TS, 0x03200320 },                        // 25 C on both sensors
            { RegisterAddress.HardwareNotifications, 0x36 },
            { RegisterAddress.FullSpectrumEnabledMegablocks, 0x1F }, { RegisterAddress.PeakEnabledMegablocks, 0x3F },
        };
        readonly byte[] _flash = new byte[FlashSizeInBytes];
        readonly string _flashFileName;
        readonly List<byte> _flashCommand = new List<byte>();
        byte[] _flashResponse = new byte[0];
        int _flashResponseIndex;
        readonly ushort[] _ram = new ushort[RamChannels * RamChannelWords];
        uint _ramAddress;
        readonly Queue<int> _buttonPresses = new Queue<int>();
        readonly int _dutChannelCount, _peaksPerDutChannel;

        readonly Stopwatch _clock = Stopwatch.StartNew();
        long _sweep, _sweepTicks, _peakSerial, _spectrumSerial, _lastPeakSerial = -1;
        int _version, _ramVersion, _cancelGeneration;
        bool _closed;
        readonly IntPtr[] _peakBuffers = new IntPtr[PeakBufferCount];
        readonly int[] _peakBufferVersions = new int[PeakBufferCount];
        readonly IntPtr[] _spectrumBuffers = new IntPtr[SpectrumBufferCount];
        readonly int[] _spectrumBufferVersions = new int[SpectrumBufferCount];
        List<double>[] _ramPeaks;
        int _ramPeaksVersion = -1;

        LinuxDeviceDriver(bool enableGpio)
        {
            _enableGpio = enableGpio;
            _flashFileName = Environment.GetEnvironmentVariable(FlashFileVariable) ?? FlashFileDefault;
            for (int i = 0; i < _flash.Length; i++)
                _flash[i] = 0xFF;
            if (File.Exists(_flashFileName))
                using (var file = File.OpenRead(_flashFileName))
                    file.Read(_flash, 0, _flash.Length);
            for (int i = 0; i < PeakBufferCount; i++)
            {
                _peakBuffers[i] = Marshal.AllocHGlobal(PeakBufferSizeInBytes);
                _peakBufferVersions[i] = -1;
            }
            for (int i = 0; i < SpectrumBufferCount; i++)
            {
                _spectrumBuffers[i] = Marshal.AllocHGlobal(SpectrumBufferSizeInBytes);
                _spectrumBufferVersions[i] = -1;
            }
            // The card lays out its frames for the layout that the startup configuration holds.
            _dutChannelCount = StartupSetting("DutChannelCount", 16, 1, 16);
            _peaksPerDutChannel = StartupSetting("MaximumPeaksPerDutChannel", 256, 64, 256);
        }

        public static LinuxDeviceDriver Create(bool a_EnableGpio)
        {
            return new LinuxDeviceDriver(a_EnableGpio);
        }

        int StartupSetting(string key, int defaultValue, int minimum, int maximum)
        {
            try
            {
                var sector = new byte[65536];
                Array.Copy(_flash, FlashSectorMap.StartupConfiguration * sector.Length, sector, 0, sector.Length);
                var value = BitConverter.ToInt32(InstrumentConfiguration.CreateFromBytes(sector.Decompress()).GetInstrumentSetting(key), 0);
                return Math.Max(minimum, Math.Min(maximum, value));
            }
            catch
            {
                return defaultValue;
            }
        }

        #region Registers

        public uint ReadRegister(uint address, bool readFromHardware = false)
        {
            lock (_lock)
            {
                switch (address)
                {
                    case RegisterAddress.FpgaVersion: return FpgaVersionValue;
                    case Registers.ExtTransactionDone: return 0;
                    case Registers.ExtResponse: return _flashResponseIndex < _flashResponse.Length ? _flashResponse[_flashResponseIndex++] : 0xFFu;
                    case RegisterAddress.TestPatternRamData: return _ram[_ramAddress % _ram.Length];
                    case RegisterAddress.LaserControlStatus: return (uint)LaserStatus();
                    case RegisterAddress.LaserControlIsReadyCountMSB:
                    case RegisterAddress.CalibrationIsReadyCountMSB: return (uint)CurrentSweep();
                    case RegisterAddress.SpectrumDmaBufferCount: return SpectrumBufferCount;
                    case RegisterAddress.SpectrumDmaBufferSizeInBytes: return SpectrumBufferSizeInBytes;
                    case RegisterAddress.PeakDmaBufferCount: return PeakBufferCount;
                    case RegisterAddress.PeakDmaBufferSizeInBytes: return PeakBufferSizeInBytes;
                }
                return Register(address);
            }
        }

        public void WriteRegister(uint address, uint value)
        {
            int? press = null;
            lock (_lock)
            {
                _version++;
                switch (address)
                {
                    case RegisterAddress.FpgaVersion: return;
                    case Registers.ExtEnable: _flashCommand.Clear(); return;
                    case Registers.ExtLength: _flashCommand.AddRange(BitConverter.GetBytes(value)); return;
                    case Registers.ExtInitiateTransaction: ExecuteFlashTransaction(); return;
                    case Registers.ExtResponseData: _flashResponseIndex = 0; return;
                    case RegisterAddress.TestPatternRamAddress: _ramAddress = value; return;
                    case RegisterAddress.TestPatternRamData: _ram[_ramAddress % _ram.Length] = (ushort)value; _ramVersion++; return;
                    case RegisterAddress.SystemConfiguration:
                        // Bit 8 restarts the DMA rings and the serial numbers, and clears itself.
                        if ((value & 0x100) != 0)
                        {
                            value &= ~0x100u;
                            _sweep = _peakSerial = _spectrumSerial = 0;
                            _lastPeakSerial = -1;
                            _sweepTicks = _clock.ElapsedTicks;
                        }
                        break;
                    case ButtonPressedTime:
                        if (_enableGpio)
                            press = (int)value;
                        break;
                }
                _registers[address] = value;
            }
            if (press.HasValue)
            {
                lock (_signal)
                {
                    _buttonPresses.Enqueue(press.Value);
                    Monitor.PulseAll(_signal);
                }
            }
        }

        uint Register(uint address)
        {
            uint value;
            return _registers.TryGetValue(address, out value) ? value : 0;
        }

        LaserControlStatus LaserStatus()
        {
            var status = LaserControlStatus.NotReady;
            if ((Register(RegisterAddress.SystemConfiguration) & 1) != 0)
            {
                status |= LaserControlStatus.RampIsEnabled;
                if ((Register(RegisterAddress.LaserControlChannelSelect) & 0x30) != 0)
                    status |= LaserControlStatus.LaserIsReady | LaserControlStatus.BiasIsReady | LaserControlStatus.ScanIsReady | LaserControlStatus.CalibrationIsReady;
            }
            return status;
        }

        #endregion

        #region Serial flash

        /// <summary>
        /// The queued bytes are the opcode, a 24-bit address (most significant byte first) and the
        /// data; ExtTransactionSize says how many of them make the transaction.
        /// </summary>
        void ExecuteFlashTransaction()
        {
            int size = Math.Min((int)Register(Registers.ExtTransactionSize), _flashCommand.Count);
            int responseLength = (int)Register(Registers.ExtTransactionResponseLength);
            byte opcode = size > 0 ? _flashCommand[0] : (byte)0;
            int address = size >= 4 ? ((_flashCommand[1] << 16) | (_flashCommand[2] << 8) | _flashCommand[3]) % FlashSizeInBytes : 0;
            _flashResponse = new byte[0];
            switch (opcode)
            {
                case 0x03: // read
                    _flashResponse = new byte[responseLength];
                    for (int i = 0; i < responseLength; i++)
                        _flashResponse[i] = _flash[(address + i) % FlashSizeInBytes];
                    break;
                // The data goes to consecutive addresses however far it runs. A serial NOR flash
                // instead wraps a page program at the end of its 256-byte page.
                case 0x02: // page program: bits can only be cleared
                    for (int i = 4; i < size; i++)
                        _flash[address + i - 4] &= _flashCommand[i];
                    SaveFlash(address, size - 4);
                    break;
                case 0xD8: // sector erase
                    address -= address % 65536;
                    for (int i = 0; i < 65536; i++)
                        _flash[address + i] = 0xFF;
                    SaveFlash(address, 65536);
                    break;
                case 0xC7: // bulk erase
                    for (int i = 0; i < FlashSizeInBytes; i++)
                        _flash[i] = 0xFF;
                    SaveFlash(0, FlashSizeInBytes);
                    break;
                // This is a fixed value, because every program and erase here finishes within the
                // call. A real flash reports busy while one runs, so polling this status here
                // never waits.
                case 0x70: // flag status: the program/erase controller is ready
                    _flashResponse = new byte[] { 0x80 };
                    break;
            }
            _flashResponseIndex = 0;
        }

        void SaveFlash(int offset, int count)
        {
            using (var file = new FileStream(_flashFileName, FileMode.OpenOrCreate, FileAccess.Write))
            {
                if (file.Length < FlashSizeInBytes)
                {
                    file.Position = 0;
                    file.Write(_flash, 0, FlashSizeInBytes);
                }
                else
                {
                    file.Position = offset;
                    file.Write(_flash, offset, Math.Min(count, FlashSizeInBytes - offset));
                }
            }
        }

        #endregion

        #region Waits

        long PeriodTicks()
        {
            long microseconds = Math.Max(1, 2 * (long)Register(RegisterAddress.RampDacStepCount));
            return Math.Max(1, microseconds * Stopwatch.Frequency / 1000000);
        }

        long CurrentSweep()
        {
            long now = _clock.ElapsedTicks, period = PeriodTicks();
            long sweeps = (now - _sweepTicks) / period;
            _sweep += sweeps;
            _sweepTicks += sweeps * period;
            return _sweep;
        }

        /// <summary>
        /// Waits until the sweep has passed; returns early when pending reads are cancelled or the
        /// driver is closed.
        /// </summary>
        void WaitForSweep(long sweep, int generation)
        {
            while (true)
            {
                long remainingTicks;
                lock (_lock)
                {
                    if (CurrentSweep() >= sweep)
                        return;
                    remainingTicks = _sweepTicks + (sweep - _sweep) * PeriodTicks() - _clock.ElapsedTicks;
                }
                lock (_signal)
                {
                    if (generation != _cancelGeneration || _closed)
                        return;
                    Monitor.Wait(_signal, (int)Math.Max(1, Math.Min(1000, remainingTicks * 1000 / Stopwatch.Frequency)));
                }
            }
        }

        public int GetNextButtonRelease()
        {
            lock (_signal)
            {
                int generation = _cancelGeneration;
                while (_buttonPresses.Count == 0)
                {
                    if (generation != _cancelGeneration || _closed)
                        return 0;
                    Monitor.Wait(_signal);
                }
                return _buttonPresses.Dequeue();
            }
        }

        public void CancelPendingReads()
        {
            lock (_signal)
            {
                _cancelGeneration++;
                Monitor.PulseAll(_signal);
            }
        }

        /// <summary>
        /// Stops the pacing and wakes every wait. The rings stay allocated, as readers may still
        /// hold pointers into them.
        /// </summary>
        public void Close()
        {
            lock (_signal)
            {
                _closed = true;
                Monitor.PulseAll(_signal);
            }
        }

        #endregion

        #region Frames

        public int PeakDmaBufferSizeInBytes { get { return PeakBufferSizeInBytes; } }
        public int PeakDmaBufferCount { get { return PeakBufferCount; } }
        public int SpectrumDmaBufferSizeInBytes { get { return SpectrumBufferSizeInBytes; } }
        public int SpectrumDmaBufferCount { get { return SpectrumBufferCount; } }

        public Version GetDeviceDriverVersion()
        {
            return new Version(1, 0, 0, 0);
        }

        /// <summary>
        /// Frame s of the consecutive peak frames (0 first, after a restart of the rings), in buffer
        /// s &amp; (count - 1), once sweep s has passed.
        /// </summary>
        public IntPtr GetNextPeakDataPointer()
        {
            lock (_peakLock)
            {
                long serial;
                lock (_lock)
                    serial = _peakSerial++;
                WaitForSweep(serial, _cancelGeneration);
                var buffer = _peakBuffers[serial & (PeakBufferCount - 1)];
                lock (_lock)
                {
                    RenderPeakFrame(buffer, (int)(serial & (PeakBufferCount - 1)), serial);
                    _lastPeakSerial = serial;
                }
                return buffer;
            }
        }

        /// <summary>
        /// The spectrum of the last finished sweep, once that sweep is newer than the last spectrum.
        /// </summary>
        public IntPtr GetNextFullSpectrumDataPointer()
        {
            lock (_spectrumLock)
            {
                long serial;
                lock (_lock)
                    serial = CurrentSweep() - 1;
                if (serial <= _spectrumSerial)
                {
                    WaitForSweep(_spectrumSerial + 2, _cancelGeneration);
                    lock (_lock)
                        serial = Math.Max(CurrentSweep() - 1, _spectrumSerial + 1);
                }
                _spectrumSerial = serial;
                // The peak frame of the same sweep goes out first, so that the two match by serial
                // number; the wait is short, as nothing may be reading the peak frames.
                for (int wait = 0; wait < 50 && Interlocked.Read(ref _lastPeakSerial) < serial; wait++)
                    Thread.Sleep(1);
                var buffer = _spectrumBuffers[serial & (SpectrumBufferCount - 1)];
                lock (_lock)
                    RenderSpectrumFrame(buffer, (int)(serial & (SpectrumBufferCount - 1)), serial);
                return buffer;
            }
        }

        void WriteHeader(byte* frame, long serial, int channelCount)
        {
            *(ushort*)frame = HeaderSizeInBytes;
            frame[2] = 0;
            frame[3] = 1;
            *(ulong*)(frame + 4) = (ulong)serial;
            *(ulong*)(frame + 12) = (ulong)((DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks * 100);
            frame[20] = (byte)channelCount;
            var status = LaserStatus();
            frame[21] = (byte)((status & LaserControlStatus.IsReady) == LaserControlStatus.IsReady ? DataHeaderOpticalStatus.Ready : 0);
        }

        int SamplesPerScan
        {
            get { return (int)Math.Max(1, Math.Min(Register(RegisterAddress.AdcMaxSampleCount), (SpectrumBufferSizeInBytes - HeaderSizeInBytes) / (16 * 2))); }
        }

        int SpectrumBlocks
        {
            get { return (_dutChannelCount + 3) / 4; }
        }

        /// <summary>
        /// Blocks of four DUT channels, samples interleaved within a block; every block carries the
        /// four RAM channels, resampled to the samples per scan.
        /// </summary>
        void RenderSpectrumFrame(IntPtr buffer, int index, long serial)
        {
            var frame = (byte*)buffer;
            int samples = SamplesPerScan, version = _ramVersion * 65536 + samples;
            WriteHeader(frame, serial, 4 * SpectrumBlocks);
            *(int*)(frame + RawFullSpectrumDataController.FullSpectrumSamplesPerChannelOffsetInBytes) = samples;
            *(int*)(frame + RawFullSpectrumDataController.FullSpectrumSelectedDutOffsetInBytes) = 0;
            if (_spectrumBufferVersions[index] == version)
                return;
            var data = (ushort*)(frame + HeaderSizeInBytes);
            for (int block = 0; block < SpectrumBlocks; block++)
                for (int i = 0; i < samples; i++)
                {
                    int j = (int)((long)i * RamSamplesPerChannel / samples);
                    for (int channel = 0; channel < RamChannels; channel++)
                        *data++ = _ram[channel * RamChannelWords + j];
                }
            _spectrumBufferVersions[index] = version;
        }

        /// <summary>
        /// The peak layout that RawPeakDataController reads: per-channel counts from byte 64, then
        /// the count region (four reference blocks, then one block per DUT channel) and the
        /// frequency region laid out alike. Counts are 16.16 fixed point; frequencies are 2^22 per THz.
        /// </summary>
        void RenderPeakFrame(IntPtr buffer, int index, long serial)
        {
            var frame = (byte*)buffer;
            WriteHeader(frame, serial, ReferenceChannels + _dutChannelCount);
            if (_peakBufferVersions[index] == _version)
                return;
            int dutBlockInBytes = _peaksPerDutChannel * 4;
            int countRegionInBytes = ReferenceChannels * ReferenceBlockInBytes + Math.Max(_dutChannelCount, 4) * dutBlockInBytes;
            var counts = frame + HeaderSizeInBytes;
            var frequencies = counts + countRegionInBytes;
            for (var p = counts; p < frequencies + countRegionInBytes; p++)
                *p = 0;
            for (int channel = 0; channel < 20; channel++)
                ((ushort*)(frame + 64))[channel] = 0;

            double samples = SamplesPerScan;
            double grating = Register(0x183) & 0xFFFF, span = Register(0x186) & 0xFFFF;
            int left = (int)(Register(0x188) & 0xFFFF), right = (int)(Register(0x188) >> 16);
            double fsr = Register(0x1B1), prime = Register(0x1B2);
            int intervals = Math.Max(1, left + right - 1);
            if (span <= 0)
                span = samples * 0.8;
            Func<double, double> frequencyAt = count => prime - (count - grating) * fsr * intervals / span;

            var selection = Register(RegisterAddress.LaserControlChannelSelect);
            int afpiChannel = (int)(selection >> 2) & 3, fbgChannel = (int)selection & 3;
            var comb = new List<double>();
            for (int n = -left; n < right; n++)
            {
                var count = grating + n * span / intervals;
                if (count >= 0 && count < samples)
                    comb.Add(count);
            }
            if (fbgChannel != afpiChannel)
            {
                double temperature = (short)((Register(Registers.TS) & 0xFFFF) << 2) / 4 * 0.03125;
                double fbg = Register(0x1B0) / 256.0 * 4194304.0 - Register(0x1B3) * temperature;
                WriteChannel(frame, fbgChannel, counts + fbgChannel * ReferenceBlockInBytes, frequencies + fbgChannel * ReferenceBlockInBytes, 256,
                             new List<double> { grating + (prime - fbg) * span / (fsr * intervals) }, frequencyAt);
            }
            WriteChannel(frame, afpiChannel, counts + afpiChannel * ReferenceBlockInBytes, frequencies + afpiChannel * ReferenceBlockInBytes, 256, comb, frequencyAt);

            var ramPeaks = RamPeaks();
            for (int dut = 0; dut < _dutChannelCount; dut++)
            {
                var peaks = ramPeaks[dut % RamChannels].ConvertAll(c => c * samples / RamSamplesPerChannel);
                int offset = ReferenceChannels * ReferenceBlockInBytes + dut * dutBlockInBytes;
                WriteChannel(frame, ReferenceChannels + dut, counts + offset, frequencies + offset, _peaksPerDutChannel, peaks, frequencyAt);
            }
            _peakBufferVersions[index] = _version;
        }

        static void WriteChannel(byte* frame, int channel, byte* counts, byte* frequencies, int capacity, List<double> peaks, Func<double, double> frequencyAt)
        {
            int n = 0;
            foreach (var count in peaks)
            {
                var frequency = frequencyAt(count);
                if (n == capacity || count < 0 || frequency <= 0 || frequency >= uint.MaxValue)
                    continue;
                ((uint*)counts)[n] = (uint)(count * 65536);
                ((uint*)frequencies)[n] = (uint)frequency;
                n++;
            }
            ((ushort*)(frame + 64))[channel] = (ushort)n;
        }

        /// <summary>
        /// The peaks of each RAM channel, in samples: local maxima that rise above half of the
        /// channel's range, placed between samples by a parabola through three points.
        /// </summary>
        List<double>[] RamPeaks()
        {
            if (_ramPeaksVersion == _ramVersion)
                return _ramPeaks;
            _ramPeaks = new List<double>[RamChannels];
            for (int channel = 0; channel < RamChannels; channel++)
            {
                var peaks = _ramPeaks[channel] = new List<double>();
                int start = channel * RamChannelWords;
                int low = int.MaxValue, high = int.MinValue;
                for (int i = 0; i < RamSamplesPerChannel; i++)
                {
                    low = Math.Min(low, _ram[start + i]);
                    high = Math.Max(high, _ram[start + i]);
                }
                if (high == low)
                    continue;
                double threshold = low + (high - low) / 2.0;
                for (int i = 1; i < RamSamplesPerChannel - 1; i++)
                {
                    double before = _ram[start + i - 1], value = _ram[start + i], after = _ram[start + i + 1];
                    if (value >= threshold && value > before && value >= after)
                    {
                        double curvature = before - 2 * value + after;
                        peaks.Add(i + (curvature != 0 ? (before - after) / (2 * curvature) : 0));
                    }
                }
            }
            _ramPeaksVersion = _ramVersion;
            return _ramPeaks;
        }

        #endregion
    }
}
