/*
 * Turns text commands into calls on a shared FpgaUpdateController. One command stores a sector
 * offset and a validation flag on the controller, one starts an update with the request bytes, and
 * two report progress. The configuration command is refused while the controller reports an update
 * in progress. Progress and refusal messages read the controller's IsUpdating,
 * PercentageCompleted, UpdateFailed and UpdateMessages properties directly, so each reply reflects
 * the controller's state at the moment of the call.
 */
using System;
using System.Linq;
using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class FpgaUpdateCommandProvider : ICommandProvider
    {
        /// <summary>
        /// Single controller instance used by every handler, so one command's effects are visible
        /// to the others.
        /// </summary>
        private FpgaUpdateController _fpgaUpdateController;

        #region Default Constructor

        public FpgaUpdateCommandProvider(FpgaUpdateController fpgaUpdateController)
        {
            _fpgaUpdateController = fpgaUpdateController;
        }

        #endregion Default Constructor

        #region ICommandProvider Implementation

        public Command[] Commands
        {
            get
            {
                // #GetSystemUpdateProgress is bound to the same handler as #GetFpgaUpdateProgress,
                // so both return identical results.
                return new Command[] {
                    new Command("#ConfigureFpgaUpdate", "Configure the sector offset and bit file validation used when #UpdateFpga is called. Sector offset must be between 0 and 0x40 and validation is 1 to ensure that the bytes contain the fpga sync or 0 to write it as is.", ConfigureFpgaUpdate, "FPGA"),
                    new Command("#UpdateFpga", "Update the FPGA. A power cycle will be required for the changes to take effect.", UpdateFpga, "FPGA", false, true),
                    new Command("#GetFpgaUpdateProgress", "Get the progress indication for the last FPGA update.", GetFpgaUpdateProgress, "FPGA"),
                    new Command("#GetSystemUpdateProgress", "Get the progress indication for the last system update.", GetFpgaUpdateProgress, "FPGA")
                };
            }
        }

        #endregion ICommandProvider Implementation

        #region Command Methods

        private CommandResponse ConfigureFpgaUpdate(CommandRequest request)
        {
            // Response object defaults
            CommandExitStatus exitStatus;
            string message;

            try
            {
                // Check to see if the update is in progress
                string[] commandFields = request.Content.AsCommandFields();
                int sectorOffset;
                bool applyValidation;
                // The in-progress check comes first, so parameters never change under a running
                // update, even when the supplied fields are valid.
                if (_fpgaUpdateController.IsUpdating)
                {
                    message = String.Format("An FPGA update is already in progress. It is {0}% complete. Please wait until the current update completes before changing the sector offset and validation parameter.", _fpgaUpdateController.PercentageCompleted);
                    exitStatus = CommandExitStatus.Error;
                }
                else if (commandFields.Length == 2 && commandFields[0].TryParseInt32(out sectorOffset) && sectorOffset >= 0 && sectorOffset <= 0x40 && commandFields[1].TryParseBoolean(out applyValidation))
                {
                    // Reaching here requires exactly two fields, both parsing, with the offset in
                    // 0..0x40 inclusive; only then are both values stored, so a bad second field
                    // leaves the previous offset in place. The echo prints the offset in hex, so
                    // 32 shows as 20.
                    _fpgaUpdateController.SectorOffset = sectorOffset;
                    _fpgaUpdateController.ApplyValidation = applyValidation;
                    message = String.Format("The sector offset has been set to {0:X} and the validation has been set to {1}", sectorOffset, applyValidation);

                    // Handle the command
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = String.Format("Please specify a sector offset from 0 to 0x40 and a boolean that specifies whether or not to validate the fpga bit file for a valid sync (1 to validate, 0 to write as is).", _fpgaUpdateController.PercentageCompleted);
                    exitStatus = CommandExitStatus.Error;
                }
            }
            catch (Exception e)
            {
                // Any exception from reading the fields or from the controller becomes an Error
                // response carrying the exception text instead of propagating.
                message = "The following error occured proccessing command: " + e.Message;

                // Set the response state
                exitStatus = CommandExitStatus.Error;
            }

            // Return the command response
            return new CommandResponse(exitStatus, message);
        }

        private CommandResponse UpdateFpga(CommandRequest request)
        {
            // Response object defaults
            CommandExitStatus exitStatus;
            string message;
            byte[] content;

            // Handle the command
            try
            {
                // A second #UpdateFpga while one is running does not restart it; it reports the
                // current percentage and still returns Success.
                if (!_fpgaUpdateController.IsUpdating)
                {
                    // The raw request content is handed to the controller unchanged; neither path
                    // returns content.
                    _fpgaUpdateController.Update(request.Content);
                    message = "The FPGA firmware update was successfully started. The update process will require approximately 2 minutes to complete. Please do not turn off the instrument until the update has completed.";
                }
                else
                {
                    message = String.Format("An FPGA update is already in progress. It is {0}% complete", _fpgaUpdateController.PercentageCompleted);
                }

                content = null;

                // Set the response state
                exitStatus = CommandExitStatus.Success;
            }
            catch (Exception e)
            {
                message = "The following error occured proccessing command: " + e.Message;
                content = null;

                // Set the response state
                exitStatus = CommandExitStatus.Error;
            }

            // Return the command response
            return new CommandResponse(exitStatus, message, content);
        }

        private CommandResponse GetFpgaUpdateProgress(CommandRequest request)
        {
            // Status is Error whenever the controller flags a failed update, otherwise Success.
            // The content is a single byte holding the percentage, so 42% complete gives the byte
            // 0x2A.
            return new CommandResponse(_fpgaUpdateController.UpdateFailed ? CommandExitStatus.Error : CommandExitStatus.Success, _fpgaUpdateController.UpdateMessages, new byte[] { (byte)_fpgaUpdateController.PercentageCompleted });
        }

        private CommandResponse BulkErase(CommandRequest request)
        {
            _fpgaUpdateController.BulkErase();
            return new CommandResponse(CommandExitStatus.Success, "The flash storage has been completely erased.");
        }

        #endregion Command Methods
    }
}
