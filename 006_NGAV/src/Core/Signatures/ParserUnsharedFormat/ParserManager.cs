/*
 * Singleton that loads all signatures into Signatures.Instance, running its work only on the first
 * Compile call. Compile resolves the signature directories, extracts the default package when
 * either SenTree directory lacks metadata files, and loads SenTree rules and then YARA rules,
 * collecting the YARA indicators on the side. It then maps each indicator token to the rules that
 * use it, and only after that generates the SenTree and YARA indicators. An indicator that fails
 * is dropped together with every rule referencing it. Failures of single files or indicators are
 * reported and recorded in DataHolder without stopping the load, and Compile throws when no rule
 * or no indicator survives.
 */
using NGAV.Core.DataAggregation.Indicators;
using NGAV.Core.DataAggregation.Process;
using NGAV.Core.DataAggregation.Process.Rule;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures.Parser;
using NGAV.Helpers;
using NGAV.Logging;
using NGAV.Tool.DataResearch;
using NGAV.YARA.YARAparser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using NGAV.Const;
using EPNetUtils.Helper;
using NGAV.Tool.AutomationEnvironment;
using NGAV.Core.Exceptions;
namespace NGAV.Core.Signatures.ParserUnsharedFormat
{
    public class ParserManager
    {
        /// <summary>
        /// Filled by SetProtectionsLocation, which Compile calls before any loader reads these
        /// paths.
        /// </summary>
        private string _senTreeIndicatorsDir = string.Empty;
        private string _senTreeRuleDir = string.Empty;
        private string _yaraRuleDir = string.Empty;
        private static readonly ParserManager _instance = new ParserManager();

        /// <summary>
        /// Set at the start of Compile, before any loading, so a later call returns at once even if
        /// the first one threw partway.
        /// </summary>
        private bool _isCompiledOnes = false;
        private static Type _source = typeof(ParserManager);

        public static ParserManager Instance
        {
            get { return _instance; }
        }

