/*
 * Copies the instrument-wide settings held by SystemController into and out of an
 * InstrumentConfiguration under fixed keys. GetConfiguration writes each value both as bytes and
 * as the value itself. SetConfiguration reads each key back through ConfigurationManager into the
 * controller's setters. Both methods split the settings the same way: the wavelength range, the
 * step and the model are always handled. The serial number, product ID and hardware information
 * are handled only when includeUnitSpecificSettings is true, so exporting and applying with the
 * flag off leaves those identity settings untouched.
 */
using LanraTix.Hyperion.Instrument.Configuration;
using System;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// Handles importing and exporting instrument agnostic configuration data.
    /// </summary>
    public class InternalSystemConfigurationProvider : IConfigurationProvider
    {
        /// <summary>
        /// The same key names are used in both directions, so renaming one stops configurations
        /// saved under the old name from being read back.
        /// </summary>
        private const string _SerialNumberKey = "SerialNumber";
        private const string _ModelKey = "Model";
        private const string _ProductIdKey = "ProductID";
        private const string _HardwareInformationKey = "HardwareInformation";
        private const string _WavelengthStartKey = "WavelengthStart";
        private const string _WavelengthStopKey = "WavelengthStop";
        private const string _WavelengthDeltaKey = "WavelengthDelta";

        private SystemController _systemController;

        public InternalSystemConfigurationProvider(SystemController systemController)
        {
            _systemController = systemController;
        }

        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Doubles are serialized with BitConverter, so each byte form is 8 bytes in the
            // machine's byte order.
            configuration.SetInstrumentSetting(_WavelengthStartKey, BitConverter.GetBytes(_systemController.WavelengthStart), _systemController.WavelengthStart);
            configuration.SetInstrumentSetting(_WavelengthStopKey, BitConverter.GetBytes(_systemController.WavelengthStop), _systemController.WavelengthStop);
            configuration.SetInstrumentSetting(_WavelengthDeltaKey, BitConverter.GetBytes(_systemController.WavelengthDelta), _systemController.WavelengthDelta);

            configuration.SetInstrumentSetting(_ModelKey, System.Text.Encoding.ASCII.GetBytes(_systemController.Model), _systemController.Model);

            if (includeUnitSpecificSettings)
            {
                // A null serial number is encoded as zero bytes, while the null itself is still
                // passed as the value.
                configuration.SetInstrumentSetting(_SerialNumberKey, System.Text.Encoding.ASCII.GetBytes(_systemController.SerialNumber ?? string.Empty), _systemController.SerialNumber);
                configuration.SetInstrumentSetting(_ProductIdKey, System.Text.Encoding.ASCII.GetBytes(_systemController.ProductId), _systemController.ProductId);
                // Only the hardware information key string is stored; on import,
                // CreateHardwareInformation rebuilds the object from it.
                configuration.SetInstrumentSetting(_HardwareInformationKey, System.Text.Encoding.ASCII.GetBytes(_systemController.HardwareInformation.Key), _systemController.HardwareInformation.Key);
            }
        }

        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Each numeric call passes three numbers after the setter, and in each the first lies
            // between the other two. For example, 1510 lies within 1400..1650, and the step 1/200
            // = 0.005 lies within 1/1000 = 0.001 and 1/10 = 0.1.
            ConfigurationManager.UpdateFromConfiguration(configuration, _WavelengthStartKey, value => _systemController.WavelengthStart = value, 1510.0, 1400.0, 1650.0);
            ConfigurationManager.UpdateFromConfiguration(configuration, _WavelengthStopKey, value => _systemController.WavelengthStop = value, 1590.0, 1400.0, 1650.0);
            ConfigurationManager.UpdateFromConfiguration(configuration, _WavelengthDeltaKey, value => _systemController.WavelengthDelta = value, 1.0 / 200, 1.0 / 1000, 1.0 / 10);

            // The model fallback comes from the controller's own ModelDefault rather than a
            // literal.
            ConfigurationManager.UpdateFromConfiguration(configuration, _ModelKey, m => _systemController.Model = m, _systemController.ModelDefault);

            if (includeUnitSpecificSettings)
            {
                ConfigurationManager.UpdateFromConfiguration(configuration, _SerialNumberKey, sn => _systemController.SerialNumber = sn, "XXXXXX");
                ConfigurationManager.UpdateFromConfiguration(configuration, _ProductIdKey, pid => _systemController.ProductId = pid, "XXXXXX");
                // No fallback value is given here; the key is routed through
                // CreateHardwareInformation instead of being assigned directly.
                ConfigurationManager.UpdateFromConfiguration(configuration, _HardwareInformationKey, key => CreateHardwareInformation(key));
            }
        }

        /// <summary>
        /// An exception from Create(key) is swallowed and replaced by the result of Create(null),
        /// so an unreadable stored key still leaves HardwareInformation assigned.
        /// </summary>
        private void CreateHardwareInformation(string key)
        {
            try
            {
                _systemController.HardwareInformation = HardwareInformation.Create(key);
            }
            catch
            {
                _systemController.HardwareInformation = HardwareInformation.Create(null);
            }
        }
    }
}
