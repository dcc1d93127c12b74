/*
 * Moves calibration values between a CalibrationController and an InstrumentConfiguration in both
 * directions. GetConfiguration writes each setting under its key as bytes plus a readable form,
 * and SetConfiguration reads the same keys back through setters that write into the controller.
 * The AFPI, FBG and power-calibration values are written or read only when
 * includeUnitSpecificSettings is true; the gas-cell and correlated-noise settings are handled on
 * every call. The power calibration uses its own byte layout: a 4-byte version followed by one
 * record per channel. The writer and the loader must keep this layout in step.
 */
using System;
using System.Linq;
using System.Text;
using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class InternalCalibrationConfigurationProvider : IConfigurationProvider
    {
        #region Constants
        // AFPI FSR in GHz
        private const string _AfpiFsrKey = "AfpiFsr";

        // AFPI primary peak in THz, i.e. peak frequency
        private const string _AfpiPeakFrequencyKey = "AfpiPeakFrequency";

        // The calibration frequency of the FBG in THz
        private const string _FbgCalibrationFrequencyKey = "FbgCalibrationFrequency";

        // The temperature at which the calibration frequency was measured
        private const string _FbgCalibrationTemperatureKey = "FbgCalibrationTemperature";

        // The temperature coefficient of the FBG in THz/degC
        private const string _FbgTemperatureCoefficientKey = "FbgTemperatureCoefficient";

        // The mode of gas cell-based filtering done by the instrument
        private const string _GasCellCorrectionModeKey = "GasCellCorrectionMode";

        // The smoothing term for NTV and resonance filtering done by the instrument
        private const string _GasCellCorrectionAlphaKey = "GasCellCorrectionAlpha";

        // The returns error filter in use by the unit
        private const string _GasCellCorrectionMatchMaximumErrorKey = "GasCellCorrectionMatchMaximumError";

        // The channels to apply the correlated noise compensation to
        private const string _CorrelatedNoiseCompensatedChannelsKey = "CorrelatedNoiseCompensatedChannels";

        #region PowerCalibration
        // Power Calibration
        private const string _PowerCalibrationKey = "PowerCalibration";

        // The current version of the power calibration
        private const uint _PowerCalibrationVersion = 1;

        // The size of the NumberOfCalibrationPoints entry in the power calibration
        private const int _PowerCalibrationNumberOfPointsSizeInBytes = 4;

        // The size of the version field in the calibration
        private const int _PowerCalibrationVersionSizeInBytes = 4;

        // The size of the offset field in the calibration
        private const int _PowerCalibrationOffsetSizeInBytes = 4;

        // The size of the scale field in the calibration
        private const int _PowerCalibrationScaleSizeInBytes = 4;
        #endregion
        #endregion

        // Reference to the library in use
        private CalibrationController _calibrationController;

        #region Constructor
        public InternalCalibrationConfigurationProvider(CalibrationController calibrationController)
        {
            _calibrationController = calibrationController;
        }
        #endregion

        #region IConfigurationProvider Members
        /// <summary>
        /// Each setting is stored twice: as the bytes from BitConverter in machine byte order, and
        /// as a value or text for display. The gas-cell mode is written as one byte cast from the
        /// enum. The correlated-noise channel value is shown as eight lowercase hex digits, so
        /// 0xFFFF0 appears as "000ffff0".
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Without the flag, only the four settings after this block are written. Inside it,
            // the FbgCalibrationFrequency key receives the controller's frequency at zero degrees.
            // The power calibration is stored as the binary layout plus a per-channel text
            // listing.
            if (includeUnitSpecificSettings)
            {
				// AFPI FSR
                configuration.SetInstrumentSetting(_AfpiFsrKey, BitConverter.GetBytes(_calibrationController.AfpiFsrInGHz), _calibrationController.AfpiFsrInGHz);

                // AFPI Peak Frequency
                configuration.SetInstrumentSetting(_AfpiPeakFrequencyKey, BitConverter.GetBytes(_calibrationController.AfpiPrimePeakInTHz), _calibrationController.AfpiPrimePeakInTHz);

                // FBG Calibration Frequency
                configuration.SetInstrumentSetting(_FbgCalibrationFrequencyKey, BitConverter.GetBytes(_calibrationController.FbgFrequencyAtZeroDegreesInTHz), _calibrationController.FbgFrequencyAtZeroDegreesInTHz);

                // FBG Temperature Coefficient
                configuration.SetInstrumentSetting(_FbgTemperatureCoefficientKey, BitConverter.GetBytes(_calibrationController.FbgTemperatureCoefficientInTHzPerC), _calibrationController.FbgTemperatureCoefficientInTHzPerC);

                // Power Calibration
                configuration.SetInstrumentSetting(_PowerCalibrationKey, ConvertPowerCalibrationToConfigurationBytes(), ConvertPowerCalibrationToConfigurationString());
            }

            // Gas-Cell Correction mode
            configuration.SetInstrumentSetting(_GasCellCorrectionModeKey, new byte[] { (byte)_calibrationController.GasCellCorrectionMode }, _calibrationController.GasCellCorrectionMode);

            // Gas-Cell Correction alpha
            configuration.SetInstrumentSetting(_GasCellCorrectionAlphaKey, BitConverter.GetBytes(_calibrationController.GasCellCorrectionAlpha), _calibrationController.GasCellCorrectionAlpha);

            // Gas-Cell Correction maximum error
            configuration.SetInstrumentSetting(_GasCellCorrectionMatchMaximumErrorKey, BitConverter.GetBytes(_calibrationController.GasCellCorrectionMatchMaximumErrorInTHz), _calibrationController.GasCellCorrectionMatchMaximumErrorInTHz);

            // Correlated Noise Channels
            configuration.SetInstrumentSetting(_CorrelatedNoiseCompensatedChannelsKey, BitConverter.GetBytes(_calibrationController.CorrelatedNoiseCompensatedChannels), _calibrationController.CorrelatedNoiseCompensatedChannels.ToString("x8"));
        }

        /// <summary>
        /// Each lambda writes the value read for its key into the controller, and the numbers after
        /// it are passed to UpdateFromConfiguration as given, for instance 100.0, 95.0 and 105.0
        /// for the AFPI FSR. The gas-cell mode arrives as a byte and is cast back to the enum. The
        /// power-calibration key passes a null byte array, and its loader returns false on null or
        /// empty input without touching the controller.
        /// </summary>
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // AFPI FSR
            if (includeUnitSpecificSettings)
                configuration.UpdateFromConfiguration<double>(_AfpiFsrKey, value => _calibrationController.AfpiFsrInGHz = value, 100.0, 95.0, 105.0);

            // AFPI Peak Frequency
            if (includeUnitSpecificSettings)
                configuration.UpdateFromConfiguration<double>(_AfpiPeakFrequencyKey, value => _calibrationController.AfpiPrimePeakInTHz = value, 194.0, 176.0, 214.0);

            // FBG Calibration Frequency
            if (includeUnitSpecificSettings)
                configuration.UpdateFromConfiguration<double>(_FbgCalibrationFrequencyKey, value => _calibrationController.FbgFrequencyAtZeroDegreesInTHz = value, 194.0, 176.0, 214.0);

            // FBG Temperature Coefficient
            if (includeUnitSpecificSettings)
                configuration.UpdateFromConfiguration<double>(_FbgTemperatureCoefficientKey, value => _calibrationController.FbgTemperatureCoefficientInTHzPerC = value, 0.001293182, 0.0011, 0.0015);

            // Power Calibration
            if (includeUnitSpecificSettings)
                configuration.UpdateFromConfiguration(_PowerCalibrationKey, (byte[] value) => LoadPowerCalibrationFromConfigurationBytes(value), (byte[])null);

            // Gas-Cell Correction mode
            configuration.UpdateFromConfiguration<byte>(_GasCellCorrectionModeKey, value => _calibrationController.GasCellCorrectionMode = (GasCellCorrectionMode)value, (byte)0);

            // Gas-Cell Correction alpha
            configuration.UpdateFromConfiguration<uint>(_GasCellCorrectionAlphaKey, value => _calibrationController.GasCellCorrectionAlpha = value, 251u, 0u, 255u);

            // Gas-Cell Correction maximum error
            configuration.UpdateFromConfiguration<double>(_GasCellCorrectionMatchMaximumErrorKey, value => _calibrationController.GasCellCorrectionMatchMaximumErrorInTHz = value, 0.0135, 0.0, 0.2);

            // Correlated Noise Channels
            configuration.UpdateFromConfiguration<uint>(_CorrelatedNoiseCompensatedChannelsKey, value => _calibrationController.CorrelatedNoiseCompensatedChannels = value, 0xFFFF0u, 0u, 0xFFFFFu);
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Builds the readable form: a leading line break, one line per calibration listing each
        /// (count, power) pair, then a trailing line break. A calibration with points 10→0.5 and
        /// 20→1 renders as "\tChannel 1: (10, 0.5) (20, 1) ". The 16384 capacity only presizes the
        /// builder.
        /// </summary>
        private string ConvertPowerCalibrationToConfigurationString()
        {
            StringBuilder tempBuilder = new StringBuilder(16384);

            tempBuilder.AppendLine();
            // Labels start at 1, unlike the 0-based channel index that the loader passes to
            // SetPowerCalibration.
            int channelIndex = 1;
            foreach (PowerCalibration powerCalibration in _calibrationController.GetPowerCalibrations())
            {
                tempBuilder.AppendFormat("\tChannel {0}: ", channelIndex);

                for (int i = 0; i < powerCalibration.NumberOfCalibrationPoints; i++)
                {
                    tempBuilder.AppendFormat("({0}, {1}) ", powerCalibration.AmplitudeInCount[i], powerCalibration.AmplitudeInPower[i]);
                }
                
                tempBuilder.AppendLine();

                channelIndex++;
            }
            tempBuilder.AppendLine();

            return tempBuilder.ToString();
        }

        /// <summary>
        /// Serializes in the layout the loader reads: the version, then for each calibration its
        /// offset, scale, point count, all count values and all power values. Every number takes
        /// four bytes.
        /// </summary>
        private byte[] ConvertPowerCalibrationToConfigurationBytes()
        {
            // The header part of the size assumes 20 channel records of 12 bytes each, matching
            // the loader's fixed loop of 20; the data part adds 8 bytes per point. With 5 points
            // on each of 20 channels: 4 + 20*12 + 100*4*2 = 1044 bytes.
            int totalLength = _PowerCalibrationVersionSizeInBytes + 20 * (_PowerCalibrationOffsetSizeInBytes + _PowerCalibrationScaleSizeInBytes + _PowerCalibrationNumberOfPointsSizeInBytes) + _calibrationController.GetPowerCalibrations().Sum((PowerCalibration pc) => pc.NumberOfCalibrationPoints) * sizeof(float) * 2;
            byte[] buffer = new byte[totalLength];
            int bufferIndex = 0;

            // Version
            Array.Copy(BitConverter.GetBytes(_PowerCalibrationVersion), 0, buffer, bufferIndex, _PowerCalibrationVersionSizeInBytes);
            // Only the first four bytes of each BitConverter result are copied, so every field
            // occupies exactly four bytes in the buffer.
            bufferIndex += _PowerCalibrationVersionSizeInBytes;

            // Power calibration
            foreach (PowerCalibration powerCalibration in _calibrationController.GetPowerCalibrations())
            {
                // Offset
                Array.Copy(BitConverter.GetBytes(powerCalibration.Offset), 0, buffer, bufferIndex, _PowerCalibrationOffsetSizeInBytes);
                bufferIndex += _PowerCalibrationOffsetSizeInBytes;

                // Scale
                Array.Copy(BitConverter.GetBytes(powerCalibration.Scale), 0, buffer, bufferIndex, _PowerCalibrationScaleSizeInBytes);
                bufferIndex += _PowerCalibrationScaleSizeInBytes;

                // Number of points
                Array.Copy(BitConverter.GetBytes((uint)powerCalibration.NumberOfCalibrationPoints), 0, buffer, bufferIndex, _PowerCalibrationNumberOfPointsSizeInBytes);
                bufferIndex += _PowerCalibrationNumberOfPointsSizeInBytes;

                // Amplitude in count
                const int amplitudeInCountLength = sizeof(float);
                // Buffer.BlockCopy counts bytes, not elements, hence the multiply by
                // sizeof(float); 5 points copy 20 bytes.
                int amplitudeInCountAmountOfData = powerCalibration.NumberOfCalibrationPoints * amplitudeInCountLength;
                Buffer.BlockCopy(powerCalibration.AmplitudeInCount, 0, buffer, bufferIndex, amplitudeInCountAmountOfData);
                bufferIndex += amplitudeInCountAmountOfData;

                // Amplitude in power
                const int amplitudeInPowerLength = sizeof(float);
                int amplitudeInPowerAmountOfData = powerCalibration.NumberOfCalibrationPoints * amplitudeInPowerLength;
                Buffer.BlockCopy(powerCalibration.AmplitudeInPower, 0, buffer, bufferIndex, amplitudeInPowerAmountOfData);
                bufferIndex += amplitudeInPowerAmountOfData;
            }

            // With exactly 20 calibrations, bufferIndex ends at buffer.Length.
            return buffer;
        }

        /// <summary>
        /// Reverses the byte layout and pushes each channel into the controller. It returns true
        /// only when a version-1 buffer was read through all 20 channels.
        /// </summary>
        private bool LoadPowerCalibrationFromConfigurationBytes(byte[] buffer)
        {
            // Verify that our buffer is not null and has a length
            if (buffer == null || buffer.Length == 0)
            {
                return false;
            }

            // Track if we are successful
            bool success = false;

            // Track the position of data in the buffer that we care about
            int bufferIndex = 0;
            try
            {
                // The calibration version
                uint version = BitConverter.ToUInt32(buffer, bufferIndex);
                bufferIndex += _PowerCalibrationVersionSizeInBytes;

                // Any other version leaves the controller untouched and returns false.
                if (version == 1)
                {
                    // Exactly 20 channel records are read, whatever the buffer length. Reading
                    // past the end throws, as does a negative point count at the array allocation,
                    // and the catch turns either into false.
                    for (int channelIndex = 0; channelIndex < 20; channelIndex++)
                    {
                        int offset = BitConverter.ToInt32(buffer, bufferIndex);
                        bufferIndex += _PowerCalibrationOffsetSizeInBytes;

                        // The offset is read as a signed int and the scale as an unsigned int,
                        // each from four bytes in machine byte order.
                        uint scale = BitConverter.ToUInt32(buffer, bufferIndex);
                        bufferIndex += _PowerCalibrationScaleSizeInBytes;

                        int numberOfCalibrationPoints = BitConverter.ToInt32(buffer, bufferIndex);
                        bufferIndex += _PowerCalibrationNumberOfPointsSizeInBytes;

                        float[] amplitudeInCount = new float[numberOfCalibrationPoints];
                        int amplitudeInCountBytes = numberOfCalibrationPoints * sizeof(float);
                        Buffer.BlockCopy(buffer, bufferIndex, amplitudeInCount, 0, amplitudeInCountBytes);
                        bufferIndex += amplitudeInCountBytes;

                        float[] amplitudeInPower = new float[numberOfCalibrationPoints];
                        int amplitudeInPowerBytes = numberOfCalibrationPoints * sizeof(float);
                        Buffer.BlockCopy(buffer, bufferIndex, amplitudeInPower, 0, amplitudeInPowerBytes);
                        bufferIndex += amplitudeInPowerBytes;

                        // Each channel is applied as soon as it is read. If a later record fails,
                        // earlier channels keep their new values even though the method returns
                        // false.
                        _calibrationController.SetPowerCalibration(channelIndex, offset, scale, amplitudeInCount, amplitudeInPower);
                    }

                    // Set our success flag if all things have been successful
                    success = true;
                }
            }
            catch (Exception e)
            {
                // Failures are written to the console and not rethrown; the caller sees only the
                // false result.
                Console.WriteLine("Load Power Calibration Failed: " + DortevikException.GetAllMessages(e));
            }

            return success;
        }
        #endregion
    }
}
