using System;
using System.IO;
using log4net;
using log4net.Config;

namespace EPNetUtils.Helper.Log
{
    /// <summary>
    /// One per process: configures log4net from a component's XML file and hands out its loggers.
    /// </summary>
    public class Loghelper
    {
        private static readonly object _lock = new object();
        private static Loghelper _instance;

        public static Loghelper Instance
        {
            get { return _instance; }
        }

        public static bool HasInstance()
        {
            return _instance != null;
        }

        /// <summary>
        /// Loads the log4net configuration from the file and reloads it when the file changes.
        /// </summary>
        public static Loghelper CreateInstance(string log4netXmlPath)
        {
            lock (_lock)
            {
                XmlConfigurator.ConfigureAndWatch(new FileInfo(log4netXmlPath));
                _instance = new Loghelper();
                return _instance;
            }
        }

        /// <summary>
        /// Sets the lowest level that the process's loggers write.
        /// </summary>
        public static void SetLevel(Core.LogLevel level)
        {
            var levels = new[] { log4net.Core.Level.Debug, log4net.Core.Level.Info, log4net.Core.Level.Warn, log4net.Core.Level.Error, log4net.Core.Level.Fatal };
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository(typeof(Loghelper).Assembly);
            hierarchy.Root.Level = levels[(int)level];
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        public static ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}
