/*
 * Converts raw values from events, metadata files and configuration into the program's enum
 * values, plus registry root names in both directions. Each mapper is a standalone switch or
 * comparison chain with a fallback, usually an Unknown member, for anything it does not recognize.
 * Callers therefore get a value instead of an exception for unexpected input. Most string mappers
 * lower-case their argument first and so ignore case, but a null argument makes that ToLower call
 * throw. FromLogLevelToString is the only string mapper that checks for null, and
 * FromShortStringToKeyRoot and FromStringToFileMagicType compare exactly.
 */
using System;
using NGAV.Const;
using NGAV.Logging;

namespace NGAV.Helpers
{
    public class HelperEnum
    {
        /// <summary>
        /// Only the listed members pass through; any other integer returns Unknown, so unnamed enum
        /// values never reach callers.
        /// </summary>
        public static Const.HttpAction FromHttpActionToEnum(int type)
        {
            switch (type)
            {
                case (int)Const.HttpAction.Get:
                    return Const.HttpAction.Get;
                case (int)Const.HttpAction.Head:
                    return Const.HttpAction.Head;
                case (int)Const.HttpAction.Post:
                    return Const.HttpAction.Post;
                case (int)Const.HttpAction.Put:
                    return Const.HttpAction.Put;
                case (int)Const.HttpAction.Delete:
                    return Const.HttpAction.Delete;
                case (int)Const.HttpAction.Connect:
                    return Const.HttpAction.Connect;
                case (int)Const.HttpAction.Options:
                    return Const.HttpAction.Options;
                case (int)Const.HttpAction.Trace:
                    return Const.HttpAction.Trace;
                case (int)Const.HttpAction.Intranparent:
                    return Const.HttpAction.Intranparent;
                default:
                    return Const.HttpAction.Unknown;
            }
        }

        public static Const.ProcessOp FromProcessOpToEnum(int type)
        {
            switch (type)
            {
                // Only the raw codes 17 and 18 are recognized; every other code, including zero,
                // maps to Unknown.
                case 17:
                    return Const.ProcessOp.Started;
                case 18:
                    return Const.ProcessOp.Stopped;
                default:
                    return Const.ProcessOp.Unknown;
            }
            
        }

        public static Const.TriggerFromBackup FromExternalTriggerToEnum(int type)
        {
            // The input is a bit set. When both flags are present, DummyPotFilesModified is
            // checked first and wins, and a value with neither flag gives Unknown.
            if ((type & (int)Const.TriggerFromBackup.DummyPotFilesModified) != 0)
            {
                return Const.TriggerFromBackup.DummyPotFilesModified;
            }
            else if ((type & (int)Const.TriggerFromBackup.MBRDetection) != 0)
            {
                return Const.TriggerFromBackup.MBRDetection;
            }
            
            return Const.TriggerFromBackup.Unknown;            
        }

        public static Const.DetectionSeverity FromDetectionSaverityMetadataToEnum(double type)
        {
            // Scores split at exactly 3: 2.9 is Low, 3.0 Medium, 3.5 High. Only NaN fails all
            // three tests and reaches Unknown.
            if (type < 3)
            {
                return Const.DetectionSeverity.Low;
            }
            if (type == 3) 
            {
                return Const.DetectionSeverity.Medium;
            }
            if (type > 3)
            {
                return Const.DetectionSeverity.High;
            }
            return Const.DetectionSeverity.Unknown;
        }

        public static EnforcementType FromEnforcementActionPolicyToEnum(string type)
        {
            switch (type.ToLower())
            {
                // Policy words are compared after lower-casing, so "Prevent" and "PREVENT" both
                // give Prevent; anything else, including an empty string, gives Unknown.
                case "detect":
                    return EnforcementType.Detect;
                case "prevent":
                    return EnforcementType.Prevent;
                case "silent":
                    return EnforcementType.Silent;
                case "ignore":
                    return EnforcementType.Ignore;
                default:
                    return EnforcementType.Unknown;
            }
        }

        public static DetectionConfidence FromDetectionConfidenceToEnum(string type)
        {
            switch (type.ToLower())
            {
                case "low":
                    return DetectionConfidence.Low;
                case "medium":
                    return DetectionConfidence.Medium;
                case "high":
                    return DetectionConfidence.High;
                default:
                    return DetectionConfidence.Unknown;
            }
        }

        public static ProcessTypes FromProcessTypesToEnum(string type)
        {
            switch (type.ToLower())
            {
                // Only "root" and "child" are known; other process types, including an empty
                // string, give Unknown.
                case "root":
                    return ProcessTypes.Root;
                case "child":
                    return ProcessTypes.Child;
                default:
                    return ProcessTypes.Unknown;
            }
        }
        
        public static ComponentType FromComponentTypeToEnum(string type)
        {
            switch (type.ToLower())
            {
                // The five protection names that FromProtectionTypeToEnum keeps apart all fold
                // into BehavioralGuard here, and only "shared" maps to Yara.
                case "general":
                case "goal":
                case "classifier":
                case "telemetryreport":
                case "paranoia":
                    return ComponentType.BehavioralGuard;
                case "shared":
                    return ComponentType.Yara;
                default:
                    return ComponentType.Unknown;
            }
        }

        public static IndicatorLogic FromIndicatorLogicToEnum(string indicatorLogic)
        {
            switch (indicatorLogic.ToLower())
            {
                // An empty logic value gets the same result as "relatedtorule".
                case "":
                case "relatedtorule":
                    return IndicatorLogic.RelatedToSpecificRule;
                case "notrelatedtorule":
                    return IndicatorLogic.NotRelatedToSpecificRule;
                default:
                    return IndicatorLogic.Unknown;
            }
        }

