/*
 * Moves the LCD brightness and contrast between the LcdController and an InstrumentConfiguration,
 * in both directions. Both methods act only when unit-specific settings are included; otherwise
 * they leave the configuration and the controller untouched.
 */
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class InternalLcdConfigurationProvider : IConfigurationProvider
    {
        private const string _LcdBrightnessKey = "LcdBrightness";
        private const string _LcdContrastKey = "LcdContrast";
        private LcdController _lcdController;

        public InternalLcdConfigurationProvider(LcdController lcdController)
        {
            _lcdController = lcdController;
        }

        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            if (includeUnitSpecificSettings)
            {
                // Each value is passed twice, as a single-byte array and as the byte itself, under
                // its own key.
                configuration.SetInstrumentSetting(
                    _LcdBrightnessKey,
                    new byte[] { _lcdController.Brightness },
                    _lcdController.Brightness);

                configuration.SetInstrumentSetting(
                    _LcdContrastKey,
                    new byte[] { _lcdController.Contrast },
                    _lcdController.Contrast);
            }
        }

        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            if (includeUnitSpecificSettings)
            {
                // The trailing bytes 1 and 8 for brightness, and 1 and 50 for contrast below,
                // match the ranges LcdCommandProvider accepts. The lambda is the only path by
                // which a stored value reaches the controller.
                ConfigurationManager.UpdateFromConfiguration<byte>(
                    configuration, _LcdBrightnessKey,
                    value => _lcdController.Brightness = value,
                    (byte)8, (byte)1, (byte)8);

                ConfigurationManager.UpdateFromConfiguration<byte>(
                    configuration, _LcdContrastKey,
                    value => _lcdController.Contrast = value,
                    (byte)40, (byte)1, (byte)50);
            }
        }
    }
}
