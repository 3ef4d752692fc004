using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    /// The workstation (004) and its isolated-storage tool (017), from behind the licence check:
    /// the real main window under Xvfb on the shipped sample profile.
    /// </summary>
    public class WorkstationTests
    {
        const string NoSpaces = "5d2e7a90-6c3b-4f18-a2d4-7e91b0c3f201", IsShort = "9a4c1e27-3b8d-4e6f-b015-2c7d9e8a4f32";

        [Fact]
        public void MainWindowRunsTheSampleProfileWithChangedRules()
        {
            using (var run = new EngineRun())
            {
                // As Program.Main starts, then behind its licence check with the mock-up licence.
                Util.InitSettings(new[] { "/config=" + run.ConfigPath });
                Util.InitConfig();
                Logg.LogFile = Path.Combine(run.Root, "engine.log");
                Logg.IsLogFileEnabled = true;
                EngineContainer.LicenseData.IsMockup = true;
                EngineContainer.LicenseData.LoadLicense();
                Util.IsPromptUserDisabled = Util.IsExitWithoutSaving = true;
                string sample = Path.Combine(run.ConfigPath, "Profiles", "Sample.xml");
                using (var form = new MainForm())
                {
                    form.Show();
                    PMainForm p = MainForm.GetStaticPresenter();
                    // The workstation's own load stops at the licence check.
                    Assert.False(form.OpenProfile(sample));

                    // The load behind the check: the handler's engine is composed as Initialize
                    // does after its check, then handed to the presenter as AddProfile does.
                    var handler = new ProfileHandler();
                    Assert.ThrowsAny<Exception>(() => handler.LoadProfile(sample));
                    handler.Engine.ExtensionsPath = Path.Combine(EngineRun.BinRoot, "WorkflowExtensions") + "|" + Path.Combine(EngineRun.BinRoot, "eVExtensions");
                    typeof(EngineContainer).GetMethod("Compose", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler.Engine, null);
                    handler.Engine.SetupValidationProfile(sample, Util.Culture);
                    ((Dictionary<string, ProfileHandler>)typeof(PMainForm).GetField("_profiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p)).Add(sample, handler);
                    p.ProfileInfoSet.Add(new ProfileInfo("Sample", sample, true));
                    form.PopulateBinderPanel(true);
                    Assert.Equal(sample, p.SelectedProfile);

                    Assert.True(p.DisableEnableItem(NoSpaces, false, false));
                    p.ChangeRuleSeverity(IsShort, 2);
                    string saved = Path.Combine(run.Root, "saved.xml");
                    p.SaveProfile(saved, false, false, false);
                    var doc = new XmlDocument();
                    doc.Load(saved);
                    Assert.Equal("false", doc.SelectSingleNode("//rule[@guid='" + NoSpaces + "']/@enabled").Value.ToLower());
                    Assert.Equal("2", doc.SelectSingleNode("//rule[@guid='" + IsShort + "']/@severity").Value);

                    Util.ApplicationPath = Path.Combine(run.AppPath, "my application");
                    Directory.CreateDirectory(Util.ApplicationPath);
                    Util.ReportFolder = run.ReportPath;
                    p.Run();
                    var watch = Stopwatch.StartNew();
                    while (!p.IsValidationCompleted && watch.Elapsed.TotalSeconds < 120)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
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
        public void IsoAllClearsTheProfileLock()
        {
            // The free licence records the profiles it loads in 017's isolated store.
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