        public void Compile()
        {
            if (_isCompiledOnes == true )
            {
                return;
            }
            _isCompiledOnes = true;
            SetProtectionsLocation();
            // Called before any signature file is read; YaraRules later decrypts rule files
            // through HelperCrypto.DecryptJson.
            HelperCrypto.SetMagic();
            LoadSignaturesFromZip();
            Dictionary<string, RuleMetadata> metadata = new Dictionary<string, RuleMetadata>();
            // SenTree rules load before YARA rules, and GenerateRule rejects a name that is
            // already present, so on a name clash the SenTree rule stays and the YARA file is
            // recorded as not loaded.
            SentreeRules(ref metadata);
            List<ParserBaseIndicator> allYaraIndicators = new List<ParserBaseIndicator>();
            // YARA indicators are only collected here; they are generated later, once the
            // indicator-to-rule map exists.
            YaraRules(ref allYaraIndicators, ref metadata);
            // Must follow both rule loaders and precede both indicator loaders, so
            // IndicatorKeyRuleValue covers every loaded rule before any indicator is generated or
            // any rule is removed.
            IndicatorToRuleRelation();
            SentreeIndicators();
            YaraIndicators(allYaraIndicators);
            DataHolder.Instance.AddLoadedRules(metadata);
            // Runs after indicator loading, so it prints only the rules that survived removal.
            PrintRules(metadata);
            // The rule count can drop to zero here even after rules loaded, because
            // RemoveRelatedRule deletes rules tied to rejected indicators.
            if (Signatures.Instance.Rules.Count == 0)
            {
                throw new InvalidDataException("Rule_Count_Zero");
            }

            if (Signatures.Instance.Indicators.Count == 0)
            {
                throw new InvalidDataException("Indicators_Count_Zero");
            }
        }
        /// <summary>
        /// Sets the protections location from configuration Directory.
        /// </summary>
        private void SetProtectionsLocation()
        {

            _senTreeIndicatorsDir = Path.Combine(Constants.CurrentDirectory, Constants.SenTreeIndicatorsDirectory);
            _senTreeRuleDir = Path.Combine(Constants.CurrentDirectory, Constants.SenTreeRulesDirectory);
            _yaraRuleDir = Path.Combine(Constants.CurrentDirectory, Constants.YaraDirectory);
            // The ref parameters let the automation environment replace any of the three
            // directories set above.
            if (AutomationEnvironmentActions.AutomationEnvironment)
            {
                AutomationEnvironmentActions.SetOptimusAutomationProtectionsLocation(
                    ref _senTreeIndicatorsDir,
                    ref _senTreeRuleDir,
                    ref _yaraRuleDir);
            }
        }
        /// <summary>
        /// Load Signatures From Zip directory
        /// </summary>
        private void LoadSignaturesFromZip()
        {
            try
            {
                int indicatorFilesCount = 0;
                int rulesCounter = 0;
                
                if (Directory.Exists(_senTreeIndicatorsDir))
                {
                    // Only files matching MetadataPattren are counted; a missing directory counts
                    // as zero.
                    indicatorFilesCount = Directory.GetFiles(_senTreeIndicatorsDir, Constants.MetadataPattren).Length;
                }

                if (Directory.Exists(_senTreeRuleDir))
                {
                    rulesCounter = Directory.GetFiles(_senTreeRuleDir, Constants.MetadataPattren).Length;
                }

                // The YARA directory is not counted; when both SenTree directories hold metadata
                // files, the package on disk is kept as it is.
                if (indicatorFilesCount != 0 && rulesCounter != 0)
                {
                    //****************** already has all signature packages ***********************
                    Logger.Instance.Log(LogLevel.Info,
                                            _source,
                                            "Signature pkg already exist on the machine no need to extract default pkg");
                    
                    return;
                }

                //****************** remove all previews rules folders ***********************
                HelperDirectory.DeleteDirectory(_senTreeIndicatorsDir);
                // Reached when either SenTree directory has no metadata file; all three
                // directories, including the YARA one, are cleared before the default archive is
                // extracted into the current directory.
                HelperDirectory.DeleteDirectory(_senTreeRuleDir);
                HelperDirectory.DeleteDirectory(_yaraRuleDir);

                ZipHelper.ExtractArchive(Constants.DefaultSignaturesZipDirectory, Constants.CurrentDirectory);
                Logger.Instance.Log(LogLevel.Info, _source, "Extracted signatures zip file: {0}", Constants.DefaultSignaturesZipDirectory);

            }
            catch (Exception ex)
            {
                // Any failure is reported to telemetry and swallowed; Compile goes on with
                // whatever is on disk, and its final count checks throw if nothing loads.
                string excptionMessage = string.Format("Failed to extract signatures zip file: {0} Exception: {1}", Constants.DefaultSignaturesZipDirectory, ex.ToString());
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, excptionMessage);
            }
        }
        /// <summary>
        /// Loads the YARA indicators to signatures.
        /// </summary>
        /// <param name="yaraIndicators">The YARA indicators.</param>
        private void YaraIndicators(List<ParserBaseIndicator> yaraIndicators)
        {
            // Each indicator is handled on its own: GenrateIndicators catches its own failures, so
            // one bad indicator does not stop the rest.
            yaraIndicators.ForEach(yaraIndicatpr => GenrateIndicators(yaraIndicatpr));
        }

