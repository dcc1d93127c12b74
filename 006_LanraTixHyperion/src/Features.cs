using System;

namespace LanraTix.Hyperion
{
    [Flags]
    public enum Features : ulong
    { 
        None = 0,
        ChannelDelay = (1UL << 0),
        OemInformation = (1UL << 1),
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
