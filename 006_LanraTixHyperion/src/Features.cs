using System;

namespace LanraTix.Hyperion
{
    [Flags]
    public enum Features : ulong
    { 
        None = 0,
        ChannelDelay = (1UL << 0),
        /// <summary>
        /// This value is built from a 32-bit literal, unlike the others; 1 shifted by 1 is still 2,
        /// so the flag value is the same.
        /// </summary>
        OemInformation = (1u << 1),
        /// <summary>
        /// Bits 2 to 30 are unused here; new flags take a free bit of the 64-bit value.
        /// </summary>
        FastComModule = (1UL << 31),
        // Names used elsewhere: two for the flags above, two on free bits.
        CaliberF = ChannelDelay,
        Oem = OemInformation,
        UsrLed = (1UL << 2),
        DevelopmentLegacy = (1UL << 3),
    }
     public enum RedundancyType
    {
        None = 0,
        Full
    }
}
