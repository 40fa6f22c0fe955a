using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.StaticAnalysis.Core.ContextExtraction;
using WeldeVel.StaticAnalysis.Core.Engines;
using WeldeVel.StaticAnalysis.Core.Model;
using WeldeVel.StaticAnalysis.Core.Telemetry;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using FileInfo = WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo;

namespace StaticAnalysisTests
{
    using File = System.IO.File;

    /// <summary>
    /// The engine as the threat-emulation service drives it: the model zip beside the assembly,
    /// Start, then the SA policy of SettingsProvider (in Detect mode), then scans.
    /// </summary>
    [TestClass]
    public class StaticAnalysisTests
    {
        static string _root;
        static string _modelZip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SA", "blender_light_model.zip");
        static byte[] _model;

        [ClassInitialize]
        public static void Init(TestContext context)
        {
            _root = Path.Combine(Path.GetTempPath(), "sa-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("TEMP", _root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_root, "registry"));
            _model = File.ReadAllBytes(_modelZip);
            SettingsProvider.Instance.ApplySAPolicy("Detect");
        }

        [ClassCleanup]
        public static void Cleanup()
        {
            Directory.Delete(_root, true);
        }

        static WeldeVel.StaticAnalysis.StaticAnalysis StartEngine(Engine engine = null)
        {
            var sa = engine == null ? new WeldeVel.StaticAnalysis.StaticAnalysis() : new WeldeVel.StaticAnalysis.StaticAnalysis(engine);
            Assert.IsTrue(sa.Start());
            sa.ApplyPolicy(SettingsProvider.Instance.SAPolicy);
            return sa;
        }

        /// <summary>
        /// A PE file (MZ header pointing at a PE signature) whose body is random bytes (packed) or
        /// repeated text.
        /// </summary>
        static FileInfo PeFile(string name, bool packed)
        {
            var bytes = new byte[65536];
            if (packed)
                new Random(1).NextBytes(bytes);
            else
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)"This program is an ordinary one.\r\n"[i % 34];
            Array.Clear(bytes, 0, 0x44);
            bytes[0] = (byte)'M'; bytes[1] = (byte)'Z'; bytes[0x3C] = 0x40;
            bytes[0x40] = (byte)'P'; bytes[0x41] = (byte)'E';
            string path = Path.Combine(_root, name);
            File.WriteAllBytes(path, bytes);
            return new FileInfo { Path = path, Name = name, StrongExt = "exe", NaiveExt = "exe", Sha1 = Guid.NewGuid().ToString("N"), Size = bytes.Length };
        }

        /// <summary>
        /// The shipped model stays beside the assembly, so a second start (as after a restart of
        /// the service) scans with it too.
        /// </summary>
        [TestMethod]
        public void Start_WithShippedModel_RunsUntilStopped_AndAgain()
        {
            for (int start = 0; start < 2; start++)
            {
                var sa = StartEngine();
                Assert.AreEqual(VerdictConfidence.High, sa.Calculate(PeFile("a.exe", true)).VerdictData.verdict);
                sa.Stop();
                Assert.AreEqual(EligibleErrorType.UnInitialized, sa.EligibleForEngine(PeFile("a.exe", false)));
            }
        }

        [TestMethod]
        public void Start_WithoutModel_Fails()
        {
            File.Delete(_modelZip);
            try
            {
                Assert.IsFalse(new WeldeVel.StaticAnalysis.StaticAnalysis().Start());
            }
            finally
            {
                File.WriteAllBytes(_modelZip, _model);
            }
        }

        [TestMethod]
        public void EligibleForEngine_ByStateAndExtension()
        {
            var sa = new WeldeVel.StaticAnalysis.StaticAnalysis();
            var file = PeFile("b.exe", false);
            Assert.AreEqual(EligibleErrorType.UnInitialized, sa.EligibleForEngine(file));
            Assert.IsTrue(sa.Start());
            sa.ApplyPolicy(SettingsProvider.Instance.SAPolicy);
            Assert.AreEqual(EligibleErrorType.Eligible, sa.EligibleForEngine(file));
            file.StrongExt = "txt";
            Assert.AreEqual(EligibleErrorType.NotSupportedExtension, sa.EligibleForEngine(file));
            sa.Stop();
        }

        [TestMethod]
        public void Calculate_GivesTheModelsVerdict()
        {
            var sa = StartEngine();
            var packed = sa.Calculate(PeFile("packed.exe", true));
            Assert.AreEqual(VerdictConfidence.High, packed.VerdictData.verdict);
            var features = JObject.Parse(packed.FeatureData.FeatureJson);
            Assert.AreEqual(65536, (int)features["size"]);
            Assert.AreEqual(1, (int)features["is_pe"]);
            Assert.IsTrue((double)features["entropy"] > 7.9);
            Assert.AreEqual("packed.exe", (string)JObject.Parse(packed.FeatureData.ContextJson)["BasicData"]["Name"]);

            var plain = sa.Calculate(PeFile("plain.exe", false));
            Assert.AreEqual(VerdictConfidence.Benign, plain.VerdictData.verdict);
            Assert.AreEqual(0, plain.VerdictData.ErrorCode);

            var vanished = PeFile("gone.exe", true);
            File.Delete(vanished.Path);
            var gone = sa.Calculate(vanished);
            Assert.AreEqual(VerdictConfidence.Error, gone.VerdictData.verdict);
            Assert.AreEqual(Constants.MODEL_ERROR_CODE_FAILED, gone.FeatureData.ErrorCode);
            sa.Stop();
        }

        [TestMethod]
        public void GetModelVersion_NamesExtractorPredictorAndModel()
        {
            var engine = new Engine(new ModelIntegrator(), new TelemetryProcedure(), new ContextExtractor());
            var sa = StartEngine(engine);
            var version = JObject.Parse(engine.GetModelVersion());
            Assert.AreEqual("report stand-in 1.0", (string)version["FeatureExtraction"]);
            Assert.AreEqual("predict stand-in 1.0", (string)version["Predict"]);
            Assert.AreEqual("blender light stand-in model 1.0", (string)version["Model"]);
            sa.Stop();
        }

        [TestMethod]
        public void PostTelemetry_ScanReachesTelemetryClient()
        {
            var sa = StartEngine();
            var file = PeFile("sent.exe", true);
            sa.PostTelemetry(sa.Calculate(file), file);
            sa.Stop();

            string line = null;
            for (int i = 0; i < 50 && line == null; i++, Thread.Sleep(100))
                line = File.Exists(Telemetry.EPTelemetry.LogFile)
                    ? File.ReadAllLines(Telemetry.EPTelemetry.LogFile).FirstOrDefault(l => l.Contains(file.Sha1)) : null;
            Assert.IsNotNull(line, "no telemetry record for the scan");
            var record = JObject.Parse(line.Split('\t')[2]);
            Assert.IsTrue(line.Split('\t')[1] == "TelemetryTypes.ScanRequest");
            Assert.AreEqual("High", (string)record["strField7"]);
            Assert.AreEqual("blender light stand-in model 1.0", (string)JObject.Parse((string)record["strField6"])["ModelVersion"]["Model"]);
        }
    }
}
