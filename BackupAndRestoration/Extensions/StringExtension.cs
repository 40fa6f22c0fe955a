using System.IO;

namespace BackupAndRestoration.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// The extension without its dot, e.g. "docx"; empty when there is none.
        /// </summary>
        public static string GetFileExtenssion(this string fileName, bool isToLower)
        {
            string extension = string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetExtension(fileName).TrimStart('.');
            return isToLower ? extension.ToLowerInvariant() : extension;
        }

        /// <summary>
        /// Replaces the text before the first separator (the whole text when there is none) by
        /// replacement: "Documents/Finance" with "/home/u/Documents" gives "/home/u/Documents/Finance".
        /// </summary>
        public static string ReplaceFirstEntry(this string value, char separator, string replacement)
        {
            int index = value.IndexOf(separator);
            return index < 0 ? replacement : replacement + value.Substring(index);
        }
    }
}
