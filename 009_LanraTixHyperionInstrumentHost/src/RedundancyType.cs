/*
 * Declares a two-member enumeration; its default value is None.
 */
namespace LanraTix.Hyperion.Instrument.Host
{
    public enum RedundancyType
    {
        None,
        /// <summary>
        /// Implicitly numbered 1, following None at 0.
        /// </summary>
        Full
    }
}
