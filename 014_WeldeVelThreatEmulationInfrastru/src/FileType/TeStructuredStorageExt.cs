namespace WeldeVel.ThreatEmulation.Infrastructure.FileType
{
    using System;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Sequential layout mirrors the on-disk compound file header, so field order and sizes must
    /// not change or marshaling misreads every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StructuredStorageHeader
    {
        /// <summary>
        /// Fixed eight-byte array so the marshaled struct keeps the header's exact size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] Sig;
        public Guid ClsId;
        public ushort MinorVersion;
        public ushort DllVersion;
        public ushort ByteOrder;
        public ushort SectorShift;
        public ushort MiniSectorShift;
        public ushort Reserved1;
        public uint Reserved2;
        public uint Reserved3;
        public uint SectFat;
        public uint SectDirStart;
        public uint Signature;
        public uint MiniSectorCutoff;
        public uint SectMiniFatStart;
        public uint SectMiniFat;
        public uint SectDifStart;
        public uint DifatSectCount;
        /// <summary>
        /// The header holds the first 109 FAT sector entries inline; a shorter array would shift
        /// nothing after it but lose entries.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 109)]
        public uint[] FatSectors;
    }

    /// The purpose of this enumeration is to provide named constants for special stream IDs.
    internal enum streamID : uint
    {
        /// Maximum regular stream ID.
        MAXREGSID = 0xfffffffa,

        /// Terminator or empty pointer.
        NOSTREAM = 0xffffffff
    }

    /// Defines the different possible types of storage and stream objects in the directory structure.
    internal enum tagSTGTY : byte
    {
        /// Invalid directory entry type.
        STGTY_INVALID = 0,

        /// Directory entry represents a storage object.
        STGTY_STORAGE = 1,

        /// Directory entry represents a stream object.
        STGTY_STREAM = 2,

        /// Directory entry represents the root entry.
        STGTY_ROOT = 5
    }
}
