/*
 * Action taken on a detection; values run 0 to 2, with Unknown as the default.
 */
namespace NGAV.Const
{
    public enum EnforcementAction
    {
        Unknown,
        Ignore,
        Terminate
    }
}
