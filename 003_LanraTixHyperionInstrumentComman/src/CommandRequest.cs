/*
 * Builds a request in one of two ways: from a binary frame read off a stream, or from a terminal
 * line. The binary frame is an 8-byte header, then an ASCII name, then content bytes. The header
 * holds 2 option bytes, 2 name-length bytes and 4 content-length bytes. The terminal line is a
 * name, one space, and arguments that become ASCII content. Only stream-built requests keep the
 * stream. The Is…Request properties classify a request by a case-insensitive prefix of its name.
 */
using System;
using System.IO;
using System.Text;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public class CommandRequest
    {
        /// <summary>
        /// Header layout: options at offset 0, name length at offset 2, content length at offset 4,
        /// for 8 bytes in total.
        /// </summary>
        private const int _OptionsSizeInBytes = 2;
        private const int _NameLengthSizeInBytes = 2;
        private const int _ContentLengthSizeInBytes = 4;
        private const int _OptionsOffsetInBytes = 0;
        private const int _NameLengthOffsetInBytes = _OptionsOffsetInBytes + _OptionsSizeInBytes;
        private const int _ContentLengthOffsetInBytes = _NameLengthOffsetInBytes + _NameLengthSizeInBytes;
        private const int _requestHeaderSizeInBytes = _OptionsSizeInBytes + _NameLengthSizeInBytes + _ContentLengthSizeInBytes;

        private CommandRequest(string name, byte[] content, CommandOptions options, Stream stream = null)
        {
            Name = name;
            Content = content;
            Options = options;
            Stream = stream;
        }

        public string Name { get; private set; }
        public byte[] Content { get; private set; }
        public CommandOptions Options { get; private set; }
        public Stream Stream { get; private set; }
        
        /// <summary>
        /// Prefix tests overlap. "#GETALL" and "#GETAVAILABLE" also make IsGetRequest true, and
        /// "#CLEARALL" also makes IsClearRequest true.
        /// </summary>
        public bool IsGetRequest      { get { return Name.StartsWith("#GET", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsGetAllRequest   { get { return Name.StartsWith("#GETALL", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsGetAvailableRequest      { get { return Name.StartsWith("#GETAVAILABLE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsSetRequest      { get { return Name.StartsWith("#SET", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsResetRequest    { get { return Name.StartsWith("#RESET", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsEnableRequest   { get { return Name.StartsWith("#ENABLE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsDisableRequest  { get { return Name.StartsWith("#DISABLE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsSaveRequest     { get { return Name.StartsWith("#SAVE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsLoadRequest     { get { return Name.StartsWith("#LOAD", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsAddRequest      { get { return Name.StartsWith("#ADD",  StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsRemoveRequest   { get { return Name.StartsWith("#REMOVE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsRestoreRequest  { get { return Name.StartsWith("#RESTORE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsUpdateRequest   { get { return Name.StartsWith("#UPDATE", StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsClearRequest    { get { return Name.StartsWith("#CLEAR",  StringComparison.InvariantCultureIgnoreCase); } }
        public bool IsClearAllRequest { get { return Name.StartsWith("#CLEARAll", StringComparison.InvariantCultureIgnoreCase); } }

        
        public static CommandRequest CreateFromStream(Stream stream)
        {
            CommandRequest request = null;
            byte[] requestHeaderBytes = new byte[_requestHeaderSizeInBytes];
            // Returns null if the stream ends before the full 8-byte header arrives.
            if (stream.ReadToLength(requestHeaderBytes, 0, _requestHeaderSizeInBytes))
            {
                // BitConverter reads header fields in the machine's byte order.
                var options = (CommandOptions)BitConverter.ToUInt16(requestHeaderBytes, _OptionsOffsetInBytes);
                // Only the low byte of the name-length field is used, so names are at most 255
                // bytes. A field value of 0x0105 reads a 5-byte name.
                var nameAsBytes = new byte[BitConverter.ToInt16(requestHeaderBytes, _NameLengthOffsetInBytes) & 0xFF];
                if (stream.ReadToLength(nameAsBytes))
                {
                    var name = Encoding.ASCII.GetString(nameAsBytes);
                    var contentLength = BitConverter.ToInt32(requestHeaderBytes, _ContentLengthOffsetInBytes);
                    // A negative content length, or a stream that ends early, makes the method
                    // return null instead of a request.
                    var contentAsBytes = contentLength >= 0 ? ReadContent(stream, contentLength) : null;
                    if (contentAsBytes != null)
                    {
                        request = new CommandRequest(name, contentAsBytes, options, stream);
                    }
                }
            }
            return request;
        }

        private static byte[] ReadContent(Stream stream, int length)
        {
            const int chunkSize = 81920;
            // Content up to 81920 bytes is read into an exact-size buffer. Larger content is read
            // chunk by chunk into a MemoryStream, so memory grows with the bytes that actually
            // arrive rather than with the length the header claims.
            if (length <= chunkSize)
            {
                var bytes = new byte[length];
                return stream.ReadToLength(bytes) ? bytes : null;
            }

            using (var memoryStream = new MemoryStream())
            {
                var chunk = new byte[chunkSize];
                var remaining = length;
                while (remaining > 0)
                {
                    var read = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // Read returning 0 means the stream ended before the declared length, so the
                    // request is rejected.
                    if (read == 0)
                    {
                        return null;
                    }
                    memoryStream.Write(chunk, 0, read);
                    remaining -= read;
                }
                return memoryStream.ToArray();
            }
        }

        public static CommandRequest CreateFromString(string input, CommandOptions options)
        {
            int index;
            var nameBuilder = new StringBuilder(20);
            // The name is everything before the first space. The content is everything after that
            // single space. For example, "#Help System" gives the name "#Help" and the content
            // "System". "#Help" alone gives empty content, and a leading space gives an empty
            // name.
            for (index = 0; index < input.Length; index++)
            {
                if (input[index] != ' ')
                {
                    nameBuilder.Append(input[index]);
                }
                else
                {
                    break;
                }
            }

            return new CommandRequest(nameBuilder.ToString(), index != input.Length ? Encoding.ASCII.GetBytes(input.Substring(index + 1)) : new byte[0], options);
        }

    }
}
