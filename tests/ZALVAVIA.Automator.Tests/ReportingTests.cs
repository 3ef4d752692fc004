using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The report (ZALVAVIA.Automator.Reporting) of runs of the engine: files, contents, results, snapshot and restore.
    /// </summary>
    public class ReportingTests
    {
        /// <summary>
        /// The meta GUIDs of the Reporting rules used below.
        /// </summary>
        const string SetValue = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}";
        const string TextWithSeverity = "{CC46B823-D98F-4664-BDD9-111601719ADD}";
        const string TextOutput = "{CBDC66D4-D56B-44A0-B1EC-7043B2D4B5E7}";
        const string TextAsLink = "{F429DEAC-65D7-4C6F-A681-635FAA6EC7C2}";
        const string AddPanel = "{B74ABD44-69B3-411F-B602-163AA2756BB5}";
        const string AddSection = "{B4461562-7609-41B9-A400-1272893AB82B}";
        const string AddSectionItems = "{7AC12821-8BCA-4C06-8B21-F630DBC1BBDB}";
        const string SaveSnapshot = "{20E39614-1B0B-4DE3-B80D-729E6F1D59B5}";

        /// <summary>
        /// Name, value pairs. An odd count throws, and a repeated name keeps its last value.
        /// </summary>
        static Dictionary<string, string> P(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2)
                d[kv[i]] = kv[i + 1];
            return d;
        }

        static string Setting(string name, string value)
        {
            // The value goes into the XML as it is, so it must already be valid element text.
            return "<setting name=\"" + name + "\" license_level=\"Standard\" type=\"text\" regex=\".*\">" + value + "</setting>";
        }

        [Fact]
        public void WritesTheMainReportAndSubReportIntoADateTimeFolder()
        {
            using (var run = new EngineRun())
            {
                run.AppFile("0002/a.txt", "x");
                // Only r-finding gets the extra severity argument 2. The counts below expect one
                // finding at level 1 and one at level 2.
                run.RunProfile(EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "r-finding", TextWithSeverity, P("text", "bad thing"), 2) +
                    EngineRun.Rule("2", "r-info", TextOutput, P("text", "a note")) +
                    EngineRun.Rule("3", "r-link", TextAsLink, P("text", "site", "link", "http://example.org/x", "target", "_blank")) +
                    EngineRun.Rule("4", "r-ok", SetValue, P("variable", "r_x", "value", "1")) +
                    EngineRun.Rule("5", "r-sub", TextWithSeverity, P("text", "in the sub-report"))
                        .Replace("</rule>", "<report name=\"Details\" style=\"eValidatorAux.xslt\"/></rule>") +
                    EngineRun.Rule("6", "r-panel", AddPanel, P("panel_id", "p1", "title", "Panel one")) +
                    EngineRun.Rule("7", "r-section", AddSection, P("panel_id", "p1", "section_id", "s1", "title", "Section one", "header", "Column")) +
                    EngineRun.Rule("8", "r-items", AddSectionItems, P("section_id", "s1", "item", "cell value"))),
                    "SequenceBased", Setting("r_create_datetime_folder", "true"), "0002");

                // With r_create_datetime_folder set, exactly one time-stamped folder must exist
                // under app/0002. Single() throws on none or several.
                string folder = Directory.GetDirectories(Path.Combine(run.ReportPath, "app", "0002")).Single();
                // The folder name has the form yyyy-MM-dd--HH-mm-ss.
                Assert.Matches(@"/\d{4}-\d\d-\d\d--\d\d-\d\d-\d\d$", folder);
                Assert.Equal(folder, run.Var<string>("r_report_path"));
                Assert.True(File.Exists(Path.Combine(folder, "files", "logo.png")));

                var xml = new XmlDocument();
                xml.Load(Path.Combine(folder, "Report.xml"));
                Assert.Equal("1", xml.SelectSingleNode("/eValidatorReport/results/severity[@level='1']/@count").Value);
                Assert.Equal("1", xml.SelectSingleNode("/eValidatorReport/results/severity[@level='2']/@count").Value);
                Assert.Equal("Red", xml.SelectSingleNode("/eValidatorReport/results/@reportcolor_toplevel").Value);
                // TextOutput writes its text into the report but counts no finding.
                Assert.Equal(0, run.Findings("r-info"));

                string html = File.ReadAllText(Path.Combine(folder, "Report.html"));
                // The sub-report link name is built from app, sequence 0002, the report name
                // Details and an index 0.
                foreach (string text in new[] { ">bad thing<", ">a note<", "href=\"http://example.org/x\" target=\"_blank\"", ">OK<",
                    "Panel one", "Section one", ">Column<", ">cell value<", "href=\"files/Report-app-0002-Details-0.html\"" })
                    Assert.Contains(text, html);
                Assert.Contains(">in the sub-report<", File.ReadAllText(Path.Combine(folder, "files", "Report-app-0002-Details-0.html")));
            }
        }

        [Fact]
        public void RestoresASnapshotWhenAResumedRunStarts()
        {
            using (var run = new EngineRun())
            {
                string snapshot = Path.Combine(run.Root, "snapshot");
                string groups = EngineRun.Group("1", "g1",
                        EngineRun.Rule("1", "r-first", TextWithSeverity, P("text", "first")) +
                        EngineRun.Rule("2", "r-snap", SaveSnapshot, P("path", snapshot, "create_subfolder", "false"))) +
                    EngineRun.Group("2", "g2", EngineRun.Rule("3", "r-second", TextWithSeverity, P("text", "second")));
                // The snapshot is taken after r-first, so it holds only the first finding.
                run.RunProfile(groups, "AppBased");

                var saved = new XmlDocument();
                saved.Load(Path.Combine(snapshot, "Report.xml"));
                Assert.Equal("first", saved.SelectSingleNode("//finding").InnerText);
                Assert.True(File.Exists(Path.Combine(snapshot, "files", "profile.xml")));
                Assert.True(File.Exists(Path.Combine(run.ReportPath, "app", "Report-app-.zip")));

                // The second load resumes at g2 and restores the report from the snapshot.
                run.Load(run.WriteProfile(groups, "AppBased",
                    Setting("p_profile_resume_at", "g2") + Setting("p_profile_restore_report_from", snapshot), "resume.xml"));
                // The report of the first run is deleted, so the "first" finding can only come
                // from the restored snapshot.
                File.Delete(Path.Combine(run.ReportPath, "app", "Report.xml"));
                run.Run();
                Assert.Contains("first", run.FindingTexts("r-first"));
                Assert.Contains("second", run.FindingTexts("r-second"));
                // The restore consumes the snapshot folder.
                Assert.False(Directory.Exists(snapshot));
            }
        }

        [Fact]
        public void RunsASingleRuleWithTheSingleRuleReport()
        {
            using (var run = new EngineRun())
            {
                run.Load(run.WriteProfile(EngineRun.Group("1", "g1", EngineRun.Rule("1", "r-one", TextWithSeverity, P("text", "alone"))), "AppBased"));
                // Runs only r-one, outside a full profile run.
                ActivityResults results = run.Container.RunSingleActivity(run.Container.ProfileData.GetActivity("r-one"), false);
                Assert.Equal(1, results.FindingsCounter);
            }
        }
    }
}
