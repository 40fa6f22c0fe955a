/*
 * Declares two value-only enums; the System import supplies the Obsolete attribute used below.
 */
using System;

namespace RemediationDBLib
{
    public enum DBRepairOperation
    {
        None,
        FixCorruption,
        Recreate,
        CannotHandle
    }

    public enum MetadataInfoType
    {
        [Obsolete]
        DbMajorVersion,
        [Obsolete]
        DbMinorVersion,
        DbVersion
    }
}
