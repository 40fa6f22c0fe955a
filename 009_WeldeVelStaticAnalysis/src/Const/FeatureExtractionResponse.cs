namespace WeldeVel.StaticAnalysis.Const
{
    /// <summary>
    /// Output of the feature stage. A failed or timed-out scan leaves the JSON fields null and
    /// ExecutionTime at -1.
    /// </summary>
    public class FeatureExtractionResponse
    {
        /// <summary>
        /// MODEL_ERROR_CODE_SUCCESS or MODEL_ERROR_CODE_FAILED 
        /// </summary>
        private int _errorCode;
        /// <summary>
        /// JSON will hold the featurs of the current file
        /// </summary>
        private string _featureJson;
        /// <summary>
        /// JSON will hold the context of the current file
        /// </summary>
        private string _contextJson;
        /// <summary>
        /// Indicate the time took to extract features in Micro Seconds
        /// </summary>
        private int _executionTime;

        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string FeatureJson
        {
            get { return _featureJson; }
            set { _featureJson = value; }
        }

        public string ContextJson
        {
            get { return _contextJson; }
            set { _contextJson = value; }
        }

        public int ExecutionTime
        {
            get { return _executionTime; }
            set { _executionTime = value; }
        }

        /// <summary>
        /// Engine.extractFetures defaults this to "{}" before asking the model for features.
        /// </summary>
        private string _opaqueJson;

        public string OpaqueJson
        {
            get { return _opaqueJson; }
            set { _opaqueJson = value; }
        }
    }
}
