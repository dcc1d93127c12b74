/*
 * Drives the display in two ways. One test builds the LCD and button controllers by hand against a
 * pseudo-terminal, reaches into private fields of LcdController and Mono's SerialPort to open the
 * port, and reads the raw LCD bytes from the terminal's master side while register writes stand
 * for button presses. The other test uses the shared running instrument and watches its console
 * output for the screens the display logs. Both tests poll for text with a timeout instead of
 * checking bytes as they arrive.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Host;
using Mono.Unix.Native;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// These libc calls make a pseudo-terminal: open the master, grant and unlock the slave,
        /// and get the slave's path.
        /// </summary>
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        /// <summary>
        /// What the display sends to an LCD on a pseudo-terminal: a press of the button steps from
        /// the IP address to the FPGA version, a long press shows the reboot.
        /// </summary>
        [Fact]
        public void TheButtonStepsTheLcdThroughItsScreens()
        {
            Host.Require();
            int master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            // All three calls must succeed before the slave path can be opened.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            // The LCD controller is pointed at the slave side at 9600 baud.
            var lcd = LcdController.Create(Marshal.PtrToStringAnsi(ptsname(master)), 9600);
            // The controller's serial port is taken from a private field so that it can be opened
            // by hand.
            var port = (System.IO.Ports.SerialPort)Field(typeof(LcdController), "_serialPort").GetValue(lcd);
            // Mono opens a serial port only where it can set the modem lines, which a pseudo-terminal
            // has not; the port's stream is therefore put on the terminal by hand.
            var streamType = typeof(System.IO.Ports.SerialPort).Assembly.GetType("System.IO.Ports.SerialPortStream");
            // The stream is created without running its constructor, so only the fields set below
            // are filled in.
            var stream = FormatterServices.GetUninitializedObject(streamType);
            Field(streamType, "fd").SetValue(stream, Syscall.open(port.PortName, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY));
            // -1 is the infinite timeout, so writes wait instead of timing out.
            Field(streamType, "write_timeout").SetValue(stream, -1);
            Field(port.GetType(), "stream").SetValue(port, stream);
            // Marking the port open and the LCD available lets the controller write through the
            // stream set above.
            Field(port.GetType(), "is_open").SetValue(port, true);
            Field(typeof(LcdController), "_isAvailable").SetValue(lcd, true);

            var device = Host.NewDevice();
            var version = new VersionController(device);
            var laser = new LaserController(device, new CalibrationController(device), new RawPeakDataController(device, 16, 256), version);
            var button = new ButtonController(device);
            var fpga = new FpgaUpdateController(new N25Q128FlashController(device), version);
            // The test ends by waiting on this event after the reboot screen shows.
            var keepRunning = new AutoResetEvent(false);
            // The display controller is not kept in a variable; the presses below reach the screen
            // through the button and LCD it is given.
            new DisplayController(lcd, button, new NetworkController(button), device, laser, fpga, new SystemController(device, version),
                                  new FirmwareUpdateController(version, fpga), new PowerController(keepRunning), null);
            button.StartMonitoring();
            try
            {
                var screen = new StringBuilder();
                var reader = Task.Run(() =>
                {
                    var buffer = new byte[256];
                    // Passing false leaves the master descriptor open when the stream is dropped.
                    var terminal = new Mono.Unix.UnixStream(master, false);
                    // Reads until the terminal returns 0 bytes, and decodes each chunk as Latin-1
                    // so that every byte, such as the 0xFE prefix, maps to one char.
                    for (int n; (n = terminal.Read(buffer, 0, buffer.Length)) > 0;)
                        lock (screen) screen.Append(Encoding.GetEncoding(28591).GetString(buffer, 0, n));
                });
                // Polls all the text seen so far for up to 5 s, under the same lock that the
                // reader takes.
                Func<string, bool> shows = text => SpinWait.SpinUntil(() => { lock (screen) return screen.ToString().Contains(text); }, 5000);

                // A press time of 300 is a short press, which moves on one screen.
                device.WriteRegister(RegisterAddress.ButtonPressedTime, 300);
                // Clear, home, the centred title, row 2, the centred value.
                Assert.True(shows("\u00FEQ\u00FEF    FPGA Version\u00FEE@      11.0.0.0"), screen.ToString());
                device.WriteRegister(RegisterAddress.ButtonPressedTime, 300);
                Assert.True(shows("Firmware"));
                // A press time of 4000 is long enough to start the reboot.
                device.WriteRegister(RegisterAddress.ButtonPressedTime, 4000);
                Assert.True(shows("Rebooting"));
                Assert.True(keepRunning.WaitOne(5000));
            }
            finally
            {
                // Stops the button monitor even when an assertion fails, so it does not keep
                // running into later tests.
                button.StopMonitoring();
            }
        }

        private static FieldInfo Field(Type type, string name)
        {
            // Only non-public instance fields are found, and a wrong name gives null.
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }

    [Collection("Instrument")]
    public class FrontPanelTests
    {
        private readonly Program _instrument;

        public FrontPanelTests(InstrumentFixture fixture)
        {
            // Keeps the shared instrument so that its console output can be read.
            _instrument = fixture.Instrument;
        }

        [Fact]
        public void ButtonPressesStepThroughTheScreensWithLiveValues()
        {
            // Output before this point is ignored, so screens from earlier tests cannot match.
            var from = _instrument.Output.Length;
            Ok(User, "#SetInstrumentName", "Panel");
            // Seven short presses, 200 ms apart, step the panel through the screens checked below.
            for (int i = 0; i < 7; i++)
            {
                Ok(Development, "#WriteRegister", "0x21 300");
                Thread.Sleep(200);
            }
            _instrument.WaitFor("Display: Instrument Name | Panel", 5000, from);
            // Each screen is searched for from the same start, so only its appearance within 5 s
            // is checked, not the order of the screens.
            foreach (var screen in new[] { "Display: FPGA Version | 11.0.0.0", "Display: Firmware Version | 1.0.0.0", "Display: Scan Speed | 1000 Hz", "Display: Serial Number | ", "Display: IP Address (DHCP) | 192.0.2.100" })
                _instrument.WaitFor(screen, 5000, from);
        }
    }
}
