using System;
using System.Runtime.InteropServices;

namespace LanraTix.Hyperion.Instrument.Device
{
    public partial class RawPeakDataController
    {
        public bool IsReady
        {
            get
            {
                // Ready only when both low bits of the optical status byte of the newest frame are set.
                return (Marshal.ReadByte(_cachedRawPeakDataPointers[MostRecentCacheIndex] + OpticalStatusOffsetInBytes) & 0x3) == 0x3;
            }
        }

        /// <summary>
        /// Caches each frame in the slot that its serial number picks. A gap in the serial numbers
        /// is reported to the receivers, which then go on from the new frame.
        /// </summary>
        protected override unsafe void ReadFromHardware()
        {
            ResetDmaBufferIndex();
            while (Enabled)
            {
                var rawPeakDataPointer = _deviceDriver.GetNextPeakDataPointer();
                if (rawPeakDataPointer == IntPtr.Zero)
                {
                    continue;
                }
                if (*(UInt16*)(rawPeakDataPointer + HeaderLengthOffsetInBytes) != ExpectedHeaderSizeInBytes)
                {
                    Console.WriteLine("Peaks Skipped -- Header Length Incorrect -- " + *(UInt16*)rawPeakDataPointer + " bytes - SN: " + *(UInt64*)(rawPeakDataPointer + SerialNumberOffsetInBytes));
                    continue;
                }
                _currentPeakSerialNumber = *(UInt64*)(rawPeakDataPointer + SerialNumberOffsetInBytes);
                _cacheIndex = (int)(_currentPeakSerialNumber & _MaxBufferIndex);
                _cachedRawPeakDataPointers[_cacheIndex] = rawPeakDataPointer;
                if (_expectedPeakSerialNumber != 0 && _currentPeakSerialNumber != _expectedPeakSerialNumber)
                {
                    Console.WriteLine("Peaks Missed -- SN: " + _expectedPeakSerialNumber + " expected, " + _currentPeakSerialNumber + " received.");
                    OnDataReceiveError(_cacheIndex);
                }
                _expectedPeakSerialNumber = _currentPeakSerialNumber + 1;
                MostRecentCacheIndex = _cacheIndex;
                OnDataReceived((_cacheIndex + 1) & (int)_MaxBufferIndex);
            }
        }

        /// <summary>
        /// The peaks of a reference channel in a frame: their positions in counts (16.16 fixed
        /// point) and their frequencies. Returns how many there are.
        /// </summary>
        public unsafe int GetReferenceChannelPeaks(IntPtr rawPeakDataPointer, int referenceChannelIndex, out uint* counts, out uint* frequencies)
        {
            var header = (RawPeakDataHeader*)rawPeakDataPointer;
            counts = (uint*)(rawPeakDataPointer + header->HeaderLength + referenceChannelIndex * PeaksReferenceTotalPerChannelLocationsInCountSizeInBytes);
            frequencies = (uint*)(rawPeakDataPointer + header->HeaderLength + PeakLocationsInCountTotalSizeInBytes + referenceChannelIndex * PeaksReferenceTotalPerChannelLocationsInFrequencySizeInBytes);
            return header->PeakCounts[referenceChannelIndex];
        }

        /// <summary>
        /// Copies a frame without its empty peak slots: the header, then the counts of every channel
        /// (reference channels first, as many as the header's peak counts give), then their
        /// frequencies in the same order. Returns the number of bytes written.
        /// </summary>
        public unsafe int CompactRawPeakData(IntPtr rawPeakDataPointer, byte[] buffer)
        {
            var header = (RawPeakDataHeader*)rawPeakDataPointer;
            int headerLength = header->HeaderLength;
            Marshal.Copy(rawPeakDataPointer, buffer, 0, headerLength);
            int offset = headerLength;
            for (int region = 0; region < 2; region++)
            {
                var regionPointer = rawPeakDataPointer + headerLength + region * PeakLocationsInCountTotalSizeInBytes;
                for (int channel = 0; channel < header->ChannelCount; channel++)
                {
                    int channelOffset = channel < 4
                        ? channel * PeaksReferenceTotalPerChannelLocationsInCountSizeInBytes
                        : PeakReferenceLocationsInFrequencyTotalSizeInBytes + (channel - 4) * PeaksDutTotalPerChannelLocationsInCountSizeInBytes;
                    int length = header->PeakCounts[channel] * PeakLocationInFrequencySizeInBytes;
                    Marshal.Copy(regionPointer + channelOffset, buffer, offset, length);
                    offset += length;
                }
            }
            return offset;
        }
    }
}
