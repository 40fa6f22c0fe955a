namespace EPNetUtils.NativeCode
{
    public enum Privilege
    {
        SE_BACKUP_PRIVILEGE,
        SE_RESTORE_PRIVILEGE,
        SE_TAKE_OWNERSHIP_PRIVILEGE,
        SE_SECURITY_PRIVILEGE,
        SE_DEBUG_PRIVILEGE
    }
}
