/*
 * Sends one command to the instrument over a stream and reads the answer. Execute writes the
 * request in a single write. It then reads the 8-byte response header and uses the two lengths in
 * it to read the message and the content, inflating both when the response's option byte carries
 * CompressResponse. A status byte of 0 gives Success, and the message is decoded as UTF-8.
 */
using System;
using System.IO;
using System.Text;
using LanraTix.Hyperion.Extensions;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Communication
{
    public enum CommandStatus : byte
    {
        Success = 0,
        Failure = 1,
    }

    /// <summary>
    /// The instrument's answer to one command.
    /// </summary>
    public class CommandResponse
    {
        public CommandStatus Status { get; private set; }
        public string Message { get; private set; }
        public byte[] Content { get; private set; }

        internal CommandResponse(CommandStatus status, string message, byte[] content)
        {
            Status = status;
            Message = message;
            Content = content;
        }
    }

    /// <summary>
    /// The client side of the instrument's command protocol: the request that CommandRequest reads
    /// ([u16 options][u16 name length][i32 content length][ASCII name][content]) and the response
    /// that CommandResponse writes ([u8 status][u8 options][u16 message length][u32 content
    /// length][message][content], both deflated when the options say so).
    /// </summary>
    public static class Command
    {
        public static CommandResponse Execute(Stream stream, CommandOptions options, string name, byte[] content)
        {
            var nameBytes = Encoding.ASCII.GetBytes(name);
            // A null content is sent as a content length of 0.
            content = content ?? new byte[0];
            // The 8 header bytes are the options (2), the name length (2) and the content length
            // (4). For example, the name "ping" with no content gives a 12-byte request.
            var request = new byte[8 + nameBytes.Length + content.Length];
            BitConverter.GetBytes((ushort)options).CopyTo(request, 0);
            BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(request, 2);
            BitConverter.GetBytes(content.Length).CopyTo(request, 4);
            nameBytes.CopyTo(request, 8);
            content.CopyTo(request, 8 + nameBytes.Length);
            stream.Write(request, 0, request.Length);

            var header = ReadBytes(stream, 8);
            var message = ReadBytes(stream, BitConverter.ToUInt16(header, 2));
            var responseContent = ReadBytes(stream, (int)BitConverter.ToUInt32(header, 4));
            if (((CommandOptions)header[1]).HasFlag(CommandOptions.CompressResponse))
            {
                // Empty fields are left empty, because Decompress is only called on bytes that are
                // there.
                message = message.Length > 0 ? message.Decompress() : message;
                responseContent = responseContent.Length > 0 ? responseContent.Decompress() : responseContent;
            }
            // Any status byte other than 0 becomes Failure, not just 1.
            return new CommandResponse(header[0] == 0 ? CommandStatus.Success : CommandStatus.Failure,
                                       Encoding.UTF8.GetString(message), responseContent);
        }

        private static byte[] ReadBytes(Stream stream, int length)
        {
            var bytes = new byte[length];
            // A false result from ReadToLength means the stream ended before the expected length
            // arrived, and it is reported as the instrument closing the connection.
            if (!stream.ReadToLength(bytes))
                throw new EndOfStreamException("The instrument closed the connection.");
            return bytes;
        }
    }
}
