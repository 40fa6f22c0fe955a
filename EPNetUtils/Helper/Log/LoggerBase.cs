using System;

namespace EPNetUtils.Helper.Log
{
    /// <summary>
    /// Logging calls that name the calling type; each goes to that type's log4net logger.
    /// </summary>
    public abstract class LoggerBase
    {
        public void Debug(Type source, string message)
        {
            Loghelper.GetLogger(source).Debug(message);
        }

        public void DebugFormat(Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).DebugFormat(format, args);
        }

        public void InfoFormat(Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).InfoFormat(format, args);
        }

        public void ErrorFormat(Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).ErrorFormat(format, args);
        }

        public void Error(Type source, string message)
        {
            Loghelper.GetLogger(source).Error(message);
        }

        public void Error(Type source, string message, Exception exception)
        {
            Loghelper.GetLogger(source).Error(message, exception);
        }
    }
}
