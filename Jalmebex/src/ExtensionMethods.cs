/*
 * Joins byte arrays in list order into one array; an empty list gives an empty array.
 */
using System;
using System.Collections.Generic;

namespace Jalmebex
{
    public static class ExtensionMethods
    {
        public static byte[] CombineByteArrays(this List<byte[]> arrays)
        {
            // The first pass sizes the result so it is allocated once: [1,2] and [3] give length
            // 3.
            int length = 0;
            foreach (var a in arrays)
                length += a.Length;

            var combined = new byte[length];
            int offset = 0;
            foreach (var a in arrays)
            {
                Array.ConstrainedCopy(a, 0, combined, offset, a.Length);
                offset += a.Length;
            }
            return combined;
        }
    }
}
