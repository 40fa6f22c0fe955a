/*
 * Pairs a parsed indicator's name and logic with its info object. The constructor calls
 * CreatePattern on the info before storing it, and validation is delegated to that info.
 */
using NGAV.Const;
using NGAV.Core.DataAggregation.Process;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Logging;

namespace NGAV.Core.DataAggregation.Indicators
{
    public class Indicator
    {
        public string ID { get; set; }

        public ParserBaseIndicatorInfo Info { get; set; }

        public IndicatorLogic IndicatorLogic { get; set; }

        public Indicator(ParserBaseIndicator baseIndicator, ParserBaseIndicatorInfo info)
        {
            // The pattern is built on the caller's info object itself, before it is stored, so the
            // caller's reference sees the change too.
            info.CreatePattern();

            ID = baseIndicator.name;
            IndicatorLogic = baseIndicator.IndicatorLogic;
            Info = info;
        }

        public void Validate()
        {
            Info.IsValid();
        }

        public override string ToString()
        {
            return string.Format("\n            Indicator Name: {0}\n            Indicator Info {1}", ID, Info.ToString());
        }
    }
}
