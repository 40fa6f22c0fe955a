/*
 * Implements hybrid encryption for collected archives. EncryptZip creates a random 128-bit AES
 * key, encrypts the archive file with it, then encrypts that key with the RSA public key held in
 * the policy and returns the result. The caller must keep the returned bytes with the archive: the
 * private RSA key recovers the AES key, and SymmetricFileDecrypt then restores the file. RSA keys
 * are passed as Base64 CSP blobs.
 */
using DataCollection.Settings;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.IO;
using System.Security.Cryptography;

namespace DataCollection.Helper
{
    public class CryptoHelper
    {
        // Symmetric encryption (AES) - used to encrypt zip file
        public static void SymmetricFileEncrypt(string inputFilePath, string outputFilePath, byte[] password)
        {
            byte[] bKey = password;
            using (FileStream fsOut = new FileStream(outputFilePath, FileMode.Create))
            {
                RijndaelManaged RMCrypto = new RijndaelManaged();
                // The key array serves as both key and IV, so decryption must receive exactly the
                // same 16 bytes. Data is copied one byte at a time.
                using (CryptoStream cs = new CryptoStream(fsOut, RMCrypto.CreateEncryptor(bKey, bKey), CryptoStreamMode.Write))
                {
                    using (FileStream fsIn = new FileStream(inputFilePath, FileMode.Open))
                    {
                        int data;
                        while ((data = fsIn.ReadByte()) != -1)
                            cs.WriteByte((byte)data);
                        fsIn.Close();
                    }
                    // FlushFinalBlock writes the padded last block. Without it the output would be
                    // cut short and fail to decrypt.
                    if (!cs.HasFlushedFinalBlock)
                        cs.FlushFinalBlock();
                    cs.Close();
                }
                fsOut.Close();
            }
        }

        // Symmetric decryption (AES)
        public static void SymmetricFileDecrypt(string inputFile, string outputFile, byte[] password)
        {
            byte[] bKey = password;
            using (FileStream fsIn = new FileStream(inputFile, FileMode.Open))
            {
                RijndaelManaged RMCrypto = new RijndaelManaged();
                using (CryptoStream cs = new CryptoStream(fsIn, RMCrypto.CreateDecryptor(bKey, bKey), CryptoStreamMode.Read))
                {
                    using (FileStream fsOut = new FileStream(outputFile, FileMode.Create))
                    {
                        int data;
                        // Padding is checked and stripped when the final block is read, so a wrong
                        // key usually surfaces here as a CryptographicException.
                        while ((data = cs.ReadByte()) != -1)
                            fsOut.WriteByte((byte)data);
                        fsOut.Close();
                    }
                    cs.Close();
                }
                fsIn.Close();
            }
        }

        // Asymmetric encryption (RSA) - used to encrypt the symmetric key.
        public static byte[] AsymmetricEncrypt(string publicKey, byte[] data)
        {
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(new CspParameters { ProviderType = 1 });
            RSA.ImportCspBlob(Convert.FromBase64String(publicKey));

            byte[] bPlain = data;

            // false selects PKCS#1 v1.5 padding. The data must be at most the modulus size minus
            // 11 bytes, which is 117 bytes for a 1024-bit key, ample for a 16-byte AES key.
            return RSA.Encrypt(bPlain, false);
        }

        // Asymmetric decryption (RSA)
        public static byte[] AsymmetricDecrypt(string privateKey, byte[] encryptedBytes)
        {
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(new CspParameters { ProviderType = 1 }); // Provider type is set to 1 = 'PROV_RSA_FULL'
            RSA.ImportCspBlob(Convert.FromBase64String(privateKey));
            return RSA.Decrypt(encryptedBytes, false);
        }

        public static byte[] SymmetricGenerateKey()
        {
            RijndaelManaged RMCrypto = new RijndaelManaged { KeySize = 128 };
            RMCrypto.GenerateKey();
            RMCrypto.GenerateIV();
            // Only the key is returned. KeySize 128 gives 16 bytes, which also matches the 16-byte
            // IV length needed when the key doubles as the IV.
            return RMCrypto.Key;
        }

        public static void AsymmetricGenerateKey(out string publicKey, out string privateKey)
        {
            CspParameters cspParams = new CspParameters { ProviderType = 1 };
            RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(1024, cspParams);
            // false exports only the public parameters, while true includes the private ones, so
            // the second string has to be kept secret.
            publicKey = Convert.ToBase64String(Rsa.ExportCspBlob(false));
            privateKey = Convert.ToBase64String(Rsa.ExportCspBlob(true));
        }

        public static byte[] EncryptZip(string tempArchivePath, string archivePath)
        {
            byte[] symmetricEncryptionKey = SymmetricGenerateKey();
            
            SymmetricFileEncrypt(tempArchivePath, archivePath, symmetricEncryptionKey);
            return AsymmetricEncrypt(Policy.Instance.InternalInfo.Key, symmetricEncryptionKey);
        }
    }
}
