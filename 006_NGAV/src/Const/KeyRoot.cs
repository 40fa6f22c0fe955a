namespace NGAV.Const
{
    /// <summary>
    /// The registry root of a registry record, as the host numbers it (the order of the
    /// predefined HKEY_* handles).
    /// </summary>
    public enum KeyRoot
    {
        HKEY_CLASSES_ROOT = 0,
        HKEY_CURRENT_USER,
        HKEY_LOCAL_MACHINE,
        HKEY_USERS,
        HKEY_PERFORMANCE_DATA,
        HKEY_CURRENT_CONFIG,
        HKEY_DYN_DATA,
        HKEY_CURRENT_USER_LOCAL_SETTINGS,
        HKEY_EFR_A,
        HKEY_EFR_UNKNOWN
    }
}
