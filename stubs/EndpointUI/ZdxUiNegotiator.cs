// Stand-in for EPNetUtils.EndpointUI.ZdxUiNegotiator, through which a part talks to the endpoint's
// tray UI program (absent here): each call becomes one line (time, client, function, JSON of the
// payload) in the file named by appSettings "EndpointUI.LogFile", by default endpointui.log beside
// the program.
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace EPNetUtils.EndpointUI
{
    public class ZdxUiNegotiator
    {
        public enum NegotiationResult { Success, Failure }

        public enum OperationResult { SyncSuccess, AsyncSuccess, Failure, Success = SyncSuccess }

        private static readonly object _lock = new object();
        private string _client;

        public static string LogFile
        {
            get
            {
                return ConfigurationManager.AppSettings["EndpointUI.LogFile"]
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpointui.log");
            }
        }

        public NegotiationResult InitializeNegotiation(string client)
        {
            _client = client;
            Write("InitializeNegotiation", null);
            return NegotiationResult.Success;
        }

        public OperationResult PerformZdxCall(string function, object payload, bool async)
        {
            if (_client == null)
            {
                return OperationResult.Failure;
            }
            Write(function, payload);
            return async ? OperationResult.AsyncSuccess : OperationResult.SyncSuccess;
        }

        /// <summary>
        /// The tray program that would send these messages is absent: the subscription is recorded.
        /// </summary>
        public void SubscribeToTrayMessages<T>(string message, Action<T> handler)
        {
            Write("SubscribeToTrayMessages", message);
        }

        public OperationResult PerformZdxAdvise(object state)
        {
            return PerformZdxCall("Advise", state, false);
        }

        public void DestroyConnections()
        {
            Write("DestroyConnections", null);
            _client = null;
        }

        private void Write(string function, object payload)
        {
            string line = string.Format("{0:o}\t{1}\t{2}\t{3}", DateTime.UtcNow, _client, function, JsonConvert.SerializeObject(payload));
            lock (_lock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
