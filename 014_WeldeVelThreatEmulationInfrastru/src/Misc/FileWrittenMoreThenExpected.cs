using System;

namespace WeldeVel.ThreatEmulation.Infrastructure.Misc
{
    /// <summary>
    /// More bytes were written than the caller asked for.
    /// </summary>
    public class FileWrittenMoreThenExpected : Exception
    {
        public FileWrittenMoreThenExpected(string message)
            : base(message)
        {
        }
    }
}
