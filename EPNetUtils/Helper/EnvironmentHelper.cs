using System;

namespace EPNetUtils.Helper
{
    public static class EnvironmentHelper
    {
        /// <summary>
        /// The name of the user this process runs for.
        /// </summary>
        public static string GetLogonUserName()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// The domain of the user this process runs for.
        /// </summary>
        public static string GetDomainName()
        {
            return Environment.UserDomainName;
        }

        public static string ProgramFiles_x86
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); }
        }
    }
}
