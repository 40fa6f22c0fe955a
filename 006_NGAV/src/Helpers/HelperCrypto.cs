/*
 * Reads signature and rule files that may be stored either as plain text or as a
 * TripleDES-encrypted, gzip-compressed block framed by a marker, and returns their text.
 * DecryptJson needs SetMagic to have run first, since it cuts the payload out using the marker set
 * there. IndexOf and its helpers do that byte search. FromBase64String separately decodes
 * space-separated Base64 tokens.
 */
using NGAV.Const;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NGAV.Helpers
{
    public static class HelperCrypto
    {
        private static Type _source = typeof(HelperCrypto);

        /// <summary>
        /// Null until SetMagic runs; DecryptJson reads its length and would throw before then.
        /// </summary>
        private static byte[] _magic;
        private static readonly byte[] _inkey = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_24_BYTES");


        public static void SetMagic()
        {
            _magic = Encoding.ASCII.GetBytes("19DA15F6-547E-41D9-9926-bAB52D33D90B");
        }

        public static string DecryptJson(string path)
        {
            byte[] bytes = null;
            string text = string.Empty;
            bytes = File.ReadAllBytes(path);
            text = Encoding.Default.GetString(bytes);
            // Text holding either rule prefix is taken as unencrypted and returned without
            // decryption.
            if (text.Contains(Constants.CryptoSentreeRulePrefix) || text.Contains(Constants.CryptoYaraRulePrefix))
            {
                return text;
            }

            var tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = _inkey;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            // With no padding, TransformFinalBlock needs a length that is a whole number of 8-byte
            // blocks, or it throws.
            tripleDESCryptoServiceProvider.Padding = PaddingMode.None;
            var decrypted = tripleDESCryptoServiceProvider.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length);
            tripleDESCryptoServiceProvider.Clear();
            // The decrypted block is marker, payload, marker. With 100 bytes and a 36-byte marker,
            // bytes 36 to 99 are copied; if the marker recurs at offset 50 of that copy, only its
            // first 50 bytes reach Decompress.
            var payloadLength = decrypted.Length - _magic.Length;
            var payload = new byte[payloadLength];
            Array.Copy(decrypted, _magic.Length, payload, 0, payloadLength);
            // A missing end marker gives -1, which Array.Resize rejects with an exception.
            var payloadEnd = payload.IndexOf(_magic);
            Array.Resize(ref payload, payloadEnd);
            return Decompress(payload);
        }

        public static string Decompress(byte[] compressed)
        {
            using (var memoryStream = new MemoryStream(compressed))
            {
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    using (var ms = new MemoryStream())
                    {
                        gzipStream.CopyTo(ms);
                        return Encoding.Default.GetString(ms.ToArray());
                    }
                }
            }
        }

        public static string FromBase64String(string encodedString)
        {
            string toReturn = string.Empty;
            // Each space-separated token that decodes as Base64 is read as UTF-16 text, and the
            // others are kept as written: "x aABpAA==" becomes "x hi". The trailing space added
            // per token is cut at the end, and an empty input returns an empty string.
            foreach(var encoded in encodedString.Split(' '))
            {
                try
                {
                    toReturn += Encoding.Unicode.GetString(Convert.FromBase64String(encoded));
                }
                catch (Exception)
                {
                    toReturn += encoded;
                }
                toReturn += " ";
            }
            return toReturn.Substring(0, toReturn.Length - 1);
        }

        public static int IndexOf(this byte[] source, byte[] pattern)
        {
            var index = -1;
            if (IsEmptyValue(source, pattern))
            {
                return index;
            }
            for (int i = 0; i < source.Length; i++)
            {
                if (!MatchValue(source, i, pattern))
                    continue;
                index = i;
                break;
            }
            return index;
        }

        private static bool MatchValue(byte[] source, int position, byte[] pattern)
        {
            if (pattern.Length > (source.Length - position))
            {
                return false;
            }

            for (int i = 0; i < pattern.Length; i++)
            {
                if (source[position + i] == pattern[i])
                    continue;
                return false;
            }

            return true;
        }

        private static bool IsEmptyValue(byte[] array, byte[] candidate)
        {
            return array == null || candidate == null
                   || array.Length == 0 || candidate.Length == 0
                   || candidate.Length > array.Length;
        }

    }
}
