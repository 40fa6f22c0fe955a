/*
 * Builds a ModelError telemetry record for a failed feature extraction, copying file path, SHA-1,
 * size, model version, the feature stage's error code and timing, and reputation JSON into the
 * generic TelemetryData fields; ToString renders them for the debug log.
 */
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper;
using FR.Entities.DTOs;
using System;


namespace WeldeVel.StaticAnalysis.Core.Telemetry.DataTypes
{
    public class TelemetryFeatureErrorData : global::Telemetry.TelemetryData
    {

        public TelemetryFeatureErrorData( string modelVer, SAResponse res, FileInfo record, FileReputationInfoDTO reputationInfo, string ck)
            : base(TelemetryTypes.ModelError)
        {

            strField6 = record.Path;
            // This label is what tells the record apart from TelemetryPredictErrorData, which uses
            // the same ModelError type.
            strField7 = "Feature Extraction";
            strField8 = record.Sha1;
            strField9 = modelVer;
            intField2 = res.FeatureData.ErrorCode;
            intField3 = (int)record.Size;
            intField4 = res.FeatureData.ExecutionTime;

            metaData1 = new TelemetryReputationInfo(reputationInfo).ToJson();
        }

      

        public override string ToString()
        {
            string strTelemetry = String.Format("type = {0} ,File Path = {1} ,Error Source = {2} ,sha1 = {3} ,Model version = {4} ,Error Code = {5} ,filesize = {6} ,Execution time = {7}, is Malicous by reputation = {8}",
             type, strField6, strField7, strField8, strField9, intField2, intField3, intField4, metaData1);

            return strTelemetry;
        }
    }
}
