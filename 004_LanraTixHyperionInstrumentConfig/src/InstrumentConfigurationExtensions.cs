/*
 * Exposes the four ConfigurationManager.UpdateFromConfiguration overloads as extension methods on
 * InstrumentConfiguration, and each one forwards every argument unchanged, the configuration
 * included, so the static helper alone decides what value reaches the action.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Configuration
{
    /// <summary>
    /// The instance form of ConfigurationManager's static helpers. An extension call accepts a null
    /// configuration, which is what Reset and a failed Load pass, and the defaults then apply.
    /// </summary>
    public static class InstrumentConfigurationExtensions
    {
        /// <summary>
        /// The indexed form hands the action an index with each value; count, defaultValues, both
        /// optional bounds and minimumIndex pass through exactly as given.
        /// </summary>
        public static void UpdateFromConfiguration<T>(this InstrumentConfiguration configuration, string key, Action<int, T> action,
                                                      int count, T[] defaultValues, T? minimumValue = null, T? maximumValue = null, int minimumIndex = 0) where T : struct, IComparable<T>
        {
            ConfigurationManager.UpdateFromConfiguration(configuration, key, action, count, defaultValues, minimumValue, maximumValue, minimumIndex);
        }

        /// <summary>
        /// The scalar form keeps the optional bounds, which are left null when the caller gives
        /// none.
        /// </summary>
        public static void UpdateFromConfiguration<T>(this InstrumentConfiguration configuration, string key, Action<T> action,
                                                      T defaultValue, T? minimumValue = null, T? maximumValue = null) where T : struct, IComparable<T>
        {
            ConfigurationManager.UpdateFromConfiguration(configuration, key, action, defaultValue, minimumValue, maximumValue);
        }

        /// <summary>
        /// Byte arrays and booleans take no bounds, only a default.
        /// </summary>
        public static void UpdateFromConfiguration(this InstrumentConfiguration configuration, string key, Action<byte[]> action, byte[] defaultValue)
        {
            ConfigurationManager.UpdateFromConfiguration(configuration, key, action, defaultValue);
        }

        public static void UpdateFromConfiguration(this InstrumentConfiguration configuration, string key, Action<bool> action, bool defaultValue)
        {
            ConfigurationManager.UpdateFromConfiguration(configuration, key, action, defaultValue);
        }
    }
}
