/*
 * Posts a serialized TelemetryRequest as XML over HTTPS and maps each outcome to a
 * TelemetryResult. PostTelemetry serializes through the request's ToString, PostTelemetryString
 * uploads the text, and HandleResponse parses the server's reply. Exceptions are caught at each
 * level and turned into result codes rather than rethrown.
 */
using System;

using System.Net;

using System.Xml.Serialization;


using System.Security.Cryptography;
using DradeTia;
using System.Runtime.Serialization;

namespace CmnTelem
{
    public class DatalakeAPI
    {
        /// <summary>
        /// req.ToString() trims over-long fields on req itself before serializing; log writes the
        /// full serialized text to the info log before sending.
        /// </summary>
        public static TelemetryResult PostTelemetry(TelemetryRequest req, bool log = false)
        {
            try
            {
                string msg = req.ToString();

                if (log)
                {
                    Logger.Info("dltel {0} ", msg);
                }

                return PostTelemetryString(msg);              
            }
            catch (SerializationException se)
            {
                // A SerializationException thrown while ToString serializes maps to
                // SerializationFailure; any other exception maps to OtherFailure.
                Logger.Error("TelemetryRequest could not be serialized.", se);
                return TelemetryResult.SerializationFailure;
            }
            catch (Exception e)
            {

                Logger.Error("Unexpected error while posting telemetry.", e);
                return TelemetryResult.OtherFailure;
            }
        }
        private static TelemetryResult PostTelemetryString(string xml)
        {                        
            // A new WebClient per call, with headers declaring UTF-8 XML content and a fixed user
            // agent.
            WebClient webClient = new WebClient();

            webClient.Headers[HttpRequestHeader.ContentType] = "application/xml;charset=utf-8";
            webClient.Headers[HttpRequestHeader.UserAgent] = "SandblastAgent";

            try
            {                
                // UploadString sends a POST by default and returns the response body; network
                // errors and non-success HTTP statuses arrive as WebException and map to
                // NetIoFailure.
                string response = webClient.UploadString("https://gwevents.telemetry.example/gwstats/services/antimalware/1_0_0/log", xml);

                // Success requires a parsable reply whose status is SUCCESS; an unparsable reply
                // and any other status both become ServerReject.
                if (HandleResponse(response,xml))
                    return TelemetryResult.Success;
                else
                    return TelemetryResult.ServerReject;

            }
            catch (WebException e)
            {
                Logger.Error(e.Message, e);
                return TelemetryResult.NetIoFailure;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                return TelemetryResult.OtherFailure;
            }
        }
        private static bool HandleResponse(string responseXml, string requestXml)
        {
            TelemetryResponse response = null;

            try
            {
                // A reply that cannot be deserialized is logged with its raw text and counts as a
                // rejection.
                response = DradeTia.XMLUtils.DataContractDeserializeObject<TelemetryResponse>(responseXml);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to read the telemetry response. response: '{0}' ; Exeption: {1}", responseXml, e);                
                return false;
            }

            // The comparison is exact and case-sensitive, so "success" counts as a rejection.
            if (response.status == "SUCCESS")
            {
                return true;
            }           
            else
            {
                Logger.Error("Failed to send telemetry. status '{0}' description '{1}'", response.status, response.description);                
                return false;
            }
        }
    }
}
