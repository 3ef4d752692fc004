using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// eCTD rules (ZALVAVIA.eValidator: eCTD_LOCAL, eCTD_Naming, eCTD_ReferencedFiles, eCTD_XML)
    /// on a small application with sequences 0000 and 0001, run
    /// with the application path written the Windows way (backslashes, which Mono maps), as the
    /// rules build their paths with backslashes.
    /// </summary>
    public class ECTDRulesTests
    {
        const string Dtd =
            "<!ELEMENT ectd:ectd (m2-common-technical-document-summaries)>\n" +
            "<!ATTLIST ectd:ectd xmlns:ectd CDATA #FIXED 'http://www.ich.org/ectd' xmlns:xlink CDATA #FIXED 'http://www.w3c.org/1999/xlink' dtd-version CDATA #FIXED '3.2'>\n" +
            "<!ELEMENT m2-common-technical-document-summaries (leaf*)>\n<!ELEMENT leaf (title)>\n" +
            "<!ATTLIST leaf ID ID #REQUIRED operation (new|append|replace|delete) #REQUIRED xlink:href CDATA #IMPLIED modified-file CDATA #IMPLIED>\n" +
            "<!ELEMENT title (#PCDATA)>\n";

        static string Leaf(string id, string href, string operation = "new", string modified = null)
        {
            return "<leaf ID=\"" + id + "\" operation=\"" + operation + "\" xlink:href=\"" + href + "\"" +
                (modified == null ? "" : " modified-file=\"" + modified + "\"") + "><title>" + id + "</title></leaf>";
        }

        static string Regional(string version, string body)
        {
            return "<?xml version=\"1.0\"?><eu:eu-backbone xmlns:eu=\"http://europa.eu.int\" dtd-version=\"" + version + "\">" + body + "</eu:eu-backbone>";
        }

        /// <summary>
        /// Writes sequence seq: index.xml with the leaves, the ICH DTD in util\dtd and an EU
        /// regional file.
        /// </summary>
        static void Sequence(EngineRun run, string seq, string regional, params string[] leaves)
        {
            run.AppFile(seq + "/util/dtd/ich-ectd-3-2.dtd", Dtd);
            run.AppFile(seq + "/index.xml", "<?xml version=\"1.0\"?><!DOCTYPE ectd:ectd SYSTEM \"util/dtd/ich-ectd-3-2.dtd\">" +
                "<ectd:ectd xmlns:ectd=\"http://www.ich.org/ectd\" xmlns:xlink=\"http://www.w3c.org/1999/xlink\" dtd-version=\"3.2\">" +
                "<m2-common-technical-document-summaries>" + string.Concat(leaves) + "</m2-common-technical-document-summaries></ectd:ectd>");
            run.AppFile(seq + "/m1/eu/eu-regional.xml", regional);
        }

        internal static void ConfigFile(EngineRun run, string relativePath, string content)
        {
            string path = Path.Combine(run.ConfigPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Loads and runs the profile for a sequence of the application, whose path is given with
        /// backslashes (and a trailing one), as on Windows.
        /// </summary>
        internal static void Run(EngineRun run, string groupsXml, string format = "eCTD", string sequence = "0001")
        {
            run.Load(run.WriteProfile(groupsXml, format), sequence, run.AppPath.Replace('/', '\\') + "\\");
            run.Run();
        }

        internal static Dictionary<string, string> P(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2)
                d[kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void LocalChecksSequenceFolderAndFileReferences()
        {
            using (var run = new EngineRun())
            {
                run.AppFile("0000/index.xml", "<x/>");
                run.AppFile("0001/m1/eu/cover.pdf", "%PDF");
                run.AppFile("0002/index.xml", "<x/>");
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "seq", "{5AA429E2-9AC2-4A6F-ADB8-6D7415F94763}", P("save_previous_sequences", "r_prev", "save_next_sequences", "r_next")) +
                    EngineRun.Rule("2", "loc", "{55DFCEFD-8584-43CF-87F5-498AA969A3A9}", P()) +
                    EngineRun.Rule("3", "ref", "{610FEEDD-DD14-46F9-A091-8E88ED8A2EEC}", P("file_path", "m1/eu/cover.pdf", "base_path", "{{r_sequence_path}}", "check_existence", "true", "report_result", "true", "save_result_to", "r_found")) +
                    EngineRun.Rule("4", "ref2", "{610FEEDD-DD14-46F9-A091-8E88ED8A2EEC}", P("file_path", "m1/eu/letter.pdf", "base_path", "{{r_sequence_path}}", "check_existence", "true", "report_result", "true", "save_result_to", "r_missing"))));
                Assert.Equal("0000", run.Var<string>("r_prev"));
                Assert.Equal("0002", run.Var<string>("r_next"));
                Assert.Equal(0, run.Findings("seq"));
                Assert.Equal(0, run.Findings("loc"));
                Assert.True(File.Exists(run.Var<string>("r_found")));
                Assert.Equal(0, run.Findings("ref"));
                Assert.Equal("false", run.Var<string>("r_missing"));
                Assert.Equal(1, run.Findings("ref2"));
            }
        }

        [Fact]
        public void NamingChecksLeafFoldersFilesExtensionsAndReuse()
        {
            using (var run = new EngineRun())
            {
                ConfigFile(run, "Naming/ich-ectd.xml", "<naming home=\"\"><item element=\"/ectd:ectd/m2-common-technical-document-summaries\" path=\"m2/\" file=\"^[a-z0-9-]+\\.pdf$\"/></naming>");
                Sequence(run, "0000", Regional("3.0", ""), Leaf("a0", "m2/intro.pdf"));
                Sequence(run, "0001", Regional("3.0", ""), Leaf("a", "m2/intro.pdf"), Leaf("b", "m2/Summary.PDF"), Leaf("c", "m2/intro.pdf"), Leaf("d", "m2/notes.docx"));
                foreach (string f in new[] { "intro.pdf", "Summary.PDF", "notes.docx" })
                    run.AppFile("0001/m2/" + f, "x");
                string[] common = { "xml_file", "ich_3.2", "backbone_key", "ich_3.2" };
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "names", "{7B2D8369-32CC-405C-878B-866478AE9058}", P(common.Concat(new[] { "check_type", "fullpath" }).ToArray())) +
                    EngineRun.Rule("2", "ext", "{CC85AE6F-A6D0-436C-8BA1-1CAF662297A1}", P(common)) +
                    EngineRun.Rule("3", "reuse", "{790B1301-DE63-456C-835C-919DFB722B32}", P(common))));
                Assert.Equal(2, run.Findings("names"));
                Assert.Contains(run.FindingTexts("names"), t => t.Contains("m2/Summary.PDF"));
                Assert.Equal(2, run.Findings("ext"));
                Assert.Equal(2, run.Findings("reuse"));
                Assert.All(run.FindingTexts("reuse"), t => Assert.Contains("m2/intro.pdf", t));
            }
        }

        [Fact]
        public void ReferencedFilesFindsStrayFilesAndBadReferences()
        {
            using (var run = new EngineRun())
            {
                Sequence(run, "0000", Regional("3.0", ""), Leaf("a0", "m2/intro.pdf"));
                run.AppFile("0000/m2/intro.pdf", "x");
                Sequence(run, "0001", Regional("3.0", ""), Leaf("a", "m2/summary.pdf"), Leaf("b", "/docs/a.pdf"), Leaf("c", "../0000/m2/intro.pdf", "replace", "../0000/index.xml#a0"),
                    Leaf("d", "m2/summary.pdf", "append", "../0000/index.xml#a0"));
                run.AppFile("0001/m2/summary.pdf", "x");
                run.AppFile("0001/m2/old.pdf", "x");
                const string ignore = "\\.(xml|dtd)$";
                // The export lists "..." for its further parameters (file|xpath references).
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "unref", "{FE8B38BC-927A-46A9-AE99-FCFDB008D546}", P("path", "{{r_sequence_path}}", "filter_ignore", ignore, "...", "{{r_sequence_path}}\\index.xml|//leaf/@xlink:href")) +
                    EngineRun.Rule("2", "unref-bb", "{66BB8224-0895-4EDC-AAE6-F5A52B199DC5}", P("path", "{{r_sequence_path}}", "backbones", "ich", "filter_ignore", ignore)) +
                    EngineRun.Rule("3", "refs", "{B55C4D69-98E2-4B36-96FE-756998613C3D}", P("backbone_key", "ich", "check_mode", "rooted,iapp,multiple_operations_on_same_target"))));
                Assert.Equal(1, run.Findings("unref"));
                Assert.EndsWith("old.pdf", run.FindingTexts("unref").Single());
                Assert.Equal(1, run.Findings("unref-bb"));
                List<string> refs = run.FindingTexts("refs");
                Assert.Contains(refs, t => t.Contains("/docs/a.pdf"));
                Assert.Contains(refs, t => t.Contains("../0000/m2/intro.pdf"));
                Assert.Equal(2, refs.Count(t => t.Contains("../0000/index.xml#a0")));
            }
        }

        [Fact]
        public void ReferencedFilesReportsABackboneThatCannotBeLoaded()
        {
            using (var run = new EngineRun())
            {
                Sequence(run, "0001", Regional("3.0", ""), Leaf("a", "m2/summary.pdf"));
                run.AppFile("0001/util/dtd/ich-ectd-3-2.dtd", "<!ELEMENT");
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "refs", "{B55C4D69-98E2-4B36-96FE-756998613C3D}", P("backbone_key", "ich", "check_mode", "rooted"))));
                Assert.Contains("index.xml:", run.FindingTexts("refs").Single());
            }
        }

        [Fact]
        public void XmlAnalysisComparesSequencesAndValidatesBackbones()
        {
            using (var run = new EngineRun())
            {
                ConfigFile(run, "DTD/ich-ectd-3-2.dtd", Dtd);
                ConfigFile(run, "DTD/eu-regional.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"http://europa.eu.int\">" +
                    "<xs:element name=\"eu-backbone\"><xs:complexType><xs:sequence><xs:element name=\"envelope\"><xs:complexType><xs:sequence>" +
                    "<xs:element name=\"number\" type=\"xs:string\"/></xs:sequence></xs:complexType></xs:element></xs:sequence>" +
                    "<xs:attribute name=\"dtd-version\" type=\"xs:string\"/></xs:complexType></xs:element></xs:schema>");
                Sequence(run, "0000", Regional("3.0", "<envelope><number>P-1</number></envelope>"), Leaf("a0", "m2/intro.pdf"));
                Sequence(run, "0001", Regional("2.0", "<envelope><number>P-2</number><extra/></envelope>"), Leaf("a", "m2/intro.pdf"), "<leaf ID=\"b\" operation=\"new\"/>");
                // A regional definition in the profile (an XSD one), beside the shipped ones.
                string resx = "<resx><definitions><version id=\"eu_2.0\" versionno=\"2.0\" description=\"EU 2.0\">" +
                    "<xpath_identify>/eu:eu-backbone[@dtd-version='2.0']</xpath_identify><indexfiles>{{r_sequence_path}}\\m1\\eu\\eu-regional.xml</indexfiles>" +
                    "<definition><file type=\"xsd\" path=\"eu-regional.xsd\" checksum=\"\" validation=\"true\"/></definition>" +
                    "<schema_namespace>http://europa.eu.int</schema_namespace></version></definitions></resx>";
                const string regional = "{{r_sequence_path}}\\m1\\eu\\eu-regional.xml";
                Run(run, resx + EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "value", "{2FE44DCD-99A5-40BE-AD6B-F0F5F8307429}", P("xml_file", regional, "xpath", "//envelope/number", "custom_relation", "eq", "options", "check_against_previous_sequence", "parse_dtd", "false")) +
                    EngineRun.Rule("2", "element", "{2C86A49E-1305-40AA-85BD-C7CF770E150A}", P("xml_file", regional, "xpath", "//envelope/*", "options", "check_against_previous_sequence", "parse_dtd", "false")) +
                    EngineRun.Rule("3", "transition", "{570D9FFB-EF8C-46DD-898B-E31B7FDBEE99}", P("check_transition_for", "eu_")) +
                    EngineRun.Rule("4", "valid", "{C504A5F6-8367-421D-B9F0-3C305D227678}", P("save_success_to", "r_valid", "save_errors_to", "r_errors")) +
                    EngineRun.Rule("5", "delivered", "{C504A5F6-8367-421D-B9F0-3C305D227678}", P("use_delivered_dtd_or_schema", "true", "save_errors_to", "r_delivered_errors"))));
                Assert.Equal("eu_2.0,ich_3.2", run.Var<string>("r_backbones_found_current_sequence"));
                Assert.Equal("0000#ich_3.2,0000#eu_3.0", run.Var<string>("r_backbones_found_previous_sequences"));
                Assert.Equal(new[] { "[P-1] / [P-2]" }, run.FindingTexts("value"));
                Assert.Equal(1, run.Findings("element"));
                Assert.Contains("extra", run.FindingTexts("element").Single());
                Assert.Equal(1, run.Findings("transition"));
                Assert.Equal("False", run.Var<string>("r_valid"));
                string errors = run.Var<string>("r_errors");
                Assert.Contains("index.xml", errors);
                Assert.Contains("eu-regional.xml", errors);
                // The regional file names no schema location, which is reported for it alone.
                Assert.Contains("eu-regional.xml:", run.Var<string>("r_delivered_errors"));
            }
        }

        [Fact]
        public void UnreferencedFilesWithAnEmptyIgnoreFilterIgnoreNothing()
        {
            using (var run = new EngineRun())
            {
                Sequence(run, "0001", Regional("3.0", ""), Leaf("a", "m2/summary.pdf"));
                run.AppFile("0001/m2/summary.pdf", "x");
                run.AppFile("0001/m2/old.pdf", "x");
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "unref-bb", "{66BB8224-0895-4EDC-AAE6-F5A52B199DC5}", P("path", "{{r_sequence_path}}", "backbones", "ich"))));
                Assert.Equal(new[] { "index.xml", "m1/eu/eu-regional.xml", "m2/old.pdf", "util/dtd/ich-ectd-3-2.dtd" },
                    run.FindingTexts("unref-bb").Select(t => t.Substring(t.IndexOf("0001/") + 5)).OrderBy(t => t));
            }
        }
    }
}
