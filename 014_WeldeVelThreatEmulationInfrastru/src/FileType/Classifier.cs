using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WeldeVel.ThreatEmulation.Infrastructure.FileType
{
    /// <summary>
    /// Tells a file's type from its first bytes: PreClassifyFileStream gives the id of the
    /// matching magic, PostClassifyFileStream the type's extension (by the file name's extension
    /// when no magic matched). Signatures gives the same magics, with the same ids, to the driver.
    /// </summary>
    public class Classifier
    {
        public static Classifier Instance { get; } = new Classifier();

        private static readonly (byte[] Magic, string Type, FileSignatureType FsType)[] Magics =
        {
            (new byte[] { 0x4D, 0x5A }, "exe", FileSignatureType.Executable),
            (new byte[] { 0x25, 0x50, 0x44, 0x46 }, "pdf", FileSignatureType.Document),
            (new byte[] { 0x50, 0x4B, 0x03, 0x04 }, "zip", FileSignatureType.Archive),
            (new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, "doc", FileSignatureType.Document),
            (new byte[] { 0x7B, 0x5C, 0x72, 0x74, 0x66 }, "rtf", FileSignatureType.Document),
        };

        public List<Signature> Signatures
        {
            get
            {
                return Magics.Select((m, id) => new Signature
                {
                    Id = (ushort)id,
                    Bytes = m.Magic,
                    Exts = new List<string> { m.Type },
                    FsType = m.FsType,
                    IsArchive = m.FsType == FileSignatureType.Archive
                }).ToList();
            }
        }

        public ushort? PreClassifyFileStream(Stream stream, string path)
        {
            var head = new byte[8];
            stream.Seek(0, SeekOrigin.Begin);
            int read = stream.Read(head, 0, head.Length);
            for (ushort id = 0; id < Magics.Length; id++)
                if (Magics[id].Magic.Length <= read && Magics[id].Magic.SequenceEqual(head.Take(Magics[id].Magic.Length)))
                    return id;
            return null;
        }

        public string PostClassifyFileStream(Stream stream, string path, ushort? signatureId)
        {
            if (signatureId.HasValue && signatureId.Value < Magics.Length)
                return Magics[signatureId.Value].Type;
            string ext = Path.GetExtension(path ?? "").TrimStart('.').ToLowerInvariant();
            return ext.Length == 0 ? null : ext;
        }
    }
}
