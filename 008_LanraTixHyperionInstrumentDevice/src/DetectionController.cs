/*
 * Keeps each detection setting in its own array, which the setters validate and store before
 * WriteToHardware converts it through LaserController into counts and register fields, while the
 * Get…InCounts methods read those registers back. The constructor first writes the megablock
 * enable masks, then hooks the laser's span and speed events and writes every register once. Peak
 * offsets are stored as nanosecond delays plus boundaries in percent of the scan;
 * SetPeakOffsetsInNanoseconds raises PeakOffsetChanged, while InitializePeakOffsets loads the same
 * state without raising it. One lock serializes register writes and guards reads of the delay and
 * boundary pair.
 */
using System;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Holds the peak detection settings of the card and writes them to its detection registers.
    /// Two index spaces meet here: the detection parameters are per hardware channel (0 to 19, the
    /// four reference channels first), while the channel delays and peak offsets are per DUT
    /// channel (0 to UserDutChannelCount - 1). Lengths are kept in picometers and written in counts
    /// of the current scan, so they are written again whenever the scan span or speed changes.
    /// </summary>
    public class DetectionController
    {
        public const int ReferenceChannelCount = 4;
        public const int HardwareChannelCount = 20;
        internal const ushort FilterLengthInPicometersMinimum = 1;
        internal const ushort FilterLengthInPicometersMaximum = 2048;
        /// <summary>
        /// These are limits in percent; the count value derived from them is clamped again to the
        /// 25-bit field when written, so a large percent can saturate there.
        /// </summary>
        internal const int ThresholdLevelPercentMinimum = -16777215;
        internal const int ThresholdLevelPercentMaximum = 16777214;
        internal const double InternalCountCorrectionMinimum = -100.0;
        internal const double InternalCountCorrectionMaximum = 100.0;
        /// <summary>
        /// One million nanoseconds, which caps both channel delays and peak offset delays.
        /// </summary>
        internal const uint DutChannelDelayInNanosecondsMaximum = 1000 * 1000;
        /// <summary>
        /// Samples per scan at 1 Hz, the speed at which the base count corrections hold.
        /// </summary>
        private const double _SamplesPerScanAt1Hz = 32768;
        /// <summary>
        /// A signed 25-bit field holds -16777216 to 16777215.
        /// </summary>
        private const int _ThresholdBits = 25;

        // The defaults are the "0.25 nm Peak" preset (DetectionSettingController.DefaultDetectionSettingId).
        internal static readonly ushort[] BoxcarFilterLengthInPicometersDefaults = Enumerable.Repeat((ushort)250, HardwareChannelCount).ToArray();
        internal static readonly ushort[] DifferenceFilterLengthInPicometersDefaults = Enumerable.Repeat((ushort)250, HardwareChannelCount).ToArray();
        internal static readonly ushort[] LockoutPeriodInPicometersDefaults = Enumerable.Repeat((ushort)0, HardwareChannelCount).ToArray();
        internal static readonly ushort[] NtvPeriodInPicometersDefaults = Enumerable.Repeat((ushort)10000, HardwareChannelCount).ToArray();
        internal static readonly int[] ThresholdLevelPercentDefaults = Enumerable.Repeat(1000, HardwareChannelCount).ToArray();
        internal static readonly DetectionMode[] DetectionModeDefaults = Enumerable.Repeat(DetectionMode.Peak, HardwareChannelCount).ToArray();
        internal static readonly uint[] DutChannelDelayInNanoSecondsDefaults = new uint[16];

        private IDeviceDriver _deviceDriver;
        private LaserController _laserController;
        private readonly object _lock = new object();

        /// <summary>
        /// Each instance clones the static defaults, so a setter never alters the shared arrays.
        /// </summary>
        private readonly ushort[] _boxcarFilterLengthsInPicometers = (ushort[])BoxcarFilterLengthInPicometersDefaults.Clone();
        private readonly ushort[] _differenceFilterLengthsInPicometers = (ushort[])DifferenceFilterLengthInPicometersDefaults.Clone();
        private readonly ushort[] _lockoutPeriodsInPicometers = (ushort[])LockoutPeriodInPicometersDefaults.Clone();
        private readonly ushort[] _ntvPeriodsInPicometers = (ushort[])NtvPeriodInPicometersDefaults.Clone();
        private readonly int[] _thresholdLevelsPercent = (int[])ThresholdLevelPercentDefaults.Clone();
        private readonly DetectionMode[] _detectionModes = (DetectionMode[])DetectionModeDefaults.Clone();
        /// <summary>
        /// Every base correction starts at 0.
        /// </summary>
        private readonly double[] _baseInternalCountCorrections = new double[HardwareChannelCount];

        private readonly uint[] _dutChannelDelaysInNanoseconds;
        /// <summary>
        /// One array per DUT channel, each holding at most MaximumPeaksPerDutChannel delays.
        /// </summary>
        private readonly uint[][] _peakOffsetDelaysInNanoseconds;

        public DetectionController(IDeviceDriver deviceDriver, LaserController laserController, int dutChannelCount, int maximumPeaksPerDutChannel, bool enableFullSpectrumReferenceChannels)
        {
            _deviceDriver = deviceDriver;
            _laserController = laserController;
            UserDutChannelCount = dutChannelCount;
            MaximumPeaksPerDutChannel = maximumPeaksPerDutChannel;
            // Rounds up to whole blocks of four: 10 channels give 4 * (13 / 4) = 12, 16 stay 16,
            // and 0 gives 0.
            RawDutChannelCount = 4 * ((dutChannelCount + 3) / 4);

            _dutChannelDelaysInNanoseconds = new uint[dutChannelCount];
            // Empty arrays rather than null, so Length, Select and the hardware write work before
            // any offsets are set.
            _peakOffsetDelaysInNanoseconds = Enumerable.Range(0, dutChannelCount).Select(i => new uint[0]).ToArray();
            PeakOffsetBoundariesAsPercentOfFullScanAt1Hz = Enumerable.Range(0, dutChannelCount).Select(i => new double[0]).ToArray();

            // One enable bit for every block of four DUT channels; the reference channels always
            // detect peaks, and give full spectra only when asked to.
            uint dutMegablocks = (uint)((1 << (RawDutChannelCount / 4)) - 1) << 1;
            // For 12 raw DUT channels, (1 << 3) - 1 = 7 shifted left by one gives 0b1110, so bits
            // 1 to 3 enable the three blocks and the DUT mask never sets bit 0.
            _deviceDriver.WriteRegister(RegisterAddress.PeakEnabledMegablocks, (uint)(PeakEnabledMegablocks.Reference | PeakEnabledMegablocks.GasCell) | dutMegablocks);
            _deviceDriver.WriteRegister(RegisterAddress.FullSpectrumEnabledMegablocks, (enableFullSpectrumReferenceChannels ? (uint)FullSpectrumEnabledMegablocks.Reference : 0) | dutMegablocks);

            // The lambdas capture this instance, so any span or speed change rewrites all
            // registers of this controller.
            _laserController.LaserScanSpanChanged += (sender, e) => WriteAllToHardware();
            _laserController.LaserScanSpeedChanged += (sender, e) => WriteAllToHardware();
            // Runs last, because it reads the offset arrays built above; it leaves the registers
            // matching the defaults before any setter runs.
            WriteAllToHardware();
        }

        /// <summary>
        /// The argument is the zero-based DUT channel index. This class writes no register for the
        /// channel delay; it only stores the value and raises this event.
        /// </summary>
        public event EventHandler<int> DutChannelDelayChanged;
        public event EventHandler<int> PeakOffsetChanged;

        public int UserDutChannelCount { get; private set; }

        /// <summary>
        /// The DUT channels that the card delivers full spectra for: whole blocks of four.
        /// </summary>
        public int RawDutChannelCount { get; private set; }

        /// <summary>
        /// Caps how many peak offsets SetPeakOffsetsInNanoseconds accepts for one channel.
        /// </summary>
        public int MaximumPeaksPerDutChannel { get; private set; }

        /// <summary>
        /// The peak offset boundaries of each DUT channel as a percentage of the full scan, which
        /// does not change with the scan speed.
        /// </summary>
        internal double[][] PeakOffsetBoundariesAsPercentOfFullScanAt1Hz { get; private set; }

        #region Detection parameters (hardware channels)

        /// <summary>
        /// Returns the stored setting, not a value read from the hardware.
        /// </summary>
        internal ushort GetBoxcarFilterLengthInPicometers(int channelIndex)
        {
            return _boxcarFilterLengthsInPicometers[CheckHardwareChannel(channelIndex)];
        }

        /// <summary>
        /// Reads back the count actually written for the current scan, so it changes with the span
        /// and speed while the picometer value does not.
        /// </summary>
        internal ushort GetBoxcarFilterLengthInCounts(int channelIndex)
        {
            return (ushort)_deviceDriver.ReadRegister(RegisterAddress.BoxcarFilterDepthBase + (uint)CheckHardwareChannel(channelIndex));
        }

        internal void SetBoxcarFilterLengthInPicometers(int channelIndex, ushort lengthInPicometers)
        {
            // The range check runs before the channel check, so a bad length throws even when the
            // index is valid.
            CheckRange("Boxcar Filter Length", lengthInPicometers, FilterLengthInPicometersMinimum, FilterLengthInPicometersMaximum);
            _boxcarFilterLengthsInPicometers[CheckHardwareChannel(channelIndex)] = lengthInPicometers;
            // The new length is converted and written at once, together with the channel's other
            // registers.
            WriteToHardware(channelIndex);
        }

        internal ushort GetDifferenceFilterLengthInPicometers(int channelIndex)
        {
            return _differenceFilterLengthsInPicometers[CheckHardwareChannel(channelIndex)];
        }

        internal ushort GetDifferenceFilterLengthInCounts(int channelIndex)
        {
            return (ushort)_deviceDriver.ReadRegister(RegisterAddress.DifferentiatorFilterDepthBase + (uint)CheckHardwareChannel(channelIndex));
        }

        internal void SetDifferenceFilterLengthInPicometers(int channelIndex, ushort lengthInPicometers)
        {
            CheckRange("Difference Filter Length", lengthInPicometers, FilterLengthInPicometersMinimum, FilterLengthInPicometersMaximum);
            _differenceFilterLengthsInPicometers[CheckHardwareChannel(channelIndex)] = lengthInPicometers;
            WriteToHardware(channelIndex);
        }

        internal ushort GetLockoutPeriodInPicometers(int channelIndex)
        {
            return _lockoutPeriodsInPicometers[CheckHardwareChannel(channelIndex)];
        }

        /// <summary>
        /// The lockout period is the low half of the NTV/lockout register.
        /// </summary>
        internal ushort GetLockoutPeriodInCounts(int channelIndex)
        {
            return (ushort)_deviceDriver.ReadRegister(RegisterAddress.NTVLockoutBase + (uint)CheckHardwareChannel(channelIndex));
        }

        /// <summary>
        /// No range check, so any ushort is stored; its count goes into the low 16 bits of the
        /// register.
        /// </summary>
        internal void SetLockoutPeriodInPicometers(int channelIndex, ushort periodInPicometers)
        {
            _lockoutPeriodsInPicometers[CheckHardwareChannel(channelIndex)] = periodInPicometers;
            WriteToHardware(channelIndex);
        }

        internal ushort GetNtvPeriodInPicometers(int channelIndex)
        {
            return _ntvPeriodsInPicometers[CheckHardwareChannel(channelIndex)];
        }

        /// <summary>
        /// The NTV period is the high half of the NTV/lockout register.
        /// </summary>
        internal ushort GetNtvPeriodInCounts(int channelIndex)
        {
            return (ushort)(_deviceDriver.ReadRegister(RegisterAddress.NTVLockoutBase + (uint)CheckHardwareChannel(channelIndex)) >> 16);
        }

        /// <summary>
        /// No range check here either; the count goes into the high 16 bits.
        /// </summary>
        internal void SetNtvPeriodInPicometers(int channelIndex, ushort periodInPicometers)
        {
            _ntvPeriodsInPicometers[CheckHardwareChannel(channelIndex)] = periodInPicometers;
            WriteToHardware(channelIndex);
        }

        internal int GetThresholdLevelPercent(int channelIndex)
        {
            return _thresholdLevelsPercent[CheckHardwareChannel(channelIndex)];
        }

        /// <summary>
        /// The threshold is a signed 25-bit field of the threshold/mode register.
        /// </summary>
        internal int GetThresholdLevelInCounts(int channelIndex)
        {
            var value = _deviceDriver.ReadRegister(RegisterAddress.ThresholdModeBase + (uint)CheckHardwareChannel(channelIndex));
            // Shifting left by 7 puts field bit 24 into bit 31 and drops the mode bit; the
            // arithmetic right shift on the int then spreads the sign. A field of 0x1FFFFFF reads
            // as -1, and a field of 1000 with the mode bit set reads as 1000.
            return (int)(value << (32 - _ThresholdBits)) >> (32 - _ThresholdBits);
        }

        internal void SetThresholdLevelPercent(int channelIndex, int levelPercent)
        {
            // The range is checked in percent, but the value written is scaled by the boxcar and
            // difference lengths in counts.
            CheckRange("Threshold Level", levelPercent, ThresholdLevelPercentMinimum, ThresholdLevelPercentMaximum);
            _thresholdLevelsPercent[CheckHardwareChannel(channelIndex)] = levelPercent;
            WriteToHardware(channelIndex);
        }

        internal DetectionMode GetDetectionMode(int channelIndex)
        {
            return _detectionModes[CheckHardwareChannel(channelIndex)];
        }

        internal void SetDetectionMode(int channelIndex, DetectionMode detectionMode)
        {
            // The mode's value lands in bit 31 of the threshold/mode register, so no other value
            // is let through.
            if (detectionMode != DetectionMode.Peak && detectionMode != DetectionMode.Valley)
                throw new ArgumentOutOfRangeException("Detection Mode", detectionMode, "The detection mode must be 0 (valley) or 1 (peak).");
            _detectionModes[CheckHardwareChannel(channelIndex)] = detectionMode;
            WriteToHardware(channelIndex);
        }

        /// <summary>
        /// The correction, in counts, that holds at a scan speed of 1 Hz.
        /// </summary>
        internal double GetBaseInternalCountCorrection(int channelIndex)
        {
            return _baseInternalCountCorrections[CheckHardwareChannel(channelIndex)];
        }

        internal void SetBaseInternalCountCorrection(int channelIndex, double correction)
        {
            // Limited to ±100 counts at 1 Hz; the active value is derived from it in
            // WriteToHardware.
            CheckRange("Internal Count Correction", correction, InternalCountCorrectionMinimum, InternalCountCorrectionMaximum);
            _baseInternalCountCorrections[CheckHardwareChannel(channelIndex)] = correction;
            WriteToHardware(channelIndex);
        }

        /// <summary>
        /// The correction that the card holds for the current scan speed, in counts (16.16 fixed point in the register).
        /// </summary>
        internal double GetActiveInternalCountCorrection(int channelIndex)
        {
            // The cast to int makes the register signed before scaling: 0xFFFF8000 becomes -32768
            // / 65536 = -0.5 counts.
            return (int)_deviceDriver.ReadRegister(RegisterAddress.ActiveInternalCountCorrectionBaseAddress + (uint)CheckHardwareChannel(channelIndex)) / 65536.0;
        }

        #endregion

        #region Channel delays and peak offsets (DUT channels)

        internal uint GetDutChannelDelayInNanoseconds(int dutChannelIndex)
        {
            return _dutChannelDelaysInNanoseconds[CheckDutChannel(dutChannelIndex)];
        }

        internal void SetDutChannelDelayInNanoseconds(int dutChannelIndex, uint delayInNanoseconds)
        {
            // As with the other setters, a bad delay throws before the channel index is checked.
            CheckRange("DUT Channel Delay", delayInNanoseconds, 0u, DutChannelDelayInNanosecondsMaximum);
            // An unchanged value raises no event; once validated, the index is used directly
            // below.
            if (_dutChannelDelaysInNanoseconds[CheckDutChannel(dutChannelIndex)] != delayInNanoseconds)
            {
                _dutChannelDelaysInNanoseconds[dutChannelIndex] = delayInNanoseconds;
                OnChanged(DutChannelDelayChanged, dutChannelIndex);
            }
        }

        internal int GetPeakOffsetCount(int dutChannelIndex)
        {
            return _peakOffsetDelaysInNanoseconds[CheckDutChannel(dutChannelIndex)].Length;
        }

        /// <summary>
        /// Each zone pairs a delay with the upper boundary of the zone, in counts of the current scan.
        /// </summary>
        internal int GetPeakOffsetsInNanoseconds(int dutChannelIndex, out uint[] delaysInNanoseconds, out ushort[] boundariesInCounts)
        {
            // Holding the lock keeps the delays and boundaries a matching pair while
            // InitializePeakOffsets may be replacing both.
            lock (_lock)
            {
                delaysInNanoseconds = (uint[])_peakOffsetDelaysInNanoseconds[CheckDutChannel(dutChannelIndex)].Clone();
                // Boundaries are converted for the current scan: with 16384 samples per scan, 25
                // percent gives 4096 counts.
                boundariesInCounts = PeakOffsetBoundariesAsPercentOfFullScanAt1Hz[dutChannelIndex].Select(PercentToCounts).ToArray();
                return delaysInNanoseconds.Length;
            }
        }

        internal void SetPeakOffsetsInNanoseconds(int dutChannelIndex, uint[] delaysInNanoseconds, ushort[] boundariesInCounts)
        {
            // An empty pair of arrays passes and clears the channel's offsets, but still raises
            // PeakOffsetChanged.
            if (delaysInNanoseconds.Length != boundariesInCounts.Length || delaysInNanoseconds.Length > MaximumPeaksPerDutChannel)
                throw new ArgumentException(string.Format("Each peak offset needs a delay and a boundary, and there can be at most {0} of them.", MaximumPeaksPerDutChannel));
            foreach (var delay in delaysInNanoseconds)
                CheckRange("Peak Offset Delay", delay, 0u, DutChannelDelayInNanosecondsMaximum);
            // Storing percent lets a boundary keep its place in the scan after a later speed
            // change; with 16384 samples per scan, 4096 counts become 25 percent. Boundaries are
            // not checked here.
            InitializePeakOffsets(dutChannelIndex, delaysInNanoseconds, boundariesInCounts.Select(CountsToPercent).ToArray());
            // Raised after the write and outside the lock.
            OnChanged(PeakOffsetChanged, dutChannelIndex);
        }

        /// <summary>
        /// Sets the offsets as the configuration holds them, without raising PeakOffsetChanged.
        /// </summary>
        internal void InitializePeakOffsets(int dutChannelIndex, uint[] delaysInNanoseconds, double[] boundariesAsPercentOfFullScan)
        {
            lock (_lock)
            {
                // Both arrays are cloned, so a caller may reuse its own. The boundaries are
                // indexed by the zones of the delays when written, so there must be at least as
                // many boundaries as delays.
                _peakOffsetDelaysInNanoseconds[CheckDutChannel(dutChannelIndex)] = (uint[])delaysInNanoseconds.Clone();
                PeakOffsetBoundariesAsPercentOfFullScanAt1Hz[dutChannelIndex] = (double[])boundariesAsPercentOfFullScan.Clone();
                // Written inside the lock, so a concurrent read never sees new delays with old
                // hardware values.
                WritePeakOffsetsToHardware(dutChannelIndex);
            }
        }

        internal void ClearPeakOffsets(int dutChannelIndex, bool raisePeakOffsetChanged)
        {
            // A channel that is already empty is skipped, with no write and no event.
            if (GetPeakOffsetCount(dutChannelIndex) > 0)
            {
                InitializePeakOffsets(dutChannelIndex, new uint[0], new double[0]);
                if (raisePeakOffsetChanged)
                    OnChanged(PeakOffsetChanged, dutChannelIndex);
            }
        }

        internal void ClearAllPeakOffsets()
        {
            // Raises PeakOffsetChanged once for each channel that had offsets.
            for (int dutChannelIndex = 0; dutChannelIndex < UserDutChannelCount; dutChannelIndex++)
                ClearPeakOffsets(dutChannelIndex, true);
        }

        #endregion

        #region Hardware

        private void WriteAllToHardware()
        {
            // The lock is held for the whole pass; the nested lock in WriteToHardware is taken
            // again by the same thread, which a .NET Monitor allows.
            lock (_lock)
            {
                for (int channelIndex = 0; channelIndex < HardwareChannelCount; channelIndex++)
                    WriteToHardware(channelIndex);
                for (int dutChannelIndex = 0; dutChannelIndex < UserDutChannelCount; dutChannelIndex++)
                    WritePeakOffsetsToHardware(dutChannelIndex);
            }
        }

        /// <summary>
        /// Writes one channel's lengths in counts, its threshold (percent of boxcar times difference
        /// length, in counts) with the mode in the top bit, and its active count correction.
        /// </summary>
        private void WriteToHardware(int channelIndex)
        {
            lock (_lock)
            {
                uint channel = (uint)channelIndex;
                // Lengths are converted with the current scan, which is why span and speed changes
                // trigger a rewrite.
                int boxcar = _laserController.PicometersToCounts(_boxcarFilterLengthsInPicometers[channelIndex]);
                int difference = _laserController.PicometersToCounts(_differenceFilterLengthsInPicometers[channelIndex]);
                // Long arithmetic keeps the product from overflowing: with boxcar and difference
                // at 10 counts each, a level of 1000 gives 1000 * 10 * 10 / 100 = 1000 counts.
                long threshold = (long)_thresholdLevelsPercent[channelIndex] * boxcar * difference / 100;
                // Clamped to -16777216 to 16777215, the signed 25-bit range.
                threshold = Math.Max(-(1L << (_ThresholdBits - 1)), Math.Min((1L << (_ThresholdBits - 1)) - 1, threshold));
                _deviceDriver.WriteRegister(RegisterAddress.BoxcarFilterDepthBase + channel, (uint)boxcar);
                _deviceDriver.WriteRegister(RegisterAddress.DifferentiatorFilterDepthBase + channel, (uint)difference);
                // The NTV count goes in the high half and the lockout count in the low half,
                // matching the two getters.
                _deviceDriver.WriteRegister(RegisterAddress.NTVLockoutBase + channel,
                    ((uint)_laserController.PicometersToCounts(_ntvPeriodsInPicometers[channelIndex]) << 16) | _laserController.PicometersToCounts(_lockoutPeriodsInPicometers[channelIndex]));
                // The mask keeps a negative threshold in 25-bit two's complement form, so -1
                // becomes 0x1FFFFFF; the mode is shifted into bit 31.
                _deviceDriver.WriteRegister(RegisterAddress.ThresholdModeBase + channel,
                    ((uint)threshold & ((1u << _ThresholdBits) - 1)) | ((uint)_detectionModes[channelIndex] << 31));
                // The base correction is scaled by speed and samples per scan relative to 1 Hz and
                // 32768 samples, then stored as 16.16 fixed point. A base of 1.0 gives 65536 at 1
                // Hz with 32768 samples, and 65536 again at 2 Hz with 16384 samples. An unknown
                // speed gives 0.
                _deviceDriver.WriteRegister(RegisterAddress.ActiveInternalCountCorrectionBaseAddress + channel,
                    (uint)(int)Math.Round(_baseInternalCountCorrections[channelIndex] * ScanSpeedInHz * _laserController.NumberOfSamplesPerScan / _SamplesPerScanAt1Hz * 65536));
            }
        }

        /// <summary>
        /// The zone table of a DUT channel: each zone is selected (channel in the high half, zone in
        /// the low half of the control register), then given its upper boundary and its offset in
        /// 16.16 counts. A zone with a zero boundary ends the table.
        /// </summary>
        private void WritePeakOffsetsToHardware(int dutChannelIndex)
        {
            var delays = _peakOffsetDelaysInNanoseconds[dutChannelIndex];
            var boundaries = PeakOffsetBoundariesAsPercentOfFullScanAt1Hz[dutChannelIndex];
            // The loop runs one step past the last zone to write the terminating zero zone; a
            // channel without offsets writes only zone 0 with zeros.
            for (int zone = 0; zone <= delays.Length; zone++)
            {
                // The zone must be selected before the boundary and value writes: channel 2, zone
                // 1 gives 0x00020001.
                _deviceDriver.WriteRegister(RegisterAddress.PeakOffsetControl, ((uint)dutChannelIndex << 16) | (uint)zone);
                _deviceDriver.WriteRegister(RegisterAddress.PeakOffsetUpperBoundary, zone < delays.Length ? PercentToCounts(boundaries[zone]) : 0u);
                // The offset is written as 0 while the speed is unknown.
                _deviceDriver.WriteRegister(RegisterAddress.PeakOffsetValue, zone < delays.Length && ScanSpeedInHz > 0 ? _laserController.NanosecondsToFixedPointCounts(delays[zone]) : 0u);
            }
        }

        /// <summary>
        /// The laser speed is unknown (negative) until the first speed is set.
        /// </summary>
        private int ScanSpeedInHz
        {
            // Clamping to 0 makes the active corrections and peak offsets 0 until a speed is
            // known.
            get { return Math.Max(0, _laserController.LaserScanSpeedInHz); }
        }

        private ushort PercentToCounts(double percent)
        {
            // Rounded to the nearest count, then cast to ushort.
            return (ushort)Math.Round(percent * _laserController.NumberOfSamplesPerScan / 100.0);
        }

        private double CountsToPercent(ushort counts)
        {
            // The inverse of PercentToCounts, without rounding.
            return 100.0 * counts / _laserController.NumberOfSamplesPerScan;
        }

        #endregion

        private int CheckHardwareChannel(int channelIndex)
        {
            if (channelIndex < 0 || channelIndex >= HardwareChannelCount)
                throw new ArgumentOutOfRangeException("Channel Index", channelIndex, "Valid hardware channel indexes are 0 to " + (HardwareChannelCount - 1) + ".");
            return channelIndex;
        }

        private int CheckDutChannel(int dutChannelIndex)
        {
            // The message reports the one-based channel number, so index 0 appears as channel 1.
            if (dutChannelIndex < 0 || dutChannelIndex >= UserDutChannelCount)
                throw new ArgumentOutOfRangeException("Channel Number", dutChannelIndex + 1, "Valid channels numbers are 1, 2, 3, ..., " + UserDutChannelCount);
            return dutChannelIndex;
        }

        private static void CheckRange<T>(string name, T value, T minimum, T maximum) where T : IComparable<T>
        {
            // Both limits are inclusive.
            if (value.CompareTo(minimum) < 0 || value.CompareTo(maximum) > 0)
                throw new ArgumentOutOfRangeException(name, value, string.Format("The value must be from {0} to {1}.", minimum, maximum));
        }

        private void OnChanged(EventHandler<int> handler, int dutChannelIndex)
        {
            // The event is read once at the call site, so the null check and the call see the same
            // delegate; with no subscribers nothing happens.
            if (handler != null)
            {
                handler(this, dutChannelIndex);
            }
        }
    }
}
