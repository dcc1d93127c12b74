using System;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// Holds the instrument's identity (serial number, model, product id, name, hardware
    /// information) and the wavelength grid of the user spectrum, and sets the card's hardware
    /// notifications.
    /// </summary>
    public class SystemController
    {
        public const string ProductPlatformName = "hyperion";
        internal const double WavelengthMinimum = 1400;
        internal const double WavelengthMaximum = 1650;
        internal const double WavelengthDeltaMinimum = 1.0 / 1000;
        internal const double WavelengthDeltaMaximum = 1.0 / 10;

        private IDeviceDriver _deviceDriver;
        private VersionController _versionController;
        private string _instrumentName;
        // The widest range until the configuration is loaded, so that any saved start and stop load
        // one after the other.
        private double _wavelengthStart = WavelengthMinimum;
        private double _wavelengthStop = WavelengthMaximum;
        private double _wavelengthDelta = 1.0 / 200;

        public SystemController(IDeviceDriver deviceDriver, VersionController versionController)
        {
            _deviceDriver = deviceDriver;
            _versionController = versionController;
            HardwareInformation = HardwareInformation.Create(null);
        }

        /// <summary>
        /// Raised with the new name when the instrument name changes.
        /// </summary>
        public event EventHandler<string> InstrumentNameChanged;

        public HardwareInformation HardwareInformation { get; set; }

        public string ProductPlatform
        {
            get { return ProductPlatformName; }
        }

        public string SerialNumber { get; set; }

        public string Model { get; set; }

        /// <summary>
        /// The model that the hardware straps of the card name.
        /// </summary>
        public string ModelDefault
        {
            get { return CardModel.ToString(); }
        }

        private HyperionModel CardModel
        {
            get { return _versionController.IsHardwareSi155 ? HyperionModel.SI155 : HyperionModel.SI255; }
        }

        public string ProductId { get; set; }

        public string InstrumentName
        {
            get { return _instrumentName; }
            set
            {
                if (value != _instrumentName)
                {
                    _instrumentName = value;
                    var handler = InstrumentNameChanged;
                    if (handler != null)
                    {
                        handler(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// The wavelength grid takes effect when the instrument starts again. A start at or after
        /// the stop is refused.
        /// </summary>
        public double WavelengthStart
        {
            get { return _wavelengthStart; }
            set
            {
                CheckWavelength("Wavelength Start", value, value >= _wavelengthStop);
                _wavelengthStart = value;
            }
        }

        public double WavelengthStop
        {
            get { return _wavelengthStop; }
            set
            {
                CheckWavelength("Wavelength Stop", value, value <= _wavelengthStart);
                _wavelengthStop = value;
            }
        }

        public double WavelengthDelta
        {
            get { return _wavelengthDelta; }
            set
            {
                if (value < WavelengthDeltaMinimum || value > WavelengthDeltaMaximum)
                    throw new ArgumentOutOfRangeException("Wavelength Delta", value, string.Format("The wavelength delta must be from {0} to {1} nm.", WavelengthDeltaMinimum, WavelengthDeltaMaximum));
                _wavelengthDelta = value;
            }
        }

        public int WavelengthNumberOfPoints
        {
            get { return (int)((WavelengthStop - WavelengthStart) / WavelengthDelta); }
        }

        /// <summary>
        /// Rebuilds hardware information that an older evaluation program left behind: the model
        /// comes from the card, the channels from the DUT channel count, and both scan directions
        /// are used (full redundancy) when the SOA stays on during the down scan.
        /// </summary>
        public void FixupHardwareInformation(bool shutdownSoaOnDownScan, int userDutChannelCount)
        {
            HardwareInformation = new HardwareInformation(HardwareInformation.CurrentHardwareInformationVersion,
                CardModel,
                HardwareInformation.UnknownBoardVersion, HardwareInformation.UnknownBoardRevision,
                userDutChannelCount, userDutChannelCount, AmplificationType.Linear, PolarizationType.Uncontrolled,
                shutdownSoaOnDownScan ? LanraTix.Hyperion.RedundancyType.None : LanraTix.Hyperion.RedundancyType.Full);
        }

        public void ConfigureHardwareNotifications(Device.HardwareNotifications notifications)
        {
            _deviceDriver.WriteRegister(RegisterAddress.HardwareNotifications, (uint)notifications);
        }

        private static void CheckWavelength(string name, double value, bool crossesOtherEnd)
        {
            if (value < WavelengthMinimum || value > WavelengthMaximum || crossesOtherEnd)
                throw new ArgumentOutOfRangeException(name, value, string.Format("The wavelength must be from {0} to {1} nm, and the start before the stop.", WavelengthMinimum, WavelengthMaximum));
        }
    }
}