        /// <summary>
        /// Loads the SEN tree indicators to signatures.
        /// </summary>
        private void SentreeIndicators()
        {
            if (!Directory.Exists(_senTreeIndicatorsDir))
            {
                return;
            }

            foreach (var pkgFile in Directory.GetFiles(_senTreeIndicatorsDir, Constants.MetadataPattren))
            {
                try
                {
                    // A file that fails to deserialize is reported, recorded in DataHolder and
                    // skipped; errors while building the indicator are handled inside
                    // GenrateIndicators.
                    GenrateIndicators(HelperJson.DeserializeIndicator(pkgFile));
                }
                catch (Exception ex)
                {
                    string excptionMessage = string.Format("Failed deserialize indicator for File: {0}", pkgFile);
                    ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, excptionMessage);
                    DataHolder.Instance.NotLoadedFile(pkgFile, ex.ToString());

                }                
            }
        }

        /// <summary>
        /// Loads the YARA rules to signatures.
        /// </summary>
        /// <param name="allYaraIndicators">[out] All YARA indicators.</param>
        private void YaraRules(ref List<ParserBaseIndicator> allYaraIndicators, ref Dictionary<string, RuleMetadata> metadata)
        {
            if (!Directory.Exists(_yaraRuleDir))
            {
                return;
            }
              
            foreach (var pkgFile in Directory.GetFiles(_yaraRuleDir, Constants.MetadataPattren, SearchOption.TopDirectoryOnly))
            {
                // Tracks which file was being read, so the telemetry message names either the
                // metadata file or the rule file, whichever was in use when the failure happened.
                string tmpFileName = string.Empty;
                try
                {
                    tmpFileName = pkgFile;
                    RuleMetadata ruleMetadata = HelperJson.DeserializeRuleMetadata(tmpFileName);
                    // Files whose versions do not fit this engine are skipped; CheckVersion has
                    // already recorded the reason in DataHolder.
                    if (!CheckVersion(ruleMetadata))
                    {
                        continue;
                    }
                    // The encrypted rule file sits next to its metadata file; its path is the
                    // metadata path with YaraInfoPattern replaced by YaraExtention.
                    tmpFileName = pkgFile.Replace(Constants.YaraInfoPattern, Constants.YaraExtention);
                    string content = HelperCrypto.DecryptJson(tmpFileName);
                    List<ParserBaseIndicator> yaraIndicators = null;
                    Rule jsonRule = null;
                    // ParseFile fills both ref parameters from the decrypted text: the rule's
                    // process tree and the indicators it defines.
                    YaraParser.ParseFile(content, ref jsonRule, ref yaraIndicators);
                    allYaraIndicators.AddRange(yaraIndicators);
                    GenerateRule(ruleMetadata, pkgFile, jsonRule);
                    // Keyed by the metadata file path, the same path passed to GenerateRule as
                    // metadataFilePath and later used by PrintRules for lookup.
                    metadata.Add(pkgFile, ruleMetadata);
                }
                catch (Exception ex)
                {
                    string excptionMessage = string.Format("Failed create yara rule for File: {0}", tmpFileName);
                    ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, excptionMessage);
                    // DataHolder records the metadata file here, while telemetry names
                    // tmpFileName; the loop goes on with the next file.
                    DataHolder.Instance.NotLoadedFile(pkgFile, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Loads the SEN tree rules to signatures.
        /// </summary>
        private void SentreeRules(ref Dictionary<string, RuleMetadata> metadata)
        {
            if (!Directory.Exists(_senTreeRuleDir) )
            {
                return;
            }

            foreach (var pkgFile in Directory.GetFiles(_senTreeRuleDir, Constants.MetadataPattren, SearchOption.TopDirectoryOnly))
            {
                string tmpFileName = string.Empty;
                try
                {
                    tmpFileName = pkgFile;
                    RuleMetadata ruleMetadata = HelperJson.DeserializeRuleMetadata(tmpFileName);
                    if (!CheckVersion(ruleMetadata))
                    {
                        continue;
                    }
                    
                    // The rule JSON file's path is the metadata path with InfoPattern removed.
                    tmpFileName = pkgFile.Replace(Constants.InfoPattern, string.Empty);
                    GenerateRule(ruleMetadata, pkgFile, HelperJson.DeserializeRule(tmpFileName));
                    metadata.Add(pkgFile, ruleMetadata);
                }
                catch (Exception ex)
                {
                    string excptionMessage = string.Format("Failed to create behavioral guard rule for file {0}", tmpFileName);
                    ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, excptionMessage);
                    // Unlike YaraRules, DataHolder records tmpFileName here, which is the rule
                    // file when the failure came after the version check.
                    DataHolder.Instance.NotLoadedFile(tmpFileName, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Checks the version.
        /// </summary>
        /// <param name="ruleMetadata">The rule metadata.</param>
        /// <returns></returns>
        private bool CheckVersion(RuleMetadata ruleMetadata)
        {
            // The first version entry that names the SbaEngineName or SharedEngineName engine
            // decides the result; entries for other engines are logged and skipped.
            foreach (NGAV.Core.Signatures.Parser.Version version in ruleMetadata.versions)
            {
                if (version.engine.ToLower() != Constants.SbaEngineName && version.engine.ToLower() != Constants.SharedEngineName)
                {
                    Logger.Instance.Log(LogLevel.Info, _source, "Rule Name: {0} Engine: {1} is not related to {2} engine or {3} engine.", ruleMetadata.name, version.engine, Constants.SbaEngineName, Constants.SharedEngineName);
                    continue;
                }

                // Picks the running version of the engine the entry names, so a shared-engine
                // entry is compared against SharedEngineVersion.
                double engineVersion = version.engine.ToLower() == Constants.SbaEngineName ? Constants.SbaEngineVersion : Constants.SharedEngineVersion;
                DataHolder.Instance.EngineVersion(string.Format("{0} , version {1}", Constants.SbaEngineName, Constants.SbaEngineVersion));

                // Example: with an engine version of 3.0, an entry with min 2.5 and max 0 passes,
                // min 3.5 fails here, and max 2.8 fails below; a max of 0 means no upper limit.
                if (version.min > engineVersion)
                {
                    string errMsg = string.Format("Rule Name: {0} Version min: {1} is bigger then engine Version: {2}", ruleMetadata.name, version.min, engineVersion);
                    DataHolder.Instance.NotLoadedRule(ruleMetadata.name, errMsg);
                    Logger.Instance.Log(LogLevel.Info, _source, errMsg);
                    return false;
                }

                if (version.max != 0 && version.max < engineVersion)
                {
                    string errMsg = string.Format("Rule Name: {0} Version max: {1} is smaller then engine Version: {2}", ruleMetadata.name, version.max, engineVersion);
                    DataHolder.Instance.NotLoadedRule(ruleMetadata.name, errMsg);
                    Logger.Instance.Log(LogLevel.Info, _source, errMsg);
                    return false;
                }
                return true;
            }

            // Reached when versions is empty or no entry names either engine.
            DataHolder.Instance.NotLoadedRule(ruleMetadata.name, "Rule is not related to engine");
            return false;
        }
        /// <summary>
        /// Generates the rule.
        /// </summary>
        /// <param name="ruleMetadata">The rule metadata.</param>
        /// <param name="metadataFilePath">The metadata file path.</param>
        /// <param name="jsonRule">The json rule.</param>
        /// <exception cref="System.FormatException">Rule_Already_Exist_In_Signature_Container</exception>
        private void GenerateRule(NGAV.Core.Signatures.Parser.RuleMetadata ruleMetadata, string metadataFilePath, Rule jsonRule)
        {
            // The FormatException is caught by the calling loader, so the rule already stored
            // under this name is kept and the new file is recorded as not loaded.
            if (Signatures.Instance.Rules.ContainsKey(ruleMetadata.name))
            {
                throw new FormatException("Rule_Already_Exist_In_Signature_Container");
            }

            List<TreeNode<ProcessRuleTree>> ruleTree = new List<TreeNode<ProcessRuleTree>>();
            // One tree per top-level process, in the order given in the JSON.
            jsonRule.processes.ForEach(process => ruleTree.Add(GenerateTree(process)));
            Signatures.Instance.Rules[ruleMetadata.name] = RuleFactory(ruleMetadata, metadataFilePath, jsonRule, ruleTree);
        }

        /// <summary>
        /// Rules the factory.
        /// </summary>
        /// <param name="ruleMetadata">The rule metadata.</param>
        /// <param name="metadataFilePath">The metadata file path.</param>
        /// <param name="jsonRule">The json rule.</param>
        /// <param name="ruleTree">The rule tree.</param>
        /// <returns></returns>
        /// <exception cref="System.FormatException">Invalid protection type: {0} is not a valid protection type</exception>
        private ProcessRuleBase RuleFactory(RuleMetadata ruleMetadata, string metadataFilePath, Rule jsonRule, List<TreeNode<ProcessRuleTree>> ruleTree)
        {
            switch (ruleMetadata.ComponentType)
            {
                case ComponentType.BehavioralGuard:
                    // BehavioralGuard rules get both the reputation flag and the machine-learning
                    // flag from the metadata attributes; YARA rules below get only the reputation
                    // flag.
                    return new ProcessRuleBehavioralGuard(ruleTree, metadataFilePath, ComponentType.BehavioralGuard, HelperLoadSignatures.ValidateByReputation(ruleMetadata.attributes), HelperLoadSignatures.validateByMachineLearning(ruleMetadata.attributes));
                case ComponentType.Yara:
                    return new ProcessRuleYara(ruleTree, metadataFilePath, ComponentType.Yara, HelperLoadSignatures.ValidateByReputation(ruleMetadata.attributes));
                default:
                    // Any other component type fails the whole file through the loader's catch.
                    throw new FormatException(
                        string.Format("Invalid protection type: {0} is not a valid protection type",
                        ruleMetadata.ComponentType.ToString()));
            }
        }

        /// <summary>
        /// Generates the indicators.
        /// </summary>
        /// <param name="baseIndocator">The base indocator.</param>
        /// <exception cref="NGAV.Core.Exceptions.IndicatorNotValidException"></exception>
        private void GenrateIndicators(ParserBaseIndicator baseIndocator)
        {
            try
            {
                // A missing rule link takes the same IndicatorNotValidException path as a failed
                // validation below.
                if (!baseIndocator.HasRelatedRule())
                {
                    throw new IndicatorNotValidException("Not_Have_Related_Rule");
                }
                Indicator indicator = new Indicator(baseIndocator, HelperIndicator.FactoryIndicatorInfo(baseIndocator));
                // Validation happens before the indicator is stored, so a rejected indicator never
                // enters Signatures.Instance.Indicators.
                indicator.Validate();
                List<Indicator> indicatorsList;
                // Indicators are grouped by IndicatorType; a list is created for the first
                // indicator of a type and written back under that key.
                if (!Signatures.Instance.Indicators.TryGetValue(baseIndocator.IndicatorType, out indicatorsList))
                {
                   indicatorsList = new List<Indicator>();
                }
                indicatorsList.Add(indicator);
                Signatures.Instance.Indicators[baseIndocator.IndicatorType] = indicatorsList;
                DataHolder.Instance.AddLoadedIndicator(baseIndocator.name);
                Logger.Instance.Log(LogLevel.Trace, _source, indicator.ToString());
            }
            catch (IndicatorNotValidException ex)
            {
                RemoveRelatedRule(baseIndocator.name);
                Logger.Instance.Log(LogLevel.Error, _source, "Indicator {0} could not be found on any rule in the current package, therefure won't be loaded. Exeption: {1}", baseIndocator.name, ex.Message);
            }
            catch (Exception ex)
            {
                RemoveRelatedRule(baseIndocator.name);
                string excptionMessage = string.Format("Failed to generate Indicator: {0}", baseIndocator.name);
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, excptionMessage);
                DataHolder.Instance.NotLoadedIndicator(baseIndocator.name, ex.ToString());
            }
        }

        /// <summary>
        /// Removes the related rule.
        /// </summary>
        /// <param name="indicatorID">The indicator identifier.</param>
        private void RemoveRelatedRule(string indicatorID)
        {
            try
            {
                // remove indicator from rule container
                if (Signatures.Instance.IndicatorKeyRuleValue.ContainsKey(indicatorID))
                {
                    // Drops the indicator's entry in the map built by IndicatorToRuleRelation
                    // before the rules themselves are scanned.
                    Signatures.Instance.IndicatorKeyRuleValue.Remove(indicatorID);
                }

                // Names are collected first and removed in a second loop, because removing entries
                // from the Dictionary while enumerating it would throw InvalidOperationException.
                List<string> relatedRulesToDelete = new List<string>();
                foreach(var rule in Signatures.Instance.Rules)
                {
                    List<ProcessRuleTree> subTreeFlattenRules = new List<ProcessRuleTree>();
                    // Every root is flattened, so indicator references in nested nodes are found
                    // too.
                    rule.Value.RuleTreeRoots.ForEach(root =>
                    {
                        subTreeFlattenRules.AddRange(root.Flatten().ToList());
                    });
                    string ruleName = rule.Key;
                    if(subTreeFlattenRules.Any(rule2=>rule2.IsIndicatorExist(indicatorID)))
                    {
                        relatedRulesToDelete.Add(ruleName);
                    }
                }
                foreach(var removedRule in relatedRulesToDelete)
                {
                    bool isRemoved = Signatures.Instance.Rules.Remove(removedRule);
                    string errMsg = string.Format("{0} to delete rule Name: {1} from rules list due to invalid indicator", isRemoved ? "Succeed " : "Failed", removedRule);
                    DataHolder.Instance.NotLoadedRule(removedRule, errMsg);
                    Logger.Instance.Log(LogLevel.Info, _source, errMsg);
                }
            }
            catch (Exception ex)
            {
                string excptionMessage = string.Format("Failed to delete rule related to indicator: {0}", indicatorID);
                ReporteringTelemetry.ReportException(_source, ex, TelemetryStability.Exception, excptionMessage);
            }
        }

        /// <summary>
        /// Indicators to rule relation.
        /// </summary>
        private void IndicatorToRuleRelation()
        {
            foreach (var rule in Signatures.Instance.Rules)
            {
                List<ProcessRuleTree> subTreeFlattenRules = new List<ProcessRuleTree>();
                // All roots of a rule are flattened into one list, so each node of every tree is
                // scanned for indicator tokens.
                rule.Value.RuleTreeRoots.ForEach(root =>
                {
                    subTreeFlattenRules.AddRange(root.Flatten().ToList());
                });
                string ruleName = rule.Key;
                
                foreach (ProcessRuleTree node in subTreeFlattenRules)
                {
                    node.GetIndicatorsTokens().ForEach(indicator =>
                    {
                        // Example: if rule r1 references ind_a in two nodes and rule r2 references
                        // it once, IndicatorKeyRuleValue["ind_a"] ends up as {r1, r2}, since the
                        // HashSet drops the repeat.
                        AddRuleID(indicator, ruleName);
                    });
                }
            }

        }

        /// <summary>
        /// Adds the rule identifier.
        /// </summary>
        /// <param name="indicatorID">The indicator identifier.</param>
        /// <param name="ruleName">Name of the rule.</param>
        private void AddRuleID(string indicatorID, string ruleName)
        {
            HashSet<string> rulesIds;
            // An existing set is updated in place; a new set is created and stored only for the
            // first rule that uses the indicator.
            if (Signatures.Instance.IndicatorKeyRuleValue.TryGetValue(indicatorID, out rulesIds))
            {
                rulesIds.Add(ruleName);
                return;
            }

            rulesIds = new HashSet<string>();
            rulesIds.Add(ruleName);
            Signatures.Instance.IndicatorKeyRuleValue[indicatorID] = rulesIds;

        }

        /// <summary>
        /// Generates the tree.
        /// </summary>
        /// <param name="jsonRoot">The json root.</param>
        /// <returns></returns>
        private TreeNode<ProcessRuleTree> GenerateTree(Process jsonRoot)
        {
            // The root node comes from the top-level process, and GenerateTreeRec then adds its
            // descendants depth first.
            TreeNode<ProcessRuleTree> senTreeNode = new TreeNode<ProcessRuleTree>(SetRuleInfo(jsonRoot));
            GenerateTreeRec(jsonRoot, senTreeNode);
            return senTreeNode;
        }
        /// <summary>
        /// Generates the tree rec.
        /// </summary>
        /// <param name="jsonProc">The json proc.</param>
        private void GenerateTreeRec(Process jsonProc, TreeNode<ProcessRuleTree> node)
        {
            foreach (var jsonNode in jsonProc.process)
            {
                // Children are added in JSON order, and the recursion goes as deep as the
                // processes are nested.
                TreeNode<ProcessRuleTree> senTreeNode = node.AddChild(SetRuleInfo(jsonNode));
                GenerateTreeRec(jsonNode, senTreeNode);
            }
        }
        /// <summary>
        /// Sets the rule information.
        /// </summary>
        /// <param name="jsonProc">The json proc.</param>
        /// <returns></returns>
        private ProcessRuleTree SetRuleInfo(Process jsonProc)
        {
            ProcessRuleTree senTree = new ProcessRuleTree();
            // The condition is already lowercase, because the Process setter lowercases it.
            senTree.SetRule(jsonProc.condition);
            return senTree;
        }
        /// <summary>
        /// Prints the rules.
        /// </summary>
        /// <param name="metadataList">The metadata list.</param>
        private void PrintRules(Dictionary<string, RuleMetadata> metadataList)
        {
            RuleMetadata ruleMetadata;
            foreach (var rule in Signatures.Instance.Rules)
            {
                // Metadata is looked up by the rule's RuleMetadataPath, matching the metadata file
                // path the loaders used as the dictionary key.
                metadataList.TryGetValue(rule.Value.RuleMetadataPath, out ruleMetadata);
                PrintRulesSubTrees(rule.Value, ruleMetadata);
            }   
        }
        /// <summary>
        /// Prints the rules sub trees.
        /// </summary>
        /// <param name="processRule">The process rule.</param>
        /// <param name="metadata">The metadata.</param>
        private void PrintRulesSubTrees(ProcessRuleBase processRule,RuleMetadata metadata)
        {
            StringBuilder rootsPrint = new StringBuilder();
            // All root trees of the rule are concatenated into one text block, which is logged at
            // Trace level with the rule's metadata.
            processRule.RuleTreeRoots.ForEach(root =>
            {
                rootsPrint.Append(root.Print());
            });
            Logger.Instance.Log(LogLevel.Trace, _source,("\n" +
                    "                    RuleTree Metadata: {0}" + "\n" +
                    "                    RuleTree begin \n" +
                    "                        {1}                             \n" +
                    "                    RuleTree end"), metadata.ToString(), rootsPrint.ToString());
        }

        /// <summary>
        /// Gets the file content on exception for telemetry.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        private string GetFileContentOnExceptionForTelemetry(string filePath)
        {
            string fileContent = string.Empty;
            // Any read failure leaves the result as the empty string, so a caller gets text or
            // nothing without handling an exception itself.
            try
            {
               fileContent = File.ReadAllText(filePath);
            }
            catch (Exception)
            {
            }
            return fileContent;
        }
    }
}
