/*
 * Turns objects into XML text and encrypts or decrypts files with a password-based Rijndael
 * cipher. Serialize writes any object through XmlSerializer to an indented string with no XML
 * declaration and no xsi or xsd namespace declarations. EncrypFile derives a key and IV from the
 * password and a fixed salt through Rfc2898DeriveBytes, then writes the encrypted bytes of one
 * file to another. DecryptFile repeats the same derivation, so a file written by EncrypFile reads
 * back only with the same password. On any exception it returns the file's raw text instead.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser
{
    using File = System.IO.File;

    public class ParserXml
    {
        /// <summary>
        /// Uses the runtime type of obj rather than T, so a derived instance serializes with its
        /// own members; obj must not be null, since GetType is called on it.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            // Remove xsi and xsd namespaces
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

            // Serialize the object
            XmlSerializer serializer = new XmlSerializer(obj.GetType());

            // Indent the XML for easier reading
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;
            // Without the declaration the returned string starts directly with the root element.
            writerSettings.OmitXmlDeclaration = true;

            // Write the object to a string
            using (StringWriter stringWriter = new StringWriter())
            using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, writerSettings))
            {
                serializer.Serialize(xmlWriter, obj, namespaces);
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Reads all of _FileToEncrypt into memory and writes its encrypted form to _cryptoFile,
        /// which is created or overwritten. Disposing the CryptoStream writes the final padded
        /// block, so the output is complete only after the inner using block ends.
        /// </summary>
        public static void EncrypFile(string _FileToEncrypt, string _cryptoFile, string _Password)
        {
            using (FileStream fsInput = new FileStream(_FileToEncrypt, FileMode.Open, FileAccess.Read))
            using (FileStream fsEncrypted = new FileStream(_cryptoFile, FileMode.Create, FileAccess.Write))
            {

                // SymmetricAlgorithm objects relay on two keys Key and IV,
                // so we need to derive this keys from the password
                SymmetricAlgorithm algo = new RijndaelManaged();
                byte[] salt = Encoding.ASCII.GetBytes("GreatSalt");

                // Using Rfc2898DeriveBytes constructor using default number
                // of iterations equal to 1000
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(_Password, salt);
                // Key bytes are drawn first and IV bytes next from one derivation stream, and
                // DecryptFile must draw them in this order to get the same pair; with
                // RijndaelManaged defaults of a 256-bit key and 128-bit block that is 32 bytes,
                // then 16.
                algo.Key = key.GetBytes(algo.KeySize / 8);
                algo.IV = key.GetBytes(algo.BlockSize / 8);
                // The buffer is sized from the file length cast to int, so the whole file must fit
                // in one array.
                byte[] bytearrayinput = new byte[fsInput.Length];
                fsInput.Read(bytearrayinput, 0, (int)fsInput.Length);
                //encrypt
                ICryptoTransform transform = algo.CreateEncryptor();
                using (CryptoStream cryptostream = new CryptoStream(fsEncrypted, transform, CryptoStreamMode.Write))
                {
                    cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);
                }
            }
        }

        /// <summary>
        /// Returns the decrypted content of path decoded with Encoding.Default. If opening, key
        /// derivation or decryption throws, for example on a wrong password or an unencrypted file,
        /// the catch returns the file's contents read as plain text.
        /// </summary>
        public static string DecryptFile(string path, string _Password)
        {

            try
            {
                using (FileStream fsInput = new FileStream(path, FileMode.Open, FileAccess.Read))
                {

                    // SymmetricAlgorithm objects relay on two keys Key and IV,
                    // so we need to derive this keys from the password
                    SymmetricAlgorithm algo = new RijndaelManaged();
                    byte[] salt = Encoding.ASCII.GetBytes("GreatSalt");
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(_Password, salt);
                    algo.Key = key.GetBytes(algo.KeySize / 8);
                    algo.IV = key.GetBytes(algo.BlockSize / 8);
                    ICryptoTransform encryptortransform = algo.CreateDecryptor();
                    using (CryptoStream cryptostream = new CryptoStream(fsInput, encryptortransform, CryptoStreamMode.Read))
                    {
                        // Padded ciphertext is never shorter than its plaintext, so a buffer of
                        // the encrypted file's length is large enough, and bytesRead limits
                        // decoding to the bytes this Read returned.
                        byte[] bytearrayinput = new byte[fsInput.Length];
                        int bytesRead = cryptostream.Read(bytearrayinput, 0, (int)fsInput.Length);
                        return Encoding.Default.GetString(bytearrayinput, 0, bytesRead);

                    }
                }
            }
            catch (Exception)
            {
                return File.ReadAllText(path);
            }
        }
    }
}
