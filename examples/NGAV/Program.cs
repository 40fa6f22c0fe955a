using System;
using System.IO;
using System.Threading;
using NGAV.Connectors.ComIntefaces;

namespace NGAVExample
{
    /// <summary>
    /// Does the EFR host's part for NGAV and no more: Init with a callback that prints what it
    /// receives, Start, ApplyPolicy from two XML files, the events of a text file (one a line) through
    /// FeedProvider, a wait, Stop.
    /// </summary>
    internal class Program
    {
        private class Callback : IEFRCallback
        {
            public void TriggerIncident(string pidCreationTime, string mode, string componentType, string path, string incidentId, string protectionType,
                string malwareCategory, string malwareAction, string malwareFamily, string detectionConfidence, string detectionSeverity, string description)
            {
                Console.WriteLine("TriggerIncident: rule {0}, mode {1}, {2}, roots {3} ({4}), incident {5}, category {6}, family {7}, confidence {8}, severity {9}: {10}",
                    protectionType, mode, componentType, pidCreationTime, path, incidentId, malwareCategory, malwareFamily, detectionConfidence, detectionSeverity, description);
            }

            public void TriggerSalPostConfig()
            {
                Console.WriteLine("TriggerSalPostConfig");
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: NGAVExample.exe SERVER_POLICY.xml NGAV_POLICY.xml EVENTS.txt [SECONDS_TO_WAIT]");
                return 1;
            }
            IEntryPoint entryPoint = new EntryPoint();
            entryPoint.Init(new Callback());
            entryPoint.Start();
            entryPoint.ApplyPolicy(File.ReadAllText(args[0]), File.ReadAllText(args[1]));

            var feed = new FeedProvider();
            int number = 0;
            foreach (string line in File.ReadAllLines(args[2]))
            {
                number++;
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] fields = Environment.ExpandEnvironmentVariables(line).Split('|');
                try
                {
                    switch (fields[0])
                    {
                        case "ps":
                            feed.EfrPsRecord(ParseInt(fields[1]), ParseNumber(fields[2]), 0, fields[3], fields[4], fields[5], fields[6], fields[7], ParseInt(fields[8]), ParseNumber(fields[9]), ParseInt(fields[10]));
                            break;
                        case "file":
                            feed.EfrFileRecord(ParseInt(fields[1]), ParseNumber(fields[2]), 0, ParseNumber(fields[3]), fields[4], fields[5], fields[6]);
                            break;
                        case "reg":
                            feed.EfrRegRecord(ParseInt(fields[1]), ParseNumber(fields[2]), 0, ParseNumber(fields[3]), ParseInt(fields[4]), fields[5], fields[6], fields[7], fields[8]);
                            break;
                        case "net":
                            feed.EfrNetRecord(ParseInt(fields[1]), ParseNumber(fields[2]), 0, ParseInt(fields[3]), fields[4], (uint)ParseNumber(fields[5]), fields[6], fields[7], fields[8], (uint)ParseNumber(fields[9]), fields[10], (uint)ParseNumber(fields[11]), fields[12]);
                            break;
                        case "script":
                            feed.EfrScriptRecord(ParseInt(fields[1]), ParseNumber(fields[2]), 0, fields[3]);
                            break;
                        default:
                            throw new FormatException("unknown event type " + fields[0]);
                    }
                    Console.WriteLine("event {0}: {1}", number, line);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.Error.WriteLine("line {0} skipped ({1}): {2}", number, e.Message, line);
                }
            }

            Thread.Sleep(TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 5));
            entryPoint.Stop();
            return 0;
        }

        /// <summary>
        /// A number, decimal or 0x-prefixed hexadecimal.
        /// </summary>
        private static long ParseNumber(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x") ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }

        private static int ParseInt(string text)
        {
            return (int)ParseNumber(text);
        }
    }
}
