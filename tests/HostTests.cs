/*
 * Checks the host-facing parts of the instrument: running a shell command with input, identity and
 * wavelength settings, network mode, the clock and time daemons, and SSH keys. Most tests go
 * through the shared running instrument in the Instrument collection and then look at the host
 * itself through ifconfig, ps or files the instrument writes. Two checks build controllers and
 * providers directly, to reach cases the command ports cannot set up: a thread culture with a
 * comma decimal separator, and a stored key list with an empty entry. The time test ends by
 * turning PTP off and NTP on again, leaving the daemons running as they were after its first
 * steps.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Configuration;
using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Host;
using System.Threading.Tasks;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    public class CommandShellTests
    {
        [Fact]
        public void ACommandGivenInputReadsItToTheEnd()
        {
            Host.Require();
            // cat echoes its input, and the result adds a final newline after the last line.
            var run = Task.Run(() => Instrument.Host.CommandShell.ExecuteCommandWithInput("/bin/cat", "o\nw"));
            // The run is bounded at 10 s, so a command that keeps waiting for input fails the test
            // instead of hanging it.
            Assert.True(run.Wait(10000));
            Assert.Equal("o\nw\n", run.Result);
        }
    }

    [Collection("Instrument")]
    public class SystemTests
    {
        [Fact]
        public void IdentityIsReadAndTheNameIsSetWithinItsLimits()
        {
            Assert.Contains("hyperion", Ok(User, "#GetProductPlatform"));
            Assert.Contains("XXXXXX", Ok(User, "#GetSerialNumber"));
            Assert.Contains("#Unknown#", Ok(User, "#GetHardwareInformation"));
            // The single quotes keep the space inside one argument.
            Ok(User, "#SetInstrumentName", "'Bench 1'");
            Assert.Contains("Bench 1", Ok(User, "#GetInstrumentName"));
            // An empty name and a 21-character name are both refused.
            Refused(User, "#SetInstrumentName");
            Refused(User, "#SetInstrumentName", "ABCDEFGHIJKLMNOPQRSTU");
        }

        [Fact]
        public void ManufacturingIdentityIsSetOnTheDevelopmentPort()
        {
            Ok(Development, "#SetManufacturerModel", "SI155");
            Assert.Contains("SI155", Ok(Development, "#GetModel"));
            Ok(Development, "#SetManufacturerSerialNumber", "SIA123");
            Assert.Contains("SIA123", Ok(Development, "#GetManufacturerSerialNumber"));
            // A six-digit id is kept as given, leading zeros included, while three digits are
            // refused.
            Ok(Development, "#SetProductId", "000123");
            Assert.Contains("000123", Ok(Development, "#GetProductId"));
            Refused(Development, "#SetProductId", "123");
            Ok(Development, "#SetHardwareInformation", "1.0#si255#0.93#D#16#4#Linear#Uncontrolled#None");
            // The model field comes back upper-cased.
            Assert.Contains("1.0#SI255#0.93#D#16#4#Linear#Uncontrolled#None", Ok(User, "#GetHardwareInformation"));
            // A string with too few fields is refused.
            Refused(Development, "#SetHardwareInformation", "1.0#bogus");
            // The user port cannot set the product id.
            Refused(User, "#SetProductId", "000124");
        }

        [Fact]
        public void TheWavelengthGridIsSetWithTheStartBeforeTheStop()
        {
            Ok(Development, "#SetUserWavelengthStart", "1520.5");
            Ok(Development, "#SetUserWavelengthDelta", "0.01");
            Assert.Contains("1520.500", Ok(User, "#GetUserWavelengthStart"));
            // The stop is 1590, so (1590 - 1520.5) / 0.01 = 6950 points.
            Assert.Equal(6950u, BitConverter.ToUInt32(Send(User, "#GetUserWavelengthNumberOfPoints").Content, 0));
            // A start past the stop, or a stop before the start, is refused.
            Refused(Development, "#SetUserWavelengthStart", "1595");
            Refused(Development, "#SetUserWavelengthStop", "1500");
            Ok(Development, "#SetUserWavelengthStart", "1510");
            Ok(Development, "#SetUserWavelengthDelta", "0.005");
            // The stop stays at 1590 when the start and the delta change.
            Assert.Contains("1590.000", Ok(User, "#GetUserWavelengthStop"));

            // A wavelength is read with a decimal point whatever the host's locale.
            var device = Host.NewDevice();
            var system = new SystemController(device, new VersionController(device));
            // A separate manager over a fresh device, so the request runs on this thread instead
            // of through the shared instrument.
            var manager = new CommandManager(Features.None, true);
            manager.ConnectCommandProvider(new SystemCommandProvider(system, new OemController()));
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so a culture-bound parse of 1520.5 would not
            // give 1520.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                manager.ProcessRequest(CommandRequest.CreateFromString("#SetUserWavelengthStart 1520.5", CommandOptions.None));
            }
            finally
            {
                // The thread's culture is put back even if the request throws.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(1520.5, system.WavelengthStart);
        }
    }

    [Collection("Instrument")]
    public class NetworkTests
    {
        [Fact]
        public void TheNetworkIsStaticOrDhcpAsSet()
        {
            Ok(Development, "#SetStaticNetworkSettings", "10.1.2.3");
            // Given only an address, the settings fill in a gateway whose last octet is 1 on the
            // same subnet.
            Assert.Contains("Gateway: 10.1.2.1", Ok(Development, "#GetStaticNetworkSettings"));
            // An octet above 255 is refused.
            Refused(Development, "#SetStaticNetworkSettings", "10.1.2.300");
            Ok(Development, "#EnableStaticIpMode");
            Assert.Contains("STATIC", Ok(Development, "#GetNetworkIpMode"));
            var active = Send(Development, "#GetActiveNetworkSettings").Content;
            // Address, mask and gateway as four bytes each, then one more byte, which is 0 here.
            Assert.Equal(new byte[] { 10, 1, 2, 3, 255, 255, 255, 0, 10, 1, 2, 1, 0 }, active);
            // The host interface itself carries the static address.
            Assert.Contains("inet addr:10.1.2.3", Host.Run("ifconfig", "eth0"));
            Ok(Development, "#EnableDynamicIpMode");
            // Switching back takes the address from DHCP.
            Assert.Contains("IP Address: 192.0.2.100", Ok(Development, "#GetActiveNetworkSettings"));
            Assert.Contains("DHCP", Ok(Development, "#GetNetworkIpMode"));
        }

        [Fact]
        public void DateTimeAndItsDaemonsAreTheHostsOwn()
        {
            Ok(User, "#SetInstrumentUtcDateTime", "2030 1 2 3 4 5");
            // The set time is written to the host clock record, which Host keeps as a file.
            Assert.Equal("2030-01-02 03:04:05", File.ReadAllText(Host.Path("hwclock")).Trim());
            // Month 13 is refused.
            Refused(User, "#SetInstrumentUtcDateTime", "2030 13 2 3 4 5");
            Ok(User, "#SetNtpServer", "127.0.0.1");
            Assert.Contains("'127.0.0.1'", Ok(User, "#GetNtpServer"));
            // Setting the server runs the NTP daemon with that server, as ps shows.
            Assert.Contains("/usr/sbin/ntpd --daemon -p 127.0.0.1", Host.Run("/bin/ps", ""));
            Ok(User, "#SetNtpEnabled", "0");
            Assert.DoesNotContain("/usr/sbin/ntpd", Host.Run("/bin/ps", ""));
            Ok(User, "#SetPtpEnabled", "1");
            Assert.Contains("enabled", Ok(User, "#GetPtpEnabled"));
            Assert.Contains("/usr/sbin/ptpd2", Host.Run("/bin/ps", ""));
            // NTP cannot be turned on while PTP runs.
            Refused(User, "#SetNtpEnabled", "1");
            // PTP is turned off first so that NTP can be enabled again.
            Ok(User, "#SetPtpEnabled", "0");
            Ok(User, "#SetNtpEnabled", "1");
        }

        [Fact]
        public void SshKeysAreWrittenForTheShell()
        {
            // The first word names the key, and the rest is the key line written for the shell.
            Ok(Development, "#AddSshPublicKey", "laptop ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIExampleKey user@laptop");
            Ok(Development, "#AddSshPublicKey", "desk ssh-rsa AAAAB3Nza user@desk");
            Ok(Development, "#RemoveSshPublicKey", "desk");
            // Only the key that was not removed is listed.
            Assert.Equal("laptop", Ok(Development, "#GetSshPublicKeyNames"));
            // The key is written with a forced command, so logins with it run the instrument's
            // shell.
            Assert.Equal("command=\"/dortevik/mono/shell\" ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIExampleKey user@laptop",
                         File.ReadAllText("/usr/hyperion/.ssh/authorized_keys"));
            // A name with no key is refused.
            Refused(Development, "#AddSshPublicKey", "onlyaname");

            // A key saved with empty key data keeps the keys after it in their pairs.
            var configuration = new InstrumentConfiguration(ConfigurationType.User);
            // Stored keys alternate name and key lines, and here the first pair has an empty key.
            configuration.SetInstrumentSetting("SshPublicKeys", Encoding.ASCII.GetBytes("empty\n\nlaptop\nssh-rsa AAAAB3Nza user@laptop"));
            var ssh = new SshController();
            new SshConfigurationProvider(ssh).SetConfiguration(configuration, false);
            // The pair after the empty key is still read as a name followed by a key.
            Assert.Equal("ssh-rsa AAAAB3Nza user@laptop", ssh.SshPublicKeyDictionary["laptop"]);
        }
    }
}
