using System.Collections.Concurrent;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.SystemInternalProcedures
{
    /// <summary>
    /// The highest count each detection has measured, with the process that reached it, for the
    /// service's telemetry.
    /// </summary>
    public static class TelemetryData
    {
        public static readonly ConcurrentDictionary<TriggerType, (int Count, string ProcessPath)> MaxValues = new ConcurrentDictionary<TriggerType, (int, string)>();

        public static void SetMaxValue(TriggerType triggerType, int count, string processPath)
        {
            MaxValues.AddOrUpdate(triggerType, (count, processPath), (type, old) => count > old.Count ? (count, processPath) : old);
        }
    }
}
