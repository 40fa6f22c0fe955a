// Stand-in for Telemetry.Core.Tasks.WeeklyPingTask, the telemetry client's weekly heartbeat:
// each run posts its record to the telemetry client.
using System;
using EPNetUtils.Helper.Tasks;

namespace Telemetry.Core.Tasks
{
    public class WeeklyPingTask : ScheduledTask
    {
        protected TelemetryData _data;

        public WeeklyPingTask(string name, Enum type)
        {
            taskName = name;
            startsAt = DateTime.Now;
            occursEach = TimeSpan.FromDays(7);
            occurTimes = Int32.MaxValue;
            _data = new TelemetryData(type);
        }

        public override void Run(object state)
        {
            EPTelemetry.Instance.PostTelemetryAsync(_data).Wait();
        }
    }
}
