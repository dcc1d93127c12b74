/*
 * Two configuration providers copy user-level settings between controllers and an
 * InstrumentConfiguration: network addressing from a NetworkController, and the instrument name
 * from a SystemController. Each GetConfiguration writes named settings, each as a byte form plus
 * the value. Each SetConfiguration reads them back through
 * ConfigurationManager.UpdateFromConfiguration, passing a setter lambda and a literal final
 * argument.
 */
using System;
using System.Text;

using LanraTix.Hyperion.Instrument.Configuration;
using System.Net;

namespace LanraTix.Hyperion.Instrument.Host
{
    public class UserNetworkConfigurationProvider : IConfigurationProvider
    {
        private const string _IsUsingDhcpKey = "IsUsingDhcp";
        private const string _StaticIpAddressKey = "StaticIpAddress";
        private const string _StaticNetmaskKey = "StaticNetmask";
        private const string _StaticGatewayKey = "StaticGateway";

        private NetworkController _networkController;

        public UserNetworkConfigurationProvider(NetworkController networkController)
        {
            _networkController = networkController;
        }


        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Network settings are unit-specific. When includeUnitSpecificSettings is false
            // nothing is written here, and SetConfiguration also leaves the controller unchanged.
            if (includeUnitSpecificSettings)
            {
                // BitConverter encodes the bool as a single byte, and each address is stored as
                // its ToString text.
                configuration.SetInstrumentSetting(_IsUsingDhcpKey, BitConverter.GetBytes(_networkController.IsUsingDhcp), _networkController.IsUsingDhcp);
                configuration.SetInstrumentSetting(_StaticIpAddressKey, Encoding.ASCII.GetBytes(_networkController.StaticIpAddress.ToString()), _networkController.StaticIpAddress);
                configuration.SetInstrumentSetting(_StaticNetmaskKey, Encoding.ASCII.GetBytes(_networkController.StaticNetmask.ToString()), _networkController.StaticNetmask);
                configuration.SetInstrumentSetting(_StaticGatewayKey, Encoding.ASCII.GetBytes(_networkController.StaticGateway.ToString()), _networkController.StaticGateway);
            }
        }


        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            if (includeUnitSpecificSettings)
            {
                ConfigurationManager.UpdateFromConfiguration(configuration, _IsUsingDhcpKey, (bool isUsingDhcp) => _networkController.IsUsingDhcp = isUsingDhcp, true);
                // IPAddress.Parse reverses the ToString text written by GetConfiguration and
                // throws FormatException on text it cannot read as an address.
                ConfigurationManager.UpdateFromConfiguration(configuration, _StaticIpAddressKey, (string s) => _networkController.StaticIpAddress = System.Net.IPAddress.Parse(s), "10.0.0.55");
                ConfigurationManager.UpdateFromConfiguration(configuration, _StaticNetmaskKey, (string s) => _networkController.StaticNetmask = System.Net.IPAddress.Parse(s), "255.255.255.0");
                ConfigurationManager.UpdateFromConfiguration(configuration, _StaticGatewayKey, (string s) => _networkController.StaticGateway = System.Net.IPAddress.Parse(s), "10.0.0.1");
            }
        }
    }



    /// <summary>
    /// Carries only the instrument name, under the InstrumentName key.
    /// </summary>
    public class UserSystemConfigurationProvider : IConfigurationProvider
    {
        private const string _InstrumentNameKey = "InstrumentName";
        private SystemController _systemController;

        public UserSystemConfigurationProvider(SystemController systemController)
        {
            _systemController = systemController;
        }

        /// <summary>
        /// Unlike the network provider, this writes the name whatever includeUnitSpecificSettings
        /// says.
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            configuration.SetInstrumentSetting(_InstrumentNameKey, Encoding.ASCII.GetBytes(_systemController.InstrumentName), _systemController.InstrumentName);
        }

        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Restores the name through the setter lambda, with "UNNAMED" as the final argument,
            // and again ignores includeUnitSpecificSettings.
            ConfigurationManager.UpdateFromConfiguration(configuration, _InstrumentNameKey, (string n) => _systemController.InstrumentName = n, "UNNAMED");
        }
    }

    
    
    
}
