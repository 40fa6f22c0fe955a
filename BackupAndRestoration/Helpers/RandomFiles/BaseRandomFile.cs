using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.Text;
using BackupAndRestoration.Helpers.Logging;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// A decoy: a valid file of its type with random content, dated some time in the past.
    /// </summary>
    public abstract class BaseRandomFile
    {
        protected BaseRandomFile(RandomFileName fileName)
        {
            this.FileName = fileName;
        }

        protected RandomFileName FileName { get; private set; }

        protected Random Random
        {
            get { return this.FileName.Random; }
        }

        /// <summary>
        /// The writer for the file's extension, or null when there is none. The buffers are not
        /// needed: the content is written at once.
        /// </summary>
        public static BaseRandomFile CreateRandomFile(RandomFileName fileName, BufferManager buffers)
        {
            switch (fileName.Extension)
            {
                case Extension.lnk:
                    return new LnkRandomFile(fileName);
                case Extension.txt:
                case Extension.csv:
                case Extension.rtf:
                    return new TextRandomFile(fileName);
                case Extension.pdf:
                    return new PdfRandomFile(fileName);
                case Extension.png:
                    return new PngRandomFile(fileName);
                case Extension.docx:
                case Extension.xlsx:
                    return new OfficeRandomFile(fileName);
                default:
                    return null;
            }
        }

        public bool WriteFile()
        {
            try
            {
                File.WriteAllBytes(this.FileName.FullPath, this.CreateContent());

                File.SetLastWriteTime(this.FileName.FullPath, DateTime.Now.AddDays(-this.Random.Next(1, 700)));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(LogLevel.ERROR, this.GetType(), "WriteFile {0} failed", this.FileName.FullPath, ex);
                return false;
            }
        }

        protected abstract byte[] CreateContent();

        protected string Sentence()
        {
            string text = string.Join(" ", Enumerable.Range(0, this.Random.Next(6, 15)).Select(i => RandomExtension.Words[this.Random.Next(RandomExtension.Words.Length)]));
            return char.ToUpperInvariant(text[0]) + text.Substring(1) + ".";
        }

        protected string Paragraph()
        {
            var paragraph = new StringBuilder();
            for (int i = this.Random.Next(2, 6); i > 0; i--)
            {
                paragraph.Append(this.Sentence()).Append(i > 1 ? " " : string.Empty);
            }

            return paragraph.ToString();
        }
    }
}
