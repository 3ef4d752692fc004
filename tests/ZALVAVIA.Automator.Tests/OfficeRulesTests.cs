using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The Office plug-in (ZALVAVIA.Automator.Office): Excel (EPPlus) and Word (Open XML) rules run by the engine on
    /// small profiles over .xlsx and .docx files the tests make.
    /// </summary>
    public class OfficeRulesTests
    {
        const string XOpen = "{800F787D-04CC-4DA3-8A92-325229140BCE}", XSave = "{E9CE0FE3-314C-4114-8925-FA9B76295456}",
            XClose = "{BB4FE381-93DC-4952-98F7-C708809C01C1}", XAddSheet = "{0455C5F9-9E77-4A4D-98AC-9DAA9D986FA5}",
            XRemoveSheet = "{6CCAB1A5-878C-47E0-ABDD-98B24DC6F37B}", XGet = "{F22CEB2F-D91D-4C35-A17B-A379C7DDCE01}",
            XSet = "{9B19BDA4-4A8F-4576-80CF-B64DA48F2C65}", XGetFont = "{EBED4897-B6AE-4E3C-A114-0E360849CFAE}",
            XStyle = "{FE838F26-6F94-4D30-99D7-0DE7A4636B40}", XSegment = "{BEB6603C-8D57-49F5-BEEC-03EDBBB959AF}",
            WOpen = "{B1C3059E-8BD7-417C-97F2-6A55FBA49E51}", WNext = "{B72A79EA-8E23-4336-8E17-A0D4B186D5A3}",
            WClose = "{92A1A331-B916-4D0B-AC57-268D826CD80B}", WText = "{DA17EB47-7A5C-4B3A-940A-F1C44088808F}";

        /// <summary>
        /// Rules of one group, numbered in order; "k=v" pairs, the error of each rule saved to r_err_&lt;n&gt;.
        /// </summary>
        static string Rules(params string[][] rules)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < rules.Length; i++)
            {
                // Splits at the first "=" only, so "value==B1*2+1" keeps "=B1*2+1" as the value.
                var p = rules[i].Skip(1).Select(kv => kv.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv[1]);
                // Each rule gets its own error variable unless one is given, so r_err_<n> always
                // belongs to rule n.
                if (!p.ContainsKey("save_error_to"))
                    p["save_error_to"] = "r_err_" + (i + 1);
                // Rule ids and names are 1-based: the nth rule is "r<n>", which is how
                // Findings("r16") and r_err_16 line up.
                sb.Append(EngineRun.Rule((i + 1).ToString(), "r" + (i + 1), rules[i][0], p));
            }
            return EngineRun.Group("1", "g1", sb.ToString());
        }

        static string[] R(string meta, params string[] kv)
        {
            return new[] { meta }.Concat(kv).ToArray();
        }

        [Fact]
        public void ExcelWorkbookSheetsAndCells()
        {
            using (var run = new EngineRun())
            {
                string f = Path.Combine(run.AppPath, "t.xlsx"), f2 = Path.Combine(run.AppPath, "t2.xlsx");
                string fp = "file_path=" + f;
                run.RunProfile(Rules(
                    R(XOpen, fp, "create_if_not_exists=true", "worksheet=Sheet1"),
                    R(XAddSheet, fp, "worksheet=Data"),
                    R(XAddSheet, fp, "worksheet=Data"),
                    R(XRemoveSheet, fp, "worksheet=data"),
                    R(XSet, fp, "worksheet=Sheet1", "address=A2", "value=42"),
                    R(XSet, fp, "worksheet=Sheet1", "row=1", "column=2", "value=7"),
                    R(XSet, fp, "worksheet=Sheet1", "address=A1", "value==B1*2+1", "calculate_formulas=true"),
                    R(XGet, fp, "worksheet=Sheet1", "address=A1", "save_result_to=r_a1"),
                    R(XGet, fp, "worksheet=Sheet1", "row=x", "column=1"),
                    R(XGet, fp, "worksheet=Data", "save_result_to=r_none"),
                    R(XSave, fp, "save_as=" + f2),
                    R(XClose, "file_path=" + f2),
                    R(XOpen, fp),
                    R(XOpen, "file_path=" + f2),
                    R(XGet, "file_path=" + f2, "worksheet=Sheet1", "row=2", "column=1", "save_result_to=r_a2"),
                    R(XRemoveSheet, "file_path=" + f2, "worksheet=Data", "report_error=true"),
                    R(XGet, "file_path=" + f2, "worksheet=Data", "address=A1", "report_error=true")));
                // The first add of "Data" succeeds, so r_err_2 is either unset or empty.
                Assert.Equal("", run.Var<string>("r_err_2", ""));
                // Adding the same worksheet name again fails.
                Assert.Contains("already contains a worksheet named \"Data\"", run.Var<string>("r_err_3"));
                // Removing "data" fails, so the sheet name must match case exactly.
                Assert.Contains("does not contain a worksheet with the name \"data\"", run.Var<string>("r_err_4"));
                // A1 = B1*2+1 with B1 = 7 gives 7*2+1 = 15, read back as a double once
                // calculate_formulas is set.
                Assert.Equal(15.0, run.Var<object>("r_a1"));
                // "x" as row cannot be converted.
                Assert.Contains("Unable to convert the row and column", run.Var<string>("r_err_9"));
                // Rule 10 gives neither row and column nor address.
                Assert.StartsWith("You have to specify either row and column or address", run.Var<string>("r_err_10"));
                Assert.True(File.Exists(f2));
                // Rule 13 reopens t.xlsx, which was only saved as t2.xlsx and so never written to
                // disk under its own name.
                Assert.Equal("Unable to load the document \"" + f + "\". The document does not exist.", run.Var<string>("r_err_13"));
                // A2 comes back from the reopened t2.xlsx as the string "42", unlike the
                // calculated double in A1.
                Assert.Equal("42", run.Var<object>("r_a2"));
                // Removing Data from t2.xlsx succeeds without a finding. Reading Data!A1
                // afterwards fails and, with report_error, gives one finding.
                Assert.Equal(0, run.Findings("r16"));
                Assert.Equal(1, run.Findings("r17"));
            }
        }

        [Fact]
        public void ExcelStylesAndRichText()
        {
            using (var run = new EngineRun())
            {
                string fp = "file_path=" + Path.Combine(run.AppPath, "s.xlsx"), ws = "worksheet=Sheet1";
                // Parameters the profile editor writes empty do not take the code's defaults.
                string b1 = "address=B1", mode = "mode=append", size = "font_size=12", va = "vertical_alignment=None";
                run.RunProfile(Rules(
                    R(XOpen, fp, "create_if_not_exists=true", ws),
                    R(XSet, fp, ws, "address=A1", "value=x"),
                    R(XStyle, fp, ws, "address=A1", "background_color=Yellow", "font_color=#FFFF0000", "border_style=Thin", "border=top"),
                    R(XGetFont, fp, ws, "address=A1", "save_result_to=r_f"),
                    R(XStyle, fp, ws, "address=A1", "border_style=thin"),
                    R(XStyle, fp, ws, "address=A1", "border_color=Blue", "border=middle"),
                    R(XStyle, fp, ws, "address=A1", "font_color=#12345"),
                    R(XSegment, fp, ws, b1, mode, size, va, "text=Hello ", "is_bold=true"),
                    R(XSegment, fp, ws, b1, mode, size, va, "text=World", "font_color=0000FF", "is_italic=true"),
                    R(XSegment, fp, ws, b1, size, va, "mode=insert", "index=0", "text=> "),
                    R(XSegment, fp, ws, b1, mode, size, "text=y", "vertical_alignment=none"),
                    R(XSegment, fp, ws, b1, size, va, "mode=foo", "index=0"),
                    R(XGet, fp, ws, "address=B1", "save_result_to=r_b1", "save_rich_text_to=r_seg"),
                    R(XSet, fp, ws, "address=C1", "rich_text={{r_seg}}"),
                    R(XGet, fp, ws, "address=C1", "save_result_to=r_c1", "save_rich_text_to=r_seg2")));
                // Structured results are kept in "<name>_", and the named variable itself holds
                // that variable name.
                string font = run.Var<string>("r_f_");
                // A style rule that succeeds leaves its error variable unset (null), not empty.
                Assert.Null(run.Var<string>("r_err_3"));
                Assert.Equal("r_f_", run.Var<string>("r_f"));
                Assert.Contains("<FontColor>#FFFF0000</FontColor>", font);
                // The cell's own font reports Index -1.
                Assert.Contains("<Index>-1</Index>", font);
                Assert.Contains("<Text>x</Text>", font);
                // Border style names are matched by case: "Thin" passes, "thin" fails.
                Assert.StartsWith("The border style \"thin\" is not valid", run.Var<string>("r_err_5"));
                // Only named borders such as "top" are accepted; "middle" is not one of them.
                Assert.Equal("No border with the name \"middle\" is specified", run.Var<string>("r_err_6"));
                // "#12345" has five hex digits and is not taken as a colour.
                Assert.StartsWith("There is no color named \"#12345\"", run.Var<string>("r_err_7"));
                // "None" is accepted but "none" is not.
                Assert.Equal("The vertical alignment \"none\" is unknown", run.Var<string>("r_err_11"));
                // Only the modes used above are accepted; "foo" fails with nothing added.
                Assert.Equal("The mode \"foo\" is unknown", run.Var<string>("r_err_12"));
                // "Hello " (bold) and "World" are appended, then "> " is inserted at index 0.
                // Rules 11 and 12 fail and add nothing.
                Assert.Equal("> Hello World", run.Var<object>("r_b1"));
                var seg = XDocument.Parse(run.Var<string>("r_seg_")).Root.Elements("Segment").ToList();
                Assert.Equal(new[] { "> ", "Hello ", "World" }, seg.Select(e => (string)e.Element("Text")));
                Assert.Equal(new[] { "false", "true", "false" }, seg.Select(e => (string)e.Element("IsBold")));
                // The colour "0000FF" is read back as "#FF0000FF", with alpha FF put in front.
                Assert.Equal("#FF0000FF", (string)seg[2].Element("FontColor"));
                Assert.Equal("> Hello World", run.Var<object>("r_c1"));
                // Writing the segments into C1 through rich_text and reading them back gives the
                // same XML.
                Assert.Equal(run.Var<string>("r_seg_"), run.Var<string>("r_seg2_"));
            }
        }

        /// <summary>
        /// A .docx: a Heading1 title, a paragraph with bold and italic runs, a numbered list item,
        /// a 1x2 table, a content control holding an item numbered through its style's base style
        /// and a closing heading.
        /// </summary>
        static void WriteDocx(string path)
        {
            const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            const string ct = "application/vnd.openxmlformats-officedocument.wordprocessingml.";
            var parts = new Dictionary<string, string>
            {
                { "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/word/document.xml\" ContentType=\"" + ct + "document.main+xml\"/><Override PartName=\"/word/styles.xml\" ContentType=\"" + ct + "styles+xml\"/>" +
                    "<Override PartName=\"/word/numbering.xml\" ContentType=\"" + ct + "numbering+xml\"/></Types>" },
                { "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "officeDocument\" Target=\"word/document.xml\"/></Relationships>" },
                { "word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "styles\" Target=\"styles.xml\"/>" +
                    "<Relationship Id=\"rId2\" Type=\"" + rel + "numbering\" Target=\"numbering.xml\"/></Relationships>" },
                { "word/styles.xml", "<w:styles " + w + "><w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/></w:style>" +
                    "<w:style w:type=\"paragraph\" w:styleId=\"ListBase\"><w:pPr><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"1\"/></w:numPr></w:pPr></w:style>" +
                    "<w:style w:type=\"paragraph\" w:styleId=\"ListItem\"><w:basedOn w:val=\"ListBase\"/></w:style></w:styles>" },
                { "word/numbering.xml", "<w:numbering " + w + "><w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"bullet\"/></w:lvl></w:abstractNum>" +
                    "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num></w:numbering>" },
                { "word/document.xml", "<w:document " + w + "><w:body>" +
                    "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Title</w:t></w:r></w:p>" +
                    "<w:p><w:r><w:rPr><w:b/></w:rPr><w:t>Hi</w:t></w:r><w:r><w:t xml:space=\"preserve\"> </w:t></w:r><w:r><w:rPr><w:i/></w:rPr><w:t>there</w:t></w:r></w:p>" +
                    "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"1\"/></w:numPr></w:pPr><w:r><w:t>Item</w:t></w:r></w:p>" +
                    "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>A</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>B</w:t></w:r></w:p></w:tc></w:tr></w:tbl>" +
                    "<w:sdt><w:sdtContent><w:p><w:pPr><w:pStyle w:val=\"ListItem\"/></w:pPr><w:r><w:t>Ctl</w:t></w:r></w:p></w:sdtContent></w:sdt>" +
                    "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>End</w:t></w:r></w:p><w:sectPr/></w:body></w:document>" }
            };
            // The entries are written as they stand. The numbered ListItem paragraph carries no
            // numPr of its own and is numbered only through its base style ListBase.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open()))
                        writer.Write(part.Value);
        }

        [Fact]
        public void WordParagraphsAndText()
        {
            using (var run = new EngineRun())
            {
                string f = Path.Combine(run.AppPath, "d.docx"), fp = "file_path=" + f, missing = "file_path=" + Path.Combine(run.AppPath, "none.docx");
                WriteDocx(f);
                // include_spl_text adds splText, listing the styled runs of a paragraph.
                string next = "include_spl_text=true";
                run.RunProfile(Rules(
                    R(WNext, fp, "save_result_to=r_p0"),
                    R(WOpen, fp),
                    R(WNext, fp, next, "save_result_to=r_p1"),
                    R(WNext, fp, next, "save_result_to=r_p2"),
                    R(WNext, fp, next, "save_result_to=r_p3"),
                    R(WNext, fp),
                    R(WNext, fp, "save_result_to=r_p5"),
                    R(WNext, fp, "save_result_to=r_p6"),
                    R(WNext, fp),
                    R(WNext, fp, "report_error=true"),
                    R(WClose, fp),
                    R(WClose, fp),
                    R(WOpen, missing),
                    R(WText, fp, "limit_to_style=Heading1", "save_result_to=r_t1"),
                    R(WText, fp, "save_result_to=r_t2"),
                    R(WText, missing, "save_result_to=r_t3")));
                // Rule 1 reads a paragraph before the document is open.
                Assert.Equal("The document has to be loaded before using this.", run.Var<string>("r_err_1"));
                Assert.Equal("r_p1_", run.Var<string>("r_p1"));
                var p1 = XElement.Parse(run.Var<string>("r_p1_"));
                Assert.Equal("Title", (string)p1.Element("text"));
                // The heading paragraph has no numbering element.
                Assert.Null(p1.Element("numbering"));
                var p2 = XElement.Parse(run.Var<string>("r_p2_"));
                Assert.Equal("Hi there", (string)p2.Element("text"));
                // Only the bold and italic runs appear in splText; the space-only run between them
                // does not.
                Assert.Equal(new[] { "bold:Hi", "italics:there" }, p2.Element("splText").Elements("content").Select(c => (string)c.Attribute("styleCode") + ":" + c.Value));
                var p3 = XElement.Parse(run.Var<string>("r_p3_"));
                Assert.Equal("1", (string)p3.Element("numbering").Element("numberingId"));
                Assert.Equal("bullet", (string)p3.Element("numbering").Element("level").Element("lvl").Element("numFmt").Attribute("val"));
                var p5 = XElement.Parse(run.Var<string>("r_p5_"));
                // Rule 6 reads table cell A and rule 7 reads cell B, at column 1 and row 0, both
                // counted from 0.
                Assert.Equal(new[] { "B", "1", "0" }, new[] { (string)p5.Element("text"), (string)p5.Element("table").Element("column"), (string)p5.Element("table").Element("row") });
                // Rule 8 reads "Ctl" inside the content control, numbered through ListItem's base
                // style with numId 1.
                Assert.Equal("1", (string)XElement.Parse(run.Var<string>("r_p6_")).Element("numbering").Element("numberingId"));
                // Rule 9 reads "End", so rule 10 finds no paragraph left. Even with report_error,
                // that adds no finding.
                Assert.Equal("No more paragraphs available.", run.Var<string>("r_err_10"));
                Assert.Equal(0, run.Findings("r10"));
                // The first close succeeds; the second, on a document already closed, fails.
                Assert.Equal("", run.Var<string>("r_err_11", ""));
                Assert.Equal("The document \"" + f + "\" was not open", run.Var<string>("r_err_12"));
                Assert.StartsWith("Unable to load the document \"" + Path.Combine(run.AppPath, "none.docx") + "\"", run.Var<string>("r_err_13"));
                // limit_to_style keeps the Heading1 paragraphs. The content control block is not
                // entered and gives this debug line instead, matched exactly as written out.
                Assert.Equal(string.Join(System.Environment.NewLine, "Title", "DEBUG: Unknonwn Element type: DocumentFormat.OpenXml.Wordprocessing.SdtBlock", "End", ""), run.Var<string>("r_t1"));
                // The full text is the paragraphs and cells joined by NewLine, with a NewLine
                // after the last one.
                Assert.StartsWith(string.Join(System.Environment.NewLine, "Title", "Hi there", "Item", "A", "B", ""), run.Var<string>("r_t2"));
                Assert.StartsWith("Unable to extract the text from the word document.", run.Var<string>("r_err_16"));
                // A missing document gives an error and an empty result, not an unset one.
                Assert.Equal("", run.Var<string>("r_t3"));
            }
        }
    }
}
