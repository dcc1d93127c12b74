/*
 * Parses text arguments into numbers and booleans. Integers accept a leading "0x" for hexadecimal
 * or a trailing "b" for binary, and are decimal otherwise. The Try methods catch any exception and
 * report false with a zero value (NaN for doubles). ToUInt32 and ToUInt16 let the exception
 * propagate.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public static class StringExtensions
    {
        /// <summary>
        /// Lowercases, trims and strips the base marker through ref, so the caller converts the
        /// bare digits. For example, " 0x1F " becomes "1f" in base 16, and "101b" becomes "101" in
        /// base 2, which is 5. A "b" suffix is checked only without "0x", so "0x1b" is hex 27.
        /// </summary>
        static int GetNumberBase(ref string parameter)
        {
            parameter = parameter.ToLower().Trim();
            int numberBase;
            if (parameter.StartsWith("0x"))
            {
                numberBase = 16;
                parameter = parameter.Substring(2, parameter.Length - 2);
            }
            else
            {
                numberBase = parameter.EndsWith("b") ? 2 : 10;
                if (parameter.EndsWith("b"))
                {
                    numberBase = 2;
                    parameter = parameter.Substring(0, parameter.Length - 1);
                }
            }
            return numberBase;
        }

        public static UInt32 ToUInt32(this string parameter)
        {
            var numberBase = GetNumberBase(ref parameter);
            // Convert throws FormatException or OverflowException on bad digits or out-of-range
            // values.
            return Convert.ToUInt32(parameter, numberBase);
        }

        public static Boolean TryParseUInt32(this string parameter, out UInt32 value)
        {
            try
            {
                var numberBase = GetNumberBase(ref parameter);
                value = Convert.ToUInt32(parameter, numberBase);
                return true;
            }
            catch
            {
                // The catch covers any exception, including a null parameter, so the caller only
                // sees false and 0.
                value = 0;
                return false;
            }
        }

        public static Boolean TryParseUInt64(this string parameter, out UInt64 value)
        {
            try
            {
                var numberBase = GetNumberBase(ref parameter);
                value = Convert.ToUInt64(parameter, numberBase);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        public static Boolean TryParseInt32(this string parameter, out System.Int32 value)
        {
            try
            {
                var numberBase = GetNumberBase(ref parameter);
                // For bases 16 and 2, Convert reads the bits as two's complement, so "0xffffffff"
                // gives -1. Base 10 accepts a minus sign.
                value = Convert.ToInt32(parameter, numberBase);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        public static UInt16 ToUInt16(this string parameter)
        {
            var numberBase = GetNumberBase(ref parameter);
            return Convert.ToUInt16(parameter, numberBase);
        }

        public static Boolean TryParseUInt16(this string parameter, out UInt16 value)
        {
            try
            {
                var numberBase = GetNumberBase(ref parameter);
                value = Convert.ToUInt16(parameter, numberBase);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        public static Boolean TryParseByte(this string parameter, out Byte value)
        {
            try
            {
                var numberBase = GetNumberBase(ref parameter);
                // Values above 255, such as "0x100", overflow and return false.
                value = Convert.ToByte(parameter, numberBase);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        public static Boolean TryParseBoolean(this string parameter, out Boolean value)
        {
            try
            {
                int i;
                // The value is true for "true" or "enabled" in any case, or an integer above 0.
                // Any other text, such as "yes", gives false yet the method returns true. Only a
                // null parameter reaches the catch.
                value = parameter.ToLower() == "true" || parameter.ToLower() == "enabled" || (int.TryParse(parameter, out i) && i > 0);
                return true;
            }
            catch
            {
                value = false;
                return false;
            }
        }

        public static Boolean TryParseDouble(this string parameter, out Double value)
        {
            try
            {
                // Uses the invariant culture, so '.' is the decimal separator. The hex and binary
                // markers are not accepted here.
                value = Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                value = Double.NaN;
                return false;
            }
        }
    }



}
