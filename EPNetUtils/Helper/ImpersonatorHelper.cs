using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// While it lives the thread acts as the user logged in at the console, so that user's paths
    /// and shares can be reached. Mono has no user tokens to take, so there the service's own
    /// identity is kept.
    /// </summary>
    public sealed class ImpersonatorHelper : IDisposable
    {
        private WindowsImpersonationContext _context;

        public ImpersonatorHelper()
        {
            IntPtr token;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
            {
                try
                {
                    _context = WindowsIdentity.Impersonate(token);
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }

        public static IDisposable Impersonate()
        {
            return new ImpersonatorHelper();
        }

        public void Dispose()
        {
            if (_context != null)
            {
                _context.Undo();
                _context = null;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
