/*
 * Saves and loads the detection configuration as two instrument settings: the user detection
 * settings and the setting ID of each channel. GetConfiguration writes a byte payload and readable
 * text for each setting. SetConfiguration reads them back through ConfigurationManager, loading
 * the user settings before the channel IDs that refer to them. The channel count given at
 * construction sets how many channel IDs are written and read.
 */
using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class UserDetectionSettingConfigurationProvider : IConfigurationProvider
    {
        private const int DetectionSettingSizeInBytes = 23;
        private const string _DutChannelDetectionSettingIdsKey = "DutChannelDetectionSettingIds";
        private const string _UserDetectionSettingsKey = "UserDetectionSettings";

        private readonly int _DutChannelCount;
        private DetectionSettingController _detectionSettingController;

        public UserDetectionSettingConfigurationProvider(DetectionSettingController detectionSettingController, int dutChannelCount)
        {
            _detectionSettingController = detectionSettingController;
            _DutChannelCount = dutChannelCount;
        }

        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The payload starts with version byte 1, followed by every user setting encoded by
            // ToConfigurationBytes. GetUserDetectionSettings is called a second time to build the
            // text, which puts a dashed separator between settings.
            configuration.SetInstrumentSetting(_UserDetectionSettingsKey,
                new byte[] { 1 } // Version #
                .Concat(
                    _detectionSettingController.GetUserDetectionSettings()
                        .SelectMany(detectionSettings => detectionSettings.ToConfigurationBytes())
                ).ToArray(),
                "\r\n\r\n" + string.Join("\r\n\r\n-----\r\n\r\n", _detectionSettingController.GetUserDetectionSettings().Select(detectionSettings => detectionSettings.ToConfigurationString())));
            // Channel IDs are read through GetDutChannelDetectionSettingId for indices 0 to
            // _DutChannelCount-1 and converted by the ConfigurationManager helpers.
            configuration.SetInstrumentSetting(
                _DutChannelDetectionSettingIdsKey,
                ConfigurationManager.ConvertToConfigurationBytes(dutChannelIndex => _detectionSettingController.GetDutChannelDetectionSettingId(dutChannelIndex), _DutChannelCount), // value
                ConfigurationManager.ConvertToConfigurationString(dutChannelIndex => _detectionSettingController.GetDutChannelDetectionSettingId(dutChannelIndex), _DutChannelCount));
        }

        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            ConfigurationManager.UpdateFromConfiguration(configuration, _UserDetectionSettingsKey, buffer => PopulateUserDetectionSettingsFromConfiguration(buffer));
            // Runs after the user settings have been loaded. Each stored channel ID is handed to
            // SetDutChannelDetectionSettingId together with the channel count and
            // DutChannelDetectionSettingsDefault.
            ConfigurationManager.UpdateFromConfiguration(configuration, _DutChannelDetectionSettingIdsKey, (channelIndex, value) => _detectionSettingController.SetDutChannelDetectionSettingId(channelIndex, value, false, true), _DutChannelCount, DetectionSettingController.DutChannelDetectionSettingsDefault);
        }

        private void PopulateUserDetectionSettingsFromConfiguration(byte[] buffer)
        {
            // A null or empty buffer leaves the collection unchanged.
            if (buffer == null || buffer.Length == 0) return;

            var offset = 0;

            // Only version 1 is decoded, and any other version byte is skipped without error. Each
            // decoded record is appended to the controller's collection until the offset reaches
            // the end of the buffer.
            int version = buffer[offset++];
            if (version == 1)
            {
                while (offset < buffer.Length)
                {
                    _detectionSettingController.AvailableDetectionSettings.Add(buffer.ToDetectionSettings(ref offset));
                }
            }
        }
    }
}
