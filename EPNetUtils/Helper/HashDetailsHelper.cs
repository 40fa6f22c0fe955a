using System.IO;
using System.Security.Cryptography;
using EPNetUtils.Entities;

namespace EPNetUtils.Helper
{
    public static class HashDetailsHelper
    {
        public static HashDetails GetHashDetails(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return GetHashDetails(stream.GetBytes());
            }
        }

        public static HashDetails GetHashDetails(byte[] content)
        {
            using (var md5 = MD5.Create())
            using (var sha1 = SHA1.Create())
            {
                return new HashDetails
                {
                    Md5 = StringHelper.ByteArrayToHexString(md5.ComputeHash(content)),
                    Sha1 = StringHelper.ByteArrayToHexString(sha1.ComputeHash(content))
                };
            }
        }
    }
}
