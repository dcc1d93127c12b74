/*
 * Manages cached peak-data DMA buffers and the byte layout of peak records. The constructor works
 * out the size of each area from the DUT channel count and the maximum number of peaks per
 * channel. It registers this controller's event but does not activate it.
 * GetNextReceivedRawPeakDataPointer turns the receiver on only while it waits, so it returns data
 * that arrives after the call. Other accessors read pointer slots by index, serial or most recent,
 * compact a slot into a shared managed buffer, or turn a managed copy of a record into a readable
 * per-channel summary.
 */
#region Using Directives

using System;
using System.Linq;
using System.Text;
using System.Threading;

using LanraTix.Hyperion.Instrument.Device;

#endregion Using Directives

namespace LanraTix.Hyperion.Instrument.Device
{
    public partial class RawPeakDataController : PeakDataControllerBase
    {
        private IDeviceDriver _deviceDriver;

        private readonly UInt32 _MaxBufferIndex;
        internal const int ExpectedHeaderSizeInBytes = 128;
        private byte[] _compactedRawPeakDataBuffer;
        private IntPtr[] _cachedRawPeakDataPointers;

        private UInt64 _expectedPeakSerialNumber;
        private UInt64 _currentPeakSerialNumber;              
        private int _cacheIndex;

        private AutoResetEvent _dataReceivedAutoResetEvent = new AutoResetEvent(false);
        private object _nextRawPeakDataLock = new object();
        private const int _TimeoutInMilliseconds = 5000;

        private const int OpticalStatusOffsetInBytes = 21;

        public const ushort PeaksLocationInCountToFractional = 65535;
        public const int PeaksFirstChannelPeakCountOffsetInBytes = 64;
        public const int PeaksFirstDutChannelPeakCountOffsetInBytes = 72;
        public const int PeaksFoundPerChannelSizeInBytes = sizeof(UInt16);
        public const int PeakLocationInCountsSizeInBytes = sizeof(ushort) + sizeof(UInt16);
        public const int PeakLocationInFrequencySizeInBytes = sizeof(UInt32);
        public const int PeaksReferenceTotalPerChannelLocationsInCountSizeInBytes = 1024;
        public const int PeaksReferenceTotalPerChannelLocationsInFrequencySizeInBytes = 1024;
        public readonly int PeaksDutTotalPerChannelLocationsInCountSizeInBytes;
        public readonly int PeaksDutTotalPerChannelLocationsInFrequencySizeInBytes;

        public readonly Int32 PeakLocationsInCountTotalSizeInBytes;
        public const int PeakReferenceLocationsInFrequencyTotalSizeInBytes = PeaksReferenceTotalPerChannelLocationsInFrequencySizeInBytes * 4;
        public const uint PeakFixedPointShift = 1 << 16;

        public RawPeakDataController(IDeviceDriver deviceDriver, int dutChannelCount, int maximumPeaksPerDutChannel)
            : base("Raw Peak", deviceDriver.PeakDmaBufferCount, deviceDriver.PeakDmaBufferSizeInBytes)
        {
            _deviceDriver = deviceDriver;

            // Each peak position takes 4 bytes in both the count area and the frequency area; 32
            // peaks per channel give 128 bytes per channel in each.
            PeaksDutTotalPerChannelLocationsInCountSizeInBytes = maximumPeaksPerDutChannel * PeakLocationInCountsSizeInBytes;
            PeaksDutTotalPerChannelLocationsInFrequencySizeInBytes = maximumPeaksPerDutChannel * PeakLocationInFrequencySizeInBytes;

            // At least four DUT channels are always reserved, so a count of 2 is sized as 4.
            int actualDutChannelCount = Math.Max(dutChannelCount, 4);
            // The reference part is 1024 × 4 = 4096 bytes; with 4 channels of 128 bytes each, the
            // count area totals 4096 + 512 = 4608 bytes.
            PeakLocationsInCountTotalSizeInBytes = PeakReferenceLocationsInFrequencyTotalSizeInBytes + actualDutChannelCount * PeaksDutTotalPerChannelLocationsInCountSizeInBytes;

            // A bit mask for wrapping serials onto the ring, which assumes a power-of-two buffer
            // count.
            _MaxBufferIndex = (UInt32)(NumberOfCachedDataBuffers - 1);

            _cachedRawPeakDataPointers = new IntPtr[NumberOfCachedDataBuffers];
            // Every GetDataBuffer call writes into this single array and returns it, so each call
            // overwrites the data returned by the one before.
            _compactedRawPeakDataBuffer = new byte[CachedDataBufferMaximumSizeInBytes];

            // The receiver is registered but left inactive until a caller waits for the next peak
            // record.
            RegisterDataReceiver(this, _dataReceivedAutoResetEvent, null);


        }

