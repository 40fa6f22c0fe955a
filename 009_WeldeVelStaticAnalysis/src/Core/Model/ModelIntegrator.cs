/*
 * Wraps a native model library. Start extracts the model file into a per-instance temp folder,
 * from a plain zip or an encrypted .enc zip beside the assembly, then passes its path to
 * blender_light_init and deletes the folder. The handle stored in _blender gates ExtractFeatures
 * and GetVerdict, which throw while it is IntPtr.Zero, so Start must run first; Stop frees it.
 * ExtractFeatures turns a file into feature JSON plus an opaque string, and GetVerdict feeds such
 * JSON to the native predictor. Each native buffer is copied into a managed string before it is
 * released through its matching free call.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using WeldeVel.StaticAnalysis.Helper;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using System.IO.Compression;
using WeldeVel.StaticAnalysis.Const;
using EPNetUtils.Helper.Log;

namespace WeldeVel.StaticAnalysis.Core.Model
{
    using File = System.IO.File;

    public class ModelIntegrator : IModel
    {
        #region private members



        private string _configPathZip;
        /// <summary>
        /// Temp folder named by a new GUID under %TEMP%, so separate instances do not share
        /// extracted files; deleteConfigFile removes it with everything inside.
        /// </summary>
        private string _configTempPath;
        private string _configTempZip;
        private string _configPath;
        private readonly string encryptExt = "enc";
        /// <summary>
        /// Name the archive must contain at its root; unzipFile checks for exactly this file after
        /// extraction.
        /// </summary>
        private readonly string modelFile = "blender_light_model.out";
        private readonly string modelzip = "blender_light_model.zip";
        private Type _source = typeof(ModelIntegrator);

        //model 
        private IntPtr _blender = IntPtr.Zero;

        #endregion

        /// <summary>
        /// Only builds paths; nothing touches the disk until Start.
        /// </summary>
        public ModelIntegrator()
        {
            _configPathZip = Path.Combine(AssemblyHelper.GetCallingAssemblyDirectoryPath(), NativeMethdods.ModelFilesDirName, modelzip);
            _configTempPath = Path.Combine(Environment.ExpandEnvironmentVariables("%TEMP%"), Guid.NewGuid().ToString());
            _configTempZip = Path.Combine(_configTempPath, modelzip);
            _configPath = Path.Combine(_configTempPath, modelFile);
        }

        /// <summary>
        /// init the blender static 
        /// </summary>
        public bool Start()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "ModelIntegrator start - Init blender light");

            int result = Constants.MODEL_ERROR_CODE_FAILED;

            // If no model file can be produced, init is not called and _blender keeps its previous
            // value.
            if (!getConfigFile())
                return false;

            // The native init reads the model through _configPath and reports status through
            // result; the handle is stored even when result is not success, and the extracted file
            // is deleted right after the call.
            _blender = NativeMethdods.blender_light_init(_configPath, ref result);
            deleteConfigFile();
            return result == Constants.MODEL_ERROR_CODE_SUCCESS;
        }

        /// <summary>
        /// stop the blender 
        /// </summary>
        public void Stop()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "ModelIntegrator stop - free blender light");
            if (_blender != IntPtr.Zero)
                NativeMethdods.blender_light_free(_blender);
        }


        public void ExtractFeatures(string filePath, ref string output, ref int ModelErrorCode, ref string opaueStr)
        {

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "ModelIntegrator ExtractFeatures - get_features for file -{0}", filePath);

            // The check uses the blender handle even though static_report_generate does not take
            // it, so feature extraction also requires Start.
            if (_blender == IntPtr.Zero)
                throw new Exception("Blender light instance is not initialize , calling to start method is required");



            int result = Constants.MODEL_ERROR_CODE_FAILED;
            IntPtr jsonResult = IntPtr.Zero;
            IntPtr opaque = IntPtr.Zero;
            uint opauqeLen = 0;

            // The native call fills jsonResult and opaque with buffers it owns, plus the opaque
            // byte length; its return value is the status.
            result = NativeMethdods.static_report_generate(ref jsonResult, filePath, ref opaque, ref opauqeLen);

            // output is written only on success with a non-null buffer; otherwise the caller's
            // value is left as it was.
            if (result == Constants.MODEL_ERROR_CODE_SUCCESS && jsonResult != IntPtr.Zero)
                output = Marshal.PtrToStringAnsi(jsonResult);

            // The JSON buffer is released whenever one was returned, even on a failed status.
            if (jsonResult != IntPtr.Zero)
            {
                NativeMethdods.static_report_free(jsonResult);
            }

            if (opaque != IntPtr.Zero)
            {
              // The explicit length copies exactly opauqeLen bytes instead of stopping at a
              // terminator, and the same length goes back to the free call.
              opaueStr = Marshal.PtrToStringAnsi(opaque, (int)opauqeLen);
              NativeMethdods.static_report_free_opaque(opaque, opauqeLen);
            }

           

            // ModelErrorCode always carries the native status, so callers must detect failure from
            // it, not from output.
            ModelErrorCode = result;
        }


        /// <summary>
        /// get verdict for the malicious detection 
        /// </summary>
        public ModelVerdictResponse GetVerdict(string featureExtractionJson)
        {


            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "ModelIntegrator GetVerdict");
            if (_blender == IntPtr.Zero)
                throw new Exception("Blender light instance is not initialize , calling to start method is required");
            ModelVerdictResponse finalResult = new ModelVerdictResponse();

            int resultCode = Constants.MODEL_ERROR_CODE_FAILED;

            // The string's character count is passed as the length; a null featureExtractionJson
            // throws here.
            uint lenJson = (uint)featureExtractionJson.Length;

            // verdict parameters
            uint lenOpaque = 0;
            IntPtr opaque = IntPtr.Zero;

            // Two codes come back: the return value becomes ErrorCode, while resultCode, written
            // through ref, holds the verdict value.
            finalResult.ErrorCode = NativeMethdods.blender_light_predict(_blender, featureExtractionJson, lenJson, ref resultCode, ref opaque, ref lenOpaque);
            finalResult.verdict = parseVerdictCode(resultCode);
            // Defaults to an empty JSON object so the verdict opaque stays valid JSON when
            // TelemetryScanData inserts it unquoted into strField6.
            string opaque_str = "{}";
            if (opaque != IntPtr.Zero)
            {
                opaque_str = Marshal.PtrToStringAnsi(opaque, (int)lenOpaque);
                NativeMethdods.blender_light_predict_free_opaque(opaque, lenOpaque);
            }
            finalResult.Opauqe = opaque_str;
            return finalResult;
        }

        public ModelVersion GetModelVersion()
        {
            string modelLightVersion = "";
            // Both library version strings default to empty when the native pointer is null.
            IntPtr pModelLight = NativeMethdods.blender_light_version();     // light model version
            if (pModelLight != IntPtr.Zero)
                modelLightVersion = Marshal.PtrToStringAnsi(pModelLight);


            string modelFetureExtractionVersion = "";
            IntPtr pModelFetureExtraction = NativeMethdods.static_report_get_version();
            if (pModelFetureExtraction != IntPtr.Zero)
                modelFetureExtractionVersion = Marshal.PtrToStringAnsi(pModelFetureExtraction);

            UInt32 bufLen = 256;
            StringBuilder sb = new StringBuilder((int)bufLen);
            // The native side writes the model version into the 256-character StringBuilder, whose
            // capacity is passed as bufLen; this call uses _blender, so it expects Start to have
            // run.
            NativeMethdods.blender_light_model_version(_blender, sb, bufLen);
            string json_version = sb.ToString();

            ModelVersion res = new ModelVersion(modelFetureExtractionVersion, modelLightVersion, json_version);

            return res;
        }

        #region private function

        /// <summary>
        /// parse the model verdict 
        /// </summary>
        private VerdictConfidence parseVerdictCode(int code)
        {
            // Only codes matching a declared VerdictConfidence member are cast; any other integer
            // maps to Error, not to an unnamed enum value.
            if (Enum.IsDefined(typeof(VerdictConfidence), code))
                return (VerdictConfidence)code;

            return VerdictConfidence.Error;
        }

        #region ModelFile

        private void deleteConfigFile()
        {
            if (Directory.Exists(_configTempPath))
            {
                try
                {
                    // Recursive delete removes the extracted model file and any leftover zip; a
                    // failure is only logged, so Start's result depends on init alone.
                    Directory.Delete(_configTempPath, true);
                }
                catch (Exception ex)
                {

                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, "Failed to delete {0} - {1}", _configPath, ex.Message);
                }
            }
        }

        private bool getConfigFile()
        {
            if (File.Exists(_configPath))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "{0} already exists , no need to unzip ", _configPath);
                return true;
            }



            // The plain zip takes precedence over the .enc file; this branch is outside the try,
            // so copy or extract exceptions propagate out of Start.
            if (File.Exists(_configPathZip))
            {
                // A copy of the plain zip is extracted in the temp folder, as the .enc one is, so
                // unzipFile deletes the copy and the shipped zip stays beside the assembly.
                if (!Directory.Exists(_configTempPath))
                    Directory.CreateDirectory(_configTempPath);
                File.Copy(_configPathZip, _configTempZip, true);
                return unzipFile(_configTempZip);
            }

            // The encrypted variant is the zip path with ".enc" appended, e.g.
            // ...\blender_light_model.zip.enc.
            string encFile = _configPathZip + "." + encryptExt;
            if (!File.Exists(encFile))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, "Failed to init blender light - {0} not exists", encFile);
                return false;
            }

            CallbackLogManager.Instance.WriteLog(_source, LogLevel.DEBUG, "Deobfuscate {0}", encFile);
            try
            {
                if (!Directory.Exists(_configTempPath))
                    Directory.CreateDirectory(_configTempPath);

                string zipFile = Path.Combine(_configTempPath, modelzip);

                // Decrypts the whole .enc file back into zip bytes; a malformed file throws, and
                // the catch below turns that into false.
                byte[] DeobfuscatedBuffer = Obfuscator.DeObfuscate(encFile);

                File.WriteAllBytes(zipFile, DeobfuscatedBuffer);

                return unzipFile(zipFile);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, "Error in extract {0} - {1}", _configPathZip, ex.Message);
            }
            return false;
        }

        private bool unzipFile(string zipFile)
        {
            if( ! Directory.Exists(_configTempPath))
                Directory.CreateDirectory(_configTempPath);

            // This overload throws if an entry's target file already exists, so extraction depends
            // on the temp folder not already holding those files.
            ZipFile.ExtractToDirectory(zipFile, _configTempPath);

            // The zip copy is removed right after extraction; the extracted entries remain until
            // deleteConfigFile.
            File.Delete(zipFile);

            // Only _configTempPath\blender_light_model.out is checked, so the model file must sit
            // at the archive root.
            if (! File.Exists(_configPath))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.ERROR, "Failed to init blender light - {0} not exists in zip", _configPath);
                return false;
            }

            return true;
        }

        #endregion
    }
    #endregion
}
