using System;

namespace EPNetUtils.NativeCode
{
    /// <summary>
    /// Values of the Windows Restart Manager.
    /// </summary>
    public static class Rstrtmgr
    {
        [Flags]
        public enum REBOOT_REASON
        {
            RmRebootReasonNone = 0,
            RmRebootReasonPermissionDenied = 1,
            RmRebootReasonSessionMismatch = 2,
            RmRebootReasonCriticalProcess = 4,
            RmRebootReasonCriticalService = 8,
            RmRebootReasonDetectedSelf = 16
        }
    }
}
