namespace LanraTix.Hyperion.Instrument
{
    /// <summary>
    /// Controller that tracks data related to the StartupController
    /// </summary>
    public class StartupController
    {
        /// <summary>
        /// Value for <see cref="EnabledFeatures"/> used when the instrument settings are not configured
        /// </summary>
        internal const Features EnabledFeaturesDefault = Features.None;

        /// <summary>
        /// Construct an instance of the class
        /// </summary>
        public StartupController()
        {
        }

        /// <summary>
        /// GET/SET - The features that are enabled in the system
        /// </summary>
        internal Features EnabledFeatures { get; set; }

        /// <summary>
        /// GET/SET - The number of DUT channels to enable
        /// </summary>
        internal int DutChannelCount { get; set; }

        /// <summary>
        /// GET/SET - The number of peaks per DUT channel to read from the digital hardware
        /// </summary>
        internal int MaximumPeaksPerDutChannel { get; set; }

        /// <summary>
        /// GET/SET - True when the FBG reference channels are to return full spectrum data
        /// </summary>
        internal bool EnableFullSpectrumReferenceChannels { get; set; }
    }
}
