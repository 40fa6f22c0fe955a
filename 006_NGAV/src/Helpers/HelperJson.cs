/*
 * Turns encrypted JSON signature files into parser objects through HelperCrypto.DecryptJson and
 * Newtonsoft.Json, and serializes the weekly heartbeat telemetry. Indicators come as a pair of
 * files. An info file names the type, uid and logic, and a body file sits at the same path without
 * Constants.InfoPattern. The body is deserialized into the class chosen by that type.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NGAV.Const;
using NGAV.Core.Reporting.Information;
using NGAV.Core.Signatures.Parser;
using NGAV.Core.Signatures.ParserUnsharedFormat;

namespace NGAV.Helpers
{
    public class HelperJson
    {
        private static Type _source = typeof(HelperJson);

        public static ParserBaseIndicator DeserializeIndicator(string infoPath)
        {
            var parserIndicator = JsonConvert.DeserializeObject<ParserIndicatorInfo>(HelperCrypto.DecryptJson(infoPath));
            ParserBaseIndicator indicatorUnsharedFormat;
            // FromDataTypeToEnum lower-cases the type name, so "File" and "file" both select
            // FileIndicator; an unknown name falls to the default and throws with the uid.
            switch (HelperEnum.FromDataTypeToEnum(parserIndicator.type))
            {
                case DataType.Registry:
                    // string.Replace removes every occurrence of InfoPattern, not just a suffix,
                    // so the pattern must appear only where it marks the info file.
                    indicatorUnsharedFormat = JsonConvert.DeserializeObject<RegIndicator>(HelperCrypto.DecryptJson(infoPath.Replace(Constants.InfoPattern, string.Empty)));
                    break;
                case DataType.Process:
                    indicatorUnsharedFormat = JsonConvert.DeserializeObject<PsIndicator>(HelperCrypto.DecryptJson(infoPath.Replace(Constants.InfoPattern, string.Empty)));
                    break;
                case DataType.File:
                    indicatorUnsharedFormat = JsonConvert.DeserializeObject<FileIndicator>(HelperCrypto.DecryptJson(infoPath.Replace(Constants.InfoPattern, string.Empty)));
                    break;
                case DataType.Network:
                    indicatorUnsharedFormat = JsonConvert.DeserializeObject<NetIndicator>(HelperCrypto.DecryptJson(infoPath.Replace(Constants.InfoPattern, string.Empty)));
                    break;
                case DataType.Script:
                    indicatorUnsharedFormat = JsonConvert.DeserializeObject<ScriptIndicator>(HelperCrypto.DecryptJson(infoPath.Replace(Constants.InfoPattern, string.Empty)));
                    break;
                case DataType.External:
                    indicatorUnsharedFormat = JsonConvert.DeserializeObject<Core.Parser.ExternalIndicator>(HelperCrypto.DecryptJson(infoPath.Replace(Constants.InfoPattern, string.Empty)));
                    break;
                default:
                    throw new InvalidDataException("Invalid indicator type found in info file: " + parserIndicator.uid);
            }
            // Indicator logic is taken from the info file, not the body, and overwrites any value
            // the body carried.
            indicatorUnsharedFormat.IndicatorLogic = HelperEnum.FromIndicatorLogicToEnum(parserIndicator.indicatorLogic);

            return indicatorUnsharedFormat;
        }

        public static string SerializeWeeklyHeartBeatTelemetryJson(WeeklyHeartBeatTelemetryJson weeklyHeartBeatTelemetryJson)
        {
            return JsonConvert.SerializeObject(weeklyHeartBeatTelemetryJson);
        }

        public static RuleMetadata DeserializeRuleMetadata(string path)
        {
            var toReturn = JsonConvert.DeserializeObject<RuleMetadata>(
                HelperCrypto.DecryptJson(path));

            // Callers always receive the object after SetListsToLower has run on it.
            toReturn.SetListsToLower();
            return toReturn;
        }

        public static NGAV.Core.Signatures.ParserUnsharedFormat.Rule DeserializeRule(
            string path)
        {
            return JsonConvert.DeserializeObject<NGAV.Core.Signatures.ParserUnsharedFormat.Rule>(
                HelperCrypto.DecryptJson(path));
        }

    }
}
