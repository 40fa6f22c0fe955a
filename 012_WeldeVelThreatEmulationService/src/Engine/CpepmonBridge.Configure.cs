/*
 * Connects the service to a kernel file-system filter over a communication port and keeps that
 * filter configured. Configure pushes the operating mode, maximum file size, process exclusions
 * and file signatures with their trailers and associated applications, then restarts a watcher on
 * the per-user Classes hives of HKEY_USERS. A registry change flags a pending update that a
 * one-minute timer turns into a full resend of the stored signatures under _SignatureLock.
 * KickStart opens _cpepmonPort and starts the background reader, and ShutDown stops the watcher
 * and thread and closes the port, both under _lock. The remaining methods map files from the
 * kernel into streams, copy them to hashed backups and delete those backups.
 */
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.FileType;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils.Helper.Log;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    using File = System.IO.File;

    public partial class CpepmonBridge
    {
        /// <summary>
        /// Replaces all signature rules in the driver and rebuilds the extension-to-application
        /// map. Signatures with a Subtype are skipped. For each other signature, the base signature
        /// is sent first, and only if the driver accepts it are its trailers, associated processes
        /// and commit sent. The lists and the new map are stored at the end, so later
        /// reconfigurations resend the same input.
        /// </summary>
        private void ConfigureAssociations(List<Signature> signatures, List<string> eligibleExts)
        {
            // Configure and the registry timer both call this; the lock keeps their
            // clear-then-send sequences from interleaving on the driver.
            lock (_SignatureLock)
            {
                //clean old signature rules
                using (var notif = TeControlMessageWrapper.BuildClearFileSignaturesRequest())
                {
                    // Failures are ignored here; with an empty signature list, this clear is the
                    // only message sent, leaving the driver with no signature rules.
                    FilterSendMessagedWrapped(notif, nonThrow: true);
                }

                // Built from scratch on every call and assigned to _applicationAssociations only
                // after all messages are sent, so applications no longer in the registry drop out.
                var newAppAssoc = new Dictionary<string, HashSet<string>>();
                foreach (var signature in signatures)
                {
                    // Signatures with a subtype get no base-signature message.
                    if (signature.Subtype != null)
                        continue;

                    using (var notif = TeControlMessageWrapper.BuildFileSignatureRequest(signature))
                    {
                        // A signature the driver rejects gets no trailers, no associations and no
                        // commit, and its extensions do not enter the new map.
                        if (FilterSendMessagedWrapped(notif, nonThrow: true))
                        {
                            if (signature.sigTrailers != null)
                            {
                                foreach (var trailer in signature.sigTrailers)
                                {
                                    // One message per trailer, keyed by signature.Id and carrying
                                    // the magic bytes with their offset and the origin that offset
                                    // is measured from.
                                    using (var sigTrailerNotification = TeControlMessageWrapper.BuildFileSignatureTrailerRequest(signature.Id, trailer.MagicBytes, trailer.OffsetInFile, trailer.OffsetOrigin))
                                    {
                                        // A failed trailer is only logged; the signature is still
                                        // committed below.
                                        if (!FilterSendMessagedWrapped(sigTrailerNotification, nonThrow: true))
                                        {
                                            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.ERR, "***SIG Failed to sent Trailer for signature {0}", signature.Id);
                                        }
                                    }
                                }
                            }

                            foreach (var ext in signature.Exts)
                            {
                                // Applications registered for this extension; IsArchive is passed
                                // through so archive signatures can be resolved differently.
                                foreach (var application in AssociatedApplicationsHelper.GetAssociationsRegistry(ext, signature.IsArchive))
                                {
                                    var app = application;

                                    // The HashSet removes repeats, e.g. two signatures listing the
                                    // same extension with the same application store it once, but
                                    // a message is still sent each time.
                                    if (newAppAssoc.ContainsKey(ext))
                                        newAppAssoc[ext].Add(app);
                                    else
                                        newAppAssoc[ext] = new HashSet<string>() { app };

                                    using (var appNotif = TeControlMessageWrapper.BuildAssociatedProcessRequest(signature, app))
                                    {
                                        FilterSendMessagedWrapped(appNotif, nonThrow: true);
                                    }
                                }

                                // Every other signature's extensions are walked too, and their
                                // applications are sent paired with the current signature, not
                                // with sig. With signatures A and B, A is sent with the
                                // applications of both A's and B's extensions, and this inner walk
                                // repeats once for each extension of A.
                                foreach (var sig in signatures.Where(x => x != signature))
                                {
                                    foreach (var innerExt in sig.Exts)
                                    {
                                        foreach (var application in AssociatedApplicationsHelper.GetAssociationsRegistry(innerExt, sig.IsArchive))
                                        {
                                            var app = application;


                                            if (newAppAssoc.ContainsKey(innerExt))
                                                newAppAssoc[innerExt].Add(app);
                                            else
                                                newAppAssoc[innerExt] = new HashSet<string>() { app };

                                            using (var appNotif = TeControlMessageWrapper.BuildAssociatedProcessRequest(signature, app))
                                            {
                                                FilterSendMessagedWrapped(appNotif, nonThrow: true);
                                            }
                                        }
                                    }
                                }
                            }

                            // First() throws InvalidOperationException when Exts is empty, so a
                            // signature with no extensions ends the method before the commit and
                            // before the fields below are updated.
                            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, "Sending commit request for sig: {0} ({1})", signature.Id, signature.Exts.First());
                            using (var notifCommit = TeControlMessageWrapper.BuildFileSignatureCommitRequest(signature))
                            {
                                FilterSendMessagedWrapped(notifCommit, nonThrow: true);
                            }

                        }
                    }
                }
                // TimerCallback and ReconfigureAssociations read these two lists back to resend
                // the same configuration.
                _applicationAssociations = newAppAssoc;
                _reportedSignatures = signatures;
                _eligibleExts = eligibleExts;
            }
        }

        /// <summary>
        /// Mode and size are stored in fields before sending. The enable, max-size and
        /// exclusion-clear messages are sent with nonThrow false, so their failure aborts the call,
        /// while individual exclusions and signatures only fail silently.
        /// </summary>
        public void Configure(OperatingModeEnum bmMode, uint maxFileSize, List<Signature> signatures, List<ExclusionEntry> processExclusions, List<string> eligibleExts)
        {
            _OperatingMode = bmMode;
            _maxFileSize = maxFileSize;

            using (var notif = TeControlMessageWrapper.BuildEnableRequest(_OperatingMode))
            {
                FilterSendMessagedWrapped(notif, nonThrow: false);
            }

            using (var notif = TeControlMessageWrapper.BuildMaxFileSizeRequest(_maxFileSize))
            {
                FilterSendMessagedWrapped(notif, nonThrow: false);
            }

            #region Process Exclusions
            // Exclusions are cleared before re-adding, so calling Configure again replaces rather
            // than appends.
            using (var notif = TeControlMessageWrapper.BuildClearProcessExclusionRequest())
            {
                FilterSendMessagedWrapped(notif, nonThrow: false);
            }

            foreach (var excl in processExclusions)
            {
                // ProcessMd5 is used when set; otherwise the entry's Md5 is sent in its place.
                using (var notif = TeControlMessageWrapper.BuildProcessExclusionRequest(excl.ProcessSignerName, excl.ProcessPath, excl.ProcessMd5 ?? excl.Md5, excl.ProcessOriginalName))
                {
                    FilterSendMessagedWrapped(notif, nonThrow: true);
                }
            }
            #endregion

            #region Signatures and Associations
            ConfigureAssociations(signatures, eligibleExts);
            #endregion

            // The registry watcher is rebuilt on every Configure call, picking up user hives
            // loaded since the previous call.
            InitRegistryMonitor();
        }

        /// <summary>
        /// Resends the last configuration passed to ConfigureAssociations without new input.
        /// </summary>
        private void ReconfigureAssociations()
        {
            ConfigureAssociations(_reportedSignatures, _eligibleExts);
        }


        /// <summary>
        /// Creates the monitor on first use, then stops it and drops its old keys before
        /// registering each HKEY_USERS subkey whose name contains "_Classes", the per-user class
        /// registration hives where file associations are kept.
        /// </summary>
        private void InitRegistryMonitor()
        {
            if (_registryMonitor == null)
            {
                _registryMonitor = new EPNetUtils.Helper.RegistryListMonitorHelper();
            }

            _registryMonitor.Stop();
            _registryMonitor.ClearRegistries();

            var users = Registry.Users.GetSubKeyNames();
            foreach (var user in users)
            {
                if (user.Contains("_Classes"))
                {
                    _registryMonitor.AddRegistry(Registry.Users.OpenSubKey(user));
                }
            }

            _registryMonitor.RegChanged += RegistryMonitorCallback;
            _registryMonitor.Start();
        }

        /// <summary>
        /// A no-op when InitRegistryMonitor never ran. Disposing the timer also stops the periodic
        /// check, so no reconfiguration starts from it afterwards.
        /// </summary>
        private void StopRegistryMonitor()
        {
            if (_registryMonitor == null)
                return;

            _registryMonitor.Stop();
            _registryMonitor.ClearRegistries();
            _registryMonitor.RegChanged -= RegistryMonitorCallback;

            if (_registryUpdateTimer != null)
            {
                _registryUpdateTimer.Dispose();
                _registryUpdateTimer = null;
            }
        }

        /// <summary>
        /// Runs each minute once the timer exists. DateTime.MinValue means no pending change, so a
        /// tick with nothing flagged does nothing. A change flagged at second 5 is sent at the tick
        /// around second 65, and any further changes before that tick are folded into the same
        /// resend.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void TimerCallback(object state)
        {
            if (_lastRegistryUpdate != DateTime.MinValue)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, "Associations registry changed, updating kernel.");
                ConfigureAssociations(_reportedSignatures, _eligibleExts);
                // Reset only after the resend, so a change flagged during it is overwritten and
                // waits for the next registry event.
                _lastRegistryUpdate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Only flags the change and creates the timer on the first event, with a one-minute delay
        /// and one-minute period. Later events reuse that timer, so bursts of registry writes cause
        /// at most one resend per minute.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void RegistryMonitorCallback(object sender, EventArgs e)
        {
            _lastRegistryUpdate = DateTime.Now;
            if (_registryUpdateTimer == null)
            {
                _registryUpdateTimer = new Timer(new TimerCallback(TimerCallback), /*no state*/ null, new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0));
            }
        }

        /// <summary>
        /// Returns the cached DevicePath when the file has no valid driver database index.
        /// Otherwise it asks the driver for the file's current name, so a file renamed since the
        /// event is still found.
        /// </summary>
        public string GetLatestFileDevicePath(FileInfo fi)
        {
            if (fi.CpepmonDbIndex == _invalidDbIndex)
                return fi.DevicePath;

            int outbuf = 0;

            var request = TeControlMessageWrapper.BuildGetLatestFileNameRequest(fi.CpepmonDbIndex);
            using (request)
            {
                IntPtr tmp = IntPtr.Zero;
                // The reply buffer is 65535 bytes; the name is read back as a null-terminated
                // UTF-16 string from it.
                int tmpsize = 65535; // large enough for win2003
                try
                {
                    tmp = Marshal.AllocHGlobal(tmpsize);
                    // Zeroing means a reply shorter than the buffer is followed by zero bytes,
                    // where PtrToStringUni stops.
                    NativeMethods.RtlZeroMemory(tmp, tmpsize);

                    uint hr = NativeMethods.FilterSendMessage(_cpepmonPort, request.MemPtr, request.RequestSize, tmp, tmpsize, ref outbuf);

                    // A nonzero status from FilterSendMessage is turned into an exception carrying
                    // that code; the finally block still frees the buffer.
                    if (hr != 0)
                    {
                        throw new Exception(string.Format("Can't FilterSendMessage GetLatestFileName: {0}", hr));
                    }

                    string ret = Marshal.PtrToStringUni(tmp);
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF,
                        "Got last known path for db index '{0}': '{1}'", fi.CpepmonDbIndex, ret);
                    return ret;
                }
                finally
                {
                    if (tmp != IntPtr.Zero) Marshal.FreeHGlobal(tmp);
                }
            }
        }

        /// <summary>
        /// Opens the filter port and starts the reader thread. It returns at once when the port is
        /// already open, so repeated calls are harmless until ShutDown clears _cpepmonPort.
        /// </summary>
        public void KickStart()
        {
            lock (_lock)
            {
                #region _ConnectToFilterPort
                // if sys management has successfully connected, avoid repeating
                if (_cpepmonPort != IntPtr.Zero) return;
                #region _CleanupOpeningDirectory
                {
                    // Leftover backups are cleared before the connection is made.
                    CleanupBackupDirectory();
                }
                #endregion

                // Bridge to the driver
                int outbuffer = 1;
                // The int value 1 is passed as the connection context, with its size taken from
                // Marshal.SizeOf; the port handle is written into _cpepmonPort.
                var ret = NativeMethods.FilterConnectCommunicationPort("\\CPEP_FORENSIC_FILTER_PORT", 0, ref outbuffer, Marshal.SizeOf(outbuffer), IntPtr.Zero, ref _cpepmonPort);

                if (ret != 0)
                    throw new Exception(string.Format("Can't connect to cpepmon: {0}", ret));

                {
                    // A 102400-byte unmanaged buffer handed to the reader thread, which frees it;
                    // it is not freed on this path.
                    int tfnSize = 102400;
                    IntPtr tfnPtr = Marshal.AllocHGlobal(tfnSize);
                    if (tfnPtr == IntPtr.Zero)
                    {
                        throw new Exception(string.Format("Can't Marshal.AllocHGlobal in CpepmonBridge.KickStart: {0}", Marshal.GetLastWin32Error()));
                    }

                    // The overlapped reader (CpepmonBridge.cs) owns and frees the buffer.
                    _workerThread = new Thread(
                        () =>
                        {
                            try
                            {
                                // The thread is a background thread, so it does not keep the
                                // process alive, and any exception it throws is logged instead of
                                // ending the process.
                                WorkerThread(tfnPtr, tfnSize);
                            }
                            catch (Exception error)
                            {
                                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.ERR, error);
                            }
                        }
                        )
                    { IsBackground = true };

                    _workerThread.Start();

                    #endregion

                    // Each drive is reported after the reader thread has started.
                    foreach (var drive in System.IO.DriveInfo.GetDrives())
                    {
                        ReportDriveInfo(drive);
                    }

                }
            } //lock
        }

        /// <summary>
        /// Tears down in reverse: registry watcher first so no reconfiguration is sent to a closing
        /// port, then the reader, then the port itself.
        /// </summary>
        public void ShutDown()
        {
            lock (_lock)
            {
                #region stop registry monitor
                StopRegistryMonitor();
                #endregion

                #region stop worker thread
                // Signals the reader to exit; the event is reset at the end so a later KickStart
                // can run a new reader.
                _isDeinitializing.Set();
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, "File System Monitoring thread - Stopping...");
                if (_workerThread != null)
                {
                    // Waits up to 5000 ms, then aborts a thread that is still running.
                    _workerThread.Join(5000);//wait 5 seconds for worker to stop
                    if (_workerThread.IsAlive)
                    {
                        _workerThread.Abort();
                    }
                }
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, "File System Monitoring thread - Stopped!");
                _workerThread = null;
                #endregion
                #region Remove the port and restore callbacks
                // Zeroing the handle lets the next KickStart reconnect instead of returning early.
                NativeMethods.CloseHandle(_cpepmonPort);
                _cpepmonPort = IntPtr.Zero;
                _onFileWritten = null;
                #endregion

                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN, "CpepmonBridge deinitialized");
                _isDeinitializing.Reset();
            }
        }

        #region Operations
        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch below receive the
        /// AccessViolationException that touching unmapped kernel memory raises. Returns a
        /// read-only stream over the kernel mapping of the file, or null when mapping is off,
        /// skipped or fails.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        unsafe private System.IO.Stream OpenFileInfoStreamImpersonatedRedirected(CpepmonFsFileEvent fileEvent)
        {
            FileInfo fi = fileEvent.FileInfo;

            if (SettingsProvider.Instance.FileMapEnable)
            {
                try
                {
                    // Files with any exclusive-access entry, or without a device path, are not
                    // mapped.
                    if (!IsInExcluviseAccessList(fileEvent) && fi.DevicePath != null)
                    {
                        bool r = false;
                        if (fi.KernelMapping == null)
                        {
                            // The mapping is requested only once per FileInfo; a mapping already
                            // present is reused.
                            r = FilterGetFileMapping(fi);
                            if (r && IsFileInfoHaveToReply(fileEvent)) fileEvent.ReplyMessage();
                        }
                        else
                        {
                            r = true;
                        }
                        if (r)
                        {
                            // An all-ones FileSize, 32-bit or 64-bit, is treated as unknown. The
                            // size from FileInfo is used when positive; otherwise the mapping is
                            // released and the exception is logged by the catch below.
                            if (fi.KernelMapping.FileSize == 0xFFFFFFFF || fi.KernelMapping.FileSize == 0xFFFFFFFFFFFFFFFF)
                            {
                                if (fi.Size > 0)
                                    fi.KernelMapping.FileSize = (ulong)fi.Size;
                                else
                                {
                                    FilterUnmapFileMapping(fileEvent);
                                    throw new Exception("Error: wrong File Mapping Size");
                                }
                            }
                            UnmanagedMemoryStream outStream = null;
                            outStream = new UnmanagedMemoryStream((byte*)fi.KernelMapping.BaseAddress.ToPointer(), (long)fi.KernelMapping.FileSize, (long)fi.KernelMapping.FileSize, System.IO.FileAccess.Read);
                            // cpepcli handshake with kernel mode
                            outStream.Read(_TestBuffer, 0, _TestbufferSize);
                            outStream.Seek(0, System.IO.SeekOrigin.Begin);

                            // The stream is kept on the FileInfo as well as returned.
                            fi.UnmanagedFileStream = outStream;
                            return outStream;
                        }
                    }
                    if (fi.CpepmonDbIndex == _invalidDbIndex)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
                        "Failed to get File Mapping because invalid DbIndex for file: {0}", fi.Path);
                    }
                }
                catch (AccessViolationException eav)
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
                       "AccessViolation to File Mapping: '{0}', for file: {1}", eav.Message, fi.Path);
                }
                catch (Exception er)
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
                       "Failed to get File Mapping message: '{0}', for file: {1}", er.Message, fi.Path);
                }
            }
            // Every path that reaches here returns null after replying to the event when the event
            // still needs a reply.
            if (IsFileInfoHaveToReply(fileEvent)) fileEvent.ReplyMessage();

            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
               "Fix NOT open file in old way: {0}", fi.Path);
            return null;
        }

        /// <summary>
        /// True when the event's exclusive-access list has any entry.
        /// </summary>
        private bool IsInExcluviseAccessList(CpepmonFsFileEvent fileEvent)
        {
            if (fileEvent.ExclusiveAccessList.Any()) return true;
            return false;
        }

        /// <summary>
        /// Copies the file to a new GUID-named .bak in the backup directory while computing SHA1
        /// and MD5 in one pass. Any path other than success still fills BackupPath with the partial
        /// file's path, or leaves it equal to Path on early exits, so RemoveFileInfoBackup can
        /// clean up. The finally block releases any kernel mapping on every path.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private BackupResult MakeFileInfoBackup(CpepmonFsFileEvent fileEvent, Stream originalStream)
        {
            FileInfo fileInfo = fileEvent.FileInfo;
            String resultingBackupPath = null;
            String digest = null, digest2 = null;
            try
            {
                // 0. Copy whole file to backup directory  2. Open for stream
                fileInfo.BackupPath = fileInfo.Path;
                #region Free space control
                // GetFiles is not recursive, so only files directly in the backup directory count
                // toward the limit.
                DirectoryInfo backupDir = new DirectoryInfo(SettingsProvider.Instance.StaticPolicy.BackupDir);
                System.IO.FileInfo[] files = backupDir.GetFiles();
                long backupDirSize = 0;
                foreach (System.IO.FileInfo fi in files)
                    backupDirSize += fi.Length;
                // The limit is in decimal megabytes: a limit of 500 allows 500,000,000 bytes.
                if (backupDirSize > SettingsProvider.Instance.StaticPolicy.BackupDirSizeLimit * 1000L * 1000)
                {
                    if (fileInfo.Md5 == null || fileInfo.Sha1 == null)
                    {
                        // Even when no backup is made, missing hashes are still computed from the
                        // stream so the caller gets them.
                        Utilities.CalcStreamHashes(originalStream, out digest, out digest2);
                        if (fileInfo.Md5 == null) fileInfo.Md5 = digest;
                        if (fileInfo.Sha1 == null) fileInfo.Sha1 = digest2;
                    }
                    return BackupResult.OutOfSpace;
                }
                #endregion
                resultingBackupPath = SettingsProvider.Instance.StaticPolicy.BackupDir + Guid.NewGuid().ToString() + ".bak";

                // Checked before the backup file is created, so this exit leaves no file behind.
                if (fileInfo.FileUpdated)
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DBG,
                    "File updated while backup dbindex={0}, path={1}", fileInfo.Path, fileInfo.CpepmonDbIndex);
                    return BackupResult.FileUpdated;
                }
                using (FileStream fs = new FileStream(resultingBackupPath, FileMode.Create))
                {
                    long bufferSize = 65536;
                    fs.Seek(0, SeekOrigin.Begin);
                    // Both streams are rewound so the copy and the hashes start at byte 0.
                    originalStream.Seek(0, SeekOrigin.Begin);
                    byte[] buffer = new byte[bufferSize];
                    int written = 0, accumulated = 0;
                    using (var sha1 = SHA1.Create())
                    using (var md5 = MD5.Create())
                    {
                        do
                        {
                            written = originalStream.Read(buffer, 0, buffer.Length);
                            fs.Write(buffer, 0, written);

                            sha1.TransformBlock(buffer, 0, written, buffer, 0);
                            md5.TransformBlock(buffer, 0, written, buffer, 0);
                            accumulated += written;
                            // Checked after each 64 KB block is written, e.g. a reported Size of
                            // 100000 fails on the second block once accumulated reaches 131072.
                            if (accumulated > fileInfo.Size)
                            {
                                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
                                "### Warning, backup more then initial file size! diff:{0}", accumulated - fileInfo.Size);
                                throw new FileWrittenMoreThenExpected("Wrote more than requested, cannot proceed");
                            }
                        } while (written > 0);

                        // The loop ends on a read of zero bytes, so written is 0 here and these
                        // calls only finalize the hashes.
                        sha1.TransformFinalBlock(buffer, 0, written);
                        md5.TransformFinalBlock(buffer, 0, written);
                        digest2 = StringUtilities.ByteArrayToString(sha1.Hash).ToLowerInvariant();
                        digest = StringUtilities.ByteArrayToString(md5.Hash).ToLowerInvariant();
                    }

                    // A reported SHA1 must equal the lowercase hex digest exactly; otherwise the
                    // copy is rejected through the general catch.
                    if (fileInfo.Sha1 == null)
                        fileInfo.Sha1 = digest2;
                    else if (fileInfo.Sha1 != digest2)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DBG,
                        "### Backed up file '{0}' has different sha1 of '{1}' than reported: '{2}'", fileInfo.Path, digest2, fileInfo.Sha1);
                        throw new Exception(string.Format("Backed up file '{0}' has different sha1 of '{1}' than reported: '{2}'", fileInfo.Path, digest2, fileInfo.Sha1));
                    }

                    if (fileInfo.Md5 == null)
                        fileInfo.Md5 = digest;

                }
                fileInfo.BackupPath = resultingBackupPath;
                return BackupResult.Success;
            }
            catch (FileWrittenMoreThenExpected error)
            {
                // When the file changed during the copy, the overrun is expected and reported as
                // FileUpdated, not as an error.
                if (fileInfo.FileUpdated)
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN, "Backup failed due to file was updated {0}, normally will be new file notification next", fileInfo.Path);
                    fileInfo.BackupPath = resultingBackupPath;
                    return BackupResult.FileUpdated;
                }
                // exception doesn't mean missing of file's data
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
                "Backup File dbindex:{0} written more then expected but file was not appended! {1}", fileInfo.CpepmonDbIndex, fileInfo.Path);
                fileInfo.BackupPath = resultingBackupPath;
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, error);
                return BackupResult.Exception;
            }
            catch (AccessViolationException error)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.WRN,
                "Backup Interrupted by AccessViolation - exclusive access to file: '{0}'", fileInfo.Path);
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, error);
                fileInfo.BackupPath = resultingBackupPath;
                return BackupResult.Exception;
            }
            catch (Exception error)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, error);
                // As above: a partly written or rejected backup is removed later.
                fileInfo.BackupPath = resultingBackupPath;
                return BackupResult.Exception;
            }
            finally
            {
                if (SettingsProvider.Instance.FileMapEnable && fileInfo.KernelMapping != null)
                    FilterUnmapFileMapping(fileEvent);
            }
        }

        /// <summary>
        /// Deletes only a real backup: one that exists and whose path differs from the source file.
        /// Attributes are reset first so a read-only backup can be deleted, and any failure is
        /// logged, never thrown.
        /// </summary>
        private void RemoveFileInfoBackup(FileInfo fileInfo)
        {
            try
            {
                if (fileInfo.Path != fileInfo.BackupPath && fileInfo.BackupPath != null &&
                    File.Exists(fileInfo.BackupPath))
                {
                    File.SetAttributes(fileInfo.BackupPath, FileAttributes.Normal);
                    File.Delete(fileInfo.BackupPath);
                }
            }
            catch (Exception error)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.INF, error);
            }
        }
        #endregion Operations
    }
}
