/*
 * Decides whether a pending access to a file is allowed or blocked, and builds the native control
 * messages sent to the kernel-side component. For an access event, Process runs the rule filter,
 * collects file information, then resolves a policy action from the bridge default, the policy,
 * the user's earlier choice and the operating mode, and answers through ReplyMessage.
 * TeControlMessageWrapper lays each request out in one zeroed unmanaged block: a
 * TE_CONTORL_MESSAGE header, followed by a payload whose string and byte fields are stored as
 * offsets from the payload start. The caller owns that block and frees it with Dispose.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using WeldeVel.ThreatEmulation.Infrastructure;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.FileType;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Service.UserInterface;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public partial class CpepmonBridge
    {
        public partial class CpepmonFsEventAccessToNonLocalFile : CpepmonFsFileEvent
        {
            /// <summary>
            /// A rule-filter match replies at once but still lets file information be collected.
            /// The policy decision only runs when nothing has marked the event Processed.
            /// </summary>
            public override void Process()
            {
                try
                {
                    AddTimeEvent("proces start");
                    // Setting Processed here is what keeps the policy switch below from running,
                    // so a rule match never reaches the blocking UI.
                    if (TryFilterByRulles())
                    {
                        AllowAccess = true;
                        Processed = true;
                        ReplyMessage();
                    }

                    //collect file's additional information.
                    ProcessingResult = HandleFileToBeProcessed();

                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "File event '{0}' info collected, result is '{1}', fi obj is '{2}'", FileInfo.Path, ProcessingResult, FileInfo);
                    //decide what to do with the file
                    if (!this.Processed)
                    {
                        // Inspect, Unknown and any value not listed fall into the allowing branch,
                        // so Block is the only action that can deny access.
                        var policyAction = GetPolicyAction();
                        switch(policyAction)
                        {
                            case RuleActionEnum.Block:
                                // An earlier user choice settles the reply without showing the UI
                                // again: release wins over acknowledgement, because it is checked
                                // first.
                                if (this.UserReleasedFile)
                                {
                                    AllowAccess = true;
                                    ReplyMessage();
                                }
                                else if (this.UserAcknowledgedBlocking)
                                {
                                    AllowAccess = false;
                                    ReplyMessage();
                                }
                                else
                                {
                                    // When unblocking is not permitted, the denial is sent right
                                    // away and the UI below only informs the user. When it is
                                    // permitted, no reply is sent here, and the request stays
                                    // unanswered while the UI is shown with the bridge's
                                    // OnUserInteraction as callback.
                                    if (!SettingsProvider.Instance.BMPolicy.AllowUserUnblockFiles)
                                    {
                                        AllowAccess = false;
                                        ReplyMessage();//user cannot unblock file - reply to complete access
                                    }
                                    
                                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Verbose, "1: Acessing/Nonolocal/RunNonlocal process just before blocking UI {0}", AccessingProcess.ToString());
                                    UiWrapper.Instance.ShowFileBeingProcessedUserCheckWithCallback(this, SettingsProvider.Instance.BMPolicy.AllowUserUnblockFiles, this.cpepmonBridge.OnUserInteraction);
                                }
                                break;
                            case RuleActionEnum.Allow:
                            case RuleActionEnum.Inspect:
                            default:
                                AllowAccess = true;
                                ReplyMessage();
                                break;
                        }
                    }
                    
                }
                finally
                {
                    // Set inside finally, so threads waiting on the collected file information are
                    // released even if collection or the decision throws.
                    FileInfoReadyEvent.Set();
                    AddTimeEvent("proces end");
                }
            }

            /// <summary>
            /// Outside prevention mode, the event is answered with a plain sync reply and the
            /// AllowAccess flag is not sent. Queued exclusive-access events are answered in the
            /// same pass. In prevention mode, only this event is answered, and AllowAccess carries
            /// the verdict.
            /// </summary>
            public override void ReplyMessage()
            {
                if (cpepmonBridge._OperatingMode != OperatingModeEnum.Prevention)
                {
                    cpepmonBridge.ReplySyncMessage(this);
                    //handle exclusive access events by replying with the same message
                    ExclusiveAccessList.ForEach(x => ((CpepmonFsEvent)x).ReplyMessage());
                    // Clearing the list keeps a later call, such as the one in FinishProcessing,
                    // from replying to the same queued events twice.
                    ExclusiveAccessList.Clear(); //don't handle more events here
                }
                else
                {
                    cpepmonBridge.ReplyAccessControlMessage(this, AllowAccess);
                }
            }

            /// <summary>
            /// Runs after the file is finished. It forces AllowAccess to true and replies, so a
            /// request still pending, such as one left open while the UI waited, is let through
            /// rather than left hanging.
            /// </summary>
            public override void FinishProcessing()
            {
                FinishFileProcessing();
                AllowAccess = true; 
                ReplyMessage();//just in case
                AddTimeEvent("proces finish");
                // The format arguments are swapped on purpose: {1} takes the path and {0} the time
                // statistics.
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Verbose, "CpepmonFsEventAccessToNonLocalFile: file '{1}', Times: {0}", GetAllTimeStats(), FileInfo.Path);
            }

            /// <summary>
            /// Precedence, from lowest to highest: bridge default, then a known policy action, then
            /// user release, then operating mode. For example, a default of Inspect with a policy
            /// of Block gives Block in prevention mode, but Allow in any other mode or once the
            /// user has released the file.
            /// </summary>
            public override RuleActionEnum GetPolicyAction()
            {
                RuleActionEnum decisionRet = RuleActionEnum.Unknown;
                RuleActionEnum decision = cpepmonBridge.DecideDefaultProcessingMode(this);
                decisionRet = decision;

                BMPolicyInfo policy = SettingsProvider.Instance.BMPolicy;
                BMRule rule = null;
                // Unknown means no policy entry applied. In that case the default stands and
                // MatchingRule keeps its previous value.
                RuleActionEnum policyAction = policy.GetPolicyActionForFileInfo(FileInfo, AccessingProcess, out rule);
                if (policyAction != RuleActionEnum.Unknown)
                {
                    decisionRet = policyAction;
                    MatchingRule = rule;
                }

                // A released file is only turned from Block to Allow; a policy of Inspect or Allow
                // is left as it is.
                if ((decisionRet == RuleActionEnum.Block) && UserReleasedFile)
                    decisionRet = RuleActionEnum.Allow;

                //Change to allow if mode is not prevention
                if (cpepmonBridge._OperatingMode != OperatingModeEnum.Prevention)
                {
                    // Outside prevention mode nothing is blocked, so Block is turned into Allow.
                    if (decisionRet == RuleActionEnum.Block)
                    {
                        decisionRet = RuleActionEnum.Allow;
                    }
                }

                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Verbose, "Policy actions for path: '{0}' default: '{1}', policy: '{2}', user released: '{3}', user understood: '{4}', final: '{5}'",
                    FileInfo.Path, decision, policyAction, UserReleasedFile, UserAcknowledgedBlocking, decisionRet);

                return decisionRet;
            }

            /// <summary>
            /// This event type always counts as browser-associated.
            /// </summary>
            public override bool IsBrowserAssociated()
            {
                return true;
            }
        }

        /// <summary>
        /// Owns one unmanaged block laid out as the header, RequestSize bytes long, followed by an
        /// optional payload. The header's InputBufferPtr points into the same block, except in the
        /// unmap request. Every Build method returns a new instance the caller must Dispose.
        /// </summary>
        public class TeControlMessageWrapper : IDisposable
        {
            /// <summary>
            /// Start of the block from AllocHGlobal, zeroed when it is allocated. It is reset to
            /// IntPtr.Zero by Dispose.
            /// </summary>
            public IntPtr MemPtr;
            /// <summary>
            /// Total bytes allocated: the header size plus the payload size passed to
            /// BuildControlMessage.
            /// </summary>
            public int MemSize;
            /// <summary>
            /// Header size, which is also the byte offset where the payload begins.
            /// </summary>
            public int RequestSize;

            /// <summary>
            /// Codes written to the header's ControlCode. The bracketed numbers are the decimal
            /// forms of the hex values.
            /// </summary>
            public enum ControlTypeEnum
            {
                TE_CTRL_SET_ENABLE = 0x8004,        //[32772]
                TE_CTRL_SET_MAX_FILE_SIZE = 0x8005, //[32773]
                TE_CTRL_ADD_PROCESS_EXEMPTION = 0x8006,   //[32774]
                TE_CTRL_CLEAR_PROCESS_EXEMPTION = 0x8007, //[32775]
                TE_CTRL_FILE_SIGNATURE_CONFIGURE = 0x8008,   //[32776]
                TE_CTRL_FILE_SIGNATURE_ADD_ASSOC_PROCESS = 0x8009, //[32777]
                TE_CTRL_FILE_SIGNATURE_COMMIT = 0x800B,  //[32779]
                TE_CTRL_CLEAR_FILE_SIGNATURES = 0x800C,  //[32780]
                TE_CTRL_FINISH_FILE_PROCESSING = 0x800D,  //[32781]
                TE_CTRL_SET_VOLUME_INFORMATION = 0x800E, //[32782]
                TE_CTRL_GET_LATEST_FILE_NAME = 0x800F,   //[32783]
                TE_CTRL_GET_MAP_FILE = 0x8010,         //[32784]
                TE_CTRL_UNMAP_FILE = 0x8011,         //[32785]
            };
            public ControlTypeEnum ControlType;

            /// <summary>
            /// Sequential layout with default packing. ControlCode and Param fill bytes 0 to 7,
            /// InputBufferPtr fills 8 to 15, and InputBufferSize fills 16 to 19, with padding after
            /// it. The pointer is kept as Int64 so its width does not depend on the process
            /// bitness.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct TE_CONTORL_MESSAGE
            {
                public ControlTypeEnum ControlCode;
                public uint Param;

                public Int64 InputBufferPtr;
                public uint InputBufferSize;
            };

            /// <summary>
            /// Pack 1 with explicit offsets fixes every field's byte position. ExtensionName and
            /// MagicBytes hold byte offsets, counted from the start of this struct, where the
            /// extension string or magic bytes begin, not the data itself.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Pack = 1)]
            public struct TE_FILE_SIGNATURE_CONFIG
            {
                [FieldOffset(0)]
                public ushort ExtensionName;

                [FieldOffset(2)]   //offset from extension name, if in null, no ext
                public ushort MagicBytes;

                [FieldOffset(4)]
                public ushort MagicBytesLength;

                /// <summary>
                /// Int64 at offset 6 is unaligned, which the explicit layout allows.
                /// </summary>
                [FieldOffset(6)]
                public Int64 OffsetInFile;

                [FieldOffset(14)]
                public OffsetMethod OffsetType;

                [FieldOffset(18)]
                public FileSignatureType FsType;

                [FieldOffset(22)]
                public ushort SignatureId;

            };

            /// <summary>
            /// The UTF-16 process path is written right after this struct, and ProcessNameOffset
            /// holds its byte distance from the struct start.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Pack = 1)]
            public struct TE_FILE_SIGNATURE_ASSOC_PROCESS
            {
                [FieldOffset(0)]
                public ushort SignatureId;

                [FieldOffset(2)]
                public ushort ProcessNameOffset;
            };

            /// <summary>
            /// No StructLayout attribute, so C# uses sequential layout with natural alignment.
            /// Benign is 1 or 0, and padding may follow it before FsType.
            /// </summary>
            public struct TE_FINISH_FILE_PROCESSING
            {
                public uint DbIndex;
                public byte Benign;
                public FileSignatureType FsType;
            };


            /// <summary>
            /// Four ushort offsets, each counted from the struct start. The block is zeroed and an
            /// offset is only set for an argument that was given, so an offset of zero means that
            /// item is absent. Real data always starts after the struct, never at zero.
            /// </summary>
            public struct TE_PROCESS_EXEMPT
            {
                public ushort SignerNameOffset;
                public ushort NameOffset;
                public ushort Md5Offset;
                public ushort OriginalFileNameOffset;
            };

            /// <summary>
            /// VolumeType is placed at byte 2, after the letter at byte 0.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Pack = 1)]
            public struct TE_VOLUME_INFORMATION
            {
                [FieldOffset(0)]
                public char VolumeLetter;

                [FieldOffset(2)]
                public VolumeType VolumeType;
            }

            /// <summary>
            /// Allocates the header plus additionalMemSize bytes and zeroes them. The zeroing
            /// supplies terminators and absent offsets: for example, the two extra bytes in
            /// BuildMapFileRequest become the string's terminator without being written.
            /// </summary>
            private static TeControlMessageWrapper BuildControlMessage(ControlTypeEnum type, int additionalMemSize)
            {
                var tcmw = new TeControlMessageWrapper();
                tcmw.ControlType = type;

                tcmw.RequestSize = Marshal.SizeOf(typeof(TE_CONTORL_MESSAGE));
                tcmw.MemSize = tcmw.RequestSize + additionalMemSize;
                tcmw.MemPtr = Marshal.AllocHGlobal(tcmw.MemSize);
                NativeMethods.RtlZeroMemory(tcmw.MemPtr, tcmw.MemSize);

                return tcmw;
            }

            /// <summary>
            /// Writes the header at the start of the block. The payload is written separately by
            /// the caller, so the two steps may come in either order.
            /// </summary>
            private static void PutTeControlMessageIntoMem(TeControlMessageWrapper tcmw, uint param = 0, Int64 requestMemPtr = 0, uint requestSize = 0)
            {
                var isg = new TE_CONTORL_MESSAGE();
                isg.ControlCode = tcmw.ControlType;

                isg.Param = param;
                isg.InputBufferPtr = requestMemPtr;
                isg.InputBufferSize = requestSize;

                // fDeleteOld is false because the target is fresh zeroed memory with nothing to
                // release.
                Marshal.StructureToPtr(isg, tcmw.MemPtr, false); //don't delete, not a pointer
            }

            /// <summary>
            /// Header-only request: the database index travels in Param, and the input buffer
            /// pointer and size stay zero.
            /// </summary>
            public static TeControlMessageWrapper BuildGetLatestFileNameRequest(uint dbIndex)
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_GET_LATEST_FILE_NAME, 0);
                UInt32 param = dbIndex;
                PutTeControlMessageIntoMem(tcmw, param);

                return tcmw;
            }

            public static TeControlMessageWrapper BuildEnableRequest(OperatingModeEnum mode)
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_SET_ENABLE, 0);
                // Convert.ToUInt32 throws OverflowException if the enum value is negative.
                uint param = Convert.ToUInt32(mode);
                PutTeControlMessageIntoMem(tcmw, param);

                return tcmw;
            }

            public static TeControlMessageWrapper BuildMaxFileSizeRequest(uint maxFileSize)
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_SET_MAX_FILE_SIZE, 0);
                UInt32 param = maxFileSize;
                PutTeControlMessageIntoMem(tcmw, param);

                return tcmw;
            }

            /// <summary>
            /// Header-only request with Param set to 0.
            /// </summary>
            public static TeControlMessageWrapper BuildClearProcessExclusionRequest()
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_CLEAR_PROCESS_EXEMPTION, 0);
                uint param = 0;
                PutTeControlMessageIntoMem(tcmw, param);

                return tcmw;
            }

            public static TeControlMessageWrapper BuildClearFileSignaturesRequest()
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_CLEAR_FILE_SIGNATURES, 0);
                UInt32 param = 0;
                PutTeControlMessageIntoMem(tcmw, param);

                return tcmw;
            }

            /// <summary>
            /// Header-only request that names the signature by its Id in Param.
            /// </summary>
            public static TeControlMessageWrapper BuildFileSignatureCommitRequest(Signature sig)
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_FILE_SIGNATURE_COMMIT, 0);
                UInt32 param = sig.Id;
                PutTeControlMessageIntoMem(tcmw, param);

                return tcmw;
            }

            /// <summary>
            /// Payload is a single TE_VOLUME_INFORMATION placed right after the header. Param is 1,
            /// and the payload size is the struct size.
            /// </summary>
            public static TeControlMessageWrapper BuildVolumeInformationRequest(char volumeLetter, VolumeType volumeType)
            {
                int additionalMemSize = Marshal.SizeOf(typeof(TE_VOLUME_INFORMATION));
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_SET_VOLUME_INFORMATION, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);

                var vi = new TE_VOLUME_INFORMATION { VolumeType = volumeType, VolumeLetter = volumeLetter };

                Marshal.StructureToPtr(vi, requestMemPtr, false); //don't delete, not a pointer
                PutTeControlMessageIntoMem(tcmw, 1, requestMemPtr.ToInt64(), (uint)additionalMemSize);

                return tcmw;
            }

            /// <summary>
            /// The Bytes field picks the mode. When Bytes is null, only Exts[0] is sent, as a
            /// UTF-16 string with a terminator, so Exts must hold at least one entry. For example,
            /// "pdf" adds (3+1)*2 = 8 bytes. Otherwise the raw magic bytes are appended with no
            /// terminator.
            /// </summary>
            public static TeControlMessageWrapper BuildFileSignatureRequest(Signature sig)
            {
                int additionalMemSize = Marshal.SizeOf(typeof(TE_FILE_SIGNATURE_CONFIG));
                if (sig.Bytes == null) //extension test
                    additionalMemSize += (sig.Exts[0].Length + 1) * 2;
                if (sig.Bytes != null) //magic bytes test
                    additionalMemSize += sig.Bytes.Length;

                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_FILE_SIGNATURE_CONFIGURE, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);

                var isg = new TE_FILE_SIGNATURE_CONFIG();
                // Extra data starts immediately after the config struct, so the offset stored
                // below equals the struct's size.
                var nextFreeMemPtr = new IntPtr(requestMemPtr.ToInt64() + Marshal.SizeOf(typeof(TE_FILE_SIGNATURE_CONFIG)));

                isg.OffsetInFile = sig.FixedOffset;
                // This request always uses a fixed offset, taken from FixedOffset.
                isg.OffsetType = OffsetMethod.TE_OM_FIXED;
                isg.FsType = sig.FsType;
                isg.SignatureId = sig.Id;
                if (sig.Bytes != null)
                {
                    isg.MagicBytesLength = (ushort)sig.Bytes.Length;
                    // The length is cast to ushort, so it assumes the magic byte array fits in
                    // 65535 bytes.
                    isg.MagicBytes = (ushort)((nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64()));

                    Marshal.Copy(sig.Bytes, 0, nextFreeMemPtr, sig.Bytes.Length);
                }
                else
                {
                    // Zero offset and length tell the receiver there is no magic-byte test. The
                    // extension offset is used instead.
                    isg.MagicBytes = 0;
                    isg.MagicBytesLength = 0;

                    isg.ExtensionName = (ushort)((nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64()));

                    nextFreeMemPtr = PutStringToMem(nextFreeMemPtr, sig.Exts[0]);
                }

                Marshal.StructureToPtr(isg, requestMemPtr, false); //don't delete, not a pointer
                PutTeControlMessageIntoMem(tcmw, 0, requestMemPtr.ToInt64(), (uint)additionalMemSize);

                return tcmw;
            }

            /// <summary>
            /// Like BuildFileSignatureRequest for magic bytes, but the caller supplies the Id, the
            /// offset and the offset method. FsType stays at its zero value. With null MagicBytes,
            /// it logs and returns null, so callers must check the result before use or Dispose.
            /// </summary>
            public static TeControlMessageWrapper BuildFileSignatureTrailerRequest(ushort SignatureId, byte[] MagicBytes, int OffsetInFile, OffsetMethod offsetType)
            {
                if (MagicBytes == null)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Signature Trailer request Fatal Error: missing magic bytes.");
                    return null; //this is bad and will surely fail - just checking
                }

                // Formats the bytes for the log as space-separated hex pairs; for example, 0x50
                // and 0x4B become "50 4B".
                string bytesStr = "";
                foreach (byte b in MagicBytes)
                    bytesStr += b.ToString("X2") + " ";
                bytesStr = bytesStr.Trim();
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Verbose, "SigId: {0}; Bytes: ({1}); Offset:{2}; OffsetMethod: {3}", SignatureId, bytesStr, OffsetInFile, offsetType.ToString());

                int additionalMemSize = Marshal.SizeOf(typeof(TE_FILE_SIGNATURE_CONFIG));
                additionalMemSize += MagicBytes.Length;

                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_FILE_SIGNATURE_CONFIGURE, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);

                var isg = new TE_FILE_SIGNATURE_CONFIG();
                var nextFreeMemPtr = new IntPtr(requestMemPtr.ToInt64() + Marshal.SizeOf(typeof(TE_FILE_SIGNATURE_CONFIG)));

                // The int offset widens to the Int64 field, so a negative value stays negative.
                isg.OffsetInFile = OffsetInFile;
                isg.OffsetType = offsetType;
                isg.SignatureId = SignatureId;

                isg.MagicBytesLength = (ushort)MagicBytes.Length;
                isg.MagicBytes = (ushort)((nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64()));

                Marshal.Copy(MagicBytes, 0, nextFreeMemPtr, MagicBytes.Length);

                Marshal.StructureToPtr(isg, requestMemPtr, false); //don't delete, not a pointer
                PutTeControlMessageIntoMem(tcmw, 0, requestMemPtr.ToInt64(), (uint)additionalMemSize);

                return tcmw;
            }

            /// <summary>
            /// Payload holds the finish statistics right after the header. The benign flag is sent
            /// as byte 1 or 0.
            /// </summary>
            public static TeControlMessageWrapper BuildFinishFileProcessingRequest(uint dbIndex, FileSignatureType FsType, bool benign)
            {
                int additionalMemSize = Marshal.SizeOf(typeof(TE_FINISH_FILE_PROCESSING));
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_FINISH_FILE_PROCESSING, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);

                var finishStats = new TE_FINISH_FILE_PROCESSING { DbIndex = dbIndex, FsType = FsType, Benign = Convert.ToByte(benign) };
                Marshal.StructureToPtr(finishStats, requestMemPtr, false); //don't delete, not a pointer
                PutTeControlMessageIntoMem(tcmw, 0, requestMemPtr.ToInt64(), (uint)additionalMemSize);

                return tcmw;
            }

            public static TeControlMessageWrapper BuildAssociatedProcessRequest(Signature sig, string processName)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Setting association: {0}, {1}", sig.Exts[0], processName);
                // Adds the NT object-manager prefix "\??\" before sizing. For example, "C:\a.exe"
                // (8 characters) becomes 12 characters, or 26 UTF-16 bytes with the terminator,
                // after a 4-byte struct.
                string processPath = @"\??\" + processName;
                int additionalMemSize = Marshal.SizeOf(typeof(TE_FILE_SIGNATURE_ASSOC_PROCESS));
                additionalMemSize += (processPath.Length + 1) * 2;
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_FILE_SIGNATURE_ADD_ASSOC_PROCESS, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);

                var isg = new TE_FILE_SIGNATURE_ASSOC_PROCESS();
                var nextFreeMemPtr = new IntPtr(requestMemPtr.ToInt64() + Marshal.SizeOf(typeof(TE_FILE_SIGNATURE_ASSOC_PROCESS)));

                isg.ProcessNameOffset = (ushort)(nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64());
                nextFreeMemPtr = PutStringToMem(nextFreeMemPtr, processPath);

                isg.SignatureId = sig.Id;

                Marshal.StructureToPtr(isg, requestMemPtr, false); //don't delete, not a pointer
                PutTeControlMessageIntoMem(tcmw, 0, requestMemPtr.ToInt64(), (uint)additionalMemSize);

                return tcmw;
            }

            /// <summary>
            /// Every argument is optional. The signer is stored as ANSI, the name and original file
            /// name as UTF-16, and md5 as 16 raw bytes. For example, processName "a.exe" alone
            /// takes 12 bytes at offset 8, just after the 8-byte struct.
            /// </summary>
            public static TeControlMessageWrapper BuildProcessExclusionRequest(string signerName = null, string processName = null, string md5 = null, string originalFileName = null)
            {
                //+1 for zero between the strings
                int additionalMemSize = Marshal.SizeOf(typeof(TE_PROCESS_EXEMPT))
                 + ((signerName != null) ? (signerName.Length + 1) : 0)
                 + ((processName != null) ? ((processName.Length + 1) * 2) : 0)
                 + ((md5 != null) ? 16 : 0)
                 + ((originalFileName != null) ? ((originalFileName.Length + 1) * 2) : 0)
                 ;
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_ADD_PROCESS_EXEMPTION, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);

                var isg = new TE_PROCESS_EXEMPT();
                var nextFreeMemPtr = new IntPtr(requestMemPtr.ToInt64() + Marshal.SizeOf(typeof(TE_PROCESS_EXEMPT)));

                // Data is written as name, signer, original name, then md5. That order differs
                // from the sizing sum, but the total is the same, and each offset records where
                // its item landed.
                if (processName != null)
                {
                    isg.NameOffset = (ushort)(nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64());
                    nextFreeMemPtr = PutStringToMem(nextFreeMemPtr, processName);
                }

                if (signerName != null)
                {
                    isg.SignerNameOffset = (ushort)(nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64());
                    // The signer is written as ANSI, one byte per character plus a terminator, to
                    // match its share of the size sum.
                    nextFreeMemPtr = PutStringToMem(nextFreeMemPtr, signerName, true);
                }

                if (originalFileName != null)
                {
                    isg.OriginalFileNameOffset = (ushort)(nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64());
                    nextFreeMemPtr = PutStringToMem(nextFreeMemPtr, originalFileName);
                }

                if (md5 != null)
                {
                    isg.Md5Offset = (ushort)(nextFreeMemPtr.ToInt64() - requestMemPtr.ToInt64());
                    // Only 16 bytes are reserved, so the hex string must convert to no more than
                    // 16 bytes.
                    byte[] md5Bytes = StringUtilities.StringToByteArray(md5);
                    Marshal.Copy(md5Bytes, 0, nextFreeMemPtr, md5Bytes.Length);
                    nextFreeMemPtr = new IntPtr(nextFreeMemPtr.ToInt64() + md5Bytes.Length);
                }

                Marshal.StructureToPtr(isg, requestMemPtr, false); //don't delete, not a pointer
                PutTeControlMessageIntoMem(tcmw, 0, requestMemPtr.ToInt64(), (uint)additionalMemSize);

                return tcmw;
            }

            /// <summary>
            /// Marshals the string into a temporary global buffer, copies it with its terminator
            /// into the target, frees the temporary buffer in finally, and returns the address just
            /// past the copied bytes. For example, "ab" takes 6 bytes as UTF-16 or 3 bytes as ANSI.
            /// </summary>
            private static IntPtr PutStringToMem(IntPtr currentPtr, string str, bool ansi = false)
            {
                var pstr = IntPtr.Zero;
                var strSize = (str.Length + 1) * (ansi ? 1 : 2);
                try
                {
                    if (!ansi)
                        pstr = Marshal.StringToHGlobalUni(str);
                    else
                        pstr = Marshal.StringToHGlobalAnsi(str);

                    NativeMethods.CopyMemory(currentPtr, pstr, strSize);
                }
                finally
                {
                    // The temporary buffer is freed even if the copy throws. The target memory
                    // belongs to the wrapper.
                    if (pstr != IntPtr.Zero) Marshal.FreeHGlobal(pstr);
                }

                return new IntPtr(currentPtr.ToInt64() + strSize);
            }

            /// <summary>
            /// Frees the block and zeroes the pointer, so a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (MemPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(MemPtr);
                MemPtr = IntPtr.Zero;
            }

            /// <summary>
            /// The device path is copied as UTF-16 with no terminator written. The 2 extra reserved
            /// bytes stay zero from allocation and end the string. For example, a 10-character path
            /// gives 20 + 2 = 22 payload bytes. The database index goes in Param.
            /// </summary>
            public static TeControlMessageWrapper BuildMapFileRequest(FileInfo fi)
            {
                var lpFileNameBytes = System.Text.Encoding.Unicode.GetBytes(fi.DevicePath);
                var additionalMemSize = lpFileNameBytes.Length + 2;
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_GET_MAP_FILE, additionalMemSize);
                var requestMemPtr = new IntPtr(tcmw.MemPtr.ToInt64() + tcmw.RequestSize);
                Marshal.Copy(lpFileNameBytes, 0, requestMemPtr, lpFileNameBytes.Length);

                PutTeControlMessageIntoMem(tcmw, fi.CpepmonDbIndex, requestMemPtr.ToInt64(), (uint)additionalMemSize);
                return tcmw;
            }

            /// <summary>
            /// No payload here: the header's buffer pointer carries the base address of the file's
            /// kernel mapping, with size 0, rather than an address inside this block.
            /// </summary>
            public static TeControlMessageWrapper BuildUnmapFileRequest(FileInfo fi)
            {
                var tcmw = BuildControlMessage(ControlTypeEnum.TE_CTRL_UNMAP_FILE, 0);

                PutTeControlMessageIntoMem(tcmw, fi.CpepmonDbIndex, (Int64)fi.KernelMapping.BaseAddress, 0);

                return tcmw;
            }
        }

        public partial class CpepmonFsEventAccessToProcessingFile : CpepmonFsEvent
        {
            public bool AllowAccessControl { get; set; }
            public ProcessInformation AccessingProcess { get; set; }
            public bool AccessingProcessAssociated = false;
            /// <summary>
            /// Replacing an event that is already set logs a warning with both message ids and
            /// paths, but the new value still replaces the old one.
            /// </summary>
            public CpepmonFsFileEvent FileEvent
            {
                get
                {
                    return _fileEvent;
                }

                set
                {
                    if (_fileEvent != null)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "AccessToProcessingFile multiple File Event: dbIndex '{0}', msgId1: {1}, msgId2: {2}, File1: '{3}'; File2: '{4}'",
                            _fileEvent.DbIndex, _fileEvent.ReplyMessageId, value.ReplyMessageId, _fileEvent.FileInfo.Path, value.FileInfo.Path);
                    }

                    _fileEvent = value;
                }
            }
            CpepmonFsFileEvent _fileEvent = null;

            /// <summary>
            /// Keeps the bridge that the event uses for its replies.
            /// </summary>
            public CpepmonFsEventAccessToProcessingFile(CpepmonBridge bridge)
            {
                cpepmonBridge = bridge;
            }
        }
    }
}
