/*
 * Describes a file event that carries browser, URL and extraction fields on top of the base
 * FileInfo record. It overrides GetProtectionName so that an explicit protection_name is used when
 * one is set, and a name built from the file type is used otherwise.
 */
namespace WeldeVel.ThreatEmulation.Infrastructure.File
{
    using System.IO;
    using System.Runtime.Serialization;
    
    [DataContract]
    public class ExtractedFromExtensionFileInfo : WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo
    {
        public string CK
        {
            get;
            set;
        }

        public string OutputFileName
        {
            get;
            set;
        }

        public string Method
        {
            get;
            set;
        }

        public string Browser
        {
            get;
            set;
        }

        /// <summary>
        /// EventTime is a public field, not a property. It holds DateTime.MinValue until it is
        /// assigned.
        /// </summary>
        public System.DateTime EventTime;

        public string UserAgent
        {
            get;
            set;
        }

        public string FileUrl
        {
            get;
            set;
        }

        public string extract_result
        {
            get;
            set;
        }

        public string input_extension
        {
            get;
            set;
        }

        public string input_real_extension
        {
            get;
            set;
        }

        public string message
        {
            get;
            set;
        }

        public string orig_file_url
        {
            get;
            set;
        }

        /// <summary>
        /// output_file_name is stored apart from OutputFileName, so setting one leaves the other
        /// unchanged.
        /// </summary>
        public string output_file_name
        {
            get;
            set;
        }

        public string protection_name
        {
            get;
            set;
        }

        public string protection_type
        {
            get;
            set;
        }

        public string protocol_version
        {
            get;
            set;
        }

        public int risk
        {
            get;
            set;
        }

        public string scrub_activity
        {
            get;
            set;
        }

        public string scrub_method
        {
            get;
            set;
        }

        public override string GetProtectionName
        {
            get {
                // The base GetFileType returns StrongExt, or NaiveExt when StrongExt is empty. For
                // example, with protection_name empty and StrongExt "pdf", the result is
                // "gen.ba.tex.pdf".
                return string.IsNullOrEmpty(protection_name) ?
                    string.Format("gen.ba.tex.{0}", GetFileType) :
                    protection_name;
            }
        }
    }

}
