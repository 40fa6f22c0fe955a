/*
 * Builds a file's context JSON as one object with a key for each registered extractor, each key
 * mapped to that extractor's own JSON. Engine calls GetContext only after feature extraction
 * succeeds and reads the outcome from errorCode.
 */
using WeldeVel.StaticAnalysis.Const;
using WeldeVel.StaticAnalysis.Core.ContextExtraction.ExtractionTypes;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction
{
    public class ContextExtractor : IContextExtractor
    {
        private readonly System.Type _source = typeof(ContextExtractor);
        private List<IExtraction> _extractors = new List<IExtraction>();
   
   
        public ContextExtractor()
        {
            // this is the order json will decler elements.
            
            _extractors.Add(new BasicFileData());

        }

        public void GetContext(FileInfo file, ref String outputjson, ref int errorCode)
        {
            try
            {
                StringBuilder contextJson = new StringBuilder();

                contextJson.Append("{");
                // The separator starts as a space and becomes a comma after the first entry, so
                // two extractors A and B give { "A":{...},"B":{...}}.
                char c = ' ';

                foreach (var extractor in _extractors)
                {
                    // Each extractor's text is inserted as it is, without escaping, so it must
                    // already be valid JSON.
                    var currJson = extractor.GetExtractionJson(file);
                       contextJson.AppendFormat("{0}\"{1}\":{2}" , c ,extractor.GetTypeName() ,currJson);
                        c = ',';

                    }
             
                contextJson.Append("}");
                outputjson = contextJson.ToString();
              
                errorCode = Constants.MODEL_ERROR_CODE_SUCCESS;
            }
            catch(Exception e)
            {
                // On any exception, outputjson keeps whatever the caller passed in and only
                // errorCode reports the failure.
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, "Error in GetContext - {0}", e.Message);
                
                errorCode = Constants.MODEL_ERROR_CODE_FAILED;
            }
            finally
            {

            }

        }

        /// <summary>
        /// Has no effect; Engine still calls it on every policy change it receives.
        /// </summary>
        public void OnPolicyChanged(SAPolicy policy)
        {         
            try
            {
          
            }
            finally
            {

            }

        }


    }
}
