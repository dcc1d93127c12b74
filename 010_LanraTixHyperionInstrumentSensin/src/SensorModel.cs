/*
 * Holds the two sensor model identifiers as string constants.
 */
namespace LanraTix.Hyperion.Instrument.Sensing
{
   public static class SensorModel
   {
      public const string os7510 = "os7510";
      public const string os7520 = "os7520";
   }
}
