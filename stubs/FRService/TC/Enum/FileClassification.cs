// Stand-in for ReputationProvider.Entities.TC.Enum.FileClassification, the reputation service's
// verdict on a file in the older form that 018's EnumsHelper maps. Compiled into DataCollection,
// not into FRService: 006 imports FR.Entities.Core and this namespace together, and two
// FileClassification types there would be ambiguous.
namespace ReputationProvider.Entities.TC.Enum
{
    public enum FileClassification
    {
        Malicious,
        Trusted,
        Unknown,
        Unclassified,
        SuspiciousLowRisk,
        SuspiciousHighRisk
    }
}
