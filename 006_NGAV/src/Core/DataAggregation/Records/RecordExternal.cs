/*
 * Represents a process operation record of the External data type that carries only the fields
 * inherited from RecordBase. Both text forms print just the record type, and ToString also adds
 * PidCreationTime.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Const;
using NGAV.Logging;
using System;

namespace NGAV.Core.DataAggregation.Records
{
    public class RecordExternal : RecordBase
    {

        #region CTor...

        public RecordExternal(int pid, long creationTime, long opTime) : base(pid, creationTime, opTime)
        {
            this.RecordType = DataType.External;
        }

        #endregion CTor...

        public override string ToString()
        {
            return string.Format(@"
                Record Type: {0}
                PidCreationTime: {1}",
                this.RecordType.ToString(), this.PidCreationTime);
        }

        /// <summary>
        /// The statistics form leaves out PidCreationTime, so it names only the record type.
        /// </summary>
        protected override string ToStringStatistics()
        {
            return string.Format(@"
                Record Type: {0}",
                this.RecordType.ToString());
        }
    }
}
