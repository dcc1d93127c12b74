using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Configuration;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// The SshConfigurationProvider provides the SSH configuration for an InstrumentConfigurationManager.
    /// </summary>
    public class SshConfigurationProvider : IConfigurationProvider
    {
        private const string _SshPublicKeysKey = "SshPublicKeys";

        private SshController _sshController;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sshController">The container SshController.</param>
        public SshConfigurationProvider(SshController sshController)
        {
            _sshController = sshController;
        }

        /// <summary>
        /// Gets the SSH public keys configuration.
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // The stored format alternates lines of name and key data, which is the layout AddKeys
            // expects. A name or key that contains '\n' would shift the pairs.
            string sshKeyList = string.Join("\n", _sshController.SshPublicKeyDictionary.Keys.Select(k => k + "\n" + _sshController.SshPublicKeyDictionary[k]));
            // The readable form masks the key data and lists only the names.
            configuration.SetInstrumentSetting(_SshPublicKeysKey, System.Text.Encoding.ASCII.GetBytes(sshKeyList), string.Join("\r\n", _sshController.SshPublicKeyDictionary.Keys.Select(k => k + ": ----------")));
        }

        /// <summary>
        /// Sets the SSH public keys configuration.
        /// </summary>
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // A missing setting passes null, which AddKeys treats as no keys. Existing keys are
            // not cleared by this step.
            ConfigurationManager.UpdateFromConfiguration(configuration, _SshPublicKeysKey, (b) => { AddKeys(b); }, (byte[])null);
        }

        /// <summary>
        /// Add keys from a byte array to the SshController.
        /// </summary>
        /// <param name="buffer">Key data.</param>
        private void AddKeys(byte[] buffer)
        {
            if((buffer == null) || (buffer.Length == 0))
            {
                return;
            }

            // Empty lines are kept, so an empty name or key line keeps the name/key pairing.
            string[] lines = System.Text.Encoding.ASCII.GetString(buffer).Split(new char[] { '\n' }, StringSplitOptions.None);
            for(int i = 0; i < lines.Length; i += 2)
            {
                // Passing false stops the saved configuration from being saved again while it is
                // being loaded.
                _sshController.AddKey(lines[i], lines[i + 1], false);
            }
        }
    }
}
