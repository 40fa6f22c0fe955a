using System;
using System.Diagnostics;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// CPU usage of one process and of the whole system since the previous sample. The first
    /// sample only sets the baseline and reports false.
    /// </summary>
    public class PerformanceMonitorHelper
    {
        private readonly int _pid;
        private PerformanceCounter _systemCpu;
        private TimeSpan _lastProcessTime;
        private long _lastTimestamp;

        public PerformanceMonitorHelper(int pid)
        {
            _pid = pid;
        }

        public bool CalcUsage(out CpuUsageInfo usage)
        {
            usage = new CpuUsageInfo();
            try
            {
                if (_systemCpu == null)
                    _systemCpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                long now = Stopwatch.GetTimestamp();
                TimeSpan processTime;
                using (var process = Process.GetProcessById(_pid))
                    processTime = process.TotalProcessorTime;
                float systemCpu = _systemCpu.NextValue();

                double elapsedMs = (now - _lastTimestamp) * 1000.0 / Stopwatch.Frequency * Environment.ProcessorCount;
                bool measured = _lastTimestamp != 0 && elapsedMs > 0;
                if (measured)
                {
                    usage.ProcessCpuUsage = (processTime - _lastProcessTime).TotalMilliseconds * 100 / elapsedMs;
                    usage.SystemCpuUsage = systemCpu;
                }
                _lastTimestamp = now;
                _lastProcessTime = processTime;
                return measured;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
