/*
 * Turns a time-of-flight offset in nanoseconds into a wavelength shift by working in the count
 * domain. It converts the wavelength to a count, adds or subtracts the offset's count, then
 * converts back to a wavelength.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Device
{
    public partial class PeakOffsetController 
    {
        private LaserController _laserController;
        private RawPeakDataController _rawPeakDataController;

        public PeakOffsetController(LaserController laserController, RawPeakDataController rawPeakDataController)
        {
            _laserController = laserController;
            _rawPeakDataController = rawPeakDataController;
        }

        internal double ShiftWavelengthByOffset(double wavelengthInNanometers, int offsetInNanoseconds)
        {
            // The offset's magnitude is converted with 16 passed as the second argument, then
            // divided by 65536 (2^16). The sign is applied below. Math.Abs throws
            // OverflowException for int.MinValue.
            double offsetInTermsOfConstants = _laserController.NanosecondsToFixedPointCounts((UInt32)Math.Abs(offsetInNanoseconds), 16) / 65536u;
            double countAtWavelength = WavelengthToCount(wavelengthInNanometers, 0u);
            double shiftedCount;

            // A zero offset falls to the subtraction branch and subtracts nothing, so the count is
            // unchanged.
            if (offsetInNanoseconds > 0)
            {
                shiftedCount = countAtWavelength + offsetInTermsOfConstants;
            }
            else
            {
                shiftedCount = countAtWavelength - offsetInTermsOfConstants;
            }

            return CountToWavelength(shiftedCount);
        }
    }
}
