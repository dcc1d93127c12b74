using System;
using System.Runtime.InteropServices;

namespace LanraTix.Hyperion.Extensions.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Returns the raw bytes of the array, values.Length times the marshalled size of T; for
        /// example three ints give 12 bytes.
        /// </summary>
        public static byte[] AsConfigurationBytes<T>(this T[] values) where T : struct
        {
            //the size of the contained type
            var singleSize = Marshal.SizeOf(typeof(T));
    
            //allocate bytes based on the number of elements needed
            var bytes = new byte[values.Length*singleSize];
    
            //copy the data
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
    
            return bytes;
        }

        /// <summary>
        /// Any trailing bytes that do not fill a whole element are not counted in the array length,
        /// so for example 10 bytes of ints give a two-element array.
        /// </summary>
        public static T[] AsConfigurationArray<T>(this byte[] arrayAsBytes) where T : struct
        {
            //get the appropriate size for this type
            var singleSize = Marshal.SizeOf(typeof(T));
    
            //get the total length of the typed arrarry
            var arrayLength = arrayAsBytes.Length / singleSize;
    
            //create the new array
            var newArray = new T[arrayLength];
    
            //copy the bytes
            Buffer.BlockCopy(arrayAsBytes, 0, newArray, 0, arrayAsBytes.Length);
    
            return newArray;
        }
    }
}
