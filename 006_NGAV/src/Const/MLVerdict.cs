/*
 * Verdict values, written to JSON as member names rather than numbers; Unknown is 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NGAV.Const
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MLVerdict
    {
        Unknown = 0,
        Trigger,
        DontTrigger,
    }
}
