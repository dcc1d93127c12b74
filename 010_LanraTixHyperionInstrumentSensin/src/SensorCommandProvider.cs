/*
 * Exposes six sensor commands through the Commands property, each bound to a private handler that
 * reads fields from the request content and returns a CommandResponse with an exit status, a text
 * message and optional binary content. The handlers share only the three objects injected at
 * construction. The sensor controller serves listing, export, add, remove and value lookup. The
 * configuration manager serves saving. The detection controller supplies the channel count used to
 * check added sensors. Argument checks live in each handler: adding needs more than three fields
 * and a channel from 1 to UserDutChannelCount, while removing and reading a value need exactly one
 * field.
 */
using System;
using System.Linq;
using System.Text;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Sensing
{
   public class SensorCommandProvider : Commanding.ICommandProvider
   {
      /// <summary>
      /// Written as the first two bytes of the binary export; BitConverter uses host byte order, so
      /// a little-endian host emits 01 00.
      /// </summary>
      private const ushort _SensorBinaryExportVersion = 1;

      /// <summary>
      /// Set only in the constructor and read by the handlers below; they are never reassigned
      /// afterwards.
      /// </summary>
      private SensorController _sensorController;
      private Configuration.ConfigurationManager _sensorConfigurationManager;
      private Device.DetectionController _detectionController;
     
      /// <summary>
      /// Create a new instance of SensorCommandProvider.
      /// </summary>
      public SensorCommandProvider(SensorController sensorController, Configuration.ConfigurationManager sensorConfigurationManager, Device.DetectionController detectionController)
      {
         _sensorController = sensorController;
         _sensorConfigurationManager = sensorConfigurationManager;
         _detectionController = detectionController;
      }

      /// <summary>
      /// Provide the specific set of non-device commands.
      /// </summary>
      public Commanding.Command[] Commands
      {
         // A fresh array and fresh delegates are built on every read of the property; all six
         // commands share the "Sensors" group and the same flag values.
         get
         {
            // Create the sensor commands.
            return new Commanding.Command[]
            {
               new Commanding.Command("#ExportSensors", "Export the sensors. The messages contains readable descriptions of each sensor.", new Commanding.CommandDelegate(ExportSensorConfiguration), "Sensors", true, false, 0),
               new Commanding.Command("#SaveSensors", "Save the defined sensors.", new Commanding.CommandDelegate(SaveSensorConfiguration), "Sensors", true, false, 0),
               new Commanding.Command("#GetSensorNames", "Get the names of the sensors. The order of the names corresponds to the order of the data values on the streaming sensor data port. The names are space delimited in both the message and the content fields of the response.", new Commanding.CommandDelegate(GetSensorNames), "Sensors", true, false, 0),
               new Commanding.Command("#AddSensor", "Add a new sensor. The first field is the name, the second is the model (ie os7510), the third is the sensor channel number, the fourth is distance (in meters) and any additional parameters are sensor specific (ie the wavelength band for the os7510).", new Commanding.CommandDelegate(AddSensor), "Sensors", true, false, 0),
               new Commanding.Command("#RemoveSensor", "Remove a new sensor by name.", new Commanding.CommandDelegate(RemoveSensor), "Sensors", true, false, 0),
               new Commanding.Command("#GetSensorValueByName", "Get the current value of a sensor by name", new Commanding.CommandDelegate(GetSensorValue), "Sensors", true, false, 0)
            };
         }
      }

      /// <summary>
      /// Export the sensor configuration. Useful for reference during sensor setup. 
      /// </summary>
      /// <param name="request"></param>
      /// <returns></returns>
      private Commanding.CommandResponse ExportSensorConfiguration(Commanding.CommandRequest request)
      {
         // Export the sensor configuration for human reference.
         string message = string.Join(string.Empty, _sensorController.Sensors.Select(s => s.Name + " (" + s.CurrentValue + ")" + s.ExportToString() + "\r\n"));

         // Binary is version, count, and then each individually binary sensor config. 
         byte[] content = BitConverter.GetBytes(_SensorBinaryExportVersion).Concat(BitConverter.GetBytes((ushort)_sensorController.Sensors.Count())).Concat(_sensorController.Sensors.SelectMany(s => s.ExportToBytes())).ToArray();

         // Everything is okay.
         Commanding.CommandExitStatus exitStatus = Commanding.CommandExitStatus.Success;

         // The sensors are enumerated separately for the message, the count and the bytes, so all
         // three must see the same list. With three sensors on a little-endian host, the content
         // starts 01 00 03 00 and is followed by each sensor's ExportToBytes output in that order.
         return new Commanding.CommandResponse(exitStatus, message, content);
      }

      /// <summary>
      /// Save the sensor configuration to disk.
      /// </summary>
      /// <param name="request"></param>
      /// <returns></returns>
      private Commanding.CommandResponse SaveSensorConfiguration(Commanding.CommandRequest request)
      {
         // Save the configuration.
         _sensorConfigurationManager.Save();

         // Build the standard response.
         string message = "The sensors have been successfully saved.";
         // No binary payload is returned. Success is reported unconditionally once Save returns,
         // and any exception from Save leaves this handler without building a response.
         byte[] content = null;
         Commanding.CommandExitStatus exitStatus = Commanding.CommandExitStatus.Success;

         return new Commanding.CommandResponse(exitStatus, message, content);
      }

      /// <summary>
      /// Get the set of sensor names.
      /// </summary>
      /// <param name="request"></param>
      /// <returns></returns>
      private Commanding.CommandResponse GetSensorNames(Commanding.CommandRequest request)
      {
         // The message and the content carry the same space-joined text. An empty sensor list
         // gives an empty string and a zero-length byte array, still with Success.
         string message;
         byte[] content;
         Commanding.CommandExitStatus exitStatus;

         // Get the sensor names.
         string sensorNames = string.Join(" ", _sensorController.GetSensorNames());

         message = sensorNames;
         // Encoding.ASCII replaces characters outside ASCII with '?', so non-ASCII names differ
         // between the message and the content bytes.
         content = Encoding.ASCII.GetBytes(sensorNames);
         exitStatus = Commanding.CommandExitStatus.Success;

         // Build the final response.
         return new Commanding.CommandResponse(exitStatus, message, content);
      }

      /// <summary>
      /// Add a new sensor to the instrument.
      /// </summary>
      /// <param name="request"></param>
      /// <returns></returns>
      private Commanding.CommandResponse AddSensor(Commanding.CommandRequest request)
      {
         string message;
         byte[] content;
         Commanding.CommandExitStatus exitStatus;
         // Initialized because the && chain below may skip TryParseInt32, yet the else branch
         // still reads the value for its checks and message.
         int dutChannelIndex = 0;

         // Parse the request.
         var qualifiedArgs = request.Content.AsCommandFields();
         // Field order is name, model, channel, distance, then sensor-specific values, and the
         // channel is 1-based. With four channels, "s1 os7510 2 10.5 C" passes (five fields,
         // channel 2), while "s1 os7510 0 10.5 C" fails on the range check.
         if (qualifiedArgs.Length > 3 && qualifiedArgs[2].TryParseInt32(out dutChannelIndex) && dutChannelIndex > 0 && dutChannelIndex <= _detectionController.UserDutChannelCount)
         {
            var name = qualifiedArgs[0];

            // The name is passed separately, and the array handed over starts at the model, so the
            // channel sits at index 1 of it.
            var sensor = SensorBase.Create(name, qualifiedArgs.Skip(1).ToArray());

            _sensorController.AddSensor(sensor);

            // The doubled braces are format escapes, so the Id appears wrapped in literal braces
            // in the message.
            message = string.Format("A sensor with ID {{{0}}} was successfully created and added to the instrument.", sensor.Id);
            content = null;
            exitStatus = Commanding.CommandExitStatus.Success;
         }
         else
         {
            // The branches are tested in order: too few fields first, then a channel out of range.
            // The last branch is reached only when the parse failed but left dutChannelIndex
            // inside the valid range.
            if (qualifiedArgs.Length <= 3)
            {
               message = "A minimum of 5 parameters (name, model, channel #, distance, and at least 1 sensor related value) are required to create a sensor.";
            }
            else if (dutChannelIndex < 1 || dutChannelIndex > _detectionController.UserDutChannelCount)
            {
               // For example, channel 0 on a four-channel unit yields "Specified channel number 0
               // is invalid. Valid channel numbers are 1 to 4".
               message = $"Specified channel number {dutChannelIndex} is invalid. Valid channel numbers are " +
                         $"1 to {_detectionController.UserDutChannelCount}";
            }
            else
            {
               message = "Add sensor request is invalid. Please ensure that the correct number of parameters are " +
                         "being passed and that the channel number is valid for your instrument.";
            }
            content = null;
            exitStatus = Commanding.CommandExitStatus.Failure;
         }

         return new Commanding.CommandResponse(exitStatus, message, content);
      }

      /// <summary>
      /// Remove a sensor by name.
      /// </summary>
      /// <param name="request"></param>
      /// <returns></returns>
      private Commanding.CommandResponse RemoveSensor(Commanding.CommandRequest request)
      {
         string message;
         byte[] content;
         Commanding.CommandExitStatus exitStatus;

         // Parse the request.
         var qualifiedArgs = request.Content.AsCommandFields();
         // Zero fields or more than one field both fail. The success message is built without
         // checking any result from RemoveSensor.
         if (qualifiedArgs.Length == 1)
         {
            var name = qualifiedArgs[0];

            _sensorController.RemoveSensor(name);

            message = $"Sensor '{name}' was successfully removed.";
            content = null;
            exitStatus = Commanding.CommandExitStatus.Success;
         }
         else
         {
            message = "Please specify a sensor name.";
            content = null;
            exitStatus = Commanding.CommandExitStatus.Failure;
         }

         return new Commanding.CommandResponse(exitStatus, message, content);
      }

      /// <summary>
      /// Get back the current value of a sensor by name.
      /// </summary>
      /// <param name="request"></param>
      /// <returns></returns>
      private Commanding.CommandResponse GetSensorValue(Commanding.CommandRequest request)
      {
         string message;
         byte[] content;
         Commanding.CommandExitStatus exitStatus;

         // Parse the request.
         var qualifiedArgs = request.Content.AsCommandFields();
         // Exactly one field, the sensor name, is accepted. On success the content holds
         // BitConverter's bytes of the returned value in host byte order.
         if (qualifiedArgs.Length == 1)
         {
            var value = _sensorController.GetSensorValue(qualifiedArgs[0]);

            message = $"The current is {value}.";
            content = BitConverter.GetBytes(value);
            exitStatus = Commanding.CommandExitStatus.Success;
         }
         else
         {
            message = "Please specify a valid sensor name.";
            content = null;
            exitStatus = Commanding.CommandExitStatus.Failure;
         }

         return new Commanding.CommandResponse(exitStatus, message, content);
      }
   }
}
