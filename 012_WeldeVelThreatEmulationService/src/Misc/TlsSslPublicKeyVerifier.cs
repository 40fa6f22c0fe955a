/*
 * Sets the process-wide server certificate check on ServicePointManager according to a trust mode:
 * the default check, accept everything, or accept only chains that contain one of a configured set
 * of certificates. Configure parses a semicolon-separated base64 list into X509Certificate2
 * objects and stores them in _trustedCertificates. The installed callback reads that list on each
 * TLS handshake. The single instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.Service.Misc
{
    class TlsSslPublicKeyVerifier
    {
        private static readonly TlsSslPublicKeyVerifier _instance = new TlsSslPublicKeyVerifier();

        private Type _source = typeof (TlsSslPublicKeyVerifier);

        public static TlsSslPublicKeyVerifier Instance
        {
            get { return _instance; }
        }

        private TlsSslPublicKeyVerifier()
        {
        }

        /// <summary>
        /// Accepts every server certificate whatever the policy errors, including a missing
        /// certificate or a host name mismatch.
        /// </summary>
        private bool TrustAllValidationCallBack(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Replaces the process-wide callback, so the chosen mode applies to every later connection
        /// that uses ServicePointManager. trustedCerts is read only in the list mode.
        /// </summary>
        public void Configure(TrustMode mode, string trustedCerts = null)
        {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG, "Configuring trust mode: '{0}'", mode);

            if (mode == TrustMode.TrustNone)
            {
                // A null callback leaves the framework's own chain and name checks in effect.
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
            else if (mode == TrustMode.TrustAll)
            {
                ServicePointManager.ServerCertificateValidationCallback = TrustAllValidationCallBack;
            }
            else
            {
                // The list is replaced before parsing, so entries from an earlier call are
                // dropped; with a null or empty string the method returns here with an empty list
                // and without touching the current callback.
                _trustedCertificates = new List<X509Certificate2>();
                if (string.IsNullOrEmpty(trustedCerts)) return;
                var certs = StringUtilities.RemoveSpecialCharacters(trustedCerts, StringUtilities.RemAllSpecialChars);
                var splited = certs.Split(';');
                foreach (var cert in splited)
                    _trustedCertificates.Add(new X509Certificate2(Convert.FromBase64String(cert)));

                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG,  "Tls verifier parsed '{0}' trusted certificates", _trustedCertificates.Count);
            }
        }

        List<X509Certificate2> _trustedCertificates;
        private bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A chain that validated normally is accepted without consulting the list.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) ||
                _trustedCertificates == null)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG, "Certificate was not provided or no trusted certificates found");
                return false;
            }

            // A name mismatch is rejected even when the chain holds a trusted certificate, so the
            // list only relaxes chain errors.
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                return false;

            // Accepts if any chain element, leaf or issuer, matches a configured certificate by
            // thumbprint; e.g. a server certificate signed by a private root whose certificate is
            // in the list passes despite RemoteCertificateChainErrors.
            foreach (var cert in _trustedCertificates)
            {
                foreach (var element in chain.ChainElements)
                {
                    if (element.Certificate.Thumbprint == cert.Thumbprint)
                        return true;
                }
            }

            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG, "Certificate was provided but no match was found");
            return false;
        }

        public enum TrustMode
        {
            TrustAll,
            TrustNone,
            TrustByRootCaCertificateList
        }
    }
}
