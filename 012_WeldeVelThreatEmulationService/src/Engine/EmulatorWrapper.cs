/*
 * Drives cloud emulation of a file and of its reports. ProduceVerdict queries the te, av and
 * extraction features and uploads the file when the cloud has not seen it or timed out. It then
 * hands off to QueryTillFound, which repeats queries until TE settles. ProduceReports works only
 * on malicious images: it re-uploads until a PDF report id arrives or a cap is hit, downloads the
 * reports, and converts a TAR or XML report to PDF when no PDF is on disk. Every upload passes
 * through UploadScheduler, which enforces daily limits and a minimum spacing between uploads under
 * one static lock.
 */
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Service.Database;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
	/// <summary>
	/// Singleton reached only through Instance, since the constructor is private; all callers share
	/// the one UploadScheduler below.
	/// </summary>
	public class EmulatorWrapper
	{
		private EmulatorWrapper() { }
		private static readonly EmulatorWrapper _instance = new EmulatorWrapper();
		public static EmulatorWrapper Instance { get { return _instance; } }

		private System.Type _source = typeof(EmulatorWrapper);
		private readonly UploadScheduler _uploadScheduler = new UploadScheduler();

		/// <summary>
		/// AV failure is checked before extraction, and extraction before TE. So with AV Failure
		/// and TE Success the result is Failure.
		/// </summary>
		public QueryResultEnum ProduceVerdict(FileInfo fi)
		{
			QueryResultEnum qrTE = QueryResultEnum.DontCare;
			QueryResultEnum qrAV = QueryResultEnum.DontCare;
			QueryResultEnum qrExtraction = QueryResultEnum.DontCare;
			// Checked before the first query, so a file that changed is never queried or uploaded.
			if (fi.FileUpdated) throw new UploadScheduler.FileUpdatedException("File Updated Exception generated.");
			List<string> features = new List<string> { "te", "av", "extraction" };
			Emulator.Instance.Query(fi, features, out qrTE, out qrAV, out qrExtraction);
			CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "First query: TE: '{0}', AV: '{1}', TeX: '{2}', file: '{3}' sha1: '{4}'", qrTE, qrAV, qrExtraction, fi.Path, fi.Sha1);

			if (qrAV == QueryResultEnum.Failure)
			{
				return QueryResultEnum.Failure;
			}

			if (qrExtraction == QueryResultEnum.FailureDontRetry)
			{
				return QueryResultEnum.FailureDontRetry;
			}

			switch (qrTE)
			{
				// Pending or Sync means the cloud already has the file in progress, so polling
				// starts without an upload.
				case QueryResultEnum.Pending:
				case QueryResultEnum.Sync:
					return QueryTillFound(fi);
				case QueryResultEnum.NotFound:
				case QueryResultEnum.PendingTimeout:
					// A file the cloud has not seen is uploaded, as is one whose emulation timed
					// out. The upload requests only te and av, not extraction. It also goes through
					// the scheduler, so it can throw UploadLimitReachedException.
					this.UploadScheduled(fi, new List<string> { "te", "av" });
					// Reached only if the upload did not throw, so statistics count only uploads
					// that were attempted.
					Database.Database.Instance.InsertUploadStatistics(fi);
					return QueryTillFound(fi);
			}
			// Any TE result other than Pending, Sync, NotFound or PendingTimeout is returned unchanged.
			return qrTE;
		}

		/// <summary>
		/// Returns true for non-malicious images and whenever a PDF exists or was produced. Returns
		/// false only when both TAR and XML conversion fail to give a PDF.
		/// </summary>
		public bool ProduceReports(MaliciousFileInfo mfi)
		{
			if (mfi.ImageStatus != ImageInfo.ImageStatusEnum.Malicious)
				return true;

			// Repeats while there is no PDF id. A CloudFromHorizon file that already has a TAR id
			// is exempt, since its TAR can be converted below. The loop leaves through that
			// condition or the TimesUploaded cap.
			while (mfi.PdfReportId == Guid.Empty && !(mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudFromHorizon && mfi.TarReportId != Guid.Empty))
			{
				if (mfi.TimesUploaded >= SettingsProvider.Instance.StaticPolicy.ReuploadForReportTimes)
				{
					// At the cap, FailCount is set to MaxFileReCheckCount and reuploading stops.
					// Any reports already known are still downloaded below.
					mfi.FailCount = (int)SettingsProvider.Instance.StaticPolicy.MaxFileReCheckCount;
					break;
				}
				// Shows the next attempt number: with TimesUploaded 0 and a cap of 3 it logs "1
				// out of 3".
				CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "No PDF report is present. Reuploading {0} out of {1} times...", mfi.TimesUploaded + 1, SettingsProvider.Instance.StaticPolicy.ReuploadForReportTimes);
				// Re-upload asks only for te, since only a TE report is being sought.
				this.UploadScheduled(mfi, new List<string> { "te" });
				Database.Database.Instance.InsertUploadStatistics(mfi);
				// Polls with ignoreExtraFeatures, so an AV failure or extraction result does not
				// keep it polling.
				this.QueryTillFound(mfi, true);
			}
			DownloadAndSaveReports(mfi);
			// A PDF counts only when its path is set and the file is really on disk, because a
			// failed download still leaves the path set. The result records the reupload count:
			// TimesUploaded 2 gives ReUploaded2, and 5 gives ReUploadedMore.
			if (mfi.PdfReportPath != null && System.IO.File.Exists(mfi.PdfReportPath))
			{
				if (mfi.TimesUploaded == 0)
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfAlreadyPresent;
				else if (mfi.TimesUploaded == 1)
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfAlreadyPresentReUploaded1;
				else if (mfi.TimesUploaded == 2)
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfAlreadyPresentReUploaded2;
				else if (mfi.TimesUploaded == 3)
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfAlreadyPresentReUploaded3;
				else
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfAlreadyPresentReUploadedMore;
			}
			else//time to produce a PDF
			{
				var rc = new ReportConverter();
				var guid = Guid.NewGuid();
				// ReportDir already ends with a separator, so this is the report directory plus a
				// fresh GUID and ".pdf".
				var path = mfi.ReportDir + guid + ".pdf";
				// TAR is tried first. XML is tried only when TAR is absent, conversion returned
				// false, or it threw.
				if (mfi.TarReportId != Guid.Empty && mfi.TarReportPath != null && System.IO.File.Exists(mfi.TarReportPath))
				{
					try
					{
						bool converted = rc.ConvertTarToPdf(mfi.TarReportPath, mfi.Name, mfi.StrongExt, mfi.Size, mfi.Md5, mfi.Sha1, mfi.ImageStatus.ToString(), SettingsProvider.Instance.StaticPolicy.PdfReportGenInfra, path);
						CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "Report conversion TAR to PDF for {0}: {1}", mfi.Name, converted);
						if (converted)
						{
							mfi.PdfReportId = guid;
							mfi.PdfReportPath = path;
							// Only CloudDirect and CloudFromHorizon set a result. Other site types
							// keep their earlier ReportGenerationResult but still return true.
							if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudDirect)
								mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfGeneratedFromTarByThreatEmulation;
							if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudFromHorizon)
								mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfGeneratedFromTarByThreatEmulationFromHorizon;
							return true;
						}
					}
					catch (Exception ex)
					{
						// Logged and swallowed so the XML fallback still runs.
						CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
					}
				}
				if (mfi.XmlReportId != Guid.Empty && mfi.XmlReportPath != null && System.IO.File.Exists(mfi.XmlReportPath))
				{
					try	
					{
						bool converted = rc.ConvertXmlToPdf(mfi.XmlReportPath, mfi.Name, mfi.StrongExt, mfi.Size, mfi.Md5, mfi.Sha1, mfi.ImageStatus.ToString(), SettingsProvider.Instance.StaticPolicy.PdfReportGenInfra, path);
						CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "Report conversion XML to PDF for {0}: {1}", mfi.Name, converted);
						if (converted)
						{
							mfi.PdfReportId = guid;
							mfi.PdfReportPath = path;
							if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudDirect)
								mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfGeneratedFromXmlByThreatEmulation;
							if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudFromHorizon)
								mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfGeneratedFromXmlByThreatEmulationFromHorizon;
							return true;
						}
					}
					catch (Exception ex)
					{
						CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
					}
				}

				if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudDirect)
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfGenerationFailed;
				if (mfi.InspectedOn.InspectionSiteType == LoadManager.InspectionSiteTypeEnum.CloudFromHorizon)
					mfi.ReportGenerationResult = MaliciousFileInfo.PdfReportGenResultEnum.PdfGenerationFailedFromHorizon;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Files with the same SHA1 share one report directory. With UseNewReports on and a summary
		/// id set, only the summary is fetched. Otherwise PDF and TAR are fetched by id, and XML
		/// only when there is no TAR id. customTeCookie is passed unchanged to each download.
		/// </summary>
		public void DownloadAndSaveReports(MaliciousFileInfo mfi, string customTeCookie = null)
		{
			mfi.ReportDir = SettingsProvider.Instance.StaticPolicy.ReportDir + mfi.Sha1 + System.IO.Path.DirectorySeparatorChar;
			Utilities.CreateDirIfDoesntExist(mfi.ReportDir);
			if (SettingsProvider.Instance.UseNewReports && mfi.SummaryReportId != Guid.Empty)
			{
				mfi.SummaryReportPath = mfi.ReportDir + mfi.SummaryReportId + ".tar.gz";
				DownloadReportsNoFail(mfi, ReportType.Summary, customTeCookie);
				// Properties are filled from the summary or TAR report only, never after a PDF or
				// XML download.
				mfi.FillPropertiesFromReport();
			}
			else
			{
				if (SettingsProvider.Instance.UseNewReports)
				{
					CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "No summary report for image (sha1 '{0}' path '{1}') provided", mfi.Sha1, mfi.Path);
				}
				if (mfi.PdfReportId != Guid.Empty)
				{
					mfi.PdfReportPath = mfi.ReportDir + mfi.PdfReportId + ".pdf";
					DownloadReportsNoFail(mfi, ReportType.Pdf, customTeCookie);
				}
				else
				{
					CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "No PDF report for image (sha1 '{0}' path '{1}') provided", mfi.Sha1, mfi.Path);
				}

				if (mfi.TarReportId != Guid.Empty)
				{
					mfi.TarReportPath = mfi.ReportDir + mfi.TarReportId + ".tar.gz";
					DownloadReportsNoFail(mfi, ReportType.Tar, customTeCookie);
					mfi.FillPropertiesFromReport();
				}
				else
				{
					CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "No TAR report for image (sha1 '{0}' path '{1}') provided", mfi.Sha1, mfi.Path);
					if (mfi.XmlReportId != Guid.Empty)
					{
						mfi.XmlReportPath = mfi.ReportDir + mfi.XmlReportId + ".xml";
						DownloadReportsNoFail(mfi, ReportType.Xml, customTeCookie);
					}
					else
					{
						CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "No XML report for image (sha1 '{0}' path '{1}') provided", mfi.Sha1, mfi.Path);
					}
				}
			}
		}

		/// <summary>
		/// Download errors are logged, not thrown, so one missing report does not stop the others.
		/// Callers check File.Exists rather than trusting the path.
		/// </summary>
		private void DownloadReportsNoFail(MaliciousFileInfo mfi, ReportType rt, string customTeCookie = null)
		{
			try
			{
				Emulator.Instance.DownloadReport(mfi, rt, customTeCookie);
			}
			catch (Exception ex)
			{
				CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
			}
		}

		/// <summary>
		/// Returns from the first branch once TE is neither Pending nor Sync. Unless extras are
		/// ignored, AV must also not be Failure and extraction not FailureDontRetry. Otherwise it
		/// queries again, unless TE is Error or DontCare.
		/// </summary>
		private QueryResultEnum QueryTillFound(FileInfo fi, bool ignoreExtraFeatures = false)
		{
			QueryResultEnum qrTE = QueryResultEnum.DontCare;
			QueryResultEnum qrAV = QueryResultEnum.DontCare;
			QueryResultEnum qrExtraction = QueryResultEnum.DontCare;
			int i = 0;
			while (true)
			{
				// Checked before every query, so a file changed during polling aborts it by
				// exception.
				if (fi.FileUpdated) throw new UploadScheduler.FileUpdatedException("File Updated Exception generated 2.");
				// With ignoreExtraFeatures only te is queried; qrAV and qrExtraction then take
				// whatever Query writes for features not asked.
				Emulator.Instance.Query(fi, ignoreExtraFeatures ? new List<string> { "te" } : new List<string> { "te", "av", "extraction" }, out qrTE, out qrAV, out qrExtraction);
				// i counts queries from 1, shown as the first format argument '{5}'.
				CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Subsequent query '{5}': TE: '{0}', AV: '{1}', TeX: '{2}', file: '{3}' sha1: '{4}'", qrTE, qrAV, qrExtraction, fi.Path, fi.Sha1, ++i);
				if ((qrTE != QueryResultEnum.Pending) && (qrTE != QueryResultEnum.Sync) && (!(qrAV == QueryResultEnum.Failure && !ignoreExtraFeatures)) && (!(qrExtraction == QueryResultEnum.FailureDontRetry && !ignoreExtraFeatures)))
				{
					if (qrTE == QueryResultEnum.Success || qrTE == QueryResultEnum.Failure)
						return qrTE;
					if (qrAV == QueryResultEnum.Failure)
						return qrAV;
					if (qrExtraction == QueryResultEnum.FailureDontRetry)
						return qrExtraction;
					// Any other settled TE result (a verdict, not found) ends the polling too.
					return qrTE;
				}
				// Error or DontCare from TE ends polling even when the AV or extraction result
				// blocked the branch above.
				if (qrTE == QueryResultEnum.Error || qrTE == QueryResultEnum.DontCare)
					return qrTE;
			}
		}

		public enum EmulationResultEnum
		{
			SuccessAv,
			SuccessTe,
			FailureNoRetry,
			Failure
		}

		/// <summary>
		/// The scheduler may sleep or throw UploadLimitReachedException before anything is sent.
		/// Impersonation applies only to network-drive files when running as a service, and it is
		/// disposed right after the upload.
		/// </summary>
		private void UploadScheduled(FileInfo fi, List<string> features)
		{
			_uploadScheduler.WaitUntilUploadAllowed(fi);
			if (fi.IsOnNetworkDrive && EntryPoint.ExecutionContext == EntryPoint.ExecutionContextEnum.Service)
			{
				using (ImpersonatorHelper.Impersonate())
				{
					Emulator.Instance.Upload(fi, features);
				}
			}
			else
			{
				Emulator.Instance.Upload(fi, features);
			}
		}
	}

	class UploadScheduler
	{
		public void WaitUntilUploadAllowed(FileInfo fi)
		{
			// With the scheduler off, uploads are neither limited nor recorded in the upload
			// table.
			if (SettingsProvider.Instance.StaticPolicy.UseUploadScheduler == false)
				return;
			List<FileUploads> fileUploadsDuringLastDay;
			TimeSpan delayUpload;
			// The lock is static, so checks, sleep and insert run as one step across all threads.
			// Because the sleep happens inside the lock, other uploads queue behind it, which
			// keeps the spacing.
			lock (_syncLock)
			{
				// Limits are checked before recording, so a rejected upload adds no row.
				if (IsDailyUploadLimitReached())
					throw new UploadLimitReachedException("Daily upload limit reached");
				if (IsDailyUploadLimitPerTypeReached(fi))
					throw new UploadLimitReachedException("Daily upload limit per file type reached");
				fileUploadsDuringLastDay = Database.Database.Instance.GetFileUploadedWithinLastDay();
				// With no uploads in the last day, the upload is recorded and allowed at once.
				if (!fileUploadsDuringLastDay.Any())
				{
					Database.Database.Instance.InsertFileUpload(fi);
					return;
				}
				// The delay equals the last upload time plus the interval minus now, taking the
				// list's last entry as the latest upload. With a 60 s interval and a last upload
				// 20 s ago, the wait is 40 s; a negative value means no wait.
				delayUpload = fileUploadsDuringLastDay.Last().UploadTime - DateTime.Now.AddSeconds(-(int)SettingsProvider.Instance.StaticPolicy.UploadInterval);
				if (delayUpload.TotalSeconds > 0)
				{
					CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "Upload of file {0} is delayed for {1}ms", fi.Path, delayUpload.TotalMilliseconds);
					Thread.Sleep(delayUpload);
				}
				// Recorded after the wait, so the next caller measures its spacing from this
				// upload.
				Database.Database.Instance.InsertFileUpload(fi);
			}
		}

		/// <summary>
		/// Each check re-reads the last day's uploads. With a limit of 100 and 100 rows, the limit
		/// counts as reached.
		/// </summary>
		private bool IsDailyUploadLimitReached()
		{
			var fileUploadsDuringLastDay = Database.Database.Instance.GetFileUploadedWithinLastDay();
			return fileUploadsDuringLastDay.Count >= SettingsProvider.Instance.StaticPolicy.UploadLimitPerDay;
		}

		private bool IsDailyUploadLimitPerTypeReached(FileInfo fi)
		{
			List<FileUploads> fileUploadsDuringLastDay;
			fileUploadsDuringLastDay = Database.Database.Instance.GetFileUploadedWithinLastDay();
			// Matches rows by comparing their Extension with this file's StrongExt.
			fileUploadsDuringLastDay = fileUploadsDuringLastDay.Where(x => x.Extension == fi.StrongExt).ToList();
			return fileUploadsDuringLastDay.Count >= SettingsProvider.Instance.StaticPolicy.UploadLimitPerDayPerType;
		}
		private System.Type _source = typeof(UploadScheduler);

		private static readonly object _syncLock = new object();

		/// <summary>
		/// FileUpdatedException is thrown by EmulatorWrapper when FileUpdated is set.
		/// UploadLimitReachedException is thrown by WaitUntilUploadAllowed. Both are nested here,
		/// so callers name them as UploadScheduler.X.
		/// </summary>
		public class FileUpdatedException : Exception
		{
			public FileUpdatedException(string message) : base(message) { }
		}
		public class UploadLimitReachedException : Exception
		{
			public UploadLimitReachedException(string message) : base(message) { }

		}

	}
}
