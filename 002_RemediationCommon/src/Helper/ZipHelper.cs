/*
 * Reads one entry of a zip file as text, decoding with UTF-8 unless another encoding is passed,
 * and returns null when the entry does not exist.
 */
using EPNetUtils.Helper;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RemediationCommon.Helper
{
    public class ZipHelper
    {
        public static string GetEntryString(string sourceZipFile, string entryName, Encoding encoding = null)
        {
            encoding ??= Encoding.UTF8;
            string stringData = null;
            using (ZipArchive archiveSource = ZipFile.OpenRead(sourceZipFile))
            {
                var sourceEntry = archiveSource.GetEntry(entryName);
                // A missing entry leaves stringData null, and callers get that null rather than an
                // exception.
                if (sourceEntry != null)
                {
                    using (var entryStream = sourceEntry.Open())
                    {
                        stringData = encoding.GetString(entryStream.GetBytes());
                    }
                }
            }

            return stringData;
        }
    }
}
