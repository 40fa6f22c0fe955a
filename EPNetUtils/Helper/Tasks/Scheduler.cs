using System;
using System.Collections.Generic;
using System.Threading;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace EPNetUtils.Helper.Tasks
{
    /// <summary>
    /// Runs scheduled tasks in the process: each from its startsAt, every occursEach, at most
    /// occurTimes times, on a pool thread.
    /// </summary>
    public class Scheduler
    {
        public static readonly Scheduler instance = new Scheduler();
        private readonly Dictionary<ScheduledTask, Timer> _timers = new Dictionary<ScheduledTask, Timer>();

        public void ScheduleTask(ScheduledTask task)
        {
            lock (_timers)
            {
                if (task == null || _timers.ContainsKey(task))
                    return;
                int runsLeft = task.occurTimes;
                TimeSpan due = task.startsAt > DateTime.Now ? task.startsAt - DateTime.Now : TimeSpan.Zero;
                _timers[task] = new Timer(state =>
                {
                    if (Interlocked.Decrement(ref runsLeft) < 0)
                    {
                        RemoveTask(task, false);
                        return;
                    }
                    try
                    {
                        task.Run(state);
                    }
                    catch (Exception e)
                    {
                        CallbackLogManager.Instance.WriteLog(typeof(Scheduler), LogLevel.Error, "Task {0} failed: {1}", task.taskName, e);
                    }
                }, null, due, task.occursEach);
            }
        }

        /// <summary>
        /// Stops the task's runs; with waitForRun, returns only once a run in progress has ended.
        /// </summary>
        public void RemoveTask(ScheduledTask task, bool waitForRun)
        {
            Timer timer;
            lock (_timers)
            {
                if (task == null || !_timers.TryGetValue(task, out timer))
                    return;
                _timers.Remove(task);
            }
            if (!waitForRun)
            {
                timer.Dispose();
                return;
            }
            using (var done = new ManualResetEvent(false))
            {
                timer.Dispose(done);
                done.WaitOne();
            }
        }
    }
}
