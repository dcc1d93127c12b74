/*
 * Byte-pattern search and round-up integer division helpers.
 */
using System.Text;

namespace LanraTix.Hyperion.Instrument.Device
{
    public static class ValueExtensions
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Compares every pattern-length window in turn and returns the first matching index. A
        /// pattern longer than buffer gives -1, and an empty pattern gives 0.
        /// </summary>
        public static int IndexOf(this byte[] buffer, byte[] pattern) {
            // Matching compares Latin-1 text, which maps each byte to its own character.
            var subString = Latin1.GetString(pattern);
            for (int i = 0; i < buffer.Length - pattern.Length + 1; i++) {
                if (Latin1.GetString(buffer, i, pattern.Length) == subString) {
                    return i;
                }
            }
            return -1;
        }

        public static int IntegerDivideRoundUp(this int input, int divisor)
        {
            // Adding divisor - 1 makes any remainder raise the quotient: 600 and 256 give 3, and 0
            // gives 0. This assumes a positive divisor.
            return (input + divisor -1) / divisor;
        }
    }
}