        public string CreateSummaryFromRawPeakData(byte[] rawPeakDataBuffer)
        {
            var sb = new StringBuilder();

            // The leading 16-bit value is the offset where channel 0's peak positions begin.
            var PeaksPerChannelSizeInBytes = BitConverter.ToUInt16(rawPeakDataBuffer, 0);
            var dutChannelCount = (int)rawPeakDataBuffer[20];

            sb.AppendFormat("# Channels: {0}" + Environment.NewLine + Environment.NewLine, dutChannelCount);

            for (int dutChannelIndex = 0; dutChannelIndex < dutChannelCount; dutChannelIndex++)
            {
                // Each channel's positions start 1024 bytes after the previous channel's; with a
                // 128-byte header, channel 2 starts at 128 + 2048 = 2176.
                int peakOffset = PeaksPerChannelSizeInBytes + dutChannelIndex * PeaksReferenceTotalPerChannelLocationsInCountSizeInBytes;

                // Peak counts are 16-bit values from byte 64 on, two bytes per channel.
                var peaksFoundPerChannel = BitConverter.ToUInt16(rawPeakDataBuffer, PeaksFirstChannelPeakCountOffsetInBytes + dutChannelIndex * 2);

                sb.AppendLine(string.Format("Channel {0}: {1}", dutChannelIndex + 1, peaksFoundPerChannel));

                if (peaksFoundPerChannel > 0)
                {
                    for (int peakIndex = 0; peakIndex < peaksFoundPerChannel; peakIndex++)
                    {
                        #region Frequency
                        // The same peak's entry in the frequency area lies
                        // PeakLocationsInCountTotalSizeInBytes further on.
                        // CountsToWavelengthSpeedOfLight divided by that UInt32 gives the printed
                        // value.
                        double peakFreqAsCounts = CountsToWavelengthSpeedOfLight / BitConverter.ToUInt32(rawPeakDataBuffer, peakOffset + PeakLocationsInCountTotalSizeInBytes);
                        sb.Append(peakFreqAsCounts.ToString("F3").PadLeft(9));
                        sb.Append(" ");
                        #endregion Frequency
                        
                        #region Peak Count
                        // Positions are fixed-point with 65535 as one unit, so a raw value of
                        // 98304 prints as about 1.500.
                        double peakCount = BitConverter.ToInt32(rawPeakDataBuffer, peakOffset) / 65535.0;
                        sb.Append("(" + peakCount.ToString("F3").PadLeft(9) + ")");
                        sb.Append(" ");
                        #endregion Peak Count

                        peakOffset += PeakLocationInCountsSizeInBytes;
                        // A line break follows every fourth peak (indexes 3, 7, 11 and so on).
                        if (peakIndex % 4 == 3)
                        {
                            sb.AppendLine();
                        }
                    }

                }

                // Channels that found peaks are separated by a line break, except after the last
                // channel.
                if (dutChannelIndex < dutChannelCount - 1 && peaksFoundPerChannel > 0)
                {
                    sb.Append("\r\n");
                }
            }

            return sb.ToString();
        }

        public IntPtr GetLastReceivedRawPeakDataPointer()
        {
            return _cachedRawPeakDataPointers[MostRecentCacheIndex];
        }
        public IntPtr GetNextReceivedRawPeakDataPointer()
        {
            int cacheIndex;
            bool timedOut;

            // The lock lets only one caller at a time wait and read the result. Activating before
            // the wait means only data that arrives after the call can signal the event. The
            // receiver is deactivated before the lock is released and before any timeout is
            // thrown.
            lock (_nextRawPeakDataLock)
            {
                ActivateDataReceiver(this);

                timedOut = !_dataReceivedAutoResetEvent.WaitOne(_TimeoutInMilliseconds);
                // The index is read inside the lock, right after the wait, so it matches the
                // signal that released this caller.
                cacheIndex = MostRecentCacheIndex;

                DeactivateDataReceiver(this);
            }
            if (timedOut)
            {
                throw new TimeoutException("Next Received: The hardwared failed to respond.");
            }
            return _cachedRawPeakDataPointers[cacheIndex];
        }

        public IntPtr GetDataPointer(UInt32 serialNumber)
        {
            return _cachedRawPeakDataPointers[serialNumber & _MaxBufferIndex];
        }

        public override int GetDataBuffer(int index, out byte[] buffer)
        {
            // The returned length comes from CompactRawPeakData; the array is the shared compacted
            // buffer, not a new one.
            buffer = _compactedRawPeakDataBuffer;
            return CompactRawPeakData(_cachedRawPeakDataPointers[index], _compactedRawPeakDataBuffer);
        }

        public int GetDutChannelFrequencyOffset(int dutChannelIndex)
        {
            // The result is an index in UInt32 units: count area + 4096 + channel × per-channel
            // frequency size. With 4608 bytes and 128 bytes per channel, channel 1 gives (4608 +
            // 4096 + 128) / 4 = 2208.
            var byteOffset = PeakLocationsInCountTotalSizeInBytes + PeakReferenceLocationsInFrequencyTotalSizeInBytes + dutChannelIndex * PeaksDutTotalPerChannelLocationsInFrequencySizeInBytes;
            var indexOffset = byteOffset / sizeof(UInt32);

            return indexOffset;
        }
        private void ResetDmaBufferIndex()
        {
            // A read-modify-write that sets bit 256 of register 128 and keeps its other bits, then
            // restarts the expected peak serial at zero.
            _deviceDriver.WriteRegister(128u, _deviceDriver.ReadRegister(128u, false) | 256u);
            _expectedPeakSerialNumber = 0;
        }
    }
}
