/*
 * Moves sensors between the sensor controller and the instrument configuration. GetConfiguration
 * stores each sensor as a setting keyed by its name, holding both its binary and its text export.
 * SetConfiguration rebuilds a sensor from each key/binary pair; it adds the sensor when no
 * existing name matches case-insensitively and updates it otherwise. It then marks the sensor
 * available only when its channel index is below the channel count given at construction. The
 * includeUnitSpecificSettings argument is not read.
 */
using System;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Sensing
{
   public class UserSensorConfigurationProvider : Configuration.IConfigurationProvider
   {
      private SensorController _sensorController;
      private int _dutChannelCount;
      
      public UserSensorConfigurationProvider(SensorController sensorController, int dutChannelCount)
      {
         // Store the provided object.
         _sensorController = sensorController;
         _dutChannelCount = dutChannelCount;
      }

      public void GetConfiguration(Configuration.InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
      {
         foreach (var sensor in _sensorController.Sensors)
         {
            configuration.SetInstrumentSetting(sensor.Name, sensor.ExportToBytes(), sensor.ExportToString());
         }
      }
      public void SetConfiguration(Configuration.InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
      {
         if (configuration == null)
         {
            return;
         }

         // The names are lowercased once before the loop, so the comparison below is
         // case-insensitive and uses this snapshot only.
         var sensorNames = _sensorController
             .GetSensorNames()
             .Select(n => n.ToLower())
             .ToArray();

         foreach (var pair in configuration)
         {
            var name = pair.Key;
            var binary = pair.Value;

            // A pair that fails is reported on the console and skipped, and the remaining pairs
            // are still restored.
            try
            {
               var sensor = SensorBase.Create(name, binary);

               // If the sensor does not already exist, add it. Otherwise, update the existing sensor.
               if (!sensorNames.Contains(name.ToLower()))
               {
                  _sensorController.AddSensor(sensor);
               }
               else
               {
                  _sensorController.UpdateSensor(sensor);
               }

               // Set if available based on the DUT channel count.
               sensor.IsAvailable = sensor.DutChannelIndex < _dutChannelCount;
            }
            catch (Exception ex)
            {
               Console.WriteLine($"   --- Restore sensor '{name}' failed. ---");
               Console.WriteLine($"   --- {ex.Message}");
            }
         }
      }
   }
}
