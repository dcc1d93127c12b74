/*
 * Collects settings from registered providers into a typed InstrumentConfiguration and pushes
 * configurations back into them, persisting through a repository. GetConfiguration asks each
 * connected provider, in connection order, to add its settings to a fresh configuration tagged
 * with this manager's type. SetConfiguration hands one configuration, or null for defaults, to
 * every provider. Save writes that snapshot to the repository, and Load reads one back and applies
 * it. The static helpers serve providers: they turn indexed values into raw bytes or text, and
 * read stored bytes back with defaults and optional clamping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanraTix.Hyperion.Instrument.Configuration
{
    public class ConfigurationManager
    {
        public ConfigurationManager(ConfigurationType configurationType, IConfigurationRepository repository)
        {
            this._repository = repository;
            this._configurationProviders = new List<IConfigurationProvider>();

            this.ConfigurationType = configurationType;
        }

        internal ConfigurationType ConfigurationType {get; private set;}

        /// <summary>
        /// Packs the values func(minimumIndex) through func(minimumIndex+count-1) in their raw
        /// memory layout. For example, T=float with count 3 gives 12 bytes. Buffer.BlockCopy
        /// accepts only arrays of primitive types, so T must be primitive.
        /// </summary>
        public static byte[] ConvertToConfigurationBytes<T>(Func<int, T> func, int count, int minimumIndex = 0) where T : struct
        {
            T[] temporary = new T[count];

            for (int i = 0; i < count; i++)
                temporary[i] = func.Invoke(minimumIndex + i);

            int typeSize = Marshal.SizeOf(typeof(T));
            byte[] result = new byte[typeSize * count];
            Buffer.BlockCopy(temporary, 0, result, 0, typeSize * count);

            return result;
        }

        /// <summary>
        /// Uses the same indexing as ConvertToConfigurationBytes, but joins the values' ToString
        /// output with ", " for display, such as "1, 2, 3".
        /// </summary>
        public static string ConvertToConfigurationString<T>(Func<int, T> func, int count, int minimumIndex = 0) where T : struct
        {
            T[] temporary = new T[count];

            for (int i = 0; i < count; i++)
                temporary[i] = func.Invoke(minimumIndex + i);

            return string.Join(", ", temporary);
        }

        /// <summary>
        /// Reads an array setting and calls action once for each index from minimumIndex to
        /// minimumIndex+count-1. Stored elements are used where present and defaultValues[i]
        /// elsewhere, so defaultValues needs count entries whenever the setting is missing or
        /// short. For example, 2 stored ints with count 4 take indices 2 and 3 from the defaults.
        /// </summary>
        public static void UpdateFromConfiguration<T>(InstrumentConfiguration configuration, string key, Action<int, T> action,
                                                      int count, T[] defaultValues, T? minimumValue = null, T? maximumValue = null, int minimumIndex = 0) where T : struct, IComparable<T>
        {
            T[] configurationValues = null;
            byte[] configurationBytes = null;
            try
            {
                int typeSize = Marshal.SizeOf(typeof(T));
                if (configuration != null)
                    if ((configurationBytes = configuration.GetInstrumentSetting(key)) != null)
                    {
                        // A stored length that is not a multiple of the type size drops the
                        // trailing partial element from the array, but the copy below still uses
                        // the full length and throws; the catch then sets configurationValues
                        // back to null so every element takes its default.
                        configurationValues = new T[configurationBytes.Length / typeSize];
                        Buffer.BlockCopy(configurationBytes, 0, configurationValues, 0, configurationBytes.Length);
                    }
            }
            catch { configurationValues = null; }
            for (int i = 0; i < count; i++)
            {
                T updateValue = (configurationValues != null) && (i < configurationValues.Length) ? configurationValues[i] : defaultValues[i];
                // A value at or below minimumValue becomes minimumValue; otherwise a value at or
                // above maximumValue becomes maximumValue. The minimum is checked first, so it
                // wins if the limits overlap. Defaults are clamped too.
                if ((minimumValue != null) && (updateValue.CompareTo(minimumValue.Value) <= 0))
                    updateValue = minimumValue.Value;
                else if ((maximumValue != null) && (updateValue.CompareTo(maximumValue.Value) >= 0))
                    updateValue = maximumValue.Value;
                action.Invoke(minimumIndex + i, updateValue);
            }
        }

        /// <summary>
        /// Copies exactly sizeof(T) bytes from the stored setting. Extra bytes are ignored; a
        /// shorter setting makes BlockCopy throw, so the clamped default is used.
        /// </summary>
        public static void UpdateFromConfiguration<T>(InstrumentConfiguration configuration, string key, Action<T> action,
                                                      T defaultValue, T? minimumValue = null, T? maximumValue = null) where T : struct, IComparable<T>
        {
            T[] configurationValue = null;
            byte[] configurationBytes = null;
            try
            {
                int typeSize = Marshal.SizeOf(typeof(T));
                if (configuration != null)
                    if ((configurationBytes = configuration.GetInstrumentSetting(key)) != null)
                    {
                        configurationValue = new T[1];
                        Buffer.BlockCopy(configurationBytes, 0, configurationValue, 0, typeSize);
                    }
            }
            catch { configurationValue = null; }
            T updateValue = configurationValue != null ? configurationValue[0] : defaultValue;
            if ((minimumValue != null) && (updateValue.CompareTo(minimumValue.Value) <= 0))
                updateValue = minimumValue.Value;
            else if ((maximumValue != null) && (updateValue.CompareTo(maximumValue.Value) >= 0))
                updateValue = maximumValue.Value;
            action.Invoke(updateValue);
        }

        /// <summary>
        /// Decodes the stored bytes as ASCII. A missing or empty setting leaves defaultValue, which
        /// may be null.
        /// </summary>
        public static void UpdateFromConfiguration(InstrumentConfiguration configuration, string key, Action<string> action, string defaultValue = null)
        {
            byte[] configurationBytes = null;
            string updateValue = defaultValue;
            try
            {
                if (configuration != null)
                    if (((configurationBytes = configuration.GetInstrumentSetting(key)) != null) && (configurationBytes.Length > 0))
                        updateValue = System.Text.Encoding.ASCII.GetString(configurationBytes);
            }
            catch { }
            action.Invoke(updateValue);
        }

        /// <summary>
        /// Unlike the string and bool forms, a stored empty array is passed through instead of the
        /// default.
        /// </summary>
        public static void UpdateFromConfiguration(InstrumentConfiguration configuration, string key, Action<byte[]> action, byte[] defaultValue = null)
        {
            byte[] updateValue = defaultValue;
            byte[] configurationBytes = null;
            try
            {
                if (configuration != null)
                    if ((configurationBytes = configuration.GetInstrumentSetting(key)) != null)
                        updateValue = configurationBytes;
            }
            catch { }
            action.Invoke(updateValue);
        }

        /// <summary>
        /// BitConverter.ToBoolean reads only the first byte, and any nonzero value is true.
        /// </summary>
        public static void UpdateFromConfiguration(InstrumentConfiguration configuration, string key, Action<bool> action, bool defaultValue)
        {
            bool updateValue = defaultValue;
            byte[] configurationBytes = null;
            try
            {
                if (configuration != null)
                    if (((configurationBytes = configuration.GetInstrumentSetting(key)) != null) && (configurationBytes.Length > 0))
                        updateValue = BitConverter.ToBoolean(configurationBytes, 0);
            }
            catch { }
            action.Invoke(updateValue);
        }

        /// <summary>
        /// All providers write into the same configuration, so when two of them use the same key
        /// the one connected later overwrites the earlier value.
        /// </summary>
        internal InstrumentConfiguration GetConfiguration(bool includeUnitSpecificSettings = true)
        {
            InstrumentConfiguration configuration = new InstrumentConfiguration(this.ConfigurationType);

            foreach (IConfigurationProvider configurationProvider in _configurationProviders)
                configurationProvider.GetConfiguration(configuration, includeUnitSpecificSettings);
            return configuration;
        }

        internal void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings = true)
        {
            foreach (IConfigurationProvider configurationProvider in _configurationProviders)
                configurationProvider.SetConfiguration(configuration, includeUnitSpecificSettings);
        }

        /// <summary>
        /// The lock stops two Save calls on this manager from interleaving, and the snapshot is
        /// taken inside it.
        /// </summary>
        public void Save()
        {
            lock (_saveLock)
                _repository.Write(GetConfiguration());
        }

        /// <summary>
        /// A failed read is logged and configuration stays null, so providers get defaults. Read
        /// can also return null when the stored version byte differs, with the same effect.
        /// </summary>
        public void Load()
        {
            InstrumentConfiguration configuration = null;
            try
            {
                configuration = _repository.Read();
            }
            catch { Console.WriteLine($"Read configuration type '{this.ConfigurationType}' failed. If the configuration type " +
                                       "has never been saved this is not a problem."); }
            SetConfiguration(configuration);
        }

        public void Reset()
        {
            // Passing null makes every UpdateFromConfiguration helper use its default value.
            SetConfiguration(null);
        }

        /// <summary>
        /// Duplicates are ignored, so each provider is called only once per Get or Set.
        /// </summary>
        public void ConnectProvider(IConfigurationProvider configurationProvider)
        {
            if (!_configurationProviders.Contains(configurationProvider))
                _configurationProviders.Add(configurationProvider);
        }

        public void DisconnectProvider(IConfigurationProvider configurationProvider)
        {
            if (_configurationProviders.Contains(configurationProvider))
                _configurationProviders.Remove(configurationProvider);
        }

        private IConfigurationRepository _repository;
        private List<IConfigurationProvider> _configurationProviders;
        private Object _saveLock = new Object();
    }
}
