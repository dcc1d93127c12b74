/*
 * Exposes five configuration managers (internal, startup, OEM, user, sensor) as text commands that
 * load, save, export, import and reset instrument settings. Load and reset act only on the
 * internal manager, and save writes internal then startup. Export flattens each manager's
 * configuration into a self-describing binary record, concatenates the records and compresses
 * them. Import decompresses such a stream, parses the records one after another and routes each to
 * the manager that matches the record's type byte. The OEM manager may be null, and is then
 * skipped in both directions.
 */
using System;
using System.IO;
using System.Threading;
using LanraTix.Hyperion.Extensions;
using LanraTix.Hyperion.Instrument.Commanding;
namespace LanraTix.Hyperion.Instrument.Configuration
{
    public class ConfigurationCommandProvider : ICommandProvider
    {

        /// <summary>
        /// Stores the managers without checks. Every manager except the OEM one is dereferenced by
        /// at least one handler, so only the OEM argument can be null.
        /// </summary>
        public ConfigurationCommandProvider(ConfigurationManager internalConfigurationManager, ConfigurationManager startupConfigurationManager, 
                                            ConfigurationManager oemConfigurationManager, ConfigurationManager userConfigurationManager, 
                                            ConfigurationManager sensorConfigurationManager)
        {
            _internalConfigurationManager   = internalConfigurationManager;
            _startupConfigurationManager    = startupConfigurationManager;
            _oemConfigurationManager        = oemConfigurationManager;
            _userConfigurationManager       = userConfigurationManager;
            _sensorConfigurationManager     = sensorConfigurationManager;
        }

