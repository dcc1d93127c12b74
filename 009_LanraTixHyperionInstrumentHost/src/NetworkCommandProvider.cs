/*
 * Maps network text commands onto NetworkController. Several command names share one handler,
 * which tells them apart by request kind or by name. The three handlers each return a
 * human-readable message and, for reads, compact binary content: either the mode as ASCII text or
 * address bytes laid end to end. Writes go through the controller's enable and set methods, and
 * the handlers only parse and validate the input. Any exception is caught and turned into a
 * Failure response carrying its message.
 */
using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Host
{
	public class NetworkCommandProvider : ICommandProvider
	{
		private NetworkController _networkController;

		public NetworkCommandProvider(NetworkController networkController)
		{
			_networkController = networkController;
		}

		public Command[] Commands
		{
			get
			{
				// The three mode commands share ConfigureNetworkMode, and both static-settings
				// commands share ConfigureStaticNetworkSettings, so renaming a command can change
				// which branch runs.
				var commands = new[]
				{
					new Command(
						"#GetNetworkIpMode",
						"Determine if the current network configuration is static or dynamic (DHCP).",
						ConfigureNetworkMode, "Network", isConfigurable: true),
					new Command(
						"#EnableDynamicIpMode",
						"Use DHCP to configure the network interface dynamically. ** THIS VALUE IS NOT PERSISTENT UNLESS YOU USE #SaveInstrumentSettings. **",
						ConfigureNetworkMode, "Network", isConfigurable: true),
					new Command(
						"#EnableStaticIpMode",
						"Use the static IP address, netmask, and default gateway setting to configure the network interface. ** THIS VALUE IS NOT PERSISTENT UNLESS YOU USE #SaveInstrumentSettings. **",
						ConfigureNetworkMode, "Network", isConfigurable: true),
					new Command(
						"#GetActiveNetworkSettings",
						"Get the active (current) network configuration settings (IP, Netmask, Gateway).",
						GetActiveNetworkSettings, "Network", isConfigurable: true),
					new Command(
						"#GetStaticNetworkSettings",
						"Get the static network configuration settings (IP, Netmask, Gateway).",
						ConfigureStaticNetworkSettings, "Network", isConfigurable: true),
					new Command(
						"#SetStaticNetworkSettings",
						"Configure the static network configuration settings. For example, #SetStaticNetworkSettings 192.168.1.100 255.255.255.0 192.168.1.1. Passing only the IP Address to a static configuration will automatically set the netmask to 255.255.255.0 anda default gateway to X.X.X.1 where X.X.X are taken from the specifed static IP Address.",
						ConfigureStaticNetworkSettings, "Network", isConfigurable: true),
				};

				return commands;
			}
		}

		private CommandResponse ConfigureNetworkMode(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				// Get requests only report; the mode string doubles as the binary content, e.g.
				// "DHCP" as four ASCII bytes.
				if (request.IsGetRequest)
				{
					var mode = _networkController.IsUsingDhcp ? "DHCP" : "STATIC";
					message = "The network configuration mode is: " + mode;
					content = System.Text.Encoding.ASCII.GetBytes(mode);
				}
				else
				{
					// Any non-get request whose upper-cased name does not start with #ENABLESTATIC
					// falls through to DHCP, so #EnableDynamicIpMode needs no explicit check.
					if (request.Name.ToUpper().StartsWith("#ENABLESTATIC"))
					{
						_networkController.EnableStaticNetworkConfiguration();

						// The message reads the stored static settings back after enabling them,
						// so it reports what was applied.
						message = string.Format("The following static network configuration has been applied:\r\n\tIP Address: {0}\r\n\tNetmask: {1}\r\n\tGateway: {2}",
							_networkController.StaticIpAddress, _networkController.StaticNetmask, _networkController.StaticGateway);
						content = null;
					}
					else
					{
						_networkController.EnableDynamicNetworkConfiguration();
						message = "The network interface has been configured to use DHCP.";
						content = null;
					}
				}

				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured proccessing command: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse ConfigureStaticNetworkSettings(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				if (request.IsSetRequest)
				{
					System.Net.IPAddress ip = null;
					System.Net.IPAddress netmask = null;
					System.Net.IPAddress gateway = null;
					var fields = request.Content.AsCommandFields();

					// Only exactly one or three fields are accepted. The && chain parses in order
					// and stops at the first failure, so the three-field form succeeds only when
					// all three addresses parse.
					if ((fields.Length == 1 && System.Net.IPAddress.TryParse(fields[0], out ip)) ||
						(fields.Length == 3 && System.Net.IPAddress.TryParse(fields[0], out ip) && System.Net.IPAddress.TryParse(fields[1], out netmask) && System.Net.IPAddress.TryParse(fields[2], out gateway)))
					{
						if (fields.Length == 1)
						{
							var bytes = ip.GetAddressBytes();
							gateway = new System.Net.IPAddress(new[] { bytes[0], bytes[1], bytes[2], (byte)1 });
							netmask = System.Net.IPAddress.Parse("255.255.255.0");
						}

						_networkController.SetStaticNetworkSettings(ip, netmask, gateway, false);
						message = string.Format("The static network configuration settings have been updated:\r\n\tIP Address: {0}\r\n\t   Netmask: {1}\r\n\t   Gateway: {2}\r\n", ip, netmask, gateway);
					}
					else
					{
						message = "The specified network settings are invalid. Valid examples are:\r\n \t#SetNetworkConfiguration 192.168.15.1\r\n\t#SetNetworkConfiguration 192.168.15.1 255.255.255.0 192.168.15.1";
						// Invalid input returns early with Failure and no content, skipping the
						// shared return at the end.
						return new CommandResponse(CommandExitStatus.Failure, message);
					}

					content = null;
				}
				else
				{
					message = string.Format("The static network configuration settings are:\r\n\tIP Address: {0}\r\n\t   Netmask: {1}\r\n\t   Gateway: {2}\r\n",
						_networkController.StaticIpAddress, _networkController.StaticNetmask, _networkController.StaticGateway);

					// The binary content is the IP, netmask and gateway bytes back to back; for
					// IPv4 that is 4 + 4 + 4 = 12 bytes.
					var ip = _networkController.StaticIpAddress.GetAddressBytes();
					var netmask = _networkController.StaticNetmask.GetAddressBytes();
					var gateway = _networkController.StaticGateway.GetAddressBytes();
					content = new byte[ip.Length + netmask.Length + gateway.Length];
					Array.Copy(ip, 0, content, 0, ip.Length);
					Array.Copy(netmask, 0, content, ip.Length, netmask.Length);
					Array.Copy(gateway, 0, content, ip.Length + netmask.Length, gateway.Length);
				}

				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured proccessing command: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}

		private CommandResponse GetActiveNetworkSettings(CommandRequest request)
		{
			CommandExitStatus exitStatus;
			string message;
			byte[] content;

			try
			{
				// An empty address list is treated as an inactive interface and is still reported
				// as Success, with null content.
				if (_networkController.GetIPAddresses().Count() > 0)
				{
					var settings = _networkController.GetActiveNetworkSettings();
					message = string.Format("The current network settings are:\r\n\tIP Address: {0}\r\n\t   Netmask: {1}\r\n\t   Gateway: {2}\r\n\t      Mode: {3}\r\n",
						settings.Item1, settings.Item2, settings.Item3, (_networkController.IsUsingDhcp ? "Dynamic" : "Static"));

					var ip = settings.Item1.GetAddressBytes();
					var netmask = settings.Item2.GetAddressBytes();
					var gateway = settings.Item3.GetAddressBytes();
					// One extra byte holds the mode, so IPv4 settings give 4 + 4 + 4 + 1 = 13
					// bytes, the last being 0x01 for DHCP and 0x00 for static.
					content = new byte[ip.Length + netmask.Length + gateway.Length + 1];
					Array.Copy(ip, 0, content, 0, ip.Length);
					Array.Copy(netmask, 0, content, ip.Length, netmask.Length);
					Array.Copy(gateway, 0, content, ip.Length + netmask.Length, gateway.Length);
					content[ip.Length + netmask.Length + gateway.Length] = (byte)(_networkController.IsUsingDhcp ? 0x01 : 0x00);
				}
				else
				{
					message = "The network interface is currently not active.";
					content = null;
				}

				exitStatus = CommandExitStatus.Success;
			}
			catch (Exception ex)
			{
				message = "The following error occured proccessing command: " + ex.Message;
				content = null;
				exitStatus = CommandExitStatus.Failure;
			}

			return new CommandResponse(exitStatus, message, content);
		}
	}
}
