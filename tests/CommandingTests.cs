using System.Linq;
using System.Net.Sockets;
using System.Text;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Server;
using Xunit;
using Command = LanraTix.Hyperion.Communication.Command;

namespace LanraTix.Hyperion.Tests
{
    public class CommandingTests
    {
        [Fact]
        public void HelpAndCommandNamesAnswerOverTcpAndErrorsCarryTheErrorBit()
        {
            var server = new TcpCommandServer("test", 41853, 2);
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

                    var groups = Command.Execute(stream, CommandOptions.None, "#help", Encoding.ASCII.GetBytes("GROUPS"));
                    Assert.Equal("SYSTEM (2)", groups.Message.Trim());

                    var names = Command.Execute(stream, CommandOptions.CompressResponse, "#GetCommandNames", null);
                    Assert.Equal(new[] { "#GetCommandNames", "#Help" }, names.Message.Split('\r', '\n').Where(s => s.Length > 0));

                    var unknown = Command.Execute(stream, CommandOptions.SuppressMessage, "#NoSuchCommand", null);
                    Assert.Equal(CommandStatus.Failure, unknown.Status);
                    Assert.Contains("Invalid Command '#NoSuchCommand'", unknown.Message);

                    var empty = Command.Execute(stream, CommandOptions.None, "", null);
                    Assert.Equal(CommandStatus.Failure, empty.Status);
                    Assert.StartsWith("No command was specified.", empty.Message);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
