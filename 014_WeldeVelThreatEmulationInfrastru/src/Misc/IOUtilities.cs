/*
 * Deletes a directory tree or a single file with retries; failures are only logged and never
 * thrown. Both methods share one loop. Each attempt first waits 500 ms; a success logs the
 * caller's message with the path as {0} and stops, and a failure uses one retry. A missing target
 * is logged once and nothing is tried.
 */
using System;
using System.IO;
using System.Threading;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    using File = System.IO.File;

    public static class IOUtilities
    {
        private static readonly Type _source = typeof(IOUtilities);

        /// <summary>
        /// With retrynumber 3 and every attempt failing, the count goes from 3 to 2, then to 1,
        /// where the failure message is logged; the third attempt ends the loop at 0. With
        /// retrynumber 1 no failure message is written, and with 0 or less nothing is tried.
        /// </summary>
        public static void DeletePath(string path, int retrynumber, string message)
        {
            if (Directory.Exists(path))
            {
                while (0 < retrynumber)
                {
                    try
                    {
                        Thread.Sleep(500);
                        // The delete is recursive, so the folder's contents go too.
                        Directory.Delete(path, true);
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG, message, path);
                    }
                    catch (Exception)
                    {
                        retrynumber--;
                        if (retrynumber == 1)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG,
                                "Failed to delete Folder at {0}", path);
                        }
                        continue;
                    }

                    break;
                }
            }

            else
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG,
                                "Failed to find Folder at {0}", path);
            }
        }

        /// <summary>
        /// Same retry, wait and logging pattern as DeletePath, applied to one file.
        /// </summary>
        public static void DeleteFile(string path, int retrynumber, string message)
        {
            if (File.Exists(path))
            {
                while (0 < retrynumber)
                {
                    try
                    {
                        Thread.Sleep(500);
                        File.Delete(path);
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG, message, path);
                    }
                    catch (Exception)
                    {
                        retrynumber--;
                        if (retrynumber == 1)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG, "Failed to delete File at {0}",
                                path);
                        }
                        continue;
                    }
                    break;
                }
            }

            else
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.LOG_DEBUG, "Failed to find file at {0}", path);
            }
        }
    }
}
