/*
 * Holds one registry operation for a process. The constructor keeps the numeric operation mask and
 * the text that HelperOpMask.MatchedRegMask makes from it. SetKey builds a full lowercase key path
 * from the root number and the subkey. The constructor then lowercases the value name and the old
 * and new data, and tags the record as Registry.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Const;
using NGAV.Helpers;
using System;

namespace NGAV.Core.DataAggregation.Records
{
    public class RecordReg : RecordBase
    {
        private static Type _source = typeof(RecordReg);

        public string Key { get; set; }

        public string Value { get; set; }

        public string NewData { get; set; }

        public string OldData { get; set; }

        public string OpMask { get; set; }

        public long NumOpMask { get; set; }

        #region CTor...

        public RecordReg(int pid, long creationTime, long opTime, long opMask, int keyRoot, string key, string value, string oldData, string newData)
: base(pid, creationTime, opTime)
        {
            this.NumOpMask = opMask;
            this.OpMask = HelperOpMask.MatchedRegMask(opMask);
            this.SetKey(key, keyRoot);
            this.Value = value.ToLower();
            this.OldData = oldData.ToLower();
            this.NewData = newData.ToLower();
            this.RecordType = DataType.Registry;
        }

        #endregion CTor...

        public override string ToString()
        {
            return string.Format(@"
                Record Type: {0}
                PidCreationTime: {1}
                Key: {2}
                Value: {3}
                NewData: {4}
                OldData: {5}
                OpMask: {6}
                NumOpMask: {7}",
                this.RecordType.ToString(), this.PidCreationTime, this.Key, this.Value, this.NewData, this.OldData,
                this.OpMask, this.NumOpMask);
        }
        protected override string ToStringStatistics()
        {
            return string.Format(@"
                Record Type: {0}
                Key: {1}
                Value: {2}
                NewData: {3}
                OldData: {4}
                OpMask: {5}",
                this.RecordType.ToString(), this.Key, this.Value, this.NewData, this.OldData,
                this.OpMask);
        }

        /// <summary>
        /// Turns the root number into its name with HelperEnum and puts it in front of the key. A
        /// root string of hkey_users is rewritten to hkey_current_user and the first key segment is
        /// dropped, so the key "abc\Software\Run" gives "hkey_current_user\software\run".
        /// </summary>
        private void SetKey(string key, int keyRoot)
        {
            var keyRootStr = HelperEnum.FromKeyRootToString(keyRoot);

            // The comparison is case-sensitive against a lowercase literal, so the rewrite happens
            // only when FromKeyRootToString returns the root in lowercase.
            if (keyRootStr == "HKEY_USERS".ToLower())
            {
                keyRootStr = "HKEY_CURRENT_USER".ToLower();
                // If the key has no backslash, IndexOf gives -1 and subKeyStart becomes 0, so the
                // whole key is kept.
                int subKeyStart = key.IndexOf("\\") + "\\".Length;
                key = key.Substring(subKeyStart, key.Length - subKeyStart);
            }

            // Any other root is joined to the key unchanged before the whole path is lowercased.
            this.Key = (keyRootStr + "\\" + key).ToLower();
        }
    }
}
