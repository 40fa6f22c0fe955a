/*
 * Holds three version strings, for feature extraction, prediction and the model, and turns them
 * into JSON. Engine.GetModelVersion gets an instance from the model integrator and returns the
 * text that ToJson produces.
 */
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;

namespace WeldeVel.StaticAnalysis.Const
{
    public class ModelVersion
    {
        private String _FeatureExtraction;

        public String FeatureExtraction
        {
            get { return _FeatureExtraction; }
            set { _FeatureExtraction = value; }
        }

        private String _Predict;

        public String Predict
        {
            get { return _Predict; }
            set { _Predict = value; }
        }

        private String _Model;

        public String Model
        {
            get { return _Model; }
            set { _Model = value; }
        }

        public ModelVersion(String feature, String predict, String model)
        {
            FeatureExtraction = feature;
            Predict = predict;
            Model = model;
        }

        public String ToJson()
        {
            String outString = "";

            // If serialization fails, the failure is only logged and the empty string set above is
            // returned, so callers get "" rather than an exception.
            if (!JsonHelper.TrySerialize(this, ref outString, true))
            {
                CallbackLogManager.Instance.WriteLog(typeof(ModelVersion), EPNetUtils.Core.LogLevel.Error, "Failed to serialize object");
            }

            return outString;
        }
    }
}
