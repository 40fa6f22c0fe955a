/*
 * Holds one signature's name, feature list and threshold, and GetVerdict maps a score to a
 * verdict.
 */
using NGAV.Const;
using System;
using System.Collections.Generic;

namespace NGAV.ML
{
    /**
    The following class is a representation of the ML Signatures from the configuration file.
    */
    public class MLSignature
    {
        public string Name { get; set; }
        public List<string> Features { get; set; }
        public double SignatureThreshold { get; set; }

        public MLSignature()
        {
            Name = string.Empty;
            SignatureThreshold = 0.0;
            Features = new List<string>();
        }

        /// <summary>
        /// A score of exactly 0 throws. A score equal to the threshold does not trigger: with
        /// threshold 0.7, a score of 0.7 gives DontTrigger and 0.71 gives Trigger.
        /// </summary>
        public MLVerdict GetVerdict(double score)
        {
            if (score == 0.0)
            {
                throw new ArgumentException("Score is set to 0, ML forest \\ model failed to calculate the score properly");
            }

            if (score <= SignatureThreshold)
            {
                return MLVerdict.DontTrigger;
            }

            return MLVerdict.Trigger;
        }
    }
}
