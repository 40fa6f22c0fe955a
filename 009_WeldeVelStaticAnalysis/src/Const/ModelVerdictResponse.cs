/*
 * Carries the model stage's result for one file: an error code, an execution time, an opaque
 * string and a verdict. Engine.Calculate presets this object with time -1, verdict Error and
 * opaque "{}" before any model call, and replaces it with the model's own response when the model
 * finishes in time.
 */
namespace WeldeVel.StaticAnalysis.Const
{
    public class ModelVerdictResponse
    {
        /// <summary>
        /// MODEL_ERROR_CODE_SUCCESS or MODEL_ERROR_CODE_FAILED 
        /// </summary>
        private int _errorCode;
        /// <summary>
        /// Indicate the time took to extract features in Micro Seconds
        /// </summary>
        private int _executionTime;
        private string _opauqe;
        private VerdictConfidence _verdict;

        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public int ExecutionTime
        {
            get { return _executionTime; }
            set { _executionTime = value; }
        }

        public string Opauqe
        {
            get { return _opauqe; }
            set { _opauqe = value; }
        }

        public VerdictConfidence verdict
        {
            get { return _verdict; }
            set { _verdict = value; }
        }
    }
}
