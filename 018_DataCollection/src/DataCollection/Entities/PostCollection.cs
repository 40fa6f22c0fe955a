/*
 * Uploads zip archives from the data-collection folder to their destination servers and removes
 * each one once it has been delivered. RunPeriodicCollect starts a background thread that loops
 * until Stop is called. Each pass clears old subfolders and stray files, hands every top-level zip
 * to HandleEncryptedZips, then waits on an event for the policy's retry interval in minutes.
 * HandleEncryptedZips extracts each zip to read RequestInfo.xml, uploads the zip to each server
 * listed there, and deletes it only when every upload succeeded, so a failed zip is retried on a
 * later pass. CollectSingleFile runs the same cleanup and upload for one given path.
 */
using EPNetUtils.Helper.Log;
using DataCollection.Const;
using DataCollection.Helper;
using DataCollection.Parsers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using EPNetUtils.Helper;
using DataCollection.Entities.ServersTypes;
using RemediationServiceContractLib;

namespace DataCollection.Entities
{
    public class PostCollection
    {
        private static readonly string EndpointRootFolder = Constants.DataCollectionDir;

        /// <summary>
        /// Only Stop sets this event, so the wait between passes ends at once instead of running
        /// out the full interval.
        /// </summary>
        protected AutoResetEvent _event = new AutoResetEvent(false);
        private Thread _t;
        private bool signalToStop;

        /// <summary>
        /// Holds the servers that refused an upload in the current pass. Later zips in the same
        /// pass skip those servers and stay on disk, so a failing server is not called again for
        /// each zip. The list is cleared at the start of each HandleEncryptedZips call.
        /// </summary>
        private List<DestServer> _upoadFailedServers = new List<DestServer>();

        private static readonly PostCollection _instance = new PostCollection();
        private static Type _source = typeof(PostCollection);

        public static PostCollection Instance
        {
            get
            {
                return _instance;
            }
        }

        public void RunPeriodicCollect()
        {
            _t = new Thread(RunPeriodic);
            _t.IsBackground = true;
            _t.Start();
        }

        public void RunCollectSingleFile(string path)
        {
            _t = new Thread(new ThreadStart(() => CollectSingleFile(path)));
            _t.IsBackground = true;
            _t.Start();
        }

        /// <summary>
        /// Stop the collection
        /// </summary>
        public void Stop()
        {
            // The flag check means repeated Stop calls set the event only once.
            if (!signalToStop)
            {
                signalToStop = true;
                _event.Set();
            }
        }

        public void CollectSingleFile(string path)
        {
            try
            {
                var singleFile = new List<string>();
                singleFile.Add(path);
                DeleteOldDirs();
                HandleEncryptedZips(singleFile);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during collect single file, exception: {0}", e.ToString());
            }
        }

        private void RunPeriodic()
        {
            try
            {
                signalToStop = false;
                while (!signalToStop)
                {
                    // An exception thrown during a pass is logged and the loop goes on, so the
                    // next pass retries whatever is still on disk.
                    try
                    {
                        DeleteOldDirs();
                        CollectEncryptedZips();
                    }
                    catch (Exception e)
                    {
                        CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during post collect archives, exception: {0}", e.ToString());
                    }
                    // When Stop sets the event, WaitOne returns early. The loop condition then
                    // sees signalToStop and the loop exits.
                    _event.WaitOne(TimeSpan.FromMinutes(Settings.Policy.Instance.InternalInfo.RetrayInerval));
                }

                CallbackLogManager.Instance.Error(_source, "Post collect signaled to stopped");
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during post collect archives, exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Subfolders are removed before any extraction because ExtractToDirectory throws if a file
        /// it writes already exists. A folder left behind by an interrupted pass would cause
        /// exactly that.
        /// </summary>
        private void DeleteOldDirs()
        {
            DeleteAllDirs();
            DeleteAllTempZipsAndFiles();
        }

        private void CollectEncryptedZips()
        {
            var upoadZips = Directory.GetFiles(EndpointRootFolder, "*.zip", SearchOption.TopDirectoryOnly).ToList();
            HandleEncryptedZips(upoadZips);
        }

        private void HandleEncryptedZips(List<string> encryptedZips)
        {
            _upoadFailedServers.Clear();

            foreach (var upoadZip in encryptedZips)
            {
                FileInfo uzi = new System.IO.FileInfo(upoadZip);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(upoadZip);
                // Each zip is extracted into a folder named after it, so folder/abc.zip is
                // extracted into folder/abc.
                string tempZipFolderPath = Path.Combine(EndpointRootFolder, fileNameWithoutExtension);
                Directory.CreateDirectory(tempZipFolderPath);

                ZipFile.ExtractToDirectory(upoadZip, tempZipFolderPath);

                Parsers.ParserXmlRequestInfo requestInfo = XMLHelper.XMLDeserializeObjectFromPath<Parsers.ParserXmlRequestInfo>(Path.Combine(EndpointRootFolder, fileNameWithoutExtension, "RequestInfo.xml"));
                // The zip is deleted once every server has it, as after a task's upload.
                bool uploaded = true;
                foreach (var ds in requestInfo.DestServers)
                {
                    // A server that already failed in this pass is not tried again, and the zip is
                    // kept for the next pass.
                    if (_upoadFailedServers.Any((upoadFailedServer) => upoadFailedServer == ds))
                    {
                        uploaded = false;
                        continue;
                    }

                    using (ServerTypeBase server = ServerTypeFactory.GetServer(ds))
                    {
                        if (!server.WebUploadFile(upoadZip))
                        {
                            uploaded = false;
                            _upoadFailedServers.Add(ds);
                        }
                    }
                }

                // The extraction folder is removed whether or not the uploads succeeded; only the
                // zip is kept for a retry.
                IOHelper.DeleteFolder(tempZipFolderPath);
                if (uploaded)
                {
                    System.IO.File.Delete(upoadZip);
                }
            }
        }

        private void DeleteAllTempZipsAndFiles()
        {
            // Only top-level files whose name without extension matches Constants.GuidRegex
            // survive this step. Every other file, including a zip with a different name, is
            // deleted before uploading starts.
            var files = Directory.GetFiles(EndpointRootFolder, "*.*", SearchOption.TopDirectoryOnly).ToList();
            foreach (var file in files)
            {
                string filePath = Path.Combine(EndpointRootFolder, file);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);

                if (!Regex.IsMatch(fileNameWithoutExtension, Constants.GuidRegex))
                {
                    System.IO.File.Delete(filePath);
                }
            }
        }

        private void DeleteAllDirs()
        {
            // Deletes every subfolder, including extraction folders left by a pass that threw
            // before it could clean up.
            Directory.GetDirectories(EndpointRootFolder, "*.*", SearchOption.TopDirectoryOnly).ToList()
                .ForEach((string dir) =>
                {
                    IOHelper.DeleteFolder(dir);
                });
        }
    }
}
