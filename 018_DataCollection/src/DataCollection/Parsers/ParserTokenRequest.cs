/*
 * Plain classes whose public field names match the JSON keys of forensic report files: a list of
 * remediated files, an overview of the trigger and machine, and a protection name. JsonsHelper
 * fills them, as JsonHelperTest shows. Every string field starts empty, so a key the deserializer
 * never sets reads as an empty string.
 */
using DataCollection.Const;
using System.Collections.Generic;
using System.Xml.Serialization;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;

namespace DataCollection.Parsers
{
    public class RemediationJson
    {
        public List<remediationFiles> remediationFiles { get; set; }
    }
    public class remediationFiles
    {
        public string res = string.Empty;
        public string src = string.Empty;
        public string file_path = string.Empty;
        public string md5 = string.Empty; 
        public string reputation = string.Empty;
        public string remediation = string.Empty;
    }

    public class OverviewJson
    {
        public string trigger = string.Empty;
        public string trigger_app = string.Empty;
        public string user_name = string.Empty;
        public string machine_name = string.Empty;
        public string domain_name = string.Empty;
    }

    public class DcJson
    {
        public string protection_name = string.Empty;
    }
}
