/*
 * Quarantines, deletes and restores a single target, given as a file path or as an in-memory
 * content buffer. Each instance raises the calling thread's privileges until Dispose, and with
 * LockFile it holds a process-wide registration on the file's unique id, so instances for the same
 * file run one after another. CheckFalsePositives computes the hashes that BackupFile and
 * BackupFileStream write into the metadata, so it has to run before them. Backups become
 * password-protected archives in the quarantine folder, and a background thread then copies each
 * one to an optional central location. The static methods terminate processes after a
 * false-positive check.
 */
using EPNetUtils.Entities;
using EPNetUtils.Helper;
using EPNetUtils.Helper.FileSecurity;
using EPNetUtils.Helper.Log;
using EPNetUtils.NativeCode;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationServiceContractLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;

namespace QuarantineOperationsLib
{
	/// <summary>
	/// LockFile makes the constructor validate the path and wait for an exclusive registration of
	/// its file id.
	/// </summary>
	public enum QuarantineOperationsFlags
	{
		None = 0,
		LockFile = 1,
		FileStream = 2,
	}

	public sealed class QuarantineOperations : IDisposable
	{
		private static readonly Type _source = typeof(QuarantineOperations);

		/// <summary>
		/// Holds the ids of files currently registered by some instance. RegisterFile and
		/// UnRegisterFile change it only under _lock, so that Wait and PulseAll work.
		/// </summary>
		private static ConcurrentHashSet<int> filesUnderProcessing = new ConcurrentHashSet<int>();

		private static object _lock = new object();
		private readonly string _filePath;
		private readonly byte[] _fileContent;
		private int _fileId;
		/// <summary>
		/// Becomes true only in Validate. UnRegisterFile relies on it to avoid removing an id that
		/// this instance never obtained.
		/// </summary>
		private bool _fileIdValid;
		/// <summary>
		/// Set before the false-positive exception is thrown, so a second call returns at once
		/// without rechecking or throwing.
		/// </summary>
		private bool _checkFalsePositives;
		/// <summary>
		/// Filled only by CheckFalsePositives. GetMetadata reads its Md5 and Sha1 for the backup
		/// metadata.
		/// </summary>
		private HashDetails _hashDetails;
		/// <summary>
		/// True when a content buffer was given. It selects the hash source, skips the ownership
		/// checks on disk and chooses the stream branch in GetMetadata.
		/// </summary>
		private bool _isFileStream;
		internal QuarantineOperationsFlags Flags { get; private set; }

		private AdjustPrivilegeHelper _privilegeHelper;

		/// <summary>
		/// Adds a directory read from a registry value to assembly resolution, before any member of
		/// this type runs.
		/// </summary>
		static QuarantineOperations()
		{
			AssemblyResolverHelper.AddDirectoryFromSoftwareRegistry("WeldeVel\\Endpoint Security\\Reputation", "InstallDir");
		}

		/// <summary>
		/// Neither a path nor flags are given, so only the privileges are applied and no file is
		/// registered.
		/// </summary>
		internal QuarantineOperations()
			: this(null, null, QuarantineOperationsFlags.None)
		{

		}

		public QuarantineOperations(string filePath) : this(filePath, null, QuarantineOperationsFlags.LockFile)
		{
		}

		/// <summary>
		/// Without LockFile the file is neither checked nor registered, so other instances can work
		/// on the same file concurrently.
		/// </summary>
		public QuarantineOperations(string filePath, byte[] fileContent, QuarantineOperationsFlags flags)
		{
			Flags = flags;
			_filePath = filePath;
			_fileContent = fileContent;
			_isFileStream = _fileContent != null;
			_fileIdValid = false;
			// On any failure, such as a missing file or a directory path, the error is logged and
			// Dispose releases the privileges and any registration before the exception is
			// rethrown.
			try
			{
				ApplyThreadPrivileges();
				if (Flags.HasFlag(QuarantineOperationsFlags.LockFile))
				{
					Validate();
					RegisterFile();
				}
			}
			catch (Exception ex)
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "QuarantineOperations error {0}", ex);
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// The registration is released first, which wakes waiting instances, and the thread
		/// privileges are restored after it.
		/// </summary>
		public void Dispose()
		{
			UnRegisterFile();
			RestoreThreadPrivileges();
		}

