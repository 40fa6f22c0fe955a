using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace NorleNoTests
{
    /// <summary>
    /// One run of the service as a user starts it: a copy of its files with its config set to the
    /// update server stand-in and short timers, its own Mono registry, started by mono-service
    /// and stopped by a kill of the pid in the lock file.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "NorleNoTests", Guid.NewGuid().ToString("N"));
        private Process _server;
        public readonly int Port = FreePort();
        public string Svc => Path.Combine(_dir, "svc");
        public string Served => Path.Combine(_dir, "srv", "upd", "za");
        public string Lock => Path.Combine(_dir, "norleno.lock");
        public string Upgrade => Path.Combine(Svc, "WeldeVel", "ZAAR", "Data", "upgrade");

        public ServiceRun(string version, string icmVersion)
        {
            Directory.CreateDirectory(Served);
            Directory.CreateDirectory(Svc);
            foreach (string f in new[] { "NorleNo.exe", "NorleNo.exe.config", "DradeTia.dll", "DradeTia.dll.config", "CmnTelem.dll", "Newtonsoft.Json.dll", "log4net.dll", "dltel" })
                File.Copy(Path.Combine(Bin, f), Path.Combine(Svc, f));
            Registry(@"weldevel/zaar", version);
            Registry(@"weldevel/zaicm", icmVersion);
        }

        private void Registry(string key, string version)
        {
            string dir = Path.Combine(_dir, "reg", "LocalMachine", "software", key);
            Directory.CreateDirectory(dir);
            new XElement("values", new XElement("value", new XAttribute("name", "Version"), new XAttribute("type", "string"), version))
                .Save(Path.Combine(dir, "values.xml"));
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Serve(string file, string text) => File.WriteAllText(Path.Combine(Served, file), text);

        public string ServerLog => Path.Combine(_dir, "server.log");

        public void StartServer()
        {
            var info = new ProcessStartInfo(Path.Combine(Bin, "update-server"), $"\"{Path.Combine(_dir, "srv")}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            _server = Process.Start(info);
            _server.ErrorDataReceived += (s, e) => { if (e.Data != null) File.AppendAllText(ServerLog, e.Data + "\n"); };
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();
            WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", Port)) return true; }
                catch (SocketException) { return false; }
            }, "the update server stand-in listens");
        }

        /// <summary>Starts the service with these settings in its ZENLAVOConfig section.</summary>
        public void Start(double startupMs, double intervalMs)
        {
            string config = Path.Combine(Svc, "NorleNo.exe.config");
            XDocument doc = XDocument.Load(config);
            XElement settings = doc.Root.Element("ZENLAVOConfig").Element("EnvironmentSettings");
            settings.SetAttributeValue("Upgrade_BaseURL", $"http://127.0.0.1:{Port}/upd");
            settings.SetAttributeValue("Upgrade_StartupTimerInterval_ms", startupMs);
            settings.SetAttributeValue("Upgrade_TimerInterval_ms", intervalMs);
            doc.Save(config);

            var info = new ProcessStartInfo("mono-service", $"-d:{Svc} -l:{Lock} NorleNo.exe") { UseShellExecute = false, WorkingDirectory = Svc };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_dir, "reg");
            using (Process p = Process.Start(info))
                p.WaitForExit();
            WaitFor(() => File.Exists(Lock) && Read(Lock).Trim().Length > 0, "mono-service writes its lock file");
        }

        /// <summary>Stops the service as a user does, with a kill of the pid in the lock file.</summary>
        public void Stop()
        {
            string pid = Read(Lock).Trim();
            using (Process kill = Process.Start("kill", pid))
                kill.WaitForExit();
            WaitFor(() => !Directory.Exists("/proc/" + pid), "the service ends");
        }

        public string Log => Read(Path.Combine(Svc, "WeldeVel", "Logs", "NorleNo.log"));

        public string[] Telemetry => Read(Path.Combine(Svc, "dltel.log")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        public static string Read(string path)
        {
            if (!File.Exists(path)) return "";
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        public static void WaitFor(Func<bool> done, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > 15000) Assert.Fail("Timed out waiting until " + what);
                Thread.Sleep(50);
            }
        }

        public void WaitForLog(string line, int times = 1) =>
            WaitFor(() => Log.Split('\n').Count(l => l.Contains(line)) >= times, $"the log has \"{line}\" {times} time(s)");

        public void Dispose()
        {
            string pid = File.Exists(Lock) ? Read(Lock).Trim() : "";
            if (pid.Length > 0 && Directory.Exists("/proc/" + pid))
                Process.Start("kill", "-9 " + pid).WaitForExit();
            if (_server != null && !_server.HasExited) _server.Kill();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    [TestClass]
    public class NorleNoTests
    {
        [TestMethod]
        public void Service_StartsSchedulesBothChecksSendsStartupTelemetryAndStops()
        {
            using (var run = new ServiceRun("1.2.3.4", "2.2.10.0"))
            {
                run.Start(60000, 60000);
                run.WaitForLog("STARTUP NorleNo - complete");
                StringAssert.Contains(run.Log, "STARTUP NorleNo: ZENLAVOUpdaterTask created");
                StringAssert.Contains(run.Log, "STARTUP NorleNo: ICMUpdaterTask created");
                ServiceRun.WaitFor(() => run.Telemetry.Length == 1, "dltel gets the startup record");
                StringAssert.Contains(run.Telemetry[0], "str_field1=ZAUS_Startup\t");
                StringAssert.Contains(run.Telemetry[0], "client_version=1.2.3.4\t");

                run.Stop();
                StringAssert.Contains(run.Log, "Stopping NorleNo");
                Assert.IsFalse(File.Exists(run.Lock), "mono-service removes its lock file on a clean stop");
                Assert.IsFalse(run.Log.Contains("OnZENLAVOUpdateCheck start"), "no check before the startup interval");
            }
        }

        [TestMethod]
        public void UpdateCheck_SameVersionAsInstalled_IsUpToDateAndDownloadsNothing()
        {
            using (var run = new ServiceRun("1.2.3.4", "2.2.10.0"))
            {
                run.Serve("version.txt", "1.2.3.4");
                run.Serve("icmversion.txt", "2.2.10.0");
                run.StartServer();
                run.Start(100, 60000);
                run.WaitForLog("OnZENLAVOUpdateCheck end");
                run.WaitForLog("OnICMInstallCheck end");
                run.Stop();

                StringAssert.Contains(run.Log, "Autoupdate cycle gated, current version 1.2.3.4 >= available version 1.2.3.4.");
                StringAssert.Contains(run.Log, "Autoupdate cycle gated, current version 2.2.10.0 >= available version 2.2.10.0.");
                StringAssert.Contains(run.Log, "No telemetry needed for ZENLAVOUpdater, result is SUCCESS, and upToDate is True");
                StringAssert.Contains(run.Log, "No telemetry needed for ICMInstaller, result is SUCCESS, and upToDate is True");
                StringAssert.Contains(ServiceRun.Read(run.ServerLog), "GET /upd/za/version.txt");
                StringAssert.Contains(ServiceRun.Read(run.ServerLog), "GET /upd/za/icmversion.txt");
                Assert.IsFalse(ServiceRun.Read(run.ServerLog).Contains(".exe"), "no installer is asked for");
                Assert.IsFalse(Directory.Exists(run.Upgrade) && Directory.EnumerateFiles(run.Upgrade).Any());
                Assert.AreEqual(1, run.Telemetry.Length, "only the startup record");
            }
        }

        [TestMethod]
        public void UpdateCheck_NewerVersion_DownloadsRefusesUnsignedInstallerDeletesItAndReports()
        {
            using (var run = new ServiceRun("1.2.3.4", "2.2.10.0"))
            {
                run.Serve("version.txt", "1.3.0.0");
                run.Serve("icmversion.txt", "2.2.10.0");
                run.Serve("ZenlavoSetup_1_003_0000_000.exe", "MZ an installer without a signature");
                run.StartServer();
                run.Start(100, 300);
                run.WaitForLog("OnZENLAVOUpdateCheck end", 2);
                ServiceRun.WaitFor(() => run.Telemetry.Any(l => l.Contains("ZAUS_UpdateError")), "dltel gets the update error record");
                run.Stop();

                StringAssert.Contains(ServiceRun.Read(run.ServerLog), "\"GET /upd/za/ZenlavoSetup_1_003_0000_000.exe HTTP/1.0\" 200");
                StringAssert.Contains(run.Log, "Download complete: http://127.0.0.1:" + run.Port + "/upd/za/ZenlavoSetup_1_003_0000_000.exe");
                StringAssert.Contains(run.Log, "Deleting download since it is not unsigned, or the signer is not white-listed. Unsigned");
                Assert.IsFalse(File.Exists(Path.Combine(run.Upgrade, "UpgradeZenlavo.exe")), "the refused installer is deleted");
                Assert.IsFalse(run.Log.Contains("Execution of installer requested."));

                // Only the first of the failed checks in a row is reported.
                StringAssert.Contains(run.Log, "No telemetry needed for ZENLAVOUpdater, result is ERROR, and upToDate is False, fail count is 2");
                string record = run.Telemetry.Single(l => l.Contains("ZAUS_UpdateError"));
                StringAssert.Contains(record, "str_field1=ZAUS_UpdateError_ZENLAVOUpdater\t");
                StringAssert.Contains(record, "str_field5=Unsigned\t");
                StringAssert.Contains(record, "int_field2=1\t");  // newer version available
                StringAssert.Contains(record, "int_field5=1\t");  // fail count
                StringAssert.Contains(record, "int_field8=1\t");  // installer corrupt
                StringAssert.Contains(record, "int_field10=1\t"); // download attempts
            }
        }

        [TestMethod]
        public void UpdateCheck_ServerUnreachable_TakesTheErrorPathAndSchedulesTheNextCheck()
        {
            using (var run = new ServiceRun("1.2.3.4", "2.2.10.0"))
            {
                run.Start(100, 300);
                run.WaitForLog("OnZENLAVOUpdateCheck start", 2);
                run.Stop();

                StringAssert.Contains(run.Log, "Unable to get webversion from http://127.0.0.1:" + run.Port + "/upd/za/version.txt because");
                StringAssert.Contains(run.Log, "OnZENLAVOUpdateCheck extended interval to 300");
                Assert.AreEqual(1, run.Telemetry.Length, "only the startup record");
            }
        }
    }
}
