using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace EPNetUtils.Core
{
    /// <summary>
    /// Settings of one assembly, read from its own config file (the assembly path + ".config").
    /// </summary>
    public abstract class ConfigurationManagerBase
    {
        protected readonly AssemblyConfiguration _confManager;

        protected ConfigurationManagerBase(string assemblyPath)
        {
            _confManager = new AssemblyConfiguration(assemblyPath);
        }
    }

    public class AssemblyConfiguration
    {
        private readonly System.Configuration.Configuration _configuration;

        public AssemblyConfiguration(string assemblyPath)
        {
            _configuration = ConfigurationManager.OpenExeConfiguration(assemblyPath);
        }

        public IEnumerable<KeyValuePair<string, string>> GetAppSettings()
        {
            return _configuration.AppSettings.Settings.Cast<KeyValueConfigurationElement>()
                .Select(e => new KeyValuePair<string, string>(e.Key, e.Value)).ToList();
        }
    }
}
