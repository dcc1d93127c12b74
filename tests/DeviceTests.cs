/*
 * Exercises the device layer in two ways: directly, by building controllers over devices that Host
 * creates, and through the instrument's command ports with the Program helpers Ok, Send and
 * Refused. The direct tests share one flash file between two devices to show that sector writes
 * persist, and block a button wait on another thread to show that a cancel command frees it. The
 * command tests share one running instrument in the Instrument collection, so xUnit runs them one
 * at a time, and some of them leave registers or settings at known values for the tests that come
 * after.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Device;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void FlashSectorsWrittenAreReadBackAfterARestart()
        {
            // Both controllers below open their own device over this one file, so the read-back
            // goes through a second device built on the same flash.
            var file = Host.NewFlashFile();
            // Byte i is i * 7 cut to 8 bits, e.g. i = 40 gives 280, stored as 24.
            var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            new N25Q128FlashController(Host.NewDevice(file)).WriteSector(140, data, 0, data.Length, true);
            var sector = new N25Q128FlashController(Host.NewDevice(file)).ReadSector(140);
            // Only the first 1000 bytes of the sector are compared with what was written.
            Assert.Equal(data, sector.Take(1000));
        }

        [Fact]
        public void CancelPendingReadsWakesTheButtonWait()
        {
            var device = Host.NewDevice();
            // The wait runs on a pool thread because it blocks until a release or a cancel.
            var press = Task.Run(() => device.GetNextButtonRelease());
            // Still blocked after 200 ms shows that no release was pending before the cancel.
            Assert.False(press.Wait(200));
            // The command is found by name among the register command provider's commands and run
            // with no input.
            new RegisterCommandProvider(device).Commands.Single(c => c.Name == "#CancelPendingReads").Execute(null);
            Assert.True(press.Wait(2000));
            // The cancelled wait ends with 0 as its result.
            Assert.Equal(0, press.Result);
        }
    }

    [Collection("Instrument")]
    public class DeviceCommandTests
    {
        [Fact]
        public void RegistersReadBackWhatWasWritten()
        {
            // Writes two address and value pairs in one command.
            Ok(Development, "#WriteRegister", "0x300 0x1234 0x301 7");
            // 0x1234 is 4660, and the reply gives the value both in decimal and as eight hex
            // digits.
            Assert.Contains("Value 4660 (0x00001234)", Ok(Development, "#ReadRegister", "0x300"));
            // The reply content holds the register as four bytes, read back here with
            // BitConverter.
            Assert.Equal(7u, BitConverter.ToUInt32(Send(Development, "#ReadRegister", "0x301").Content, 0));
            // A read with no address and a write whose value is not hex are both refused.
            Refused(Development, "#ReadRegister");
            Refused(Development, "#WriteRegister", "0x300 nothex");
        }

        [Fact]
        public void TheTestPatternRamReturnsWhatWasWritten()
        {
            // 20000 samples of 16 bits fill 40000 bytes, copied in after the leading byte.
            var samples = Enumerable.Range(0, 20000).Select(i => (ushort)(i * 3)).ToArray();
            var content = new byte[40001];
            // The leading byte is a selector, which the read below repeats.
            content[0] = 3;
            Buffer.BlockCopy(samples, 0, content, 1, 40000);
            Assert.Equal(CommandStatus.Success, Send(Development, "#WriteRam", content).Status);
            var read = Send(Development, "#ReadRam", new byte[] { 3 });
            // The read returns the samples without the selector byte.
            Assert.Equal(content.Skip(1), read.Content);
            content[0] = 5;
            // The same samples with selector 5 are refused.
            Assert.Equal(CommandStatus.Failure, Send(Development, "#WriteRam", content).Status);
            // A selector followed by only two bytes of data is refused too.
            Assert.Equal(CommandStatus.Failure, Send(Development, "#WriteRam", new byte[] { 2, 1, 0 }).Status);
        }

        [Fact]
        public void VersionsAreThoseOfTheCardDriverAndProgram()
        {
            Assert.Contains("FPGA Version: 11.0.0.0", Ok(Development, "#GetFpgaVersion"));
            Assert.Contains("Firmware Version: 1.0.0.0", Ok(Development, "#GetFirmwareVersion"));
            Assert.Contains("Device Driver Version: 1.0.0.0", Ok(Development, "#GetDriverVersion"));
            // The user port gets the FPGA version but not the driver's.
            Assert.Contains("FPGA Version", Ok(User, "#GetFpgaVersion"));
            Refused(User, "#GetDriverVersion");
        }

        [Fact]
        public void TemperaturesComeFromTheSensorRegister()
        {
            // Board temperature in the high half, FBG temperature in the low half, 1/32 C a step.
            Ok(Development, "#WriteRegister", "0x20 0x02803FE0");
            // The high half 0x0280 is 640 steps, and 640 / 32 = 20.00 C.
            Assert.Contains("The Board temperature is 20.00 C.", Ok(Development, "#GetBoardTemperature"));
            // -1.00 C is -32 steps, which the low half 0x3FE0 gives when read as a 14-bit signed
            // value: 16352 - 16384 = -32.
            Assert.Contains("The FBG temperature is -1.00 C.", Ok(Development, "#GetFbgTemperature"));
            // Leaves both halves at 0x0320, which is 800 steps or 25.00 C, for the tests that
            // share this instrument.
            Ok(Development, "#WriteRegister", "0x20 0x03200320");
        }

        [Fact]
        public void ConfigurationsAreSavedLoadedResetExportedAndImported()
        {
            Ok(Development, "#SetManufacturerModel", "SAVED");
            Ok(Development, "#SaveInstrumentSettings");
            Ok(Development, "#SetManufacturerModel", "CHANGED");
            Ok(Development, "#LoadInstrumentSettings");
            Assert.Contains("SAVED", Ok(Development, "#GetManufacturerModel"));
            // Reset goes back to the default model rather than to the saved one.
            Ok(Development, "#ResetInstrumentSettings");
            Assert.Contains("SI255", Ok(Development, "#GetManufacturerModel"));

            Ok(Development, "#SetManufacturerSerialNumber", "SIA001");
            // The export's message lists the settings, and its content is what import and restore
            // take back.
            var export = Send(Development, "#ExportInstrumentSettings");
            Assert.Contains("Serial", export.Message);
            Ok(Development, "#SetManufacturerSerialNumber", "SIA002");
            Assert.Equal(CommandStatus.Success, Send(Development, "#ImportInstrumentSettings", export.Content).Status);
            // Import leaves the manufacturer serial number at its current value, SIA002; the
            // restore below brings back the exported SIA001.
            Assert.Contains("SIA002", Ok(Development, "#GetManufacturerSerialNumber"));
            // The import set the laser's speed again; the restore waits until that is done.
            System.Threading.Thread.Sleep(5000);
            Assert.Equal(CommandStatus.Success, Send(Development, "#RestoreInstrumentSettings", export.Content).Status);
            Assert.Contains("SIA001", Ok(Development, "#GetManufacturerSerialNumber"));
            // Content that is not exported settings is refused.
            Assert.Equal(CommandStatus.Failure, Send(Development, "#ImportInstrumentSettings", Encoding.ASCII.GetBytes("not settings")).Status);
            // Pauses again, as after the import, before the shared instrument goes on to the next
            // test.
            System.Threading.Thread.Sleep(5000);
        }
    }
}
