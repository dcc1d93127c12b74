/*
 * Event data for DetectionSettingsChanged, carrying one flag that tells subscribers whether the
 * configuration should be persisted.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class SaveConfigurationEventArgs : EventArgs
    {
        public SaveConfigurationEventArgs(bool saveConfiguration)
        {
            SaveConfiguration = saveConfiguration;
        }

        public bool SaveConfiguration { get; }
    }
}
