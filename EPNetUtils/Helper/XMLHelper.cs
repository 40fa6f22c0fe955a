using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EPNetUtils.Helper
{
    public static class XMLHelper
    {
        /// <summary>
        /// Reads an object from XML; DTDs are refused and nothing outside the text is fetched.
        /// </summary>
        public static T XMLDeserializeObject<T>(string xml)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T XMLDeserializeObjectFromPath<T>(string path)
        {
            return XMLDeserializeObject<T>(File.ReadAllText(path));
        }

        public static string XMLSerialize<T>(T obj, bool indent, bool omitXmlDeclaration)
        {
            return XMLSerialize((object)obj, indent, omitXmlDeclaration);
        }

        public static string XMLSerialize(object obj, bool indent, bool omitXmlDeclaration = false)
        {
            var settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = omitXmlDeclaration, Encoding = new UTF8Encoding(false) };
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, settings))
                {
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                }
                return text.ToString();
            }
        }
    }
}
