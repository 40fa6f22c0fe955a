/*
 * Encrypts and decrypts strings with a key derived from a SecureString password. Encrypt turns
 * UTF-8 text into CBC Rijndael ciphertext through a CryptoStream and returns it as Base64, and
 * Decrypt runs the same steps in reverse. Both derive the key in the same way from the fixed salt,
 * hash name and iteration count, and both use the fixed IV below. Text encrypted by one therefore
 * comes back out of the other only when those constants and the password match. Null or empty
 * input gives "" in both directions.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DradeTia
{
class AES
{
    /// <summary>
    /// Feeds into the key derivation, so changing it makes all text stored earlier undecryptable.
    /// </summary>
    private static readonly string Salt = "SALT_PLACEHOLDER";
    private static readonly string HashAlgorithm = "SHA1";
    /// <summary>
    /// Changing this also changes the derived key, so existing ciphertext would no longer decrypt.
    /// </summary>
    private static readonly int PasswordIterations = 2;
    /// <summary>
    /// Its ASCII bytes must be exactly one block long, which is 16 bytes for Rijndael's default
    /// 128-bit block. A different length makes CreateEncryptor and CreateDecryptor throw.
    /// </summary>
    private static readonly string InitialVector = "IV_PLACEHOLDER00";
    /// <summary>
    /// In bits. KeySize / 8 asks the derivation for 32 key bytes.
    /// </summary>
    private static readonly int KeySize = 256;
    /// <summary>  
    /// Encrypt the given string using AES.  The string can be decrypted using   
    /// Decrypt().  The passwords must match.  
    /// </summary>  
    /// <param name="PlainText">The text to encrypt.</param>  
    /// <param name="password">A password used to generate a key for encryption.</param>  
    public static string Encrypt(string PlainText, SecureString Password)
    {
        // Returns before any crypto work, so an empty string round-trips as "" through Decrypt as
        // well.
        if (String.IsNullOrEmpty(PlainText))
            return "";

        byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
        byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(PlainText);
        byte[] cipherTextBytes = null;

        using (PasswordDeriveBytes password = new PasswordDeriveBytes(KeyManager.ConvertToUnsecureString(Password), saltValueBytes, HashAlgorithm, PasswordIterations))
        {
            // Both methods take the first 32 bytes from a freshly built deriver, so the same
            // password always yields the same key.
            byte[] keyBytes = password.GetBytes(KeySize / 8);
            using (System.Security.Cryptography.RijndaelManaged symmetricKey = new System.Security.Cryptography.RijndaelManaged())
            {
                // Padding keeps RijndaelManaged's PKCS7 default. For example, 5 plaintext bytes
                // become one 16-byte block, which is 24 Base64 characters.
                symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;
                using (System.Security.Cryptography.ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initialVectorBytes))
                {
                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                    {
                        using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                            // Writes the padded last block. Calling ToArray before this would drop
                            // that block.
                            cryptoStream.FlushFinalBlock();
                            cipherTextBytes = memoryStream.ToArray();
                        }
                    }
                }
            }
        }

        return Convert.ToBase64String(cipherTextBytes);
    }

    /// <summary>  
    /// Decrypt the given string.  Assumes the string was encrypted using   
    /// Encrypt(), using an identical password.  
    /// </summary>  
    /// <param name="CipherText">The text to decrypt.</param>  
    /// <param name="password">A password used to generate a key for decryption.</param> 
    public static string Decrypt(string CipherText, SecureString Password)
    {
        if (String.IsNullOrEmpty(CipherText))
            return "";

        byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
        byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);
        byte[] cipherTextBytes = Convert.FromBase64String(CipherText);
        // Padded ciphertext is never shorter than its plaintext, so this buffer is large enough.
        byte[] plainTextBytes = new byte[cipherTextBytes.Length];
        int decryptedByteCount = 0;


        using (PasswordDeriveBytes password = new PasswordDeriveBytes(KeyManager.ConvertToUnsecureString(Password), saltValueBytes, HashAlgorithm, PasswordIterations))
        {
            byte[] keyBytes = password.GetBytes(KeySize / 8);

            using (System.Security.Cryptography.RijndaelManaged symmetricKey = new System.Security.Cryptography.RijndaelManaged())
            {
                symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;

                using (System.Security.Cryptography.ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
                {
                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipherTextBytes))
                    {
                        using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                        {
                            // The returned count excludes the padding that the decryptor strips.
                            decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                        }
                    }
                }
            }
        }

        // Decodes only the bytes actually produced, not the whole zeroed buffer.
        return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
    }
}
}
