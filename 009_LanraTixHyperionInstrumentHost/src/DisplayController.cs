/*
 * Drives the front-panel LCD from events raised by the button, network, laser, system, update and
 * power controllers, and from a periodic timer. Every path ends in Show, which records the mode
 * and progress, builds the title and value through GetScreen, cuts both to one LCD row, and writes
 * to the LCD and the log only when the text differs from what was last drawn. One lock guards the
 * current mode, the progress and the last drawn text, because the button, the controllers' events
 * and the timer can all call in. Refresh redraws the current mode, so a value that changes without
 * an event still appears within one period.
 */
using System;
using System.Reflection;
using System.Threading;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// The front panel: the LCD shows one screen (a title and a value) at a time. A short press of
    /// the button steps to the next screen, a long press reboots the instrument (a press of ten
    /// seconds or more is the network controller's). FPGA and firmware update progress and the
    /// reboot are shown as they happen. The screen in view is refreshed every few seconds and
    /// whenever its value changes, and each screen shown is also written to the log.
    /// </summary>
    public class DisplayController
    {
        /// <summary>
        /// A press from this length up to the network reset time reboots; anything shorter steps to
        /// the next screen.
        /// </summary>
        internal const int LongPressTimeInMilliseconds = 3000;
        private const int _RefreshPeriodInMilliseconds = 5000;

        private LcdController _lcdController;
        private NetworkController _networkController;
        private IDeviceDriver _deviceDriver;
        private LaserController _laserController;
        private SystemController _systemController;
        private PowerController _powerController;
        private OemController _oemController;
        private readonly object _lock = new object();
        /// <summary>
        /// The field keeps the timer referenced, since a System.Threading.Timer with no reference
        /// can be collected and stop firing.
        /// </summary>
        private readonly Timer _refreshTimer;
        private DisplayMode _displayMode = DisplayMode.IpAddress;
        /// <summary>
        /// Kept so that Refresh redraws a progress screen with its last percentage rather than 0.
        /// </summary>
        private int _progress;
        /// <summary>
        /// Both start as null, so the first Show always draws.
        /// </summary>
        private string _shownTitle, _shownValue;

        public DisplayController(LcdController lcdController, ButtonController buttonController, NetworkController networkController, IDeviceDriver deviceDriver,
                                 LaserController laserController, FpgaUpdateController fpgaUpdateController, SystemController systemController,
                                 FirmwareUpdateController firmwareUpdateController, PowerController powerController, OemController oemController)
        {
            _lcdController = lcdController;
            _networkController = networkController;
            _deviceDriver = deviceDriver;
            _laserController = laserController;
            _systemController = systemController;
            _powerController = powerController;
            _oemController = oemController;

            buttonController.ButtonReleased += (sender, pressedTimeInMilliseconds) => OnButtonReleased(pressedTimeInMilliseconds);
            networkController.NetworkSettingsChanged += (sender, e) => Refresh();
            laserController.LaserScanSpeedChanged += (sender, e) => Refresh();
            systemController.InstrumentNameChanged += (sender, name) => Refresh();
            fpgaUpdateController.FpgaUpdateProgressChanged += (sender, percentage) => Show(DisplayMode.FpgaUpdateProgress, percentage);
            firmwareUpdateController.FirmwareInstallProgressChanged += (sender, percentage) => Show(DisplayMode.FirmwareInstallProgress, percentage);
            powerController.PowerStateChanging += (sender, command) => Show(DisplayMode.Reboot, 0);
            // The first tick comes after 5000 ms, then one every 5000 ms, on a thread-pool thread.
            _refreshTimer = new Timer(state => Refresh(), null, _RefreshPeriodInMilliseconds, _RefreshPeriodInMilliseconds);
        }

        private void OnButtonReleased(int pressedTimeInMilliseconds)
        {
            // A wait that was cancelled reports no press (0 ms).
            if (pressedTimeInMilliseconds <= 0 || pressedTimeInMilliseconds >= NetworkController.NetworkResetPressTimeInMilliseconds)
            {
                return;
            }
            // Presses of 10000 ms or more returned above and are handled by NetworkController on
            // the same event, which restores DHCP. For example, 4500 ms reboots and 800 ms steps
            // the screen.
            if (pressedTimeInMilliseconds >= LongPressTimeInMilliseconds)
            {
                // Reboot raises PowerStateChanging, and the handler wired in the constructor shows
                // the reboot screen.
                _powerController.Reboot();
                return;
            }
            // Show takes the same lock again, which is allowed because a Monitor lock is reentrant
            // on the thread that holds it.
            lock (_lock)
            {
                // The screens in turn, from the IP address to the instrument name; a progress or
                // reboot screen goes back to the first.
                var next = _displayMode < DisplayMode.InstrumentName ? _displayMode + 1 : DisplayMode.IpAddress;
                Show(next, 0);
            }
        }

        private void Refresh()
        {
            lock (_lock)
            {
                Show(_displayMode, _progress);
            }
        }

        private void Show(DisplayMode displayMode, int progress)
        {
            lock (_lock)
            {
                // The mode is stored before GetScreen runs, so a screen that fails still becomes
                // current and is tried again on every refresh.
                _displayMode = displayMode;
                _progress = progress;
                string title, value;
                try
                {
                    GetScreen(displayMode, progress, out title, out value);
                }
                catch (Exception e)
                {
                    // The enum name stands in as the title, for example "FpgaVersion".
                    title = displayMode.ToString();
                    value = "Not Available";
                    Console.WriteLine("Display: " + e.GetAllMessages());
                }
                title = Fit(title);
                value = Fit(value);
                // The comparison uses the fitted text, so a timer refresh that produces the same
                // row leaves the LCD untouched, and a change past the row width causes no redraw.
                if (title == _shownTitle && value == _shownValue)
                {
                    return;
                }
                _shownTitle = title;
                _shownValue = value;
                _lcdController.BannerText = title;
                _lcdController.ClearScreen();
                _lcdController.DisplayMessage(value);
                Console.WriteLine("Display: " + title + " | " + value);
            }
        }

        private void GetScreen(DisplayMode displayMode, int progress, out string title, out string value)
        {
            switch (displayMode)
            {
                case DisplayMode.IpAddress:
                    title = "IP Address (" + (_networkController.IsUsingDhcp ? "DHCP" : "Static") + ")";
                    // Only the first address is shown; GetIPAddresses returns nothing while the
                    // interface is down, which gives "No Network".
                    var addresses = _networkController.GetIPAddresses().GetEnumerator();
                    value = addresses.MoveNext() ? addresses.Current.ToString() : "No Network";
                    break;
                case DisplayMode.FpgaVersion:
                    // The FPGA version register is read and turned into a version, and " FACTORY"
                    // is added when that version marks the backup image.
                    var version = _deviceDriver.ReadRegister(RegisterAddress.FpgaVersion, false).ToVersion();
                    title = "FPGA Version";
                    value = version.ToUser() + (version.IsFpgaBackup() ? " FACTORY" : string.Empty);
                    break;
                case DisplayMode.FirmwareVersion:
                    title = "Firmware Version";
                    value = Assembly.GetEntryAssembly().GetName().Version.ToString();
                    break;
                case DisplayMode.LaserScanSpeed:
                    title = "Scan Speed";
                    value = _laserController.LaserScanSpeedInHz + " Hz";
                    break;
                case DisplayMode.Model:
                    title = "Model";
                    // The OEM model takes precedence whenever an OEM controller was given;
                    // otherwise the system model is used.
                    value = _oemController != null ? _oemController.Model : _systemController.Model;
                    break;
                case DisplayMode.SerialNumber:
                    title = "Serial Number";
                    value = new InstrumentInformation(_systemController, _oemController).SerialNumber;
                    break;
                case DisplayMode.InstrumentName:
                    title = "Instrument Name";
                    value = _systemController.InstrumentName;
                    break;
                case DisplayMode.FpgaUpdateProgress:
                    title = "FPGA Update";
                    value = progress + "%";
                    break;
                case DisplayMode.FirmwareInstallProgress:
                    title = "Firmware Install";
                    value = progress + "%";
                    break;
                // Covers DisplayMode.Reboot and any mode without a case of its own.
                default:
                    title = "Rebooting";
                    value = "Please Wait";
                    break;
            }
        }

        private static string Fit(string text)
        {
            // A null value, such as an instrument name that was never set, is shown as an empty
            // row instead of throwing.
            text = text ?? string.Empty;
            // Text longer than one LCD row is cut to the first CharactersPerRow characters, with
            // no ellipsis.
            return text.Length > LcdController.CharactersPerRow ? text.Substring(0, LcdController.CharactersPerRow) : text;
        }
    }
}
