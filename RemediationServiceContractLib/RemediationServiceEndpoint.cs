using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// Where the service host listens and its clients connect. Mono's WCF has no duplex channel
    /// over named pipes, so there the same contract goes over net.tcp on 127.0.0.1 at the port in
    /// the appSetting "RemediationServicePort" (8741 when unset).
    /// </summary>
    public static class RemediationServiceEndpoint
    {
        public static readonly bool NamedPipes = Type.GetType("Mono.Runtime") == null;

        public static Uri Address
        {
            get
            {
                if (NamedPipes)
                {
                    return new Uri("net.pipe://localhost/RemediationService");
                }
                return new Uri("net.tcp://127.0.0.1:" + (ConfigurationManager.AppSettings["RemediationServicePort"] ?? "8741") + "/RemediationService");
            }
        }

        /// <summary>
        /// A maximum receive timeout keeps an idle client's session open; streamed files may be
        /// up to 64 MiB.
        /// </summary>
        public static Binding CreateBinding()
        {
            if (NamedPipes)
            {
                return new NetNamedPipeBinding() { ReceiveTimeout = TimeSpan.MaxValue, MaxReceivedMessageSize = 67108864 };
            }
            // Mono's transaction flow element leaves a TransactionScope open on the thread that opens
            // a client channel; no transaction flows here, so it is left out.
            var binding = new CustomBinding(new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 67108864 }) { ReceiveTimeout = TimeSpan.MaxValue };
            binding.Elements.Remove<TransactionFlowBindingElement>();
            return binding;
        }
    }
}
