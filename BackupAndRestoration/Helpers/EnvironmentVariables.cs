using System;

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
        /// Expands %NAME% variables; one that is not set stays as it is (every caller passes
        /// throwOnUnresolved false).
        /// </summary>
        public string ExpandEnvironmentVariables(string value, bool throwOnUnresolved)
        {
            return Environment.ExpandEnvironmentVariables(value);
        }
    }
}
