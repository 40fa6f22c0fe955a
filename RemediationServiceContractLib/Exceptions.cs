using System;

namespace RemediationServiceContractLib
{
    public class RebootRequiredException : Exception
    {
        public RebootRequiredException(string message) : base(message) { }
    }

    public class ProcessNotFoundException : Exception
    {
        public ProcessNotFoundException(string message) : base(message) { }
    }

    public class FalsePositiveTerminationException : Exception
    {
        public FalsePositiveTerminationException(string message) : base(message) { }
    }

    public class FalsePositiveDeletionException : Exception
    {
        public FalsePositiveDeletionException(string message) : base(message) { }
    }

    public class PartialFailureException : Exception
    {
        public PartialFailureException(string message) : base(message) { }
    }

    public class ProcessTerminationFailureException : Exception
    {
        public ProcessTerminationFailureException(string message) : base(message) { }
    }

    public class ServiceShutdownException : Exception
    {
        public ServiceShutdownException(string message) : base(message) { }
    }
}
