using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EPNetUtils.Helper.FileSecurity
{
    /// <summary>
    /// Owner and access rules of files and folders. Mono on Linux has no Windows security
    /// descriptors: there ownership is not taken, an empty descriptor is read and none is set.
    /// </summary>
    public static class FileSecurityHelper
    {
        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Makes the current user the owner of the file or folder; false when that failed.
        /// </summary>
        public static bool TakeOwnership(string path)
        {
            if (!IsWindows)
            {
                return false;
            }
            try
            {
                if (Directory.Exists(path))
                {
                    DirectorySecurity security = Directory.GetAccessControl(path, AccessControlSections.Owner);
                    security.SetOwner(WindowsIdentity.GetCurrent().User);
                    Directory.SetAccessControl(path, security);
                }
                else
                {
                    System.Security.AccessControl.FileSecurity security = File.GetAccessControl(path, AccessControlSections.Owner);
                    security.SetOwner(WindowsIdentity.GetCurrent().User);
                    File.SetAccessControl(path, security);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static System.Security.AccessControl.FileSecurity GetFileSecurity(string path)
        {
            if (!IsWindows)
            {
                return new System.Security.AccessControl.FileSecurity();
            }
            return File.GetAccessControl(path, AccessControlSections.All);
        }

        public static bool TrySetAccessControl(string path, System.Security.AccessControl.FileSecurity security)
        {
            if (!IsWindows)
            {
                return false;
            }
            try
            {
                File.SetAccessControl(path, security);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
