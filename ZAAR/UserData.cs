using System;
using DradeTia;

namespace ZAAR
{
    /// <summary>
    /// The user's choices, kept in the settings database.
    /// </summary>
    public class UserData : Datastore
    {
        public const string Table = "UserData";

        public UserData() : base(Table) { }

        /// <summary>
        /// The anti-ransomware protection: "enabled" when on; null until the application sets it.
        /// </summary>
        public string AntiRansomState => Get(Table, "AntiRansomState", (string)null);

        protected override void ResetCache(object sender, EventArgs e) { }

        protected override bool DoesCache() { return false; }
    }
}
