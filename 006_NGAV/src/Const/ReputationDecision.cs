namespace NGAV.Const
{
    /// <summary>
    /// Values are explicit and ordered so that Suspicious and Malicious are the highest; NoExistYet
    /// is the 0 default.
    /// </summary>
    public enum ReputationDecision
    {
        NoExistYet = 0,        // No data exists in repository. 
        Error = 1,          // RepuationProxyService couldn't fetch info 

        Trusted = 2,        // The file is found trustworthy.
        Unknown = 3,        // The file is unknown.
        NotValid = 4,       // The lookup was invalid.
        Suspicious =5,
        Malicious =6    // The file is known to be malicious.
    }
}
