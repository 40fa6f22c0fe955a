/*
 * Process operation with explicit values: 0 is unknown, 1 is started and 2 is stopped.
 */
namespace NGAV.Const
{
    public enum ProcessOp
    {
        Unknown = 0,
        Started = 1,
        Stopped = 2
    }
}
