/*
 * Reads exactly the requested number of bytes, looping because Stream.Read may return fewer than
 * asked. It returns false as soon as Read returns 0, which leaves the buffer partly filled.
 */
using System.IO;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public static class StreamExtensions
    {
        public static bool ReadToLength(this Stream stream, byte[] buffer)
        {
            return ReadToLength(stream, buffer, 0, buffer.Length);
        }        
        
        public static bool ReadToLength(this Stream stream, byte[] buffer, int offset, int length)
        {
            int totalBytesRead = 0;
            int bytesRead = 0;
            
            while (totalBytesRead < length)
            {
                // The offset advances by the bytes already read, so each call fills the remaining
                // gap.
                bytesRead = stream.Read(buffer, offset + totalBytesRead, length - totalBytesRead);
                if (bytesRead == 0)
                {
                    return false;
                }
                totalBytesRead += bytesRead;
            }

            return true;
        }
    }
}
