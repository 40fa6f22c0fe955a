/*
 * Wraps one log4net logger in static methods that prefix each message with the native thread id,
 * and adds once-only variants that suppress repeats of the same formatted text. The static
 * constructor reads EnvironmentSettings.Common, so an EnvironmentSettings subclass must exist
 * before the first Logger call. That constructor publishes the log directory, process id and base
 * name as log4net global properties, creates the three duplicate caches, and drops the debug
 * appender unless debug logging is allowed. Each once-only cache is a dictionary locked on itself
 * and emptied by LimitCache when it grows too large or too old.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DradeTia
{
    public static class Logger
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int GetCurrentThreadId();

        /// <summary>
        /// The logger for this class's type; every public method writes through it.
        /// </summary>
        private static readonly log4net.ILog LOG4NET_INST;

        /// <summary>
        /// Reserved key in each cache that holds the DateTime of its last clear; LimitCache casts
        /// this entry, so it must always be present.
        /// </summary>
        private const string LAST_CACHE_CLEAR = "LAST_CACHE_CLEAR";
        private static readonly Dictionary<string, Object> ONE_TIME_INFO;
        private static readonly Dictionary<string, Object> ONE_TIME_WARN;
        private static readonly Dictionary<string, Object> ONE_TIME_ERROR;
        /// <summary>
        /// Shared placeholder value; only the dictionary keys carry meaning.
        /// </summary>
        private static readonly Object VALUE;

        private static readonly log4net.Core.Level EVENT_LEVEL;

        static Logger()
        {
            VALUE = new Object();
            // These properties are set before the logger is obtained, so a log4net configuration
            // that refers to them, such as in a file path, can see them.
            log4net.GlobalContext.Properties["LogDir"] = EnvironmentSettings.Common.LogsDirectory;
            log4net.GlobalContext.Properties["PID"] = Process.GetCurrentProcess().Id;
            // Some hosts, such as test runners, have no entry assembly; the fallback name is used
            // then, and an error is logged further down.
            bool hasEntryAssembly = (Assembly.GetEntryAssembly() != null);
            if (hasEntryAssembly)
            {
                log4net.GlobalContext.Properties["BaseName"] = Assembly.GetEntryAssembly().GetName().Name;
            }
            else
            {
                log4net.GlobalContext.Properties["BaseName"] = "DradeTiaLogger";
            }

            // Custom level with value 120000, above log4net's Fatal at 110000, so it passes any
            // threshold that lets Fatal through.
            EVENT_LEVEL = new log4net.Core.Level(120000, "EVENT");

            LOG4NET_INST = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // Initialize all of the info banner caches in a single place
            ONE_TIME_INFO = new Dictionary<string, Object>();
            ONE_TIME_WARN = new Dictionary<string, Object>();
            ONE_TIME_ERROR = new Dictionary<string, Object>();

            // Each cache starts with its clear timestamp, so LimitCache's cast of that entry
            // succeeds from the first call on.
            ONE_TIME_INFO.Add(LAST_CACHE_CLEAR, EnvironmentSettings.Common.Now);
            ONE_TIME_WARN.Add(LAST_CACHE_CLEAR, EnvironmentSettings.Common.Now);
            ONE_TIME_ERROR.Add(LAST_CACHE_CLEAR, EnvironmentSettings.Common.Now);

            if (!hasEntryAssembly)
            {
                Error("Exception during settup of Logger.  Default name 'DradeTiaLogger' is being used.");
            }
            else
            {
                Info("Logger initialized.");
            }

            // The check runs only at startup, so changing AllowDebugLogging later has no effect on
            // the appender.
            if (!EnvironmentSettings.Common.AllowDebugLogging)
            {
                RemoveDebugAppender();
            }
        }

        public static string BaseName
        {
            get
            {
                // Returns whatever was stored last, including a value set through this property
                // after startup.
                return (string)log4net.GlobalContext.Properties["BaseName"];
            }

            set
            {
                log4net.GlobalContext.Properties["BaseName"] = value;
            }
        }

        #region ==( Public Interface )====================================================================

        #region ==( Info )================================================================================
        public static void Info(string Message)
        {
            LOG4NET_INST.Info(GeneratePrefix() + Message);
        }
        //---------------------------------------------------------------------------------------------
        public static void Info(string MessageFmt, params object[] Params)
        {
            // Params fill the placeholders in MessageFmt; log4net formats the text only when the
            // Info level is enabled.
            LOG4NET_INST.InfoFormat(GeneratePrefix() + MessageFmt, Params);
        }
        //---------------------------------------------------------------------------------------------
        public static void InfoOnce(string Message)
        {
            // The *Once methods share plain Dictionaries, so each one locks its cache while
            // using it.
            lock (ONE_TIME_INFO)
            {
                // The cache is trimmed before the lookup, so after a clear a message seen earlier
                // is logged again.
                LimitCache(ONE_TIME_INFO);
                if (!ONE_TIME_INFO.ContainsKey(Message))
                {
                    Info(Message);
                    ONE_TIME_INFO.Add(Message, VALUE);
                }
            }
        }
        //---------------------------------------------------------------------------------------------
        public static void InfoOnce(string MessageFmt, params object[] Params)
        {
            lock (ONE_TIME_INFO)
            {
                LimitCache(ONE_TIME_INFO);
                // The key is the fully formatted text, so one format with different arguments logs
                // each distinct result once; a bad format throws here before anything is logged.
                string message = string.Format(MessageFmt, Params);
                if (!ONE_TIME_INFO.ContainsKey(message))
                {
                    Info(MessageFmt, Params);
                    ONE_TIME_INFO.Add(message, VALUE);
                }
            }
        }
        #endregion // Info

        #region ==( Warning )=============================================================================
        public static void Warning(string Message)
        {
            LOG4NET_INST.Warn(GeneratePrefix() + Message);
        }
        //---------------------------------------------------------------------------------------------
        public static void Warning(string MessageFmt, params object[] Params)
        {
            LOG4NET_INST.WarnFormat(GeneratePrefix() + MessageFmt, Params);
        }
        //---------------------------------------------------------------------------------------------
        public static void WarningOnce(string Message)
        {
            lock (ONE_TIME_WARN)
            {
                LimitCache(ONE_TIME_WARN);
                if (!ONE_TIME_WARN.ContainsKey(Message))
                {
                    Warning(Message);
                    ONE_TIME_WARN.Add(Message, VALUE);
                }
            }
        }
        //---------------------------------------------------------------------------------------------
        public static void WarningOnce(string MessageFmt, params object[] Params)
        {
            lock (ONE_TIME_WARN)
            {
                LimitCache(ONE_TIME_WARN);
                string message = string.Format(MessageFmt, Params);
                if (!ONE_TIME_WARN.ContainsKey(message))
                {
                    Warning(MessageFmt, Params);
                    ONE_TIME_WARN.Add(message, VALUE);
                }
            }
        }
        #endregion // Warning

        #region ==( Error )===============================================================================
        //---------------------------------------------------------------------------------------------
        public static void Error(string Message)
        {
            LOG4NET_INST.Error(GeneratePrefix() + Message);
        }
        //---------------------------------------------------------------------------------------------
        public static void Error(string MessageFmt, params object[] Params)
        {
            LOG4NET_INST.ErrorFormat(GeneratePrefix() + MessageFmt, Params);
        }
        //---------------------------------------------------------------------------------------------
        public static void ErrorOnce(string Message)
        {
            lock (ONE_TIME_ERROR)
            {
                LimitCache(ONE_TIME_ERROR);
                if (!ONE_TIME_ERROR.ContainsKey(Message))
                {
                    Error(Message);
                    ONE_TIME_ERROR.Add(Message, VALUE);
                }
            }
        }
        //---------------------------------------------------------------------------------------------
        public static void ErrorOnce(string MessageFmt, params object[] Params)
        {
            lock (ONE_TIME_ERROR)
            {
                LimitCache(ONE_TIME_ERROR);
                string message = string.Format(MessageFmt, Params);
                if (!ONE_TIME_ERROR.ContainsKey(message))
                {
                    Error(MessageFmt, Params);
                    ONE_TIME_ERROR.Add(message, VALUE);
                }
            }
        }
        //---------------------------------------------------------------------------------------------
        public static void Error(string Message, Exception Exception)
        {
            // Passes the exception as log4net's exception argument, so layouts can print its stack
            // trace.
            LOG4NET_INST.Error(GeneratePrefix() + Message, Exception);
        }
        #endregion // Error

        #region ==( Debug )================================================================================
        //---------------------------------------------------------------------------------------------
        public static void Debug(string Message)
        {
            LOG4NET_INST.Debug(GeneratePrefix() + Message);
        }
        //---------------------------------------------------------------------------------------------
        public static void Debug(string MessageFmt, params object[] Params)
        {
            LOG4NET_INST.DebugFormat(GeneratePrefix() + MessageFmt, Params);
        }
        //---------------------------------------------------------------------------------------------
        public static void Debug(string Message, Exception Exception)
        {
            LOG4NET_INST.DebugFormat(GeneratePrefix() + Message, Exception);
        }
        #endregion // Debug

        #region ==( Event )================================================================================
        public static void Event(string Message)
        {
            // Unlike the other levels, Event messages get no thread prefix.
            LOG4NET_INST.Event(Message);
        } // Event
        //---------------------------------------------------------------------------------------------
        public static void Event(string MessageFmt, params object[] Params)
        {
            LOG4NET_INST.EventFormat(MessageFmt, Params);
        } // Event
        #endregion // Event

        #region ==( Fatal )================================================================================
        //---------------------------------------------------------------------------------------------
        public static void Fatal(string Message)
        {
            LOG4NET_INST.Fatal(GeneratePrefix() + Message);
        }
        //---------------------------------------------------------------------------------------------
        public static void Fatal(string MessageFmt, params object[] Params)
        {
            LOG4NET_INST.FatalFormat(GeneratePrefix() + MessageFmt, Params);
        }
        //---------------------------------------------------------------------------------------------
        public static void Fatal(string Message, Exception Exception)
        {
            LOG4NET_INST.Fatal(GeneratePrefix() + Message, Exception);
        }
        #endregion // Fatal
        #endregion // Public Interface

        /// <summary>
        /// Extension on ILog that the Event methods above call; it logs at EVENT_LEVEL through
        /// LOG4NET_INST, whichever ILog it is called on.
        /// </summary>
        public static void Event(this log4net.ILog log, string message)
        {
            LOG4NET_INST.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, EVENT_LEVEL, message, null);
        } // Event

        public static void EventFormat(this log4net.ILog log, string message, params object[] args)
        {
            // The message is formatted here on every call, even when the EVENT level is disabled.
            string formattedmessage = string.Format(message, args);
            LOG4NET_INST.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, EVENT_LEVEL, formattedmessage, null);
        }

        #region ==( Helper methods )=======================================================================

        #region ==( Singleton )============================================================================
        private static void RemoveDebugAppender()
        {
            // The cast expects the default repository to be a Hierarchy, log4net's standard
            // repository type, and throws for any other type.
            log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            log4net.Core.IAppenderAttachable root = hierarchy.Root;

            // Removing by name changes nothing if the configuration defines no appender called
            // DebugAppender.
            if (root != null)
                root.RemoveAppender("DebugAppender");
        }
        #endregion // Singleton Logging

        // -- Private functions ------------------------------------------------------------------
        // -----------------------------------------------------------------------------------------
        // GeneratePrefix
        // -----------------------------------------------------------------------------------------
        private static string GeneratePrefix()
        {
            // GetCurrentThreadId returns the Windows thread id, not the managed one; {0,5}
            // right-aligns it in five columns, so id 42 gives "[TID=   42] ".
            return string.Format(@"[TID={0,5}] ", GetCurrentThreadId());
        } // GeneratePrefix

        private static void LimitCache(Dictionary<String, Object> cache)
        {
            // Clears when the count exceeds Logger_CacheSizeLimit, or when the last clear plus
            // Logger_CacheTimeLimit is earlier than Now. With the default limit of 1000, the
            // marker plus 1000 messages makes 1001 entries, so the next call clears the cache.
            // With the default time limit, a cache cleared at 08:00:00 is cleared again on the
            // first call after 20:00:15.
            if (cache.Count > EnvironmentSettings.Common.Logger_CacheSizeLimit
                                ||
                ((DateTime)cache[LAST_CACHE_CLEAR]).Add(EnvironmentSettings.Common.Logger_CacheTimeLimit) < EnvironmentSettings.Common.Now)
            {
                cache.Clear();
                // The marker is added back at once, so the next lookup of LAST_CACHE_CLEAR finds
                // it.
                cache.Add(LAST_CACHE_CLEAR, DateTime.Now);
            }
        }
        #endregion // Helpers

    } // Logger
} // namespace
