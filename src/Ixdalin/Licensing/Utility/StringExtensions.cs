using System;

namespace Ixdalin.Licensing.Utility
{
    public static class StringExtensions
    {
        /// <summary>
        /// Decodes a string of hex digit pairs, such as "AB12", into bytes.
        /// </summary>
        public static byte[] HexStringToByteArray(this string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }
    }
}
