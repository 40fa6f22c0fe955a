/*
 * Defines parser types for external indicators: an info class whose pattern and validation steps
 * do nothing and whose text form is empty, an indicator that is tagged as DataType.External and
 * carries a name and that info, and a container holding a list of such indicators.
 */
using System.Collections.Generic;
using NGAV.Const;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Helpers;
using NGAV.Logging;

namespace NGAV.Core.Parser
{
    public class ExternalIndicatorInfo : ParserBaseIndicatorInfo
    {
        public ExternalIndicatorInfo()
        {
        }

        public override void CreatePattern()
        {
            //Not in use
        }
        public override void IsValid()
        {
            //Not in use
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
    public class ExternalIndicator : ParserBaseIndicator
    {
        public ExternalIndicatorInfo externalIndicatorInfo { get; set; }
        public string externalIndicatorName { get; set; }

        public ExternalIndicator()
        {
            externalIndicatorInfo = new ExternalIndicatorInfo();
            // Tags the indicator as external so it is handled as DataType.External instead of as
            // another indicator kind.
            IndicatorType = DataType.External;
        }
    }
    public class ExternalIndicators
    {
        public List<ExternalIndicator> externalIndicators { get; set; }

        public ExternalIndicators()
        {
            // Starts empty so a holder with no indicators still has a non-null list.
            externalIndicators = new List<ExternalIndicator>();
        }
        
    }
}
