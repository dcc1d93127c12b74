/*
 * Tracks the full-spectrum DMA buffers handed out by the device driver. A hardware read loop asks
 * the driver for the next raw spectrum, keeps only those whose leading 16-bit header length is
 * 128, stores the pointer in a ring of cached slots, and signals registered receivers through the
 * base class. Consumers can wait on this controller's own event for the newest pointer, copy that
 * spectrum into a managed array, or look up a slot by index or serial number. The cache stores
 * pointers into driver memory, not copies.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;
using System.Threading;

using LanraTix.Hyperion.Instrument.Device;
using Console = System.Console;

#endregion Using Directives

namespace LanraTix.Hyperion.Instrument.Device
{
    public class RawFullSpectrumDataController : DataControllerBase
    {
        private IDeviceDriver _deviceDriver;

        public readonly int FullSpectrumDataBufferMaxSizeInBytes;

        private IntPtr[] _cachedRawFullSpectrumPointers;
        /// <summary>
        /// Used as a bit mask to wrap slot indexes, which only works when the buffer count is a
        /// power of two; with 8 buffers the mask is 7, so slot 7 advances to (7+1)&amp;7 = 0.
        /// </summary>
        private readonly int _MaxBufferIndex;
        private const int _ExpectedHeaderSizeInBytes = 128;
        private AutoResetEvent _dataReceivedAutoResetEvent = new AutoResetEvent(false);
        private const int _TimeoutInMilliseconds = 5000;

        private const int OpticalStatusOffsetInBytes = 21;
        public const ushort FullSpectrumDutChannelIndexDefault = 0;
        public const ushort FullSpectrumDutChannelIndexMinimum = 0;
        public const ushort FullSpectrumDutChannelIndexMaximum = 16;
        public const int FullSpectrumSamplesPerChannelOffsetInBytes = 24;
        public const int FullSpectrumSelectedDutOffsetInBytes = 28;
        public const int FullSpectrumAmplitudeSizeInBytes = sizeof(ushort);

        public RawFullSpectrumDataController(IDeviceDriver deviceDriver)
            : base("Raw Full Spectrum", deviceDriver.SpectrumDmaBufferCount)
        {
            _deviceDriver = deviceDriver;
            _MaxBufferIndex = NumberOfCachedDataBuffers - 1;
            _cachedRawFullSpectrumPointers = new IntPtr[NumberOfCachedDataBuffers];
            FullSpectrumDataBufferMaxSizeInBytes = deviceDriver.SpectrumDmaBufferSizeInBytes;
            // The controller registers and activates its own event at construction, so
            // GetNextReceivedRawDataPointer can wait on it from the start.
            RegisterDataReceiver(this, _dataReceivedAutoResetEvent, null);
            ActivateDataReceiver(this);
        }

        public bool IsReady
        {
            get
            {
                // Reads the status byte at offset 21 of the newest spectrum, and is true only when
                // both low bits are set: 0x07 & 0x3 = 0x3 is ready, but 0x02 is not.
                return (Marshal.ReadByte(_cachedRawFullSpectrumPointers[MostRecentCacheIndex] + OpticalStatusOffsetInBytes) & 0x3) == 0x3;
            }
        }

        internal static unsafe int GetFullSpectrumDataBufferSizeInBytes(IntPtr rawFullSpectrumDataPointer)
        {
            // The size is the header length at offset 0 plus the byte at offset 20 times the Int32
            // sample count at offset 24 times 2 bytes per amplitude; 128 + 4 × 1000 × 2 = 8128.
            return *(UInt16*)(rawFullSpectrumDataPointer + 0) + *(byte*)(rawFullSpectrumDataPointer + (14 + 6)) * *(Int32*)(rawFullSpectrumDataPointer + FullSpectrumSamplesPerChannelOffsetInBytes) * FullSpectrumAmplitudeSizeInBytes;
        }

        protected override unsafe void ReadFromHardware()
        {
            var rawFullSpectrumDataPointer = _deviceDriver.GetNextFullSpectrumDataPointer();
            while (Enabled)
            {
                // Enabled is checked only between fetches, so once it turns false the loop ends
                // after the current spectrum is handled.
                rawFullSpectrumDataPointer = _deviceDriver.GetNextFullSpectrumDataPointer();
                if (*(UInt16*)(rawFullSpectrumDataPointer + 0) == _ExpectedHeaderSizeInBytes)
                {
                    // The pointer is stored before MostRecentCacheIndex is published, so a reader
                    // that sees the new index also finds its pointer.
                    _cachedRawFullSpectrumPointers[IncomingCacheIndex] = rawFullSpectrumDataPointer;
                    MostRecentCacheIndex = IncomingCacheIndex;
                    OnDataReceived((IncomingCacheIndex + 1) & _MaxBufferIndex);
                }
                else
                {
                    // A rejected spectrum leaves every index unchanged; the log shows its header
                    // length and the 64-bit serial at offset 4, read as unsigned.
                    Console.WriteLine("Full Spectrum Skipped -- Header Length Incorrect -- " + *(UInt16*)(rawFullSpectrumDataPointer + 0) + " bytes - SN: " + (UInt64)(*(Int64*)(rawFullSpectrumDataPointer + 4)));
                }
            }
        }

        public IntPtr GetNextReceivedRawDataPointer()
        {
            // The AutoResetEvent releases one wait per signal, so if several spectra arrive
            // between calls, only the newest is returned.
            if (!_dataReceivedAutoResetEvent.WaitOne(_TimeoutInMilliseconds))
            {
                throw new TimeoutException(string.Format("The hardwared failed to respond with full spectrum data within {0} seconds.", _TimeoutInMilliseconds / 1000.0));
            }
            return _cachedRawFullSpectrumPointers[MostRecentCacheIndex];
        }
        internal int GetNextReceivedRawDataBuffer(byte[] rawFullSpectrumBuffer)
        {
            var fullSpectrumDataPointer = GetNextReceivedRawDataPointer();
            var fullSpectrumBufferSizeInBytes = GetFullSpectrumDataBufferSizeInBytes(fullSpectrumDataPointer);
            // The copy length comes from the spectrum's own header, so the caller's array must
            // hold at least that many bytes.
            Marshal.Copy(fullSpectrumDataPointer, rawFullSpectrumBuffer, 0, fullSpectrumBufferSizeInBytes);
            return fullSpectrumBufferSizeInBytes;
        }

        public IntPtr GetRawDataPointer(int index)
        {
            return _cachedRawFullSpectrumPointers[index];
        }

        public IntPtr GetRawDataPointer(UInt32 serialNumber)
        {
            // The serial is masked onto the ring; with 8 buffers, serial 13 selects slot 13 & 7 =
            // 5.
            return _cachedRawFullSpectrumPointers[serialNumber & _MaxBufferIndex];
        }
    }
}
