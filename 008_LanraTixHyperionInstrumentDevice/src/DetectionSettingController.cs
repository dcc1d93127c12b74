/*
 * Keeps a detection-setting id for each DUT channel, plus the list of known profiles, and writes a
 * profile's values to the DetectionController when a channel is assigned, refreshed or restored.
 * The constructor fills the list with the built-in presets. Every lookup then scans that list for
 * the first entry with a matching id, so a duplicate id resolves to the earlier entry. Id 0 means
 * "unspecified" and has no profile, so the channel's hardware values are left alone. Assignments
 * raise DetectionSettingsChanged, and its flag tells listeners whether to persist the
 * configuration. Channel indices are zero-based and checked against
 * DetectionController.UserDutChannelCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class DetectionSettingController
    {
        /// <summary>
        /// 128 is the id of the first preset, "0.25 nm Peak", which CreatePresetDetectionSettings
        /// builds.
        /// </summary>
        internal const int DefaultDetectionSettingId = 128;
        internal const int MinimumUserDetectionSettingId = 1;
        internal const int MaximumUserDetectionSettingId = 127;
        /// <summary>
        /// These are aliases for the user id bounds above and have the same values, 1 and 127.
        /// </summary>
        internal const int UserMinimumId = MinimumUserDetectionSettingId;
        internal const int UserMaximumId = MaximumUserDetectionSettingId;
        internal const int NameMaximumLength = 32;
        internal const int DescriptionMaximumLength = 128;
        /// <summary>
        /// Sixteen slots, one for each channel index 0–15, and each starts at preset 128. The
        /// per-channel id array is cloned from this one, so it has the same length.
        /// </summary>
        internal readonly static byte[] DutChannelDetectionSettingsDefault =
            {128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128};

        /// <summary>
        /// The field starts out as a copy of the shared default array, so later writes to it leave
        /// DutChannelDetectionSettingsDefault unchanged.
        /// </summary>
        private byte[] _dutChannelDetectionSettingsIds = (byte[])DutChannelDetectionSettingsDefault.Clone();
        private DetectionController _detectionController;
        /// <summary>
        /// Filled with the presets in the constructor. Code that adds user profiles here makes them
        /// visible to every lookup, because lookups scan this list directly.
        /// </summary>
        internal List<ChannelDetectionSettings> AvailableDetectionSettings;

        public DetectionSettingController(DetectionController detectionController)
        {
            _detectionController = detectionController;
            // Must run before any lookup, because GetDetectionSettings and the other queries
            // dereference AvailableDetectionSettings.
            CreatePresetDetectionSettings();
        }

        public event EventHandler<SaveConfigurationEventArgs> DetectionSettingsChanged;

        internal void SaveDetectionSettings()
        {
            // Raises the event with the save flag set, whether or not any channel has changed.
            OnDetectionSettingsChanged(true);
        }

        /// <summary>
        /// Re-applies the profile stored for the channel. An id with no matching settings, such as
        /// 0 (unspecified), leaves the channel's hardware settings as they are.
        /// </summary>
        internal void RefreshDutChannelDetectionSettings(int channelIndex)
        {
            if (channelIndex < 0 || channelIndex > _detectionController.UserDutChannelCount - 1)
            {
                // The message uses a 1-based channel number: index 2 is reported as channel 3.
                throw new ArgumentOutOfRangeException("Channel Number", channelIndex + 1, "Valid channels numbers are 1, 2, 3, ..., " + _detectionController.UserDutChannelCount);
            }

            var settings = GetDetectionSettings(_dutChannelDetectionSettingsIds[channelIndex]);

            // A null result, from id 0 or an id no longer in the list, skips the hardware update.
            if (settings != null)
                UpdateDutChannelDetectionSettings(channelIndex, settings);
        }

        /// <summary>
        /// Assigns a profile id to a channel. The profile is looked up before the channel is
        /// checked, but any hardware write happens only after both checks pass. An unknown non-zero
        /// id either falls back to 0 with a console note or throws a plain Exception, depending on
        /// useUnspecifiedIfIdNotFound.
        /// </summary>
        internal void SetDutChannelDetectionSettingId(int dutChannelIndex, byte id, bool saveConfiguration = true, bool useUnspecifiedIfIdNotFound = true)
        {
            var settings = GetDetectionSettings(id);

            if (dutChannelIndex < 0 || dutChannelIndex > _detectionController.UserDutChannelCount - 1)
            {
                throw new ArgumentOutOfRangeException("Channel Number", dutChannelIndex + 1, "Valid channels numbers are 1, 2, 3, ..., " + _detectionController.UserDutChannelCount );
            }
            if (settings == null && id != 0)
            {
                if (useUnspecifiedIfIdNotFound)
                {
                    Console.WriteLine(string.Format("Detection Settings with ID {0} does not exist. The setting have been set to Unspecified.", id));
                    id = 0;
                } 
                else
                {
                    throw new Exception(string.Format("No detection settings with an ID of {0} exist.", id));
                }
            }

            // Compared before the id is stored below. Setting a channel that holds 128 to 128
            // again gives false here, so no save is requested.
            var saveSetting = _dutChannelDetectionSettingsIds[dutChannelIndex] != id;

            // After the fallback, id 0 always pairs with null settings, so this guard keeps
            // UpdateDutChannelDetectionSettings from receiving null.
            if (id != 0)
            {
                UpdateDutChannelDetectionSettings(dutChannelIndex, settings);
            }

            _dutChannelDetectionSettingsIds[dutChannelIndex] = id;

            // The event is always raised. Its flag is true only when the caller asked to save and
            // the stored id actually changed.
            OnDetectionSettingsChanged(saveConfiguration && saveSetting);
        }

        internal byte GetDutChannelDetectionSettingId(int channelIndex)
        {
            if (channelIndex < 0 || channelIndex > _detectionController.UserDutChannelCount - 1)
            {
                throw new ArgumentOutOfRangeException("Channel Number", channelIndex + 1, "Valid channels numbers are 1, 2, 3, ..., " + _detectionController.UserDutChannelCount);
            }

            return _dutChannelDetectionSettingsIds[channelIndex];
        }

        /// <summary>
        /// Re-applies the stored profile to every channel up to UserDutChannelCount. Channels whose
        /// id has no profile, including 0, are skipped. Unlike RefreshDutChannelDetectionSettings,
        /// the loop index cannot go below zero or reach the count, so no range check is needed.
        /// </summary>
        internal void RestoreDutChannelDetectionSettings()
        {
            for (var channelIndex = 0; channelIndex < _detectionController.UserDutChannelCount; channelIndex++)
            {
                var settings = GetDetectionSettings(_dutChannelDetectionSettingsIds[channelIndex]);

                if (settings != null)
                {
                    UpdateDutChannelDetectionSettings(channelIndex, settings);
                }
            }
        }

        internal byte[] GetAllDutChannelDetectionSettingIds()
        {
            // Returns the live array rather than a copy. A caller that writes to it changes the
            // stored ids directly, without any hardware update or event.
            return _dutChannelDetectionSettingsIds;
        }

        internal IEnumerable<ChannelDetectionSettings> GetUserDetectionSettings()
        {
            // The LINQ query is deferred, so it reflects the list as it stands when it is
            // enumerated, not when this method is called.
            return AvailableDetectionSettings.Where(s => s.Id >= MinimumUserDetectionSettingId && s.Id <= MaximumUserDetectionSettingId);
        }

        /// <summary>
        /// Example: 129 gives "0.5 nm Peak (Preset)", a stored id of 5 gives its name plus "
        /// (User)", 0 gives "(Unspecified)", and an id with no profile gives "NOT FOUND".
        /// </summary>
        internal string GetDetectionSettingName(byte id)
        {
            if (id == 0)
            {
                return "(Unspecified)";
            }

            var settings = GetDetectionSettings(id);
            return settings != null ? (settings.Name + (settings.IsPreset ? " (Preset)" : " (User)")) : "NOT FOUND";
        }

        internal ChannelDetectionSettings GetDetectionSettings(byte id)
        {
            // Returns the first profile with this id, or null when none matches.
            return AvailableDetectionSettings.Where(s => s.Id == id).FirstOrDefault();
        }

        internal bool ExistsOrIsUnspecified(byte id)
        {
            return id == 0 || AvailableDetectionSettings.Any(s => s.Id == id);
        }

        private void UpdateDutChannelDetectionSettings(int dutChannelIndex, ChannelDetectionSettings settings)
        {
            // DUT channel indices are offset by 4 before reaching the DetectionController: index 0
            // becomes channel 4, and index 2 becomes channel 6.
            var channelNumber = dutChannelIndex + 4;

            _detectionController.SetBoxcarFilterLengthInPicometers(channelNumber, settings.BoxcarFilterLengthInPicometers);
            _detectionController.SetDifferenceFilterLengthInPicometers(channelNumber, settings.DifferenceFilterLengthInPicometers);
            _detectionController.SetLockoutPeriodInPicometers(channelNumber, settings.LockoutPeriodInPicometers);
            _detectionController.SetNtvPeriodInPicometers(channelNumber, settings.NtvPeriodInPicometers);
            _detectionController.SetThresholdLevelPercent(channelNumber, settings.ThresholdLevelPercent);
            _detectionController.SetDetectionMode(channelNumber, settings.Mode);
        }

        private void OnDetectionSettingsChanged(bool saveToConfiguration)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            var handler = DetectionSettingsChanged;
            if (handler != null)
            {
                handler(this, new SaveConfigurationEventArgs(saveToConfiguration));
            }
        }

        /// <summary>
        /// Builds the preset list, whose ids are all above 127 and so count as presets. The
        /// arguments come in this order: boxcar, difference, lockout, NTV period, threshold
        /// percent, then mode.
        /// </summary>
        private void CreatePresetDetectionSettings()
        {
            // Peak presets use ids 128–136 with positive thresholds; valley presets use ids
            // 196–204 with negative thresholds. Every preset has a lockout of 0 and an NTV period
            // of 10000.
            AvailableDetectionSettings = new List<ChannelDetectionSettings>
            {
                new ChannelDetectionSettings(DefaultDetectionSettingId, "0.25 nm Peak",
                    "0.25 nm Peak Default (strip/recoat FBGs and DTGs)",
                    250, 250, 0, 10000, 1000, DetectionMode.Peak),
                new ChannelDetectionSettings(129, "0.5 nm Peak",
                    "0.5 nm Peak Default (fs FBGs or peak split 0.25nm)",
                    500, 500, 0, 10000, 1000, DetectionMode.Peak),
                new ChannelDetectionSettings(130, "1.0 nm Peak",
                    "1.0 nm Peak (1 mm length FBGs)",
                    1000, 1000, 0, 10000, 1000, DetectionMode.Peak),
                new ChannelDetectionSettings(131, "0.25 nm Peak (EV)",
                    "0.25 nm Peak Default (strip/recoat FBGs and DTGs) for use with a \"EV\" type instrument",
                    250, 250, 0, 10000, 20000, DetectionMode.Peak),
                new ChannelDetectionSettings(132, "0.5 nm Peak (EV)",
                    "0.5 nm Peak Default (fs FBGs or peak split 0.25nm) for use with a \"EV\" type instrument",
                    500, 500, 0, 10000, 20000, DetectionMode.Peak),
                new ChannelDetectionSettings(133, "1.0 nm Peak (EV)",
                    "1.0 nm Peak (1 mm length FBGs) for use with a \"EV\" type instrument",
                    1000, 1000, 0, 10000, 20000, DetectionMode.Peak),
                new ChannelDetectionSettings(134, "0.25 nm Peak (LT)",
                    "0.25 nm Peak Default (strip/recoat FBGs and DTGs), low threshold: for sensor with high loss",
                    250, 250, 0, 10000, 100, DetectionMode.Peak),
                new ChannelDetectionSettings(135, "0.5 nm Peak (LT)",
                    "0.5 nm Peak Default (fs FBGs or peak split 0.25nm), low threshold: for sensor with high loss",
                    500, 500, 0, 10000, 100, DetectionMode.Peak),
                new ChannelDetectionSettings(136, "1.0 nm Peak (LT)",
                    "1.0 nm Peak (1 mm length FBGs) for use with a \"EV\" type instrument",
                    1000, 1000, 0, 10000, 100, DetectionMode.Peak),
                new ChannelDetectionSettings(196, "0.1 nm Valley", "0.1 nm Valley (gas cell)",
                    100, 100, 0, 10000, -2000, DetectionMode.Valley),
                new ChannelDetectionSettings(197, "0.25 nm Valley", "0.25 nm Valley (FBG transmission)",
                    300, 300, 0, 10000, -3000, DetectionMode.Valley),
                new ChannelDetectionSettings(198, "1.0 nm Valley",
                    "1.0 nm Valley (low finesse FPs, 5-10nm FSR, 1 per channel)",
                    1000, 1000, 0, 10000, -500, DetectionMode.Valley),
                new ChannelDetectionSettings(199, "0.1 nm Valley (EV)",
                    "0.1 nm Valley (gas cell) for use with a \"EV\" type instrument",
                    100, 100, 0, 10000, -2000, DetectionMode.Valley),
                new ChannelDetectionSettings(200, "0.25 nm Valley (EV)",
                    "0.25 nm Valley (FBG transmission) for use with a \"EV\" type instrument",
                    300, 300, 0, 10000, -20000, DetectionMode.Valley),
                new ChannelDetectionSettings(201, "1.0 nm Valley (EV)",
                    "1.0 nm Valley (low finesse FPs, 5-10nm FSR, 1 per channel) for use with a \"EV\" type instrument",
                    1000, 1000, 0, 10000, -5000, DetectionMode.Valley),
                new ChannelDetectionSettings(202, "0.1 nm Valley (LT)", "0.1 nm Valley (gas cell), low threshold: for sensor with high loss",
                    100, 100, 0, 10000, -200, DetectionMode.Valley),
                new ChannelDetectionSettings(203, "0.25 nm Valley (LT)", "0.25 nm Valley (FBG transmission), low threshold: for sensor with high loss",
                    300, 300, 0, 10000, -200, DetectionMode.Valley),
                new ChannelDetectionSettings(204, "1.0 nm Valley (LT)", "1.0 nm Valley (low finesse FPs, 5-10nm FSR, 1 per channel), low threshold: for sensor with high loss",
                    1000, 1000, 0, 10000, -100, DetectionMode.Valley)
            };
        }
    }
}
