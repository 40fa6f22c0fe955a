// Stand-in for EPNetDAF.LogConvertorSeverity, the severity of an event in the agent's logs.
namespace EPNetDAF
{
    public enum LogConvertorSeverity
    {
        Low,
        LCS_LOW = Low,
        Medium,
        High,
        Critical
    }
}
