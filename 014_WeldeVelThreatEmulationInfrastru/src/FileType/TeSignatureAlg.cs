using System.Runtime.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.FileType
{
    [DataContract]
    public enum OffsetMethod
    {
        /// <summary>
        /// Members carry no explicit values, so DataContract serializes them by name; renaming one
        /// breaks stored or exchanged data.
        /// </summary>
        [EnumMember]
        TeFsOffsetBegin,
        [EnumMember]
        TeFsOffsetEnd,
        [EnumMember]
        TeFsOffsetUpTo,
        [EnumMember]
        TeFsOffsetMax,
        TE_OM_FIXED = TeFsOffsetBegin
    }

    // add sig position type to the signature offset
    [DataContract]
    public enum SigPosTypeEnum
    {
        // fixed pos sig
        [EnumMember]
        Fixed,
        // sig may be any where in the offset   
        [EnumMember]
        Floating,
    }
}
