/*
 * Holds an ML verdict and score, which default to Unknown and 0 for callers that return early
 * without a prediction.
 */
using NGAV.Const;

namespace NGAV.ML
{
    public class MLResult
    {
        public MLVerdict Verdict { get; set; }
        public double Score { get; set; }

        public MLResult()
        {
            Score = 0;
            Verdict = MLVerdict.Unknown;
        }

        public override string ToString()
        {
            return $"\nML Score: {Score},\nML Verdict: {Verdict}";
        }
    }
}
