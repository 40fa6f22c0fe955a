/*
 * Supplies process-wide paths, registry key names, timeouts and flags. Each value is read from a
 * configuration element, and any attribute that is not set falls back to the default declared on
 * its property. A concrete subclass must be constructed first, because its constructor stores the
 * instance in the static slot that Common returns, and Logger and Net read their settings through
 * Common. Directory and registry-key values are computed on first read and cached in private
 * fields, so later configuration changes do not alter them. The root directory comes from RootName
 * and RootDirectoryFormat; the logs and data directories sit under it unless they are configured
 * as absolute paths, and Configure can create both.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DradeTia
{
    /// <summary>
    /// Abstract, so a derived class supplies the instance; the configuration system fills the
    /// attribute values that the ConfigurationProperty getters read back through the indexer,
    /// returning the declared default when an attribute is absent.
    /// </summary>
    public abstract class EnvironmentSettings : ConfigurationElement
    {
        /// <summary>
        /// Singleton instance.  This is a singleton class because most of the functionality is static, and we want to call it the same everywhere.
        /// </summary>
        protected static EnvironmentSettings Singleton;

        /// <summary>
        /// Resolved root, cached by the RootDirectory getter; LogsDirectory and DataDirectory read
        /// this field directly once that getter has filled it.
        /// </summary>
        private string _RootDirectory;
        private string _LogsDirectory;
        private string _DataDirectory;
        
        /// <summary>
        /// Full registry key paths, each built once from its configured subkey; null means not
        /// built yet.
        /// </summary>
        private string _APP_LM_REG_KEY;
        private string _APP_CU_REG_KEY;
        private string _ZA_LM_REG_KEY;

        /// <summary>
        /// Cached entry-assembly folder and file version; because the getters test IsNullOrEmpty,
        /// an empty result is looked up again on the next read.
        /// </summary>
        private string _ExePath;
        private string _VersionStr;

        /// <summary>
        /// Never assigned, so Now and UtcNow always return the live clock.
        /// </summary>
        private DateTime? _now;
        private DateTime? _nowUtc;

        // -------------------------------------------------------------------------------------------------------------
        // constants
        // -------------------------------------------------------------------------------------------------------------
        protected const string subDirectoryFormat = "{0}\\{1}";
        /// <summary>
        /// The subkey is appended directly, so it must begin with a backslash, e.g.
        /// "\Weldevel\Zaar" gives "HKEY_LOCAL_MACHINE\SOFTWARE\Weldevel\Zaar".
        /// </summary>
        private const string LM_PATTERN = @"HKEY_LOCAL_MACHINE\SOFTWARE{0}";
        /// <summary>
        /// Same appending rule as LM_PATTERN, but under the HKEY_CURRENT_USER hive.
        /// </summary>
        private const string CU_PATTERN = @"HKEY_CURRENT_USER\SOFTWARE{0}";

        // -------------------------------------------------------------------------------------------------------------
        // properties (public)
        // -------------------------------------------------------------------------------------------------------------
        public static EnvironmentSettings Common
        {
            // Null until some subclass instance has been constructed; if several are constructed,
            // the most recent one is returned.
            get
            {
                return Singleton;
            }
        }
        public string LogsDirectory
        {
            get
            {
                // Reading RootDirectory fills _RootDirectory, which the Path.Combine below uses
                // directly; if RootName is relative, that read throws instead.
                if (RootDirectory != null)
                {
                    // Computed once per instance; later reads return the cached path even if the
                    // configuration changes.
                    if (_LogsDirectory == null)
                    {
                        // A colon marks an absolute path such as D:\Logs, which is used as is
                        // after stripping trailing separators, and the root is ignored.
                        if (LogsSubdirectory.Contains(":"))
                        {
                            _LogsDirectory = StripTrailingPathDelimiter(LogsSubdirectory);
                        }
                        else
                        {
                            // With defaults: "C:\ProgramData" plus "\WeldeVel" gives the root,
                            // so this yields "C:\ProgramData\WeldeVel\Logs".
                            _LogsDirectory = Path.Combine(_RootDirectory, StripTrailingPathDelimiter(LogsSubdirectory));
                        }
                    }
                }

                return _LogsDirectory;
            }
        } // LogsDirectory
        //---------------------------------------------------------------------------------------------
        public string DataDirectory
        {
            get
            {
                if (RootDirectory != null)
                {
                    if (_DataDirectory == null)
                    {
                        // Same rule as LogsDirectory: a colon means absolute, otherwise the path
                        // goes under the root, e.g. "...\WeldeVel\ZAAR\Data".
                        if (DataSubdirectory.Contains(":"))
                        {
                            _DataDirectory = StripTrailingPathDelimiter(DataSubdirectory);
                        }
                        else
                        {
                            _DataDirectory = Path.Combine(_RootDirectory, StripTrailingPathDelimiter(DataSubdirectory));
                        }
                    }
                }

                return _DataDirectory;
            }
        } // DataDirectory
        //---------------------------------------------------------------------------------------------
        public string ZA_LM_REG_KEY
        {
            get
            {
                if (_ZA_LM_REG_KEY == null)
                {
                    // string.Format turns a null subkey into an empty string, which leaves just
                    // HKEY_LOCAL_MACHINE\SOFTWARE.
                    _ZA_LM_REG_KEY = string.Format(LM_PATTERN, ZA_LM_REG_SUBKEY);
                }
                return _ZA_LM_REG_KEY;
            } // get
        }
        //---------------------------------------------------------------------------------------------
        public string APP_LM_REG_KEY
        {
            get
            {
                if (_APP_LM_REG_KEY == null)
                {
                    _APP_LM_REG_KEY = string.Format(LM_PATTERN, APP_LM_REG_SUBKEY);
                }
                return _APP_LM_REG_KEY;
            } // get
        } // APP_LM_REG_KEY
        //---------------------------------------------------------------------------------------------
        public string APP_CU_REG_KEY
        {
            get
            {
                if (_APP_CU_REG_KEY == null)
                {
                    // With the default subkey this is the same path as APP_LM_REG_KEY below
                    // SOFTWARE, but in the current-user hive.
                    _APP_CU_REG_KEY = string.Format(CU_PATTERN, APP_CU_REG_SUBKEY);
                }
                return _APP_CU_REG_KEY;
            } // get
        } // APP_CU_REG_KEY
        //---------------------------------------------------------------------------------------------
        public string ApplicationExcecutionPath
        {
            get
            {
                if (string.IsNullOrEmpty(_ExePath))
                {
                    // Uses the entry assembly, the started executable, so one must exist; the
                    // result is the folder that contains its file.
                    string name = Assembly.GetEntryAssembly().Location;
                    _ExePath = Path.GetDirectoryName(name);
                }
                return _ExePath;
            }

        } // ApplicationExcecutionPath
        //---------------------------------------------------------------------------------------------
        public string ApplicationVersionStr
        {
            get
            {
                if (string.IsNullOrEmpty(_VersionStr))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                    _VersionStr = fvi.FileVersion;
                }
                return _VersionStr;
            }
        } // ApplicationVersionStr

        protected string RootDirectory
        {
            get
            {
                // cache the root directory as we will probably need it again soon.
                if (_RootDirectory == null)
                {
                    Environment.SpecialFolder RootSpecialFolder;

                    // Enum.TryParse matches member names case-sensitively and also accepts numeric
                    // strings; the default "CommonApplicationData" resolves through GetFolderPath.
                    if ((Enum.TryParse<Environment.SpecialFolder>(RootName, out RootSpecialFolder)) == true)
                    {
                        _RootDirectory = Environment.GetFolderPath(RootSpecialFolder);
                    }
                    else if (string.IsNullOrWhiteSpace(RootName) || "CurrentDirectory".Equals(RootName))
                    {
                        // An empty or blank RootName, or "CurrentDirectory", selects the folder of
                        // the executing assembly (the one holding this class), not the process
                        // working directory.
                        _RootDirectory = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
                    }
                    else
                    { // can't be either because we don't know how
                        // Any other RootName, including a literal path such as C:\Data, ends here;
                        // only the Logs and Data subdirectory settings take absolute paths.
                        throw new Exception("Root directory cannot be relative");
                    }
                    // Stripping before formatting keeps "{0}\WeldeVel" from producing a doubled
                    // separator.
                    _RootDirectory = StripTrailingPathDelimiter(_RootDirectory);

                    // use the format if we can
                    if (string.IsNullOrWhiteSpace(RootDirectoryFormat) == false)
                    {
                        // The format gets the folder as {0}, e.g. "C:\ProgramData" becomes
                        // "C:\ProgramData\WeldeVel"; the result is stripped again.
                        _RootDirectory = StripTrailingPathDelimiter(string.Format(RootDirectoryFormat, _RootDirectory));
                    }
                }
                return _RootDirectory;
            }
        }

        public DateTime Now
        {
            get
            {
                if (_now.HasValue)
                {
                    return _now.Value;
                }
                return DateTime.Now;
            }
            set
            {
            }
        } // Now

        public DateTime UtcNow
        {
            get
            {
                if (_nowUtc.HasValue)
                {
                    return _nowUtc.Value;
                }
                return DateTime.UtcNow;
            }
            set
            {
            }
        } // UtcNow

        /// <summary>
        /// When this is false, Logger's static constructor removes the appender named DebugAppender
        /// at startup.
        /// </summary>
        [ConfigurationProperty("AllowDebugLogging", DefaultValue = false, IsRequired = false)]
        public bool AllowDebugLogging
        {
            get
            {
                return (bool)this["AllowDebugLogging"];
            }
        }

        [ConfigurationProperty("IsUnitTesting", DefaultValue = false, IsRequired = false)]
        public bool IsUnitTesting
        {
            get
            {
                return (bool)this["IsUnitTesting"];
            }
        } // IsUnitTesting

        /// <summary>
        /// In milliseconds, and used as HttpWebRequest.Timeout by Net.GetWebStringSynchronous;
        /// 120000 is two minutes.
        /// </summary>
        [ConfigurationProperty("Net_DownloadStringTimeout", DefaultValue = 120000, IsRequired = false)]
        public int Net_DownloadStringTimeout
        {
            get
            {
                return (int)this["Net_DownloadStringTimeout"];
            }
        }

        /// <summary>
        /// In milliseconds, and used by Net.GetWebFileSynchronous; 600000 is ten minutes.
        /// </summary>
        [ConfigurationProperty("Net_DownloadFileTimeout", DefaultValue = 600000, IsRequired = false)]
        public int Net_DownloadFileTimeout
        {
            get
            {
                return (int)this["Net_DownloadFileTimeout"];
            }
        }

        [ConfigurationProperty("DB_WaitForAccess_Limit", DefaultValue = 5, IsRequired = false)]
        public int DB_WaitForAccess_Limit
        {
            get
            {
                return (int)this["DB_WaitForAccess_Limit"];
            }
        }

        [ConfigurationProperty("DB_WaitForAccess_WaitSeconds", DefaultValue = 5, IsRequired = false)]
        public int DB_WaitForAccess_WaitSeconds
        {
            get
            {
                return (int)this["DB_WaitForAccess_WaitSeconds"];
            }
        }

        [ConfigurationProperty("Net_ProxyEnabled", DefaultValue = false, IsRequired = false)]
        public bool Net_ProxyEnabled
        {
            get
            {
                return (bool)this["Net_ProxyEnabled"];
            }
        }

        [ConfigurationProperty("Net_ProxyName", DefaultValue = null, IsRequired = false)]
        public string Net_ProxyName
        {
            get
            {
                return (string)this["Net_ProxyName"];
            }
        }

        [ConfigurationProperty("Net_ProxyPort", DefaultValue = -1, IsRequired = false)]
        public int Net_ProxyPort
        {
            get
            {
                return (int)this["Net_ProxyPort"];
            }
        }

        /// <summary>
        /// Maximum number of entries in each of Logger's once-only caches before LimitCache clears
        /// it; the count includes the cache's timestamp entry.
        /// </summary>
        [ConfigurationProperty("Logger_CacheSizeLimit", DefaultValue = 1000, IsRequired = false)]
        public int Logger_CacheSizeLimit
        {
            get
            {
                return (int)this["Logger_CacheSizeLimit"];
            }
        }

        /// <summary>
        /// The configuration system parses this into a TimeSpan of 0 days, 12 hours and 15 seconds;
        /// LimitCache clears a cache once this much time has passed since its last clear.
        /// </summary>
        [ConfigurationProperty("Logger_CacheTimeLimit", DefaultValue = "0.12:00:15.0000000", IsRequired = false)]
        public TimeSpan Logger_CacheTimeLimit
        {
            get
            {
                return (TimeSpan)this["Logger_CacheTimeLimit"];
            }
        }

        [ConfigurationProperty("PE_ProcessingTimeout", DefaultValue = 600000, IsRequired = false)]
        public int PE_ProcessingTimeout
        {
            get
            {
                return (int)this["PE_ProcessingTimeout"]; // 10 min
            }
        } // PE_ProcessingTimeout

        // -------------------------------------------------------------------------------------------------------------
        // ROOT
        //  this is the base directory used in everything below.
        //  it will be a full path unless it's a special folder
        // -------------------------------------------------------------------------------------------------------------
        [ConfigurationProperty("RootName", DefaultValue = "CommonApplicationData", IsRequired = false)]
        protected string RootName
        {
            get
            {
                return (string)this["RootName"];
            }
        } // RootName

        // -------------------------------------------------------------------------------------------------------------
        // SUBDIRECTORIES
        // -------------------------------------------------------------------------------------------------------------
        [ConfigurationProperty("RootDirectoryFormat", DefaultValue = @"{0}\WeldeVel", IsRequired = false)]
        protected string RootDirectoryFormat
        {
            get
            {
                return (string)this["RootDirectoryFormat"];
            }
        }

        [ConfigurationProperty("DataSubdirectory", DefaultValue = @"ZAAR\Data", IsRequired = false)]
        protected string DataSubdirectory
        {
            get
            {
                return (string)this["DataSubdirectory"];
            }
        }

        [ConfigurationProperty("LogsSubdirectory", DefaultValue = @"Logs", IsRequired = false)]
        protected string LogsSubdirectory
        {
            get
            {
                return (string)this["LogsSubdirectory"];
            }
        } // LogsSubdirectory

        // -------------------------------------------------------------------------------------------------------------
        // REGISTRY KEYS
        // -------------------------------------------------------------------------------------------------------------
        [ConfigurationProperty("APP_LM_REG_SUBKEY", DefaultValue = @"\Weldevel\Zaar", IsRequired = false)]
        protected string APP_LM_REG_SUBKEY
        {
            get
            {
                return (string)this["APP_LM_REG_SUBKEY"];
            }
        }

        [ConfigurationProperty("ZA_LM_REG_SUBKEY", DefaultValue = @"\Weldevel\EvnoNia\Installed", IsRequired = false)]
        protected string ZA_LM_REG_SUBKEY
        {
            get
            {
                return (string)this["ZA_LM_REG_SUBKEY"];
            }
        }

        [ConfigurationProperty("APP_CU_REG_SUBKEY", DefaultValue = @"\Weldevel\Zaar", IsRequired = false)]
        protected string APP_CU_REG_SUBKEY
        {
            get
            {
                return (string)this["APP_CU_REG_SUBKEY"];
            }
        }

        #region ==( Configuration)=================================================================
        /// <summary>
        /// False by default, in which case Configure creates nothing and the logs and data folders
        /// may not exist.
        /// </summary>
        [ConfigurationProperty("TestPaths", DefaultValue = false, IsRequired = false)]
        protected bool TestPaths
        {
            get
            {
                return (bool)this["TestPaths"];
            }
        }
        #endregion // Configuration

        // -------------------------------------------------------------------------------------------------------------
        // protected functions
        // -------------------------------------------------------------------------------------------------------------
        protected EnvironmentSettings()
        {
            // Every construction replaces the static instance, so Common and all static users see
            // the newest one.
            Singleton = this;
        }

        /// <summary>
        /// Virtual so a subclass can add steps; reading LogsDirectory and DataDirectory here also
        /// resolves and caches the root, which throws for an unsupported RootName.
        /// </summary>
        public virtual void Configure()
        {
            // test each directory and create if necessary
            if (TestPaths)
            {
                if (!Directory.Exists(LogsDirectory))
                {
                    // CreateDirectory also creates any missing parent folders, including the root
                    // itself.
                    Directory.CreateDirectory(LogsDirectory);
                }
                if (!Directory.Exists(DataDirectory))
                {
                    Directory.CreateDirectory(DataDirectory);
                }
            }
        }

        // -------------------------------------------------------------------------------------------------------------
        //  Given directory paths, return a new string without the trailing '\' (directory separator)
        // -------------------------------------------------------------------------------------------------------------
        protected static string StripTrailingPathDelimiter(string path)
        {
            // Removes every trailing separator, not just one, so "C:\Data\/" becomes "C:\Data" and
            // a drive root "C:\" becomes "C:"; null and empty strings are returned unchanged.
            while (!string.IsNullOrEmpty(path))
            {
                if (path[path.Length - 1] == '\\' || path[path.Length - 1] == '/')
                {
                    path = path.Substring(0, path.Length - 1);
                }
                else
                {
                    break;
                }
            }
            return path;
        } // StripTrailingPathDelimiter
    } // EnvironmentSettings
} // namespace
