using System.IO;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// A file-system watcher that its owner sets up through Instance (path, filter, handlers)
    /// and then starts; Stop ends it for good.
    /// </summary>
    public class FileWatcher
    {
        public FileSystemWatcher Instance { get; } = new FileSystemWatcher();

        public void Start()
        {
            Instance.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Disposing ends the events; unlike the EnableRaisingEvents setter on Mono, it may be
        /// called again.
        /// </summary>
        public void Stop()
        {
            Instance.Dispose();
        }
    }
}
