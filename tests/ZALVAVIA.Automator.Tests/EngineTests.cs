using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator.Tests
{
    public class EngineTests
    {
        const string SetValue = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}";
        const string CheckValue = "{21587436-B58E-44DE-86C9-9C92C3012655}";

        static string Set(string id, string guid, string variable, string value, string attributes = "")
        {
            return EngineRun.Rule(id, guid, SetValue, new Dictionary<string, string> { { "variable", variable }, { "value", value } }, 1, attributes);
        }

        static string Check(string id, string guid, string variable, string regex, int severity)
        {
            return EngineRun.Rule(id, guid, CheckValue, new Dictionary<string, string> {
                { "variable", variable }, { "value_regex", regex }, { "report_finding", "true" }, { "report_match", "false" } }, severity);
        }

        [Fact]
        public void RunsGroupsLoopsConditionsAndDependencies()
        {
            using (var run = new EngineRun())
            {
                run.RunProfile(
                    EngineRun.Group("1", "g-first",
                        Set("1", "r-a", "r_a", "1") + Set("6", "r-items", "r_items", "-") +
                        Check("2", "r-a-is-2", "{{r_a}}", "^2$", 2) +
                        Set("3", "r-disabled", "r_disabled", "yes").Replace("enabled=\"true\"", "enabled=\"false\"") +
                        Set("4", "r-cond-true", "r_cond", "ran", "condition=\"eq_num[{{r_a}},1]\"") +
                        Set("5", "r-cond-false", "r_cond2", "ran", "condition=\"eq_num[{{r_a}},2] or False\"")) +
                    EngineRun.Group("2", "g-second",
                        "<loop id=\"1\" guid=\"l-items\" name=\"items\" enabled=\"true\" foreach=\"item=[enum]x,y,z\" initrule=\"r-init\">" +
                        Set("1", "r-init", "r_current", "[mod_param:item]", "loopinit=\"true\"") +
                        Set("2", "r-collect", "r_items", "{{r_items}}[mod_param:item]") +
                        Check("3", "r-xy", "[mod_param:item]", "^[xy]$", 1) +
                        "</loop>", "depends_on=\"g-first\"") +
                    EngineRun.Group("3", "g-unknown",
                        EngineRun.Rule("1", "r-unknown", "{00000000-0000-0000-0000-000000000000}", new Dictionary<string, string>())));

                Assert.Equal("1", run.Var<string>("r_a"));
                Assert.Null(run.Var<string>("r_disabled"));
                Assert.Equal("ran", run.Var<string>("r_cond"));
                Assert.Null(run.Var<string>("r_cond2"));
                Assert.Equal("-xyz", run.Var<string>("r_items"));
                Assert.Equal("z", run.Var<string>("r_current"));
                Assert.Equal(1, run.Findings("r-a-is-2"));
                Assert.Equal(1, run.Findings("r-xy"));

                IReportingExtension reporting = run.Container.RuntimeData.Reporting;
                reporting.EvaluateResults();
                Assert.Equal(new[] { 0, 1 }, reporting.GetGroupResults("g-first").OrderBy(s => s.Level).Select(s => s.Counter));
                Assert.Equal(new[] { 1, 0 }, reporting.GetGroupResults("g-second").OrderBy(s => s.Level).Select(s => s.Counter));
                Assert.Contains(run.FindingTexts("r-unknown"), t => t.Contains("Could not load the required extension module"));
            }
        }

        [Fact]
        public void DependenciesOnDisabledOrSkippedItemsEndAndBothLoadBackAfterSaving()
        {
            using (var run = new EngineRun())
            {
                run.Load(run.WriteProfile(EngineRun.Group("1", "g1",
                    Set("1", "r-off", "r_off", "x").Replace("enabled=\"true\"", "enabled=\"false\"") +
                    Set("2", "r-skip", "r_skip", "x", "condition=\"eq_num[1,2]\"") +
                    Set("3", "r-wait", "r_wait", "done", "depends_on=\"r-off;r-skip\"")) +
                    EngineRun.Group("2", "g2", Set("1", "r-after", "r_after", "done"), "depends_on=\"r-skip\"") +
                    // A condition with an unclosed "{{" does not hold up the run.
                    EngineRun.Group("3", "g3", Set("1", "r-cond-open", "r_open", "ran", "condition=\"True and {{r_a\""))));
                run.Run(30);
                Assert.Equal("done", run.Var<string>("r_wait"));
                Assert.Equal("done", run.Var<string>("r_after"));
                Assert.Null(run.Var<string>("r_open"));

                string saved = Path.Combine(run.ConfigPath, "Profiles", "saved.xml");
                run.Container.ProfileData.GetItem("r-off").Comment = "hidden note";
                run.Container.ProfileData.SaveProfile(saved, false, false);
                run.Container.SetupValidationProfile(saved, "en-US");
                List<string> dependsOn = run.Container.ProfileData.GetItem("r-wait").DependsOn;
                Assert.Equal(new[] { "r-off", "r-skip" }, dependsOn);
                Assert.All(dependsOn, d => Assert.NotNull(run.Container.ProfileData.GetItem(d)));
                Assert.Equal("hidden note", run.Container.ProfileData.GetItem("r-off").Comment);
            }
        }

        [Fact]
        public void RefusesAProfileThatFailsTheSchema()
        {
            using (var run = new EngineRun())
            {
                string profile = run.WriteProfile(EngineRun.Group("1", "g1", "<rul/>"));
                run.Initialize();
                var refusal = Assert.Throws<Exception>(() => run.Container.SetupValidationProfile(profile, "en-US"));
                Assert.Equal(I18N.L10N("i18n_profile_not_valid"), refusal.Message);
                Assert.Equal(I18N.L10N("i18n_usage_not_licensed_version_file_invalid"), run.LicenceRefusal.Message);
            }
        }

        [Fact]
        public void RunsTheShippedSampleProfile()
        {
            foreach (string name in new[] { "ab", "my folder" })
            using (var run = new EngineRun())
            {
                string app = Path.Combine(run.Root, name);
                Directory.CreateDirectory(app);
                run.Load(Path.Combine(run.ConfigPath, "Profiles", "Sample.xml"), "", app);
                run.Run();
                int found = name == "ab" ? 0 : 1;
                Assert.Equal(found, run.Findings("5d2e7a90-6c3b-4f18-a2d4-7e91b0c3f201"));
                Assert.Equal(found, run.Findings("9a4c1e27-3b8d-4e6f-b015-2c7d9e8a4f32"));
                Assert.Equal(found == 0 ? "True" : "False", run.Var<string>("r_name_is_short"));
                // An error and a warning: the report takes the error's colour.
                Assert.Equal(found == 0 ? "Green" : "Red", run.Report.SelectSingleNode("//results/@reportcolor_toplevel").Value);
                // The console's check after a configuration update looks for a severity named "Error".
                Assert.Equal(found == 1, run.Container.RuntimeData.Reporting.GetGroupResults("8b0f3c4e-2d1a-4c55-9e61-0a7f5d2c9b10").Any(s => s.Name == "Error" && s.Counter > 0));
                foreach (string report in new[] { "Report.html", "ReportSummary.html" })
                    Assert.DoesNotContain("i18n_", File.ReadAllText(Path.Combine(run.ReportPath, name, report)), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
