using System;
using System.IO;
using System.Threading;
using DataCollection.ComInterface;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace DataCollectionExample
{
    /// <summary>
    /// Does the part of the program that loads the DataCollection COM classes: writes the policies
    /// beside itself, starts the engine, pushes the policy and a CLI command, tells it the internal
    /// policy file changed, waits while it collects and uploads, and stops it. The log goes to the
    /// console.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 2)
            {
                Console.WriteLine("usage: DataCollectionExample.exe [\"CLI COMMAND\"] [SECONDS TO WAIT]");
                return 2;
            }
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in new[] { "DCPolicy.xml", "DCInternalPolicy.xml" })
            {
                File.Copy(Path.Combine(dir, "templates", name), Path.Combine(dir, name), true);
            }
            var console = new ConsoleAppender { Layout = new PatternLayout("%date{HH:mm:ss} %-5level %logger{1} - %message%newline"), Threshold = Level.Info };
            console.ActivateOptions();
            BasicConfigurator.Configure(console);

            IDataCollectionEntryPoint dataCollection = new DataCollectionEntryPoint();
            dataCollection.Start();
            dataCollection.PushPolicy(File.ReadAllText(Path.Combine(dir, "DCPolicy.xml")));
            if (args.Length > 0)
            {
                dataCollection.PushCliCommand(args[0]);
            }
            new UpdateNotification().ReloadConfig("DCInternalPolicy.xml");

            // A report or dump that appears now is collected 10 s later.
            Thread.Sleep(TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 15));
            dataCollection.Stop();
            return 0;
        }
    }
}
