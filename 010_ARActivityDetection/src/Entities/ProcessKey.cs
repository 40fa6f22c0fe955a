/*
 * Identifies a process by id and creation time, optionally narrowed by trigger type, for use as a
 * dictionary or set key. Equality and hash use those three values only, so FirstSighting, stamped
 * at construction, rides along without affecting lookups.
 */
namespace ARActivityDetection.Entities
{
    using System;
    using BackupAndRestoration.Helpers;
    using BackupAndRestoration.Globals;

    public class ProcessKey
    {
        public ProcessKey(string id, long time)
            : this(id, time, null)
        {
        }

        public ProcessKey(string id, long time, Enumerations.TriggerType? triggerType)
        {
            this.Id = id;
            this.Time = time;
            // Keys built without a trigger type store -1, the form used by the process tracking
            // table.
            this.TriggerType = triggerType.HasValue? (int)triggerType.Value : -1;
            this.FirstSighting = EpochConverter.ConvertDateTimeToLong(DateTime.Now);
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode() + this.Time.GetHashCode()+ this.TriggerType.GetHashCode(); ;
        }

        public override bool Equals(object obj)
        {
            ProcessKey other = obj as ProcessKey;

            if (other == null)
            {
                return false;
            }
            return other.Id == this.Id && other.Time == this.Time && other.TriggerType == this.TriggerType;
        }

        public long Time
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        public int TriggerType
        {
            get;
            set;
        }

        public long FirstSighting { get; set; }
    }
}
