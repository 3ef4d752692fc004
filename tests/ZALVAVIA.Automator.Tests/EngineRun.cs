using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Xunit;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// Runs the engine as the programs join it, from behind the licence check: a copy of the
    /// shipped config folder, the built plug-ins, a profile the test writes and an application
    /// folder the test fills. All paths are lower case, as the engine lower-cases them.
    /// </summary>
    public sealed class EngineRun : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string BinRoot = Path.Combine(RepoRoot, "bin");

        public string Root { get; private set; }
        public string ConfigPath { get; private set; }
        public string AppPath { get; private set; }
        public string ReportPath { get; private set; }
        public EngineContainer Container { get; private set; }
        /// <summary>
        /// The refusal of the licence check that Initialize met.
        /// </summary>
        public Exception LicenceRefusal { get; private set; }

        public EngineRun()
        {
            Root = Path.Combine(Path.GetTempPath(), "evtest-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            ConfigPath = Path.Combine(Root, "config");
            AppPath = Path.Combine(Root, "app");
            ReportPath = Path.Combine(Root, "report");
            CopyFolder(Path.Combine(RepoRoot, "config"), ConfigPath);
            Directory.CreateDirectory(AppPath);
            Directory.CreateDirectory(ReportPath);
        }

        private static string FindRepoRoot()
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(EngineRun).Assembly.CodeBase).LocalPath);
            while (dir != null && !File.Exists(Path.Combine(dir, "ZALVAVIA.Automator.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Writes a file under the application folder and returns its path.
        /// </summary>
        public string AppFile(string relativePath, string content = "")
        {
            string path = Path.Combine(AppPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Writes a profile into the config's Profiles folder: the given groups in a profile of
        /// the given format, with severities 1 (Warning, Orange) and 2 (Error, Red), the higher
        /// level the worse.
        /// </summary>
        public string WriteProfile(string groupsXml, string format = "None", string settingsXml = "", string name = "test.xml")
        {
            string path = Path.Combine(ConfigPath, "Profiles", name);
            var doc = new XmlDocument();
            doc.LoadXml("<profile name=\"Test\" format=\"" + format + "\" version=\"1.0\">" +
                "<settings>" + settingsXml + "</settings>" +
                "<severities default_color=\"Green\"><severity level=\"1\" name=\"warning\" reportcolor=\"Orange\"/>" +
                "<severity level=\"2\" name=\"error\" reportcolor=\"Red\"/></severities>" +
                groupsXml + "</profile>");
            AddMissingParameters(doc);
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// Gives every implementation all the parameters its export lists, empty where the test
        /// names none, as the profile editor writes them.
        /// </summary>
        private void AddMissingParameters(XmlDocument doc)
        {
            if (Container == null)
                Initialize();
            foreach (XmlElement impl in doc.SelectNodes("//implementation"))
            {
                string meta = impl.SelectSingleNode("meta").InnerText;
                var export = Container.WorkflowExtensionMethods.FirstOrDefault(m => m.Metadata.Id.Contains(meta));
                if (export == null)
                    continue;
                int i = Array.IndexOf(export.Metadata.Id, meta);
                foreach (string name in (export.Metadata.Parameters[i] ?? "").Split(','))
                {
                    string p = name.Trim().ToLower();
                    if (p.Length > 0 && p != "..." && impl.SelectSingleNode("param[@name='" + p + "']") == null)
                    {
                        XmlElement param = doc.CreateElement("param");
                        param.SetAttribute("name", p);
                        impl.AppendChild(param);
                    }
                }
            }
        }

        /// <summary>
        /// Initialize as the console calls it; it stops at the licence check. The test then does
        /// what Initialize does after that check, with the engine's own mock-up licence.
        /// </summary>
        public EngineContainer Initialize()
        {
            Container = new EngineContainer();
            Logg.LogFile = Path.Combine(Root, "engine.log");
            Logg.IsLogFileEnabled = true;
            Container.ExtensionsPath = Path.Combine(BinRoot, "WorkflowExtensions") + "|" + Path.Combine(BinRoot, "eVExtensions");
            try
            {
                Container.Initialize(ConfigPath);
            }
            catch (Exception e)
            {
                LicenceRefusal = e;
            }
            Assert.NotNull(LicenceRefusal);
            EngineContainer.LicenseData.IsMockup = true;
            EngineContainer.LicenseData.LoadLicense();
            typeof(EngineContainer).GetMethod("Compose", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Container, null);
            return Container;
        }

        /// <summary>
        /// Loads the profile and sets up the application as the console does.
        /// </summary>
        public EngineContainer Load(string profilePath, string sequence = "", string appPath = null)
        {
            if (Container == null)
                Initialize();
            Container.SetupValidationProfile(profilePath, "en-US");
            Container.SetupApplication(appPath ?? AppPath, sequence, ReportPath, "HTML");
            return Container;
        }

        /// <summary>
        /// Runs the loaded profile on the background worker until it completes, then finalises
        /// the report as the console does.
        /// </summary>
        public EngineContainer Run(int timeoutSeconds = 120)
        {
            Assert.True(Start().WaitOne(TimeSpan.FromSeconds(timeoutSeconds)), "the run did not complete");
            Container.RuntimeData.Reporting.FinalizeReport(new[] { "r_keep_raw_xml_reports", "r_compress_to_zip" });
            return Container;
        }

        /// <summary>
        /// Starts the loaded profile on the background worker; the event is set when it completes.
        /// </summary>
        public ManualResetEvent Start()
        {
            var done = new ManualResetEvent(false);
            Container.WorkflowWorker = new WorkflowBackgroundWorker(Container);
            Container.WorkflowWorker.WorkerReportsProgress = true;
            Container.WorkflowWorker.WorkerSupportsCancellation = true;
            Container.WorkflowWorker.RunWorkerCompleted += (s, e) => done.Set();
            // A window opened on this thread leaves its context, to which the worker would post its
            // completion with no one to pump it.
            SynchronizationContext.SetSynchronizationContext(null);
            Container.WorkflowWorker.RunWorkerAsync();
            return done;
        }

        /// <summary>
        /// Writes the profile, loads and runs it.
        /// </summary>
        public EngineContainer RunProfile(string groupsXml, string format = "None", string settingsXml = "", string sequence = "")
        {
            Load(WriteProfile(groupsXml, format, settingsXml), sequence);
            return Run();
        }

        public T Var<T>(string name, T defaultValue = default(T))
        {
            return Container.RuntimeData.Get<T>(name, defaultValue);
        }

        /// <summary>
        /// The main XML report of the run.
        /// </summary>
        public XmlDocument Report
        {
            get { return (XmlDocument)Container.RuntimeData.Reporting.GetReport(null); }
        }

        /// <summary>
        /// The number of findings the report holds for a rule.
        /// </summary>
        public int Findings(string ruleGuid)
        {
            return Container.RuntimeData.Reporting.GetActivityResults(ruleGuid).FindingsCounter;
        }

        /// <summary>
        /// The finding texts the report holds for a rule.
        /// </summary>
        public List<string> FindingTexts(string ruleGuid)
        {
            ActivityResults results = Container.RuntimeData.Reporting.GetActivityResults(ruleGuid);
            if (results.ActivityReport == null)
                return new List<string>();
            return results.ActivityReport.SelectNodes("//finding").Cast<XmlNode>().Select(n => n.InnerText).ToList();
        }

        /// <summary>
        /// A rule element with one implementation of the extension method metaId.
        /// </summary>
        public static string Rule(string id, string guid, string metaId, IDictionary<string, string> parameters, int severity = 1, string attributes = "")
        {
            string p = string.Concat(parameters.Select(kv => "<param name=\"" + kv.Key + "\">" + System.Security.SecurityElement.Escape(kv.Value) + "</param>"));
            return "<rule id=\"" + id + "\" guid=\"" + guid + "\" name=\"" + guid + "\" enabled=\"true\" severity=\"" + severity + "\" " + attributes + ">" +
                "<implementation><meta name=\"id\">" + metaId + "</meta>" + p + "</implementation></rule>";
        }

        /// <summary>
        /// A root group holding the given items.
        /// </summary>
        public static string Group(string id, string guid, string itemsXml, string attributes = "")
        {
            return "<group id=\"" + id + "\" guid=\"" + guid + "\" name=\"" + guid + "\" enabled=\"true\" " + attributes + ">" + itemsXml + "</group>";
        }

        public void Dispose()
        {
            try
            {
                if (Container != null)
                    Container.StopWCFHost();
                EngineContainer.LicenseData.IsMockup = false;
                // EVTEST_KEEP=1 keeps the run's folders (config, app, report, engine.log).
                if (Environment.GetEnvironmentVariable("EVTEST_KEEP") != "1")
                    Directory.Delete(Root, true);
            }
            catch { }
        }
    }
}
