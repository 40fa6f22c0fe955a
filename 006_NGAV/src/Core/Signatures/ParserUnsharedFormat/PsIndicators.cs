/*
 * Describes a process indicator in the unshared signature format. PsIndicator sets its
 * IndicatorType to DataType.Process and holds a PsIndicatorInfo whose five attributes, for path,
 * arguments, MD5, signer and invalid signer, each carry their own regex patterns. CreatePattern
 * compiles every attribute with the same unique setting, and IsValid counts compiled regexes
 * rather than raw patterns, so it only sees patterns that CreatePattern has already compiled.
 * PsIndicators wraps a list of these indicators.
 */
using NGAV.Const;
using NGAV.Core.Exceptions;
using NGAV.Logging;
using System.Collections.Generic;

namespace NGAV.Core.Signatures.ParserUnsharedFormat
{
    /// <summary>
    /// The five attribute classes add nothing to ParserBaseIndicatorAttribute; they only give each
    /// attribute of PsIndicatorInfo its own type.
    /// </summary>
    public class PsIndicatorPath : ParserBaseIndicatorAttribute
    {
    }

    public class PsIndicatorArgs : ParserBaseIndicatorAttribute
    {
    }

    public class PsIndicatorMd5 : ParserBaseIndicatorAttribute
    {
    }

    public class PsIndicatorSigner : ParserBaseIndicatorAttribute
    {
    }

    public class PsIndicatorInvalidSigner : ParserBaseIndicatorAttribute
    {
    }

    public class PsIndicatorInfo : ParserBaseIndicatorInfo
    {
        public PsIndicatorPath psIndicatorPath { get; set; }
        public PsIndicatorArgs psIndicatorArgs { get; set; }
        public PsIndicatorMd5 psIndicatorMd5 { get; set; }
        public PsIndicatorSigner psIndicatorSigner { get; set; }
        public PsIndicatorInvalidSigner psIndicatorInvalidSigner { get; set; }

        public PsIndicatorInfo()
        {
            psIndicatorPath = new PsIndicatorPath();
            psIndicatorArgs = new PsIndicatorArgs();
            psIndicatorMd5 = new PsIndicatorMd5();
            psIndicatorSigner = new PsIndicatorSigner();
            psIndicatorInvalidSigner = new PsIndicatorInvalidSigner();
        }

        /// <summary>
        /// An attribute counts as present only if CreateRegexPattern added at least one regex to
        /// its RegexPattens.
        /// </summary>
        public override void IsValid()
        {

            int notEmptyPatternsCounter = 0;
            if (psIndicatorPath.RegexPattens.Count != 0) notEmptyPatternsCounter++;

            if (psIndicatorArgs.RegexPattens.Count != 0) notEmptyPatternsCounter++;

            if (psIndicatorMd5.RegexPattens.Count != 0) notEmptyPatternsCounter++;

            if (psIndicatorSigner.RegexPattens.Count != 0) notEmptyPatternsCounter++;

            if (psIndicatorInvalidSigner.RegexPattens.Count != 0) notEmptyPatternsCounter++;

            if (notEmptyPatternsCounter == 0)
            {
                throw new IndicatorNotValidException("All_Patterns_Are_Empty");
            }

            // Example: with unique set, patterns on both path and MD5 give a counter of 2 and
            // throw; patterns on path alone give 1 and pass.
            if (Count.unique == true && notEmptyPatternsCounter != 1)
            {
                throw new IndicatorNotValidException("Unique_Attribute_Not_Allowed_In_Multiply_Patterns_Types");
            }
        }

        /// <summary>
        /// Passing the same unique flag to each attribute means each pattern becomes its own Regex
        /// when it is set; otherwise each attribute compiles one alternation. Attributes without
        /// patterns are skipped.
        /// </summary>
        public override void CreatePattern()
        {
            psIndicatorPath.CreateRegexPattern(Count.unique);
            psIndicatorArgs.CreateRegexPattern(Count.unique);
            psIndicatorMd5.CreateRegexPattern(Count.unique);
            psIndicatorSigner.CreateRegexPattern(Count.unique);
            psIndicatorInvalidSigner.CreateRegexPattern(Count.unique);
        }
        public override string ToString()
        {

            return string.Format(
           @"
                PsIndicatorPath: {0}
                PsIndicatorArgs: {1}
                PsIndicatorMd5: {2}
                PsIndicatorSigner: {3},
                PsIndicatorInvalidSigner: {4},
                Count: {5}",
            psIndicatorPath.ToString(),
            psIndicatorArgs.ToString(),
            psIndicatorMd5.ToString(),
            psIndicatorSigner.ToString(),
            psIndicatorInvalidSigner.ToString(),
            Count.ToString()
           );
        }
    }
    public class PsIndicator : ParserBaseIndicator
    {
        public PsIndicatorInfo psIndicatorInfo { get; set; }

        public PsIndicator()
        {
            psIndicatorInfo = new PsIndicatorInfo();
            // The process type is fixed here; ParserManager uses IndicatorType as the key that
            // groups indicators in Signatures.Instance.Indicators.
            IndicatorType = DataType.Process;
        }
    }

    public class PsIndicators
    {

        public List<PsIndicator> psIndicators { get; set; }

        public PsIndicators()
        {
            psIndicators = new List<PsIndicator>();
        }

    }
}
