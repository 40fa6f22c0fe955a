/*
 * Builds the ScanRequest telemetry record for a completed scan: verdict, SHA-1, context JSON,
 * performance JSON, file size, and total, feature and verdict timings, plus a debug JSON object
 * that joins both opaque strings with the model version.
 */
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using FR.Entities.DTOs;
using System;

namespace WeldeVel.StaticAnalysis.Core.Telemetry.DataTypes
{
    public class TelemetryScanData : global::Telemetry.TelemetryData
    {
        public TelemetryScanData( string modelVer, SAResponse res, FileInfo record, FileReputationInfoDTO reputationInfo, string ck)
            : base(TelemetryTypes.ScanRequest)  
        {
            strField6 = getDebugInfo(res.FeatureData.OpaqueJson, res.VerdictData.Opauqe, modelVer);

            strField7 =  res.VerdictData.verdict.ToString();
            strField8 =record.Sha1;
            strField9 = res.FeatureData.ContextJson;
            // Yields an empty string until PerformanceHelper has a successful CPU sample.
            strField10 = res.PerformaceMeasure.ConvertToJson();

            intField2 = (int)record.Size;
            intField3 = (int)res.TotalScanTimeMS;
            intField4 = res.FeatureData.ExecutionTime;
            intField5 = res.VerdictData.ExecutionTime;

            metaData1 = new TelemetryReputationInfo(reputationInfo).ToJson();

        }

        public override string ToString()
        {
            string strTelemetry = String.Format("type = {0} ,Opauqe = {1} ,verdict = {2} ,sha1 = {3} ,ContextJson = {4} ,Model version = {5} ,filesize = {6} ,scan time = {7} ,Feature extraction time = {8} ,verdict time = {9} , reputation = {10}",
               type, strField6, strField7, strField8, strField9, strField10, intField2, intField3, intField4, intField5, metaData1);

            return strTelemetry;
        }

        private string getDebugInfo(string featureOpauqeJson, string verdictOpauqeJson, string modelVerJson)
        {
            // Values are inserted unquoted, so each must already be JSON, and doubled braces
            // produce literal ones; e.g. "{}", "{}", "{}" gives
            // {"FeatureOpauqe":{},"VerdictOpauqe":{},"ModelVersion":{}}.
            string res = string.Format("{{\"FeatureOpauqe\":{0},\"VerdictOpauqe\":{1},\"ModelVersion\":{2}}}",
                featureOpauqeJson, verdictOpauqeJson, modelVerJson);

            return res;
        }
    }
}
