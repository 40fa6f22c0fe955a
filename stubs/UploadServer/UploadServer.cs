// Stand-in for the SBA and ZA upload servers that 018_DataCollection sends its zips to. Listens on
// 127.0.0.1 at the ports of SBAURI and ZAURI in the given DCInternalPolicy.xml, keeps the "file"
// part of each multipart POST as FOLDER/SBA/<file name> or FOLDER/ZA/<file name> and answers 200.
// ZA first answers 401 with a Basic challenge and then takes any Basic credentials.
// Usage: UploadServer.exe DCInternalPolicy.xml FOLDER (until Ctrl+C).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace UploadServer
{
    public class UploadServer
    {
        private readonly HttpListener[] _listeners;
        private readonly string _folder;

        public UploadServer(string internalPolicyPath, string folder)
        {
            _folder = folder;
            XElement policy = XElement.Load(internalPolicyPath);
            _listeners = new[] { "SBAURI", "ZAURI" }.Select(name =>
            {
                var uri = new Uri(policy.Elements().First(e => e.Name.LocalName == name).Value);
                if (!IPAddress.IsLoopback(IPAddress.Parse(uri.Host)))
                {
                    throw new ArgumentException(name + " must name 127.0.0.1: " + uri);
                }
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + uri.Port + "/");
                return listener;
            }).ToArray();
        }

        public void Start()
        {
            for (int i = 0; i < _listeners.Length; i++)
            {
                HttpListener listener = _listeners[i];
                string server = i == 0 ? "SBA" : "ZA";
                listener.Start();
                new Thread(() => Serve(listener, server)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            foreach (HttpListener listener in _listeners)
            {
                listener.Close();
            }
        }

        private void Serve(HttpListener listener, string server)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    context.Response.StatusCode = Handle(context.Request, context.Response, server);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private int Handle(HttpListenerRequest request, HttpListenerResponse response, string server)
        {
            if (server == "ZA" && !(request.Headers["Authorization"] ?? "").StartsWith("Basic "))
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"upload\"");
                return 401;
            }
            if (request.HttpMethod != "POST" || request.ContentType == null || !request.ContentType.StartsWith("multipart/form-data"))
            {
                return 400;
            }
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            // Latin-1 keeps one char per byte, so indexes in the text are indexes in the body.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            string boundary = "--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            int offset = 0;
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int partAt = offset;
                offset += part.Length + boundary.Length;
                int headersEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headersEnd < 0 || !part.Substring(0, headersEnd).Contains("name=\"file\""))
                {
                    continue;
                }
                string headers = part.Substring(0, headersEnd);
                int nameAt = headers.IndexOf("filename=\"", StringComparison.Ordinal) + "filename=\"".Length;
                string fileName = Path.GetFileName(headers.Substring(nameAt, headers.IndexOf('"', nameAt) - nameAt));
                int start = partAt + headersEnd + 4;
                int length = part.Length - headersEnd - 4 - 2; // the part ends with CRLF
                string dir = Path.Combine(_folder, server);
                Directory.CreateDirectory(dir);
                // Written aside and then moved, so that a reader of the folder sees whole files only.
                string path = Path.Combine(dir, fileName);
                File.WriteAllBytes(path + ".part", body.Skip(start).Take(length).ToArray());
                File.Delete(path);
                File.Move(path + ".part", path);
                Console.WriteLine("{0}: received {1} ({2} bytes)", server, fileName, length);
                return 200;
            }
            return 400;
        }

        public static void Main(string[] args)
        {
            var server = new UploadServer(args[0], args[1]);
            server.Start();
            Console.WriteLine("Upload servers listening; files go to {0}", Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
