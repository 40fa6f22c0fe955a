using System;
using System.Diagnostics;
using System.IO;

namespace EPNetUtils.Helper.FailureHandling
{
    /// <summary>
    /// What a process writes when an exception ends it: a crash text, a crash log file, an event
    /// log entry and a dump. Where the system has no event log (Mono on Linux) the entry goes to
    /// standard error; the dump is a text file with the process's threads and modules.
    /// </summary>
    public static class UnhandledExceptionHelper
    {
        public static string GetCrashContent(Exception exception, bool isTerminating)
        {
            Process process = Process.GetCurrentProcess();
            return string.Format("{0:o} {1} (pid {2}) unhandled exception, terminating: {3}{4}{5}",
                DateTime.Now, process.ProcessName, process.Id, isTerminating, Environment.NewLine, exception);
        }

        public static void WriteCrashLog(string path, string content, Exception exception)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, content + Environment.NewLine);
        }

        public static void WriteCrashEventLog(string source, string content)
        {
            try
            {
                EventLog.WriteEntry(string.IsNullOrEmpty(source) ? Process.GetCurrentProcess().ProcessName : source, content, EventLogEntryType.Error);
            }
            catch (Exception)
            {
                Console.Error.WriteLine(content);
            }
        }

        public static void WriteCrashDump(string directory)
        {
            Process process = Process.GetCurrentProcess();
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, string.Format("{0}_{1}_{2:yyyyMMddHHmmss}.dmp.txt", process.ProcessName, process.Id, DateTime.Now));
            using (var writer = new StreamWriter(path))
            {
                foreach (ProcessThread thread in process.Threads)
                {
                    writer.WriteLine("thread {0} {1}", thread.Id, thread.ThreadState);
                }
                foreach (ProcessModule module in process.Modules)
                {
                    writer.WriteLine("module {0}", module.FileName);
                }
            }
        }

        public static void WriteCrashEventLogAndExit(string content, Exception exception)
        {
            WriteCrashEventLog(null, content ?? exception.ToString());
            Environment.Exit(exception.HResult != 0 ? exception.HResult : 1);
        }
    }
}
