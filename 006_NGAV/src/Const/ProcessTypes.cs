/*
 * Process role with explicit values: 0 is unknown, 1 is root and 2 is child.
 */
namespace NGAV.Const
{
    public enum ProcessTypes
    {
        Unknown = 0,
        Root = 1,
        Child = 2
    }
}
