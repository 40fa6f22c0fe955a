/*
 * Runs callbacks on the thread pool so that an exception from one is logged and reported instead
 * of escaping the pool thread, where an unhandled exception would end the process.
 */
using System.Threading;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;
using System;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    public static class ThreadingUtilities
    {
        private static readonly Type _source = typeof(ThreadingUtilities);
        /// <summary>
        /// Carries the caller's callback and state through the single object argument that
        /// QueueUserWorkItem passes.
        /// </summary>
        private class WorkItemParams
        {
            public WaitCallback Wc { get; set; }
            public object State { get; set; }
        }
        /// <summary>
        /// One cached delegate serves every call, so queuing does not create a new delegate each
        /// time.
        /// </summary>
        private static readonly WaitCallback _queueNonThrowingWorkItemCallback = ExecuteNonThrowingWorkItem;
        public static void QueueNonThrowingWorkItem(WaitCallback wc, object state = null)
        {
            ThreadPool.QueueUserWorkItem(_queueNonThrowingWorkItemCallback, new WorkItemParams { Wc = wc, State = state });
        }
        private static void ExecuteNonThrowingWorkItem(object state)
        {
            var workItemParams = state as WorkItemParams;
            try
            {
                // A null callback throws here too and is reported like any other failure.
                workItemParams.Wc(workItemParams.State);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_CRITICAL, e.ToString());
                DataAggregator.Instance.ReportException(e, TelemetryStability.Exception, "Unhandled exception in work item");
            }
        }
    }
}
