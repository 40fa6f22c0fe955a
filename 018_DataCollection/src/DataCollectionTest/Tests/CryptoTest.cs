/*
 * Round-trip test of CryptoHelper's hybrid scheme. A fresh symmetric key encrypts a file, the
 * public key wraps that symmetric key, and the wrapped key goes through a Base64 text file. The
 * private key then unwraps it, and the file is decrypted back to its original path. A new key pair
 * is generated before each test.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using DataCollection.Helper;
using System.IO;
using System;

namespace DataCollectionTest.Tests
{
    [TestClass]
    public class CryptoTest
    {
        #region Data Members
        
        private const string _inputFilePath = @"Tests/Resources/Periodic.xml";
        private const string _outputFilePath = @"Tests/Resources/NewPeriodic.xml";

        private string _privateKey;
        private string _publicKey;

        #endregion

        #region Init

        [TestInitialize]
        public void Init()
        {
            // Generate Asymmetric Key
            CryptoHelper.AsymmetricGenerateKey(out _publicKey, out _privateKey);

            // Only the directory is created here; the input file itself must already be in the
            // test resources.
            Directory.CreateDirectory(Path.GetDirectoryName(_inputFilePath));
        }

        #endregion

        #region TestMethods

        [TestMethod]
        public void EncryptAndDecryptBigFileTest()
        {
            #region File
            // Create Symmetric Key
            byte[] symKey = CryptoHelper.SymmetricGenerateKey();

            CryptoHelper.SymmetricFileEncrypt(_inputFilePath, _outputFilePath, symKey);

            // Encrypt the Symetric key with public key
            var symKeyEncBytes = CryptoHelper.AsymmetricEncrypt(_publicKey, symKey);


            // Remove the file
            File.Delete(_inputFilePath);

            // Load the Symetric Key From File
            byte[] loadedSymKeyEncryptedKey;

            // Writing and rereading the Base64 text checks that the wrapped key survives being
            // stored as text.
            string symKeyFilePath = Path.Combine(Path.GetDirectoryName(_inputFilePath), "Key");
            File.WriteAllText(symKeyFilePath, Convert.ToBase64String(symKeyEncBytes));
            loadedSymKeyEncryptedKey = Convert.FromBase64String(File.ReadAllText(symKeyFilePath));

            //Decrypted the Symetric key(File) using private key
            byte[] decryptedsymmetricKey = CryptoHelper.AsymmetricDecrypt(_privateKey, loadedSymKeyEncryptedKey);
            
            // Decrypt the string input encrypted previously with the Symetric key(File)"
            CryptoHelper.SymmetricFileDecrypt(_outputFilePath, _inputFilePath, decryptedsymmetricKey);

            File.Delete(_outputFilePath);

            // The test asserts only that no step threw; it never compares the decrypted file with
            // the original contents.
            Assert.IsTrue(true);
            #endregion
        }
        #endregion
    }
}
