/*
 * Maps six streaming commands onto a shared TcpFullSpectrumDataStreamServer, so a client can
 * switch the full spectrum stream output on or off, query that state, read or set the divider, and
 * read how much streaming buffer remains. Three handlers serve them: one sets and reports
 * OutputEnabled, one gets or sets Divider, and one reports AvailableBufferPercentage. Get-style
 * requests answer with a text message plus a four-byte unsigned value, while set-style requests
 * return only a message. No handler keeps state of its own; every value lives on the server
 * object.
 */
using System;
using System.Text;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Server
{
    public class TcpFullSpectrumDataStreamCommandProvider : ICommandProvider
    {
        /// <summary>
        /// The server instance that all three handlers read and write; it is supplied by the
        /// constructor.
        /// </summary>
        private TcpFullSpectrumDataStreamServer _tcpFullSpectrumDataStreamServer;


        public TcpFullSpectrumDataStreamCommandProvider(TcpFullSpectrumDataStreamServer tcpFullSpectrumDataStreamServer)
        {
            _tcpFullSpectrumDataStreamServer = tcpFullSpectrumDataStreamServer;
        }

        public Command[] Commands
        {
            get
            {
                // Enable, Disable and the status query share ConfigureDataStreaming, and the two
                // divider commands share ConfigureDataStreamingDivider. The handlers tell these
                // commands apart only through request.IsGetRequest and request.IsEnableRequest. A
                // new array is built on each read of Commands.
                Command[] tcpFullSpectrumDataStreamCommands = { 
                    new Command("#EnableFullSpectrumDataStreaming", "Enable receiving data on the full spectrum data streaming socket.", ConfigureDataStreaming,
                                                                    "Acquisition", true, false, Features.None),
                    
                    new Command("#DisableFullSpectrumDataStreaming", "Disable receiving data on the full spectrum data streaming socket (enabled by default). Newly received" +
                                                                    "full spectrum data will be skipped until streaming is reenabled.", ConfigureDataStreaming,
                                                                    "Acquisition", true, false, Features.None),
                    
                    new Command("#GetFullSpectrumDataStreamingStatus", "Determine if full spectrum data is currently being received on the streaming socket. A value of 0 indicates that the streaming " +
                                    "output is disabled. A value of 1 indicates that the streaming output is enabled", ConfigureDataStreaming,
                                                                    "Acquisition", true, false, Features.None),
                    
                    new Command("#GetFullSpectrumDataStreamingDivider", "Get the current value of the divider. For example, a value of 5, will return every fifth value.",
                                                                     ConfigureDataStreamingDivider, "Acquisition", true, false, Features.None),
                    
                    new Command("#SetFullSpectrumDataStreamingDivider", "Set the value of the divider. For example, a value of 5, will return every fifth value.", 
                                                                    ConfigureDataStreamingDivider, "Acquisition", true, false, Features.None),

                    new Command("#GetFullSpectrumDataStreamingAvailableBuffer", "Get that remaining available full spectrum streaming buffer as a percentage of the total capacity. A value of 100% indicates that the data retrieved is current "+
                                    "and that all of the client side" +
                                    "streaming buffer is not being utilized. The value only has meaning when a data stream" +
                                    "ingis connected to a client.",
                                                                    GetDataStreamingAvailableBuffer, "Acquisition", true, false, Features.None)

                };


                return tcpFullSpectrumDataStreamCommands;
            }
        }     
        
        private CommandResponse ConfigureDataStreaming(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;

            // The status is encoded as 1 for enabled and 0 for disabled, in a four-byte unsigned
            // integer.
            if (request.IsGetRequest)
            {
                message = string.Format("The data streaming is currently {0}.", _tcpFullSpectrumDataStreamServer.OutputEnabled ? "enabled" : "disabled");
                binaryContentBuffer = BitConverter.GetBytes((uint)(_tcpFullSpectrumDataStreamServer.OutputEnabled ? 1 : 0));
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Any non-get request sets OutputEnabled to request.IsEnableRequest. The disable
                // command, or any other non-get request that is not an enable request, therefore
                // turns output off. The message then reads the property back rather than echoing
                // the request.
                _tcpFullSpectrumDataStreamServer.OutputEnabled = request.IsEnableRequest;
                message = string.Format("The data streaming socket has been {0}.", _tcpFullSpectrumDataStreamServer.OutputEnabled ? "enabled" : "disabled");
                binaryContentBuffer = null;
                exitStatus = CommandExitStatus.Success;
            }

            return new CommandResponse(exitStatus, message, binaryContentBuffer);
        }

        private CommandResponse ConfigureDataStreamingDivider(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;

            if (request.IsGetRequest)
            {
                message = string.Format("The data streaming divider is currently {0}.", _tcpFullSpectrumDataStreamServer.Divider);
                // The divider is returned as a four-byte unsigned integer alongside the text.
                binaryContentBuffer = BitConverter.GetBytes((uint)_tcpFullSpectrumDataStreamServer.Divider);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                int divider;
                var fields = request.Content.AsCommandFields();

                // Exactly one field that parses as an integer of at least 1 is accepted. "5" sets
                // the divider to 5, while "0", "-2", text or two fields leave it unchanged and
                // return Failure.
                if (fields.Length == 1 && fields[0].TryParseInt32(out divider) && divider >= 1)
                {
                    _tcpFullSpectrumDataStreamServer.Divider = divider;
                    message = string.Format("The data streaming divider has been set to {0}.", 
                                            _tcpFullSpectrumDataStreamServer.Divider);
                    binaryContentBuffer = null;
                    exitStatus = CommandExitStatus.Success; 
                }
                else
                {
                    message = "Please specify a valid data streaming divider that is greater than 1.";
                    binaryContentBuffer = null;
                    exitStatus = CommandExitStatus.Failure;
                }
            }

            return new CommandResponse(exitStatus, message, binaryContentBuffer);
        }

        /// <summary>
        /// Reports the remaining streaming buffer as a percentage. The property is read once, so
        /// the text and the four-byte value carry the same number.
        /// </summary>
        private CommandResponse GetDataStreamingAvailableBuffer(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;

            int availableBufferPercentage = _tcpFullSpectrumDataStreamServer.AvailableBufferPercentage;

            message = string.Format("The available streaming data buffer is currently {0}%.", availableBufferPercentage);
            binaryContentBuffer = BitConverter.GetBytes((uint)availableBufferPercentage);
            exitStatus = CommandExitStatus.Success;
          
            return new CommandResponse(exitStatus, message, binaryContentBuffer);            
        }
    }
}
