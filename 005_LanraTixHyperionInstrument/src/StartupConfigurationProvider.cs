/*
 * Carries four StartupController settings into and out of an InstrumentConfiguration.
 * GetConfiguration writes each property under its key as BitConverter bytes together with the
 * typed value. SetConfiguration reads each key back through
 * ConfigurationManager.UpdateFromConfiguration, passing a lambda that assigns the controller
 * property plus further arguments. Both methods use the same key constants, so a value written by
 * one is found by the other.
 */
using System;
using System.Text;

using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument
{
    /// <summary>
    /// Provides the description of the startup configuration and state
    /// to <see cref="LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager"/>
    /// </summary>
    public class StartupConfigurationProvider : LanraTix.Hyperion.Instrument.Configuration.IConfigurationProvider
    {
        /// <summary>
        /// Keys tie stored settings to properties; changing a string means values saved under the
        /// old key are no longer matched by SetConfiguration.
        /// </summary>
        private const string _EnabledFeaturesKey = "EnabledFeatures";
        private const string _DutChannelCountKey = "DutChannelCount";
        private const string _MaximumPeaksPerDutChannelKey = "MaximumPeaksPerDutChannel";
        private const string _EnableFullSpectrumDutChannelsKey = "EnableFullSpectrumDutChannels";
        private const string _EnableOemModeKey = "EnableOemMode";

        private const bool _EnableOemModeDefault = false;

        /// <summary>
        /// Shared target of both methods; reads and writes go straight to its properties.
        /// </summary>
        private StartupController _startupController;

        /// <summary>
        /// Construct an instance of the provider
        /// </summary>
        /// <param name="startupController"></param>
        public StartupConfigurationProvider(StartupController startupController)
        {
            _startupController = startupController;
        }

        /// <summary>
        /// Add the description of startup configuration and state
        /// to the <see cref="InstrumentConfiguration"/>
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="includeUnitSpecificSettings"></param>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Byte widths follow the source types: 8 for the features cast to ulong, 4 for each
            // Int32 count and 1 for the bool, matching the UInt64, Int32 and bool type arguments
            // used in SetConfiguration.
            configuration.SetInstrumentSetting(_EnabledFeaturesKey,
                                               BitConverter.GetBytes((ulong)_startupController.EnabledFeatures),
                                               _startupController.EnabledFeatures);
            configuration.SetInstrumentSetting(_DutChannelCountKey,
                                               BitConverter.GetBytes(_startupController.DutChannelCount),
                                               _startupController.DutChannelCount);
            configuration.SetInstrumentSetting(_MaximumPeaksPerDutChannelKey,
                                               BitConverter.GetBytes(_startupController.MaximumPeaksPerDutChannel),
                                               _startupController.MaximumPeaksPerDutChannel);
            configuration.SetInstrumentSetting(_EnableFullSpectrumDutChannelsKey,
                                               BitConverter.GetBytes(_startupController.EnableFullSpectrumReferenceChannels),
                                               _startupController.EnableFullSpectrumReferenceChannels);
         }

        /// <summary>
        /// Configures the startup state based on the configuration specified in
        /// <see cref="InstrumentConfiguration"/>.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="includeUnitSpecificSettings"></param>
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The Features value travels as UInt64 and is cast back on assignment; the last
            // argument is StartupController.EnabledFeaturesDefault, which is Features.None, passed
            // as a number.
            ConfigurationManager.UpdateFromConfiguration<UInt64>(configuration, _EnabledFeaturesKey, value => _startupController.EnabledFeatures = (Features)value, (ulong)StartupController.EnabledFeaturesDefault);
            ConfigurationManager.UpdateFromConfiguration<Int32>(configuration, _DutChannelCountKey, value => _startupController.DutChannelCount = value, 16, 1, 16);
            ConfigurationManager.UpdateFromConfiguration<Int32>(configuration, _MaximumPeaksPerDutChannelKey, value => _startupController.MaximumPeaksPerDutChannel = value, 256, 64, 256);
            // No type argument is written; it is inferred as bool from the trailing true and the
            // lambda.
            ConfigurationManager.UpdateFromConfiguration(configuration, _EnableFullSpectrumDutChannelsKey, value => _startupController.EnableFullSpectrumReferenceChannels = value, true);
        }
    }
}
