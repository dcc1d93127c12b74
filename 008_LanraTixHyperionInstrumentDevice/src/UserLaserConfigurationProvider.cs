/*
 * Stores the laser controller's scan speed in Hz under one configuration key. When a configuration
 * is applied, it hands the stored value back to the controller through SetLaserScanSpeed.
 */
using System;
using System.Text;
using LanraTix.Hyperion.Instrument.Configuration;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Provides public readable/settable variables related to laser / sweep settings.
    /// </summary>
    public class UserLaserConfigurationProvider : IConfigurationProvider
    {
        private readonly string _LaserScanSpeedKey = "LaserScanSpeed";
        private LaserController _laserController;

        public UserLaserConfigurationProvider(LaserController laserController)
        {
            _laserController = laserController;
        }

        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The binary form is a 2-byte ushort, so a speed above 65535 Hz would keep only its
            // low 16 bits, while the text form uses the full int value.
            configuration.SetInstrumentSetting(_LaserScanSpeedKey, BitConverter.GetBytes((ushort)_laserController.LaserScanSpeedInHz), _laserController.LaserScanSpeedInHz);
        }
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            ConfigurationManager.UpdateFromConfiguration<ushort>(configuration,_LaserScanSpeedKey,(ushort value)=>_laserController.SetLaserScanSpeed(value,true,false,false),1000,1,5000);
        }
    }

}
