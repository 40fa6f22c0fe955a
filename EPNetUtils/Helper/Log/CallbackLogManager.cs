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
    }
}
