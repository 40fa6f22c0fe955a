using DataCollection.Connectors;
using DataCollection.Const;
using DataCollection.Data;
using DataCollection.Helper;
using DataCollection.Parsers;
using EPNetUtils.Helper.Log;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DataCollection.Entities.DataCollectionTypes
{
    public class EFRReport : DataTypeBase
    {
        private string _jsonsFolder;
        private string _reportFolder;
        private ForensicsReport _forensicsReportArchiveConfiguration;
        private OverviewJson _overview;
        private DcJson _dcJson;
        private AttackFiles _attackFiles;

        public EFRReport(string reportFolder, ForensicsReport forensicsReportArchiveConfiguration)
        {
            // The last segment of the argument is dropped, so it has to name an entry inside the
            // report folder. For example, .../Events/R1/event.db gives .../Events/R1 and a json
            // folder of .../Events/R1/json.
            _reportFolder = Path.GetDirectoryName(reportFolder);
            _forensicsReportArchiveConfiguration = forensicsReportArchiveConfiguration;
            _jsonsFolder = Path.Combine(_reportFolder, "json");
            Init();
        }

        /// <summary>
        /// Base files are collected first, and if that fails the attack files are not attempted.
        /// Without attack files, the base result stands.
        /// </summary>
        public override bool Collect(string collectDir)
        {
            if (!base.Collect(collectDir))
            {
                return false;
            }
            if (_attackFiles == null)
            {
                return true;
            }
            return _attackFiles.Collect(collectDir);
        }

        public override long Size()
        {
            if (_attackFiles != null)
            {
                return base.Size() + _attackFiles.Size();
            }
            return base.Size();
        }
        void Init()
        {
            try
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Set data Type: {0} to collect", this.GetType().Name);

                _overview = JsonsHelper.DeserializeForensicsOverview(Path.Combine(_jsonsFolder, Constants.OverviewJs));
                _dcJson = JsonsHelper.DeserializeDataCollection(Path.Combine(_jsonsFolder, Constants.DcJs));
                
                // An excluded incident returns before any pattern or file is set.
                if (ExcludedByTriggerType())
                {
                    return;
                }

                SetObfuscationPatternForFile();
                SetObfuscationPatternForIP();

                SetFiles(Directory.GetFiles(_jsonsFolder,"*.js",SearchOption.AllDirectories), _forensicsReportArchiveConfiguration.ExcludedFile);

                // Attack files are built only when at least one of the two inclusion lists is
                // non-empty.
                if (_forensicsReportArchiveConfiguration.IncludedFilesByReputation.Count == 0 && _forensicsReportArchiveConfiguration.IncludedFilesByExtentions.Count == 0)
                {
                    return;
                }

                _attackFiles = new AttackFiles(_reportFolder, _forensicsReportArchiveConfiguration);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during efr report Init, Exeption: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Compares the trigger enum's name, ignoring case, with the configured excluded triggers.
        /// A missing overview throws here, and Init catches it.
        /// </summary>
        private bool ExcludedByTriggerType()
        {
            TriggerType tApp = EnumsHelper.FromStringToTriggerTypeEnum(_overview.trigger_app);
            CallbackLogManager.Instance.InfoFormat(_source, "Forensiscs trigger app: {0}", tApp.ToString());

            bool excluded = _forensicsReportArchiveConfiguration.ExcludedTriggers.Any(et => et.ToString().ToLower() == tApp.ToString().ToLower());
            if (excluded)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Incident: {0} excluded by trigger: {1}, skeeping collection for: {2}", _forensicsReportArchiveConfiguration, tApp, _reportFolder);
            }
            return excluded;
        }

        private void SetObfuscationPatternForFile()
        {
            if (_overview == null)
            {
                return;
            }

            AddObfuscationPatternsForFile(_overview.user_name);
            AddObfuscationPatternsForFile(_overview.machine_name);
            AddObfuscationPatternsForFile(_overview.domain_name);

            // User names longer than 8 characters also get the Windows 8.3 short-name form. For
            // example, "administrator" adds "admini~\d", which matches a name such as admini~1.
            if (_overview.user_name.Length > 8)
            {
                AddObfuscationPatternsForFile(_overview.user_name.Substring(0, 6) + "~\\d");
            }
        }

        /// <summary>
        /// Registers every IPv4 address resolved for this host's own name; IPv6 addresses are
        /// skipped.
        /// </summary>
        private void SetObfuscationPatternForIP()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    AddObfuscationPatternsForIP(ip.ToString());
                }
            }
        }
       
        public override string ToString()
        {
            // Null-conditional access leaves a field empty when its json was not loaded.
            return String.Format("trigger app: {0} trigger: {1} protection: {2}", _overview?.trigger_app, _overview?.trigger, _dcJson?.protection_name);
        }
    }
}
