using System.Linq;
using Xunit;
using static ZALVAVIA.Automator.Tests.ECTDRulesTests;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// NeeS rules (ZALVAVIA.eValidator.EU_NeeS, ZALVAVIA.eValidator.NeeS_Naming) on a small NeeS sequence 0000.
    /// </summary>
    public class NeeSRulesTests
    {
        [Fact]
        public void TablesOfContentsMustExistAndSitInTheirFolders()
        {
            using (var run = new EngineRun())
            {
                // p2 holds p1-toc.pdf, which is in the wrong folder, and m3 has no table of
                // contents.
                foreach (string f in new[] { "m1/m1-toc.pdf", "m2/m2-toc.pdf", "m3/32-body.pdf", "p1/p1-toc.pdf", "p2/p1-toc.pdf" })
                    run.AppFile("0000/" + f, "%PDF");
                // The VNeeS rule runs first: its category has its own initializer.
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "vnees", "{199F0B24-407C-4B77-BE93-98BCE54707AB}", P()) +
                    EngineRun.Rule("2", "nees", "{5B4E9859-7220-483B-A2F5-D849E7C4EF01}", P())), "NeeS", "0000");
                // The VNeeS rule reports the misplaced table of contents by its folder.
                Assert.Contains("p2", run.FindingTexts("vnees").Single());
                Assert.Equal(new[] { "Module 3 has no table of contents" }, run.FindingTexts("nees"));
            }
        }

        [Fact]
        public void NamingChecksFileNamesAndExtensions()
        {
            using (var run = new EngineRun())
            {
                // The naming file is named through the shipped NeeS definition (nees_eu).
                ConfigFile(run, "Naming/eu-nees.xml", "<codebase home=\"\"><item path=\"/\" file=\"^ctd-toc\\.pdf$\"/><item path=\"m1/\" file=\"^m1-[a-z0-9-]+\\.pdf$\"/></codebase>");
                // "M1 Cover.pdf" fails the m1 pattern because of the capital letter and the space,
                // and letter.docx fails too. ctd-toc.pdf and m1-cover.pdf pass.
                foreach (string f in new[] { "ctd-toc.pdf", "m1/m1-cover.pdf", "m1/M1 Cover.pdf", "m1/letter.docx" })
                    run.AppFile("0000/" + f, "x");
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "names", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "nees_eu", "check_mode", "files_recursively")) +
                    EngineRun.Rule("3", "no-naming", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "eu-nees-9.xml", "check_mode", "files_recursively")) +
                    EngineRun.Rule("2", "ext", "{B1E6344D-33D2-4759-ADDF-6CC9F281CFF5}", P("extensions", ".pdf,.xml"))), "NeeS", "0000");
                // Findings are sorted before comparing; ordinal order puts "M1 Cover.pdf" before
                // "letter.docx".
                Assert.Equal(new[] { "M1 Cover.pdf", "letter.docx" }, run.FindingTexts("names").Select(System.IO.Path.GetFileName).OrderBy(t => t, System.StringComparer.Ordinal));
                // A naming file that cannot be found is reported by the name given.
                Assert.Equal(new[] { "eu-nees-9.xml" }, run.FindingTexts("no-naming"));
                // Only letter.docx has an extension outside ".pdf,.xml".
                Assert.EndsWith("letter.docx", run.FindingTexts("ext").Single());
            }
        }

        /// <summary>
        /// eCTD naming (ZALVAVIA.eValidator.eCTD_Naming) of the leaves of the EU regional backbone,
        /// and NeeS naming (ZALVAVIA.eValidator.NeeS_Naming) of
        /// leaf folders and of the files of one module or of the root, with the paths Mono lists.
        /// </summary>
        [Fact]
        public void NamingOfEuRegionalLeavesAndNeesFoldersAndModulesInWindowsForm()
        {
            using (var run = new EngineRun())
            {
                // The cover pattern allows only lower-case names ending in ".pdf", so
                // Cover_Letter.PDF fails and form.pdf passes.
                ConfigFile(run, "Naming/eu-regional.xml", "<naming home=\"\"><item element=\"/eu:eu-backbone/m1-eu/m1-0-cover\" path=\"10-cover/\" file=\"^[a-z0-9-]+\\.pdf$\"/></naming>");
                ConfigFile(run, "Naming/eu-nees.xml", "<codebase home=\"\"><item path=\"/\" file=\"^ctd-toc\\.pdf$\"/><item path=\"m1/eu/\" file=\"^[a-z0-9-]+\\.(pdf|xml)$\"/><item path=\"m2/\" file=\"^m2-\"/></codebase>");
                run.AppFile("0000/m1/eu/eu-regional.xml", "<?xml version=\"1.0\"?><eu:eu-backbone xmlns:eu=\"http://europa.eu.int\" xmlns:xlink=\"http://www.w3c.org/1999/xlink\" dtd-version=\"3.0\"><m1-eu><m1-0-cover>" +
                    "<leaf ID=\"c1\" operation=\"new\" xlink:href=\"10-cover/Cover_Letter.PDF\"><title>c1</title></leaf><leaf ID=\"c2\" operation=\"new\" xlink:href=\"10-cover/form.pdf\"><title>c2</title></leaf></m1-0-cover></m1-eu></eu:eu-backbone>");
                // Notes.pdf at the root and the extra folder match no naming item.
                foreach (string f in new[] { "ctd-toc.pdf", "Notes.pdf", "m1/eu/10-cover/Cover_Letter.PDF", "m1/eu/10-cover/form.pdf", "m2/m2-intro.pdf", "extra/y.pdf" })
                    run.AppFile("0000/" + f, "x");
                string[] eu = { "xml_file", "eu_3.0", "backbone_key", "eu_3.0" };
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "names", "{7B2D8369-32CC-405C-878B-866478AE9058}", P(eu.Concat(new[] { "check_type", "fullpath" }).ToArray())) +
                    EngineRun.Rule("2", "reuse", "{790B1301-DE63-456C-835C-919DFB722B32}", P(eu)) +
                    EngineRun.Rule("3", "folders", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "nees_eu", "check_mode", "folders_recursively")) +
                    EngineRun.Rule("4", "m1", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "nees_eu", "check_mode", "files_recursively", "modules", "\\m1")) +
                    EngineRun.Rule("5", "root", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "nees_eu", "check_mode", "files_recursively", "modules", "[root]"))), "eCTD", "0000");
                // Checked by full path, only the cover leaf Cover_Letter.PDF is reported.
                Assert.EndsWith("10-cover/Cover_Letter.PDF", run.FindingTexts("names").Single());
                Assert.Empty(run.FindingTexts("reuse"));
                // folders_recursively reports only "extra", the folder with no naming item.
                Assert.Equal(new[] { "extra" }, run.FindingTexts("folders"));
                // Limited to module m1, eu-regional.xml and form.pdf pass; only Cover_Letter.PDF
                // fails.
                Assert.EndsWith("Cover_Letter.PDF", run.FindingTexts("m1").Single());
                // "[root]" reports root files failing "^ctd-toc\.pdf$", and also y.pdf under
                // extra/, which no item covers. m2-intro.pdf matches "^m2-".
                Assert.Equal(new[] { "Notes.pdf", "y.pdf" }, run.FindingTexts("root").Select(System.IO.Path.GetFileName).OrderBy(t => t, System.StringComparer.Ordinal));
            }
        }
    }
}