		/// <summary>
		/// The unique file id, not the path, is the registration key. A null path passes here
		/// because buffer-only instances have nothing on disk to check.
		/// </summary>
		private void Validate()
		{
			if (_filePath == null) return;
			if (!File.Exists(_filePath))
				throw new FileNotFoundException(_filePath);
			if (DirectoryHelper.IsDirectory(_filePath))
				throw new ArgumentException(string.Format("{0} is a directory", _filePath));
			_fileIdValid = FileHelper.GetFileUniqueId(_filePath, ref _fileId);
			if (!_fileIdValid)
				throw new Exception(string.Format("Could not generate id for {0}", _filePath));
		}
		private void RegisterFile()
		{
			if (_filePath == null)
				return;

			CallbackLogManager.Instance.DebugFormat(_source, "Registering file {0} with id {1}", _filePath, _fileId);
			lock (_lock)
			{
				// Monitor.Wait releases _lock so that UnRegisterFile can enter. The loop retries
				// TryAdd because PulseAll wakes every waiter and only one of them can add a given
				// id.
				while (!filesUnderProcessing.TryAdd(_fileId))
					Monitor.Wait(_lock);
				CallbackLogManager.Instance.DebugFormat(_source, "Id {0} is registered", _fileId);
			}
		}
		private void UnRegisterFile()
		{
			if (_filePath == null || !_fileIdValid) return;
			CallbackLogManager.Instance.DebugFormat(_source, "Unregistering id {0}", _fileId);
			lock (_lock)
			{
				filesUnderProcessing.TryRemove(_fileId);
				// PulseAll rather than Pulse, because the waiters may be waiting for different ids
				// and each must recheck its own.
				Monitor.PulseAll(_lock);
			}
		}

		private void ApplyThreadPrivileges()
		{
			List<Privilege> privileges = new List<Privilege>
					{
						Privilege.SE_BACKUP_PRIVILEGE,
						Privilege.SE_RESTORE_PRIVILEGE,
						Privilege.SE_TAKE_OWNERSHIP_PRIVILEGE,
						Privilege.SE_SECURITY_PRIVILEGE,
						Privilege.SE_DEBUG_PRIVILEGE
					};

			// The helper adjusts the current thread's token and is kept until Dispose restores it.
			_privilegeHelper = new AdjustPrivilegeHelper(TokenSource.CurrentThread, privileges);
		}

		private void RestoreThreadPrivileges()
		{
			if (_privilegeHelper != null)
				_privilegeHelper.Dispose();
		}

		private HashDetails GetHashDetails()
		{
			// Wrapped in a delegate so the retry below repeats exactly the same hash source.
			Func<HashDetails> action = () => !_isFileStream ? HashDetailsHelper.GetHashDetails(_filePath) : HashDetailsHelper.GetHashDetails(_fileContent);
			try
			{
				return action.Invoke();
			}
			catch (FileNotFoundException ex)
			{
				// A missing file is rethrown at once, because killing lock holders cannot help.
				CallbackLogManager.Instance.InfoFormat(_source, "GetHashDetails FileNotFoundException: {0}", ex);
				throw;
			}
			catch (Exception ex)
			{
				CallbackLogManager.Instance.InfoFormat(_source, "GetHashDetails Exception: {0}", ex);
				// Any other error is treated as a lock on the file: the processes using it are
				// terminated, then the hashing is retried once and a second failure propagates.
				ReleaseFileLocks(_filePath);
				return action.Invoke();
			}
		}

