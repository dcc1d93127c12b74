/*
 * Exposes a fixed set of text commands that read or change settings on one
 * TcpPeakDataStreamServer: output on/off, the send divider, compression, and the available-buffer
 * report. Each command entry binds a name and help text to a private handler, and several entries
 * share one handler, which tells them apart through the request's IsGetRequest and IsEnableRequest
 * flags. Every handler fills in a message, optional binary content and an exit status, then wraps
 * them in a CommandResponse. Get requests return their value as a four-byte unsigned integer from
 * BitConverter, in the host machine's byte order.
 */
namespace LanraTix.Hyperion.Instrument.Server
{
    using Commanding;
    using Device;
    using System;

    /// <summary>
    /// Provides streaming commands.
    /// </summary>
    public class TcpPeakDataStreamCommandProvider : ICommandProvider
    {
        /// <summary>
        /// The instance of the peak data streaming server on which streaming commands will be performed.
        /// </summary>
        private TcpPeakDataStreamServer _tcpPeakDataStreamServer;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpPeakDataStreamCommandProvider"/> class.
        /// </summary>
        /// <param name="tcpPeakDataStreamServer">
        /// The instance of the peak data streaming server on which streaming commands will be performed.
        /// </param>
        public TcpPeakDataStreamCommandProvider(TcpPeakDataStreamServer tcpPeakDataStreamServer)
        {
            // The provider keeps the live server instance, so every setter below acts at once on
            // the server whose streaming thread reads these properties.
            _tcpPeakDataStreamServer = tcpPeakDataStreamServer;
        }

        #region ICommandProvider Implementation

