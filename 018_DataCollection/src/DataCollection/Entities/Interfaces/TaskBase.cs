/*
 * Runs one data-collection task on its own background thread and turns the files a subclass picks
 * into an encrypted upload package. A subclass implements Run and fills filesToCollect before it
 * calls Collect. Collect wraps each path as a data type and checks the storage, blacklist and size
 * limits. It stages the files in a GUID-named folder under the collection root, zips and encrypts
 * them, adds request metadata and the key, zips the folder again and posts it to every destination
 * server. Stop sets SignalToStop, wakes Event and joins the thread, so a looping Run has to check
 * the flag after each wait.
 */
using DataCollection.Const;
using DataCollection.Entities.DataCollectionTypes;
using DataCollection.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using EPNetUtils.Helper;
using DataCollection.Entities.ServersTypes;

using Telemetry;
using EPNetUtils.Helper.Log;

namespace DataCollection.Entities.Interfaces
{
    public abstract class TaskBase
    {
        private static readonly string EndpointRootFolder = Constants.DataCollectionDir;

        private static Type _source = typeof(TaskBase);
        /// <summary>
        /// Auto-reset: each Set releases one WaitOne and then resets, so several Sets before a wait
        /// count as one wake-up.
        /// </summary>
        protected AutoResetEvent Event = new AutoResetEvent(false);

        /// <summary>
        /// Counts, per report string, how many times IsDataTypesBlackListed has passed an
        /// EFRReport. The counts belong to this task instance, so a newly created task starts from
        /// zero.
        /// </summary>
        private Dictionary<string, int> UploadBlackList = new Dictionary<string, int>();

        private Thread _t;
        /// <summary>
        /// Filled by the subclass before Collect; FillDataTypesList turns each entry into one data
        /// type.
        /// </summary>
        protected List<string> filesToCollect { get; set; }
        protected Parsers.Archive Archive { get; set; }
        protected bool SignalToStop { get; set; }

        public abstract void Run();

        public TaskBase(Parsers.Archive archive)
        {
            Archive = archive;
            SignalToStop = false;
            filesToCollect = new List<string>();
        }

        public void Start()
        {
            _t = new Thread(Run);
            _t.IsBackground = true;
            _t.Start();
        }

        public virtual void Stop()
        {
            SignalToStop = true;
            // Wakes a Run that is blocked in Event.WaitOne so it can see SignalToStop. Join then
            // blocks the caller until Run returns; for a task without a wait loop, that means
            // until its collection finishes.
            Event.Set();
            _t.Join();
        }

