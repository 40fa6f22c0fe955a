/*
 * Derives a fixed password from a key and a salt by hashing them and keeping the hex digest in a
 * read-only SecureString. It can also turn such a SecureString back into a plain string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DradeTia
{
    public class KeyManager : IDisposable
    {
        public class PasswordGenerationFailedException : Exception
        {
            public override string Message
            {
                get
                {
                    return (base.Message + ". Failed to generate zaar db pw.");
                }
            }
        }

        private SecureString _password;

        public KeyManager(string key, string salt)
        {
            CreatePassword(key, salt);
        }

        private void CreatePassword(string key, string salt)
        {
            try
            {
                // The salt comes first, so swapping key and salt gives a different hash.
                string unsanitizedInput = (salt + key);

                SHA256Managed sm = new SHA256Managed();
                byte[] pwHash = sm.ComputeHash(Encoding.UTF8.GetBytes(unsanitizedInput));
                _password = new SecureString();

                foreach (byte a in pwHash)
                {
                    // Each hash byte becomes two lowercase hex digits (0x0A gives "0a"), so the
                    // 32-byte SHA-256 digest yields a 64-character password.
                    foreach (char b in string.Format("{0:x2}", a).ToCharArray())
                    {
                        _password.AppendChar(b);
                    }
                }

                _password.MakeReadOnly();
            }
            catch (Exception e)
            {
                Logger.Fatal("Could not generate pw");
                Logger.Error("Caught exception while generating password", e);

                _password = null;

                // The constructor lets this propagate, so no KeyManager is returned after a
                // failure.
                throw new PasswordGenerationFailedException();
            }
        }

        public SecureString Password
        {
            get
            {
                return _password;
            }
        }

        public void Dispose()
        {
            if (_password != null)
            {
                _password.Dispose();
            }
            _password = null;
        }

        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
            {
                return string.Empty;
            }

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // Copies the SecureString into an unmanaged UTF-16 buffer; the finally block
                // zeroes and frees that buffer after the managed copy exists.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
