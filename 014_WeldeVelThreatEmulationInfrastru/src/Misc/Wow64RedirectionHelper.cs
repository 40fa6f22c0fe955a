using System;
using System.Runtime.InteropServices;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    /// <summary>
    /// Turns off WOW64 file system redirection only in a 32-bit process on 64-bit Windows. The
    /// setting is per thread, so dispose on the thread that created the object.
    /// </summary>
    public class Wow64RedirectionHelper : IDisposable
    {
        private readonly Type _source = typeof(Wow64RedirectionHelper);
        /// <summary>
        /// An opaque value that must be handed back unchanged to restore redirection.
        /// </summary>
        private IntPtr _previousState = IntPtr.Zero;
        private bool _isWow64Disabled = false;
        public Wow64RedirectionHelper()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                // For 32 bits processes running on 64 bits OS
                _isWow64Disabled = NativeMethods.Wow64DisableWow64FsRedirection(ref _previousState);
        }

        /// <summary>
        /// Reverts only if disabling succeeded.
        /// </summary>
        public void Dispose()
        {
            if (_isWow64Disabled)
            {
                // revert to previous redirection status only for 32 bits processes running on 64 bits OS
                bool res = NativeMethods.Wow64RevertWow64FsRedirection(_previousState);
                if (!res)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_CRITICAL, "Can't revert wow64 redirection: {0}",Marshal.GetLastWin32Error());
                }
            }
        }
    }

    /// <summary>
    /// Disables WOW64 file system redirection for paths under System32 or Program Files
    /// </summary>
    public class PathAwareWow64RedirectionHelper : IDisposable
    {
        /// <summary>
        /// The trailing separators keep folders that merely share the prefix from matching.
        /// Matching ignores case.
        /// </summary>
        private static readonly string _windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\system32\";
        private static readonly string _programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\";

        private Wow64RedirectionHelper _redirectionHelper;
        
        /// <summary>
        /// A null path or another folder leaves redirection unchanged, and Dispose then does
        /// nothing.
        /// </summary>
        public PathAwareWow64RedirectionHelper(string path)
        {
            if (path != null && (path.StartsWith(_windir, StringComparison.InvariantCultureIgnoreCase) || path.StartsWith(_programFiles, StringComparison.InvariantCultureIgnoreCase)))
                // Redirection is turned off for System32 and also for Program Files, as the default path for the exe in registry points to Program Files.
                _redirectionHelper = new Wow64RedirectionHelper();
        }
        
        public void Dispose()
        {
            if (_redirectionHelper != null)
                 _redirectionHelper.Dispose();
        }
    }
}
