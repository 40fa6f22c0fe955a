using System;
using System.Security.Cryptography;
using System.Text;

namespace BackupAndRestoration.Helpers
{
    /// <summary>
    /// Encrypts strings for the service's own account (DPAPI; under Mono its key store), as base64.
    /// </summary>
    public static class EncryptHelper
    {
        public static bool TryEncryptString(ref string encrypted, string plain)
        {
            try
            {
                encrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TryDecryptString(ref string plain, string encrypted)
        {
            try
            {
                plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
