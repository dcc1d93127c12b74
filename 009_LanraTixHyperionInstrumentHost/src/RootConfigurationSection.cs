/*
 * Value sets for the instrument host: display modes, hardware notification flags, instrument
 * model, amplification type and polarization type.
 */
using System;
using LanraTix.Hyperion;

namespace LanraTix.Hyperion.Instrument.Host
{
    public enum DisplayMode
    {
        IpAddress,
        FpgaVersion,
        FirmwareVersion,
        LaserScanSpeed,
        Model,
        SerialNumber,
        InstrumentName,
        FpgaUpdateProgress,
        FirmwareInstallProgress,
        Reboot

    }

    /// <summary>
    /// Members are single bits so they can be OR-ed together.
    /// </summary>
    [Flags]
    public enum HardwareNotifications : ulong
    {
        None = 0x0,
        Peak = 0x1UL << 1,
        Spectrum = 0x1UL << 2,
        ButtonPressed = 0x1UL << 4,
        ButtonReleased = 0x1UL << 5,
        /// <summary>
        /// 2 | 4 | 16 | 32 gives 54 (0x36).
        /// </summary>
        All = Peak | Spectrum | ButtonPressed | ButtonReleased
    }

    public enum HyperionModel
    {

        /// <summary>
        /// As the zero value, Unknown is what an uninitialized field holds.
        /// </summary>
        Unknown,
        SI155,
        SI255,
        EvcIII,
    }

    public enum AmplificationType
    {
        Unknown,
        Linear,
        Log,
    }
    public enum PolarizationType
    {
        Unknown,
        Uncontrolled,
        Depolarized
    }
}
