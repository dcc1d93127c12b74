using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using Xunit;
using Command = LanraTix.Hyperion.Communication.Command;
using CommandResponse = LanraTix.Hyperion.Communication.CommandResponse;

// The programs share fixed ports and the stand-in host's disks, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanraTix.Hyperion.Tests
{
    /// <summary>
    /// Runs one of the programs under Mono, in a pseudo-terminal (so the console edits lines and
    /// completes them), with its own stand-in flash file. Tests run inside stubs/host/run, so the
    /// programs' OS commands reach the stand-in host.
    /// </summary>
    public sealed class Program : IDisposable
    {
        public const int Development = 1853, User = 51971, Oem = 51970, Backdoor = 51969;
        private readonly string _part, _exe;
        private Process _script;
        private readonly StringBuilder _output = new StringBuilder();

        public Program(string part, string exe, string flashFile = null)
        {
            _part = part;
            _exe = exe;
            FlashFile = flashFile ?? Host.NewFlashFile();
        }

        public string FlashFile { get; private set; }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public static Program StartInstrument(string flashFile = null)
        {
            var program = new Program("005_LanraTixHyperionInstrument", "Hyperion.exe", flashFile);
            program.Start(Development, "hyperion> ");
            return program;
        }

        public void Start(int port, string ready)
        {
            Host.Require();
            lock (_output) _output.Clear();
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", _part, "bin",
                                                    new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", _exe));
            var start = new ProcessStartInfo("script", "-qfec \"exec mono " + exe + "\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables[LinuxDeviceDriver.FlashFileVariable] = FlashFile;
            _script = Process.Start(start);
            var reader = new Thread(() =>
            {
                var buffer = new char[4096];
                int n;
                while ((n = _script.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (_output) _output.Append(buffer, 0, n);
            }) { IsBackground = true };
            reader.Start();
            WaitFor(ready, 60000);
            if (port != 0)
                WaitForPort(port);
        }

        public static void WaitForPort(int port)
        {
            for (var deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > deadline)
                        throw;
                }
            }
        }

        /// <summary>
        /// Waits until the output after position from holds the text; returns where it ends.
        /// </summary>
        public int WaitFor(string text, int timeoutInMilliseconds = 15000, int from = 0)
        {
            for (var deadline = DateTime.Now.AddMilliseconds(timeoutInMilliseconds); ; Thread.Sleep(50))
            {
                var output = Output;
                var index = output.IndexOf(text, Math.Min(from, output.Length), StringComparison.Ordinal);
                if (index >= 0)
                    return index + text.Length;
                if (DateTime.Now > deadline)
                    throw new TimeoutException("'" + text + "' did not appear. The program wrote:\n" + output);
            }
        }

        public void Type(string keys)
        {
            _script.StandardInput.Write(keys);
            _script.StandardInput.Flush();
        }

        /// <summary>
        /// SIGTERM to the program (the child of the pseudo-terminal), then waits for it to end.
        /// </summary>
        public void Terminate()
        {
            if (_script == null)
                return;
            using (var kill = Process.Start("pkill", "-TERM -P " + _script.Id))
                kill.WaitForExit();
            if (!_script.WaitForExit(30000))
                _script.Kill();
            _script = null;
            // The daemons that the program started on the stand-in host end with it, as on a reboot.
            using (var kill = Process.Start("pkill", "-f \"/usr/sbin/(ntpd|ptpd2|udhcpc) --daemon\""))
                kill.WaitForExit();
        }

        public void Dispose()
        {
            Terminate();
        }

        public static CommandResponse Send(int port, string name, string content = "")
        {
            return Send(port, name, Encoding.ASCII.GetBytes(content));
        }

        public static CommandResponse Send(int port, string name, byte[] content, CommandOptions options = CommandOptions.None)
        {
            using (var client = new TcpClient("127.0.0.1", port))
                return Command.Execute(client.GetStream(), options, name, content);
        }

        public static string Ok(int port, string name, string content = "")
        {
            var response = Send(port, name, content);
            Assert.True(response.Status == CommandStatus.Success, name + " " + content + ": " + response.Message);
            return response.Message;
        }

        /// <summary>
        /// A scan speed change is refused while the last one (at start, or after a load of the
        /// settings) still runs.
        /// </summary>
        public static void SetLaserScanSpeed(int port, int speedInHz)
        {
            for (var deadline = DateTime.Now.AddSeconds(20); ; Thread.Sleep(250))
            {
                var response = Send(port, "#SetLaserScanSpeed", speedInHz.ToString());
                if (response.Status == CommandStatus.Success)
                    return;
                Assert.True(response.Message.Contains("already in progress") && DateTime.Now < deadline, response.Message);
            }
        }

        public static string Refused(int port, string name, string content = "")
        {
            var response = Send(port, name, content);
            Assert.True(response.Status == CommandStatus.Failure, name + " " + content + " was not refused: " + response.Message);
            return response.Message;
        }
    }

    /// <summary>
    /// The instrument that most tests talk to, started once for them.
    /// </summary>
    public sealed class InstrumentFixture : IDisposable
    {
        public InstrumentFixture()
        {
            Instrument = Program.StartInstrument();
        }

        public Program Instrument { get; set; }

        public void Dispose()
        {
            Instrument.Dispose();
        }
    }

    [CollectionDefinition("Instrument")]
    public class InstrumentCollection : ICollectionFixture<InstrumentFixture>
    {
    }

    /// <summary>
    /// The stand-in host (stubs/host/run) that the tests must run in.
    /// </summary>
    public static class Host
    {
        private static readonly object _lock = new object();

        public static string Path(string path)
        {
            return System.IO.Path.Combine(Environment.GetEnvironmentVariable("HYPERION_HOST"), path);
        }

        /// <summary>
        /// The OS commands that the code runs would change this machine outside the stand-in host.
        /// </summary>
        public static void Require()
        {
            Assert.True(Environment.GetEnvironmentVariable("HYPERION_HOST") != null, "The tests must run under stubs/host/run.");
        }

        /// <summary>
        /// A flash file in the stand-in host's tmpfs, which goes when the host stops.
        /// </summary>
        public static string NewFlashFile()
        {
            Require();
            return Path("flash-" + Guid.NewGuid() + ".bin");
        }

        /// <summary>
        /// A device stand-in with its own, empty flash.
        /// </summary>
        public static LinuxDeviceDriver NewDevice(string flashFile = null)
        {
            lock (_lock)
            {
                Environment.SetEnvironmentVariable(LinuxDeviceDriver.FlashFileVariable, flashFile ?? NewFlashFile());
                return LinuxDeviceDriver.Create(true);
            }
        }

        /// <summary>
        /// A detection controller of 16 DUT channels of 256 peaks, as the instrument makes it.
        /// </summary>
        public static DetectionController NewDetectionController(LinuxDeviceDriver device, RawPeakDataController raw)
        {
            return new DetectionController(device, new LaserController(device, new CalibrationController(device), raw, new VersionController(device)), 16, 256, true);
        }

        /// <summary>
        /// What the reboot and poweroff stand-ins noted, once written: they create the record before they write to it.
        /// </summary>
        public static string PowerRecord(int timeout)
        {
            var noted = "";
            SpinWait.SpinUntil(() => (noted = File.Exists(Path("power")) ? File.ReadAllText(Path("power")).Trim() : "") != "", timeout);
            return noted;
        }

        public static string Run(string command, string arguments)
        {
            Require();
            return Instrument.Host.CommandShell.ExecuteCommand(command, arguments);
        }
    }
}
