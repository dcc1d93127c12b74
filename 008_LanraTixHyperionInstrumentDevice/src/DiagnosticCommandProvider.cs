/*
 * Exposes two diagnostic commands that read temperatures from a DiagnosticController and return
 * each one both as text and as raw bytes. Both command entries share one handler, which picks the
 * sensor from the request name.
 */
using System;
using System.Linq;
using System.Text;
using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class DiagnosticCommandProvider : ICommandProvider
    {
        private DiagnosticController _diagnosticController;

        #region Default Constructor

        public DiagnosticCommandProvider(DiagnosticController diagnosticController)
        {
            _diagnosticController = diagnosticController;
        }

        #endregion Default Constructor

        #region ICommandProvider Implementation

        public Command[] Commands
        {
            get
            {
                return new Command[] {
                    new Command("#GetFbgTemperature", "Get the temperature (in degrees C) of the reference FBG.", GetTemperature, "Diagnostics"),
                    new Command("#GetBoardTemperature", "Get the temperature (in degrees C) of the temperature probe on the PCB board.", GetTemperature, "Diagnostics", true)
                };
            }
        }

        #endregion ICommandProvider Implementation

        #region Command Methods

        private CommandResponse GetTemperature(CommandRequest request)
        {
            // Response object defaults
            CommandExitStatus exitStatus;
            string message;
            byte[] content;

            // Handle the command
            double temperature = 0.0;
            string sensor;
            // The name test lowercases the name first, so "#GetFbgTemperature" reads the FBG
            // sensor. Every other name routed here, including "#GetBoardTemperature", falls to the
            // board sensor.
            if (request.Name.ToLower().Contains("fbg"))
            {
                temperature = _diagnosticController.GetFbgTemperature();
                sensor = "FBG";
            }
            else
            {
                temperature = _diagnosticController.GetBoardTemperature();
                sensor = "Board";
            }

            // Build response message
            message = String.Format("The {0} temperature is {1:F2} C.", sensor, temperature);
            // The content carries the full double from BitConverter: eight bytes in the machine's
            // byte order. The message rounds to two decimals, so 25.456 on the FBG reads "The FBG
            // temperature is 25.46 C.".
            content = BitConverter.GetBytes(temperature);

            // Set the response state
            exitStatus = CommandExitStatus.Success;

            // Return the command response
            return new CommandResponse(exitStatus, message, content);
        }

        #endregion Command Methods
    }
}
