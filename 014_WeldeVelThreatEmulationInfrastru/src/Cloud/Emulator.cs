/*
 * Client for a remote emulation service. It asks for verdicts on files, uploads files for
 * emulation and downloads the resulting reports over HTTP. Query calls from any thread are queued,
 * and the one background worker started by KickStart sends all pending requests as one batched
 * JSON query. For each request the worker stores a result entry, either the response or the
 * batch's exception, then signals that caller's event so the caller can take its own entry.
 * ReadJsonResponse keeps the te_cookie from Set-Cookie, and BuildHttpWebRequest sends it back on
 * later requests. KickStart must run before Query or ShutDown, since it creates the worker and the
 * exit event both depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using System.Text.RegularExpressions;
using WeldeVel.ThreatEmulation.Infrastructure.NetworkHelpers;
using System.Threading;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud
{
    /// <summary>
    /// Builds HTTP requests, sends them and turns the JSON replies into status changes on FileInfo
    /// and MaliciousFileInfo objects.
    /// </summary>
    public class Emulator
    {
        /// <summary>
        /// Shared instance returned by Instance. Callers that use it share one cookie, one request
        /// queue, one response list and one worker thread.
        /// </summary>
        private static readonly Emulator _instance = new Emulator();
        private static readonly string _boundaryPreamble = "--";
        /// <summary>
        /// Captures the te_cookie value up to the next semicolon. For "a=1; te_cookie=abc; path=/"
        /// the group is "abc". A value with no semicolon after it does not match.
        /// </summary>
        private static readonly Regex _cookieExtractor = new Regex(".*te_cookie=(.*?);", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Report formats asked for in every query and upload request.
        /// </summary>
        private static readonly List<string> _reportTypes = new List<string>() { "tar", "pdf", "xml" };

        public static Emulator Instance
        {
            get
            {
                return _instance;
            }
        }

        #region pool

        /// <summary>
        /// Creates the exit event before starting the thread, because the worker loop waits on it.
        /// IsBackground lets the process end without joining this thread.
        /// </summary>
        public void KickStart()
        {
            _exitEvent = new ManualResetEvent(false);
            _requestPoolWorkerThread = new Thread(RequestPoolWorkerThread);
            _requestPoolWorkerThread.IsBackground = true;
            _requestPoolWorkerThread.Start();
        }

        /// <summary>
        /// Sets the exit event in all cases. The worker reads it only while waiting after a served
        /// batch, then does one last drain.
        /// </summary>
        public void ShutDown(bool isGraceful = true)
        {
            _exitEvent.Set();        
            if (!isGraceful)
            {
                try
                {
                    // With isGraceful false the worker is also aborted. An exception from Abort is
                    // logged, not rethrown.
                    _requestPoolWorkerThread.Abort();
                }
                catch (Exception ex)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, ex.ToString());
                }            
            }
        }

        /// <summary>
        /// Last te_cookie value seen. ReadJsonResponse sets it, InvalidateCookie clears it, and
        /// BuildHttpWebRequest sends it when no custom cookie is given.
        /// </summary>
        string _cookie = null;

        /// <summary>
        /// Source type passed to every log call from this class.
        /// </summary>
        System.Type _source = typeof(Emulator);

        #region no pool

        List<HttpWebRequest> _webRequests = new List<HttpWebRequest>();

        #endregion

        #region pool

        /// <summary>
        /// Worker created by KickStart. It runs RequestPoolWorkerThread.
        /// </summary>
        Thread _requestPoolWorkerThread = null;

        /// <summary>
        /// Set by ShutDown. The worker waits on it between batches, so setting it both ends the
        /// wait early and ends the loop.
        /// </summary>
        ManualResetEvent _exitEvent = null;

        /// <summary>
        /// Pairs a queued request with the event its caller blocks on. The worker sets the event
        /// only after a result entry for the request is in _poolResponses.
        /// </summary>
        class PooledRequest
        {
            public WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request request = null;

            public AutoResetEvent operationFinish = null;
        }

        /// <summary>
        /// Result of one pooled request. On Success, response holds the matching part of the batch
        /// reply. On Exception, exception holds the error that failed the whole batch.
        /// </summary>
        class PooledResponse
        {
            public enum PooledResponseResult
            {
                Success = 0,

                Exception = 1
            }

            public WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request request = null;

            public PooledResponseResult result = PooledResponseResult.Success;

            public WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Response response = null;

            public Exception exception = null;
        }

        /// <summary>
        /// Pending requests. Query adds to it and ServePooledRequests drains it, both while holding
        /// a lock on the list itself.
        /// </summary>
        List<PooledRequest> _poolRequests = new List<PooledRequest>();

        /// <summary>
        /// Finished results waiting for their callers. The worker adds entries, and Query removes
        /// its own entry, found by request reference.
        /// </summary>
        List<PooledResponse> _poolResponses = new List<PooledResponse>();

        /// <summary>
        /// Loop shape: after a served batch, wait the configured query interval so new requests
        /// gather into the next batch, and stop if exit is signalled during that wait. With nothing
        /// queued, poll again after 100 ms.
        /// </summary>
        private void RequestPoolWorkerThread()
        {
            while (true)
            {
                if (ServePooledRequests())
                {
                    if (_exitEvent.WaitOne(SettingsProvider.Instance.StaticPolicy.TeCloudQueryInterval.Value))
                    {
                        break;
                    }
                }
                else
                {
                    Thread.Sleep(100);// a little resourse saver
                }               
            }

            // Final drain after exit, so requests queued during the last wait still get a result
            // and their callers are released.
            ServePooledRequests();
        }

        // return true if we serve atleast one request
        private bool ServePooledRequests()
        {
            // Count is read without the lock. A request added just after this check is picked up
            // on the next pass. Returning false sends the worker into its 100 ms sleep.
            if (_poolRequests.Count == 0) return false;
            
            // Copies and clears the queue under the lock so callers can keep queuing while the
            // slow HTTP call below runs.
            List<PooledRequest> poolRequests = new List<PooledRequest>();

            lock (_poolRequests)
            {
                poolRequests.AddRange(_poolRequests);

                _poolRequests.Clear();
            }

            List<WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request> teRequests = new List<WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request>();

            foreach (PooledRequest pr in poolRequests)
            {
                teRequests.Add(pr.request);
            }
           
            // If the batch call throws, every request in the batch gets an Exception entry holding
            // the same exception object.
            try
            {
                ServeTeRequests(teRequests);
            }
            catch(Exception ex)
            {
                foreach(WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request r in teRequests)
                {
                    PooledResponse resp = new PooledResponse()
                    {
                        request = r,

                        result = PooledResponse.PooledResponseResult.Exception,

                        exception = ex
                    };

                    lock(_poolResponses)
                    {
                        _poolResponses.Add(resp);
                    }
                }
            }

            // Signals after all entries are stored. Signalling first would let Query look for an
            // entry not yet added.
            foreach (PooledRequest pr in poolRequests)
            {
                pr.operationFinish.Set();
            }

            return true;
        }

        /// <summary>
        /// Sends one query for the whole batch and matches each reply element to its request by
        /// sha1. Two requests with the same sha1 get the same element. A request with no match
        /// makes First throw, which ServePooledRequests turns into an Exception entry for the
        /// batch.
        /// </summary>
        private void ServeTeRequests(List<WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request> requests)
        {
            //making request get/quota/upload/query
            HttpWebRequest httpReq = BuildHttpWebRequest(RequestType.Query);
            QueryRequestRoot teReqJsonObj = RequestBuilder.BuildQueryRequest(requests);

            //make request
            httpReq = WriteRequest(httpReq, teReqJsonObj, false);

            // The request body must be fully written by WriteRequest before this call reads the
            // response.
            QueryResponseRoot teRespJsonObj = ReadJsonResponse<QueryResponseRoot>(httpReq);

            foreach (WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request r in requests)
            {
                PooledResponse resp = new PooledResponse()
                {
                    request = r,

                    response = teRespJsonObj.response.Where(x => x.sha1 == r.sha1).First()
                };

                lock(_poolResponses)
                {
                    _poolResponses.Add(resp);
                }
            }
        }
        
        #endregion

        #region public

        /// <summary>
        /// Blocking query for one file. It records the site, builds the request, queues it and
        /// waits for the worker's batch. It then parses its own result into the three out values,
        /// or rethrows the batch's exception.
        /// </summary>
        public void Query(FileInfo fi, List<string> features, out QueryResultEnum teResult, out QueryResultEnum avResult, out QueryResultEnum texResult)
        {
            // Stamped before the request is sent. DownloadReport later reads the site type to
            // choose how report ids are cased.
            fi.InspectedOn = LoadManager.Instance.CurrentInspectionSite;

            WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request.Request request = RequestBuilder.BuildTeRequest(fi, 
                                                                                                                         features,
                                                                                                                         _reportTypes,
                                                                                                                         SettingsProvider.Instance.TePolicy.EmulationEnvironment.EnvironmentList.Image,
                                                                                                                         SettingsProvider.Instance.StaticPolicy.UseImageIncrimination.Value);
            PooledRequest pr = new PooledRequest()
            {
                request = request,

                operationFinish = new AutoResetEvent(false)
            };

            lock(_poolRequests)
            {
                _poolRequests.Add(pr);
            }

            // Blocks with no timeout. Only the worker's ServePooledRequests sets this event.
            pr.operationFinish.WaitOne(); // wait until our request is served

            PooledResponse presp = null;

            lock(_poolResponses)
            {
                // Matched by object reference, not sha1, so two concurrent queries for the same
                // file each find their own entry.
                presp = _poolResponses.Where(x => x.request == request).First();

                _poolResponses.Remove(presp);
            }

            switch(presp.result)
            {
                case PooledResponse.PooledResponseResult.Success:
                    {
                        ParseTeResponse(presp.response, fi, out teResult, out avResult, out texResult);
                    }

                    break;
                
                case PooledResponse.PooledResponseResult.Exception:
                    {
                        // Every caller in a failed batch gets the same exception instance.
                        throw presp.exception;
                    }                    
                
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Downloads one report type to the path stored on the file info. Appliance sites get the
        /// GUID id in upper case and other sites in lower case, e.g. Guid.ToString() "ab12…"
        /// becomes "AB12…" for an appliance. customTeCookie, when given, replaces the stored cookie
        /// for this request only.
        /// </summary>
        public void DownloadReport(MaliciousFileInfo mfi, WeldeVel.ThreatEmulation.Infrastructure.Cloud.Misc.ReportType rt, string customTeCookie = null)
        {
            HttpWebRequest httpReq = null;
            string downloadId = null;

            switch(rt)
            {
                case ReportType.Pdf: 
                    downloadId = mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.Appliance ? mfi.PdfReportId.ToString().ToUpper() : mfi.PdfReportId.ToString().ToLower();
                    httpReq = BuildHttpWebRequest(RequestType.Download, downloadId, customTeCookie);
                    WriteReportToFile(httpReq, mfi.PdfReportPath);
                    break;

                case ReportType.Xml:
                    downloadId = mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.Appliance ? mfi.XmlReportId.ToString().ToUpper() : mfi.XmlReportId.ToString().ToLower();
                    httpReq = BuildHttpWebRequest(RequestType.Download, downloadId, customTeCookie);
                    WriteReportToFile(httpReq, mfi.XmlReportPath);
                    break;

                case ReportType.Tar:
                    downloadId = mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.Appliance ? mfi.TarReportId.ToString().ToUpper() : mfi.TarReportId.ToString().ToLower();
                    httpReq = BuildHttpWebRequest(RequestType.Download, downloadId, customTeCookie);
                    WriteReportToFile(httpReq, mfi.TarReportPath);
                    break;

                case ReportType.Summary:
                    // Only the summary report from an appliance is base64-decoded after download.
                    // Other sites and other report types are saved as received.
                    bool decodeBase64 = false;
                    if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.Appliance)
                    {
                        downloadId = mfi.SummaryReportId.ToString().ToUpper();
                        decodeBase64 = true;
                    }
                    else
                    {
                        downloadId = mfi.SummaryReportId.ToString().ToLower();
                    }
                    httpReq = BuildHttpWebRequest(RequestType.Download, downloadId, customTeCookie);
                    WriteReportToFile(httpReq, mfi.SummaryReportPath, decodeBase64);
                    break;

                default:
                    throw new NotImplementedException();
            }            
        }

        /// <summary>
        /// Uploads the file for emulation as a multipart request with the JSON request part and the
        /// file bytes. The counter and time are updated only after the response has been read and
        /// deserialized. If any step throws, they keep their old values.
        /// </summary>
        public void Upload(FileInfo fi, List<string> features)
        {
            fi.InspectedOn = LoadManager.Instance.CurrentInspectionSite;

            //making request get/quota/upload/query
            HttpWebRequest httpReq = BuildHttpWebRequest(RequestType.Upload);
            UploadRequestRoot uploadReqJsonObj = RequestBuilder.BuildUploadRequest(fi, 
                                                                                   features,
                                                                                   _reportTypes,
                                                                                   SettingsProvider.Instance.TePolicy.EmulationEnvironment.EnvironmentList.Image,
                                                                                   SettingsProvider.Instance.StaticPolicy.UseImageIncrimination.Value);
            //make request
            httpReq = WriteRequest(httpReq, uploadReqJsonObj, true, fi);
            
            UploadResponseRoot uploadRespJsonObj = ReadJsonResponse<UploadResponseRoot>(httpReq);

            // A nonzero TimesUploaded later makes ParseTeSectionInRespose mark verdicts as
            // RemoteEmulation rather than RemoteCache.
            fi.TimesUploaded++;

            fi.UploadTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Drops the stored cookie so following requests carry no te_cookie until a response sets a
        /// new one. Clearing it when it is already null does nothing and logs nothing.
        /// </summary>
        public void InvalidateCookie()
        {
            if(_cookie != null)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Removing stored cookie: '{0}'", _cookie);

                _cookie = null;
            }            
        }

        #endregion

        #region private

        /// <summary>
        /// Applies the three parts of a reply in a fixed order: TeX extraction, then AV, then TE.
        /// Each out value starts as NotFound, and ImageStatus ends with whatever the last matching
        /// branch wrote. For example, a TeX product marked Benign stays Benign unless AV or TE
        /// overwrites it.
        /// </summary>
        private void ParseTeResponse(WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Response resp, FileInfo fi, out QueryResultEnum teResult, out QueryResultEnum avResult, out QueryResultEnum texResult)
        {
            teResult = QueryResultEnum.NotFound;
            texResult = QueryResultEnum.NotFound;
            avResult = QueryResultEnum.NotFound;

            if (resp.extraction != null && resp.extraction.tex_product)
            {
                fi.teImageStatus = fi.avImageStatus = fi.ImageStatus = ImageInfo.ImageStatusEnum.Benign;
                fi.VerdictSource = ImageInfo.VerdictSourceEnum.RemoteTeX;
                texResult = QueryResultEnum.TeXProduct;
            }
            
            // AV decides only when TE reported no malicious image, and only with a Found status
            // and positive confidence and severity.
            if (GetMaliciousImagesFromResponse(resp.te).Count == 0 &&
                resp.av != null &&                                          //av is appliccable
                resp.av.status != null &&                                   //av status is ok
                resp.av.status.code == ApiCode.Found &&
                resp.av.malware_info != null &&                             //av provided some names
                resp.av.malware_info.confidence > 0 &&resp.av.malware_info.severity > 0) //file considered malicous by av
            {
                // The AV branch writes through this cast, so it expects the object passed in to be
                // a MaliciousFileInfo.
                MaliciousFileInfo mfi = fi as MaliciousFileInfo;

                mfi.avImageStatus = mfi.ImageStatus = ImageInfo.ImageStatusEnum.Malicious;

                mfi.VerdictSource = ImageInfo.VerdictSourceEnum.RemoteAv;

                // Confidence buckets: 1–2 Low, 3–4 Medium, 5 and above High. Confidence 4, for
                // example, gives Medium. Zero is excluded by the check above.
                if(resp.av.malware_info.confidence <= 2)
                    mfi.VerdictConfidence = VerdictConfidenceEnum.Low;
                else if (resp.av.malware_info.confidence >= 3 && resp.av.malware_info.confidence <= 4)
                    mfi.VerdictConfidence = VerdictConfidenceEnum.Medium;
                else if (resp.av.malware_info.confidence >= 5)
                    mfi.VerdictConfidence = VerdictConfidenceEnum.High;
              
                // Even with an AV verdict, report ids come from the TE images of the same reply.
                ExtractFirstReport(resp.te, mfi);

                avResult = QueryResultEnum.MaliciousByAv;
            }

            teResult = ParseTeSectionInRespose(resp.te, fi);                   
        }

        /// <summary>
        /// Checks run in priority order. Any malicious image gives MaliciousByTe. A combined
        /// verdict of "benign" gives BenignByTe. Found plus "unknown" plus a first image in "error"
        /// gives TeFailureNoRetry. A Pending status gives Pending. Anything else gives NotFound.
        /// </summary>
        internal QueryResultEnum ParseTeSectionInRespose(WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Te te, WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo fi)
        {

            List<WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Image> maliciousImages = GetMaliciousImagesFromResponse(te);

            if (maliciousImages.Count > 0)
            {
                MaliciousFileInfo mfi = fi as MaliciousFileInfo;
                mfi.teImageStatus = mfi.ImageStatus = ImageInfo.ImageStatusEnum.Malicious;
                mfi.VerdictConfidence = te.confidence;
                // Severity is converted by enum name. If te.severity's name is not in
                // LogConvertorSeverity, mfi.Severity keeps its previous value.
                EPNetDAF.LogConvertorSeverity sev; //in essense it is te severity we need
                if (Enum.TryParse(te.severity.ToString(), out sev))
                    mfi.Severity = sev;


                // A file uploaded at least once is taken to have been emulated. Otherwise the
                // verdict is taken to come from the service's cache.
                if (mfi.TimesUploaded > 0)
                    mfi.VerdictSource = ImageInfo.VerdictSourceEnum.RemoteEmulation;
                else
                    mfi.VerdictSource = ImageInfo.VerdictSourceEnum.RemoteCache;

                ExtractFirstReport(te, mfi);

                return QueryResultEnum.MaliciousByTe;
            }
            else if (string.Equals(te.combined_verdict, "benign", StringComparison.InvariantCultureIgnoreCase))
            {
                fi.teImageStatus = fi.ImageStatus = ImageInfo.ImageStatusEnum.Benign;

                if (fi.TimesUploaded > 0)
                    fi.VerdictSource = ImageInfo.VerdictSourceEnum.RemoteEmulation;
                else
                    fi.VerdictSource = ImageInfo.VerdictSourceEnum.RemoteCache;

                return QueryResultEnum.BenignByTe;
            }
            else if (te.status.code == ApiCode.Found &&
                     string.Equals(te.combined_verdict, "unknown", StringComparison.InvariantCultureIgnoreCase) &&
                     te.images != null && te.images.Count >= 1 && string.Equals(te.images[0].status, "error", StringComparison.InvariantCultureIgnoreCase))
            {
                fi.ImageStatus = ImageInfo.ImageStatusEnum.Unknown;

                return QueryResultEnum.TeFailureNoRetry;
            }
            else
            {
                switch (te.status.code)
                {
                    case ApiCode.Pending:
                        return QueryResultEnum.Pending;
                }
            }

            return QueryResultEnum.NotFound;
        }

        /// <summary>
        /// Keeps images whose report verdict is "malicious", ignoring case. Images without a report
        /// are skipped.
        /// </summary>
        private List<WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Image> GetMaliciousImagesFromResponse(WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Te te)
        {
            return te.images.Where(x => (x.report != null && String.Equals(x.report.verdict, "malicious", StringComparison.InvariantCultureIgnoreCase))).ToList();
        }

        /// <summary>
        /// Goes through every image that has a report and copies each non-empty report id into the
        /// file info. A later image overwrites an earlier one's differing id, so the last image
        /// that has a given id wins. Each id string must parse as a GUID, or new Guid throws.
        /// </summary>
        private void ExtractFirstReport(WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response.Te te, MaliciousFileInfo mfi)
        {
            te.images.Where(x => x.report != null).ToList().ForEach(x=> {
                if (!String.IsNullOrEmpty(x.id) && x.report != null && !String.IsNullOrEmpty(x.report.pdf_report))
                {
                    if (mfi.PdfReportId == Guid.Empty ||
                        (mfi.PdfReportId != Guid.Empty && mfi.PdfReportId != new Guid(x.report.pdf_report)))
                    {
                        mfi.PdfReportId = new Guid(x.report.pdf_report);
                    }
                }
                if (!String.IsNullOrEmpty(x.id) && x.report != null && !String.IsNullOrEmpty(x.report.xml_report))
                {
                    if (mfi.XmlReportId == Guid.Empty ||
                        (mfi.XmlReportId != Guid.Empty && mfi.XmlReportId != new Guid(x.report.xml_report)))
                    {
                        mfi.XmlReportId = new Guid(x.report.xml_report);
                    }
                }
                // full_report and tar_report both feed TarReportId. tar_report is checked second,
                // so it wins when an image has both.
                if (!String.IsNullOrEmpty(x.id) && x.report != null && !String.IsNullOrEmpty(x.report.full_report))
                {
                    if (mfi.TarReportId == Guid.Empty ||
                        (mfi.TarReportId != Guid.Empty && mfi.TarReportId != new Guid(x.report.full_report)))
                    {
                        mfi.TarReportId = new Guid(x.report.full_report);
                    }
                }
                if (!String.IsNullOrEmpty(x.id) && x.report != null && !String.IsNullOrEmpty(x.report.tar_report))
                {
                    if (mfi.TarReportId == Guid.Empty ||
                        (mfi.TarReportId != Guid.Empty && mfi.TarReportId != new Guid(x.report.tar_report)))
                    {
                        mfi.TarReportId = new Guid(x.report.tar_report);
                    }
                }
            });


            // The summary id comes from the TE section, not from any image.
            if (!string.IsNullOrEmpty(te.summary_report))
            {
                if (mfi.SummaryReportId == Guid.Empty ||
                        (mfi.SummaryReportId != Guid.Empty && mfi.SummaryReportId != new Guid(te.summary_report)))
                {
                    mfi.SummaryReportId = new Guid(te.summary_report);
                }
            }
        }

        /// <summary>
        /// Query and Upload fall through to Download, so all three use POST. Quota uses GET, and
        /// any other value throws.
        /// </summary>
        private string GetMethodByRequestType(RequestType type)
        {
            switch(type)
            {
                case RequestType.Query:
                case RequestType.Upload:
                    
                case RequestType.Download:
                    return "POST";

                case RequestType.Quota:
                    return "GET";

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Sends the request, stores any te_cookie from Set-Cookie, logs the reply and deserializes
        /// it into T. GetResponse throws WebException for error status codes, which ServeTeRequests
        /// or Upload pass on to their callers.
        /// </summary>
        private T ReadJsonResponse<T>(HttpWebRequest httpReq)
        {
            HttpWebResponse httpResHeader = (HttpWebResponse)httpReq.GetResponse();

            if(httpResHeader.Headers.AllKeys.Contains("Set-Cookie", StringComparer.InvariantCultureIgnoreCase))
            {
                string cookie = _cookieExtractor.Match(httpResHeader.Headers["Set-Cookie"]).Groups[1].Value;

                // No warning on the first cookie, when no earlier value is stored.
                if (cookie != _cookie && _cookie != null)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.WARN, "Cookie changes from '{0}' to '{1}'", _cookie, cookie);
                }

                _cookie = cookie;
            }

            String responseRecieved = null;

            using (Stream s = httpResHeader.GetResponseStream())
            {
                // The JSON is reformatted once. The same string is logged and deserialized.
                responseRecieved = new JsonFormatter().Format(new StreamReader(s).ReadToEnd());
            }

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Got response [cookie: '{0}']: {1}", _cookie, responseRecieved);

            return StringUtilities.DeserializeJson<T>(responseRecieved);
        }

        /// <summary>
        /// Serializes requestObj and writes it as the body. Uploads send it as a multipart request
        /// part followed by a file part with the bytes at fi.BackupPath. Other requests send the
        /// raw JSON. Returns the same request object so callers can pass it to ReadJsonResponse.
        /// </summary>
        private HttpWebRequest WriteRequest(HttpWebRequest httpReq, object requestObj, bool isUploadRequest, FileInfo fi = null)
        {   
             //write request
            string reqData = StringUtilities.SerializeToJson(requestObj, true);

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Writing request. Url: {0}, request: {1}", httpReq.RequestUri, reqData);

            byte[] reqBytes = Encoding.UTF8.GetBytes(reqData);                
            
            string uploadRequestBoundary = null;

            if(isUploadRequest)
            {
                // Boundary is the current tick count in hex, so each upload gets a fresh one.
                uploadRequestBoundary = DateTime.Now.Ticks.ToString("x");
                // Upload requests get no content type in BuildHttpWebRequest. This is where theirs
                // is set, and it must happen before GetRequestStream opens the body.
                httpReq.ContentType = "multipart/form-data; boundary=" + uploadRequestBoundary;
            }

            //writing request
            using (Stream reqStream = httpReq.GetRequestStream())
            {
                if (isUploadRequest)
                {
                    RequestWriteMultipartData("request", "request", uploadRequestBoundary, new MemoryStream(reqBytes), reqStream);

                    // CRLF ends the JSON part. The next part header starts with "--" and the
                    // boundary, so together they form the delimiter between parts.
                    byte[] partSeparatorBytes = Encoding.UTF8.GetBytes("\r\n");
                    reqStream.Write(partSeparatorBytes, 0, partSeparatorBytes.Length);

                    // File bytes come from BackupPath, while the part's filename is fi.Name.
                    using (FileStream fs = new FileStream(fi.BackupPath, FileMode.Open, FileAccess.Read))
                    {
                        RequestWriteMultipartData("file", fi.Name, uploadRequestBoundary, fs, reqStream, fi);
                    }
                        
                    RequestFinalizeMultipartData(reqStream, uploadRequestBoundary);
                }
                else
                {
                    reqStream.Write(reqBytes, 0, reqBytes.Length);
                }                    
            }

            return httpReq;
        }

        /// <summary>
        /// Writes one part header, then copies readFrom into writeTo. For boundary "ff", name
        /// "file" and file "a.doc" the header is --ff, CRLF, Content-Disposition: form-data;
        /// name="file"; filename="a.doc", CRLF CRLF.
        /// </summary>
        private void RequestWriteMultipartData(string name, string fileName, string boundary, Stream readFrom, Stream writeTo, FileInfo fi = null)
        {
            // Doubled braces in the interpolated string collapse to single braces, leaving a
            // String.Format template with placeholders 0 to 3.
            string headerFormatString = $"{{0}}{{1}}\r\nContent-Disposition: form-data; name=\"{{2}}\"; filename=\"{{3}}\"\r\n\r\n";

            string dataPartHeader = String.Format(headerFormatString, _boundaryPreamble, boundary, name, fileName);

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Multipart data header: {0}", dataPartHeader);

            byte[] dataPartHeaderBytes = Encoding.UTF8.GetBytes(dataPartHeader);
            writeTo.Write(dataPartHeaderBytes, 0, dataPartHeaderBytes.Length);

            string readInfo, writeInfo;
            Utilities.ReadStreamWriteStream(readFrom, true, writeTo, false, out readInfo, out writeInfo);
        }

        /// <summary>
        /// For boundary "ff" this writes CRLF, "--ff--", CRLF. It must come after the last part's
        /// data.
        /// </summary>
        private void RequestFinalizeMultipartData(Stream writeTo, string boundary)
        {
            // Closing delimiter: CRLF, "--", boundary, "--", CRLF.
            string dataDelimeter = "\r\n" + _boundaryPreamble + boundary + _boundaryPreamble + "\r\n";

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Finalizing multipart request: {0}", dataDelimeter);

            byte[] dataDelimeterBytes = Encoding.UTF8.GetBytes(dataDelimeter);
            writeTo.Write(dataDelimeterBytes, 0, dataDelimeterBytes.Length);
        }


        /// <summary>
        /// Streams the response body into reportPath, replacing any existing file. When
        /// decodeBase64 is set, it then reads the file as text, decodes it and rewrites it with the
        /// decoded bytes. Text that is not valid base64 throws, and the raw download stays on disk.
        /// </summary>
        private void WriteReportToFile(HttpWebRequest httpReq, string reportPath, bool decodeBase64 = false)
        {
            HttpWebResponse httpResHeader = (HttpWebResponse)httpReq.GetResponse();

            // Prepare path to save
            using (Stream reportStream = httpResHeader.GetResponseStream())
            {
                using (FileStream fs = new FileStream(reportPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    string readInfo, writeInfo;
                    Utilities.ReadStreamWriteStream(reportStream, false, fs, true, out readInfo, out writeInfo);
                }                    
            }

            if(decodeBase64)
            {
                string base64 = System.IO.File.ReadAllText(reportPath);

                byte[] decoded = Convert.FromBase64String(base64);

                System.IO.File.WriteAllBytes(reportPath, decoded);
            }

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.INFO, "Download report to file: {0}", reportPath);
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "Report is downloaded into '{0}'", reportPath);
        }

        /// <summary>
        /// URL is the site's ServerUrlBase followed by the lower-cased request type, so a base
        /// ending in "/" plus Download gives ".../download?id=&lt;id&gt;". Cookie precedence is
        /// custom cookie, then stored cookie, then none. Query gets a JSON content type, and Upload
        /// is sent chunked with its multipart type set later in WriteRequest.
        /// </summary>
        private HttpWebRequest BuildHttpWebRequest(RequestType reqType, string downloadId = null, string customTeCookie = null)
        {
            HttpWebRequest httpReq = null;

            //do not quote the / in the request, this can lead to 404 500 error from some servers, and mainly will break Hawk authentication
            string uri = LoadManager.Instance.CurrentInspectionSite.ServerUrlBase + reqType.ToString().ToLower(); 

            if (RequestType.Download == reqType)
                httpReq = (HttpWebRequest)WebRequest.Create(uri + "?id=" + downloadId);
            else
                httpReq = (HttpWebRequest)WebRequest.Create(uri);

            if (customTeCookie != null)
                httpReq.Headers["Cookie"] = "te_cookie=" + customTeCookie;
            else if (_cookie != null)
                httpReq.Headers["Cookie"] = "te_cookie=" + _cookie;//sent te_cookie before receiving response, where a new cookie will be stored

            httpReq.Method = GetMethodByRequestType(reqType);

            httpReq.UserAgent = Utilities.UserAgent;

            switch(reqType)
            {
                case RequestType.Query: 
                    httpReq.ContentType = ("application/json"); 
                    break;

                case RequestType.Upload:
                    httpReq.SendChunked = true;
                    break;

                case RequestType.Download:                    
                    break;

                case RequestType.Quota:                    
                    break;
            }

            // The Authorization header is added only for GlobalCloud sites.
            if (LoadManager.Instance.CurrentInspectionSite.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.GlobalCloud)
                httpReq.Headers["Authorization"] = LoadManager.Instance.CurrentInspectionSite.Secret;

            httpReq.Proxy = EPNetUtils.Helper.ProxyHelper.GetDefaultUserProxy();

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "Http request built: URI: {0}, METHOD: {1}, CONTENT-TYPE: {2}, HDR: {3}", httpReq.RequestUri, httpReq.Method, httpReq.ContentType, DescribeHeadersForLog(httpReq.Headers));

            return httpReq;
        }

        /// <summary>
        /// Lists headers as "key: value" joined by ", ". The Authorization value is replaced with
        /// "***", while other values, the cookie included, are logged as they are.
        /// </summary>
        private static string DescribeHeadersForLog(WebHeaderCollection headers)
        {
            return string.Join(", ", headers.AllKeys.Select(key => key + ": " + (string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : headers[key])));
        }
        #endregion
    }


    #endregion
}