        protected void Collect()
        {
            try
            {
                List<Data.DataTypeBase> dataTypes = new List<Data.DataTypeBase>();

                // The storage cap applies only to non-Cli tasks.
                if (this.Archive.Task.Type != Const.TaskType.Cli && BiggerThenMaxStoregeSize())
                {
                    return;
                }

                // Each run stages under a fresh GUID folder, so separate runs never write to the
                // same paths.
                string zipName = Guid.NewGuid().ToString();
                string zipFolderPath = Path.Combine(EndpointRootFolder, zipName);
                string collectDir = Path.Combine(zipFolderPath, "CollectedData");

                FillDataTypesList(dataTypes);

                // This check runs before any directory is created, so a refused report leaves
                // nothing on disk.
                if (IsDataTypesBlackListed(dataTypes))
                {
                    return;
                }

                if (FilesToCollectCount(dataTypes) == 0)
                {
                    CallbackLogManager.Instance.Error(_source, "Files to collect count are 0, zip will not generated");
                    return;
                }

                Directory.CreateDirectory(zipFolderPath);
                Directory.CreateDirectory(collectDir);

                dataTypes.ForEach((Data.DataTypeBase dt) =>
                {
                    dt.Collect(collectDir);
                });

                XmlHelper.WriteTaskMetadata(collectDir, this.Archive.DataToCollect);

                // The plain zip sits beside collectDir, not inside it, so CreateFromDirectory does
                // not archive its own output. Once collectDir is deleted, only this zip remains.
                string plainZipPath = Path.Combine(zipFolderPath, "Temp_.zip");
                ZipFile.CreateFromDirectory(collectDir, plainZipPath);
                IOHelper.DeleteFolder(collectDir);

                string encryptedZipPath = Path.Combine(zipFolderPath, "CollectedData.zip");
                // Writes the encrypted copy and returns the key bytes. SetRequestInfo stores them
                // as Base64 in the Key file that travels in the same package.
                byte[] encryptedSymmetricKey = CryptoHelper.EncryptZip(plainZipPath, encryptedZipPath);
                File.Delete(plainZipPath);

                SetRequestInfo(zipFolderPath, encryptedSymmetricKey);

                // The outer zip is written next to the GUID folder, outside the folder being
                // archived. If the upload fails it stays in the root and counts toward the storage
                // cap on the next run.
                string uploadZipPath = zipFolderPath + ".zip";
                ZipFile.CreateFromDirectory(zipFolderPath, uploadZipPath);
                IOHelper.DeleteFolder(zipFolderPath);

                if (this.Archive.Task.Type != Const.TaskType.Cli)
                {
                    // Size is in whole MB, rounded down: a 0.9 MB zip counts as 0, and with a
                    // MaxZipSize of 10 a 10.8 MB zip (10) still passes.
                    long zipSize = GetZipSize(uploadZipPath);
                    if (Settings.Policy.Instance.Info.MaxZipSize < zipSize)
                    {
                        CallbackLogManager.Instance.InfoFormat(_source, "Size: {0} MB bigger then the size: {1}, allowed by policy", zipSize, Settings.Policy.Instance.Info.MaxZipSize);
                        File.Delete(uploadZipPath);
                        return;
                    }
                }

                bool uploadStatus = Upload(uploadZipPath);

                // The zip is deleted only when every destination reported success.
                if (uploadStatus)
                {
                    File.Delete(uploadZipPath);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the run here and leaves behind whatever staging files were
                // already written.
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during collect for: {0}, {1}, exeption: {2}", this.Archive.Task.Type.ToString(), this.Archive.Task.Info, e.ToString());
            }
        }

        /// <summary>
        /// Tries every destination even after one fails, and returns true only if all of them
        /// succeed; an empty list returns true. Each server object is created and disposed per
        /// destination.
        /// </summary>
        private bool Upload(string zipToUploadPath)
        {
            bool result = true;
            foreach (var ds in Archive.Task.DestServers)
            {
                using (ServerTypeBase server = ServerTypeFactory.GetServer(ds))
                {
                    if (!server.WebUploadFile(zipToUploadPath))
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds one EFRReport or AntexDumpFiles per path, depending on the event type in Task.Info,
        /// then always appends one GenericInfo per configured generic file. For any other event
        /// type only the generic entries are added.
        /// </summary>
        private void FillDataTypesList(List<Data.DataTypeBase> dataTypes)
        {
            EventType eType = EnumsHelper.FromStringToEventTypeEnum(Archive.Task.Info);

            switch (eType)
            {
                case EventType.EFRreportGeneration:
                    filesToCollect.ForEach((string file) => dataTypes.Add(new EFRReport(file, Archive.DataToCollect.ForensicsReport)));
                    break;
                case EventType.AntexDumpGeneration:
                    filesToCollect.ForEach((string file) => dataTypes.Add(new AntexDumpFiles(file, Archive.DataToCollect.AntexDump)));
                    break;
            }

            Archive.DataToCollect.Generic.GenericFiles.ForEach((Parsers.GenericFile genericFile) => dataTypes.Add(new GenericInfo(genericFile)));
        }

        /// <summary>
        /// A zero result means nothing to copy, even when data types exist.
        /// </summary>
        private int FilesToCollectCount(List<Data.DataTypeBase> dataTypes)
        {
            int count = 0;
            if (dataTypes.Count != 0)
            {
                dataTypes.ForEach((Data.DataTypeBase dt) => count += dt.GetFileToCollect().Count);
            }

            return count;
        }

        /// <summary>
        /// Totals only the files directly in the collection root, not the staging folders, and
        /// converts bytes to whole MB. For example, 5,500,000 bytes is 5 MB, which against a
        /// MaxStorageSize of 5 is not over, since the test is strictly greater. A missing root
        /// counts as empty.
        /// </summary>
        private bool BiggerThenMaxStoregeSize()
        {
            if (!Directory.Exists(EndpointRootFolder))
            {
                return false;
            }

            long currDirSize = (FileHelper.GetFilesSize(Directory.GetFiles(EndpointRootFolder, "*.*", SearchOption.TopDirectoryOnly).ToList())) / 1048576;
            if (Settings.Policy.Instance.Info.MaxStorageSize < currDirSize)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Storege size: {0} MB bigger then the size: {1}, allowed by policy", currDirSize, Settings.Policy.Instance.Info.MaxStorageSize);
                return true;
            }

            return false;
        }

        private long GetZipSize(string zipPath)
        {
            var fi = new System.IO.FileInfo(zipPath);
            return (fi.Length / 1048576);
        }

        /// <summary>
        /// Writes the request description (servers, ID, host identity, environment, CK) and the Key
        /// file into taskDir before that folder is zipped for upload.
        /// </summary>
        private void SetRequestInfo(string taskDir, byte[] encryptedSymmetricKey)
        {
            Parsers.ParserXmlRequestInfo requestInfo = new Parsers.ParserXmlRequestInfo();

            requestInfo.DestServers = Archive.Task.DestServers;
            requestInfo.ID = Settings.Policy.Instance.InternalInfo.ID;

            // The domain, user and machine names all follow one rule. A blank value becomes a
            // fixed placeholder constant; otherwise the value is replaced by its MD5 string when
            // the policy's type list contains the matching flag (DN, UN, MN).
            string domainName = EnvironmentHelper.GetDomainName();
            if (StringHelper.IsNullOrWhiteSpace(domainName))
            {
                domainName = Constants.DomainNameNotFoundStr;
            }
            else
            {
                domainName = Settings.Policy.Instance.Info.ObfuscationTypes.Exists((ot) => ot == ObfuscationTypes.DN) ? StringHelper.StringToMD5(domainName, true) : domainName;
            }

            requestInfo.DomainName = domainName;

            string logonUserName = EnvironmentHelper.GetLogonUserName();
            if (StringHelper.IsNullOrWhiteSpace(logonUserName))
            {
                logonUserName = Constants.LogonUserNameNotFoundStr;
            }
            else
            {
                logonUserName = Settings.Policy.Instance.Info.ObfuscationTypes.Exists((ot) => ot == ObfuscationTypes.UN) ? StringHelper.StringToMD5(logonUserName, true) : logonUserName;
            }

            requestInfo.UserName = logonUserName;

            string machineName = Environment.MachineName;

            if (StringHelper.IsNullOrWhiteSpace(machineName))
            {
                machineName = Constants.MachineNameNotFoundStr;
            }
            else
            {
                machineName = Settings.Policy.Instance.Info.ObfuscationTypes.Exists((ot) => ot == ObfuscationTypes.MN) ? StringHelper.StringToMD5(machineName, true) : machineName;
            }

            requestInfo.MachineName = machineName;

            string environment = RegistrysHelper.ReadSoftwareRegistryKeyValue(Constants.EFRRegKey, "EFRInstallMode");
                
            // A missing value, or any value outside the four names below, becomes "SBA". Matching
            // ignores case but keeps the stored spelling, so "ZAAR" is sent as "ZAAR" and "prod"
            // as "SBA".
            if (environment == null)
            {
                environment = "SBA";
            }
            else
            {
                string envString = environment.ToLower();
                switch (envString)
                {
                    case "zaar":
                    case "zamm":
                    case "automation":
                    case "sef":
                        break;
                    default:
                        environment = "SBA";
                        break;
                }
            }

            requestInfo.Environment = environment;

            requestInfo.CK = RegistrysHelper.ReadSoftwareRegistryKeyValue(Constants.CKRegistryPath, "CK");
            
            XmlHelper.WriteServerList(taskDir, requestInfo);

            File.WriteAllText(Path.Combine(taskDir, "Key"), Convert.ToBase64String(encryptedSymmetricKey));
        }

        /// <summary>
        /// Only EFRReport entries are counted, and each call increments the entry's counter
        /// whatever the later upload outcome. With a BlackListCountMax of 3, the first three calls
        /// pass (counts 1, 2, 3); the fourth sees 3 &gt; 2, posts telemetry and returns true. The
        /// first refused report ends the loop, so later entries are not counted on that call.
        /// </summary>
        private bool IsDataTypesBlackListed(List<Data.DataTypeBase> dataTypes)
        {
            foreach (var dt in dataTypes)
            {
                if (dt is EFRReport)
                {
                    int curBlackListCounter;
                    if (UploadBlackList.TryGetValue(dt.ToString(), out curBlackListCounter))
                    {
                        if (curBlackListCounter > Settings.Policy.Instance.InternalInfo.BlackListCountMax - 1)
                        {
                            CallbackLogManager.Instance.ErrorFormat(_source, "Report was black listed. Report upload canceled for :{0}", dt.ToString());
                            Telemetry.EPTelemetry.Instance.PostTelemetry(TelemetryInformation.BlackListedReport, "",
                                "", "", dt.ToString(), "", "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0, "");
                            return true;
                        }
                        else
                        {
                            UploadBlackList[dt.ToString()] += 1;
                        }
                    }
                    else
                    {
                        UploadBlackList.Add(dt.ToString(), 1);
                    }
                }
            }

            return false;
        }
    }
}
