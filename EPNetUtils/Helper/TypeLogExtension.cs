using System;
using EPNetUtils.Helper.Log;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Logging calls made on the calling type itself (_source.InfoFormat(...)); each goes to that
    /// type's log4net logger.
    /// </summary>
    public static class TypeLogExtension
    {
        public static void InfoFormat(this Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).InfoFormat(format, args);
        }

        public static void DebugFormat(this Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).DebugFormat(format, args);
        }

        public static void ErrorFormat(this Type source, string format, params object[] args)
        {
            Loghelper.GetLogger(source).ErrorFormat(format, args);
        }

        public static void Error(this Type source, string message)
        {
            Loghelper.GetLogger(source).Error(message);
        }

        public static void Error(this Type source, Exception exception)
        {
            Loghelper.GetLogger(source).Error(exception);
        }

        public static void Debug(this Type source, string message, Exception exception)
        {
            Loghelper.GetLogger(source).Debug(message, exception);
        }

        public static void Warn(this Type source, string message, Exception exception)
        {
            Loghelper.GetLogger(source).Warn(message, exception);
        }

        public static void Error(this Type source, string message, Exception exception)
        {
            Loghelper.GetLogger(source).Error(message, exception);
        }
    }
}
