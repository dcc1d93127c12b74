using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Provides commands for reading peak / spectrum data from hardware in raw format (no repackaging, no translations, etc.).
    /// </summary>
    public class RawDataCommandProvider : ICommandProvider
    {
        RawPeakDataController _rawPeakDataController;
        RawFullSpectrumDataController _rawFullSpectrumDataController;
        [ThreadStatic]
        private static IntPtr _rawPeakDataPointer;
        [ThreadStatic]
        private static IntPtr _rawFullSpectrumDataPointer;
        [ThreadStatic]
        private static byte[] _rawPeaksAndSpectraDataBuffer;
        public RawDataCommandProvider(RawPeakDataController rawPeakDataController, RawFullSpectrumDataController rawFullSpectrumDataController, LaserController laserController)
        {
            _rawPeakDataController = rawPeakDataController;
            _rawFullSpectrumDataController = rawFullSpectrumDataController;
        }
        public Command[] Commands
        {
            get
            {
                return new Command[] 
                {
                    new Command(
                        "#GetRawData", 
                        "Get the synchronized raw Peaks + Full Spectra (as transferred from the FPGA) peak data. The Peaks and Full Spectrum will be acquired during the same instance.",
                        GetRawData,
                        CommandGroupNames.Acquisition,
                        addPaddingToSmallResponses: false,
                        adjustReturnValueToLongValue: false)
                };
            }
        }

		/// <summary>
		/// The response is the compacted peak frame followed directly by the raw spectrum. Its
		/// length is the sum of both parts, and bytes past that length are left over from earlier
		/// calls.
		/// </summary>
		unsafe private CommandResponse GetRawData(CommandRequest request)
        {
            CommandExitStatus commandExitStatus;
            string message;

            string returnValueMessage = null;

            // Each thread that serves clients has its own buffer, sized for the largest compacted
            // peak frame plus the largest full spectrum, so both parts always fit back to back.
            if (_rawPeaksAndSpectraDataBuffer == null)
                _rawPeaksAndSpectraDataBuffer = new byte[_rawPeakDataController.CachedDataBufferMaximumSizeInBytes + _rawFullSpectrumDataController.FullSpectrumDataBufferMaxSizeInBytes];

            // The serial number of a raw frame is found at data offset 4.
            _rawFullSpectrumDataPointer = _rawFullSpectrumDataController.GetNextReceivedRawDataPointer();
            // The spectrum is fetched first and its serial number selects the peak frame. This
            // keeps both parts of the response from the same acquisition.
            _rawPeakDataPointer = _rawPeakDataController.GetDataPointer(*(uint*)(_rawFullSpectrumDataPointer + 4)); // peak frame matching the spectrum serial number

            int rawPeakDataResponseSizeInBytes = _rawPeakDataController.CompactRawPeakData(_rawPeakDataPointer, _rawPeaksAndSpectraDataBuffer);

            // Now get the length of the raw full spectrum data buffer and append it behind the raw peaks.
            int rawFullSpectrumBufferSizeInBytes = RawFullSpectrumDataController.GetFullSpectrumDataBufferSizeInBytes(_rawFullSpectrumDataPointer);

            // The spectrum is written starting where the compacted peaks end. Writing it at any
            // other offset would overlap the peaks or leave a gap.
            System.Runtime.InteropServices.Marshal.Copy(_rawFullSpectrumDataPointer, _rawPeaksAndSpectraDataBuffer, rawPeakDataResponseSizeInBytes, rawFullSpectrumBufferSizeInBytes);

            byte[] rawPeaksAndFullSpectraBuffer = _rawPeaksAndSpectraDataBuffer;
            int rawPeaksAndFullSpectraBufferLength = rawPeakDataResponseSizeInBytes + rawFullSpectrumBufferSizeInBytes;

            // The first serial number comes from the combined buffer, so from the compacted peaks.
            // The second comes from the spectrum itself, which lets the two be compared.
            message = String.Format("Raw Peaks and Full Spectra data SN {0} / {1} acquired and returned.", BitConverter.ToUInt64(rawPeaksAndFullSpectraBuffer, 4), *(ulong*)(_rawFullSpectrumDataPointer + 4));

            commandExitStatus = CommandExitStatus.Success;

            return new CommandResponse(commandExitStatus, message, rawPeaksAndFullSpectraBuffer, returnValueMessage, rawPeaksAndFullSpectraBufferLength);
        }
    }
}