        /// <summary>
        /// Gets the commands contained in this provider.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                // A new array is built on every read of Commands. All entries use the
                // "Acquisition" group, and the compression and reset entries pass false as the
                // first flag where the others pass true.
                return new Command[]
                {
                    new Command(
                        "#EnablePeakDataStreaming",
                        "Enable receiving data on the peak data streaming socket.",
                        ConfigureDataStreaming,
                        "Acquisition",
                        true,
                        false),

                    new Command(
                        "#DisablePeakDataStreaming",
                        "Disable receiving data on the peak data streaming socket (enabled by default). Newly received" +
                        "peak data will be skipped until streaming is reenabled.",
                        ConfigureDataStreaming,
                        "Acquisition",
                        true,
                        false),

                    new Command(
                        "#GetPeakDataStreamingStatus",
                        "Determine if peak data is currently being received on the streaming socket. " +
                        "A value of 0 indicates that the streaming output is disabled. " +
                        "A value of 1 indicates that the streaming output is enabled",
                        ConfigureDataStreaming,
                        "Acquisition",
                        true,
                        false),

                    new Command(
                        "#GetPeakDataStreamingDivider",
                        "Get the current value of the divider. For example, a value of 5, will return every fifth value.",
                        ConfigureDataStreamingDivider,
                        "Acquisition",
                        true,
                        false),

                    new Command(
                        "#SetPeakDataStreamingDivider",
                        "Set the value of the divider. For example, a value of 5, will return every fifth value.",
                        ConfigureDataStreamingDivider,
                        "Acquisition",
                        true,
                        false),

                    new Command(
                        "#GetPeakDataStreamingAvailableBuffer",
                        "Get that remaining available peak data streaming buffer as a percentage of the total capacity. "+
                        "A value of 100% indicates that the data retrieved is current and that all of the client side"+
                        "streaming buffer is not being utilized. The value only has meaning when a data streaming"+
                        "is connected to a client.",
                        GetDataStreamingAvailableBuffer,
                        "Acquisition",
                        true,
                        false),

                    new Command(
                        "#EnablePeakDataStreamingCompression",
                        "Enable compression of the transmitted peak data on the peak data streaming socket.",
                        ConfigureDataStreamingCompression,
                        "Acquisition",
                        false,
                        false),

                    new Command(
                        "#DisablePeakDataStreamingCompression",
                        "Disable compression of the transmitted peak data on the peak data streaming socket.",
                        ConfigureDataStreamingCompression,
                        "Acquisition",
                        false,
                        false),

                    new Command(
                        "#GetPeakDataStreamingCompressionStatus",
                        "Determine if peak data is currently being output on the streaming socket is compressed. " +
                        "A value of 0 indicates that the streaming output is disable. " +
                        "A value of 1 indicates that the streaming output is enabled",
                        ConfigureDataStreamingCompression,
                        "Acquisition",
                        false,
                        false),

                     new Command(
                        "#ResetPeakDataStreaming",
                        "Reset the peak data streaming to skip any buffered data and send data that is acquired"+
                        "after this command is processed.",
                        ResetDataStreaming,
                        "Acquisition",
                        false,
                        false),
                 };
            }
        }

        /// <summary>
        /// A command that configures peak data streaming.
        /// </summary>
        /// <param name="request">
        /// The peak data streaming configuration request to process.
        /// </param>
        private CommandResponse ConfigureDataStreaming(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            String message;
            Byte[] content;

            // A get request only reports the current state. Any other request is treated as a set,
            // even for the status command.
            if (request.IsGetRequest)
            {
                message = String.Format("The data streaming is currently {0}.", _tcpPeakDataStreamServer.OutputEnabled ? "enabled" : "disabled");

                // Enabled becomes the four bytes of 1U and disabled the four bytes of 0U, so the
                // client always receives a fixed-size value.
                content = BitConverter.GetBytes(_tcpPeakDataStreamServer.OutputEnabled ? 1U : 0U);

                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // The enable and disable commands differ only in IsEnableRequest. When
                // OutputEnabled is false, the streaming loop still advances its cache index on
                // each new buffer, so peak data arriving in that time is skipped rather than
                // queued.
                _tcpPeakDataStreamServer.OutputEnabled = request.IsEnableRequest;

                // The message reads the property back after the assignment, so it reports the
                // state the server now holds.
                message = String.Format("The data streaming socket has been {0}.", _tcpPeakDataStreamServer.OutputEnabled ? "enabled" : "disabled");

                content = null;

                exitStatus = CommandExitStatus.Success;
            }

            return new CommandResponse(exitStatus, message, content);
        }

        /// <summary>
        /// A command that configures peak data streaming divider.
        /// </summary>
        /// <param name="request">
        /// The peak data streaming configuration request to process.
        /// </param>
        private CommandResponse ConfigureDataStreamingDivider(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            String message;
            Byte[] content;

            if (request.IsGetRequest)
            {
                message = String.Format("The data streaming divider is currently {0}.", _tcpPeakDataStreamServer.Divider);

                // Divider is always at least 1, so the cast to UInt32 keeps the value; a divider
                // of 5 is sent as the four bytes of 5U.
                content = BitConverter.GetBytes((UInt32)_tcpPeakDataStreamServer.Divider);

                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                Int32 value;
                String[] fields;
                // The request content is split into fields. If the field count, the integer parse
                // or the range check fails, the server is left unchanged and InputError is
                // returned.
                fields = request.Content.AsCommandFields();

                // Exactly one field is required, and it must parse as an Int32 of 1 or more, the
                // values that the Divider setter accepts.
                if (fields.Length == 1 && fields[0].TryParseInt32(out value) && value >= 1)
                {
                    // The value is already 1 or more here, so the server's Divider setter, which
                    // throws below 1, cannot throw. The streaming loop sends a buffer only when
                    // its cycle counter modulo the divider is 0; with 5, cycles 0, 5, 10 and so on
                    // are sent.
                    _tcpPeakDataStreamServer.Divider = value;

                    message = String.Format("The data streaming divider has been set to {0}.", _tcpPeakDataStreamServer.Divider);

                    content = null;
                    
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // The same message is returned for a missing field, extra fields, text that
                    // does not parse, and values below 1.
                    message = "Please specify a valid data streaming divider that is greater than 1.";

                    content = null;

                    exitStatus = CommandExitStatus.InputError;
                }
            }

            return new CommandResponse(exitStatus, message, content);
        }

        /// <summary>
        /// A command that gets the peak data streaming available buffer.
        /// </summary>
        /// <param name="request">
        /// The peak data streaming configuration request to process.
        /// </param>
        private CommandResponse GetDataStreamingAvailableBuffer(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            String message;
            Byte[] content;

            // The server reports 0 when no client is connected, and otherwise asks the peak data
            // controller using the current cache index. Reading it once keeps the message and the
            // binary content consistent.
            Int32 bufferPercentage = _tcpPeakDataStreamServer.AvailableBufferPercentage;
            message = String.Format("The available streaming data buffer is currently {0}%.", bufferPercentage);

            // The percentage is non-negative here, so the UInt32 cast keeps its value in four
            // bytes.
            content = BitConverter.GetBytes((UInt32)bufferPercentage);

            exitStatus = CommandExitStatus.Success;

            return new CommandResponse(exitStatus, message, content);
        }

        /// <summary>
        /// A command that configures peak data streaming compression.
        /// </summary>
        /// <param name="request">
        /// The peak data streaming configuration request to process.
        /// </param>
        private CommandResponse ConfigureDataStreamingCompression(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            String message;
            Byte[] content;

            if (request.IsGetRequest)
            {
                // Compression status is reported as the same four-byte 1U or 0U as the output
                // status.
                message = String.Format("Data streaming compression is currently {0}.", _tcpPeakDataStreamServer.CompressionEnabled ? "enabled" : "disabled");

                content = BitConverter.GetBytes(_tcpPeakDataStreamServer.CompressionEnabled ? 1U : 0U);

                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // The streaming thread reads CompressionEnabled once, when it builds its response
                // options before its send loop. A change here therefore applies only to the next
                // streaming connection, not to one already open.
                _tcpPeakDataStreamServer.CompressionEnabled = request.IsEnableRequest;

                message = String.Format("Data streaming compression has been {0}", _tcpPeakDataStreamServer.CompressionEnabled ? "enabled" : "disabled");

                content = null;

                exitStatus = CommandExitStatus.Success;
            }

            return new CommandResponse(exitStatus, message, content);
        }

        /// <summary>
        /// A command that resets peak data streaming.
        /// </summary>
        /// <param name="request">
        /// The peak data streaming configuration request to process.
        /// </param>
        private CommandResponse ResetDataStreaming(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            String message;
            Byte[] content;

            message = "The data streaming buffer position has been reset.";

            content = null;

            exitStatus = CommandExitStatus.Success;

            return new CommandResponse(exitStatus, message, content);
        }
        #endregion
    }
}
