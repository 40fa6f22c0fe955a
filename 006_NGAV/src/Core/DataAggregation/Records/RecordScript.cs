/*
 * Holds the script text seen for a process as a Script record. Unlike the other record types it
 * stores its text as given, without lowercasing, and both of its text forms print the same fields.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Const;
using NGAV.Logging;
using System;

namespace NGAV.Core.DataAggregation.Records
{
    public class RecordScript : RecordBase
    {
        private static Type _source = typeof(RecordScript);

        public string ScriptData { get; set; }

        #region CTor...

        public RecordScript(int pid, long creationTime, long opTime, string scriptData) : base(pid, creationTime, opTime)
        {
            this.ScriptData = scriptData;
            this.RecordType = DataType.Script;
        }

        #endregion CTor...

        public override string ToString()
        {
            return string.Format(@"
                Record Type: {0}
                PidCreationTime: {1}
                ScriptData: {2}",
                this.RecordType.ToString(), this.PidCreationTime, this.ScriptData);
        }

        protected override string ToStringStatistics()
        {
            // Reuses ToString, so the statistics output also includes PidCreationTime.
            return this.ToString();
        }
    }
}
