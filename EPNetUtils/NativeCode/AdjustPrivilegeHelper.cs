using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EPNetUtils.NativeCode
{
    /// <summary>
    /// Enables the privileges on the thread's (or process's) token while it lives. Mono on Linux
    /// has no such tokens, so there it does nothing.
    /// </summary>
    public sealed class AdjustPrivilegeHelper : IDisposable
    {
        private static readonly string[] _names = { "SeBackupPrivilege", "SeRestorePrivilege", "SeTakeOwnershipPrivilege", "SeSecurityPrivilege", "SeDebugPrivilege" };
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 2;

        private IntPtr _token;
        private bool _impersonated;

        public AdjustPrivilegeHelper(TokenSource source, List<Privilege> privileges)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            if (source == TokenSource.CurrentThread)
            {
                // A thread has no token of its own until it impersonates; its own copy of the
                // process token is dropped again in Dispose.
                _impersonated = ImpersonateSelf(2);
                OpenThreadToken(GetCurrentThread(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, false, out _token);
            }
            else
            {
                OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out _token);
            }

            foreach (Privilege privilege in privileges)
            {
                var state = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (LookupPrivilegeValue(null, _names[(int)privilege], out state.Luid))
                {
                    AdjustTokenPrivileges(_token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        public void Dispose()
        {
            if (_impersonated)
            {
                RevertToSelf();
                _impersonated = false;
            }
            if (_token != IntPtr.Zero)
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateSelf(int level);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenThreadToken(IntPtr thread, uint access, bool openAsSelf, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, uint length, IntPtr previous, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
