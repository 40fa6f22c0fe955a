namespace BackupAndRestoration.Interfaces
{
    public interface IBackupEntity
    {
        string ProccessPath { get; }
    }
}
