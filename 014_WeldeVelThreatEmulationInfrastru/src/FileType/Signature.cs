using System.Collections.Generic;

namespace WeldeVel.ThreatEmulation.Infrastructure.FileType
{
    /// <summary>
    /// A file-type signature that the file monitor (012's cpepmon bridge) hands to the driver:
    /// magic bytes at a fixed offset, the extensions it stands for, and optional trailers.
    /// </summary>
    public class Signature
    {
        public ushort Id { get; set; }
        public byte[] Bytes { get; set; }
        public List<string> Exts { get; set; }
        public int FixedOffset { get; set; }
        public FileSignatureType FsType { get; set; }
        public bool IsArchive { get; set; }
        public string Subtype { get; set; }
        public List<SigTrailer> sigTrailers { get; set; }
    }

    public class SigTrailer
    {
        public byte[] MagicBytes { get; set; }
        public int OffsetInFile { get; set; }
        public OffsetMethod OffsetOrigin { get; set; }
    }

    /// <summary>
    /// The kind of file a signature matched, as the driver records it (4 bytes on the wire).
    /// </summary>
    public enum FileSignatureType
    {
        Unknown,
        Executable,
        Document,
        Archive
    }
}
