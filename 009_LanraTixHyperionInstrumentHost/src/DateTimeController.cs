using System;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// The DateTimeController class is used to control how the instrument date/time is maintained.
    /// </summary>
    public class DateTimeController : LanraTix.Hyperion.Instrument.INetworkService
    {
        /// <summary>
        /// The default value for enabling NTP.
        /// </summary>
        public const bool NtpEnabledDefault = true;
        /// <summary>
        /// The default NTP server.
        /// </summary>
        public const string NtpServerDefault = "203.0.113.10";
        /// <summary>
        /// The default value for enabling PTP.
        /// </summary>
        public const bool PtpEnabledDefault = false;

        /// <summary>
        /// The date/time format to use when setting the instrument date/time.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// True if NTP is enabled.
        /// </summary>
        private bool _ntpEnabled;

        /// <summary>
        /// The NTP server.
        /// </summary>
        private string _ntpServer;

        /// <summary>
        /// True if PTP is enabled.
        /// </summary>
        private bool _ptpEnabled;

        /// <summary>
        /// True if the instance has be started successfully.
        /// </summary>
        private bool _isEnabled;

        /// <summary>
        /// The event that is raised whenever the settings are changed.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// True if this service instance is running.
        /// </summary>
        public bool Enabled
        {
            get { return _isEnabled; }
        }

        /// <summary>
        /// Gets/sets the boolean value indicating whether or not an NTP server is used to keep the instrument date/time properly synchronized.
        /// </summary>
        internal bool NtpEnabled
        {
            get { return _ntpEnabled; }
            set
            {
                // Only a real change toggles the daemon and raises SettingsChanged, so assigning
                // the same value again starts no second ntpd and triggers no save.
                if (value != _ntpEnabled)
                {
                    _ntpEnabled = value;
                    // Before Start, or after Stop, only the flag is stored; Start later reads it
                    // to decide which daemon to launch.
                    if (_isEnabled)
                    {
                        if (_ntpEnabled)
                        {
                            EnableNtpServer();
                        }
                        else
                        {
                            DisableNtpServer();
                        }
                    }

                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Gets/sets the IP Address of the NTP server.
        /// </summary>
        internal string NtpServer
        {
            get { return _ntpServer; }
            // Restarting the daemon is the only way a new server address takes effect, because
            // ntpd receives the address on its command line at launch.
            set
            {
                if (value != _ntpServer)
                {
                    _ntpServer = value;
                    // Changing the server while NTP is off only stores the address for the next
                    // EnableNtpServer call.
                    if (_isEnabled && _ntpEnabled)
                    {
                        DisableNtpServer();
                        EnableNtpServer();
                    }

                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Gets/sets the boolean value indicating whether or not a PTP server is used to keep the instrument date/time properly synchronized.
        /// </summary>
        internal bool PtpEnabled
        {
            get { return _ptpEnabled; }
            // This mirrors NtpEnabled: the daemon is touched only while the service is running,
            // and the event fires only on a real change.
            set
            {
                if (value != _ptpEnabled)
                {
                    _ptpEnabled = value;
                    if (_isEnabled)
                    {
                        if (_ptpEnabled)
                        {
                            EnablePtpServer();
                        }
                        else
                        {
                            DisablePtpServer();
                        }
                    }

                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Starts the service instance.
        /// </summary>
        /// <returns>True if the instance started properly.</returns>
        public bool Start()
        {
            // Calling Start twice is harmless, because the flag blocks a second daemon launch.
            if (!_isEnabled)
            {

                // NTP takes precedence here, so at most one time daemon is launched even if both
                // flags were stored as true.
                if (NtpEnabled)
                {
                    EnableNtpServer();
                }
                else if (PtpEnabled)
                {
                    EnablePtpServer();
                }
                // The flag is set even when EnableNtpServer returns early on an unparsable
                // address, so Start always reports true.
                _isEnabled = true;
            }

            return true;
        }

        /// <summary>
        /// Stops the service instance.
        /// </summary>
        public void Stop()
        {
            if (_isEnabled)
            {

                // Each enabled daemon is ended, as the setters may have launched both while the
                // service ran.
                if (NtpEnabled)
                {
                    DisableNtpServer();
                }
                if (PtpEnabled)
                {
                    DisablePtpServer();
                }
                _isEnabled = false;
            }
        }

        /// <summary>
        /// Sets the instrument date/time UTC.
        /// </summary>
        internal void SetInstrumentDateTime(DateTime dateTime)
        {
            // Setting the system clock first and then running hwclock -w copies it to the hardware
            // clock, so the new time survives a reboot. The value is in DateTimeFormat, e.g.
            // 2024-03-05 14:07:09.
            CommandShell.ExecuteCommand("/bin/date", "--utc", "--set", "'" + dateTime.ToString(DateTimeFormat) + "'");
            CommandShell.ExecuteCommand("/sbin/hwclock", "-w");
        }

        /// <summary>
        /// Enables the NTP server.
        /// </summary>
        private void EnableNtpServer()
        {
            System.Net.IPAddress ipAddress;
            // An unparsable address launches no daemon and reports no error; the address is still
            // kept.
            if (!System.Net.IPAddress.TryParse(NtpServer, out ipAddress))
            {
                return;
            }

            CommandShell.ExecuteCommand("/usr/sbin/ntpd", "-p ", ipAddress.ToString());
        }

        /// <summary>
        /// Disables the NTP server.
        /// </summary>
        private void DisableNtpServer()
        {
            // Only the first ps line that mentions the ntpd path is used, so one call ends at most
            // one process.
            CommandShell.KillFirstProcess("/usr/sbin/ntpd");
        }

        /// <summary>
        /// Enables the PTP server.
        /// </summary>
        private void EnablePtpServer()
        {
            CommandShell.ExecuteCommand("/usr/sbin/ptpd2", "-i eth0", "-s");
        }

        /// <summary>
        /// Disables the PTP server.
        /// </summary>
        private void DisablePtpServer()
        {
            // This uses the same ps scan as DisableNtpServer, matched on the ptpd2 path.
            CommandShell.KillFirstProcess("/usr/sbin/ptpd2");
        }

        /// <summary>
        /// Raised whenever the settings are changed.
        /// </summary>
        private void OnSettingsChanged()
        {
            // Copying the delegate to a local first avoids a null call if the last handler
            // unsubscribes between the check and the invoke.
            var handler = SettingsChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }
    }
}
