using System;

namespace TelsaLio
{
    /// <summary>
    /// Hex text to bytes and back, for framing lengths, characteristic writes and log lines.
    /// </summary>
#pragma warning disable CS8981 // the callers name the class in lower case
    public static class utils
#pragma warning restore CS8981
    {
        /// <summary>
        /// "000001F4" gives 00 00 01 F4.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }
    }
}
