/*
 * A WebClient subclass that posts one file to a URL supplied by its subclass and reports success
 * from the HTTP status. WebUploadFile first calls Init, which runs DynamicComfiguration to set URL
 * and reads the assembly path and debug flag. Only then does UploadFile trigger the GetWebRequest
 * and GetWebResponse overrides, which use those fields to attach a client certificate and record
 * the status code.
 */
using DataCollection.Const;
using DataCollection.Helper;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DataCollection.Entities.ServersTypes
{
    [DesignerCategory("Code")]
    public abstract class ServerTypeBase : WebClient
    {
        static Type _source = typeof(ServerTypeBase);
        private System.Uri _proxy;

        private bool _debugMode;
        private string _assemblyPath;

        public string URL = string.Empty;
        public string UserAgent = string.Empty;
        public CONTENT_TYPE ContentType = CONTENT_TYPE.None;

        abstract public void DynamicComfiguration();

        public string UserName {get; set;}
        public string Password { get; set; }
        public int Timeout { get; set; }
        public string CartificatePath { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }

        /// <summary>
        /// Returns true only for 200 OK, so a code such as 201 returns false. Exceptions from
        /// UploadFile, including WebException for 4xx/5xx responses, are logged and return false.
        /// Headers are added on every call; TaskBase.Upload creates a fresh instance per server.
        /// </summary>
        public bool WebUploadFile(string filePath)
        {
            try
            {
                Init();
                CallbackLogManager.Instance.InfoFormat(_source,"Try to upload file: {0} to: {1}", filePath, URL);
                this.Encoding = Encoding.UTF8;
                this.Credentials = new NetworkCredential(UserName, Password);
                this.Headers.Add("user-agent", UserAgent);
                this.Proxy = _proxy == null ? null : new WebProxy(_proxy);
                if (ContentType != CONTENT_TYPE.None)
                {
                    this.Headers.Add("Content-Type", EnumsHelper.FromContentTypeEnumToStr(ContentType));
                }

                this.UploadFile(URL, filePath);
                CallbackLogManager.Instance.InfoFormat(_source,"Upload to: {0} finish with error code: {1}, description: {2}", this.GetType().ToString(), StatusCode, StatusDescription);
                return StatusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during upload to{0} file: {1}, exception: {2}", this.GetType().ToString(), filePath, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds. When CartificatePath is set, that embedded
        /// resource is read as text from the assembly located in Init, parsed as a certificate and
        /// attached as the client certificate.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            request.Timeout = Timeout;

            if (!string.IsNullOrEmpty(CartificatePath))
            {
                string certToString = EmbeddedResourceHelper.GetResourceString(_assemblyPath, CartificatePath);
                var cert = new X509Certificate(Encoding.ASCII.GetBytes(certToString));

                request.ClientCertificates.Add(new X509Certificate(cert));

                if (_debugMode)
                {
                    request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((_, __, ___, ____) => true);
                }
            }

            return request;
        }

        /// <summary>
        /// Records the status code and description so WebUploadFile can judge success after
        /// UploadFile returns.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);

            HttpWebResponse httpResponse = response as HttpWebResponse;
            this.StatusCode = httpResponse.StatusCode;
            this.StatusDescription = httpResponse.StatusDescription;

            return response;
        }

        private void Init()
        {
            DynamicComfiguration();

            var proxyUri = ProxyHelper.GetProxyUri(new Uri(URL));
            // The password is logged only as "****" or as empty.
            CallbackLogManager.Instance.ErrorFormat(_source, "Init necessary info for upload, UserName: {0}, Password: {1}, Proxy: {2}", UserName, string.IsNullOrEmpty(Password) ? string.Empty : "****", proxyUri == null ? "ProxyNone" : proxyUri.AbsoluteUri);

            // Both fields must be set before UploadFile runs, because GetWebRequest reads them.
            _assemblyPath = AssemblyHelper.GetCallingAssemblyPath();
            _debugMode = RegistrysHelper.IsDebugMdoe();
        }
    }
}
