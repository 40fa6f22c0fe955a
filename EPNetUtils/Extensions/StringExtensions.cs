using System.Text.RegularExpressions;

namespace EPNetUtils.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text without the characters the pattern matches.
        /// </summary>
        public static string RemoveSpecialCharacters(this string text, Regex charactersToRemove)
        {
            return text == null ? null : charactersToRemove.Replace(text, string.Empty);
        }
    }
}
