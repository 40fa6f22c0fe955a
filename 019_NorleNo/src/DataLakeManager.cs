/*
 * Builds telemetry requests for three events (service startup, an updater's result, and a service
 * crash), serializes each to JSON and hands it to the shared telemetry source. Every submit method
 * starts from CreateBasicRequest, which fills the common fields from the registry store and the
 * clock. The method then adds its own int_field and str_field values. The JSON is placed in a
 * dictionary under Key.DatalakeRequest and passed with its subtype to NorleNo.TelemSrc.Submit. If
 * that property could not create the telemetry object, it returns null, so each submit depends on
 * that creation having worked.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Text;
using DradeTia;
using CmnTelem;
using static DradeTia.ErrorHandling;
using static DradeTia.EnvironmentSettings;

namespace NorleNo
{
    public class DataLakeManager
    {
        /// <summary>
        /// Gives the numeric type code for a subtype. The crash subtype has its own code; startup,
        /// installer-executed and update-error share one code. Any subtype not listed here returns
        /// -1, so a newly added subtype needs a case here as well.
        /// </summary>
        public static int DataLakeSubTypeMapper(TelemSubType SubType)
        {
            switch (SubType)
            {
                case TelemSubType.ZAUS_ServiceCrash:
                    return 211121;
                case TelemSubType.ZAUS_Startup:
                case TelemSubType.ZAUS_InstallerExecuted:
                case TelemSubType.ZAUS_UpdateError:
                    return 211126;
                default:
                    return -1;
            }
        }
        public static void SubmitStartupEvent()
        {
            Logger.Info(@"DataLakeManager preparing for startup submit.");

            var reg = new Registrystore();

            var request = CreateBasicRequest(TelemSubType.ZAUS_Startup);

            // The whole request travels as one JSON string under the DatalakeRequest key, which
            // DatalakeSink reads.
            var parameters = new Dictionary<Key, string> { { Key.DatalakeRequest, JsonConvert.SerializeObject(request) } };

            Logger.Info(@"Submitting ZAUS_Startup.");

            NorleNo.TelemSrc.Submit(TelemSubType.ZAUS_Startup, parameters);
        }

        public static void SubmitUpdaterEvent(TelemSubType messageType, Updater updater)
        {
            Logger.Info(@"DataLakeManager preparing for startup submit.");

            var reg = new Registrystore();

            var request = CreateBasicRequest(messageType);
            // Boolean updater flags become 0 or 1 through Convert.ToInt32, and counters are copied
            // unchanged. Each int_field position stands for one piece of updater state.
            request.int_field2 = Convert.ToInt32(updater.NewerVersionAvailable);
            request.int_field3 = Convert.ToInt32(updater.NewerVersionCached);
            request.int_field4 = Convert.ToInt32(updater.NewerVersionUpgraded);
            request.int_field5 = updater.FailCount;
            request.int_field6 = Convert.ToInt32(updater.InstallerDeleteFailed);
            request.int_field7 = updater.DownloadFailedCount;
            request.int_field8 = Convert.ToInt32(updater.InstallerCorrupt);
            request.int_field9 = updater.UpgradeAlreadyRunningCount;
            request.int_field10 = updater.DownloadAttemptCount;
            // str_field1 already holds the subtype name from CreateBasicRequest. An update error
            // from ICMInstaller therefore becomes "ZAUS_UpdateError_ICMInstaller".
            request.str_field1 = string.Format(@"{0}_{1}", request.str_field1, updater.GetType().Name);
            request.str_field5 = updater.InstallerSigner;
            request.str_field6 = updater.DownloadFailedReason;

            var parameters = new Dictionary<Key, string>();
            var json = JsonConvert.SerializeObject(request);
            parameters.Add(Key.DatalakeRequest, json);

            Logger.Info(@"Submitting ZAUS_Startup.");

            NorleNo.TelemSrc.Submit(messageType, parameters);
        }

        public static void SubmitCrash(string reason, Exception exception)
        {
            Logger.Info(@"DataLakeManager preparing for crash submit.");

            var reg = new Registrystore();

            var request = CreateBasicRequest(TelemSubType.ZAUS_ServiceCrash);
            // ZAProductMode reads as -1 when the registry value is absent, so in that case
            // int_field8 keeps the value CreateBasicRequest left it.
            if (reg.ZAProductMode != -1) request.int_field8 = reg.ZAProductMode;

            // Double quotes in the reason become single quotes. A null reason is written by
            // string.Format as empty, which gives "ZAUS_ServiceCrash_".
            request.str_field9 = string.Format(@"{0}_{1}", request.str_field1, reason?.Replace('"', '\''));
            if (exception?.StackTrace != null)
            {
                // The stack trace is UTF-8 encoded, converted to Base64, and cut into pieces of at
                // most 3000 characters. Base64 has no line breaks, so "." matches every character.
                // For example, 7000 Base64 characters give pieces of 3000, 3000 and 1000. Only the
                // first three pieces are stored, so anything past 9000 characters is dropped.
                var cMatches = Regex.Matches(Convert.ToBase64String(Encoding.UTF8.GetBytes(exception.StackTrace)), ".{1,3000}").Cast<Match>().Select(m => m.Value).ToArray();

                if(cMatches.Length > 0) request.str_field6 = cMatches[0];
                if (cMatches.Length > 1) request.str_field7 = cMatches[1];
                if (cMatches.Length > 2) request.str_field8 = cMatches[2];
            }
            else
            {
                // A null exception, or one with no stack trace, fills all three fields with the
                // same placeholder text.
                request.str_field6 = request.str_field7 = request.str_field8="empty stacktrace";
            }

            var parameters = new Dictionary<Key, string>();
            var json = JsonConvert.SerializeObject(request);
            parameters.Add(Key.DatalakeRequest, json);

            Logger.Info(@"Submitting ZAUS_ServiceCrash.");

            NorleNo.TelemSrc.Submit(TelemSubType.ZAUS_ServiceCrash, parameters);
        }
        /// <summary>
        /// Fills the fields common to every event. The type code comes from DataLakeSubTypeMapper,
        /// meta_data1 is the current UTC time as text, and meta_data2 is the literal token
        /// "{OS_INFO}". str_field3 and str_field10 repeat client_version and unique_client in the
        /// string fields.
        /// </summary>
        private static CmnTelem.TelemetryRequest CreateBasicRequest(TelemSubType messageType)
        {
            var reg = new Registrystore();

            CmnTelem.TelemetryRequest request = new CmnTelem.TelemetryRequest
            {
                type = DataLakeSubTypeMapper(messageType),
                str_field1 = messageType.ToString(),
                client_version = reg.Version.ToString(),
                unique_client = reg.DeviceGUID,
                meta_data1 = EnvironmentSettings.Common.UtcNow.ToString(),
                meta_data2 = @"{OS_INFO}"
            };
            request.str_field3 = request.client_version;
            request.str_field4 = reg.BrandID;
            request.str_field10 = request.unique_client;

            return request;
        }
    }
}
