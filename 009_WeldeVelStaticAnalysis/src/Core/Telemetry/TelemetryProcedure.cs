/*
 * Sends telemetry records and exceptions to the EPTelemetry singleton, but only while _enable, set
 * through the base OnPolicyChanged, is true. Each call is logged at debug level first, whatever
 * the policy. Exceptions thrown by the send calls are logged as errors and not rethrown, so
 * telemetry problems do not reach the scan path.
 */
using WeldeVel.StaticAnalysis.Const;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;

namespace WeldeVel.StaticAnalysis.Core.Telemetry
{
    public class TelemetryProcedure : TelemetryBase
    {
        #region private members

        private Type _source = typeof(TelemetryProcedure);
        /// <summary>
        /// One day in milliseconds, 86,400,000, which TimeIntervalMinutes returns unchanged.
        /// </summary>
        private long _delayTimeForInvoke = (long)TimeSpan.FromDays(1).TotalMilliseconds;

        #endregion

        #region CTor

        public TelemetryProcedure():base()
        {
            SetTimerNextInvoke();
        }
        #endregion 

        #region properties 

        /// <summary>
        /// return the time span for 
        /// </summary>
        protected override long TimeIntervalMinutes
        {
            get
            {
                return _delayTimeForInvoke;
            }
        }
        #endregion
        #region overriden

        public override void PostTelemetry(global::Telemetry.TelemetryData teleData)
        {
            // The record's ToString runs even when telemetry is disabled, so a null teleData
            // throws here.
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "PostTelemetry: {0}" ,teleData.ToString());
            if (_enable)
            {
                try
                {
                    // The catch covers only exceptions thrown by this call itself.
                    global::Telemetry.EPTelemetry.Instance.PostTelemetryAsync(teleData);
                }
                catch (Exception ex)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, "exception when try to post telemtry : {0}",ex.Message);
                }
            }
        }

        public override void ReportException(Const.TelemetryTypes type, Exception exception, string fileName, string hash, int fileSize)
        {
            string logData = string.Format("FileName = {0} , Filesize = {1} , hash = {2}",
                fileName, fileSize, hash);

            // exception.Message is read before the policy check, so exception must not be null.
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "PostTelemetryException: allow = {0} , type = {1} , exception = {2} , filename = {3} , hash = {4}, filesize = {5}",
             _enable, type, exception.Message, fileName, hash, fileSize);

            if (_enable)
            {
                try
                {
                    // logData packs file name, size and hash into one string; the last argument is
                    // passed as null.
                    global::Telemetry.EPTelemetry.Instance.PostException(exception, type, logData, null);
                }
                catch (Exception ex)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, "exception when try to post telemtry : {0}", ex.Message);
                }
            }
        }
        #endregion

    }
}
