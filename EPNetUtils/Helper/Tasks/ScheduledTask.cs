using System;

namespace EPNetUtils.Helper.Tasks
{
    /// <summary>
    /// A task that its host runs from startsAt, every occursEach, occurTimes times.
    /// </summary>
    public abstract class ScheduledTask
    {
        public string taskName;
        public DateTime startsAt;
        public TimeSpan occursEach;
        public int occurTimes;

        public abstract void Run(object state);
    }
}
