using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraTix.Hyperion.Instrument;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// A controller for managing SSH public keys.
    /// </summary>
    public class SshController
    {
        /// <summary>
        /// The path to the SSH authorized keys file of the hyperion user.
        /// </summary>
        private const string _HYPERION_USER_SSH_KNOWN_HOSTS_PATH = "/usr/hyperion/.ssh/authorized_keys";

        /// <summary>
        /// Hyperion specific command prefix, used to limit hyperion users to hyperion-provided commands only.
        /// </summary>
        private const string _HYPERION_USER_LIMIT_TO_SHELL = "command=\"/dortevik/mono/shell\"";

        /// <summary>
        /// A dictionary of SSH public keys (the key is a key name and the value is the key data).
        /// </summary>
        internal Dictionary<string, string> SshPublicKeyDictionary { get; } = new Dictionary<string, string>();

        /// <summary>
        /// A notification to indicate that ssh settings have changed.
        /// </summary>
        public event EventHandler<SaveConfigurationEventArgs> SshSetupChanged;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SshController()
        {
            // Ensure that the path to the authorized keys file exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_HYPERION_USER_SSH_KNOWN_HOSTS_PATH));
        }

        /// <summary>
        /// Add a key to the map of known keys and rewrite the file.
        /// </summary>
        /// <param name="name">The key name.</param>
        /// <param name="keyContents">The key contents.</param>
        /// <param name="saveConfiguration">A flag indicating whether or not to save the configuration.</param>
        internal void AddKey(string name, string keyContents, bool saveConfiguration)
        {
            // Assigning by index replaces an entry with the same name instead of throwing.
            SshPublicKeyDictionary[name] = keyContents;
            WriteKeys();
            OnSshSetupChanged(saveConfiguration);
        }

        /// <summary>
        /// Remove a key from to the map of known keys and rewrite the file.
        /// </summary>
        /// <param name="name">The key name.</param>
        /// <param name="saveConfiguration">A flag indicating whether or not to save the configuration.</param>
        internal void RemoveKey(string name, bool saveConfiguration)
        {
            // Removing an unknown name rewrites nothing and raises no event.
            if (SshPublicKeyDictionary.ContainsKey(name))
            {
                SshPublicKeyDictionary.Remove(name);
                WriteKeys();
                OnSshSetupChanged(saveConfiguration);
            }
        }

        /// <summary>
        /// Writes all of the SSH public keys in the ssh public key map to the file. All host-specific commands are prefixed with the HYPERION_USER_LIMIT_TO_SHELL constant.
        /// </summary>
        private void WriteKeys()
        {
            // Each line is restricted to the forced shell command. The dictionary's enumeration
            // order determines the line order, and the whole file is rewritten on every change.
            string fileContents = string.Join("\n", SshPublicKeyDictionary.Values.Select(v => _HYPERION_USER_LIMIT_TO_SHELL + " " + v));
            File.WriteAllText(_HYPERION_USER_SSH_KNOWN_HOSTS_PATH, fileContents);
        }

        /// <summary>
        /// Raises the SshSetupChanged event.
        /// </summary>
        private void OnSshSetupChanged(bool saveConfiguration)
        {
            // The saveConfiguration flag lets callers that reload keys from the configuration
            // avoid triggering another save.
            if (SshSetupChanged != null)
            {
                SshSetupChanged(this, new SaveConfigurationEventArgs(saveConfiguration));
            }
        }
    }
}
