using WeldeVel.StaticAnalysis.Const;
using System;
using System.Diagnostics;
using System.Threading;

namespace WeldeVel.StaticAnalysis.Core.Telemetry
{
    /// <summary>
    /// Base for telemetry senders; _enable is a policy switch consulted by derived classes before
    /// sending.
    /// </summary>
    public abstract class TelemetryBase
    {
        #region private members
        private Stopwatch sw = new Stopwatch();
        private Timer _timer;
        #endregion

        #region protected members

        /// <summary>
        /// Despite the name, the one override here returns milliseconds.
        /// </summary>
        protected abstract long TimeIntervalMinutes{ get; }
        protected bool _enable = true;
        #endregion

        /// <summary>
        /// for inheritence
        /// </summary>
        protected TelemetryBase()
        {

        }

        /// <summary>
        /// for post the telememtry data for non event
        /// </summary>
        /// <param name="info"></param>
        public abstract void PostTelemetry( global::Telemetry.TelemetryData info);

        /// <summary>
        /// for post the telemtry for exception event
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="fileName"></param>
        /// <param name="hash"></param>
        /// <param name="fileSize"></param>
        public abstract void ReportException(TelemetryTypes type, Exception exception, string fileName, string hash, int fileSize);


        /// <summary>
        /// for policy change the allow or not the car to goto cloud 
        /// </summary>
        /// <param name="telemtryEnable"></param>
        public void OnPolicyChanged( bool telemtryEnable)
        {
            // Takes effect for the next post; nothing already sent is affected.
            _enable = telemtryEnable;
        }

        protected void SetTimerNextInvoke()
        {
        }

     
       
    }
}
