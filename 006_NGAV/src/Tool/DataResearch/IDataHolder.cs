/*
 * Collects research data about a run: loaded, evaluated and matched rules and indicators, load
 * failures with their error text, and the engine version. ToJson renders all of it.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Core.Signatures.Parser;
using System.Collections.Generic;

namespace NGAV.Tool.DataResearch
{
    public interface IDataHolder
    {
        string ToJson();

        /// <summary>
        /// Matched rules and evaluated indicators are keyed by pid.
        /// </summary>
        void AddMatchedRule(int pid, string ruleName);
        void AddMatchedIndicator(RecordBase rec);

        void AddEvaluatedIndicator(int pid, string indicator);

        void AddLoadedRules(Dictionary<string, RuleMetadata> rulesMetadata);
        void AddLoadedIndicator(string indicator);

        void NotLoadedRule(string ruleName, string ex);
        void NotLoadedIndicator(string indicator, string ex);
        void NotLoadedFile(string file, string ex);

        void EngineVersion(string ver);
    }
}
