using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace EPNetUtils.Helper
{
    public static class ZipHelper
    {
        /// <summary>
        /// Unpacks a .tar.gz (known by its gzip header) or a .zip archive into the folder.
        /// </summary>
        public static void ExtractArchive(string archivePath, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            using (var stream = File.OpenRead(archivePath))
            {
                bool gzip = stream.ReadByte() == 0x1f && stream.ReadByte() == 0x8b;
                stream.Position = 0;
                if (gzip)
                {
                    using (var tar = TarArchive.CreateInputTarArchive(new GZipInputStream(stream), System.Text.Encoding.UTF8))
                    {
                        tar.ExtractContents(destinationDir);
                    }
                    return;
                }
            }
            new FastZip().ExtractZip(archivePath, destinationDir, null);
        }
    }
}
