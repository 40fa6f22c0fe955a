/*
 * Holds one file operation reported for a process. The constructor keeps the numeric operation
 * mask, turns it into text through HelperOpMask, lowercases the path, new path and file type, and
 * tags the record as File. ToString prints every field, while ToStringStatistics drops
 * PidCreationTime and NumOpMask.
 */
using NGAV.Engine.DataAggregation.Records;
using NGAV.Const;
using NGAV.Helpers;
using NGAV.Logging;
using System;

namespace NGAV.Core.DataAggregation.Records
{
    public class RecordFile : RecordBase
    {
        private static Type _source = typeof(RecordFile);

        public string Path { get; set; }

        public string NewPath { get; set; }

        public string OpMask { get; set; }

        public long NumOpMask { get; set; }

        public string FileType { get; set; }

        #region CTor...

        public RecordFile(int pid, long creationTime, long opTime, long opMask, string path, string newPath, string fileType) : base(pid, creationTime, opTime)

        {
            this.NumOpMask = opMask;
            // NumOpMask keeps the raw bits and OpMask keeps the text that
            // HelperOpMask.MatchFileMask makes from them, so the record carries both forms of the
            // mask.
            this.OpMask = HelperOpMask.MatchFileMask(opMask);
            // Lowercasing gives every stored path one case; a null path, new path or file type
            // throws NullReferenceException here.
            this.Path = path.ToLower();
            this.NewPath = newPath.ToLower();
            this.FileType = fileType.ToLower();
            this.RecordType = DataType.File;
        }

        #endregion CTor...

        public override string ToString()
        {
            return string.Format(@"
                Record Type: {0}
                PidCreationTime: {1}
                Path: {2}
                NewPath: {3}
                OpMask: {4}
                NumOpMask: {5}
                FileType: {6}",
                this.RecordType.ToString(), this.PidCreationTime, this.Path, this.NewPath, this.OpMask,
                this.NumOpMask, this.FileType);

        }
        protected override string ToStringStatistics()
        {
            return string.Format(@"
                Record Type: {0}
                Path: {1}
                NewPath: {2}
                OpMask: {3}
                FileType {4}",
                this.RecordType.ToString(), this.Path, this.NewPath, this.OpMask, this.FileType);
        }
    }
}
