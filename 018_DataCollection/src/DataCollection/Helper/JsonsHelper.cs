/*
 * Loads three JSON reports into typed objects with Json.NET, returning an empty object when the
 * file does not exist. The two forensics readers trim lines before parsing. Remediation input
 * shorter than five lines, or overview input shorter than six, makes RemoveRange throw.
 */
using DataCollection.Parsers;
using DataCollection.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DataCollection.Helper
{
    public class JsonsHelper
    {
        public static RemediationJson DeserializeForensicsRemediation(string path)
        {
            if (!File.Exists(path))
                return new RemediationJson();
            //remove first 3 lines as they are null termination and BOM
            List<string> s = File.ReadAllLines(path).Skip(3).ToList();

            //add object wrapper lines
            s.Insert(0, "{\"remediationFiles\":");
            // After the three leading lines are skipped, the prefix is added and the last three
            // lines are dropped. The parsed text is then {"remediationFiles": followed by the
            // remaining lines, then ] and }.
            s.RemoveRange(s.Count - 3, 3);
            s.Add("]");
            s.Add("}");


            // Lines are joined with no separator, so the whole file is parsed as one line.
            return JsonConvert.DeserializeObject<RemediationJson>(string.Join("", s.ToArray()));
        }

        public static OverviewJson DeserializeForensicsOverview(string path)
        {
            if (!File.Exists(path))
                return new OverviewJson();
            //remove first 3 lines as they are null termination and BOM
            List<string> s = File.ReadAllLines(path).Skip(3).ToList();

            s.RemoveRange(s.Count - 3, 3);
            s.Add("}");
            return JsonConvert.DeserializeObject<OverviewJson>(string.Join("", s.ToArray()));


        }

        public static DcJson DeserializeDataCollection(string path)
        {
            if (!File.Exists(path))
                return new DcJson();

            List<string> s = File.ReadAllLines(path).ToList();

            return JsonConvert.DeserializeObject<DcJson>(string.Join("", s.ToArray()));
        }
    }
}
