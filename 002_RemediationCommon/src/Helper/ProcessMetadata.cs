/*
 * An immutable record of a process id, executable path and creation time, which
 * TelemetryHelper.SetProcessInfo builds for each process and serializes.
 */
using EPNetUtils.Helper;

namespace RemediationCommon.Helper
{
    public class ProcessMetadata
    {

        public int Pid { get; private set; }
        public string Path { get; private set; }
        public long CreationTime { get; private set; }

        public ProcessMetadata(int pid, string path, long creationTime)
        {
            Pid = pid;
            Path = path;
            CreationTime = creationTime;
        }
    }
}
