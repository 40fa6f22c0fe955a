/*
 * Golden-output test for EFRReport: it collects from a sample event database in the test resources
 * into a fresh output folder and compares the result with an expected folder. The comparison takes
 * the first subdirectory Collect creates, then checks file count, file names and byte contents, in
 * that order.
 */
using DataCollection.ComInterface;
using DataCollection.Connectors;
using DataCollection.Const;
using DataCollection.Data;
using DataCollection.Entities;
using DataCollection.Entities.DataCollectionTypes;
using DataCollection.Engine;
using DataCollection.Helper;
using DataCollection.Parsers;
using DataCollection.ServersTypes;
using DataCollection.Settings;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RemediationProxyLib.Entities.TC.Consts;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using FType = RemediationProxyLib.Entities.TC.Consts.FileType;
namespace DataCollection.Tests
{
    [TestClass]
    public class EFRReportTest
    {
        [TestMethod]
        public void CollectTest()
        {
            // Arrange
            ForensicsReport forensicsReport = new ForensicsReport();
            // The ForensicsReport constructor already creates these empty lists. Replacing them
            // with new empty ones leaves no extension, trigger, reputation or file filter in
            // effect.
            forensicsReport.IncludedFilesByExtentions = new List<string>();
            forensicsReport.ExcludedTriggers = new List<TriggerType>();
            forensicsReport.IncludedFilesByReputation = new List<Reputation>();
            forensicsReport.ExcludedFile = new List<string>();
            string testsDirPath = @"Tests/Resources";
            string eventDBFilePath = @"Tests/Resources/4b0a04cd-b2c8-466d-9503-9687c4a1059c/event.db";

            string dirToCollect = Path.Combine(testsDirPath, "report_collection_output");
            // Deleting and recreating the folder removes output from an earlier run, which would
            // otherwise add more subdirectories beside the one dirs[0] is meant to pick.
            IOHelper.DeleteFolder(dirToCollect);
            Directory.CreateDirectory(dirToCollect);

            //Act
            bool result = new EFRReport(eventDBFilePath, forensicsReport).Collect(dirToCollect);

            //Assert
            Assert.IsTrue(result);
            //compare output directories with expected directory

            var dirs = Directory.GetDirectories(dirToCollect);

            // Only the first subdirectory is checked. Directory.GetDirectories gives no ordering
            // guarantee, so the test relies on Collect producing a single one.
            var files = Directory.GetFiles(dirs[0]);

            var filesExpected = Directory.GetFiles(Path.Combine(testsDirPath, "expected", "report_collection_expected"));

            // asert same number of files
            Assert.AreEqual(files.Length, filesExpected.Length);

            //get output dictionary -filename->path
            Dictionary<string, string> filesNameToPathDict = new Dictionary<string, string>();
            // Keying by file name lets the byte comparison below pair each expected file with the
            // output file of the same name.
            Dictionary<string, string> filesExpectedNameToPathDict = new Dictionary<string, string>();

            foreach (var item in files)
            {
                // Add throws on a repeated key, but the names in one directory listing are unique.
                filesNameToPathDict.Add(Path.GetFileName(item), item);
            }

            foreach (var item in filesExpected)
            {
                filesExpectedNameToPathDict.Add(Path.GetFileName(item), item);
            }

            //assert same file names in both cases
            CollectionAssert.AreEqual(filesNameToPathDict.Keys, filesExpectedNameToPathDict.Keys);

            //assert each file - asert all bytes
            foreach (var filekvp in filesExpectedNameToPathDict)
            {
                // Indexing the output dictionary by an expected name throws KeyNotFoundException
                // if that name is missing; the key comparison above fails first in that case.
                CollectionAssert.AreEqual(File.ReadAllBytes(filekvp.Value), File.ReadAllBytes(filesNameToPathDict[filekvp.Key]));
            }
        }
    }
}
