using System.Security.Cryptography;
using System.Text;

namespace EPNetUtils.Helper
{
    public static class HashHelper
    {
        /// <summary>
        /// SHA1 of the text in the given encoding, as upper-case hex.
        /// </summary>
        public static string ComputeSHA1(string text, Encoding encoding)
        {
            using (var sha1 = SHA1.Create())
            {
                return StringHelper.ByteArrayToHexString(sha1.ComputeHash(encoding.GetBytes(text)));
            }
        }

        /// <summary>
        /// MD5 of the text (UTF-8), as upper-case hex.
        /// </summary>
        public static string ComputeMD5(string text)
        {
            return StringHelper.StringToMD5(text, true);
        }
    }
}
