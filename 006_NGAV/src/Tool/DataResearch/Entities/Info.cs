/*
 * Holds the loading results of a research run: names of rules and indicators that loaded, per-name
 * reasons for rules, indicators and files that failed to load, and the engine version. Loaded
 * names go into lists that accept repeats, while failures are keyed by name.
 */
using System.Collections.Generic;

namespace NGAV.Tool.DataResearch.Entities
{
    // The loading info that should be kept and returned with the research data
    public class Info
    {
        private List<string> _loadedIndicators;

        private List<string> _loadedRules;

        /// <summary>
        /// Indicator name to the failure text passed in; rules and files below use the same layout.
        /// </summary>
        private Dictionary<string, string> _notLoadedIndicators;

        private Dictionary<string, string> _notLoadedRules;

        private Dictionary<string, string> _notLoadedFiles;


        // The engine version
        public string Engine_ver { get; set; }

        public List<string> LoadedIndicators
        {
            get { return _loadedIndicators; }
            set { _loadedIndicators = value; }
        }

        public List<string> LoadedRules
        {
            get { return _loadedRules; }
            set { _loadedRules = value; }
        }

        public Dictionary<string, string> NotLoadedIndicators
        {
            get { return _notLoadedIndicators; }
            set { _notLoadedIndicators = value; }
        }

        public Dictionary<string, string> NotLoadedRules
        {
            get { return _notLoadedRules; }
            set { _notLoadedRules = value; }
        }

        public Dictionary<string, string> NotLoadedFiles
        {
            get { return _notLoadedFiles; }
            set { _notLoadedFiles = value; }
        }


        /// <summary>
        /// Every collection starts empty, so the Add methods work without null checks; the public
        /// setters can still replace them.
        /// </summary>
        public Info()
        {

            _loadedIndicators = new List<string>();

            _loadedRules = new List<string>();

            _notLoadedFiles = new Dictionary<string, string>();

            _notLoadedIndicators = new Dictionary<string, string>();

            _notLoadedRules = new Dictionary<string, string>();
        }


        public void AddLoadedindicator(string ind_name)
        {
            _loadedIndicators.Add(ind_name);
        }

        public void AddLoadedRule(string rule_name)
        {
            _loadedRules.Add(rule_name);
        }

        public void AddNotLoadedIndicator(string ind_name, string ex)
        {
            // Dictionary.Add throws on a key already present, so a second failure for the same
            // indicator, rule or file raises an ArgumentException instead of overwriting the first
            // reason.
            _notLoadedIndicators.Add(ind_name,ex);
        }

        public void AddNotLoadedRule(string rule_name, string ex)
        {
            _notLoadedRules.Add(rule_name,ex);
        }

        public void AddNotLoadedFile(string filepath, string ex)
        {
           _notLoadedFiles.Add(filepath, ex);
        }


    }
}
