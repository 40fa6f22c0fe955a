/*
 * Imports a quarantine archive from another machine by reading its metadata entry, pointing its
 * quarantine path at the local quarantine directory, rebasing its original path under the import
 * restore root, and copying the archive to the new quarantine path. A restore path that resolves
 * outside that root raises InvalidDataException before anything is copied.
 */
using RemediationCommon.Entities;
using System;
using System.IO;

namespace QuarantineOperationsLib
{
    public static class QuarantineImport
    {
        public static FileMetadata Import(string archivePath, string password, string importedQuarantineFilesRestorePath, string quarantineDir)
        {
            FileMetadata metadata = ZipOperations.GetMetadata(archivePath, password);
            AlterMetadata(metadata, importedQuarantineFilesRestorePath, quarantineDir);

            File.Copy(archivePath, metadata.QuarantinePath);

            return metadata;
        }

        private static void AlterMetadata(FileMetadata metadata, string importedQuarantineFilesRestorePath, string quarantineDir)
        {
            metadata.QuarantinePath = quarantineDir + Path.GetFileName(metadata.QuarantinePath);

            string originalPath = metadata.OriginalPath;
            // The root is followed by the machine name and the original path with colons removed:
            // root 'D:\Imp\', machine 'PC1' and original 'C:\a\b.txt' give 'D:\Imp\PC1\C\a\b.txt'.
            // Plain concatenation expects the root, like quarantineDir above, to end in a
            // separator.
            string restorePath = importedQuarantineFilesRestorePath + metadata.MachineName + @"\" + originalPath.Replace(":", string.Empty);
            if (!IsUnderDirectory(restorePath, importedQuarantineFilesRestorePath))
                throw new InvalidDataException(string.Format("Restore path '{0}' of the imported archive is outside of '{1}'", restorePath, importedQuarantineFilesRestorePath));
            metadata.OriginalPath = restorePath;
        }

        private static bool IsUnderDirectory(string path, string baseDir)
        {
            // The base gets exactly one trailing separator, so 'C:\Imp' does not accept
            // 'C:\Imp2\x'. Both sides are full paths, so '..' segments are resolved before the
            // case-insensitive prefix test.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
