using System.Collections.Generic;
using System.Text;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// A one-page PDF of random text.
    /// </summary>
    public class PdfRandomFile : BaseRandomFile
    {
        public PdfRandomFile(RandomFileName fileName)
            : base(fileName)
        {
        }

        protected override byte[] CreateContent()
        {
            var page = new StringBuilder("BT /F1 11 Tf 72 740 Td 14 TL\n");
            for (int i = this.Random.Next(8, 45); i > 0; i--)
            {
                page.AppendFormat("({0}) Tj T*\n", this.Sentence());
            }

            page.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", page.Length, page),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }

            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            offsets.ForEach(offset => pdf.AppendFormat("{0:D10} 00000 n \n", offset));
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
