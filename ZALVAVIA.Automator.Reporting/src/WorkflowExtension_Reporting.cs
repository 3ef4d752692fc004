/*
 * Exposes a report-building service to the workflow engine and passes each call on to a
 * ReportBuilder that it creates in Initialize from profile and runtime variables. Text sent by
 * callers first goes through L10N, which expands embedded L10N[[key|arg...]] tokens, and most
 * builder calls run under the runtime data's shared lock. FinalizeReport sets the main XML file
 * name, sends results and reports to the job-handler database when configured, deletes raw XML
 * reports unless they are kept, and can zip the report folder. Snapshot methods save the report to
 * another folder and later copy it back and reload it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceModel;
using System.ComponentModel.Composition;
using System.Xml;
using ZALVAVIA.Automator.Globals;
using System.Linq;
using System.Threading;
using System.Text;


namespace ZALVAVIA.Automator
{
    /// <summary>
    /// The Export attributes register this class with MEF under IReportingExtension, carrying HTML
    /// and SingleRule format metadata; NonShared gives each importer its own instance, so builder
    /// state is never shared across imports.
    /// </summary>
    [Export(typeof(IReportingExtension))]
    [ReportingExport(Format = "HTML")]
    [ReportingExport(Format = "SingleRule")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class WorkflowExtension_Reporting : IReportingExtension
    {
        /// <summary>
        /// MEF fills these imports after construction, so Initialize, not the constructor, is the
        /// first point where they can be used.
        /// </summary>
        [Import]
        private IProfileData _profileData;
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Created only in Initialize; every other member uses it, so Initialize must run before
        /// any other call.
        /// </summary>
        private ReportBuilder _reportBuilder;

        /// <summary>
        /// Gives typed access to workflow variables; ReportBuilder receives the same instance.
        /// </summary>
        private Extension Extension;

        [ImportingConstructor]
        public WorkflowExtension_Reporting()
        {

        }

        /// <summary>
        /// The context argument is not used; the builder's folders and prefix come from the
        /// r_app_path, r_app_sequence, r_report_path and p_name variables.
        /// </summary>
        public void Initialize(string context = null)
        {
            Extension = new Extension(this._profileData, this._runtimeData);

            _reportBuilder = new ReportBuilder(this._profileData, this._runtimeData, Extension, _licenseData);
            _reportBuilder.Initialize(
                Extension.GetVariable<string>("r_app_path"),
                Extension.GetVariable<string>("r_app_sequence"),
                Extension.GetVariable<string>("r_report_path"),
                Extension.GetVariable<string>("p_name"));
        }

        /// <summary>
        /// The lock serialises builder updates with other code that locks the same runtime object,
        /// because the XML documents inside the builder are not guarded in any other way.
        /// </summary>
        public void AddContext(string i18n, string value)
        {
            lock (_runtimeData.ThisLock)
            {
                value = L10N(value);
                _reportBuilder.AddContext(i18n, value, true);
            }
        }

        /// <summary>
        /// Same builder call as AddInfo except that the fourth argument is false here and true
        /// there.
        /// </summary>
        public void AddFinding(string ruleId, string subjectTitle, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                // The elements are rewritten in place, so a caller that passes its own array (not
                // a params list) gets the expanded text back in that array.
                for (int a = 0; a < data.Length; a++)
                {
                    data[a] = L10N(data[a]);
                }
                _reportBuilder.AddFinding(ruleId, subjectTitle, data, false);
            }
        }

        /// <summary>
        /// Only the title goes through L10N; data is passed on exactly as given, with both trailing
        /// flags true.
        /// </summary>
        public void AddFindingRawText(string ruleId, string subjectTitle, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                _reportBuilder.AddFinding(ruleId, subjectTitle, data, false, true, true);
            }
        }

        /// <summary>
        /// Like AddFinding, but with both trailing flags passed explicitly as false.
        /// </summary>
        public void AddFindingWithDuplicates(string ruleId, string subjectTitle, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                for (int a = 0; a < data.Length; a++)
                {
                    data[a] = L10N(data[a]);
                }

                _reportBuilder.AddFinding(ruleId, subjectTitle, data, false, false, false);
            }
        }

        /// <summary>
        /// findingsCounterUpdate goes straight to the builder, which applies it to the finding
        /// already stored for ruleId.
        /// </summary>
        public void UpdateFinding(string ruleId, string subjectTitle, int findingsCounterUpdate, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                for (int a = 0; a < data.Length; a++)
                {
                    data[a] = L10N(data[a]);
                }
                _reportBuilder.UpdateFinding(ruleId, subjectTitle, findingsCounterUpdate, data);
            }
        }

        /// <summary>
        /// Same expansion as the Add methods, then the builder's UpdateInfo for ruleId.
        /// </summary>
        public void UpdateInfo(string ruleId, string subjectTitle,
                params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                for (int a = 0; a < data.Length; a++)
                {
                    data[a] = L10N(data[a]);
                }
                _reportBuilder.UpdateInfo(ruleId, subjectTitle, data);
            }
        }

        /// <summary>
        /// Expects Initialize to have run; options are flags tested by exact string membership, and
        /// unknown entries are ignored.
        /// </summary>
        public void FinalizeReport(string[] options)
        {
            // Sets the main XML path as folder plus prefix, e.g. prefix "rpt" gives "rpt.xml"
            // inside ReportFolder.
            _reportBuilder.MainReportFileName = Path.Combine(_reportBuilder.ReportFolder, _reportBuilder.ReportPrefix + ".xml");

            // Runs before the XML deletion below because it reads the main XML report and uploads
            // XML files from the same folder.
            SaveResultandReportsToDatabase();

            // XML files are deleted unless both the keep option and the licensed feature are
            // present; a suspended profile keeps them in every case.
            if (!(options.Contains("r_keep_raw_xml_reports") && _licenseData.GetLicenseValue("lickey_feature_xml_reports").BoolFromString())
                && !_profileData.IsSuspended)
            {
                foreach (var f in Directory.EnumerateFiles(GetReportPath(), "*.xml", SearchOption.AllDirectories))
                {
                    // profile.xml (any letter case) is skipped in every subfolder, so a profile
                    // saved by a snapshot survives.
                    if (f.EndsWith("profile.xml", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    try
                    {
                        File.Delete(f);
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Could not delete xml report files");
                        Logg.Exc(ex);
                    }
                }
            }

            // Zipping covers every file left under the report folder after the optional XML
            // deletion above.
            if (options.Contains("r_compress_to_zip"))
            {
                foreach (var f in Directory.EnumerateFiles(GetReportPath(), "*.*", SearchOption.AllDirectories))
                {
                    bool unlock = false;
                    // Retries every 100 ms until the file opens and its first 10 bytes can be
                    // read, blocking until no other writer holds it; a file that never opens keeps
                    // this loop running.
                    while (!unlock)
                    {
                        try
                        {
                            FileStream fs = File.OpenRead(f);
                            byte[] buffer = new byte[10];
                            fs.Read(buffer, 0, buffer.Length);
                            unlock = true;
                            fs.Close();

                        }
                        catch (Exception ex)
                        {
                            Logg.Exc(ex);
                            Thread.Sleep(100);
                        }
                    }

                }

                // Errors anywhere in zipping are logged and swallowed, so FinalizeReport still
                // returns normally. The zip name joins prefix, r_app_name and r_app_sequence, e.g.
                // "rpt", "App", "3" give "rpt-App-3.zip" in the report folder.
                try
                {
                    //create report zip file
                    string zipFile = Path.Combine(GetReportPath(), _reportBuilder.ReportPrefix + "-" + Extension.GetVariable<string>("r_app_name") + "-" + Extension.GetVariable<string>("r_app_sequence") + ".zip");

                    try
                    {
                        // Removes a zip from an earlier run so it is not packed into the new one;
                        // failure, such as the file not existing, is ignored.
                        File.Delete(zipFile);
                    }
                    catch
                    {
                    }

                    // The target zip is written into the folder being zipped, which is why an old
                    // copy is removed first.
                    ZipUnzip.ZipFiles(GetReportPath(), zipFile, "", ".*");

                    // Retries in 100 ms steps while creating the FileInfo for the new zip throws.
                    bool locked = true;
                    while (locked)
                    {
                        try
                        {
                            locked = false;
                            FileInfo fi = new FileInfo(zipFile);
                        }
                        catch
                        {
                            Thread.Sleep(100);
                            locked = true;
                        }
                    }
                    // Publishes the zip path to later workflow steps through the r_report_zip_file
                    // variable.
                    Extension.SetVariable<string>("r_report_zip_file", zipFile);

                    if (options.Contains("r_report_copy_to_zip_application"))
                    {
                        try
                        {
                            // Overwrites any file with the same name in the application folder; a
                            // copy failure is logged without undoing the zip.
                            File.Copy(zipFile, Path.Combine(
                                Extension.GetVariable<string>("r_app_path"),
                                Path.GetFileName(zipFile)), true);
                        }
                        catch (Exception ex)
                        {
                            Logg.Error("Could not copy zipped report to application folder");
                            Logg.Exc(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logg.Error("Error compressing report files");
                    Logg.Exc(ex);
                }
            }
        }

        /// <summary>
        /// Three gates must all pass: a non-empty r_job_id, the job-handler app setting, and the
        /// profile flag; otherwise nothing is sent.
        /// </summary>
        private void SaveResultandReportsToDatabase()
        {
            string r_job_id = _runtimeData.Get<string>("r_job_id", "");

            if (string.IsNullOrEmpty(r_job_id)
                || !Config.GetAppSetting<string>("jobhandler_svc_save_results_in_database", "").BoolFromString()
                || !_profileData.Get<bool>("p_save_results_in_database", false))
                return;

            IWorkflowService proxy = SetProxy();

            try
            {
                XmlDocument mainXmlDoc = new XmlDocument();
                // Reads the main report from disk, so the builder must already have saved it under
                // the prefix name.
                mainXmlDoc.Load(Path.Combine(GetReportPath(), GetMainXmlReportFileName()));

                XmlDocument xd = new XmlDocument();
                xd.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes");
                xd.AppendChild(xd.CreateElement("items"));
                // Builds one item per check node, e.g. a check with id X and count 4 gives an item
                // with X's severity, severity name, count 4, activity name and item path.
                foreach (XmlNode node in mainXmlDoc.SelectNodes("//check"))
                {
                    string ruleId = node.SelectSingleNode("id").InnerText;
                    IWorkflowActivity activity = _profileData.GetActivity(ruleId);
                    ActivityResults results = GetActivityResults(ruleId);

                    // XmlHelper.Child and Attr create the nodes on xd, so they can be appended to
                    // it directly.
                    XmlNode item = xd.DocumentElement.AppendChild(XmlHelper.Child(xd, "item", ""));
                    item.Attributes.Append(XmlHelper.Attr(xd, "severity", activity.Severity.ToString()));
                    item.Attributes.Append(XmlHelper.Attr(xd, "severityName", _profileData.GetSeverity(activity.Severity).Name));
                    item.Attributes.Append(XmlHelper.Attr(xd, "count", results.FindingsCounter.ToString()));
                    item.AppendChild(XmlHelper.Child(xd, "activity", activity.Name));
                    item.AppendChild(XmlHelper.Child(xd, "path", activity.GetItemPath()));
                }

                // Sends the item list as an XML string; p_remove_previous_reports_from_database
                // defaults to "true" when the profile lacks it.
                proxy.SaveResultInDatabase(r_job_id,
                    _runtimeData.Get<string>("r_app_name", ""),
                    _runtimeData.Get<string>("r_app_sequence", ""),
                    xd.OuterXml,
                    _profileData.Get<string>("p_remove_previous_reports_from_database", "true").BoolFromString());

                //save reports in database if configured in job handler and in profile
                if (Config.GetAppSetting<string>("jobhandler_svc_save_reports_in_database", "").BoolFromString()
                    && _profileData.Get<bool>("p_save_reports_in_database", false))
                {
                    // Each XML file under the report folder is uploaded by path, skipping any
                    // whose path contains "profile.xml".
                    foreach (var f in Directory.GetFiles(this.GetReportPath(), "*.xml", SearchOption.AllDirectories))
                    {
                        if (f.Contains("profile.xml"))
                            continue;
                        proxy.SaveReportInDatabase(r_job_id, f);
                    }
                }

                // The proxy is closed on both the success path and the catch path, so the
                // connection is released even when the upload fails.
                CloseProxy(proxy);
            }
            catch (Exception ex)
            {
                Logg.Error("Error generating Result/Reports data");
                Logg.Exc(ex);
                CloseProxy(proxy);
            }   
        }

        /// <summary>
        /// Reads the findings count of ruleId from the builder's findings block and wraps that
        /// block for the caller.
        /// </summary>
        public ActivityResults GetActivityResults(string ruleId)
        {
            XmlNode xn = _reportBuilder.LocateFindingsBlock(ruleId);

            ActivityResults actRes = new ActivityResults();
            actRes.ActivityReport = new XmlDocument();

            try
            {
                // Any failure, including a missing block or count node or text that is not an
                // integer, falls through to a count of 0.
                actRes.FindingsCounter = Convert.ToInt32(xn.SelectSingleNode("count").InnerText);
            }
            catch
            {
                actRes.FindingsCounter = 0;
            }

            IWorkflowActivity activity = _profileData.GetActivity(ruleId);
            // The report XML is attached only for an activity known to the profile; an unknown
            // ruleId gives null parameters and a null report, but the count is still set.
            if (activity != null)
            {
                actRes.ParametersUsed = activity.Implementations;
                XmlNode actReportNode = actRes.ActivityReport.ImportNode(xn, true);
                actRes.ActivityReport.AppendChild(actReportNode);
            }
            else
            {
                actRes.ParametersUsed = null;
                actRes.ActivityReport = null;
            }

            return actRes;
        }

        /// <summary>
        /// Both L10N passes finish before the builder call, with the fourth argument true.
        /// </summary>
        public void AddInfo(string ruleId, string subjectTitle, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                for (int a = 0; a < data.Length; a++)
                {
                    data[a] = L10N(data[a]);
                }
                _reportBuilder.AddFinding(ruleId, subjectTitle, data, true);
            }
        }

        /// <summary>
        /// Like AddFindingRawText but with the fourth argument true and the fifth false; data is
        /// not expanded.
        /// </summary>
        public void AddInfoRawText(string ruleId, string subjectTitle, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                _reportBuilder.AddFinding(ruleId, subjectTitle, data, true, false, true);
            }
        }

        /// <summary>
        /// Like AddInfo but with both trailing flags passed explicitly as false.
        /// </summary>
        public void AddInfoWithDuplicates(string ruleId, string subjectTitle, params string[] data)
        {
            lock (_runtimeData.ThisLock)
            {
                subjectTitle = L10N(subjectTitle);
                for (int a = 0; a < data.Length; a++)
                {
                    data[a] = L10N(data[a]);
                }
                _reportBuilder.AddFinding(ruleId, subjectTitle, data, true, false, false);
            }
        }

        /// <summary>
        /// href and target are passed unexpanded; builder errors are logged, not thrown, so callers
        /// see no failure.
        /// </summary>
        public void AddInfoHyperlink(string ruleId, string subjectTitle, string href, string data, string target)
        {
            lock (_runtimeData.ThisLock)
            {
                try
                {
                    subjectTitle = L10N(subjectTitle);
                    data = L10N(data);
                    _reportBuilder.AddHyperlink(ruleId, subjectTitle, href, data, true, target);
                }
                catch (Exception ex)
                {
                    Logg.Error("Error AddInfoHyperlink");
                    Logg.Exc(ex);
                }
            }
        }

        /// <summary>
        /// Same as AddInfoHyperlink except that the builder receives false in place of true.
        /// </summary>
        public void AddFindingHyperlink(string ruleId, string subjectTitle, string href, string data, string target)
        {
            lock (_runtimeData.ThisLock)
            {
                try
                {
                    subjectTitle = L10N(subjectTitle);
                    data = L10N(data);
                    _reportBuilder.AddHyperlink(ruleId, subjectTitle, href, data, false, target);
                }
                catch (Exception ex)
                {
                    Logg.Error("Error AddFindingHyperlink");
                    Logg.Exc(ex);
                }
            }
        }

        /// <summary>
        /// Names are matched exactly, case-sensitive, against the two report keys.
        /// </summary>
        public object GetReport(string reportName)
        {
            lock (_runtimeData.ThisLock)
            {
                // A null or empty name returns the main report, the same as the main-report key.
                if (string.IsNullOrEmpty(reportName))
                    return _reportBuilder.Report;

                if (reportName.Equals("__I18N_REPORTNAME_MAIN"))
                    return _reportBuilder.Report;

                if (reportName.Equals("__I18N_REPORTNAME_SUMMARY"))
                    return _reportBuilder.SummaryReport;

                // Any other name is looked up as a sub-report; what a missing name returns is up
                // to the builder.
                return _reportBuilder.GetSubReport(reportName);
            }
        }

        /// <summary>
        /// Takes the shared lock so a save never runs while another thread is changing the report
        /// XML.
        /// </summary>
        public void Save()
        {
            lock (_runtimeData.ThisLock)
            {
                _reportBuilder.Save();
            }
        }

        public string GetReportPath()
        {
            return _reportBuilder.ReportFolder;
        }

        public string GetMainXmlReportFileName()
        {
            return _reportBuilder.ReportPrefix + ".xml";
        }

        /// <summary>
        /// Prefers the HTML summary file only when a name is set and the file exists; otherwise it
        /// returns prefix.html in the report folder, which may not exist yet.
        /// </summary>
        public string GetMainReportFilePath()
        {
            //if html summary report is available return path to it
            if (!string.IsNullOrEmpty(_reportBuilder.SummaryReportFileNameHtml) && File.Exists(_reportBuilder.SummaryReportFileNameHtml))
                return _reportBuilder.SummaryReportFileNameHtml;
            else
                return Path.Combine(_reportBuilder.ReportFolder, _reportBuilder.ReportPrefix + ".html");
        }

        /// <summary>
        /// The title is expanded outside the lock; only the builder call is serialised.
        /// </summary>
        public bool AddPanel(string panelId, string parentPanelId, string title, bool isExpanded, string fromXml = null)
        {
            title = L10N(title);

            lock (_runtimeData.ThisLock)
            {
                return _reportBuilder.AddPanel(panelId, parentPanelId, title, isExpanded, fromXml);
            }
        }

        /// <summary>
        /// Expands the title and rewrites headers in place before locking; a null headers array
        /// throws before the builder is reached.
        /// </summary>
        public bool AddSection(string panelId, string sectionId, string title, string fromXml, string[] headers)
        {
            title = L10N(title);
            for (int a = 0; a < headers.Length; a++ )
            {
                headers[a] = L10N(headers[a]);
            }

            lock (_runtimeData.ThisLock)
            {
                return _reportBuilder.AddSection(panelId, sectionId, title, fromXml, headers);
            }
        }

        /// <summary>
        /// The items array is rewritten in place with expanded text.
        /// </summary>
        public bool AddSectionItems(string sectionId, bool borderTop, string[] items)
        {
            for (int a = 0; a < items.Length; a++)
            {
                items[a] = L10N(items[a]);
            }

            lock (_runtimeData.ThisLock)
            {
                return _reportBuilder.AddSectionItems(sectionId, borderTop, items);
            }
        }

        /// <summary>
        /// Unlike most members, runs without the shared lock and passes null to SetGroupResults.
        /// </summary>
        public void EvaluateResults()
        {
            _reportBuilder.SetGroupResults(null);
        }

        /// <summary>
        /// Returns one entry per profile severity, with each Counter increased by the totals stored
        /// for the group.
        /// </summary>
        public List<Severity> GetGroupResults(string groupId)
        {
            lock (_runtimeData.ThisLock)
            {
                Dictionary<string, Severity> severities = new Dictionary<string, Severity>();
                Severity severity;
                int a = 1;
                // Severity levels are probed from 1 upward until GetSeverity returns null, so a
                // gap in the numbering ends the list early.
                while ((severity = _profileData.GetSeverity(a++)) != null)
                {
                    severities.Add(severity.Level.ToString(), severity);
                }

                // groupId is placed directly into the XPath; an unknown group returns an empty
                // list, not zero-count severities.
                XmlNode results = _reportBuilder.Report.SelectSingleNode(string.Format("//group[id='{0}']/results", groupId));
                if (results == null)
                    return new List<Severity>();

                foreach (XmlNode resultNode in results.SelectNodes("severity"))
                {
                    // Adds each node's count to the severity whose Level string matches the node's
                    // level attribute, e.g. level "2" with count "5" adds 5 to the level-2
                    // severity.
                    severities[resultNode.Attributes["level"].Value].Counter += Convert.ToInt32(resultNode.Attributes["count"].Value);
                }

                return severities.Values.ToList();
            }
        }

        /// <summary>
        /// A guid is matched against check ids first and only then against group ids.
        /// </summary>
        public void MarkAsCompleted(string guid)
        {
            lock (_runtimeData.ThisLock)
            {
                //trying to match a check
                XmlNode xn = _reportBuilder.Report.SelectSingleNode(string.Format("//check[id='{0}']", guid));
                // When both a check and a group carry the id, only the check is updated.
                if (xn != null)
                {
                    // A color still equal to the literal below is replaced with the profile
                    // default, and the check also gets ok_text set to the localized OK text.
                    xn.Attributes["completed"].Value = "true";
                    //if check did not result in findings, set in default color
                    if (xn.SelectSingleNode("result").Attributes["reportcolor"].Value.Equals("#CCCCCC"))
                    {
                        xn.SelectSingleNode("result").Attributes["reportcolor"].Value = _profileData.DefaultColor;
                        (xn as XmlElement).SetAttribute("ok_text", I18N.L10N("__I18N_RPT_TEXT_OK"));
                    }
                    // Ends here so the group lookup is skipped once a check has matched.
                    return;
                }

                //if not a check, match a group
                xn = _reportBuilder.Report.SelectSingleNode(string.Format("//group[id='{0}']", guid));
                // Groups get the same completed flag and color replacement, but no ok_text.
                if (xn != null)
                {
                    xn.Attributes["completed"].Value = "true";
                    if (xn.SelectSingleNode("results").Attributes["reportcolor"].Value.Equals("#CCCCCC"))
                    {
                        xn.SelectSingleNode("results").Attributes["reportcolor"].Value = _profileData.DefaultColor;
                    }
                }
            }
        }

        /// <summary>
        /// With an empty path it saves in place; otherwise it points the builder at path and its
        /// "files" subfolder, saves there, and copies the old subfolder's files across.
        /// </summary>
        public void SaveReportSnapshot(string path, bool keepXml, bool zipContent, bool keepNewLocation = false)
        {
            string previousReportFolder = _reportBuilder.ReportFolder;
            string previousReportSubFolder = _reportBuilder.ReportSubFolder;
            string newReportSubFolder = "";
            
            // For example, path "snap" gives a subfolder "snap\files", created if it does not
            // exist.
            if (!string.IsNullOrEmpty(path))
            {
                newReportSubFolder = Path.Combine(path, "files");
                if (!Directory.Exists(newReportSubFolder))
                    Directory.CreateDirectory(newReportSubFolder);

                // Redirects the builder before saving so the reports are written under the new
                // folder.
                _reportBuilder.ReportFolder = path;
                _reportBuilder.ReportSubFolder = Path.Combine(_reportBuilder.ReportFolder, "files");
            }

            //save profile
            try
            {
                // Encrypted profiles are not written; errors from saving the profile are ignored
                // so the report save still runs.
                if (!_profileData.IsEncrypted)
                {
                    _profileData.SaveProfile(Path.Combine(_reportBuilder.ReportFolder, "files\\profile.xml"), true, true, false);
                }
            }
            catch
            { 
            }

            
            //save reports
            _runtimeData.Reporting.Save();

            //copy images
            if (!string.IsNullOrEmpty(path))
            {
                // Copies top-level files only, overwriting, from the folder used before the switch
                // into the new "files" folder.
                DirectoryInfo dirInfo = new DirectoryInfo(previousReportSubFolder);
                if (dirInfo.Exists)
                {
                    if (!Directory.Exists(newReportSubFolder))
                        Directory.CreateDirectory(newReportSubFolder);

                    foreach (string p in Directory.EnumerateFiles(dirInfo.FullName, "*", SearchOption.TopDirectoryOnly))
                    {
                        File.Copy(p, Path.Combine(newReportSubFolder, new FileInfo(p).Name), true);
                    }
                }
            }

            //restore original report path
            if (!string.IsNullOrEmpty(path) && !keepNewLocation)
            {
                // The old folders are restored unless keepNewLocation is set, in which case later
                // saves go to the snapshot folder.
                _reportBuilder.ReportFolder = previousReportFolder;
                _reportBuilder.ReportSubFolder = previousReportSubFolder;
            }
        }

        /// <summary>
        /// The reverse of SaveReportSnapshot: copies the folder back, reloads the XML documents,
        /// then deletes the source folder.
        /// </summary>
        public void RestoreReport(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // Any copy or load error is logged and stops the restore, leaving the source folder in
            // place.
            try
            {
                //copy report
                IO.CopyAll(new DirectoryInfo(path), new DirectoryInfo(GetReportPath()));

                //load new main report
                _reportBuilder.Report.Load(Path.Combine(_reportBuilder.ReportFolder, _reportBuilder.ReportPrefix + ".xml"));

                //load summary report
                string summaryXmlReportPath = Path.Combine(_reportBuilder.ReportFolder, _reportBuilder.ReportSummaryPrefix + ".xml");
                // The summary report is reloaded only if its file was copied, so a snapshot
                // without one keeps the current summary document.
                if (File.Exists(summaryXmlReportPath))
                {
                    _reportBuilder.SummaryReport.Load(summaryXmlReportPath);
                }

                //delete intermediate report files that were saved on suspension
                try
                {
                    // Runs only after both reloads succeed; a delete failure is logged and the
                    // restore still counts as complete.
                    Directory.Delete(path, true);
                }
                catch (Exception ex)
                {
                    Logg.Error("Could not delete old report folder (after restoring a snapshot) " + path);
                    Logg.Exc(ex);
                }
            }
            catch(Exception ex)
            {
                Logg.Error("Could not restore report for suspended job:" + path);
                Logg.Exc(ex);
            }
        }

        #region » host snapshot services

        /// <summary>
        /// Builds a client from the configured jobhandler_svc_instance_name and tests it with
        /// CheckConnection before returning it.
        /// </summary>
        private IWorkflowService SetProxy()
        {
            try
            {
                WorkflowServiceClient proxy = new WorkflowServiceClient(Config.GetAppSetting<string>("jobhandler_svc_instance_name", ""));
                proxy.CheckConnection(null);
                return proxy;
            }
            catch (Exception ex)
            {
                Logg.Error("Could not create proxy for Workflow Service");
                Logg.Exc(ex);
                // Returns null after logging, so callers get no exception from this method.
                return null;
            }
        }

        /// <summary>
        /// Only a WorkflowServiceClient can be closed; any other proxy is logged as an error, and
        /// close errors are logged and swallowed.
        /// </summary>
        public void CloseProxy(IWorkflowService proxy)
        {
            try
            {
                if (proxy is WorkflowServiceClient)
                    (proxy as WorkflowServiceClient).Close();
                else
                    Logg.Error("Cannot close Workflow Service proxy (is not of type WorkflowServiceClient)");
            }
            catch (Exception ex)
            {
                Logg.Error("Error closing Workflow Service proxy");
                Logg.Exc(ex);
            }
        }

        #endregion

        /// <summary>
        /// Repeatedly finds the first L10N[[...]] token, splits it on '|', looks up the first part
        /// through I18N.L10NEx (passing it twice) and formats the result with the remaining parts.
        /// </summary>
        public string L10N(string value)
        {
            string output = value;
            try
            {
                // Loops until no token is left, because each replacement removes every identical
                // copy of the token it handled.
                while (output.Contains("L10N[["))
                {
                    string piece = output;
                    piece = piece.Substring(piece.IndexOf("L10N[[") + 6);
                    // With no closing "]]", IndexOf returns -1 and Substring throws; the catch
                    // then returns the text as expanded so far.
                    piece = piece.Substring(0, piece.IndexOf("]]"));
                    string tokenContent = piece;
                    string[] pieces = piece.Split('|');
                    // For example, "Found L10N[[K|3]]" gives pieces K and 3, and the text for K is
                    // formatted with "3" as argument 0.
                    piece = string.Format(I18N.L10NEx(pieces[0], pieces[0]), pieces.Skip(1).ToArray());
                    output = output.Replace("L10N[[" + tokenContent + "]]", piece);
                }
            }
            catch (Exception ex)
            {
                Logg.Error("Error localizing string:" + value);
                Logg.Exc(ex);
            }

            return output;
        }
    }
}
