/*
 * Deletes a directory tree with up to three attempts through DirectoryHelper.ForceDeleteDirectory,
 * and reports to telemetry when the directory is still there afterwards.
 */
using System;
using System.IO;
using NGAV.Core.Reporting;
using NGAV.Logging;
using EPNetUtils.Helper;


namespace NGAV.Helpers
{
    public class HelperDirectory
    {
        private static Type _source = typeof(HelperDirectory);

        public static void DeleteDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Logger.Instance.Log(LogLevel.Info, _source,
                    "Will not delete directory, Path: {0} not exist", dir);
                return;
            }

            Exception lastEx = null;

            const int retryCount = 3;
            // An attempt that throws moves on to the next; the first one that returns ends the
            // loop.
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    DirectoryHelper.ForceDeleteDirectory(dir, true);
                    break;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    continue;
                }
            }

            // Success is judged by the directory being gone, not by the lack of an exception, so
            // lastEx is null when no attempt threw but the folder remains.
            if (Directory.Exists(dir))
            {
                var msg = string.Format("Failed to delete Folder: {0}", dir);
                ReporteringTelemetry.ReportException(_source, lastEx, Const.TelemetryStability.Exception, msg);
            }            
        }
    }
}
