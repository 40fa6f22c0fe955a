/*
 * Protection categories serialized to JSON by member name; values run from Unknown at 0 to
 * TelemetryReport at 6.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NGAV.Const
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtectionTypeEx
    {
        Unknown = 0,
        General,
        Goal,
        Classifier,
        Paranoia,
        Shared,
        TelemetryReport
    }
}
