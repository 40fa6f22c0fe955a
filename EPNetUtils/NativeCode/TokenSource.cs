namespace EPNetUtils.NativeCode
{
    public enum TokenSource
    {
        CurrentProcess,
        CurrentThread
    }
}
