/*
 * Recovers a file's plain bytes. The whole file is decrypted with TripleDES in ECB mode without
 * padding. Then as many leading bytes as the ASCII marker has are dropped, and everything from the
 * marker's first occurrence onward is cut off.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WeldeVel.StaticAnalysis.Helper
{
    using File = System.IO.File;

    public static class Obfuscator
    {

        #region public members
        public static byte[] DeObfuscate(string path)
        {
            byte[] input = null;

            string ogSig = string.Empty;
            byte[] osSigArr = Encoding.ASCII.GetBytes("19DA15F6-547E-41D9-9926-bAB52D33D90B");

            // get the encrypted file
            input = File.ReadAllBytes(path);

            string encryptedStr  = Encoding.Default.GetString(input);

            // decrypt the stream

            var DESCrypto = new TripleDESCryptoServiceProvider();
            DESCrypto.Key = _inkey;
            DESCrypto.Mode = CipherMode.ECB;
            DESCrypto.Padding = PaddingMode.None;
            ICryptoTransform Decryptor = DESCrypto.CreateDecryptor();


            // With PaddingMode.None the input length must be a multiple of the 8-byte block size,
            // or this throws.
            byte[] decripted = Decryptor.TransformFinalBlock(input, 0, input.Length);
            
            DESCrypto.Clear();

            int signatureSkip = decripted.Length - osSigArr.Length;
            byte[] decriptedNoSignatrue = new byte[signatureSkip];

            // Skips a prefix as long as the marker, e.g. 100 decrypted bytes with a 36-byte marker
            // leave 64.
            Array.Copy(decripted, osSigArr.Length, decriptedNoSignatrue, 0, signatureSkip);
           
            int signatureIndex = IndexOf(decriptedNoSignatrue, osSigArr);

            // If the marker is absent, IndexOf returns -1 and this allocation throws;
            // getConfigFile catches that.
            byte[] output = new byte[signatureIndex];
            Array.Copy(decriptedNoSignatrue, 0, output, 0, signatureIndex);
            return output;
        }

        private static int IndexOf(byte[] array, byte[] pattern, int offset = 0)
        {

            int patternIndex = 0;           

            // Counts consecutive matching bytes and resets to zero on a mismatch; e.g. pattern
            // {1,2} in {5,1,2} reaches a count of 2 at i = 2 and returns 2 - 2 + 1 = 1.
            for (int i = offset; i < array.Length; i++)
            {
                if (array[i] == pattern[patternIndex])
                {
                    patternIndex++;
                }
                else
                {
                    patternIndex = 0;
                }

                if (pattern.Length == patternIndex)
                {
                    return i - pattern.Length + 1;
                }
            }

            return -1;
        }

        // placeholder: 24-byte key
        private static byte[] _inkey = new byte[24];

        #endregion
    }
}
