using System;
using System.Diagnostics;

namespace DradeTia
{
    /// <summary>
    /// Runs another program and captures what it writes.
    /// </summary>
    public static class ProcessExecutor
    {
        /// <summary>
        /// Runs file with args in workDir. With wait, waits for the end (timeoutMs 0 or less waits
        /// without limit; past the limit the process is killed) and returns its exit code;
        /// without wait, returns 0 once it has started. input, when not null, is written to its
        /// standard input.
        /// </summary>
        public static int ExecuteProcess(string file, string args, string workDir, int timeoutMs, bool wait, string input, out string stdout, out string stderr)
        {
            stdout = "";
            stderr = "";
            var info = new ProcessStartInfo(file, args ?? "")
            {
                WorkingDirectory = workDir ?? Environment.CurrentDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = wait,
                RedirectStandardError = wait,
                RedirectStandardInput = input != null,
            };

            using (var process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                if (!wait) return 0;

                var outTask = process.StandardOutput.ReadToEndAsync();
                var errTask = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs > 0 ? timeoutMs : -1))
                {
                    Logger.Warning("{0} did not end within {1} ms; killing it", file, timeoutMs);
                    process.Kill();
                    process.WaitForExit();
                }
                stdout = outTask.Result;
                stderr = errTask.Result;
                return process.ExitCode;
            }
        }
    }
}
