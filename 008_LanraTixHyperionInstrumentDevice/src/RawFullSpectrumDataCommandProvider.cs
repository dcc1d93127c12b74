/*
 * Serves the #GetRawSpectra command by copying the next received full spectrum frame from the
 * spectrum data controller into a byte array and returning it without repackaging. The array is
 * allocated once in the constructor at the controller's maximum spectrum frame size, so any frame
 * fits, and it is refilled on every request.
 */
using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Provides commands for reading spectrum data from hardware in raw format (no repackaging, no translations, etc.).
    /// </summary>
    public class RawFullSpectrumDataCommandProvider : ICommandProvider
    {
        RawFullSpectrumDataController _rawFullSpectrumDataController;
        [ThreadStatic]
        byte[] _rawFullSpectrumDataBuffer;
        public RawFullSpectrumDataCommandProvider(RawFullSpectrumDataController rawFullSpectrumDataController)
        {
            _rawFullSpectrumDataController = rawFullSpectrumDataController;
            // Because it is sized to FullSpectrumDataBufferMaxSizeInBytes, the controller can fill
            // it without reallocation, and the same array is reused by every call on this
            // provider.
            _rawFullSpectrumDataBuffer = new byte[_rawFullSpectrumDataController.FullSpectrumDataBufferMaxSizeInBytes];
        }
        public Command[] Commands
        {
            get
            {
                return new Command[] 
                {
                    new Command(
                        "#GetRawSpectra", 
                        "Get the raw (as transferred from the FPGA) reflected optical spectrum data. The text based representation of the spectra can be controlled by passing four parameters: start count (0), stop count (20000), horizontal characters (80), and vertical characters (20).",
                        GetRawSpectra,
                        CommandGroupNames.Acquisition,
                        addPaddingToSmallResponses: false,
                        adjustReturnValueToLongValue: false),
                };
            }
        }

        /// <summary>
        /// Returns the reused buffer along with the received byte count. Only the first
        /// byteCountReceived bytes belong to this frame.
        /// </summary>
        private CommandResponse GetRawSpectra(CommandRequest request)
        {
            CommandExitStatus commandExitStatus;
            string message = string.Empty;

            // The controller writes the frame into the array and returns its length, which becomes
            // the response length.
            int byteCountReceived = _rawFullSpectrumDataController.GetNextReceivedRawDataBuffer(_rawFullSpectrumDataBuffer);

            commandExitStatus = CommandExitStatus.Success;
			// Each request therefore takes at least 200 milliseconds after the frame is copied.
			System.Threading.Thread.Sleep(200);
            return new CommandResponse(commandExitStatus, message, _rawFullSpectrumDataBuffer, null, byteCountReceived);
        }
    }
}