        /// <summary>
        /// Builds a new array of command descriptors on each read. #ImportInstrumentSettings and
        /// #RestoreInstrumentSettings share one handler, which tells them apart by the request
        /// name.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                return new Command[]
                           {
                               new Command("#LoadInstrumentSettings",
                                           "Load the instrument (startup is not included) configuration and apply it to the operational settings. The values" +
                                           "are temporary unless explicitly saved using #SaveInstrumentSettings.",
                                           LoadInstrumentSettings, "System", false, false),
                               new Command("#SaveInstrumentSettings",
                                           "Save the current instrument and startup configurations.",
                                           SaveInstrumentSettings, "System", false, false),
                               new Command("#ExportInstrumentSettings",
                                           "Retrieve a binary representation of the instrument configurations (Internal, Startup, OEM, and User). A " +
                                           "single optional boolean parameter set to 1 (or true or enabled) can be used to retrieve uncompressed " +
                                           "data. If no parameter or 0 (or false or disabled) is presnet the configuration data will be compressed.",
                                           ExportInstrumentSettings, "System", false, false),
                               new Command("#ImportInstrumentSettings",
                                           "Set the instrument configuration using the specified bytes. During an import the unit specific settings " +
                                           "(i.e. calibration, serial number, etc) ARE NOT modified. Use #RestoreInstrumentSettings to update ALL of " +
                                           "the instrument configuration from the stored configuration. Regardless, The values are temporary unless " +
                                           "explicitly saved using #SaveInstrumentSettings. A single optional boolean parameter set to 1 (or true or " +
                                           "enabled) can be used to retrieve uncompressed data. If no parameter or 0 (or false or disabled) is presnet " +
                                           "the configuration data will be compressed.",
                                           UpdateInstrumentSettings, "System", false, true),
                               new Command("#RestoreInstrumentSettings",
                                           "Set the instrument configuration using the specified bytes. During an import the unit specific settings " +
                                           "(i.e. calibration, serial number, etc) ARE NOT modified. Use #RestoreInstrumentSettings to update ALL of " +
                                           "the instrument configuration from the stored configuration. Regardless, The values are temporary unless " +
                                           "explicitly saved using #SaveInstrumentSettings. A single optional boolean parameter set to 1 (or true or " +
                                           "enabled) can be used to retrieve uncompressed data. If no parameter or 0 (or false or disabled) is presnet " +
                                           "the configuration data will be compressed.",
                                           UpdateInstrumentSettings, "System", false, true),
                               new Command("#ResetInstrumentSettings",
                                           "Set the instrument (startup not included) configuration to the manufacturing default values.",
                                           ResetInstrumentSettings, "System", false, false),
                           };
            }
        }

        /// <summary>
        /// Reads only the internal configuration from its repository and pushes it into the
        /// connected providers. If the read fails, Load applies defaults itself, so this handler
        /// returns Success in either case.
        /// </summary>
        private CommandResponse LoadInstrumentSettings(CommandRequest request)
        {
            _internalConfigurationManager.Load();
            return new CommandResponse(CommandExitStatus.Success, "The configuration has been retrieved and the operational settings have been updated.");
        }

        /// <summary>
        /// Persists the internal configuration, then the startup configuration, with a 100 ms pause
        /// between the two writes. Each Save takes a fresh snapshot of its providers' values, so
        /// the startup snapshot is taken after the pause.
        /// </summary>
        private CommandResponse SaveInstrumentSettings(CommandRequest request)
        {
            _internalConfigurationManager.Save();
            Thread.Sleep(100);
            _startupConfigurationManager.Save();
            
            return new CommandResponse(CommandExitStatus.Success, "The internal and startup settings have been stored in persistent storage.");
        }

        private CommandResponse ExportInstrumentSettings(CommandRequest request)
        {
            byte[] data = _internalConfigurationManager.GetConfiguration().FlattenToBytes();
            byte[] startupData = _startupConfigurationManager.GetConfiguration().FlattenToBytes();
            byte[] userData    = _userConfigurationManager.GetConfiguration().FlattenToBytes();
            // With no OEM manager the empty array adds nothing, so the export holds four records
            // instead of five.
            byte[] oemData    = _oemConfigurationManager==null?new byte[0]:_oemConfigurationManager.GetConfiguration().FlattenToBytes();
            byte[] sensorData  = _sensorConfigurationManager.GetConfiguration().FlattenToBytes();

            // The buffer is sized exactly to the five flattened records. A MemoryStream over a
            // caller-supplied array cannot grow, so the writes below fill it end to end in the
            // order internal, startup, user, OEM, sensor.
            byte[] buffer = new byte[data.Length + startupData.Length + userData.Length + oemData.Length + sensorData.Length];

            using (MemoryStream memoryStream = new MemoryStream(buffer))
            {
                memoryStream.Write(data, 0, data.Length);
                memoryStream.Write(startupData, 0, startupData.Length);
                memoryStream.Write(userData, 0, userData.Length);
                memoryStream.Write(oemData, 0, oemData.Length);
                memoryStream.Write(sensorData, 0, sensorData.Length);
            }
             
            // The concatenated records are compressed with the Compress extension before being
            // returned; UpdateInstrumentSettings reverses this with Decompress.
            buffer = buffer.Compress();


            // The response text is a readable dump of the same five configurations, built by
            // flattening each one again. The binary payload travels separately as the third
            // constructor argument.
            string debug = _internalConfigurationManager.GetConfiguration().FlattenToString()
                            + _startupConfigurationManager.GetConfiguration().FlattenToString()
                            + _userConfigurationManager.GetConfiguration().FlattenToString()
                            + (_oemConfigurationManager==null?string.Empty:_oemConfigurationManager.GetConfiguration().FlattenToString())
                            + _sensorConfigurationManager.GetConfiguration().FlattenToString();

            return new CommandResponse(CommandExitStatus.Success, debug, buffer);
        }

        /// <summary>
        /// Parses the decompressed content as back-to-back configuration records and hands each one
        /// to the manager for its type. For example, an export of 5 records is consumed in 5
        /// passes, with the cursor advancing by each record's length.
        /// </summary>
        private CommandResponse UpdateInstrumentSettings(CommandRequest request)
        {
            // The check ignores case. #RestoreInstrumentSettings sets applyToAll, which is passed
            // as includeUnitSpecificSettings; #ImportInstrumentSettings passes false, so providers
            // can leave unit-specific settings alone.
            bool applyToAll = request.Name.ToLower().StartsWith("#restore");

            byte[] buffer = request.Content.Decompress();
            int cursor = 0;
            while (cursor < buffer.Length)
            {
                int numberOfBytes;
                // CreateFromBytes throws InvalidOperationException on malformed data. That
                // exception escapes this handler, and records applied in earlier passes stay
                // applied.
                InstrumentConfiguration configuration = InstrumentConfiguration.CreateFromBytes(buffer, out numberOfBytes, cursor );
            
                // A null result means the record's version byte did not match. Parsing stops
                // there, the remaining bytes are ignored and the command still returns Success.
                if (configuration == null)
                    break;
            
                // Routing uses the type byte inside the record, not its position, so records may
                // arrive in any order. A type outside these five cases is parsed but applied
                // nowhere.
                switch (configuration.ConfigurationType)
                {
                    case ConfigurationType.Internal:
                        _internalConfigurationManager.SetConfiguration(configuration, applyToAll);
                        break;
                    case ConfigurationType.Startup:
                        _startupConfigurationManager.SetConfiguration(configuration, applyToAll);
                        break;
                    case ConfigurationType.User:
                        _userConfigurationManager.SetConfiguration(configuration, applyToAll);
                        break;
                    case ConfigurationType.OEM:
                        if (_oemConfigurationManager != null)
                            _oemConfigurationManager.SetConfiguration(configuration, applyToAll);
                        break;
                    case ConfigurationType.Sensor:
                        _sensorConfigurationManager.SetConfiguration(configuration, applyToAll);
                        break;
                }
                // Writes the type, start offset and length of each record to the console.
                Console.WriteLine($"Create => {configuration.ConfigurationType}");
                Console.WriteLine(cursor);
                // numberOfBytes covers the whole record, including its 4-byte header and 2-byte
                // count, so the cursor lands on the next record's version byte.
                cursor += numberOfBytes;
                Console.WriteLine(numberOfBytes);
                Console.WriteLine("-----");
            }

            return new CommandResponse(CommandExitStatus.Success, 
                      "The settings have been updated to the specified configuration. To persist these values use #SaveInstrumentSettings.");
        }

        /// <summary>
        /// Resets only the internal manager, which hands null to its providers so they fall back to
        /// defaults. Nothing is written to storage.
        /// </summary>
        private CommandResponse ResetInstrumentSettings(CommandRequest request)
        {
            _internalConfigurationManager.Reset();
            return new CommandResponse(CommandExitStatus.Success, 
                                       "The instrument settings have been reset to their default values. To persist " +
                                       "these values use #SaveInstrumentSettings");
        }

        /// <summary>
        /// The five managers the commands act on; _oemConfigurationManager is the only one checked
        /// for null.
        /// </summary>
        private ConfigurationManager _internalConfigurationManager;
        private ConfigurationManager _startupConfigurationManager;
        private ConfigurationManager _oemConfigurationManager;
        private ConfigurationManager _userConfigurationManager;
        private ConfigurationManager _sensorConfigurationManager;
    }
}
