using System;


namespace LanraTix.Hyperion.Instrument.Sensing
{
   public unsafe class SensorDataConverter
   {
      internal readonly int ResponseMaximumSizeInBytes;

      private const int _SensorDataValueSizeInBytes = sizeof(Double);

      /// <summary>
      /// The header is 32 bytes: a 2-byte length at 0, status at 2, buffer percentage at 3,
      /// reserved at 4, serial at 8, timestamp at 16, count at 24, reserved at 26 and reserved at
      /// 28.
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
      private int[] _dutChannelFrequencyOffsets;
      private Device.RawPeakDataHeader* _rawPeakDataHeaderPointer;
      private UInt32* _fixedPointFrequencyPointer;
      private double* _sensorDataValuePointer;

      /// <summary>
      /// Reads every channel's frequency offset once at construction, so a later change to the
      /// channel count or the offsets is not picked up.
      /// </summary>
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
   }
}
