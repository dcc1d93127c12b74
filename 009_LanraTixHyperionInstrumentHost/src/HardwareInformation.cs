using System;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// Hardware Information parses the device key. (Note the key is not encrypted or decrypted, but if this is desired at a later time it can be added)
    /// </summary>
    public class HardwareInformation
    {
        /// <summary>
        /// The current hardware information version.
        /// </summary>
        public const double CurrentHardwareInformationVersion = 2.0;

        /// <summary>
        /// Unknown board version.
        /// </summary>
        public const double UnknownBoardVersion = 0.0;

        /// <summary>
        /// Unknown board revision.
        /// </summary>
        public const string UnknownBoardRevision = "ZZ";

        /// <summary>
        /// Minimum number of keys to be set
        /// </summary>
        private const int _MinimumNumberOfKeyFields = 8;

        /// <summary>
        /// Maximum board revision length.
        /// </summary>
        private const int _MaxBoardRevisionLength = 2;

        /// <summary>
        /// Internal constructor.
        /// </summary>
        internal HardwareInformation(double hardwareInformationVersion, HyperionModel hyperionModel, double boardVersion, string boardRevision, int activeChannelCount, int physicalChannelCount, AmplificationType amplificationType, PolarizationType polarizationType, LanraTix.Hyperion.RedundancyType redundancyType)
        {
            HardwareInformationVersion = hardwareInformationVersion;
            HyperionModel = hyperionModel;
            BoardVersion = boardVersion;
            BoardRevision = boardRevision;
            ActiveChannelCount = activeChannelCount;
            PhysicalChannelCount = physicalChannelCount;
            AmplificationType = amplificationType;
            this.PolarizationType = polarizationType;
            this.RedundancyType = redundancyType;
        }

        /// <summary>
        /// Factory method to create a HardwareInformation class based on a hardware key.
        /// </summary>
        /// <remarks>
        /// Legacy version (V1.0) key string is a set of strings separated by '#" as follows: Hardware Version Number, Hyperion Model, Board Version, Board Revision and expects Physical Channel Count, Active Channel Count and Amplifcation Type. 
        /// New Key includes polarization control and redundancy type
        /// </remarks>
        /// <param name="key">The decrypted hardware key.</param>
        /// <returns>The HardwareInformation instance.</returns>
        internal static HardwareInformation Create(string key)
        {
            // A missing key gives a placeholder description with one physical and one active
            // channel instead of an exception.
            if (string.IsNullOrEmpty(key))
            {
                return new HardwareInformation(CurrentHardwareInformationVersion, HyperionModel.Unknown, UnknownBoardVersion, UnknownBoardRevision, 1, 1, AmplificationType.Unknown, PolarizationType.Uncontrolled, LanraTix.Hyperion.RedundancyType.None);
            }

            // RemoveEmptyEntries drops empty fields, so "a##b" counts as two fields, and the
            // following fields shift one position to the left.
            string[] fields = key.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
            // At least 8 fields are needed even for version 1, so the polarization field at index
            // 7 always exists.
            if (fields.Length < _MinimumNumberOfKeyFields)
            {
                throw new Exception("Hardware information key contains an invalid number of fields. A minimum of " +
                    $"{_MinimumNumberOfKeyFields} are expected but only " + 
                    string.Format("{0} were received. Version 1 has 8 fields. Version 2 has 9 fields ", fields.Length) + 
                    "(Redundancy Type = Full or None was added).");

            }

            int idx = 0;
            double version;
            // Any version from 1.0 to CurrentHardwareInformationVersion is accepted, including
            // values between the two such as 1.5.
            if (!double.TryParse(fields[idx], out version) || (version < 1.0) || ( version > CurrentHardwareInformationVersion))
            {
                throw new Exception(string.Format("Hardware Information Version '{0}' is invalid. Valid versions are 1 or 2", fields[idx]));
            }

            idx++;
            HyperionModel fieldHyperionModel;
            if (!Enum.TryParse(fields[idx], true, out fieldHyperionModel))
            {
                throw new Exception(string.Format("Hyperion Model'{0} is invalid. Acceptable values are: ", fields[idx]) + string.Join(", ", Enum.GetNames(typeof(HyperionModel))));
            }

            idx++;
            double boardVersion;
            // Zero is allowed, which matches UnknownBoardVersion.
            if (!double.TryParse(fields[idx], out boardVersion) || (boardVersion < 0.0))
            {
                throw new Exception(string.Format("Board version '{0}' is invalid. Please specify a value greater than 0.", fields[idx]));
            }

            idx++;
            if (fields[idx].Length > _MaxBoardRevisionLength)
            {
                throw new Exception(string.Format("Board Revision '{0}' exceeds maximum length of {1} characters.", fields[idx], _MaxBoardRevisionLength));
            }
            string boardRevision = fields[idx];

            idx++;
            int physicalChannelCount;
            // The physical count must be 1 to 16, and the active count below is then bounded by
            // it.
            if (!int.TryParse(fields[idx], out physicalChannelCount) || (physicalChannelCount < 1) || (physicalChannelCount > 16))
            {
                throw new Exception(string.Format("Physical channel count '{0}' is invalid. Please specify a value from 1 to 16.", fields[idx]));
            }

            idx++;
            int activeChannelCount;
            if (!int.TryParse(fields[idx], out activeChannelCount) || (activeChannelCount < 1) || (activeChannelCount > physicalChannelCount))
            {
                throw new Exception(string.Format("Active channel count '{0}' is invalid. Please specify a value from 1 to {1}.", fields[idx], physicalChannelCount));
            }
            
            idx++;
            AmplificationType amplificationType;
            if (!Enum.TryParse(fields[idx], true, out amplificationType))
            {
                throw new Exception(string.Format("Amplification Type '{0}' is invalid. Acceptable values are: ", fields[idx]) + string.Join(", ", Enum.GetNames(typeof(AmplificationType))));
            }

            idx++;
            // This parse is allowed to fail, for legacy reasons (V1.0 keys do not have this set)
            PolarizationType polarizationType;
            if (!Enum.TryParse(fields[idx], true, out polarizationType))
            {
                polarizationType = PolarizationType.Unknown;
            }

            idx++;
            LanraTix.Hyperion.RedundancyType redundancyType;
            // Checking the version first keeps fields[8] from being read for version 1 keys, so an
            // 8-field version 1 key does not go out of range. A version 2 key with only 8 fields
            // would fail here with IndexOutOfRangeException.
            if (version < 2.0 || !Enum.TryParse(fields[idx], true, out redundancyType))
            {
                redundancyType = LanraTix.Hyperion.RedundancyType.None;
            }

            // The constructor takes the active count before the physical count, which is the
            // reverse of their order in the key.
            return new HardwareInformation(version, fieldHyperionModel, boardVersion, boardRevision, activeChannelCount, physicalChannelCount, amplificationType, polarizationType, redundancyType);
        }

        /// <summary>
        /// Gets the hardware information version.
        /// </summary>
        public double HardwareInformationVersion { get; private set; }

        /// <summary>
        /// Gets the Hyperion model.
        /// </summary>
        public HyperionModel HyperionModel { get; private set; }

        /// <summary>
        /// Gets the board version.
        /// </summary>
        public double BoardVersion { get; private set; }

        /// <summary>
        /// Gets the board revision.
        /// </summary>
        public string BoardRevision { get; private set; }

        /// <summary>
        /// Gets the physical channel count.
        /// </summary>
        public int PhysicalChannelCount { get; private set; }

        /// <summary>
        /// Gets the active channel count.
        /// </summary>
        public int ActiveChannelCount { get; private set; }

        /// <summary>
        /// Gets the amplification type.
        /// </summary>
        public AmplificationType AmplificationType { get; private set; }

        /// <summary>
        /// Type of polarization controller
        /// </summary>
        public PolarizationType PolarizationType { get; private set; }

        /// <summary>
        /// Redundancy Type. Full redundancy is 1x2 optics switch, None is 1x1 optics
        /// </summary>
        public LanraTix.Hyperion.RedundancyType RedundancyType { get; private set; }

        /// <summary>
        /// Gets the 'key' used to create this instance.
        /// </summary>
        public string Key { get { return string.Format("{0:F1}#{1}#{2}#{3}#{4}#{5}#{6}#{7}#{8}", HardwareInformationVersion, HyperionModel, BoardVersion, BoardRevision, PhysicalChannelCount, ActiveChannelCount, AmplificationType, PolarizationType, RedundancyType); } }
    }
}
