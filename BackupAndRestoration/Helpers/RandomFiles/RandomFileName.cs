using System;
using System.IO;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// Where a decoy is written, and the random source of its name and content.
    /// </summary>
    public class RandomFileName
    {
        /// <summary>
        /// A random name in directory, e.g. "Budget 2019 [suffix].xlsx".
        /// </summary>
        public RandomFileName(Random random, string directory, string suffix, Extension extension)
        {
            this.Random = random;
            this.Extension = extension;
            string name = random.RandomSynonymWords(RandomExtension.Words[random.Next(RandomExtension.Words.Length)]);
            this.FullPath = Path.Combine(directory, string.Format("{0}{1}.{2}", name, string.IsNullOrEmpty(suffix) ? string.Empty : " " + suffix, extension));
        }

        public RandomFileName(string path, Extension extension)
        {
            this.Random = new Random(Guid.NewGuid().GetHashCode());
            this.Extension = extension;
            this.FullPath = path;
        }

        public Random Random { get; private set; }

        public Extension Extension { get; private set; }

        public string FullPath { get; set; }
    }
}
