/*
 * Performs blocking HTTP GET requests that either return the body as a string or save it to a
 * file, with timeouts taken from EnvironmentSettings.Common. Failures are caught and logged rather
 * than thrown, and callers learn of them from the bool result and the err message.
 */
using System;
using System.IO;
using System.Net;

namespace DradeTia
{
    public class Net
    {
        /// <summary>
        /// Functions synchronously retrieves a web string by a url.
        /// </summary>
        /// <returns>
        ///     Returns True if our connections was ok.
        ///     Returns response view out
        /// </returns>
        public static bool GetWebStringSynchronous(string url, out string response, out string err)
        {
            err = null;
            response = null;

            try
            {
                // WebRequest.Create throws for a malformed url; the general catch below turns that
                // into false plus an err message.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "GET";
                request.Timeout = EnvironmentSettings.Common.Net_DownloadStringTimeout;

                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        response = reader.ReadToEnd();
                        return true;
                    }
                }
            }
            catch (WebException e)
            {
                // A 403 is recognised by its status text in the message and logged once per url;
                // other web errors, such as other HTTP status codes and timeouts, are logged every
                // time.
                if (e.Message.Contains("(403)"))
                {
                    Logger.InfoOnce("Url was forbidden: {0}", url);
                }
                else
                {
                    Logger.Info("WebException caught on GetWebStringSynchronous: {0} : url was: {1}", e.ToString(), url);
                }
                err = e.Message;
            }
            catch (Exception e)
            {
                Logger.Error("Exception caught on GetWebStringSynchronous. {0} : url was: {1}", e.ToString(), url);
                err = e.Message;
            }

            return false;
        } // GetWebStringSynchronous

        public static bool GetWebFileSynchronous(string url, string localName, out string err)
        {
            bool successfullyDownloaded = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "GET";
                request.Timeout = EnvironmentSettings.Common.Net_DownloadFileTimeout;

                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    // File.Create overwrites any existing file at localName.
                    using (FileStream fileStream = File.Create(localName))
                    {
                        webResponse.GetResponseStream().CopyTo(fileStream);
                    }
                }
                // On success err is empty here, while GetWebStringSynchronous leaves it null.
                err = String.Empty;
                successfullyDownloaded = true;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Caught exception trying to download file: {0}", url), e);
                err = e.Message;
            }

            return successfullyDownloaded;
        } // GetWebFileSynchronous
    } // Net
} // namespace
