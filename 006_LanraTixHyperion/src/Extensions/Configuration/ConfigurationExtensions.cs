using System;
using System.Runtime.InteropServices;

namespace LanraTix.Hyperion.Extensions.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Returns the raw bytes of the array, values.Length times the size of T in memory; for
        /// example three ints give 12 bytes.
        /// </summary>
        public static byte[] AsConfigurationBytes<T>(this T[] values) where T : struct
        {
            //the size of the contained type
            var singleSize = Buffer.ByteLength(new T[1]);
    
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
            var singleSize = Buffer.ByteLength(new T[1]);
    
            //get the total length of the typed arrarry
            var arrayLength = arrayAsBytes.Length / singleSize;
    
            //create the new array
            var newArray = new T[arrayLength];
    
            //copy the bytes
            Buffer.BlockCopy(arrayAsBytes, 0, newArray, 0, arrayLength * singleSize);
    
            return newArray;
        }
    }
}
