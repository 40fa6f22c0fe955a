/*
 * Receives notifications from a kernel filter communication port on a worker thread and routes
 * them. Each pass issues an overlapped FilterGetMessage into a caller-supplied buffer and blocks
 * on GetOverlappedResult. It then reads a filter message header followed by a notification header.
 * New-volume notifications are matched to a drive and reported; any other notification is
 * dispatched with its message id and a reply flag. The loop runs until the shared
 * _isDeinitializing signal is set, and the worker then frees the buffer it was given.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using WeldeVel.ThreatEmulation.Infrastructure;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using Microsoft.Win32;



namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public partial class CpepmonBridge
    {
        private const uint _invalidDbIndex = 0xFFFFFFFF;
        private const int _TestbufferSize = 1024;
        private Thread _workerThread;
        /// <summary>
        /// Handle of the filter communication port; every read and overlapped wait in the worker
        /// goes through it.
        /// </summary>
        private IntPtr _cpepmonPort;
        private FileWritten _onFileWritten;

        /// <summary>
        /// Invoked by the worker thread until the service shutdown is occurred
        /// </summary>
        private void WorkerThread(IntPtr buffer, int bufferSize)
        {
            // Unmanaged OVERLAPPED block reused by every read; its event handle is the auto-reset
            // event, so GetOverlappedResult can wait on it.
            var eventPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            var autoEvent = new AutoResetEvent(false);

            NativeMethods.RtlZeroMemory(eventPtr, Marshal.SizeOf(typeof(NativeOverlapped)));

            Marshal.StructureToPtr(new NativeOverlapped
            {
                EventHandle = autoEvent.SafeWaitHandle.DangerousGetHandle()
            }, eventPtr, false);

            while (!_isDeinitializing.Wait(0))
            {
                // Clearing the buffer on each pass keeps bytes from a longer earlier message out
                // of the next parse.
                NativeMethods.RtlZeroMemory(buffer, bufferSize);

                var hRes = NativeMethods.FilterGetMessage(_cpepmonPort, buffer, bufferSize, eventPtr);
                // With an overlapped request, the call returns 0x800703E5 (the HRESULT for
                // ERROR_IO_PENDING) once the read is queued; any other value, success included, is
                // treated as an error.
                if (hRes != 0x800703E5)
                {
                    throw new Exception(string.Format("Can't FilterGetMessage: {0}", hRes));
                }

                int messageSize = 0;
                bool result = false;
                try
                {
                    // Passing true blocks until the queued read completes or fails.
                    result = NativeMethods.GetOverlappedResult(_cpepmonPort, eventPtr, ref messageSize, true);
                }
                catch (ThreadAbortException)
                {
                    CallbackLogManager.Instance.WriteLog(_source,LogLevel.Info, "Cpepmon worker thread was aborted for shutdown",
                   new object[0]);
                    // Cancelling the abort lets the thread leave the loop and still release its
                    // unmanaged memory below.
                    Thread.ResetAbort();
                    break;
                }

                if (result == true)
                {
                    var fmh = (FILTER_MESSAGE_HEADER)Marshal.PtrToStructure(buffer, typeof(FILTER_MESSAGE_HEADER));

                    // The notification starts directly after the FILTER_MESSAGE_HEADER in the same
                    // buffer.
                    var notificationPtr = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(fmh));
                    var notificationHeader = (TE_NOTIFICATION_HEADER)Marshal.PtrToStructure(notificationPtr, typeof(TE_NOTIFICATION_HEADER));

                    if (notificationHeader.ControlCode == NotificationType.NewVolumeDetected)
                    {
                        var ptrDosLetter = new IntPtr(notificationPtr.ToInt64() + Marshal.SizeOf(notificationHeader));
                        // The payload after the notification header is read as one UTF-16
                        // character, the drive letter. It is compared with the first character of
                        // each drive name, such as 'D' in "D:\".
                        var driveChar = (char)Marshal.ReadInt16(ptrDosLetter);
                        DriveInfo[] drives = DriveInfo.GetDrives();
                        foreach (var drive in drives)
                        {
                            if (drive.Name[0] == driveChar)
                                ReportDriveInfo(drive);
                        }
                    }
                    else
                    {
                        // A nonzero ReplyLength tells the dispatcher that the sender expects a
                        // reply to this MessageId.
                        DispatchCpepmonMessage(notificationPtr, notificationHeader, fmh.MessageId, fmh.ReplyLength != 0);
                    }
                }
                else
                {
                    // A failed wait is only a normal exit during shutdown; otherwise it ends the
                    // thread with an exception.
                    if (_isDeinitializing.IsSet)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "GetQueuedCompletionStatus returned 6 invalid handle, finishing cpepmon communication");
                        break;
                    }

                    throw new Exception(string.Format("Can't GetQueuedCompletionStatus: {0}", 
                        Marshal.GetLastWin32Error()));
                }
            }
            if (eventPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(eventPtr);
            // The worker owns the buffer passed in, so the caller must not free it.
            if (buffer != IntPtr.Zero)
                Marshal.FreeHGlobal(buffer);
            autoEvent.Dispose();
        }
        public int CurrentFileEventsCount()
        {
            // Returns the number of entries in _currentFileEvents at the moment of the call.
            return _currentFileEvents.Count;
        }
    }
}
