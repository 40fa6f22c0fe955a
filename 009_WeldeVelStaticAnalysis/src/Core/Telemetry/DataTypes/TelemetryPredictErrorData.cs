/*
 * Defines the ModelError record for a failed predict step, which mirrors the feature-error record
 * but takes its code and timing from VerdictData. It also defines TelemetryReputationInfo, which
 * reduces an optional file reputation to the JSON that all three scan telemetry records store in
 * metaData1.
 */
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper;
using FR.Entities.DTOs;
using System;
using System.Runtime.Serialization;

namespace WeldeVel.StaticAnalysis.Core.Telemetry.DataTypes
{
    public class TelemetryPredictErrorData : global::Telemetry.TelemetryData
    {
        public TelemetryPredictErrorData( string modelVer, SAResponse res, FileInfo record, FileReputationInfoDTO reputationInfo, string ck)
            : base(TelemetryTypes.ModelError)
        {

            strField6 = record.Path;
            // Same ModelError type as the feature-extraction record; this label identifies the
            // failing stage.
            strField7 = "Predict";
            strField8 = record.Sha1;
            strField9 = modelVer;
            intField2 = res.VerdictData.ErrorCode;
            intField3 = (int)record.Size;
            intField4 = res.VerdictData.ExecutionTime;

            metaData1 = new TelemetryReputationInfo(reputationInfo).ToJson();
           

        }

        public override string ToString()
        {
          
            string strTelemetry = String.Format("type = {0} ,File Path = {1} ,Error Source = {2} ,sha1 = {3} ,Model version = {4} ,Error Code = {5} ,filesize = {6} ,Execution time = {7}, reputation = {8}",
                    type, strField6, strField7, strField8, strField9, intField2, intField3, intField4, metaData1);

            return strTelemetry;
        }
    }

    public class TelemetryReputationInfo
    {
        static readonly string NA = "N/A";

        #region Properties

        [DataMember]
        public string Classification { get; set; }

        [DataMember]
        public string Confidence { get; set; }

        [DataMember]
        public double Risk { get; set; }

        #endregion



        #region CTor

        public TelemetryReputationInfo()
        {
            Classification = NA;
            Confidence = NA;
            Risk = 0.0;
        }

        public TelemetryReputationInfo( FileReputationInfoDTO reputationInfo)
        {
            // A missing reputation gives the same "N/A", "N/A", 0.0 values as the parameterless
            // constructor, so the serialized object still has all three properties.
            if (reputationInfo != null)
            {
                // Classification and Confidence are kept as their ToString text, not as their
                // original types.
                Classification = reputationInfo.Classification.ToString();
                Confidence = reputationInfo.Confidence.ToString();
                Risk = reputationInfo.Risk;
            }
            else
            {
                Classification = NA;
                Confidence = NA;
                Risk = 0.0;
            }
        }
        #endregion

        #region public methods

        public string ToJson()
        {
            string json = "";
            // The success flag of TrySerialize is ignored; the caller gets whatever string the out
            // parameter holds.
            JsonHelper.TrySerialize(this, out json);
            return json;
        }
        #endregion
    }
}
