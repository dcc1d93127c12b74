/*
 * Drives sensor commands against the shared instrument and checks the results, after feeding it a
 * synthetic peak pattern. One test builds its own sensor data pipeline on a fresh device to check
 * that it stops cleanly.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Sensing;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    [Collection("Instrument")]
    public class SensorTests
    {
        /// <summary>
        /// A Fabry-Perot comb of eleven peaks on RAM channel 2, in the 1550 nm band of the sensors.
        /// </summary>
        private static void WriteComb()
        {
            // The peaks are spaced 150 apart plus a small quadratic term: k=0 gives 11800, k=10
            // gives 11800+1500+30=13330.
            DataPathTests.WritePattern(2, Enumerable.Range(0, 11).Select(k => 11800 + 150.0 * k + 0.3 * k * k).ToArray());
        }

        [Fact]
        public void SensorsAreAddedReadExportedSavedAndRemoved()
        {
            WriteComb();
            Assert.Contains("successfully created", Ok(User, "#AddSensor", "accA os7510 2 10.5 1550 25"));
            Ok(User, "#AddSensor", "accB os7520 6 3 1550 25 true 400 1000");
            Assert.Equal("accA accB", Ok(User, "#GetSensorNames"));
            Thread.Sleep(300);
            // The name differs in case from "accA" and is still found.
            var value = BitConverter.ToDouble(Send(User, "#GetSensorValueByName", "ACCA").Content, 0);
            Assert.InRange(value, -1, 1);
            var export = Send(User, "#ExportSensors");
            Assert.Contains("Model: os7520", export.Message);
            // The count at byte offset 2 of the export is expected to match the two sensors just
            // added.
            Assert.Equal(2, BitConverter.ToUInt16(export.Content, 2));
            Ok(User, "#SaveSensors");
            // In turn, these are refused: a duplicate name, an unknown model, channel 17 (past the
            // 16 channels) and a non-numeric argument.
            Refused(User, "#AddSensor", "accA os7510 2 1 1550 25");
            Refused(User, "#AddSensor", "bad os9999 2 1 1550 25");
            Refused(User, "#AddSensor", "bad os7510 17 1 1550 25");
            Refused(User, "#AddSensor", "bad os7510 2 1 abc 25");
            Refused(User, "#GetSensorValueByName", "nope");
            Ok(User, "#RemoveSensor", "accB");
            Ok(User, "#RemoveSensor", "accA");
            // Both sensors are removed so later tests on the same instrument start with none.
            Assert.Equal("", Ok(User, "#GetSensorNames"));
        }

        [Fact]
        public void TheSensorValuesStopWhileNoRawPeaksArrive()
        {
            // A device with its own empty flash, separate from the running instrument.
            var device = Host.NewDevice();
            var raw = new RawPeakDataController(device, 16, 256);
            var sensorData = new SensorDataController(new SensorController(), new SensorDataConverter(Host.NewDetectionController(device, raw), raw), raw);
            sensorData.Start();
            Thread.Sleep(300);
            // Stop runs on another task so the test fails after 5 s instead of hanging if it
            // blocks.
            Assert.True(Task.Run(() => sensorData.Stop()).Wait(5000));
        }

        [Fact]
        public void SensorValuesStreamOverTcp()
        {
            WriteComb();
            Ok(User, "#AddSensor", "accC os7510 2 1 1550 25");
            try
            {
                var frame = DataPathTests.Frames(51974, 3).Last();
                Assert.Equal(32, BitConverter.ToUInt16(frame, 0));
                Assert.Equal(1, BitConverter.ToUInt16(frame, 24));
                Assert.InRange(BitConverter.ToDouble(frame, 32), -1, 1);
            }
            finally
            {
                // Removal runs even if an assertion fails, so the shared instrument keeps no stray
                // sensor.
                Ok(User, "#RemoveSensor", "accC");
            }
        }
    }
}
