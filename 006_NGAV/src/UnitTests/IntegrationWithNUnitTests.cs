/*
 * Wraps each MSTest test class in a method that returns a bool, so a caller can run the tests
 * outside a test runner through one shared instance. Each method builds a new test object and
 * calls one or more of its test methods. Any exception, including the AssertFailedException that a
 * failed Assert throws, is printed to the console and turned into false. All methods write and
 * return the same testSuccess field, so the field reflects only the most recent method.
 */
using System;
using NGAV.Connectors.ComIntefaces;
using NGAV.Core;
using NGAV.Logging;

namespace NGAV.UnitTests
{
    public class IntegrationWithNUnitTests
    {
        static Type _source = typeof(IntegrationWithNUnitTests);
        /// <summary>
        /// Every method sets this just before returning it, so between calls it holds only the
        /// result of the last method run.
        /// </summary>
        private bool testSuccess;
        /// <summary>
        /// The one instance is built when the class is first used, and callers reach it through
        /// Instance.
        /// </summary>
        private static readonly IntegrationWithNUnitTests _instance = new IntegrationWithNUnitTests();
        public static IntegrationWithNUnitTests Instance { get { return _instance; } }

        /// <summary>
        /// Returns true only when SignaturesParserCheck completes without throwing. That test
        /// starts the engine and sleeps ten seconds before its assert, so this call blocks for at
        /// least that wait.
        /// </summary>
        public bool SignaturesRuleTest()
        {
            UnitTestEvaluateSignatures evSigT = new UnitTestEvaluateSignatures();
            try
            {
                evSigT.SignaturesParserCheck();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        /// <summary>
        /// Uses its own UnitTestTreeExecution object, separate from the one RemoveOldProcsFromTree
        /// creates.
        /// </summary>
        public bool TreeBuildTest()
        {
            UnitTestTreeExecution utte = new UnitTestTreeExecution();
            try
            {
                utte.ExecutionTreeBuildTest();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }


        public bool RemoveOldProcsFromTree()
        {
            UnitTestTreeExecution utte = new UnitTestTreeExecution();
            try
            {
                utte.ExecutionTreeRemoveOldProcsTest();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        public bool OpMaskTest()
        {
            UnitTestHelperOpMask hopm = new UnitTestHelperOpMask();
            try
            {
                hopm.EvaluateHelperOpMaskFunctionallity();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        public bool IndicatorCountTest()
        {
            UnitTestIndicatorCountByInterval indicatorCount = new UnitTestIndicatorCountByInterval();
            try
            {
                indicatorCount.EvaluateCounterResetByInterval();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        public bool PolicyExclutionTest()
        {
            UnitTestPolicyExclution policyExclution = new UnitTestPolicyExclution();
            try
            {
                policyExclution.TestPolicyExclution();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        /// <summary>
        /// ValidateCreationOfMatchingInfoJson catches and prints failures of the signature check it
        /// runs. Only its directory-count assert or a file-system error can make this return false.
        /// </summary>
        public bool GenerateJsonAfterMatching()
        {
            UnitTestGenerateJsonAfterMatching generateJson = new UnitTestGenerateJsonAfterMatching();
            try
            {
                generateJson.ValidateCreationOfMatchingInfoJson ();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        public bool UnitTestCamouflageTest()
        {
            UnitTestCamouflageTest unitTesttCamouflageTest = new UnitTestCamouflageTest();
            try
            {
                unitTesttCamouflageTest.CamouflageCheckTest();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }

        /// <summary>
        /// Runs the four PowerShell argument checks on one object in this order. The first check
        /// that throws skips the remaining ones, and the method returns false.
        /// </summary>
        public bool UnitTestPowershellArgsTest()
        {
            UnitTestPowershellArgsTest unitTesttUnitTestPowershellArgsTest = new UnitTestPowershellArgsTest();
            try
            {
                unitTesttUnitTestPowershellArgsTest.SpecialCharsTest();
                unitTesttUnitTestPowershellArgsTest.StringObfuscationTest();
                unitTesttUnitTestPowershellArgsTest.MixedCaseArgsTest();
                unitTesttUnitTestPowershellArgsTest.VariableTest();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }
        /// <summary>
        /// The hash-copy test returns without asserting when the hash-copy rule is not loaded, so
        /// in that case this still yields true.
        /// </summary>
        public bool CheckHashCopySuspiciousEvent()
        {
            UnitTestHashCopy unitTesttCheckHashCopySuspiciousEvent = new UnitTestHashCopy();

            try
            {
                unitTesttCheckHashCopySuspiciousEvent.CheckHashCopySuspiciousEvent();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;

        }
        public bool CheckMLMatrixLogic()
        {

            UnitTestMatrixLogic unitTesttMLMatrixLogic = new UnitTestMatrixLogic();
            try
            {
                unitTesttMLMatrixLogic.CheckMatrixBuild();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }
        public bool CheckLoggerFuncionality()
        {
            UnitTestLogger unitLogger = new UnitTestLogger();
            try
            {
                unitLogger.LoggerCreationTest();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }
        public bool CheckSignaturesLoading()
        {
            UnitTestSignatureLoading ust = new UnitTestSignatureLoading();
            try
            {
                ust.LoadSignaturesTest();
                testSuccess = true;
            }
            catch (Exception e)
            {
                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }
        /// <summary>
        /// Uses UnitTestSignatureLoading like CheckSignaturesLoading, but with a new instance, so
        /// the two tests share no object state.
        /// </summary>
        public bool CheckSignaturesUnzip()
        {
            UnitTestSignatureLoading ust = new UnitTestSignatureLoading();
            try
            {
                ust.CreateAZipPkgAndUnzipThePkgTest();
                testSuccess = true;
            }
            catch (Exception e)
            {

                testSuccess = false;
                Console.WriteLine(e.Message);
            }
            return testSuccess;
        }
        


    }
}
