using System.Threading;

namespace WeldeVel.StaticAnalysis.Core.Telemetry
{
    /// <summary>
    /// for handling stat telemtry , for instance scan by static file (calls count by file) or
    /// viruses count etc..
    /// </summary>
    public  class TelemetryStats
    {
        /// <summary>
        /// Process-wide counters shared by every caller.
        /// </summary>
        private static int FilesCount;
        private static int MaliciousCount;

        static TelemetryStats()
        {
            FilesCount = 0;
            MaliciousCount = 0;
        }

        /// <summary>
        /// return files calle count and mal count
        /// </summary>
        /// <param name="filesCalls"></param>
        /// <param name="malCount"></param>
        public static void getCounters(ref int filesCalls, ref int malCount)
        {
            // The two values are read separately, so they are not a consistent snapshot while
            // other threads increment them.
            filesCalls = FilesCount;
            malCount = MaliciousCount;
        }
       /// <summary>
       /// initialze the stats counter to 0
       /// </summary>
        public static void InitializeCounters()
        {
            // Interlocked so a reset does not tear against concurrent increments.
            Interlocked.Exchange(ref FilesCount, 0);
            Interlocked.Exchange(ref MaliciousCount, 0);
        }

        /// <summary>
        /// mark the file scans
        /// </summary>
        public static void IncrementFilesCalls()
        {
            Interlocked.Increment( ref FilesCount);
        }

        /// <summary>
        /// mark the mal scantes
        /// </summary>
        public static void IncrementMalCount()
        {
            Interlocked.Increment(ref MaliciousCount);
        }
    }
}
