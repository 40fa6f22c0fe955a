/*
 * Writes log lines and exception reports to a file asynchronously. Log and LogException only add a
 * LogMessage to an in-memory buffer under a lock and set an event. A background thread wakes on
 * that event, formats each buffered message, appends it to the file and then clears the buffer.
 * Configure must run first: it sets the path that serves as the lock object, creates the buffer
 * and the event, and starts the writer thread, after first archiving an oversized file into a zip.
 * StopLogging signals the thread to exit after one last flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Compression;
using NGAV.Const;
using System.Diagnostics;

namespace NGAV.Logging
{
    public sealed class Logger
    {
        /// <summary>
        /// Hyphens in place of colons keep this format usable in file names.
        /// </summary>
        public static readonly string TimeFormatStringFsSafe = "dd-MM-yyyy-HH-mm-ss-fff";        

        /// <summary>
        /// Compression runs before the destination check, so an oversized file is archived even
        /// when logging is disabled. With LogDestination.Null the buffer, the event and the thread
        /// are never created, which is why Log and LogException test the destination before
        /// touching them. An IO failure while compressing propagates out of this method.
        /// </summary>
        public void Configure(LogDestination dest, LogLevel sev, string logFile, double sizeLimitInMB)
        {
            _destination = dest;
            _severity = sev;
            _logFilePath = Path.GetFullPath(logFile);

            CompressLogFile(sizeLimitInMB);

            if (_destination == LogDestination.Null)
            {
                return;
            }
            
            if (File.Exists(_logFilePath))
            {
                File.SetCreationTime(_logFilePath, DateTime.Now);
            }

            // The path string is the lock object for the buffer in every method, so _logFilePath
            // must be set before any lock is taken.
            lock (_logFilePath)
            {
                _logBuffer = new List<LogMessage>();
            }

            _writeEvent = new ManualResetEvent(false);
            ReinitWriteThread();
        }

        /// <summary>
        /// Archives the log when it has reached sizeLimitInMB. The file is moved into a new folder
        /// named Constants.LogZipName beside it, that folder is zipped to the same name plus .zip,
        /// and the folder is deleted, so no log file remains and the next write starts a new one.
        /// Example: with a limit of 10, a 12 MB file is archived and a 9.5 MB file is left in
        /// place.
        /// </summary>
        private void CompressLogFile(double sizeLimitInMB)
        {
            var logFilePath = _logFilePath;
            if (!File.Exists(logFilePath))
            {
                return;
            }

            var logFileInfo = new System.IO.FileInfo(logFilePath);

            if (ConvertBytesToMegabytes(logFileInfo.Length) < sizeLimitInMB)
            {
                return;
            }

            var createdFolder = Directory.CreateDirectory(Path.Combine(logFileInfo.DirectoryName, Constants.LogZipName));
            File.Move(logFilePath, Path.Combine(createdFolder.FullName, logFileInfo.Name));

            ZipFile.CreateFromDirectory(createdFolder.FullName, createdFolder.FullName + Constants.ZipExtention, CompressionLevel.Optimal, false);
            Directory.Delete(createdFolder.FullName, true);
        }

        /// <summary>
        /// Divides by 1024 twice in float arithmetic; for example, 10,485,760 bytes gives exactly
        /// 10.
        /// </summary>
        private static double ConvertBytesToMegabytes(long bytes)
        {
            return (bytes / 1024f) / 1024f;
        }

        /// <summary>
        /// Replaces the writer thread. The previous thread is told to exit and given 500 ms, then a
        /// new exit event is created and a new thread is started. The method returns only once that
        /// thread reports alive, so Log, which drops messages while the thread is not alive,
        /// accepts them as soon as Configure returns.
        /// </summary>
        private void ReinitWriteThread()
        {
            if (_exitWriteThreadEvent != null)
            {
                _exitWriteThreadEvent.Set();

                if (_logWriterThread != null && _logWriterThread.IsAlive)
                {
                    Thread.Sleep(500); // Leave some chance for the write thread to quit before we trash its resources from below
                }
            }

            _exitWriteThreadEvent = new ManualResetEvent(false);
            // IsBackground means this thread does not keep the process running; messages still in
            // the buffer when the process ends are lost unless StopLogging ran first.
            _logWriterThread = new Thread(LogQueueDrainerThread)
            {
                Priority = ThreadPriority.BelowNormal,
                IsBackground = true
            };
            _logWriterThread.Start();

            while (!_logWriterThread.IsAlive) 
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sets the exit event and waits up to 5 seconds. The drainer flushes the buffer once more
        /// before it ends, so earlier messages reach the file if that flush finishes within the
        /// wait.
        /// </summary>
        public void StopLogging()
        {
            if (_logWriterThread == null || !_logWriterThread.IsAlive)
            {
                return;
            }

            _exitWriteThreadEvent.Set();

            _logWriterThread.Join(5000);
        }

        /// <summary>
        /// Unlike Log, this does not require the writer thread to be alive; the message simply
        /// waits in the buffer. Environment.StackTrace is captured here, on the caller's thread,
        /// because the writer thread's stack would not show where the exception was logged.
        /// </summary>
        public void LogException(LogLevel level, Exception e)
        {
            if (_destination == LogDestination.Null || level < _severity || e == null)
            {
                return;
            }

            lock (_logFilePath)
            {
                _logBuffer.Add(new LogMessage
                {
                    MsgType = LogMessage.MessageType.Exception,
                    Time = DateTime.Now,
                    Level = level,
                    ExceptionObject = e,
                    ExceptionStackTrace = Environment.StackTrace,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                });

                _writeEvent.Set();
            }
        }

        /// <summary>
        /// Drops the message when logging is off, the level is below the configured severity, the
        /// format is null or empty, or the writer thread is not running. Args are kept as
        /// references and formatted later on the writer thread, so a mutable argument is rendered
        /// with its state at flush time.
        /// </summary>
        public void Log(LogLevel level, Type source, string format, params object[] args)
        {
            if (_destination == LogDestination.Null || level < _severity || String.IsNullOrEmpty(format) || _logWriterThread == null || !_logWriterThread.IsAlive)
            {
                return;
            }

            lock (_logFilePath)
            {
                _logBuffer.Add(new LogMessage
                {
                    MsgType = LogMessage.MessageType.LogLine,
                    Time = DateTime.Now,
                    Args = args,
                    Format = format,
                    Level = level,
                    Source = source,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                });

                _writeEvent.Set();
            }
        }

        /// <summary>
        /// The exit event is copied into a local before the loop, so that after ReinitWriteThread
        /// replaces the field with a new event, this thread still watches the event that was set
        /// for it.
        /// </summary>
        private void LogQueueDrainerThread()
        {
            // WaitAny() without a timeout never returns WaitTimeout, so the loop only ends through
            // the exit check below. Either a write or the exit signal wakes the thread.
            var exitEvent = _exitWriteThreadEvent;
            while (WaitHandle.WaitAny(new WaitHandle[] { _writeEvent, exitEvent }) != WaitHandle.WaitTimeout)
            {
                if (exitEvent.WaitOne(0))
                {
                    break;
                }

                // The write event is reset before the flush, so a message added during the flush
                // sets it again and causes another pass instead of being missed.
                _writeEvent.Reset();
                ExecuteAnyway(FlushLogContents);
            }

            // This final flush writes whatever was buffered between the last wake-up and the exit
            // signal.
            ExecuteAnyway(FlushLogContents);
        }

        /// <summary>
        /// The buffer lock is held for the whole write, so callers of Log wait while the file IO
        /// runs. The buffer is cleared in finally, so if formatting or writing throws partway
        /// through, the rest of that batch is discarded.
        /// </summary>
        private void FlushLogContents()
        {
            lock (_logFilePath)
            {                
                try
                {
                    foreach (LogMessage line in _logBuffer)
                    {
                        WriteLogMessage(line.ToString());
                    }
                }
                finally
                {
                    _logBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// Runs the action and swallows any exception it throws, so a failed flush cannot end the
        /// writer thread.
        /// </summary>
        public static void ExecuteAnyway(Action a)
        {
            try
            {
                a();
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Opens the file for each message, seeks to the end and appends, sharing read and write
        /// access so other processes can keep the file open. An IO failure loses only this one
        /// message.
        /// </summary>
        private void WriteLogMessage(string messageContent)
        {
            byte[] encodedMessage = Encoding.UTF8.GetBytes(messageContent);

            try
            {
                using (var file = new FileStream(_logFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    file.Seek(0, SeekOrigin.End);
                    file.Write(encodedMessage, 0, encodedMessage.Length);
                    file.Flush();
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        
        private LogDestination _destination;
        private LogLevel _severity;        
        private string _logFilePath;        
        private Thread _logWriterThread;        
        private ManualResetEvent _writeEvent;       
        private ManualResetEvent _exitWriteThreadEvent;        
        private List<LogMessage> _logBuffer;        
        /// <summary>
        /// Created eagerly; the private constructor leaves every field unset until Configure runs.
        /// </summary>
        private static readonly Logger _instance = new Logger();

        private Logger()
        {
        }

        public static Logger Instance
        {
            get 
            {
                return _instance;
            }
        }
    }

    /// <summary>
    /// Holds one buffered entry and turns it into a single text line when the buffer is flushed.
    /// </summary>
    class LogMessage
    {
        public static readonly string TimeFormatString = "dd-MM-yy HH:mm:ss.fff";

        public enum MessageType
        {
            LogLine = 0,
            Exception
        }

        public MessageType MsgType { get; set; }

        public LogLevel Level { get; set; }

        public string Format { get; set; }

        public object[] Args { get; set; }
        
        public Exception ExceptionObject { get; set; }
        
        public int ThreadId { get; set; }

        public DateTime Time { get; set; }
        
        public Type Source { get; set; }

        private string _exceptionStackTrace;

        public string ExceptionStackTrace
        {
            get
            {
                return _exceptionStackTrace;
            }
            // Splits on each newline character separately, drops the empty pieces, skips the first
            // four remaining lines and joins the rest. A null value makes Split throw, and the
            // catch then stores the value unchanged.
            set
            {
                try
                {
                    var exLines = value.Split(Environment.NewLine.ToArray());
                    var noEmptyLines = exLines.Where(x => !string.IsNullOrEmpty(x));
                    var ourLines = noEmptyLines.Skip(4);
                    _exceptionStackTrace = string.Join(Environment.NewLine, ourLines.ToArray());
                }
                catch (Exception)
                {
                    _exceptionStackTrace = value;
                }
            }
        }

        /// <summary>
        /// The replacement fallback is an empty string, so passing text through this encoding drops
        /// characters UTF-8 cannot encode, such as an unpaired surrogate; the decoder fallback
        /// throws on invalid bytes.
        /// </summary>
        private static readonly Encoding Utf8Encoder =
            Encoding.GetEncoding(
                "UTF-8",
                new EncoderReplacementFallback(String.Empty),
                new DecoderExceptionFallback());

        /// <summary>
        /// A formatting error becomes a descriptive message instead of an exception, so one bad
        /// entry cannot stop a flush.
        /// </summary>
        public override string ToString()
        {
            string formattedMsg = null;
            try
            {
                formattedMsg = GetFormattedMessage();                
            }
            catch (FormatException)
            {
                formattedMsg = string.Format("Failed to format log message. Format: '{0}' Args supplied: '{1}'",
                                             Format, Args == null ? "NULL ARGS" : Args.Length.ToString());
            }
            catch (Exception e)
            {
                formattedMsg =
                    string.Format(
                        "Failed to format log message because of general exception. Type: '{0}', Message: '{1}', Stack: '{2}'",
                        e.GetType().Name, e.Message, e.StackTrace);
            }

            if (string.IsNullOrEmpty(formattedMsg))
            {
                return string.Empty;
            }


            // Process and thread ids are written in hexadecimal, so process 4660 appears as 1234;
            // each entry ends with CRLF.
            string fullLogEntry = 
                "[" + Time.ToString(TimeFormatString) + 
                "] [" + Process.GetCurrentProcess().Id.ToString("x") + 
                ":" + ThreadId.ToString("x") + 
                "] [" + Level.ToString() +
                "] source: (" + (Source == null ? string.Empty : Source.ToString()) + ") message: ( " + formattedMsg + " )\r\n";
            fullLogEntry = Utf8Encoder.GetString(Utf8Encoder.GetBytes(fullLogEntry));

            return fullLogEntry;
        }

        private string GetFormattedMessage()
        {
            switch (MsgType)
            {
                case MessageType.LogLine:
                    // A non-empty format with no args is written verbatim, so braces in it are not
                    // parsed. Otherwise string.Format is used. Null Args makes Args.Length throw,
                    // which ToString reports as a general formatting failure.
                    return Format != string.Empty && Args.Length == 0 ? Format : string.Format(Format, Args);

                case MessageType.Exception:
                    string exceptionDump = DumpExceptionInfo(ExceptionObject);
                    // Only the first inner exception is dumped, and its dump leaves out the
                    // captured call stack.
                    string innerDump = ExceptionObject.InnerException == null ? string.Empty : DumpExceptionInfo(ExceptionObject.InnerException, false);
                    return string.Format("OUTER EXCEPTION: '{0}' INNER EXCEPTION: '{1}' END EXCEPTION", exceptionDump, innerDump);
            }

            return string.Empty;
        }

        private string DumpExceptionInfo(Exception e, bool includeCurrentStack = true)
        {
            return string.Format("Exception type: [{0}]\r\nException message: {1}Exception stack: {2}",
                                 e.GetType().Name,
                                 e.Message + Environment.NewLine,
                                 e.StackTrace + Environment.NewLine + (includeCurrentStack ? ExceptionStackTrace + Environment.NewLine : ""));
        }
    }
}
