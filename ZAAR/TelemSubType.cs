namespace ZAAR
{
    /// <summary>
    /// The application's telemetry events.
    /// </summary>
    public enum TelemSubType
    {
        Activation
    }
}
