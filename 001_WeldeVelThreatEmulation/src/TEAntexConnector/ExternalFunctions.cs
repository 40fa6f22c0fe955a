/*
 * Declares the platform-invoke surface of a native library loaded from Wow64\antex_ctl.dll: two
 * marshaled record classes, two stdcall callback delegates and four entry points. AntexInitialize
 * registers a notification callback and a telemetry callback, through which native code hands back
 * AntexIncidentInfo and AntexTelemtry records. AntexEnforcePolicy passes a policy string, and
 * AntexStart and AntexStop take no arguments. The delegate instances given to AntexInitialize must
 * stay referenced by the caller for as long as native code may invoke them, or the garbage
 * collector can collect them.
 */
using System;
using System.Runtime.InteropServices;

namespace WeldeVel.ThreatEmulation.TEAntexConnector
{
    public class ExternalFunctions
    {
        /// <summary>
        /// Sequential layout keeps fields in declared order so the class matches the native
        /// structure: seven wide-string pointers, then ten 32-bit integers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
        public class AntexTelemtry {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string metaData1;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string metaData2;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strField6;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strField7;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strField8;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strField9;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string strField10;
            public UInt32 intField2;
            public UInt32 intField3;
            public UInt32 intField4;
            public UInt32 intField5;
            public UInt32 intField6;
            public UInt32 intField7;
            public UInt32 intField8;
            public UInt32 intField9;
            public UInt32 intField10;
            public UInt32 type;
        } 

        /// <summary>
        /// Field order and widths must match the native record exactly: two 32-bit values, two
        /// 64-bit values, two wide strings, a 32-bit response and a final wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
        public class AntexIncidentInfo
        {
            public UInt32 detection;
            public UInt32 processId;
            public UInt64 processCreationTime;
            public UInt64 code;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string dumpPath;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string processPath;
            public UInt32 response;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string details;
        }

        /// <summary>
        /// StdCall must match the convention the native library uses when it calls back into
        /// managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AntexNotificationCallback(AntexIncidentInfo notification);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AntexTelemtryCallback(AntexTelemtry notification);

        /// <summary>
        /// CharSet.Ansi has no effect here since no strings are passed directly; strings inside the
        /// callback records are marshaled as wide strings by their own MarshalAs attributes.
        /// </summary>
        [DllImport("Wow64\\antex_ctl.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "AntexInitialize")]
        public static extern UInt32 AntexInitialize(AntexNotificationCallback callback, AntexTelemtryCallback telemetryCallback);

        /// <summary>
        /// CharSet.Unicode passes the policy as a null-terminated UTF-16 string.
        /// </summary>
        [DllImport("Wow64\\antex_ctl.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "AntexEnforcePolicy")]
        public static extern UInt32 AntexEnforcePolicy(string policy);

        [DllImport("Wow64\\antex_ctl.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "AntexStop")]
        public static extern void AntexStop();

        [DllImport("Wow64\\antex_ctl.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "AntexStart")]
        public static extern UInt32 AntexStart();
    }
}
