using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The PDF rules (ZALVAVIA.Automator.PDF) on the PDF stand-in: small PDF files written here as bytes, checked by
    /// the engine running profiles whose first step is a "PDF/Initialization" rule.
    /// </summary>
    public class PdfRulesTests
    {
        /// <summary>
        /// GUID of the "PDF/Initialization" rule that every profile here puts first.
        /// </summary>
        const string Init = "{1721A43B-2980-4B4E-A6FD-39086D94AABD}";

        /// <summary>
        /// Writes a PDF file: objects numbered from 1 (1 is the catalog), an xref table and a
        /// trailer with the given extra entries.
        /// </summary>
        static string Pdf(string path, string version, string trailer, params string[] objects)
        {
            var sb = new StringBuilder("%PDF-" + version + "\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // The offset is taken before the "N 0 obj" header, because an xref entry points at
                // the header, not at the object body.
                offsets.Add(sb.Length);
                // Objects are numbered by position from 1, so "16 0 R" in a sample refers to the
                // sixteenth object passed.
                sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // The section starts at object 0, the head of the free list, so it has one entry more
            // than there are objects; with three objects it reads "0 4".
            sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets)
                sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            // Size counts object 0 too. /Root is always object 1, so the first object passed must
            // be the catalog.
            sb.Append("trailer\n<</Size ").Append(objects.Length + 1).Append("/Root 1 0 R").Append(trailer).Append(">>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Latin-1 maps each character to one byte, so the StringBuilder lengths used as xref
            // offsets are byte offsets in the file. A multi-byte encoding would shift every offset
            // after the first non-ASCII character.
            File.WriteAllBytes(path, Encoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString()));
            return path;
        }

        static string Stream(string dict, string data)
        {
            // /Length is the character count of the data. It equals the byte count only because
            // the file is written as Latin-1.
            return "<<" + dict + "/Length " + data.Length + ">>stream\n" + data + "\nendstream";
        }

        static string Page(string extra)
        {
            // The page dictionary is left open inside /Font. The extra text must close the font
            // and resource dictionaries and then the page itself, as ">>>>...>>" does in the
            // samples.
            return "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Resources<</Font<</F1 4 0 R" + extra;
        }

        /// <summary>
        /// The sample files in the application folder: a.pdf (PDF 1.4, info, XMP with a PDF/A id,
        /// three bookmarks, a text note and three links, single page layout, a zoom open action,
        /// Helvetica and a non-embedded Arial), b.pdf (catalog version 1.7, bookmarks pane but no
        /// bookmarks), enc.pdf (needs a user password, nothing permitted) and bad.pdf (no PDF).
        /// </summary>
        static Dictionary<string, string> Samples(EngineRun run)
        {
            string app = run.AppPath;
            string content = Stream("", "BT /F1 12 Tf 72 700 Td (Hello PDF World) Tj ET");
            string xmp = Stream("/Type/Metadata/Subtype/XML", "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>1</pdfaid:part></rdf:Description></rdf:RDF></x:xmpmeta>");
            // In a.pdf, link 14 has object 12, the text note, as its destination rather than a
            // page. Link 15 launches b.pdf, and the Missing bookmark opens missing.pdf.
            return new Dictionary<string, string>
            {
                { "a", Pdf(Path.Combine(app, "a.pdf"), "1.4", "/Info 16 0 R",
                    "<</Type/Catalog/Pages 2 0 R/Outlines 6 0 R/PageMode/UseNone/PageLayout/SinglePage/OpenAction[3 0 R/XYZ 0 792 2]/Metadata 10 0 R>>",
                    "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                    Page("/F2 5 0 R>>>>/Contents 11 0 R/Annots[12 0 R 13 0 R 14 0 R 15 0 R]>>"),
                    "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
                    "<</Type/Font/Subtype/TrueType/BaseFont/Arial/FontDescriptor<</Type/FontDescriptor/FontName/Arial/Flags 32>>>>",
                    "<</Type/Outlines/First 7 0 R/Last 9 0 R/Count 3>>",
                    "<</Title(Intro)/Parent 6 0 R/Next 8 0 R/Dest[3 0 R/XYZ 0 792 0]>>",
                    "<</Title(Web)/Parent 6 0 R/Prev 7 0 R/Next 9 0 R/A<</S/URI/URI(https://example.org/)>>>>",
                    "<</Title(Missing)/Parent 6 0 R/Prev 8 0 R/A<</S/GoToR/F(missing.pdf)/D[0/Fit]>>>>",
                    xmp, content,
                    "<</Type/Annot/Subtype/Text/Rect[0 0 9 9]/Contents(Please fix)>>",
                    "<</Type/Annot/Subtype/Link/Rect[0 0 9 9]/Contents(Web link)/A<</S/URI/URI(https://example.org/)>>>>",
                    "<</Type/Annot/Subtype/Link/Rect[0 0 9 9]/Dest[12 0 R/Fit]>>",
                    "<</Type/Annot/Subtype/Link/Rect[0 0 9 9]/A<</S/Launch/F(b.pdf)>>>>",
                    "<</Title(Sample A)/Author(QA Team)>>") },
                { "b", Pdf(Path.Combine(app, "b.pdf"), "1.4", "",
                    "<</Type/Catalog/Pages 2 0 R/Version/1.7/PageMode/UseOutlines>>",
                    "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                    Page(">>>>/Contents 5 0 R>>"),
                    "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
                    Stream("", "BT /F1 12 Tf 72 700 Td (Short) Tj ET")) },
                { "enc", Pdf(Path.Combine(app, "enc.pdf"), "1.4", "/Encrypt 4 0 R/ID[<00112233445566778899AABBCCDDEEFF><00112233445566778899AABBCCDDEEFF>]",
                    "<</Type/Catalog/Pages 2 0 R>>",
                    "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                    "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>",
                    "<</Filter/Standard/V 1/R 2/O<" + new string('A', 64) + ">/U<" + new string('B', 64) + ">/P -3904>>") },
                { "bad", run.AppFile("bad.pdf", "%PDF-1.4\nthis is no PDF\n%%EOF\n") },
            };
        }

        static string Rule(string guid, string metaId, params string[] parameters)
        {
            var p = new Dictionary<string, string>();
            // Parameters come as name, value pairs. An odd last name is dropped, and a repeated
            // name keeps its last value.
            for (int i = 0; i + 1 < parameters.Length; i += 2)
                p[parameters[i]] = parameters[i + 1];
            return EngineRun.Rule("1", guid, metaId, p);
        }

        /// <summary>
        /// Runs the rules after the initialization rule on the sample files ("@/" in a parameter
        /// stands for the application folder).
        /// </summary>
        static EngineRun RunRules(params string[] rules)
        {
            var run = new EngineRun();
            // Only the files matter here; the returned paths are not needed.
            Samples(run);
            // The initialization rule always comes before the rules under test. "@/" becomes the
            // application folder followed by "/".
            run.RunProfile(EngineRun.Group("1", "g-pdf", Rule("r-init", Init) + string.Concat(rules).Replace("@/", run.AppPath + "/")));
            return run;
        }

        [Fact]
        public void InitializationLoadsEachDocumentOfALoopAndReportsCorruptOnes()
        {
            var run = new EngineRun();
            using (run)
            {
                var pdf = Samples(run);
                run.RunProfile(EngineRun.Group("1", "g-pdf", Rule("r-init", Init) +
                    "<loop id=\"2\" guid=\"l-pdf\" name=\"pdfs\" enabled=\"true\" foreach=\"pdf=[enum]" + pdf["a"] + "," + pdf["bad"] + "," + pdf["enc"] + "\" initrule=\"r-load\">" +
                    EngineRun.Rule("1", "r-load", "{4A96F0F7-C0B6-46ED-84FD-E4484E6068F6}", new Dictionary<string, string> { { "pdf", "[mod_param:pdf]" }, { "save_result_to", "r_state" } }, 1, "loopinit=\"true\"") +
                    EngineRun.Rule("2", "r-count", "{E6098ECF-B120-4618-80F0-21766D6E8C12}", new Dictionary<string, string> { { "pdf", "[mod_param:pdf]" }, { "save_result_to", "r_pages" } }) +
                    EngineRun.Rule("3", "r-close", "{BE786795-5DC5-4F95-BD28-A17C8ACB44EC}", new Dictionary<string, string> { { "pdf", "[mod_param:pdf]" } }) +
                    "</loop>"));
                // Only bad.pdf is reported by the load rule. enc.pdf, which needs a password,
                // gives no load finding.
                Assert.Equal(new[] { pdf["bad"] }, run.FindingTexts("r-load"));
                // Only a.pdf's single page adds to the total.
                Assert.Equal(1.0, run.Var<double>("r_pdf_total_pages"));
                // enc.pdf comes last in the loop and its count is 0, so that value is left.
                Assert.Equal("0", run.Var<string>("r_pages"));
            }
        }

        [Fact]
        public void VersionCheckComparesTheCatalogOrHeaderVersionWithTheList()
        {
            using (var run = RunRules(
                Rule("r-a", "{5697A3A8-B613-4244-8D74-96C0102B4921}", "pdf", "@/a.pdf", "version_list", "1.7", "save_result_to", "r_va"),
                Rule("r-b", "{5697A3A8-B613-4244-8D74-96C0102B4921}", "pdf", "@/b.pdf", "version_list", "1.4, 1.7", "save_result_to", "r_vb")))
            {
                // a.pdf has no catalog version, so its header's 1.4 is used, and that is not in
                // the list.
                Assert.Equal("1.4", run.Var<string>("r_va"));
                // The catalog's /Version 1.7 takes the place of b.pdf's 1.4 header.
                Assert.Equal("1.7", run.Var<string>("r_vb"));
                Assert.Equal(1, run.Findings("r-a"));
                // " 1.7" (after the comma and space) is no exact match of the version.
                Assert.Equal(1, run.Findings("r-b"));
            }
        }

        [Fact]
        public void XmpMetadataIsReadAndSearchedForAPdfaId()
        {
            using (var run = RunRules(
                Rule("r-xmp", "{19003AB9-0390-46EF-8372-092683924DE4}", "pdf", "@/a.pdf", "save_value_to", "r_xmp"),
                Rule("r-xmp-b", "{19003AB9-0390-46EF-8372-092683924DE4}", "pdf", "@/b.pdf", "save_value_to", "r_xmp_b"),
                Rule("r-pdfa", "{782F26D9-B408-4163-86D7-FC4C4766C7B4}", "pdf", "@/a.pdf", "save_result_to", "r_pdfa"),
                Rule("r-pdfa-b", "{782F26D9-B408-4163-86D7-FC4C4766C7B4}", "pdf", "@/b.pdf", "save_result_to", "r_pdfa_b")))
            {
                Assert.Contains("<pdfaid:part>1</pdfaid:part>", run.Var<string>("r_xmp"));
                // A file without /Metadata leaves the variable null, not empty.
                Assert.Null(run.Var<string>("r_xmp_b"));
                Assert.Equal("true", run.Var<string>("r_pdfa"));
                Assert.Equal("false", run.Var<string>("r_pdfa_b"));
                Assert.Equal(1, run.Findings("r-pdfa"));
                // A PDF/A id gives a finding; b.pdf, which has no XMP, gives none.
                Assert.Equal(0, run.Findings("r-pdfa-b"));
            }
        }

        [Fact]
        public void DocumentInfoItemsAreReadByTheirExactNames()
        {
            const string Item = "{B2AB86CF-54A8-44A1-91C0-D7CA6F971010}";
            using (var run = RunRules(
                Rule("r-title", Item, "pdf", "@/a.pdf", "metadata_item_name", "Title", "save_value_to", "r_title"),
                Rule("r-author", Item, "pdf", "@/a.pdf", "metadata_item_name", "Author", "save_value_to", "r_author", "save_success_to", "r_ok"),
                Rule("r-lower", Item, "pdf", "@/a.pdf", "metadata_item_name", "title", "save_value_to", "r_lower", "save_success_to", "r_ok_lower", "save_error_to", "r_err", "report_error", "true")))
            {
                Assert.Equal("Sample A", run.Var<string>("r_title"));
                Assert.Equal("QA Team", run.Var<string>("r_author"));
                Assert.Equal("true", run.Var<string>("r_ok"));
                // Item names are matched by case, so "title" is unknown. The value is empty,
                // success is false, and the error gives a finding because report_error is set.
                Assert.Equal("", run.Var<string>("r_lower"));
                Assert.Equal("false", run.Var<string>("r_ok_lower"));
                Assert.Equal("Unknown metadata item name", run.Var<string>("r_err"));
                Assert.Equal(1, run.Findings("r-lower"));
            }
        }

        [Fact]
        public void InitialViewFlagsLayoutZoomAndTheBookmarksPane()
        {
            const string View = "{7BAF1E69-2E61-4770-8A88-838E8C555ECC}";
            using (var run = RunRules(
                Rule("r-a", View, "pdf", "@/a.pdf", "options", "layout,bookmarks_pane", "allow_single_page_layout", "true", "save_result_to", "r_a"),
                Rule("r-b", View, "pdf", "@/b.pdf", "options", "layout,no_bookmarks_pane", "save_result_to", "r_b"),
                Rule("r-get", "{2FB0B0F4-C350-43DF-B051-2926B905CB71}", "pdf", "@/a.pdf", "save_layout_to", "r_layout", "save_magnification_to", "r_zoom", "save_navigationmode_to", "r_mode", "save_success_to", "r_ok")))
            {
                // a.pdf opens at zoom 2 (its single page layout is allowed) and hides its bookmarks.
                Assert.Equal("[layout][bookmarks_but_pane_not_visible]", run.Var<string>("r_a"));
                Assert.Equal(2, run.Findings("r-a"));
                // b.pdf shows the bookmarks pane (UseOutlines) but has no /Outlines.
                Assert.Equal("[no_bookmarks_but_pane_visible]", run.Var<string>("r_b"));
                Assert.Equal(1, run.Findings("r-b"));
                Assert.Equal("/SinglePage", run.Var<string>("r_layout"));
                // The open action comes back as its array rewritten with spaces between items, not
                // as the bytes of the file.
                Assert.Equal("[3 0 R /XYZ 0 792 2]", run.Var<string>("r_zoom"));
                Assert.Equal("/UseNone", run.Var<string>("r_mode"));
                Assert.Equal("true", run.Var<string>("r_ok"));
            }
        }

        [Fact]
        public void ProtectionReportsPasswordsAndDeniedPermissions()
        {
            const string Protection = "{565E82BF-6889-4684-BE4F-F128A3683A12}";
            using (var run = RunRules(
                Rule("r-enc", Protection, "pdf", "@/enc.pdf", "check_mode", "no_print, no_copy_content, encrypted, cannot_open", "save_result_to", "r_enc"),
                Rule("r-a", Protection, "pdf", "@/a.pdf", "check_mode", "no_print, encrypted", "save_result_to", "r_a"),
                Rule("r-typo", Protection, "pdf", "@/enc.pdf", "check_mode", "no_printing", "save_result_to", "r_typo"),
                Rule("r-text", Protection, "pdf", "@/a.pdf", "check_mode", "no_print, encrypted", "report_text", "protected")))
            {
                // The labels follow the rule's own order, not the order of check_mode:
                // "cannot_open" is listed last but reported first.
                Assert.Equal("[Open Password][No Printing][No Content Copying][Encrypted]", run.Var<string>("r_enc"));
                Assert.Equal(2, run.Findings("r-enc"));
                // a.pdf has no /Encrypt, so neither denied printing nor encryption is reported.
                Assert.Equal("", run.Var<string>("r_a"));
                Assert.Equal(0, run.Findings("r-a"));
                // An unknown check mode ends the rule without a result.
                Assert.Equal("", run.Var<string>("r_typo"));
                Assert.Equal(0, run.Findings("r-typo"));
                // With a report text, an unprotected file still gives no finding.
                Assert.Equal(0, run.Findings("r-text"));
            }
        }

        [Fact]
        public void FontsCheckReportsNonEmbeddedFontsNotInTheValidList()
        {
            const string Fonts = "{DEA0466F-8FA5-40C4-ADC6-588D331BC56B}";
            using (var run = RunRules(
                Rule("r-not", Fonts, "pdf", "@/a.pdf", "check_type", "not_embedded", "save_result_to", "r_not"),
                Rule("r-pdfa", Fonts, "pdf", "@/a.pdf", "check_type", "not_embedded", "pdf_a_compliance", "true", "save_result_to", "r_pdfa"),
                Rule("r-valid", Fonts, "pdf", "@/a.pdf", "check_type", "not_embedded", "valid_fonts_list", "arial", "save_result_to", "r_valid"),
                Rule("r-none", Fonts, "pdf", "@/enc.pdf", "check_type", "no_fonts", "save_result_to", "r_none")))
            {
                // Each font is written as "[name] ", with a trailing space. Without PDF/A
                // compliance, the non-embedded Helvetica, one of the standard 14 fonts, is not
                // reported.
                Assert.Equal("[Arial] ", run.Var<string>("r_not"));
                // Under PDF/A compliance every non-embedded font counts, Helvetica included.
                Assert.Equal("[Helvetica] [Arial] ", run.Var<string>("r_pdfa"));
                Assert.Equal(1, run.Findings("r-pdfa"));
                // "arial" clears Arial, so the valid list is matched without regard to case.
                Assert.Equal("", run.Var<string>("r_valid"));
                Assert.Equal(0, run.Findings("r-valid"));
                Assert.Equal("", run.Var<string>("r_none"));
            }
        }

        [Fact]
        public void AnnotationsAreListedExceptTheIgnoredTypes()
        {
            using (var run = RunRules(
                Rule("r-default", "{AB9A5E77-33DB-4D02-8AC6-32C5C547FA3F}", "pdf", "@/a.pdf"),
                Rule("r-links", "{AB9A5E77-33DB-4D02-8AC6-32C5C547FA3F}", "pdf", "@/a.pdf", "ignore_annotation_types", "Text", "reload_list", "true"),
                Rule("r-selected", "{DE1A694B-D908-47DA-A0C5-B2A3F49E98AB}", "pdf", "@/a.pdf", "annotation_types", "Text", "reload_list", "true", "save_result_to_var", "r_ann")))
            {
                Assert.Equal(1, run.Findings("r-default"));
                // The two links without text give one finding.
                Assert.Equal(2, run.Findings("r-links"));
                Assert.Equal(0, run.Findings("r-selected"));
                // The variable name gets a "_" after the given name, and page numbers are written
                // with six digits.
                Assert.Equal("<root><annotation page=\"000001\" text=\"Please fix\" type=\"Text\" /></root>", run.Var<string>("r_ann_"));
            }
        }

        [Fact]
        public void BookmarksAreFoundByTypeAndActionCountedAndRequired()
        {
            using (var run = RunRules(
                Rule("r-broken", "{E1F07B6A-F183-4EAD-AEBA-ED22832BB42B}", "pdf", "@/a.pdf", "type_list", "broken", "save_count_to", "r_count"),
                Rule("r-action", "{92DBAFD4-E47E-4924-89B0-E44D74111918}", "pdf", "@/a.pdf", "action_types", "^(URI|GoToR)$"),
                Rule("r-exist-a", "{90D72EC9-7EB9-4E91-89CE-D7FED2AD36C7}", "pdf", "@/a.pdf", "page_threshold", "0"),
                Rule("r-exist-b", "{90D72EC9-7EB9-4E91-89CE-D7FED2AD36C7}", "pdf", "@/b.pdf", "page_threshold", "0", "save_result_to", "r_exist"),
                Rule("r-total", "{5701F5F3-62D1-4B95-BB2A-2D6DE7B6BB12}", "threshold", "2", "save_result_to", "r_total")))
            {
                // The count covers all three bookmarks, while only one of them gives the broken
                // finding.
                Assert.Equal("3", run.Var<string>("r_count"));
                Assert.Equal(1, run.Findings("r-broken"));
                // The anchored pattern matches the Web (URI) and Missing (GoToR) bookmarks, not
                // Intro.
                Assert.Equal(2, run.Findings("r-action"));
                Assert.Equal(0, run.Findings("r-exist-a"));
                Assert.Equal(1, run.Findings("r-exist-b"));
                // b.pdf has no bookmarks at all, and with page_threshold 0 this is reported.
                Assert.Equal("no bookmarks|1", run.Var<string>("r_exist"));
                Assert.Equal("3", run.Var<string>("r_total"));
            }
        }

        [Fact]
        public void HyperlinksAreFoundByTypeAndActionAndCounted()
        {
            using (var run = RunRules(
                Rule("r-usage", "{CB5B5E4A-D1C0-4BFF-90ED-64E5C91D6F64}", "pdf", "@/a.pdf", "type_list", "excessiveusage", "threshold", "2", "save_count_to", "r_usage"),
                Rule("r-broken", "{CB5B5E4A-D1C0-4BFF-90ED-64E5C91D6F64}", "pdf", "@/a.pdf", "type_list", "broken", "save_count_to", "r_count", "save_matching_count_to", "r_matching", "save_result_to", "r_links"),
                Rule("r-action", "{AA192E35-AE3B-4032-ABC5-BC2CE2E75C09}", "pdf", "@/a.pdf", "action_types", "launch"),
                Rule("r-total", "{DF390977-E759-43B4-AF24-2972EBADA845}", "threshold", "2", "save_result_to", "r_total"),
                Rule("r-www", "{DF390977-E759-43B4-AF24-2972EBADA845}", "link_type", "extwww", "threshold", "0", "save_result_to", "r_www")))
            {
                // Counting the links alone reports the threshold and leaves the file's links to be
                // found by the next search, which counts them once.
                Assert.Equal("3", run.Var<string>("r_usage"));
                Assert.Equal(1, run.Findings("r-usage"));
                // The count covers all three links; the matching count is the one broken link.
                Assert.Equal("3", run.Var<string>("r_count"));
                Assert.Equal("1", run.Var<string>("r_matching"));
                // As with the other list results, the variable name takes a trailing "_".
                Assert.Contains("<target>(broken)</target>", run.Var<string>("r_links_"));
                Assert.Equal(1, run.Findings("r-broken"));
                // "launch" matches the /Launch link, so action types are compared without regard
                // to case.
                Assert.Equal(1, run.Findings("r-action"));
                Assert.Equal("3", run.Var<string>("r_total"));
                // Only the https link annotation counts as an external web link.
                Assert.Equal("1", run.Var<string>("r_www"));
            }
        }

        [Fact]
        public void MainTocMustLinkEachModuleTocAndNothingElse()
        {
            var run = new EngineRun();
            using (run)
            {
                var pdf = Samples(run);
                foreach (string m in new[] { "m1", "m2" })
                {
                    Directory.CreateDirectory(Path.Combine(run.AppPath, m));
                    // Each module folder gets a ToC that is a copy of b.pdf.
                    File.Copy(pdf["b"], Path.Combine(run.AppPath, m, m + "-toc.pdf"));
                }
                // The main ToC links m1's ToC and b.pdf, but not m2's ToC.
                string toc = Pdf(Path.Combine(run.AppPath, "ctd-toc.pdf"), "1.4", "",
                    "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                    "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Annots[<</Subtype/Link/Rect[0 0 9 9]/A<</S/GoToR/F(m1/m1-toc.pdf)/D[0/Fit]>>>> <</Subtype/Link/Rect[0 0 9 9]/A<</S/GoToR/F(b.pdf)/D[0/Fit]>>>>]>>");
                run.RunProfile(EngineRun.Group("1", "g-pdf", Rule("r-init", Init) + Rule("r-toc", "{5510210A-D093-4213-926B-01372E47F4A7}", "toc_file", toc)));
                var texts = run.FindingTexts("r-toc");
                Assert.Equal(2, texts.Count);
                // The link to b.pdf leads to no module ToC.
                Assert.Contains(texts, t => t.EndsWith("b.pdf"));
                // m2's ToC is not linked, and the finding names the folder rather than the file.
                Assert.Contains(texts, t => t.EndsWith("m2"));
            }
        }

        /// <summary>
        /// Writes a one-page PDF under the application folder with a GoToR link to each target.
        /// </summary>
        static string Toc(EngineRun run, string relativePath, params string[] targets)
        {
            // With no targets, /Annots is an empty array, so the file serves as a plain document.
            return Pdf(run.AppFile(relativePath), "1.4", "", "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Annots[" + string.Concat(targets.Select(t => "<</Subtype/Link/Rect[0 0 9 9]/A<</S/GoToR/F(" + t + ")/D[0/Fit]>>>>")) + "]>>");
        }

        /// <summary>
        /// NeeS 1.6/1.7, VNeeS 010, 011 and 011 for CTD sections under Mono: link targets match the
        /// files listed, so only unlinked documents are reported, and never a ToC itself.
        /// </summary>
        [Fact]
        public void TocRulesMatchLinksWithTheFilesOfAnApplicationInWindowsForm()
        {
            using (var run = new EngineRun())
            {
                // The documents are one-page files without links.
                foreach (string doc in new[] { "m1/doc1", "m1/doc3", "p1/doc1", "p1/doc2", "p2/m2/doc" })
                    Toc(run, "0000/" + doc + ".pdf");
                Toc(run, "0000/m1/m1-toc.pdf", "doc1.pdf");
                Toc(run, "0000/gtoc.pdf", "p1/p1-toc.pdf", "p2/p2-toc.pdf");
                Toc(run, "0000/p1/p1-toc.pdf", "doc1.pdf");
                Toc(run, "0000/p2/p2-toc.pdf");
                Toc(run, "0000/p2/m2/m2-toc.pdf", "doc.pdf");
                ECTDRulesTests.Run(run, EngineRun.Group("1", "g-pdf", Rule("r-init", Init) +
                    Rule("r-16", "{227B7EA2-06A1-49E5-9C91-E9077FED5311}", "toc_file", @"{{r_sequence_path}}\m1\m1-toc.pdf") +
                    Rule("r-010", "{16E269BF-6198-4698-8005-0A70ADF1A5E1}", "toc_file", @"{{r_sequence_path}}\gtoc.pdf") +
                    Rule("r-011", "{5DA3C4F4-7376-40DE-9261-C8C779D6372B}", "toc_file", @"{{r_sequence_path}}\p1\p1-toc.pdf") +
                    Rule("r-ctd", "{131A78DC-9044-4DE7-99F3-3453001ED189}", "toc_file", "m2-toc.pdf")), "NeeS", "0000");
                // m1-toc links only doc1, so doc3 is the one unlinked document.
                Assert.EndsWith("doc3.pdf", run.FindingTexts("r-16").Single());
                // gtoc links both part ToCs.
                Assert.Empty(run.FindingTexts("r-010"));
                // p1-toc links doc1 only, which leaves doc2.
                Assert.EndsWith("doc2.pdf", run.FindingTexts("r-011").Single());
                // m2-toc links doc.pdf, the only document in p2/m2.
                Assert.Empty(run.FindingTexts("r-ctd"));
            }
        }

        /// <summary>
        /// VNeeS 011 with no toc_file and VNeeS 010 on a gtoc.pdf with no part ToCs, on ToC paths
        /// written with '\': only the unlinked document is missing, and a link into add-info is
        /// reported instead of a missing link.
        /// </summary>
        [Fact]
        public void TocRulesCheckTheWholeSequenceAndTheAddInfoFolders()
        {
            using (var run = new EngineRun())
            {
                foreach (string doc in new[] { "p1/doca", "p2/docb", "p2/docc", "add-info/extra" })
                    Toc(run, "vnees/" + doc + ".pdf");
                Toc(run, "vnees/gtoc.pdf", "p1/p1-toc.pdf", "p2/p2-toc.pdf");
                Toc(run, "vnees/p1/p1-toc.pdf", "doca.pdf");
                Toc(run, "vnees/p2/p2-toc.pdf", "docb.pdf");
                run.Load(run.WriteProfile(EngineRun.Group("1", "g-pdf", Rule("r-init", Init) +
                    Rule("r-010", "{16E269BF-6198-4698-8005-0A70ADF1A5E1}", "toc_file", @"{{r_sequence_path_backslash}}gtoc.pdf") +
                    Rule("r-p1", "{5DA3C4F4-7376-40DE-9261-C8C779D6372B}", "toc_file", @"{{r_sequence_path_backslash}}p1\p1-toc.pdf") +
                    Rule("r-p2", "{5DA3C4F4-7376-40DE-9261-C8C779D6372B}", "toc_file", @"{{r_sequence_path_backslash}}p2\p2-toc.pdf") +
                    Rule("r-011", "{5DA3C4F4-7376-40DE-9261-C8C779D6372B}")), "AppBased"), "", Path.Combine(run.AppPath, "vnees"));
                run.Run();
                // Without toc_file the rule checks the whole sequence. docc is linked from no ToC,
                // and add-info/extra is not reported.
                Assert.EndsWith("docc.pdf", run.FindingTexts("r-011").Single());
            }
            using (var run = new EngineRun())
            {
                Toc(run, "doc1.pdf");
                Toc(run, "add-info/x.pdf");
                Toc(run, "gtoc.pdf", "doc1.pdf", "add-info/x.pdf");
                run.RunProfile(EngineRun.Group("1", "g-pdf", Rule("r-init", Init) + Rule("r-010", "{16E269BF-6198-4698-8005-0A70ADF1A5E1}",
                    "toc_file", @"{{r_sequence_path_backslash}}gtoc.pdf", "forbid_links_to_add_info", "true")), "AppBased");
                // With forbid_links_to_add_info, the link into add-info is reported by the full
                // path of its target.
                Assert.Equal(Path.Combine(run.AppPath, "add-info", "x.pdf"), run.FindingTexts("r-010").Single());
            }
        }

        [Fact]
        public void TextIsExtractedAndShortTextReported()
        {
            const string Text = "{B29F934E-2432-4402-B5A8-18825FB534DA}";
            using (var run = RunRules(
                Rule("r-a", Text, "pdf", "@/a.pdf", "text_length", "9", "save_text_to_var", "r_text"),
                Rule("r-b", Text, "pdf", "@/b.pdf", "text_length", "100", "save_char_count_to", "r_chars", "save_error_to", "r_err", "save_success_to", "r_ok", "warn_if_less_chars_found", "true")))
            {
                // The text is cut to text_length characters, the first 9 of "Hello PDF World".
                Assert.Equal("Hello PDF", run.Var<string>("r_text"));
                Assert.Equal(0, run.Findings("r-a"));
                Assert.Equal(5, run.Var<int>("r_chars"));
                Assert.Equal(false, run.Var<bool>("r_ok"));
                // b.pdf holds 5 characters, fewer than the 100 asked for. This fails the rule and,
                // with warn_if_less_chars_found, gives a finding.
                Assert.Contains("Extracted 5 of 100 characters", run.Var<string>("r_err"));
                Assert.Equal(1, run.Findings("r-b"));
            }
        }
    }
}
