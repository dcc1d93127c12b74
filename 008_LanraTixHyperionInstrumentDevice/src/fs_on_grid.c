/*
 * fs_on_grid: puts the raw full spectra of the card on the user's uniform wavelength grid, for
 * UserFullSpectrumDataConverter (which imports these five entry points).
 *
 * A raw spectrum is made of megablocks of four channels; within a megablock the samples of the
 * four channels are interleaved (s0c0 s0c1 s0c2 s0c3 s1c0 ...). Counts are positions in the scan,
 * in samples; the AFPI reference peaks give counts in 16.16 fixed point and their optical
 * frequencies in 2^22 counts per THz, the counts rising as the frequencies fall. The amplitudes
 * on the grid stay interleaved until the averaging step writes them out one channel after the
 * other.
 */
#include <stdint.h>
#include <math.h>

#define COUNT_ONE 65536.0
/* Speed of light times 2^22 counts per THz over 1000: divided by a frequency count it gives nm. */
#define COUNTS_TO_WAVELENGTH (299792458.0 * 4194304.0 / 1000.0)

enum { INITIALIZE, ACCUMULATE, AVERAGE_INTO_OUTPUT, AVERAGE_AND_DEINTERLEAVE_INTO_OUTPUT,
       DEINTERLEAVE_FROM_AVERAGED, DEINTERLEAVE_FROM_INPUT, DEINTERLEAVE_FROM_INPUT_NON_SSE };

/* The scan position (in samples) of a wavelength: straight lines between the AFPI peaks, and the
 * nearest two peaks past either end. */
static double count_at_wavelength(const uint32_t *afpiCounts, const uint32_t *afpiThz, int peaks, double wavelength)
{
    double frequency = COUNTS_TO_WAVELENGTH / wavelength;
    int k = 0;
    while (k < peaks - 2 && frequency < afpiThz[k + 1])
        k++;
    double f0 = afpiThz[k], f1 = afpiThz[k + 1];
    double c0 = afpiCounts[k] / COUNT_ONE, c1 = afpiCounts[k + 1] / COUNT_ONE;
    return f1 == f0 ? c0 : c0 + (frequency - f0) * (c1 - c0) / (f1 - f0);
}

static double clamp_count(double count)
{
    return count < 0 ? 0 : count > 65535.0 ? 65535.0 : count;
}

uint32_t CreateFullSpectrumInterpolator(uint32_t *afpiCounts, uint32_t *afpiThz, int numAfpiPeaks, double *outputWavelengthGrid,
                                        int numberOfCustomerSpectrumPoints, uint16_t *integerCountsOnWavelengthGrid, uint16_t *fractionalCountsOnWavelengthGrid)
{
    if (numAfpiPeaks < 2)
        return 0;
    for (int p = 0; p < numberOfCustomerSpectrumPoints; p++)
    {
        double count = clamp_count(count_at_wavelength(afpiCounts, afpiThz, numAfpiPeaks, outputWavelengthGrid[p]));
        integerCountsOnWavelengthGrid[p] = (uint16_t)count;
        fractionalCountsOnWavelengthGrid[p] = (uint16_t)((count - floor(count)) * COUNT_ONE);
    }
    return (uint32_t)numberOfCustomerSpectrumPoints;
}

uint32_t CreateFullSpectrumInterpolatorForDistanceCorrection(uint32_t *afpiCounts, uint32_t *afpiThz, int numAfpiPeaks, double *outputWavelengthGrid,
                                                             int numberOfCustomerSpectrumPoints, uint32_t *countsOnWavelengthGrid)
{
    if (numAfpiPeaks < 2)
        return 0;
    for (int p = 0; p < numberOfCustomerSpectrumPoints; p++)
        countsOnWavelengthGrid[p] = (uint32_t)(clamp_count(count_at_wavelength(afpiCounts, afpiThz, numAfpiPeaks, outputWavelengthGrid[p])) * COUNT_ONE);
    return (uint32_t)numberOfCustomerSpectrumPoints;
}

/* The amplitude of one channel of a megablock at a scan position, between the two samples around
 * it; 0 outside the scan. */
static uint16_t amplitude_at(const uint16_t *megablock, int samples, int channel, double count)
{
    if (count < 0 || count > samples - 1)
        return 0;
    int i = (int)count;
    double t = count - i;
    double a = megablock[i * 4 + channel];
    double b = i + 1 < samples ? megablock[(i + 1) * 4 + channel] : a;
    return (uint16_t)(a + (b - a) * t + 0.5);
}

