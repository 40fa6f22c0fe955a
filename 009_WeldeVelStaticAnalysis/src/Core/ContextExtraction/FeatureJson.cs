/*
 * Declares a class holding only a private FileInfo field.
 */
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction
{
    class FeatureJson
    {
        FileInfo basicInfo;

    }
}
