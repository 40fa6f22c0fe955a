using System;
using System.IO;
using System.Runtime.InteropServices;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Service.UserInterface;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    /// <summary>
    /// The bridge's types that its pieces use and that the driver protocol implies.
    /// </summary>
    public partial class CpepmonBridge
    {
        /// <summary>
        /// The kind of a driver notification (TE_NOTIFICATION_HEADER.ControlCode, 4 bytes). The
        /// numbers are the driver's and are not known here: these are chosen in this order.
        /// </summary>
        public enum NotificationType : uint
        {
            NewFile = 1,
            Rename,
            ExclusiveAccess,
            AppendToProcessingFile,
            AccessToNonLocalFile,
            RunNonLocalProcess,
            AccessToProcessingFile,
            NewVolumeDetected,
            Reprocessing,
            CreateLocalFile,
            FileFromBenignZip
        }

        public enum BackupResult { Success, OutOfSpace, FileUpdated, Exception }

        public delegate void FileWritten(CpepmonFsFileEvent fileEvent);

        [StructLayout(LayoutKind.Sequential)]
        private struct FILTER_MESSAGE_HEADER
        {
            public uint ReplyLength;
            public ulong MessageId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILTER_REPLY_HEADER
        {
            public int Status;
            public ulong MessageId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CPEPMON_REPLY_ACCESS_MESSAGE
        {
            public FILTER_REPLY_HEADER ReplyHeader;
            public TE_REPLY_ACCESS ReplyAccess;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CPEPMON_REPLY_FILE_MESSAGE
        {
            public FILTER_REPLY_HEADER ReplyHeader;
            public TE_REPLY_SYNC ReplySync;
        }

        /// <summary>
        /// The filter-manager port calls (fltlib.dll, the cpepmon driver's user-mode side) and
        /// the kernel32/shlwapi helpers the bridge uses.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("fltlib.dll")]
            public static extern uint FilterConnectCommunicationPort([MarshalAs(UnmanagedType.LPWStr)] string portName, uint options, ref int context, int sizeOfContext, IntPtr securityAttributes, ref IntPtr port);

            [DllImport("fltlib.dll")]
            public static extern uint FilterGetMessage(IntPtr port, IntPtr messageBuffer, int messageBufferSize, IntPtr overlapped);

            [DllImport("fltlib.dll")]
            public static extern uint FilterSendMessage(IntPtr port, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, ref int bytesReturned);

            [DllImport("fltlib.dll")]
            public static extern uint FilterReplyMessage(IntPtr port, IntPtr replyBuffer, int replyBufferSize);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetOverlappedResult(IntPtr file, IntPtr overlapped, ref int bytesTransferred, bool wait);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr handle);

            [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
            public static extern void CopyMemory(IntPtr destination, IntPtr source, int length);

            [DllImport("kernel32.dll")]
            public static extern void RtlZeroMemory(IntPtr destination, int length);

            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            public static extern bool PathIsNetworkPath(string path);
        }

        public abstract partial class CpepmonFsFileEvent
        {
            bool _userAcknowledgedBlocking;
        }

        /// <summary>
        /// A file written to a local disk. The driver holds the writer until the reply.
        /// </summary>
        public class CpepmonFsEventNewFile : CpepmonFsFileEvent
        {
            public CpepmonFsEventNewFile(CpepmonBridge bridge) { this.cpepmonBridge = bridge; }

            public override void Process()
            {
                try
                {
                    AddTimeEvent("proces start");
                    ProcessingResult = HandleFileToBeProcessed();
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "File event '{0}' info collected, result is '{1}'", FileInfo.Path, ProcessingResult);
                }
                finally
                {
                    FileInfoReadyEvent.Set();
                    AddTimeEvent("proces end");
                }
            }

            public override void ReplyMessage()
            {
                cpepmonBridge.ReplySyncMessage(this);
                ExclusiveAccessList.ForEach(x => x.ReplyMessage());
                ExclusiveAccessList.Clear();
            }

            public override void FinishProcessing()
            {
                FinishFileProcessing();
                ReplyMessage();
                AddTimeEvent("proces finish");
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Verbose, "{0}: file '{2}', Times: {1}", GetType().Name, GetAllTimeStats(), FileInfo.Path);
            }

            /// <summary>
            /// A file that a browser wrote belongs to the browsers.
            /// </summary>
            public override bool IsBrowserAssociated()
            {
                return FileInfo.CreatingProcess != null && FileInfo.CreatingProcess.ProcessPath != null &&
                    AssociatedApplicationsHelper.IsBrowserProcess(Path.GetFileName(FileInfo.CreatingProcess.ProcessPath));
            }
        }

        /// <summary>
        /// A file renamed into place: handled as a new file.
        /// </summary>
        public class CpepmonFsEventRename : CpepmonFsEventNewFile
        {
            public CpepmonFsEventRename(CpepmonBridge bridge) : base(bridge) { }
        }

        /// <summary>
        /// A process started from a non-local file: the starting process is the one that accesses it.
        /// </summary>
        public class CpepmonFsEventRunNonLocalProcess : CpepmonFsEventAccessToNonLocalFile
        {
            public CpepmonFsEventRunNonLocalProcess(CpepmonBridge bridge) : base(bridge) { }

            public override void Process()
            {
                AccessingProcess = FileInfo.CreatingProcess;
                base.Process();
            }

            public override bool IsBrowserAssociated()
            {
                return false;
            }
        }

        /// <summary>
        /// A process opens a file that is still being processed. An associated application waits
        /// for the verdict (or the user) where the mode blocks; any other process is let through.
        /// </summary>
        public partial class CpepmonFsEventAccessToProcessingFile
        {
            public override void Process()
            {
                AddTimeEvent("proces start");
                AccessingProcessAssociated = cpepmonBridge.IsProcessAssociatedWithFileInfo(AccessingProcess, FileEvent);
                cpepmonBridge.CollectFsEventForTelemetry(this);
                if (FileEvent.AllowAccess || FileEvent.UserReleasedFile || TryFilterByRulles())
                {
                    Reply(true);
                    return;
                }
                var action = GetPolicyAction();
                if (action != RuleActionEnum.Block && action != RuleActionEnum.Wait4Verdict)
                {
                    Reply(true);
                    return;
                }
                // Answered by FinishFileProcessing with the verdict, or by the user's choice; a file
                // that finished meanwhile (no longer a current event) is answered here.
                bool waiting;
                lock (FileEvent.AccessToProcessingEventList)
                {
                    lock (cpepmonBridge._currentFileEvents)
                        waiting = cpepmonBridge._currentFileEvents.Contains(FileEvent);
                    if (waiting)
                        FileEvent.AccessToProcessingEventList.Add(this);
                }
                if (!waiting)
                    Reply(FileEvent.FileInfo.ImageStatus != Infrastructure.File.ImageInfo.ImageStatusEnum.Infected);
                else if (FileEvent.Processed)
                    Reply(true);
                else if (action == RuleActionEnum.Block)
                    UiWrapper.Instance.ShowFileBeingProcessedUserCheckWithCallback(FileEvent, SettingsProvider.Instance.BMPolicy.AllowUserUnblockFiles, cpepmonBridge.OnUserInteraction);
            }

            void Reply(bool allow)
            {
                AllowAccessControl = allow;
                Processed = true;
                ReplyMessage();
            }

            public override void ReplyMessage()
            {
                cpepmonBridge.ReplyAccessControlMessage(this, AllowAccessControl);
            }

            public override void FinishProcessing()
            {
                AddTimeEvent("proces finish");
            }

            /// <summary>
            /// Only an associated application is held, and only where the mode prevents; a rule
            /// for the accessing process decides over the mode.
            /// </summary>
            public override RuleActionEnum GetPolicyAction()
            {
                var decision = AccessingProcessAssociated && cpepmonBridge.DecideDefaultProcessingMode(FileEvent) == RuleActionEnum.Prevent
                    ? RuleActionEnum.Block : RuleActionEnum.Allow;
                BMRule rule;
                var policyAction = SettingsProvider.Instance.BMPolicy.GetPolicyActionForFileInfo(FileEvent.FileInfo, AccessingProcess, out rule);
                if (policyAction == RuleActionEnum.Block || policyAction == RuleActionEnum.Allow || policyAction == RuleActionEnum.Wait4Verdict)
                {
                    decision = policyAction;
                    MatchingRule = rule;
                }
                if (decision == RuleActionEnum.Block && cpepmonBridge._OperatingMode != OperatingModeEnum.Prevention)
                    decision = RuleActionEnum.Allow;
                return decision;
            }

            /// <summary>
            /// True when a Skip rule matches the accessing process.
            /// </summary>
            public override bool TryFilterByRulles()
            {
                BMRule rule;
                if (SettingsProvider.Instance.BMPolicy.GetPolicyActionForFileInfo(FileEvent.FileInfo, AccessingProcess, out rule) != RuleActionEnum.Skip)
                    return false;
                MatchingRule = rule;
                return true;
            }
        }
    }
}
