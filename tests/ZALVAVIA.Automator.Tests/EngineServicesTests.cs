using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The engine's jobs beside running a profile: the list of installed rules, the duplicate id
    /// check, the profile content report and the listener of a running job.
    /// </summary>
    public class EngineServicesTests
    {
        const string SetValue = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}";
        const string CheckValue = "{21587436-B58E-44DE-86C9-9C92C3012655}";

        static string Set(string id, string guid, string variable, string value, string attributes = "")
        {
            return EngineRun.Rule(id, guid, SetValue, new Dictionary<string, string> { { "variable", variable }, { "value", value } }, 1, attributes);
        }

        [Fact]
        public void ListsAndVerifiesTheInstalledRules()
        {
            using (var run = new EngineRun())
            {
                run.Initialize();
                string dir = Path.Combine(run.Root, "extensions");
                Directory.CreateDirectory(dir);
                // Writes extensions.xml and extensions.html into dir.
                run.Container.ListExtensions(dir);

                var doc = new XmlDocument();
                doc.Load(Path.Combine(dir, "extensions.xml"));
                XmlNode check = doc.SelectSingleNode("//check[guid='" + SetValue + "']");
                Assert.Equal("Set Value", check.Attributes["name"].Value);
                Assert.NotNull(check.SelectSingleNode("parameters/param[@name='variable']"));
                Assert.Contains("Set Value", File.ReadAllText(Path.Combine(dir, "extensions.html")));
                // An empty result means no two installed exports share an id.
                Assert.Empty(run.Container.VerifyExtensions());
            }
        }

        [Fact]
        public void WritesTheProfileContentReport()
        {
            using (var run = new EngineRun())
            {
                // The second rule is disabled by rewriting its enabled attribute; the content
                // report must leave it out.
                run.Load(run.WriteProfile(EngineRun.Group("1", "g1",
                    Set("1", "r-shown", "r_a", "1") + Set("2", "r-disabled", "r_b", "2").Replace("enabled=\"true\"", "enabled=\"false\""))));
                string dir = Path.Combine(run.Root, "profilereport");
                Directory.CreateDirectory(dir);
                run.Container.ProfileData.GetProfileReport(dir);

                var doc = new XmlDocument();
                // The file is named after the profile file: test.xml gives Report_test.xml.
                doc.Load(Path.Combine(dir, "Report_test.xml"));
                Assert.Equal("Test", doc.DocumentElement.Attributes["name"].Value);
                Assert.NotNull(doc.SelectSingleNode("//rule[@guid='r-shown']/implementation/lickey"));
                Assert.Null(doc.SelectSingleNode("//rule[@guid='r-disabled']"));
                Assert.Contains("r-shown", File.ReadAllText(Path.Combine(dir, "Report_test.html")));
            }
        }

        [Fact]
        public void ListenerServesARunningJob()
        {
            using (var run = new EngineRun())
            {
                run.Initialize();
                // The host is private and started by reflection, because Initialize stopped before
                // reaching it; Dispose stops it.
                typeof(EngineContainer).GetMethod("StartWCFHost", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(run.Container, new object[] { "test" });
                var listener = new WorkflowEngineListener();
                // 3000 items keep the loop running long enough for the abort to land mid-loop.
                string items = string.Join(",", Enumerable.Range(1, 3000));
                run.Load(run.WriteProfile(
                    EngineRun.Group("1", "g-check", EngineRun.Rule("1", "r-check", CheckValue, new Dictionary<string, string> {
                        { "variable", "{{r_from_listener}}" }, { "value_regex", "^no$" }, { "report_finding", "true" }, { "report_match", "false" } }, 2)) +
                    EngineRun.Group("2", "g-loop", "<loop id=\"1\" guid=\"l-many\" name=\"many\" enabled=\"true\" foreach=\"item=[enum]" + items + "\" initrule=\"r-item\">" +
                        Set("1", "r-item", "r_last", "[mod_param:item]", "loopinit=\"true\"") + Set("2", "r-body", "r_body", "[mod_param:item]") + "</loop>") +
                    EngineRun.Group("3", "g-after", Set("1", "r-after", "r_after", "ran"))));

                // Set before Start. The check rule expects "^no$", so the "yes" it reads gives
                // exactly one level-2 finding.
                listener.Set("r_from_listener", "yes");
                Assert.Equal("yes", listener.Get("r_from_listener"));
                ManualResetEvent done = run.Start();
                // Polls with no time limit; if the loop body never runs, the test hangs here.
                while (listener.Get("r_body") == null)
                    Thread.Sleep(20);
                listener.Abort(false);
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)));

                // Not the last item and no r_after: the abort stopped the loop, and group 3 never
                // ran.
                Assert.NotEqual("3000", listener.Get("r_body"));
                Assert.Null(listener.Get("r_after"));
                Assert.Equal(1, listener.GetGroupResults("g-check").Single(s => s.Level == 2).Counter);
                Assert.Equal(1, listener.GetActivityResults("r-check").FindingsCounter);
                Assert.Contains("r-check", listener.GetXmlReport(null));
                // The listener's results path lies under the run's report folder.
                Assert.StartsWith(run.ReportPath, listener.GetResults(false));
            }
        }
    }
}
