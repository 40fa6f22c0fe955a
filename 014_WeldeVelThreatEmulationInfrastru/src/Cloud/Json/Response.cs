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
