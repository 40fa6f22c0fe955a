// Stand-in for FR.Entities.Core.FileClassification, the reputation service's verdict on a file.
namespace FR.Entities.Core
{
    public enum FileClassification
    {
        Unknown,
        GoodFile,
        BadFile,
        Neutral,
        Uncertain,
        UncertainFile
    }
}
