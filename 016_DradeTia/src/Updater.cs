/*
 * Runs one auto-update cycle. It compares the installed version with a version string fetched from
 * the web, downloads the matching installer into a cache file when needed, checks its embedded
 * signature and signer, and launches it. A named mutex, shared across processes, keeps cycles
 * apart, and a static timestamp blocks a second launch within ten minutes. Subclasses supply the
 * versions, URLs, file path and OEM. The public flags and counters record what cycles did, and
 * Serialize writes them as JSON, while Update wraps AutoUpdate and maintains FailCount.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DradeTia
{
	[DataContract]
	public abstract class Updater
	{
		/// <summary>
		/// Set by AutoUpdate when a fresh download's readable version still disagrees with the
		/// advertised version.
		/// </summary>
		protected internal bool ForceGateUntilRestart;

		/// <summary>
		/// Shared by every Updater in this process and by any other process opening the same name;
		/// it is created unowned.
		/// </summary>
		internal static readonly Mutex Mutex = new Mutex(false, "DRADETIA{f0e29fc5-65d9-42aa-8ce2-0a95f574fef8}");

		/// <summary>
		/// Starts a year back so the ten-minute gate in AutoUpdate cannot block the first cycle; it
		/// is static, so all instances share it and only a restart resets it.
		/// </summary>
		protected internal static DateTime LastUpdateExecuted = DateTime.Now.AddYears(-1);

		protected const string VERSION_FORMAT = "{0}_{1}_{2}_{3}";

		protected abstract Version CurrentVersion
		{
			get;
		}

		/// <summary>
		/// Once ForceGateUntilRestart is set, no cycle runs again until the process restarts,
		/// because nothing clears it.
		/// </summary>
		protected virtual bool CanUpdate
		{
			get
			{
				return !this.ForceGateUntilRestart;
			}
		}

		protected abstract string OEM
		{
			get;
		}

		protected abstract string VersionURL
		{
			get;
		}

		protected abstract string DownloadFormat
		{
			get;
		}

		protected abstract string InstallerFilePath
		{
			get;
		}

		protected virtual int ServiceTimeout
		{
			get
			{
				return 300000;
			}
		}

		protected virtual string InstallerParameters
		{
			get
			{
				// ExecuteInstaller passes this as the installer's argument string.
				return "/S";
			}
		}

		/// <summary>
		/// ResetProperties clears only NewerVersionAvailable, NewerVersionCached and
		/// InstallerDeleteFailed, so the counters and the other fields keep values from earlier
		/// cycles.
		/// </summary>
		[DataMember]
		public virtual bool NewerVersionAvailable
		{
			get;
			set;
		}

		[DataMember]
		public bool NewerVersionCached
		{
			get;
			set;
		}

		[DataMember]
		public bool NewerVersionUpgraded
		{
			get;
			set;
		}

		[DataMember]
		public int GatedCount
		{
			get;
			set;
		}

		[DataMember]
		public int UpgradeAlreadyRunningCount
		{
			get;
			set;
		}

		[DataMember]
		public int FailCount
		{
			get;
			set;
		}

		[DataMember]
		public int UpToDateCount
		{
			get;
			set;
		}

		[DataMember]
		public bool InstallerDeleteFailed
		{
			get;
			set;
		}

		[DataMember]
		public bool InstallerDirectoryFailed
		{
			get;
			set;
		}

		[DataMember]
		public int DownloadFailedCount
		{
			get;
			set;
		}

		[DataMember]
		public int DownloadAttemptCount
		{
			get;
			set;
		}

		[DataMember]
		public string DownloadFailedReason
		{
			get;
			set;
		}

		[DataMember]
		public bool InstallerCorrupt
		{
			get;
			set;
		}

		[DataMember]
		public string InstallerSigner
		{
			get;
			set;
		}

		protected Updater()
		{
		}

		/// <summary>
		/// Returns INDETERMINATE when gated by CanUpdate, the mutex timeout or a recent launch;
		/// SUCCESS when up to date or the installer was launched; ERROR on download, version,
		/// signature or launch failure, or on any exception.
		/// </summary>
		protected eAUTO_UPDATE_RESULT AutoUpdate()
		{
			if (!this.CanUpdate)
			{
				Logger.Info("AutoUpdate gated, CanUpdate is false");
				this.GatedCount++;
				return eAUTO_UPDATE_RESULT.INDETERMINATE;
			}
			// Runs before the mutex wait, so a cycle that times out on the mutex has still cleared
			// the three flags.
			this.ResetProperties();
			// Lets finally release only a mutex this cycle acquired, since ReleaseMutex on a mutex
			// the thread does not own throws.
			bool mutexAcquired = false;
			try
			{
				Logger.Info("AutoUpdate waiting on Mutex");
				// Waits up to 20 seconds; a timeout means another cycle holds the mutex.
				if (!Updater.Mutex.WaitOne(new TimeSpan(0, 0, 20)))
				{
					Logger.Info("Autoupdate cycle gated by mutex, there is already an update occurring.");
					this.UpgradeAlreadyRunningCount++;
					return eAUTO_UPDATE_RESULT.INDETERMINATE;
				}
				mutexAcquired = true;
				Logger.Info("AutoUpdate Mutex signaled, checking if another installer has been spawned");
				// With a launch at minute 0, a cycle at minute 7 compares minute -3 with minute 0
				// and is gated; at minute 11 it compares minute 1 and proceeds.
				if (EnvironmentSettings.Common.Now.AddMinutes(-10) < Updater.LastUpdateExecuted)
				{
					Logger.Info("Autoupdate cycle gated, there was a recent installer execution at {0}.", new object[]
					{
						Updater.LastUpdateExecuted.ToString()
					});
					return eAUTO_UPDATE_RESULT.INDETERMINATE;
				}
				Version availableVersion;
				// False covers both an older or equal version and a failed fetch or parse, so an
				// unreachable version URL also takes the up-to-date branch: it deletes any cached
				// installer, counts UpToDateCount and returns SUCCESS.
				this.NewerVersionAvailable = this.AvailableInstallerVersion(out availableVersion);
				if (!this.NewerVersionAvailable)
				{
					Logger.Info("Autoupdate cycle gated, current version {0} >= available version {1}.", new object[]
					{
						this.CurrentVersion,
						availableVersion
					});
					this.DeleteCachedInstaller();
					this.UpToDateCount++;
					return eAUTO_UPDATE_RESULT.SUCCESS;
				}
				Logger.Info("Autoupdate current version {0} should be upgraded to available version {1}.", new object[]
				{
					this.CurrentVersion,
					availableVersion
				});
				Version version;
				this.NewerVersionCached = this.CachedInstallerVersion(out version);
				// Downloads again when no cached file exists or the cached file's version is not
				// Equivalent to the advertised one.
				if (!this.NewerVersionCached || !version.Equivalent(availableVersion))
				{
					Logger.Info("Autoupdate needs to download installer for {0}", new object[]
					{
						availableVersion
					});
					if (version == OSUtils.VERSION_NONE)
					{
						Logger.Info("Cached installer version {0} will be deleted first.", new object[]
						{
							version
						});
					}
					// The old file is removed and the flag cleared before the download writes to
					// the same path.
					this.DeleteCachedInstaller();
					this.NewerVersionCached = false;
					if (!this.DownloadInstaller(availableVersion))
					{
						Logger.Info("Autoupdate cycle gated, unable to download or verify download.");
						return eAUTO_UPDATE_RESULT.ERROR;
					}
					// Rechecks the file just written. A version that cannot be read (VERSION_NONE)
					// is accepted, but a readable version that disagrees with the advertised one
					// sets ForceGateUntilRestart.
					this.NewerVersionCached = this.CachedInstallerVersion(out version);
					if (!this.NewerVersionCached || (version != OSUtils.VERSION_NONE && !version.Equivalent(availableVersion)))
					{
						Logger.Info("Autoupdate cycle gated, downloaded version {0} is not newer than current version {1} even though available version is {2}", new object[]
						{
							version,
							this.CurrentVersion,
							availableVersion
						});
						this.ForceGateUntilRestart = true;
						return eAUTO_UPDATE_RESULT.ERROR;
					}
				}
				Logger.Info("Autoupdate cached version exists, checking signer.");
				// A cached installer from an earlier cycle also reaches this point, so it is
				// verified again each cycle; SignedInstaller must pass and
				// Certificates.IsWeldeVelSigned must accept the file.
				if (!this.SignedInstaller() || !Certificates.IsWeldeVelSigned(this.InstallerFilePath))
				{
					Logger.Error("Deleting download since it is not unsigned, or the signer is not white-listed. {0}", new object[]
					{
						this.InstallerSigner
					});
					this.InstallerCorrupt = true;
					this.DeleteCachedInstaller();
					return eAUTO_UPDATE_RESULT.ERROR;
				}
				Logger.Info("Autoupdate posting request to upgrade to {0}.", new object[]
				{
					version
				});
				if (!this.ExecuteInstaller())
				{
					return eAUTO_UPDATE_RESULT.ERROR;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("AutoUpdate:  Exception=", ex);
				return eAUTO_UPDATE_RESULT.ERROR;
			}
			finally
			{
				if (mutexAcquired)
				{
					Updater.Mutex.ReleaseMutex();
				}
			}
			return eAUTO_UPDATE_RESULT.SUCCESS;
		}

		/// <summary>
		/// The returned flag is file existence alone; the version is whatever
		/// OSUtils.GetFileVersion reports for the path and is read before the existence check.
		/// </summary>
		protected internal bool CachedInstallerVersion(out Version version)
		{
			version = OSUtils.GetFileVersion(this.InstallerFilePath);
			return File.Exists(this.InstallerFilePath);
		}

		/// <summary>
		/// True only when the fetched text parses as a version newer than CurrentVersion; after a
		/// failed fetch the out value is VERSION_NONE, and after a failed parse it is whatever
		/// TryParse leaves.
		/// </summary>
		protected internal virtual bool AvailableInstallerVersion(out Version version)
		{
			string content;
			string error;
			if (!Net.GetWebStringSynchronous(this.VersionURL, out content, out error))
			{
				Logger.Info("Unable to get webversion from {0} because {1}", new object[]
				{
					this.VersionURL,
					error
				});
				version = OSUtils.VERSION_NONE;
				return false;
			}
			if (!Version.TryParse(content, out version))
			{
				return false;
			}
			return version.NewerThan(this.CurrentVersion);
		}

		/// <summary>
		/// Returns true when no file remains, either because it was already absent or because it
		/// was deleted and confirmed gone; a failed or throwing delete sets InstallerDeleteFailed.
		/// </summary>
		protected internal bool DeleteCachedInstaller()
		{
			try
			{
				if (File.Exists(this.InstallerFilePath))
				{
					File.Delete(this.InstallerFilePath);
					// Existence is checked again after Delete instead of assuming success.
					this.InstallerDeleteFailed = File.Exists(this.InstallerFilePath);
					return !this.InstallerDeleteFailed;
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Warning("Unable to installer file at {0} because an error occurred {1}", new object[]
				{
					this.InstallerFilePath,
					ex.Message
				});
				this.InstallerDeleteFailed = true;
			}
			return false;
		}

		/// <summary>
		/// Resolves the full path first so a relative InstallerFilePath is taken against the
		/// current directory; CreateDirectory does nothing when the directory already exists.
		/// </summary>
		protected internal bool EnsureDownloadPath()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.InstallerFilePath)));
			}
			catch (Exception ex)
			{
				Logger.Error(string.Format("Failed to set up updater directory: {0}", this.InstallerFilePath), ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false when the directory cannot be created or the fetch fails, and a failed
		/// fetch removes any partial file. DownloadAttemptCount counts only attempts that reach the
		/// network call.
		/// </summary>
		protected internal bool DownloadInstaller(Version InstallerVersion)
		{
			string error = null;
			string url = this.GenerateInstallerURL(InstallerVersion);
			Logger.Info("Setting up to download: {0}", new object[]
			{
				url
			});
			if (!this.EnsureDownloadPath())
			{
				this.InstallerDirectoryFailed = true;
				return false;
			}
			Logger.Info("Downloading: {0}", new object[]
			{
				url
			});
			this.DownloadAttemptCount++;
			if (!Net.GetWebFileSynchronous(url, this.InstallerFilePath, out error))
			{
				Logger.Error("Failed to download file: {0} to {1}.", new object[]
				{
					url,
					this.InstallerFilePath
				});
				this.DownloadFailedCount++;
				this.DownloadFailedReason = error;
				this.DeleteCachedInstaller();
				return false;
			}
			Logger.Error("Download complete: {0} to {1}.", new object[]
			{
				url,
				this.InstallerFilePath
			});
			return true;
		}

		protected internal bool SignedInstaller()
		{
			Logger.Info("Verify Embedded Signature.");
			string error;
			bool verified = Certificates.VerifyEmbeddedSignature(this.InstallerFilePath, out error);
			if (!verified)
			{
				Logger.Error("Failed to verify certificate of {0} because {1}", new object[]
				{
					this.InstallerFilePath,
					error
				});
				this.InstallerSigner = "Unsigned";
			}
			else
			{
				string signerName;
				string signerNameErr;
				if (Certificates.GetSignerName(this.InstallerFilePath, out signerName, out signerNameErr))
				{
					this.InstallerSigner = signerName;
				}
				else
				{
					this.InstallerSigner = signerNameErr;
				}
			}
			return verified;
		}

		protected internal string GenerateInstallerURL(Version version)
		{
			return string.Format(this.DownloadFormat, new object[]
			{
				version.Major,
				version.Minor.ToString("D3"),
				version.Build.ToString("D4"),
				version.Revision.ToString("D3")
			});
		}

		/// <summary>
		/// Checks in order: the literal test, then qa plus a tester name from the registry, then
		/// the lower-cased OEM, with za when it is null. Example: OEM ABC with isBeta gives abcqa.
		/// </summary>
		protected string OemForWebLookup(string oem, bool isBeta = false)
		{
			if ("test".Equals(oem))
			{
				return "test";
			}
			if (Updater.UpdaterStore.Instance.TesterName != null)
			{
				return "qa" + Updater.UpdaterStore.Instance.TesterName;
			}
			if (isBeta)
			{
				return (oem ?? "za").ToLower() + "qa";
			}
			return (oem ?? "za").ToLower();
		}

		private void ResetProperties()
		{
			this.NewerVersionAvailable = false;
			this.NewerVersionCached = false;
			this.InstallerDeleteFailed = false;
		}

		/// <summary>
		/// Looks for running processes named after the installer file without its extension, so a
		/// path ending in setup.exe is checked as setup. When none are found, it runs the installer
		/// in its own directory. It then sets NewerVersionUpgraded and LastUpdateExecuted once
		/// ExecuteProcess returns, which starts the ten-minute gate.
		/// </summary>
		private bool ExecuteInstaller()
		{
			Logger.Info("Execution of installer requested.");
			this.NewerVersionUpgraded = false;
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(this.InstallerFilePath);
			Process[] processesByName = Process.GetProcessesByName(fileNameWithoutExtension);
			if (processesByName != null && processesByName.Length > 0)
			{
				Logger.Error("Installer \"{0}\" is already running.", new object[]
				{
					fileNameWithoutExtension
				});
				return false;
			}
			Logger.Info("Another installer is not running.");
			string directoryName = Path.GetDirectoryName(this.InstallerFilePath);
			string stdout = "";
			string stderr = "";
			ProcessExecutor.ExecuteProcess(this.InstallerFilePath, this.InstallerParameters, directoryName, 0, true, null, out stdout, out stderr);
			this.NewerVersionUpgraded = true;
			Updater.LastUpdateExecuted = EnvironmentSettings.Common.Now;
			Logger.Info("Installer was executed. LastUpdateExecuted set to {0}", new object[]
			{
				Updater.LastUpdateExecuted.ToString()
			});
			return true;
		}

		/// <summary>
		/// FailCount counts consecutive ERROR results, and SUCCESS and INDETERMINATE both reset it;
		/// the sequence ERROR, ERROR, INDETERMINATE leaves it at 2 and then 0.
		/// </summary>
		public virtual eAUTO_UPDATE_RESULT Update()
		{
			eAUTO_UPDATE_RESULT result = this.AutoUpdate();
			if (result != eAUTO_UPDATE_RESULT.SUCCESS)
			{
				if (result != eAUTO_UPDATE_RESULT.INDETERMINATE)
				{
					this.FailCount++;
				}
				else
				{
					this.FailCount = 0;
				}
			}
			else
			{
				this.FailCount = 0;
			}
			return result;
		}

		/// <summary>
		/// Json.NET honours DataContract on the class, so only the DataMember properties are
		/// written, on a single line.
		/// </summary>
		public string Serialize()
		{
			return JsonConvert.SerializeObject(this, Formatting.None);
		}

		/// <summary>
		/// A private singleton over Registrystore, reached through Instance, that opts out of
		/// caching: DoesCache returns false and ResetCache does nothing.
		/// </summary>
		private class UpdaterStore : Registrystore
		{
			/// <summary>
			/// The holder's static field is built when SingletonImpl is first used; the explicit
			/// static constructor stops the runtime from initializing it earlier.
			/// </summary>
			private class SingletonImpl
			{
				internal static readonly UpdaterStore instance = new UpdaterStore();

				static SingletonImpl()
				{
				}

				public SingletonImpl()
				{
				}
			}

			public static UpdaterStore Instance
			{
				get
				{
					return UpdaterStore.SingletonImpl.instance;
				}
			}

			/// <summary>
			/// Read on every access from the testerName value under APP_LM_REG_KEY. It is null when
			/// the value is absent, and any non-null value makes OemForWebLookup return a qa key.
			/// </summary>
			public string TesterName
			{
				get
				{
					string appRegKey = EnvironmentSettings.Common.APP_LM_REG_KEY;
					string result = base.Get(appRegKey, "testerName", (string)null);
					if (result != null)
					{
						Logger.Info("Updater found key {0}/testerName with value {0}", new object[]
						{
							result
						});
					}
					return result;
				}
			}

			private UpdaterStore()
			{
			}

			protected override bool DoesCache()
			{
				return false;
			}

			protected override void ResetCache(object sender, EventArgs e)
			{
			}
		}
	}
}
