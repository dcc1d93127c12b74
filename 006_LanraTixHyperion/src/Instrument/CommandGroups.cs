namespace LanraTix.Hyperion.Instrument
{
    //Commands include a group indicator. This class defines commands that an interface may want to hide or show on a page by page 
    //basis. THERE ARE GROUPS THAT ARE IMPLIED: Host, FPGA, Detection, System, Network. The lists below includes the
    //implied groups and should in no way be considered complete. Other groups can be added on a need to basis.
    public static class CommandGroups
    {
        /// <summary>
        /// These strings are the group labels attached to commands; interfaces match on the string
        /// value, so changing one changes which commands a page shows.
        /// </summary>
        public const string System = "System";

        #region Communication/Network Related
        public const string Network = "Network";
        #endregion
        #region Test

        /// <summary>
        /// The constant is named Test but its label is "Testing", and the label is the value that
        /// is compared.
        /// </summary>
        public const string Test = "Testing";
        #endregion
        #region LaserControl/Safety Related
        public const string LaserControl = "Laser";
        #endregion
        #region IDetection
        public const string Detection = "Detection";
        #endregion
        #region Flash Controller
        public const string  Host = "Host";
        public const string  FPGA = "FPGA";
        public const string Acquisition = "Acquisition";
        public const string Diagnostics = "Diagnostics";
        public const string Calibration = "Calibration";
        public const string Oem = "OEM";
        #endregion

        #region Sensor Interrogation and Collection

        /// <summary>
        /// The label is plural, "Sensors", unlike the constant's name.
        /// </summary>
        public const string Sensor = "Sensors";
        #endregion
    }

    public static class CommandGroupNames
    {
        public const string Acquisition = CommandGroups.Acquisition;
    }
}

namespace LanraTix.Hyperion.Instrument.Host.Logging
{
    public static class Sources
    {
        public const string System = CommandGroups.System;
    }
}
