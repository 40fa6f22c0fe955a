using System;
using System.IO;
using System.Text;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// A Windows shortcut (shell link) with a random name and relative target.
    /// </summary>
    public class LnkRandomFile : BaseRandomFile
    {
        private static readonly byte[] LinkClsid = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();

        public LnkRandomFile(RandomFileName fileName)
            : base(fileName)
        {
        }

        protected override byte[] CreateContent()
        {
            const int HasName = 0x04, HasRelativePath = 0x08, IsUnicode = 0x80, Archive = 0x20;
            string target = this.Random.RandomSynonymWords(Path.GetFileNameWithoutExtension(this.FileName.FullPath));
            long time = DateTime.Now.AddDays(-this.Random.Next(1, 700)).ToFileTimeUtc();

            var link = new MemoryStream();
            var writer = new BinaryWriter(link);
            writer.Write(0x4C);
            writer.Write(LinkClsid);
            writer.Write(HasName | HasRelativePath | IsUnicode);
            writer.Write(Archive);
            writer.Write(time);
            writer.Write(time);
            writer.Write(time);
            writer.Write(this.Random.Next(1000, 5000000));
            writer.Write(0);
            writer.Write(1);
            writer.Write(new byte[12]);
            WriteString(writer, target);
            WriteString(writer, @".\" + target + ".docx");
            writer.Write(0);
            return link.ToArray();
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
