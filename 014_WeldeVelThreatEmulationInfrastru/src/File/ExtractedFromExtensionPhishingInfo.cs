/*
 * Describes a phishing event that carries URL, page-title, verdict and browser fields on top of
 * the base FileInfo record. The Verdict text is mapped once into a ZeroPhishingEventType and
 * cached, and that type selects the name GetProtectionName returns.
 */
namespace File
{
    using System.IO;
    using System.Runtime.Serialization;
    
    [DataContract]
    public class ExtractedFromExtensionPhishingInfo : WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo
    {
        public string CK
        {
            get;
            set;
        }

        public string Browser
        {
            get;
            set;
        }

        public string LogId
        {
            get;
            set;
        }

        public System.DateTime EventTime;

        public string UserAgent
        {
            get;
            set;
        }

        public string violation_description
        {
            get;
            set;
        }

        public string Verdict
        {
            get;
            set;
        }

        public string Url
        {
            get;
            set;
        }

        public string Full_URL
        {
            get;
            set;
        }

        public string Referrer
        {
            get;
            set;
        }

        public string Site_Title
        {
            get;
            set;
        }

        public string Alleged_Domain
        {
            get;
            set;
        }

        public string Action
        {
            get;
            set;
        }

        /// <summary>
        /// A null pType means the verdict has not been mapped yet. After the first read of
        /// PhishingType, later changes to Verdict no longer affect it.
        /// </summary>
        private ZeroPhishingEventType? pType = null;
        public ZeroPhishingEventType PhishingType
        {
            get
            {
                if (pType.HasValue) return pType.Value;
                // A null Verdict is replaced with the empty string before ToLower is called, so
                // reading PhishingType can write to Verdict.
                if (Verdict == null) Verdict = string.Empty;
                // The match ignores case, so "Password Reuse" maps to PasswordReuse. Any other
                // text, including the empty string, maps to Phishing.
                switch (Verdict.ToLower())
                {
                    case "phishing":
                    case "possible false positive":
                        pType = ZeroPhishingEventType.Phishing;
                        break;
                    case "password reuse":
                        pType = ZeroPhishingEventType.PasswordReuse;
                        break;
                    default:
                        pType = ZeroPhishingEventType.Phishing;
                        break;
                }
                return pType.Value;
            }
        }

        public override string GetProtectionName
        {
            get {
                string res = null;
                // PhishingType only yields Phishing or PasswordReuse, so one of the two cases
                // always sets res.
                switch (PhishingType)
                {
                    case ZeroPhishingEventType.Phishing:
                        res = "gen.ba.phishing";
                        break;
                    case ZeroPhishingEventType.PasswordReuse:
                        res = "gen.ba.pwd-leak";
                        break;
                }
                return res;
            }
        }
    }

}
