using System;

namespace LanraTix.Hyperion.Instrument.Device
{
    public partial class PeakOffsetController
    {
        /// <summary>
        /// The count of the current scan at which the wavelength lies, moved on by the offset. The
        /// AFPI reference peaks of the newest peak frame map counts to frequencies; between two of
        /// them the map is a straight line, and past the ends it follows the nearest two.
        /// </summary>
        internal double WavelengthToCount(double wavelengthInNanometers, uint offsetInNanoseconds)
        {
            double[] counts, frequencies;
            ReadAfpiPeaks(out counts, out frequencies);
            double frequency = DataControllerBase.CountsToWavelengthSpeedOfLight / wavelengthInNanometers;
            return Interpolate(frequency, frequencies, counts) + _laserController.NanosecondsToFixedPointCounts(offsetInNanoseconds, 16) / 65536.0;
        }

        internal double CountToWavelength(double count)
        {
            double[] counts, frequencies;
            ReadAfpiPeaks(out counts, out frequencies);
            return DataControllerBase.CountsToWavelengthSpeedOfLight / Interpolate(count, counts, frequencies);
        }

        /// <summary>
        /// Counts are 16.16 fixed point, frequencies 2^22 per THz; the counts rise and the
        /// frequencies fall along the scan.
        /// </summary>
        private unsafe void ReadAfpiPeaks(out double[] counts, out double[] frequencies)
        {
            var raw = _rawPeakDataController.GetLastReceivedRawPeakDataPointer();
            if (raw == IntPtr.Zero)
                throw new InvalidOperationException("No peak data has been received from the hardware.");
            uint* countPointer, frequencyPointer;
            int n = _rawPeakDataController.GetReferenceChannelPeaks(raw, _laserController.AfpiReferenceChannelIndex, out countPointer, out frequencyPointer);
            if (n < 2)
                throw new InvalidOperationException("The AFPI reference channel holds fewer than two peaks.");
            counts = new double[n];
            frequencies = new double[n];
            for (int i = 0; i < n; i++)
            {
                counts[i] = countPointer[i] / (double)RawPeakDataController.PeakFixedPointShift;
                frequencies[i] = frequencyPointer[i];
            }
        }

        /// <summary>
        /// y at x on the line through the two neighbouring points of xs (rising or falling) that
        /// hold x, or through the nearest two past the ends.
        /// </summary>
        private static double Interpolate(double x, double[] xs, double[] ys)
        {
            bool rising = xs[1] > xs[0];
            int k = 0;
            while (k < xs.Length - 2 && (rising ? x > xs[k + 1] : x < xs[k + 1]))
                k++;
            return ys[k] + (x - xs[k]) * (ys[k + 1] - ys[k]) / (xs[k + 1] - xs[k]);
        }
    }
}
