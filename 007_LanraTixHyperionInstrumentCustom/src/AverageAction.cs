/*
 * Enumerates the six actions an averaging step can be asked to perform.
 */
namespace LanraTix.Hyperion.Instrument.Customer
{
    public enum AverageAction
    {
        Initialize,
        Accumulate,
        AverageIntoOutput,
        AverageAndDeinterleaveIntoOutput,
        DeinterleaveFromAveraged,
        DeinterleaveFromInput
    }
}
