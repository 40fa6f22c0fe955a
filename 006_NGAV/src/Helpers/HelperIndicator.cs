/*
 * Links parsed indicators to the loaded signature set. One method pulls the type-specific info
 * object out of an indicator, and the other checks whether an indicator name is among the engine's
 * loaded indicators for a data type.
 */
using System;
using System.Linq;
using NGAV.Core.Signatures;
using NGAV.Const;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Core.Parser;

namespace NGAV.Helpers
{
    public class HelperIndicator
    {
        public static ParserBaseIndicatorInfo FactoryIndicatorInfo(ParserBaseIndicator baseIndocator)
        {
            // The IndicatorType tag must agree with the object's class: a mismatch makes the
            // as-cast give null and the field read throw. An unlisted type throws FormatException
            // naming the indicator.
            switch (baseIndocator.IndicatorType)
            {
                case DataType.File:
                    return (baseIndocator as FileIndicator).fileIndicatorInfo;
                case DataType.Network:
                    return (baseIndocator as NetIndicator).netIndicatorInfo;
                case DataType.Process:
                    return (baseIndocator as PsIndicator).psIndicatorInfo;
                case DataType.Registry:
                    return (baseIndocator as RegIndicator).regIndicatorInfo;
                case DataType.Script:
                    return (baseIndocator as ScriptIndicator).scriptIndicatorInfo;
                case DataType.External:
                    return (baseIndocator as Core.Parser.ExternalIndicator).externalIndicatorInfo;
                default:
                    throw new FormatException(string.Format("Failed to find indicator type for indicator Name: {0}", baseIndocator.name));
            }
        }

        public static bool IndicatorIsLoadedToEngine(string indicatorName, DataType dataType)
        {
            if (!Core.Signatures.Signatures.Instance.Indicators.ContainsKey(dataType))
            {
                return false;
            }

            // Only the name is lower-cased, so an ID matches only if it is stored in lower case.
            return Core.Signatures.Signatures.Instance.Indicators[dataType].Any(ind => ind.ID == indicatorName.ToLower());
        }
    }
}
