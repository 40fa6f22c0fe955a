using System;
using System.Collections.Generic;
using System.Linq;

namespace EPNetUtils.Helper
{
    public static class StringHelper
    {
        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// The number the text holds, or 0 when it holds none.
        /// </summary>
        /// <summary>
        /// The object's text, or an empty string for null.
        /// </summary>
        public static string ToSafeString(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public static int ToSafeInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// The text in pieces of at most size characters.
        /// </summary>
        public static IEnumerable<string> SplitBySize(string value, int size)
        {
            for (int i = 0; i < value.Length; i += size)
            {
                yield return value.Substring(i, Math.Min(size, value.Length - i));
            }
        }

        /// <summary>
        /// The MD5 of the text's UTF-8 bytes in hex, upper or lower case.
        /// </summary>
        public static string StringToMD5(string value, bool upperCase)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                string hex = ByteArrayToHexString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
                return upperCase ? hex : hex.ToLowerInvariant();
            }
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
