using System.Text.RegularExpressions;
using EPNetUtils.Helper;
using Newtonsoft.Json;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    public static class StringUtilities
    {
        /// <summary>
        /// Control characters (line breaks, tabs and the like): all but the plain space.
        /// </summary>
        public static readonly Regex RemAllExceptSpaces = new Regex(@"\p{C}", RegexOptions.Compiled);

        public static T DeserializeXmlFromString<T>(this string xml)
        {
            return XMLHelper.XMLDeserializeObject<T>(xml);
        }

        public static T DeserializeJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string SerializeToJson(object obj, bool indent)
        {
            return JsonConvert.SerializeObject(obj, indent ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Control characters and white space, e.g. the line breaks in a pasted certificate list.
        /// </summary>
        public static readonly Regex RemAllSpecialChars = new Regex(@"[\p{C}\s]", RegexOptions.Compiled);

        public static string RemoveSpecialCharacters(string text, Regex chars)
        {
            return EPNetUtils.Extensions.StringExtensions.RemoveSpecialCharacters(text, chars);
        }

        /// <summary>
        /// The path with the user's folder name under Users (or home) replaced by %USERNAME%.
        /// </summary>
        public static string DepersonalizePath(string path)
        {
            return path == null ? null : Regex.Replace(path, @"(?i)([\\/](?:users|home)[\\/])[^\\/]+", "$1%USERNAME%");
        }

        /// <summary>
        /// The bytes of a hex string (the reverse of ByteArrayToString).
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return StringHelper.HexStringToByteArray(hex);
        }

        /// <summary>
        /// Lower-case hex of the bytes.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            return StringHelper.ByteArrayToHexString(bytes).ToLowerInvariant();
        }

        public static string WildcardToRegex(this string pattern)
        {
            return WildcardHelper.WildcardToRegex(pattern);
        }
    }
}
