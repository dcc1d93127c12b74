/*
 * Works out which serial number the instrument reports: the OEM serial when an OemController was
 * supplied, otherwise the system serial.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Host
{
    public class InstrumentInformation
    {
        private SystemController _systemController;
        private OemController _oemController;

        public InstrumentInformation(SystemController systemController, OemController oemController)
        {
            _systemController = systemController;
            _oemController = oemController;
        }

        internal string SerialNumber
        {
            get
            {
                // When there is no OEM controller, a null system serial becomes six dashes, and
                // only this fallback path is upper-cased. The OEM serial is returned exactly as
                // stored.
                return _oemController == null ? (_systemController.SerialNumber ?? "------").ToUpper() : _oemController.SerialNumber;
            }
        }
    }
}
