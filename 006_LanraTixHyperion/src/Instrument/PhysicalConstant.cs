namespace LanraTix.Hyperion.Instrument
{
    public static class PhysicalConstant
    {
        /// <summary>
        /// speed of light in a vaccuum
        /// </summary>
        public const int SpeedOfLight = 299792458;
    } 
}
