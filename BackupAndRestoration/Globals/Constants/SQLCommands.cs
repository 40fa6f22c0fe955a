namespace BackupAndRestoration.Globals.Constants
{
    /// <summary>
    /// The decoy table: one row per decoy file or folder, the path encrypted (EncryptHelper).
    /// </summary>
    public static class SQLCommands
    {
        public const string CreateInternalUsedDirectories = "CREATE TABLE IF NOT EXISTS InternalUsedDirectories (Path TEXT NOT NULL, SID TEXT)";

        public const string GetInternalUsedDirectories = "SELECT Path, SID FROM InternalUsedDirectories";

        public const string DeleteInternalUsedDirectories = "DELETE FROM InternalUsedDirectories";

        public const string InsertInternalUsedDirectory = "INSERT INTO InternalUsedDirectories (Path, SID) VALUES (@p0, @p1)";
    }
}
