// Stand-in for ReputationProvider.Entities.TC.Enum.ResponseCode, the reputation service's status of
// one answer.
namespace ReputationProvider.Entities.TC.Enum
{
    public enum ResponseCode
    {
        Success,
        InvalidParams,
        LicenseError,
        FileMimeIgnored
    }
}
