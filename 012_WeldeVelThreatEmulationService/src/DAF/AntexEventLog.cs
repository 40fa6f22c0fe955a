/*
 * Builds an Anti-Exploit event record on the file log base, adding an incident GUID and free-form
 * additional info that follow the fourteen inherited policy and file fields when the record is
 * sent.
 */
namespace WeldeVel.ThreatEmulation.Service.DAF
{
    public class AntexEventLog : TESvc.DAF.TPFilesLogBase
    {
        private string _incidentGuid;
        private string _addtionalInfo;

        public AntexEventLog(EPNetDAF.LogConvertorSeverity severity, string desctiption)
            : base("Anti-Exploit", 902110, "Antex Event", desctiption, severity)
        {

        }

        /// <summary>
        /// Order 15 places this right after the inherited FileType field, which has order 14.
        /// </summary>
        [EventLog(15)]
        public string IncidentGUID
        {
            get
            {
                return _incidentGuid;
            }

            set
            {
                _incidentGuid = value;
            }
        }

        [EventLog(16)]
        public string AdditionalInfo
        {
            get
            {
                return _addtionalInfo;
            }

            set
            {
                _addtionalInfo = value;
            }
        }
    }
}
