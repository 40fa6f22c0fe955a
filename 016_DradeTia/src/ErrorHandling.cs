/*
 * Handles a fatal unhandled exception. It logs the exception, writes the details to .err and
 * .crash files in a fixed folder and to the Windows Application event log, then ends the process.
 * Logging and the file and event-log output each sit in their own try block, so a failure in one
 * does not stop the later stages, and control always reaches LogAndExit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;

namespace DradeTia
{
    public class ErrorHandling
    {
        /// <summary>
        /// A fixed path, separate from EnvironmentSettings.LogsDirectory; the files written here
        /// are named after the process module, for example App.exe.err.
        /// </summary>
        private const string DumpDirectory = @"C:\ProgramData\WeldeVel\Logs";
        private static bool _insideFirstChanceExceptionHandler;

        public static void UnhandledException(UnhandledExceptionEventArgs e)
		{
			string crashContent = null;
            Exception ex = e.ExceptionObject as Exception;

            try
            {
                // The empty catch keeps any logging failure, including one caused by a null ex,
                // from blocking the crash files.
                Logger.Fatal("CRASH OCCURRED {0} : \r\n{1}", ex.Message, ex.StackTrace);
            }
            catch
            {
            }

            try
            {
                string exeName = Process.GetCurrentProcess().MainModule.ModuleName;
                // If an earlier step in this block throws, crashContent stays null and LogAndExit
                // receives null.
                crashContent = GetCrashContent(ex, e.IsTerminating);
				WriteCrashLog(Path.Combine(DumpDirectory, $"{exeName}.err"), crashContent, ex);

                File.WriteAllText(Path.Combine(DumpDirectory, $"{exeName}.crash"), 
					$"crashContent: {crashContent} \n Exception: {ex}");

                // Writes to the Windows Application Event Log.
                WriteCrashToMSEventLog(exeName, crashContent);
			}
            catch (Exception fEx)
            {
                Logger.Error("An exception occurred in CurrentDomain_UnhandledException - Exception={0}", fEx.ToString());
            }

            LogAndExit(crashContent, ex);
		}

		public static void OnFirstChanceException(object sender, FirstChanceExceptionEventArgs args)
		{
            // Do not crash from within this method.
            // If you need to change this method, make sure that everything is wrapped in nested try/catch with empty catch blocks
            // (that means a catch block with NO CODE - not "proper error handling" or logging even).

            if (_insideFirstChanceExceptionHandler) return;

            try
            {
                _insideFirstChanceExceptionHandler = true;

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                _insideFirstChanceExceptionHandler = false;
            }
        }

        public static void WriteCrashToMSEventLog(string eventLogSource, string crashContent)
        {
            if (crashContent == null)
            {
                return;
            }

			if (string.IsNullOrEmpty(eventLogSource))
			{
				eventLogSource = "UnhandledException";
			}

			if (!EventLog.SourceExists(eventLogSource))
			{
				// Creating an event source needs administrative rights; a failure here is caught
				// by the handler in UnhandledException.
				EventLog.CreateEventSource(eventLogSource, "Application");
			}

            EventLog.WriteEntry(eventLogSource, $"{eventLogSource} crashed with the following message: '{crashContent}'", EventLogEntryType.Error, 1000);
        } // WriteCrashToMSEventLog

        public static void WriteCrashLog(string path, string crashContent, Exception ex)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(crashContent))
            {
                return;
            }

            // Append is false, so each crash overwrites the previous .err file.
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                writer.Write(crashContent);
            }
        } // WriteCrashLog

        private static string GetCrashContent(Exception ex, bool isTerminating)
        {
            return $"Time: {DateTime.Now.ToString("u")}\r\nHResult: {ex?.HResult}\r\nIs Terminating: {isTerminating}\r\nException: {ex?.ToString()}\r\n";
        }
        
        private static void LogAndExit(string crashContent, Exception ex)
        {
            if (Debugger.IsAttached)
            {
                // When a debugger is attached, the process exits with code -1 instead of calling
                // FailFast.
                Environment.Exit(-1);
                return;
            }
            
            try
            {
                Logger.Info("CRASH: FailFast {0} : \r\n{1}\r\n{2}", ex?.Message, ex?.StackTrace, crashContent);
            }
            catch
            {
            }

            // FailFast ends the process at once without running pending finally blocks or
            // finalizers, and hands the message and exception to Windows error reporting.
            Environment.FailFast(crashContent, ex);
        }
	} // ErrorHandling
} // namespace