uint32_t CreateFullSpectrumOnWavelengthGrid(uint16_t *rawSpectrum, int numberOfRawSpectrumPoints, int numberOfMegablocks,
                                            uint16_t *countsIntGrid, uint16_t *countsFracGrid, int numberOfCustomerSpectrumPoints, uint16_t *spectrumOutNm)
{
    for (int m = 0; m < numberOfMegablocks; m++)
        for (int p = 0; p < numberOfCustomerSpectrumPoints; p++)
        {
            double count = countsIntGrid[p] + countsFracGrid[p] / COUNT_ONE;
            for (int c = 0; c < 4; c++)
                spectrumOutNm[((long)m * numberOfCustomerSpectrumPoints + p) * 4 + c] =
                    amplitude_at(rawSpectrum + (long)m * numberOfRawSpectrumPoints * 4, numberOfRawSpectrumPoints, c, count);
        }
    return (uint32_t)numberOfCustomerSpectrumPoints;
}

/* As above, with each channel's light arriving later by its delay (16.16 counts, four per megablock). */
uint32_t CreateFullSpectrumOnWavelengthGridForDistanceCorrection(uint16_t *rawSpectrum, int numberOfRawSpectrumPoints, int numberOfMegablocks,
                                                                 uint32_t *correctionCounts, uint32_t *countsOnWavelengthGrid, int numberOfCustomerSpectrumPoints, uint16_t *spectrumOutNm)
{
    for (int m = 0; m < numberOfMegablocks; m++)
        for (int p = 0; p < numberOfCustomerSpectrumPoints; p++)
            for (int c = 0; c < 4; c++)
                spectrumOutNm[((long)m * numberOfCustomerSpectrumPoints + p) * 4 + c] =
                    amplitude_at(rawSpectrum + (long)m * numberOfRawSpectrumPoints * 4, numberOfRawSpectrumPoints, c,
                                 ((double)countsOnWavelengthGrid[p] + correctionCounts[m * 4 + c]) / COUNT_ONE);
    return (uint32_t)numberOfCustomerSpectrumPoints;
}

/* One step of averaging numberOfAverages spectra on the grid; the output is written one channel
 * after the other (each numberOfCustomerSpectrumPoints long) except by AVERAGE_INTO_OUTPUT. */
int32_t CalSpectrumAverage(uint16_t *rawInterpolatedAmplitudePointer, int32_t numberOfCustomerSpectrumPoints, int32_t numberOfMegablocks,
                           int32_t numberOfAverages, uint16_t *averagedInterpolatedAmplitudePointer, uint32_t *accumulatedInterpolatedAmplitudePointer, int32_t operation)
{
    long values = (long)numberOfCustomerSpectrumPoints * numberOfMegablocks * 4;
    if (numberOfAverages < 1)
        numberOfAverages = 1;
    for (long i = 0; i < values; i++)
    {
        if (operation == INITIALIZE)
            accumulatedInterpolatedAmplitudePointer[i] = rawInterpolatedAmplitudePointer[i];
        else if (operation == ACCUMULATE || operation == AVERAGE_INTO_OUTPUT || operation == AVERAGE_AND_DEINTERLEAVE_INTO_OUTPUT)
            accumulatedInterpolatedAmplitudePointer[i] += rawInterpolatedAmplitudePointer[i];
        if (operation == INITIALIZE || operation == ACCUMULATE)
            continue;

        uint32_t value = operation == DEINTERLEAVE_FROM_INPUT || operation == DEINTERLEAVE_FROM_INPUT_NON_SSE
                         ? rawInterpolatedAmplitudePointer[i]
                         : accumulatedInterpolatedAmplitudePointer[i] / (uint32_t)numberOfAverages;
        long megablock = i / ((long)numberOfCustomerSpectrumPoints * 4), point = i / 4 % numberOfCustomerSpectrumPoints, channel = i % 4;
        long output = operation == AVERAGE_INTO_OUTPUT ? i : (megablock * 4 + channel) * numberOfCustomerSpectrumPoints + point;
        averagedInterpolatedAmplitudePointer[output] = (uint16_t)value;
    }
    return 0;
}
