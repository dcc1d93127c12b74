/*
 * Copies per-channel detection settings between a DetectionController and an
 * InstrumentConfiguration, always passing a channel count of 20. GetConfiguration gives a
 * channel-index getter to ConfigurationManager helpers to build a byte form and a text form for
 * each key. SetConfiguration feeds the stored values back through setters that take a channel
 * index and a value. Threshold levels move only when includeUnitSpecificSettings is true; every
 * other setting is transferred on each call.
 */
using System.Linq;

using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class InternalDetectionConfigurationProvider : IConfigurationProvider
    {
        #region Constants

        private const string _DutChannelCountKey = "DutChannelCount";
        private const string _BoxcarFilterLengthKey = "BoxcarFilterLengthsInPicometers";
        private const string _DifferenceFilterLengthKey = "DifferenceFilterLengthsInPicometers";
        private const string _LockoutPeriodKey = "LockoutPeriodsInPicometers";
        private const string _NtvPeriodKey = "NtvPeriodsInPicometers";
        private const string _ThresholdKey = "ThresholdLevelsPercent";
        private const string _DetectionModeKey = "DetectionModes";
        private const string _BaseInternalCountCorrectionKey = "BaseInternalCountCorrection";
        #endregion

        // Reference to the library in use
        private DetectionController _detectionController;

        #region Constructor

        public InternalDetectionConfigurationProvider(DetectionController detectionController)
        {
            _detectionController = detectionController;
        }
        #endregion

        #region IConfigurationProvider Members
        /// <summary>
        /// Each key gets its getter twice, once for the byte helper and once for the string helper,
        /// both with 20 channels. Detection modes are cast to byte for the byte form, while the
        /// text form is built from the DetectionMode values themselves.
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Boxcar Filter Length
            configuration.SetInstrumentSetting(_BoxcarFilterLengthKey, ConfigurationManager.ConvertToConfigurationBytes<ushort>(channelIndex => _detectionController.GetBoxcarFilterLengthInPicometers(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<ushort>(channelIndex => _detectionController.GetBoxcarFilterLengthInPicometers(channelIndex), 20));

            // Difference Filter Length
            configuration.SetInstrumentSetting(_DifferenceFilterLengthKey, ConfigurationManager.ConvertToConfigurationBytes<ushort>(channelIndex => _detectionController.GetDifferenceFilterLengthInPicometers(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<ushort>(channelIndex => _detectionController.GetDifferenceFilterLengthInPicometers(channelIndex), 20));

            // Lockout Period
            configuration.SetInstrumentSetting(_LockoutPeriodKey, ConfigurationManager.ConvertToConfigurationBytes<ushort>(channelIndex => _detectionController.GetLockoutPeriodInPicometers(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<ushort>(channelIndex => _detectionController.GetLockoutPeriodInPicometers(channelIndex), 20));

            // NTV Period
            configuration.SetInstrumentSetting(_NtvPeriodKey, ConfigurationManager.ConvertToConfigurationBytes<ushort>(channelIndex => _detectionController.GetNtvPeriodInPicometers(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<ushort>(channelIndex => _detectionController.GetNtvPeriodInPicometers(channelIndex), 20));

            // Detection Mode
            configuration.SetInstrumentSetting(_DetectionModeKey, ConfigurationManager.ConvertToConfigurationBytes<byte>(channelIndex => (byte)_detectionController.GetDetectionMode(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<DetectionMode>(channelIndex => _detectionController.GetDetectionMode(channelIndex), 20));

            // Base Internal Count Correction
            configuration.SetInstrumentSetting(_BaseInternalCountCorrectionKey, ConfigurationManager.ConvertToConfigurationBytes<double>(channelIndex => _detectionController.GetBaseInternalCountCorrection(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<double>(channelIndex => _detectionController.GetBaseInternalCountCorrection(channelIndex), 20));

            // Threshold levels are written last and only with the flag set, so without it this
            // provider adds no threshold key.
            if (includeUnitSpecificSettings)
            {
                // Threshold
                configuration.SetInstrumentSetting(_ThresholdKey, ConfigurationManager.ConvertToConfigurationBytes<int>(channelIndex => _detectionController.GetThresholdLevelPercent(channelIndex), 20), ConfigurationManager.ConvertToConfigurationString<int>(channelIndex => _detectionController.GetThresholdLevelPercent(channelIndex), 20));
            }
        }

        /// <summary>
        /// Each call passes the key, a setter taking channel index and value, the count 20, and the
        /// matching array from DetectionController. Most calls add two more values: 1 and 2048 for
        /// the filter lengths, 0 and 65535 for the lockout and NTV periods, and -100.0 and 100.0
        /// for the count correction. The detection-mode array is converted with Cast&lt;byte&gt;()
        /// and each byte is cast back to DetectionMode in the setter. The count correction uses an
        /// array of 20 zeros from Enumerable.Repeat.
        /// </summary>
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Boxcar Filter Length
            configuration.UpdateFromConfiguration<ushort>(_BoxcarFilterLengthKey, (channelIndex, value) => _detectionController.SetBoxcarFilterLengthInPicometers(channelIndex, value), 20, DetectionController.BoxcarFilterLengthInPicometersDefaults, (ushort)1, (ushort)2048);

            // Difference Filter Length
            configuration.UpdateFromConfiguration<ushort>(_DifferenceFilterLengthKey, (channelIndex, value) => _detectionController.SetDifferenceFilterLengthInPicometers(channelIndex, value), 20, DetectionController.DifferenceFilterLengthInPicometersDefaults, (ushort)1, (ushort)2048);

            // Lockout Period
            configuration.UpdateFromConfiguration<ushort>(_LockoutPeriodKey, (channelIndex, value) => _detectionController.SetLockoutPeriodInPicometers(channelIndex, value), 20, DetectionController.LockoutPeriodInPicometersDefaults, (ushort)0, (ushort)65535);

            // NTV Period
            configuration.UpdateFromConfiguration<ushort>(_NtvPeriodKey, (channelIndex, value) => _detectionController.SetNtvPeriodInPicometers(channelIndex, value), 20, DetectionController.NtvPeriodInPicometersDefaults, (ushort)0, (ushort)65535);

            // Detection Mode
            configuration.UpdateFromConfiguration<byte>(_DetectionModeKey, (channelIndex, value) => _detectionController.SetDetectionMode(channelIndex, (DetectionMode)value), 20, DetectionController.DetectionModeDefaults.Cast<byte>().ToArray());

            // Base Internal Count Correction
            configuration.UpdateFromConfiguration<double>(_BaseInternalCountCorrectionKey, (channelIndex, value) => _detectionController.SetBaseInternalCountCorrection(channelIndex, value), 20, Enumerable.Repeat(0.0, 20).ToArray(), -100.0, 100.0);

            // Thresholds are int values per channel and receive -16777215 and 16777214 after their
            // array. They are applied only when the flag is set.
            if (includeUnitSpecificSettings)
            {
                configuration.UpdateFromConfiguration<int>(_ThresholdKey, (channelIndex, value) => _detectionController.SetThresholdLevelPercent(channelIndex, value), 20, DetectionController.ThresholdLevelPercentDefaults, -16777215, 16777214);
            }
        }
        #endregion Configuration
    }
}
