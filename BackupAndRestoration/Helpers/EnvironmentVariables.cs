using System;
using System.Text.RegularExpressions;

namespace BackupAndRestoration.Helpers
{
    public class EnvironmentVariables
    {
        private static readonly EnvironmentVariables _instance = new EnvironmentVariables();

        public static EnvironmentVariables Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Expands %NAME% variables; one that is not set stays as it is, or throws when
        /// throwOnUnresolved is set.
        /// </summary>
        public string ExpandEnvironmentVariables(string value, bool throwOnUnresolved)
        {
            string expanded = Environment.ExpandEnvironmentVariables(value);
            if (throwOnUnresolved && Regex.IsMatch(expanded, "%[^%]+%"))
            {
                throw new ArgumentException("Unresolved environment variable in " + value);
            }

            return expanded;
        }
    }
}
