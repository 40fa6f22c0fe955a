using System;
using System.Runtime.InteropServices;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Turns off WOW64 file-system redirection while it lives, so a 32-bit process on 64-bit
    /// Windows reaches the real system folders. Elsewhere there is no redirection and it does
    /// nothing.
    /// </summary>
    public sealed class WowHelper : IDisposable
    {
        private IntPtr _oldValue;
        private bool _disabled;

        public WowHelper(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                _disabled = Wow64DisableWow64FsRedirection(out _oldValue);
            }
        }

        public void Dispose()
        {
            if (_disabled)
            {
                Wow64RevertWow64FsRedirection(_oldValue);
                _disabled = false;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(out IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);
    }
}