		public void DeleteFile()
		{
			// The missing-file check is inside the try block, so it also ends in a reboot-delete
			// mark. A FalsePositiveTerminationException is swallowed without that mark.
			try
			{
				if (!File.Exists(_filePath))
					throw new FileNotFoundException(_filePath);

				CallbackLogManager.Instance.InfoFormat(_source, "Delete starts for file='{0}'", _filePath);

				FileSecurityHelper.TakeOwnership(Path.GetDirectoryName(_filePath));
				ReleaseFileLocks(_filePath);
				// Normal attributes remove read-only flags that would block the deletion.
				File.SetAttributes(_filePath, FileAttributes.Normal);

				// With more than one hard link only this name is removed, and the other links keep
				// the data.
				if (FileHelper.GetFileLinkCount(_filePath) <= 1)
					File.Delete(_filePath);
				else
					FileHelper.Unlink(_filePath);
			}
			catch (FalsePositiveTerminationException)
			{
			}
			catch (Exception e)
			{
				// Every other failure schedules the file for deletion at reboot and is raised
				// again as RebootRequiredException carrying the original message.
				CallbackLogManager.Instance.ErrorFormat(_source, "Unable to delete file -> try to flag it to delete it after reboot - Exception={0}", e);
				FileHelper.MarkToDeleteAfterReboot(_filePath);
				throw new RebootRequiredException(e.Message);
			}
		}

		internal void ReleaseFileLocks(string filePath)
		{
			Rstrtmgr.REBOOT_REASON reboot_reason = Rstrtmgr.REBOOT_REASON.RmRebootReasonNone;

			// The helper fills reboot_reason for the whole set of processes, not for each one.
			var processes = FileHelper.GetProcessesUsingFile(filePath, ref reboot_reason);
			foreach (int procId in processes)
			{
				try
				{
					// A reboot reason that names a critical process, a critical service or the
					// detected self stops the loop at its first pass, so no process is terminated.
					if ((reboot_reason & (Rstrtmgr.REBOOT_REASON.RmRebootReasonCriticalProcess | Rstrtmgr.REBOOT_REASON.RmRebootReasonCriticalService | Rstrtmgr.REBOOT_REASON.RmRebootReasonDetectedSelf)) != 0)
						break;

					// ignoreReputation is false, so the false-positive rules apply. A failure is
					// only logged and the next pid is tried.
					TerminateProcess(procId, false);
				}
				catch (Exception ex)
				{
					CallbackLogManager.Instance.ErrorFormat(_source, "ReleaseFileLocks: Unable to terminate process {0} : {1}", procId, ex.ToString());
				}
			}
		}

		/// <summary>
		/// For a path target, existence and ownership are ensured before hashing. A true answer
		/// from the false-positive check raises FalsePositiveDeletionException.
		/// </summary>
		public void CheckFalsePositives(bool ignoreReputation)
		{
			if (_checkFalsePositives)
				return;

			if (!_isFileStream)
			{
				if (!File.Exists(_filePath)) throw new FileNotFoundException(_filePath);
				FileSecurityHelper.TakeOwnership(_filePath);
			}

			CallbackLogManager.Instance.InfoFormat(_source, "GetHashDetails starts for file='{0}'", _filePath);
			_hashDetails = GetHashDetails();
			CallbackLogManager.Instance.InfoFormat(_source, "HashDetails for file='{0}': {1}",_filePath, _hashDetails.ToString());
			bool res = FalsePositiveHelper.CheckFalsePositiveDeletion(_filePath, _hashDetails.Md5, _hashDetails.ToIEnumerableString(), ignoreReputation);
			_checkFalsePositives = true;
			if (res)
				throw new FalsePositiveDeletionException(string.Format("file '{0}'", _filePath));
		}

		/// <summary>
		/// Checks the destination first, then extracts the archive named in metadata.QuarantinePath
		/// with the configured password, and applies the saved attributes and ACL last.
		/// </summary>
		public void RestoreFile(string pathToRestore, FileMetadata metadata, bool overwrite)
		{
			ShouldRestore(pathToRestore, overwrite);
			new ZipOperations(
				  SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password
				).Decompress(metadata.QuarantinePath, pathToRestore);
			RestoreAccessControl(pathToRestore, metadata);
		}

		private static void RestoreAccessControl(string path, FileMetadata metadata)
		{
			FileInfo fileInfo = new FileInfo(path);
			// Attributes are applied only when the metadata carries them; file-stream backups have
			// none.
			if (metadata.Attributes.HasValue)
				fileInfo.Attributes = metadata.Attributes.Value;

			FileSecurity fileSecurity = metadata.FileSecurity;
			if (fileSecurity != null)
				FileSecurityHelper.TrySetAccessControl(path, fileSecurity);
		}

