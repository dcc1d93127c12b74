/*
 * Exposes firmware operations as text commands: each handler forwards the request content to the
 * shared FirmwareUpdateController and turns the outcome into a CommandResponse. Every handler
 * follows the same shape. It sets the message, content and exit status inside a try block. On any
 * exception it reports Failure with the exception message instead of throwing. The Commands getter
 * builds a fresh array on each read, binding #UpdateSystem and #InstallOnInternalSsdDrive to their
 * handlers.
 */
using System;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Host
{
	public class FirmwareUpdateCommandProvider : ICommandProvider
	{
		/// <summary>
		/// Controller that does the archive, file and drive work; the handlers here only translate
		/// requests and results.
		/// </summary>
		private FirmwareUpdateController _firmwareUpdateController;

		public FirmwareUpdateCommandProvider(FirmwareUpdateController firmwareUpdateController)
		{
			_firmwareUpdateController = firmwareUpdateController;
		}

		public Command[] Commands
		{
			get
			{
				var commands = new[]
				{
					new Command(
						"#UpdateSystem",
						"Update the system firmware to a specific version. A power cycle is required for the changes to take effect.",
						UpdateSystem, "Host", true, true),
					new Command(
						"#InstallOnInternalSsdDrive",
						"Install the firmware to the internal SSD drive. THIS WILLERASE THE ENTIRE DRIVE AND ALL OF ITS CONTENTS!!!!",
						InstallFirmwareOnInternalSsdDrive, "Host", false, false),
				};

				return commands;
			}
		}

		private CommandResponse UpdateSystem(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				// The raw request bytes are passed through unparsed as the archive, and success
				// rests only on this call not throwing.
				_firmwareUpdateController.UpdateSystemFromArchive(request.Content);
				message = "The system has been updated. Please reboot.";
				content = null;
				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured during the system update: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse ApplyUpgrade(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				// Only the first command field is used as the file name; any further fields are
				// ignored.
				var updateFileName = request.Content.AsCommandFields()[0];
				_firmwareUpdateController.ExtractFirmwareUpgradeFile(updateFileName);
				message = string.Format("The update '{0}' has been saved and extracted. Please reboot (#reboot) for the changes to take effect.", updateFileName);
				content = null;
				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured during the firmware upgrade: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse WriteUpgrade(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				// Request layout: byte 0 is the delete flag (0x00 means delete existing), byte 1
				// is the ASCII name length, then the name, then the data. For example, [0x00,
				// 0x03, 'a', 'b', 'c', d1, d2] gives deleteExisting true, name "abc", startIndex 5
				// and two data bytes.
				var deleteExisting = request.Content[0] == 0x00;
				var fileName = System.Text.Encoding.ASCII.GetString(request.Content, 2, request.Content[1]);
				// ASCII decoding yields one char per byte, so this equals 2 + Content[1], the
				// offset of the first data byte.
				var startIndex = 2 + fileName.Length;

				// The whole buffer is passed along with startIndex rather than a copied slice.
				_firmwareUpdateController.WriteUpdateFile(fileName, request.Content, deleteExisting, startIndex);

				// The reported count is the total length minus the header, e.g. 7 - 5 = 2 in the
				// example above.
				message = string.Format("The {0} new bytes have been appended to the upgrade file", request.Content.Length - startIndex);
				content = null;
				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured updating the default upgrade file: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse GetAvailableUpgrades(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				var files = _firmwareUpdateController.GetAvailableUpgradeFileNames();

				if (files.Length > 0)
				{
					message = "The following upgrade files are available:\r\n\r\n\t";
					message += string.Join("\r\n\t", files);
				}
				else
				{
					message = "There are not firmware upgrade files present on the instrument.";
				}

				// Content is the plain CRLF-joined list, kept apart from the indented display
				// text; with no files it is an empty byte array, not null.
				content = System.Text.Encoding.ASCII.GetBytes(string.Join("\r\n", files));
				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured updating the default upgrade file: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse DeleteUpgrade(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;
			try
			{
				var fileName = request.Content.AsCommandFields()[0];

				// A false return means the file was absent, which still counts as Success; only
				// the message differs.
				if (_firmwareUpdateController.DeleteFirmwareUpgradeFile(fileName))
				{
					message = string.Format("The upgrade file '{0}' has been deleted.", fileName);
				}
				else
				{
					message = string.Format("The upgrade file '{0}' does not exist.", fileName);
				}

				content = null;
				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured while attempting to delete the firmware upgrade: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse InstallFirmwareOnInternalSsdDrive(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				// The controller's returned text becomes the response message directly.
				message = _firmwareUpdateController.InstallOnInternalSsdDrive();
				content = null;
				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured while attempting to install the FW on the internal SSD: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}
	}
}
