/*
 * Serializes task metadata and request settings with XmlSerializer into the fixed file names
 * Metadata.xml and RequestInfo.xml inside the given folder.
 */
using DataCollection.Parsers;
using System;
using System.IO;
using System.Xml.Serialization;

namespace DataCollection.Helper
{
    public class XmlHelper
    {
        private static string _currentExeDir = AppDomain.CurrentDomain.BaseDirectory;

        public static void WriteTaskMetadata(string dir, DataToCollect dataToCollect)
        {
            string xmlFilePath = Path.Combine(dir, @"Metadata.xml");

            XmlSerializer ser = new XmlSerializer(typeof(DataToCollect));                        
            // StreamWriter creates or overwrites the file, so a second call for the same folder
            // replaces the earlier metadata. A missing folder makes it throw.
            using (TextWriter writer = new StreamWriter(xmlFilePath))
            {
                ser.Serialize(writer, dataToCollect);
            }
        }

        public static void WriteServerList(string dir, ParserXmlRequestInfo settings)
        {
            string xmlFilePath = Path.Combine(dir, @"RequestInfo.xml");

            XmlSerializer ser = new XmlSerializer(typeof(ParserXmlRequestInfo)); 
            using (TextWriter writer = new StreamWriter(xmlFilePath))
            {
                ser.Serialize(writer, settings);
            }
        }
    }
}
