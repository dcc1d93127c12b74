/*
 * Exposes the startup settings held by a StartupController as named text commands. The Commands
 * getter builds eight Command entries in Get and Set pairs, and each pair shares one handler. Each
 * handler branches on request.IsGetRequest. A get reads a controller property and returns it as
 * text plus raw bytes; a set parses a single argument field, checks it and writes the controller
 * property. Writes change only the in-memory controller, and the command help text tells users to
 * save settings and reboot before they take effect.
 */
using System;
using System.Linq;
using System.Text;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument
{
    /// <summary>
    /// A class that provides the commands related to the StartupController
    /// </summary>
    public class StartupCommandProvider : ICommandProvider
    {
        /// <summary>
        /// Controller whose properties every handler reads or writes; it is the only state the
        /// provider holds, and as a class reference it is shared, so changes made here are seen by
        /// anything else holding the same instance.
        /// </summary>
        private StartupController _startupController;

        /// <summary>
        /// Creates the command provider with a reference to the StartupController instance
        /// </summary>
        /// <param name="startupController"></param>
        public StartupCommandProvider(StartupController startupController)
        {
            // The reference is stored as given; with null, construction succeeds and the first
            // handler call throws NullReferenceException.
            _startupController = startupController;
        }

        /// <summary>
        /// Gets the Commands defined within this provider
        /// </summary>
        public Command[] Commands
        {
            // Builds a fresh array on every read, so a caller that modifies the returned array
            // does not affect later reads.
            get
            {
                // Each Command gets a name, help text, handler, group and a flag; the Get and Set
                // entries of a setting name the same handler method, which picks its branch from
                // the request rather than from which entry matched.
                Command[] commands = new Command[]        {
                    new Command(
                        "#GetEnabledFeatures",
                        "Get the instruments features that are enabled and exposed. This is a bit field with the" +
                        "current entries: 0x01 - Channel Delay, OEM Information - 0x02. The content is returned " +
                        "as a UInt64 where each enabled feature value is OR'ed together.",
                         ConfigureFeatures,
                        "System",
                        true),
                    new Command(
                        "#SetEnabledFeatures",
                        "Set the instruments features that are enabled and exposed. This is a bit field with the" +
                        "current entries: 0x01 - Channel Delay, OEM Information - 0x02. The value is set as a UInt64 " +
                        "where each enabled feature value is " +
                        "OR'ed together.",
                        ConfigureFeatures,
                        "System",
                        false),
                    new Command(
                        "#SetDutChannelCount",
                        "Set the number of DUT channels. Valid values are 4, 8, 12, and 16.  #SaveStartupSettings " + 
                        "and #Reboot for the new setting to take effect.",
                        ConfigureDutChannelCount,
                        "Detection",
                        false),
                    new Command(
                        "#GetDutChannelCount",
                        "Get the number of DUT channels. Valid values are 4, 8, 12, 16. The value is returned as a Int32.",
                        ConfigureDutChannelCount,
                        "Detection",
                        true),
                    new Command(
                        "#SetFullSpectrumReferenceChannelsEnabled",
                        "Enable/Disable the collection and return of full spectrum data for the 4 optical reference channels. " +
                        "A value of 0 will disable and anything else will enable. #SaveInstrumentSettings and #Reboot for " + 
                        "the new setting to take effect.",
                        ConfigureFullSpectrumReferenceChannels,
                        "Detection",
                        false),
                    new Command(
                        "#GetFullSpectrumReferenceChannelsEnabled",
                        "Determine if the collection and return of full spectrum data for the 4 optical reference channels is enabled/disable.",
                        ConfigureFullSpectrumReferenceChannels,
                        "Detection",
                        false),
                        new Command(
                        "#SetStartupMaximumPeakCountPerDutChannel",
                        "Set the maximum number of DUT peaks recorded and transferred from the digital hardware. Valid values are " +
                        "64, 128, and 256 ONLY. This setting is configured at boot. After calling this command, use " +
                        "#SaveInstrumentSettings and reboot for the change to take affect.",
                        ConfigureDutPeakCountMaximum,
                        "Detection",
                        false),
                    new Command(
                        "#GetStartupMaximumPeakCountPerDutChannel",
                        "Get the maximum number of DUT peaks actively being transferred from the digital hardware. This setting is configured at boot. " +
                        "Modifications can be made using #SetStartupDutPeakCountMaximum, #SaveInstrumentSettings, and rebooting.",
                        ConfigureDutPeakCountMaximum,
                        "Detection",
                        false),
                };

                return commands;
            }
        }

        /// <summary>
        /// Serves both #GetEnabledFeatures and #SetEnabledFeatures. A get returns the Features
        /// value as text and as 8 bytes from BitConverter in the platform's byte order; a set
        /// accepts exactly one field that parses as UInt64.
        /// </summary>
        private CommandResponse ConfigureFeatures(CommandRequest request)
        {
            CommandExitStatus commandExitStatus;
            string description;
            byte[] content;

            if (request.IsGetRequest)
            {
                Features enabledFeatures = _startupController.EnabledFeatures;
                description = String.Format("The following features are enabled: {0}.", enabledFeatures);
                // Casting to UInt64 fixes the content at 8 bytes; for value 1 on a little-endian
                // host the content is 01 00 00 00 00 00 00 00.
                content = BitConverter.GetBytes((UInt64)enabledFeatures);
                commandExitStatus = CommandExitStatus.Success;
            }
            else
            {
                UInt64 featuresAsInt = 0;
                // Content is turned into fields only on the set path, since a get takes no
                // argument.
                string[] fields = request.Content.AsCommandFields();

                // Zero fields, two or more fields, or text that fails to parse all fall to the
                // InvalidArgument branch and leave the controller unchanged.
                if (fields.Length == 1 && fields[0].TryParseUInt64(out featuresAsInt))
                {
                    // Every parsed UInt64 is cast to Features and stored as is; for example, the
                    // field "3" stores the value 3, and the message formats (Features)3.
                    _startupController.EnabledFeatures = (Features)featuresAsInt;
                    description = String.Format("The following features have been enabled: {0}.", (Features)featuresAsInt);
                    content = null;
                    commandExitStatus = CommandExitStatus.Success;
                }
                else
                {
                    description = "Please specify a valid UInt64 that represents an OR'ed combination of the following" +
                        "feature values: 1 - ChannelDelay.";
                    content = null;
                    commandExitStatus = CommandExitStatus.InvalidArgument;
                }
            }

            return new CommandResponse(commandExitStatus, description, content);
        }
        
        /// <summary>
        /// Serves both DUT channel count commands. A get returns the count as text and as 4 bytes
        /// from BitConverter.GetBytes(Int32); a set stores the value only after the field count,
        /// parse and allowed-value checks below all pass.
        /// </summary>
        private CommandResponse ConfigureDutChannelCount(CommandRequest request)
        {
            string description;
            byte[] content;
            CommandExitStatus commandExitStatus;
            Int32 dutChannelCount;

            string[] fields = request.Content.AsCommandFields();
            
            if (request.IsGetRequest)
            {
                dutChannelCount = _startupController.DutChannelCount;
                description = String.Format("The number of DUT channels is {0}.", _startupController.DutChannelCount);
                // For 16 channels on a little-endian host the content is 10 00 00 00.
                content = BitConverter.GetBytes(dutChannelCount);
                commandExitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Only 4, 8, 12 or 16 is stored; any other value takes the InvalidArgument path.
                if (fields.Length == 1 && fields[0].TryParseInt32(out dutChannelCount) &&
                    ((dutChannelCount == 4) || (dutChannelCount == 8) || (dutChannelCount == 12) || (dutChannelCount == 16)))
                {
                    // Only the in-memory value changes here; nothing in this method persists it.
                    _startupController.DutChannelCount = dutChannelCount;
                    description = String.Format("The number of DUT channels has been set to {0}. Reboot immediately for the new value to be applied.", _startupController.DutChannelCount);
                    content = null;
                    commandExitStatus = CommandExitStatus.Success;
                }
                else
                {
                    description = "Please specify a valid DUT channel count {4, 8, 12, 16).";
                    content = null;
                    commandExitStatus = CommandExitStatus.InvalidArgument;
                }
            }

            return new CommandResponse(commandExitStatus, description, content);
        }

        /// <summary>
        /// Serves both full-spectrum reference channel commands. A get reports enabled or disabled
        /// and returns the flag as one byte from BitConverter.GetBytes(bool); a set needs exactly
        /// one field that TryParseBoolean accepts.
        /// </summary>
        private CommandResponse ConfigureFullSpectrumReferenceChannels(CommandRequest request)
        {
            string description;
            byte[] content;
            CommandExitStatus commandExitStatus;

            string[] fields = request.Content.AsCommandFields();

            if (request.IsGetRequest)
            {
                description = String.Format("The full spectrum reference channels are {0}.", _startupController.EnableFullSpectrumReferenceChannels ? "enabled" : "disabled");
                // BitConverter writes true as 1 and false as 0 in a single byte.
                content = BitConverter.GetBytes(_startupController.EnableFullSpectrumReferenceChannels);
                commandExitStatus = CommandExitStatus.Success;
            }
            else
            {
                bool enableFullSpectrumChannels;
                // TryParseBoolean decides which spellings count as true or false; the help text
                // and the error message describe the argument as 1 or 0.
                if (fields.Length == 1 && fields[0].TryParseBoolean(out enableFullSpectrumChannels))
                {
                    // The flag is recorded only on the controller; the response text points to
                    // #SaveInstrumentSettings to persist it for the next boot.
                    _startupController.EnableFullSpectrumReferenceChannels = enableFullSpectrumChannels;
                    description = String.Format("Use #SaveInstrumentSettings to persist the new value. The full spectrum reference channels will be {0} the next time the system boots.", 
                        enableFullSpectrumChannels ? "enabled" : "disabled");
                    content = null;
                    commandExitStatus = CommandExitStatus.Success;
                }
                else
                {
                    description = "Please specify 1/0 to enable/disable full spectrum reference channels.";
                    content = null;
                    commandExitStatus = CommandExitStatus.InvalidArgument;
                }
            }

            return new CommandResponse(commandExitStatus, description, content);
        }

        /// <summary>
        /// Serves both startup peak-count commands. A get returns MaximumPeaksPerDutChannel as text
        /// and as 4 bytes; a set stores the value only if it is exactly 64, 128 or 256, so 100 or
        /// 512, for example, is rejected.
        /// </summary>
        private CommandResponse ConfigureDutPeakCountMaximum(CommandRequest request)
        {
            string description;
            byte[] content;
            CommandExitStatus commandExitStatus;

            if (request.IsGetRequest)
            {
                description = string.Format("The startup DUT peak count maximum is {0}.", _startupController.MaximumPeaksPerDutChannel);
                content = BitConverter.GetBytes(_startupController.MaximumPeaksPerDutChannel);
                commandExitStatus = CommandExitStatus.Success;
            }
            else
            {
                int peakCount;
                // Fields are declared in this branch and stay in scope for the error message, so
                // the rejected text can be echoed back.
                string[] fields = request.Content.AsCommandFields();
                // The checks short-circuit in order: field count first, then parsing, then the
                // allowed-value test, so an unparseable field never reaches the comparison.
                if ((fields.Length == 1) && fields[0].TryParseInt32(out peakCount) && 
                    ((peakCount == 64) || (peakCount == 128) || (peakCount == 256)))
                {
                    _startupController.MaximumPeaksPerDutChannel = peakCount;
                    description = string.Format("The startup DUT peak count maximum has been set to {0}. Please use #SaveInstrumentSettings and #Reboot to apply the new value.", peakCount);
                    content = null;
                    commandExitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // With no fields the message shows '' instead of indexing into an empty array;
                    // with two or more fields only the first is echoed.
                    description = string.Format("'{0}' is not a valid value. Please specify a DUT peak count of 64, 128, or 256.", fields.Length > 0 ? fields[0] : string.Empty);
                    content = null;
                    commandExitStatus = CommandExitStatus.InvalidArgument;
                }
            }
            return new CommandResponse(commandExitStatus, description, content);
        }
    }
}
