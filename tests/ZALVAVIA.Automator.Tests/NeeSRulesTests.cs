using System.Linq;
using Xunit;
using static ZALVAVIA.Automator.Tests.ECTDRulesTests;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// NeeS rules (013, 014) on a small NeeS sequence 0000.
    /// </summary>
    public class NeeSRulesTests
    {
        [Fact]
        public void TablesOfContentsMustExistAndSitInTheirFolders()
        {
            using (var run = new EngineRun())
            {
                foreach (string f in new[] { "m1/m1-toc.pdf", "m2/m2-toc.pdf", "m3/32-body.pdf", "p1/p1-toc.pdf", "p2/p1-toc.pdf" })
                    run.AppFile("0000/" + f, "%PDF");
                // The VNeeS rule runs first: its category has its own initializer.
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "vnees", "{199F0B24-407C-4B77-BE93-98BCE54707AB}", P()) +
                    EngineRun.Rule("2", "nees", "{5B4E9859-7220-483B-A2F5-D849E7C4EF01}", P())), "NeeS", "0000");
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
                foreach (string f in new[] { "ctd-toc.pdf", "m1/m1-cover.pdf", "m1/M1 Cover.pdf", "m1/letter.docx" })
                    run.AppFile("0000/" + f, "x");
                Run(run, EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "names", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "nees_eu", "check_mode", "files_recursively")) +
                    EngineRun.Rule("3", "no-naming", "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", P("naming_file", "eu-nees-9.xml", "check_mode", "files_recursively")) +
                    EngineRun.Rule("2", "ext", "{B1E6344D-33D2-4759-ADDF-6CC9F281CFF5}", P("extensions", ".pdf,.xml"))), "NeeS", "0000");
                Assert.Equal(new[] { "M1 Cover.pdf", "letter.docx" }, run.FindingTexts("names").Select(System.IO.Path.GetFileName).OrderBy(t => t, System.StringComparer.Ordinal));
                Assert.Equal(new[] { "eu-nees-9.xml" }, run.FindingTexts("no-naming"));
                Assert.EndsWith("letter.docx", run.FindingTexts("ext").Single());
            }
        }
    }
}
