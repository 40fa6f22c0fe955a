/*
 * Lists the three content extraction modes: on, off and silent.
 */
namespace WeldeVel.StaticAnalysis.Const
{
    enum ContentExtractionMode
    {
        ON,
        OFF,
        SILENT
    }
}
