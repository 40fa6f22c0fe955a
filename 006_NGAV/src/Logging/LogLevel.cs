/*
 * Log levels ordered from 0 (All) to 5 (Crit).
 */
namespace NGAV.Logging
{
    public enum LogLevel
    {
        All	                = 0,
	    Trace		        = 1,
	    Info		        = 2,
	    Warn		        = 3,
	    Error		        = 4,
        Crit                = 5
    }
}
