using System;
using System.Collections.Generic;
using System.Threading;


namespace LanraTix.Hyperion.Instrument.Sensing
{
   /// <summary>
   /// Turns each new raw peak buffer into a sensor data response and stores it in its own ring of
   /// cached buffers for streaming.
   /// </summary>
   public class SensorDataController : Device.PeakDataControllerBase
   {
      /// <summary>
      /// The mask arithmetic below needs this to be a power of two, so that the count minus one is
      /// an all-ones mask.
      /// </summary>
      private const int _NumberOfCachedUserDataBuffers = 4096;
      private const int _CachedDataBufferMaximumIndex = _NumberOfCachedUserDataBuffers - 1;

      // Objects provided.
      private SensorController _sensorController;
      private SensorDataConverter _sensorDataConverter;
      private Device.RawPeakDataController _rawPeakDataController;

      // Internal.
      private List<SensorBase> _sensors;
      private byte[][] _cachedSensorDataBuffers;
      private int[] _cachedSensorDataBufferLengths;
      private AutoResetEvent _rawPeakDataAutoResetEvent = new AutoResetEvent(false);
      private int _rawCacheIndex;
      private int _rawMaxCacheIndex;
      private IntPtr _rawPeakDataPointer;

      /// <summary>
      /// Create a new instance of SensorDataController.
      /// </summary>
      public SensorDataController(SensorController sensorController, SensorDataConverter sensorDataConverter, Device.RawPeakDataController rawPeakDataController) : base("Sensor", _NumberOfCachedUserDataBuffers, sensorDataConverter.ResponseMaximumSizeInBytes)
      {
         // Store the provided objects.
         _sensorController = sensorController;
         _sensorDataConverter = sensorDataConverter;
         _rawPeakDataController = rawPeakDataController;

         // Initialize the cached data buffer.
         _cachedSensorDataBuffers = new byte[_NumberOfCachedUserDataBuffers][];
         _cachedSensorDataBufferLengths = new int[_NumberOfCachedUserDataBuffers];

         for (int i = 0; i < _NumberOfCachedUserDataBuffers; i++)
         {
            // Every slot is allocated at the largest possible response size once, up front, so
            // nothing is allocated in the read loop. The real length of a slot is kept apart in
            // _cachedSensorDataBufferLengths.
            _cachedSensorDataBuffers[i] = new byte[_sensorDataConverter.ResponseMaximumSizeInBytes];
         }

         // Register to receive user data updates.
         _rawPeakDataController.RegisterDataReceiver(this, _rawPeakDataAutoResetEvent, OnReceivedDataError);
      }

      /// <summary>
      /// The whole slot buffer is returned, and only the returned length of it holds valid data.
      /// </summary>
      public override int GetDataBuffer(int index, out byte[] buffer)
      {
         buffer = _cachedSensorDataBuffers[index];

         return _cachedSensorDataBufferLengths[index];
      }

      protected unsafe override void ReadFromHardware()
      {
         ulong timestampFpga;
         ulong previousTimestampFpga = 0;

         // Initialize the sensors.
         _sensors = _sensorController.GetSensorsToUpdate();

         // Enable data ready event handling.
         _rawCacheIndex = _rawPeakDataController.IncomingCacheIndex;
         // The "& max" wrap assumes that the raw controller's buffer count is also a power of two.
         _rawMaxCacheIndex = _rawPeakDataController.NumberOfCachedDataBuffers - 1;
         _rawPeakDataController.ActivateDataReceiver(this);

         // Process incoming raw peak data until disabled.
         while (Enabled)
         {
            // Check to see if we have to update our list of sensors.
            if (_sensorController.SensorListUpdated)
            {
               _sensors = _sensorController.GetSensorsToUpdate();
            }

            // Looped rather than a single wait, because an auto-reset event can be left signalled
            // by an earlier write. The test makes sure a new raw buffer has really arrived, and the
            // wait is bounded so that a stop is noticed when no raw data arrives.
            if (_rawCacheIndex == _rawPeakDataController.IncomingCacheIndex)
            {
               _rawPeakDataAutoResetEvent.WaitOne(100);
               continue;
            }

            _rawPeakDataPointer = _rawPeakDataController.GetDataPointer((ushort)_rawCacheIndex);
            _rawCacheIndex = (_rawCacheIndex + 1) & _rawMaxCacheIndex;

            // Conditionalize for the data we need to create a new user data buffer.
            timestampFpga = (ulong)*(Int64*)(_rawPeakDataPointer + 4).ToPointer();
            // A response is built only for a strictly newer timestamp. This skips repeated or
            // stale raw buffers, and also skips a timestamp of 0 on the first pass.
            if (timestampFpga > previousTimestampFpga && _rawPeakDataController.IsReady)
            {
               // Create a new SensorDataResponse data buffer.
               _cachedSensorDataBufferLengths[IncomingCacheIndex] = _sensorDataConverter.CreateSensorDataResponse(_sensors, _cachedSensorDataBuffers[IncomingCacheIndex], 0, _rawPeakDataPointer);

               // Save for future processing.
               previousTimestampFpga = timestampFpga;

               // Make the data available to other objects.
               MostRecentCacheIndex = IncomingCacheIndex;
               // The ring index advances with the mask. With 4096 slots, index 4095 wraps to 0.
               OnDataReceived((IncomingCacheIndex + 1) & _CachedDataBufferMaximumIndex);
            }
         }

         // Finalize the device controller.
         _rawPeakDataController.DeactivateDataReceiver(this);
      }

      /// <summary>
      /// Called back by the raw controller on a data error, to move the read position on to
      /// newIndex.
      /// </summary>
      private void OnReceivedDataError(int newIndex)
      {
         _rawCacheIndex = newIndex;
      }
   }
}
