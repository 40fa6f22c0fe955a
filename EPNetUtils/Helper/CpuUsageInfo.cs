namespace EPNetUtils.Helper
{
    /// <summary>
    /// CPU usage in percent of all processors, of one process and of the whole system.
    /// </summary>
    public class CpuUsageInfo
    {
        public double ProcessCpuUsage { get; set; }
        public double SystemCpuUsage { get; set; }
    }
}
