using System;

namespace EPNetUtils.Helper
{
    public static class EnvironmentHelper
    {
        public static string ProgramFiles_x86
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); }
        }
    }
}
