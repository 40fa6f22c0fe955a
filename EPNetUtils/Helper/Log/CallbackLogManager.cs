using System;

namespace EPNetUtils.Helper.Log
{
    /// <summary>
    /// One logger for the whole process; each call goes to the log4net logger of the calling type.
    /// </summary>
    public class CallbackLogManager : LoggerBase
    {
        private static readonly CallbackLogManager _instance = new CallbackLogManager();

        public static CallbackLogManager Instance
        {
            get { return _instance; }
        }

        public void WarnFormat(Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).WarnFormat(format, args);
        }

        public void WriteLog(Type source, Core.LogLevel level, string format, params object[] args)
        {
            var logger = Loghelper.GetLogger(source);
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            switch (level)
            {
                case Core.LogLevel.Debug: logger.Debug(message); break;
                case Core.LogLevel.Info: logger.Info(message); break;
                case Core.LogLevel.Warning: logger.Warn(message); break;
                case Core.LogLevel.Error: logger.Error(message); break;
                default: logger.Fatal(message); break;
            }
        }

        public void WriteLog(Type source, Core.LogLevel level, Exception exception)
        {
            WriteLog(source, level, "{0}", exception);
        }

        public void Info(Type source, string message)
        {
            Loghelper.GetLogger(source).Info(message);
        }

        public void Error(Type source, Exception exception)
        {
            Loghelper.GetLogger(source).Error(exception.Message, exception);
        }
    }
}
