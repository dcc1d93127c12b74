/*
 * Holds named settings as raw bytes, plus optional display text, and converts them to and from a
 * compact binary record. A record starts with a version byte, a ConfigurationType byte and two
 * unused bytes, followed by a 16-bit setting count in the platform's byte order. Each setting then
 * has a one-byte name length, the ASCII name, a 16-bit value length and the value bytes.
 * FlattenToBytes writes this layout. CreateFromBytes reads it from any offset and reports how many
 * bytes it consumed, so records can be packed back to back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanraTix.Hyperion.Instrument.Configuration
{
    public enum ConfigurationType : byte
    {
        Internal = 0,
        Startup,
        User,
        OEM,
        Sensor,
        /// <summary>
        /// The aliases share the underlying values 0 and 3, so a record typed Evaluation or
        /// Workstation cannot be told apart from Internal or OEM.
        /// </summary>
        Evaluation = Internal,
        Workstation = OEM,
    }

    public class InstrumentConfiguration : IEnumerable<KeyValuePair<string, byte[]>>
    {
        private const byte _ConfigurationVersion = 1;
        private const int _VersionOffsetInBytes = 0;
        private const int _TypeOffsetInBytes = 1;

        internal InstrumentConfiguration(ConfigurationType configurationType)
        {
            this.ConfigurationType     = configurationType;
            _configurationByteDictionary     = new Dictionary<string, byte[]>();
            _configurationStringDictionary   = new Dictionary<string, string>();
        }

        internal ConfigurationType ConfigurationType {get; private set;}

        internal static InstrumentConfiguration CreateFromBytes(byte[] buffer)
        {
            int dummy;
            return CreateFromBytes(buffer, out dummy, 0);
        }

        /// <summary>
        /// Returns null when the version byte is not 1, with numberOfBytesProcessed set to 4. For
        /// example, one setting "Gain" with a 2-byte value spans 4 + 2 + 1 + 4 + 2 + 2 = 15 bytes.
        /// Any failure, such as reading past the end of the buffer, is rethrown as
        /// InvalidOperationException carrying the inner message.
        /// </summary>
        internal static InstrumentConfiguration CreateFromBytes(byte[] buffer, out int numberOfBytesProcessed, int offset)
        {
            InstrumentConfiguration configuration = null;
            try
            {
                byte version = buffer[offset];
                ConfigurationType type = (ConfigurationType)buffer[offset + _TypeOffsetInBytes];
                int cursor = offset + 4; // version (1-byte) + type (1-byte) + unused (2-bytes)
                
                if (version == _ConfigurationVersion)
                {
                    configuration = new InstrumentConfiguration(type);
            
                    ushort numberOfSettings = BitConverter.ToUInt16(buffer, cursor);
                    cursor += 2;
            
                    for (int i = 0; i < numberOfSettings; i++)
                    {
                        int nameLength = buffer[cursor];
                        cursor++;

                        string name = Encoding.ASCII.GetString(buffer, cursor, nameLength);
                        cursor += nameLength;

                        ushort valueLength = BitConverter.ToUInt16(buffer, cursor);
                        cursor += 2;

                        byte[] value = buffer.Skip(cursor).Take(valueLength).ToArray();
                        cursor += valueLength;
            
                        configuration.SetInstrumentSetting(name, value);        
                    }
                }
            
                numberOfBytesProcessed = cursor - offset;
                return configuration;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("The buffer does not contain valid configuration data. The following error occured: " + e.Message);
            }
        }

        /// <summary>
        /// Writes into a 64 KiB scratch buffer and returns only the used prefix. If the flattened
        /// form exceeds that size, Array.Copy throws.
        /// </summary>
        internal byte[] FlattenToBytes()
        {
            byte[] buffer = new byte[64*1024];
            buffer[0] = _ConfigurationVersion;
            buffer[1] = (byte)this.ConfigurationType;
            int offset = 4; // version (1-byte) + type (1-byte) + unused (2-bytes)

            Array.Copy(BitConverter.GetBytes((UInt16)_configurationByteDictionary.Count), 0, buffer, offset, 2);
            offset += 2;
            foreach (KeyValuePair<string, byte[]> pair in _configurationByteDictionary)
            {
                // The name length is stored in one byte, which is why SetInstrumentSetting accepts
                // at most 255 characters. Non-ASCII characters are written as '?'.
                Array.Copy(BitConverter.GetBytes((byte)pair.Key.Length), 0, buffer, offset, 1);
                offset++;
                Array.Copy(Encoding.ASCII.GetBytes(pair.Key), 0, buffer, offset, pair.Key.Length);
                offset += pair.Key.Length;

                Array.Copy(BitConverter.GetBytes((UInt16)pair.Value.Length), 0, buffer, offset, 2);
                offset += 2;
                Array.Copy(pair.Value, 0, buffer, offset, pair.Value.Length);
                offset += pair.Value.Length;
            }

            return buffer.Take(offset).ToArray();
        }

        /// <summary>
        /// Produces a text dump for display that lists each setting's string form. Settings stored
        /// without one show the placeholder, and that includes every setting parsed by
        /// CreateFromBytes.
        /// </summary>
        internal string FlattenToString()
        {
            StringBuilder buffer = new StringBuilder(64*1024);
            buffer.AppendFormat($"------------ {this.ConfigurationType} ------------\r\n");
            buffer.AppendLine();
            buffer.AppendLine();
            
            buffer.AppendFormat($"Configuration Version: {_ConfigurationVersion}\r\n");
            buffer.AppendFormat($"# Key/Value Pairs: {_configurationByteDictionary.Count}\r\n");
            buffer.AppendLine();
                
            foreach (KeyValuePair<string, string> pair in _configurationStringDictionary)
                buffer.AppendFormat("{0}: {1}\r\n", pair.Key, pair.Value);

            buffer.AppendLine();
            buffer.AppendLine();

            return buffer.ToString();
        }

        /// <summary>
        /// Returns null for an unknown name. The returned array is the stored one, not a copy.
        /// </summary>
        public byte[] GetInstrumentSetting(string name)
        {
            byte[] value = null;
            return _configurationByteDictionary.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Replaces any existing value for the name. forString feeds only FlattenToString; when it
        /// is null or its ToString returns null, the placeholder text is stored.
        /// </summary>
        public void SetInstrumentSetting(string name, byte[] asBytes, Object forString = null)
        {
            if ((string.IsNullOrEmpty(name)) || (name.Length > 255))
                throw new ArgumentOutOfRangeException("Name", name, "The setting name is invalid. It cannot be null and must be 1 to 255 characters in length.");
            _configurationByteDictionary[name]   = asBytes;
            _configurationStringDictionary[name] = (forString != null
                                                         ? forString.ToString()
                                                         : null) ?? "--- Not Implemented ---";
        }

        /// <summary>
        /// Enumerates only the byte values; display strings are not exposed here.
        /// </summary>
        public IEnumerator<KeyValuePair<string, byte[]>> GetEnumerator()
        {
            return _configurationByteDictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _configurationByteDictionary.GetEnumerator();
        }

        private Dictionary<string, byte[]> _configurationByteDictionary;
        private Dictionary<string, string> _configurationStringDictionary;
    }
}
