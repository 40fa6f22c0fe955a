/*
 * Sink that forwards a report to an external dltel program instead of posting it directly. The
 * report must carry a JSON-serialized TelemetryRequest under Key.DatalakeRequest, and every other
 * key is ignored. Submit deserializes it, turns its public properties into a string of quoted
 * name=value arguments that skips four identity keys, and runs dltel. It then raises the
 * confirmation event, with success only when the exit code is 0.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DradeTia;
using Newtonsoft.Json;

namespace CmnTelem
{
    public class DatalakeSink<TSubType> : ITelemetrySink<TSubType>
    {   
        /// <summary>
        /// Matched exactly and case-sensitively against the reflected property names of
        /// TelemetryRequest.
        /// </summary>
        private static readonly List<string> INHERENT_KEYS = new List<string>
        {
            "organizational_identifier",
            "ck",
            "protocol_version",
            "hmac"            
        };

        #region ------------ITelemetrySink Implementation------------
        public event TelemetryConfirmationHandler<TSubType> TelemetryConfirmationHandlerEvent;
        public void Submit(TSubType SubType, Dictionary<Key, string> SubmitParams)
        {
            Logger.InfoOnce("DLTEL: subitting {0}", SubType.ToString());

            // ConvertParams throws before the try below when the key is missing, so that error
            // reaches the caller with no confirmation; a null result, as from the JSON text null,
            // takes the else branch.
            TelemetryRequest req = ConvertParams(SubType, SubmitParams);
            if(req != null)
            {
                // Starts as a failure so the finally block reports false when building the
                // arguments or running dltel throws.
                TelemetrySinkConfirmationArgs<TSubType> telemArgs = new TelemetrySinkConfirmationArgs<TSubType>(SubType, false);

                try
                {
                    String argsList = MakeDLTelSafeArgList(req);

                    telemArgs.success = ExecuteDLTEL(argsList);
                }
                catch(Exception e)
                {
                    Logger.Error("DLTEL: exception", e);
                    telemArgs.success = false;
                }
                finally
                {
                    // Raised from finally, so subscribers hear about every request that reached
                    // this point, successful or not.
                    TelemetryConfirmationHandlerEvent?.Invoke(this, telemArgs);
                }
            }
            else
            {
                Logger.Error("DLTEL: Invalid Datalake Submit");
                return;
            }

            
        }

        public void Refresh()
        {

        }
        #endregion



        #region ------------helper methods------------
        private String MakeDLTelSafeArgList(TelemetryRequest request)
        {
            // Reads every public instance property; unset int fields appear as 0 and null values
            // become empty quoted strings, so all int fields are always passed.
            var requestDictName = request.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(prop => prop.Name, prop => prop.GetValue(request, null));


            StringBuilder sb = new StringBuilder();
            foreach (string key in requestDictName.Keys)
            {
                if (!INHERENT_KEYS.Contains(key))
                {
                    // Each pair is preceded by a space and the value sits inside double quotes,
                    // for example str_field1="abc".
                    sb.AppendFormat(" {0}=\"{1}\"", key, EscapeArgValue((requestDictName[key] ?? string.Empty).ToString()));
                }
            }
            return sb.ToString();
        }       

        /// <summary>
        /// Escapes a value so the closing quote added by MakeDLTelSafeArgList stays a real quote. A
        /// run of n backslashes before a quote becomes 2n+1 backslashes plus the quote, and a run
        /// before any other character is kept as is. A trailing run is doubled. For example, a,
        /// backslash, quote, b becomes a, three backslashes, quote, b, and c:\ becomes c:\\.
        /// </summary>
        private static string EscapeArgValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);

                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        private TelemetryRequest ConvertParams(TSubType SubType, Dictionary<Key, string> KeyParams)
        {
            if (KeyParams.ContainsKey(Key.DatalakeRequest))
            {
                // Newtonsoft.Json rebuilds the request; malformed JSON throws out of Submit, as
                // the missing-key case does.
                return JsonConvert.DeserializeObject<TelemetryRequest>(KeyParams[Key.DatalakeRequest]);
            }                           

            throw new ArgumentException("Missing key: DatalakeRequest");
        }

        private bool ExecuteDLTEL(String argsList)
        {
            try
            {
                Logger.Info("dltel {0} ", argsList);

                string stdOut = "";
                string stdErr = "";

                // Runs dltel from the current working directory; only a returned 0 counts as
                // success, and stdout and stderr are logged in full either way.
                int result = ProcessExecutor.ExecuteProcess("dltel", argsList, Environment.CurrentDirectory, 0, true, null,out stdOut, out stdErr);
                
                Logger.Info("dltel exitcode: {0}", result);
                Logger.Info("dltel stdout: {0}", stdOut);
                Logger.Info("dltel stderr: {0}", stdErr);

                return result == 0;
            }
            catch (Exception e)
            {
                // Launch failures become false here instead of propagating, so the catch in Submit
                // only sees errors from building the arguments.
                Logger.Error("DLTEL exception", e);
                return false;
            }
        }
        #endregion



    }
}
