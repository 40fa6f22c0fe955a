using System.IO;
using System.IO.Compression;
using System.Text;
using static BackupAndRestoration.Globals.Enumerations;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// Office Open XML decoys: a Word document of random paragraphs or a workbook of random rows.
    /// </summary>
    public class OfficeRandomFile : BaseRandomFile
    {
        private const string Declaration = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        private const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string DocumentType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        public OfficeRandomFile(RandomFileName fileName)
            : base(fileName)
        {
        }

        protected override byte[] CreateContent()
        {
            bool isWord = this.FileName.Extension == Extension.docx;
            string main = isWord ? "word/document.xml" : "xl/workbook.xml";
            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                var types = new StringBuilder(Declaration + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>");
                types.AppendFormat("<Override PartName=\"/{0}\" ContentType=\"application/vnd.openxmlformats-officedocument.{1}\"/>", main,
                    isWord ? "wordprocessingml.document.main+xml" : "spreadsheetml.sheet.main+xml");
                if (!isWord)
                {
                    types.Append("<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                }

                Add(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
                Add(zip, "_rels/.rels", Relationships("officeDocument", main));
                if (isWord)
                {
                    Add(zip, main, this.Document());
                }
                else
                {
                    Add(zip, main, Declaration + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + DocumentType.TrimEnd('/') +
                        "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                    Add(zip, "xl/_rels/workbook.xml.rels", Relationships("worksheet", "worksheets/sheet1.xml"));
                    Add(zip, "xl/worksheets/sheet1.xml", this.Sheet());
                }
            }

            return package.ToArray();
        }

        private string Document()
        {
            var document = new StringBuilder(Declaration + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>");
            for (int i = this.Random.Next(3, 15); i > 0; i--)
            {
                document.AppendFormat("<w:p><w:r><w:t>{0}</w:t></w:r></w:p>", this.Paragraph());
            }

            return document.Append("</w:body></w:document>").ToString();
        }

        private string Sheet()
        {
            var sheet = new StringBuilder(Declaration + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Item</t></is></c><c r=\"B1\" t=\"inlineStr\"><is><t>Quantity</t></is></c><c r=\"C1\" t=\"inlineStr\"><is><t>Amount</t></is></c></row>");
            for (int row = 2, rows = this.Random.Next(5, 60); row <= rows; row++)
            {
                sheet.AppendFormat("<row r=\"{0}\"><c r=\"A{0}\" t=\"inlineStr\"><is><t>{1}</t></is></c><c r=\"B{0}\"><v>{2}</v></c><c r=\"C{0}\"><v>{3}.{4:D2}</v></c></row>",
                    row, RandomExtension.Words[this.Random.Next(RandomExtension.Words.Length)], this.Random.Next(1, 100), this.Random.Next(1, 10000), this.Random.Next(100));
            }

            return sheet.Append("</sheetData></worksheet>").ToString();
        }

        private static string Relationships(string type, string target)
        {
            return string.Format("{0}<Relationships xmlns=\"{1}\"><Relationship Id=\"rId1\" Type=\"{2}{3}\" Target=\"{4}\"/></Relationships>",
                Declaration, RelationshipsNs, DocumentType, type, target);
        }

        private static void Add(ZipArchive zip, string name, string content)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }
    }
}
