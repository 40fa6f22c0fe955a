/*
 * Bit flags for log targets. Null is an alias of None (0), and LocalFile | Console gives 3.
 */
using System;

namespace NGAV.Logging
{
    [Flags]
    public enum LogDestination : int
    {
        None                 = 0,
        Null                 = None,
        LocalFile            = 1 << 0,
        Console              = 1 << 1
    }
}
