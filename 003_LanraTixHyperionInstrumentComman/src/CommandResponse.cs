/*
 * Writes a response frame: status byte, options byte, 2-byte message length, 4-byte content
 * length, the message, then the content. One preallocated buffer holds the header and room for the
 * longest message, so the header and message go out in a single Write. The constructor sets the
 * status byte, and WriteResponse fills in the rest. WriteStreamingResponseHeader sends just the
 * header so the caller can write the content itself.
 */
using System;
using LanraTix.Hyperion.Extensions;

namespace LanraTix.Hyperion.Instrument.Commanding
{

    public class CommandResponse
    {
        private const int _StatusSizeInBytes = 1;
        private const int _OptionsSizeInBytes = 1;
        private const int _MessageLengthSizeInBytes = 2;
        private const int _ContentLengthSizeInBytes = 4;
        private const int _StatusOffsetInBytes = 0;
        private const int _OptionsOffsetInBytes = _StatusOffsetInBytes + _StatusSizeInBytes;
        private const int _MessageLengthOffsetInBytes = _OptionsOffsetInBytes + _OptionsSizeInBytes;
        private const int _ContentLengthOffsetInBytes = _MessageLengthOffsetInBytes + _MessageLengthSizeInBytes;
        private const int CommandResponseHeaderLengthInBytes = _StatusSizeInBytes + _OptionsSizeInBytes + _MessageLengthSizeInBytes + _ContentLengthSizeInBytes;
        private const ushort MessageMaximumSizeInBytes = 65535;
        private readonly byte[] _EmptyByteArray = new byte[0];
        /// <summary>
        /// Sized for the 8-byte header plus a 65535-byte message, the most the 2-byte length field
        /// can describe.
        /// </summary>
        private byte[] _responseHeaderBytes = new byte[CommandResponseHeaderLengthInBytes + MessageMaximumSizeInBytes];
        private byte[] _messageAsBytes = new byte[0];
        private byte[] _contentAsBytes;
        private int _finalContentLength;

        public CommandResponse(CommandExitStatus status, string message = null, byte[] content = null, string alternateLogMessage = null, int? actualContentLength = null)
        {
            Status = status;
            Message = message;
            AlternateLogMessage = alternateLogMessage;
            Content = content;
            ActualContentLength = actualContentLength;
            _responseHeaderBytes[_StatusOffsetInBytes] = (byte)Status;
        }

        public CommandExitStatus Status { get; private set; }
        public string Message { get; private set; }
        public string AlternateLogMessage { get; private set; }
        public byte[] Content { get; set; }
        public int? ActualContentLength { get; set; }

        public void WriteResponse(System.IO.Stream stream, CommandOptions options = CommandOptions.None, bool skipExtraProcessing = false)
        {
            // With skipExtraProcessing, the options and message-length bytes keep whatever an
            // earlier call wrote (zero on a fresh response), and the content is sent as is,
            // without compression.
            if (skipExtraProcessing)
            {
                _contentAsBytes = Content;
                _finalContentLength = ActualContentLength ?? Content.Length;
            }
            else
            {
                do
                {
                    // A message is sent when the status has the error bit, even under
                    // SuppressMessage. Otherwise it is sent only if it is not suppressed and not
                    // empty.
                    if (Status.HasFlag(CommandExitStatus.Error) || !(options.HasFlag(CommandOptions.SuppressMessage) || string.IsNullOrEmpty(Message)))
                    {
                        _messageAsBytes = System.Text.Encoding.UTF8.GetBytes(Message ?? string.Empty);
                        if (options.HasFlag(CommandOptions.CompressResponse))
                        {
                            _messageAsBytes = _messageAsBytes.Compress(null);
                        }
                    }
                    else
                    {
                        _messageAsBytes = _EmptyByteArray;
                    }
                    // An encoded message over 65535 bytes is replaced by a short notice, and the
                    // loop encodes again. The notice fits, so the loop ends on the second pass.
                    if (_messageAsBytes.Length > MessageMaximumSizeInBytes)
                    {
                        Message = "--- Message Deleted - Exceeded Maximum Length ---";
                    }
                }
                while (_messageAsBytes.Length > MessageMaximumSizeInBytes);

                if (options.HasFlag(CommandOptions.SuppressContent) || Content == null)
                {
                    _contentAsBytes = _EmptyByteArray;
                    _finalContentLength = 0;
                }
                else if (options.HasFlag(CommandOptions.CompressResponse))
                {
                    // With compression, the declared length becomes the compressed size and
                    // ActualContentLength only selects how much of Content is fed in.
                    _contentAsBytes = Content.Compress(ActualContentLength ?? Content.Length);
                    _finalContentLength = _contentAsBytes.Length;
                }
                else
                {
                    _contentAsBytes = Content;
                    // ActualContentLength lets the caller send just the first part of a larger
                    // buffer.
                    _finalContentLength = ActualContentLength ?? Content.Length;
                }

                // Only the low byte of the options is sent.
                _responseHeaderBytes[_OptionsOffsetInBytes] = (byte)options;
                Array.Copy(BitConverter.GetBytes((ushort)_messageAsBytes.Length), 0, _responseHeaderBytes, _MessageLengthOffsetInBytes, _MessageLengthSizeInBytes);
                if (_messageAsBytes.Length > 0)
                {
                    Array.Copy(_messageAsBytes, 0, _responseHeaderBytes, CommandResponseHeaderLengthInBytes, _messageAsBytes.Length);
                }
            }

            Array.Copy(BitConverter.GetBytes((uint)_finalContentLength), 0, _responseHeaderBytes, _ContentLengthOffsetInBytes, _ContentLengthSizeInBytes);
            stream.Write(_responseHeaderBytes, 0, CommandResponseHeaderLengthInBytes + _messageAsBytes.Length);
            stream.Write(_contentAsBytes, 0, _finalContentLength);
        }

        public void WriteStreamingResponseHeader(System.IO.Stream stream, int contentLength)
        {
            // Message length and options keep their prior values (zero on a fresh response), and
            // no message bytes are written here.
            Array.Copy(BitConverter.GetBytes((uint)contentLength), 0, _responseHeaderBytes, _ContentLengthOffsetInBytes, _ContentLengthSizeInBytes);
            stream.Write(_responseHeaderBytes, 0, CommandResponseHeaderLengthInBytes);
        }
    }
}
