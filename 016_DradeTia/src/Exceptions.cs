/*
 * Defines three exception types. Each passes a message and an inner cause to Exception and adds no
 * state, so callers can tell the failures apart only by type.
 */
using System;

namespace DradeTia
{
    /// <summary>
    /// Generic exception that states the user should not continue execution.
    /// </summary>
    public class UnrecoverableException : Exception
    {
        public UnrecoverableException(string message, Exception inner)
            : base(message, inner)
        { }
    }
    public class ScriptFailedException : Exception
    {
        public ScriptFailedException(string message, Exception inner)
            : base(message, inner)
        { }
    }

    public class DBCreationFailedException : Exception
    {
        public DBCreationFailedException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
