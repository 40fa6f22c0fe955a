/*
 * Runs a localhost HTTP endpoint that browser extensions post events to, and turns those posts
 * into engine notifications and telemetry. StartExtensionsConnector sets up the connector in
 * order: it builds the per-browser ping monitors and a fresh GUID, then creates the extension
 * manager, binds a random high port, schedules the proxy-bypass task and pushes the port into the
 * extension policy. Every non-OPTIONS request must carry that GUID in its authorization header.
 * ListenerLoop blocks on incoming requests and hands each one to HandleContext on a pool thread,
 * which checks the header, reads the body and dispatches on the action header. Event handlers
 * parse JSON into file or phishing info objects and queue the engine notification, so the HTTP
 * reply goes out before the engine sees the event. Pings either refresh a per-browser alive
 * timestamp or post telemetry, and also trigger a scan of profile data for an extension the user
 * has switched off.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper.Tasks;
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.NetworkHelpers;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using System.Globalization;
using Microsoft.Win32;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using System.Diagnostics;
using System.Collections.Generic;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;
using File;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    using TelemetryTypes = WeldeVel.ThreatEmulation.Infrastructure.TelemetryTypes;

    /// <summary>
    /// Process-wide singleton. ConfigureCloudLicense, StopExtensionsConnector and
    /// HandleRecievedInfoLogEvent dereference chromeExtension or engine, which only
    /// StartExtensionsConnector sets, so it must have run first.
    /// </summary>
    public class ExtensionsConnector
    {
        /// <summary>
        /// Per-browser alive trackers, rebuilt each time StartExtensionsConnector runs while not
        /// initialized. saveHourlyPingTime stamps Last_ext_ping on them under a lock on the
        /// instance itself.
        /// </summary>
        public WeldeVel.ThreatEmulation.ExtensionsConnector.Entities.ExtensionDeploymentMonitoring isChromeAlive;
        public WeldeVel.ThreatEmulation.ExtensionsConnector.Entities.ExtensionDeploymentMonitoring isIEAlive;
        public WeldeVel.ThreatEmulation.ExtensionsConnector.Entities.ExtensionDeploymentMonitoring isFFAlive;
        /// <summary>
        /// Kept so that StopExtensionsConnector can unschedule it; it stays null until a start
        /// reaches ConfigureForceBypassProxyTask.
        /// </summary>
        private ScheduledTask forceBypassProxyTask = null;

        /// <summary>
        /// Substituted into ping telemetry when the logon user name is null or whitespace, so the
        /// record always carries a non-empty user field.
        /// </summary>
        private const string logonUserNameNotFoundStr = "__user_not_found";
        private System.Type _source = typeof(ExtensionsConnector);
        /// <summary>
        /// Replaced by a new instance on every port try, so the last one is the live listener. It
        /// stays assigned after StopExtensionsConnector aborts it.
        /// </summary>
        private HttpListener listener = null;
        private Infrastructure.IEngine.IEngine engine = null;
        /// <summary>
        /// True only between a successful InitializeListener and StopExtensionsConnector.
        /// ListenerLoop reads it to tell a deliberate stop from an error.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Port passed to chromeExtension.Configure. It stays -1 until the first try, and
        /// afterwards holds the last port tried, even if the tries ran out.
        /// </summary>
        private int listeningPort = -1;
        /// <summary>
        /// A GUID string created on each start; IsAuthorized requires the authorization header to
        /// equal it exactly.
        /// </summary>
        private string authorizationValue = null;
        private bool isDebugMode = false;
        /// <summary>
        /// Counts taken-port failures across tries; it is reset to zero only when a port is bound.
        /// </summary>
        private int numberOfFailedRandomizePortTries = 0;
        private readonly int ERROR_ALREADY_EXISTS = 183;   // If registration of a URI prefix fails because another application has already registered the URI prefix, the error code is ERROR_ALREADY_EXISTS. https://msdn.microsoft.com/en-us/library/windows/desktop/aa364719(v=vs.85).aspx
        /// <summary>
        /// Treated the same as ERROR_ALREADY_EXISTS: the port is counted as taken and another port
        /// is tried.
        /// </summary>
        private readonly int ERROR_SHARING_VIOLATION = 32; // The process cannot access the file because it is being used by another process 
        /// <summary>
        /// Caps the number of taken-port retries. Other listener errors are not counted; they end
        /// the search at once by propagating.
        /// </summary>
        private readonly int MAX_RANDOMIZE_PORT_TRIES = 500; // Reference: https://msdn.microsoft.com/en-us/library/windows/desktop/ms737550(v=vs.85).aspx

        /// <summary>
        /// Created in StartExtensionsConnector from the authorization GUID;
        /// ConfigureExtensionsPolicy hands it the bound port and the debug flag.
        /// </summary>
        private ChromeExtensionManager chromeExtension;
        /// <summary>
        /// Built by the static initializer, so Instance never returns null. Construction only sets
        /// field initializers; all setup happens in StartExtensionsConnector.
        /// </summary>
        private static readonly ExtensionsConnector _instance = new ExtensionsConnector();

        public static ExtensionsConnector Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Delegates to the extension manager, so StartExtensionsConnector must have created
        /// chromeExtension before this is called.
        /// </summary>
        public bool ConfigureCloudLicense(String cloudLicense)
        {
            return chromeExtension.ConfigureCloudLicense(cloudLicense);
        }

        /// <summary>
        /// Returns true only when a policy extension id is set, the listener is up and the
        /// manager's Configure succeeds; exceptions are logged and give false.
        /// </summary>
        public bool ConfigureExtensionsPolicy()
        {
            // Checked first, so with no extension id configured neither the certificate store nor
            // the manager is touched.
            if (SettingsProvider.Instance.TePolicy.BrowserExtension.ChromeExtensionId == null)
            {
                return false;
            }

            // Runs before the listener check, so the policy certificates are installed even when
            // the listener is not up. The list of added thumbprints it returns is not used here.
            InstallCertificates();

            try
            {
                // listener can be non-null yet dead after a failed port search or a stop, so
                // isInitialized is checked as well.
                if ((listener == null) || (isInitialized == false))
                {
                    return false;
                }

                // Installation and configuration extensions
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Configuring Extensions' Policy and Deployment");
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "ConfigureExtensionsPolicy: chromeExtensionID = " + SettingsProvider.Instance.TePolicy.BrowserExtension.ChromeExtensionId);
                // Receives the bound port and the debug flag. StartExtensionsConnector sets
                // isDebugMode before calling here, so the manager sees the current value.
                if (!chromeExtension.Configure(listeningPort, isDebugMode))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e);
                return false;
            }
        }

        /// <summary>
        /// Static, so it works without a started connector; it only wraps the manager's static
        /// DeleteExtensionDeploymentKeys.
        /// </summary>
        public static bool DeleteExtensionDeployment()
        {
            return ChromeExtensionManager.DeleteExtensionDeploymentKeys();
        }

        /// <summary>
        /// Adds the policy's semicolon-separated Base64 certificates to the local machine Root
        /// store. Returns only the thumbprints that this call newly added.
        /// </summary>
        private List<string> InstallCertificates()
        {
            List<string> installedThumbprints = new List<string>();
            string trustedPublicKeys = SettingsProvider.Instance.TePolicy.EmulationEnvironment.TrustedPublicKeys;
            if (string.IsNullOrWhiteSpace(trustedPublicKeys))
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "No certificates to install");
                return installedThumbprints;
            }
            try
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // Each entry is decoded on its own. A bad entry is logged and reported, and the
                // remaining entries are still tried.
                string[] publicKeys = trustedPublicKeys.Split(';');
                foreach (string publicKey in publicKeys)
                {
                    try
                    {
                        X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(publicKey));
                        // Matching by thumbprint makes repeated calls harmless: certificates
                        // already in the store are skipped and left out of the returned list.
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "No need to install the certificate. Already installed.");
                            continue;
                        }
                        store.Add(certificate);
                        installedThumbprints.Add(certificate.Thumbprint);
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Install certificate: {0} {1}", certificate.Thumbprint, certificate.Subject);
                    }
                    catch (Exception e)
                    {
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e);
                        DataAggregator.Instance.ReportException(e, TelemetryTypes.TelemetryStability.ExtensionConnectorException);
                    }
                }
                // Reached only after the store opened. A failure in the constructor or in Open
                // goes to the outer catch, and the method returns an empty list.
                store.Close();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e);
                DataAggregator.Instance.ReportException(e, TelemetryTypes.TelemetryStability.ExtensionConnectorException);
            }

            return installedThumbprints;
        }

        #region Start\Stop
        /// <summary>
        /// Always returns true. Order matters: isInitialized is cleared before Abort, so the
        /// blocked GetContext in ListenerLoop fails into its quiet exit branch instead of counting
        /// an error.
        /// </summary>
        public bool StopExtensionsConnector()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "Going to stop ExtennsionsConnector");

            // Needs chromeExtension, so a stop before any start throws here, before the listener
            // check is reached.
            chromeExtension.StopDeployemntMonitor();
            // The field is not cleared after the task is removed; a later start replaces it with a
            // newly scheduled task.
            if (forceBypassProxyTask != null)
                Scheduler.instance.RemoveTask(forceBypassProxyTask, false);

            if (listener == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Server is not initialize");
                return true;
            }

            isInitialized = false;
            listener.Abort();
            return true;
        }

        /// <summary>
        /// Returns false only when the listener cannot be bound. The result of
        /// ConfigureExtensionsPolicy is ignored, so the connector keeps running when policy setup
        /// fails.
        /// </summary>
        public bool StartExtensionsConnector(Infrastructure.IEngine.IEngine svc, bool isDebugging = false)
        {
            // A live connector keeps its monitors, authorization GUID and Chrome manager: the
            // extension holds that GUID until the policy is configured again.
            if (isInitialized) return true;

            engine = svc;
            // The monitors are created before the listener exists, so saveHourlyPingTime always
            // finds them set once requests arrive.
            isChromeAlive = new ExtensionDeploymentMonitoring((int)BrowserType.CHROME,engine);
            isIEAlive = new ExtensionDeploymentMonitoring((int)BrowserType.IE,engine);
            isFFAlive = new ExtensionDeploymentMonitoring((int)BrowserType.FF,engine);
            // Generate unique authorization value
            authorizationValue = System.Guid.NewGuid().ToString();
            // Load the browser extension manager.
            chromeExtension = new ChromeExtensionManager(authorizationValue);

            // Initilize the connector
            if (!InitializeListener())
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Failed to initilize listener");
                return false;
            }

            // Scheduled only after the listener is bound, so a failed start leaves no proxy task
            // behind.
            ConfigureForceBypassProxyTask();

            this.isDebugMode = isDebugging;
            // Must follow InitializeListener, which sets the isInitialized and listeningPort
            // values that this call checks and passes on.
            ConfigureExtensionsPolicy();

            if (isDebugging) // Debug mode.
            {
                // In debug mode the loop runs on the caller's thread, so this call does not return
                // until the listener stops.
                ListenerLoop(null);
            }
            else // Load the connector.
            {
                // Outside debug mode the loop gets its own pool work item, and the start returns
                // true at once.
                ThreadingUtilities.QueueNonThrowingWorkItem(ListenerLoop, null);
            }

            return true;
        }

        /// <summary>
        /// Returns false when HttpListener is unsupported, when no free port is found, or when
        /// binding throws any other error.
        /// </summary>
        private bool InitializeListener()
        {
            if (false == HttpListener.IsSupported)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Windows XP SP2 or Server 2003 is required");
                return false;
            }

            // Intialize the listener 
            try
            {
                // Randomize listenener port - Start to listen
                if (!RandomizePortAndStartListener())
                {
                    return false;
                }

                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Start to listen on port: {0}", listeningPort);

                // Set only after the listener is listening; ConfigureExtensionsPolicy and
                // ListenerLoop both depend on it.
                isInitialized = true;

                return true;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e);
                DataAggregator.Instance.ReportException(e, TelemetryTypes.TelemetryStability.ExtensionConnectorException);
                return false;
            }
        }

        /// <summary>
        /// Starts now and repeats every 15 minutes. An occurTimes of Int32.MaxValue keeps it
        /// repeating until StopExtensionsConnector removes it.
        /// </summary>
        private void ConfigureForceBypassProxyTask()
        {
            forceBypassProxyTask = new ForceBypassProxyTask();
            forceBypassProxyTask.taskName = "Force Bypass Proxy";
            forceBypassProxyTask.startsAt = DateTime.Now;
            forceBypassProxyTask.occursEach = TimeSpan.FromMinutes(15);
            forceBypassProxyTask.occurTimes = Int32.MaxValue;
            Scheduler.instance.ScheduleTask(forceBypassProxyTask);
        }

        /// <summary>
        /// Tries random ports in the dynamic range until one binds or the taken-port failures reach
        /// MAX_RANDOMIZE_PORT_TRIES.
        /// </summary>
        private bool RandomizePortAndStartListener()
        {
            bool portRegistered = false;
            // One Random for all tries: new ones built close together are seeded alike and would
            // pick the same taken port again.
            Random rnd = new Random();
            // Stops at the first listener that reports IsListening, or when the taken-port
            // failures reach the limit.
            while (!portRegistered && (MAX_RANDOMIZE_PORT_TRIES > numberOfFailedRandomizePortTries))
            {
                try
                {
                    // A fresh listener for each try, so each attempt carries only the one prefix
                    // it adds.
                    listener = new HttpListener();

                    // Random.Next treats its upper bound as exclusive, so ports run from 49152 to
                    // 65534 and 65535 itself is never picked.
                    listeningPort = rnd.Next(49152, 65535);

                    // The prefix names localhost, so only requests addressed to localhost on this
                    // port are matched.
                    listener.Prefixes.Add("http://localhost:" + listeningPort + "/");
                    listener.Start();
                    portRegistered = listener.IsListening;
                }
                catch (HttpListenerException httpListenerException)
                {
                    // Only taken-port errors are retried. Any other HttpListenerException is
                    // rethrown to InitializeListener, which logs it, reports it and returns false.
                    if ((httpListenerException.NativeErrorCode == ERROR_ALREADY_EXISTS) || (httpListenerException.NativeErrorCode == ERROR_SHARING_VIOLATION))
                    {
                        // The specified port number is already registered for the HttpListener.Prefixes.Add method.
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Port number {0} is already registered", listeningPort);
                        numberOfFailedRandomizePortTries++;

                    }
                    else
                    {
                        throw httpListenerException;
                    }
                }
            }

            if (portRegistered)
            {
                // Reset so that the next search starts again from zero failures.
                numberOfFailedRandomizePortTries = 0;
                return true;
            }

            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Failed to randomize not registered port for {0} times", MAX_RANDOMIZE_PORT_TRIES);
            return false;
        }

        // Listen for connection from Extension.
        // This function purpose is to gracefully handle exceptions while waiting for incoming connection.
        private void ListenerLoop(object obj)
        {
            // Counts errors since the last accepted request; each successful GetContext resets it.
            int continuousExceptionOccured = 0;
            while (true)
            {
                try
                {
                    // Blocks until a request arrives. Abort from StopExtensionsConnector makes it
                    // throw.
                    var ctx = listener.GetContext();

                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Connection from Extension accepted!");
                    // Each request is handled on a pool thread so the loop returns to GetContext
                    // at once. As a result, HandleContext runs concurrently for overlapping
                    // requests.
                    ThreadingUtilities.QueueNonThrowingWorkItem(HandleContext, ctx);

                    continuousExceptionOccured = 0;
                }
                catch (Exception e)
                {
                    // While the listener is running, each error is logged and counted and the loop
                    // keeps waiting; five in a row end it. After a stop, isInitialized is false
                    // and the loop ends without reporting.
                    if (isInitialized && listener.IsListening)
                    {
                        continuousExceptionOccured++;

                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e);
                        DataAggregator.Instance.ReportException(e, TelemetryTypes.TelemetryStability.ExtensionConnectorException);

                        if (continuousExceptionOccured >= 5)
                        {
                            CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "At least 5 continuous exceptions. Listener is not listening anymore");
                            break;
                        }
                    }
                    else
                    {
                        CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Listener is not listening anymore");
                        break;
                    }

                }
            }
        }

        /// <summary>
        /// Always closes the response. OPTIONS and handled actions get 200 with Success; a wrong
        /// key gets 401 with no body; an ExtensionsConnectorException gets 400 with its message;
        /// any other error gets 500.
        /// </summary>
        private void HandleContext(Object obj)
        {
            var listenerContext = obj as HttpListenerContext;
            HttpListenerResponse response = null;

            try
            {
                var request = listenerContext.Request;
                response = listenerContext.Response;

                //Allow Cross Origin Resource Sharing (required by Firefox Extension)
                //https://developer.mozilla.org/en-US/docs/Web/HTTP/Access_control_CORS

                if (request.HttpMethod == "OPTIONS")
                {
                    // OPTIONS is answered without the key check, because a CORS preflight does not
                    // carry the custom headers.
                    HandleOptionsMethodPacket(response);
                }
                else
                {
                    // On failure IsAuthorized has already set 401. Returning inside try still runs
                    // finally, which closes the response.
                    if (!IsAuthorized(request, response))
                        return;
                    // The body is read only after the key check, so unauthorized bodies are never
                    // parsed.
                    string inputMessage = this.ReadRequest(request);
                    // A missing action header gives null, which matches no case and ends as a 400
                    // reply.
                    HandleInputAction(request.Headers["action"], inputMessage);
                }
                SendResponse(response, HttpStatusCode.OK, "Success");
            }
            catch (ExtensionsConnectorException e)
            {
                // The message goes back to the caller, while only the inner exception is logged
                // and reported. An exception with no inner exception leaves no log entry.
                SendResponse(response, HttpStatusCode.BadRequest, e.Message);

                if (e.InnerException != null)
                {
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e.InnerException);
                    DataAggregator.Instance.ReportException(e.InnerException, TelemetryTypes.TelemetryStability.ExtensionConnectorException);
                }

            }
            catch (Exception e)
            {
                // Only the status is set, with no body; Close in finally sends it.
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, e);
                DataAggregator.Instance.ReportException(e, TelemetryTypes.TelemetryStability.ExtensionConnectorException);
            }
            finally
            {
                // always close the stream
                response.Close();
            }

        }

        /// <summary>
        /// Builds the preflight reply. It allows POST with the authorization and action headers
        /// from one fixed extension origin, with credentials, and lets the browser cache the answer
        /// for 3600 seconds.
        /// </summary>
        private void HandleOptionsMethodPacket(HttpListenerResponse response)
        {
            response.Headers["Access-Control-Allow-Origin"] = "sandblast://data";
            response.Headers["Access-Control-Allow-Headers"] = "authorization, action";
            response.Headers["Access-Control-Allow-Methods"] = "POST";
            response.Headers["Access-Control-Allow-Credentials"] = "true";
            response.Headers["Access-Control-Max-Age"] = "3600";
        }

        /// <summary>
        /// Plain ordinal string comparison with the GUID; a missing header is null and fails. Sets
        /// 401 on the response but leaves closing it to HandleContext.
        /// </summary>
        private bool IsAuthorized(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["authorization"] != authorizationValue)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.INFO, "Unauthorized connection. Aborting");
                response.StatusCode = (int)HttpStatusCode.Unauthorized;
                return false;
            }

            return true;
        }

        private String ReadRequest(HttpListenerRequest request)
        {
            // Read input stream
            String inputMessage = null;
            // The body is read to the end and both stream and reader are disposed. StreamReader
            // decodes as UTF-8 unless a byte order mark says otherwise, and JsonFormatter reshapes
            // the text before it is logged and parsed.
            using (Stream body = request.InputStream) // here we have data
            {
                using (var reader = new StreamReader(body))
                {
                    inputMessage = (new JsonFormatter()).Format(reader.ReadToEnd());
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "Received from Extension: {0}", inputMessage);
                }
            }
            return inputMessage;
        }

        /// <summary>
        /// Action names match case-sensitively. Test does nothing and so gets a 200 reply; any
        /// unknown action throws and gets a 400.
        /// </summary>
        private void HandleInputAction(String action, String inputMessage)
        {
            switch (action)
            {
                case "Ping":
                    HandlePing(inputMessage);
                    // Runs after HandlePing, so if this scan throws, the ping has already been
                    // recorded and the reply becomes a 500.
                    CheckFirefoxDeployment(); //Check Firefox new user Creation upon Firefox Start
                    break;
                case "TEEvent":
                    HandleReceivedTEEvent(inputMessage);
                    break;
                case "TEXEvent":
                    HandleReceivedTeXEvent(inputMessage);
                    break;
                case "LogEvent":
                    HandleReceivedZeroPhishingEvent(inputMessage);
                    break;
                case "Test":
                    return;
                default:
                    throw new ExtensionsConnectorException("Failed to identify action");
            }
        }

        /// <summary>
        /// Status and content type are set before writing, because the headers go out with the
        /// first body bytes. Disposing the writer closes the output stream.
        /// </summary>
        private void SendResponse(HttpListenerResponse response, HttpStatusCode status, String message = null)
        {
            response.StatusCode = (int)status;
            response.ContentType = "text/plain";

            if (message != null)
            {
                using (var responseWriter = new StreamWriter(response.OutputStream))
                {
                    responseWriter.Write(message);
                }
            }
        }

        /// <summary>
        /// A null engine is only logged, so the caller still gets 200. Any parsing failure,
        /// including a missing field, becomes an ExtensionsConnectorException and a 400 reply.
        /// </summary>
        private void HandleReceivedTEEvent(String inputMessage)
        {
            if (engine == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Engine is not initialize");
            }
            else
            {
                MaliciousFromExtensionFileInfo fileInformation = null;
                try
                {
                    // TEjson, file_type and log_date must be present; a null in any of them throws
                    // here and is wrapped below.
                    TEEventJsonRoot jsonInformation = inputMessage.DeserializeJson<TEEventJsonRoot>();

                    fileInformation = new MaliciousFromExtensionFileInfo();
                    // Every event carries the manager's static EncryptedCloudLicense value.
                    fileInformation.CK = ChromeExtensionManager.EncryptedCloudLicense;
                    fileInformation.Browser = jsonInformation.TEjson.browser;
                    fileInformation.FileUrl = jsonInformation.TEjson.file_url;
                    fileInformation.Name = jsonInformation.TEjson.file_name;
                    fileInformation.Path = jsonInformation.TEjson.file_name; // Path is same as name
                    fileInformation.Sha1 = jsonInformation.TEjson.file_sha1;
                    fileInformation.NaiveExt = jsonInformation.TEjson.file_type.ToLower();
                    fileInformation.UserAgent = jsonInformation.TEjson.userAgent;
                    fileInformation.InspectedOn = LoadManager.Instance.CurrentInspectionSite;
                    CallbackLogManager.Instance.WriteLog(this._source, LogLevel.DEBUG, "jsonInformation.TEjson.is_orig_file_downloaded: {0}", jsonInformation.TEjson.is_orig_file_downloaded);
                    fileInformation.EnforcementActionRequested = FileInfo.EnforcementActionEnum.HandledByExtension;
                    fileInformation.CookieForTeCloud = jsonInformation.TEjson.te_cookie;

                    // A size that does not parse leaves Size at its default.
                    long outInt = -1;
                    if (long.TryParse(jsonInformation.TEjson.file_size, out outInt))
                    {
                        fileInformation.Size = outInt;
                    }

                    // The first 24 characters are parsed as weekday, month name, day, year and
                    // 24-hour time in the local zone, then converted to UTC. Text that does not
                    // fit falls back to the current UTC time, while a log_date shorter than 24
                    // characters throws and ends as a 400.
                    if (DateTime.TryParseExact(jsonInformation.TEjson.log_date.Substring(0, 24), "ddd MMM d yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out fileInformation.EventTime))
                        fileInformation.EventTime = fileInformation.EventTime.ToUniversalTime();
                    else fileInformation.EventTime = DateTime.UtcNow;

                    // Parse malware information in "te" section
                    Emulator.Instance.ParseTeSectionInRespose(jsonInformation.TEjson.te, fileInformation);

                    // Download orig file b64 if file was scanned as malicious and malware action is configured as "Prevent"\"Detect"
                    if (fileInformation.ImageStatus == ImageInfo.ImageStatusEnum.Malicious)
                    {
                        // The indexer throws when VerdictConfidence has no entry in the
                        // dictionary, which also ends as a 400 reply.
                        FileInfo.EnforcementActionEnum enforcementAction = SettingsProvider.Instance.EnforcementActionsDictionary[fileInformation.VerdictConfidence];

                        // Only the Detect and Block actions keep the Base64 file content; other
                        // actions and non-malicious verdicts drop it.
                        if (enforcementAction == FileInfo.EnforcementActionEnum.DetectFile || enforcementAction == FileInfo.EnforcementActionEnum.BlockFile)
                        {
                            fileInformation.file_b64 = jsonInformation.TEjson.file_b64;
                        }
                    }
                }
                catch(Exception e)
                {
                    throw new ExtensionsConnectorException("Failed to parse information from received incident", e);
                }

                // Start notification process
                ThreadingUtilities.QueueNonThrowingWorkItem(NotifyTeEvent, fileInformation);
            }
        }

        /// <summary>
        /// Runs on a pool thread that HandleReceivedTEEvent queues after parsing succeeds, so the
        /// HTTP reply does not wait for the engine. isDebugMode is read when the callback runs.
        /// </summary>
        void NotifyTeEvent(object state)
        {
            MaliciousFromExtensionFileInfo fileInformation = state as MaliciousFromExtensionFileInfo;
            if (fileInformation != null)
            {
                engine.NotifyTeEvent(fileInformation, isDebugMode);
            }
        }

        /// <summary>
        /// Pool-thread callback for LogEvent posts; a null state or a state of another type is
        /// ignored.
        /// </summary>
        void NotifyZeroPhishingEvent(object state)
        {
            ExtractedFromExtensionPhishingInfo fileInformation = state as ExtractedFromExtensionPhishingInfo;
            if (fileInformation != null)
            {
                engine.NotifyZeroPhishingEvent(fileInformation);
            }
        }

        /// <summary>
        /// Follows the same pattern as HandleReceivedTEEvent: a null engine is only logged, parse
        /// errors become a 400 reply, and the notification is queued.
        /// </summary>
        private void HandleReceivedTeXEvent(String inputMessage)
        {
            if (engine == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Engine is not initialize");
            }
            else
            {
                ExtractedFromExtensionFileInfo fileInformation = null;
                try
                {
                    TEXEventJsonRoot jsonInformation = inputMessage.DeserializeJson<TEXEventJsonRoot>();

                    fileInformation = new ExtractedFromExtensionFileInfo();
                    fileInformation.CK = ChromeExtensionManager.EncryptedCloudLicense;
                    fileInformation.Browser = jsonInformation.TEXjson.browser;
                    fileInformation.UserAgent = jsonInformation.TEXjson.userAgent;
                    fileInformation.FileUrl = jsonInformation.TEXjson.file_url;
                    // The tex section is required: reading output_file_name from a missing tex
                    // throws, and the request is answered with 400.
                    fileInformation.OutputFileName = jsonInformation.TEXjson.tex.output_file_name;
                    // The output name has the form X.ext, where X is Base64 of ASCII text; X is
                    // decoded and .ext is kept. The split is at the first dot. With no dot, or on
                    // any decoding error, the received name is kept.
                    if (!String.IsNullOrEmpty(fileInformation.OutputFileName))
                    {
                        try
                        {
                            // takes only name without type ".zip".
                            int dotIndex = fileInformation.OutputFileName.IndexOf('.');
                            if (dotIndex != -1)
                            {
                                var temp = fileInformation.OutputFileName.Substring(0, dotIndex);
                                byte[] data = Convert.FromBase64String(temp);
                                fileInformation.OutputFileName = System.Text.Encoding.ASCII.GetString(data) + fileInformation.OutputFileName.Substring(dotIndex);
                            }
                        }
                        catch { }
                    }

                    fileInformation.Name = jsonInformation.TEXjson.file_name;
                    fileInformation.Path = jsonInformation.TEXjson.file_name; // Path is same as name
                    fileInformation.Sha1 = jsonInformation.TEXjson.file_sha1;
                    fileInformation.NaiveExt = jsonInformation.TEXjson.file_type.ToLower();
                    fileInformation.Method = jsonInformation.TEXjson.tex.method;
                    fileInformation.extract_result = jsonInformation.TEXjson.tex.extract_result;

                    // if no method, this is clean file
                    if (StringHelper.IsNullOrWhiteSpace(fileInformation.Method))
                    {
                        // An empty method means no extraction took place: pdf files get pdf as the
                        // method, and every other file gets clean.
                        fileInformation.Method = fileInformation.NaiveExt == "pdf" ? "pdf" : "clean";
                    }

                    long outLong = -1;
                    if (long.TryParse(jsonInformation.TEXjson.file_size, out outLong))
                    {
                        fileInformation.Size = outLong;
                    }

                    if (DateTime.TryParseExact(jsonInformation.TEXjson.log_date.Substring(0, 24), "ddd MMM d yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out fileInformation.EventTime))
                        fileInformation.EventTime = fileInformation.EventTime.ToUniversalTime();
                    else fileInformation.EventTime = DateTime.UtcNow;

                    // extraction_data is optional; without it, these fields keep their defaults.
                    if (jsonInformation.TEXjson.tex != null && jsonInformation.TEXjson.tex.extraction_data != null)
                    {
                        fileInformation.input_extension = jsonInformation.TEXjson.tex.extraction_data.input_extension;
                        fileInformation.input_real_extension = jsonInformation.TEXjson.tex.extraction_data.input_real_extension;

                        fileInformation.message = jsonInformation.TEXjson.tex.extraction_data.message;
                        fileInformation.orig_file_url = jsonInformation.TEXjson.tex.extraction_data.orig_file_url;
                        fileInformation.output_file_name = jsonInformation.TEXjson.tex.extraction_data.output_file_name;
                        fileInformation.protection_name = jsonInformation.TEXjson.tex.extraction_data.protection_name;
                        fileInformation.protection_type = jsonInformation.TEXjson.tex.extraction_data.protection_type;
                        fileInformation.protocol_version = jsonInformation.TEXjson.tex.extraction_data.protocol_version;
                        
                        int outInt = 0;
                        // A risk value that is not an integer leaves risk at its default.
                        if (int.TryParse(jsonInformation.TEXjson.tex.extraction_data.risk, out outInt))
                            fileInformation.risk = outInt;
                        
                        fileInformation.scrub_activity = jsonInformation.TEXjson.tex.extraction_data.scrub_activity;
                        fileInformation.scrub_method = jsonInformation.TEXjson.tex.extraction_data.scrub_method;
                    }
                }
                catch (Exception e)
                {
                    throw new ExtensionsConnectorException("Failed to parse information from received incident",e);
                }

                // Start notification process
                ThreadingUtilities.QueueNonThrowingWorkItem(NotifyTexEvent, fileInformation);
            }
        }

        /// <summary>
        /// Pool-thread callback for TEXEvent posts; a null state or a state of another type is
        /// ignored.
        /// </summary>
        void NotifyTexEvent(object state)
        {
            ExtractedFromExtensionFileInfo fileInformation = state as ExtractedFromExtensionFileInfo;
            if (fileInformation != null)
            {
                engine.NotifyTexEvent(fileInformation);
            }
        }

         /// <summary>
         /// Both strings must be non-null, otherwise the call does nothing. engine must already
         /// have been set by a start.
         /// </summary>
         public void HandleRecievedInfoLogEvent(String reason, String desctiption)
         {
             if (reason != null && desctiption != null)
             {
                 engine.NotifyInfoLogEvent(reason, desctiption);
             }
         }
        /// <summary>
        /// Maps Logjson to phishing info. UserAgent comes from Client_Name and
        /// violation_description from description, and the same log_date rule as for file events
        /// applies.
        /// </summary>
        private void HandleReceivedZeroPhishingEvent(String inputMessage)
        {
            if (engine == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Engine is not initialize");
            }
            else
            {
                ExtractedFromExtensionPhishingInfo fileInformation = null;
                try
                {
                    ZeroPhishingEventRoot jsonInformation = inputMessage.DeserializeJson<ZeroPhishingEventRoot>();

                    fileInformation = new ExtractedFromExtensionPhishingInfo();
                    fileInformation.CK = ChromeExtensionManager.EncryptedCloudLicense;
                    fileInformation.Browser = jsonInformation.Logjson.browser;
                    fileInformation.Url = jsonInformation.Logjson.url;
                    fileInformation.Full_URL = jsonInformation.Logjson.Full_URL;
                    fileInformation.UserAgent = jsonInformation.Logjson.Client_Name;
                    fileInformation.violation_description = jsonInformation.Logjson.description;
                    fileInformation.Verdict = jsonInformation.Logjson.verdict;
                    fileInformation.Referrer = jsonInformation.Logjson.Referrer;
                    fileInformation.Site_Title = jsonInformation.Logjson.Site_Title;
                    fileInformation.Alleged_Domain = jsonInformation.Logjson.Alleged_Domain;
                    fileInformation.InspectedOn = LoadManager.Instance.CurrentInspectionSite;
                    fileInformation.Action = jsonInformation.Logjson.Action;
                    if (DateTime.TryParseExact(jsonInformation.Logjson.log_date.Substring(0, 24), "ddd MMM d yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out fileInformation.EventTime))
                        fileInformation.EventTime = fileInformation.EventTime.ToUniversalTime();
                    else fileInformation.EventTime = DateTime.UtcNow;
                }
                catch (Exception e)
                {
                    throw new ExtensionsConnectorException("Failed to parse information from received incident", e);
                }

                // Start notification process
                ThreadingUtilities.QueueNonThrowingWorkItem(NotifyZeroPhishingEvent, fileInformation);
            }
        }

        /// <summary>
        /// A null engine returns early, with no telemetry. Otherwise the ping either stamps a
        /// browser monitor or posts ping telemetry, never both.
        /// </summary>
        private void HandlePing(String inputMessage)
        {
            if (engine == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Engine is not initialize");
                return;
            }

           String browser, userAgent;
           String pingMessage = null;
            try
            {
                // Parse input message
                var jsonInformation = inputMessage.DeserializeJson<PingJsonRoot>();
                browser = jsonInformation.Pingjson.browser;
                userAgent = jsonInformation.Pingjson.userAgent;
                
                // check if the optional parameter exsits. it is optional because we want to support old extention versions.
                pingMessage = jsonInformation.Pingjson.pingMessage;

                // This is a static field of ExtensionDeploymentMonitoring, so the latest ping from
                // any browser sets it for all monitors.
                ExtensionDeploymentMonitoring.userAgent = userAgent;
            }

            catch (Exception e)
            {
                throw new ExtensionsConnectorException("Failed to parse information from received ping", e);
            }

            // RSA || FED logons: Check that the user logon name is not empty, else telemetry query will filtered this telemetry
            string userName = EnvironmentHelper.GetLogonUserName();
            if (StringHelper.IsNullOrWhiteSpace(userName)) userName = logonUserNameNotFoundStr;

            // Not telemetry report But ping for alive = new path backward compatible
            if (pingMessage != null && isHourlyPing(pingMessage))
            {
                // A null or unrecognised message takes the telemetry branch instead.
                saveHourlyPingTime(pingMessage);
            }
            
            else
            {
                // Notification process
                DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.ExtensionPingEventRate,
                ChromeExtensionManager.EncryptedCloudLicense,
                String.Empty, // no file name
                userAgent,
                browser,
                userName,
                Environment.MachineName,
                Environment.UserDomainName);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against three fixed strings, each of which
        /// saveHourlyPingTime ties to one monitor.
        /// </summary>
        private bool isHourlyPing(string message)
        {
            return message.Equals("chrome ping") || message.Equals("iexplore ping") || message.Equals("firefox ping");
        }

        /// <summary>
        /// Stamps local time on the matching monitor under a lock on that instance, because pings
        /// arrive on concurrent pool threads. Any other message does nothing.
        /// </summary>
        private void saveHourlyPingTime(string pingMessage)
        {
            switch (pingMessage)
            {
                case "chrome ping":
                    lock (isChromeAlive)
                    {
                        isChromeAlive.Last_ext_ping = DateTime.Now;
                    }
                    break;

                case "iexplore ping":
                    lock (isIEAlive)
                    {
                        isIEAlive.Last_ext_ping = DateTime.Now;
                    }
                    break;
                case "firefox ping":
                    lock (isFFAlive)
                    {
                        isFFAlive.Last_ext_ping = DateTime.Now;
                    }
                    break;
            }
        }

        /// <summary>
        /// Posts telemetry naming the logon user's profiles where the extension is installed but
        /// switched off by the user. It runs on every Ping and returns quietly when the browser is
        /// absent, the extension policy is off, or no profiles ini file exists.
        /// </summary>
        private void CheckFirefoxDeployment()
        {
            if (engine == null)
            {
                CallbackLogManager.Instance.WriteLog(this._source, LogLevel.ERROR, "Engine is not initialize");
                return;
            }

            // The empty name reads the key's default value; null means that the key or the value
            // is absent.
            object fileValue = Registry.GetValue(Utilities.FirefoxFilePath, "", null);
            if (fileValue == null)
            {
                //';Firefox is not installed, nothing to check
                return;
            }

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(fileValue.ToString());
            String user = EnvironmentHelper.GetLogonUserName();

            bool extensionEnabled = false;
            // GetValueOrDefault already gives false for null, so the extension counts as enabled
            // only when the policy flag is true.
            if (SettingsProvider.Instance.TePolicy.BrowserExtension != null)
                extensionEnabled = SettingsProvider.Instance.TePolicy.BrowserExtension.BrowserExtensionsEnabled.GetValueOrDefault() && SettingsProvider.Instance.TePolicy.BrowserExtension.BrowserExtensionsEnabled != null;

            bool extensionDisabled = false;
            // When the map exists, the scan goes ahead only if the disabled key holds exactly
            // false; a missing key counts as disabled. When the map is null, nothing counts as
            // disabled.
            if (SettingsProvider.Instance.BrowserExtensionsAdditionalDataMap != null)
            {
                String strVal = null;
                SettingsProvider.Instance.BrowserExtensionsAdditionalDataMap.TryGetValue("firefox_extension_disabled", out  strVal);
                extensionDisabled = strVal != "false";
            }

            bool checkFirefoxDeployment = extensionEnabled && !extensionDisabled;
            if (!checkFirefoxDeployment)
            {
                //';Sandblast Extension is not enabled, checking will be be skipped
                return;
            }

            // String.Format fills the expanded Utilities.AppData pattern with the logon user name,
            // which gives a per-user path.
            String profilesIni = Path.Combine(String.Format(Environment.ExpandEnvironmentVariables(Utilities.AppData), user), Utilities.FirefoxProfilesIniFile);
            if (!System.IO.File.Exists(profilesIni))
            {
                //';Profiles ini not found - nothing to do
                return;
            }
            
            String[] lines = System.IO.File.ReadAllLines(profilesIni);

            String uuid = null;
            String path = null;
            String version = null;
            Dictionary<String, String> disabledProfiles = new Dictionary<string, string>();
            // A minimal ini scan. Each line starting with [ closes the previous section, whose
            // Name and Path values are then checked together. Substring(5) drops the four-letter
            // key and its = sign.
            for (int i = 0; i < lines.Length; i++)
            {
                String line = lines[i];
                if (line.StartsWith("["))
                {
                    // Add throws on a repeated profile name, and the ping is then answered with
                    // 500.
                    if (!String.IsNullOrEmpty(uuid) && !String.IsNullOrEmpty(path))
                        if (CheckProfile(path, user, out version))
                            disabledProfiles.Add(uuid, version);
                    path = null;
                    uuid = null;
                }
                else if (line.StartsWith("Name"))
                    uuid = line.Substring(5);
                else if (line.StartsWith("Path"))
                    path = line.Substring(5);
            }
            // Flushes the last section, which has no following [ line to close it.
            if (!String.IsNullOrEmpty(uuid) && !String.IsNullOrEmpty(path))
                if (CheckProfile(path, user, out version))
                    disabledProfiles.Add(uuid, version);

            // version holds the out value of the last CheckProfile call. It is replaced by the
            // first non-empty version among the disabled profiles.
            if (disabledProfiles.Count > 0)
            {
                String fileName = string.Format("{0} {1}", fileVersionInfo.ProductName, fileVersionInfo.ProductVersion);
                // The singular or plural template receives the profile names joined by a comma and
                // a space; for example, names A and B become A, B in the second template.
                String message = string.Format(disabledProfiles.Count == 1 ? Utilities.FirefoxExtensionDisabledMessage1 : Utilities.FirefoxExtensionDisabledMessage2, String.Join(", ", disabledProfiles.Keys));
                String firefoxVersion = version;
                foreach (String value in disabledProfiles.Values)
                    if (!String.IsNullOrEmpty(value))
                    {
                        firefoxVersion = value;
                        break;
                    }

                // The slots that ping telemetry uses for user agent, browser and user name carry
                // here the extension version, the browser's product name and version, and the
                // message. The machine and domain slots are empty.
                DataAggregator.Instance.PostTelemetry(TelemetryTypes.TelemetryInformation.FirefoxDisableProfileUpdate,
                 ChromeExtensionManager.EncryptedCloudLicense,
                 String.Empty, // no file name
                firefoxVersion,
                fileName,
                message,
                 String.Empty,
                 String.Empty);
            }  
        }

        /// <summary>
        /// Returns true only when the extension entry is inactive and also marked user-disabled.
        /// The older extension id is tried first and the newer one second. extensionVersion gets the
        /// extension version when one is found; otherwise it stays null.
        /// </summary>
        public bool CheckProfile(String path, String user, out String extensionVersion)
        {
            // A rooted Path from the ini file is used as is. A relative one is resolved under the
            // directory that holds the profiles ini file in the user's AppData.
            extensionVersion = null;
            if (Path.IsPathRooted(path))
                path = Path.Combine(path, Utilities.FirefoxProfileExtensionsFileName);
            else
                path = Path.Combine(String.Format(Environment.ExpandEnvironmentVariables(Utilities.AppData), user), Path.GetDirectoryName(Utilities.FirefoxProfilesIniFile), path, Utilities.FirefoxProfileExtensionsFileName);
            if (!System.IO.File.Exists(path))
            {
                //';No profile extensions file
                return false;
            }

            var contents = System.IO.File.ReadAllText(path);

            //" search for extension in user profile
            String match = String.Format(Utilities.FirefoxProfileExtensionsFileId, Utilities.FirefoxSandblastExtensionOld);
            int idx1, idx2, idx3, idx4, idx5;
            // Both markers are searched from just past the id. The text after the active marker
            // must start with FalseValue, and the text after the user-disabled marker must start
            // with TrueValue.
            if ((idx1 = contents.IndexOf(match)) != -1)
            {
                if ((idx2 = contents.IndexOf(Utilities.FirefoxProfileExtensionsFileActive, idx1 + match.Length)) != -1)
                {
                    if ((idx3 = contents.IndexOf(Utilities.FirefoxProfileExtensionsFileUserDisabled, idx1 + match.Length)) != -1)
                    {
                        //' check if enabled, but disabled by user
                        if ((contents.Substring(idx2 + Utilities.FirefoxProfileExtensionsFileActive.Length, Utilities.FalseValue.Length) == Utilities.FalseValue &&
                              contents.Substring(idx3 + Utilities.FirefoxProfileExtensionsFileUserDisabled.Length, Utilities.TrueValue.Length) == Utilities.TrueValue))
                        {
                            // Skips the version marker and one more character, then takes the
                            // version up to the next double quote. The profile is reported as
                            // disabled even when no version is found.
                            if ((idx4 = contents.IndexOf(Utilities.FirefoxProfileExtensionsFileVersion, idx1 + match.Length)) != -1)
                            {
                                //'extract version
                                idx4 += Utilities.FirefoxProfileExtensionsFileVersion.Length + 1;
                                if ((idx5 = contents.IndexOf('\"', idx4)) != -1)
                                    extensionVersion = contents.Substring(idx4, idx5 - idx4);
                            }
                            return true;
                        }
                    }
                }
            }

            // Repeats the same test for the newer extension id. It is reached only when the older
            // id is absent or not in the inactive, user-disabled state.
            match = String.Format(Utilities.FirefoxProfileExtensionsFileId, Utilities.FirefoxSandblastExtensionNew);
            if ((idx1 = contents.IndexOf(match)) != -1)
            {
                if ((idx2 = contents.IndexOf(Utilities.FirefoxProfileExtensionsFileActive, idx1 + match.Length)) != -1)
                {
                    if ((idx3 = contents.IndexOf(Utilities.FirefoxProfileExtensionsFileUserDisabled, idx1 + match.Length)) != -1)
                    {
                        //' check if enabled, but disabled by user
                        if ((contents.Substring(idx2 + Utilities.FirefoxProfileExtensionsFileActive.Length, Utilities.FalseValue.Length) == Utilities.FalseValue &&
                              contents.Substring(idx3 + Utilities.FirefoxProfileExtensionsFileUserDisabled.Length, Utilities.TrueValue.Length) == Utilities.TrueValue))
                        {
                            if ((idx4 = contents.IndexOf(Utilities.FirefoxProfileExtensionsFileVersion, idx1 + match.Length)) != -1)
                            {
                                //'extract version
                                idx4 += Utilities.FirefoxProfileExtensionsFileVersion.Length + 1;
                                if ((idx5 = contents.IndexOf('\"', idx4)) != -1)
                                    extensionVersion = contents.Substring(idx4, idx5 - idx4);
                            }

                            return true;
                        }
                    }
                }
            }

            // Neither id is found in the inactive, user-disabled state.
            return false;
        }
        #endregion

        //A scheduled task that resets this machine proxy settings to local addresses bypass
        private class ForceBypassProxyTask : ScheduledTask
        {
            /// <summary>
            /// The scheduler calls this every 15 minutes. The using block applies the override
            /// under the impersonated identity and ends the impersonation even if AddOverrideProxy
            /// throws.
            /// </summary>
            public override void Run(object state)
            {
                using (ImpersonatorHelper.Impersonate())
                {
                    ProxyHelper.AddOverrideProxy(ProxyHelper.LocalAddresses);
                }
            }
        }

        /// <summary>
        /// Signals a bad request: HandleContext sends its message back with 400 and logs only the
        /// inner exception.
        /// </summary>
        public class ExtensionsConnectorException : ApplicationException
        {
            public ExtensionsConnectorException(String message, Exception e)
                : base(message, e)
            { }

            public ExtensionsConnectorException(String message)
                : base(message)
            { }
        }

    }
}
