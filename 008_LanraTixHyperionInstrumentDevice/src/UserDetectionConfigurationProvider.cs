/*
 * Saves and restores two detection settings of the detection controller in an instrument
 * configuration: a DUT delay in nanoseconds for each channel, and the peak offsets for each
 * channel packed into a versioned binary block. GetConfiguration reads the controller and writes
 * both entries. SetConfiguration reads the entries back and pushes them into the controller,
 * passing the peak offsets through LoadPeakOffsetsFromConfigurationBytes. The peak offset block
 * starts with a 2-byte version. Then, for each user DUT channel in order, it holds a 2-byte offset
 * count, that many 4-byte delays and that many 8-byte boundary values.
 */
using System;
using System.Text;
using LanraTix.Hyperion.Instrument.Configuration;
using LanraTix.Hyperion.Instrument.Commanding;


namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Provides public readable/settable variables related to detection settings (DUT channel delays and peak offsets).
    /// </summary>
    public class UserDetectionConfigurationProvider : IConfigurationProvider
    {
        private readonly string _DutChannelDelayKey = "DutChannelDelayInNanoseconds";
        private readonly string _DutChannelPeakOffsetsKey = "DutChannelPeakOffsets";
        /// <summary>
        /// This value is stored at the head of the peak offset block, and a block with any other
        /// version is not loaded.
        /// </summary>
        private const UInt16 _PeakOffsetConfigurationVersion = 1;
        private const int _PeakOffsetConfigurationVersionSizeInBytes = sizeof(UInt16);
        private const int _PeakOffsetCountSizeInBytes = sizeof(UInt16);
        private const int _PeakOffsetDelaySizeInBytes = sizeof(UInt32);
        private const int _PeakOffsetBoundarySizeInBytes = sizeof(Double);

        private DetectionController _detectionController;

        public UserDetectionConfigurationProvider(DetectionController detectionController)
        {
            _detectionController = detectionController;
        }

        #region IConfigurationProvider Members

        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The delay entry holds one uint for each user DUT channel, in both byte and text
            // form, and both are built from GetDutChannelDelayInNanoseconds.
            configuration.SetInstrumentSetting(_DutChannelDelayKey, ConfigurationManager.ConvertToConfigurationBytes<uint>(dutChannelIndex=>_detectionController.GetDutChannelDelayInNanoseconds(dutChannelIndex), _detectionController.UserDutChannelCount, 0), ConfigurationManager.ConvertToConfigurationString<uint>(channelIndex => _detectionController.GetDutChannelDelayInNanoseconds(channelIndex), _detectionController.UserDutChannelCount, 0));
            // The text for this entry comes from ConvertPeakOffsetsToString, which returns null.
            configuration.SetInstrumentSetting(_DutChannelPeakOffsetsKey, ConvertPeakOffsetsToConfigurationBytes(), ConvertPeakOffsetsToString());
        }

        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            ConfigurationManager.UpdateFromConfiguration<uint>(configuration,_DutChannelDelayKey,(dutChannelIndex,value)=>_detectionController.SetDutChannelDelayInNanoseconds(dutChannelIndex,value),_detectionController.UserDutChannelCount,DetectionController.DutChannelDelayInNanoSecondsDefaults,0,1000*1000,0);
            ConfigurationManager.UpdateFromConfiguration(configuration, _DutChannelPeakOffsetsKey, value => LoadPeakOffsetsFromConfigurationBytes(value), null);
        }
        #endregion IConfigurationProvider Members

        private string ConvertPeakOffsetsToString()
        {
            return null;
        }

        /// <summary>
        /// Works in two passes. The first pass sizes the buffer from GetPeakOffsetCount. The second
        /// writes the data, taking block lengths from the arrays themselves, so the counts and the
        /// array lengths must agree for the buffer to be filled exactly. Example: two channels with
        /// 3 and 0 offsets give 2 + (2 + 3 × 12) + 2 = 42 bytes.
        /// </summary>
        private byte[] ConvertPeakOffsetsToConfigurationBytes()
        {
            int bufferOffset = 0;
            int bufferSize = _PeakOffsetConfigurationVersionSizeInBytes;
            for (int dutChannelIndex = 0; dutChannelIndex < _detectionController.UserDutChannelCount; dutChannelIndex++)
            {
                bufferSize += _PeakOffsetCountSizeInBytes + _detectionController.GetPeakOffsetCount(dutChannelIndex) * (_PeakOffsetDelaySizeInBytes + _PeakOffsetBoundarySizeInBytes);
            }
            byte[] buffer = new byte[bufferSize];
            Array.Copy(BitConverter.GetBytes(_PeakOffsetConfigurationVersion), 0, buffer, bufferOffset, _PeakOffsetConfigurationVersionSizeInBytes);
            bufferOffset += _PeakOffsetConfigurationVersionSizeInBytes;
            for (int dutChannelIndex = 0; dutChannelIndex < _detectionController.UserDutChannelCount; dutChannelIndex++)
            {
                uint[] delays;
                ushort[] boundaries;
                // Only the delays are taken from this call, and the returned boundaries are not
                // written. The count is cast to ushort, so it must be at most 65535.
                ushort peakOffsetCount = (ushort)_detectionController.GetPeakOffsetsInNanoseconds(dutChannelIndex, out delays, out boundaries);
                Array.Copy(BitConverter.GetBytes(peakOffsetCount), 0, buffer, bufferOffset, _PeakOffsetCountSizeInBytes);
                bufferOffset += _PeakOffsetCountSizeInBytes;

                Int32 blockSize = delays.Length * _PeakOffsetDelaySizeInBytes;
                // BlockCopy and BitConverter write values in the machine's byte order, and the
                // loader reads them back with the same calls.
                Buffer.BlockCopy(delays, 0, buffer, bufferOffset, blockSize);
                bufferOffset += blockSize;

                // A channel with no boundary array is written with an empty boundary block.
                double[] boundaryPercents = _detectionController.PeakOffsetBoundariesAsPercentOfFullScanAt1Hz[dutChannelIndex] ?? new double[0];
                blockSize = boundaryPercents.Length * _PeakOffsetBoundarySizeInBytes;
                Buffer.BlockCopy(boundaryPercents, 0, buffer, bufferOffset, blockSize);
                bufferOffset += blockSize;

            }
            return buffer;
        }

        /// <summary>
        /// Returns false for null or empty input, for an unknown version, or when reading fails. On
        /// success, every user DUT channel has been reinitialized.
        /// </summary>
        private bool LoadPeakOffsetsFromConfigurationBytes(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return false;
            }
            bool success = false;
            int bufferOffset = 0;
            try
            {
                ushort configurationVersion = BitConverter.ToUInt16(buffer, bufferOffset);
                bufferOffset += _PeakOffsetConfigurationVersionSizeInBytes;
                if (configurationVersion == _PeakOffsetConfigurationVersion)
                {
                    for (int dutChannelIndex = 0; dutChannelIndex < _detectionController.UserDutChannelCount; dutChannelIndex++)
                    {
                        uint[] delays;
                        double[] boundaries;
                        // Channels past the end of the data get empty offsets, so a block holding
                        // only the version clears every channel and still succeeds.
                        if (bufferOffset < buffer.Length)
                        {
                            ushort peakOffsetCount = BitConverter.ToUInt16(buffer, bufferOffset);
                            bufferOffset += _PeakOffsetCountSizeInBytes;

                            delays = new uint[peakOffsetCount];
                            boundaries = new double[peakOffsetCount];

                            int blockSize = peakOffsetCount * _PeakOffsetDelaySizeInBytes;
                            // A count larger than the remaining bytes makes BlockCopy throw. The
                            // catch below turns this into a false result, after earlier channels
                            // were already initialized.
                            Buffer.BlockCopy(buffer, bufferOffset, delays, 0, blockSize);
                            bufferOffset += blockSize;

                            blockSize = peakOffsetCount * _PeakOffsetBoundarySizeInBytes;
                            Buffer.BlockCopy(buffer, bufferOffset, boundaries, 0, blockSize);
                            bufferOffset += blockSize;
                        }
                        else
                        {
                            delays = new uint[0];
                            boundaries = new double[0];
                        }
                        _detectionController.InitializePeakOffsets(dutChannelIndex, delays, boundaries);
                    }
                    success = true;
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Load Peak Offset Configuration Failed: " + DortevikException.GetAllMessages(x));
            }
            return success;
        }
    }
}
