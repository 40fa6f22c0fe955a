/*
 * Bridges the service and a kernel filter driver through the communication port in _cpepmonPort.
 * Outgoing control messages (volume info, map file, unmap file) go through FilterSendMessage, and
 * pending driver requests are answered through FilterReplyMessage. Incoming
 * TE_NEW_FILE_NOTIFICATION buffers are parsed by adding each stored byte offset to the buffer's
 * base pointer. A file's kernel mapping is set by FilterGetFileMapping and later cleared by
 * FilterUnmapFileMapping, which then answers the driver. Reply state lives on each event container
 * (ReplyRequired, Processed), and reprocessing events are added to the shared _currentFileEvents
 * list before they are queued.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using System.IO;
using LogCallback = EPNetUtils.Helper.Log.CallbackLogManager;
using LogLevel = EPNetUtils.Core.LogLevel;
using WeldeVel.ThreatEmulation.Service.Database;
using EPNetUtils.Helper;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
	public partial class CpepmonBridge
	{
        /// <summary>
        /// Subscriptions are forwarded straight to the _onFileWritten backing delegate.
        /// </summary>
        public event FileWritten OnFileWritten
        {
            add { _onFileWritten += value; }
            remove { _onFileWritten -= value; }
        }
        
		/// <summary>
		/// Sends a request that expects no output buffer. Any exception, including one raised for a
		/// nonzero result, is logged; it is rethrown unless nonThrow is true, in which case the
		/// method returns false.
		/// </summary>
		bool FilterSendMessagedWrapped(TeControlMessageWrapper msg, bool nonThrow = false)
		{
			int bytesWritten = 0;
			try
			{
				UInt32 hRes = NativeMethods.FilterSendMessage(
					_cpepmonPort, msg.MemPtr, msg.RequestSize, IntPtr.Zero, 0, ref bytesWritten
				);

				if (hRes != 0)
					throw new Exception(String.Format("Can't FilterSendMessage {0}: {1:X}", msg.ControlType, hRes));

				return true;
			}
			catch (Exception ex)
			{
                LogCallback.Instance.WriteLog(_source, LogLevel.Error, ex);
				if (!nonThrow)
					throw;

				return false;
			}
		}

		void ReportDriveInfo(DriveInfo d)
		{
			// Only fixed and removable drives are reported. Every other DriveType hits the default
			// branch and returns without sending anything, so dt never leaves this method as
			// TeVolumeUnknown.
			VolumeType dt = VolumeType.TeVolumeUnknown;
			switch (d.DriveType)
			{
				case DriveType.Fixed:
					dt = VolumeType.TeVolumeFixed;
					break;
				case DriveType.Removable:
					dt = VolumeType.TeVolumeRemovable;
					break;
				default:
					return;
			}

			// The first character of the root path is the drive letter, so a root of "C:\" sends
			// 'C'.
			using (var msg = TeControlMessageWrapper.BuildVolumeInformationRequest(
				 d.RootDirectory.FullName[0], dt
				 ))
			{
				Int32 bytesWritten = 0;
				UInt32 hRes = NativeMethods.FilterSendMessage(
					_cpepmonPort, msg.MemPtr, msg.RequestSize, IntPtr.Zero, 0, ref bytesWritten
					);

				// Unlike FilterSendMessagedWrapped, a failure here is neither logged nor
				// suppressed and always propagates to the caller.
				if (hRes != 0)
					throw new Exception(String.Format("Can't FilterSendMessage TE_CTRL_SET_VOLUME_INFORMATION: {0:X}", hRes));

				LogCallback.Instance.WriteLog(_source, LogLevel.Debug, "Reported about volume '{0}' of type '{1}'", d.RootDirectory, dt);
			}
		}

		ProcessInformation ReadProcessInformation(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
		{
            // ProcessCreationTime arrives as a FILETIME value and is converted to a UTC DateTime.
            // The string fields come from offset-based helpers, and all of them except the path
            // return null when their offset is 0.
            return new ProcessInformation
            {
                ProcessPath = ExtractStringProcessPath(tfniPtr, tfni),
                ProcessId = tfni.ProcessId,
                ProcessCreationTime = DateTime.FromFileTimeUtc(tfni.ProcessCreationTime),
                ProcessOriginalName = ExtractStringProcessOriginalName(tfniPtr, tfni),
                ProcessMd5 = ExtractStringProcessMd5(tfniPtr, tfni),
                ProcessSignerName = ExtractStringProcessSignerName(tfniPtr, tfni)
            };
		}

		/// <summary>
		/// Offsets in the notification are byte offsets from tfniPtr, so each field is read at
		/// tfniPtr plus its offset. The result is a MaliciousFileInfo returned as its base
		/// FileInfo.
		/// </summary>
		FileInfo ReadFileWrittenNotification(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni, NotificationType notificationType) 
		{
			// prepare notification class
            MaliciousFileInfo fi = new MaliciousFileInfo();

			// overwrite the file path to the  path/Device format (no long path unfortunately)
            fi.DevicePath = Marshal.PtrToStringUni(new IntPtr(tfniPtr.ToInt64() + tfni.FileNameOffset));
			
			fi.Md5 = ExtractStringFileMd5(tfniPtr, tfni);
            fi.Sha1 = ExtractStringFileSha1(tfniPtr, tfni);
            fi.Size = tfni.FileSize;
            // The raw driver attribute bits are cast directly to FileAttributes, so they are
            // assumed to share the Win32 bit layout.
            fi.Attributes = (FileAttributes)tfni.FileAttributes;
            fi.CpepmonDbIndex = tfni.DbIndex;
            fi.SignatureId = tfni.FileSignatureId;
            fi.NotificationReason = tfni.Reason;
            
            return fi;
		}
				
		/// <summary>
		/// Counts bytes up to the NUL terminator and then decodes only those bytes as UTF-8. If the
		/// first byte is 0, len stays 0 and the result is an empty string.
		/// </summary>
		static unsafe String PtrToUtf8String(IntPtr nativeUtf8)
		{
			int len = 0;
			byte* buff = (byte*)nativeUtf8.ToPointer();
			while (buff[len] != 0) ++len;
			byte[] bytes = new byte[len];
			Marshal.Copy(nativeUtf8, bytes, 0, len);

			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// The driver stores the MD5 digest as 16 raw bytes. They are copied out, passed to
		/// StringUtilities.ByteArrayToString and lowercased.
		/// </summary>
		static string MemToMd5String(IntPtr mem)
		{
			var md5B = new byte[16];
			Marshal.Copy(mem, md5B, 0, md5B.Length);
			return StringUtilities.ByteArrayToString(md5B).ToLower();
		}

		static string ExtractStringProcessPath(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
		{
			// This field has no zero-offset check. Substring(4) throws ArgumentOutOfRangeException
			// if the decoded path is shorter than four characters.
			return Marshal.PtrToStringUni(new IntPtr(tfniPtr.ToInt64() + tfni.ProcessNameOffset)).Substring(4); // Remove NT prefix
		}

		static string ExtractStringProcessOriginalName(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
		{
			// An offset of 0 marks the field as absent and yields null. The MD5, signer and SHA1
			// helpers below follow the same rule.
			if(tfni.ProcessOriginalNameOffset == 0)
				return null;

			return Marshal.PtrToStringUni(new IntPtr(tfniPtr.ToInt64() + tfni.ProcessOriginalNameOffset));
		}

		static string ExtractStringProcessMd5(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
		{
			if (tfni.ProcessMd5Offset == 0)
				return null;

			return MemToMd5String(new IntPtr(tfniPtr.ToInt64() + tfni.ProcessMd5Offset));
		}

		static string ExtractStringProcessSignerName(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
		{
			if (tfni.ProcessSignerNameOffset == 0)
				return null;

			// The signer name is stored as a NUL-terminated UTF-8 string, unlike the UTF-16 names
			// read with PtrToStringUni.
			return PtrToUtf8String(new IntPtr(tfniPtr.ToInt64() + tfni.ProcessSignerNameOffset));
		}

		static string ExtractStringFileMd5(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
		{
			if (tfni.FileMD5Offset == 0)
				return null;

			return MemToMd5String(new IntPtr(tfniPtr.ToInt64() + tfni.FileMD5Offset));
		}

        static string ExtractStringFileSha1(IntPtr tfniPtr, TE_NEW_FILE_NOTIFICATION tfni)
        {
            if (tfni.FileSHA1Offset == 0)
                return null;

            // The SHA1 digest is 20 raw bytes, converted the same way as the MD5 digests.
            var rv = new byte[20 /* SHA1 size*/ ];
            Marshal.Copy(new IntPtr(tfniPtr.ToInt64() + tfni.FileSHA1Offset), rv, 0, rv.Length);
            return StringUtilities.ByteArrayToString(rv).ToLower();
        }

		void ReplyAccessControlMessage(CpepmonFsEvent container, bool AllowAccess)
		{
			// ReplyRequired is cleared after a successful reply, so a second call for the same
			// container sends nothing.
			if (!container.ReplyRequired)
				return; // Already replied (timeout)

            LogCallback.Instance.WriteLog(_source, LogLevel.Debug, "Replying to access control msg id: '{0}', allow: '{1}', db index: '{2}', NotificationType: {3}",
                container.ReplyMessageId, AllowAccess, container.DbIndex, container.NotificationType);

			// MessageId ties this reply to the pending driver message. TotalSize counts only the
			// TE_REPLY_ACCESS payload, not the FILTER_REPLY_HEADER in front of it.
			var reply = new CPEPMON_REPLY_ACCESS_MESSAGE
			{
				ReplyHeader = new FILTER_REPLY_HEADER
				{
					MessageId = container.ReplyMessageId,
					Status = 0
				},
				ReplyAccess = new TE_REPLY_ACCESS()
				{
					Header = new TE_REPLY_HEADER()
					{
						ReplyType = TE_REPLY_TYPE.TeReplyAccess,
						TotalSize = (UInt32)Marshal.SizeOf(typeof(TE_REPLY_ACCESS))
					},
					AllowAccess = Convert.ToByte(AllowAccess),
				}
			};

			int replySize = Marshal.SizeOf(reply);
			IntPtr bufPtr = IntPtr.Zero;

			try
			{
				bufPtr = Marshal.AllocHGlobal(replySize);
				if (bufPtr == IntPtr.Zero)
					throw new Exception(String.Format("Can't AllocHGlobal when replying to cpepmon: {0}", Marshal.GetLastWin32Error()));

				// The buffer is zeroed before marshaling so any padding bytes between fields reach
				// the driver as zeros.
				NativeMethods.RtlZeroMemory(bufPtr, replySize);
				Marshal.StructureToPtr(reply, bufPtr, false);

				UInt32 hRes = NativeMethods.FilterReplyMessage(_cpepmonPort, bufPtr, replySize);
				// The code treats this result as a timeout: it logs it and returns without
				// touching the container, so ReplyRequired stays true and Processed stays unset.
				if (hRes == 0x80070578)
				{
                    LogCallback.Instance.WriteLog(_source, LogLevel.Critical, "FilterReplyMessage to '{0}' timed out...", container.ReplyMessageId);
					return;
				}
				if (hRes != 0)
					throw new Exception(String.Format("Can't FilterReplyMessage: {0}", hRes));

				// These flags are updated only after the driver accepts the reply. The finally
				// block frees the buffer on every path, including throws and the timeout return.
				container.Processed = true;
				container.ProcessedTimestamp = DateTime.Now;
				container.ReplyRequired = false;
			}
			finally
			{
				if (bufPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(bufPtr);
			}
		}

        /// <summary>
        /// Works like ReplyAccessControlMessage but sends a sync-only reply with no allow/deny
        /// byte. It logs before the ReplyRequired check, and on success it clears only
        /// ReplyRequired, leaving Processed and ProcessedTimestamp unchanged.
        /// </summary>
        void ReplySyncMessage(CpepmonFsEvent container)
        {
            LogCallback.Instance.WriteLog(_source, LogLevel.Debug, "Replying to file event msg id: '{0}', db index: '{1}', reply required = {2}, NotificationType: {3}",
                container.ReplyMessageId, container.DbIndex, container.ReplyRequired, container.NotificationType);

            if (!container.ReplyRequired)
                return;

            var reply = new CPEPMON_REPLY_FILE_MESSAGE
            {
                ReplyHeader = new FILTER_REPLY_HEADER() { MessageId = container.ReplyMessageId, Status = 0 },
                ReplySync = new TE_REPLY_SYNC() 
                {
                    Header = new TE_REPLY_HEADER() 
                    {
                        ReplyType = TE_REPLY_TYPE.TeReplySyncOnly, TotalSize = (UInt32)Marshal.SizeOf(typeof(TE_REPLY_SYNC)) 
                    }
                }
            };

            int replySize = Marshal.SizeOf(reply);
            IntPtr bufPtr = IntPtr.Zero;

            try
            {
                bufPtr = Marshal.AllocHGlobal(replySize);
                if (bufPtr == IntPtr.Zero)
                    throw new Exception(String.Format("Can't AllocHGlobal when replying to cpepmon: {0}", Marshal.GetLastWin32Error()));

                NativeMethods.RtlZeroMemory(bufPtr, replySize);
                Marshal.StructureToPtr(reply, bufPtr, false);

                UInt32 hRes = NativeMethods.FilterReplyMessage(_cpepmonPort, bufPtr, replySize);
                if (hRes == 0x80070578)
                {
                    LogCallback.Instance.WriteLog(_source, LogLevel.Critical, "FilterReplyMessage to '{0}' timed out...", container.ReplyMessageId);
                    return;
                }
                if (hRes != 0)
                    throw new Exception(String.Format("Can't FilterReplyMessage: {0}", hRes));

                container.ReplyRequired = false;
            }

            finally
            {
                if (bufPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(bufPtr);
            }
        }
        
        // Resolving race condition with file system caching manager.
		void FilterUnmapFileMapping(CpepmonFsFileEvent fileEvent)
		{
			int bytesWritten = 0;

			// Without a kernel mapping there is nothing to unmap, and the method returns before
			// sending the unmap request and before the reply step.
			if (fileEvent.FileInfo.KernelMapping != null)
			{
				LogCallback.Instance.WriteLog(_source, LogLevel.Debug, "FilterUnmapFileMapping file: '{0}' size '{1}'", 
					fileEvent.FileInfo.Path, fileEvent.FileInfo.KernelMapping.FileSize);
			}
			else
			{
				return;
			}

			fileEvent.AddTimeEvent("unmap before");

			using (var msg = TeControlMessageWrapper.BuildUnmapFileRequest(
				fileEvent.FileInfo
				))
			{
				// The managed references to the view are cleared and the stream is disposed before
				// the driver is asked to unmap. This way no managed code reads the view while the
				// driver is releasing it.
				fileEvent.FileInfo.KernelMapping = null;
                if (fileEvent.FileInfo.UnmanagedFileStream != null)
                {
                    fileEvent.FileInfo.UnmanagedFileStream.Dispose();
                    fileEvent.FileInfo.UnmanagedFileStream = null;
                }
                
				uint hRes = NativeMethods.FilterSendMessage(
					_cpepmonPort, msg.MemPtr, msg.MemSize, IntPtr.Zero, 0, ref bytesWritten
					);
				
				fileEvent.AddTimeEvent("unmap after");

				// If the send fails, the mapping has already been dropped locally, and the throw
				// also skips the reply below.
				if (hRes != 0)
					throw new Exception(String.Format("Can't FilterUnmapFileMapping FilterSendMessage={0:X}, file: '{1}'",
						hRes, fileEvent.FileInfo.DevicePath
						));
			}

			if (IsFileInfoHaveToReply(fileEvent))
				fileEvent.ReplyMessage();
		}

		bool IsFileInfoHaveToReply(CpepmonFsFileEvent fileEvent)
		{
			// Events for non-local processes or non-local files are not answered from here. Every
			// other notification type is answered after the unmap.
			if (fileEvent.NotificationType == NotificationType.RunNonLocalProcess ||
					fileEvent.NotificationType == NotificationType.AccessToNonLocalFile)
				return false;

			return true;
		}

		/// <summary>
		/// This attribute lets the AccessViolationException catch below run on .NET Framework if
		/// reading the mapped view faults.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions] //Handle memory view corrupted errors
		bool FilterGetFileMapping(FileInfo fi) 
		{
			int bytesWritten = 0;
			using (var msg = TeControlMessageWrapper.BuildMapFileRequest(
				fi
				))
			{
				// Defaults are set up front so both catch blocks can log meaningful values even
				// when the failure comes before the driver's response is read.
				var mappingDetails = new TE_MAP_FILE_RESPONSE
				{
					BaseAddress = IntPtr.Zero,
					FileSize = 0,
					ViewSize = 0,
					DbIndex = _invalidDbIndex
				};

				int memSize = Marshal.SizeOf(typeof(TE_MAP_FILE_RESPONSE));
				IntPtr mem = IntPtr.Zero;
                
				try
				{
					mem = Marshal.AllocHGlobal(memSize);
					NativeMethods.RtlZeroMemory(mem, memSize);

					UInt32 hRes = NativeMethods.FilterSendMessage(
										_cpepmonPort, msg.MemPtr, msg.MemSize, mem, memSize, ref bytesWritten
										);

					// On access denied, the request is retried once under
					// ImpersonatorHelper.Impersonate(). The output buffer is rezeroed first so
					// nothing from the first attempt is left in it.
					if (hRes == 0x80070005 /*E_ACCESSDENIED*/) 
					{ 
						using (ImpersonatorHelper.Impersonate())
						{
							NativeMethods.RtlZeroMemory(mem, memSize);

							hRes = NativeMethods.FilterSendMessage(
												_cpepmonPort, msg.MemPtr, msg.MemSize, mem, memSize, ref bytesWritten
												);
						}
					}

					if (hRes != 0)
						throw new Exception(String.Format("Can't FilterGetFileMapping: {0}, file: '{1}'", hRes,fi.DevicePath));

					// A short or oversized response is treated as a failure rather than being
					// parsed.
					if (bytesWritten != Marshal.SizeOf(typeof(TE_MAP_FILE_RESPONSE)))
						throw new Exception(String.Format("Can't FilterGetFileMapping, wrong return size: {0}, file: '{1}'", bytesWritten, fi.DevicePath));

					mappingDetails = (TE_MAP_FILE_RESPONSE)Marshal.PtrToStructure(mem, typeof(TE_MAP_FILE_RESPONSE));
					
					// An invalid DbIndex on the file is filled from the driver's response. A
					// different existing index is logged as a warning and then overwritten, so the
					// driver's value always wins.
					if (fi.CpepmonDbIndex == _invalidDbIndex)
						fi.CpepmonDbIndex = mappingDetails.DbIndex;
					else if (fi.CpepmonDbIndex != mappingDetails.DbIndex) 
					{
						LogCallback.Instance.WriteLog(_source, LogLevel.Warning, 
							"DbIndex for file '{0}' has changed. Old: {1}, new: {2}",
							fi.DevicePath, fi.CpepmonDbIndex, mappingDetails.DbIndex);

						fi.CpepmonDbIndex = mappingDetails.DbIndex;
					}

					// fi.Size is updated before the size check on purpose. For example, a FileSize
					// of 0x100000000 sets fi.Size to 4294967296, then throws, and the catch below
					// returns false with no KernelMapping set.
					if(fi.Size != (long)mappingDetails.FileSize || (UInt64)mappingDetails.FileSize > UInt32.MaxValue)
						fi.Size = (long)mappingDetails.FileSize;

					if ((UInt64)mappingDetails.FileSize > UInt32.MaxValue)
						throw new Exception(String.Format("Can't FilterGetFileMapping, File size greater: {0:X16}", mappingDetails.FileSize));

					// FileSize fits in uint at this point because larger values were rejected
					// above. true is returned only after KernelMapping has been assigned.
					fi.KernelMapping = new KernelFileMapping()
					{
						BaseAddress = mappingDetails.BaseAddress,
						FileSize = (uint)mappingDetails.FileSize,
						ViewSize = mappingDetails.ViewSize
					};

					return true;
				}
				catch (AccessViolationException ae)
				{
                    LogCallback.Instance.WriteLog(_source, LogLevel.Error, ae);
                    LogCallback.Instance.WriteLog(_source, LogLevel.Error,
						"Can't FilterGetFileMapping, AccessViolation on mapping access, file: '{0}', BaseAddress:{1}, FileSize: {2}, ViewSize: {3}",
						fi.DevicePath, mappingDetails.BaseAddress, mappingDetails.FileSize, mappingDetails.ViewSize);

					return false;
				}
				catch (Exception x)
				{
					// Every other failure, including the throws above, is logged and turned into
					// false. Callers learn of the failure only through the return value.
					LogCallback.Instance.WriteLog(_source, LogLevel.Error,
						"Can't FilterGetFileMapping file: '{0}', BaseAddress:{1}, FileSize: {2}, ViewSize: {3}, message: {4}",
						fi.DevicePath, mappingDetails.BaseAddress, mappingDetails.FileSize, mappingDetails.ViewSize,
						x.Message
						);

					return false;
				}
				finally
				{
					if (mem != IntPtr.Zero)
						Marshal.FreeHGlobal(mem);
				}
			}		
		}
        
		public void AdviseReprocessFile(string fileDevicePath)
        {
			// Reprocessing is silently skipped when the mode is disabled, when no worker thread
			// exists, or when no port is open.
			if(_OperatingMode == OperatingModeEnum.Disabled)
				return;

            if (_workerThread == null)   // Driver not loaded
                return;

            if (_cpepmonPort == IntPtr.Zero)
                return;

            LogCallback.Instance.WriteLog(_source, LogLevel.Debug, "File advised to be re-processed: '{0}'", fileDevicePath);
            
			// Builds a synthetic event with no pending driver message. Since ReplyRequired is
			// false, the reply methods return early for it, and the process fields hold empty
			// placeholders with _invalidDbIndex as the process id.
			var fileEvent = new CpepmonFsEventReprocessing(this)
			{
				DbIndex = _invalidDbIndex,
				FileInfo = new MaliciousFileInfo
				{
					DevicePath = fileDevicePath, 
					CpepmonDbIndex = _invalidDbIndex,
					CreatingProcess = new ProcessInformation
					{
						ProcessPath = string.Empty,
						ProcessOriginalName = string.Empty,
						ProcessSignerName = string.Empty,
						ProcessMd5 = string.Empty,
						ProcessId = _invalidDbIndex,
						ProcessCreationTime = DateTime.MinValue
					}
				},
				FileInfoReadyEvent = new ManualResetEventSlim(),
				NotificationType = NotificationType.Reprocessing,
				ReplyRequired = false,
				UserReleasedFile = true,	// So cached version won't be used
				AllowAccess = true,
				Processed = true,
				ProcessedTimestamp = DateTime.Now,
			};

            // A path that no longer exists is removed from the database instead of being
            // reprocessed, and no event is registered or queued for it.
            if (!System.IO.File.Exists(fileEvent.FileInfo.Path))
            {
                LogCallback.Instance.WriteLog(_source, LogLevel.Debug, "File doesn't exist, cannot be re-processed, deleting path from DB: '{0}'", fileDevicePath);
				WeldeVel.ThreatEmulation.Service.Database.Database.Instance.DeletePath(fileDevicePath);
				return;
            }

			fileEvent.AddTimeEvent("created");
             
			// The event is added to the shared list under its lock before the work item is queued,
			// so it is already registered when CpepmonReprocessingHandler runs.
			lock (_currentFileEvents)
				_currentFileEvents.Add(fileEvent);

			ThreadingUtilities.QueueNonThrowingWorkItem(CpepmonReprocessingHandler, fileEvent);
        }
	}
}
