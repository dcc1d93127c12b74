/*
 * Checks detection settings per DUT channel over the development port. Values read back through
 * their get commands and land in the matching hardware registers, and out-of-range input is
 * refused. Further tests cover per-channel peak offset lists, the startup peak-count maximum, and
 * detection presets that are added, updated, applied to channels and removed. The manual values
 * are overwritten at the end by applying preset 128, which other tests in the collection expect.
 */
using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Device;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    [Collection("Instrument")]
    public class DetectionTests
    {
        [Fact]
        public void DetectionParametersAreSetPerDutChannelOnTheirHardwareChannel()
        {
            Ok(Development, "#SetBoxcarFilterLength", "1 500");
            Assert.Contains("is 500", Ok(Development, "#GetBoxcarFilterLength", "1"));
            // DUT channel 1 is hardware channel 4, behind the four reference channels.
            var counts = BitConverter.ToInt32(Send(Development, "#GetHardwareBoxcarFilterLength", "1").Content, 0);
            // The hardware length for DUT channel 1 must equal what register 0x104 holds. Channel
            // 2 is still on a shorter length because only channel 1 was changed.
            Assert.Equal(counts, (int)BitConverter.ToUInt32(Send(Development, "#ReadRegister", "0x104").Content, 0));
            Assert.True(counts > BitConverter.ToInt32(Send(Development, "#GetHardwareBoxcarFilterLength", "2").Content, 0));
            Ok(Development, "#SetDifferenceFilterLength", "1 300");
            Ok(Development, "#SetLockoutPeriod", "1 100");
            Ok(Development, "#SetNTVPeriod", "1 9000");
            Ok(Development, "#SetThresholdLevel", "1 -500");
            // Mode 0 reads back as Valley, and mode 2 is refused below.
            Ok(Development, "#SetDetectionMode", "1 0");
            Ok(Development, "#SetBaseInternalCountCorrection", "1 0.5");
            Assert.Contains("is 300", Ok(Development, "#GetDifferenceFilterLength", "1"));
            Assert.Contains("is 100", Ok(Development, "#GetLockoutPeriod", "1"));
            Assert.Contains("is 9000", Ok(Development, "#GetNTVPeriod", "1"));
            Assert.Contains("is -500", Ok(Development, "#GetThresholdLevel", "1"));
            Assert.Contains("is Valley", Ok(Development, "#GetDetectionMode", "1"));
            Assert.Contains("is 0.5", Ok(Development, "#GetBaseInternalCountCorrection", "1"));
            // At 1000 Hz a scan of 20000 samples: 0.5 * 1000 * 20000 / 32768 counts.
            Assert.Equal(305.18, BitConverter.ToDouble(Send(Development, "#GetActiveInternalCountCorrection", "1").Content, 0), 2);
            // The negative threshold of -500 stays negative in hardware form.
            Assert.True(BitConverter.ToInt32(Send(Development, "#GetHardwareThresholdLevel", "1").Content, 0) < 0);
            Refused(Development, "#SetBoxcarFilterLength", "1 5000");
            Refused(Development, "#SetThresholdLevel", "1 99999999");
            Refused(Development, "#SetBaseInternalCountCorrection", "1 101");
            Refused(Development, "#SetDetectionMode", "1 2");
            // Channel 17 is refused; the tests address DUT channels 1 to 16.
            Refused(Development, "#SetBoxcarFilterLength", "17 500");
            Ok(Development, "#SetChannelDetectionSettingId", "1 128");
        }

        [Fact]
        public void PeakOffsetsAreCountAndDelayPairsPerChannel()
        {
            // The arguments are the channel, the pair count, then that many (count, delay) pairs.
            // Content holds a 16-bit pair count, then per pair a 32-bit delay (byte 2) and a
            // 16-bit count (byte 6).
            Ok(Development, "#SetPeakOffsets", "1 2 5000 100 15000 200");
            var get = Send(Development, "#GetPeakOffsets", "1");
            Assert.Contains("(5000, 100)  (15000, 200)", get.Message);
            Assert.Equal(2, BitConverter.ToUInt16(get.Content, 0));
            Assert.Equal(100u, BitConverter.ToUInt32(get.Content, 2));
            Assert.Equal(5000, BitConverter.ToUInt16(get.Content, 6));
            // A pair count of 2 with only one pair given is refused.
            Refused(Development, "#SetPeakOffsets", "1 2 5000 100");
            Refused(Development, "#SetPeakOffsets", "17 1 5000 100");
            Ok(Development, "#ClearPeakOffsets", "1");
            Assert.Contains("0 peak offsets", Ok(Development, "#GetPeakOffsets", "1"));
            Ok(Development, "#SetPeakOffsets", "2 1 5000 100");
            Ok(Development, "#ClearAllPeakOffsets");
            Assert.Contains("0 peak offsets", Ok(Development, "#GetPeakOffsets", "2"));
        }

        [Fact]
        public void PeakCountLimitsAreTheStartupMaximum()
        {
            Assert.Equal(256, BitConverter.ToInt32(Send(User, "#GetMaximumPeakCountPerDutChannel").Content, 0));
            Assert.Contains("256", Ok(User, "#GetDutPeakCountMaximum"));
        }

        [Fact]
        public void DetectionSettingPresetsAreAddedUpdatedAppliedAndRemoved()
        {
            // The arguments are the ID, a quoted name, a quoted description and six numbers, the
            // first of which is the boxcar length.
            Ok(Development, "#AddDetectionSetting", "7 'My Setting' 'For a test' 300 300 0 9000 500 1");
            Assert.Contains("Name: My Setting", Ok(Development, "#GetDetectionSetting", "7"));
            Ok(Development, "#SetChannelDetectionSettingId", "2 7");
            Assert.Contains("is 300", Ok(Development, "#GetBoxcarFilterLength", "2"));
            // Updating preset 7 changes channel 2's boxcar to 400 without reapplying it, so a
            // channel follows its preset's current values.
            Ok(Development, "#UpdateDetectionSetting", "7 'My Setting' 'For a test' 400 400 0 9000 500 1");
            Assert.Contains("is 400", Ok(Development, "#GetBoxcarFilterLength", "2"));
            Assert.Contains(" 2 -   7 - My Setting (User)", Ok(Development, "#GetAllChannelDetectionSettingIds"));
            // Removal is refused while channel 2 still uses preset 7, and succeeds once channel 2
            // is moved back to 128.
            Refused(Development, "#RemoveDetectionSetting", "7");
            Ok(Development, "#SetChannelDetectionSettingId", "2 128");
            Assert.Contains("is 250", Ok(Development, "#GetBoxcarFilterLength", "2"));
            Ok(Development, "#RemoveDetectionSetting", "7");
            Refused(Development, "#AddDetectionSetting", "200 'x' 'y' 300 300 0 9000 500 1");
            Assert.Contains("ID: 204", Ok(Development, "#GetAvailableDetectionSettings"));
            // Setting a channel's preset leaves the defaults that a reset applies as they are.
            var device = Host.NewDevice();
            // This controller works on a separate device, so the shared instrument is untouched.
            // The static default for channel 2 must still be 128 after its preset is set to 129.
            new DetectionSettingController(Host.NewDetectionController(device, new RawPeakDataController(device, 16, 256))).SetDutChannelDetectionSettingId(2, 129, false);
            Assert.Equal(128, DetectionSettingController.DutChannelDetectionSettingsDefault[2]);
        }
    }
}
