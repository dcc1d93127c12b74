/*
 * Holds the OEM manufacturer, model and serial strings in memory. Each starts at its matching
 * default constant until a command or a configuration load overwrites it.
 */
namespace LanraTix.Hyperion.Instrument.Host
{
    public class OemController
    {
        // initial default values
        public const string OemManufacturerDefault = "OEM MFR";
        public const string OemModelDefault = "OEM Model";
        public const string OemSerialNumberDefault = "OEM SN";

        public string Manufacturer
        {
            get;
            set;
        } = OemManufacturerDefault;

        public string Model
        {
            get;
            set;
        } = OemModelDefault;

        public string SerialNumber
        {
            get;
            set;
        } = OemSerialNumberDefault;
    }
}
