using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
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
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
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
        /// Lower-case hex of the bytes.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        public static string WildcardToRegex(this string pattern)
        {
            return WildcardHelper.WildcardToRegex(pattern);
        }
    }
}
