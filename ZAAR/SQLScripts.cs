using System.Collections.Generic;
using DradeTia;

namespace ZAAR
{
    /// <summary>
    /// The settings database's tables, by script name in the order they run. The first creates
    /// the table in which DatastoreManager records each script that has run.
    /// </summary>
    public class SQLScripts : ISQLScripts
    {
        public Dictionary<string, string> SortedScripts { get; } = new Dictionary<string, string>
        {
            { "001_scripts", "CREATE TABLE IF NOT EXISTS scripts (script TEXT PRIMARY KEY);" },
            { "002_UserData", "CREATE TABLE IF NOT EXISTS " + UserData.Table + " (settingName TEXT PRIMARY KEY, settingValue TEXT);" },
            { "003_CumulusData", "CREATE TABLE IF NOT EXISTS " + CumulusData.Table + " (settingName TEXT PRIMARY KEY, settingValue TEXT);" },
        };
    }
}
