using System;
using Newtonsoft.Json;

namespace EPNetUtils.Entities
{
    /// <summary>
    /// An exception and a comment, written as one JSON object for telemetry.
    /// </summary>
    public class JException
    {
        public string Comment { get; private set; }
        public string Type { get; private set; }
        public string Message { get; private set; }
        public string StackTrace { get; private set; }

        public JException(Exception exception, string comment)
        {
            Comment = comment;
            Type = exception?.GetType().FullName;
            Message = exception?.Message;
            StackTrace = exception?.StackTrace;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
