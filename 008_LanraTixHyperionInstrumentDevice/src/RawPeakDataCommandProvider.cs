/*
 * Serves the #GetRawPeaks command. It takes a pointer to the next raw peak frame received by the
 * raw peak data controller, has the controller compact that frame into a byte array, and returns
 * the array with the compacted length. Both the pointer and the array are per thread, so requests
 * served on different threads do not share them.
 */
using System;
using System.Linq;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Provides commands for reading peak data from hardware in raw format (no repackaging, no translations, etc.).
    /// </summary>
    public class RawPeakDataCommandProvider : ICommandProvider
    {
        RawPeakDataController _rawPeakDataController;
        /// <summary>
        /// Thread-static: each serving thread keeps its own last raw frame pointer.
        /// </summary>
        [ThreadStatic]
        private static IntPtr _rawPeakDataPointer;
        [ThreadStatic]
        static byte[] _compactedPeakDataBuffer;

        public RawPeakDataCommandProvider(RawPeakDataController rawPeakDataController)
        {
            _rawPeakDataController = rawPeakDataController;
        }
        public Command[] Commands
        {
            get
            {
                return new Command[] 
                {
                    new Command(
                        "#GetRawPeaks",
                        "Get the raw (as transferred from the FPGA) peak data.", 
                        GetRawPeaks, CommandGroupNames.Acquisition,
                        addPaddingToSmallResponses: false,
                        adjustReturnValueToLongValue: false)
                };
            }
        }


        private CommandResponse GetRawPeaks(CommandRequest request)
        {
            CommandExitStatus commandExitStatus;
            string message = null;
            string returnValueMessage = null;

            // Each thread that serves clients has its own buffer, sized to the controller's
            // largest compacted frame, so every compacted frame fits.
            if (_compactedPeakDataBuffer == null)
                _compactedPeakDataBuffer = new byte[_rawPeakDataController.CachedDataBufferMaximumSizeInBytes];

            _rawPeakDataPointer = _rawPeakDataController.GetNextReceivedRawPeakDataPointer();

            // Only the first compactedDataSize bytes belong to this frame, because the array is
            // reused across requests.
            int compactedDataSize = _rawPeakDataController.CompactRawPeakData(_rawPeakDataPointer, _compactedPeakDataBuffer);

            // The response holds the thread's buffer itself, and the next request on the same
            // thread overwrites it.
            byte[] returnedBuffer = _compactedPeakDataBuffer;

            commandExitStatus = CommandExitStatus.Success;
            return new CommandResponse(commandExitStatus, message, returnedBuffer, returnValueMessage, compactedDataSize);
        }

    }
}
