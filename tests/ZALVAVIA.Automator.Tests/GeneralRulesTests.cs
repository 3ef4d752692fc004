using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The General rules (ZALVAVIA.Automator.General), run by the engine on small profiles over a small application folder.
    /// </summary>
    public class GeneralRulesTests
    {
        /// <summary>
        /// Shared across all tests and never reset; every rule built by R gets an id not used
        /// before in the class.
        /// </summary>
        static int _id;

        /// <summary>
        /// A rule with one implementation of meta, parameters given as name, value pairs.
        /// </summary>
        internal static string R(string guid, string meta, params string[] kv)
        {
            var p = new Dictionary<string, string>();
            // kv must hold pairs; an odd count throws at kv[i + 1]. A repeated name keeps its last
            // value.
            for (int i = 0; i < kv.Length; i += 2)
                p[kv[i]] = kv[i + 1];
            return EngineRun.Rule((++_id).ToString(), guid, meta, p);
        }

        /// <summary>
        /// The application folder: a.txt ("hello\n"), "Bad Name.TXT", data.xml and sub/empty/.
        /// </summary>
        static string Fill(EngineRun run)
        {
            run.AppFile("a.txt", "hello\n");
            run.AppFile("Bad Name.TXT", "x");
            run.AppFile("data.xml", "<items><item code=\"ABC\">first</item><item code=\"abc1\">second</item></items>");
            Directory.CreateDirectory(Path.Combine(run.AppPath, "sub", "empty"));
            // The trailing "/" lets rules join names straight on, as in app + "a.txt", and
            // findings come back in the same form.
            return run.AppPath + "/";
        }

        [Fact]
        public void VariableRulesSetCompareAndReport()
        {
            using (var run = new EngineRun())
            {
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("set", "{F17195AD-44F0-4B71-B1F9-4ED579C79877}", "variable", "r_x", "value", "a1b2", "regex", "\\d", "match_all", "true", "prefix", "n", "case_mode", "to_upper") +
                    R("repl", "{F17195AD-44F0-4B71-B1F9-4ED579C79877}", "variable", "r_r", "value", "Hello", "replace_this", "hELLO", "replace_with", "bye", "replace_ignore_case", "true") +
                    R("int", "{C7364E2E-0B84-4C2D-A303-FDD135A9CA17}", "variable", "r_i", "value", "4", "modificator", "MUL:3") +
                    R("bad", "{C7364E2E-0B84-4C2D-A303-FDD135A9CA17}", "variable", "r_bad", "value", "4", "modificator", "X") +
                    R("dbl", "{D32A3089-0FEB-4607-99EF-79BC4CAF8D47}", "variable", "r_d", "value", "1.5", "modificator", "ADD:1") +
                    R("check", "{21587436-B58E-44DE-86C9-9C92C3012655}", "variable", "{{r_x}}", "value_regex", "^x", "report_finding", "true", "save_success_to", "r_ok") +
                    R("cmp", "{1DD9B2F4-8EA2-499B-AA67-4D5B9C36EB44}", "variable", "10", "value", "9", "relation", "gt", "compare_numbers", "true", "save_result_to", "r_cmp") +
                    R("conv", "{C62A62CA-0505-4755-8D59-7E940A63B7B6}", "variable", "31.12.2020", "format_from", "dd.MM.yyyy", "format_to", "yyyy-MM-dd", "save_result_to", "r_conv") +
                    R("list", "{3F4821DD-89F4-458F-8687-0D406F838C72}", "filter", "^r_(x|i)$")));
                // "a1b2": "\d" with match_all gives "1" and "2", joined as "1,2". Prefix "n" gives
                // "n1,2", and to_upper gives "N1,2".
                Assert.Equal("N1,2", run.Var<string>("r_x"));
                // replace_ignore_case lets "hELLO" match "Hello".
                Assert.Equal("bye", run.Var<string>("r_r"));
                // 4 with MUL:3 gives 12. Below, the unknown modificator "X" leaves r_bad unset,
                // and 1.5 with ADD:1 gives 2.5.
                Assert.Equal(12, run.Var<int>("r_i"));
                Assert.Null(run.Var<object>("r_bad"));
                Assert.Equal(2.5, run.Var<double>("r_d"));
                // "N1,2" fails "^x". This rule writes "False" with a capital, while others write
                // "true"; the asserts compare case exactly.
                Assert.Equal("False", run.Var<string>("r_ok"));
                Assert.Equal(new[] { "Expected: x / Actual: N1,2" }, run.FindingTexts("check"));
                // 10 gt 9 holds when compared as numbers.
                Assert.Equal("True", run.Var<string>("r_cmp"));
                Assert.Equal("2020-12-31", run.Var<string>("r_conv"));
                // The filter picks r_x and r_i, one finding per value, in this order.
                Assert.Equal(new[] { "N1,2", "12" }, run.FindingTexts("list"));
            }
        }

        [Fact]
        public void FileAndFolderChecksReportFindings()
        {
            using (var run = new EngineRun())
            {
                string app = Fill(run);
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("exist", "{196CFC86-D816-4B0E-8D72-A143CF753423}", "path", app, "filter", "\\.txt$", "check_mode", "files_in_folder", "check_type", "2", "save_count_to", "r_cnt") +
                    R("syntax", "{F5AB3EC1-0589-4642-B9F8-7FFE378FE37F}", "path", app, "check_mode", "files_in_folder", "syntax", "^[a-z0-9_]+\\.[a-z]+$") +
                    R("empty", "{DD658E37-CC7F-4A45-A6FD-C584B318E692}", "path", app, "check_mode", "folders_recursively") +
                    R("sum", "{91E7173A-0DD7-4E95-AF7B-550B017F0329}", "file", app + "a.txt", "expected_checksums", "00,b1946ac92492d2347c6235b4d2611184", "save_result_to", "r_sum") +
                    R("sumuc", "{91E7173A-0DD7-4E95-AF7B-550B017F0329}", "file", app + "a.txt", "expected_checksums", "B1946AC92492D2347C6235B4D2611184", "save_result_to", "r_sumuc") +
                    R("content", "{CDEF3524-5032-47D4-9F11-EF9697DC2E05}", "file", app + "a.txt", "regex_for_content", "^hel+", "save_result_to", "r_content", "save_success_to", "r_content_ok") +
                    R("folders", "{6B147705-79F9-419A-B66C-8076D4A7AC1E}", "path", app, "filter", "y$", "check_mode", "folders_recursively", "check_type", "?", "save_result_to", "r_folders") +
                    R("size", "{834933BC-186F-4FD2-9392-D3197EB13EB1}", "path", app, "file_sizes", "xml=0,10", "check_mode", "files_in_folder") +
                    R("mode", "{DD658E37-CC7F-4A45-A6FD-C584B318E692}", "path", app, "check_mode", "everything")), "AppBased");
                // "\.txt$" is case-sensitive, so "Bad Name.TXT" is not counted. One file against
                // the expected 2 gives the finding at 574.
                Assert.Equal("1", run.Var<string>("r_cnt"));
                Assert.Equal(new[] { app + "a.txt" }, run.FindingTexts("exist"));
                Assert.NotNull(run.Report.SelectSingleNode("//subject[details='Unexpected number of files or folders - Expected: 2 / Found: 1']"));
                // Only "Bad Name.TXT" breaks the lower-case name pattern.
                Assert.Equal(new[] { app + "Bad Name.TXT" }, run.FindingTexts("syntax"));
                // sub holds sub/empty, so only sub/empty counts as empty.
                Assert.Equal(new[] { app + "sub/empty" }, run.FindingTexts("empty"));
                // One matching entry in the comma list is enough; "00" does not match. The
                // upper-case copy at 578 does not match, so the comparison is case-sensitive.
                Assert.Equal("True", run.Var<string>("r_sum"));
                Assert.Equal("False", run.Var<string>("r_sumuc"));
                Assert.Equal(1, run.Findings("sumuc"));
                // "^hel+" is greedy on "hello\n", so it gives "hell".
                Assert.Equal("hell", run.Var<string>("r_content"));
                Assert.Equal("true", run.Var<string>("r_content_ok"));
                // Searched recursively, "y$" matches sub/empty but not sub.
                Assert.Equal(app + "sub/empty", run.Var<string>("r_folders"));
                // data.xml falls outside xml=0,10, and the finding names it relative to the
                // application folder.
                Assert.StartsWith("/data.xml: ", Assert.Single(run.FindingTexts("size")));
                Assert.Equal(0, run.Findings("mode"));
            }
        }

        [Fact]
        public void FileOperationsCopyMoveDeleteAndWrite()
        {
            using (var run = new EngineRun())
            {
                string app = Fill(run), o = run.Root + "/out/";
                // The rules depend on running in the written order. mkdir comes first; the
                // download writes dl.xml before move; delete removes moved.xml.
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("mkdir", "{AC9698D1-12E0-4C6D-9E29-320DF26BDE67}", "path", o, "save_success_to", "r_mkdir") +
                    R("copy", "{A1A0395C-2E59-4030-A336-DEE0470EE73A}", "path_from", app, "path_to", o + "copy", "pattern_files_regex", "\\.xml$", "remove_empty_folders", "true", "save_success_to", "r_copy") +
                    R("write", "{31ED659C-293F-4A4B-9A26-2CD54804CDC3}", "value", "w1", "save_to_file", o + "w.txt", "save_success_to", "r_write") +
                    R("out1", "{767D5017-144F-495D-9935-7D66ACD94889}", "file", o + "o.txt", "format", "txt", "mode", "append", "value", "line1") +
                    R("out2", "{767D5017-144F-495D-9935-7D66ACD94889}", "file", o + "o.txt", "format", "txt", "mode", "append", "value", "[text]code=[xpath]//item[2]/@code[file]" + app + "data.xml") +
                    R("attr", "{29969A86-D906-4C39-B583-740D665251EB}", "path", o + "w.txt", "attributes", "ReadOnly,Hiddenx", "save_error_to", "r_attr_err") +
                    R("dl", "{153DE618-82AD-4BA5-83CD-274D5A63E209}", "uri", "file://" + app + "data.xml", "save_to", o + "dl.xml", "save_destination_to", "r_dl") +
                    R("dlover", "{153DE618-82AD-4BA5-83CD-274D5A63E209}", "uri", "file://" + app + "a.txt", "save_to", o + "copy/data.xml") +
                    R("move", "{A3CBBA89-4573-4F38-8676-8FFF18A89A2A}", "path_from", o + "dl.xml", "path_to", o + "moved.xml", "save_success_to", "r_move") +
                    R("del", "{15BE0DA3-91FA-4021-809B-299A873F4DC9}", "path", o + "moved.xml", "save_success_to", "r_del") +
                    R("delmiss", "{15BE0DA3-91FA-4021-809B-299A873F4DC9}", "path", o + "nope", "save_error_to", "r_del_err")), "AppBased");
                foreach (string v in new[] { "r_mkdir", "r_copy", "r_write", "r_move", "r_del" })
                    Assert.True("true" == run.Var<string>(v), v);
                // copy keeps only data.xml, and remove_empty_folders drops sub/empty. dl.xml was
                // moved and then deleted, so nothing else remains.
                Assert.Equal(new[] { "copy", "copy/data.xml", "o.txt", "w.txt" }, Directory.GetFileSystemEntries(o, "*", SearchOption.AllDirectories).Select(f => f.Substring(o.Length)).OrderBy(f => f).ToArray());
                Assert.Equal("w1", File.ReadAllText(o + "w.txt"));
                // The second download replaced the copied data.xml with a.txt's content.
                Assert.Equal("hello\n", File.ReadAllText(o + "copy/data.xml"));
                // The xpath takes the second item's code, "abc1". Each append ends its line with
                // "\n".
                Assert.Equal("line1\ncode=abc1\n", File.ReadAllText(o + "o.txt"));
                // The unknown name gives an error, yet ReadOnly is still applied (613).
                Assert.Equal("Invalid attribute name: Hiddenx", run.Var<string>("r_attr_err"));
                Assert.True(File.GetAttributes(o + "w.txt").HasFlag(FileAttributes.ReadOnly));
                Assert.Equal(o + "dl.xml", run.Var<string>("r_dl"));
                // There is no space after the colon here, unlike the Get File Size message at 638.
                Assert.Equal("File system object does not exist:" + o + "nope", run.Var<string>("r_del_err"));
            }
        }

        [Fact]
        public void ProbesStoreFileFactsInVariables()
        {
            using (var run = new EngineRun())
            {
                string app = Fill(run);
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("exam", "{A96204CA-8D0F-4376-8901-876E6D10633E}", "file", app + "a.txt", "check_mode", "size", "save_result_to", "r_size") +
                    R("fsize", "{4DA4C9AB-7738-487F-8014-DB52E176EB3C}", "path", app, "mode", "kb", "save_result_to", "r_fsize") +
                    R("pe", "{251CF585-0D62-4176-9316-CF2D506DC723}", "path", app + "a.txt|/nope", "split", "|", "variable", "r_pe", "report_finding", "true") +
                    R("gfs", "{4FFA1B41-08FF-49B1-BCA8-3494C1B66CBD}", "path", app + "nope.txt", "save_error_to", "r_gfs_err", "save_success_to", "r_gfs_ok") +
                    R("load", "{18CC8178-4579-43B5-BD3B-A0FC1D12A017}", "file", app + "a.txt", "save_to", "r_load") +
                    R("time", "{DD71346B-20D5-4143-837B-49B50C324C5A}", "file", app + "a.txt", "format", "yyyy", "variable", "r_year") +
                    R("net", "{2F225BD7-91EA-4C81-8AC3-BDA9DD4AFEFC}", "path", app, "variable", "r_net") +
                    R("wr", "{F6CDE35A-72C9-47C8-AFF8-0F94E660C160}", "path", app + "a.txt", "save_success_to", "r_wr")), "AppBased");
                // "hello\n" is 6 bytes.
                Assert.Equal("6", run.Var<string>("r_size"));
                // The folder holds 6 + 1 + 75 = 82 bytes; 82 / 1024 ≈ 0.080, which gives "0.08".
                // Any change to Fill changes this value.
                Assert.Equal("0.08", run.Var<string>("r_fsize"));
                // The path list is split at "|". a.txt exists and "/nope" does not, so the result
                // is False with one finding for "/nope".
                Assert.Equal("False", run.Var<string>("r_pe"));
                Assert.Equal(new[] { "/nope" }, run.FindingTexts("pe"));
                Assert.Equal("File does not exist: " + app + "nope.txt", run.Var<string>("r_gfs_err"));
                Assert.Equal("false", run.Var<string>("r_gfs_ok"));
                Assert.Equal("hello\n", run.Var<string>("r_load"));
                Assert.Equal(DateTime.Now.Year.ToString(), run.Var<string>("r_year"));
                Assert.Equal("False", run.Var<string>("r_net"));
                Assert.True(run.Var<bool>("r_wr"));
            }
        }

        [Fact]
        public void TextOutputWritesInfosFindingsAndLinks()
        {
            using (var run = new EngineRun())
            {
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("info", "{CBDC66D4-D56B-44A0-B1EC-7043B2D4B5E7}", "text", "one|two", "split_line_at", "|") +
                    R("sev", "{CC46B823-D98F-4664-BDD9-111601719ADD}", "text", "bad {{r_culture}}") +
                    R("link", "{F429DEAC-65D7-4C6F-A681-635FAA6EC7C2}", "text", "see", "link", "http://example.org/x")));
                Assert.Equal(0, run.Findings("info"));
                // Info lines are not findings, but their texts are still reported, one per split
                // line; empty texts are filtered out.
                Assert.Equal(new[] { "one", "two" }, run.FindingTexts("info").Where(t => t != ""));
                Assert.Equal(1, run.Findings("sev"));
                // {{r_culture}} holds the culture given at load, en-US.
                Assert.Equal(new[] { "bad en-US" }, run.FindingTexts("sev").Where(t => t != ""));
                Assert.Equal("see", run.Container.RuntimeData.Reporting.GetActivityResults("link").ActivityReport.SelectSingleNode("//link[@href='http://example.org/x']").InnerText);
            }
        }

        /// <summary>
        /// A profile written before a parameter existed leaves it out; the rule then works with its
        /// default: Get Date's format, Out-File's format and mode, File existence's filter.
        /// </summary>
        [Fact]
        public void OmittedParametersTakeWorkingDefaults()
        {
            using (var run = new EngineRun())
            {
                string app = Fill(run), o = run.Root + "/o.txt";
                string profile = run.WriteProfile(EngineRun.Group("1", "g1",
                    R("date", "{9751DF14-96D8-4FD6-8B45-CCAA442D0867}", "variable", "r_date") +
                    R("out1", "{767D5017-144F-495D-9935-7D66ACD94889}", "file", o, "value", "line1") +
                    R("out2", "{767D5017-144F-495D-9935-7D66ACD94889}", "file", o, "value", "line2") +
                    R("exist", "{196CFC86-D816-4B0E-8D72-A143CF753423}", "path", app, "check_mode", "files_in_folder", "check_type", "*", "save_count_to", "r_cnt")), "AppBased");
                var doc = new XmlDocument();
                doc.Load(profile);
                // WriteProfile gave every parameter an empty element. Removing only the empty
                // format, mode and filter ones mimics an older profile and keeps any given value.
                foreach (XmlNode n in doc.SelectNodes("//param[.='' and (@name='format' or @name='mode' or @name='filter')]"))
                    n.ParentNode.RemoveChild(n);
                doc.Save(profile);
                run.Load(profile);
                run.Run();
                // Get Date's default format is yyyy-MM-dd.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), run.Var<string>("r_date"));
                // The default mode appends, so the second write adds line2 instead of replacing
                // line1.
                Assert.Equal("line1\nline2\n", File.ReadAllText(o));
                // With no filter, all three files at the top level count. check_type "*" then
                // reports nothing.
                Assert.Equal("3", run.Var<string>("r_cnt"));
                Assert.Equal(0, run.Findings("exist"));
            }
        }
    }
}
