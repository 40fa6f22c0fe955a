/*
 * Engine run state, with explicit int values: 0 is Stopped and 1 is Started.
 */
namespace NGAV.Const
{
    public enum EngineStatus : int
    {
        Stopped = 0,
        Started = 1
    }
}
