/*
 * Wraps a native random forest library, called through P/Invoke, behind an IDisposable handle. The
 * constructor extracts the embedded library to disk, checks for the model config file and calls
 * forest_init, and it throws if any step fails, so a constructed instance holds a live native
 * handle. PredictProbability checks that the feature array matches samples times features, then
 * fills a new class-probability array through predict_proba. Dispose, or the finalizer, frees the
 * handle once and marks the instance uninitialized.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NGAV.Logging;
using NGAV.EmbeddedResources;
using NGAV.Const;
using NGAV.Core.Reporting;

namespace NGAV.ML
{
    public class MLRandomForest : IDisposable
    {
        // Random Forest as a c++ dll
        [DllImport(Constants.RandomForestDllName, EntryPoint = "forest_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr forest_init([MarshalAs(UnmanagedType.LPWStr)] string configPath, ref int errCode);
        [DllImport(Constants.RandomForestDllName, EntryPoint = "predict_proba", CallingConvention = CallingConvention.Cdecl)]
        public static extern int predict_proba(IntPtr random_forest, double[] predictResults, double[] features, UIntPtr numberSamples, UIntPtr numberFeatures);
        [DllImport(Constants.RandomForestDllName, EntryPoint = "forest_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern void forest_free(IntPtr forest);

        private static readonly Type _source = typeof(MLRandomForest);

        private bool _init;
        /// <summary>
        /// Opaque native handle returned by forest_init; zero when no handle is held.
        /// </summary>
        IntPtr _forestPtr;

        public MLRandomForest()
        {
            _init = false;
            _forestPtr = IntPtr.Zero;
            ForestInit();
        }
        ~MLRandomForest() { Dispose(false); }

        /**
            Get a pointer to an array for results,
            Pass FeaturesVector and NumberOfFeaturesVectors for the prediction
            N_SAMPLES -> m_rows, N_FEATURES -> m_colmns
         */
        public void PredictProbability(ref double[] predictResults, double[] features, ulong numberSamples, ulong numberFeatures, int numberClasses)
        {
            if (!_init)
            {
                ReporteringTelemetry.ReportException(_source, new InvalidOperationException(), TelemetryStability.Exception, $"MLRandomForest is not initialized");
                return;
            }

            // Features are passed as one flat array of samples times features values. For example,
            // 1 sample with 5 features must come with exactly 5 doubles, or the call throws before
            // it reaches native code.
            ulong multArr = numberSamples * numberFeatures;
            ulong arrLength = (ulong) features.Count();
            if (multArr != arrLength)
            {
                throw new InvalidDataException($"RandomFores predict_proba sanity check error, samplesMultiplyByfeatures: {multArr} != features: {arrLength}");
            }

            // The caller's array is replaced by a new one sized to numberClasses, which the native
            // call fills, so the length the caller allocated does not matter.
            predictResults = new double[numberClasses];

            UIntPtr sampleCount = new UIntPtr(numberSamples);
            UIntPtr featureCount = new UIntPtr(numberFeatures);

            // A nonzero status throws, and the caller gets no verdict from a partial result.
            int status = predict_proba(_forestPtr, predictResults, features, sampleCount, featureCount);

            if (status != 0)
            {
                throw new InvalidDataException($"RandomForest core predict_proba API error, return Code: {status}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!_init)
                {
                    return;
                }
                // Clearing the flag first makes later Dispose calls, including the finalizer's,
                // return early.
                _init = false;
                Logger.Instance.Log(LogLevel.Info, _source, "MLrandomForest API deinitialized");

                if (_forestPtr != IntPtr.Zero)
                {
                    forest_free(_forestPtr);
                    _forestPtr = IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                string message = $"Exception happen during Dispose, disposing value: {disposing.ToString()}";
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, message);
            }
        }

        private void ForestInit()
        {
            try
            {
                // Extraction must come before forest_init because the platform loads the library
                // named in DllImport on its first call.
                ResourceExtractor.ExtractResourceToFile("NGAV.EmbeddedResources.forest.dll", Constants.RandomForestDllName);

                string path = Path.Combine(Constants.CurrentDirectory, Constants.RandomForesConfigPath);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException($"RandomForest init API error, File: {path} not exist");
                }

                int status = 0;
                _forestPtr = forest_init(path, ref status);

                if (status != 0)
                {
                    throw new InvalidDataException($"RandomForest core init API error, return Code: {status}");
                }
                _init = true;
                Logger.Instance.Log(LogLevel.Info, _source, "MLrandomForest API initialized");
            }
            catch (Exception e)
            {
                // Wrapping the failure makes the constructor throw, so no instance exists without
                // a successful init.
                throw new Exception("Failed to initialize MLrandomForest API exception", e);
            }

        }

    }
}
