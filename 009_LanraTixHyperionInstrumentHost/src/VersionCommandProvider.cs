/*
 * Answers three "System" version commands: the driver version from the injected device driver, the
 * entry assembly's version reported as the firmware version, and an FPGA version read from a
 * hardware register. Each handler returns a CommandResponse with a readable message and the bare
 * version text as ASCII bytes. On any exception the handler returns an ExecutionError with the
 * exception message and a null payload, so errors are reported to the caller rather than thrown.
 */
using System;
using System.Text;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Device;
using System.Reflection;

namespace LanraTix.Hyperion.Instrument.Host
{
    public class VersionCommandProvider : ICommandProvider
    {
        /// <summary>
        /// Supplies the driver version and the FPGA register read; it is set once in the
        /// constructor.
        /// </summary>
        IDeviceDriver _deviceDriver;
        public VersionCommandProvider(IDeviceDriver deviceDriver)
        {
            _deviceDriver = deviceDriver;
        }

        public Command[] Commands
        {
            get
            {
                // A new array and new Command objects are built on every read of the property,
                // each binding a command name to one of the private handlers below.
                return new Commanding.Command[]{
                    new Commanding.Command("#GetDriverVersion", "Get the version of the installed device driver.",GetDeviceDriverVersion, "System", false, false,Features.None),
                    new Commanding.Command("#GetFirmwareVersion", "Get the version of the installed firmware.",GetFirmwareVersion, "System", true, false,Features.None),
                    new Commanding.Command("#GetFpgaVersion", "Get the version of the installed FPGA code.",GetFpgaVersion, "System", true, false,Features.None)
                };
            }
        }
        CommandResponse GetDeviceDriverVersion(CommandRequest request)
        {
            string response;
            byte[] commandData;
            CommandExitStatus exitStatus;
            try
            {
                string driverVersion = _deviceDriver.GetDeviceDriverVersion().ToString();
                response = string.Format("Device Driver Version: {0}.", driverVersion);
                // The payload carries only the version text without the label, so a caller can use
                // it without parsing the message.
                commandData = System.Text.Encoding.ASCII.GetBytes(driverVersion);
                exitStatus = CommandExitStatus.Success;
            }
            catch (Exception ex)
            {
                response = "The following error occured proccessing command: " + ex.Message;
                // A null payload on failure lets callers tell a failed command from one that
                // returned data.
                commandData = null;
                exitStatus = CommandExitStatus.ExecutionError;
            }
            return new CommandResponse(exitStatus, response, commandData);
        }
        CommandResponse GetFirmwareVersion(CommandRequest request)
        {
            string response;
            byte[] commandData;
            CommandExitStatus exitStatus;
            try
            {
                // The version comes from whichever executable started the process, not from this
                // class's own assembly; if there is no entry assembly, the resulting exception
                // becomes an ExecutionError.
                string firmwareVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                response = string.Format("Firmware Version: {0}.", firmwareVersion);
                commandData = System.Text.Encoding.ASCII.GetBytes(firmwareVersion);
                exitStatus = CommandExitStatus.Success;
            }
            catch (Exception ex)
            {
                response = "The following error occured proccessing command: " + ex.Message;
                commandData = null;
                exitStatus = CommandExitStatus.ExecutionError;
            }
            return new CommandResponse(exitStatus, response, commandData);
        }
        CommandResponse GetFpgaVersion(CommandRequest request)
        {
            string response;
            byte[] commandData;
            CommandExitStatus exitStatus;
            try
            {
                //get fpgaversion
                byte[] versionBytes = BitConverter.GetBytes(_deviceDriver.ReadRegister(RegisterAddress.FpgaVersion, false));
                string fpgaVersion = string.Format("{0}.{1}.{2}.{3}",
                    versionBytes[3],
                    versionBytes[2],
                    versionBytes[1],
                    versionBytes[0]);
                response = string.Format("{0}{1}", "  FPGA Version: ", fpgaVersion);
                commandData = Encoding.ASCII.GetBytes(fpgaVersion);
                exitStatus = CommandExitStatus.Success;
            }
            catch (Exception ex)
            {
                response = "The following error occured proccessing command: " + ex.Message;
                commandData = null;
                exitStatus = CommandExitStatus.ExecutionError;
            }
            return new CommandResponse(exitStatus, response, commandData);
        }
    }


}
