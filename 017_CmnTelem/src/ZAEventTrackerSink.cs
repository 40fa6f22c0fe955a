/*
 * Sink that reshapes a report for an event-tracker endpoint and sends it as one URL. Submit edits
 * the dictionary it receives in place. It converts eventTime to Unix seconds, drops the type and
 * user keys, and adds Action, submodule, MID and CGID. UploadToET1 then joins the pairs into a
 * query string, Base64-encodes and URL-encodes it, and appends it to the base URL. The result of
 * the request is passed to any confirmation subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Web;
using DradeTia;

namespace CmnTelem
{
    public class ZAEventTrackerSink<TSubType> : ITelemetrySink<TSubType>
    {
        #region ------------Member Vars------------
        static readonly string ET1_BASE_URL = "et1.eventtracker.example/V1";

        #endregion

        #region ------------ITelemetrySink Implementation------------
        public event TelemetryConfirmationHandler<TSubType> TelemetryConfirmationHandlerEvent;
        public void Submit(TSubType SubType, Dictionary<Key, string> SubmitParams)
        {
            //----- convert eventTime to epoch time for reporting
            DateTime eventTime = Convert.ToDateTime(SubmitParams[Key.eventTime]);
            // eventTime arrives as DateTime.UtcNow.ToString() text and is parsed back with the
            // same current culture; the difference from 1970-01-01 gives whole seconds, so
            // 1970-01-02 00:00:00 becomes 86400.
            TimeSpan ttnow = eventTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            SubmitParams[Key.eventTime] = ((long)ttnow.TotalSeconds).ToString();

            // This endpoint receives neither event key; Action carries the submit type instead.
            SubmitParams.Remove(Key.eventType);
            SubmitParams.Remove(Key.eventSubType);

            // An Action already in the report, for example from OptParams, is kept.
            if (!SubmitParams.ContainsKey(Key.Action))
                SubmitParams.Add(Key.Action, SubType.ToString());

            // UserName is never forwarded by this sink.
            if (SubmitParams.ContainsKey(Key.UserName))
                SubmitParams.Remove(Key.UserName);
            
            // Add, not the indexer: a report that already has Key.submodule makes Add throw
            // ArgumentException, which ends Submit before the upload.
            SubmitParams.Add(Key.submodule, "zaarClient");

            // MID and CGID fall back to the MarketingUtils values only when the report does not
            // already carry them.
            if (!SubmitParams.ContainsKey(Key.MID))
                SubmitParams.Add(Key.MID, MarketingUtils.sm_MID);
            if (!SubmitParams.ContainsKey(Key.CGID))
                SubmitParams.Add(Key.CGID, MarketingUtils.sm_CGID);
            
            //----- upload to ET1
            bool uploadResult = UploadToET1(SubmitParams);

            // Subscribers hear only about uploads that were attempted; an exception earlier in
            // Submit raises no confirmation.
            if (TelemetryConfirmationHandlerEvent != null)
            {
                TelemetrySinkConfirmationArgs<TSubType> args = new TelemetrySinkConfirmationArgs<TSubType>(SubType, uploadResult);
                TelemetryConfirmationHandlerEvent(this, args);
            }
        }

        public void Refresh()
        {
        }
        #endregion

        #region ------------helper methods------------
        private static bool UploadToET1(Dictionary<Key, string> SubmitParams)
        {
            StringBuilder sb = new StringBuilder();
            // The query starts with Module=ZAAR, followed by &Key=Value for each entry in
            // dictionary order, for example Module=ZAAR&OS=Win.
            sb.Append("Module=ZAAR");

            foreach (var KeyParam in SubmitParams)
            {
                sb.Append("&");
                sb.Append(string.Format("{0}={1}", KeyParam.Key.ToString(), KeyParam.Value));
            }

            // Encoding.ASCII turns any non-ASCII character into '?', and UrlEncode then escapes
            // the +, / and = characters that Base64 can produce.
            var base64encoded = HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.ASCII.GetBytes(sb.ToString())));

            // The encoded blob makes up the whole query string, with no parameter name.
            var postURL = string.Format("http://{0}?{1}", ET1_BASE_URL, base64encoded);

            Logger.Debug("ET1 URL: {0}", postURL);

            // let's make the post
            string data;
            string error;
            // The returned flag is the upload result; data and error are used only for debug
            // logging.
            bool ok = Net.GetWebStringSynchronous(postURL, out error, out data);
            if (ok)
            {
                Logger.Debug("ET1 Response: {0}", data);
            }
            else
            {
                Logger.Debug("ET1 failed: {0}", error);
            }

            // Reflects whether the request succeeded, so confirmations from this sink report the
            // actual outcome.
            return ok;
        }
        #endregion
    }
}
