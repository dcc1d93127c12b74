/*
 * Maps the three OemController strings to and from named settings in an InstrumentConfiguration,
 * so the OEM identity is captured and restored with the rest of the configuration.
 */
using System.Text;

using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Host
{
    public class OemConfigurationProvider : IConfigurationProvider
    {
        /// <summary>
        /// These key names are what tie stored settings to the controller. A renamed key no longer
        /// matches settings stored under the old name.
        /// </summary>
        private const string _ManufacturerKey = "OemManufacturer";
        private const string _ModelKey = "OemModel";
        private const string _SerialNumberKey = "OemSerialNumber";

        private OemController _oemController;

        public OemConfigurationProvider(OemController oemController)
        {
            _oemController = oemController;
        }

        /// <summary>
        /// Writes all three settings whatever includeUnitSpecificSettings says. Each is stored as
        /// ASCII bytes next to the string, with null replaced by an empty string.
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            configuration.SetInstrumentSetting(_ManufacturerKey, System.Text.Encoding.ASCII.GetBytes(_oemController.Manufacturer ?? string.Empty), _oemController.Manufacturer ?? string.Empty);
            configuration.SetInstrumentSetting(_ModelKey, System.Text.Encoding.ASCII.GetBytes(_oemController.Model ?? string.Empty), _oemController.Model ?? string.Empty);
            configuration.SetInstrumentSetting(_SerialNumberKey, System.Text.Encoding.ASCII.GetBytes(_oemController.SerialNumber ?? string.Empty), _oemController.SerialNumber ?? string.Empty);
        }


        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The final arguments repeat the OemController default constants as literal strings,
            // so the two must stay in step if a default changes.
            ConfigurationManager.UpdateFromConfiguration(configuration, _ManufacturerKey, (string m) => _oemController.Manufacturer = m, "OEM MFR");
            ConfigurationManager.UpdateFromConfiguration(configuration, _ModelKey, (string m) => _oemController.Model = m, "OEM Model");
            ConfigurationManager.UpdateFromConfiguration(configuration, _SerialNumberKey, (string sn) => _oemController.SerialNumber = sn, "OEM SN");
        }
    }
}
