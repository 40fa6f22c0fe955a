using NGAV.Core.Configuration;
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.Reporting;
using NGAV.Engine.DataAggregation.Process;
using NGAV.Const;
using NGAV.EmbeddedResources;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.ML.Parser;
using EPNetUtils.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace NGAV.ML
{
    /// <summary>
    /// Singleton table with one row per root process, keyed by PidCreationTime, and one double
    /// column per ML feature. All mutations happen under _guard.
    /// </summary>
    public class MLMatrix
    {
        private static Type _source = typeof(MLMatrix);
        private static readonly MLMatrix _instance = new MLMatrix();
        private readonly object _guard = new object();
        private Dictionary<string, MLSignature> _mlSignatures = new Dictionary<string, MLSignature>();
        private HashSet<string> _features = new HashSet<string>();
        private bool _started = false;
        private MLRandomForest _randomForest;

        public static MLMatrix Instance { get { return _instance; } }
        public DataTableMatrix<string> Matrix { get; private set; }
        public HashSet<string> MLMatrixRootableWinProcs { get; private set; }
        private MLMatrix()
        {
            MLMatrixRootableWinProcs = new HashSet<string>();
            Matrix = new DataTableMatrix<string>(Constants.MLMatrixName);
        }

        public void Start()
        {
            // _started is set only at the end of a successful InitMLMatrix, so a failed start can
            // be retried by calling Start again.
            if (_started)
            {
                Logger.Instance.Log(LogLevel.Warn, _source, "ML already started");
                return;
            }

            try
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Starting ML");
                InitMLMatrix();
            }
            catch (Exception e)
            {
                string message = "Exception happend during initialization of ML matrix";
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, message);
            }
        }

        public void Stop()
        {
            if (!_started)
            {
                Logger.Instance.Log(LogLevel.Warn, _source, "ML already stopped");
                return;
            }
            // Cleared before taking the lock, so new HandleProcess and ValidateByMLMatrix calls
            // bail out while the teardown waits.
            _started = false;
            lock (_guard)
            {
                try
                {
                    Matrix.Clear();
                    MLMatrixRootableWinProcs.Clear();
                    _mlSignatures.Clear();
                    _features.Clear();
                    _randomForest.Dispose();
                }
                catch (Exception e)
                {
                    ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception,
                        "Failed to stop ML matrix");
                }

                Logger.Instance.Log(LogLevel.Info, _source, "ML stopped");
            }
        }

        /**
            The method handles both new processes addition and updating existing ones with new ML features.
            There are few checkings before the new process \ updated process is getting in:
            1. Make sure is not a new \ update to an orphan, if yes, no handling the process.
            2. Handle the process's children, adding\updating existing roots in the matrix
            3. Handle the process itself, dont handle windows processesm, since they can't be root. Finally, add\update
               the process if it's a root
         */
        public void HandleProcess(TreeNode<ProcessExecutionTree> tree)
        {
            try
            {
                if (!_started) { 
                    return;
                }
                lock (_guard)
                {
                    // Only trees whose top-level ancestor below the execution-tree root is a
                    // Windows process are considered; others are ignored entirely.
                    if (Orphan(tree)) { return; }
                    // Children go before the current process so that roots discovered beneath a
                    // Windows parent exist before the current node looks upward for its root.
                    HandleChildren(tree);
                    HandleCurrentProcess(tree);
                }
            }
            catch (Exception e)
            {
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception,
                    string.Format("Exception happend while trying to add or update a process to ML matrix: " +
                    "{0}, Path: {1}", tree.Value.PidCreationTime, tree.Value.Path));
            }
        }

        /**
            Receives a ruleId and a process, process is used for finding the root for which the indicators exist
            After root is found, validate all the indicators from the MLMatrix indicator list verus the signature
            indicators list and get an MLResult.
            MLResult can be the actual verdict and score, or unknown and 0.
         */
        public MLResult ValidateByMLMatrix(TreeNode<ProcessExecutionTree> tree, string ruleId)
        {
            var result = new MLResult();

            // Every early exit returns Unknown with score 0, which callers must treat as no ML
            // opinion.
            if (!_started) { return result; }
            if (!Policy.Instance.MachineLearningValidation)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Skipping ML validation for rule Name: {0}, due to policy", ruleId);
                return result;
            }
            lock (_guard)
            {
                try
                {
                    MLSignature signature;
                    if (!_mlSignatures.TryGetValue(ruleId, out signature))
                    {
                        return new MLResult();
                    }

                    DataRow root;
                    if (!TryGetRootFromMatrix(tree, out root))
                    {
                        return new MLResult();
                    }

                    PrintMLMatrix();

                    double[] probabilities = new double[Constants.NumOfClasses];
                    List<double> featuresList = new List<double>();

                    // The feature order comes from the signature and must match the order the
                    // forest model was trained with; each value is 0 or the set value from the
                    // matrix row.
                    foreach (string feature in signature.Features)
                    {
                        featuresList.Add( (double) root[feature] );
                    }

                    // One sample, so features.Count must equal 1 × the number of features, or
                    // PredictProbability throws.
                    _randomForest.PredictProbability(ref probabilities, featuresList.ToArray() ,Constants.NumOfSamples, (ulong)featuresList.Count, Constants.NumOfClasses);

                    // Index 1 is taken as the positive-class probability. An exception from
                    // GetVerdict, for example at score 0, is caught below and the partly filled
                    // result is returned.
                    result.Score = probabilities[1];
                    result.Verdict = signature.GetVerdict(result.Score);
                    Logger.Instance.Log(LogLevel.Info, _source, result.ToString());
                }
                catch (Exception e)
                {
                    ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, e.Message);
                }

                return result;
            }
        }

        /**
            Checks if feature exist in the features set
         */
        public bool MLFeature(string feature)
        {
            lock (_guard)
            {
                return _features.Contains(feature);
            }
        }

        /**
           Removes row from matrix indicating a root process is no longer relevant
        */ 
        public void RemoveRootFromMLMatrix(ProcessExecutionTree rootToRemove)
        {
            lock (_guard)
            {
                Matrix.RemoveRowFromMatrix(rootToRemove.PidCreationTime);
            }
        }

        /**
            Prints MLRootsMatrix by rows
         */
        public void PrintMLMatrix()
        {
            Logger.Instance.Log(LogLevel.Trace, _source, Matrix?.ToString());
        }

         /**
            1. Initialize the matrix columns.
            2. Parse the machine learning configuration file, extract the signatures, and insert each one
            into a map of signatures.
            3. Insert all the features to a global set of features.
            4. Each feature is added as a column, and that column has as default value equals to '0'
            5. A wrapper of Forrest API is created
         */
        private void InitMLMatrix()
        {
            // The forest is created first; its constructor throws if the native model cannot load,
            // and Start catches that, leaving _started false.
            _randomForest = new MLRandomForest();
            // Define relevant columns in MLMatrix
            if (!Matrix.Columns.Contains(Constants.MLRootsMatrixColumnName))
            {
                DataColumn processNameColumn = new DataColumn();
                processNameColumn.ColumnName = Constants.MLRootsMatrixColumnName;

                Matrix.Columns.Add(processNameColumn);
                Matrix.SetColumnAsPrimaryKey(processNameColumn);
            }

            MLConfig desirializedFile = DeserializeConfigFile();

            if (desirializedFile == null)
            {
                ReporteringTelemetry.ReportException(_source, new NullReferenceException(), TelemetryStability.Exception, "ML matrix config file desirialization failed.");
                return;
            }

            // Replaces the set created in the constructor with the one from the config.
            MLMatrixRootableWinProcs = desirializedFile.RootableWindowsProcesses;

            foreach(Signature signature in desirializedFile.SignaturesList)
            {
                MLSignature mlSignature = new MLSignature();
                mlSignature.Name = signature.Category;
                mlSignature.SignatureThreshold = signature.Threshold;

                foreach(string feature in signature.Features)
                {
                    mlSignature.Features.Add(feature);
                    _features.Add(feature);

                    // Signatures may share features, so each column is added once. Missing columns
                    // default to FeaturesDefaultValue for new rows.
                    if (!Matrix.Columns.Contains(feature))
                    {
                        DataColumn featureColumn = new DataColumn(feature, typeof(double));
                        featureColumn.DefaultValue = Constants.FeaturesDefaultValue;

                        Matrix.Columns.Add(featureColumn);
                    }
                }

                // A duplicate category throws here and aborts the start, leaving _started false.
                _mlSignatures.Add(mlSignature.Name, mlSignature);
            }
            _started = true;
            Logger.Instance.Log(LogLevel.Info, _source, "ML matrix started successfuly");
        }

        private MLConfig DeserializeConfigFile()
        {
            MLConfig mlConfig = XMLHelper.XMLDeserializeObject<MLConfig>(File.ReadAllText(Constants.SignaturesConfigurationPath));
            // Feature names are lowercased so they match column names regardless of config casing.
            mlConfig.SetFeaturesToLower();

            return mlConfig;
        }

        /// <summary>
        /// A process is a root when its ancestor check on WindowsProcess holds, meaning it is
        /// launched from the Windows process chain.
        /// </summary>
        private bool CheckIfRoot(TreeNode<ProcessExecutionTree> process)
        {
            return process.TraverseAncestorsAndCheck(proc => proc.WindowsProcess);
        }

        private bool TryGetRootFromMatrix(TreeNode<ProcessExecutionTree> process, out DataRow rootRow)
        {
            TreeNode<ProcessExecutionTree> current = process;
            rootRow = null;
            // Walks upward until the synthetic execution-tree root and returns the nearest
            // ancestor, or the node itself, that already has a row.
            while (current != null && current.Value.Pid != Constants.ExecutionTreeRootPid)
            {
                if (Matrix.TryFindRowByKey(current.Value.PidCreationTime, out rootRow))
                {
                    return true;
                }
                current = current.Parent;
            }
            return false;
        }

        private bool TryAddOrUpdateRoot(TreeNode<ProcessExecutionTree> tree)
        {
            DataRow newRow;
            // Found a row that is root
            if (TryGetRootFromMatrix(tree, out newRow))
            {
                // Descendant indicators are pulled into this node before its features are written,
                // so the row reflects the whole subtree.
                ExtractFeaturesFromChildren(tree);
                Matrix.UpdateValuesInRow(newRow, tree.Value.MLFeaturesMatches.Select(feature => feature.Id), Constants.FeatureSetValue);

                PrintMLMatrix();
                return true;
            }

            // Add new row if the process is root
            if (CheckIfRoot(tree))
            {
                newRow = Matrix.AddNewRowToMatrix(tree.Value.PidCreationTime);
                ExtractFeaturesFromChildren(tree);
                Matrix.UpdateValuesInRow(newRow, tree.Value.MLFeaturesMatches.Select(feature => feature.Id), Constants.FeatureSetValue);

                Logger.Instance.Log(LogLevel.Info, _source, "New root was added, PidCreationTime: {0}, Path: {1}", tree.Value.PidCreationTime, tree.Value.Path);
                PrintMLMatrix();
                return true;
            }

            return false;
        }
        
        private void HandleChildren(TreeNode<ProcessExecutionTree> parent)
        {
            if (parent.Children.Count == 0) {
                return; 
            }

            if (!parent.Value.WindowsProcess) { return; }
            
            foreach (var childTree in parent.Children)
            {
                // Takes the first non-Windows node found in each child subtree as a candidate
                // root.
                if (childTree.TryFind(proc => !proc.WindowsProcess, out TreeNode<ProcessExecutionTree> child))
                {
                    TryAddOrUpdateRoot(child);
                }
            }
        }

        private void ExtractFeaturesFromChildren(TreeNode<ProcessExecutionTree> parent)
        {
            foreach (ProcessExecutionTree child in parent.Flatten())
            {
                // Skips the node itself. Child matches are cleared after being moved so they are
                // not counted twice on a later pass.
                if (child.PidCreationTime != parent.Value.PidCreationTime)
                {
                    // Extract ml indicators from children and add them to root
                    parent.Value.AddNewMLIndicators(child.MLFeaturesMatches);
                    // Clear child if processed
                    child.MLFeaturesMatches.Clear();
                }
            }
        }

        private bool Orphan(TreeNode<ProcessExecutionTree> process)
        {
            TreeNode<ProcessExecutionTree> current = process;

            // Assumes every node has a parent chain ending at the execution-tree root; a detached
            // node would dereference a null Parent.
            while (current.Parent.Value.Pid != Constants.ExecutionTreeRootPid) 
            { 
                current = current.Parent;
            }
            return !current.Value.WindowsProcess;
        }

        /**
            HandleCurrentProcess orders the Machine Learning to find the inserted process relevant root
            and push his indicators to the root.
         */
        private void HandleCurrentProcess(TreeNode<ProcessExecutionTree> currentProcess)
        {
            if (currentProcess.Value.WindowsProcess) { return; }
            else
            {
                if (TryAddOrUpdateRoot(currentProcess))
                {
                    // Once the matches are stored in a root row they are cleared so a later update
                    // does not reapply them.
                    currentProcess.Value.MLFeaturesMatches.Clear();
                }
            }
            
        }
    }
}
