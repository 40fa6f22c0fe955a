using System.IO;

namespace DradeTiaTests
{
    /// <summary>
    /// The settings that DradeTia's Logger and DatastoreManager read, with their defaults; the
    /// root is the folder of the test assembly (RootName "CurrentDirectory").
    /// </summary>
    public class TestSettings : DradeTia.EnvironmentSettings
    {
        public static readonly TestSettings Instance = new TestSettings();

        private TestSettings()
        {
            this["RootName"] = "CurrentDirectory";
            this["RootDirectoryFormat"] = Path.Combine("{0}", "TestRoot");
            this["DB_WaitForAccess_Limit"] = 1;
            this["DB_WaitForAccess_WaitSeconds"] = 0;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "DradeTiaTests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
