using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Entities
{
    /// <summary>
    /// A folder of the policy in which the detections named by DetectionsTypesActivate do not run.
    /// </summary>
    public class SpecialFolderExclusions
    {
        public string Path { get; set; }

        public TriggerType DetectionsTypesActivate { get; set; }
    }
}