		public void ShouldRestore(string pathToRestore, bool overwrite)
		{
			CallbackLogManager.Instance.DebugFormat(_source, "ShouldRestore(path='{0}', overwrite={1})", pathToRestore, overwrite);
			// An existing file blocks the restore unless overwrite is set.
			if (!overwrite && File.Exists(pathToRestore))
				throw new Exception("File already exists");
			// A reparse point on the path or on any parent directory cancels the restore, so
			// extraction cannot be redirected to the target of that reparse point.
			if (ReparsePointHelper.ExistsOrExistsInParentDirectories(pathToRestore))
			{
				string reparseTarget = ReparsePointHelper.GetTargetOrGetTargetInParentDirectories(pathToRestore, false);
				CallbackLogManager.Instance.WarnFormat(_source, "path'{0}' contains a reparse point that targets '{1}' so the restoration is canceled", pathToRestore, reparseTarget);
				throw new Exception(string.Format("path '{0}' contains a reparse point that targets '{1}'", pathToRestore, reparseTarget));
			}
		}

		public FileMetadata BackupFile(ClientIdentifier clientId)
		{
			if (!File.Exists(_filePath))
				throw new FileNotFoundException(_filePath);

			CallbackLogManager.Instance.InfoFormat(_source, "Backup starts for file='{0}'", _filePath);

			// Ownership is taken before the security descriptor is read and the file is opened.
			FileSecurityHelper.TakeOwnership(_filePath);
			var fileSecurity = FileSecurityHelper.GetFileSecurity(_filePath);

			FileMetadata metadata = null;
			// FileShare.ReadWrite lets the file be read while other handles still have it open for
			// writing.
			using (var source = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				metadata = GetMetadata(fileSecurity, clientId, _hashDetails);
				new ZipOperations(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password)
					.Compress(source, metadata.QuarantinePath, metadata);
			}
			// Starts only after the archive is complete, so the background copy sees the final
			// file.
			CopyQuarantineFileToCentralLocation(metadata);
			return metadata;
		}
		

		public FileMetadata BackupFileStream(ClientIdentifier clientId)
		{
			CallbackLogManager.Instance.InfoFormat(_source, "Backup file stream starts");

			FileMetadata metadata = null;
			using (var source = new MemoryStream(_fileContent))
			{
				// With no file on disk, an administrator security descriptor is stored in the
				// metadata instead.
				var fileSecurity = FileSecurityConverter.MakeAdministratorFileSecurity();
				metadata = GetMetadata(fileSecurity, clientId, _hashDetails);

				new ZipOperations(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password)
					.Compress(source, metadata.QuarantinePath, metadata);
			}
			CopyQuarantineFileToCentralLocation(metadata);
			return metadata;
		}

		private FileMetadata GetMetadata(FileSecurity fileSecurity, ClientIdentifier clientId, HashDetails md5AndSha)
		{
			FileSecurityInfo fileSecurityInfo = FileSecurityConverter.ToFileSecurityInfo(fileSecurity);
			var metadata = new FileMetadata();

			metadata.InheritsAccess = fileSecurityInfo.InheritDACL;
			metadata.InheritsAudit = fileSecurityInfo.InheritSACL;
			metadata.IsFileStream = _isFileStream;
			metadata.FileSecurity = fileSecurity;
			metadata.OriginalPath = _filePath;
			// A fresh GUID names each archive, so two backups of the same file never overwrite
			// each other in the quarantine folder.
			metadata.QuarantineFileName = Guid.NewGuid().ToString();
			metadata.QuarantinePath = Path.Combine(PathProvider.QuarantineFolder, metadata.QuarantineFileName);
			metadata.ClientId = clientId;
			metadata.QuarantineDate = DateTime.UtcNow;
			metadata.ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			metadata.MD5HashString = md5AndSha.Md5;
			metadata.SHAHashString = md5AndSha.Sha1;
			metadata.MachineName = Environment.MachineName;
			metadata.FileOwner = fileSecurityInfo.Owner;

			// Path targets record the real attributes, write time and length. Buffers get the
			// current time and the buffer length and leave Attributes unset, which
			// RestoreAccessControl relies on.
			if (!_isFileStream)
			{
				FileInfo file = new FileInfo(metadata.OriginalPath);
				metadata.Attributes = file.Attributes;
				metadata.LastModificationTime = file.LastWriteTimeUtc;
				metadata.OriginalFileSize = (ulong)file.Length;
			}
			else
			{
				metadata.LastModificationTime = DateTime.UtcNow;
				metadata.OriginalFileSize = (ulong) _fileContent.Length;
			}

			return metadata;
		}

