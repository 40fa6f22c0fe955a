/*
 * Holds a path, a SID and an InternalFileInformationType together as one mutable record.
 */
namespace ARActivityDetection.Entities
{
    using System;
    public class InternalFileInformation
    {
        public string Path;
        public string Sid;
        public InternalFileInformationType Type;

        public InternalFileInformation(string path, string sid, InternalFileInformationType type)
        {
            this.Path = path;
            this.Sid = sid;
            this.Type = type;
        }
    }
}
