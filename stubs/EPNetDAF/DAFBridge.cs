// Stand-in for EPNetDAF's bridge to the management server: a policy is the file
// <policy folder>/<ePolicyType>.xml; writing or replacing that file pushes it to the blade.
using System;
using System.Collections.Generic;
using System.IO;

namespace EPNetDAF
{
    public enum eBladeType
    {
        REMEDIATION_BLADE
    }

    public enum ePAC
    {
        ePAC_SERVER,
        GUIDB,
        Scheduled
    }

    /// <summary>
    /// The policy kinds; the threat-emulation parts name each of theirs two ways, so both
    /// names stand for one kind (and one policy file, named by the first).
    /// </summary>
    public enum ePolicyType
    {
        eEFRServerPolicy,
        TE_POLICY,
        EFR_POLICY,
        CLIENT_SETTINGS,
        TEPolicy = TE_POLICY,
        ForensicsPolicy = EFR_POLICY,
        CPSettings = CLIENT_SETTINGS
    }

    public class PolicyReceivedEventArgs : EventArgs
    {
        public ePolicyType PolicyType { get; set; }
        public string PolicyXml { get; set; }
    }

    public sealed partial class DAFBridge
    {
        private readonly string _folder;
        private FileSystemWatcher _watcher;

        internal DAFBridge(string folder)
        {
            _folder = folder;
        }

        public event EventHandler<PolicyReceivedEventArgs> PolicyReceived;

        /// <summary>
        /// Starts watching the policy folder for the blade.
        /// </summary>
        public void InitializeDAF(eBladeType blade, HashSet<ePAC> pacs)
        {
            if (_watcher != null)
            {
                return;
            }
            Directory.CreateDirectory(_folder);
            _watcher = new FileSystemWatcher(_folder, "*.xml");
            _watcher.Created += OnPolicyFile;
            _watcher.Changed += OnPolicyFile;
            _watcher.Renamed += OnPolicyFile;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The policy's XML, or null when the server has sent none.
        /// </summary>
        public string GetPolicy(ePolicyType type, ePAC pac)
        {
            string path = Path.Combine(_folder, type + ".xml");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Asks the management server for the licences of this machine. The stand-in has no
        /// licence server behind it, so it always refuses: no licence comes back.
        /// </summary>
        public string GetLicensesFromEpsServer()
        {
            return null;
        }

        /// <summary>
        /// The licences the agent holds: none, as the stand-in's server refuses every request.
        /// </summary>
        public string GetLicenses()
        {
            return null;
        }

        private void OnPolicyFile(object sender, FileSystemEventArgs e)
        {
            ePolicyType type;
            if (!Enum.TryParse(Path.GetFileNameWithoutExtension(e.FullPath), out type))
            {
                return;
            }
            try
            {
                PolicyReceived?.Invoke(this, new PolicyReceivedEventArgs { PolicyType = type, PolicyXml = GetPolicy(type, ePAC.ePAC_SERVER) });
            }
            catch (Exception)
            {
                // A blade that rejects a policy keeps its previous one; the agent goes on.
            }
        }
    }
}
