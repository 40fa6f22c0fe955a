/*
 * Whether an indicator is tied to a specific rule; 0 means Unknown.
 */
namespace NGAV.Const
{
    public enum IndicatorLogic
    {
        Unknown = 0,
        RelatedToSpecificRule = 1,
        NotRelatedToSpecificRule = 2,
    }
}
