using System;
using System.Linq;
using log4net;

namespace BackupAndRestoration.Helpers.Logging
{
    /// <summary>
    /// Writes to the log4net logger of the source type; the host configures log4net.
    /// </summary>
    public class Logger
    {
        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// message is a format string when args are given; an Exception as the last argument is
        /// logged with its stack.
        /// </summary>
        public void Log(LogLevel level, Type source, string message, params object[] args)
        {
            ILog log = LogManager.GetLogger(source);
            Exception exception = args.LastOrDefault() as Exception;
            string text = message;
            if (args.Length > 0)
            {
                try
                {
                    text = string.Format(message, args);
                }
                catch (FormatException)
                {
                    text = message + " " + string.Join(", ", args);
                }
            }

            switch (level)
            {
                case LogLevel.Debug:
                    log.Debug(text, exception);
                    break;
                case LogLevel.Info:
                    log.Info(text, exception);
                    break;
                default:
                    log.Error(text, exception);
                    break;
            }
        }
    }
}
