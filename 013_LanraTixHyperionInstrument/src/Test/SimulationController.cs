/*
 * Reads and writes four channel regions of test-pattern RAM through two registers. The address
 * register is loaded before each single sample access, and the data register then carries the
 * sample. Both methods check for channel 1 to 4, map the channel to a start address and step
 * through the samples one at a time.
 */
using System;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Test
{
    /// <summary>
    /// Reads and writes the test pattern RAM of the device.
    /// </summary>
    public class SimulationController
    {
        private const UInt16 _amplitudesPerChannel = 20000;
        /// <summary>
        /// Each channel occupies a block of 32768 samples, of which only the first 20000 are used,
        /// so channel 3 starts at 2 × 32768 = 65536.
        /// </summary>
        private const UInt16 _amplitudesPerRamBlock = 1024 * 32;

        private IDeviceDriver _deviceAccess;

        public SimulationController(IDeviceDriver deviceAccess)
        {
            _deviceAccess = deviceAccess;
        }

        internal void WriteTestPattern(int channelNumber, UInt16[] amplitudes)
        {
            if (channelNumber < 1 || channelNumber > 4)
                throw new ArgumentException("Valid channelNumber numbers are 1, 2, 3, 4.");

            // Exactly 20000 amplitudes are required, and nothing is written when the count
            // differs.
            if (amplitudes.Length != _amplitudesPerChannel)
                throw new ArgumentException(String.Format("Invalid number of samples. {0} samples are required.", _amplitudesPerChannel));

            uint ramAddress = (uint)((channelNumber - 1) * _amplitudesPerRamBlock);

            // Each sample is written by first loading the RAM address register and then the
            // data register, so this order must be kept.
            for (uint i = 0; i < _amplitudesPerChannel; i++)
            {
                _deviceAccess.WriteRegister(RegisterAddress.TestPatternRamAddress, ramAddress + i);
                _deviceAccess.WriteRegister(RegisterAddress.TestPatternRamData, amplitudes[i]);
            }
        }

        internal UInt16[] ReadTestPattern(int channelNumber)
        {
            if (channelNumber < 1 || channelNumber > 4)
                throw new ArgumentException("Valid channelNumber numbers are 1, 2, 3, 4.");

            uint ramAddress = (uint)((channelNumber - 1) * _amplitudesPerRamBlock);

            UInt16[] data = new UInt16[_amplitudesPerChannel];

            for (uint i = 0; i < _amplitudesPerChannel; i++)
            {
                _deviceAccess.WriteRegister(RegisterAddress.TestPatternRamAddress, ramAddress + i);
                // The read passes true as the second argument and keeps only the low 16 bits of
                // the register value.
                data[i] = (UInt16)(_deviceAccess.ReadRegister(RegisterAddress.TestPatternRamData, true) & 0x00FFFF);
            }

            return data;
        }
    }
}
