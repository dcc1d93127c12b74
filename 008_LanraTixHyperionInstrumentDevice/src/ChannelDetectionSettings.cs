/*
 * Holds one detection profile as read-only values: filter, lockout and period lengths in
 * picometers, a signed threshold percent, a detection mode, a name, a description and an id. The
 * id alone decides which of three ranges the profile falls into, and DetectionSettingController
 * uses that range when it names and filters profiles.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    public class ChannelDetectionSettings
    {
        internal ChannelDetectionSettings(byte id, string name, string description, ushort boxcarFilterLengthInPicometers,
            ushort differenceFilterLengthInPicometers, ushort lockoutPeriodInPicometers, ushort ntvPeriodInPicometers,
            int thresholdLevelPercent, DetectionMode detectionMode)
        {
            Id = id;
            // Null name or description becomes an empty string, so GetDetectionSettingName can
            // append a suffix to Name without a null check.
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            BoxcarFilterLengthInPicometers = boxcarFilterLengthInPicometers;
            DifferenceFilterLengthInPicometers = differenceFilterLengthInPicometers;
            LockoutPeriodInPicometers = lockoutPeriodInPicometers;
            NtvPeriodInPicometers = ntvPeriodInPicometers;
            ThresholdLevelPercent = thresholdLevelPercent;
            Mode = detectionMode;
        }

        internal byte Id { get; }
        internal string Name { get; }
        internal string Description { get; }
        internal ushort BoxcarFilterLengthInPicometers { get; }
        internal ushort DifferenceFilterLengthInPicometers { get; }
        internal ushort LockoutPeriodInPicometers { get; }
        internal ushort NtvPeriodInPicometers { get; }
        internal int ThresholdLevelPercent { get; }
        internal DetectionMode Mode { get; }
        /// <summary>
        /// The three ranges cover every byte value with no overlap: 0 is unspecified, 1–127
        /// user-defined, and 128–255 preset. Exactly one of these properties is true for any id.
        /// </summary>
        internal bool IsUnspecified { get { return Id == 0; } }
        internal bool IsUserDefined { get { return Id >= 1 && Id <= 127; } }
        internal bool IsPreset { get { return Id > 127; } }
    }
}
