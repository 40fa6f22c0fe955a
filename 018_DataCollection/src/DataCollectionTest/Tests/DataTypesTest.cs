/*
 * Tests for the data collection types: GenericInfo collecting a log directory, EFRReport
 * collecting a sample event database with and without filters, and a manual engine CLI call. Each
 * collection test makes a uniquely named folder under the test resources, collects into it,
 * deletes it and only then asserts. The unfiltered EFR test also checks the summary string
 * EFRReport builds. It replaces the shared Policy.Instance.Info, which stays replaced for later
 * tests in the same process.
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
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using FType = RemediationProxyLib.Entities.TC.Consts.FileType;
namespace DataCollectionTest.Tests
{
    [TestClass]
    public class DataTypesTest
    {
        [TestMethod]
        public void DataTypeLogTest()
        {
            // Arrange
            GenericFile genericFile = new GenericFile();
            // The path is absolute, so the outcome depends on the machine running the test.
            genericFile.Path = @"C:\programData\Fabrikam\Logs";
            genericFile.ExcludedFile = new List<string>();
            genericFile.ExcludedFile.Add(@"efrsal.+");
            genericFile.IsDirectory = true;

            // A fresh GUID name keeps runs from reusing each other's output. The delete just
            // before creation matters only if a folder with that name already exists.
            var zipPath1 = Path.Combine("Tests/Resources", Guid.NewGuid().ToString());
            IOHelper.DeleteFolder(zipPath1);
            Directory.CreateDirectory(zipPath1);

            // Act
            bool resultLog = new GenericInfo(genericFile).Collect(zipPath1);
            // The folder is deleted before the assert, so it is removed even when Collect returns
            // false. Only the boolean result is checked, not which files the exclusion skipped.
            IOHelper.DeleteFolder(zipPath1);

            // Assert
            Assert.IsTrue(resultLog);
        }

        [TestMethod]
        public void DataTypeEfrReportTest()
        {
            // Arrange
            ForensicsReport forensicsReport = new ForensicsReport();
            // These assignments replace the constructor's empty lists with new empty ones, so no
            // filter applies.
            forensicsReport.IncludedFilesByExtentions = new List<string>();
            forensicsReport.ExcludedTriggers = new List<TriggerType>();
            forensicsReport.IncludedFilesByReputation = new List<Reputation>();
            forensicsReport.ExcludedFile = new List<string>();
            Policy.Instance.Info = new ParserDcPolicy();
            Policy.Instance.Info.ObfuscationTypes = new List<ObfuscationTypes>();
            Policy.Instance.Info.ObfuscationTypes.Add(ObfuscationTypes.UN);
            Policy.Instance.Info.ObfuscationTypes.Add(ObfuscationTypes.MN);
            Policy.Instance.Info.ObfuscationTypes.Add(ObfuscationTypes.DN);

            string testsDirPath = @"Tests/Resources";
            string eventDBFilePath = @"Tests/Resources/4b0a04cd-b2c8-466d-9503-9687c4a1059c/event.db";

            var zipPath2 = Path.Combine(testsDirPath, Guid.NewGuid().ToString());
            IOHelper.DeleteFolder(zipPath2);
            Directory.CreateDirectory(zipPath2);

            // Act
            DataTypeBase efr = new EFRReport(eventDBFilePath, forensicsReport); 
            // Delete follows Collect directly, so the output folder is gone before either assert
            // runs.
            bool resultEF = efr.Collect(zipPath2);
            IOHelper.DeleteFolder(zipPath2);

            // Assert
            Assert.IsTrue(resultEF);
            // The expected summary lists trigger app, trigger and protection. The protection value
            // is empty, so the string ends right after "protection: ".
            Assert.AreEqual(@"trigger app: Fabrikam Agent Threat Emulation trigger: c:\temp\cp\cp_zd.exe protection: ", efr.ToString());
        }

        [TestMethod]
        public void DataTypeEfrReporWithtAttackFilesTest()
        {
            // Arrange
            ForensicsReport forensicsReport = new ForensicsReport();
            forensicsReport.IncludedFilesByExtentions = new List<string>();
            forensicsReport.ExcludedTriggers = new List<TriggerType>();
            forensicsReport.IncludedFilesByReputation = new List<Reputation>();
            forensicsReport.ExcludedFile = new List<string>();
            // Here the same sample is collected with filters: .js extensions, Malicious and
            // Suspicious reputations included, and AB triggers excluded. Only the true result is
            // asserted.
            forensicsReport.IncludedFilesByExtentions.Add(".js");
            forensicsReport.ExcludedTriggers.Add(TriggerType.AB);
            forensicsReport.IncludedFilesByReputation.Add(Reputation.Malicious);
            forensicsReport.IncludedFilesByReputation.Add(Reputation.Suspicious);

            string testsDirPath = @"Tests/Resources";
            string eventDBFilePath = @"Tests/Resources/4b0a04cd-b2c8-466d-9503-9687c4a1059c/event.db";

            var zipPath3 = Path.Combine(testsDirPath, Guid.NewGuid().ToString());
            IOHelper.DeleteFolder(zipPath3);
            Directory.CreateDirectory(zipPath3);

            //Act
            bool result = new EFRReport(eventDBFilePath, forensicsReport).Collect(zipPath3);
            IOHelper.DeleteFolder(zipPath3);

            //Assert
            Assert.IsTrue(result);

            
        }

        /// <summary>
        /// Only for testing the cli
        /// </summary>
        [TestMethod]
        public void CliCollectTest()
        {
            // The engine is started before the CLI command is sent. There is no assert, so the
            // test passes unless Start or CliCommand throws.
            Engine.Instance.Start();
            Engine.Instance.CliCommand("za:dump:dadadasdasda.dmp");
        }
    }
}
