/*
 * Compresses and decompresses byte arrays with raw Deflate, which adds no zlib or gzip header, so
 * output from Compress can be read back by Decompress.
 */
using System.IO;
using System.IO.Compression;

namespace LanraTix.Hyperion.Extensions
{
    public static class CompressionExtensions
    {
        public static byte[] Compress(this byte[] input, int? actualContentLength = null)
        {
            using (var sourceStream = new MemoryStream())
            using (var zippedStream = new DeflateStream(sourceStream, CompressionMode.Compress))
            {
                // When actualContentLength is given, only that many leading bytes are compressed,
                // so a buffer larger than its content can be passed.
                zippedStream.Write(input, 0, actualContentLength.HasValue ? actualContentLength.Value : input.Length);
                // Closing the deflate stream flushes its last block into sourceStream, and ToArray
                // still works on the memory stream after it closes with it.
                zippedStream.Close();
                return sourceStream.ToArray();
            }
        }

        /// <summary>
        /// Reads actualContentLength bytes starting at index, or the rest of the array when no
        /// length is given.
        /// </summary>
        public static byte[] Decompress(this byte[] input, int index = 0, int? actualContentLength = null)
        {
            using (var source = new MemoryStream(input, index, actualContentLength.HasValue ? actualContentLength.Value : input.Length - index))
            using (var destination = new MemoryStream())
            using (var zippedStream = new DeflateStream(source, CompressionMode.Decompress))
            {
                zippedStream.CopyTo(destination);
                return destination.ToArray();
            }
        }
    }
}
