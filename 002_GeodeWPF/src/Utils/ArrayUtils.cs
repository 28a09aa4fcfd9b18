using System;
using System.Linq;

namespace GeodeWPF.Utils
{
    public static class ArrayUtils
    {
        public static byte[] FirstNOf(byte[] bytes, int n)
        {
            return bytes.Take(n).ToArray();
        }

        /// <summary>
        /// Each byte of a multiplied by the byte of b at the same place, b repeating as needed;
        /// the products are kept to 8 bits.
        /// </summary>
        public static byte[] MultiplyBytes(byte[] a, byte[] b)
        {
            return a.Select((x, i) => (byte)(x * b[i % b.Length])).ToArray();
        }

        /// <summary>The elements separated by spaces; null for a null array.</summary>
        public static string ToString(IFormatProvider fmt, Array values)
        {
            return values == null ? null : string.Join(" ", values.Cast<object>().Select(v => Convert.ToString(v, fmt)));
        }
    }
}
