using System.Data.Linq.Mapping;

namespace RemediationDBLib
{
    /// <summary>
    /// Key/value facts about the database itself, such as its schema version.
    /// </summary>
    [Table]
    public class MetaDataInfo
    {
        [Column(IsPrimaryKey = true)] public MetadataInfoType Key { get; set; }
        [Column] public string Value { get; set; }
    }
}
