using System.Text.RegularExpressions;

namespace EPNetUtils.Helper
{
    public static class WildcardHelper
    {
        /// <summary>
        /// A whole-text pattern for a wildcard: * is any text, ? one character.
        /// </summary>
        public static string WildcardToRegex(string pattern)
        {
            return "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }
    }
}
