/*
 * Checks that stored configuration settings whose bytes cannot fill their type fall back to the
 * caller's defaults, and that a setting name's length must fit in one byte.
 */
using System;
using LanraTix.Hyperion.Extensions.Configuration;
using LanraTix.Hyperion.Instrument.Configuration;
using Xunit;

namespace LanraTix.Hyperion.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void StoredValuesThatDoNotFillTheirTypeTakeTheirDefaults()
        {
            var configuration = new InstrumentConfiguration(ConfigurationType.Internal);
            // One byte cannot fill a 4-byte `int`, so the callback receives the default 7.
            configuration.SetInstrumentSetting("Single", new byte[] { 5 });
            // Two ints need 8 bytes but only 6 are stored. The whole default array `{7, 8}` is
            // applied, not just the missing element, so the stored leading 1 is ignored.
            configuration.SetInstrumentSetting("Array", new byte[] { 1, 0, 0, 0, 2, 0 });
            var single = 0;
            ConfigurationManager.UpdateFromConfiguration<int>(configuration, "Single", value => single = value, 7);
            Assert.Equal(7, single);
            var array = new int[2];
            ConfigurationManager.UpdateFromConfiguration<int>(configuration, "Array", (index, value) => array[index] = value, 2, new[] { 7, 8 });
            Assert.Equal(new[] { 7, 8 }, array);
            // Ten bytes give two whole ints (1 and 2), and the trailing two bytes are dropped.
            Assert.Equal(new[] { 1, 2 }, new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, 9, 9 }.AsConfigurationArray<int>());
        }

        [Fact]
        public void SettingNamesFitTheirLengthByte()
        {
            var configuration = new InstrumentConfiguration(ConfigurationType.Sensor);
            // A 255-character name survives a `FlattenToBytes` and `CreateFromBytes` round trip,
            // while 256 characters throws.
            configuration.SetInstrumentSetting(new string('a', 255), new byte[] { 1 });
            Assert.Equal(new byte[] { 1 }, InstrumentConfiguration.CreateFromBytes(configuration.FlattenToBytes()).GetInstrumentSetting(new string('a', 255)));
            Assert.Throws<ArgumentOutOfRangeException>(() => configuration.SetInstrumentSetting(new string('a', 256), new byte[] { 1 }));
        }
    }
}
