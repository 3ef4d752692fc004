using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using eValidatorWorkstation;
using Xunit;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The workstation and its isolated-storage tool (Iso), from behind the licence check:
    /// the real main window under Xvfb on the shipped sample profile.
    /// </summary>
    public class WorkstationTests
    {
        static bool _settingsRead;
        const string NoSpaces = "5d2e7a90-6c3b-4f18-a2d4-7e91b0c3f201", IsShort = "9a4c1e27-3b8d-4e6f-b015-2c7d9e8a4f32";

        /// <summary>
        /// The main window as Program.Main starts it, then behind its licence check with the
        /// mock-up licence, with the profile loaded and the application and report folders set.
        /// </summary>
        static MainForm Open(EngineRun run, string profile)
        {
            // InitSettings adds the fonts, so it runs once in a process; a later window reads the
            // config of its own run.
            if (!_settingsRead)
                Util.InitSettings(new[] { "/config=" + run.ConfigPath });
            _settingsRead = true;
            Config.ConfigPath = Util.ConfigPath = run.ConfigPath;
            Config.ReadConfig(Path.Combine(run.ConfigPath, "system.config"));
            Util.Binder = Util.Profile = null;
            Util.InitConfig();
            Logg.LogFile = Path.Combine(run.Root, "engine.log");
            Logg.IsLogFileEnabled = true;
            EngineContainer.LicenseData.IsMockup = true;
            EngineContainer.LicenseData.LoadLicense();
            Util.IsPromptUserDisabled = Util.IsExitWithoutSaving = true;
            var form = new MainForm();
            form.Show();
            PMainForm p = MainForm.GetStaticPresenter();
            // The workstation's own load stops at the licence check.
            Assert.False(form.OpenProfile(profile));

            // The load behind the check: the handler's engine is composed as Initialize does
            // after its check, then handed to the presenter as AddProfile does.
            var handler = new ProfileHandler();
            Assert.ThrowsAny<Exception>(() => handler.LoadProfile(profile));
            handler.Engine.ExtensionsPath = Path.Combine(EngineRun.BinRoot, "WorkflowExtensions") + "|" + Path.Combine(EngineRun.BinRoot, "eVExtensions");
            typeof(EngineContainer).GetMethod("Compose", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler.Engine, null);
            handler.Engine.SetupValidationProfile(profile, Util.Culture);
            ((Dictionary<string, ProfileHandler>)typeof(PMainForm).GetField("_profiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p)).Add(profile, handler);
            p.ProfileInfoSet.Add(new ProfileInfo("Test", profile, true));
            form.PopulateBinderPanel(true);
            Assert.Equal(profile, p.SelectedProfile);
            Util.ApplicationPath = Path.Combine(run.AppPath, "my application");
            Directory.CreateDirectory(Util.ApplicationPath);
            Util.ReportFolder = run.ReportPath;
            return form;
        }

        static void DoEventsUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < 120)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void MainWindowRunsTheSampleProfileWithChangedRules()
        {
            using (var run = new EngineRun())
            {
                string sample = Path.Combine(run.ConfigPath, "Profiles", "Sample.xml");
                using (MainForm form = Open(run, sample))
                {
                    PMainForm p = MainForm.GetStaticPresenter();
                    Assert.True(p.DisableEnableItem(NoSpaces, false, false));
                    p.ChangeRuleSeverity(IsShort, 2);
                    string saved = Path.Combine(run.Root, "saved.xml");
                    p.SaveProfile(saved, false, false, false);
                    var doc = new XmlDocument();
                    doc.Load(saved);
                    Assert.Equal("false", doc.SelectSingleNode("//rule[@guid='" + NoSpaces + "']/@enabled").Value.ToLower());
                    Assert.Equal("2", doc.SelectSingleNode("//rule[@guid='" + IsShort + "']/@severity").Value);

                    p.Run();
                    DoEventsUntil(() => p.IsValidationCompleted);
                    Assert.True(p.IsValidationCompleted, "the run did not complete");
                    Assert.Equal(1, p.GetTotalsBySeverity(2));
                    Assert.Equal(0, p.GetTotalsBySeverity(1));
                    Assert.Equal(2, p.GetTotalsBySeverity(-1));
                    Assert.Equal(2, p.GetResultSeverityForItem(IsShort));
                    Assert.StartsWith(run.ReportPath, p.GetReportFile());
                    Assert.True(File.Exists(p.GetReportFile()), p.GetReportFile());
                    form.Close();
                }
            }
        }

        [Fact]
        public void TreeShowsTheResultsOfFinishedGroupsWhenARunIsAborted()
        {
            using (var run = new EngineRun())
            {
                Func<string, string, int, string> check = (guid, regex, severity) => EngineRun.Rule(guid, guid, "{21587436-B58E-44DE-86C9-9C92C3012655}",
                    new Dictionary<string, string> { { "variable", "{{r_app_name}}" }, { "value_regex", regex }, { "report_finding", "true" }, { "report_match", "false" } }, severity);
                string profile = run.WriteProfile(EngineRun.Group("1", "g1", check("1", "^x", 1) + check("2", ".", 1), "progress_anchor=\"0\"") +
                    EngineRun.Group("2", "g2", check("3", "^x", 2), "progress_anchor=\"0\"") +
                    EngineRun.Group("3", "g3", EngineRun.Rule("4", "4", "{61E097BC-68D7-4A1B-AF8D-9FB355D38DB6}", new Dictionary<string, string> {
                        { "file_path", "/bin/sleep" }, { "arguments", "20" }, { "wait_for_completion", "true" } }), "progress_anchor=\"0\""), "AppBased");
                using (MainForm form = Open(run, profile))
                {
                    PMainForm p = MainForm.GetStaticPresenter();
                    p.Run();
                    DoEventsUntil(() => p.CurrentItemGUID == "g3");
                    p.AbortValidation();
                    Assert.True(p.IsValidationAbortedWithResults);
                    var tree = (TreeView)typeof(MainForm).GetField("treeProfile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    Assert.Equal(new[] { "1", "1", "0", "2", "2", "-1" }, new[] { "g1", "1", "2", "g2", "3", "4" }.Select(g => tree.Nodes.Find(g, true)[0].ImageKey));
                    form.Close();
                }
            }
        }

        [Fact]
        public void IsoAllClearsTheProfileLock()
        {
            // The free licence records the profiles it loads in Iso's isolated store.
            Config.ConfigPath = Path.Combine(EngineRun.RepoRoot, "config");
            Config.ReadConfig(Path.Combine(Config.ConfigPath, "system.config"));
            EngineContainer.LicenseData.IsMockup = false;
            EngineContainer.LicenseData.LoadLicense();
            string profile = Path.Combine(Config.ConfigPath, "Profiles", "Sample.xml");
            Util.UpdateIsolatedStorage(profile);
            Assert.False(Util.IsBasicVirgin());
            Assert.False(Util.CanLoadBinder(Path.Combine(Config.ConfigPath, "Profiles", "profile.xsd")));

            var iso = Process.Start(new ProcessStartInfo(Path.Combine(EngineRun.BinRoot, "Iso.exe"), "all") { UseShellExecute = false });
            Assert.True(iso.WaitForExit(60000));
            Assert.Equal(0, iso.ExitCode);
            Assert.True(Util.IsBasicVirgin());
        }
    }
}
