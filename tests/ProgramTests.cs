/*
 * Starts whole programs: the instrument, the command shell and the backdoor maintenance program.
 * These tests do not use the shared instrument, so they sit in their own Programs collection. Each
 * test drives a program through its ports or through typed console input, then checks what it left
 * on the host: files on the disk images Host keeps, the flash file, the power record and the
 * program's console output. BootDisk and FlashAt let tests read the boot disk folder or a flash
 * sector straight from the host. The restart test shows that settings persist by starting a second
 * instrument on the first one's flash file, and the backdoor tests start a fresh backdoor before
 * each test and stop it after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Device;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    /// <summary>
    /// Tests that start and stop programs of their own.
    /// </summary>
    [Collection("Programs")]
    public class ProgramTests
    {
        /// <summary>
        /// The folder of the stand-in disk behind the boot partition.
        /// </summary>
        public static string BootDisk()
        {
            // The boot partition's device depends on the CPU model, so the partition is configured
            // before its name is used.
            FileSystem.ConfigureBootPartitionInformation(new VersionController(Host.NewDevice()).CpuModelName());
            // Host keeps each disk as a folder named after the partition's file name.
            return Host.Path("disks/" + Path.GetFileName(FileSystem.BootPartition));
        }

        private static byte[] FpgaImage(byte versionByte)
        {
            // Eight 0xFF bytes, the four-byte sync pattern, then 150000 patterned bytes.
            var image = Enumerable.Repeat((byte)0xFF, 8).Concat(new byte[] { 0xAA, 0x99, 0x55, 0x66 }).Concat(Enumerable.Range(0, 150000).Select(i => (byte)(i * 13))).ToList();
            // A four-byte trailer starting with the given version byte brings the image to 150016
            // bytes.
            image.AddRange(new byte[] { versionByte, 1, 2, 3 });
            return image.ToArray();
        }

        internal static byte[] FlashAt(string flashFile, int sector, int length)
        {
            // Sectors are 65536 bytes, so sector 0x40 starts at byte 4194304.
            return File.ReadAllBytes(flashFile).Skip(sector * 65536).Take(length).ToArray();
        }

        [Fact]
        public void SettingsComeBackAfterARestartAndExitShutsTheInstrumentDown()
        {
            string flash;
            using (var instrument = StartInstrument())
            {
                // The flash file is kept so that the second instrument below starts on the same
                // flash.
                flash = instrument.FlashFile;
                Ok(User, "#SetInstrumentName", "'Saved Name'");
                Ok(Development, "#SetStaticNetworkSettings", "10.9.8.7 255.255.0.0 10.9.0.1");
                Ok(Development, "#EnableStaticIpMode");
                Ok(User, "#SetNtpServer", "127.0.0.1");
                Ok(Development, "#AddSshPublicKey", "key ssh-rsa AAAAB3Nza user@host");
                Ok(User, "#SetPeakOffsets", "1 1 5000 100");
                Ok(Development, "#SetChannelDetectionSettingId", "1 129");
                Ok(User, "#AddSensor", "acc os7510 2 1 1550 25");
                Ok(User, "#SaveSensors");
                Ok(Development, "#SetUserWavelengthStart", "1520.5");
                Ok(Development, "#SetEnabledFeatures", "3");
                Ok(Development, "#SetDutChannelCount", "8");
                Ok(Development, "#SetStartupMaximumPeakCountPerDutChannel", "128");
                // The settings are saved explicitly, and the scan speed set after the save is also
                // expected to come back after the restart.
                Ok(Development, "#SaveInstrumentSettings");
                SetLaserScanSpeed(User, 500);

                // Output from this point on is what the exit produces.
                var from = instrument.Output.Length;
                instrument.Type("exit\r");
                // The exit leaves the program waiting for SIGTERM, and the button monitor must
                // have stopped before that message.
                var waiting = instrument.WaitFor("Waiting for Unix Signal: SIGTERM", 30000, from);
                Assert.True(instrument.Output.IndexOf("Button Monitor stopped.", from) < waiting);
                instrument.Terminate();
                // After the signal the program reports that it has exited, searched for only after
                // the SIGTERM message.
                instrument.WaitFor("--- Hyperion Application Exited ---", 5000, waiting);
            }
            // Started on the first instrument's flash, so only what that instrument stored can
            // show up.
            using (StartInstrument(flash))
            {
                Assert.Contains("Saved Name", Ok(User, "#GetInstrumentName"));
                Assert.Contains("STATIC", Ok(Development, "#GetNetworkIpMode"));
                Assert.Contains("IP Address: 10.9.8.7", Ok(Development, "#GetActiveNetworkSettings"));
                Assert.Contains("'127.0.0.1'", Ok(User, "#GetNtpServer"));
                Assert.Equal("key", Ok(Development, "#GetSshPublicKeyNames"));
                // These are the peak offsets set for channel 1 before the restart.
                Assert.Contains("(5000, 100)", Ok(User, "#GetPeakOffsets", "1"));
                Assert.Contains("is 500", Ok(Development, "#GetBoxcarFilterLength", "1"));
                Assert.Equal("acc", Ok(User, "#GetSensorNames"));
                Assert.Contains("1520.500", Ok(User, "#GetUserWavelengthStart"));
                Assert.Contains("500 Hz", Ok(User, "#GetLaserScanSpeed"));

                // The startup layout: 8 DUT channels of 128 peaks, channel delays and the OEM port.
                Assert.Contains("CaliberF, Oem", Ok(User, "#GetEnabledFeatures"));
                Assert.Equal(8, BitConverter.ToInt32(Send(User, "#GetDutChannelCount").Content, 0));
                Assert.Contains("128", Ok(User, "#GetMaximumPeakCountPerDutChannel"));
                // Channel 8 is the last of the 8 DUT channels, so 9 is refused.
                Ok(Development, "#GetPeakOffsets", "8");
                Refused(Development, "#GetPeakOffsets", "9");
                Ok(User, "#SetChannelDelay", "1 100");
                Assert.Contains("is 100", Ok(User, "#GetChannelDelay", "1"));
                // A user delay of 100 shows as 32 in the hardware.
                Assert.Contains("is 32", Ok(Development, "#GetHardwareChannelDelay", "1"));
                Refused(User, "#SetChannelDelay", "9 100");
                Ok(Oem, "#SetOemSerialNumber", "OEM007");
                Ok(Oem, "#SetOemModel", "X1");
                Ok(Oem, "#SaveOemSettings");
                // The saved OEM serial number is what the user port then reports as the serial
                // number.
                Assert.Contains("OEM007", Ok(User, "#GetSerialNumber"));
                Assert.Contains("X1", Ok(Oem, "#GetOemModel"));
            }
        }

        [Fact]
        public void TheFpgaImageStagedByAnUpdateIsAppliedAtStartThenTheHostReboots()
        {
            // The staged image must be gone from this folder after the update.
            var boot = BootDisk() + "/boot";
            // The image is staged on the boot partition with the host's own mount before the
            // program starts.
            Host.Run("mount", FileSystem.BootPartition + " " + FileSystem.BootPartitionMountPath);
            Directory.CreateDirectory(FileSystem.BootImagesDirectory);
            File.WriteAllBytes(FileSystem.BootImagesDirectory + "/hyperion.bit", FpgaImage(0x0C));
            Host.Run("umount", FileSystem.BootPartitionMountPath);
            // Removing the power record means any record read below was written by this run.
            File.Delete(Host.Path("power"));

            using (var instrument = new Program("005_LanraTixHyperionInstrument", "Hyperion.exe"))
            {
                // Waits until the program waits for SIGTERM, which comes after the update and the
                // reboot request.
                instrument.Start(0, "Waiting for Unix Signal: SIGTERM");
                Assert.Contains("Display: FPGA Update | 100%", instrument.Output);
                Assert.Contains("Display: Rebooting", instrument.Output);
                Assert.Equal("reboot", Host.PowerRecord(5000));
                Assert.False(File.Exists(boot + "/hyperion.bit"));
                // The staged image ends up in flash at sector 0x40, byte for byte.
                Assert.Equal(FpgaImage(0x0C), FlashAt(instrument.FlashFile, 0x40, FpgaImage(0x0C).Length));
            }
        }

        [Fact]
        public void TheShellForwardsWhatIsTypedToTheInstrument()
        {
            using (var shell = new Program("012_shell", "shell.exe"))
            {
                // The shell starts and shows its prompt with no instrument running.
                shell.Start(0, "hyperion> ");
                shell.Type("#GetSerialNumber\r");
                // With no instrument the command gets a 'did not answer' reply, and each wait
                // after it searches only the output that follows.
                var from = shell.WaitFor("The instrument did not answer");
                using (StartInstrument())
                {
                    shell.Type("#GetSerialNumber\r");
                    from = shell.WaitFor("The instrument serial number is XXXXXX.", 10000, from);
                    shell.Type("#GetLaserScanSpeed\r");
                    from = shell.WaitFor("The current scan speed is", 10000, from);
                    shell.Type("#Help\r");
                    from = shell.WaitFor("SYSTEM (", 10000, from);
                    shell.Type("#ReadRegister 1\r");
                    // Through the shell the register command is turned away as invalid.
                    shell.WaitFor("Invalid Command '#ReadRegister'", 10000, from);
                }
                shell.Terminate();
            }
        }
    }

    [Collection("Programs")]
    public class BackdoorTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts its own backdoor and
        /// Dispose stops it.
        /// </summary>
        private readonly Program _backdoor = new Program("002_LanraTixHyperionInstrument", "Backdoor.exe");

        public BackdoorTests()
        {
            _backdoor.Start(Backdoor, "Open for business");
        }

        public void Dispose()
        {
            _backdoor.Terminate();
            // Waits for the backdoor to report its exit before the next test starts another one.
            _backdoor.WaitFor("Backdoor Exit", 5000);
        }

        private static byte[] Archive(string file, string text)
        {
            // A new folder for each call keeps archives from different calls apart.
            var directory = Host.Path(Guid.NewGuid().ToString());
            // Each archive holds an extlinux folder beside the one file.
            Directory.CreateDirectory(directory + "/extlinux");
            File.WriteAllText(Path.Combine(directory, file), text);
            // Packs the folder's contents at the archive root, gzip-compressed.
            Host.Run("/bin/tar", "-czf " + directory + ".tar.gz -C " + directory + " .");
            return File.ReadAllBytes(directory + ".tar.gz");
        }

        [Fact]
        public void TheSystemIsUpdatedFromAnArchive()
        {
            Assert.Contains("#UpdateSystem", Ok(Backdoor, "#Help"));
            var archive = Archive("vmlinuz", "kernel 2");
            Assert.Equal(CommandStatus.Success, Send(Backdoor, "#UpdateSystem", archive).Status);
            var disk = ProgramTests.BootDisk();
            Assert.Equal("kernel 2", File.ReadAllText(disk + "/boot/vmlinuz"));
            // The archive itself is kept under updates.
            Assert.Equal(archive, File.ReadAllBytes(disk + "/updates/archive.tar.gz"));
            // Half an archive is refused, and the installed kernel is left as it was.
            Assert.Equal(CommandStatus.Failure, Send(Backdoor, "#UpdateSystem", archive.Take(archive.Length / 2).ToArray()).Status);
            Assert.Equal("kernel 2", File.ReadAllText(disk + "/boot/vmlinuz"));
        }

        [Fact]
        public void TheFirmwareIsInstalledOnTheInternalDrive()
        {
            var disk = ProgramTests.BootDisk();
            Host.Run("mount", FileSystem.UsbPartition + " " + FileSystem.UsbPartitionMountPath);
            // Puts a kernel and a 440-byte boot record on the USB partition for the install to
            // copy.
            Directory.CreateDirectory("/usb/boot");
            File.WriteAllText("/usb/boot/vmlinuz", "usb kernel");
            File.WriteAllBytes("/usb/mbr.bin", Enumerable.Range(0, 440).Select(i => (byte)i).ToArray());
            Host.Run("umount", FileSystem.UsbPartitionMountPath);
            Assert.Contains("installed on the internal drive", Ok(Backdoor, "#InstallOnInternalSsdDrive"));
            Assert.Equal("usb kernel", File.ReadAllText(disk + "/boot/vmlinuz"));
            Assert.True(File.Exists(disk + "/boot/extlinux/ldlinux.sys"));
            Assert.Equal("hyperion", File.ReadAllText(disk + ".label").Trim());
            // The first 440 bytes of the boot device image, the boot code area of an MBR, come
            // from mbr.bin.
            Assert.Equal(Enumerable.Range(0, 440).Select(i => (byte)i), File.ReadAllBytes(Host.Path("disks/" + Path.GetFileName(FileSystem.BootDevice) + ".img")).Take(440));
        }

        [Fact]
        public void TheFpgaImageIsWrittenToFlash()
        {
            // Sector 0x40 with validation on is accepted, and 0x41 is refused.
            Ok(Backdoor, "#ConfigureFpgaUpdate", "0x40 1");
            Refused(Backdoor, "#ConfigureFpgaUpdate", "0x41 1");
            // The same layout as FpgaImage, with 0xFF padding, the sync pattern, 100000 zero bytes
            // and a trailer, for 100016 bytes.
            var image = Enumerable.Repeat((byte)0xFF, 8).Concat(new byte[] { 0xAA, 0x99, 0x55, 0x66 }).Concat(new byte[100000]).Concat(new byte[] { 0x0C, 0, 0, 0 }).ToArray();
            Assert.Equal(CommandStatus.Success, Send(Backdoor, "#UpdateFpga", image).Status);
            // The update runs after the reply, and its progress must reach 100 within 30 s.
            Assert.True(SpinWait.SpinUntil(() => Send(Backdoor, "#GetFpgaUpdateProgress").Content[0] == 100, 30000));
            Assert.Contains("100% Complete", Ok(Backdoor, "#GetSystemUpdateProgress"));
            Assert.Equal(image, File.ReadAllBytes(_backdoor.FlashFile).Skip(0x40 * 65536).Take(image.Length));
            // 1000 zero bytes have no sync pattern, so validation refuses them.
            Assert.Equal(CommandStatus.Failure, Send(Backdoor, "#UpdateFpga", new byte[1000]).Status);
            // Without validation a bit file with no sync pattern is written as it is.
            Ok(Backdoor, "#ConfigureFpgaUpdate", "0x40 0");
            var asItIs = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(CommandStatus.Success, Send(Backdoor, "#UpdateFpga", asItIs).Status);
            // Polls the flash every 200 ms until it matches, failing once 30 s have passed.
            for (var deadline = DateTime.Now.AddSeconds(30); !ProgramTests.FlashAt(_backdoor.FlashFile, 0x40, asItIs.Length).SequenceEqual(asItIs); Thread.Sleep(200))
                Assert.True(DateTime.Now < deadline);
        }

        [Fact]
        public void RebootRebootsTheHostAfterTheReply()
        {
            File.Delete(Host.Path("power"));
            // The reply comes before the reboot, so no power record exists yet.
            Assert.Contains("Rebooting will begin in 2 seconds.", Ok(Backdoor, "#Reboot"));
            Assert.False(File.Exists(Host.Path("power")));
            // The reboot must be recorded within 10 s.
            Assert.Equal("reboot", Host.PowerRecord(10000));
        }
    }
}
