using System.Collections.Generic;
using WeldeVel.ThreatEmulation.Infrastructure.File;

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Response
{
    /// <summary>
    /// The state of a lookup: codes travel by name.
    /// </summary>
    public enum ApiCode
    {
        Found,
        NotFound,
        Pending,
        Error
    }

    public class Status
    {
        public ApiCode code;
        public string label;
    }

    /// <summary>
    /// Ids of the reports of one emulation image.
    /// </summary>
    public class Report
    {
        public string verdict;
        public string pdf_report;
        public string xml_report;
        public string full_report;
        public string tar_report;
    }

    public class Image
    {
        public string id;
        public string status;
        public Report report;
    }

    public class Te
    {
        public List<Image> images = new List<Image>();
        public string combined_verdict;
        public Status status;
        public VerdictConfidenceEnum confidence;
        public string severity;
        public string summary_report;
    }

    /// <summary>
    /// What threat extraction made of a file: the method, the cleaned file and its details.
    /// </summary>
    public class Tex
    {
        public string extract_result;
        public string method;
        public string output_file_name;
        public ExtractionData extraction_data;
    }

    public class ExtractionData
    {
        public string input_extension;
        public string input_real_extension;
        public string message;
        public string orig_file_url;
        public string output_file_name;
        public string protection_name;
        public string protection_type;
        public string protocol_version;
        public string risk;
        public string scrub_activity;
        public string scrub_method;
    }

    public class MalwareInfo
    {
        public int confidence;
        public int severity;
    }

    public class Av
    {
        public Status status;
        public MalwareInfo malware_info;
    }

    public class Extraction
    {
        public bool tex_product;
    }

    /// <summary>
    /// The cloud's answer about one file.
    /// </summary>
    public class Response
    {
        public string sha1;
        public Te te;
        public Av av;
        public Extraction extraction;
    }

    public class QueryResponseRoot
    {
        public List<Response> response;
    }

    public class UploadResponseRoot
    {
        public Response response;
    }
}
