/*
 * Contract every sink implements: Submit receives its own copy of the report, Refresh is the
 * periodic hook forwarded by CTelemetry.Refresh, and the confirmation event reports the submit
 * type and whether delivery succeeded.
 */
using System;
using System.Collections.Generic;

namespace CmnTelem
{
    public delegate void TelemetryConfirmationHandler<TSubType>(object sender, TelemetrySinkConfirmationArgs<TSubType> args);
 

    public interface ITelemetrySink<TSubType>
    {
        event TelemetryConfirmationHandler<TSubType> TelemetryConfirmationHandlerEvent;
        void Submit(TSubType SubType, Dictionary<Key, string> SubmitParams);

        void Refresh();
    }

    public class TelemetrySinkConfirmationArgs<TSubType> : EventArgs
    {
        public TelemetrySinkConfirmationArgs()
        {
        }

        public TelemetrySinkConfirmationArgs(TSubType a, bool s)
        {
            success = s;
            action = a;
        }

        public bool success { get; set; }
        public TSubType action { get; set; }
    }
}
