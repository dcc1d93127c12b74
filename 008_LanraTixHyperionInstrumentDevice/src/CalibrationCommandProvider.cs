/*
 * Exposes the instrument's calibration settings as text commands, each paired with a handler that
 * reads or writes a property of the CalibrationController passed to the constructor. The Commands
 * property lists each command name with its description and handler. A Get/Set pair shares one
 * handler, which branches on the request kind, splits the request content into fields, validates
 * them, updates the controller and returns a CommandResponse. Each response carries an exit
 * status, a readable message and, for reads, a binary payload built with BitConverter or
 * Buffer.BlockCopy. Bad arguments come back as ArgumentOutOfRange responses, while an unrecognised
 * wavelength-reference name throws.
 */
using System;
using System.Linq;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Supplies the calibration command set through ICommandProvider and holds no state of its own
    /// beyond the controller reference.
    /// </summary>
    public class CalibrationCommandProvider : ICommandProvider
    {
    	/// <summary>
    	/// Shared by every handler, so all calibration values are read from and written to this one
    	/// controller and the provider keeps no copies of them.
    	/// </summary>
    	private CalibrationController _calibrationController;

        /// <summary>
        /// Stores the controller as given with no null check, so a null controller only surfaces
        /// when a handler first dereferences it.
        /// </summary>
        public CalibrationCommandProvider(CalibrationController calibrationController)
        {
        	_calibrationController = calibrationController;
        }

        /// <summary>
        /// Builds a new array with new Command objects on every access. Every entry uses the
        /// Calibration category and pairs a name and description with one of the handlers below.
        /// Only #GetPowerCalibrationInfo passes true as the fifth argument.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                return new Command[]
                {
                    new Command("#GetAfpiReferenceFsrInGHz", "Get the Free " +
                                "Spectral Range (FSR) of the internal " +
                                "reference Athermal Fabry-Perot " +
                                "Interferometer (AFPI) in GHz.",
                                ConfigureWavelengthReference, "Calibration",
                                false, false),

                    new Command("#SetAfpiReferenceFsrInGHz", "Set the Free " +
                                "Spectral Range (FSR) of the internal " +
                                "reference Athermal Fabry-Perot " +
                                "Interferometer (AFPI) in GHz.",
                                ConfigureWavelengthReference, "Calibration",
                                false, false),

                    new Command("#GetAfpiReferencePrimePeakInTHz", "Get the " +
                                "location (in THz) of the peak reflection " +
                                "on the internal reference.",
                                ConfigureWavelengthReference, "Calibration",
                                false, false),

                    new Command("#SetAfpiReferencePrimePeakInTHz", "Set the " +
                                "location (in THz) of the peak reflection " +
                                "on the internal reference.",
                                ConfigureWavelengthReference, "Calibration",
                                false, false),

                    new Command("#GetFbgReferenceInTHz", "Get the location (in " +
                                "THz @ C) of the peak reflection of the " +
                                "internal Fiber Bragg Grating (FBG) " +
                                "reference.", ConfigureWavelengthReference,
                                 "Calibration",false, false),

                    new Command("#SetFbgReferenceInTHz", "Set the location (in " +
                                "THz @ 0 C) of the peak reflection of the " +
                                "internal Fiber Bragg Grating (FBG) " +
                                "reference.", ConfigureWavelengthReference,
                                 "Calibration",false, false),

                    new Command("#GetFbgReferenceTemperatureCoefficient",
                                "Get the coefficient of temperature drift " +
                                "(in THz / C) for the internal reference " +
                                "Fiber Bragg Grating (FBG).",
                                ConfigureWavelengthReference, "Calibration",
                                false, false),

                    new Command("#SetFbgReferenceTemperatureCoefficient",
                                "Set the coefficient of temperature drift (in " +
                                "THz / C) for the internal reference Fiber " +
                                "Bragg Grating (FBG).",
                                ConfigureWavelengthReference, "Calibration",
                                false, false),

                    new Command("#SetGasCellCorrectionMode", "Configure " +
                                "the instrument to apply either the " +
                                "internally or externally computed  "+
                                "gas cell correctionoffset to the reported " +
                                "wavelengths. Valid values are " +
                                "'Internal' or 'External'",
                                ConfigureGasCellCorrectionMode, "Calibration",
                                false, false),

                    new Command("#GetGasCellCorrectionMode", "Determine if gas " +
                                "cell correction offset applied to the " +
                                "reported wavelengths is generated internally or"+
                                "specified by an external source.",
                                ConfigureGasCellCorrectionMode, "Calibration",
                                false, false),

                    new Command("#SetGasCellCorrectionAlpha", "Set the alpha value of the IIR filter used to calculate " +
                                "the value of the gas cell correction. Valid" +
                                "values are between 1 and 254. A value of 0 resets the IIR filter and "+
                                "an value of 255 will holdthe current value.",ConfigureGasCellCorrectionAlpha, "Calibration",
                                false, false),

                    new Command("#GetGasCellCorrectionAlpha", "Get the alpha value of the IIR filter used to calculate the value of the gas cell correction.",
                                ConfigureGasCellCorrectionAlpha, "Calibration",
                                false, false),

                    new Command("#SetGasCellCorrectionAccumulator", "Set the pre-filter accumulator value that averages data before feeding the IIR alpha filter. The actuallength of the accumulation / averaging is 2 raised to the power of what is specified. Valid values are between 1 (no averaging) and 10 (1024 averages)."+
                                " IT IS NOT PERSISTED OR RESTORED!!!!!",
                                ConfigureGasCellCorrectionAccumulator,
                                "Calibration",
                                false, false),

                    new Command("#GetGasCellCorrectionAccumulator", "Get the pre-filter accumulator value that averages data before feeding the IIR alpha filter. The actuallength of the accumulation / averaging is 2 raised to the power of what is returned. This value is automatically changed (when the laser scan speed changes)",
                                ConfigureGasCellCorrectionAccumulator,
                                "Calibration",
                                false, false),
                    

                    new Command("#SetGasCellCorrectionMatchMaximumErrorInTHz", "Set the window size (in THz) used to find peaks that match the Gas Cell reference table values.",
                                ConfigureGasCellCorrectionMatchMaximumErrorInTHz, "Calibration",
                                false, false),

                    new Command("#GetGasCellCorrectionMatchMaximumErrorInTHz", "Get the window size (in THz) used to find peaks that match the Gas Cell reference table values. The content value is returned as an 8 byte double.",
                                ConfigureGasCellCorrectionMatchMaximumErrorInTHz, "Calibration",
                                false, false),

                    new Command("#GetPowerCalibration", "Get the amplitude counts to dbm power calibration for a specified channel. The data is returned as follows: offset scale #pairs count1 count2 count3 ... count N power1 power2 power3 ... power N. Reference channels are 1-4 and DUTs are 5-20. offset is Int32, scale is UInt32, #pairs is UInt32.",
                                ConfigurePowerCalibration, "Calibration",
                                false, false),

                    new Command("#SetPowerCalibration", "Set the amplitude counts to dbm power calibration for a specified channel. The data should bespecified as follows: ch offset scale #pairs count1 count2 count3 ... count N power1 power2 power3 ... power N. Reference channels are 1-4 and DUTs are 5-20. offset is Int32, scale is UInt32, #pairs is UInt32.",
                                ConfigurePowerCalibration, "Calibration",
                                false, false),

                    new Command("#EnablePowerCalibration", "Enable the current power calibration data (all channels).",
                                ConfigurePowerCalibration, "Calibration",
                                false, false),
                    
                    new Command("#DisablePowerCalibration", "Disable the current power calibration data (all channels). This will return the recordedADC amplitude levels. These may be altered by the use of dark current correction.",
                                ConfigurePowerCalibration, "Calibration",
                                false, false),

                    new Command("#GetPowerCalibrationInfo", "Get the minimum output power and fixed point scaling for the available channels."  +
                                " When power calibration is enabled, the output values can be converted to dBm using thefollowing equation: PdBm = value / scale + offset where PdBm is the recorded received opticalpower in dBm. offset is Int32 and scale is UInt32.",
                                GetPowerCalibrationConversionInformation, "Calibration",
                                true, false),
                    

                    new Command("#SetCorrelatedNoiseCompensatedChannels", "Set the channels that should be compensated by subtracting channel 0 (no optical input) to removecorrelated electrical noise.",
                                ConfigureCorrelatedNoiseCompensatedChannels, "Calibration",
                                false, false),

                    new Command("#GetCorrelatedNoiseCompensatedChannels", "Get the channels that are being compensated by subtracting channel 0 (no optical input) to removecorrelated electrical noise.",
                                ConfigureCorrelatedNoiseCompensatedChannels, "Calibration",
                                false, false)
                };
            }
        }

        /// <summary>
        /// Serves four wavelength-reference settings through one handler: AFPI FSR, AFPI prime
        /// peak, FBG frequency and FBG temperature coefficient. The request name picks the setting
        /// and the request kind decides between read and write. Reads return the value as text with
        /// six decimals plus an 8-byte double payload. Writes take exactly one numeric field.
        /// </summary>
        private CommandResponse ConfigureWavelengthReference(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage;
            byte[] content;
    		string configurationName = null;
    		double configurationValue = 0.0;

            // Any request that is not a Get goes to the write branch, so Set is the assumed
            // alternative.
            if (request.IsGetRequest)
            {
        		// Substring(4) drops the four-character "#Get" or "#Set" prefix and ToUpper makes
        		// the match case-insensitive. For example, "#GetAfpiReferenceFsrInGHz" becomes
        		// "AFPIREFERENCEFSRINGHZ".
        		switch (request.Name.Substring(4).ToUpper())
        		{
        			case "AFPIREFERENCEFSRINGHZ":
        				configurationValue = _calibrationController.AfpiFsrInGHz;
        				configurationName = "Reference AFPI FSR (GHz)";
        				break;
        			case "AFPIREFERENCEPRIMEPEAKINTHZ":
        				configurationValue = _calibrationController.AfpiPrimePeakInTHz;
        				configurationName = "Reference AFPI Peak Freqency (THz)";
        				break;
        			case "FBGREFERENCEINTHZ":
        				configurationValue = _calibrationController.FbgFrequencyAtZeroDegreesInTHz;
        				configurationName = "Reference FBG Calibration Frequency (THz)";
        				break;
        			case "FBGREFERENCETEMPERATURECOEFFICIENT":
        				configurationValue = _calibrationController.FbgTemperatureCoefficientInTHzPerC;
        				configurationName = "Reference FBG Temperature Cofficient (pm/C)";
        				break;
        			// A name that reaches this handler but matches none of the four settings
        			// throws instead of returning an error response, so the exception propagates
        			// to whoever invoked the handler.
        			default:
        				throw new InvalidOperationException(request.Name +
        				                                    " is not a valid command.");
        		}

                // Default behavior is to return the current value of the
                // configuration parameter.
                resultMessage = string.Format("The {0} is currently set to {1:F6}.", configurationName, configurationValue);
                // BitConverter writes the double in the machine's native byte order, giving an
                // 8-byte payload.
                content = BitConverter.GetBytes(configurationValue);

                // Set status to the success value.
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
        		// Receives the value read back from the controller after the write, so the reply
        		// shows what the controller now holds rather than the parsed input.
        		var argumentOutOfRange = 0.0;

                // Break out command content into constituent fields.
                string[] commandFields = request.Content.AsCommandFields();

                // Exactly one field is accepted. Zero fields, several fields, or text that
                // double.TryParse rejects go to the error branch without touching the controller.
                // double.TryParse follows the current culture's number format.
                if (commandFields.Length == 1 && double.TryParse(commandFields[0], out configurationValue))
                {
            		// Uses the same prefix stripping as the read branch, so both switches must
            		// list the same four keys for a Get and its Set to address one setting.
            		switch (request.Name.Substring(4).ToUpper())
            		{
            			case "AFPIREFERENCEFSRINGHZ":
            				_calibrationController.AfpiFsrInGHz = configurationValue;
            				argumentOutOfRange = _calibrationController.AfpiFsrInGHz;
            				configurationName = "Reference AFPI FSR (GHz)";
            				break;
            			case "AFPIREFERENCEPRIMEPEAKINTHZ":
            				_calibrationController.AfpiPrimePeakInTHz = configurationValue;
            				argumentOutOfRange = _calibrationController.AfpiPrimePeakInTHz;
            				configurationName = "Reference AFPI Peak Freqency (THz)";
            				break;
            			case "FBGREFERENCEINTHZ":
            				_calibrationController.FbgFrequencyAtZeroDegreesInTHz = configurationValue;
            				argumentOutOfRange = _calibrationController.FbgFrequencyAtZeroDegreesInTHz;
            				configurationName = "Reference FBG Calibration Frequency (THz)";
            				break;
            			case "FBGREFERENCETEMPERATURECOEFFICIENT":
            				_calibrationController.FbgTemperatureCoefficientInTHzPerC = configurationValue;
            				argumentOutOfRange = _calibrationController.FbgTemperatureCoefficientInTHzPerC;
            				configurationName = "Reference FBG Temperature Cofficient (pm/C)";
            				break;
            			default:
            				throw new InvalidOperationException(request.Name +
            				                                    " is not a valid command.");
            		}

                    resultMessage = string.Format("{0} has been set to {1:F6}.", configurationName, argumentOutOfRange);
                    // Writes return no payload; only the message confirms the new value.
                    content = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // No property is written on this path and the status is ArgumentOutOfRange.
                    resultMessage = string.Format("{0:F2} is not a valid double precision number.", configurationValue);
                    content = null;
                    exitStatus = CommandExitStatus.ArgumentOutOfRange;
                }
            }

            //Create and return the Command Response
            return new CommandResponse((CommandExitStatus) exitStatus, resultMessage, content);
        }

    	/// <summary>
    	/// Reads or writes the gas cell correction mode held by the controller. Reads return the
    	/// mode name in the message and a 2-byte payload. Writes accept one field naming a mode.
    	/// </summary>
    	private CommandResponse ConfigureGasCellCorrectionMode(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage;
            byte[] content;
			GasCellCorrectionMode gasCellCorrectionMode;

            if (request.IsGetRequest)
            {
                gasCellCorrectionMode = _calibrationController.GasCellCorrectionMode;
                
                // Default behavior is to return the current value of the
                // configuration parameter.
                resultMessage = string.Format("The gas cell correction mode is '{0}'.", gasCellCorrectionMode);
    			// The enum is narrowed to a byte and then widened to a short before conversion, so
    			// the payload is always two bytes whatever the enum's underlying type.
    			content = BitConverter.GetBytes((short) (byte) gasCellCorrectionMode);

                // Set status to the success value.
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Break out command content into constituent fields.
                string[] commandFields = request.Content.AsCommandFields();

                // Enum.TryParse with ignoreCase set to true accepts "internal" or "EXTERNAL" as
                // well as the exact names. It also accepts numeric strings, which are not checked
                // here against the defined members.
                if (commandFields.Length == 1 && Enum.TryParse<GasCellCorrectionMode>(commandFields[0], true, out gasCellCorrectionMode))
                {
    				_calibrationController.GasCellCorrectionMode = gasCellCorrectionMode;
    				resultMessage = string.Format("The gas cell correction mode has been set to '{0}'.", gasCellCorrectionMode);
    				content = null;
    				exitStatus = CommandExitStatus.Success;
                }
                else
                {

                    // When no field was sent, the message shows empty quotes instead of indexing
                    // an empty array.
                    resultMessage = string.Format("'{0}' is not a valid gas cell correction mode. Please specify 'Internal' or 'External", commandFields.Length > 0 ? commandFields[0] : string.Empty);
                    content = null;
                    exitStatus = CommandExitStatus.ArgumentOutOfRange;
                }
            }

            //Create and return the Command Response
            return new CommandResponse((CommandExitStatus) exitStatus, resultMessage, content);
        }

        /// <summary>
        /// Reads or writes the IIR filter alpha of the gas cell correction as an unsigned 32-bit
        /// value. Reads return it as a 4-byte payload.
        /// </summary>
        private CommandResponse ConfigureGasCellCorrectionAlpha(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage;
            byte[] content;
            uint gasCellCorrectionAlpha;

            if (request.IsGetRequest)
            {
                gasCellCorrectionAlpha = _calibrationController.GasCellCorrectionAlpha;

                // Default behavior is to return the current value of the
                // configuration parameter.
                resultMessage = string.Format("The gas cell correction alpha is '{0}'.", gasCellCorrectionAlpha);
                content = BitConverter.GetBytes(gasCellCorrectionAlpha);

                // Set status to the success value.
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Break out command content into constituent fields.
                string[] commandFields = request.Content.AsCommandFields();

                // Only the parse is checked here and no range test is applied, so any value
                // TryParseUInt32 accepts reaches the controller. The 0 and 255 bounds appear only
                // in the error text.
                if (commandFields.Length == 1 && commandFields[0].TryParseUInt32(out gasCellCorrectionAlpha))
                {
                    _calibrationController.GasCellCorrectionAlpha = gasCellCorrectionAlpha;
                    resultMessage = string.Format("The gas cell correction aplha has been set to '{0}'.", gasCellCorrectionAlpha);
                    content = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {

                    resultMessage = string.Format("'{0}' is not a valid value. Please specify a value between {1} and {2}", commandFields.Length > 0 ? commandFields[0] : string.Empty, 0, 255);
                    content = null;
                    exitStatus = CommandExitStatus.ArgumentOutOfRange;
                }
            }

            //Create and return the Command Response
            return new CommandResponse((CommandExitStatus)exitStatus, resultMessage, content);
        }

        /// <summary>
        /// Handles the pre-filter accumulator value the same way as the alpha handler: one uint
        /// field on write and a 4-byte payload on read.
        /// </summary>
        private CommandResponse ConfigureGasCellCorrectionAccumulator(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage;
            byte[] content;
            uint gasCellCorrectionAccumulator;

            if (request.IsGetRequest)
            {
                gasCellCorrectionAccumulator = _calibrationController.GasCellCorrectionAccumulator;

                // Default behavior is to return the current value of the
                // configuration parameter.
                resultMessage = string.Format("The gas cell correction accumulator is '{0}'.", gasCellCorrectionAccumulator);
                content = BitConverter.GetBytes(gasCellCorrectionAccumulator);

                // Set status to the success value.
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Break out command content into constituent fields.
                string[] commandFields = request.Content.AsCommandFields();

                // As with alpha, this method applies no range test, and the value goes to the
                // controller as soon as it parses.
                if (commandFields.Length == 1 && commandFields[0].TryParseUInt32(out gasCellCorrectionAccumulator))
                {
                    _calibrationController.GasCellCorrectionAccumulator = gasCellCorrectionAccumulator;
                    resultMessage = string.Format("The gas cell correction accumulator has been set to '{0}'.", gasCellCorrectionAccumulator);
                    content = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {

                    resultMessage = string.Format("'{0}' is not a valid value. Please specify a value between {1} and {2}", commandFields.Length > 0 ? commandFields[0] : string.Empty, 0, 1024);
                    content = null;
                    exitStatus = CommandExitStatus.ArgumentOutOfRange;
                }
            }

            //Create and return the Command Response
            return new CommandResponse((CommandExitStatus)exitStatus, resultMessage, content);
        }

        /// <summary>
        /// Serves five kinds of request for power calibration: Get and Set for one channel's table,
        /// Enable and Disable for all channels, and a fallback for anything else. The content is
        /// split into fields once, before the branch, so every branch sees the same commandFields
        /// array.
        /// </summary>
        private CommandResponse ConfigurePowerCalibration(CommandRequest request)
        {
            string resultMessage;
            byte[] content;
            CommandExitStatus exitStatus;

            // Default behavior is to return the current (or updated) value of the
            // configuration parameter.

            string[] commandFields = request.Content.AsCommandFields();

            // Break out command content into constituent fields.
            if (request.IsGetRequest)
            {
                int channelNumber;
                // A read takes exactly one integer channel number. The number is not range-checked
                // here, so a channel outside the controller's table is left to
                // GetPowerCalibration.
                if (commandFields.Length == 1 && commandFields[0].TryParseInt32(out channelNumber))
                {
                    // Subtract 1 because GUI is based on 1 and our array
                    // indices are based on 0.
                    var channelIndex = channelNumber - 1;

                    var powerCalibration = _calibrationController.GetPowerCalibration(channelIndex);

                    // The text and binary forms both come from the returned calibration object, so
                    // their layout is defined there.
                    resultMessage = powerCalibration.AsString();

                    content = powerCalibration.AsBytes();

                    // Success
                    exitStatus =  CommandExitStatus.Success;
                }
                else
                {
                    resultMessage = "Please specify a valid channel number.";
                    content = null;

                    exitStatus =  CommandExitStatus.ArgumentOutOfRange;
                }
            }
            else if (request.IsSetRequest)
            {
                int channelNumber;
                int offset;
                uint scale;
                uint pairs;

                // The layout is channel, offset, scale and pair count, followed by all raw counts
                // and then all dBm values. At least 7 fields plus an even count means at least 8
                // fields. The pair count may not exceed the data fields present, and only the
                // first 2 * pairs data fields must parse as floats; any extra are ignored.
                // Example: "5 -60 100 2 100 200 -30 -20" has 8 fields, and pairs 2 <= (8-4)/2, so
                // 100, 200, -30 and -20 are checked.
                if (commandFields.Length >= 7 && commandFields.Length % 2 == 0 &&
                    commandFields[0].TryParseInt32(out channelNumber) &&
                    commandFields[1].TryParseInt32(out offset) &&
                    commandFields[2].TryParseUInt32(out scale) &&
                    commandFields[3].TryParseUInt32(out pairs) &&
                    pairs <= (commandFields.Length - 4) / 2 &&
                    commandFields.Skip(4).Take(2 * (int)pairs).All(field => Single.TryParse(field, out _)))
                {
                    // GUI uses channels 1-n.
                    var channelIndex = channelNumber - 1;
                    // The index is the channel number minus one, so channel 5 becomes index 4. A
                    // pair count of 0 still passes the checks above, giving empty arrays that are
                    // handed to the controller.
                    var capturedRawValues = new float[pairs];
                    var capturedDbmValues = new float[pairs];

                    // Raw counts start at field 4 and dBm values start at field 4 + pairs. In the
                    // example, i = 0 takes fields 4 and 6 (100 and -30) and i = 1 takes fields 5
                    // and 7 (200 and -20). Convert.ToSingle repeats a parse already validated
                    // above.
                    for (int i = 0; i < pairs; i++)
                    {
                        capturedRawValues[i] = Convert.ToSingle(commandFields[i + 4]);
                        capturedDbmValues[i] = Convert.ToSingle(commandFields[pairs + i + 4]);
                    }

                    // The new table is only held by the controller. The message points to
                    // #SavePowerCalibration to make it permanent, a command that is not in this
                    // provider's list.
                    _calibrationController.SetPowerCalibration(channelIndex, offset, scale, capturedRawValues, capturedDbmValues);

                    resultMessage = string.Format("The power calibration for Channel {0} has been updated. Please use #SavePowerCalibration to make the settings permanent.", channelNumber);
                    content = null;
                    exitStatus =  CommandExitStatus.Success;
                }
                else
                {

                    // Re-runs the checks in order to name the first one that failed. Input that
                    // passes each of these tests, such as a pair count larger than the data
                    // present or an unparsable data field, falls through to the generic message at
                    // the end.
                    if (commandFields.Length < 7)
                    {
                        resultMessage = "Total number of fields must be greater than or equal to 7.";
                    }
                    else if (commandFields.Length % 2 != 0)
                    {
                        resultMessage = "Total number of fields must be even.";
                    }
                    else if (!commandFields[0].TryParseInt32(out channelNumber) || channelNumber <= 0)
                    {
                        resultMessage = "Channel number must be an unsigned integer.";
                    }
                    else if (!commandFields[1].TryParseInt32(out offset))
                    {
                        resultMessage = "Offset  must be an signed integer.";
                    }
                    else if (!commandFields[2].TryParseUInt32(out scale))
                    {
                        resultMessage = "Scale must be an unsigned integer.";
                    }
                    else if (!commandFields[3].TryParseUInt32(out pairs))
                    {
                        resultMessage = "# Points must be an unsigned integer.";
                    }
                    else
                    {
                        resultMessage = "Please specify a valid channel number along with at least 2 calibration points (pairs).";
                    }
                    content = null;
                    exitStatus =  CommandExitStatus.ArgumentOutOfRange;
                }
            }
            else if (request.IsEnableRequest)
            {
                // Enable and Disable act on all channels at once and ignore any content fields.
                _calibrationController.ConfigurePowerCalibration(true);
                content = null;
                resultMessage = "Power calibration has been enabled.";
                exitStatus =  CommandExitStatus.Success;
            }
            else if (request.IsDisableRequest)
            {
                _calibrationController.ConfigurePowerCalibration(false);
                content = null;
                resultMessage = "Power calibration has been disabled.";
                exitStatus =  CommandExitStatus.Success;
			}
            else
            {
                // Reached for any request that is not a Get, Set, Enable or Disable.
                content = null;
                resultMessage = "Invalid command. Valid Power Calibration commands are GET,SET,SAVE, APPLY, and LOAD";
                exitStatus =  CommandExitStatus.ArgumentOutOfRange;
            }

            // Create and return the Command Response
            return new CommandResponse(exitStatus, resultMessage, content);
        }

        /// <summary>
        /// Collects offset and scale for channel indices 4 through 19, the sixteen channels
        /// numbered 5 to 20, into one response. The message lists them as space-separated offset
        /// and scale values in channel order, with a trailing space. The payload packs the same
        /// numbers as 32 four-byte integers.
        /// </summary>
        private CommandResponse GetPowerCalibrationConversionInformation(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage = string.Empty;
            byte[] content;

            // Two slots per channel for sixteen channels gives 32 entries.
            var outputFields = new int[32];

            for (var i = 4; i < 20; i++)
            {
                // power (dB) = (counts / scale) + offset

                var powerCalibration = _calibrationController.GetPowerCalibration(i);

                resultMessage = resultMessage + powerCalibration.Offset + " " +  powerCalibration.Scale + " ";

                // Index i fills slot (i - 4) * 2 and the slot after it, so i = 4 fills slots 0 and
                // 1 and i = 19 fills slots 30 and 31.
                outputFields[(i - 4) * 2] = powerCalibration.Offset;
                // The uint scale is cast to int so it can share the array with the offsets.
                outputFields[(i - 4) * 2 + 1] = (int) powerCalibration.Scale;
            }

            // Buffer.BlockCopy counts bytes, so the length is 32 entries times 4 bytes, or 128
            // bytes, copied in native byte order.
            var outputFieldsLength = outputFields.Length * 4;
            content = new byte[outputFieldsLength];
            Buffer.BlockCopy(outputFields, 0, content, 0, outputFieldsLength);

            exitStatus =  CommandExitStatus.Success;

            return new CommandResponse(exitStatus, resultMessage, content);
        }


        /// <summary>
        /// Reads or writes the window used to match peaks against the gas cell reference table.
        /// Unlike the wavelength-reference handler, this one also rejects negative values.
        /// </summary>
        private CommandResponse ConfigureGasCellCorrectionMatchMaximumErrorInTHz(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage;
            byte[] content;
    		double configurationValue = 0.0;

            if (request.IsGetRequest)
            {
                configurationValue = _calibrationController.GasCellCorrectionMatchMaximumErrorInTHz;

                // Default behavior is to return the current value of the
                // configuration parameter.
                resultMessage = string.Format("The gas cell match maximum error is currently set to {0:F6} (THz).", configurationValue);
                // The payload is an 8-byte double in native byte order.
                content = BitConverter.GetBytes(configurationValue);

                // Set status to the success value.
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Break out command content into constituent fields.
                string[] commandFields = request.Content.AsCommandFields();

                // The value must parse and be at least 0.0. For example, "-0.1" parses but fails
                // the sign test, so the controller is unchanged and the error message shows
                // -0.100000.
                if (commandFields.Length == 1 && double.TryParse(commandFields[0], out configurationValue) && configurationValue >= 0.0)
                {
                    _calibrationController.GasCellCorrectionMatchMaximumErrorInTHz = configurationValue;

                    resultMessage = string.Format("The gas cell match maximum error has been set to {0:F6}.", configurationValue);
                    content = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    resultMessage = string.Format("{0:F6} must be a valid double precision number that is greater than or equal to 0.", configurationValue);
                    content = null;
                    exitStatus = CommandExitStatus.ArgumentOutOfRange;
                }
            }

            //Create and return the Command Response
            return new CommandResponse((CommandExitStatus) exitStatus, resultMessage, content);
        }
    
     	/// <summary>
     	/// Reads or writes, as a single uint, which channels have channel 0 subtracted. Both the
     	/// read and write messages show it as eight hex digits, so 5 appears as 0x00000005.
     	/// </summary>
     	private CommandResponse ConfigureCorrelatedNoiseCompensatedChannels(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string resultMessage;
            byte[] content;
            uint correlatedNoiseCompensatedChannels;

            if (request.IsGetRequest)
            {
                correlatedNoiseCompensatedChannels = _calibrationController.CorrelatedNoiseCompensatedChannels;

                // Default behavior is to return the current value of the
                // configuration parameter.
                resultMessage = string.Format("The compensated channels are 0x{0:X8}.", correlatedNoiseCompensatedChannels);
                // The payload is 4 bytes in native byte order.
                content = BitConverter.GetBytes(correlatedNoiseCompensatedChannels);

                // Set status to the success value.
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Break out command content into constituent fields.
                string[] commandFields = request.Content.AsCommandFields();

                // This method does not check the 0x000FFFFF bound quoted in the error text, so any
                // parsed uint is stored.
                if (commandFields.Length == 1 && commandFields[0].TryParseUInt32(out correlatedNoiseCompensatedChannels))
                {
                    _calibrationController.CorrelatedNoiseCompensatedChannels = correlatedNoiseCompensatedChannels;
                    resultMessage = string.Format("The compensated channels have been set to 0x{0:X8}.", correlatedNoiseCompensatedChannels);
                    content = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {

                    // The {1:X8} and {2:X8} formats render the bounds as 00000000 and 000FFFFF.
                    resultMessage = string.Format("'{0}' is not a valid value. Please specify a value between {1:X8} and {2:X8}", commandFields.Length > 0 ? commandFields[0] : string.Empty, 0, 0x000FFFFF);
                    content = null;
                    exitStatus = CommandExitStatus.ArgumentOutOfRange;
                }
            }

            //Create and return the Command Response
            return new CommandResponse((CommandExitStatus)exitStatus, resultMessage, content);
        }
    }
}
