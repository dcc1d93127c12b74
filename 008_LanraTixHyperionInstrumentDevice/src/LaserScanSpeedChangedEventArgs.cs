/*
 * Carries a laser scan speed in hertz plus a save-configuration flag, which the constructor passes
 * through to the base class.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class LaserScanSpeedChangedEventArgs : SaveConfigurationEventArgs
    {
        public LaserScanSpeedChangedEventArgs(Int32 laserScanSpeedInHz, Boolean saveConfiguration)
            : base(saveConfiguration)
        {
            this.LaserScanSpeedInHz = laserScanSpeedInHz;
        }

        /// <summary>
        /// Assigned only in the constructor and read-only afterward.
        /// </summary>
        public Int32 LaserScanSpeedInHz { get; }
    }
}
