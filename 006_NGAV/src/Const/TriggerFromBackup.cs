/*
 * Trigger sources; each non-zero member is a distinct single bit: 0x20, 0x40 and 0x80.
 */
namespace NGAV.Const
{
    public enum TriggerFromBackup
    {
        Unknown = 0,
        DummyPotFilesModified = 0x20,
        MBRDetection = 0x40,
        FsScan = 0x80,
    }
}
