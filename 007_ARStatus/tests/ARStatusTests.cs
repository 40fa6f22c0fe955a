using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using DradeTia;
using License;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ARStatusTests
{
    /// <summary>
    /// Runs the built ARStatus.exe with mono, as a user would, each test with its own data folder:
    /// the tests' copy of its config puts the data under LocalApplicationData, which is
    /// $XDG_DATA_HOME on Linux, in place of the machine-wide folder.
    /// </summary>
    [TestClass]
    public class ARStatusTests
    {
        private string _dataHome;

        [ClassInitialize]
        public static void PerTestDataFolders(TestContext context)
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ARStatus.exe.config");
            var xconfig = System.Xml.Linq.XDocument.Load(config);
            xconfig.Root.Element("ZAARConfig").Element("EnvironmentSettings").SetAttributeValue("RootName", "LocalApplicationData");
            xconfig.Save(config);
        }

        [TestInitialize]
        public void NewDataHome()
        {
            _dataHome = Path.Combine(Path.GetTempPath(), "ARStatusTests", Guid.NewGuid().ToString("N"));
        }

        [TestCleanup]
        public void RemoveDataHome()
        {
            if (Directory.Exists(_dataHome)) Directory.Delete(_dataHome, true);
        }

        /// <summary>
        /// The program's exit code as Linux hands it on: its low 8 bits.
        /// </summary>
        private static int Exit(int code) => code & 0xFF;

        private int Run(string args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "ARStatus.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = dir };
            start.EnvironmentVariables["XDG_DATA_HOME"] = _dataHome;
            start.EnvironmentVariables.Remove("http_proxy");
            start.EnvironmentVariables.Remove("HTTP_PROXY");
            using (Process p = Process.Start(start))
            {
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.Fail("ARStatus {0} did not end", args);
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Opens the program's settings database with the key the program makes from the device
        /// and brand.
        /// </summary>
        private SQLiteCommand Sql(string sql, string name, string value = null)
        {
            var reg = new ZAAR.Utils.Registrystore();
            string password = KeyManager.ConvertToUnsecureString(new KeyManager(reg.DeviceGUID, reg.BrandID).Password);
            var conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;Password={1};", Path.Combine(_dataHome, "WeldeVel", "ZAAR", "Data", "zaar.db"), password));
            conn.Open();
            var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("Name", name);
            cmd.Parameters.AddWithValue("Value", value);
            return cmd;
        }

        private void Set(string table, string name, string value)
        {
            using (var cmd = Sql("INSERT OR REPLACE INTO " + table + " (settingName, settingValue) VALUES (@Name, @Value);", name, value))
            {
                cmd.ExecuteNonQuery();
                cmd.Connection.Dispose();
            }
        }

        private string Get(string table, string name)
        {
            using (var cmd = Sql("SELECT settingValue FROM " + table + " WHERE settingName = @Name;", name))
            {
                object value = cmd.ExecuteScalar();
                cmd.Connection.Dispose();
                return value as string;
            }
        }

        private void EndTrial()
        {
            double started = (DateTime.UtcNow.AddDays(-31) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            Set("CumulusData", "GracePeriodStarted", started.ToString("G17", CultureInfo.InvariantCulture));
        }

        [TestMethod]
        public void NoOrUnknownCommand_IsUsageError()
        {
            Assert.AreEqual(Exit(501), Run(""));
            Assert.AreEqual(Exit(501), Run("status"));
        }

        [TestMethod]
        public void LicenseIsEnabled_DuringTheTrialThatTheFirstRunStarts()
        {
            Assert.AreEqual(0, Run("licenseIsEnabled"));
            string started = Get("CumulusData", "GracePeriodStarted");
            Assert.IsNotNull(started);

            Assert.AreEqual(0, Run("licenseIsEnabled"));
            Assert.AreEqual(started, Get("CumulusData", "GracePeriodStarted"), "a new run must not restart the trial");

            EndTrial();
            Assert.AreEqual(1, Run("licenseIsEnabled"));
        }

        [TestMethod]
        public void StateIsOn_OnlyWhenTheStoredStateIsEnabled()
        {
            Assert.AreEqual(1, Run("stateIsOn"));
            Set("UserData", "AntiRansomState", "enabled");
            Assert.AreEqual(0, Run("stateIsOn"));
            Set("UserData", "AntiRansomState", "Enabled");
            Assert.AreEqual(1, Run("stateIsOn"));
        }

        [TestMethod]
        public void LicenseAndState_LicensedOn0_Unlicensed1_LicensedOff2()
        {
            Assert.AreEqual(2, Run("licenseAndState"));
            Set("UserData", "AntiRansomState", "enabled");
            Assert.AreEqual(0, Run("licenseAndState"));
            EndTrial();
            Assert.AreEqual(1, Run("licenseAndState"));
        }

        [TestMethod]
        public void EnterKey_WithoutKey_IsMissingOTP()
        {
            Assert.AreEqual(Exit(1000), Run("enterKey"));
        }

        [TestMethod]
        public void EnterKey_TheLicenceServerRefuses_AndTheTrialStays()
        {
            using (new CumulusServer.CumulusServer(CumulusServer.CumulusServer.DefaultPort))
            {
                Assert.AreEqual(Exit(2000 + (int)CUMULUS_RETURN_CODE.ERROR_INVALID_OTP), Run("enterKey 123456"));
            }
            Assert.IsNull(Get("CumulusData", "CredentialData"));
            Assert.AreEqual(0, Run("licenseIsEnabled"));

            // Without a server the key can't be checked either.
            Assert.AreEqual(Exit(2000 + (int)CUMULUS_RETURN_CODE.ERROR_NETWORK_ACCESS), Run("enterKey 123456"));

            // The stored attempt count caps automatic activation before any server is asked.
            Set("CumulusData", "ActivationAttempts", "5");
            Assert.AreEqual(Exit(2000 + (int)CUMULUS_RETURN_CODE.ERROR_INTERNAL), Run("enterKey 123456"));
        }
    }
}
