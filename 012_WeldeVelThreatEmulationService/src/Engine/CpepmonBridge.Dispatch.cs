/*
 * Turns one native notification message, chosen by the header's control code, into a managed event
 * object. Each event is either answered at once or stored in _currentFileEvents and handed to a
 * queued handler. _currentFileEvents is the state shared between branches, and every read or
 * append of it happens under a lock on the list. NewFile, Rename, AccessToNonLocalFile and
 * RunNonLocalProcess add events to it. ExclusiveAccess, AppendToProcessingFile and
 * AccessToProcessingFile look up earlier events there by DbIndex. All variable-length fields are
 * read at offsets from the header pointer, so that memory must stay valid until this method
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public partial class CpepmonBridge
    {
        /// <summary>
        /// notificationHdrPtr points at the start of the whole message, and notificationHdr is that
        /// message's header already marshalled. replyMsgId is copied onto whichever event object is
        /// built so its reply can be matched to this message.
        /// </summary>
        private void DispatchCpepmonMessage(IntPtr notificationHdrPtr, TE_NOTIFICATION_HEADER notificationHdr, ulong replyMsgId, bool replyRequired)
        {
            // Exceptions from any branch are caught at the bottom and only logged, so one
            // malformed message cannot stop later dispatches.
            try
            {                
                // The branches form one if/else chain on ControlCode, so exactly one runs per
                // message. Each branch re-marshals the same pointer as its own struct, whose
                // fixed-size fields begin with the header.
                if (notificationHdr.ControlCode == NotificationType.NewFile)
                {                    
                    // PtrToStructure copies only the fixed-size part. Strings are read separately
                    // through the offset fields it contains.
                    TE_NEW_FILE_NOTIFICATION notification = (TE_NEW_FILE_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_NEW_FILE_NOTIFICATION));

                    // The file fields are read first so that the creating-process details can then
                    // be attached to the same FileInfo object.
                    var fileInfo = ReadFileWrittenNotification(notificationHdrPtr, notification, notificationHdr.ControlCode);
                    fileInfo.CreatingProcess = ReadProcessInformation(notificationHdrPtr, notification);

                    // For a LocalCopy, the source device path is an extra string in the message.
                    // An offset of 0 is treated as "not present", so nothing is read in that case
                    // and only an error is logged.
                    if (fileInfo.NotificationReason.HasFlag(FileInfo.FileNotificationReason.LocalCopy))
                    {
                        if (notification.CopiedFileDevicePathOffset == 0)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "LocalCopy detected for file '{0}', but copied file device path is not provided", fileInfo.Path);
                        }
                        else
                        {
                            // The offset is added to the message's base address. For example, a
                            // header at 0x1000 with CopiedFileDevicePathOffset 0x40 reads a UTF-16
                            // string starting at 0x1040.
                            fileInfo.CopiedFileDevicePath = Marshal.PtrToStringUni(new IntPtr(notificationHdrPtr.ToInt64() + notification.CopiedFileDevicePathOffset));

                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "LocalCopy detected for file '{0}', original file device path '{1}'", fileInfo.Path, fileInfo.CopiedFileDevicePath);
                        }
                    }

                    // The as cast gives null if ReadFileWrittenNotification returns a FileInfo
                    // that is not a MaliciousFileInfo. The newFileEvent.FileInfo uses below depend
                    // on it being one. ReplyRequired is fixed to true here rather than taken from
                    // the replyRequired argument.
                    var newFileEvent = new CpepmonFsEventNewFile(this)
                    {
                        DbIndex = fileInfo.CpepmonDbIndex,
                        FileInfo = fileInfo as MaliciousFileInfo,
                        NotificationType = notificationHdr.ControlCode,
                        ReplyMessageId = replyMsgId,
                        ReplyRequired = true,
                        FileInfoReadyEvent = new ManualResetEventSlim(),
                    };

                    // The AddTimeEvent labels "created", "1premap" and "2premap" mark timestamps
                    // on the event. The last two bracket the FilterGetFileMapping call.
                    newFileEvent.AddTimeEvent("created");
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "NewFile event: '{0}' fileSize: {7}, md5: {1}, sha1: {2}, process: {3}, dbindex: {4}, reason: {5}, sig id: {6}",
                        fileInfo.Path, fileInfo.Md5, fileInfo.Sha1, fileInfo.CreatingProcess, fileInfo.CpepmonDbIndex, fileInfo.NotificationReason, fileInfo.SignatureId, fileInfo.Size);

                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "File creation event: '{0}'", fileInfo.Path);

                    // LocalCopy files skip the early-reply logic and are answered only through the
                    // queued handler path. All other files may be answered before the handler
                    // runs.
                    if (!(fileInfo.NotificationReason.HasFlag(FileInfo.FileNotificationReason.LocalCopy)))
                    {
                        // If TryFilterByRulles returns true, the reply is sent immediately and no
                        // pre-mapping is attempted. The event is still tracked and queued below
                        // either way.
                        if (newFileEvent.TryFilterByRulles())
                        {
                            newFileEvent.ReplyMessage();

                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "pre-filter mapping have not to be created for: {0}", newFileEvent.FileInfo.Path);
                        }
                        else
                        {
                            // When the rules do not settle it, FilterGetFileMapping is tried, and
                            // the early reply is sent only if that returns true. Otherwise the
                            // reply is left to the handler.
                            newFileEvent.AddTimeEvent("1premap");
                            var mappingResult = FilterGetFileMapping(newFileEvent.FileInfo);
                            newFileEvent.AddTimeEvent("2premap");
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Pre-mapping: '{0}', success: {1}", fileInfo.Path, mappingResult);
                            if (mappingResult) newFileEvent.ReplyMessage();
                        }
                    }

                    // The event is added to the shared list before the handler is queued. That way
                    // a follow-up notification with the same DbIndex, dispatched afterwards, can
                    // already find it.
                    lock (_currentFileEvents)
                    {
                        _currentFileEvents.Add(newFileEvent);
                    }
                    // The handler receives the same event object that sits in _currentFileEvents,
                    // so changes made by later notifications are visible to it.
                    ThreadingUtilities.QueueNonThrowingWorkItem(CpepmonNewFileHandler, newFileEvent);
                }
                else if (notificationHdr.ControlCode == NotificationType.Rename)
                {
                    // Rename uses the same struct layout and file/process reading as NewFile but
                    // has no LocalCopy or early-reply step. Every reply is left to
                    // CpepmonRenameHandler.
                    TE_NEW_FILE_NOTIFICATION notification = (TE_NEW_FILE_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_NEW_FILE_NOTIFICATION));

                    var fileInfo = ReadFileWrittenNotification(notificationHdrPtr, notification, notificationHdr.ControlCode);
                    fileInfo.CreatingProcess = ReadProcessInformation(notificationHdrPtr, notification);

                    var newFileEvent = new CpepmonFsEventRename(this)
                    {
                        DbIndex = fileInfo.CpepmonDbIndex,
                        FileInfo = fileInfo as MaliciousFileInfo,
                        NotificationType = notificationHdr.ControlCode,
                        ReplyMessageId = replyMsgId,
                        ReplyRequired = true,
                        FileInfoReadyEvent = new ManualResetEventSlim(),
                    };

                    newFileEvent.AddTimeEvent("created");
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "File Rename event: '{0}' fileSize: {7}, md5: {1}, sha1: {2}, process: {3}, dbindex: {4}, reason: {5}, sig id: {6}",
                        fileInfo.Path, fileInfo.Md5, fileInfo.Sha1, fileInfo.CreatingProcess, fileInfo.CpepmonDbIndex, fileInfo.NotificationReason, fileInfo.SignatureId, fileInfo.Size);

                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "File creation event: '{0}'", fileInfo.Path);

                    lock (_currentFileEvents)
                    {
                        _currentFileEvents.Add(newFileEvent);
                    }
                    ThreadingUtilities.QueueNonThrowingWorkItem(CpepmonRenameHandler, newFileEvent);
                }
                else if (notificationHdr.ControlCode == NotificationType.ExclusiveAccess)
                {
                    // Exclusive-access requests carry only a DbIndex. They are tied to an earlier
                    // tracked file event instead of carrying file data of their own.
                    TE_EXCLUSIVE_ACCESS_NOTIFICATION notification = (TE_EXCLUSIVE_ACCESS_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_EXCLUSIVE_ACCESS_NOTIFICATION));
                   
                    uint dbIndex = notification.DbIndex;

                    // The event object is built up front so it can either be replied to right away
                    // or parked on a file event.
                    var eaEvent = new CpepmonFsEventExclusiveAccess(this)
                    {
                        DbIndex = dbIndex,
                        NotificationType = NotificationType.ExclusiveAccess,
                        ReplyRequired = true,
                        ReplyMessageId = replyMsgId
                    };
                    // A snapshot is taken under the lock, and the list is then used outside it, so
                    // the loop below does not hold _currentFileEvents.
                    List<CpepmonFsFileEvent> eventList = null;

                    lock (_currentFileEvents)
                    {
                        eventList = _currentFileEvents.Where(x => x.DbIndex == dbIndex).ToList();                                    
                    }

                    if (eventList.Count == 0)
                    {
                        //no tracked file event, nothing left to wait for
                        eaEvent.ReplyMessage();
                    }

                    foreach (var fileEvent in eventList)
                    {
                        // Only the first event with a matching DbIndex is looked at because of the
                        // break below. If none matches, the exclusive-access request is replied
                        // to at once above.
                        if (fileEvent.FileInfo.IsBackupDone)
                        {
                            //dont need to return EA event if file processing already done
                            eaEvent.ReplyMessage();
                        }                            
                        else 
                        {
                            // In this case no reply is sent from this method. The request waits in
                            // the file event's ExclusiveAccessList.
                            fileEvent.ExclusiveAccessList.Add(eaEvent);
                        }
                        break;
                    }                  
                }
                else if (notificationHdr.ControlCode == NotificationType.AppendToProcessingFile)
                {
                    // An append to a file still being processed marks every tracked event with
                    // this DbIndex as updated. It also releases any access requests that were
                    // waiting on those events.
                    TE_APPEND_TO_PROCESSING_FILE_NOTIFICATION notification = (TE_APPEND_TO_PROCESSING_FILE_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_APPEND_TO_PROCESSING_FILE_NOTIFICATION));
                   
                    uint dbIndex = notification.DbIndex;
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "AppendToProcessingFile dbindex:'{0}'", dbIndex);
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "AppendToProcessingFile dbindex:'{0}'", dbIndex);

                    // fileUpdatedCount is set only after the loop and is used just for the trace
                    // log below.
                    int fileUpdatedCount = 0;
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "Before FileUpdated = true;");
                    List<CpepmonFsFileEvent> eventList = null;

                    // All matches are processed, not just the first, unlike the ExclusiveAccess
                    // branch.
                    lock (_currentFileEvents)
                    {
                        eventList = _currentFileEvents.Where(x => x.DbIndex == dbIndex).ToList();
                    }

                    // For each matching event, the flags are set before the waiting requests are
                    // answered. Each stored AccessToProcessingFile request then gets
                    // AllowAccessControl = true and a reply.
                    foreach (var fileEvent in eventList)
                    {
                        fileEvent.FileInfo.FileUpdated = true;
                        fileEvent.UserReleasedFile = true;
                        fileEvent.AllowAccess = true;

                        // The lock is held during enumeration because a List throws if it is
                        // modified inside foreach.
                        lock (fileEvent.AccessToProcessingEventList)
                        {
                            foreach (var accessEvent in fileEvent.AccessToProcessingEventList)
                            {
                                accessEvent.AllowAccessControl = true;
                                accessEvent.ReplyMessage();
                            }
                        }
                    }

                    // This is zero when no tracked event had this DbIndex, in which case nothing
                    // is replied. replyMsgId is not used in this branch.
                    fileUpdatedCount = eventList.Count();
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "FileAppended: dbIndex: {0}, count: {1}", dbIndex, fileUpdatedCount);
                }
                else if (notificationHdr.ControlCode == NotificationType.AccessToNonLocalFile)
                {
                    // This branch reuses the TE_NEW_FILE_NOTIFICATION layout. The process read
                    // from it is stored as AccessingProcess on the event rather than as the file's
                    // CreatingProcess.
                    TE_NEW_FILE_NOTIFICATION notification = (TE_NEW_FILE_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_NEW_FILE_NOTIFICATION));

                    var fileInfo = ReadFileWrittenNotification(notificationHdrPtr, notification, notificationHdr.ControlCode);

                    //an internal flag to indicate it is AccessToNonLocalFile
                    fileInfo.FileFromNonLocal = true;

                    // The process is read inside the initializer, and the trace and info logs
                    // below print "null" for any of md5, sha1 or process that are missing.
                    var accessEvent = new CpepmonFsEventAccessToNonLocalFile(this)
                    {
                        DbIndex = fileInfo.CpepmonDbIndex,
                        FileInfo = fileInfo as MaliciousFileInfo,
                        NotificationType = notificationHdr.ControlCode,
                        AccessingProcess = ReadProcessInformation(notificationHdrPtr, notification),
                        ReplyMessageId = replyMsgId,
                        ReplyRequired = true,
                        FileInfoReadyEvent = new ManualResetEventSlim(),
                    };

                    accessEvent.AddTimeEvent("created");
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "AccessToNonLocalFile '{0}' fields: md5: {1}, sha1: {2}, process: {3}, dbindex: {4}, reason: {5}, sig id: {6}",
                        fileInfo.Path, fileInfo.Md5 == null ? "null" : fileInfo.Md5, fileInfo.Sha1 == null ? "null" : fileInfo.Sha1,  accessEvent.AccessingProcess == null  ? "null" : accessEvent.AccessingProcess.ToString(), fileInfo.CpepmonDbIndex, fileInfo.NotificationReason, fileInfo.SignatureId);

                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "AccessToNonLocalFile '{0}' fields: md5: {1}, sha1: {2}, process: {3}, dbindex: {4}, reason: {5}, sig id: {6}",
                        fileInfo.Path, fileInfo.Md5 == null ? "null" : fileInfo.Md5, fileInfo.Sha1 == null ? "null" : fileInfo.Sha1, accessEvent.AccessingProcess == null ? "null" : accessEvent.AccessingProcess.ToString(), fileInfo.CpepmonDbIndex, fileInfo.NotificationReason, fileInfo.SignatureId);

                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "File creation event: '{0}'", fileInfo.Path);

                    lock (_currentFileEvents)
                    {
                        _currentFileEvents.Add(accessEvent);
                    }
                    // The event is tracked under its DbIndex like a new file, so later
                    // notifications can find it by that index.
                    ThreadingUtilities.QueueNonThrowingWorkItem(CpepmonAccessToNonlocalHandler, accessEvent);
                }
                else if (notificationHdr.ControlCode == NotificationType.RunNonLocalProcess)
                {
                    // A process launch carries its name, original name, signer and md5 as offsets
                    // into the message, plus a process id and FILETIME creation time.
                    TE_RUN_PROCESS_NOTIFICATION notification = (TE_RUN_PROCESS_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_RUN_PROCESS_NOTIFICATION));

                    //Cpepmon sent a device path. convert to path
                    var processName = Marshal.PtrToStringUni(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessNameOffset));

                    // DbIndex is set to _invalidDbIndex, so a DbIndex lookup matches this event
                    // only if a later notification carries that same value. The file md5 and the
                    // process md5 are both read from ProcessMd5Offset, since the file is the
                    // process image. ProcessCreationTime is a FILETIME, which counts
                    // 100-nanosecond ticks since 1601 UTC. The signer name is read as UTF-8, while
                    // the other strings are read as UTF-16.
                    var fileEvent = new CpepmonFsEventRunNonLocalProcess(this)
                    {
                        DbIndex = _invalidDbIndex,
                        FileInfo = new MaliciousFileInfo()
                        {
                            CpepmonDbIndex = _invalidDbIndex,
                            DevicePath = processName,
                            Md5 = MemToMd5String(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessMd5Offset)),
                            CreatingProcess = new ProcessInformation()
                            {
                                ProcessOriginalName = Marshal.PtrToStringUni(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessOriginalNameOffset)),
                                ProcessSignerName = PtrToUtf8String(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessSignerNameOffset)),
                                ProcessMd5 = MemToMd5String(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessMd5Offset)),
                                ProcessId = notification.ProcessId,
                                ProcessCreationTime = DateTime.FromFileTimeUtc(notification.ProcessCreationTime)
                            }
                        },
                        NotificationType = notificationHdr.ControlCode,
                        ReplyMessageId = replyMsgId,
                        ReplyRequired = replyRequired,
                        FileInfoReadyEvent = new ManualResetEventSlim(),
                    };

                    // ProcessPath is copied from FileInfo.Path only after construction, because an
                    // object initializer cannot read the object it is building.
                    fileEvent.FileInfo.CreatingProcess.ProcessPath = fileEvent.FileInfo.Path;

                    fileEvent.AddTimeEvent("created");
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "RunNonLocalProcess: '{0}' converted to '{1}', md5: '{2}', process Signer: '{3}', MsgId: {4}, RepyRequired: {5}",
                         processName, fileEvent.FileInfo.Path, fileEvent.FileInfo.CreatingProcess.ProcessMd5, fileEvent.FileInfo.CreatingProcess.ProcessSignerName,
                         fileEvent.ReplyMessageId, fileEvent.ReplyRequired);


                    lock (_currentFileEvents)
                    {
                        _currentFileEvents.Add(fileEvent);
                    }
                    ThreadingUtilities.QueueNonThrowingWorkItem(CpepmonRunNonlocalProcessHandler, fileEvent);
                    
                }
                else if (notificationHdr.ControlCode == NotificationType.AccessToProcessingFile)
                {
                    // An access request to a file that is still being processed is not tracked
                    // itself. It is bound to the existing file event with the same DbIndex.
                    TE_ACCESS_TO_PROCESSING_FILE_NOTIFICATION notification = (TE_ACCESS_TO_PROCESSING_FILE_NOTIFICATION)Marshal.PtrToStructure(notificationHdrPtr, typeof(TE_ACCESS_TO_PROCESSING_FILE_NOTIFICATION));
                   
                    // Only the process path is passed through Utilities.GlorifyCpepmonPath. The
                    // original name and signer are kept exactly as read.
                    var accessTrigger = new CpepmonFsEventAccessToProcessingFile(this)
                    {
                        DbIndex = notification.DbIndex,
                        NotificationType = notificationHdr.ControlCode,                        
                        ReplyMessageId = replyMsgId,
                        ReplyRequired = replyRequired,
                        AccessingProcess = new ProcessInformation()
                        {
                            ProcessPath = Utilities.GlorifyCpepmonPath(Marshal.PtrToStringUni(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessNameOffset))),
                            ProcessOriginalName = Marshal.PtrToStringUni(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessOriginalNameOffset)),
                            ProcessSignerName = PtrToUtf8String(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessSignerNameOffset)),
                            ProcessMd5 = MemToMd5String(new IntPtr(notificationHdrPtr.ToInt64() + notification.ProcessMd5Offset)),
                            ProcessId = notification.ProcessId,
                            ProcessCreationTime = DateTime.FromFileTimeUtc(notification.ProcessCreationTime)
                        }
                    };

                    accessTrigger.AddTimeEvent("created");
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "**ExtraLog** AccessToProcessingFile: dbIndex '{0}', msgId: {1}, by '{2}'", accessTrigger.DbIndex, accessTrigger.ReplyMessageId, accessTrigger.AccessingProcess);

                    List<CpepmonFsFileEvent> eventList = null;

                    lock (_currentFileEvents)
                    {
                        eventList = _currentFileEvents.Where(x => x.DbIndex == accessTrigger.DbIndex).ToList();
                    }

                    // When no tracked event matches, access is granted and replied to at once, and
                    // the branch exits without queuing a handler.
                    if (eventList.Any() == false)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Trace, "AccessToProcessingFile missed File Event (probably race condition file already finished processing): dbIndex '{0}', msgId: {1}, by '{2}'", accessTrigger.DbIndex, accessTrigger.ReplyMessageId, accessTrigger.AccessingProcess);
                        accessTrigger.AllowAccessControl = true;
                        accessTrigger.ReplyMessage();
                        return;
                    }
                    else if (eventList.Count == 1)
                    {
                        // With exactly one match, that event becomes the trigger's FileEvent.
                        accessTrigger.FileEvent = eventList.First();
                    }
                    else
                    {
                        // Every duplicate is logged at Emergency level before one is picked, so
                        // the ambiguity is recorded even though processing goes on.
                        foreach (var currFileEvent in eventList)
                        {
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Emergency, "AccessToProcessingFile more than one matching File Event: dbIndex:{0}, msgId: {1}, Path: '{2}'", currFileEvent.DbIndex, currFileEvent.ReplyMessageId, currFileEvent.FileInfo.Path);
                        }

                        // All file events are supposed to have different dbindex.
                        accessTrigger.FileEvent = eventList.Last();
                    }

                    // No reply is sent here. The handler gets the trigger with FileEvent already
                    // set.
                    ThreadingUtilities.QueueNonThrowingWorkItem(CpepmonAccessToProcessingFileHandler, accessTrigger);
                }               
                else
                {
                    // An unknown control code is only logged, with no reply and no tracking.
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Unsupported notification type: {0}", notificationHdr.ControlCode);
                }
            }
            catch (Exception ex)
            {
                // Any event added to _currentFileEvents before the exception stays there, and no
                // reply is sent from this catch.
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, ex);
            }
        }
    }
}
