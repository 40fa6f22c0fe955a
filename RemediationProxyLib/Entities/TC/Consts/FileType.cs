namespace RemediationProxyLib.Entities.TC.Consts
{
    /// <summary>
    /// Kinds of file; the clients only name the type (in using aliases), none of its values.
    /// </summary>
    public enum FileType
    {
    }
}
