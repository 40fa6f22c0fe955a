using System;
using System.Runtime.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.File
{
    /// <summary>
    /// A file image as the cloud knows it: its hashes, size and verdict state.
    /// </summary>
    [DataContract]
    public class ImageInfo
    {
        [DataContract]
        public enum ImageStatusEnum
        {
            Unknown,
            Benign,
            Malicious,
            ImageStatusSuspicious,
            Clean = Benign,
            ImageStatusClean = Benign,
            Infected = Malicious,
            ImageStatusMalicious = Malicious
        }

        [DataContract]
        public enum VerdictSourceEnum
        {
            Unknown,
            RemoteTeX,
            RemoteAv,
            RemoteEmulation,
            RemoteCache,
            ImageCache,
            LocalWhitelist,
            ProcessWhiteList,
            ReputationTrust,
            ProcessCreatedLocalFile,
            DontProcessFileCopy,
            FileUpdated,
            UnclassifiedExt,
            SizeError,
            SkippedTransientFile,
            SkippedByBrowserHandlerOrOtherException,
            NotApplicable,
            InternalError,
            Error
        }

        [DataMember]
        public string Sha1 { get; set; }

        [DataMember]
        public string Md5 { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public ImageStatusEnum ImageStatus { get; set; }

        [DataMember]
        public ImageStatusEnum teImageStatus { get; set; }

        [DataMember]
        public ImageStatusEnum avImageStatus { get; set; }

        [DataMember]
        public VerdictSourceEnum VerdictSource { get; set; }

        /// <summary>
        /// Two images are the same when their SHA1s are, whatever the case of the hex.
        /// </summary>
        public override bool Equals(object other)
        {
            var image = other as ImageInfo;
            return image != null && string.Equals(Sha1, image.Sha1, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Sha1 == null ? 0 : Sha1.ToLowerInvariant().GetHashCode();
        }
    }
}

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud
{
    /// <summary>
    /// How sure a malicious verdict is.
    /// </summary>
    public enum VerdictConfidenceEnum
    {
        Low,
        Medium,
        High,
        LowConfidence = Low,
        MediumConfidence = Medium,
        HighConfidence = High
    }
}
