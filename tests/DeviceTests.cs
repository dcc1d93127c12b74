using System;
using System.IO;
using System.Linq;
using System.Text;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using Xunit;

namespace LanraTix.Hyperion.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void FlashSectorsWrittenAreReadBackAfterARestart()
        {
            var file = Path.GetTempFileName();
            File.Delete(file);
            Environment.SetEnvironmentVariable(LinuxDeviceDriver.FlashFileVariable, file);
            var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            new N25Q128FlashController(LinuxDeviceDriver.Create(true)).WriteSector(140, data, 0, data.Length, true);
            var sector = new N25Q128FlashController(LinuxDeviceDriver.Create(true)).ReadSector(140);
            Assert.Equal(data, sector.Take(1000));
        }
    }
}
