/*
 * Builds a single shared table that maps tag patterns to tags, read from the application settings
 * of the calling assembly. Each setting key is a wildcard pattern, turned into a case-insensitive
 * compiled regex, and its value is the tag it maps to. MonthlyUpdateManager walks this table to
 * remap policy tags.
 */
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UpdaterManager
{
    public class ConfigurationManager : ConfigurationManagerBase
    {
        public static readonly ConfigurationManager Instance = new ConfigurationManager();

        private Dictionary<Regex, string> _tagMapping = null;

        public Dictionary<Regex, string> TagMapping
        {
            get { return _tagMapping; }
            private set { _tagMapping = value; }
        }

        private ConfigurationManager()
            : base(AssemblyHelper.GetCallingAssemblyPath())
        {
            TagMapping = new Dictionary<Regex, string>();
            foreach (var tag in _confManager.GetAppSettings())
            {
                // Regex does not override equality, so two settings with the same pattern text
                // still become two separate keys and Add does not throw for them.
                TagMapping.Add(new Regex(WildcardHelper.WildcardToRegex(tag.Key),
                    RegexOptions.IgnoreCase | RegexOptions.Compiled), tag.Value);
            }
        }
    }
}
