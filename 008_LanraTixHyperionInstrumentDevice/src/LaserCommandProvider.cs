/*
 * Exposes the laser controller's settings and statistics as named text commands, each served by
 * one of a few private handler methods that return a CommandResponse. The Commands property pairs
 * every command name with a description, a handler and a group. Several names share one handler,
 * which recovers the specific setting by stripping the "#Get", "#Set" or "#" prefix from the
 * request name and switching on the upper-cased rest. Get requests read a property of the shared
 * LaserController and reply with a readable message plus a BitConverter payload. Set requests
 * parse the request content into fields, write the property and reply with a message and no
 * payload. Malformed arguments give a Failed_IncorrectArguments response, while a name that
 * reaches a handler without a matching case throws InvalidOperationException.
 */
using System;
using System.Linq;

using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Extensions.Configuration;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Object that provides methods for the instruments laser commands.
    /// </summary>
    public class LaserCommandProvider : ICommandProvider
    {
        /// <summary>
        /// The one controller every handler reads from and writes to; all laser state lives there,
        /// so this provider keeps none of its own beyond this reference.
        /// </summary>
        private LaserController _laserController;

        /// <summary>
        /// Creates an instance of the <see cref="LaserCommandProvider" /> class.
        /// </summary>
        /// <param name="laserController">The laser controller.</param>
        public LaserCommandProvider(
            LaserController laserController)
        {
            // Stored as passed; every handler dereferences it on each request, so it must not be
            // null for any command to succeed.
            _laserController = laserController;
        }

        /// <summary>
        /// Gets the commands that this provider supports.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                // A fresh array of fresh Command objects is built on every read of this property.
                // Each entry binds a name to a handler delegate on this instance. A handler that
                // serves several names must have a switch case for each one, because the name is
                // matched again inside the handler. For example, adding "#GetFoo" here with
                // ConfigureLaserControl but no "FOO" case there makes that request throw
                // InvalidOperationException. The group string and the trailing optional arguments
                // are passed to Command unchanged.
                return new Command[]
                { 
                    new Command("#IsReady", "Determine if the system is able to provide data.", this.GetLaserControlStatus, "System", true),

                    new Command("#GetScanBias", "Get the offset (0-65535) that is added to the scan ramp.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetScanBias", "Set the bias (0-65535) that is added to the scan ramp.", this.ConfigureLaserOutput, "Laser"),
                    
                    new Command("#GetScanAmplitude", "Get the gain (0-65535) used to amplify the scan ramp.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetScanAmplitude", "Set the gain (0-65535) used to amplify the scan ramp.", this.ConfigureLaserOutput, "Laser"),

                    new Command("#GetSoaAmplitude", "Get the level (0-65535) used to control the SOA drive current.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetSoaAmplitude", "Set the level (0-65535) used to control the SOA drive current.", this.ConfigureLaserOutput, "Laser"),

                    new Command("#EnableSoaUpScanShutdown", "Allow the system to shutdown the SOA during the up scan (between specified values).", this.ConfigureLaserOutput, "Laser"),
                    new Command("#DisableSoaUpScanShutdown", "DO NOT allow the system to shutdown the SOA during the up scan (between specified values).", this.ConfigureLaserOutput, "Laser"),
                    new Command("#GetSoaUpScanShutdownStatus", "Get a value that indicates if the system is allowed to shutdown the SOA during the up scan (between specified values).", this.ConfigureLaserOutput, "Laser"),
                    
                    new Command("#GetSoaUpScanOn", "Get the count (0-65535) where, on the up scan, the SOA output will be enabled.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetSoaUpScanOn", "Set the count (0-65535) where, on the up scan, the SOA output will be enabled.", this.ConfigureLaserOutput, "Laser"),
                    
                    new Command("#GetSoaUpScanOff", "Get the count (0-65535) where, on the up scan, the SOA output will be disabled.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetSoaUpScanOff", "Set the count (0-65535) where, on the up scan, the SOA output will be disabled.", this.ConfigureLaserOutput, "Laser"),

                    new Command("#EnableSoaDownScanShutdown", "Allow the system to shutdown the SOA during the entire downscan.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#DisableSoaDownScanShutdown", "DO NOT allow the system to shutdown the SOA during the entire downscan.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#GetSoaDownScanShutdownStatus", "Get a value that indicates if the system is allowed to shutdown the SOA during the entire down scan.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#GetSoaDownScanShutdownEnabled", "Get a value (1 or 0) that indicates if the system is allowed to shutdown the SOA during the entire down scan.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetSoaDownScanShutdownEnabled", "Set a value (1 or 0) to control if the system is allowed to shutdown the SOA during the entire down scan.", this.ConfigureLaserOutput, "Laser"),

                    new Command("#GetVoaAmplitude", "Get the level (0-65535) used to control the VOA drive current.", this.ConfigureLaserOutput, "Laser"),
                    new Command("#SetVoaAmplitude", "Set the level (0-65535) used to control the VOA drive current.", this.ConfigureLaserOutput, "Laser"),

                    new Command("#GetBiasWaitCount", "Get number of acquisition cycles between bias updates.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetBiasWaitCount", "Set number of acquisition cycles between bias updates.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetBiasGain", "Get the gain used when applying bias updates.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetBiasGain", "Get the gain used when applying bias updates.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetBiasIsReadyTargetWidth", "Get the window size, in counts, where the position of the reference FBG results in a 'is ready' state for the bias control.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetBiasIsReadyTargetWidth", "Set the window size, in counts, where the position of the reference FBG results in a 'is ready' state for the bias control.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetBiasTargetWidth", "Get the window size, in counts, where the position of the reference FBG will no longer be updated.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetBiasTargetWidth", "Set the window size, in counts, where the position of the reference FBG will no longer be updated.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetTargetGratingLocation", "Get target location (percent of full scan) for the reference FBG.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetTargetGratingLocation", "Get target location (percent of full scan) for the reference FBG.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetAllGratingAmplitudeThresholds", "Get ALL the speed dependent amplitude thresholds for the FBG reference. The Gas Cell and FBG reference peaks coexist on a single channel...the amplitude threshold allow the FBG to be picked out based on how deep the peak is. Gas Cell peaks are much less deep. This value should be set to a value between the depth of the fbg and the depth of the deepest gas cell peak. The value is in RAW ADC COUNT VALUES. Turn off everything...dark current, power cal, etc. To get the value for the current speed, use #GetGratingAmplitudeThreshold.", this.ConfigureLaserControl, "Laser"),
                    new Command("#GetGratingAmplitudeThreshold", "Get the speed dependent amplitude threshold for the FBG reference. The Gas Cell and FBG reference peaks coexist on a single channel...the amplitude threshold allow the FBG to be picked out based on how deep the peak is. Gas Cell peaks are much less deep. This value should be set to a value between the depth of the fbg and the depth of the deepest gas cell peak. The value is in RAW ADC COUNT VALUES. Turn off everything...dark current, power cal, etc.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetGratingAmplitudeThreshold", "Set the speed dependent amplitude threshold for the FBG reference. The Gas Cell and FBG reference peaks coexist on a single channel...the amplitude threshold allow the FBG to be picked out based on how deep the peak is. Gas Cell peaks are much less deep. This value should be set to a value between the depth of the fbg and the depth of the deepest gas cell peak. The value is in RAW ADC COUNT VALUES. Turn off everything...dark current, power cal, etc.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetHardwareGratingLocation", "Get current location (in counts) for the reference FBG.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetBiasResetValue", "Get the bias value used when the laser control is forcibly reset.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetBiasResetValue", "Set the bias value used when the laser control is forcibly reset.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetScanWaitCount", "Get number of acquisition cycles between scan updates.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetScanWaitCount", "Set number of acquisition cycles between scan updates.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetScanGain", "Get the gain used when applying scan updates.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetScanGain", "Get the gain used when applying scan updates.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetScanIsReadyTargetWidth", "Get the window size, in counts, where the position of the reference FBG results in a 'is ready' state for the scan control.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetScanIsReadyTargetWidth", "Set the window size, in counts, where the position of the reference FBG results in a 'is ready' state for the scan control.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetScanTargetWidth", "Get target width (in counts) for useable scan.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetScanTargetWidth", "Get target width (in counts) for useable scan.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetTargetScanAmpSpan", "Get target scan amp span (percent of full scan).", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetTargetScanAmpSpan", "Get target scan amp span (percent of full scan).", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetHardwareScanAmpSpan", "Get the current scan amp span (in counts).", this.ConfigureLaserControl, "Laser"), 
                   
                    new Command("#GetScanResetValue", "Get the scan value used when the laser control is forcibly reset.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetScanResetValue", "Set the scan value used when the laser control is forcibly reset.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetScanAmpFixedChange", "Get the fixed ammount by which the scan is expanded until at least one reference FBG is located.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetScanAmpFixedChange", "Set the fixed ammount by which the scan is expanded until at least one reference FBG is located.", this.ConfigureLaserControl, "Laser"),
                    
                    new Command("#GetPeaksLeft", "Get the number of detected AFPI peaks to the left (lower wavelength) of the reference FBG.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetPeaksLeft", "Set the number of detected AFPI peaks to the left (lower wavelength) of the reference FBG.", this.ConfigureLaserControl, "Laser"),
                    
                    new Command("#GetPeaksRight", "Get the number of detected AFPI peaks to the right (higher wavelength) of the reference FBG.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetPeaksRight", "Set the number of detected AFPI peaks to the right (higher wavelength) of the reference FBG.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetReadyCountMin", "Number of control cycles where the bias and scan must be in the 'is ready' state before the system is considered 'is ready'.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetReadyCountMin", "Set the number of control cycles where the bias and scan must be in the 'is ready' state before the system is considered 'is ready'.", this.ConfigureLaserControl, "Laser"),

                    new Command("#GetReadyCountMax", "Number of attempts to lock the bias and scan before the laser control is forcibly reset.", this.ConfigureLaserControl, "Laser"),
                    new Command("#SetReadyCountMax", "Set the number of attempts to lock the bias and scan before the laser control is forcibly reset.", this.ConfigureLaserControl, "Laser"),
                                       
                    new Command("#GetLaserControlStatus", "Get the status of laser control and calibration system. 0x01 => Laser Is Ready (bias/scan ready some number of times : 0x10 => Bias Is Ready : 0x20 => Scan Is Ready : 0x40 => Calibration Is Ready", this.ConfigureLaserControl, "Laser",exposeToUI:false),
                    new Command("#GetCalibrationReadyCount", "Get the number of control cycles in which calibration lock e. --- THIS IS AN UNSIGNED 64-BIT NUMBER ---", this.ConfigureLaserControl, "Laser",exposeToUI:false),
                    new Command("#GetReadyCount", "Get the number of control cycles in which the laser control is in the 'is ready' state. --- THIS IS AN UNSIGNED 64-BIT NUMBER ---", this.ConfigureLaserControl, "Laser",exposeToUI:false),
                    new Command("#GetLaserReadyAttemptCount", "Get the number of control cycles in which the laser control has not been in the 'is ready' state. --- THIS IS AN UNSIGNED 64-BIT NUMBER ---", this.ConfigureLaserControl, "Laser",exposeToUI:false),
                    new Command("#GetBiasReadyAttemptCount", "Get the number of control cycles in which the bias portion of laser control has not been in the 'is ready' state. --- THIS IS AN UNSIGNED 64-BIT NUMBER ---", this.ConfigureLaserControl, "Laser",exposeToUI:false),
                    new Command("#GetScanReadyAttemptCount", "Get the number of control cycles in which the scan portion of laser control has not been in the 'is ready' state. --- THIS IS AN UNSIGNED 64-BIT NUMBER ---", this.ConfigureLaserControl, "Laser",exposeToUI:false),

                    new Command("#GetLaserControlMode", "Get auto scan bias/amplitude setting: 0 => off, 1 => bias, 2 => amplitude, 3 => both.", this.ConfigureLaserControlMode, "Laser"),
                    new Command("#SetLaserControlMode", "Enable/Disable auto scan bias/amplitude: 0 => off, 1 => bias, 2 => amplitude, 3 => both.", this.ConfigureLaserControlMode, "Laser"),

                    new Command("#GetAfpiReferenceChannelNumber", "Get which channel conatins the AFPI reference peaks.", this.ConfigureLaserControlChannels, "Laser"),
                    new Command("#SetAfpiReferenceChannelNumber", "Set which channel conatins the AFPI reference peaks.", this.ConfigureLaserControlChannels, "Laser"),

                    new Command("#GetFbgReferenceChannelNumber", "Get which channel conatins the FBG reference peak.", this.ConfigureLaserControlChannels, "Laser"),
                    new Command("#SetFbgReferenceChannelNumber", "Set which channel conatins the FBG reference peak.", this.ConfigureLaserControlChannels, "Laser"),

                    new Command("#GetLaserScanSpeed", "Get the current scan rate (in Hz) of the swept laser source.", this.ConfigureLaserScanSpeed, "Laser", true),
                    new Command("#SetLaserScanSpeed", "Set the scan rate (in Hz) of the swept laser source.", this.ConfigureLaserScanSpeed, "Laser", true),
                    new Command("#GetAvailableLaserScanSpeeds", "Get the available scan rates (in Hz) supported by the instrument.", this.ConfigureAvailableLaserScanSpeeds, "Laser", true),
                    new Command("#SetAvailableLaserScanSpeeds", "Get the available scan rates (in Hz) supported by the instrument. Passing VALID will make allvalid speeds available. THIS SHOULD ONLY BE USED IN DEVELOPMENT!!!", this.ConfigureAvailableLaserScanSpeeds, "Laser"),

                    new Command("#GetLinearizeScanFrequencyEnabled", "Determine if a feedback loop to adjust the slope of the ramp in regions to create an equal spacing between consecutive AFPI Peaks is enabled or disabled.", this.ConfigureLinearizeScanFrequency, "Laser"),
                    new Command("#SetLinearizeScanFrequencyEnabled", "Enable/Disable a feedback loop to adjust the slope of the ramp in regions to create an equal spacing between consecutive AFPI Peaks. The command requires 2 boolean (1 or 0) parameters. The first boolean isused to enable / disable the linearization loop and the second (when enabling) specifies whether or to reset (1) the current corrections to 0. ", this.ConfigureLinearizeScanFrequency, "Laser"),
                   
                };
            }
        }

        /// <summary>
        /// Get or set the laser output levels and the SOA shutdown states.
        /// </summary>
        /// <param name="request">The command request.</param>
        /// <returns>The command response.</returns>
        private CommandResponse ConfigureLaserOutput
            (CommandRequest request)
        {
            // The get, set and enable/disable paths each fill message, data and exitStatus, which
            // are combined into one response at the end. Because value is a ushort, every get
            // payload from this method is two bytes.
            string message = null;
            ushort value = 0;
            byte[] data;
            CommandExitStatus exitStatus;

            // The final else branch takes whatever is neither a get nor a set, and its switch only
            // matches the Enable/Disable shutdown names.
            if (request.IsGetRequest)
            {
                // Substring(4) drops the first four characters, the "#Get" prefix, and ToUpper
                // makes the match ignore letter case: "#GetScanBias" becomes "SCANBIAS".
                switch (request.Name.Substring(4).ToUpper())
                {
                    case "SCANBIAS":
                        value = _laserController.ScanBias;
                        break;

                    case "SCANAMPLITUDE":
                        value = _laserController.ScanAmplitude;
                        break;

                    case "SOAAMPLITUDE":
                        value = _laserController.SoaAmplitude;
                        break;

                    case "SOAUPSCANON":
                        value = _laserController.SoaUpScanOn;
                        break;

                    case "SOAUPSCANOFF":
                        value = _laserController.SoaUpScanOff;
                        break;

                    case "SOAUPSCANSHUTDOWNSTATUS":
                        // The boolean flag is reported as 1 or 0 in the payload, and a custom
                        // message replaces the default numeric one.
                        value = (ushort)(_laserController.AllowShutdownSoaOnUpScan ? 1 : 0);
                        message = string.Format("SOA shutdown on up scan (between specified values) is {0}.", (_laserController.AllowShutdownSoaOnUpScan ? "enabled" : "disabled"));
                        break;

                    // Both names read the same flag, so they return identical payloads and
                    // messages.
                    case "SOADOWNSCANSHUTDOWNENABLED":
                    case "SOADOWNSCANSHUTDOWNSTATUS":
                        value = (ushort)(_laserController.ShutdownSoaOnDownScan ? 1 : 0);
                        message = string.Format("SOA shutdown on down scan is {0}.", (_laserController.ShutdownSoaOnDownScan ? "enabled" : "disabled"));
                        break;

                    case "VOAAMPLITUDE":
                        value = _laserController.VoaAmplitude;
                        break;

                    default:
                        // Reached for a name that was routed to this handler but has no case here;
                        // the exception propagates out of the handler rather than becoming a
                        // failed response.
                        throw new InvalidOperationException(request.Name + " is not a valid command.");
                }

                // Only the two shutdown-status cases set their own text, so every other get uses
                // this default numeric message.
                if (string.IsNullOrEmpty(message))
                {
                    // Argument 1 is formatted twice, in decimal and as four hex digits: a ScanBias
                    // of 4660 gives "#GetScanBias => 4660 (0x1234)".
                    message = string.Format("{0} => {1} (0x{1:X4})", request.Name, value);
                }
                // The ushort is serialised as two bytes in the platform's byte order, as reported
                // by BitConverter.IsLittleEndian.
                data = BitConverter.GetBytes(value);
                exitStatus = CommandExitStatus.Success;
            }
            else if (request.IsSetRequest)
            {
                // AsCommandFields splits the content into fields, and exactly one field is
                // accepted.
                string[] arguments = request.Content.AsCommandFields();
                // The single field must parse as a UInt16. Anything else, or a field count other
                // than one, takes the failure branch below, and the controller is not touched.
                if ((arguments.Length == 1)
                    && (arguments[0].TryParseUInt16(out value))
                    && ((value >= 0) && (value <= 65535)))
                {
                    switch (request.Name.Substring(4).ToUpper())
                    {
                        case "SCANBIAS":
                            _laserController.ScanBias = value;
                            // The property is read back after writing, so the reply reports what
                            // the controller holds after the assignment rather than only the
                            // parsed argument.
                            value = _laserController.ScanBias;
                            break;

                        case "SCANAMPLITUDE":
                            _laserController.ScanAmplitude = value;
                            value = _laserController.ScanAmplitude;
                            break;

                        case "SOAAMPLITUDE":
                            _laserController.SoaAmplitude = value;
                            value = _laserController.SoaAmplitude;
                            break;

                        case "SOAUPSCANON":
                            _laserController.SoaUpScanOn = value;
                            value = _laserController.SoaUpScanOn;
                            break;

                        case "SOAUPSCANOFF":
                            _laserController.SoaUpScanOff = value;
                            value = _laserController.SoaUpScanOff;
                            break;

                        case "SOADOWNSCANSHUTDOWNENABLED":
                            // Any nonzero value enables the shutdown, so "5" acts like "1". This
                            // case does not read back, so the reply echoes the parsed number.
                            _laserController.ShutdownSoaOnDownScan = (value > 0);
                            break;

                        case "VOAAMPLITUDE":
                            _laserController.VoaAmplitude = value;
                            value = _laserController.VoaAmplitude;
                            break;

                        default:
                            throw new InvalidOperationException(request.Name + " is not a valid command.");
                    }

                    // Sets return no payload; only the message carries the resulting value, for
                    // example "#SetSoaAmplitude => 100 (0x0064)".
                    message = string.Format("{0} => {1} (0x{1:X4})", request.Name, value);
                    data = null;

                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // The switch is skipped on this path, so a bad argument never reaches the
                    // controller. The reply is a failed response with no payload.
                    message = string.Format("{0} Valid values are between 0 and 65535.", CommandManager.InvalidArgumentMessage);
                    data = null;
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }
            else
            {
                string subsystem;
                // Enable/Disable names have no Get/Set prefix, so only the leading "#" is removed:
                // "#DisableSoaUpScanShutdown" becomes "DISABLESOAUPSCANSHUTDOWN".
                switch (request.Name.Substring(1).ToUpper())
                {
                    case "ENABLESOADOWNSCANSHUTDOWN":
                    case "DISABLESOADOWNSCANSHUTDOWN":
                        // request.IsEnableRequest supplies the value written, which lets one case
                        // serve both the Enable and the Disable name.
                        _laserController.ShutdownSoaOnDownScan = request.IsEnableRequest;
                        subsystem = "down scan";
                        break;

                    case "ENABLESOAUPSCANSHUTDOWN":
                    case "DISABLESOAUPSCANSHUTDOWN":
                        subsystem = "up scan";
                        _laserController.AllowShutdownSoaOnUpScan = request.IsEnableRequest;
                        break;

                    default:
                        throw new InvalidOperationException(request.Name + " is not a valid command.");
                }
                // The reported state comes from IsEnableRequest, not from reading the controller
                // flag back.
                message = string.Format("SOA Shutdown on {0} is {1}.", subsystem, (request.IsEnableRequest ? "enabled" : "disabled"));
                data = null;
                exitStatus = CommandExitStatus.Success;
            }

            // Every path that does not throw ends at this one return, carrying the status, message
            // and payload chosen above.
            return new CommandResponse(exitStatus, message, data);
        }

        /// <summary>
        /// Get or set the laser control parameters and get the laser control statistics.
        /// </summary>
        /// <param name="request">The command request.</param>
        /// <returns>The command response.</returns>
        private CommandResponse ConfigureLaserControl
           (CommandRequest request)
        {

            // Get payloads here vary in width: four bytes for most settings, eight for the 64-bit
            // counters, and a variable-length sequence for the threshold table.
            String message = null;
            Byte[] bytes = null;
            CommandExitStatus exitStatus;

            // property holds the display name for the default message. The status case leaves it
            // null and writes its own message instead.
            string property = null;
            // Every request that is not a get is handled as a set in the else branch below.
            if (request.IsGetRequest)
            {

                // Most parameters are cut to a four-byte UInt32 for the payload. The ready counts
                // and the ready attempt counts are sent as full eight-byte values.
                UInt64 value = 0;
                // Same prefix stripping as in ConfigureLaserOutput: "#GetReadyCountMin" becomes
                // "READYCOUNTMIN".
                switch (request.Name.Substring(4).ToUpper())
                {
                    case "BIASWAITCOUNT":
                        value = _laserController.BiasWaitCount;
                        property = "Bias Wait Count";
                        // The cast to UInt32 keeps the low 32 bits of value, giving a four-byte
                        // payload, while the message below still prints the full 64-bit value.
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "BIASGAIN":
                        value = _laserController.BiasGain;
                        property = "Bias Gain";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "BIASISREADYTARGETWIDTH":
                        value = _laserController.BiasIsReadyTargetWidth;
                        property = "Bias Ready Target Width";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "BIASTARGETWIDTH":
                        value = _laserController.BiasTargetWidth;
                        property = "Bias Target Width";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "TARGETGRATINGLOCATION":
                        // Reads the percent form of the grating target; the counts form is served
                        // by the HARDWAREGRATINGLOCATION case.
                        value = _laserController.TargetGratingLocationPercent;
                        property = "Target Grating Location";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "GRATINGAMPLITUDETHRESHOLD":
                        value = _laserController.GratingAmplitudeThreshold;
                        property = "Grating Amplitude Threshold";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "ALLGRATINGAMPLITUDETHRESHOLDS":
                        // This case builds its own multi-line message, one tab-indented "(speed
                        // Hz, threshold)" line per dictionary entry, and leaves value at 0.
                        message = 
                            "The grating amplitude thresholds (speed, threshold) are:\r\n" +
                            string.Join("\r\n", _laserController.GratingAmplitudeThresholdDictionary.Select(
                                kvp => 
                                    "\t(" + kvp.Key + " Hz, " + kvp.Value + ")"));
                        property = "Grating Amplitude Thresholds";
                        // The payload is each entry's key bytes followed directly by its value
                        // bytes, in dictionary enumeration order, with no count or separator. The
                        // widths follow the key and value types of the dictionary, and an empty
                        // dictionary gives an empty payload.
                        bytes = _laserController.GratingAmplitudeThresholdDictionary.SelectMany(
                                kvp => BitConverter.GetBytes(kvp.Key).Concat(BitConverter.GetBytes(kvp.Value))).ToArray();
                        break;
                    case "HARDWAREGRATINGLOCATION":
                        // The counts value comes from TargetGratingLocationInCounts. The set
                        // switch has no case for this name, so it is read-only through these
                        // commands.
                        value = _laserController.TargetGratingLocationInCounts;
                        property = "Current Grating Location (in counts)";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "BIASRESETVALUE":
                        value = _laserController.BiasResetValue;
                        property = "Bias Reset Value";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "SCANWAITCOUNT":
                        value = _laserController.ScanWaitCount;
                        property = "Scan Wait Count";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "SCANGAIN":
                        value = _laserController.ScanGain;
                        property = "Scan Gain";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "SCANISREADYTARGETWIDTH":
                        value = _laserController.ScanIsReadyTargetWidth;
                        property = "Scan Is Ready Target Width";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "SCANTARGETWIDTH":
                        value = _laserController.ScanTargetWidth;
                        property = "Scan Target Width";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "TARGETSCANAMPSPAN":
                        value = _laserController.TargetScanAmpSpanPercent;
                        property = "Target Scan Amp Span";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "HARDWARESCANAMPSPAN":
                        // Read-only like the grating location, because the set switch has no
                        // HARDWARESCANAMPSPAN case.
                        value = _laserController.TargetScanAmpSpanInCounts;
                        property = "Current Scan Amp Span (in counts)";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "SCANRESETVALUE":
                        value = _laserController.ScanResetValue;
                        property = "Scan Reset Value";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "SCANAMPFIXEDCHANGE":
                        value = _laserController.ScanAmpFixedChange;
                        property = "Scan Amp Fixed Change";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "PEAKSLEFT":
                        value = _laserController.PeaksLeft;
                        property = "Peaks Left";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "PEAKSRIGHT":
                        value = _laserController.PeaksRight;
                        property = "Peaks Right";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "READYCOUNTMIN":
                        value = _laserController.ReadyCountMin;
                        property = "Ready Count Min";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "READYCOUNTMAX":
                        value = _laserController.ReadyCountMax;
                        property = "Ready Count Max";
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;

                    // now the stats...
                    case "LASERCONTROLSTATUS":
                        // The status is narrowed to a byte before widening into value, so only its
                        // low eight bits reach the message and payload.
                        value = (Byte)(_laserController.LaserControlStatus);
                        // Casting back to the LaserControlStatus enum formats the value through
                        // that enum's ToString. This explicit message is needed because property
                        // stays null in this case.
                        message = "Laser Control Status: " + (LaserControlStatus)(Byte)value;
                        bytes = BitConverter.GetBytes((UInt32)(value));
                        break;
                    case "READYCOUNT":
                        value = _laserController.ReadyCount;
                        property = "Ready Count";
                        // The 64-bit counters are sent whole as eight bytes, so a client must read
                        // all eight, unlike the four-byte settings above.
                        bytes = BitConverter.GetBytes(value);
                        break;
                    case "CALIBRATIONREADYCOUNT":
                        value = _laserController.CalibrationReadyCount;
                        property = "Calibration Ready Count";
                        bytes = BitConverter.GetBytes(value);
                        break;
                    case "LASERREADYATTEMPTCOUNT":
                        value = _laserController.ReadyAttempts;
                        property = "Ready Attempts";
                        bytes = BitConverter.GetBytes(value);
                        break;
                    case "BIASREADYATTEMPTCOUNT":
                        value = _laserController.BiasAttempts;
                        property = "Bias Attempts";
                        // Eight bytes, the unsigned 64-bit width stated in the command description.
                        bytes = BitConverter.GetBytes(value);
                        break;
                    case "SCANREADYATTEMPTCOUNT":
                        value = _laserController.ScanAttempts;
                        property = "Scan Attempts";
                        bytes = BitConverter.GetBytes(value);
                        break;

                    default:
                        // A name with no get case here, for example one routed to this handler by
                        // mistake, throws instead of returning a failure response.
                        throw new InvalidOperationException(request.Name + " is not a valid laser command.");
                }

                // Only the threshold-table and status cases supply their own message; all others
                // use this format.
                if (message == null)
                {
                    // X8 pads to at least eight hex digits: a Scan Gain of 20 gives "The Scan Gain
                    // is set to 20 (0x00000014)", and larger 64-bit counts print more digits.
                    message = String.Format("The {0} is set to {1} (0x{1:X8})", property, value);
                }


                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Every writable setting here is parsed as a UInt16, so 65535 is the largest value
                // any of them can receive through these commands, whatever the controller
                // property's own type.
                UInt16 value;
                var arguments = request.Content.AsCommandFields();
                // Exactly one field is required; a missing, extra or non-UInt16 field goes to the
                // failure branch, and nothing is written.
                if ((arguments.Length == 1) && (arguments[0].TryParseUInt16(out value)))
                {
                    // The set switch is narrower than the get switch. The threshold table, the
                    // hardware location and span, the status and the counters have no case here
                    // and throw.
                    switch (request.Name.Substring(4).ToUpper())
                    {
                        case "BIASWAITCOUNT":
                            _laserController.BiasWaitCount = value;
                            property = "Bias Wait Count";
                            break;
                        case "BIASGAIN":
                            _laserController.BiasGain = value;
                            property = "Bias Gain";
                            break;
                        case "BIASISREADYTARGETWIDTH":
                            _laserController.BiasIsReadyTargetWidth = value;
                            property = "Bias Ready Target Width";
                            break;
                        case "BIASTARGETWIDTH":
                            _laserController.BiasTargetWidth = value;
                            property = "Bias Target Width";
                            break;
                        case "TARGETGRATINGLOCATION":
                            _laserController.TargetGratingLocationPercent = value;
                            property = "Target Grating Location";
                            break;
                        case "GRATINGAMPLITUDETHRESHOLD":
                            // This writes the single GratingAmplitudeThreshold property; the
                            // per-speed table read by ALLGRATINGAMPLITUDETHRESHOLDS has no set
                            // case.
                            _laserController.GratingAmplitudeThreshold = value;
                            property = "Grating Amplitude Threshold";
                            break;
                        case "BIASRESETVALUE":
                            _laserController.BiasResetValue = value;
                            property = "Bias Reset Value";
                            break;
                        case "SCANWAITCOUNT":
                            _laserController.ScanWaitCount = value;
                            property = "Scan Wait Count";
                            break;
                        case "SCANGAIN":
                            _laserController.ScanGain = value;
                            property = "Scan Gain";
                            break;
                        case "SCANISREADYTARGETWIDTH":
                            _laserController.ScanIsReadyTargetWidth = value;
                            property = "Scan Is Ready Target Width";
                            break;
                        case "SCANTARGETWIDTH":
                            _laserController.ScanTargetWidth = value;
                            property = "Scan Target Width";
                            break;
                        case "TARGETSCANAMPSPAN":
                            _laserController.TargetScanAmpSpanPercent = value;
                            property = "Target Scan Amp Span";
                            break;

                        case "SCANRESETVALUE":
                            _laserController.ScanResetValue = value;
                            property = "Scan Reset Value";
                            break;
                        case "SCANAMPFIXEDCHANGE":
                            _laserController.ScanAmpFixedChange = value;
                            property = "Scan Amp Fixed Change";
                            break;

                        case "PEAKSLEFT":
                            _laserController.PeaksLeft = value;
                            property = "Peaks Left";
                            break;

                        case "PEAKSRIGHT":
                            _laserController.PeaksRight = value;
                            property = "Peaks Right";
                            break;

                        case "READYCOUNTMIN":
                            _laserController.ReadyCountMin = value;
                            property = "Ready Count Min";
                            break;

                        case "READYCOUNTMAX":
                            _laserController.ReadyCountMax = value;
                            property = "Ready Count Max";
                            break;

                        default:
                            throw new InvalidOperationException(request.Name + " is not a valid laser command.");
                    }

                    // The reply echoes the parsed argument rather than reading the property back,
                    // for example "The Peaks Left has been changed to 3 (0x00000003)".
                    message = String.Format("The {0} has been changed to {1} (0x{1:X8})", property, value);
                    bytes = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // The quoted range matches the UInt16 parse in the condition above.
                    message = String.Format("{0} Valid values are between 0 and 65535.", CommandManager.InvalidArgumentMessage);
                    bytes = null;
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }

            return new CommandResponse(exitStatus, message, bytes);

        }

        /// <summary>
        /// Get or set the laser control mode.
        /// </summary>
        /// <param name="request">The command request.</param>
        /// <returns>The command response.</returns>
        private CommandResponse ConfigureLaserControlMode
            (CommandRequest request)
        {

            string message;
            byte[] bytes;
            CommandExitStatus exitStatus;

            // The mode is held as a LaserControlModes enum, and the set path below only stores the
            // numbers 0 to 3 in it.
            if (request.IsGetRequest)
            {
                LaserControlModes value = _laserController.LaserControlMode;
                message = string.Format("{0} => {1}", request.Name, value.ToString());
                // The enum is narrowed to a byte and widened to Int16, so the payload is two bytes
                // holding the mode number, for example 3.
                bytes = BitConverter.GetBytes((Int16)(Byte)value);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                UInt16 value;
                var arguments = request.Content.AsCommandFields();
                // Only the first field is used, and any extra fields are ignored. The explicit 0-3
                // range check rejects numbers like 4 that the UInt16 parse alone would accept.
                if ((arguments.Length > 0)
                    && (arguments[0].TryParseUInt16(out value))
                    && ((value >= 0) && (value <= 3)))
                {
                    // After the range check the byte cast cannot truncate, so the enum receives
                    // only 0, 1, 2 or 3.
                    _laserController.LaserControlMode = (LaserControlModes)(byte)value;
                    // The reply reads the mode back from the controller and prints its enum name.
                    message = string.Format("{0} => {1:F4}", request.Name, _laserController.LaserControlMode.ToString());
                    bytes = null;

                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = string.Format("{0} Valid values are 0 (off), 1 (bias), 2 (amplitude), and 3 (both).", CommandManager.InvalidArgumentMessage);
                    bytes = null;
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }

            return new CommandResponse(exitStatus, message, bytes);

        }


        /// <summary>
        /// Get or set the AFPI and FBG reference channel numbers.
        /// </summary>
        /// <param name="request">The command request.</param>
        /// <returns>The command response.</returns>
        private CommandResponse ConfigureLaserControlChannels
            (CommandRequest request)
        {

            String message;
            Byte[] bytes;
            CommandExitStatus exitStatus;

            // value is a byte on both paths: the get stores the one-based channel number in it,
            // and the set parses into it.
            Byte value = 0;
            if (request.IsGetRequest)
            {
                String property;
                switch (request.Name.Substring(4).ToUpper())
                {
                    case "AFPIREFERENCECHANNELNUMBER":
                        // The controller stores zero-based indexes while these commands use
                        // one-based channel numbers, so index 0 is reported as channel 1.
                        value = (Byte)(_laserController.AfpiReferenceChannelIndex + 1);
                        property = "AFPI Reference";
                        break;

                    case "FBGREFERENCECHANNELNUMBER":
                        value = (Byte)(_laserController.FbgReferenceChannelIndex + 1);
                        property = "FBG Reference";
                        break;

                    default:
                        throw new InvalidOperationException(request.Name + " is not a valid command.");
                }

                message = String.Format("The current {0} channel number is {1}.", property, value);
                // The one-based number is widened to Int16, giving a two-byte payload.
                bytes = BitConverter.GetBytes((Int16)value);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var arguments = request.Content.AsCommandFields();
                // Byte.TryParse accepts whole numbers from 0 to 255. Anything else, or a field
                // count other than one, takes the failure branch.
                if ((arguments.Length == 1) && (Byte.TryParse(arguments[0], out value)))
                {
                    String property;
                    switch (request.Name.Substring(4).ToUpper())
                    {
                        case "AFPIREFERENCECHANNELNUMBER":
                            // Subtracting one converts the channel number back to a zero-based
                            // index, so "2" stores index 1. The byte is promoted to int before the
                            // subtraction.
                            _laserController.AfpiReferenceChannelIndex = value - 1;
                            property = "AFPI Reference";
                            break;

                        case "FBGREFERENCECHANNELNUMBER":
                            _laserController.FbgReferenceChannelIndex = value - 1;
                            property = "FBG Reference";
                            break;
                        default:
                            throw new InvalidOperationException(request.Name + " is not a valid command.");
                    }

                    // The message reports the one-based number as it was received.
                    message = String.Format("The {0} has been set to channel number {1}.", property, value);
                    bytes = null;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = String.Format("Valid values are 1, 2, 3, 4.");
                    bytes = null;
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }

            return new CommandResponse(exitStatus, message, bytes);

        }

        /// <summary>
        /// Get or set the laser scan speed.
        /// </summary>
        /// <param name="request">The command request.</param>
        /// <returns>The command response.</returns>
        private CommandResponse ConfigureLaserScanSpeed
            (CommandRequest request)
        {
            // data starts null, so the set path returns no payload without assigning it.
            string message;
            byte[] data = null;
            CommandExitStatus exitStatus;

            if (request.IsGetRequest)
            {
                message = $"The current scan speed is {_laserController.LaserScanSpeedInHz} Hz.";
                // The payload width follows the type of LaserScanSpeedInHz, because BitConverter
                // chooses its overload from that type.
                data = BitConverter.GetBytes(_laserController.LaserScanSpeedInHz);

                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                ushort value;
                var arguments = request.Content.AsCommandFields();
                // Only the first field is read, and it must parse as a UInt16. No other range
                // check happens here before the controller call.
                if ((arguments.Length > 0)
                    && (arguments[0].TryParseUInt16(out value)))
                {
                    // Applying the speed, and whatever the three boolean arguments control, is
                    // left to SetLaserScanSpeed. This handler passes the same three flags on every
                    // request.
                    _laserController.SetLaserScanSpeed(value, false, true, true);
                    // The message repeats the requested value; it is not read back from the
                    // controller.
                    message = $"Laser scan speed set to {value} Hz.";

                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = "The specified laser scan speed is either invalid or out of range. Valid values are 1, 10, 100, 500, 1000.";
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }

            return new CommandResponse(exitStatus, message, data);
        }

        /// <summary>
        /// Reads or replaces the list of scan speeds the controller offers. A set accepts either
        /// the single word VALID or a space-separated list of integers.
        /// </summary>
        private CommandResponse ConfigureAvailableLaserScanSpeeds
           (CommandRequest request)
        {

            string message;
            byte[] data = null;
            CommandExitStatus exitStatus;

            if (request.IsGetRequest)
            {
                // The speeds are joined with single spaces for the message, for example "1 10
                // 1000".
                message = $"The available scan speed are {string.Join(" ", _laserController.AvailableLaserScanSpeeds)} in Hz.";
                // The binary form comes from the AsConfigurationBytes extension on the speed
                // collection.
                data = _laserController.AvailableLaserScanSpeeds.AsConfigurationBytes();

                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                var arguments = request.Content.AsCommandFields();
                // The check passes when there is at least one field and either the only field is
                // VALID, in any letter case, or every field parses as an Int32. Mixing the word
                // with numbers, as in "VALID 10", fails because VALID does not parse as a number.
                if (arguments.Length > 0 && (arguments.Length == 1 && arguments[0].ToUpper() == "VALID" || arguments.All(argument => Int32.TryParse(argument, out _))))
                {

                    // set the value to valid speeds
                    if (arguments.Length == 1 && arguments[0].ToUpper() == "VALID")
                    {
                        // Assigns the controller's ValidLaserScanSpeeds as the available list.
                        _laserController.AvailableLaserScanSpeeds = _laserController.ValidLaserScanSpeeds;
                    }

                    // just parse the passed speeds
                    else
                    {
                        // Each field is parsed again with int.Parse, which cannot throw here
                        // because the condition already checked every field. The speeds are sorted
                        // ascending and duplicates are kept, so "1000 10 10" becomes 10 10 1000.
                        _laserController.AvailableLaserScanSpeeds = arguments.Select(int.Parse).OrderBy(s => s).ToArray();
                    }

                    // The message reads the list back from the controller after the assignment.
                    message = $"The available laser scan speeds have been updated to {string.Join(" ", _laserController.AvailableLaserScanSpeeds)} Hz.";
                    exitStatus = CommandExitStatus.Success;

                }
                else
                {
                    // No arguments, or an argument that is not an integer, gives this reply.
                    message = $"The available laser scan speeds should be specified as a space separated list (ie 1 10 1000).";
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }

            return new CommandResponse(exitStatus, message, data);
        }

  
        /// <summary>
        /// Backs the "#IsReady" command. It ignores the request content, always reports success,
        /// and carries the readiness in the payload.
        /// </summary>
        private CommandResponse GetLaserControlStatus
            (CommandRequest request)
        {
            bool isReady = _laserController.IsReady;
            string message = isReady ? "The system is ready" : "The system is not ready";
            // The payload is one byte: 1 when ready, and 0 otherwise because a new byte[1] is
            // zero-filled.
            byte[] data = isReady ? new byte[] { 1 } : new byte[1];

            return new CommandResponse(CommandExitStatus.Success,
                message,
                data);
        }

        /// <summary>
        /// Get or set the state of the scan frequency linearization.
        /// </summary>
        /// <param name="request">The command request.</param>
        /// <returns>The command response.</returns>
        private CommandResponse ConfigureLinearizeScanFrequency
            (CommandRequest request)
        {

           string message = null;
            byte[] bytes = null;
            CommandExitStatus exitStatus;

            if (request.IsGetRequest)
            {
                bool value =  _laserController.LinearizeScanFrequencyEnabled;
                message = $"Linearize scan frequency is {(value ? "enabled" : "disabled")}.";
                // The flag is sent as a four-byte UInt32 holding 1 or 0.
                bytes = BitConverter.GetBytes((UInt32)(value ? 1 : 0));
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Both fields are required even when disabling; in that case the second is parsed
                // but only changes the message text.
                bool isEnable, resetValues;
                var arguments = request.Content.AsCommandFields();
                // Exactly two fields must parse with TryParseBoolean, so a lone "1" is rejected.
                if ((arguments.Length == 2 )
                    && (arguments[0].TryParseBoolean(out isEnable))
                    && (arguments[1].TryParseBoolean(out resetValues)))
                {
                    if (isEnable)
                    {                      
                        // resetValues is forwarded to StartAdjustLaserLinearScan; only the enable
                        // path passes it to the controller.
                        _laserController.StartAdjustLaserLinearScan(resetValues);
                    }
                    else
                    {
                        // Stopping takes no argument, so on this path the second field has no
                        // effect on the controller.
                        _laserController.StopAdjustLaserLinearScan();
                    }
                    // The reset wording follows the second argument on both paths, including the
                    // disable path.
                    message = $"Linearize scan frequency has completed {(resetValues ? "with reset": "without reset")}.";
                    bytes = null;

                    exitStatus = CommandExitStatus.Success;
                }
                else
                { 
                    // This text is returned for any field count other than two or for any field
                    // that does not parse.
                    message = $"Please specify 1 to enable or 0 to disable."; 
                    bytes = null;
                    exitStatus = CommandExitStatus.Failed_IncorrectArguments;
                }
            }

            return new CommandResponse(exitStatus, message, bytes);

        }
    }
}
