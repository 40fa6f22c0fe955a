/*
 * Samples process and system CPU usage through PerformanceMonitorHelper, together with the process
 * thread count. It keeps the latest successful sample and renders it as a small JSON object for
 * scan telemetry; the constructor takes the first sample.
 */
using EPNetUtils.Helper;
using System.Diagnostics;
using System.Text;

namespace WeldeVel.StaticAnalysis.Helper
{
    public class PerformanceHelper
    {
        #region private member;

        private PerformanceMonitorHelper cpuMonitor;
        private PerformanceInfo lastCheck;

        #endregion

        #region CTor

        public PerformanceHelper()
        {
            int pid = Process.GetCurrentProcess().Id;
            cpuMonitor = new PerformanceMonitorHelper(pid);
            CheckPerformance();
        }
        #endregion

        #region public methods

        public void CheckPerformance()
        {
            PerformanceInfo info = new PerformanceInfo();
            CpuUsageInfo res = new CpuUsageInfo();
            if (cpuMonitor.CalcUsage(out res))
            {
                info.ProcessCPU = res.ProcessCpuUsage;
                info.SystemCPU = res.SystemCpuUsage;
                info.ThreadCount = getServiceThreadCount();
                // lastCheck is replaced only when CalcUsage succeeds, so a failed sample keeps the
                // previous values.
                lastCheck = info;
            }
        }

        public string ConvertToJson()
        {
            // Without a successful sample yet, this returns an empty string rather than JSON.
            if (lastCheck == null)
                return "";

            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            // E.g. {"SystemCPU": 12.5,"ProcessCPU": 3,"THREADS": 40}.
            sb.AppendFormat("\"SystemCPU\": {0},\"ProcessCPU\": {1},\"THREADS\": {2}", lastCheck.SystemCPU, lastCheck.ProcessCPU, lastCheck.ThreadCount);
            sb.Append("}");

            return sb.ToString();
        }
        #endregion

        #region private methods

        private int getServiceThreadCount()
        {
            try
            {
                return Process.GetCurrentProcess().Threads.Count;
            }
            catch
            {
                // -1 marks a thread count that could not be read.
                return -1;
            }
        }

        #endregion
    }

    class PerformanceInfo
    {
        public int ThreadCount { get; set; }
        public double SystemCPU { get; set; }
        public double ProcessCPU { get; set; }
    }
}
