using LanraTix.Hyperion.Instrument.Configuration;
using System;
using System.Text;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// The UserDateTimeConfigurationProvider provides the user date/time configuration for an InstrumentConfigurationManager.
    /// </summary>
    public class UserDateTimeConfigurationProvider : LanraTix.Hyperion.Instrument.Configuration.IConfigurationProvider
    {
        private const string _NtpEnabledKey = "NtpEnabled";
        private const string _NtpServerKey = "NtpServer";
        private const string _PtpEnabledKey = "PtpEnabled";

        /// <summary>
        /// The DateTimeController instance.
        /// </summary>
        private DateTimeController _dateTimeController;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dateTimeController">The DateTimeController instance.</param>
        public UserDateTimeConfigurationProvider(DateTimeController dateTimeController)
        {
            _dateTimeController = dateTimeController;
        }

        /// <summary>
        /// Gets the user date/time configuration.
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The bool is stored as a single byte from BitConverter, and the second argument
            // carries the readable value.
            configuration.SetInstrumentSetting(_NtpEnabledKey, BitConverter.GetBytes(_dateTimeController.NtpEnabled), _dateTimeController.NtpEnabled);
            configuration.SetInstrumentSetting(_NtpServerKey, Encoding.ASCII.GetBytes(_dateTimeController.NtpServer), _dateTimeController.NtpServer);
            configuration.SetInstrumentSetting(_PtpEnabledKey, BitConverter.GetBytes(_dateTimeController.PtpEnabled), _dateTimeController.PtpEnabled);
        }

        /// <summary>
        /// Sets the user date/time configuration.
        /// </summary>
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The settings are applied in NTP-enabled, server, PTP-enabled order. Each setter acts
            // at once on a running controller, so a change in order could start or restart daemons
            // differently.
            ConfigurationManager.UpdateFromConfiguration(configuration, _NtpEnabledKey, (enabled) => { _dateTimeController.NtpEnabled = enabled; }, LanraTix.Hyperion.Instrument.Host.DateTimeController.NtpEnabledDefault);
            // NtpServerDefault is passed as the fallback value for a missing key.
            ConfigurationManager.UpdateFromConfiguration(configuration, _NtpServerKey, (s) => { _dateTimeController.NtpServer = s; }, LanraTix.Hyperion.Instrument.Host.DateTimeController.NtpServerDefault);
            // When both stored flags are true, both are applied here, because this path skips the
            // mutual-exclusion check that the commands make.
            ConfigurationManager.UpdateFromConfiguration(configuration, _PtpEnabledKey, (enabled) => { _dateTimeController.PtpEnabled = enabled; }, LanraTix.Hyperion.Instrument.Host.DateTimeController.PtpEnabledDefault);
        }
    }
}
