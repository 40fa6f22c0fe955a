namespace WeldeVel.ThreatEmulation.Service.Engine
{
    /// <summary>
    /// Hands file questions to the running file monitor.
    /// </summary>
    public class Dispatcher
    {
        public static Dispatcher Instance { get; } = new Dispatcher();

        internal CpepmonBridge Bridge { get; set; }

        /// <summary>
        /// The file's device path after the renames the monitor saw, or null without a monitor.
        /// </summary>
        public string CheckRenameAndGetLatestDevicePath(Infrastructure.File.MaliciousFileInfo mfi)
        {
            return Bridge == null ? null : Bridge.GetLatestFileDevicePath(mfi);
        }
    }
}
