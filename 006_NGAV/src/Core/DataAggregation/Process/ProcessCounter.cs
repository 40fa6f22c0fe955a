/*
 * Counts one rule's hits for a process, optionally counting only distinct hit data, and resets
 * when hits come too far apart. Update first measures the time since the previous Update, or since
 * construction for the first hit. It then resets if that gap reaches the interval, and then
 * records the hit. NumberOfHitsMatch compares the count with a threshold.
 */
using System;
using System.Collections.Generic;
using NGAV.Const;
using NGAV.Logging;
using EPNetUtils.Helper;
using NGAV.Core.Reporting;

namespace NGAV.Core.DataAggregation.Process
{
    public class ProcessCounter
    {
        private DateTime _lastHitTime;
        private TimeSpan _diff;

        public HashSet<string> HitsInfo;

        public int Count { get; set; }

        public ProcessCounter()
        {
    
            _lastHitTime = DateTime.UtcNow;
            HitsInfo = new HashSet<string>();
        }

        /// <summary>
        /// With an interval of 10 seconds, hits at 0, 5 and 12 seconds have gaps of 5 and 7, so
        /// Count reaches 3. A hit at 25 seconds has a gap of 13, so the count resets and that hit
        /// makes Count 1. An interval of 0 disables resets.
        /// </summary>
        public void Update(bool unique, double interval, string info)
        {
            SetIntervalDiff(interval);
            IntervalPast(interval);
            SetCounter(unique, info);
        }

        public bool NumberOfHitsMatch(int expectedHits)
        {
            return Count >= expectedHits;
        }

        private void IntervalPast(double interval)
        {
            if (interval == 0)
            {
                return;
            }

            if (_diff >= TimeSpan.FromSeconds(interval))
            {
                // Both Count and HitsInfo are cleared, so hits before the reset no longer count.
                Count = 0;
                HitsInfo.Clear();
            }
        }

        private void SetCounter(bool unique, string info)
        {
            // In unique mode Count is the number of distinct info strings. Info longer than
            // Constants.IndicatorUniqueDataLengthLimit is stored as its MD5. If hashing fails, the
            // hit is dropped.
            if (unique)
            {
                if (info.Length > Constants.IndicatorUniqueDataLengthLimit)
                {
                    try
                    {
                        info = HashHelper.ComputeMD5(info);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }

                HitsInfo.Add(info);
                Count = HitsInfo.Count;
            }
            else
            {
                Count++;
            }
        }

        private void SetIntervalDiff(double interval)
        {
            if (interval == 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;

            _diff = now.Subtract(_lastHitTime);
            _lastHitTime = now;
        }
    }
}
