using System.Text;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// Plain text, CSV and RTF decoys.
    /// </summary>
    public class TextRandomFile : BaseRandomFile
    {
        public TextRandomFile(RandomFileName fileName)
            : base(fileName)
        {
        }

        protected override byte[] CreateContent()
        {
            var text = new StringBuilder();
            int lines = this.Random.Next(4, 30);
            switch (this.FileName.Extension)
            {
                case Extension.csv:
                    text.Append("Date,Item,Quantity,Amount\r\n");
                    for (int i = 0; i < lines; i++)
                    {
                        text.AppendFormat("2{0:D3}-{1:D2}-{2:D2},{3},{4},{5}.{6:D2}\r\n", this.Random.Next(10, 26), this.Random.Next(1, 13), this.Random.Next(1, 29),
                            RandomExtension.Words[this.Random.Next(RandomExtension.Words.Length)], this.Random.Next(1, 50), this.Random.Next(1, 5000), this.Random.Next(100));
                    }

                    break;
                case Extension.rtf:
                    text.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\f0\fs22 ");
                    for (int i = 0; i < lines / 3 + 1; i++)
                    {
                        text.Append(this.Paragraph()).Append(@"\par ");
                    }

                    text.Append("}");
                    break;
                default:
                    for (int i = 0; i < lines / 3 + 1; i++)
                    {
                        text.Append(this.Paragraph()).Append("\r\n\r\n");
                    }

                    break;
            }

            return Encoding.ASCII.GetBytes(text.ToString());
        }
    }
}
