/*
 * Turns one raw peak frame into a fixed-layout sensor response: a 32-byte header followed by one
 * double per sensor. The constructor caches each DUT channel's frequency offset and computes a
 * size bound from the channel count and the peaks per channel. CreateSensorDataResponse runs the
 * sensors in list order, letting each active one consume the peaks it uses from its channel. It
 * writes each sensor's value first and fills the header last. The pointer fields are overwritten
 * on every call.
 */
using System;
using System.Collections.Generic;


namespace LanraTix.Hyperion.Instrument.Sensing
{
   public unsafe class SensorDataConverter
   {
      /// <summary>
      /// Equals channels × maximum peaks per channel × 8; for example, 8 channels with 16 peaks
      /// each give 1024 bytes.
      /// </summary>
      internal readonly int ResponseMaximumSizeInBytes;

      private const int _SensorDataValueSizeInBytes = sizeof(Double);

      /// <summary>
      /// Header layout, offsets derived in order: length at 0 (2 bytes), status at 2, available
      /// buffer at 3, reserved at 4 (4 bytes), serial at 8, timestamp at 16, count at 24, reserved
      /// at 26 (2 bytes), and a last reserved field of 4 bytes at 28, ending at 32.
      /// </summary>
      private const ushort _SensorHeaderLengthInBytes = 32;
      private const int _SensorHeaderLengthOffsetInBytes = 0;
      private const ushort _SensorHeaderLengthSizeInBytes = sizeof(ushort);

      private const int _SensorStatusOffsetInBytes = _SensorHeaderLengthOffsetInBytes + _SensorHeaderLengthSizeInBytes;
      private const int _SensorStatusSizeInBytes = sizeof(byte);

      private const int _SensorAvailableBufferPercentageOffsetInBytes = _SensorStatusOffsetInBytes + _SensorStatusSizeInBytes;
      private const int _SensorAvailableBufferPercentageSizeInBytes = sizeof(byte);

      private const int _SensorReserved1OffsetInBytes = _SensorAvailableBufferPercentageOffsetInBytes + _SensorAvailableBufferPercentageSizeInBytes;
      private const int _SensorReserved1SizeInBytes = sizeof(uint);

      private const int _SensorSerialNumberOffsetInBytes = _SensorReserved1OffsetInBytes + _SensorReserved1SizeInBytes;
      private const int _SensorSerialNumberSizeInBytes = sizeof(UInt64);

      private const int _SensorTimestampOffsetInBytes = _SensorSerialNumberOffsetInBytes + _SensorSerialNumberSizeInBytes;
      private const int _SensorTimestampSizeInBytes = sizeof(UInt64);

      private const int _SensorCountOffsetInBytes = _SensorTimestampOffsetInBytes + _SensorTimestampSizeInBytes;
      private const int _SensorCountSizeInBytes = sizeof(ushort);

      private const int _SensorReserved2OffsetInBytes = _SensorCountOffsetInBytes + _SensorCountSizeInBytes;
      private const int _SensorReserved2SizeInBytes = sizeof(ushort);

      private const int _SensorReserved3SizeInBytes = sizeof(uint);

      private Device.DetectionController _detectionController;
      private Device.RawPeakDataController _rawPeakDataController;
      /// <summary>
      /// Start of each channel's peaks, counted in UInt32 elements because it is added to a UInt32
      /// pointer.
      /// </summary>
      private int[] _dutChannelFrequencyOffsets;
      private Device.RawPeakDataHeader* _rawPeakDataHeaderPointer;
      private UInt32* _fixedPointFrequencyPointer;
      private double* _sensorDataValuePointer;

      public SensorDataConverter(Device.DetectionController detectionController, Device.RawPeakDataController rawPeakDataController)
      {
         _detectionController = detectionController;
         _rawPeakDataController = rawPeakDataController;

         // Create a lookup to help us find the frequency offset for each channel.
         _dutChannelFrequencyOffsets = new int[_detectionController.UserDutChannelCount];

         for (int i = 0; i < _dutChannelFrequencyOffsets.Length; i++)
         {
            _dutChannelFrequencyOffsets[i] = _rawPeakDataController.GetDutChannelFrequencyOffset(i);
         }

         // Compute the maximum size of a sensor response.
         ResponseMaximumSizeInBytes = _detectionController.UserDutChannelCount * _detectionController.MaximumPeaksPerDutChannel * _SensorDataValueSizeInBytes;
      }

