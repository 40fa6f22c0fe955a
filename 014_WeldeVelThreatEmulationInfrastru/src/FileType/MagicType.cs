/*
 * Optional header Magic values that tell 32-bit (PE32) from 64-bit (PE32+) PE images.
 */
namespace WeldeVel.ThreatEmulation.Infrastructure.FileType
{
    /// <summary>
    /// PE IMAGE_NT_HEADERS.OptionalHeader.Magic types
    /// </summary>
    enum MagicType : ushort
    {
        IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b,
        IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b
    }
}
