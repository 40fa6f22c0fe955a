/*
 * Translates configuration and service values into the program's enums and into MIME strings. Each
 * string converter lowercases its input and compares it with fixed literals. Matching therefore
 * ignores case but not spacing or punctuation, and a null argument throws NullReferenceException
 * from ToLower. Unmatched input does not throw; it falls back to a catch-all member such as None
 * or Unkwon, or to null for content types.
 */
using System;
using DataCollection.Const;

namespace DataCollection.Helper
{
    public class EnumsHelper
    {
        public static EventType FromStringToEventTypeEnum(string eventType)
        {
            // Example: EFRReportGeneration lowercases to efrreportgeneration and maps to
            // EFRreportGeneration; any other text yields Unkwon.
            switch(eventType.ToLower())
            {
                case "efrreportgeneration":
                    return EventType.EFRreportGeneration;
                case "antexdumpgeneration":
                    return EventType.AntexDumpGeneration;
                default:
                    return EventType.Unkwon;
            }
        }

        public static ConfigType FromStringToConfigTypeEnum(string configType)
        {
            // Only a bare file name can match, so a value that includes a directory, such as
            // config\dcpolicy.xml, gives None.
            switch (configType.ToLower())
            {
                case "dcpolicy.xml":
                    return ConfigType.Policy;
                case "dcinternalpolicy.xml":
                    return ConfigType.InternalPolicy;
                default:
                    return ConfigType.None;
            }
        }
        
        public static Reputation FromStringToReputationEnum(string reputationType)
        {
            // Six names map one-to-one. Unrecognised text gives None, which is a different member
            // from the Unknown reputation.
            switch (reputationType.ToLower())
            {
                case "malicious":
                    return Reputation.Malicious;
                case "suspicious":
                    return Reputation.Suspicious;
                case "trusted":
                    return Reputation.Trusted;
                case "unknown":
                    return Reputation.Unknown;
                case "unavailable":
                    return Reputation.Unavailable;
                case "uncalculated":
                    return Reputation.Uncalculated;
                default:
                    return Reputation.None;
            }
        }

        public static Reputation FromReputationServiceEnumToReputationEnum(ReputationProvider.Entities.TC.Enum.FileClassification rsEnum)
        {
            // Collapses the service's finer classes: Unknown and Unclassified both become Unknown,
            // and both suspicious risk levels become Suspicious. Any other value gives None.
            switch (rsEnum)
            {
                case ReputationProvider.Entities.TC.Enum.FileClassification.Malicious:
                    return Reputation.Malicious;
                case ReputationProvider.Entities.TC.Enum.FileClassification.Trusted:
                    return Reputation.Trusted;
                case ReputationProvider.Entities.TC.Enum.FileClassification.Unknown:
                case ReputationProvider.Entities.TC.Enum.FileClassification.Unclassified:
                    return Reputation.Unknown;
                case ReputationProvider.Entities.TC.Enum.FileClassification.SuspiciousLowRisk:
                case ReputationProvider.Entities.TC.Enum.FileClassification.SuspiciousHighRisk:
                    return Reputation.Suspicious;
                default:
                    return Reputation.None;
            }
        }
       
        public static TriggerType FromStringToTriggerTypeEnum(string triggerTypeType)
        {
            // Each product string must match in full after lowercasing, single spaces and hyphens
            // included. An extra space or a missing word gives None.
            switch (triggerTypeType.ToLower())
            {
                case "weldevel sandblast agent anti-bot":
                    return TriggerType.AB;
                case "weldevel endpoint anti-malware":
                    return TriggerType.AM;
                case "weldevel endpoint url filtering":
                    return TriggerType.URLF;


                case "weldevel gateway anti-malware":
                    return TriggerType.GWAM;
                case "weldevel gateway anti-bot":
                    return TriggerType.GWAB;
                case "weldevel gateway threat emulation":
                    return TriggerType.GWTE;
                case "weldevel gateway url filtering":
                    return TriggerType.GWURLF;
                case "weldevel gateway data loss prevention":
                    return TriggerType.GWDLP;
                
                case "weldevel push operation":
                    return TriggerType.PushOperation;

                case "weldevel forensics api":
                    return TriggerType.ForensicsApi;
                case "weldevel sandblast agent threat emulation":
                    return TriggerType.TE;
                case "weldevel sandblast agent anti-exploit":
                    return TriggerType.ANTEX;
                case "weldevel sandblast anti-ransomware":
                    return TriggerType.AR;

                default:
                    return TriggerType.None;
            }
        }

        public static string FromContentTypeEnumToStr(CONTENT_TYPE c)
        {
            // Unlisted content types return null rather than a default MIME type, so callers must
            // handle null before using the result.
            switch (c)
            {
                case CONTENT_TYPE.eCT_BINARY:
                    return "application/octet-stream";
                case CONTENT_TYPE.eCT_JSON:
                    return "application/json";
                case CONTENT_TYPE.eCT_WINDOWS_ICON:
                    return "image/vnd.microsoft.icon";
                case CONTENT_TYPE.eCT_WWW_FORM:
                    return "application/x-www-form-urlencoded";
                case CONTENT_TYPE.eCT_XML:
                    return "application/xml";
                default:
                    return null;
            }
        }
       
        public static DestServer FromStringToDestServerTypeEnum(string destServerType)
        {
            // Matches sba and za in any case. Any other text, including text with surrounding
            // spaces, gives None.
            switch (destServerType.ToLower())
            {
                case "sba":
                    return DestServer.SBA;
                case "za":
                    return DestServer.ZA;
                default:
                    return DestServer.None;
            }
        }

        public static TaskType FromStringToTaskTypeEnum(string taskType)
        {
            // Matches scheduled and onevent in any case; any other text gives None.
            switch (taskType.ToLower())
            {
                case "scheduled":
                    return TaskType.Scheduled;
                case "onevent":
                    return TaskType.OnEvent;
                default:
                    return TaskType.None;
            }
        }
    }
}
