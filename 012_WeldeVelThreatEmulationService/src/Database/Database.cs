using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Service.Engine;
using WeldeVel.ThreatEmulation.Service.Reporting;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace WeldeVel.ThreatEmulation.Service.Database
{
    /// <summary>
    /// The local database: verdicts by hash (the cache), copied paths, infections, uploads. The
    /// file is the static policy's DbFileName in its DataDir; each call borrows the one shared context.
    /// </summary>
    public class Database
    {
        private static readonly System.Type _source = typeof(Database);
        private static readonly Lazy<Database> _instance = new Lazy<Database>(() => new Database());
        private readonly LockableDatabaseContext _db = new LockableDatabaseContext();

        public static Database Instance => _instance.Value;

        private Database()
        {
            Directory.CreateDirectory(SettingsProvider.Instance.StaticPolicy.DataDir);
            string connection = "Data Source=" + Path.Combine(SettingsProvider.Instance.StaticPolicy.DataDir, SettingsProvider.Instance.StaticPolicy.DbFileName);
            using (var context = new DBContext(new System.Data.SqlServerCe.SqlCeConnection(connection)))
                if (!context.DatabaseExists())
                    context.CreateDatabase();
            _db.OpenDbConnection(connection);
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Local database opened: {0}", connection);
        }

        private T Use<T>(Func<DBContext, T> work, bool submit = false)
        {
            DBContext context = _db.AcquireContext();
            try
            {
                T result = work(context);
                if (submit)
                    _db.SubmitDbChanges(context);
                return result;
            }
            finally
            {
                _db.ReleaseDbContext(context);
            }
        }

        public void Close()
        {
            _db.CloseDbConnection();
        }

        public void DeletePath(string devicePath)
        {
            Use(c => { c.PathEntries.DeleteAllOnSubmit(c.PathEntries.Where(p => p.FilePath == devicePath).ToList()); return 0; }, true);
        }

        /// <summary>
        /// Fills the file's status from the verdict stored for its hash; false when there is none.
        /// </summary>
        public bool GetStoredInformation(FileInfo fi)
        {
            HashEntry entry = Use(c => c.HashEntries.FirstOrDefault(h => h.Sha1 == fi.Sha1.ToLowerInvariant()));
            if (entry == null)
                return false;
            fi.ImageStatus = (ImageInfo.ImageStatusEnum)entry.Status;
            return true;
        }

        public bool TryGetLocalCacheBenignVerdict(FileInfo fi)
        {
            return GetStoredInformation(fi) && fi.ImageStatus == ImageInfo.ImageStatusEnum.Benign;
        }

        /// <summary>
        /// Stores the file's verdict for its hash, and a malicious file as an infection.
        /// </summary>
        public void InsertVerdict(MaliciousFileInfo mfi, DetectionSource source = DetectionSource.ThreatEmulation)
        {
            string sha1 = mfi.Sha1.ToLowerInvariant();
            Use(c =>
            {
                HashEntry entry = c.HashEntries.FirstOrDefault(h => h.Sha1 == sha1);
                if (entry == null)
                    c.HashEntries.InsertOnSubmit(entry = new HashEntry { Sha1 = sha1 });
                entry.Status = (int)mfi.ImageStatus;
                entry.AddedTime = DateTime.Now;
                if (mfi.ImageStatus == ImageInfo.ImageStatusEnum.Malicious)
                    c.InfectionEntries.InsertOnSubmit(new InfectionEntry
                    {
                        Sha1 = sha1, FilePath = mfi.Path ?? mfi.Name ?? "", DetectionTime = DateTime.Now, XmlReportPath = mfi.XmlReportPath,
                        PdfReportPath = mfi.PdfReportPath, VerdictConfidence = (int)mfi.VerdictConfidence, EnforcementAction = (int)mfi.EnforcementActionRequested,
                        IsVisibleInUi = 1, RemediationId = (int)mfi.QuarantineId, IncidentId = mfi.IncidentId.ToString(), DetectionType = (int)source
                    });
                return 0;
            }, true);
        }

        public void InsertUploadStatistics(FileInfo fi)
        {
            Use(c =>
            {
                var file = new System.IO.FileInfo(fi.BackupPath ?? fi.Path ?? "");
                bool exists = file.Exists;
                c.UploadCounters.InsertOnSubmit(new UploadCounters
                {
                    Ud = DateTime.Now, Cd = exists ? file.CreationTime : DateTime.Now, Md = exists ? file.LastWriteTime : DateTime.Now,
                    Ad = exists ? file.LastAccessTime : DateTime.Now, P = fi.Path, N = fi.Name, S = fi.Sha1, A = fi.TimesUploaded
                });
                return 0;
            }, true);
        }

        public void InsertFileUpload(FileInfo fi)
        {
            Use(c => { c.FileUploads.InsertOnSubmit(new FileUploads { Extension = fi.StrongExt ?? "", UploadTime = DateTime.Now }); return 0; }, true);
        }

        public List<FileUploads> GetFileUploadedWithinLastDay()
        {
            DateTime since = DateTime.Now.AddDays(-1);
            return Use(c => c.FileUploads.Where(u => u.UploadTime > since).OrderBy(u => u.UploadTime).ToList());
        }

        public List<InfectionEntry> GetInfections()
        {
            return Use(c => c.InfectionEntries.ToList());
        }

        /// <summary>
        /// The notification's record has no table of its own: it goes to the log.
        /// </summary>
        public void InsertCpepmonNotification(CpepmonNotificationTelemetry telemetry)
        {
            if (telemetry != null && telemetry.Trigger != null)
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Cpepmon notification: {0} {1}, verdict {2}", telemetry.Trigger.NotificationType, telemetry.Trigger.Path, telemetry.Finish?.Verdict);
        }

        /// <summary>
        /// A copied file's path is kept with the verdict it was copied with.
        /// </summary>
        public void InsertPathEntryIfCopy(MaliciousFileInfo mfi)
        {
            if (!mfi.NotificationReason.HasFlag(FileInfo.FileNotificationReason.FileCopy) || mfi.DevicePath == null)
                return;
            Use(c => { c.PathEntries.InsertOnSubmit(new PathEntry { FilePath = mfi.DevicePath, Status = (int)mfi.ImageStatus, AddedTime = DateTime.Now }); return 0; }, true);
        }
    }
}
