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
            double frequency = DataControllerBase.CountsToWavelengthSpeedOfLight / wavelengthInNanometers;
            double count = Interpolate(frequency, (counts, frequencies, i) => frequencies[i], (counts, frequencies, i) => counts[i]);
            return count + _laserController.NanosecondsToFixedPointCounts(offsetInNanoseconds, 16) / 65536.0;
        }

        internal double CountToWavelength(double count)
        {
            return DataControllerBase.CountsToWavelengthSpeedOfLight / Interpolate(count, (counts, frequencies, i) => counts[i], (counts, frequencies, i) => frequencies[i]);
        }

        /// <summary>
        /// Counts are 16.16 fixed point, frequencies 2^22 per THz; the counts rise and the
        /// frequencies fall along the scan.
        /// </summary>
        private unsafe double Interpolate(double x, Func<double[], double[], int, double> xOf, Func<double[], double[], int, double> yOf)
        {
            var raw = _rawPeakDataController.GetLastReceivedRawPeakDataPointer();
            if (raw == IntPtr.Zero)
                throw new InvalidOperationException("No peak data has been received from the hardware.");
            var header = (RawPeakDataHeader*)raw;
            int channel = _laserController.AfpiReferenceChannelIndex;
            int n = header->PeakCounts[channel];
            if (n < 2)
                throw new InvalidOperationException("The AFPI reference channel holds fewer than two peaks.");
            var countPointer = (uint*)(raw + header->HeaderLength + channel * RawPeakDataController.PeaksReferenceTotalPerChannelLocationsInCountSizeInBytes);
            var frequencyPointer = (uint*)(raw + header->HeaderLength + _rawPeakDataController.PeakLocationsInCountTotalSizeInBytes + channel * RawPeakDataController.PeaksReferenceTotalPerChannelLocationsInFrequencySizeInBytes);
            var counts = new double[n];
            var frequencies = new double[n];
            for (int i = 0; i < n; i++)
            {
                counts[i] = countPointer[i] / (double)RawPeakDataController.PeakFixedPointShift;
                frequencies[i] = frequencyPointer[i];
            }
            bool rising = xOf(counts, frequencies, 1) > xOf(counts, frequencies, 0);
            int k = 0;
            while (k < n - 2 && (rising ? x > xOf(counts, frequencies, k + 1) : x < xOf(counts, frequencies, k + 1)))
                k++;
            double x0 = xOf(counts, frequencies, k), x1 = xOf(counts, frequencies, k + 1);
            double y0 = yOf(counts, frequencies, k), y1 = yOf(counts, frequencies, k + 1);
            return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
        }
    }
}
