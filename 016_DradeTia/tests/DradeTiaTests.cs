using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DradeTia;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace DradeTiaTests
{
    [TestClass]
    public class DradeTiaTests
    {
        private static readonly Dictionary<string, string> Scripts = new Dictionary<string, string>
        {
            { "00_scripts", "CREATE TABLE scripts (script TEXT);" },
            { "01_settings", "CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT);" },
        };

        [ClassInitialize]
        public static void Init(TestContext context)
        {
            Assert.IsNotNull(TestSettings.Instance);
        }

        private static bool Opens(string file, string password)
        {
            try
            {
                using (var c = new SQLiteConnection(string.Format("Data Source={0};Version=3;Password={1};", file, password)))
                {
                    c.Open();
                    using (var cmd = new SQLiteCommand("SELECT count(*) FROM scripts", c))
                        return Convert.ToInt32(cmd.ExecuteScalar()) == Scripts.Count;
                }
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        [TestMethod]
        public void EncryptedDatabase_IsCreatedWritableAndRekeyed()
        {
            string dir = TestSettings.NewFolder();
            string file = Path.Combine(dir, "settings.db");
            var km = new KeyManager("device-guid-1", "brand-1");
            string password = KeyManager.ConvertToUnsecureString(km.Password);

            DatastoreManager.Instance.Setup(dir, "settings.db", km);
            Assert.IsTrue(DatastoreManager.Instance.Initialize(Scripts));
            Assert.IsTrue(File.Exists(file));
            CollectionAssert.AreNotEqual(System.Text.Encoding.ASCII.GetBytes("SQLite format 3"),
                File.ReadAllBytes(file).Take(15).ToArray(), "the file is encrypted");
            Assert.IsTrue(DatastoreManager.Instance.IsWritable);
            Assert.IsTrue(Opens(file, password));
            Assert.IsFalse(Opens(file, "wrong"));

            // a second run finds the scripts already executed
            Assert.IsTrue(DatastoreManager.Instance.Initialize(Scripts));

            Assert.IsTrue(DatastoreManager.Instance.ChangeKeyManager("device-guid-2", "brand-2", Scripts));
            Assert.IsFalse(Opens(file, password));
            Assert.IsTrue(Opens(file, KeyManager.ConvertToUnsecureString(DatastoreManager.Instance.Password)));
            Assert.IsTrue(DatastoreManager.Instance.IsWritable);

            File.SetAttributes(file, FileAttributes.ReadOnly);
            Assert.IsFalse(DatastoreManager.Instance.IsWritable);
            File.SetAttributes(file, FileAttributes.Normal);
        }

        private class ResourceSettings : Embeddedstore
        {
            public ResourceSettings() { AddAssembly("DradeTiaTests", typeof(ResourceSettings).Assembly); }
            public string Text(string name) { return Get("DradeTiaTests", name, "default"); }
            public void Write(string name) { Set("DradeTiaTests", name, "x"); }
        }

        [TestMethod]
        public void EmbeddedStore_ReadsResourcesAndIsReadOnly()
        {
            var store = new ResourceSettings();
            Assert.AreEqual("Hello from the embedded store", store.Text("Greeting.txt"));
            Assert.AreEqual("default", store.Text("Missing.txt"));
            Assert.ThrowsException<NotImplementedException>(() => store.Write("Greeting.txt"));
        }

        [TestMethod]
        public void AES_RoundTripsWithKeyManagerPassword_AndRefusesAnother()
        {
            var km = new KeyManager("key", "salt");
            string cipher = AES.Encrypt("secret text", km.Password);
            Assert.AreNotEqual("secret text", cipher);
            Assert.AreEqual("secret text", AES.Decrypt(cipher, new KeyManager("key", "salt").Password));
            Assert.ThrowsException<CryptographicException>(() => AES.Decrypt(cipher, new KeyManager("salt", "key").Password));
        }

        [TestMethod]
        public void PeriodicTask_RunsRepeatedlyAndStops()
        {
            int runs = 0;
            var task = new PeriodicTask("test", () => Interlocked.Increment(ref runs), 30);
            task.Interval = 20;
            Thread.Sleep(400);
            task.Stop();
            int stopped = runs;
            Assert.IsTrue(stopped >= 3, "ran " + stopped);
            Thread.Sleep(200);
            Assert.AreEqual(stopped, runs);
        }

        [TestMethod]
        public void ProcessExecutor_ReturnsExitCodeAndOutput()
        {
            string output, error;
            int rc = ProcessExecutor.ExecuteProcess("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", Path.GetTempPath(), 10000, true, null, out output, out error);
            Assert.AreEqual(3, rc);
            Assert.AreEqual("out", output.Trim());
            Assert.AreEqual("err", error.Trim());
        }
    }
}
