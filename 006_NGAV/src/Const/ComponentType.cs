/*
 * Detection component kind. Json.NET writes member names, not numbers, and the Description
 * attributes hold separate display text.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NGAV.Const
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ComponentType
    {
        [Description("Unkown")]
        Unknown,

        [Description("TriggerType::behavioralguard")]
        BehavioralGuard,

        [Description("TriggerType::Yara")]
        Yara,
    }
}
