/*
 * File categories; Unknown is 0 and therefore the default value.
 */
namespace NGAV.Const
{
    public enum FileMagicType
    {
        Unknown,
        Executable,
        Office
    }
}
