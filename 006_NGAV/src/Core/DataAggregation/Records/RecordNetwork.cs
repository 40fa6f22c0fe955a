/*
 * Holds one network event for a process. The constructor lowercases every text input, turns the
 * numeric ports and response status code into strings, maps the integer action through HelperEnum
 * to an HttpAction, and tags the record as Network. ToString prints all fields, while
 * ToStringStatistics omits PidCreationTime and ResponseStatusCode.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Const;
using NGAV.Helpers;
using NGAV.Logging;
using System;

namespace NGAV.Core.DataAggregation.Records
{
    public class RecordNetwork : RecordBase
    {
        private static Type _source = typeof(RecordNetwork);

        public string Url { get; set; }

        public string Referer { get; set; }

        public string UserAgent { get; set; }

        public string SrcIP { get; set; }

        /// <summary>
        /// SrcPort and DestPort are plain fields rather than properties; they hold the decimal text
        /// of the uint port, so 443 is stored as "443".
        /// </summary>
        public string SrcPort;

        public string DestIP { get; set; }

        public string DestPort;

        public string ResponseStatusCode { get; set; }

        public string IsListen { get; set; }

        public HttpAction Action { get; set; }

        #region CTor...

        public RecordNetwork(int pid, long creationTime, long opTime, int action, string url, uint responseStatusCode, string referer, string userAgent,
            string srcIP, uint srcPort, string destIP, uint destPort, string isListen) : base(pid, creationTime, opTime)
        {
            // Each string argument is lowercased, so a null url, referer, user agent, address or
            // isListen value throws NullReferenceException.
            this.Url = url.ToLower();
            this.Referer = referer.ToLower();
            this.UserAgent = userAgent.ToLower();
            this.SrcIP = srcIP.ToLower();
            // ToLower on the decimal text of a number changes nothing; its only effect is that
            // every stored string goes through the same step.
            this.SrcPort = srcPort.ToString().ToLower();
            this.DestIP = destIP.ToLower();
            this.DestPort = destPort.ToString().ToLower();
            this.ResponseStatusCode = responseStatusCode.ToString().ToLower();
            // The action arrives as an int and is stored only as the HttpAction that
            // HelperEnum.FromHttpActionToEnum yields for it.
            this.Action = HelperEnum.FromHttpActionToEnum(action);
            this.IsListen = isListen.ToLower();
            this.RecordType = DataType.Network;
        }

        #endregion CTor...

        public override string ToString()
        {
            return string.Format(@"
                Record Type: {0}
                PidCreationTime: {1}
                Url: {2}
                Referer: {3}
                UserAgent: {4}
                SrcIP: {5}
                DestIP: {6}
                SrcPort: {7}
                DestPort: {8}
                ResponseStatusCode: {9}
                Action: {10},
                IsListen: {11}",
                this.RecordType.ToString(), this.PidCreationTime, this.Url, this.Referer, this.UserAgent, this.SrcIP, this.DestIP, this.SrcPort, this.DestPort,
                this.ResponseStatusCode, this.Action.ToString(), this.IsListen);
        }
        protected override string ToStringStatistics()
        {
            return string.Format(@"
                Record Type: {0}
                Url: {1}
                Referer: {2}
                UserAgent: {3}
                SrcIP: {4}
                DestIP: {5}
                SrcPort: {6}
                DestPort: {7}
                Action: {8},
                IsListen: {9}",
                this.RecordType.ToString(), this.Url, this.Referer, this.UserAgent, this.SrcIP, this.DestIP, this.SrcPort, this.DestPort, this.Action.ToString(),
                this.IsListen);
        }
    }
}
