/*
 * Turns each sample's descending list of fixed-point peak positions into a reading for one
 * Fabry-Perot sensor. Update selects the run of peaks lying between the band's high and low bounds
 * and passes them to PeaksToCavityLength. That method runs a three-state machine: STARTUP
 * estimates spacing and first order from one sample, PRE_INITIALIZED averages the peaks of 100
 * matching samples, and INITIALIZED tracks order jumps while recomputing the cavity length.
 * CurrentValue subtracts the tare taken at the end of initialization and divides by the
 * calibration factor. Two Create overloads rebuild instances from text fields or from the bytes
 * GetConfigurationBytes writes.
 */
namespace LanraTix.Hyperion.Instrument.Sensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class FabryPerotAccelerometer : SensorBase
    {
        /// <summary>
        /// Stored as an int in _state. PeaksToCavityLength moves STARTUP to PRE_INITIALIZED after
        /// one sample and to INITIALIZED after _InitCount matching samples. It returns to STARTUP
        /// after too many mismatched peak counts or a lasting offset from the tare.
        /// </summary>
        private enum AccelState { STARTUP = 0, PRE_INITIALIZED = 1, INITIALIZED = 2 };

        /// <summary>
        /// Written as the version field by GetConfigurationBytes; the byte Create overload reads
        /// the fixed-orientation fields only for version 3.
        /// </summary>
        private const int _FabryPerotConfigurationVersion = 3;

        /// <summary>
        /// Both tables are indexed by the band number from the constructor. At every index the
        /// minima entry is larger than the maxima entry, so _FixedPointFrequencyHigh ends up above
        /// _FixedPointFrequencyLow.
        /// </summary>
        private static readonly uint[] _wavelengthBandMinima = { 859774842, 848175855, 836885661, 825892089, 815183602, 804749252, 794578645, 784661907 };
        private static readonly uint[] _wavelengthBandMaxima = { 851046163, 839679937, 828613315, 817834605, 807332716, 797097119, 787117813, 777385289 };

        private readonly double _wavelengthBand;
        private readonly double _calibrationFactor;
        private readonly double _inverseCalibrationFactor;
        private readonly bool _fixedOrientation;

        /// <summary>
        /// The band number is (band - 1470) / 20 truncated, so 1510 gives 2; the result must index
        /// the eight-entry tables.
        /// </summary>
        private const double _minWavelengthBand = 1470;
        private const double _wavelengthBandSpacing = 20;

        /// <summary>
        /// Positions in the text array given to the string Create overload; offsets 0 and 1 are
        /// required, offsets 2 to 4 are optional.
        /// </summary>
        private const int _WavelengthBandFieldOffset = 0;
        private const int _CalibrationFactorFieldOffset = 1;
        private const int _FixedOrientationFieldOffset = 2;
        private const bool _FixedOrientationDefault = true;

        #region Fixed Orientation

        /// <summary>
        /// Once INITIALIZED, a cavity length farther than this threshold from the tare for more
        /// than the given number of consecutive samples triggers the recovery in
        /// PeaksToCavityLength.
        /// </summary>
        private const int _FixedOrientationThresholdFieldOffset = 3;
        private const double _FixedOrientationThresholdDefault = 400;
        private const int _FixedOrientationMaxOverThresholdConsecutiveSamplesFieldOffset = 4;
        private const int _FixedOrientationMaxOverThresholdConsecutiveSamplesDefault = 1000;
        private readonly double _fixedOrientationThreshold;
        private readonly int _fixedOrientationMaxOverThresholdConsecutiveSamples;

        /// <summary>
        /// Cleared by any sample within the threshold and on entering INITIALIZED.
        /// </summary>
        private int _fixedOrientationOverThresholdConsecutiveSamples = 0;

        #endregion

        /// <summary>
        /// Update skips peaks above High and processes the following peaks that are above Low.
        /// </summary>
        private readonly uint _FixedPointFrequencyHigh;
        private readonly uint _FixedPointFrequencyLow;

        /// <summary>
        /// Unsigned 10.22 fixed point: the upper 10 bits hold the integer part and the lower 22
        /// bits the fraction, so one is 4194304.
        /// </summary>
        private const uint _FixedPoint1022One = 1u << 22;
        private const uint _FixedPoint1022FracBitMask = _FixedPoint1022One - 1;
        private const uint UINT32_MAX = 0xffffffff;

        /// <summary>
        /// Returned by CurrentValue in place of NaN, which arises when a sample has fewer than two
        /// processed peaks.
        /// </summary>
        private const double _OutputAccelerationForNaN = -33;

        private uint _fixedPointFrequency;

        private int _state = 0;

        /// <summary>
        /// Estimated order of the first processed peak, computed as the peak divided by the spacing
        /// (fsr); GenerateOrderArray builds its slots from it.
        /// </summary>
        private double _firstOrder;

        /// <summary>
        /// Initial counts of orders kept on each side of the zero-order slot, chosen in the
        /// constructor by comparing the model with SensorModel.os7520 or os7510.
        /// </summary>
        private const int _orderArrayOrdersLeftInit7520 = 30;
        private const int _orderArrayOrdersRightInit7520 = 50;
        private const int _orderArrayOrdersLeftInit7510 = 2;
        private const int _orderArrayOrdersRightInit7510 = 20;

        /// <summary>
        /// Slot i holds UINT32_MAX / (_firstOrder + _orderArrayOrdersLeft - i), the scaled
        /// reciprocal of that slot's order. _firstOrderIndex picks the slot for the first peak, and
        /// each later peak uses the next slot.
        /// </summary>
        private uint[] _orderArray;
        private int _orderArrayOrdersLeftInit;
        private int _orderArrayOrdersRightInit;
        private int _orderArrayOrdersLeft;
        private int _orderArrayOrdersRight;
        private int _orderArrayTotalOrders;
        /// <summary>
        /// Always equals _orderArrayOrdersLeft, the slot whose order is _firstOrder itself.
        /// </summary>
        private int _orderArrayZeroOrderIndex;
        private int _firstOrderIndex;
        /// <summary>
        /// Set to total orders - _initPeakCount - 3; when _firstOrderIndex reaches it, orders are
        /// added on the right.
        /// </summary>
        private int _firstOrderMaxIndex;

        /// <summary>
        /// The previous sample's first peak; UpdateFirstOrder compares it with the new one to
        /// detect a jump.
        /// </summary>
        private uint _lastFirstPeak;

        private const int _InitCount = 100;
        /// <summary>
        /// 4294967295 / 100 + 1 = 42949673, so multiplying by it and shifting right 32 bits scales
        /// a peak to about one hundredth; adding _InitCount such terms yields the mean.
        /// </summary>
        private const uint _invInitCount = (uint)(UINT32_MAX / _InitCount) + 1;

        /// <summary>
        /// Half the mean peak spacing, used as the jump threshold; it is set from one sample in
        /// STARTUP and refined from averaged peaks in InitializeTare.
        /// </summary>
        private int _initHalfFSR;
        /// <summary>
        /// One slot per peak, sized by the STARTUP sample's peak count.
        /// </summary>
        private uint[] _initPeaksAccumulator;

        private double _cavityLength;

        /// <summary>
        /// _initPeakCount is the STARTUP peak count; PRE_INITIALIZED counts mismatches in
        /// _initPeaksMismatchCounter and accumulated samples in _initCounter, which includes the
        /// STARTUP sample.
        /// </summary>
        private int _initPeakCount = 0;
        private int _initPeaksMismatchCounter = 0;
        private int _initCounter = 0;
        /// <summary>
        /// Set first from the STARTUP sample so readings start at zero, then replaced by
        /// InitializeTare from the averaged peaks.
        /// </summary>
        private double _tare;
        /// <summary>
        /// Entry n is multiplied in with a 32-bit shift to scale a sum of n terms, and callers
        /// index it by the number of values they added. Index 0 is zero and index 100 equals
        /// _invInitCount, so counts must stay within 0 to 100.
        /// </summary>
        private static readonly uint[] _invIntFixedPoint=
        {0,
         4294967295,
         2147483648,
         1431655765,
         1073741824,
         858993459,
         715827883,
         613566756,
         536870912,
         477218588,
         429496730,
         390451572,
         357913941,
         330382100,
         306783378,
         286331153,
         268435456,
         252645135,
         238609294,
         226050910,
         214748365,
         204522252,
         195225786,
         186737708,
         178956971,
         171798692,
         165191050,
         159072863,
         153391689,
         148102321,
         143165577,
         138547332,
         134217728,
         130150524,
         126322568,
         122713351,
         119304647,
         116080197,
         113025455,
         110127367,
         107374182,
         104755300,
         102261126,
         99882960,
         97612893,
         95443718,
         93368854,
         91382283,
         89478485,
         87652394,
         85899346,
         84215045,
         82595525,
         81037119,
         79536431,
         78090314,
         76695845,
         75350303,
         74051160,
         72796056,
         71582788,
         70409300,
         69273666,
         68174084,
         67108864,
         66076420,
         65075262,
         64103989,
         63161284,
         62245903,
         61356676,
         60492497,
         59652324,
         58835168,
         58040099,
         57266231,
         56512728,
         55778796,
         55063683,
         54366675,
         53687091,
         53024288,
         52377650,
         51746594,
         51130563,
         50529027,
         49941480,
         49367440,
         48806447,
         48258059,
         47721859,
         47197443,
         46684427,
         46182444,
         45691141,
         45210182,
         44739243,
         44278013,
         43826197,
         43383508,
         42949673};

        private int _sampleCount;

        /// <summary>
        /// Any model other than the two recognized ones throws. A calibration factor of zero makes
        /// the double inverse infinite.
        /// </summary>
        private FabryPerotAccelerometer(Guid id, String name, String model, int dutChannelIndex, double distance,
            double wavelengthBand, double calibrationFactor,
            bool fixedOrientation, double fixedOrientationThreshold, int fixedOrientationMaxOverThresholdConsecutiveSamples)
            : base(id, name, model, dutChannelIndex, distance)
        {
            _wavelengthBand = wavelengthBand;
            // Truncation happens toward zero, for example 1535 gives 3.25, which becomes 3.
            int _wavelengthBandInt = (int)((_wavelengthBand - _minWavelengthBand) / _wavelengthBandSpacing);

            _calibrationFactor = calibrationFactor;
            _inverseCalibrationFactor = 1 / calibrationFactor;
            _fixedOrientation = fixedOrientation;
            _FixedPointFrequencyLow = _wavelengthBandMaxima[_wavelengthBandInt];
            _FixedPointFrequencyHigh = _wavelengthBandMinima[_wavelengthBandInt];

            if (model.ToLower() == SensorModel.os7520)
            {
                _orderArrayOrdersLeftInit = _orderArrayOrdersLeftInit7520;
                _orderArrayOrdersRightInit = _orderArrayOrdersRightInit7520;
            }
            else if (model.ToLower() == SensorModel.os7510)
            {
                _orderArrayOrdersLeftInit = _orderArrayOrdersLeftInit7510;
                _orderArrayOrdersRightInit = _orderArrayOrdersRightInit7510;
            }
            else {
                throw new Exception(String.Format("Configuration for Sensor '{0}' contains an unrecoginized sensor model '{1}'.", name, model));
            }

            _fixedOrientationThreshold = fixedOrientationThreshold;
            _fixedOrientationMaxOverThresholdConsecutiveSamples = fixedOrientationMaxOverThresholdConsecutiveSamples;

            _sampleCount = 0;
            IsActive = true;
        }

        internal override double CurrentValue
        {
            get
            {
                // NaN comes from a sample with fewer than two processed peaks.
                if (double.IsNaN(_cavityLength))
                {
                    return _OutputAccelerationForNaN;
                }
                else
                {
                    // Example: cavity 1000.5, tare 1000.0 and calibration factor 2 give 0.5 × 0.5
                    // = 0.25. Before any sample, both fields are 0 and the reading is 0.
                    return (_cavityLength - _tare) * _inverseCalibrationFactor;
                }
            }
        }

        /// <summary>
        /// Missing optional fields fall back to true, 400 and 1000; a malformed value throws from
        /// the standard Parse methods.
        /// </summary>
        internal static FabryPerotAccelerometer Create(Guid id, string name, string model, int dutChannelIndex, double distance, string[] fields)
        {
            if (fields.Length < 2) {
                throw new Exception("Error creating Fabry-Perot Accelerometer. A wavelength band and calibration factor must be specified.");
            }
            double wavelengthBand = double.Parse(fields[_WavelengthBandFieldOffset]);
            double calibrationFactor = double.Parse(fields[_CalibrationFactorFieldOffset]);
            bool fixedOrientation = ((fields.Length > 2) ? bool.Parse(fields[_FixedOrientationFieldOffset]) : _FixedOrientationDefault);
            double fixedOrientationThreshold = ((fields.Length > 3) ? double.Parse(fields[_FixedOrientationThresholdFieldOffset]) : _FixedOrientationThresholdDefault);
            int fixedOrientationMaxOverThresholdConsecutiveSamples = ((fields.Length < 5) ? _FixedOrientationMaxOverThresholdConsecutiveSamplesDefault : int.Parse(fields[_FixedOrientationMaxOverThresholdConsecutiveSamplesFieldOffset]));

            return new FabryPerotAccelerometer(id, name, model, dutChannelIndex, distance, wavelengthBand, calibrationFactor,
                fixedOrientation, fixedOrientationThreshold, fixedOrientationMaxOverThresholdConsecutiveSamples);
        }

        /// <summary>
        /// Reads from offset 0, so the array must begin at the version field that
        /// GetConfigurationBytes appends after the base bytes. The layout is a ushort, two doubles,
        /// and for version 3 a one-byte bool, a double and an int32, 31 bytes in all. Versions 1
        /// and 2 use the defaults, and any other version throws.
        /// </summary>
        internal static FabryPerotAccelerometer Create(Guid id, string name, string model, int dutChannelIndex, double distance, byte[] configurationBytes)
        {
            int index = 0;
            int version = BitConverter.ToUInt16(configurationBytes, index); index += sizeof(ushort);
            double wavelengthBand = BitConverter.ToDouble(configurationBytes, index); index += sizeof(double);
            double calibrationFactor = BitConverter.ToDouble(configurationBytes, index); index += sizeof(double);
            bool fixedOrientation = true;
            double fixedOrientationThreshold = _FixedOrientationThresholdDefault;
            int fixedOrientationMaxOverThresholdConsecutiveSamples = _FixedOrientationMaxOverThresholdConsecutiveSamplesDefault;

            switch (version)
            {
                case 1:
                case 2:
                    break;

                case 3:
                    fixedOrientation = BitConverter.ToBoolean(configurationBytes, index); index += sizeof(bool);
                    fixedOrientationThreshold = BitConverter.ToDouble(configurationBytes, index); index += sizeof(double);
                    fixedOrientationMaxOverThresholdConsecutiveSamples = BitConverter.ToInt32(configurationBytes, index); index += sizeof(int);
                    break;

                default:
                    throw new Exception(String.Format("Configuration for Sensor '{0}' contains an unrecoginized version - {1}", name, version));
            }

            return new FabryPerotAccelerometer(id, name, model, dutChannelIndex, distance, wavelengthBand, calibrationFactor,
                fixedOrientation, fixedOrientationThreshold, fixedOrientationMaxOverThresholdConsecutiveSamples);
        }
        /// <summary>
        /// The 64-bit product cannot overflow; after the shift the cast keeps only the low 32 bits.
        /// Example: 42949673 × 500 &gt;&gt; 32 gives 5.
        /// </summary>
        internal static uint FixedPointMult(uint x, uint y, int outputShift)
        {
            ulong z=(ulong)x * y;
            return (uint)(z >> outputShift);
        }
        /// <summary>
        /// The 22-bit shift keeps a product of two 10.22 values in 10.22, for example 8388608 (2.0)
        /// × 6291456 (1.5) &gt;&gt; 22 = 12582912 (3.0).
        /// </summary>
        internal static uint Mult1022(uint x, uint y)
        {
            return FixedPointMult(x, y, 22);
        }

        /// <summary>
        /// The shifted product is added in 32-bit uint arithmetic, so callers must keep totals
        /// below 2^32.
        /// </summary>
        internal static uint FixedPointMAC(uint acc, uint coeff, uint x, int outputShift)
        {
            ulong y=(ulong)coeff * x;
            return (uint)(y >> outputShift) + acc;
        }

        internal static uint Mac1022(uint acc, uint coeff, uint x)
        {
            return FixedPointMAC(acc, coeff, x, 22);
        }

        /// <summary>
        /// Example: 10485760 has integer part 2 and fraction 2097152 / 4194304 = 0.5, giving 2.5.
        /// </summary>
        internal static double Fp1022ToDouble(uint x)
        {
            return (double)(x & _FixedPoint1022FracBitMask) / _FixedPoint1022One + (x >> 22);
        }

        /// <summary>
        /// Inverse of Fp1022ToDouble: 2.5 gives (2 &lt;&lt; 22) + round(0.5 × 4194304) = 10485760.
        /// Only values from 0 up to below 1024 fit in the integer bits.
        /// </summary>
        internal static uint DoubleToFp1022(double x)
        {
            double y = Math.Floor(x);
            return (((uint)y) << 22) + (uint)Math.Round((x - y) * _FixedPoint1022One);
        }

        /// <summary>
        /// The peakCount - 1 neighbour differences add up to the first peak minus the last, and the
        /// total is scaled by the entry for peakCount - 1. Example: peaks 1000, 900, 810 give 190,
        /// and 2147483648 × 190 &gt;&gt; 32 = 95. The method needs at least two descending peaks.
        /// </summary>
        internal unsafe static uint PeakDiffMean(uint* peakBufferPointer, int peakCount)
        {
            uint total = 0;

            for (int i = 1; i < peakCount; i++)
            {
                total += *peakBufferPointer - *(peakBufferPointer + 1);
                peakBufferPointer++;
            }

            return FixedPointMult(_invIntFixedPoint[peakCount - 1], total, 32);
        }

        /// <summary>
        /// Each peak divided by the spacing, plus its position, estimates the first peak's order,
        /// because peak i sits i orders below the first; the estimates are then averaged. A count
        /// of zero gives 0/0, which is NaN.
        /// </summary>
        internal unsafe static double OrderMean(uint fsr, uint* peakBufferPointer, int peakCount)
        {
            double total = 0;

            for (int i = 0; i < peakCount; i++)
            {
                total += (double)(*(peakBufferPointer + i)) / (double)fsr + i;
            }

            return total / peakCount;
        }

        /// <summary>
        /// STARTUP's single-sample estimate, for example peak 9500 with fsr 95 gives order 100.
        /// </summary>
        internal static double FirstOrder(uint firstPeak, uint fsr)
        {
            return (double)firstPeak / (double)fsr;
        }

        /// <summary>
        /// The length varies inversely with the cavity factor; a factor of zero gives infinity
        /// through double division.
        /// </summary>
        internal static double ToCavityLength(uint cavityFactor)
        {
            return 80474925018694.61 / cavityFactor;
        }

        /// <summary>
        /// Returns the number of peaks stepped over, counting both skipped and processed peaks.
        /// Example: with four peaks, one above High, two in range and one at or below Low, it
        /// processes peaks 1 and 2 and returns 3. Each call runs the state machine once, even when
        /// no peaks are in range.
        /// </summary>
        internal unsafe override int Update(uint* fixedPointFrequencyPointer, int peakCount)
        {
            _fixedPointFrequency = *fixedPointFrequencyPointer;
            int checkAdvance = 0;

            int remainingPeaksToAdvance = 0;

            // Peaks above the high bound are skipped and counted, up to the end of the buffer.
            // Peaks arrive in descending order.
            while (_fixedPointFrequency > _FixedPointFrequencyHigh && remainingPeaksToAdvance < peakCount)
            {
                remainingPeaksToAdvance++;
                checkAdvance++;

                _fixedPointFrequency = *(fixedPointFrequencyPointer + remainingPeaksToAdvance);
            }

            // Processed peaks continue until one is at or below Low or the buffer ends.
            int processedPeakCount = 0;
            int processPeakOffset = remainingPeaksToAdvance;
            while (_fixedPointFrequency > _FixedPointFrequencyLow && processPeakOffset + processedPeakCount < peakCount)
            {
                processedPeakCount++;
                checkAdvance++;

                _fixedPointFrequency = *(fixedPointFrequencyPointer + processPeakOffset + processedPeakCount);

                if (processedPeakCount + processPeakOffset >= peakCount)
                {
                    break;
                }
            }

            PeaksToCavityLength(fixedPointFrequencyPointer + processPeakOffset, processedPeakCount);
            _sampleCount++;

            return checkAdvance;
        }

        /// <summary>
        /// Appends this sensor's section after the base bytes, always as version 3. The byte Create
        /// overload reads the fields back in this order, using the same BitConverter byte order.
        /// </summary>
        protected override IEnumerable<byte> GetConfigurationBytes()
        {
            return base.GetConfigurationBytes()
                .Concat(BitConverter.GetBytes((ushort)_FabryPerotConfigurationVersion))
                .Concat(BitConverter.GetBytes(_wavelengthBand))
                .Concat(BitConverter.GetBytes(_calibrationFactor))
                .Concat(BitConverter.GetBytes(_fixedOrientation))
                .Concat(BitConverter.GetBytes(_fixedOrientationThreshold))
                .Concat(BitConverter.GetBytes(_fixedOrientationMaxOverThresholdConsecutiveSamples));
        }

        protected override IEnumerable<string> GetConfigurationString()
        {
            return base.GetConfigurationString()
                .Concat(new string[] {
                    "Wavelength Band (nm): " + _wavelengthBand,
                    "Calibration Factor (nm/g): " + _calibrationFactor,
                    "Fixed Orientation: " + _fixedOrientation
                });
        }

        /// <summary>
        /// Slot _orderArrayOrdersLeft holds 1/_firstOrder, and each step to the right lowers the
        /// order by one. Example: with first order 100.0 and left 2, the slots hold orders 102,
        /// 101, 100, 99 and so on.
        /// </summary>
        private void GenerateOrderArray()
        {
            _orderArray = new uint[_orderArrayOrdersLeft + _orderArrayOrdersRight];

            double deltaOrder = _firstOrder + _orderArrayOrdersLeft;

            for (int i = 0; i < (_orderArrayOrdersLeft + _orderArrayOrdersRight); i++)
            {
                _orderArray[i] = (uint)((1.0 / (deltaOrder - i)) * (double)UINT32_MAX);
            }
        }

        /// <summary>
        /// Each peak times the reciprocal order in slot _firstOrderIndex + i, shifted by 25, gives
        /// about peak × 128 / order, which is the spacing scaled by 128 when the orders are right.
        /// The sum is then scaled by the entry for peakCount. Slots up to _firstOrderIndex +
        /// peakCount - 1 must exist.
        /// </summary>
        private unsafe uint CalculateCavityFactor(uint* peaksPointer, int peakCount)
        {
            uint cavityFactor = 0;
            int i;
            for (i = 0; i < peakCount; i++)
            {
                cavityFactor = FixedPointMAC(cavityFactor, _orderArray[_firstOrderIndex + i], *(peaksPointer + i), 25);
            }

            cavityFactor = FixedPointMult(cavityFactor, _invIntFixedPoint[peakCount], 32);

            return cavityFactor;
        }

        /// <summary>
        /// With initialize set, one slot is allocated per peak and each slot stores about 1/100 of
        /// its peak. Later calls add the same scaled value, so after _InitCount calls the slots
        /// hold the mean peaks. Later calls must use the initializing peakCount.
        /// </summary>
        internal unsafe void InitPeaksAccumulate(uint* peaksBuffer, int peakCount, bool initialize = false)
        {
            if (initialize)
            {
                _initPeaksAccumulator = new uint[peakCount];
            }
            for (int i = 0; i < peakCount; i++)
            {
                if (initialize)
                {
                    _initPeaksAccumulator[i] = FixedPointMult(_invInitCount, peaksBuffer[i], 32);
                }
                else
                {
                    _initPeaksAccumulator[i] = FixedPointMAC(_initPeaksAccumulator[i], _invInitCount, peaksBuffer[i], 32);
                }
            }
        }

        /// <summary>
        /// Repeats the STARTUP calculation on the averaged peaks to give spacing, half-spacing,
        /// first order, a fresh order array and the cavity factor whose length becomes the tare. It
        /// keeps the current _firstOrderIndex and array sizes, which UpdateFirstOrder may have
        /// moved during PRE_INITIALIZED.
        /// </summary>
        internal void InitializeTare()
        {
            uint cavityFactor = 0;
            uint gapLength = 0;
            uint FSRTotal = 0;
            uint FSR;
            double firstOrderTotal = 0;


            int initPeaksAccumulatorLength = _initPeaksAccumulator.Length;

            for (int i = 1; i < initPeaksAccumulatorLength; i++)
            {
                FSRTotal += (_initPeaksAccumulator[i-1] - _initPeaksAccumulator[i]);
            }

            FSR = FixedPointMult(_invIntFixedPoint[initPeaksAccumulatorLength - 1], FSRTotal, 32);
            _initHalfFSR = (int)(FSR >> 1);

            // Each peak gives its own first-order estimate as peak / FSR + i, and these are
            // averaged.
            for (int i = 0; i < initPeaksAccumulatorLength; i++)
            {
                firstOrderTotal += (double)_initPeaksAccumulator[i] / FSR + i;
            }

            _firstOrder = firstOrderTotal / initPeaksAccumulatorLength;
            GenerateOrderArray();

            for (int i = 0; i < initPeaksAccumulatorLength; i++)
            {
                cavityFactor = FixedPointMAC(cavityFactor, _orderArray[_firstOrderIndex + i], _initPeaksAccumulator[i], 25);
            }

            gapLength = FixedPointMult(cavityFactor, _invIntFixedPoint[initPeaksAccumulatorLength], 32);

            _tare = ToCavityLength(gapLength);
        }

        private unsafe void PeaksToCavityLength(uint* peaksPointer, int peakCount)
        {
            // With fewer than two peaks there is no spacing to measure, so the state is left
            // unchanged.
            if (peakCount < 2)
            {
                _cavityLength = double.NaN;
                return;
            }

            switch (_state)
            {
                // Resets the order array to its model-sized layout and places the first peak in
                // the zero-order slot. The length from this one sample also serves as a
                // provisional tare.
                case (int)AccelState.STARTUP:
                    {
                        _orderArrayOrdersLeft = _orderArrayOrdersLeftInit;
                        _orderArrayOrdersRight = _orderArrayOrdersRightInit;
                        _orderArrayTotalOrders = _orderArrayOrdersLeft + _orderArrayOrdersRight;
                        _orderArrayZeroOrderIndex = _orderArrayOrdersLeft;
                        _firstOrderIndex = _orderArrayZeroOrderIndex;
                        _initPeakCount = peakCount;
                        // Example: os7510 with 3 peaks gives 22 - 3 - 3 = 16.
                        _firstOrderMaxIndex = _orderArrayTotalOrders - _initPeakCount - 3;

                        uint fsr = PeakDiffMean(peaksPointer, peakCount);
                        _firstOrder = FirstOrder(*peaksPointer, fsr);
                        GenerateOrderArray();
                        uint cavityFactor = CalculateCavityFactor(peaksPointer, peakCount);

                        _cavityLength = ToCavityLength(cavityFactor);

                        _tare = _cavityLength;

                        InitPeaksAccumulate(peaksPointer, peakCount, true);
                        _initHalfFSR = (int)(fsr >> 1);
                        _lastFirstPeak = *peaksPointer;

                        _state = (int)AccelState.PRE_INITIALIZED;
                        _initCounter = 1;
                        _initPeaksMismatchCounter = 0;

                    } break;

                case (int)AccelState.PRE_INITIALIZED:
                    {
                        // Only samples with the STARTUP peak count are averaged, because the
                        // accumulator has one slot per peak.
                        if (peakCount == _initPeakCount)
                        {
                            InitPeaksAccumulate(peaksPointer, peakCount);
                            _initCounter++;

                            // The STARTUP sample counts as one, so the 99th matching sample here
                            // completes the average.
                            if (_initCounter == _InitCount)
                            {
                                InitializeTare();

                                _state = (int)AccelState.INITIALIZED;
                                _fixedOrientationOverThresholdConsecutiveSamples = 0;
                            }
                            else
                            {
                                // Order tracking also runs on mismatched samples, so the index
                                // follows fringe jumps before the length below is computed.
                                UpdateFirstOrder(*peaksPointer);
                            }
                        }
                        else
                        {
                            _initPeaksMismatchCounter++;

                            // Matching samples never reset this counter, so the 101st mismatch
                            // since STARTUP restarts initialization on the next sample.
                            if (_initPeaksMismatchCounter > _InitCount)
                            {
                                _state = (int)AccelState.STARTUP;
                            }

                            UpdateFirstOrder(*peaksPointer);
                        }

                        // During initialization the length is still reported, measured against the
                        // provisional tare.
                        uint cavityFactor = CalculateCavityFactor(peaksPointer, peakCount);

                        _cavityLength = ToCavityLength(cavityFactor);
                        _lastFirstPeak = *peaksPointer;
                    } break;

                case (int)AccelState.INITIALIZED:
                    {
                        // A sample with more than two extra peaks is ignored, leaving the previous
                        // length and last first peak in place.
                        if (peakCount > _initPeakCount + 2)
                        {
                            return;
                        }

                        UpdateFirstOrder(*peaksPointer);

                        uint cavityFactor = CalculateCavityFactor(peaksPointer, peakCount);
                        _cavityLength = ToCavityLength(cavityFactor);
                        _lastFirstPeak = *peaksPointer;

                        if (_fixedOrientation)
                        {
                            // With the defaults, a length more than 400 from the tare for 1001
                            // consecutive samples triggers the recovery below.
                            if (Math.Abs(_cavityLength - _tare) > _fixedOrientationThreshold)
                            {
                                _fixedOrientationOverThresholdConsecutiveSamples++;

                                if (_fixedOrientationOverThresholdConsecutiveSamples > _fixedOrientationMaxOverThresholdConsecutiveSamples)
                                {
                                    // If the index already sits at the zero-order slot,
                                    // initialization restarts on the next sample. Otherwise the
                                    // index moves back there, the length is recomputed from the
                                    // same peaks and the count is cleared.
                                    if (_firstOrderIndex == _orderArrayZeroOrderIndex)
                                    {
                                        _state = (int)AccelState.STARTUP;
                                    }
                                    else
                                    {
                                        _firstOrderIndex = _orderArrayZeroOrderIndex;

                                        cavityFactor = CalculateCavityFactor(peaksPointer, peakCount);
                                        _cavityLength = ToCavityLength(cavityFactor);

                                        _fixedOrientationOverThresholdConsecutiveSamples = 0;
                                    }
                                }
                            }
                            else
                            {
                                _fixedOrientationOverThresholdConsecutiveSamples = 0;
                            }
                        }

                    } break;
                default: break;
            }
        }

        /// <summary>
        /// Casting the unsigned difference to int yields a signed change. A rise of more than half
        /// the spacing assigns the first peak to the next-higher order, so the index moves one slot
        /// left, and a fall of more than half moves it right. Example: with half-spacing 50, a rise
        /// from 9500 to 9560 moves the index left.
        /// </summary>
        private void UpdateFirstOrder(uint firstPeak)
        {
            int deltaPeak = (int)(firstPeak - _lastFirstPeak);

            if (deltaPeak > _initHalfFSR)
            {
                _firstOrderIndex--;

                // Slot 0 has no higher order left, so five orders are added on the left.
                if (_firstOrderIndex == 0)
                {
                    ExpandOrders(5, 0);
                }
            }
            else if (deltaPeak < (-_initHalfFSR))
            {
                _firstOrderIndex++;

                // At the maximum only a few spare slots remain after the peaks, so five orders are
                // added on the right.
                if (_firstOrderIndex == _firstOrderMaxIndex)
                {
                    ExpandOrders(0, 5);
                }
            }
        }

        /// <summary>
        /// Adding n orders on the left shifts both the index and the top order by n, so the current
        /// slot's order is unchanged. Example: left 2 at index 0 with first order 100 holds 102;
        /// after ExpandOrders(5, 0), left is 7, the index is 5 and slot 5 still holds 102.
        /// </summary>
        private void ExpandOrders(int ordersLeft, int ordersRight)
        {
            _orderArrayOrdersLeft = _orderArrayOrdersLeft + ordersLeft;
            _firstOrderIndex = _firstOrderIndex + ordersLeft;
            _orderArrayOrdersRight = _orderArrayOrdersRight + ordersRight;
            _orderArrayTotalOrders = _orderArrayOrdersLeft + _orderArrayOrdersRight;
            _orderArrayZeroOrderIndex = _orderArrayOrdersLeft;
            _firstOrderMaxIndex = _orderArrayTotalOrders - _initPeakCount - 3;

            GenerateOrderArray();
        }
    }
}
