// Stand-in for the Cumulus licence cloud (activation, access tokens, licences, client events),
// which can't be had here: an HTTP server on 127.0.0.1 that holds no key, account or device, so
// it refuses every call, in the cloud's reply format. It never makes a licence valid.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CumulusServer
{
    public class CumulusServer : IDisposable
    {
        /// <summary>
        /// The port that ARStatus's App.config names.
        /// </summary>
        public const int DefaultPort = 47801;

        private const string InvalidLogin = "{\"status\":{\"status\":\"ERROR\",\"status_description\":\"Invalid User Login details\"}}";
        private const string AuthFailed = "{\"status\":{\"status\":\"AUTH_FAILED\",\"status_description\":\"No such account\"}}";

        private readonly HttpListener _listener = new HttpListener();

        public CumulusServer(int port)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; } // stopped

                using (var request = new StreamReader(context.Request.InputStream)) request.ReadToEnd();
                string reply = Refusal(context.Request.Url.AbsolutePath);
                if (reply == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] body = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// No key activates, so activation fails as a bad login; no account exists, so token,
        /// licence and event calls fail authentication. Null for a path the cloud does not serve.
        /// </summary>
        private static string Refusal(string path)
        {
            switch (path)
            {
                case "/activate.php":
                    return InvalidLogin;
                case "/v1/getAccessToken.php":
                case "/v1/renewAccessToken.php":
                case "/api/v1/getLicense.htm":
                case "/api/v1/postclientevent.htm":
                    return AuthFailed;
                default:
                    return null;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// CumulusServer.exe [port]: serves until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            using (new CumulusServer(port))
            {
                Console.WriteLine("Cumulus stand-in on 127.0.0.1:{0}: refuses every call.", port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
