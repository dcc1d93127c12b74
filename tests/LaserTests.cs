/*
 * Checks laser scanning, laser control values, calibration values and LCD settings through the
 * user and development ports of the shared running instrument. The scan speed is checked three
 * ways: the speed reported, the sample count written to the card, and how fast the raw peak
 * counter rises. A race between two clients shows that only one of two speed changes asked for at
 * once succeeds. Values that other tests depend on, namely the scan speed, the AFPI peak register
 * and the reference FSR, are set back before the test that changed them ends.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Commanding;
using Command = LanraTix.Hyperion.Communication.Command;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    [Collection("Instrument")]
    public class LaserTests
    {
        [Fact]
        public void TheLaserSweepsAtTheSpeedSetAndIsReady()
        {
            // The first content byte is 1 while the laser is ready.
            Assert.Equal(1, Send(User, "#IsReady").Content[0]);
            Assert.Contains("1000 Hz", Ok(User, "#GetLaserScanSpeed"));
            Assert.Contains("1 2 4 8 10 16 32 64 100 101 250 500 1000 2000 4000 5000", Ok(User, "#GetAvailableLaserScanSpeeds"));
            // 7 is not among the available speeds.
            Refused(User, "#SetLaserScanSpeed", "7");
            SetLaserScanSpeed(User, 100);
            Assert.Contains("100 Hz", Ok(User, "#GetLaserScanSpeed"));
            // 100 Hz sweeps 25000 samples, at 100 sweeps a second.
            Assert.Contains("25000", Ok(Development, "#ReadRegister", "0x43"));
            // Bytes 4 to 11 of the raw peaks reply hold a count that rises with each sweep.
            var first = BitConverter.ToUInt64(Send(Development, "#GetRawPeaks").Content, 4);
            Thread.Sleep(1000);
            // At 100 sweeps a second, one second adds about 100, and the range of 80 to 120 allows
            // for the timing of the two reads.
            Assert.InRange((long)(BitConverter.ToUInt64(Send(Development, "#GetRawPeaks").Content, 4) - first), 80, 120);
            SetLaserScanSpeed(User, 1000);
            Assert.Equal(1, Send(User, "#IsReady").Content[0]);
            // Of two changes asked for at once, one is refused while the other runs.
            var clients = new[] { new TcpClient("127.0.0.1", User), new TcpClient("127.0.0.1", User) };
            var changes = new[] { "500", "250" }.Select((speed, i) => Task.Run(() => Command.Execute(clients[i].GetStream(), CommandOptions.None, "#SetLaserScanSpeed", Encoding.ASCII.GetBytes(speed)))).ToArray();
            // Exactly one of the two changes succeeds, whichever one the instrument takes first.
            Assert.Single(changes, change => change.Result.Status == CommandStatus.Success);
            Array.ForEach(clients, client => client.Close());
            // Back to 1000 Hz for the other tests.
            SetLaserScanSpeed(User, 1000);
        }

        [Fact]
        public void LaserOutputControlAndStatisticsAreReadAndSet()
        {
            Ok(Development, "#SetScanBias", "1234");
            Assert.Contains("1234", Ok(Development, "#GetScanBias"));
            Ok(Development, "#SetSoaAmplitude", "40000");
            Assert.Contains("40000", Ok(Development, "#GetSoaAmplitude"));
            // Both is the default mode, and 5 is outside the accepted modes.
            Assert.Contains("Both", Ok(Development, "#GetLaserControlMode"));
            Refused(Development, "#SetLaserControlMode", "5");
            Ok(Development, "#SetPeaksLeft", "99");
            Assert.Contains("99", Ok(Development, "#GetPeaksLeft"));
            Assert.Contains("IsReady", Ok(Development, "#GetLaserControlStatus"));
            Assert.True(BitConverter.ToUInt64(Send(Development, "#GetReadyCount").Content, 0) > 0);
            // Each attempt count comes back as an eight-byte value.
            Assert.Equal(8, Send(Development, "#GetBiasReadyAttemptCount").Content.Length);
            Assert.Equal(8, Send(Development, "#GetScanReadyAttemptCount").Content.Length);
            // Two flags are set together, and a single value is refused.
            Ok(Development, "#SetLinearizeScanFrequencyEnabled", "1 1");
            Assert.Contains("enabled", Ok(Development, "#GetLinearizeScanFrequencyEnabled"));
            Ok(Development, "#SetLinearizeScanFrequencyEnabled", "0 0");
            Refused(Development, "#SetLinearizeScanFrequencyEnabled", "1");
            // With no AFPI peaks there is nothing to linearize, and linearization ends.
            var afpiPeaks = BitConverter.ToUInt32(Send(Development, "#ReadRegister", "0x188").Content, 0);
            Ok(Development, "#WriteRegister", "0x188 0");
            Ok(Development, "#SetLinearizeScanFrequencyEnabled", "1 0");
            // The first content byte drops to 0 once linearization has ended on its own.
            Assert.True(SpinWait.SpinUntil(() => Send(Development, "#GetLinearizeScanFrequencyEnabled").Content[0] == 0, 5000));
            Ok(Development, "#WriteRegister", "0x188 " + afpiPeaks);
        }

        [Fact]
        public void CalibrationValuesAreKeptInTheCard()
        {
            Ok(Development, "#SetAfpiReferenceFsrInGHz", "99.5");
            // 99.5 reads back as 99.49, so the value is kept at a coarser resolution than it was
            // given in.
            Assert.Contains("99.49", Ok(Development, "#GetAfpiReferenceFsrInGHz"));
            // 200 GHz is out of range.
            Refused(Development, "#SetAfpiReferenceFsrInGHz", "200");
            Ok(Development, "#SetAfpiReferenceFsrInGHz", "100");
            Ok(Development, "#SetGasCellCorrectionAlpha", "200");
            Assert.Contains("'200'", Ok(Development, "#GetGasCellCorrectionAlpha"));
            Ok(Development, "#SetCorrelatedNoiseCompensatedChannels", "0xFF");
            // The channel mask is shown as eight hex digits.
            Assert.Contains("0x000000FF", Ok(Development, "#GetCorrelatedNoiseCompensatedChannels"));
            Ok(Development, "#EnablePowerCalibration");
            // Enabling power calibration sets bit 0x1000 of register 0x80.
            Assert.Equal(0x1000u, BitConverter.ToUInt32(Send(Development, "#ReadRegister", "0x80").Content, 0) & 0x1000);
            Ok(Development, "#DisablePowerCalibration");
            Assert.Contains("-70 1024", Ok(User, "#GetPowerCalibrationInfo"));
        }

        [Fact]
        public void LcdBrightnessAndContrastAreKeptWithinTheirRanges()
        {
            Ok(Development, "#SetLcdBrightness", "5");
            Assert.Contains("5", Ok(Development, "#GetLcdBrightness"));
            // 9 is above the accepted brightness range.
            Refused(Development, "#SetLcdBrightness", "9");
            Ok(Development, "#SetLcdContrast", "30");
            Assert.Contains("30", Ok(Development, "#GetLcdContrast"));
            // 51 is above the accepted contrast range.
            Refused(Development, "#SetLcdContrast", "51");
        }
    }
}
