/*
 * Drives the PowerShell argument checks on the SuspiciousEvents singleton with strings built to
 * sit just under, then exactly at, the counts read from its SEConfig thresholds. Each test
 * compiles the parser and initializes the singleton first. It then starts from benign text,
 * appends one pattern Count - 1 times and expects no detection, then appends it once more and
 * expects a hit. The thresholds come from the loaded configuration, not from constants here.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using NGAV.Core.SuspiciousEvent;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Core.Signatures;
using System;
using System.Text;
using System.IO;

namespace NGAV.UnitTests
{
    [TestClass]
    public class UnitTestPowershellArgsTest
    {
        /// <summary>
        /// Holds no backtick, quote or dollar sign and only single spaces, so every check below
        /// starts from a negative result.
        /// </summary>
        private string _benignArgsExample = "-benign argument -noni -enc some script content";

        /// <summary>
        /// Runs at the start of every test. An InvalidDataException from compiling or initializing
        /// becomes a test failure carrying its message, while any other exception propagates and
        /// fails the test as an error.
        /// </summary>
        private void SignaturesInitForTests()
        {
            try
            {
                ParserManager.Instance.Compile();
                SuspiciousEvents.Instance.Initialize();
            }
            catch (InvalidDataException ex)
            {
                Assert.Fail(ex.Message);
            }
        }

        [TestMethod]
        public void SpecialCharsTest()
        {
            SignaturesInitForTests();

            // getting suspicious events
            SuspiciousEvents SEsMgr = SuspiciousEvents.Instance;
            StringBuilder str = new StringBuilder();
            str.Append(_benignArgsExample);
            Assert.IsFalse(SEsMgr.IsPSSpecialChars(str.ToString()));
            // Starting at 1 gives Count - 1 iterations; with a Count of 5, four backticks are
            // appended, one short of the threshold.
            for (int i = 1; i < SEsMgr.SEConfig.PowershellArgsThresholds.SpecialChars.Count; i++)
            {
                str.Append("`");
            }

            Assert.IsFalse(SEsMgr.IsPSSpecialChars(str.ToString()));

            // The Count-th backtick is the first point at which IsPSSpecialChars is expected to
            // report true.
            str.Append("`");
            Assert.IsTrue(SEsMgr.IsPSSpecialChars(str.ToString()));
        }

        [TestMethod]
        public void StringObfuscationTest()
        {
            SignaturesInitForTests();

            // getting suspicious events
            SuspiciousEvents SEsMgr = SuspiciousEvents.Instance;
            StringBuilder str = new StringBuilder();

            str.Append(_benignArgsExample);
            Assert.IsFalse(SEsMgr.IsPSStringObf(str.ToString()));

            for (int i = 1; i < SEsMgr.SEConfig.PowershellArgsThresholds.StringObf.Count; i++)
            {
                // Each append adds one quoted, concatenated fragment; the loop leaves the text one
                // fragment below the StringObf count.
                str.Append(" -'no'+'ni'");
            }
            Assert.IsFalse(SEsMgr.IsPSStringObf(str.ToString()));

            str.Append(" -'no'+'ni'");
            Assert.IsTrue(SEsMgr.IsPSStringObf(str.ToString()));
        }

        [TestMethod]
        public void MixedCaseArgsTest()
        {
            SignaturesInitForTests();

            string inClean = "-normal -benign";
            StringBuilder strMix = new StringBuilder();
            StringBuilder strClean = new StringBuilder();

            // getting suspicious events
            SuspiciousEvents SEsMgr = SuspiciousEvents.Instance;
            StringBuilder str = new StringBuilder();
            str.Append(inClean);

            strMix.Append(" -");
            strClean.Append(" -");
            // Percent is a fraction, so multiplying by 10 and truncating gives how many letters of
            // a ten-letter token are uppercase; for example 0.6 gives 6 uppercase and 4 lowercase.
            int numOfUppercase = (Int32)(SEsMgr.SEConfig.PowershellArgsThresholds.MixedCase.Percent * 10);
            int numOflowercase = 10 - numOfUppercase;
            // Outside 1 to 9, one of the loops below would run zero or negative times and the two
            // tokens could not fall on opposite sides of the percentage, so the test stops here.
            if (numOfUppercase <= 0 || numOfUppercase >= 10)
            {
                Assert.Fail("mixedcase percent from SE policy is not valid");
            }

            // inorder to keep the string percentage we will not add the last action to the string
            for (int i = 0; i < numOfUppercase - 1; i++)
            {
                strMix.Append("A");
                strClean.Append("A");
            }

            for (int i = 0; i < numOflowercase - 1; i++)
            {
                strMix.Append("a");
                strClean.Append("a");
            }

            // The closing letters decide which side of the threshold each token lands on. With 6
            // uppercase, strMix ends with 5 + 2 = 7 uppercase out of 10, above the percentage,
            // while strClean has 5 uppercase and 3 + 2 = 5 lowercase, below it.
            strMix.Append("AA");
            strClean.Append("aa");

            Assert.IsFalse(SEsMgr.IsPSMixedCase(str.ToString()));
            // Appends Count - 1 mixed tokens interleaved with clean ones, keeping the number of
            // mixed tokens one under the threshold.
            for (int i = 1; i < SEsMgr.SEConfig.PowershellArgsThresholds.MixedCase.Count; i++)
            {
                str.Append(strMix.ToString());
                str.Append(strClean.ToString());
            }

            Assert.IsFalse(SEsMgr.IsPSMixedCase(str.ToString()));
            // A further clean token lengthens the text without adding a mixed token, and the test
            // still expects no detection.
            str.Append(strClean.ToString());
            Assert.IsFalse(SEsMgr.IsPSMixedCase(str.ToString()));
            // This mixed token is the Count-th one, which the test expects to trip the check.
            str.Append(strMix.ToString());
            Assert.IsTrue(SEsMgr.IsPSMixedCase(str.ToString()));
        }

        [TestMethod]
        public void VariableTest()
        {
            SignaturesInitForTests();

            // getting suspicious events
            SuspiciousEvents SEsMgr = SuspiciousEvents.Instance;
            StringBuilder str = new StringBuilder();

            str.Append(_benignArgsExample);
            Assert.IsFalse(SEsMgr.IsPSVariable(str.ToString()));

            for (int i = 1; i < SEsMgr.SEConfig.PowershellArgsThresholds.Variable.Count; i++)
            {
                // Each fragment assigns a dollar-prefixed variable, the pattern IsPSVariable is
                // exercised on.
                str.Append(" $name=value;");
            }
            Assert.IsFalse(SEsMgr.IsPSVariable(str.ToString()));

            str.Append(" $name=value;");
            Assert.IsTrue(SEsMgr.IsPSVariable(str.ToString()));
        }

        [TestMethod]
        public void WhiteSpacesTest()
        {
            SignaturesInitForTests();

            // getting suspicious events
            SuspiciousEvents SEsMgr = SuspiciousEvents.Instance;
            StringBuilder str = new StringBuilder();

            str.Append(_benignArgsExample);
            Assert.IsFalse(SEsMgr.IsPSWhiteSpaces(str.ToString()));

            // The appended spaces follow the last word with nothing between them, forming a single
            // trailing run of Count - 1 spaces.
            for (int i = 1; i < SEsMgr.SEConfig.PowershellArgsThresholds.WhiteSpaces.Count; i++)
            {
                str.Append(' ');
            }
            Assert.IsFalse(SEsMgr.IsPSWhiteSpaces(str.ToString()));

            // The trailing run reaches Count spaces here; the benign text's single spaces were
            // present throughout without a hit.
            str.Append(' ');
            Assert.IsTrue(SEsMgr.IsPSWhiteSpaces(str.ToString()));
        }
    }
}
