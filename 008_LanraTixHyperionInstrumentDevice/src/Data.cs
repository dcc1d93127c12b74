using LanraTix.Hyperion.Instrument.Host;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime;

namespace LanraTix.Hyperion.Instrument.Device
{
  /// <summary>
  /// The detection mode.
  /// </summary>
  [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute", 
    Justification = "This enum will not be used as flags; it isrelated to fpga programming of register bits.")]
  [Flags]
  [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
    Justification = "This should only be set on values that are used as flags.")]
  public enum DetectionMode : byte
  {
    /// <summary>
    /// Valley Mode.
    /// </summary>
    Valley = 0,

    /// <summary>
    /// Peak Mode.
    /// </summary>
    Peak = 1
  }

  /// <summary>
  /// The hardware notifications.
  /// </summary>
  [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
    Justification = "These values are defined for the host to set mask of internal communication.")]
  [Flags]
  [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
    Justification = "The values in this enum are defined elsewhere.")]
  public enum HardwareNotifications : ulong
  {
    /// <summary>
    /// No hardware notification.
    /// </summary>
    None = 0x0000,

    /// <summary>
    /// Indicates that the interrupt responds when peaks are ready.
    /// </summary>
    Peak = 0x02,

    /// <summary>
    /// Indicates that the interrupt responds when point spectrums ready.
    /// </summary>
    Spectrum = 0x04,

    /// <summary>
    /// Indicates that the interrupt responds when the physical button is pressed.
    /// </summary>
    ButtonPressed = 0x10,

    /// <summary>
    /// Indicates that the interrupt responds when the physical button is released.
    /// </summary>
    ButtonReleased = 0x20,

    /// <summary>
    /// Indicates that the interrupt responds when any of the events above occur.
    /// </summary>
    All = Peak | Spectrum | ButtonPressed | ButtonReleased,
  }

  /// <summary>
  /// A collection of addresses for accessing device registers.
  /// </summary>
  public static class RegisterAddress
  {
    /// <summary>
    /// FPGA version.
    /// </summary>
    public const uint FpgaVersion = 0x01;

    /// <summary>
    /// Device system configuration.
    /// </summary>
    public const uint SystemConfiguration = 0x80;

    /// <summary>
    /// Hardware notifications.
    /// </summary>
    public const uint HardwareNotifications = 0x1f0;

    /// <summary>
    /// Enables/disables megablocks for FullSpectrum
    /// </summary>
    public const uint FullSpectrumEnabledMegablocks = 0xB;

    /// <summary>
    /// Enables/disables megablocks for PeaksEngine
    /// </summary>
    public const uint PeakEnabledMegablocks = 0xC;

    /// <summary>
    /// Peak Offset Control
    /// </summary>
    public const uint PeakOffsetControl = 0x50;

    /// <summary>
    /// Peak Offset Upper Boundary
    /// </summary>
    public const uint PeakOffsetUpperBoundary = 0x51;

    /// <summary>
    /// Peak Offset Value
    /// </summary>
    public const uint PeakOffsetValue = 0x52;

    /// <summary>
    /// Reset Power Calibration Offset
    /// </summary>
    public const uint ResetPowerCalibrationOffset = 0x8;

    /// <summary>
    /// Write Power Calibration
    /// </summary>
    public const uint WritePowerCalibration = 0x9;

    /// <summary>
    /// Specifies how correlated noise subtraction should be performed (if at all).
    /// </summary>
    /// 2 bits per channel in bits 16-39, 4 bits per channel in bits 40-71, 8 bits per channel in bits 72-135. Valid when bit31 goes 1->0.
    public const uint CorrelatedNoiseCompensatedChannels = 0x84;

        /// <summary>
        /// The laser scan bias address.
        /// </summary>
        public const uint LaserScanBias = 0x1B;

    /// <summary>
    /// The laser scan amplitude address.
    /// </summary>
    public const uint LaserScanAmplitude = 0x1D;

    /// <summary>
    /// The soa amplitude address.
    /// </summary>
    public const uint SoaAmplitude = 0x1E;

    /// <summary>
    /// The voa amplitude address.
    /// </summary>
    public const uint VoaAmplitude = 0x1F;

    /// <summary>
    /// The soa on off up address.
    /// </summary>
    public const uint SoaOnOffUp = 0x48;

    /// <summary>
    /// The soa on off down address.
    /// </summary>
    public const uint SoaOnOffDown = 0x49;

        /// <summary>
        /// Laser Controller
        /// </summary>
        public const uint LaserControlChannelSelect = 0x180;
        /// <summary>
        /// These laser controller registers run contiguously from 0x181 to 0x18a; status and
        /// counters start again at 0x190.
        /// </summary>
        public const uint LaserControlBiasGainWait = 0x181;
        public const uint LaserControlBiasTargetWidth = 0x182;
        public const uint LaserControlBiasResetGrating = 0x183;
        public const uint LaserControlScanGainWait = 0x184;
        public const uint LaserControlScanTargetWidth = 0x185;
        public const uint LaserControlScanResetSpan = 0x186;
        public const uint LaserControlScanChange = 0x187;
        public const uint LaserControlScanPeaksRightLeft = 0x188;
        public const uint LaserControlReadyCountMin = 0x189;
        public const uint LaserControlReadyCountMax = 0x18a;
        public const uint LaserControlStatus = 0x190;
        /// <summary>
        /// Each count is split across an MSB and an LSB register; both halves must be combined to
        /// get the full value.
        /// </summary>
        public const uint LaserControlIsReadyCountMSB = 0x191;
        public const uint LaserControlIsReadyCountLSB = 0x192;
        public const uint LaserControlIsReadyAttemptsMSB = 0x193;
        public const uint LaserControlIsReadyAttemptsLSB = 0x194;
        public const uint LaserControlBiasAttempts = 0x195;
        public const uint LaserControlScanAttempts = 0x196;
        public const uint LaserControlReferenceFbgAmplitudeThreshold = 0x197;
    /// <summary>
    /// The calibration ready count is split into MSB and LSB registers in the same way as the laser
    /// control counters.
    /// </summary>
    public const uint CalibrationIsReadyCountMSB = 0x1B8;
    public const uint CalibrationIsReadyCountLSB = 0x1B9;

    /// <summary>
    /// A high address from the 16 byte set of ramp-start register bytes that should be converted to a 16 bit value to write.
    /// </summary>
    public const uint RampStart = 0x40;

    /// <summary>
    /// The ADC decimate and RAMP stop high address. These addresses take two bytes.
    /// </summary>
    public const uint AdcDecimate = 0x41;

    /// <summary>
    /// The ADC decimate and RAMP stop high address. These addresses take two bytes.
    /// </summary>
    public const uint RampStop = 0x41;

    /// <summary>
    /// The RAMP step and ADC decimate high address. These addresses take two bytes.
    /// </summary>
    public const uint RampStep = 0x42;

    /// <summary>
    /// The RAMP step and ADC decimate high address. These addresses take two bytes.
    /// </summary>
    public const uint AdcDecimateAndRampStep = 0x42;

    /// <summary>
    /// The ADC maximum sample count high address. These addresses take two bytes.
    /// </summary>
    public const uint AdcMaxSampleCount = 0x43;

    /// <summary>
    /// The RAMP DAC step count high address. These addresses take two bytes.
    /// </summary>
    public const uint RampDacStepCount = 0x45;

    /// <summary>
    /// The ramp slope correction lookup table data.
    /// </summary>
    public const uint RampSlopeCorrectionData = 0x1A4;

    /// <summary>
    /// The ramp slope correction lookup table address.
    /// </summary>
    public const uint RampSlopeCorrectionAddress = 0x1A5;

        /// <summary>
        /// Ramp slope correction configuration register.
        /// </summary>
        public const uint RampSlopeCorrectionConfiguration = 0x8A;


    /// <summary>
    /// The boxcar filter depth base address. The depth for channel one occupies 2 bits, channel two occupies the next two bits, etc.
    /// </summary>
    public const uint BoxcarFilterDepthBase = 0x100;

    /// <summary>
    /// The differentiator base address. The depth for channel one occupies 2 bits, channel two occupies the next two bits, etc.
    /// </summary>
    public const uint DifferentiatorFilterDepthBase = 0x120;

    /// <summary>
    /// The non-trenched validity lockout base address. The depth for channel one occupies 2 bits, channel two occupies the next two bits, etc.
    /// </summary>
    public const uint NTVLockoutBase = 0x140;

    /// <summary>
    /// The threshold mode base address. The depth for channel one occupies 2 bits, channel two occupies the next two bits, etc.
    /// </summary>
    public const uint ThresholdModeBase = 0x160;

        /// <summary>
        /// Specifies how power normalization should be performed (if at all).
        /// </summary>
        public const uint PowerNormalizationChannels = 0x84;

        /// <summary>
        /// The power normalization dB offset.
        /// </summary>
        public const uint PowerNormalizationOffset = 0x85;

    /// <summary>
    /// The active internal sensor count correction base address.
    /// </summary>
    public const uint ActiveInternalCountCorrectionBaseAddress = 0x1C4;

    /// <summary>
    /// Number of spectrum DMA buffers
    /// </summary>
    public const uint SpectrumDmaBufferCount = 0x31;

    /// <summary>
    /// Spectrum DMA buffer size in bytes
    /// </summary>
    public const uint SpectrumDmaBufferSizeInBytes = 0x32;

    /// <summary>
    /// Number of peak DMA buffers
    /// </summary>
    public const uint PeakDmaBufferCount = 0x33;

    /// <summary>
    /// Peak DMA buffer size in bytes
    /// </summary>
    public const uint PeakDmaBufferSizeInBytes = 0x34;

    /// <summary>
    /// Spectrum dma start limit (START ADC COUNT)
    /// </summary>
    public const uint SpectrumDmaStartLimitInAdcSamples = 0x39;

        /// <summary>
        /// Test pattern ram data.
        /// </summary>
        public const uint TestPatternRamData = 0x1A0;

        /// <summary>
        /// Test pattern ram address.
        /// </summary>
        public const uint TestPatternRamAddress = 0x1A1;

    /// <summary>
    /// Flash init write.
    /// </summary>
    public const uint FlashInitWrite = (0xd);

    /// <summary>
    /// Flash build command.
    /// </summary>
    public const uint FlashBuildCmd = (0xe);

    /// <summary>
    /// Flash write length.
    /// </summary>
    public const uint FlashWriteLength = (0xf);

    /// <summary>
    /// Flash read length.
    /// </summary>
    public const uint FlashReadLength = (0x10);

    /// <summary>
    /// Flash execute command.
    /// </summary>
    public const uint FlashExecuteCmd = (0x11);

    /// <summary>
    /// SPI busy.
    /// </summary>
    public const uint SpiBusy = (0x12);

    /// <summary>
    /// Flash init read.
    /// </summary>
    public const uint FlashInitRead = (0x13);

    /// <summary>
    /// Flash data in.
    /// </summary>
    public const uint FlashDataIn = (0x14);

        /// <summary>
        /// Boxcar temperature readings.
        /// </summary>
        public const uint TemperatureSensors = (0x20);

        /// <summary>
        /// Button pressed time.
        /// </summary>
        public const uint ButtonPressedTime = (0x21);

        /// <summary>
        /// LED control.
        /// </summary>
        public const uint LedControl = (0x22);

        /// <summary>
        /// Thermal Electric Control status.
        /// </summary>
        public const uint TecStatus = 0x23;


        /// <summary>
        /// The gas cell correction species.
        /// </summary>
        public const uint GasCellCorrectionSpecies = 0x1C0;

        /// <summary>
        /// The gas cell correction mode.
        /// </summary>
        public const uint GasCellCorrectionMode = 0x1C1;

        /// <summary>
        /// The gas cell correction alpha.
        /// </summary>
        public const uint GasCellCorrectionAlpha = 0x1C2;

        /// <summary>
        /// Gas cell correction match maximum error.
        /// </summary>
        public const uint GasCellCorrectionMatchMaximumError = 0x1C3;

        /// <summary>
        /// The user specified gas cell error.
        /// </summary>
        public const uint GasCellCorrectionExternallySpecifiedError = 0x1B7;

        /// <summary>
        /// Gas cell error accumulator.  
        /// </summary>
        public const uint GasCellCorrectionAccumulator = 0x1BF;

        /// <summary>
        /// Number of gas cell lines found in adc data.
        /// </summary>
        public const uint GasCellCorrectionNumberOfMatchedLines = 0x1D9;

        /// <summary>
        /// The quality of the gas cell correction computed internally.
        /// </summary>
        public const uint GasCellCorectionInternallyComputedError = 0x1DA;
                

        /// <summary>
        /// The FBG reference offset at zero degrees C.
        /// </summary>
        public const uint FbgReferenceAtZeroDegrees = 0x1B0;

        /// <summary>
        /// The Fiber interferometer FSR
        /// </summary>
        public const uint AfpiReferenceFsr = 0x1B1;

        /// <summary>
        /// The Fiber interferometer prime peak
        /// </summary>
        public const uint AfpiReferencePrimePeak = 0x1B2;

        /// <summary>
        /// Temperature coefficient for the fbg reference
        /// </summary>
        public const uint FbgReferenceTemperatureCoefficient = 0x1B3;

  };

  /// <summary>
  /// The data header optical status.
  /// </summary>
  [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
    Justification = "This enum will not be used as flags; it is related to fpga programming of register bits.")]
  [Flags]
  [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
    Justification = "This should only be set on values that are used as flags.")]
  public enum DataHeaderOpticalStatus : byte
  {
    /// <summary>
    /// The laser is locked.
    /// </summary>
    LaserIsLocked = 0x01,

    /// <summary>
    /// The laser is calibrated.
    /// </summary>
    LaserIsCalibrated = 0x02,

    /// <summary>
    /// The instrument is ready.
    /// </summary>
    Ready = 0x03
  };

    /// <summary>
    /// The ready bits 0x10 to 0x80 are single bits that can combine; NotReady is the absence of all
    /// of them.
    /// </summary>
    [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
        Justification = "Originally copied from FPGA Interface file.")]
    [Flags]
    [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
      Justification = "The values in this enum are defined elsewhere.")]
    public enum LaserControlStatus : byte
    {
        /// <summary>
        /// Laser is Not Ready
        /// </summary>
        NotReady = 0x00,

        /// <summary>
        /// Laser is Ready
        /// </summary>
        LaserIsReady = 0x01,

        /// <summary>
        /// Bias is Ready
        /// </summary>
        BiasIsReady = 0x10,

        /// <summary>
        /// Scan is Ready
        /// </summary>
        ScanIsReady = 0x20,

        /// <summary>
        /// Calibration is Ready
        /// </summary>
        CalibrationIsReady = 0x40,

        /// <summary>
        /// Ramp is Enabled
        /// </summary>
        RampIsEnabled = 0x80,

        /// <summary>
        /// Laser is Ready
        /// </summary>
        IsReady = LaserIsReady | CalibrationIsReady | RampIsEnabled
    }

    [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
        Justification = "Originally copied from FPGA Interface file.")]
    [Flags]
    [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
      Justification = "The values in this enum are defined elsewhere.")]
    public enum LaserControlModes : byte
    {
        Off = 0x00,
        Bias = 0x01,
        Amplitude = 0x02,
        /// <summary>
        /// Both is 0x03, the two single mode bits combined.
        /// </summary>
        Both = Bias | Amplitude
    }

    /// <summary>
    /// Indicates which preset detection settings are intended for a set of detection channels defined in 
    /// PresetDetectionSettings().
    /// 
    /// This byte is implicitly ORed into the PresetDetectionSettings() field to clearly indicate which 
    /// detection settings are specified when making asynchronous peak requests.
    /// </summary>
    internal static class PresetDetectionSettingId
    {
        /// <summary>
        /// Bit 7 is set in every preset except Unspecified, so it separates a specified preset from
        /// the default value 0.
        /// </summary>
        internal const byte Unspecified = 0x00;
        /// <summary>
        /// Peak presets run from 0x80 to 0x88 and valley presets from 0xC4 to 0xCC, so bit 6 also
        /// separates valley presets from peak presets.
        /// </summary>
        internal const byte STD_QuarterNanometerPeak = 0x80;
        internal const byte STD_HalfNanometerPeak = 0x81;
        internal const byte STD_OneNanometerPeak = 0x82;
        internal const byte EV_QuarterNanometerPeak = 0x83;
        internal const byte EV_HalfNanometerPeak = 0x84;
        internal const byte EV_OneNanometerPeak = 0x85;
        internal const byte LT_QuarterNanometerPeak = 0x86;
        internal const byte LT_HalfNanometerPeak = 0x87;
        internal const byte LT_OneNanometerPeak = 0x88;
        internal const byte STD_TenthNanometerValley = 0xC4;
        internal const byte STD_QuarterNanometerFbgValley = 0xC5;
        internal const byte STD_OneNanometerValley = 0xC6;
        internal const byte EV_TenthNanometerValley = 0xC7;
        internal const byte EV_QuarterNanometerFbgValley = 0xC8;
        internal const byte EV_OneNanometerValley = 0xC9;
        internal const byte LT_TenthNanometerValley = 0xCA;
        internal const byte LT_QuarterNanometerFbgValley = 0xCB;
        internal const byte LT_OneNanometerValley = 0xCC;
    };

    [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
Justification = "Originally copied from FPGA Interface file.")]
    [Flags]
    [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
      Justification = "The values in this enum are defined elsewhere.")]
    internal enum PeakEnabledMegablocks : uint
    {
        Reference = 0x01,
        Dut1To4 = 0x02,
        Dut5To8 = 0x04,
        Dut9To12 = 0x08,
        Dut13To16 = 0x10,
        GasCell = 0x20,
        /// <summary>
        /// All is 0x3F, covering the reference, the four DUT groups and the gas cell.
        /// </summary>
        All = 0x3F
    }

    [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
    Justification = "Originally copied from FPGA Interface file.")]
    [Flags]
    [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
      Justification = "The values in this enum are defined elsewhere.")]
    internal enum FullSpectrumEnabledMegablocks : uint
    {
        None = 0x00,
        Reference = 0x01,
        Dut1To4 = 0x02,
        Dut5To8 = 0x04,
        Dut9To12 = 0x08,
        Dut13To16 = 0x10,
        /// <summary>
        /// All is 0x1F; unlike the peak engine there is no gas cell bit for full spectrum.
        /// </summary>
        All = 0x1F
    }

    [SuppressMessage("Ferret hyperion Rule", "Rule1.1:EnumFlagsAttribute",
    Justification = "Originally copied from FPGA Interface file.")]
    [SuppressMessage("Ferret hyperion Rule", "Rule5.7:BitwiseFlagsEnhancedSpacingEnforcement",
      Justification = "The values in this enum are defined elsewhere.")]
    internal enum GasCellCorrectionMode : int
    {
        /// <summary>
        /// Written to the GasCellCorrectionMode register; External presumably pairs with the
        /// externally specified error register.
        /// </summary>
        External = 0x00,
        Internal = 0x01
    }
}
