/*
 * Controls the laser sweep through driver registers. Register-backed properties read hardware on
 * each access, and their setters use read-modify-write so the other bit fields or 16-bit half of a
 * shared register are kept. SetLaserScanSpeed changes speed on a background task: it turns the
 * laser off, writes a per-speed timing table in the layout the FPGA version needs, rewrites span,
 * grating location and threshold, and rebuilds the ramp slope table. It raises the changing and
 * changed events before restoring the laser mode. Span and grating location are held as
 * percentages and turned into cached counts that feed the peak conversions and ramp slope limits.
 * StartAdjustLaserLinearScan runs UpdateSlopeCorrectionBins on its own task until the flag is
 * cleared or a newer run starts, and like other waits here it expects a positive speed to have
 * been set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTix.Hyperion.Instrument.Device
{
    public partial class LaserController
    {
        #region Internal Constants

        // Default and Min/Max value holders extracted from the constants file and instruments default configuration file
        internal const ushort SoaAmplitudeDefault = 0xffff * 6 / 10; // 6V out of 10V
        /// <summary>
        /// Integer arithmetic: the default above is 65535 * 6 / 10 = 39321 and this minimum is 0;
        /// amplitudes are full 16-bit register values.
        /// </summary>
        internal const ushort SoaAmplitudeMinimum = 0 * 0xffff / 10; // 0V out of 10V
        internal const ushort SoaAmplitudeMaximum = 0xffff; // 10V out of 10V

        /// <summary>
        /// Default for ShutdownSoaOnDownScan, which maps to bit 5 of the system configuration
        /// register.
        /// </summary>
        internal const bool SoaShutdownOnDownScanDefault = true;


        internal const ushort VoaAmplitudeDefault = 18000; // ~1.37V out of 5V
        internal const ushort VoaAmplitudeMinimum = 0 * 0xffff / 5; // 0V out of 5V
        internal const ushort VoaAmplitudeMaximum = 0xffff; // 5V out of 5V


        /// <summary>
        /// SetLaserScanSpeed accepts only values found in a speed list, so a speed inside this
        /// range but missing from ValidLaserScanSpeeds is still refused.
        /// </summary>
        internal const ushort LaserScanSpeedDefault = 1000; // Hertz
        internal const ushort LaserScanSpeedMinimum = 1; // Hertz
        internal const ushort LaserScanSpeedMaximum = 5000; // Hertz

        /// <summary>
        /// Assigned in the constructor to the same array instance as ValidLaserScanSpeeds.
        /// </summary>
        internal readonly int[] AvailableLaserScanSpeedsDefault;


        /// <summary>
        /// PeaksLeft and PeaksRight share one register, left in the low 16 bits and right in the
        /// high 16 bits; their sum minus one is used as the number of AFPI peak gaps in the span
        /// and count conversions.
        /// </summary>
        internal const ushort PeaksLeftDefault = 99;
        internal const ushort PeaksLeftMinimum = 0;
        internal const ushort PeaksLeftMaximum = 1000;


        internal const ushort PeaksRightDefault = 55;
        internal const ushort PeaksRightMinimum = 0;
        internal const ushort PeaksRightMaximum = 1000;



        /// <summary>
        /// Percent of the ADC samples per scan; WriteTargetScanAmpSpanToHardware turns it into
        /// counts, e.g. 80% of 20000 samples is 16000 counts. The setter's range check is inclusive
        /// at both ends.
        /// </summary>
        internal const ushort TargetScanAmpSpanPercentDefault = 80;
        internal const ushort TargetScanAmpSpanPercentMinimum = 10;
        internal const ushort TargetScanAmpSpanPercentMaximum = 90;

        /// <summary>
        /// Percent of the samples per scan at which the reference grating is targeted; e.g. 60% of
        /// 20000 samples is 12000 counts.
        /// </summary>
        internal const ushort TargetGratingLocationPercentDefault = 60;
        internal const ushort TargetGratingLocationPercentMinimum = 20;
        internal const ushort TargetGratingLocationPercentMaximum = 80;

        /// <summary>
        /// GratingAmplitudeThreshold falls back to this default for any speed without its own
        /// stored value.
        /// </summary>
        internal const ushort GratingAmplitudeThresholdDefault = 0xffff; // 65535 = 0V
        internal const ushort GratingAmplitudeThresholdMinimum = 0; //  = 10V
        internal const ushort GratingAmplitudeThresholdMaximum = 0xffff; // 65535 = 0V
        

        internal const ushort BiasGainDefault = 128; // = 1000/128 V/s
        internal const ushort BiasGainMinimum = 4; // = 1000/4 V/s
        internal const ushort BiasGainMaximum = 256; // = 1000/256 V/s

        internal const ushort ScanGainDefault = 32; // = 1000/32 V/s
        internal const ushort ScanGainMinimum = 4; //  =  1000/4 V/s
        internal const ushort ScanGainMaximum = 256; // =  1000/256 V/s
        
        
        internal const ushort ScanAmpFixedChangeDefault = 1000;
        internal const ushort ScanAmpFixedChangeMinimum = 0;
        internal const ushort ScanAmpFixedChangeMaximum = 0xffff;
        

        internal const uint ReadCountMaxMinimum = 0;
        internal const uint ReadCountMaxDefault = 50;


        internal const uint ReadyCountMaxMaximum = 10000;


        internal const uint ReadCountMinMinimum = 0;
        internal const uint ReadCountMinDefault = 25;


        internal const uint ReadyCountMinMaximum = 100;


        /// <summary>
        /// Range for the low 16 bits of the bias target width register, which
        /// BiasIsReadyTargetWidth reads and writes.
        /// </summary>
        internal const ushort BiasIsReadyTargetWidthMinimum = 0;
        internal const ushort BiasIsReadyTargetWidthDefault = 1000;
        internal const ushort BiasIsReadyTargetWidthMaximum = 10000;

        #endregion


        #region Internal Fields

        /// <summary>
        /// Every speed SetLaserScanSpeed can program; its timing switch has explicit cases for all
        /// of these except 1000 Hz, which takes the default branch.
        /// </summary>
        internal readonly int[] ValidLaserScanSpeeds = new int[] {1, 2, 4, 8, 10, 16, 32, 64, 100, 101, 250, 500, 1000, 2000, 4000, 5000};

        #endregion


        #region Private Fields

        private IDeviceDriver _deviceDriver;
        private CalibrationController _calibrationController;
        private RawPeakDataController _rawPeakDataController;
        private VersionController _versionController;
        /// <summary>
        /// The percent fields hold the values last set; the InCounts fields and
        /// _afpiTargetDeltaInCounts are derived from them only when the Write...ToHardware methods
        /// run, so they stay zero until then.
        /// </summary>
        private ushort _targetScanAmpSpanPercent;
        private ushort _targetScanAmpSpanInCounts;
        /// <summary>
        /// Span in counts divided by the number of peak gaps, e.g. 16000 / (99 + 55 - 1) ≈ 104.6;
        /// recomputed only in WriteTargetScanAmpSpanToHardware, so a PeaksLeft or PeaksRight change
        /// reaches it on the next span or speed write.
        /// </summary>
        private double _afpiTargetDeltaInCounts;
        private ushort _targetGratingLocationPercent;
        private ushort _targetGratingLocationInCounts;
        private int[] _availableLaserScanSpeeds;
        /// <summary>
        /// Grating thresholds keyed by scan speed in Hz, so each speed keeps its own value across
        /// speed changes.
        /// </summary>
        private Dictionary<int, ushort> _gratingAmplitudeThresholdDictionary = new Dictionary<int, ushort>();
        /// <summary>
        /// -1 until the first SetLaserScanSpeed; several waits and conversions divide by this
        /// value, so they expect a speed to have been set.
        /// </summary>
        private int _laserScanSpeedInHz = -1;
        private bool _linearizeScanFrequencyEnabled;
        /// <summary>
        /// Counts the linearization loops started. A loop runs only while it is the latest, so one
        /// still waiting after a stop ends when linearization is started again.
        /// </summary>
        private int _linearizeScanLoop;
        /// <summary>
        /// The read-count minimum last written by SetLaserScanSpeed, after any version-dependent
        /// shift and clamp; SetLeadingSlopeCorrectionBins starts its ramp at minus this value.
        /// </summary>
        private int _rampStep;
        /// <summary>
        /// Guards SetLaserScanSpeed against overlapping changes; cleared in the change task's
        /// finally block.
        /// </summary>
        private bool _laserScanSpeedChangeInProgress;
        /// <summary>
        /// One correction value per bin; 128 bins of 256 ADC samples cover 32768 samples. Reaches
        /// hardware only through UpdateSlopeCorrectionBin.
        /// </summary>
        private double[] _rampSlopeCorrections = new double[_RampSlopeCorrectionBinCount];
        /// <summary>
        /// Bins kept before the first and after the last AFPI peak, set per speed in
        /// SetLaserScanSpeed; each bin widens the ramp slope peak limits by 256 samples, and the
        /// leading count also shifts the first peak bin in UpdateSlopeCorrectionBins.
        /// </summary>
        private int _preLinearizeBinCount;
        private int _postLinearizeBinCount;
        /// <summary>
        /// Tracks which of two hardware correction buffers the next write selects; flipped after
        /// every UpdateSlopeCorrectionBin.
        /// </summary>
        private bool _isUsingSlopeCorrectionBufferB = false;

        private const int _RampSlopeCorrectionBinSizeInAdcSamples = 256;
        private const int _RampSlopeCorrectionBinCount = 128;
        /// <summary>
        /// Speeds at or below this rate report IsAcquiringSimultaneousFullSpectra.
        /// </summary>
        private const int _AcquireSimultaneousFullSpectraMaxRateInHz = 200;
        /// <summary>
        /// Picometers per AFPI peak gap in PicometersToCounts.
        /// </summary>
        private const double _AfpiFsrInPicometers = 800;
        private const int _ReadyTimeoutInSeconds = 10;

        #endregion


        #region Public Delegates

        /// <summary>
        /// The speed events are raised on the SetLaserScanSpeed task thread, not on the caller's;
        /// the span event is raised synchronously by the span and peak setters.
        /// </summary>
        public event EventHandler<LaserScanSpeedEventArgs> LaserScanSpeedChanging;
        public event EventHandler<LaserScanSpeedEventArgs> LaserScanSpeedChanged;
        public event EventHandler LaserScanSpanChanged;

        #endregion


        #region Public Members

        /// <summary>
        /// Ramp slope limits computed by SetLaserScanSpeed from the grating location, span and peak
        /// split; the 32768 start value spans the full 128 × 256-sample table.
        /// </summary>
        public int FirstRampSlopePeakLocationInCounts;
        public int LastRampSlopePeakLocationInCounts = 32768;

        public bool ResetCorrectionBins;

        #endregion


        #region Constructors

        /// <summary>
        /// All three speed lists start as one shared array instance; the AvailableLaserScanSpeeds
        /// setter replaces only the available one.
        /// </summary>
        public LaserController(IDeviceDriver deviceDriver, CalibrationController calibrationController, RawPeakDataController rawPeakDataController, VersionController versionController)
        {
            _deviceDriver = deviceDriver;
            _calibrationController = calibrationController;
            _rawPeakDataController = rawPeakDataController;
            _versionController = versionController;
            _availableLaserScanSpeeds = ValidLaserScanSpeeds;
            AvailableLaserScanSpeedsDefault = ValidLaserScanSpeeds;
        }

        #endregion


        #region B514 Properties

        /// <summary>
        /// Set by StartAdjustLaserLinearScan, and cleared by StopAdjustLaserLinearScan or by
        /// UpdateSlopeCorrectionBins when it finds no peak bins.
        /// </summary>
        internal bool LinearizeScanFrequencyEnabled
        {
            get { return _linearizeScanFrequencyEnabled; }
        }


        internal bool IsReady
        {
            // True when the IsReady flag is set in the status byte, whatever other flags are also
            // set.
            get { return (LaserControlStatus & LanraTix.Hyperion.Instrument.Device.LaserControlStatus.IsReady) == LanraTix.Hyperion.Instrument.Device.LaserControlStatus.IsReady; }
        }


        internal double AverageCountsPerAfpiPeak
        {
            // The span in counts divided by the peak gaps: 20000 × 80 / 100 = 16000, then / (99 +
            // 55 - 1) ≈ 104.6. Each access reads three registers.
            get { return NumberOfSamplesPerScan * TargetScanAmpSpanPercent / 100D / (PeaksLeft + PeaksRight - 1); }
        }

        internal int NumberOfSamplesPerScan
        {
            // Read from hardware on every access, so span, location and conversion results follow
            // the current ADC sample count.
            get { return (int) _deviceDriver.ReadRegister(RegisterAddress.AdcMaxSampleCount, false); }
        }

        internal int[] AvailableLaserScanSpeeds
        {
            get { return _availableLaserScanSpeeds; }
            set
            {
                // The new list must share at least one speed with ValidLaserScanSpeeds, but it is
                // stored as given rather than as the intersection; e.g. {3, 10} is accepted and
                // kept with both entries.
                var intersect = Enumerable.Intersect(value, ValidLaserScanSpeeds).ToArray();
                if (intersect.Length == 0)
                    throw new ArgumentOutOfRangeException("Avaliable Laser Scan Speed", String.Join(" ", value), "None of the specified available laser scan speeds are contained in the valid laser scan speed list.");
                _availableLaserScanSpeeds = value;
            }
        }

        /// <summary>
        /// Whole-register accessors; the ushort cast keeps only the low 16 bits of the read value.
        /// </summary>
        internal ushort ScanBias
        {
            get { return (ushort) _deviceDriver.ReadRegister(RegisterAddress.LaserScanBias, true); }
            set { _deviceDriver.WriteRegister(RegisterAddress.LaserScanBias, (uint) value); }
        }

        internal ushort ScanAmplitude
        {
            get { return (ushort) _deviceDriver.ReadRegister(RegisterAddress.LaserScanAmplitude, true); }
            set { _deviceDriver.WriteRegister(RegisterAddress.LaserScanAmplitude, (uint) value); }
        }

        internal ushort SoaAmplitude
        {
            get { return (ushort) _deviceDriver.ReadRegister(RegisterAddress.SoaAmplitude, false); }
            set { _deviceDriver.WriteRegister(RegisterAddress.SoaAmplitude, (uint) value); }
        }

        internal bool AllowShutdownSoaOnUpScan
        {
            // Bit 4 of the system configuration register; the setter clears that bit and adds the
            // new one, leaving every other bit as read.
            get { return (_deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true) & 0x00000010u) != 0; }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true);
                _deviceDriver.WriteRegister(RegisterAddress.SystemConfiguration, (currentValue & 0xFFFFFFEFu) + (uint) ((value ? 1 : 0) << 4));
            }
        }

        internal ushort SoaUpScanOff
        {
            // SoaOnOffUp holds the up-scan off point in the high 16 bits and the on point in the
            // low 16 bits; each setter rewrites its own half and keeps the other.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.SoaOnOffUp, false) >> 16); }
            set
            {
                uint newValue = (_deviceDriver.ReadRegister(RegisterAddress.SoaOnOffUp, false) & 0x0000FFFF) + ((uint) value << 16);
                _deviceDriver.WriteRegister(RegisterAddress.SoaOnOffUp, newValue);
            }
        }

        internal ushort SoaUpScanOn
        {
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.SoaOnOffUp, false) & 0x0000FFFF); }
            set
            {
                uint newValue = (_deviceDriver.ReadRegister(RegisterAddress.SoaOnOffUp, false) & 0xFFFF0000) + value;
                _deviceDriver.WriteRegister(RegisterAddress.SoaOnOffUp, newValue);
            }
        }

        public bool ShutdownSoaOnDownScan
        {
            // Bit 5 of the same register as AllowShutdownSoaOnUpScan, updated the same way.
            get { return (_deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true) & 0x00000020u) != 0; }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true);
                _deviceDriver.WriteRegister(RegisterAddress.SystemConfiguration, (currentValue & 0xFFFFFFDFu) + (uint) ((value ? 1 : 0) << 5));
            }
        }

        internal ushort VoaAmplitude
        {
            get { return (ushort) _deviceDriver.ReadRegister(RegisterAddress.VoaAmplitude, false); }
            set { _deviceDriver.WriteRegister(RegisterAddress.VoaAmplitude, (uint) value); }
        }

        internal LaserControlModes LaserControlMode
        {
            get
            {
                // Bits 4-5 of the channel select register, which also holds the AFPI index in bits
                // 2-3 and the FBG index in bits 0-1.
                uint value = _deviceDriver.ReadRegister(RegisterAddress.LaserControlChannelSelect, false);
                return (LaserControlModes) ((byte) ((value & 0x00000030) >> 4));
            }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlChannelSelect, false);
                // Only the two low bits of the mode are written, so a mode value above 3 keeps
                // only those bits; the 64-bit mask result is cast back to 32 bits.
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlChannelSelect, (uint) (currentValue & 0xFFFFFFFFFFFFFFCF) | (((byte) value & 0x03u) << 4));
            }
        }

        /// <summary>
        ///     2-bit field
        ///     Specifies the index of the channel the hardware will use for AFPI triggers.<br />
        ///     Write indices 0, 1, 2, or 3 as needed.
        /// </summary>
        internal int AfpiReferenceChannelIndex
        {
            get
            {
                uint value = _deviceDriver.ReadRegister(RegisterAddress.LaserControlChannelSelect, false);
                // Mask 0x0C, then shift right by 2; e.g. a register value of 0x2B gives 0x08 >> 2
                // = 2.
                return (int) (value & 0x0000000C) >> 02;
            }
            set
            {
                // Indices outside 0-3 throw before any register access.
                if (value < 0 || value > 3)
                    throw new ArgumentOutOfRangeException("AFPI Reference Channel Index", value, String.Format("Value must be 0, 1, 2, or 3.", (ushort) 0, (ushort) 1000));

                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlChannelSelect, false);
                // Clears bits 2-3 and adds the index shifted into them; e.g. index 3 adds 0x0C.
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlChannelSelect, (uint) ((long) (currentValue & 0xFFFFFFFFFFFFFFF3) + (value << 0x02)));
            }
        }

        internal int FbgReferenceChannelIndex
        {
            get
            {
                uint value = _deviceDriver.ReadRegister(RegisterAddress.LaserControlChannelSelect, false);
                // Bits 0-1 of the register; the setter below clears those two bits and adds the
                // index.
                return (int) (value & 0x00000003);
            }
            set
            {
                if (value < 0 || value > 3)
                    throw new ArgumentOutOfRangeException("FBG Reference Channel Index", value, String.Format("Value must be 0, 1, 2, or 3.", (ushort) 0, (ushort) 1000));

                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlChannelSelect, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlChannelSelect, (uint) ((long) (currentValue & 0xFFFFFFFFFFFFFFFC) + value));
            }
        }

        internal ushort BiasWaitCount
        {
            // Low 16 bits hold the bias wait count and high 16 bits the bias gain; each setter
            // rewrites one half and keeps the other.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasGainWait, false) & 0xFFFF); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasGainWait, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlBiasGainWait, ((currentValue & 0xFFFF0000) | (value)));
            }
        }

        internal ushort BiasGain
        {
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasGainWait, false) >> 16); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasGainWait, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlBiasGainWait, (currentValue & 0xFFFF) | (((uint) value) << 16));
            }
        }

        internal ushort BiasIsReadyTargetWidth
        {
            // BiasIsReadyTargetWidth is the low half and BiasTargetWidth the high half of the same
            // register.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasTargetWidth, false) & 0xFFFF); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasTargetWidth, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlBiasTargetWidth, ((currentValue & 0xFFFF0000) | (value)));
            }
        }

        internal ushort BiasTargetWidth
        {
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasTargetWidth, false) >> 16); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasTargetWidth, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlBiasTargetWidth, (currentValue & 0xFFFF) | (((uint) value) << 16));
            }
        }

        internal ushort TargetGratingLocationInCounts
        {
            // Cached count computed in WriteTargetGratingLocationToHardware; zero until that runs.
            get { return _targetGratingLocationInCounts; }
        }

        internal ushort TargetGratingLocationPercent
        {
            get { return _targetGratingLocationPercent; }
            set
            {
                // Inclusive 20-80 range; the value is stored, then converted to counts and written
                // at once.
                if (value < TargetGratingLocationPercentMinimum || value > TargetGratingLocationPercentMaximum)
                    throw new ArgumentOutOfRangeException("Target Grating Location", value, String.Format("Value must be greater than {0} and less than {1}.", TargetGratingLocationPercentMinimum, TargetGratingLocationPercentMaximum));

                _targetGratingLocationPercent = value;
                WriteTargetGratingLocationToHardware();
            }
        }

        internal ushort GratingAmplitudeThreshold
        {
            get
            {
                // Lookup uses the current speed; a speed with no stored entry, including the
                // initial -1, reads as the 0xFFFF default.
                return _gratingAmplitudeThresholdDictionary.ContainsKey(LaserScanSpeedInHz)
                    ? _gratingAmplitudeThresholdDictionary[_laserScanSpeedInHz]
                    : GratingAmplitudeThresholdDefault;
            }
            set
            {
                // Stored only for a speed in ValidLaserScanSpeeds; with no speed set yet the value
                // is dropped, and the hardware gets the default from the getter instead.
                if (ValidLaserScanSpeeds.Contains(LaserScanSpeedInHz))
                    _gratingAmplitudeThresholdDictionary[LaserScanSpeedInHz] = value;
                WriteGratingThresholdToHardware();
            }
        }

        internal Dictionary<int, ushort> GratingAmplitudeThresholdDictionary
        {
            // Returns the live dictionary, so callers can add or change per-speed thresholds; a
            // change reaches hardware on the next threshold write or speed change.
            get { return _gratingAmplitudeThresholdDictionary; }
        }


        internal ushort BiasResetValue
        {
            // High 16 bits of the register whose low half holds the target grating location
            // written by WriteTargetGratingLocationToHardware.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasResetGrating, false) >> 16); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasResetGrating, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlBiasResetGrating, (currentValue & 0xFFFF) | (((uint) value) << 16));
            }
        }

        internal ushort ScanWaitCount
        {
            // Low half is the scan wait count and high half the scan gain, with the same
            // read-modify-write scheme as the bias pair.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanGainWait, false) & 0xFFFF); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanGainWait, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanGainWait, ((currentValue & 0xFFFF0000) | (value)));
            }
        }

        internal ushort ScanGain
        {
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanGainWait, false) >> 16); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanGainWait, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanGainWait, (currentValue & 0xFFFF) | (((uint) value) << 16));
            }
        }

        internal ushort ScanIsReadyTargetWidth
        {
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanTargetWidth, false) & 0xFFFF); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanTargetWidth, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanTargetWidth, ((currentValue & 0xFFFF0000) | (value)));
            }
        }

        internal ushort ScanTargetWidth
        {
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanTargetWidth, false) >> 16); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanTargetWidth, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanTargetWidth, (currentValue & 0xFFFF) | (((uint) value) << 16));
            }
        }

        internal ushort TargetScanAmpSpanInCounts
        {
            // Cached count from WriteTargetScanAmpSpanToHardware; it also feeds PicometersToCounts
            // and the ramp slope limits.
            get { return _targetScanAmpSpanInCounts; }
        }

        internal ushort TargetScanAmpSpanPercent
        {
            get { return _targetScanAmpSpanPercent; }
            set
            {
                // Inclusive 10-90; after the write the span changed event is raised on the
                // caller's thread.
                if (value < TargetScanAmpSpanPercentMinimum || value > TargetScanAmpSpanPercentMaximum)
                    throw new ArgumentOutOfRangeException("Target Scan", value, String.Format("Value must be greater than {0} and less than {1}.", TargetScanAmpSpanPercentMinimum, TargetScanAmpSpanPercentMaximum));

                _targetScanAmpSpanPercent = value;
                WriteTargetScanAmpSpanToHardware();
                OnLaserScanSpanChanged();
            }
        }

        internal ushort ScanResetValue
        {
            // High half of the register whose low half holds the span in counts.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanResetSpan, false) >> 16); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanResetSpan, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanResetSpan, (currentValue & 0xFFFF) | (((uint) value) << 16));
            }
        }

        internal ushort ScanAmpFixedChange
        {
            // Only the low 16 bits of the scan change register are set here; the upper half is
            // kept.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanChange, false) & 0xFFFF); }
            set
            {
                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanChange, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanChange, ((currentValue & 0xFFFF0000) | (value)));
            }
        }

        internal ushort PeaksLeft
        {
            // Low 16 bits of the shared peaks register.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanPeaksRightLeft, false) & 0xFFFF); }
            set
            {
                // Inclusive 0-1000; each write raises LaserScanSpanChanged but does not recompute
                // the cached span counts or the AFPI delta.
                if (value < PeaksLeftMinimum || value > PeaksLeftMaximum)
                    throw new ArgumentOutOfRangeException("Peaks Left", value, String.Format("Value must be greater than {0} and less than {1}.", PeaksLeftMinimum, PeaksLeftMaximum));

                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanPeaksRightLeft, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanPeaksRightLeft, ((currentValue & 0xFFFF0000) | (value)));
                OnLaserScanSpanChanged();
            }
        }

        internal ushort PeaksRight
        {
            // High 16 bits of the same register.
            get { return (ushort) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanPeaksRightLeft, false) >> 16); }
            set
            {
                if (value < PeaksRightMinimum || value > PeaksRightMaximum)
                    throw new ArgumentOutOfRangeException("Peaks Right", value, String.Format("Value must be greater than {0} and less than {1}.", PeaksRightMinimum, PeaksRightMaximum));

                uint currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanPeaksRightLeft, false);
                _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanPeaksRightLeft, (currentValue & 0xFFFF) | (((uint) value) << 16));
                OnLaserScanSpanChanged();
            }
        }

        internal uint ReadyCountMin
        {
            // Full 32-bit registers, with no range check in these setters.
            get { return _deviceDriver.ReadRegister(RegisterAddress.LaserControlReadyCountMin, false); }
            set { _deviceDriver.WriteRegister(RegisterAddress.LaserControlReadyCountMin, value); }
        }

        internal uint ReadyCountMax
        {
            get { return _deviceDriver.ReadRegister(RegisterAddress.LaserControlReadyCountMax, false); }
            set { _deviceDriver.WriteRegister(RegisterAddress.LaserControlReadyCountMax, value); }
        }

        internal LaserControlStatus LaserControlStatus
        {
            // Only the low byte of the status register is kept and read as flags.
            get { return (LaserControlStatus) ((byte) _deviceDriver.ReadRegister(RegisterAddress.LaserControlStatus, true)); }
        }

        internal ulong ReadyCount
        {
            get { return ((ulong) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlIsReadyCountLSB, true)) << 32) + _deviceDriver.ReadRegister(RegisterAddress.LaserControlIsReadyCountMSB, true); }
        }

        internal ulong CalibrationReadyCount
        {
            get { return ((ulong) (_deviceDriver.ReadRegister(RegisterAddress.CalibrationIsReadyCountLSB, true)) << 32) + _deviceDriver.ReadRegister(RegisterAddress.CalibrationIsReadyCountMSB, true); }
        }

        internal ulong ReadyAttempts
        {
            get { return ((ulong) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlIsReadyAttemptsLSB, true)) << 32) + _deviceDriver.ReadRegister(RegisterAddress.LaserControlIsReadyAttemptsMSB, true); }
        }

        internal ulong BiasAttempts
        {
            get { return (ulong) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasAttempts, true)); }
        }

        internal ulong ScanAttempts
        {
            get { return (ulong) (_deviceDriver.ReadRegister(RegisterAddress.LaserControlScanAttempts, true)); }
        }

        public int LaserScanSpeedInHz
        {
            // -1 until the first SetLaserScanSpeed call; the new speed is stored before the change
            // task finishes.
            get { return _laserScanSpeedInHz; }
        }


        public bool IsAcquiringSimultaneousFullSpectra
        {
            // True at 200 Hz and below, e.g. 100 Hz yes and 250 Hz no; also true while the speed
            // is still -1.
            get { return LaserScanSpeedInHz <= _AcquireSimultaneousFullSpectraMaxRateInHz; }
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Does nothing while a run is already enabled; reset is passed to the task and makes it
        /// rebuild the bins from a leading ramp before adjusting.
        /// </summary>
        internal void StartAdjustLaserLinearScan(bool reset)
        {
            if (!_linearizeScanFrequencyEnabled)
            {
                _linearizeScanFrequencyEnabled = true;
                var loop = ++_linearizeScanLoop;
                // LongRunning asks for a dedicated thread for a loop that mostly sleeps between
                // hardware updates.
                Task.Factory.StartNew(() => UpdateSlopeCorrectionBins(reset, loop), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Only clears the flag; the running loop sees it at its next check, which can come after a
        /// sleep of several seconds, and the bins already written stay in hardware.
        /// </summary>
        internal void StopAdjustLaserLinearScan()
        {
            if (_linearizeScanFrequencyEnabled)
            {
                _linearizeScanFrequencyEnabled = false;
            }
        }

        #endregion


        #region New B518 Laser Commands

        /// <summary>
        /// Validates the speed, then programs it on a background task. With waitForReadyStatus
        /// false the call returns before any register is written, and a task exception reaches no
        /// caller; with it true, Wait rethrows a failure wrapped in AggregateException.
        /// </summary>
        internal void SetLaserScanSpeed(int laserScanSpeedInHz, bool allowAllValidSpeeds = false, bool saveToConfiguration = false, bool waitForReadyStatus = true)
        {
            // Refuses a new change while the flag is set, whether the earlier task is being waited
            // on or running in the background.
            if (_laserScanSpeedChangeInProgress)
                throw new InvalidOperationException("A laser scan speed change is already in progress. Please wait until it completes before retrying.");

            // allowAllValidSpeeds checks against the full valid list and re-applies even the
            // current speed; otherwise the speed must be in the available list, and an unchanged
            // speed returns early.
            if (allowAllValidSpeeds)
            {
                if (!ValidLaserScanSpeeds.Contains(laserScanSpeedInHz))
                    throw new ArgumentException(String.Format("Invalid laser scan speed. Valid scan speeds are {0} Hz.",
                        String.Join(" ", ValidLaserScanSpeeds.Select(a => a.ToString()))));
            }
            else
            {
                if (!_availableLaserScanSpeeds.Contains(laserScanSpeedInHz))
                    throw new ArgumentException(String.Format("Invalid laser scan speed. Available scan speeds are {0} Hz.",
                        String.Join(" ", AvailableLaserScanSpeeds.Select(a => a.ToString()))));

                if (laserScanSpeedInHz == _laserScanSpeedInHz)
                    return;
            }

            // The field is updated before the task runs, so the event arguments and the waits after
            // the new timing is written use the new speed.
            var previousLaserScanSpeedInHz = _laserScanSpeedInHz;
            // Saved so the finally block can restore it after the change forces other values.
            uint currentGasCellCorrectionAlpha = _calibrationController.GasCellCorrectionAlpha;
            _laserScanSpeedInHz = laserScanSpeedInHz;
            // Set before the task starts, so that a second call made straight after this one is
            // refused by the check above.
            _laserScanSpeedChangeInProgress = true;

            var command = Task.Factory.StartNew(() =>
            {
                try
                {
                    uint peakTimeoutInMicroseconds, readyTimeoutInMicroseconds, readCountMax, readCountMin, scanTargetWidth, interSweepTimeUsed, gasCellCorrectionAccumulator;
                    // The original configuration stays in currentSoaMode; bit 0 is cleared only in
                    // the hardware write below, so the later write of currentSoaMode sets bit 0
                    // back as it was read.
                    uint currentSoaMode = _deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true);
                    // Forced for the duration of the change and restored in finally.
                    _calibrationController.GasCellCorrectionAlpha = 0x0FF;
                    LaserControlModes currentLaserMode = LaserControlMode;
                    // The laser mode is restored only after the new timing is active and the
                    // changed event has run.
                    LaserControlMode = LaserControlModes.Off;
                    _deviceDriver.WriteRegister(RegisterAddress.SystemConfiguration, currentSoaMode & ~((uint) 0x1));

                    // Allow at least one scan to pass to properly disable the laser. That scan runs at
                    // the previous speed, or at the new one on the first change.
                    Thread.Sleep(1000/(previousLaserScanSpeedInHz > 0 ? previousLaserScanSpeedInHz : LaserScanSpeedInHz));

                    // Oversample stays 0 except at 2000, 4000 and 5000 Hz.
                    uint gratingOversample = 0;
                    // Bits 23 and 19 are cleared here and set again only by the fastest cases:
                    // 2000 Hz sets bit 19, and 4000 and 5000 Hz set both.
                    currentSoaMode = (currentSoaMode & 0xFF7FFFFF);
                    currentSoaMode = (currentSoaMode & 0xFFF7FFFF);

                    // Per-speed timing, read-count and bin-count table; every value assigned here
                    // is written or used below, and speeds with no case, such as 1000 Hz, take
                    // default.
                    switch (laserScanSpeedInHz)
                    {
                        case 1: // 500 KHz / 1  Hz : 500,000
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 500000;
                            scanTargetWidth = 32768;
                            readCountMin = 0x2;
                            readCountMax = 0x200;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 0;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        case 2:  // 500 KHz / 2  Hz : 250,000
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 250000;
                            scanTargetWidth = 39062;
                            readCountMin = 0x4;
                            readCountMax = 0x100;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 1;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        case 4:  // 500 KHz / 4  Hz : 125,000
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 125000;
                            scanTargetWidth = 39062;
                            readCountMin = 0x8;
                            readCountMax = 0x80;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 2;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        case 8:  // 500 KHz / 8  Hz : 62,500
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 62500;
                            scanTargetWidth = 19531;
                            readCountMin = 0x10;
                            readCountMax = 0x80;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 3;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        case 10:  // 500 KHz / 10 Hz : 50,000
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 50000;
                            scanTargetWidth = 31250;
                            readCountMin = 19;
                            readCountMax = 0x40;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 4;
                            _preLinearizeBinCount = 4;
                            _postLinearizeBinCount = 2;
                            break;

                        case 16:  // 500 KHz / 16 Hz : 31,250
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 31250;
                            scanTargetWidth = 39062;
                            readCountMin = 0x20;
                            readCountMax = 0x20;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 4;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        case 32:  // 500 KHz / 32 Hz : 15,625
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 15625;
                            scanTargetWidth = 39062;
                            readCountMin = 0x40;
                            readCountMax = 0x10;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 5;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        case 64:  // 500 KHz / 64 Hz : 7,813
                            peakTimeoutInMicroseconds = 500000;
                            readyTimeoutInMicroseconds = 7813;
                            scanTargetWidth = 19531;
                            readCountMin = 0x80;
                            readCountMax = 0x10;
                            interSweepTimeUsed = 548576;
                            gasCellCorrectionAccumulator = 6;
                            _preLinearizeBinCount = 2;
                            _postLinearizeBinCount = 1;
                            break;

                        // 100 and 101 Hz share one set of values.
                        case 100:  // 524 KHz / 100Hz : 5,000
                        case 101:
                            peakTimeoutInMicroseconds = 522500;
                            readyTimeoutInMicroseconds = 5000;
                            scanTargetWidth = 25000;
                            readCountMin = 0xb4;
                            readCountMax = 0x08;
                            interSweepTimeUsed = 526076;
                            gasCellCorrectionAccumulator = 4;
                            _preLinearizeBinCount = 4;
                            _postLinearizeBinCount = 2;
                            break;

                        case 250:  // 524 KHz / 250Hz :   2,000
                            peakTimeoutInMicroseconds = 522500;
                            readyTimeoutInMicroseconds = 2000;
                            scanTargetWidth = 20000;
                            readCountMin = 450;
                            readCountMax = 0x04;
                            interSweepTimeUsed = 526076;
                            gasCellCorrectionAccumulator = 8;
                            _preLinearizeBinCount = 4;
                            _postLinearizeBinCount = 0;
                            break;

                        case 500:  // 524 KHz / 500Hz :   1,000
                            peakTimeoutInMicroseconds = 524000;
                            readyTimeoutInMicroseconds = 1000;
                            scanTargetWidth = 20000;
                            readCountMin = 900;
                            readCountMax = 0x2;
                            interSweepTimeUsed = 524576;
                            gasCellCorrectionAccumulator = 9;
                            _preLinearizeBinCount = 3;
                            _postLinearizeBinCount = 1;
                            break;

                        case 2000:
                            peakTimeoutInMicroseconds = 524250;
                            readyTimeoutInMicroseconds = 250;
                            scanTargetWidth = 10000;
                            readCountMin = 0xed8;
                            readCountMax = 0x1;
                            interSweepTimeUsed = 524326;
                            gasCellCorrectionAccumulator = 11;
                            gratingOversample = 2;
                            _preLinearizeBinCount = 0;
                            _postLinearizeBinCount = 0;
                            currentSoaMode |= (1 << 0x13);
                            break;

                        case 4000:
                            peakTimeoutInMicroseconds = 524250;
                            readyTimeoutInMicroseconds = 0x7d;
                            scanTargetWidth = 5000;
                            readCountMin = 0x1DB0;  // 7600
                            readCountMax = 1;
                            interSweepTimeUsed = 524326;
                            gasCellCorrectionAccumulator = 12;
                            gratingOversample = 2;
                            _preLinearizeBinCount = 0;
                            _postLinearizeBinCount = 0;
                            currentSoaMode |= (1 << 0x17);
                            currentSoaMode |= (1 << 0x13);
                            break;

                        case 5000:
                            peakTimeoutInMicroseconds = 524250;
                            readyTimeoutInMicroseconds = 0x64;
                            scanTargetWidth = 4000;
                            readCountMin = 0x251C; // 9500
                            readCountMax = 1;
                            interSweepTimeUsed = 524326;
                            gasCellCorrectionAccumulator = 12;
                            gratingOversample = 1;
                            _preLinearizeBinCount = 0;
                            _postLinearizeBinCount = 0;
                            currentSoaMode |= (1 << 0x17);
                            currentSoaMode |= (1 << 0x13);
                            break;

                        // Reached for 1000 Hz among the valid speeds.
                        default:
                            peakTimeoutInMicroseconds = 524250;
                            readyTimeoutInMicroseconds = 0x1f4;
                            scanTargetWidth = 20000;
                            readCountMin = 0x76c;
                            readCountMax = 0x01;
                            interSweepTimeUsed = 524326;
                            gasCellCorrectionAccumulator = 10;
                            _preLinearizeBinCount = 0;
                            _postLinearizeBinCount = 0;
                            break;
                    }

                    // The register layout depends on the FPGA version: the oldest layout writes
                    // the peak timeout to 0x41, and later ones write the ready timeout to 0x45
                    // instead.
                    if (_versionController.FpgaVersion < Version.Parse("9.11.0.0"))
                    {
                        _deviceDriver.WriteRegister(0x40, interSweepTimeUsed);  // time in microseconds to set after the sweep ends to allow the laser to change modes
                        _deviceDriver.WriteRegister(0x41, peakTimeoutInMicroseconds);  // time in microseconds to wait for a peak after the sweep ends
                        // Read-count max and min share register 0x42 here, with max in the high 16
                        // bits, so min is clamped to 65535 first; e.g. 9500 stays 9500.
                        readCountMin = Math.Min(readCountMin, UInt16.MaxValue);
                        _deviceDriver.WriteRegister(0x42, (readCountMax << 16) + readCountMin);
                        _deviceDriver.WriteRegister(0x43, scanTargetWidth); // number of samples per scan
                    }
                    else if (_versionController.FpgaVersion < Version.Parse("9.12.0.0"))
                    {
                        _deviceDriver.WriteRegister(0x40, interSweepTimeUsed);  // time in microseconds to set after the sweep ends to allow the laser to change modes
                        _deviceDriver.WriteRegister(0x45, readyTimeoutInMicroseconds); // time in microseconds to wait until the status is ready after a peak is detected
                        readCountMin = Math.Min(readCountMin, UInt16.MaxValue);
                        _deviceDriver.WriteRegister(0x42, (readCountMax << 16) + readCountMin);
                        _deviceDriver.WriteRegister(0x43, scanTargetWidth); // number of samples per scan
                    }
                    else if (_versionController.FpgaVersion < Version.Parse("10.1.0.0"))
                    {
                        // From this layout on, the inter-sweep time and read-count min are written
                        // 16 times larger, e.g. 450 becomes 7200. The clamp then applies to the
                        // shifted value, so 9500 becomes 152000 and is clamped to 65535.
                        interSweepTimeUsed <<= 4;
                        readCountMin <<= 4;
                        _deviceDriver.WriteRegister(0x40, interSweepTimeUsed);  // time in microseconds to set after the sweep ends to allow the laser to change modes
                        _deviceDriver.WriteRegister(0x45, readyTimeoutInMicroseconds); // time in microseconds to wait until the status is ready after a peak is detected
                        readCountMin = Math.Min(readCountMin, UInt16.MaxValue);
                        _deviceDriver.WriteRegister(0x42, (readCountMax << 16) + readCountMin);
                        _deviceDriver.WriteRegister(0x43, scanTargetWidth); // number of samples per scan
                        _deviceDriver.WriteRegister(0x39, gratingOversample);
                    }
                    else
                    {
                        // Newest layout: max and min go to separate registers, so min is not
                        // clamped, and 9500 is written as 152000.
                        interSweepTimeUsed <<= 4;
                        readCountMin <<= 4;

                        _deviceDriver.WriteRegister(0x40, interSweepTimeUsed);  // time in microseconds to set after the sweep ends to allow the laser to change modes
                        _deviceDriver.WriteRegister(0x45, readyTimeoutInMicroseconds); // time in microseconds to wait until the status is ready after a peak is detected
                        _deviceDriver.WriteRegister(0x41, readCountMax);
                        _deviceDriver.WriteRegister(0x42, readCountMin);
                        _deviceDriver.WriteRegister(0x43, scanTargetWidth); // number of samples per scan
                        _deviceDriver.WriteRegister(0x39, gratingOversample);
                    }

                    // Takes the value after any shift and clamp; e.g. 450 at 250 Hz gives 450 on
                    // the two oldest layouts and 7200 on the newer ones.
                    _rampStep = (int) readCountMin;

                    _calibrationController.GasCellCorrectionAccumulator = gasCellCorrectionAccumulator;

                    // Rewritten because span and location counts follow the sample count, and the
                    // threshold is stored per speed, so the new speed may have its own entry.
                    WriteTargetScanAmpSpanToHardware();
                    WriteTargetGratingLocationToHardware();
                    WriteGratingThresholdToHardware();

                    // Integer arithmetic with location 12000, span 16000, 99 and 55 peaks and the
                    // 100 Hz bins (4 before, 2 after): first = 12000 - 16000 × 99 / 154 - 4 × 256
                    // = 12000 - 10285 - 1024 = 691, and last = 12000 + 5714 + 512 = 18226.
                    FirstRampSlopePeakLocationInCounts = _targetGratingLocationInCounts - (_targetScanAmpSpanInCounts * PeaksLeft/(PeaksLeft+PeaksRight)) - (_preLinearizeBinCount * _RampSlopeCorrectionBinSizeInAdcSamples);
                    LastRampSlopePeakLocationInCounts = _targetGratingLocationInCounts + (_targetScanAmpSpanInCounts * PeaksRight/(PeaksLeft+PeaksRight)) + (_postLinearizeBinCount * _RampSlopeCorrectionBinSizeInAdcSamples);
                    // The table is cleared in memory and pushed to hardware before the changing
                    // event, so handlers run with no slope correction active.
                    ResetAllSlopeCorrectionBinsToZero();
                    UpdateSlopeCorrectionBin();
                    // Raised on the task thread before the laser is re-enabled.
                    OnLaserScanSpeedChanging(_laserScanSpeedInHz, saveToConfiguration);
                
                    // Re-enables with the original bits plus the speed-specific bits 19 and 23.
                    _deviceDriver.WriteRegister(RegisterAddress.SystemConfiguration, currentSoaMode);
                    // Two scans at the new speed, e.g. 20 ms at 100 Hz; integer division gives 0
                    // ms at 4000 and 5000 Hz.
                    Thread.Sleep(2000/LaserScanSpeedInHz);

                    OnLaserScanSpeedChanged(_laserScanSpeedInHz, saveToConfiguration);
                    LaserControlMode = currentLaserMode;

                    // The result is not checked, so after up to 10 s the change continues whether
                    // or not the status became ready.
                    WaitForLaserStatus(10000);
                    // Alpha is held at zero for two seconds, after which finally restores the
                    // value saved before the change.
                    _calibrationController.GasCellCorrectionAlpha = 0;
                    Thread.Sleep(2000);
                }
                finally
                {
                    // Also reached when a register access or an event handler throws, so a later
                    // change is not refused and alpha is not left forced.
                    _calibrationController.GasCellCorrectionAlpha = currentGasCellCorrectionAlpha;
                    _laserScanSpeedChangeInProgress = false;
                }
            });
            if (waitForReadyStatus)
                command.Wait();
        }

        /// <summary>
        /// Polls every 25 ms until all requested flags are set or the timeout passes, and returns
        /// whether they were set. A zero or negative timeout returns false without reading the
        /// status, and a success still waits out the 25 ms sleep.
        /// </summary>
        internal bool WaitForLaserStatus(int timeoutInMilliseconds, LaserControlStatus requestedLaserControlStatus = LanraTix.Hyperion.Instrument.Device.LaserControlStatus.IsReady)
        {
            bool commandSucceeded = false;
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            while (commandSucceeded == false && stopWatch.ElapsedMilliseconds < timeoutInMilliseconds)
            {
                commandSucceeded = (LaserControlStatus & requestedLaserControlStatus) == requestedLaserControlStatus;
                Thread.Sleep(25);
            }

            return commandSucceeded;
        }

        internal ushort PicometersToCounts(ushort picometers)
        {
            // The scan span in picometers is the number of peak gaps times 800, e.g. 153 × 800 =
            // 122400. With a 16000-count span that is about 0.1307 counts per picometer, so 1000
            // pm gives 130 counts after truncation.
            var scanRangeInPicometers = (PeaksLeft + PeaksRight - 1)*_AfpiFsrInPicometers;
            var countsPerPicometer = (double) _targetScanAmpSpanInCounts/scanRangeInPicometers;
            return (ushort) (picometers*countsPerPicometer);
        }

        /// <summary>
        ///     Converts an integer based value in nanoseconds to a fixed-point counts index.
        ///     The fixed-point index is suitable for indexing the laser bins using the default 16-bit
        ///     left shift but any shift value can be used with an integer result.
        /// </summary>
        /// <param name="delayInNanoseconds"> Delay in nanoseconds. </param>
        /// <param name="leftShift"> The additional left shift applied to the result. Max of 32 - log2(# of samples per sweep) </param>
        /// <returns> A FPGA laser bin value, left shifted by the specified amount. </returns>
        internal uint NanosecondsToFixedPointCounts(uint delayInNanoseconds, int leftShift = 16)
        {
            // A sweep is half a scan period: 500000 ns at 1000 Hz. With 20000 samples each count
            // is 25 ns, so a 1000 ns delay is 40 counts, or 2621440 after the default 16-bit
            // shift.
            var sweepTimeInNanoseconds = 1.0/(2*LaserScanSpeedInHz)*1000.0*1000.0*1000.0;
            var nanosecondsPerScaledScanCount = sweepTimeInNanoseconds/NumberOfSamplesPerScan;
            var unscaledScanCounts = delayInNanoseconds/nanosecondsPerScaledScanCount;

            return (uint) (unscaledScanCounts*(1 << leftShift));
        }

        private void OnLaserScanSpeedChanging(int laserScanSpeedInHz, bool saveToConfiguration)
        {
            // Copied to a local so that a handler removed on another thread between the null check
            // and the call cannot cause a call on null; the other two raisers follow the same
            // pattern.
            var scanSpeedChanging = LaserScanSpeedChanging;
            if (scanSpeedChanging != null) scanSpeedChanging(this, new LaserScanSpeedEventArgs(laserScanSpeedInHz, saveToConfiguration));
        }

        private void OnLaserScanSpeedChanged(int laserScanSpeedInHz, bool saveToConfiguration)
        {
            var scanSpeedChanged = LaserScanSpeedChanged;
            if (scanSpeedChanged != null) scanSpeedChanged(this, new LaserScanSpeedEventArgs(laserScanSpeedInHz, saveToConfiguration));
        }

        private void OnLaserScanSpanChanged()
        {
            var scanSpanChanged = LaserScanSpanChanged;
            if (scanSpanChanged != null) scanSpanChanged(this, new EventArgs());
        }

        /// <summary>
        /// Pushes the whole in-memory table to hardware on every call, then waits for a sweep to
        /// load it; it needs a positive LaserScanSpeedInHz, because the wait divides by it.
        /// </summary>
        private void UpdateSlopeCorrectionBin()
        {
            // Each bin is written as an address followed by its data; the correction is truncated
            // toward zero, and a negative value is passed as its two's complement bit pattern.
            for (int i = 0; i < _RampSlopeCorrectionBinCount; i++)
            {
                _deviceDriver.WriteRegister(RegisterAddress.RampSlopeCorrectionAddress, (uint) i);
                _deviceDriver.WriteRegister(RegisterAddress.RampSlopeCorrectionData, (uint) (int) _rampSlopeCorrections[i]);
            }
            // Bit 0 is always set and bit 1 is set while the flag is false, so successive calls
            // alternate between configuration values 3 and 1, starting with 3.
            _deviceDriver.WriteRegister(RegisterAddress.RampSlopeCorrectionConfiguration, (uint)(1 | (_isUsingSlopeCorrectionBufferB ? 0 : 2)));
            _isUsingSlopeCorrectionBufferB = !_isUsingSlopeCorrectionBufferB;
            System.Threading.Thread.Sleep(2000 / LaserScanSpeedInHz); //Wait for the next sweep to load the correction table. (2x the max time to be safe)
        }

        /// <summary>
        /// Clears only the in-memory table; hardware keeps its bins until the next
        /// UpdateSlopeCorrectionBin.
        /// </summary>
        private void ResetAllSlopeCorrectionBinsToZero()
        {
            for (int i = 0; i < _RampSlopeCorrectionBinCount; i++)
            {
                _rampSlopeCorrections[i] = 0;
            }
        }

        private void SetLeadingSlopeCorrectionBins(int firstBinIndex, double firstBinCorrection, double adjustmentFactor)
        {
            for (int i = 0; i < firstBinIndex; i++)
            {
                // Linear ramp over bins 0 to firstBinIndex - 1, from -_rampStep toward
                // adjustmentFactor × firstBinCorrection at firstBinIndex. E.g. step 7200, first
                // bin 4 and a target of 0 give -7200, -5400, -3600 and -1800. With firstBinIndex 0
                // nothing is written.
                _rampSlopeCorrections[i] = -_rampStep + i*((_rampStep + adjustmentFactor*firstBinCorrection)/firstBinIndex);
            }
        }

        /// <summary>
        /// Finds which bins hold AFPI peaks, optionally rebuilds the table from a leading ramp,
        /// then repeatedly adjusts the peak bins against their errors, pushes the table and
        /// measures again. It holds while the error stays small and ends when linearization is
        /// stopped or superseded.
        /// </summary>
        internal void UpdateSlopeCorrectionBins(bool reset, int loop)
        {
            int timesWithErrorOverThreshold = 0;
            // Passed as the first argument of every later error measurement, e.g. 500 at 1000 Hz;
            // only the first, full-table measurement uses 5.
            int uncorrectableErrorAccumulatorMax = LaserScanSpeedInHz/2;

            // custom tuned parameters
            double startingBinAdjustmentFactor = 1;
            // These defaults serve speeds without a case below; only 1000 Hz sets a nonzero
            // mainAdjustmentFactor, which is used only as the leading-ramp target when reset is
            // true.
            double afterThresholdAdjustmentFactor = .15;
            double startingErrorThreshold = .1;
            double mainAdjustmentFactor = 0;
            // sleepTime acts as a gain in the correction step, not as a wait.
            var sleepTime = 96.0;

            switch (LaserScanSpeedInHz)
            {
                case 1000:
                    // inner parameter tuning
                    startingBinAdjustmentFactor = 1;
                    afterThresholdAdjustmentFactor = .75;
                    startingErrorThreshold = 1.18;
                    mainAdjustmentFactor = 20000;
                    sleepTime = 32;
                    break;
                case 500:
                    // inner parameter tuning
                    afterThresholdAdjustmentFactor = 0.5;
                    startingErrorThreshold = 0.25;
                    sleepTime = 48;
                    break;
                case 250:
                    // inner parameter tuning
                    afterThresholdAdjustmentFactor = 0.2;
                    startingErrorThreshold = 0.2;
                    sleepTime = 64;
                    break;
                case 10:
                    // inner parameter tuning
                    afterThresholdAdjustmentFactor = .1;
                    startingErrorThreshold = .75;
                    break;
            }
            // The first measurement covers all 128 bins, and its leading and trailing zero errors
            // mark where the peaks start and end.
            var errors = CalculateSlopeCorrectionBinErrors(5, 0, 127, 0);

            // E.g. zero errors in bins 0-9 and 120-127 give firstBin 10 and lastBin 119; with the
            // 100 Hz bins this yields firstPeakBin 14 and peakCount 106.
            var firstBin = errors.TakeWhile(err => err == 0).Count();
            // lastBin is the index of the last nonzero error. With all-zero errors it is 128 - 128
            // - 1 = -1.
            var lastBin = errors.Length - errors.Reverse().TakeWhile(err => err == 0).Count() - 1;

            // The bins kept before the peaks are inside the adjusted range but excluded from the
            // max-error check.
            var firstPeakBin = firstBin + _preLinearizeBinCount;
            var peakCount = lastBin - firstPeakBin + 1;

            Console.WriteLine("First {0}, Last {1}, Max Error First {2}, Max Error count {3}, Target {4}", firstBin, lastBin, firstPeakBin, peakCount, _afpiTargetDeltaInCounts);

            // The averages below need at least one peak bin. Without one, as when no AFPI peaks
            // are detected, there is nothing to correct and linearization ends.
            if (peakCount < 1)
            {
                // Only the latest run clears the flag, so an older run ending here cannot stop a
                // newer one.
                if (loop == _linearizeScanLoop)
                    _linearizeScanFrequencyEnabled = false;
                return;
            }

            if (reset)
            {
                // Rebuilds from zero: the leading bins ramp from -_rampStep toward
                // mainAdjustmentFactor, the rest stay zero, and a one-second wait follows before
                // the next measurement.
                ResetAllSlopeCorrectionBinsToZero();
                SetLeadingSlopeCorrectionBins(firstBin,mainAdjustmentFactor, startingBinAdjustmentFactor);
                UpdateSlopeCorrectionBin();
                Thread.Sleep(1000);
            }
            int loopCount = 0;
            // From here on errors are measured only over the peak range found above; the range is
            // not detected again inside the loop.
            errors = CalculateSlopeCorrectionBinErrors(uncorrectableErrorAccumulatorMax, firstBin, lastBin, 0);
            // main newton error approximation loop
            do
            {
                // The average is taken over the same bins the step adjusts, so the adjustments in
                // each pass sum to zero and the total correction over the range stays as it was,
                // up to rounding.
                var avgError = errors.Skip(firstBin).Take(lastBin - firstBin + 1).Average();
                timesWithErrorOverThreshold = 0;

                // apply newton approximation step to all bins between first and last peak
                for (int i = firstBin; i <= lastBin; i++)
                {
                    // Counted only for the log line.
                    if (Math.Abs(errors[i]) > startingErrorThreshold)
                        timesWithErrorOverThreshold++;

                    // The gain is sleepTime × speed / 1000: 32 at 1000 Hz, 24 at 500, 16 at 250
                    // and 0.96 at 10 Hz. E.g. at 1000 Hz an error of 2.0 against an average of 0.5
                    // adds 48.
                    _rampSlopeCorrections[i] += (errors[i] - avgError)*sleepTime*LaserScanSpeedInHz/1000.0;
                }
                // Below 1000 Hz the leading ramp is rebuilt on each pass to end at the first bin's
                // new correction, so the bins before the peaks follow it.
                if (LaserScanSpeedInHz < 1000)
                    SetLeadingSlopeCorrectionBins(firstBin, _rampSlopeCorrections[firstBin], startingBinAdjustmentFactor);
                
                // make the bins after the last peak a linear extrapolation of the previous bin
                for (int i = lastBin + 1; i < _RampSlopeCorrectionBinCount; i++)
                {
                    // E.g. a last-bin correction of 100 with factor 0.15 gives 115, 130 and 145 in
                    // the following bins; a negative last-bin value grows more negative.
                    _rampSlopeCorrections[i] = _rampSlopeCorrections[lastBin]*(1 + (i - lastBin)*afterThresholdAdjustmentFactor);
                }


                UpdateSlopeCorrectionBin();

                // Waits fifty scans before measuring, e.g. 50 ms at 1000 Hz and 5 s at 10 Hz.
                Thread.Sleep(50000/LaserScanSpeedInHz);
                errors = CalculateSlopeCorrectionBinErrors(uncorrectableErrorAccumulatorMax, firstBin, lastBin, 0);
                // Largest absolute error over the peak bins only; the peakCount guard above keeps
                // this range non-empty.
                var maxError = errors.Skip(firstPeakBin).Take(peakCount).Select(Math.Abs).Max();
                var err = _rampSlopeCorrections.Skip(firstBin).Take((lastBin - firstBin + 1)).Sum();
                Console.WriteLine(" --- {0} - # Above Threshold {1} - Max Err {2:F2}, Sum = {3:F2} - Updated @ {4}", loopCount + 1, timesWithErrorOverThreshold, maxError, err, DateTime.Now);

                // Once below threshold the loop holds, measuring every 5 s without changing the
                // table, and resumes corrections only when the error reaches threshold + 0.025 or
                // the run ends; e.g. at 500 Hz it holds from below 0.25 until 0.275.
                if (maxError < startingErrorThreshold)
                {
                    do
                    {
                        Console.WriteLine(" --- Sleeping @ {0}, Max Err = {1:F2}, Sum = {2:F2} --- ", DateTime.Now, maxError, err);
                        Thread.Sleep(5000);
                        errors = CalculateSlopeCorrectionBinErrors(uncorrectableErrorAccumulatorMax, firstBin, lastBin, 0);
                        maxError = errors.Skip(firstPeakBin).Take(peakCount).Select(Math.Abs).Max();
                        err = _rampSlopeCorrections.Skip(firstBin).Take((lastBin - firstBin + 1)).Sum();
                    } while (_linearizeScanFrequencyEnabled && loop == _linearizeScanLoop && maxError < startingErrorThreshold+.025);

                    loopCount = 0;
                }
            } while (_linearizeScanFrequencyEnabled && loop == _linearizeScanLoop);
        }

        private void WriteTargetScanAmpSpanToHardware()
        {
            // Integer arithmetic: 80 × 20000 / 100 = 16000, and the cast keeps only 16 bits. The
            // count goes to the low half of the span register, keeping ScanResetValue in the high
            // half.
            _targetScanAmpSpanInCounts = (ushort) (_targetScanAmpSpanPercent*NumberOfSamplesPerScan/100);
            // Divided by the peak gaps, using the peak registers as they are now.
            _afpiTargetDeltaInCounts = (double) _targetScanAmpSpanInCounts/(PeaksLeft + PeaksRight - 1);
            var currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlScanResetSpan, false);
            _deviceDriver.WriteRegister(RegisterAddress.LaserControlScanResetSpan, ((currentValue & 0xFFFF0000) | (_targetScanAmpSpanInCounts)));
        }

        private void WriteTargetGratingLocationToHardware()
        {
            // E.g. 60 × 20000 / 100 = 12000, written to the low half so BiasResetValue in the high
            // half is kept.
            _targetGratingLocationInCounts = (ushort) (_targetGratingLocationPercent*NumberOfSamplesPerScan/100);
            var currentValue = _deviceDriver.ReadRegister(RegisterAddress.LaserControlBiasResetGrating, false);
            _deviceDriver.WriteRegister(RegisterAddress.LaserControlBiasResetGrating, ((currentValue & 0xFFFF0000) | (_targetGratingLocationInCounts)));
        }

        private void WriteGratingThresholdToHardware()
        {
            // Writes the threshold for the current speed, or the default when that speed has none.
            _deviceDriver.WriteRegister(RegisterAddress.LaserControlReferenceFbgAmplitudeThreshold, GratingAmplitudeThreshold);
        }

        #endregion
    }
}
