/*
 * Stores a stream encrypted with Rijndael in a zip entry next to a plain-text metadata entry, and
 * reverses that by decrypting one entry into a file. The password bytes serve as both key and IV,
 * so both sides must be given the same password. The byte array must also be a length the
 * algorithm accepts as a key and equal to its block size in bytes, or creating the transform
 * throws.
 */
using EPNetUtils.Helper;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RemediationCommon.Helper
{
    public class ZipCryptoHelper
    {
        public static void DecryptAndExtract(string inputZipFile, string destZipFile, string entryName, string password)
        {
            var key = ByteHelper.GetBytes(password);

            // The target needs a directory part: Path.GetDirectoryName on a bare file name gives
            // an empty string, which CreateDirectory rejects. The folder is created even if the
            // entry then turns out to be missing.
            Directory.CreateDirectory(Path.GetDirectoryName(destZipFile));

            using (ZipArchive archiveSource = ZipFile.OpenRead(inputZipFile))
            {
                var sourceEntry = archiveSource.GetEntry(entryName);
                if (sourceEntry == null)
                {
                    // A missing entry returns silently without creating the output file.
                    return;
                }

                using (var entryStream = sourceEntry.Open())
                {
                    using (FileStream destFile = new FileStream(destZipFile, FileMode.Create))
                    {
                        var symmetricAlgorithm = new RijndaelManaged();
                        using (var decryptedStream = new CryptoStream(entryStream, symmetricAlgorithm.CreateDecryptor(key, key), CryptoStreamMode.Read))
                        {
                            decryptedStream.CopyTo(destFile);
                        }
                    }
                }
            }
        }

        public static void EncryptAndCompress(Stream fileData, string metaData, string fileEntryName, string metadataEntryName, string destZipFile, string password)
        {
            var key = ByteHelper.GetBytes(password);

            Directory.CreateDirectory(Path.GetDirectoryName(destZipFile));

            using (FileStream destinationFile = new FileStream(destZipFile, FileMode.Create))
            {
                using (ZipArchive archiveDestination = new ZipArchive(destinationFile, ZipArchiveMode.Create, false))
                {
                    ZipArchiveEntry fileEntry = archiveDestination.CreateEntry(fileEntryName, CompressionLevel.Fastest);
                    // In create mode only one entry may be open at a time, so this stream must be
                    // closed, flushing the final cipher block, before the metadata entry is
                    // created.
                    using (Stream entryStream = fileEntry.Open())
                    {
                        var symmetricAlgorithm = new RijndaelManaged();
                        using (var encryptedStream = new CryptoStream(entryStream, symmetricAlgorithm.CreateEncryptor(key, key), CryptoStreamMode.Write))
                        {
                            fileData.CopyTo(encryptedStream);
                        }
                    }

                    ZipArchiveEntry metadataEntry = archiveDestination.CreateEntry(metadataEntryName, CompressionLevel.Fastest);
                    using (StreamWriter writeStream = new StreamWriter(metadataEntry.Open()))
                    {
                        writeStream.Write(metaData);
                    }
                }
            }
        }
    }
}