      /// <summary>
      /// Writes the response for a raw peak frame at offset: the header, then the current value of
      /// each sensor in list order. Each sensor first takes its peaks from its channel's peaks;
      /// sensors on one channel take them in turn, in the order of the list. Returns the length.
      /// </summary>
      internal int CreateSensorDataResponse(List<SensorBase> sensors, byte[] buffer, int offset, IntPtr rawPeakDataPointer)
      {
         _rawPeakDataHeaderPointer = (Device.RawPeakDataHeader*)rawPeakDataPointer;
         // The fixed-point frequencies begin HeaderLength bytes past the start of the frame.
         _fixedPointFrequencyPointer = (UInt32*)(rawPeakDataPointer + _rawPeakDataHeaderPointer->HeaderLength);
         // A new array per call, so peak consumption starts from zero for every frame.
         var consumedPeakCounts = new int[_dutChannelFrequencyOffsets.Length];
         fixed (byte* response = buffer)
         {
            // Values start right after the header, and slot i belongs to sensors[i].
            _sensorDataValuePointer = (double*)(response + offset + _SensorHeaderLengthInBytes);
            for (int i = 0; i < sensors.Count; i++)
            {
               var sensor = sensors[i];
               int channel = sensor.DutChannelIndex;
               // Inactive sensors and sensors whose channel lies beyond the lookup still get their
               // unchanged CurrentValue written, which keeps the slots aligned with the list.
               if (sensor.IsActive && channel < consumedPeakCounts.Length)
               {
                  // Remaining peaks equal the frame's count, capped at the per-channel maximum,
                  // minus those already taken. For example, 20 reported with a cap of 16 and 3
                  // consumed leaves 13, starting at the channel offset plus 3.
                  int peakCount = Math.Min((int)_rawPeakDataHeaderPointer->PeakCounts[4 + channel], _detectionController.MaximumPeaksPerDutChannel) - consumedPeakCounts[channel];
                  if (peakCount > 0)
                  {
                     // Update returns how many peaks it used, so the next sensor on the same
                     // channel starts after them.
                     consumedPeakCounts[channel] += sensor.Update(_fixedPointFrequencyPointer + _dutChannelFrequencyOffsets[channel] + consumedPeakCounts[channel], peakCount);
                  }
               }
               _sensorDataValuePointer[i] = sensor.CurrentValue;
            }
            // The header is cleared after the values are written, so the reserved fields end up
            // zero.
            for (int i = 0; i < _SensorHeaderLengthInBytes; i++)
            {
               response[offset + i] = 0;
            }
            *(ushort*)(response + offset + _SensorHeaderLengthOffsetInBytes) = _SensorHeaderLengthInBytes;
            // The status byte is copied straight from the raw frame.
            response[offset + _SensorStatusOffsetInBytes] = *((byte*)rawPeakDataPointer + Device.DataControllerBase.StatusOffsetInBytes);
            response[offset + _SensorAvailableBufferPercentageOffsetInBytes] = _rawPeakDataHeaderPointer->AvailableBuffer;
            *(UInt64*)(response + offset + _SensorSerialNumberOffsetInBytes) = _rawPeakDataHeaderPointer->SerialNumber;
            *(UInt64*)(response + offset + _SensorTimestampOffsetInBytes) = _rawPeakDataHeaderPointer->Timestamp;
            *(ushort*)(response + offset + _SensorCountOffsetInBytes) = (ushort)sensors.Count;
         }
         // For example, 5 sensors give 32 + 5 × 8 = 72 bytes.
         return _SensorHeaderLengthInBytes + sensors.Count * _SensorDataValueSizeInBytes;
      }
   }
}
