/*
 * Holds one rule condition as text and tracks which indicator names in it have matched. SetRule
 * lowercases the condition and records each non-operator word as an indicator key set to false.
 * EvaluteIndicators sets the keys of the matched indicators to true, substitutes True or False for
 * every key in the condition, and evaluates the result with DataTable.Compute. For BehavioralGuard
 * rules the keys are reset after each evaluation. For other component types, matches stay true
 * across calls until the keys are reset.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NGAV.Const;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Logging;
#endregion

namespace NGAV.Core.DataAggregation.Process
{
    public class ProcessRuleTree
    {
        /// <summary>
        /// Used only for its Compute method, which evaluates the substituted condition.
        /// </summary>
        private readonly DataTable _dt;
        private static Type _source = typeof(ProcessRuleTree);


        public string Condition { get; set; }

        public Dictionary<string, bool> IndicatorsTokens { get; set; }
        public ProcessRuleTree()
        {
            Condition = string.Empty;
            IndicatorsTokens = new Dictionary<string, bool>();
            _dt = new DataTable();
        }

        public void SetRule(string condition)
        {
            Condition = condition.ToLower();
            SetTokens();
        }

        public bool IsIndicatorExist(string IndicatorID)
        {
            return IndicatorsTokens.ContainsKey(IndicatorID);
        }

        /// <summary>
        /// Match IDs are compared exactly with keys taken from the lowercased condition, so an ID
        /// containing uppercase letters sets no key. IDs that are not in the condition are ignored.
        /// </summary>
        public bool EvaluteIndicators(List<IndicatorMatch> indicatorMatches, ComponentType componentType)
        {
            try
            {
                // Returns before touching any key, but the finally block below still runs.
                if (indicatorMatches.Count == 0)
                {
                    Logger.Instance.Log(LogLevel.Info, _source, "              Indicators list to evluate is empty");
                    return false;
                }
                
                Logger.Instance.Log(LogLevel.Info, _source, "Indicators to Evluate: {0}", string.Join(",", indicatorMatches));
                foreach (var indicatorMatch in indicatorMatches)
                {
                    if (IndicatorsTokens.ContainsKey(indicatorMatch.Id))
                    {
                        IndicatorsTokens[indicatorMatch.Id] = true;
                    }
                }

                return CheckCondition();
            }
            finally
            {
                if (componentType == ComponentType.BehavioralGuard)
                {
                    // Runs even when Compute throws, so a BehavioralGuard condition always starts
                    // the next evaluation with every key false.
                    SetIdicatorsTokensToDefault();
                }
            }
        }

        public List<string> GetIndicatorsTokens()
        {
            return IndicatorsTokens.Keys.ToList();
        }

        public void SetIdicatorsTokensToDefault()
        {
            // Replaces the dictionary with a new one holding the same keys, all false.
            IndicatorsTokens = IndicatorsTokens.ToDictionary(indicatorToken => indicatorToken.Key, tokenRes => false);
        }

        public void SetIndicatorTokenValue(string indicator, bool value)
        {
            // An indicator that is not yet a key is added, and the condition will then be searched
            // for it.
            IndicatorsTokens[indicator] = value;
        }

        public override string ToString()
        {
            return string.Format("Condition: {0}, Tokens: {1}", Condition, string.Join(" , ", GetIndicatorsTokens().ToArray()));
        }

        /// <summary>
        /// Tokens are substituted by plain string Replace, longest key first. A key that is a
        /// substring of an operator will also alter that text.
        /// </summary>
        private bool CheckCondition()
        {
            var res = Condition;

            // Example: with keys "ind1" and "ind12", "ind12" is replaced first. Replacing "ind1"
            // first would turn "ind12" into "True2".
            foreach (KeyValuePair<string, bool> token in IndicatorsTokens.OrderByDescending(t => t.Key.Length))
            {
                res = res.Replace(token.Key, token.Value.ToString());
            }

            Logger.Instance.Log(LogLevel.Info, _source, "Evalute Condition: {0} vs original Condition: {1}", res, Condition);
            // For condition "ind1 and ind2" with only ind1 matched, "True and False" is evaluated
            // and the method returns false.
            return (bool)_dt.Compute(res, "");
        }

        private void SetTokens()
        {
            // Only spaces separate words. A bracket written against a name, as in "(ind1", stays
            // part of that key.
            string[] tokens = Condition.Split(' ');

            // YARA indicator IDs keep Constants.SpaceToAvoidSplit in place of their spaces
            // (YaraParser), and so do the token keys and the Condition.
            foreach (string token in tokens)
            {
                if (token == Constants.OperatorAnd
                    || token == Constants.OperatorOr
                    || token == Constants.OperatorNot
                    || token == Constants.OperatorRightBracket
                    || token == Constants.OperatorLeftBracket
                    || token == string.Empty
                    || token == " ")
                {
                    continue;
                }
                // Re-setting a condition adds new keys but does not remove keys left from an
                // earlier condition.
                IndicatorsTokens[token.Trim()] = false;
            }
        }
    }
}
