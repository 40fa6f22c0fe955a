/*
 * Turns a per-module event into one flat key/value report and fans it out to a set of sinks.
 * Submit checks the submit gate on the caller's thread, then starts a new thread. That thread
 * validates the device context and builds the report from per-call properties, the cached base
 * params and the optional params. It then logs the report as one tab-separated line and hands each
 * sink whose gate opens its own copy of the dictionary. Base params are built once, under a mutex,
 * and shared by all later submits. m_Sinks is never assigned here, so a subclass must fill it
 * before Submit or Refresh, which both iterate it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DradeTia;

namespace CmnTelem
{
    /// <summary>
    /// Parameterless predicate returned by the gate hooks; true lets a whole submit, or one sink's
    /// delivery, go ahead.
    /// </summary>
    public delegate bool GatePolicy();
    public delegate bool SinkGatePolicy();

    public enum InstallTypes
    {
        MonitorMode,
        StandAlone,
        BundledUsingZAES,
        BundledUsingCumulus
    };

    /*
     * Provides generic telemetry handling functionality.
     * Must be derived with <TSubType> that describes the sub-module type, which will later be passed on to the Submit method.
     */
    public abstract class CTelemetry<TSubType>
    {
        #region ------------Member Vars------------
        protected string m_DeviceId;
        protected string m_SKU;
        protected string m_OS;
        protected string m_Architecture;
        protected string m_OEM;
        protected string m_VersionStr;
        /// <summary>
        /// Delivery targets; SubmitThread hands each one a separate copy of the report, so a sink
        /// that edits its dictionary does not affect the others.
        /// </summary>
        protected ITelemetrySink<TSubType>[] m_Sinks;

        /// <summary>
        /// Null until GetBaseParams first builds it, then reused unchanged by every later submit.
        /// </summary>
        private Dictionary<Key, string> m_BaseParams;
        /// <summary>
        /// Taken only while the base params are first built; once m_BaseParams exists, readers
        /// never touch it.
        /// </summary>
        private Mutex m_PropertyMutex = new Mutex();

        /// <summary>
        /// These getters are read on the worker thread at every submit and are not cached here;
        /// ValidateContext requires DeviceId, OS, Architecture and OEM to be non-empty, while
        /// UserName, SKU and VersionStr are added only when non-empty.
        /// </summary>
        protected abstract string UserName { get; }
        protected abstract string DeviceId { get; }
        protected abstract string SKU { get; }
        protected abstract string OS { get; }
        protected abstract string Architecture { get; }
        protected abstract string OEM { get; }
        protected abstract string VersionStr { get; }

        #endregion

        #region ------------Public Methods------------
        /**
         * Starts telemetry submit in a dedicated thread
         * 
         * @param SubType - Telemetry Subtype (Per module enum)
         * @param OptParams - Optional params to be submitted with base params
         */
        public virtual void Submit(TSubType SubType, Dictionary<Key, string> OptParams = null)
        {
            try
            {
                // The gate runs synchronously, so a closed gate costs no thread; the default from
                // GetSubmitGate always returns true.
                if (!GetSubmitGate(SubType)())
                {
                    Logger.Info(string.Format("Telemetry submission for {0} has been gated", SubType.ToString()));
                    return;
                }

                // Each accepted submit gets its own new thread and Submit does not wait for it;
                // OptParams is captured by reference and read later, so changes the caller makes
                // after this call may show up in the report.
                Thread t = new Thread(delegate() { SubmitThread(SubType, OptParams); } );
                t.Start();
            }
            catch(Exception ex)
            {
                // Only catches failures in the gate or in starting the thread; errors inside the
                // worker are logged by SubmitThread.
                Logger.Error("Error in telemetry submit: ", ex);
            }
        }

        /**
         * Periodic refresh routine.
         * Must be called regurarly to keep the telemetry mechanism active.
         */
        public virtual void Refresh()
        {
            // Sinks are refreshed in array order with no try, so an exception from one skips the
            // rest and reaches the caller.
            foreach( var sink in m_Sinks )
            {
                sink.Refresh();
            }
        }

        /// <summary>
        /// Override to suppress a whole submit type; the default always allows it.
        /// </summary>
        protected virtual GatePolicy GetSubmitGate(TSubType SubType)
        {
            return () => { return true; };
        }

        /// <summary>
        /// Checked once per sink after the report is built; the default always allows delivery.
        /// </summary>
        protected virtual GatePolicy GetSinkGate(ITelemetrySink<TSubType> Sink, TSubType SubType)
        {
            return () => { return true; };
        }

        protected virtual Dictionary<Key, string> GetBaseParams()
        {
            // Fast path once the dictionary exists, taken without the mutex.
            if (m_BaseParams != null)
                return m_BaseParams;

            m_PropertyMutex.WaitOne();

            try
            {
                // Second check under the mutex: a thread that waited while another built the
                // dictionary returns that result instead of building it again.
                if (m_BaseParams != null)
                    return m_BaseParams;

                // populate base params of the telemetry report
                m_BaseParams = new Dictionary<Key, string>();

                // The device values are read once here, so later changes to DeviceId, OS,
                // Architecture or OEM never reach the base params.
                m_BaseParams.Add(Key.eventType, "AntiRansomware");
                m_BaseParams.Add(Key.deviceID, DeviceId);
                m_BaseParams.Add(Key.OS, OS);
                m_BaseParams.Add(Key.Architecture, Architecture);
                m_BaseParams.Add(Key.OEM, OEM);
            }
            finally
            {
                // Released in finally so a throwing property getter does not leave the mutex held.
                m_PropertyMutex.ReleaseMutex();
            }

            return m_BaseParams;
        }

        /// <summary>
        /// Returns false when any of the four device properties is null or empty; SubType is unused
        /// here but is available to overrides.
        /// </summary>
        protected virtual bool ValidateContext(TSubType SubType)
        {
            
            if (string.IsNullOrEmpty(DeviceId) ||
                string.IsNullOrEmpty(OS) || string.IsNullOrEmpty(Architecture) ||
                string.IsNullOrEmpty(OEM))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region ------------Private Methods------------
        private void SubmitThread(TSubType SubType, Dictionary<Key, string> OptParams = null)
        {
            // A failed validation drops the event with no log line, before the try.
            if (!ValidateContext(SubType))
                return;

            try
            {
                //----- build final telemetry set
                Dictionary<Key, string> SubmitParams = new Dictionary<Key, string>
                {
                    {Key.eventSubType, SubType.ToString()},
                    {Key.eventTime, DateTime.UtcNow.ToString()}
                };
                

                // Optional values are added only when non-empty, so sinks cannot rely on UserName,
                // SKU or Version being present.
                if( !string.IsNullOrEmpty(UserName))
                {
                    SubmitParams.Add(Key.UserName, UserName);
                }

                if (!string.IsNullOrEmpty(SKU))
                {
                    SubmitParams.Add(Key.SKU, SKU);
                }

                if (!string.IsNullOrEmpty(VersionStr))
                {
                    SubmitParams.Add(Key.Version, VersionStr);
                }

                // helper to inject all base params
                Action<KeyValuePair<Key,string>> InjectBaseParams = (x => { SubmitParams[x.Key] = x.Value; } );
                

                // The injector uses the indexer, not Add, so later sources overwrite earlier ones.
                // Base params replace matching per-call keys and OptParams replace both: an
                // OptParams entry for Key.OS wins over the base OS value.
                GetBaseParams().ToList().ForEach(InjectBaseParams);

                // add optional params, if met
                if (OptParams != null)
                    OptParams.ToList().ForEach(InjectBaseParams);
                

                // Logged before any sink runs, so the event appears in the log even when every
                // sink gate is closed or a sink fails.
                LogEvent(SubmitParams);

                //----- Submit to all reporting mechanisms (according to gating)
                foreach (var sink in m_Sinks)
                {
                    // Each sink gets a fresh copy of the merged report; an exception from one sink
                    // ends the loop, so later sinks miss this event.
                    if (GetSinkGate(sink,SubType)())
                        sink.Submit(SubType, new Dictionary<Key, string>(SubmitParams));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CmnTelem Submit Exception", ex);
            }
        }

        /// <summary>
        /// Joins key=value pairs with tabs in dictionary enumeration order, without escaping;
        /// {eventSubType: X, OS: Win} becomes "eventSubType=X", a tab, then "OS=Win".
        /// </summary>
        private void LogEvent(Dictionary<Key, string> queryParams)
        {
            StringBuilder buffer = new StringBuilder();
            foreach (var kvp in queryParams)
            {
                if (buffer.Length > 0)
                    buffer.Append("\t");
                buffer.Append(string.Format("{0}={1}", kvp.Key.ToString(), kvp.Value));
            }
            Logger.Event(buffer.ToString());
        }
        #endregion
    }
}
