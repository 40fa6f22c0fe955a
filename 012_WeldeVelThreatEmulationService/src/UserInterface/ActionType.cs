/*
 * Action states, mostly requested/completed pairs; values number from zero, so inserting members
 * shifts later values.
 */
namespace WeldeVel.ThreatEmulation.Service.UserInterface
{
    public enum ActionType
    {
        Ignored,
        NotTreated,
        DeleteRequested,
        Deleted,
        QuarantineRequested,
        Quarantined,
        BackupRequested,
        BackedUp,
        PreventRequested,
        Prevented,
        Detected,
    }
}
