namespace BackupAndRestoration.Threading
{
    /// <summary>
    /// The service's stop signal: StopSystem tells every subscriber that the service stops.
    /// </summary>
    public static class SystemState
    {
        public delegate void StopSystemDelegate();

        public static event StopSystemDelegate StopSysteEvent;

        public static void StopSystem()
        {
            StopSysteEvent?.Invoke();
        }
    }
}
