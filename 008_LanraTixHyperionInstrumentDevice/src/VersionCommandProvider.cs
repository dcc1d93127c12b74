/*
 * Exposes driver, firmware and FPGA version queries as named system commands, each backed by one
 * handler that reads a value from the shared VersionController. Every handler builds a labelled
 * message for display and puts the bare version text into ASCII response bytes. Any exception
 * becomes a Failure response with the exception text and null bytes.
 */
using System;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Host.Logging;

namespace LanraTix.Hyperion.Instrument.Device
{
  public class VersionCommandProvider : ICommandProvider
    {
      /// <summary>
      /// Set once by the constructor and not checked for null; a null controller makes every
      /// handler throw inside its try and return Failure.
      /// </summary>
      private VersionController _versionController;

      public VersionCommandProvider(VersionController versionController)
      {
        _versionController = versionController;
      }

      /// <summary>
      /// Builds a new array on each get, binding each command name to one of the handlers below.
      /// </summary>
      public Command[] Commands
      {
        get
        {
          return new[]
          {
            new Command("#GetDriverVersion", "Get the version of the installed device driver.",
              GetDeviceDriverVersion, Sources.System, canReturnValue: false),

            new Command("#GetFirmwareVersion", "Get the version of the installed firmware.",
              GetFirmwareVersion, Sources.System, canReturnValue: true),

            new Command("#GetFpgaVersion", "Get the version of the installed FPGA code.",
              GetFpgaVersion, Sources.System, canReturnValue: true),
          };
        }
      }

      #region ICommandProvider implementation

      private CommandResponse GetDeviceDriverVersion(CommandRequest request)
      {
        CommandExitStatus status;
        string responseMessage;
        byte[] responseBytes;

        try
        {
          var message = _versionController.DeviceDriverVersion.ToString();
          responseMessage = $"Device Driver Version: {message}.";
          responseBytes = System.Text.Encoding.ASCII.GetBytes(message);
          status = CommandExitStatus.Success;

        }
        catch (Exception ex)
        {
          // Null bytes let a caller tell a failed query from one that returned a value.
          responseMessage = "The following error occured proccessing command: " + ex.Message;
          responseBytes = null;
          status = CommandExitStatus.Failure;
        }

        return new CommandResponse(status, responseMessage, responseBytes);
      }

      private CommandResponse GetFirmwareVersion(CommandRequest request)
      {
        CommandExitStatus status;
        string responseMessage;
        byte[] responseBytes;

        try
        {
          // Comes from the entry assembly's version, not from the device.
          var message = _versionController.FirmwareVersion.ToString();
          responseMessage = $"Firmware Version: {message}.";
          responseBytes = System.Text.Encoding.ASCII.GetBytes(message);
          status = CommandExitStatus.Success;

        }
        catch (Exception ex)
        {
          responseMessage = "The following error occured proccessing command: " + ex.Message;
          responseBytes = null;
          status = CommandExitStatus.Failure;
        }

        return new CommandResponse(status, responseMessage, responseBytes);
      }

      private CommandResponse GetFpgaVersion(CommandRequest request)
      {
        CommandExitStatus status;
        string responseMessage;
        byte[] responseBytes;

        try
        {
          var message = _versionController.FpgaVersion.ToString();
          // Unlike the other two handlers, this message has leading spaces and no closing period.
          responseMessage = $"  FPGA Version: {message}";

          // Reading FpgaVersion again reads the register a second time. IsFpgaBackup tests bit
          // 0x80 of Major, so Major 139 (0x8B) adds the marker and Major 11 does not.
          if (_versionController.FpgaVersion.IsFpgaBackup())
          {
            responseMessage += " ( !*!*! FACTORY !*!*! )";
          }

          // Uses message, not responseMessage, so the factory marker appears only in the text,
          // never in the bytes.
          responseBytes = System.Text.Encoding.ASCII.GetBytes(message);
          status = CommandExitStatus.Success;

        }
        catch (Exception ex)
        {
          responseMessage = "The following error occured proccessing command: " + ex.Message;
          responseBytes = null;
          status = CommandExitStatus.Failure;
        }

        return new CommandResponse(status, responseMessage, responseBytes);
      }
      #endregion
    }
}
