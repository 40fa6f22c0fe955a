/*
 * Checks that the engine loads as many rules and indicator clusters as the signature files on disk
 * imply, and that the same load works from a zipped package. The zip test copies the rules,
 * indicators and optional yara directories into a temporary "Signatures" tree and zips it beside
 * that tree. It then deletes both the copy and the original directories and runs the load test
 * itself. The load test starts the engine through EntryPoint and applies the local and server
 * policies. It then compares the Signatures singleton's counts with counts taken directly from the
 * directory contents.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Connectors.ComIntefaces;
using NGAV.Const;
using NGAV.Core;
using NGAV.Core.Signatures;
using NGAV.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestSignatureLoading
    {
        /// <summary>
        /// These paths are fixed at construction from Constants.CurrentDirectory; the zip test
        /// deletes these directories, so later tests in the same run find them only if something
        /// has recreated them.
        /// </summary>
        private readonly string _ruleDir = Path.Combine(Constants.CurrentDirectory, Constants.SenTreeRulesDirectory);
        private readonly string _senTreeIndicatorsDir = Path.Combine(Constants.CurrentDirectory, Constants.SenTreeIndicatorsDirectory);
        private readonly string _SharedDir = Path.Combine(Constants.CurrentDirectory, Constants.YaraDirectory);

        private IEntryPoint entryPoint;
        private IEnumerable<string> splitedindicators;

        [TestMethod]
        public void CreateAZipPkgAndUnzipThePkgTest()
        {
            string tempFolder = Path.Combine(Constants.CurrentDirectory, "Signatures");
            string Indicators = Path.Combine(tempFolder, Constants.SenTreeIndicatorsDirectory);
            string rules = Path.Combine(tempFolder, Constants.SenTreeRulesDirectory);
            string yara = Path.Combine(tempFolder, Constants.YaraDirectory);

  
            // CreateDirectory does not throw when the directory already exists, so a tree left
            // over from an earlier run is reused.
            Directory.CreateDirectory(tempFolder);
            Directory.CreateDirectory(Indicators);
            Directory.CreateDirectory(rules);

            // The yara subfolder is made only when the shared source directory exists, so the
            // package holds either two or three subfolders.
            if (Directory.Exists(_SharedDir))
            {
                Directory.CreateDirectory(yara);
            }


            // Copying the server Files to the folder
            if (Directory.Exists(_ruleDir))
            {
                foreach (string fileName in Directory.GetFiles(_ruleDir))
                {
                    // Files already in the temporary tree are skipped, because File.Copy without
                    // overwrite throws when the target exists.
                    if (!File.Exists(Path.Combine(tempFolder, Path.Combine(rules, Path.GetFileName(fileName)))))
                    {
                        File.Copy(fileName, Path.Combine(tempFolder, Path.Combine(rules, Path.GetFileName(fileName))));
                    }
                }
            }

            if (Directory.Exists(_senTreeIndicatorsDir))
            {
                foreach (string fileName in Directory.GetFiles(_senTreeIndicatorsDir))
                {
                    if (!File.Exists(Path.Combine(tempFolder, Path.Combine(Indicators, Path.GetFileName(fileName)))))
                    {
                        File.Copy(fileName, Path.Combine(tempFolder, Path.Combine(Indicators, Path.GetFileName(fileName))));
                    }
                }
            }

            if (Directory.Exists(_SharedDir))
            {
                foreach (string fileName in Directory.GetFiles(_SharedDir))
                {
                    if (!File.Exists(Path.Combine(tempFolder, Path.Combine(yara, Path.GetFileName(fileName)))))
                    {
                        File.Copy(fileName, Path.Combine(tempFolder, Path.Combine(yara, Path.GetFileName(fileName))));
                    }
                }
            }

            //Zip the files
            string zipPath = tempFolder + Constants.ZipExtention;
            // The archive is created only if no zip exists yet; with includeBaseDirectory false,
            // its entries start at the subfolder names rather than at "Signatures".
            if (!File.Exists(zipPath))
            {
                ZipFile.CreateFromDirectory(tempFolder, zipPath, CompressionLevel.Optimal, false);
            }

            Directory.Delete(tempFolder, true);
            // GetDirectoryName makes this remove the whole parent of the rules directory, not only
            // the rules directory; the shared directory's parent is removed the same way below.
            Directory.Delete(Path.GetDirectoryName(_ruleDir), true);
            Directory.Delete(_senTreeIndicatorsDir, true);
            if (Directory.Exists(_SharedDir))
            {
                Directory.Delete(Path.GetDirectoryName(_SharedDir), true);
            }
            // After these deletions, the helpers used by LoadSignaturesTest fail the test unless
            // the rule and indicator directories exist again. InitEntryPoint is the only step in
            // between, so this run expects engine startup to restore them from the package.
            LoadSignaturesTest();
            // The zip is removed only if LoadSignaturesTest returns normally; a failed assertion
            // leaves it on disk, and a later run then skips creating it.
            File.Delete(zipPath);
        }

        [TestMethod]
        public void LoadSignaturesTest()
        {
            InitEntryPoint();

            // Each metadata file in the sentree rule and shared directories is expected to produce
            // exactly one loaded rule.
            Assert.AreEqual((GetSentreeRuleFilesToLoad().Length + GetSharedRuleFilesToLoad().Length), Signatures.Instance.Rules.Count);

            int clusterCount = 0;
            // Clusters are summed across every data type key, because the expected figure is a
            // single total.
            foreach (DataType datatype in Signatures.Instance.Indicators.Keys)
            {
                clusterCount += Signatures.Instance.Indicators[datatype].Count;
            }
            Assert.AreEqual((GetSentreeIndicatorsToLoad().Length + GetSharedIndicatorsCount()), clusterCount);
        }

        #region privates
        /// <summary>
        /// Calls Init with a test callback, then Start, then applies policy read from two files in
        /// the working directory; ApplyPolicy takes the server text first and the local text
        /// second.
        /// </summary>
        private void InitEntryPoint()
        {
            EntryPoint entry = new EntryPoint();
            EngineCalllbackForUnitTests engineCallback = new EngineCalllbackForUnitTests();
            ((IEntryPoint)entry).Init(engineCallback);
            ((IEntryPoint)entry).Start();

            string LocalPolicyString = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicy));
            string ServerPolicyString = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.NgavPolicyFromServer));
            Core.Engine.Instance.ApplyPolicy(ServerPolicyString, LocalPolicyString);
        }

        private string[] GetSentreeRuleFilesToLoad()
        {
            if (!Directory.Exists(_ruleDir))
            {
                // Assert.Fail throws, so GetFiles never runs against a missing directory.
                Assert.Fail("No sentree directory exist in the engines folder");
            }
            return Directory.GetFiles(_ruleDir, Constants.MetadataPattren, SearchOption.TopDirectoryOnly);
        }

        private string[] GetSharedRuleFilesToLoad()
        {
            if (!Directory.Exists(_SharedDir))
            {
                Assert.Fail("No Shared directory exist in the engines folder");
            }
            return Directory.GetFiles(_SharedDir, Constants.MetadataPattren, SearchOption.TopDirectoryOnly);
        }

        private string[] GetSentreeIndicatorsToLoad()
        {
            //if folder does not exists the previous file checks will already fail the test
            if (!Directory.Exists(_senTreeIndicatorsDir))
            {
                Assert.Fail("Sentree indicators directory does not exist");
            }
            // This two-argument overload searches only the top directory, matching the explicit
            // TopDirectoryOnly calls above.
            return Directory.GetFiles(_senTreeIndicatorsDir, Constants.MetadataPattren);
        }
        private int GetSharedIndicatorsCount()
        {
            //if folder does not exists the previous file checks will already fail the test
            if (!Directory.Exists(_SharedDir))
            {
                Assert.Fail("Shared indicators directory does not exist");
            }
            int clusterCountYara = 0;
            foreach (string ruleFileName in Directory.GetFiles(_SharedDir, Constants.MetadataPattren))
            {
                // The companion rule file's path is made by replacing the metadata pattern text
                // with the yara extension; String.Replace changes every occurrence in the full
                // path, directory names included. The file's content is decrypted to text before
                // counting.
                string yaraRawByteCode = HelperCrypto.DecryptJson(ruleFileName.Replace(Constants.YaraInfoPattern, Constants.YaraExtention));

                // Splitting on the rule prefix with RemoveEmptyEntries yields one piece per rule
                // and drops the empty piece that appears when the text begins with the prefix, so
                // three prefixed rules give three pieces.
                string[] indicatorsToLoad = yaraRawByteCode.Split(new string[] { Constants.WeldeVelRulePrefix }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rule in indicatorsToLoad)
                {
                    // Only pieces containing "access_" count as indicator clusters, and a piece
                    // counts once however often that text appears in it.
                    if (rule.Contains("access_"))
                    {
                        clusterCountYara++;
                    }
                }
            }

            return clusterCountYara;
        }
        #endregion
    }
}
