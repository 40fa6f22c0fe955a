/*
 * One backup process entry, identified by md5, fileName, originalFileName and signer attributes.
 * Each setter lowercases its input and ignores null or empty values. Values compared against these
 * fields must be lowercase, and a missing attribute leaves the empty default.
 */
using System;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName="Process", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class Process
    {
        private string _md5;
        [XmlAttribute(AttributeName = "md5")]
        public string Md5 { get { return _md5; } 
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    // For example, "AB12" is stored as "ab12", so a match against an uppercase
                    // hash must lowercase the hash first.
                    _md5 = value.ToLower();
                }
            }
        }

        private string _path;
        /// <summary>
        /// Path binds to the fileName attribute, not to an attribute named path.
        /// </summary>
        [XmlAttribute(AttributeName = "fileName")]
        public string Path { get { return _path; } 
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _path = value.ToLower();
                }
            }
        }

        private string _originalFileName;
        [XmlAttribute(AttributeName = "originalFileName")]
        public string OriginalFileName { get { return _originalFileName; } 
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _originalFileName = value.ToLower();
                }
            }
        }

        private string _signer;
        [XmlAttribute(AttributeName = "signer")]
        public string Signer { get { return _signer; } 
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _signer = value.ToLower();
                }
            }
        }

        /// <summary>
        /// The fields are set directly because the setters skip String.Empty; the property
        /// assignments that follow change nothing.
        /// </summary>
        public Process()
        {
            _md5 = String.Empty;
            _path = String.Empty;
            _originalFileName = String.Empty;
            _signer = String.Empty;

            Md5 = String.Empty;
            Path = String.Empty;
            OriginalFileName = String.Empty;
            Signer = String.Empty;
        }
    }
}