        public static DataType FromDataTypeToEnum(string type)
        {
            // A type name without a case here comes back as Unknown, which
            // HelperJson.DeserializeIndicator rejects with InvalidDataException.
            var temp = type.ToLower();
            switch (temp)
            {
                case "file":
                    return DataType.File;
                case "network":
                    return DataType.Network;
                case "process":
                    return DataType.Process;
                case "registry":
                    return DataType.Registry;
                case "script":
                    return DataType.Script;
                case "external":
                    return DataType.External;
                default:
                    return DataType.Unknown;
            }
        }

        public static ProtectionTypeEx FromProtectionTypeToEnum(string type)
        {
            // Each name keeps its own member here instead of being grouped.
            switch (type.ToLower())
            {
                case "general":
                    return ProtectionTypeEx.General;
                case "goal":
                    return ProtectionTypeEx.Goal;
                case "classifier":
                    return ProtectionTypeEx.Classifier;
                case "paranoia":
                    return ProtectionTypeEx.Paranoia;
                case "shared":
                    return ProtectionTypeEx.Shared;
                case "telemetryreport":
                    return ProtectionTypeEx.TelemetryReport;
                default:
                    return ProtectionTypeEx.Unknown;
            }
        }

        public static LogLevel FromLogLevelToString(string type)
        {
            // Null or empty gives Info, the same as any unrecognized word.
            if (string.IsNullOrEmpty(type))
            {
                return LogLevel.Info;
            }

            switch (type.ToLower())
            {
                case "error":
                case "e":
                    return LogLevel.Error;
                case "warning":
                case "w":
                    return LogLevel.Warn;
                // "verbose" maps to Info, not Trace; only "debug" or "d" gives Trace.
                case "info":
                case "verbose":
                case "i":
                case "v":
                    return LogLevel.Info;
                case "debug":
                case "d":
                    return LogLevel.Trace;
                case "all":
                case "a":
                    return LogLevel.All;
                default:
                    return LogLevel.Info;
            }
        }

        public static string FromKeyRootToString(int type)
        {
            switch (type)
            {
                // Returns the root name in lower case, e.g. HKEY_LOCAL_MACHINE gives
                // "hkey_local_machine"; an unmatched number gives "hkey_efr_unknown".
                case (int)KeyRoot.HKEY_CLASSES_ROOT:
                    return "HKEY_CLASSES_ROOT".ToLower();
                case (int)KeyRoot.HKEY_CURRENT_USER:
                    return "HKEY_CURRENT_USER".ToLower();
                case (int)KeyRoot.HKEY_LOCAL_MACHINE:
                    return "HKEY_LOCAL_MACHINE".ToLower();
                case (int)KeyRoot.HKEY_USERS:
                    return "HKEY_USERS".ToLower();
                case (int)KeyRoot.HKEY_PERFORMANCE_DATA:
                    return "HKEY_PERFORMANCE_DATA".ToLower();
                case (int)KeyRoot.HKEY_CURRENT_CONFIG:
                    return "HKEY_CURRENT_CONFIG".ToLower();
                case (int)KeyRoot.HKEY_DYN_DATA:
                    return "HKEY_DYN_DATA".ToLower();
                case (int)KeyRoot.HKEY_CURRENT_USER_LOCAL_SETTINGS:
                    return "HKEY_CURRENT_USER_LOCAL_SETTINGS".ToLower();
                case (int)KeyRoot.HKEY_EFR_A:
                    return "HKEY_EFR_A".ToLower();
                default:
                    return "HKEY_EFR_UNKNOWN".ToLower();
            }  
        }

        public static int FromShortStringToKeyRoot(string shortString)
        {
            // Matching is exact and case-sensitive. The five common roots are accepted only by
            // abbreviation ("HKLM", not "hklm" or "HKEY_LOCAL_MACHINE"), the rest only by full
            // name, and everything else gives HKEY_EFR_UNKNOWN.
            switch (shortString)
            {
                case "HKCR":
                    return (int)KeyRoot.HKEY_CLASSES_ROOT;
                case "HKCU":
                    return (int)KeyRoot.HKEY_CURRENT_USER;
                case "HKLM":
                    return (int)KeyRoot.HKEY_LOCAL_MACHINE;
                case "HKU":
                    return (int)KeyRoot.HKEY_USERS;
                case "HKEY_PERFORMANCE_DATA":
                    return (int)KeyRoot.HKEY_PERFORMANCE_DATA;
                case "HKCC":
                    return (int)KeyRoot.HKEY_CURRENT_CONFIG;
                case "HKEY_DYN_DATA":
                    return (int)KeyRoot.HKEY_DYN_DATA;
                case "HKEY_CURRENT_USER_LOCAL_SETTINGS":
                    return (int)KeyRoot.HKEY_CURRENT_USER_LOCAL_SETTINGS;
                case "HKEY_EFR_A":
                    return (int)KeyRoot.HKEY_EFR_A;
                default:
                    return (int)KeyRoot.HKEY_EFR_UNKNOWN;
            }
        }

        public static FileMagicType FromStringToFileMagicType(string ext)
        {
            // Exact, case-sensitive match on the whole string: "Executable" or "microsoft office "
            // falls to Unknown.
            switch (ext)
            {
                case "executable":
                    return FileMagicType.Executable;
                case "microsoft office":
                    return FileMagicType.Office;
                default:
                    return FileMagicType.Unknown;
            }
        }

    }
}