		internal static void CopyQuarantineFileToCentralLocation(FileMetadata fileMetadata)
		{
			// Runs on its own thread so the backup returns without waiting for the central copy.
			new Thread(
				() =>
				{
					try
					{
						var quarantineCopyDestination =
							SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineCopyDestination.Path;
						// An empty or whitespace destination disables the copy.
						if (!string.IsNullOrWhiteSpace(quarantineCopyDestination))
						{
							using (new ImpersonatorHelper())
							{
								// The copy runs under the identity ImpersonatorHelper sets up, is
								// undone when it is disposed, and overwrites a file of the same
								// name.
								File.Copy(fileMetadata.QuarantinePath,
									Path.Combine(quarantineCopyDestination, fileMetadata.QuarantineFileName), true);
							} // left impersonator Identity
						}
					}
					catch (Exception e)
					{
						// in case of any exception do not be blocked just log the exception and continue
						CallbackLogManager.Instance.ErrorFormat(_source,
							"An exception occurred during the copy of the quarantine file into the central location - Exception={0}",
							e);
					}
				}).Start();
		}

		/// <summary>
		/// The false-positive check and the ownership step run only when the executable path
		/// resolves, and an unresolved process is terminated directly. The result comes from
		/// HasExited after the termination call.
		/// </summary>
		public static bool TerminateProcess(Process p, bool ignoreReputation)
		{
			string path;
			if (ProcessHelper.TryGetFullPath(p, out path))
			{
				if (FalsePositiveHelper.CheckFalsePositiveTermination(path, p.Id, ignoreReputation))
					throw new FalsePositiveTerminationException(string.Format("process '{0}' ({1})", path, p.Id));
				CallbackLogManager.Instance.InfoFormat(_source, "Going to terminate the process '{0}' ({1})", path, p.Id);
				FileSecurityHelper.TakeOwnership(path);
				ProcessHelper.Terminate(p, 0xDEAD, 15000);
			}
			else
			{
				CallbackLogManager.Instance.InfoFormat(_source, "Going to terminate process pid:{0}", p.Id);
				ProcessHelper.Terminate(p, 0xDEAD, 15000);
			}
			if (p.HasExited)
			{
				CallbackLogManager.Instance.InfoFormat(_source, "The process '{0}' ({1}) terminated", path, p.Id);
				return true;
			}
			else
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "Failed to kill the process '{0}' ({1})", path, p.Id);
				return false;
			}
		}

		/// <summary>
		/// Any exception, a false-positive refusal included, becomes false.
		/// </summary>
		private static bool TryTerminateProcess(Process p, bool ignoreReputation)
		{
			try
			{
				return TerminateProcess(p, ignoreReputation);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void KillProcess(int pid)
		{
			TerminateProcess(pid, false);
		}

		/// <summary>
		/// GetProcessById throws when no process has the pid, and the bool result of the overload
		/// it calls is discarded.
		/// </summary>
		public static void TerminateProcess(int pid, bool ignoreReputation = false)
		{
			var process = Process.GetProcessById(pid);
			TerminateProcess(process, ignoreReputation);
		}

		public static void TerminateProcess(string executable, bool ignoreReputation = false)
		{
			var failed = 0;
			// Every process with that executable path is attempted even after a failure. For
			// example, three matches with one refusal terminate the other two and then throw.
			ProcessHelper.GetProcessByPath(executable)
				.ToList()
				.ForEach(
					process =>
					{
						if (!TryTerminateProcess(process, ignoreReputation))
						{
							failed++;
						}
					});

			if (failed != 0)
				throw new Exception(string.Format("Failed to kill the process '{0}'", executable));
		}
	}
}
