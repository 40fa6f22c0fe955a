/*
 * PE header Machine field values, backed by ushort to match that 16-bit field.
 */
namespace WeldeVel.ThreatEmulation.Infrastructure.FileType
{
    /// <summary>
    /// PE IMAGE_FILE_MACHINE types
    /// </summary>
    enum MachineType : ushort
    {
        Native      = 0,
        I386        = 0x014c,
        Itanium     = 0x0200,
        x64         = 0x8664
    }
}
