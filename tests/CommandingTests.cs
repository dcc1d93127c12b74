/*
 * Checks the command layer from the outside. A `TcpCommandServer` connected to a `CommandManager`
 * answers the built-in `#Help` and `#GetCommandNames` commands over a socket and reports failures
 * for unknown or empty command names. A bare error response serialises to an 8-byte header.
 * Managers built for users or for development list different provider commands. `ConsoleTests`
 * drives the running instrument's console through the shared fixture, typing keystrokes and
 * waiting for the matching output.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Server;
using LanraTix.Hyperion.Instrument.Test;
using Xunit;
using Command = LanraTix.Hyperion.Communication.Command;

namespace LanraTix.Hyperion.Tests
{
    public class CommandingTests
    {
        [Fact]
        public void HelpAndCommandNamesAnswerOverTcpAndErrorsCarryTheErrorBit()
        {
            // The client below connects to this same fixed local port. `Start` must report success
            // before any request is sent, and the `finally` block stops the server even when an
            // assertion fails.
            var server = new TcpCommandServer("test", 41853, 2);
            // The second test shows that `false` here gives the user command set and `true` the
            // development set.
            var manager = new CommandManager(Features.None, false);
            manager.ConnectServer(server);
            Assert.True(server.Start());
            try
            {
                using (var client = new TcpClient("127.0.0.1", 41853))
                {
                    var stream = client.GetStream();
                    var help = Command.Execute(stream, CommandOptions.None, "#Help", new byte[0]);
                    Assert.Equal(CommandStatus.Success, help.Status);
                    Assert.Contains("#GetCommandNames", help.Message);

                    // The lower-case `#help` still resolves, so command names match regardless of
                    // case. With only the built-in commands present, the `GROUPS` summary holds a
                    // single SYSTEM group of two commands.
                    var groups = Command.Execute(stream, CommandOptions.None, "#help", Encoding.ASCII.GetBytes("GROUPS"));
                    Assert.Equal("SYSTEM (2)", groups.Message.Trim());

                    // `CompressResponse` still yields readable message text. The names must come
                    // back in exactly this order. Splitting on both CR and LF and dropping empty
                    // pieces accepts either line ending.
                    var names = Command.Execute(stream, CommandOptions.CompressResponse, "#GetCommandNames", null);
                    Assert.Equal(new[] { "#GetCommandNames", "#Help" }, names.Message.Split('\r', '\n').Where(s => s.Length > 0));

                    // `SuppressMessage` still leaves the failure text in the response for an
                    // unknown command.
                    var unknown = Command.Execute(stream, CommandOptions.SuppressMessage, "#NoSuchCommand", null);
                    Assert.Equal(CommandStatus.Failure, unknown.Status);
                    Assert.Contains("Invalid Command '#NoSuchCommand'", unknown.Message);

                    var empty = Command.Execute(stream, CommandOptions.None, "", null);
                    Assert.Equal(CommandStatus.Failure, empty.Status);
                    Assert.StartsWith("No command was specified.", empty.Message);
                }
                // An error with no message is still written, with the error bit set.
                var written = new System.IO.MemoryStream();
                // The 8 bytes are the exit status in byte 0, then a 16-bit message length at byte
                // 2 and a 32-bit content length at byte 4, which is the same header the streaming
                // readers parse. All zeros after the 1 therefore mean no message and no content.
                new Instrument.Commanding.CommandResponse(CommandExitStatus.Error).WriteResponse(written);
                Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, written.ToArray());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TheUserManagerTakesOnlyCommandsExposedToUsers()
        {
            var device = Host.NewDevice();
            var user = new CommandManager(Features.None, false);
            // Both managers get providers built on the same device. Only the user manager must
            // hide `#GetDriverVersion` and `#ReadRam`.
            user.ConnectCommandProvider(new VersionCommandProvider(new VersionController(device)));
            user.ConnectCommandProvider(new SimulationCommandProvider(new SimulationController(device)));
            var development = new CommandManager(Features.None, true);
            development.ConnectCommandProvider(new SimulationCommandProvider(new SimulationController(device)));
            // Requests go straight to `ProcessRequest`, so no server or socket is needed for this
            // check.
            var names = user.ProcessRequest(CommandRequest.CreateFromString("#GetCommandNames", CommandOptions.None)).Message;
            Assert.Contains("#GetFirmwareVersion", names);
            Assert.DoesNotContain("#GetDriverVersion", names);
            Assert.DoesNotContain("#ReadRam", names);
            Assert.Contains("#ReadRam", development.ProcessRequest(CommandRequest.CreateFromString("#GetCommandNames", CommandOptions.None)).Message);
        }
    }

    /// <summary>
    /// The collection shares one `InstrumentFixture` with the other instrument tests, and xUnit
    /// runs tests of one collection one at a time.
    /// </summary>
    [Collection("Instrument")]
    public class ConsoleTests
    {
        private readonly Program _instrument;

        public ConsoleTests(InstrumentFixture fixture)
        {
            _instrument = fixture.Instrument;
        }

        [Fact]
        public void TheConsoleCompletesOnTabAndAnswersWhatIsTyped()
        {
            // Each `WaitFor` searches only the output after the given offset and returns a later
            // one. Every expected text must therefore appear after the previous one.
            var from = _instrument.Output.Length;
            // Tab completes the partial name, including the trailing space, and `\r` then submits
            // it.
            _instrument.Type("#GetSer\t");
            from = _instrument.WaitFor("#GetSerialNumber ", 5000, from);
            _instrument.Type("\r");
            from = _instrument.WaitFor("The instrument serial number is", 5000, from);
            _instrument.Type("#help groups\r");
            from = _instrument.WaitFor("SENSORS (6)", 5000, from);
            _instrument.Type("#NoSuch\r");
            from = _instrument.WaitFor("Invalid Command '#NoSuch'", 5000, from);
            // Input without a leading `#` is refused with a hint rather than treated as an unknown
            // command.
            _instrument.Type("hello\r");
            _instrument.WaitFor("Valid commands start with '#'", 5000, from);
        }
    }
}
