using System.Text;

namespace LanraTix.Hyperion.Instrument.Device
{
    public static class ValueExtensions
    {
        public static int IndexOf(this byte[] buffer, byte[] pattern) {
            // Matching compares ASCII-decoded text, so bytes above 127 all decode to the same
            // character and can match each other.
            var subString = Encoding.ASCII.GetString(pattern);
            for (int i = 0; i < buffer.Length - pattern.Length + 1; i++) {
                if (Encoding.ASCII.GetString(buffer, i, pattern.Length) == subString) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Rounds up for positive inputs, e.g. 257 and 256 give 2; zero gives 0.
        /// </summary>
        public static int IntegerDivideRoundUp(this int input, int divisor)
        {
            return (input + divisor -1) / divisor;
        }
    }
}
