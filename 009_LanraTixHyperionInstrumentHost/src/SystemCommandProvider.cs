/*
 * Provides the system and acquisition commands that read or change the identity, hardware
 * description, instrument name and user wavelength range stored in a shared SystemController.
 * Several command names share one handler, which picks the direction from IsGetRequest and, for
 * some commands, from the text of the command name. Identity reads prefer OemController values
 * when one is supplied, except for names containing "Manufacturer", which report the system
 * values. Every write goes to the SystemController. Each handler answers with a CommandResponse
 * holding a status, a readable message and, for reads, an ASCII or binary payload.
 */
using System;
using System.Linq;
using System.Text;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Host
{
    public class SystemCommandProvider : ICommandProvider
    {
        private SystemController _systemController;
        /// <summary>
        /// This may be null. The serial and model reads check for that and then use the system
        /// values.
        /// </summary>
        private OemController _oemController; 

        public SystemCommandProvider(SystemController systemController, OemController oemController)
        {
            _systemController = systemController;
            _oemController = oemController;
        }

        /// <summary>
        /// A new array is built on every read. Commands such as "#GetModel" and
        /// "#GetManufacturerModel" share one handler, which uses "Manufacturer" in the name to
        /// choose between OEM and system values.
        /// </summary>
        public Commanding.Command[] Commands
        {
            get
            {
                return new Commanding.Command[]
                {
                    new Commanding.Command("#GetProductPlatform", "Get the product platform for the instruement (ie hyperion).", QueryProductPlatform, "System", true), 
                    new Commanding.Command("#GetSerialNumber", "Get the instrument serial number.", ConfigureSerialNumber, "System", true), 
                    new Commanding.Command("#GetModel", "Get the instrument model.", ConfigureModel, "System", false), 
                    new Commanding.Command("#SetManufacturerModel", "Set the instrument model.", ConfigureModel, "System", false), 
                    new Commanding.Command("#GetManufacturerModel", "Get the instrument model.", ConfigureModel, "System", false), 

                    new Commanding.Command("#GetManufacturerSerialNumber", "Get the manufacturer (SIAXXX) instrument serial number.", ConfigureSerialNumber, "System", false), 
                    new Commanding.Command("#SetManufacturerSerialNumber", "Set the manufacturer (SIAXXX) instrument serial number.", ConfigureSerialNumber, "System", false), 

                    new Commanding.Command("#GetProductId", "Get the unique instrument Product Id (ie 000000).", ConfigureProductId, "System", false), 
                    new Commanding.Command("#SetProductId", "Set the unique instrument Product Id (ie 000000).", ConfigureProductId, "System", false), 

                    new Commanding.Command("#GetHardwareInformation", 
                        "Get the information that describes the hardware and its capabilities. The information is returned as a string with each field delimited by the '#' character. The fields are 'info_version#model#board_version#board_revision#num_physical_ch#num_active_ch#amp_type#polar_type#redundancy_type'.", 
                        ConfigureHardwareInformation, "System", true), 
                    new Commanding.Command("#SetHardwareInformation", 
                        "Set the information that describes the hardware and its capabilities. The information is returned as a string with each field delimited by the '#' character. The fields are 'info_version#model#board_version#board_revision#num_physical_ch#num_active_ch#amp_type#polar_type'. Valid models are (SI155, SI255), board version must be greater than zero, board revision is a 1 or 2 character string, number of active channels must not exceed the number of physical channels, number of physical channels must be 1 to 16, amplification types are (linear, log), polarization types are (uncontrolled,depolarized), and redundancy typeare are (None, Full). A common example valid key is '1.0#si255#0.93#D#16#4#Linear#Uncontrolled#None'.", 
                        ConfigureHardwareInformation, "System"), 

                    new Commanding.Command("#GetInstrumentName", "Get the name of the instrument (Lab-1). The maximum length is 20 characters.", ConfigureInstrumentName, "System", true), 
                    new Commanding.Command("#SetInstrumentName", "Get the name of the instrument (Lab-1). The maximum length is 20 characters. Names with spaces should be passed in single quotation marks.", ConfigureInstrumentName, "System", true), 

                    new Commanding.Command("#GetUserWavelengthStart", "Get the starting wavelength (in nm).", ConfigureUserWavelengthRange, "Acquisition", true), 
                    new Commanding.Command("#SetUserWavelengthStart", "Set the starting wavelength (in nm).", ConfigureUserWavelengthRange, "Acquisition"), 
                    new Commanding.Command("#GetUserWavelengthStop", "Get the stop wavelength (in nm)", ConfigureUserWavelengthRange, "Acquisition", true), 
                    new Commanding.Command("#SetUserWavelengthStop", "Set the stop wavelength (in nm).", ConfigureUserWavelengthRange, "Acquisition"), 
                    new Commanding.Command("#GetUserWavelengthDelta", "Get the wavelength difference (in nm) between full spectrum amplitudes.", ConfigureUserWavelengthRange, "Acquisition", true), 
                    new Commanding.Command("#SetUserWavelengthDelta", "Set the wavelength difference (in nm) between full spectrum amplitudes.", ConfigureUserWavelengthRange, "Acquisition"), 
                    new Commanding.Command("#GetUserWavelengthNumberOfPoints", "Get the number of points returned in the full spectrum.", ConfigureUserWavelengthRange, "Acquisition", true), 
                };
            }
        }

        /// <summary>
        /// Always reports success and returns the SystemController platform string as ASCII bytes.
        /// </summary>
        private CommandResponse QueryProductPlatform(CommandRequest request)
        {
            var platform = _systemController.ProductPlatform;
            var message = string.Format("The product platform is {0}.", platform);
            return new CommandResponse(CommandExitStatus.Success, message, Encoding.ASCII.GetBytes(platform));
        }

        /// <summary>
        /// Gets or sets the serial number of the instrument
        /// </summary>
        private CommandResponse ConfigureSerialNumber(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] dataResponse;

            string serialNumber;
            var fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                // Example: "#GetSerialNumber" has no "MANUFACTURER", so it returns the OEM serial
                // when an OemController exists. "#GetManufacturerSerialNumber" skips this branch
                // and returns the system serial.
                if (!request.Name.ToUpper().Contains("MANUFACTURER"))
                {
                    // Only the system fallback is upper-cased, and a null system serial becomes
                    // six dashes. The OEM serial is returned exactly as stored.
                    serialNumber = _oemController == null ? (_systemController.SerialNumber ?? "------").ToUpper() : _oemController.SerialNumber;
                }
                else
                    serialNumber = _systemController.SerialNumber ?? "------";
                message = string.Format("The instrument serial number is {0}.", serialNumber);
                // serialNumber can still be null here if the OEM serial was set to null, so it is
                // replaced with an empty string before encoding.
                dataResponse = System.Text.Encoding.ASCII.GetBytes(serialNumber ?? string.Empty);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // The assignment inside the condition runs only after the count check passes, so
                // fields[0] is never read from an empty array. The value must be exactly six
                // characters: "ABC123" passes, "ABC12" fails.
                if (fields.Length == 1 && (serialNumber = fields[0]).Length == 6)
                {
                    // This writes the system serial even when an OemController is present, so a
                    // later #GetSerialNumber may still report the OEM value.
                    _systemController.SerialNumber = serialNumber;
                    message = string.Format("The instrument serial number has been set to {0}.", serialNumber);
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid six character serial number.";
                    exitStatus = CommandExitStatus.Failure;
                    dataResponse = null;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }
        


        /// <summary>
        /// Follows ConfigureSerialNumber. Reads pick the OEM or system model by whether the name
        /// contains "Manufacturer", and the only write path, #SetManufacturerModel, updates the
        /// system model.
        /// </summary>
        private CommandResponse ConfigureModel(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] dataResponse;
            string model;

            var fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (!request.Name.ToUpper().Contains("MANUFACTURER"))
                {
                    // Unlike the serial path, the system model is not upper-cased. A null system
                    // model becomes six dashes.
                    model = _oemController == null ? _systemController.Model ?? "------" : _oemController.Model;
                }
                else
                    model = _systemController.Model ?? "------";
                message = string.Format("The instrument model is {0}.", model);
                // model can be null only on the OEM path, which is why it is replaced with an
                // empty string before encoding.
                dataResponse = System.Text.Encoding.ASCII.GetBytes(model ?? string.Empty);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Accepts one field of 1 to 21 characters inclusive. A 22-character model or a
                // zero-length field gives Failure.
                if (fields.Length == 1 && (model = fields[0]).Length >= 1 && model.Length <= 21)
                {
                    // Only the system model changes. An OEM model, when an OemController exists,
                    // still takes priority for #GetModel.
                    _systemController.Model = model;
                    message = string.Format("The instrument model has been set to {0}.", model);
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // The bounds in this message are literals and must change together with the
                    // check above.
                    message = string.Format("Please specify a valid model with {0} - {1} characters.", 1, 21);
                    exitStatus = CommandExitStatus.Failure;
                    dataResponse = null;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }


        /// <summary>
        /// Reads return the stored ID upper-cased, or "000000" when none is set. Writes accept one
        /// field of 6 to 10 characters: "12345" is too short and "12345678901" is too long.
        /// </summary>
        private CommandResponse ConfigureProductId(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] dataResponse;

            string productId;
            if (request.IsGetRequest)
            {
                productId = (_systemController.ProductId ?? "000000").ToUpper();
                message = string.Format("The instrument Product ID is {0}.", productId);
                dataResponse = System.Text.Encoding.ASCII.GetBytes(productId);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var fields = request.Content.AsCommandFields();
                if (fields.Length == 1 && (productId = fields[0]).Length >= 6 && (productId = fields[0]).Length <= 10)
                {
                    // The ID is stored in its original case; only reads upper-case it.
                    _systemController.ProductId = productId;
                    message = string.Format("The instrument Product ID has been set to {0}.", productId);
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = string.Format("Please specify a valid product ID with {0} - {1} characters.", 6, 10);
                    exitStatus = CommandExitStatus.Failure;
                    dataResponse = null;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }


        /// <summary>
        /// Reads return the Key string of the stored HardwareInformation. Writes trim the single
        /// field, build a new object with HardwareInformation.Create and replace the stored one.
        /// </summary>
        private CommandResponse ConfigureHardwareInformation(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] dataResponse;

            if (request.IsGetRequest)
            {
                // Expects HardwareInformation to be set, because its Key is read directly.
                var key = _systemController.HardwareInformation.Key;
                message = string.Format("The hardware information key is {0}.", key);
                dataResponse = System.Text.Encoding.ASCII.GetBytes(key);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var fields = request.Content.AsCommandFields();
                // A null or empty field, or any field count other than one, gives Failure and
                // leaves the stored hardware information alone.
                if (fields.Length == 1 && !string.IsNullOrEmpty(fields[0]))
                {
                    // Trim removes only leading and trailing whitespace; the text in between
                    // reaches Create unchanged.
                    _systemController.HardwareInformation = HardwareInformation.Create(fields[0].Trim());
                    // The confirmation shows the Key of the newly created object, not the raw
                    // input text.
                    message = "The hardware information has been successfully updated to: " + _systemController.HardwareInformation.Key;
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specifiy a valid hardware information key. An example valid key is 'SI155#1.0#4#4#linear#uncontrolled'";
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Failure;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }



        /// <summary>
        /// serialNumber holds the instrument name in both branches.
        /// </summary>
        private CommandResponse ConfigureInstrumentName(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] dataResponse;

            string serialNumber;
            if (request.IsGetRequest)
            {
                serialNumber = _systemController.InstrumentName;
                message = string.Format("The instrument name is {0}.", serialNumber);
                dataResponse = System.Text.Encoding.ASCII.GetBytes(serialNumber);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var fields = request.Content.AsCommandFields();
                // Any non-null field of at most 20 characters is accepted, so a zero-length name
                // passes and a 21-character name fails.
                if (fields.Length == 1 && (serialNumber = fields[0]) != null && serialNumber.Length <= 20)
                {
                    // Only the in-memory name changes here. UserSystemConfigurationProvider is
                    // what copies it into an InstrumentConfiguration.
                    _systemController.InstrumentName = serialNumber;
                    message = string.Format("The instrument name has been set to {0}.", serialNumber);
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify an instrument name that is 20 characters or less.";
                    exitStatus = CommandExitStatus.Failure;
                    dataResponse = null;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }


        /// <summary>
        /// Handles every user wavelength command by the name text after the "#GetUserWavelength" or
        /// "#SetUserWavelength" prefix. It reads or writes start, stop and delta in nm, and reads
        /// the point count.
        /// </summary>
        private CommandResponse ConfigureUserWavelengthRange(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message = null;
            byte[] dataResponse;

            double value = 0;
            if (request.IsGetRequest)
            {
                // integer starts false, so the three wavelength cases keep the F3 text and the
                // 8-byte double payload.
                bool integer = false;
                // Example: "#GetUserWavelengthStart" is 23 characters long; Substring(18) leaves
                // "Start", which upper-cases to "START".
                switch (request.Name.Substring(18).ToUpper())
                {
                    case "START":
                        value = _systemController.WavelengthStart;
                        message = "Starting Wavelength (nm)";
                        break;
                    case "STOP":
                        value = _systemController.WavelengthStop;
                        message = "Ending Wavelength (nm)";
                        break;
                    case "DELTA":
                        value = _systemController.WavelengthDelta;
                        message = "Delta Wavelength (nm)";
                        break;
                    case "NUMBEROFPOINTS":
                        value = _systemController.WavelengthNumberOfPoints;
                        // The point count is the one integer value, and it changes both the
                        // message format and the payload encoding below.
                        integer = true;
                        message = "Number Of Points";
                        break;
                    default:
                        // An unrecognised suffix throws instead of returning Failure, so only
                        // registered names should reach this handler.
                        throw new InvalidOperationException(request.Name + " is not a valid command.");
                }

                if (integer)
                {
                    message = string.Format("The {0} is currently set to {1}.", message, value);
                    // Casting to uint gives a 4-byte payload in the machine's byte order. The
                    // double values below give 8 bytes.
                    dataResponse = BitConverter.GetBytes((uint)value);
                }
                else
                {
                    // F3 shows three decimals, so 1525.5 appears as 1525.500.
                    message = string.Format("The {0} is currently set to {1:F3}.", message, value);
                    dataResponse = BitConverter.GetBytes(value);
                }
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var fields = request.Content.AsCommandFields();
                // TryParseDouble uses the invariant culture, so the decimal separator is a point
                // whatever the host's locale. There is no set case for the number of points, and a
                // set name without a matching case throws.
                if (fields.Length == 1 && fields[0].TryParseDouble(out value))
                {
                    // The value is parsed before the name is examined, so an unparsable value
                    // gives Failure even when the name is unknown.
                    switch (request.Name.Substring(18).ToUpper())
                    {
                        case "START":
                            // The value is stored as given. This handler applies no ordering check
                            // between start and stop and no sign check on delta.
                            _systemController.WavelengthStart = value;
                            message = "Starting Wavelength (nm)";
                            break;
                        case "STOP":
                            _systemController.WavelengthStop = value;
                            message = "Ending Wavelength (nm)";
                            break;
                        case "DELTA":
                            _systemController.WavelengthDelta = value;
                            message = "Delta Wavelength (nm)";
                            break;
                        default:
                            throw new InvalidOperationException(request.Name + " is not a valid command.");
                    }
                    message = string.Format("{0} has been set to {1:F3}", message, value);
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = string.Format("{0:F3} is not a valid double precision number.", value);
                    dataResponse = null;
                    exitStatus = CommandExitStatus.Failure;
                }
            }

            return new CommandResponse(exitStatus, message, dataResponse);
        }


    }
}
