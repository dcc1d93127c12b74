/*
 * Exposes power control as commands whose handlers call PowerController and report Success without
 * checking the outcome.
 */
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Host
{
	public class PowerCommandProvider : ICommandProvider
	{
		private PowerController _powerController;

		public PowerCommandProvider(PowerController powerController)
		{
			_powerController = powerController;
		}

		public Command[] Commands
		{
			get
			{
				var commands = new[]
				{
					new Command(
						"#Reboot",
						"Reboot the instrument host after a 2 second delay.",
						Reboot, "System", isConfigurable: true)
				};

				return commands;
			}
		}

		/// <summary>
		/// There is no try/catch here, so an exception from Reboot is not turned into a Failure
		/// response.
		/// </summary>
		private CommandResponse Reboot(CommandRequest request)
		{
			_powerController.Reboot();
			// The two-second figure is only message text; this method itself does not wait.
			return new CommandResponse(CommandExitStatus.Success, "Rebooting will begin in 2 seconds.");
		}

		/// <summary>
		/// Follows the same pattern as Reboot but calls Shutdown.
		/// </summary>
		private CommandResponse Shutdown(CommandRequest request)
		{
			_powerController.Shutdown();
			return new CommandResponse(CommandExitStatus.Success, "Shutdown will begin in 2 seconds.");
		}
	}
}
