namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Event arguments used to notify of settings having changed programmatically or by the user.
    /// </summary>
    public class LaserScanSpeedEventArgs : SaveConfigurationEventArgs
    {
        /// <summary>
        /// The save flag is handed to the base class; the speed is read-only once the arguments are
        /// constructed.
        /// </summary>
        public LaserScanSpeedEventArgs(int laserScanSpeedInHz, bool saveConfiguration)
            : base(saveConfiguration)
        {
            LaserScanSpeedInHz = laserScanSpeedInHz;
        }
        public int LaserScanSpeedInHz { get; }
    }
}
