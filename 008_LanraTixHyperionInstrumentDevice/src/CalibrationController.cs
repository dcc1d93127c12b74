/*
 * Holds instrument calibration settings and moves them between callers and device registers
 * through the device driver, converting between engineering units and the registers' fixed-point
 * integers. The floating-point properties read their value back from the register on every get.
 * The gas cell mode, alpha, accumulator and noise-compensation values are cached in fields and
 * returned from there. Most setters check a range and throw ArgumentOutOfRangeException outside
 * it. Per-channel power calibrations live in a 20-slot array and are sent to the hardware as one
 * block once every slot is filled.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    using System;
    using System.Linq;

    public class CalibrationController
    {
        private IDeviceDriver _deviceDriver;
        private PowerCalibration[] _powerCalibrations;
        internal const int PowerCalibrationNumberOfChannels = 20;
        private const float _PowerCalibrationFixedPointMaximum = 65536;
        private const int _HardwareNumberOfPowerCalibrationPoints = 17;
        private const int _HardwareFixedPointNumberOfBins = 16;
        private const int _HardwareFixedPointAmplitudeMaximum = 32768;
        private const int _HardwarePowerCalibrationBinSize = 2048;                  // 16 384 Counts / 8 = 2048 counts per bin.
        internal const double AfpiFsrDefault = 100.0;
        internal const double AfpiFsrMinimum = 95.0;
        internal const double AfpiFsrMaximum = 105.0;
        internal const double AfpiPeakFrequencyDefault = 194.0;
        internal const double AfpiPrimePeakFrequencyMinimum = 176.0;
        internal const double AfpiPrimePeakFrequencyMaximum = 214.0;
        internal const double FbgCalibrationFrequencyDefault = 194.0;
        internal const double FbgCalibrationFrequencyMinimum = 176.0;
        internal const double FbgCalibrationFrequencyMaximum = 214.0;
        internal const double FbgTemperatureCoefficientDefault = 0.001293182;
        internal const double FbgTemperatureCoefficientMinimum = 0.0011;
        internal const double FbgTemperatureCoefficientMaximum = 0.0015;
        internal const uint GasCellCorrectionAlphaDefault = 251;                    // 244=lots of time constant, 250=mid, 255=no time constant
        internal const uint GasCellCorrectionAlphaMinimum = 0;
        internal const uint GasCellCorrectionAlphaMaximum = 255;
        internal const uint GasCellCorrectionAccumulatorDefault = 0;
        internal const uint GasCellCorrectionAccumulatorMinimum = 0;
        internal const uint GasCellCorrectionAccumulatorMaximum = 1024;
        internal const double GasCellCorrectionMatchMaximumErrorDefault = 0.0135;
        internal const double GasCellCorrectionMatchMaximumErrorMinimum = 0;
        internal const double GasCellCorrectionMatchMaximumErrorMaximum = 0.2;
        /// <summary>
        /// This is a 20-bit value with a maximum of 0xFFFFF. The default 0xFFFF0 has bits 4 through
        /// 19 set and bits 0 through 3 clear.
        /// </summary>
        internal const uint CorrelatedNoiseCompensatedChannelsDefault = 0xFFFF0;
        internal const uint CorrelatedNoiseCompensatedChannelsMinimum = 0;
        internal const uint CorrelatedNoiseCompensatedChannelsMaximum = 0xFFFFF;
        /// <summary>
        /// These cached fields start at their defaults, but the constructor does not write them to
        /// the device. The registers receive them only when the matching setter runs.
        /// </summary>
        private uint _gasCellCorrectionAlpha = GasCellCorrectionAlphaDefault;
        private uint _gasCellCorrectionAccumulator;
        private GasCellCorrectionMode _gasCellCorrectionMode = GasCellCorrectionMode.Internal;
        private uint _correlatedNoiseCompensatedChannels = CorrelatedNoiseCompensatedChannelsDefault;

        public CalibrationController(IDeviceDriver deviceDriver)
        {
            _deviceDriver = deviceDriver;
            _powerCalibrations = new PowerCalibration[PowerCalibrationNumberOfChannels];
            for (int i = 0; i < PowerCalibrationNumberOfChannels; i++)
            {
                // Every slot starts as null, so SetPowerCalibration writes to the hardware only on
                // the last iteration (index 19), when all 20 slots are filled. Each channel starts
                // with offset -70 and scale 1024.
                SetPowerCalibration(i, -70, GasCellCorrectionAccumulatorMaximum, PowerCalibration.AmplitudeCountDefault, PowerCalibration.AmplitudePowerDefault);
            }
        }

        internal double AfpiFsrInGHz
        {
            // The register holds THz scaled by 4194304 (2^22). Dividing gives THz, and multiplying
            // by 1000 gives GHz. Writing 100 GHz stores (uint)(0.1 × 4194304) = 419430, because
            // the cast truncates 419430.4, and reading that back gives about 99.9999 GHz.
            get { return 1000.0 * _deviceDriver.ReadRegister(RegisterAddress.AfpiReferenceFsr) / 4194304.0; }
            set
            {
                if (value > AfpiFsrMaximum || value < AfpiFsrMinimum)
                {
                    throw new ArgumentOutOfRangeException("AFPI FSR", value, $"The AFPI FSR must be between {AfpiFsrMinimum} and {AfpiFsrMaximum} Ghz.");
                }
                _deviceDriver.WriteRegister(RegisterAddress.AfpiReferenceFsr, (uint)(value / 1000.0 * 4194304.0));
            }
        }

        internal double AfpiPrimePeakInTHz
        {
            // Uses the same 2^22 scale as the FSR, but in THz with no 1000 factor. For example,
            // 194 THz is written as 813694976, and even the 214 THz maximum fits in a uint.
            get { return _deviceDriver.ReadRegister(RegisterAddress.AfpiReferencePrimePeak) / 4194304.0; }
            set
            {
                if (value > AfpiPrimePeakFrequencyMaximum || value < AfpiPrimePeakFrequencyMinimum)
                {
                    throw new ArgumentOutOfRangeException("AFPI Reference Prime Peak Frequency", value, $"The AFPI Reference Prime Peak Frequency must be between {AfpiPrimePeakFrequencyMinimum} and {AfpiPrimePeakFrequencyMaximum} Thz.");
                }
                _deviceDriver.WriteRegister(RegisterAddress.AfpiReferencePrimePeak, (uint)(value * 4194304.0));
            }
        }

        internal double FbgFrequencyAtZeroDegreesInTHz
        {
            // This register uses a coarser scale of 256 per THz. For example, 194 THz is stored as
            // 49664, and any fraction below 1/256 THz (about 3.9 GHz) is truncated on write.
            get { return _deviceDriver.ReadRegister(RegisterAddress.FbgReferenceAtZeroDegrees) / 256.0; }
            set
            {
                if (value > FbgCalibrationFrequencyMaximum || value < FbgCalibrationFrequencyMinimum)
                {
                    throw new ArgumentOutOfRangeException("FBG Reference Frequency At Zero Degrees", value, $"The FBG Reference Frequency (0 C) must be between {FbgCalibrationFrequencyMinimum} and {FbgCalibrationFrequencyMaximum} Thz.");
                }
                _deviceDriver.WriteRegister(RegisterAddress.FbgReferenceAtZeroDegrees, (uint)(value * 256.0));
            }
        }

        internal double FbgTemperatureCoefficientInTHzPerC
        {
            // With the 2^22 scale, the default 0.001293182 THz/°C becomes (uint)5423.998 = 5423,
            // so the value read back is slightly below the value written.
            get { return _deviceDriver.ReadRegister(RegisterAddress.FbgReferenceTemperatureCoefficient) / 4194304.0; }
            set
            {
                if (value > FbgTemperatureCoefficientMaximum || value < FbgTemperatureCoefficientMinimum)
                {
                    throw new ArgumentOutOfRangeException("FBG Temperature Coefficient", value, $"The FBG Temperature Coefficient must be between {FbgTemperatureCoefficientMinimum} and {FbgTemperatureCoefficientMaximum} THz / C.");
                }
                _deviceDriver.WriteRegister(RegisterAddress.FbgReferenceTemperatureCoefficient, (uint)(value * 4194304.0));
            }
        }

        internal GasCellCorrectionMode GasCellCorrectionMode
        {
            get { return _gasCellCorrectionMode; }
            set
            {
                // The mode is cached and returned from the field, never read from the device. The
                // enum is written as its underlying integer.
                _gasCellCorrectionMode = value;
                _deviceDriver.WriteRegister(RegisterAddress.GasCellCorrectionMode, (uint)value);
            }
        }

        internal uint GasCellCorrectionAlpha
        {
            get { return _gasCellCorrectionAlpha; }
            set
            {
                // Accepts 0 to 255. The accepted value is cached and then written to the register
                // unchanged, with no scaling.
                if (value > GasCellCorrectionAlphaMaximum || value < 0)
                {
                    throw new ArgumentOutOfRangeException("Gas Cell Correction Average Alpha", value, $"The Gas Cell Correction Average Alpha must be between {0} and {GasCellCorrectionAlphaMaximum}.");
                }
                _gasCellCorrectionAlpha = value;
                _deviceDriver.WriteRegister(RegisterAddress.GasCellCorrectionAlpha, value);
            }
        }

        internal uint GasCellCorrectionAccumulator
        {
            get { return _gasCellCorrectionAccumulator; }
            set
            {
                // Accepts 0 to 1024. As with alpha, the value is cached and written unscaled.
                if (value > GasCellCorrectionAccumulatorMaximum || value < 0)
                {
                    throw new ArgumentOutOfRangeException("Gas Cell Correction Accumulator", value, $"The Gas Cell Correction Accumulator must be between {0} and {GasCellCorrectionAccumulatorMaximum}.");
                }
                _gasCellCorrectionAccumulator = value;
                _deviceDriver.WriteRegister(RegisterAddress.GasCellCorrectionAccumulator, value);
            }
        }

        internal double GasCellCorrectionMatchMaximumErrorInTHz
        {
            // Uses the 2^22 scale. For example, 0.0135 THz is 56623.104 and is stored as 56623.
            get { return _deviceDriver.ReadRegister(RegisterAddress.GasCellCorrectionMatchMaximumError) / 4194304.0; }
            set
            {
                if (value > GasCellCorrectionMatchMaximumErrorMaximum || value < 0)
                {
                    throw new ArgumentOutOfRangeException("Gas Cell Correction Match Maximum Error", value, $"The Gas Cell Correction Match Maximum Error must be between {0} and {GasCellCorrectionMatchMaximumErrorMaximum} Thz.");
                }
                _deviceDriver.WriteRegister(RegisterAddress.GasCellCorrectionMatchMaximumError, (uint)(value * 4194304.0));
            }
        }

        internal uint CorrelatedNoiseCompensatedChannels
        {
            get { return _correlatedNoiseCompensatedChannels; }
            set
            {
                if (value > CorrelatedNoiseCompensatedChannelsMaximum || value < 0)
                {
                    throw new ArgumentOutOfRangeException("Correlated Noise Compensated Channels", value, $"The Correlated Noise Compensated Channels must be between {0} and {CorrelatedNoiseCompensatedChannelsMaximum}.");
                }
                _correlatedNoiseCompensatedChannels = value;
                _deviceDriver.WriteRegister(RegisterAddress.CorrelatedNoiseCompensatedChannels, value);
            }
        }

        /// <summary>
        /// Enumerates the live array, so callers see each slot's current PowerCalibration object,
        /// including replacements made later by SetPowerCalibration.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<PowerCalibration> GetPowerCalibrations() => _powerCalibrations.AsEnumerable();

        internal PowerCalibration GetPowerCalibration(int channelIndex)
        {
            // Takes a zero-based index from 0 to 19, but the exception reports the one-based
            // channel number, so index 20 is reported as channel 21.
            if (channelIndex < 0 || channelIndex >= PowerCalibrationNumberOfChannels)
            {
                throw new ArgumentOutOfRangeException("Channel Number", channelIndex + 1, "Valid channels numbers are 1, 2, 3, ..., " + PowerCalibrationNumberOfChannels);
            }
            return _powerCalibrations[channelIndex];
        }

        internal void SetPowerCalibration(int channelIndex, int offset, uint scale, float[] amplitudeInCounts, float[] amplitudeInPower)
        {
            if (channelIndex < 0 || channelIndex >= PowerCalibrationNumberOfChannels)
            {
                throw new ArgumentOutOfRangeException("Channel Number", channelIndex + 1, "Valid channels numbers are 1, 2, 3, ..., " + PowerCalibrationNumberOfChannels);
            }
            // Replacing one slot builds a new PowerCalibration from the arguments. Once no slot is
            // null, all 20 channels are sent again, not just this one.
            _powerCalibrations[channelIndex] = new PowerCalibration(offset, scale, amplitudeInCounts, amplitudeInPower);
            if (!_powerCalibrations.Any(pc => pc == null))
            {
                WritePowerCalibrationToHardware();
            }
        }

        internal void WritePowerCalibrationToHardware()
        {
            // The reset write comes first. The 340 writes that follow (20 channels × 17 points)
            // all go to the same WritePowerCalibration register, so they are sent strictly in
            // channel order and then point order.
            _deviceDriver.WriteRegister(RegisterAddress.ResetPowerCalibrationOffset, 0x0);
            for (var channelIndex = 0; channelIndex < PowerCalibrationNumberOfChannels; channelIndex++)
            {
                var calibration = GetPowerCalibration(channelIndex);
                for (int index = 0; index < _HardwareNumberOfPowerCalibrationPoints; index++)
                {
                    // The 17 points cover a span of 65536 / Scale in 16 equal steps starting at
                    // Offset. With the constructor's offset -70 and scale 1024, the step is 64 /
                    // 16 = 4, giving -70, -66, ..., -6.
                    var amplitudeInCounts = calibration.Offset + (index * (_PowerCalibrationFixedPointMaximum / calibration.Scale) / _HardwareFixedPointNumberOfBins);
                    var amplitudeInPower = calibration.PowerToCount(amplitudeInCounts);
                    // The converted value is multiplied by 16 and cast to uint, which drops any
                    // fraction.
                    _deviceDriver.WriteRegister(RegisterAddress.WritePowerCalibration, (uint)(amplitudeInPower * _HardwareFixedPointNumberOfBins));
                }
            }
        }

        internal void ConfigurePowerCalibration(bool useInternalPowerCalibration)
        {
            // This is a read-modify-write, so only bit 0x1000 of SystemConfiguration changes. The
            // bit is set to select internal power calibration and cleared otherwise, and all other
            // bits are kept.
            var config = _deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true);
            if (useInternalPowerCalibration)
            {
                _deviceDriver.WriteRegister(RegisterAddress.SystemConfiguration, config | 0x1000);
            }
            else
            {
                _deviceDriver.WriteRegister(RegisterAddress.SystemConfiguration, config & unchecked((uint)~0x1000));
            }
        }
    }
}
