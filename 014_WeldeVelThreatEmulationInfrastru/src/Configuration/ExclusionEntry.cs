using System.Linq;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    /// <summary>
    /// One row of an exclusion file (JSON): the file and process properties it excludes.
    /// </summary>
    public class ExclusionEntry
    {
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public string ProcessPath { get; set; }
        public string ProcessMd5 { get; set; }
        public string ProcessOriginalName { get; set; }
        public string ProcessSignerName { get; set; }

        /// <summary>
        /// An entry excludes something only when it names at least one property.
        /// </summary>
        public bool Valid
        {
            get
            {
                return new[] { FilePath, FileType, Md5, Sha1, ProcessPath, ProcessMd5, ProcessOriginalName, ProcessSignerName }
                    .Any(v => !string.IsNullOrEmpty(v));
            }
        }
    }

    /// <summary>
    /// What the file monitor does with what the BM policy blocks.
    /// </summary>
    public enum OperatingModeEnum
    {
        Off,
        Block,
        Silent,
        // The cpepmon bridge's names (012) for the same modes.
        Disabled = Off,
        Prevent = Block,
        Prevention = Block,
        Detect = Silent,
        SimplePrevent
    }

    public enum RuleActionEnum
    {
        Ignore,
        Block,
        Detect,
        Default,
        // The cpepmon bridge's decisions (012).
        NotDefined,
        Unknown,
        Skip,
        Allow,
        Inspect,
        Prevent,
        Background,
        Wait4Verdict
    }

    public enum RuleTypeEnum
    {
        Path,
        ProcessPath,
        ProcessMd5,
        FileMd5,
        FileSha1,
        FileType,
        ProcessOriginalFilename,
        ProcessSigner,
        DomainName
    }
}
