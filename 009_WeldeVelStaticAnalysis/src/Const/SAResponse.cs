/*
 * Bundles one scan's feature-extraction response, model verdict response, total scan time and a
 * performance helper into a single result. The constructor creates both inner responses, so
 * Engine.Calculate can write their fields at once without null checks; PerformaceMeasure stays
 * null here.
 */
using WeldeVel.StaticAnalysis.Helper;

namespace WeldeVel.StaticAnalysis.Const
{
    public class SAResponse
    {

        private FeatureExtractionResponse _featureData;

        public FeatureExtractionResponse FeatureData
        {
            get { return _featureData; }
            set { _featureData = value; }
        }

        private ModelVerdictResponse _verdictData;

        public ModelVerdictResponse VerdictData
        {
            get { return _verdictData; }
            set { _verdictData = value; }
        }

        /// <summary>
        /// Engine.Calculate fills this from its timer, or with the timeout budget when either stage
        /// times out.
        /// </summary>
        private float _totalScanTimeMS;

        public float TotalScanTimeMS
        {
            get { return _totalScanTimeMS; }
            set { _totalScanTimeMS = value; }
        }


        private PerformanceHelper _performaceMeasure;

        public PerformanceHelper PerformaceMeasure
        {
            get { return _performaceMeasure; }
            set { _performaceMeasure = value; }
        }

        public SAResponse()
        {
            FeatureData = new FeatureExtractionResponse();
            VerdictData = new ModelVerdictResponse();
        }
    }
}
