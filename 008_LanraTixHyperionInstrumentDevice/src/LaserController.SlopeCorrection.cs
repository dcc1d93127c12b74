using System;

namespace LanraTix.Hyperion.Instrument.Device
{
    public partial class LaserController
    {
        /// <summary>
        /// How far the spacing of neighbouring AFPI reference peaks strays from its target, per
        /// ramp slope correction bin, averaged over the given number of peak frames. A pair counts
        /// in the bin of its midpoint (moved on by binOffset); bins outside firstBin to lastBin, and
        /// bins without a pair, are 0.
        /// </summary>
        private unsafe double[] CalculateSlopeCorrectionBinErrors(int framesToAccumulate, int firstBin, int lastBin, int binOffset)
        {
            var sums = new double[_RampSlopeCorrectionBinCount];
            var pairs = new int[_RampSlopeCorrectionBinCount];
            for (int frame = 0; frame < Math.Max(1, framesToAccumulate); frame++)
            {
                uint* counts;
                int peakCount = _rawPeakDataController.GetReferenceChannelPeaks(_rawPeakDataController.GetNextReceivedRawPeakDataPointer(), AfpiReferenceChannelIndex, out counts, out _);
                for (int i = 1; i < peakCount; i++)
                {
                    double previous = counts[i - 1] / (double)RawPeakDataController.PeakFixedPointShift;
                    double current = counts[i] / (double)RawPeakDataController.PeakFixedPointShift;
                    int bin = (int)((previous + current) / 2 / _RampSlopeCorrectionBinSizeInAdcSamples) + binOffset;
                    if (bin >= Math.Max(0, firstBin) && bin <= Math.Min(_RampSlopeCorrectionBinCount - 1, lastBin))
                    {
                        sums[bin] += current - previous - _afpiTargetDeltaInCounts;
                        pairs[bin]++;
                    }
                }
            }
            var errors = new double[_RampSlopeCorrectionBinCount];
            for (int bin = 0; bin < errors.Length; bin++)
                errors[bin] = pairs[bin] > 0 ? sums[bin] / pairs[bin] : 0;
            return errors;
        }
    }
}
