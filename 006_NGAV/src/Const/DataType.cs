/*
 * Kinds of record data, valued 0 to 6 in declaration order, with Unknown first.
 */
namespace NGAV.Const
{
    public enum DataType
    {
        Unknown,
        File,
        Network,
        Process,
        Registry,
        Script,
        External,
    }
}
