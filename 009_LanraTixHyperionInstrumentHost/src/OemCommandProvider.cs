/*
 * Provides OEM identity commands that read or write the manufacturer, model and serial strings
 * held in a shared OemController, plus one command that saves settings through the
 * ConfigurationManager. All six get and set commands go to ConfigureOemInformation. It tells them
 * apart by the request kind and by the command name with its first four characters removed. Set
 * commands change only the in-memory controller, so a value reaches persistent storage only when
 * #SaveOemSettings is issued afterwards.
 */
using System;
using System.Text;

using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Host
{
    public class OemCommandProvider : ICommandProvider
    {
        private OemController _oemController;
        private ConfigurationManager _oemConfigurationManager;

        public OemCommandProvider(OemController oemController, ConfigurationManager configurationManager)
        {
            _oemController = oemController;
            _oemConfigurationManager = configurationManager;
        }

        /// <summary>
        /// A new array is built on every read, and every command in it is grouped under "OEM".
        /// </summary>
        public Commanding.Command[] Commands
        {
            get
            {
                return new Commanding.Command[]
                {
                    new Commanding.Command("#SetOemManufacturer", "Set the name of the OEM manufacturer.", ConfigureOemInformation, "OEM", false), 
                    new Commanding.Command("#GetOemManufacturer", "Get the name of the OEM manufacturer.", ConfigureOemInformation, "OEM", false), 
                    new Commanding.Command("#SetOemModel", "Set the name of the OEM model.", ConfigureOemInformation, "OEM", false), 
                    new Commanding.Command("#GetOemModel", "Get the name of the OEM model.", ConfigureOemInformation, "OEM", false), 
                    new Commanding.Command("#SetOemSerialNumber", "Set the name of the OEM serial number.", ConfigureOemInformation, "OEM", false), 
                    new Commanding.Command("#GetOemSerialNumber", "Get the name of the OEM serial number.", ConfigureOemInformation, "OEM", false), 
                    new Commanding.Command("#SaveOemSettings", "Save the current OEM settings to flash.", SaveOemSettings, "OEM", false), 
                };
            }
        }

        /// <summary>
        /// A get request returns the value as ASCII bytes with a readable message. A set request
        /// needs exactly one field and replies with no data. Example: "#SetOemModel" without its
        /// first four characters is "OemModel", which upper-cases to "OEMMODEL" and selects the
        /// model case.
        /// </summary>
        private CommandResponse ConfigureOemInformation(CommandRequest request)
        {
            string message = null;
            byte[] dataResponse;

            CommandExitStatus exitStatus;
            string value;
            if (request.IsGetRequest)
            {
                // Substring(4) removes the "#Get" or "#Set" prefix, so the same case labels serve
                // both directions.
                switch (request.Name.Substring(4).ToUpper())
                {
                    case "OEMMANUFACTURER":
                        value = _oemController.Manufacturer;
                        message = "OEM Manufacturer is set to " + _oemController.Manufacturer + ".";
                        break;
                    case "OEMMODEL":
                        value = _oemController.Model;
                        message = "OEM Model is set to " + _oemController.Model + ".";
                        break;
                    case "OEMSERIALNUMBER":
                        value = _oemController.SerialNumber;
                        message = "OEM Serial Number is set to " + _oemController.SerialNumber + ".";
                        break;
                    default:
                        // An unknown name raises an exception here instead of returning a Failure
                        // response.
                        throw new InvalidOperationException(request.Name + " is not a valid OEM command.");
                }

                // Encoding.ASCII turns each non-ASCII character into '?', so the bytes returned
                // can differ from the stored string.
                dataResponse = System.Text.Encoding.ASCII.GetBytes(value);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var args = request.Content.AsCommandFields();
                // Zero fields or more than one field give a Failure response and leave the
                // controller unchanged.
                if (args.Length == 1)
                {
                    value = args[0];
                    switch (request.Name.Substring(4).ToUpper())
                    {
                        case "OEMMANUFACTURER":
                            _oemController.Manufacturer = value;
                            message = "OEM Manufacturer has been set to " + _oemController.Manufacturer + ".";
                            break;
                        case "OEMMODEL":
                            _oemController.Model = value;
                            message = "OEM Model has been set to " + _oemController.Model + ".";
                            break;
                        case "OEMSERIALNUMBER":
                            _oemController.SerialNumber = value;
                            message = "OEM Serial Number has been set to " + _oemController.SerialNumber + ".";
                            break;
                        default:
                            throw new InvalidOperationException(request.Name + " is not a valid OEM command.");
                    }

                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid OEM string.";
                    exitStatus = CommandExitStatus.Failure;
                    dataResponse = null;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }


        
        /// <summary>
        /// Ignores the request content and calls Save on the ConfigurationManager given to the
        /// constructor. The response is Success whenever Save returns without throwing.
        /// </summary>
        private CommandResponse SaveOemSettings(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] dataResponse;

            _oemConfigurationManager.Save();

            message = "The OEM settings have been stored in persistent storage.";
            dataResponse = null;
            exitStatus = CommandExitStatus.Success;

            return new CommandResponse(exitStatus, message, dataResponse);
        }
    }
}
