/*
 * Configures the logger to write a trace-level local file in the current directory. It logs one
 * line, waits, checks that the file exists, then stops logging and deletes the file.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.Reporting;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Logging;
using NGAV.Core;
using NGAV.Connectors.ComIntefaces;
using System.Threading;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Engine.DataAggregation;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Signatures;
using System.IO;
using NGAV.Const;

namespace NGAV.UnitTests
{
	[TestClass]
	public class UnitTestLogger
	{
		
		[TestMethod]
		public void LoggerCreationTest()
		{
            string LogName = Path.Combine(Directory.GetCurrentDirectory(), Constants.LogFileName);
            Logger.Instance.Configure(LogDestination.LocalFile, LogLevel.Trace, LogName, Constants.LogFileSizeLimitInMB);
			Logger.Instance.Log(LogLevel.Trace, typeof(UnitTestLogger), "Test log");
            // The existence check runs after this 2-second wait, so it depends on the file being
            // created within that time.
            Thread.Sleep(2000);
            Assert.IsTrue(File.Exists(LogName));
            // Logging is stopped before the file is deleted and its absence is checked.
            Logger.Instance.StopLogging();
            File.Delete(LogName);
            Assert.IsTrue(!File.Exists(LogName));
		}

	}


}
