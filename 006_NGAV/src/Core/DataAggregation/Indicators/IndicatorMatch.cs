/*
 * Records that an indicator matched, with optional matched data kept under a length limit.
 */
using System;
using NGAV.Const;


namespace NGAV.Core.DataAggregation.Indicators
{
    public class IndicatorMatch
    {
        private static Type _source = typeof(IndicatorMatch);

        public string Id { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// Copies both string references from another match, including data already truncated
        /// there.
        /// </summary>
        public IndicatorMatch(IndicatorMatch indicatorMatch)
        {
            Id = indicatorMatch.Id;
            Data = indicatorMatch.Data;
        }

        public IndicatorMatch(string id, string data)
        {
            Id = id;
            // Data longer than Constants.IndicatorDataLengthLimit keeps only its first that many
            // characters.
            if (data.Length > Constants.IndicatorDataLengthLimit)
            {
                Data = data.Substring(0, Constants.IndicatorDataLengthLimit);
            }
            else
            {
                Data = data;
            }
        }

        /// <summary>
        /// Used when there is no data. Data becomes empty rather than null.
        /// </summary>
        public IndicatorMatch(string id)
        {
            Id = id;
            Data = string.Empty;
        }

        public override string ToString()
        {
            return string.Format("\n              ~~Indicator Name: {0} Data:{1}", Id, Data);
        }
    }
}
