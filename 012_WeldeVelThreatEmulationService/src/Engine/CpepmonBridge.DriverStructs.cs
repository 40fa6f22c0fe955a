/*
 * Declares the fixed binary layouts of notification and reply messages, nested in CpepmonBridge,
 * each with explicit layout and Pack = 1 so every field sits at its stated byte offset with no
 * padding added. Each notification starts with an eight-byte TE_NOTIFICATION_HEADER and each reply
 * with an eight-byte TE_REPLY_HEADER, so payload fields begin at offset 8. Fields named as offsets
 * are plain uint values in the fixed part, and the strings they name are not held in the structs
 * themselves.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper.Log;
using EPNetUtils.Core;
using EPNetUtils.Helper;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public partial class CpepmonBridge
    {
        /// <summary>
        /// Same fields as TE_RUN_PROCESS_NOTIFICATION from offset 12 onward, but with a uint
        /// DbIndex at offset 8 in place of the volume type. The struct ends after the eight-byte
        /// creation time, at 32 + 8 = 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_ACCESS_TO_PROCESSING_FILE_NOTIFICATION
        {
            [FieldOffset(0)] public TE_NOTIFICATION_HEADER CpepmonMessageHeader;
            [FieldOffset(8)] public uint DbIndex;
            [FieldOffset(12)] public uint ProcessNameOffset;
            [FieldOffset(16)] public uint ProcessOriginalNameOffset;
            [FieldOffset(20)] public uint ProcessMd5Offset;
            [FieldOffset(24)] public uint ProcessSignerNameOffset;
            [FieldOffset(28)] public uint ProcessId;
            [FieldOffset(32)] public Int64 ProcessCreationTime;
        }

        /// <summary>
        /// Header plus DbIndex only, twelve bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_APPEND_TO_PROCESSING_FILE_NOTIFICATION
        {
            [FieldOffset(0)] public TE_NOTIFICATION_HEADER CpepmonMessageHeader;
            [FieldOffset(8)] public uint DbIndex;
        }

        /// <summary>
        /// Same twelve-byte shape as TE_APPEND_TO_PROCESSING_FILE_NOTIFICATION: the header, then
        /// DbIndex at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_EXCLUSIVE_ACCESS_NOTIFICATION
        {
            [FieldOffset(0)] public TE_NOTIFICATION_HEADER Header;
            [FieldOffset(8)] public uint DbIndex;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_MAP_FILE_RESPONSE
        {
            /// <summary>
            /// BaseAddress is given bytes 0 to 7, the size of IntPtr in a 64-bit process, so
            /// ViewSize starts at 8.
            /// </summary>
            [FieldOffset(0)] public IntPtr BaseAddress;
            [FieldOffset(8)] public uint ViewSize;
            /// <summary>
            /// FileSize at 12 is not eight-byte aligned, which explicit offsets with Pack = 1
            /// allow. DbIndex follows at 12 + 8 = 20, giving 24 bytes in all.
            /// </summary>
            [FieldOffset(12)] public UInt64 FileSize;
            [FieldOffset(20)] public uint DbIndex;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_NEW_FILE_NOTIFICATION
        {
            [FieldOffset(0)] public TE_NOTIFICATION_HEADER CpepmonMessageHeader;
            [FieldOffset(8)] public uint DbIndex;
            /// <summary>
            /// The two-byte FileSignatureId at 12 moves every later field off four-byte alignment.
            /// FileSize takes bytes 14 to 21, so FileAttributes starts at 22.
            /// </summary>
            [FieldOffset(12)] public UInt16 FileSignatureId;
            [FieldOffset(14)] public Int64 FileSize;
            [FieldOffset(22)] public uint FileAttributes;
            [FieldOffset(26)] public uint FileNameOffset;
            [FieldOffset(30)] public uint FileMD5Offset;
            [FieldOffset(34)] public uint FileSHA1Offset;
            [FieldOffset(38)] public uint ProcessNameOffset;
            [FieldOffset(42)] public uint ProcessOriginalNameOffset;
            [FieldOffset(46)] public uint ProcessMd5Offset;
            [FieldOffset(50)] public uint ProcessSignerNameOffset;
            [FieldOffset(54)] public uint ProcessId;
            [FieldOffset(58)] public Int64 ProcessCreationTime;
            /// <summary>
            /// CopiedFileDevicePathOffset at 70 leaves bytes 66 to 69 for Reason, and the struct
            /// ends at 74.
            /// </summary>
            [FieldOffset(66)] public Infrastructure.File.FileInfo.FileNotificationReason Reason;
            [FieldOffset(70)] public uint CopiedFileDevicePathOffset;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct TE_NOTIFICATION_HEADER
        {
            [FieldOffset(0)] public NotificationType ControlCode;
            /// <summary>
            /// TotalSize is a signed int here, while the reply header's TotalSize is a uint.
            /// </summary>
            [FieldOffset(4)] public int TotalSize;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_REPLY_ACCESS
        {
            [FieldOffset(0)] public TE_REPLY_HEADER Header;
            /// <summary>
            /// Held as a byte rather than a bool, so this reply is nine bytes long: eight of header
            /// plus one.
            /// </summary>
            [FieldOffset(8)] public byte AllowAccess;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_REPLY_HEADER
        {
            [FieldOffset(0)] public TE_REPLY_TYPE ReplyType;
            [FieldOffset(4)] public uint TotalSize;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_REPLY_SYNC
        {
            /// <summary>
            /// A reply with no payload, consisting of the eight-byte header alone.
            /// </summary>
            [FieldOffset(0)] public TE_REPLY_HEADER Header;
        }

        /// <summary>
        /// The int backing keeps ReplyType four bytes wide, which fills the space before TotalSize
        /// at offset 4. TeReplyAccess is 0 and TeReplySyncOnly is 1.
        /// </summary>
        public enum TE_REPLY_TYPE : int
        {
            TeReplyAccess,
            TeReplySyncOnly
        }

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        private struct TE_RUN_PROCESS_NOTIFICATION
        {
            [FieldOffset(0)] public TE_NOTIFICATION_HEADER CpepmonMessageHeader;
            [FieldOffset(8)] public VolumeType VolType;
            [FieldOffset(12)] public uint ProcessNameOffset;
            [FieldOffset(16)] public uint ProcessOriginalNameOffset;
            [FieldOffset(20)] public uint ProcessMd5Offset;
            [FieldOffset(24)] public uint ProcessSignerNameOffset;
            [FieldOffset(28)] public uint ProcessId;
            [FieldOffset(32)] public Int64 ProcessCreationTime;
        }

        /// <summary>
        /// Values run from 0 to 3 in declared order. The default int backing gives the four bytes
        /// that VolType has between offsets 8 and 12.
        /// </summary>
        public enum VolumeType
        {
            TeVolumeUnknown,
            TeVolumeFixed,
            TeVolumeRemovable,
            TeVolumeNetwork
        }
    }
}
