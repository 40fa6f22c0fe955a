/*
 * Base for aggregated event records keyed by process id and creation time. The constructor builds
 * the PidCreationTime string that TreeExecution uses as its lookup key. AddIndicator sorts matched
 * indicators into one of two collections: a rule-related list whose entries carry a statistics
 * string from the subclass, or an ML set that keeps only IDs accepted by MLMatrix.
 * ContainMatchedIndicators reports whether either collection holds anything.
 */
using System;
using System.Collections.Generic;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Const;
using NGAV.ML;
using NGAV.Core.Signatures;

namespace NGAV.Engine.DataAggregation.Records
{
    public abstract class RecordBase
    {
        private static Type _source = typeof(RecordBase);
        protected abstract string ToStringStatistics();

        public int Pid { get; set; }           
        public long CreationTime { get; set; }
        public long OpTime { get; set; }

        public DataType RecordType { get; set; }
        public List<IndicatorMatch> IndicatorMatches { get; set; }
        public HashSet<IndicatorMatch>  MLIndicatorsMatches { get; set; }
        public string PidCreationTime { get; set; }

        /// <summary>
        /// RecordType starts as Unknown, so TreeExecution sends such a record to Update unless it
        /// is changed to Process.
        /// </summary>
        public RecordBase(int pid, long creationTime, long opTime)
        {
            RecordType = DataType.Unknown;
            Pid = pid;
            CreationTime = creationTime;
            OpTime = opTime;
            IndicatorMatches = new List<IndicatorMatch>();
            MLIndicatorsMatches = new HashSet<IndicatorMatch>();
            SetPidCreationTime();
        }

        public void SetPidCreationTime()
        {
            // Example: Pid 4120 with CreationTime 1337 gives "4120_1337". The property setters do
            // not recompute the key, so call this again after changing Pid or CreationTime.
            PidCreationTime = Pid.ToString() + "_" + CreationTime.ToString();
        }

        public virtual bool TryFindIndicators()
        {
            return Signatures.Instance.MatchIndicators(this);
        }

        public virtual bool IsValid()
        {
            return true;
        }

        public bool ContainMatchedIndicators()
        {
            return IndicatorMatches.Count > 0 || MLIndicatorsMatches.Count > 0;
        }

        //Save the indicator as match for this ps
        public void AddIndicator(Indicator indicator)
        {
            // Indicators with any other IndicatorLogic value are dropped without a trace.
            switch (indicator.IndicatorLogic)
            {
                case IndicatorLogic.RelatedToSpecificRule:
                    IndicatorMatches.Add(new IndicatorMatch(indicator.ID, ToStringStatistics()));
                    break;
                case IndicatorLogic.NotRelatedToSpecificRule:
                    // ML matches go into a HashSet, so repeated adds collapse only as far as
                    // IndicatorMatch equality allows.
                    if (MLMatrix.Instance.MLFeature(indicator.ID))
                    {
                        MLIndicatorsMatches.Add(new IndicatorMatch(indicator.ID));
                    }
                    break;
                default:
                    break;
            }
        }

        //Save the indicator id as match for this ps
        public void AddIndicator(string id)
        {
            // Always goes to the rule-related list, whatever the indicator's logic is, and takes
            // the statistics string at the moment of the call.
            IndicatorMatches.Add(new Core.DataAggregation.Indicators.IndicatorMatch(id, this.ToStringStatistics()));
        }
                   
    }
}
