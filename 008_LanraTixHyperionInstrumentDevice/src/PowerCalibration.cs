/*
 * Stores a power-to-count calibration: an offset, a scale and paired arrays of amplitude counts
 * and powers. The constructor checks these and throws ArgumentOutOfRangeException on the first
 * range violation. PowerToCount maps a power to a count by linear interpolation between
 * neighbouring points, which assumes powers rise with index. AsBytes and AsString serialize the
 * same fields in the same order. The arrays are kept by reference, as passed in.
 */
using System;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class PowerCalibration
    {
        /// <summary>
        /// These are the allowed ranges the constructor checks: offset from -100 to 10, and scale
        /// from 128 to 4096.
        /// </summary>
        internal const int PowerCalibrationOffsetDefault = -70, PowerCalibrationOffsetMinimum = -100, PowerCalibrationOffsetMaximum = 10;
        internal const uint PowerCalibrationScaleDefault = 1024, PowerCalibrationScaleMinimum = 128, PowerCalibrationScaleMaximum = 4096;

        /// <summary>
        /// Each default table has 17 points. The powers rise from -70 to -6 in steps of 4, and the
        /// counts rise with them.
        /// </summary>
        internal static readonly float[] AmplitudeCountDefault = new float[] {4006.5554F, 4007.92F, 4010.9583F, 4018.0247F, 4033.6504F, 4068.2588F, 4153.955F, 4347.445F, 4741.065F, 5530.347F, 6806.6367F, 8039.751F, 9847.381F, 11603.137F, 13239.375F, 14000F, 16384F };
        internal static readonly float[] AmplitudePowerDefault = new float[] { -70, -66, -62, -58, -54, -50, -46, -42, -38, -34, -30, -26, -22, -18, -14, -10, -6 };

        /// <summary>
        /// Every count point must lie between 0 and 65535, and every power point between -70 and
        /// 10.
        /// </summary>
        private const int _AmplitudeInCountMinimumValue = 0, _AmplitudeInCountMaximumValue = UInt16.MaxValue;
        private const int _AmplitudeInPowerMinimumValue = -70, _AmplitudeInPowerMaximumValue = 10;

        /// <summary>
        /// Each float takes four bytes in the AsBytes layout.
        /// </summary>
        public const int AmplitudeInCountSizeInBytes = 4;
        public const int AmplitudeInPowerSizeInBytes = 4;

        internal PowerCalibration(int offset, uint scale, float[] amplitudeInCount, float[] amplitudeInPower)
        {
            if (offset < PowerCalibrationOffsetMinimum || offset > PowerCalibrationOffsetMaximum)
            {
                throw new ArgumentOutOfRangeException("Power Calibration Offset", string.Format("Power Calibration Offset should be between {0} and {1}", PowerCalibrationOffsetMinimum, PowerCalibrationOffsetMaximum));
            }
            if (scale < PowerCalibrationScaleMinimum || scale > PowerCalibrationScaleMaximum)
            {
                throw new ArgumentOutOfRangeException("Power Calibration Scale", string.Format("Power Calibration Scale should be between {0} and {1}", PowerCalibrationScaleMinimum, PowerCalibrationScaleMaximum));
            }
            // A single point out of range rejects the whole calibration. Arrays of different
            // lengths are accepted; NumberOfCalibrationPoints then uses the shorter one.
            if (amplitudeInCount.Count(a=>a < _AmplitudeInCountMinimumValue || a > _AmplitudeInCountMaximumValue) > 0)
            {
                throw new ArgumentOutOfRangeException("calibration count", "Calibration contains an invalid amplitude count.");
            }
            if (amplitudeInPower.Count(a => a < _AmplitudeInPowerMinimumValue || a > _AmplitudeInPowerMaximumValue) > 0)
            {
                throw new ArgumentOutOfRangeException("calibration power", "Calibration contains an invalid amplitude power.");
            }

            Offset = offset;
            Scale = scale;
            AmplitudeInCount = amplitudeInCount;
            AmplitudeInPower = amplitudeInPower;
        }

        public Int32 NumberOfCalibrationPoints
        {
            // For example, 17 counts and 16 powers give 16 usable points.
            get { return Math.Min(AmplitudeInCount.Length, AmplitudeInPower.Length); }
        }
        public Int32 Offset
        {
            get;
            private set;
        }
        public UInt32 Scale
        {
            get;
            private set;
        }
        public float[] AmplitudeInCount
        { 
            get; 
            private set; 
        }
        public float[] AmplitudeInPower
        {
            get; 
            private set;
        }

        /// <summary>
        /// Powers below the first point or above the last are clamped to the end counts. Otherwise
        /// adjacent pairs are scanned from the top down; an exact match returns the stored count,
        /// and a value between two points is interpolated. With the defaults, -68 lies between -70
        /// and -66, giving 4006.5554 + (2/4)·1.3646 ≈ 4007.2377. Empty arrays throw at the first
        /// index.
        /// </summary>
        internal float PowerToCount(float power)
        {
            if (power < AmplitudeInPower[0])
            {
                return AmplitudeInCount[0];
            }
            else if (power > AmplitudeInPower[NumberOfCalibrationPoints - 1])
            {
                return AmplitudeInCount[NumberOfCalibrationPoints - 1];
            }

            // With only one point, this starts at -1 and the loop is skipped, so a power equal to
            // that point returns 0.
            var lowerPointIndex = NumberOfCalibrationPoints - 2;
            while (lowerPointIndex >= 0)
            {
                if (AmplitudeInPower[lowerPointIndex] == power)
                {
                    return AmplitudeInCount[lowerPointIndex];
                }
                else if (AmplitudeInPower[lowerPointIndex + 1] == power)
                {
                    return AmplitudeInCount[lowerPointIndex + 1];
                }
                else if (AmplitudeInPower[lowerPointIndex] < power && AmplitudeInPower[lowerPointIndex + 1] > power)
                {
                    return (AmplitudeInCount[lowerPointIndex]) + (power - AmplitudeInPower[lowerPointIndex]) / (AmplitudeInPower[lowerPointIndex + 1] - AmplitudeInPower[lowerPointIndex]) * (AmplitudeInCount[lowerPointIndex + 1] - AmplitudeInCount[lowerPointIndex]);
                }

                lowerPointIndex--;
            }

            // Reached when no pair brackets the power, for example NaN, which fails every
            // comparison.
            return 0;            
        }

        /// <summary>
        /// The layout is a four-byte offset, a four-byte scale and a four-byte point count, then
        /// every count float, then every power float, all in the machine's byte order. The defaults
        /// serialize to 12 + 17·4 + 17·4 = 148 bytes. The header holds NumberOfCalibrationPoints
        /// while the arrays are copied at full length, so the two differ when the lengths are
        /// unequal.
        /// </summary>
        internal byte[] AsBytes()
        {
            int index = 0, offsetByteCount = 4, scaleByteCount = 4, numberByteCount = 4;

            var source = new byte[(offsetByteCount + scaleByteCount + numberByteCount) + AmplitudeInCount.Length * 4 + AmplitudeInPower.Length * 4];

            Array.Copy(BitConverter.GetBytes(Offset), 0, source, index, offsetByteCount);
            index += offsetByteCount;

            Array.Copy(BitConverter.GetBytes(Scale), 0, source, index, scaleByteCount);
            index += scaleByteCount;

            Array.Copy(BitConverter.GetBytes(NumberOfCalibrationPoints), 0, source, index, numberByteCount);
            index += numberByteCount;

            Buffer.BlockCopy(AmplitudeInCount, 0, source, index, AmplitudeInCount.Length * 4);
            index += AmplitudeInCount.Length * 4;

            Buffer.BlockCopy(AmplitudeInPower, 0, source, index, AmplitudeInPower.Length * 4);

            return source;
        }

        /// <summary>
        /// Returns space-separated text in the AsBytes order, with the counts and then the powers
        /// limited to NumberOfCalibrationPoints, and a trailing space. Floats are formatted with
        /// the current culture.
        /// </summary>
        internal string AsString()
        {
            var amplitudes = string.Empty;
            var powers = string.Empty;

            for (var index = 0; index < NumberOfCalibrationPoints; index++)
            {
                amplitudes += AmplitudeInCount[index] + " ";
                powers += AmplitudeInPower[index] + " ";
            }

            return Offset + " " + Scale + " " + NumberOfCalibrationPoints + " " + amplitudes + powers;
        }
    }
}
