using System.Collections.Generic;
using System.Linq;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud.Json.Request
{
    /// <summary>
    /// What the cloud is asked about one file.
    /// </summary>
    public class Request
    {
        public string sha1;
        public string md5;
        public string file_name;
        public string file_type;
        public List<string> features;
        public TeRequest te;
    }

    /// <summary>
    /// The emulation part of a request: the reports wanted and the images to emulate on.
    /// </summary>
    public class TeRequest
    {
        public List<string> reports;
        public List<string> images;
        public bool image_incrimination;
    }

    public class QueryRequestRoot
    {
        public List<Request> request;
    }

    public class UploadRequestRoot
    {
        public Request request;
    }

    public static class RequestBuilder
    {
        public static QueryRequestRoot BuildQueryRequest(List<Request> requests)
        {
            return new QueryRequestRoot { request = requests };
        }

        public static Request BuildTeRequest(FileInfo fi, List<string> features, List<string> reports, List<string> images, bool imageIncrimination)
        {
            return new Request
            {
                sha1 = fi.Sha1,
                md5 = fi.Md5,
                file_name = fi.Name,
                file_type = fi.GetFileType,
                features = features,
                te = new TeRequest { reports = reports, images = images == null ? null : images.ToList(), image_incrimination = imageIncrimination }
            };
        }

        public static UploadRequestRoot BuildUploadRequest(FileInfo fi, List<string> features, List<string> reports, List<string> images, bool imageIncrimination)
        {
            return new UploadRequestRoot { request = BuildTeRequest(fi, features, reports, images, imageIncrimination) };
        }
    }
}
