using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// Configures the instrument's network interface, statically or through DHCP, with the host's
    /// own tools, and starts the network services once the interface is up. Holding the front-panel
    /// button for ten seconds or more restores the default network settings (DHCP).
    /// </summary>
    public class NetworkController
    {
        private const string _Interface = "eth0";
        private const string _DhcpClient = "udhcpc";
        internal const int NetworkResetPressTimeInMilliseconds = 10000;
        internal static readonly IPAddress StaticIpAddressDefault = IPAddress.Parse("10.0.0.55");
        internal static readonly IPAddress StaticNetmaskDefault = IPAddress.Parse("255.255.255.0");
        internal static readonly IPAddress StaticGatewayDefault = IPAddress.Parse("10.0.0.1");

        private INetworkService[] _networkServices = new INetworkService[0];
        private readonly object _lock = new object();

        public NetworkController(ButtonController buttonController)
        {
            IsUsingDhcp = true;
            RestoreStaticDefaults();
            buttonController.ButtonReleased += (sender, pressedTimeInMilliseconds) =>
            {
                if (pressedTimeInMilliseconds >= NetworkResetPressTimeInMilliseconds)
                {
                    RestoreStaticDefaults();
                    EnableDynamicNetworkConfiguration();
                }
            };
        }

        /// <summary>
        /// Raised when a command or the button changes the network settings.
        /// </summary>
        public event EventHandler NetworkSettingsChanged;

        public bool IsUsingDhcp { get; set; }
        public IPAddress StaticIpAddress { get; set; }
        public IPAddress StaticNetmask { get; set; }
        public IPAddress StaticGateway { get; set; }

        /// <summary>
        /// Brings the interface up as the settings say, then starts every service given (a null
        /// one, such as the OEM server of an instrument without the OEM feature, is skipped).
        /// </summary>
        public void Initialize(INetworkService[] networkServices)
        {
            try
            {
                ApplyNetworkConfiguration();
            }
            catch (Exception e)
            {
                Console.WriteLine("The network interface could not be configured: " + e.GetAllMessages());
            }
            _networkServices = networkServices.Where(service => service != null).ToArray();
            foreach (var service in _networkServices)
            {
                if (!service.Start())
                {
                    Console.WriteLine("The network service " + service.GetType().Name + " failed to start.");
                }
            }
        }

        public void EnableStaticNetworkConfiguration()
        {
            IsUsingDhcp = false;
            ApplyNetworkConfiguration();
            OnNetworkSettingsChanged();
        }

        public void EnableDynamicNetworkConfiguration()
        {
            IsUsingDhcp = true;
            ApplyNetworkConfiguration();
            OnNetworkSettingsChanged();
        }

        /// <summary>
        /// Stores the static settings; they reach the interface now only when asked to and the
        /// static mode is in use, otherwise when the static mode is next enabled.
        /// </summary>
        public void SetStaticNetworkSettings(IPAddress ipAddress, IPAddress netmask, IPAddress gateway, bool applyNow)
        {
            StaticIpAddress = ipAddress;
            StaticNetmask = netmask;
            StaticGateway = gateway;
            if (applyNow && !IsUsingDhcp)
            {
                ApplyNetworkConfiguration();
            }
            OnNetworkSettingsChanged();
        }

        /// <summary>
        /// The addresses that the interface has now; none while it is down.
        /// </summary>
        public IEnumerable<IPAddress> GetIPAddresses()
        {
            return Regex.Matches(Interface(), @"inet (?:addr:)?(\d+\.\d+\.\d+\.\d+)").Cast<Match>().Select(match => IPAddress.Parse(match.Groups[1].Value)).ToArray();
        }

        /// <summary>
        /// The address, netmask and default gateway that the interface has now.
        /// </summary>
        public Tuple<IPAddress, IPAddress, IPAddress> GetActiveNetworkSettings()
        {
            var configuration = Interface();
            var netmask = Regex.Match(configuration, @"(?:Mask:|netmask )(\d+\.\d+\.\d+\.\d+)");
            var gateway = Regex.Match(CommandShell.ExecuteCommand("route", "-n"), @"^0\.0\.0\.0\s+(\d+\.\d+\.\d+\.\d+)", RegexOptions.Multiline);
            return Tuple.Create(GetIPAddresses().FirstOrDefault() ?? IPAddress.Any,
                                netmask.Success ? IPAddress.Parse(netmask.Groups[1].Value) : IPAddress.Any,
                                gateway.Success ? IPAddress.Parse(gateway.Groups[1].Value) : IPAddress.Any);
        }

        private string Interface()
        {
            try
            {
                return CommandShell.ExecuteCommand("ifconfig", _Interface);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void ApplyNetworkConfiguration()
        {
            lock (_lock)
            {
                // The DHCP client is ended the way the date/time controller ends its daemons.
                CommandShell.KillFirstProcess(_DhcpClient + " ");
                if (IsUsingDhcp)
                {
                    CommandShell.ExecuteCommand(_DhcpClient, "-i", _Interface, "-b");
                }
                else
                {
                    CommandShell.ExecuteCommand("ifconfig", _Interface, StaticIpAddress.ToString(), "netmask", StaticNetmask.ToString(), "up");
                    try
                    {
                        CommandShell.ExecuteCommand("route", "del", "default");
                    }
                    catch (Exception)
                    {
                        // There was no default route to remove.
                    }
                    CommandShell.ExecuteCommand("route", "add", "default", "gw", StaticGateway.ToString(), _Interface);
                }
            }
        }

        private void RestoreStaticDefaults()
        {
            StaticIpAddress = StaticIpAddressDefault;
            StaticNetmask = StaticNetmaskDefault;
            StaticGateway = StaticGatewayDefault;
        }

        private void OnNetworkSettingsChanged()
        {
            var handler = NetworkSettingsChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }
    }
}
