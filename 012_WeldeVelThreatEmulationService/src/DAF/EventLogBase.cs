/*
 * Defines reflection-driven log records: a header holding product, event id, name, description and
 * severity, plus subclass properties tagged with EventLogAttribute that become the ordered field
 * values sent to the log server. SendDataToLogServer and ToString both gather the tagged
 * properties again at call time, so subclasses only declare properties and set them before
 * sending. TPLogBase fills policy name, version and install value from current settings at
 * construction. TPFilesLogBase appends file identity fields at orders 9 to 14.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    using System;
    using System.Linq;
    using System.Reflection;
    using EPNetDAF;
    using EPNetUtils.Helper;
    using Helper = EPNetUtils.Helper.Log.CallbackLogManager;

    public class EventLogBase
    {
        /// <summary>
        /// Header is settable after construction; its values are read only when the record is sent
        /// or printed.
        /// </summary>
        public LogHeader Header { get; set; }

        public EventLogBase(string productName, int eventId, string eventName, string description = "", LogConvertorSeverity severity = LogConvertorSeverity.LCS_LOW)
        {
            Header = new LogHeader(productName, eventId, eventName, description, severity);
        }

        /// <summary>
        /// Passed to the callback logger, so debug entries are attributed to EventLogBase even when
        /// a subclass sends.
        /// </summary>
        private Type _source = typeof(EventLogBase);

        /// <summary>
        /// This method will take all the PropertyInfo on type and check if contain the EventLogAttribute and return sort with EventLogAttribute.order.
        /// </summary>
        /// <returns> Return enumerable PropertyInfo sort by EventLogAttribute.order.</returns>
        private IOrderedEnumerable<PropertyInfo> GetPropertiesByOrder()
        {
            // GetType() gives the runtime type, so properties declared on derived classes are
            // included. OrderBy is stable, so properties sharing an Order keep the sequence
            // GetProperties returns, and reflection does not guarantee that sequence.
            return GetType().GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(EventLogAttribute))).OrderBy(prop => ((EventLogAttribute)(prop.GetCustomAttributes(typeof(EventLogAttribute), false)).First()).Order);
        }

        /// <summary>
        /// This method will send the data to the log server (Use DAF)
        /// </summary>
        public void SendDataToLogServer()
        {
            // Values are passed by position in Order sequence and the list holds only tagged
            // properties, so gaps in numbering leave no empty slots. Each value goes through
            // ToSafeString.
            bool daf_output = DAFWrapper.Instance.DAFBridge.SendDataToLogServer(Header.EventId,
                                                                                Header.EventName,
                                                                                Header.Severity,
                                                                                Header.ProductName,
                                                                                Header.ProductDescription,
                                                                                GetPropertiesByOrder().Select(prop => prop.GetValue(this).ToSafeString()));

            // The send result reaches only the debug log, as Success or Fail; the caller gets no
            // return value for it.
            Helper.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG, "Send log parameters: {0} DAF Output: {1}", ToString(), daf_output ? "Success" : "Fail");
        }

        public override string ToString()
        {
            // Unlike the send path, values here go straight into string.Format, so a null property
            // prints as empty text.
            return Header.ToString() + ", " + string.Join(", ", GetPropertiesByOrder().Select(prop => string.Format("{0}: {1}", prop.Name, prop.GetValue(this))));
        }       
    }

    public class TPLogBase : EventLogBase
    {
        public TPLogBase(string productName, int eventId, string eventName, string description, LogConvertorSeverity severity) : base(productName, eventId, eventName, description, severity)
        {
            // Policy details are read from the settings provider here, so the record reflects the
            // policy active when it was created, not when it is sent.
            PolicyName = Infrastructure.Configuration.SettingsProvider.Instance.TePolicy.UepmPolicyInfo.PolicyName;
            PolicyVersion = Infrastructure.Configuration.SettingsProvider.Instance.TePolicy.UepmPolicyInfo.PolicyVersion;
            // InstalledOn is parsed as a whole number and divided by 1000 with integer division,
            // e.g. 12345 becomes 12. Int64.Parse throws if the text is not numeric, which makes
            // the constructor fail.
            PolicyDate = Int64.Parse(Infrastructure.Configuration.SettingsProvider.Instance.TePolicy.UepmPolicyInfo.InstalledOn) / 1000;
        }

        [EventLog(1)]
        public string ConfidenceLevel { get; set; }

        [EventLog(2)]
        public string Action { get; set; }

        [EventLog(3)]
        public string ProtectionName { get; set; }

        [EventLog(4)]
        public string ProtectionType { get; set; }

        [EventLog(5)]
        public string MalwareAction { get; set; }

        [EventLog(6)]
        public string PolicyName { get; set; }

        [EventLog(7)]
        public long PolicyDate { get; set; }

        [EventLog(8)]
        public int PolicyVersion { get; set; }        
    }
}

namespace TESvc.DAF
{
    using WeldeVel.ThreatEmulation.Service.DAF;
    using EPNetDAF;

    /// <summary>
    /// Adds file hash, name, size and type fields at orders 9 to 14, so subclasses start their own
    /// fields at 15.
    /// </summary>
    public class TPFilesLogBase : TPLogBase
    {
        public TPFilesLogBase(string productName, int eventId, string eventName, string description, LogConvertorSeverity severity) : base(productName, eventId, eventName, description, severity)
        {
        }

        [EventLog(9)]
        public string FileSha1 { get; set; }

        [EventLog(10)]
        public string FileSha256 { get; set; }

        [EventLog(11)]
        public string FileMD5 { get; set; }

        [EventLog(12)]
        public string FileName { get; set; }

        [EventLog(13)]
        public string FileSize { get; set; }

        [EventLog(14)]
        public string FileType { get; set; }
    }
}
