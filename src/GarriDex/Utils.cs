/*
 * Formats a byte array as space-separated decimal numbers, each at least two digits wide; {5, 200}
 * gives "05 200", and null or empty gives an empty string.
 */
using System;
using System.Linq;
using System.Text;

namespace GarriDex
{
    public static class Utils
    {
        public static string ByteArrayToString(byte[] arr)
        {
            if (arr == null) return string.Empty;
            var sb = new StringBuilder((arr.Length * 2) + Math.Max(arr.Length - 1, 0));//know buffer length to avoid unnecessary reallocations
            for (int i = 0; i < arr.Length; i++)
            {
                sb.Append(arr[i].ToString("D2"));
                if (i < arr.Length - 1) sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}
