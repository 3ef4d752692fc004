/*
 * Builds a validation report as two XML documents, a detailed main report and a condensed summary,
 * then saves them and renders each to HTML through XSLT stylesheets. Initialize must run first: it
 * creates both documents, mirrors the profile's enabled groups and checks as group and check
 * elements, and works out the report folder and file names. While validation runs, the AddFinding,
 * AddHyperlink, UpdateFinding, UpdateInfo and panel/section methods fill the main tree, or send
 * rows to sub-report bags when a rule names its own report. Save then completes the context items,
 * rolls severity counts up from checks through groups to the root, can drop low-severity checks,
 * and writes the XML and HTML files. Profile, runtime, license and extension data sit in static
 * properties that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Linq;
using ZALVAVIA.Automator.Globals;
using System.IO;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Net;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Per-run state lives in instance fields: the two documents, the folders, the sub-report bags
    /// and the split counter. The dependencies passed to the constructor go into static properties,
    /// so constructing a second instance replaces them for the first one as well.
    /// </summary>
    internal class ReportBuilder
    {
        /// <summary>
        /// Sub-report bags, created on demand by CreateSubReport with one bag per distinct report
        /// name. Initialize clears the list, and each Save closes every bag in it.
        /// </summary>
        private List<SubReportBag> _subReportList;
        /// <summary>
        /// Profile name passed to Initialize; it is shown in the PROFILE context item and handed to
        /// each new sub-report bag.
        /// </summary>
        private string _profileName;
        /// <summary>
        /// Sequence folder name for this run. Folder counting combines it with the application
        /// path, and GetOptimizedSequenceList keeps only folder names that sort before it.
        /// </summary>
        private string _sequence;
        /// <summary>
        /// Application path from InitializeReportContext; it gains a trailing backslash there when
        /// the folder exists and file counting runs.
        /// </summary>
        private string _applicationPath;

        /// <summary>
        /// Title and description come from extension variables; FinalizeContextInfo writes them
        /// with replace off, so a context item that already holds text keeps it.
        /// </summary>
        private string _reportTitle;
        private string _reportDescription;

        /// <summary>
        /// Stylesheet file names resolved by SetGeneralParameters. The main name goes into the
        /// processing instruction of the main XML and is also loaded from the configuration Styles
        /// folder when HTML is rendered.
        /// </summary>
        private string _mainStylesheet;
        private string _summaryStylesheet;

        private bool _deleteXmlReports = false;
        /// <summary>
        /// Start of the run, used for the RUNTIME item. It is set at the end of Initialize and
        /// replaced in FinalizeContextInfo when the DATETIME context item parses.
        /// </summary>
        private DateTime _startValidationTimestamp;
        /// <summary>
        /// Number of panel pages already split off by CreateNewPanelsReport. While it is above
        /// zero, Save writes the main XML as "&lt;prefix&gt;_N.xml"; for example, after two splits
        /// the final Save writes "&lt;prefix&gt;_2.xml".
        /// </summary>
        private int _splitCount = 0;
        /// <summary>
        /// Main report. Its root holds context, results and the group tree, plus the pages and
        /// panel elements added later; Initialize builds a new one each run.
        /// </summary>
        internal XmlDocument Report { get; set; }
        /// <summary>
        /// Summary report. It holds its own context and results elements and, after
        /// FillSummaryReport, a summary element, but no group tree.
        /// </summary>
        internal XmlDocument SummaryReport { get; set; }

        #region file names and paths to store and read reports and stylesheets
        
        /// <summary>
        /// HTML path of the main report, derived by Save from MainReportFileName by replacing the
        /// text from the last ".xml" on with ".html".
        /// </summary>
        public string MainReportFileNameHtml { get; set; }
        /// <summary>
        /// Set by FillSummaryReport only when a summary was actually rendered.
        /// </summary>
        public string SummaryReportFileNameHtml { get; set; }
        /// <summary>
        /// Set by Save from ReportFolder and ReportSummaryPrefix. Split pages do not change it, so
        /// every Save writes the same summary file again.
        /// </summary>
        public string SummaryReportFileName { get; set; }
        /// <summary>
        /// Full path of the main report XML, set by Save. Once panel pages have split, it carries
        /// "_N" before ".xml".
        /// </summary>
        public string MainReportFileName { get; set; }
        /// <summary>
        /// Path prefix "&lt;files folder&gt;\&lt;prefix&gt;-&lt;app&gt;-&lt;sequence&gt;-" set by
        /// InitializeReportContext. CreateSubReport appends the report name to it, so sub-reports
        /// can only be created after that call.
        /// </summary>
        public string SubReportFileNameCommonPart { get; set; }
        /// <summary>
        /// Base folder passed to Initialize, then extended by InitializeReportContext with the
        /// application, sequence and optional timestamp folders. From that point on it ends with a
        /// directory separator.
        /// </summary>
        public string ReportFolder { get; set; }
        /// <summary>
        /// The "files" folder under ReportFolder; it holds the sub-report pages and the copied
        /// logo.png.
        /// </summary>
        public string ReportSubFolder { get; set; }
        /// <summary>
        /// Branding text shown in the BRANDINGTEXT context item; a license value overrides the
        /// extension variable.
        /// </summary>
        internal string BrandingText { get; set; }
        /// <summary>
        /// Path of a branding logo. Save copies it over logo.png only if the file exists.
        /// </summary>
        internal string BrandingLogo { get; set; }
        /// <summary>
        /// Name of the checked application. It is r_app_name when the format is "None"; otherwise
        /// it is the last folder of the application path, or the sequence when that name is empty
        /// or a drive root such as "C:".
        /// </summary>
        internal string AppName { get; set; }
        /// <summary>
        /// Base name of the main report files, from the app setting report_prefix with a trimmed
        /// localized fallback.
        /// </summary>
        internal string ReportPrefix { get; set; }
        /// <summary>
        /// Base name of the summary files; by default the localized report prefix followed by the
        /// localized summary suffix.
        /// </summary>
        internal string ReportSummaryPrefix { get; set; }
        #endregion

        #region parameters and properties
        /// <summary>
        /// Source of severities, the group/activity tree, the format and the profile settings used
        /// throughout.
        /// </summary>
        internal static IProfileData ProfileData { get; set; }
        /// <summary>
        /// Runtime key/value store; it is read for paths, flags and counters, and the main XML path
        /// is written back to it as r_report_file_xml.
        /// </summary>
        internal static IWorkflowRuntimeData RuntimeData { get; set; }
        internal static ILicenseData LicenseData { get; set; }
        internal static ZALVAVIA.Automator.Globals.Extension Extension { get; set;}
        /// <summary>
        /// Pool URL and pool path read by SetGeneralParameters; MakeURL uses them to turn local
        /// paths into URLs.
        /// </summary>
        internal string _poolURL;
        internal string _poolPath;
        /// <summary>
        /// True only when both pool values are non-empty; otherwise MakeURL returns its input
        /// unchanged.
        /// </summary>
        internal bool _useAppPoolURL;
        /// <summary>
        /// Number of failed HTML transformations since the last Initialize. It is static so that
        /// the static CreateHtmlReport can update it.
        /// </summary>
        internal static int HtmlErrorCount { get; set; }
        /// <summary>
        /// Localized failure messages collected by CreateHtmlReport, one line per failed file.
        /// </summary>
        internal static string HtmlErrors { get; set; }

        /// <summary>
        /// Configuration folder read in Initialize; stylesheets and the logo source file are taken
        /// from its Styles subfolder.
        /// </summary>
        internal static string ConfigDir { get; set; }
        /// <summary>
        /// Set by Save before writing. AddModifiedSettings returns early while it is true, so the
        /// changed-settings rows are added once per Initialize, even though Save runs again on
        /// every panel split.
        /// </summary>
        internal bool SnapshotTaken { get; set; }
        #endregion

        /// <summary>
        /// Stores the dependencies and loads stylesheet and branding settings at once, because
        /// Initialize writes the main stylesheet name into the XML processing instruction and must
        /// find it already set.
        /// </summary>
        internal ReportBuilder(IProfileData p, IWorkflowRuntimeData r, ZALVAVIA.Automator.Globals.Extension extension, ILicenseData l)
        {
            ProfileData = p;
            RuntimeData = r;
            LicenseData = l;
            Extension = extension;

            ReportFolder = "";
            MainReportFileName = "";
            _profileName = "";
            _subReportList = new List<SubReportBag>();
            _deleteXmlReports = false;

            SetGeneralParameters();
        }

        /// <summary>
        /// Resets all per-run state and builds both documents from scratch. InitializeReportContext
        /// at the end fixes the folders and file-name parts, and all later methods rely on them.
        /// </summary>
        internal void Initialize(string applicationPath, string sequence, string reportFolder, string profile)
        {
            SnapshotTaken = false;

            if (Report != null)
                Report.RemoveAll();
            if (SummaryReport != null)
                SummaryReport.RemoveAll();

            // The HTML error tallies are static and keep growing across runs unless they are reset
            // here.
            ReportBuilder.HtmlErrorCount = 0;
            ReportBuilder.HtmlErrors = "";
            this.ReportFolder = reportFolder;
            _profileName = profile;
            _deleteXmlReports = !Extension.GetVariable<bool>("r_keep_raw_xml_reports", true);
            Report = new XmlDocument();
            SummaryReport = new XmlDocument();
            // ConfigDir must be set before Save or CreateNewPanelsReport build stylesheet paths
            // from it.
            ConfigDir = RuntimeData.Get<string>("r_config_path_backslash");
            this.ReportPrefix = Config.GetAppSetting<string>("report_prefix", I18N.L10N("__I18N_REPORT_REPORT_PREFIX").Trim());
            this.ReportSummaryPrefix = Config.GetAppSetting<string>("report_summary_prefix", I18N.L10N("__I18N_REPORT_REPORT_PREFIX").Trim() + I18N.L10N("__I18N_REPORT_REPORTSUMMARY_PREFIX"));

            // create NEW document with root node "eValidatorReport"
            Report.AppendChild(Report.CreateElement("eValidatorReport"));
            SummaryReport.AppendChild(SummaryReport.CreateElement("eValidatorReport"));

            // The declaration and then the stylesheet instruction are each inserted before the
            // root, so the final order is declaration, instruction, root element.
            Report.InsertBefore(Report.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.HeaderName, "yes"), Report.DocumentElement);
            SummaryReport.InsertBefore(SummaryReport.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.HeaderName, "yes"), SummaryReport.DocumentElement);

            // add link to stylesheet
            XmlProcessingInstruction pi = Report.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + _mainStylesheet + "\"");
            // The href is only the stylesheet file name, so it resolves relative to the folder of
            // the saved XML.
            Report.InsertBefore(pi, Report.DocumentElement);
            pi = SummaryReport.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + _summaryStylesheet + "\"");
            SummaryReport.InsertBefore(pi, SummaryReport.DocumentElement);

            // append context element
            XmlElement ele = Report.CreateElement("context");
            Report.DocumentElement.AppendChild(ele);

            ele = SummaryReport.CreateElement("context");
            SummaryReport.DocumentElement.AppendChild(ele);

            // append results element
            ele = Report.CreateElement("results");
            // create severity sub elements

            int i = 1;
            Severity s;
            // GetSeverity is asked for 1, 2, 3 and so on until it returns null, adding one
            // severity element per result with its count at "0". SetGroupResults later fills in
            // the counts by matching the level attribute.
            while ((s = ProfileData.GetSeverity(i++)) != null)
            {
                XmlNode n = ele.AppendChild(Report.CreateElement("severity"));
                n.Attributes.Append(XmlHelper.Attr(Report, "level", s.Level.ToString()));
                n.Attributes.Append(XmlHelper.Attr(Report, "i18n", s.Name));
                n.Attributes.Append(XmlHelper.Attr(Report, "name", I18N.L10N(s.Name)));
                n.Attributes.Append(XmlHelper.Attr(Report, "reportcolor", s.Color));
                n.Attributes.Append(XmlHelper.Attr(Report, "count", "0"));
            }
            // The top-level colour starts as the profile default; SetGroupResults replaces it only
            // when some severity has a non-zero count.
            ele.Attributes.Append(XmlHelper.Attr(Report, "reportcolor_toplevel", ProfileData.DefaultColor));
            Report.DocumentElement.AppendChild(ele);

            // The summary gets the same severity list, so SetGroupResults can copy the totals into
            // it by level.
            ele = SummaryReport.CreateElement("results");
            // create severity sub elements
            i = 1;
            while ((s = ProfileData.GetSeverity(i++)) != null)
            {
                XmlNode n = ele.AppendChild(SummaryReport.CreateElement("severity"));
                n.Attributes.Append(XmlHelper.Attr(SummaryReport, "level", s.Level.ToString()));
                n.Attributes.Append(XmlHelper.Attr(SummaryReport, "i18n", s.Name));
                n.Attributes.Append(XmlHelper.Attr(SummaryReport, "name", I18N.L10N(s.Name)));
                n.Attributes.Append(XmlHelper.Attr(SummaryReport, "reportcolor", s.Color));
                n.Attributes.Append(XmlHelper.Attr(SummaryReport, "count", "0"));
            }
            ele.Attributes.Append(XmlHelper.Attr(SummaryReport, "reportcolor_toplevel", ProfileData.DefaultColor));
            SummaryReport.DocumentElement.AppendChild(ele);

            // create group elements
            foreach (IWorkflowCompositeItem rootgroup in ProfileData.GetRootGroups())
            {
                // Only the main report receives the group tree; CreateGroupTree skips disabled
                // groups together with all their descendants.
                CreateGroupTree(rootgroup, Report.DocumentElement);
            }

            _reportTitle = Extension.GetVariable<string>("p_report_title", "");
            _reportDescription = Extension.GetVariable<string>("p_report_description", "");

            // The list is emptied without closing the bags it held; Save is where bags get closed.
            _subReportList.Clear();

            // Extends ReportFolder and sets AppName, ReportSubFolder and the sub-report prefix. A
            // -1 result, meaning a folder could not be created, is not checked here.
            InitializeReportContext(applicationPath, sequence);

            _startValidationTimestamp = DateTime.Now;
            _splitCount = 0;
        }

        /// <summary>
        /// Renders an XML file through an XSLT file into HTML beside it. The output path is the XML
        /// path up to its last ".xml" plus ".html", for example "Report_1.xml" becomes
        /// "Report_1.html". Any exception is caught, including a path with no ".xml", where
        /// LastIndexOf returns -1 and Substring throws. The exception raises HtmlErrorCount, is
        /// logged, and adds a line to HtmlErrors.
        /// </summary>
        internal static void CreateHtmlReport(string xmlFile, string stylesheet)
        {
            XPathDocument xpd = new XPathDocument(xmlFile);
            XmlUrlResolver resolver = new XmlUrlResolver();
            // Included or imported stylesheet files are resolved with the current process's
            // default network credentials.
            resolver.Credentials = CredentialCache.DefaultCredentials;

            XslCompiledTransform xsl = new XslCompiledTransform();
            try
            {
                // For a stylesheet path containing "eValidatorAux.xslt", every "href" in the
                // stylesheet text is first renamed to "hrefxxxxxx" in a temporary copy, the
                // transform runs, and the HTML output is then edited back to "href". The
                // replacement is plain text, so it renames every occurrence, not only attributes.
                if (stylesheet.Contains("eValidatorAux.xslt")) // Feture needed to allow html in stylesheets (links etc.) without feeding it through the xml parser again
                {
                    string tempStylesheet=stylesheet.Replace("eValidatorAux.xslt", "xxxxxxeValidatorAux.xslt");
                    // The copy sits next to the original under the prefixed name and overwrites
                    // any earlier copy.
                    File.Copy(stylesheet, tempStylesheet, true);

                    string strContent = File.ReadAllText(tempStylesheet);
                    strContent = strContent.Replace("href", "hrefxxxxxx");
                    File.WriteAllText(tempStylesheet, strContent,System.Text.Encoding.UTF8);

                    xsl.Load(tempStylesheet, null, resolver);

                    XmlWriterSettings xws = new XmlWriterSettings();
                    xws.Indent = true;
                    int i = xmlFile.LastIndexOf(".xml");
                    string htmlFile = xmlFile.Substring(0, i) + ".html";
                    XmlWriter writer = XmlWriter.Create(htmlFile, xws);
                    xsl.Transform(xpd, null, writer);

                    // The writer must be closed before the HTML is read back as text; otherwise
                    // buffered output could be missing from the file.
                    writer.Flush();
                    writer.Close();

                    strContent = File.ReadAllText(htmlFile);
                    strContent = strContent.Replace("hrefxxxxxx", "href");
                    File.WriteAllText(htmlFile, strContent, System.Text.Encoding.UTF8);

                    File.Delete(tempStylesheet);
                }
                else
                {
                    xsl.Load(stylesheet, null, resolver);
                    XmlWriterSettings xws = new XmlWriterSettings();
                    xws.Indent = true;
                    int i = xmlFile.LastIndexOf(".xml");
                    string htmlFile = xmlFile.Substring(0, i) + ".html";
                    XmlWriter writer = XmlWriter.Create(htmlFile, xws);
                    xsl.Transform(xpd, null, writer);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                HtmlErrorCount++;
                Logg.Error(I18N.L10N("__I18N_REPORT_EXCEPTION"));
                Logg.Error("CreateHtmlReport for " + xmlFile + ":" + e.Message);
                HtmlErrors += I18N.L10N("i18n_txt_rpt_reporting_html_failed") + xmlFile + ":" + e.Message + "\n";
            }

        }

        /// <summary>
        /// Completes the context items just before the report is written; Save calls it every time.
        /// It needs the PROFILESTATUS item that InitializeReportContext adds, so Initialize must
        /// have run.
        /// </summary>
        internal void FinalizeContextInfo()
        {
            // add app_path if not already defined
            XmlNode appPathItem = Report.DocumentElement.SelectSingleNode(string.Format("context/item[@i18n='{0}']", "__I18N_RPT_APP_PATH"));
            XmlNode applicationItem = Report.DocumentElement.SelectSingleNode(string.Format("context/item[@i18n='{0}']", "__I18N_RPT_APPLICATION"));
            // In single-file mode APP_PATH holds the full file path and APPLICATION its file name.
            // Each item is added only when Initialize or earlier code has not already set it.
            if (!string.IsNullOrEmpty(RuntimeData.Get<string>("r_app_single_file", "")))
            {
                if (appPathItem==null)
                    AddContext("__I18N_RPT_APP_PATH", RuntimeData.Get<string>("r_app_single_file"));
                if (applicationItem==null)
                    AddContext("__I18N_RPT_APPLICATION", Path.GetFileName(RuntimeData.Get<string>("r_app_single_file")));
            }
            else
            {
                if (appPathItem == null)
                    AddContext("__I18N_RPT_APP_PATH", _applicationPath.EndsWith("\\") ? _applicationPath.Substring(0, _applicationPath.Length - 1) : _applicationPath);
                if (applicationItem == null)
                    AddContext("__I18N_RPT_APPLICATION", AppName);
            }
            // Sequence lists are built only for the "eCTD" and "SequenceBased" formats, compared
            // without regard to case; every other format gets "not applicable" for all three
            // items.
            if (ProfileData.Format.Equals("eCTD", StringComparison.InvariantCultureIgnoreCase)
            || ProfileData.Format.Equals("SequenceBased", StringComparison.InvariantCultureIgnoreCase))
            {
                // create a list/summary of preceding sequences
                try
                {
                    string precedingSeqs;
                    // Lists the numeric sibling folders that sort before the current sequence,
                    // compressed into ranges. For example, 0000, 0001, 0002 and 0004 give
                    // "0000-0002,0004". Any exception leaves "?" as the value.
                    precedingSeqs = GetOptimizedSequenceList(RuntimeData.Get<string>("r_app_path"));
                    if (string.IsNullOrEmpty(precedingSeqs))
                        precedingSeqs = I18N.L10N("i18n_rpt_not_applicable");

                    AddContext("__I18N_REPORT_PRECEDINGSEQS", precedingSeqs);
                }
                catch
                {
                    AddContext("__I18N_REPORT_PRECEDINGSEQS", "?");
                }

                // find references to other sequences
                List<string> referencedSeqs = Extension.GetVariable<List<string>>("r_referenced_seqs", null);
                List<string> missingSeqs = Extension.GetVariable<List<string>>("r_missing_seqs", null);

                if (referencedSeqs != null)
                {
                    referencedSeqs.Sort();
                    string rs = "";
                    // OptimizeSummary replaces the inner members of consecutive runs with "-1".
                    // The loop writes a single "-" for each block of markers and a comma after
                    // each kept entry, and the later Replace joins ",-". For example, 0001, 0002,
                    // 0003, 0005 becomes 0001,-1,0003,0005, then "0001,-0003,0005", and finally
                    // "0001-0003,0005".
                    OptimizeSummary(referencedSeqs, 1, "");

                    rs = "";
                    // collapse ranges (not needed):
                    foreach (string s in referencedSeqs)
                    {
                        rs += s.Equals("-1") ? (!rs.EndsWith("-") ? "-" : "") : s + ",";
                    }

                    if (rs.EndsWith(","))
                        rs = rs.Remove(rs.Length - 1);

                    // optimize first step duos:
                    rs = rs.Replace(",-", "-");

                    if (string.IsNullOrEmpty(rs))
                        rs = I18N.L10N("i18n_rpt_not_applicable");

                    AddContext("__I18N_REPORT_REFERENCEDSEQS", rs);
                }
                else
                    AddContext("__I18N_REPORT_REFERENCEDSEQS", I18N.L10N("i18n_rpt_not_applicable"));

                if (missingSeqs != null)
                {
                    // Same compression as the referenced list. An empty result shows as "not
                    // applicable".
                    missingSeqs.Sort();
                    string rsm = "";
                    OptimizeSummary(missingSeqs, 1, "");

                    rsm = "";
                    // collapse ranges (not needed):
                    foreach (string s in missingSeqs)
                    {
                        rsm += s.Equals("-1") ? (!rsm.EndsWith("-") ? "-" : "") : s + ",";
                    }

                    if (rsm.EndsWith(","))
                        rsm = rsm.Remove(rsm.Length - 1);

                    // optimize first step duos:
                    rsm = rsm.Replace(",-", "-");

                    if (string.IsNullOrEmpty(rsm))
                        rsm = I18N.L10N("i18n_rpt_not_applicable");

                    AddContext("__I18N_REPORT_MISSINGSEQS", rsm);
                }
                else
                    AddContext("__I18N_REPORT_MISSINGSEQS", I18N.L10N("i18n_rpt_not_applicable"));


            }
            else
            {
                AddContext("__I18N_REPORT_PRECEDINGSEQS", I18N.L10N("i18n_rpt_not_applicable"));
                AddContext("__I18N_REPORT_MISSINGSEQS", I18N.L10N("i18n_rpt_not_applicable"));
                AddContext("__I18N_REPORT_REFERENCEDSEQS", I18N.L10N("i18n_rpt_not_applicable"));
            }

            // update runtime
            TimeSpan ts = new TimeSpan();
            XmlNode nDatetime = Report.DocumentElement.SelectSingleNode(string.Format("context/item[@i18n='{0}']", "__I18N_RPT_DATETIME"));
            // When the DATETIME item holds text that parses under the current culture, it becomes
            // the start time. InitializeReportContext wrote it with DateTime.ToString, so within
            // the same culture it reads back. A parse failure keeps the earlier timestamp.
            if (nDatetime!=null && !string.IsNullOrEmpty(nDatetime.InnerText.Trim()))
            {
                try
                {
                    _startValidationTimestamp = DateTime.Parse(nDatetime.InnerText.Trim());
                }
                catch
                {
                }
            }
            ts = DateTime.Now - _startValidationTimestamp;
            // Only the Hours, Minutes and Seconds parts are shown. A run of 1 h 2 min 3 s shows
            // "01:02:03", and a run of 25 h 2 min 3 s shows the same text, because the whole days
            // are dropped.
            AddContext("__I18N_RPT_RUNTIME", ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00"));

            // pdf data
            if (Extension.GetVariable<bool>("p_report_show_pdf_info", true))
            {
                // With baseline optimization on and a previous cache present, the localized
                // baseline note is appended to the total page count taken from runtime data.
                if (RuntimeData.Get<bool>("r_baseline_optimization_enabled", false) &&
                    RuntimeData.Get<XmlDocument>("r_baseline_optimization_previous_cache", null) != null)
                {
                    AddContext("__I18N_RPT_TOTAL_PDF_PAGES", RuntimeData.Get<double>("r_pdf_total_pages", 0).ToString() + I18N.L10N("i18n_rpt_baseline_impact"));
                }
                else
                {
                    AddContext("__I18N_RPT_TOTAL_PDF_PAGES", RuntimeData.Get<double>("r_pdf_total_pages", 0).ToString());
                }
            }

            // Replace is off, so a title or description already present with text stays unchanged.
            AddContext("__I18N_RPT_HEADER_TITLE", _reportTitle, false);
            AddContext("__I18N_RPT_HEADER_DESCRIPTION", _reportDescription, false);

            // update status of profile (add baseline info if needed)

            string strProfileStatus = Report.DocumentElement.SelectSingleNode(string.Format("context/item[@i18n='{0}']", "__I18N_RPT_PROFILESTATUS")).InnerText;
            if (RuntimeData.Get<bool>("r_baseline_optimization_enabled", false) &&
                RuntimeData.Get<XmlDocument>("r_baseline_optimization_previous_cache", null) != null)
            {
                strProfileStatus += I18N.L10N("i18n_rpt_baseline_optimization");
                AddContext("__I18N_RPT_PROFILESTATUS", strProfileStatus,false);
                
            }
            // report expand links
            AddContext("__I18N_RPT_FOLD_ALL", I18N.L10NEx("__I18N_RPT_FOLD_ALL", "Fold"));
            AddContext("__I18N_RPT_UNFOLD_ALL", I18N.L10NEx("__I18N_RPT_UNFOLD_ALL", "Unfold"));
        }

        /// <summary>
        /// Adds a changedsettings block to the context of both documents. It lists the profile
        /// settings whose values differ from their defaults, a changed initial sequence number and
        /// any alternative root paths. It does nothing after a snapshot or for a profile file whose
        /// name ends with "AutoDetect.xml".
        /// </summary>
        internal void AddModifiedSettings()
        {
            if (SnapshotTaken) // protect against double entries
                return;
            // modified profile settings (this has to be done before the report is saved the first time)
            if (ProfileData.FullName.EndsWith("AutoDetect.xml", StringComparison.InvariantCultureIgnoreCase))
                return;

            // The block is appended to the context element, so Initialize must already have
            // created that element in both documents.
            XmlNode nModifiedSettings = Report.DocumentElement["context"].AppendChild(Report.CreateElement("changedsettings"));
            nModifiedSettings.Attributes.Append(XmlHelper.Attr(Report, "name", I18N.L10N("i18n_txt_rpt_elem_changed_settings")));
            nModifiedSettings.Attributes.Append(XmlHelper.Attr(Report, "OLD", I18N.L10N("i18n_txt_rpt_elem_changed_setting_value_old")));
            nModifiedSettings.Attributes.Append(XmlHelper.Attr(Report, "NEW", I18N.L10N("i18n_txt_rpt_elem_changed_setting_value_new")));

            XmlNode nModifiedSettingsSummary = SummaryReport.DocumentElement["context"].AppendChild(SummaryReport.CreateElement("changedsettings"));
            nModifiedSettingsSummary.Attributes.Append(XmlHelper.Attr(SummaryReport, "name", I18N.L10N("i18n_txt_rpt_elem_changed_settings")));
            nModifiedSettingsSummary.Attributes.Append(XmlHelper.Attr(SummaryReport, "OLD", I18N.L10N("i18n_txt_rpt_elem_changed_setting_value_old")));
            nModifiedSettingsSummary.Attributes.Append(XmlHelper.Attr(SummaryReport, "NEW", I18N.L10N("i18n_txt_rpt_elem_changed_setting_value_new")));

            List<string[]> modified = new List<string[]>();

            try
            {
                // Each entry is read below as [0] i18n key, [1] display name, [2] old value and
                // [3] new value. If the call throws, the list stays empty; the error is logged
                // only for profiles that are not encrypted.
                modified.AddRange(ProfileData.GetModifiedProfileSettings(true));
            }
            catch (Exception e)
            {
                if (!ProfileData.IsEncrypted)
                {
                    Logg.Error("Error getting modified settings. This can happen when rule guids are not unique.");
                    Logg.Exc(e);
                }
            }

            // Every setting is mirrored into both documents; the name element carries a localized
            // label as its own name attribute.
            foreach (string[] s in modified)
            {
                XmlNode n = nModifiedSettings.AppendChild(Report.CreateElement("changedsetting"));
                XmlNode nSummary = nModifiedSettingsSummary.AppendChild(SummaryReport.CreateElement("changedsetting"));
                n.Attributes.Append(XmlHelper.Attr(Report, "i18n", s[0]));
                XmlHelper.Append(Report, n, "name", s[1]).Attributes.Append(XmlHelper.Attr(Report, "name", I18N.L10N("i18_txt_rpt_elem_changed_setting_name")));
                XmlHelper.Append(Report, n, "changedsetting_value_old", s[2]);
                XmlHelper.Append(Report, n, "changedsetting_value_new", s[3]);

                nSummary.Attributes.Append(XmlHelper.Attr(SummaryReport, "i18n", s[0]));
                XmlHelper.Append(SummaryReport, nSummary, "name", s[1]).Attributes.Append(XmlHelper.Attr(SummaryReport, "name", I18N.L10N("i18_txt_rpt_elem_changed_setting_name")));
                XmlHelper.Append(SummaryReport, nSummary, "changedsetting_value_old", s[2]);
                XmlHelper.Append(SummaryReport, nSummary, "changedsetting_value_new", s[3]);
            }
            // initial sequence number changed?
            if (!RuntimeData.Get<string>("r_app_sequence_initial", "0000").Equals(RuntimeData.Get<string>("r_app_sequence_initial_default", "0000")))
            {
                XmlNode n = nModifiedSettings.AppendChild(Report.CreateElement("changedsetting"));
                XmlNode nSummary = nModifiedSettingsSummary.AppendChild(SummaryReport.CreateElement("changedsetting"));
                n.Attributes.Append(XmlHelper.Attr(Report, "i18n", "initial_sequence"));
                XmlHelper.Append(Report, n, "name", I18N.L10N("__I18N_INITIAL_SEQUENCE")).Attributes.Append(XmlHelper.Attr(Report, "name", I18N.L10N("i18_txt_rpt_elem_changed_setting_name")));
                XmlHelper.Append(Report, n, "changedsetting_value_old", RuntimeData.Get<string>("r_app_sequence_initial_default", "0000"));
                XmlHelper.Append(Report, n, "changedsetting_value_new", RuntimeData.Get<string>("r_app_sequence_initial", ""));

                nSummary.Attributes.Append(XmlHelper.Attr(SummaryReport, "i18n", "initial_sequence"));
                XmlHelper.Append(SummaryReport, nSummary, "name", I18N.L10N("__I18N_INITIAL_SEQUENCE")).Attributes.Append(XmlHelper.Attr(SummaryReport, "name", I18N.L10N("i18_txt_rpt_elem_changed_setting_name")));
                XmlHelper.Append(SummaryReport, nSummary, "changedsetting_value_old", RuntimeData.Get<string>("r_app_sequence_initial_default", "0000"));
                XmlHelper.Append(SummaryReport, nSummary, "changedsetting_value_new", RuntimeData.Get<string>("r_app_sequence_initial", ""));

            }

            // combined_check_alternative_root enabled?
            if (!string.IsNullOrEmpty(RuntimeData.Get<string>("r_alternative_root_paths", "")))
            {
                XmlNode n = nModifiedSettings.AppendChild(Report.CreateElement("changedsetting"));
                XmlNode nSummary = nModifiedSettingsSummary.AppendChild(SummaryReport.CreateElement("changedsetting"));
                n.Attributes.Append(XmlHelper.Attr(Report, "i18n", "alternative_root"));
                XmlHelper.Append(Report, n, "name", I18N.L10N("__I18N_ALTERNATIVE_ROOT")).Attributes.Append(XmlHelper.Attr(Report, "name", I18N.L10N("i18_txt_rpt_elem_changed_setting_name")));
                XmlHelper.Append(Report, n, "changedsetting_value_old", "");
                XmlHelper.Append(Report, n, "changedsetting_value_new", RuntimeData.Get<string>("r_alternative_root_paths", ""));

                nSummary.Attributes.Append(XmlHelper.Attr(SummaryReport, "i18n", "alternative_root"));
                XmlHelper.Append(SummaryReport, nSummary, "name", I18N.L10N("__I18N_ALTERNATIVE_ROOT")).Attributes.Append(XmlHelper.Attr(SummaryReport, "name", I18N.L10N("i18_txt_rpt_elem_changed_setting_name")));
                XmlHelper.Append(SummaryReport, nSummary, "changedsetting_value_old", "");
                XmlHelper.Append(SummaryReport, nSummary, "changedsetting_value_new", RuntimeData.Get<string>("r_alternative_root_paths", ""));

            }
        }

        internal void Save()
        {
            // Save() also initializes filenames and flushes the xml files
            try
            {
                // Settings are reloaded on each save, so extension variables changed during the
                // run reach stylesheets, branding, pool URL and title.
                SetGeneralParameters();

                FinalizeContextInfo();
                // Context items and changed settings are completed before the file names are fixed
                // and the documents written, so both files carry them.
                AddModifiedSettings();

                // set filenames
                string tempprefix = this.ReportPrefix;
                // The prefix is suffixed only for building the path and then restored. For
                // example, prefix "Report" with _splitCount 2 gives "Report_2.xml"; the summary
                // name never gets a suffix.
                if (this._splitCount > 0)
                {
                    this.ReportPrefix = this.ReportPrefix + "_" + this._splitCount.ToString();
                }
                this.MainReportFileName = System.IO.Path.Combine(this.ReportFolder, this.ReportPrefix + ".xml");
                this.SummaryReportFileName = System.IO.Path.Combine(this.ReportFolder, this.ReportSummaryPrefix + ".xml");
                this.ReportPrefix = tempprefix;

                try
                {
                    // Set before anything is written, so if a later Save happens during panel
                    // splitting, AddModifiedSettings returns early instead of adding the rows
                    // again.
                    SnapshotTaken = true;
                    CheckForProcessingErrors(Report);
                    // Severity totals are computed before the minimum-severity filter below, so
                    // group counts still include checks that the filter removes.
                    SetGroupResults();

                    // Levels are compared as strings with the setting. With setting "2", a check
                    // at level "1" is removed and one at "2" is kept. A check with no finding has
                    // an empty level, which sorts before any non-empty setting, so it is removed
                    // too. Checks carrying an infoonly subject are kept when p_report_keep_info is
                    // on.
                    string strMinSev = ProfileData.Get<string>("p_report_min_severity", "");
                    bool keepInfoFindings = ProfileData.Get<bool>("p_report_keep_info", false);
                    if (!string.IsNullOrEmpty(strMinSev))
                    {
                        // The matches are copied into a list first, so removing checks does not
                        // disturb the enumeration.
                        foreach (XmlNode n in Report.SelectNodes("//check").Cast<XmlNode>().ToList())
                        {
                            string strLevel = n.SelectSingleNode("result/@level").Value;
                            if (strLevel.CompareTo(strMinSev) < 0 && (!keepInfoFindings || n.SelectNodes("findings/subject/infoonly").Count==0))
                            {
                                n.ParentNode.RemoveChild(n);
                            }
                        }
                        // look for empty groups as well.. they should not be displayed.
                        bool bDone = false;
                        // Passes repeat until one removes nothing, so a group emptied because its
                        // last subgroup was removed goes in the next pass.
                        while (!bDone)
                        {
                            bDone = true;
                            foreach (XmlNode n in Report.SelectNodes("//group"))
                            {
                                if (n.SelectNodes("check").Count == 0 && n.SelectNodes("group").Count == 0)
                                {
                                    n.ParentNode.RemoveChild(n);
                                    bDone = false;
                                }
                            }
                        }
                    }
                    Report.Save(this.MainReportFileName);
                    // Later code reads the main XML path back from runtime data under this key.
                    RuntimeData.Set<string>("r_report_file_xml", this.MainReportFileName);
                    FillSummaryReport(); // This must be written before the main report, otherwise MS Word works erroneously (shows diagrams as cross-reference links)
                    // Stylesheets are loaded from the Styles folder of the configuration
                    // directory, not from the relative href inside the XML.
                    ReportBuilder.CreateHtmlReport(this.MainReportFileName, System.IO.Path.Combine(System.IO.Path.Combine(ConfigDir, "Styles"), _mainStylesheet));
                    int i = MainReportFileName.LastIndexOf(".xml");
                    this.MainReportFileNameHtml = MainReportFileName.Substring(0, i) + ".html";

                    // Bags are closed on every Save, which also runs on each panel split.
                    foreach (SubReportBag srb in _subReportList)
                    {
                        srb.CloseReport();
                    }


                }
                catch (Exception e)
                {
                    Logg.Error(I18N.L10N("__I18N_REPORT_EXCEPTION"));
                    Logg.Error(e.Message);
                }

                // copy report logo image from configuration\styles to report folder
                File.Copy(System.IO.Path.Combine(System.IO.Path.Combine(ConfigDir, "Styles"), "eva.sd6"), System.IO.Path.Combine(this.ReportSubFolder, "logo.png"), true);
                // override logo if branding specified
                if (!string.IsNullOrEmpty(this.BrandingLogo))
                {
                    if(File.Exists(this.BrandingLogo))
                        File.Copy(this.BrandingLogo, System.IO.Path.Combine(this.ReportSubFolder, "logo.png"), true);
                }
            }
            catch (Exception e)
            {
                Logg.Error(I18N.L10N("__I18N_REPORT_EXCEPTION"));
                Logg.Error(e.Message);
            }
        }

        #region report content modification functions

        /// <summary>
        /// Records the application path and sequence, writes the first context items, derives
        /// AppName and the final report folder, publishes the report path and URL variables, and
        /// creates the folders. It returns 0 on success, or -1 when the report folder or its files
        /// subfolder cannot be created.
        /// </summary>
        internal int InitializeReportContext(string applicationPath, string sequence)
        {
            this._applicationPath = applicationPath;
            this._sequence = sequence;

            // Both stamps are written as current-culture strings; FinalizeContextInfo later parses
            // the local one back to measure the runtime.
            AddContext("__I18N_RPT_DATETIME_UTC", DateTime.Now.ToUniversalTime().ToString());
            AddContext("__I18N_RPT_DATETIME", DateTime.Now.ToString());

            // profile status
            string strStatus = I18N.L10N("__I18N_PROFILE_NOT_PROTECTED");
            // The customer flag is checked first, so it decides the text when both protection
            // flags are set. A profile version adds " - v<version>", for example " - v3".
            if (ProfileData.IsProtected_Custom)
            {
                strStatus = I18N.L10N("__I18N_PROFILE_PROTECTED_CUSTOMER");
            }
            else if (ProfileData.IsProtected_ZALVAVIA)
            {
                strStatus = I18N.L10N("__I18N_PROFILE_PROTECTED");
            }
            if (!string.IsNullOrEmpty(ProfileData.ProfileVersion))
                strStatus += " - v" + ProfileData.ProfileVersion;

            AddContext("__I18N_RPT_PROFILESTATUS", strStatus);

            AddContext("__I18N_RPT_PROFILE", _profileName);
            AddContext("__I18N_RPT_PROFILE_PATH", ProfileData.FullName);
            AddContext("__I18N_RPT_COPYRIGHT", I18N.L10N("__i18n_copyright")+" ("+RuntimeData.Get<string>("r_systemversion")+")");
            AddContext("__I18N_RPT_BRANDINGTEXT", BrandingText);
            AddContext("__I18N_RPT_LICENSETEXT", LicenseData.LicenseInfoText);
            AddContext("__I18N_RPT_RESULTS","");
            // When the user is hidden, a single space is stored instead of the name.
            if (Extension.GetVariable<bool>("p_report_show_user", true))
            {
                AddContext("__I18N_RPT_USERNAME", RuntimeData.Get<string>("r_user_name", Environment.UserName));
            }
            else
            {
                AddContext("__I18N_RPT_USERNAME", " ");
            }

            
            // The base folder is kept so that the URL below can swap it for the pool URL.
            string strTempFolder = this.ReportFolder;
            
            // For format "None", the folder name is r_app_name with invalid characters replaced by
            // "_" and then trimmed.
            if (ProfileData.Format.Equals("None"))
            {
                AppName = RuntimeData.Get<string>("r_app_name");
                this.ReportFolder = System.IO.Path.Combine(this.ReportFolder, ZALVAVIA.Automator.Globals.IO.MakeValidFileOrFolderName(AppName, "_").Trim());
            }
            else
            {
                // The last path part becomes the name, so "C:\subs\app1\" gives "app1". A drive
                // root such as "C:\" gives "C:", so the sequence takes its place and the local
                // sequence is cleared, which stops a second sequence folder being added below.
                AppName = this._applicationPath;
                if (AppName.EndsWith("\\") || AppName.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    AppName = AppName.Substring(0, AppName.Length - 1);
                AppName = AppName.Substring(AppName.LastIndexOfAny(new[] { '\\', Path.DirectorySeparatorChar }) + 1);
                

                if (string.IsNullOrEmpty(AppName) || AppName.EndsWith(":"))
                {
                    if (!string.IsNullOrEmpty(sequence))
                    {
                        AppName = sequence;
                        sequence = "";
                    }
                }
                this.ReportFolder = System.IO.Path.Combine(this.ReportFolder, AppName);

                // compute filecount
                int filecount = 0;
                int foldercount = 0;

                int pdfcount = 0;
                double totalSize = 0;
                // Counting runs only when the folder exists and the format is not "File". It walks
                // <app>\<sequence> recursively, sums file sizes, and counts names ending in "pdf",
                // ignoring case, as PDF files. With an empty sequence, Path.Combine leaves the
                // application folder itself.
                if (Directory.Exists(_applicationPath) && !ProfileData.Format.Equals("File"))
                {
                    if (!_applicationPath.EndsWith("\\"))
                        _applicationPath += "\\";
                    DirectoryInfo di = new DirectoryInfo(Path.Combine(_applicationPath,_sequence));

                    foreach (string s in ZALVAVIA.Automator.Globals.IO.EnumerateDirectories(di.FullName, "*", System.IO.SearchOption.AllDirectories))
                    {
                        foldercount++;
                    }
                    foreach (string s in ZALVAVIA.Automator.Globals.IO.EnumerateFiles(di.FullName, "*", System.IO.SearchOption.AllDirectories))
                    {
                        filecount++;
                        totalSize += new System.IO.FileInfo(s).Length;
                        if (s.EndsWith("pdf", StringComparison.InvariantCultureIgnoreCase))
                            pdfcount++;
                    }
                }
                else if (File.Exists(Extension.GetVariable<string>("r_app_single_file", "")) && ProfileData.Format.Equals("File"))
                {
                    filecount = 1;
                    totalSize += new System.IO.FileInfo(Extension.GetVariable<string>("r_app_single_file", "")).Length;
                    if (Extension.GetVariable<string>("r_app_single_file", "").EndsWith("pdf", StringComparison.InvariantCultureIgnoreCase))
                        pdfcount++;
                }
                AddContext("__I18N_RPT_TOTAL_FILES", filecount.ToString());
                AddContext("__I18N_RPT_TOTAL_FOLDERS", foldercount.ToString());
                // Bytes divided by 1024 × 1024 and shown with two decimals; for example 5,242,880
                // bytes shows as "5.00".
                AddContext("__I18N_RPT_TOTAL_SIZE", (totalSize / 1048576d).ToString("#0.00"));

                if (Extension.GetVariable<bool>("p_report_show_pdf_info", true))
                    AddContext("__I18N_RPT_TOTAL_PDF_FILES", pdfcount.ToString());
            }
            
            // Uses the local sequence, which is empty in the drive-root case above, so no sequence
            // folder is added then.
            if (!string.IsNullOrEmpty(sequence))
            {
                AddContext("__I18N_RPT_SEQUENCE", sequence);
                this.ReportFolder = this.ReportFolder + Path.DirectorySeparatorChar + sequence + Path.DirectorySeparatorChar; // if sequencenumber is available, write report into subfolder. sequence number will only be available if format=eCTD or format=SequenceBased
            }
            else
            {
                AddContext("__I18N_RPT_SEQUENCE", I18N.L10N("i18n_rpt_not_applicable"));
                
            }

            if (!this.ReportFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                this.ReportFolder = this.ReportFolder + Path.DirectorySeparatorChar;

            // Adds a subfolder named year-month-day--hour-minute-second, with each field at least
            // two digits, so that repeated runs do not overwrite each other.
            if(RuntimeData.Get<bool>("r_create_datetime_folder", false))
            {
                // shows date and time in a folder name script
                this.ReportFolder = string.Format("{0}{1:D2}-{2:D2}-{3:D2}--{4:D2}-{5:D2}-{6:D2}{7}", this.ReportFolder, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, Path.DirectorySeparatorChar);
            }
            
            // ReportFolder always ends with the directory separator here. Both variables are stored
            // lower-case, one without and one with the trailing separator.
            Extension.SetVariable<string>("r_report_path", ReportFolder.Substring(0, ReportFolder.Length - 1).ToLower());
            Extension.SetVariable<string>("r_report_path_backslash", ReportFolder.ToLower());
            // Builds the HTML URL. The folder is lowercased, the base folder is replaced by
            // r_report_pool_url, the trailing separator is dropped and backslashes become slashes.
            // For example, base "D:\Reports", folder "D:\Reports\App1\0003\" and pool value P give
            // "P/app1/0003/<prefix>.html".
            string strPath = ReportFolder.ToLower().Replace(strTempFolder.ToLower(), Extension.GetVariable<string>("r_report_pool_url", ""));
            if (strPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                strPath = strPath.Substring(0, strPath.Length - 1);
            strPath = strPath.Replace("\\", "/");
            Extension.SetVariable<string>("r_report_url", strPath + "/" + ReportPrefix + ".html");
            this.ReportSubFolder = System.IO.Path.Combine(this.ReportFolder, "files"); // path of sub-reports (i.e. HTML table pages)


            // A creation failure is only logged; the check that follows turns it into the -1
            // result.
            if (!Directory.Exists(ReportFolder))
            {
                try
                {
                    Directory.CreateDirectory(ReportFolder);
                }
                catch (Exception e)
                {
                    Logg.Error(I18N.L10N("__I18N_REPORT_EXCEPTION"));
                    Logg.Error(e.Message);
                }
            }

            if (!Directory.Exists(ReportFolder))
            {
                return -1;
            }

            if (!Directory.Exists(ReportSubFolder))
            {
                try
                {
                    Directory.CreateDirectory(ReportSubFolder);
                }
                catch (Exception e)
                {
                    Logg.Error(I18N.L10N("__I18N_REPORT_EXCEPTION"));
                    Logg.Error(e.Message);
                }

            }
            if (!Directory.Exists(ReportSubFolder))
            {
                return -1;
            }
            // Uses the local sequence as it now stands, so it is empty when the drive-root
            // fallback took the sequence as AppName.
            SubReportFileNameCommonPart = System.IO.Path.Combine(this.ReportSubFolder, ReportPrefix + "-" + AppName + "-" + sequence + "-");
            return 0;
        }

        /// <summary>
        /// Sets or adds a context item, keyed by its i18n attribute, in both documents. The display
        /// name is the localized key, or the translation of "&lt;key&gt;_profile_specific" when one
        /// exists, and null values become empty. With replace off, a main item that already holds
        /// text leaves both documents untouched. Otherwise existing items get the new text and
        /// missing ones are appended. The name attribute of an existing item is not updated.
        /// </summary>
        internal void AddContext(string strElementNameI18N, string strValue, bool replace = true)
        {
            if (strValue == null)
                strValue = "";
            string strElementNameI18NL10N = I18N.L10NEx(strElementNameI18N, "");
            strElementNameI18NL10N = I18N.L10NEx(strElementNameI18N + "_profile_specific", strElementNameI18NL10N);
            XmlNode n = Report.DocumentElement.SelectSingleNode(string.Format("context/item[@i18n='{0}']", strElementNameI18N));
            if (n != null && !string.IsNullOrEmpty(n.InnerText) && !replace)
                return;
            if (n != null)
            {
                n.InnerText = strValue;
            }
            else
            {
                XmlNode child = Report.DocumentElement.SelectSingleNode("context");
                XmlNode e = XmlHelper.Append(Report, child, "item", strValue);
                e.Attributes.Append(XmlHelper.Attr(Report, "i18n", strElementNameI18N));
                e.Attributes.Append(XmlHelper.Attr(Report, "name", strElementNameI18NL10N));
            }

            n = SummaryReport.DocumentElement.SelectSingleNode(string.Format("context/item[@i18n='{0}']", strElementNameI18N));
            if (n != null)
            {
                n.InnerText = strValue;
            }
            else
            {
                XmlNode e = SummaryReport.DocumentElement["context"].AppendChild(XmlHelper.Child(SummaryReport, "item", strValue));
                e.Attributes.Append(XmlHelper.Attr(SummaryReport, "i18n", strElementNameI18N));
                e.Attributes.Append(XmlHelper.Attr(SummaryReport, "name", strElementNameI18NL10N));
            }
        }

        /// <summary>
        /// Mirrors one enabled profile group and its enabled descendants into the main report. Each
        /// group starts with completed "false", a grey results colour and zero counts for every
        /// severity; each activity child becomes a check whose result attributes stay empty until
        /// its first finding.
        /// </summary>
        private void CreateGroupTree(IWorkflowCompositeItem group, XmlNode node)
        {
            if (!group.IsEnabled)
            {
                return;
            }

            XmlNode e = node.AppendChild(Report.CreateElement("group"));
            e.Attributes.Append(XmlHelper.Attr(Report, "visible", group.IsVisible ? "true" : "false"));
            e.Attributes.Append(XmlHelper.Attr(Report, "completed", "false"));
            e.Attributes.Append(XmlHelper.Attr(Report, "show_in_summary", group.ShowInSummary ? "true" : "false"));
            e.AppendChild(Report.CreateElement("local_name")).InnerText = group.Name;
            // The name element holds the full path from GetFullGroupName, such as "A / B / C";
            // local_name holds just "C".
            e.AppendChild(Report.CreateElement("name")).InnerText = GetFullGroupName(group);
            e.AppendChild(Report.CreateElement("id")).InnerText = group.GUID;

            XmlNode checkNode;
            XmlNode r = e.AppendChild(Report.CreateElement("results"));

            r.Attributes.Append(XmlHelper.Attr(Report, "reportcolor", "#CCCCCC"));
            int j = 1;
            Severity s;
            while ((s = ProfileData.GetSeverity(j++)) != null)
            {
                XmlNode n = r.AppendChild(Report.CreateElement("severity"));
                n.Attributes.Append(XmlHelper.Attr(Report, "level", s.Level.ToString()));
                n.Attributes.Append(XmlHelper.Attr(Report, "i18n", s.Name));
                n.Attributes.Append(XmlHelper.Attr(Report, "name", I18N.L10N(s.Name)));
                n.Attributes.Append(XmlHelper.Attr(Report, "reportcolor", s.Color));
                n.Attributes.Append(XmlHelper.Attr(Report, "count", "0"));
            }

            // Children are visited in the order GetCompositeChildren gives them. Composite items
            // recurse; every other enabled child is treated as an activity.
            foreach (IWorkflowItem child in ProfileData.GetCompositeChildren(group))
            {
                if (!child.IsEnabled)
                {
                    continue;
                }
                if (child is IWorkflowCompositeItem)
                {
                    CreateGroupTree(child as IWorkflowCompositeItem, e);
                }
                else
                {
                    IWorkflowActivity a = child as IWorkflowActivity;
                    checkNode = e.AppendChild(Report.CreateElement("check"));
                    checkNode.Attributes.Append(XmlHelper.Attr(Report, "visible", child.IsVisible ? "true" : "false"));
                    checkNode.Attributes.Append(XmlHelper.Attr(Report, "completed", "false"));

                    checkNode.AppendChild(Report.CreateElement("description")).InnerText = a.Name;
                    checkNode.AppendChild(Report.CreateElement("id")).InnerText = a.GUID;
                    // Short text and help text are localized when the tree is built.
                    // help_references and findings are left empty for later use.
                    string strShortText = I18N.L10N(a.ShortText);
                    string strHelpText = I18N.L10N(a.Help);
                    checkNode.AppendChild(Report.CreateElement("help")).InnerText = strShortText;
                    checkNode.AppendChild(Report.CreateElement("help_more")).InnerText = strHelpText;
                    checkNode.AppendChild(Report.CreateElement("help_references"));
                    XmlNode result = checkNode.AppendChild(Report.CreateElement("result"));
                    result.Attributes.Append(XmlHelper.Attr(Report, "name", ""));
                    result.Attributes.Append(XmlHelper.Attr(Report, "i18n", ""));
                    result.Attributes.Append(XmlHelper.Attr(Report, "reportcolor", "#CCCCCC"));
                    result.Attributes.Append(XmlHelper.Attr(Report, "level", ""));

                    checkNode.AppendChild(Report.CreateElement("findings"));
                }
            }
        }

        /// <summary>
        /// Returns only the file name of the sub-report file. GetSubReportBag creates the bag when
        /// it is missing.
        /// </summary>
        internal string GetLinkToSubReport(string strName)
        {
            SubReportBag srb = GetSubReportBag(strName);
            if (srb != null)
            {
                return new System.IO.FileInfo(srb._strReportFileName).Name;
            }
            return "";
        }

        /// <summary>
        /// Finds the bag by the rule's ReportName. If none exists, it creates one; CreateSubReport
        /// itself returns an existing bag with the same name. Columns are set only on this creation
        /// path.
        /// </summary>
        internal SubReportBag GetSubReportBag(string ruleId)
        {
            foreach (SubReportBag s in _subReportList)
            {
                if (s.ReportName.Equals(ProfileData.GetActivity(ruleId).ReportName))
                    return s;
            }
            
            SubReportBag nNew = CreateSubReport(ProfileData.GetActivity(ruleId).ReportName, ProfileData.GetActivity(ruleId).ReportStyle, ProfileData.GetActivity(ruleId).ReportTitle);
            nNew.SetColumns(ruleId, ProfileData.GetActivity(ruleId).ReportColumns);
            return nNew;
        }

        /// <summary>
        /// Looks up a bag by exact report name and returns null when none matches.
        /// </summary>
        internal XmlDocument GetSubReport(string reportName)
        {
            foreach (SubReportBag s in _subReportList)
            {
                if (s.ReportName.Equals(reportName))
                    return s.Report;
            }
            return null;
        }

        /// <summary>
        /// Adds a subject row with the given localized, escaped text to the rule's findings block,
        /// unless a subject with the same details text is already there.
        /// </summary>
        internal void AddSubject(string ruleId, string data)
        {
            data = ReplaceNonXmlChars(I18N.L10N( data));

            XmlNode result = LocateFindingsBlock(ruleId);
            // Rules that report into a sub-report get a bag instead of a findings block, so the
            // lookup can stay null. The exception that follows is swallowed and nothing is added.
            if (result == null)
            {
                CreateFindingsBlock(ruleId);
                result = LocateFindingsBlock(ruleId);
            }

            // lookup subject
            try
            {
                // ReplaceNonXmlChars has already turned every double quote into text, so a value
                // containing an apostrophe can always go into a double-quoted XPath literal.
                if (!data.Contains("'"))
                {
                    if (result.SelectSingleNode(string.Format("subject/details[.='{0}']", I18N.L10N( data))) != null)
                        return;
                }
                else
                {
                    if (result.SelectSingleNode(string.Format("subject/details[.=\"{0}\"]", I18N.L10N( data))) != null)
                        return;
                }
                XmlElement resultsubject = Report.CreateElement("subject");
                XmlElement resultdetail = Report.CreateElement("details");
                // details
                result.AppendChild(resultsubject).AppendChild(resultdetail).InnerText = I18N.L10N( data);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subjects pass through this both when stored and when looked up in LocateSubjectBlock, so
        /// lookups compare text in the same form, and no double quote is left to break the XPath
        /// literals.
        /// </summary>
        private string ReplaceNonXmlChars(string strText)
        {
            // report shouldn't contain anything xml (this causes problems in the report)
            strText = strText.Replace("<", "&lt;");
            strText = strText.Replace(">", "&gt;");
            strText = strText.Replace("&", "&amp;");
            strText = strText.Replace("\"", "&quot;");
            return strText;
        }

        /// <summary>
        /// Collects numeric folder names under appPath and under each alternative root that sort
        /// before the current sequence, removes duplicates, sorts them and compresses runs into
        /// ranges. For example, 0000, 0001, 0002 and 0004 give "0000-0002,0004", and an empty list
        /// gives an empty string.
        /// </summary>
        private string GetOptimizedSequenceList(string appPath)
        {
            // p_seqnumber_length, default 4, is used only when a folder path ends with a
            // backslash.
            int iSeqNumberLength = Extension.GetVariable<int>("p_seqnumber_length", 4);

            List<string> strSeqList = new List<string>();
            string appTextForReport;

            try
            {
                foreach (string folder in Directory.GetDirectories(appPath))
                {
                    string strSeq = folder.EndsWith("\\") ? folder.Substring(folder.Length - iSeqNumberLength - 2) : folder;
                    // The name after the last backslash is used; names that Misc.IsNumeric rejects
                    // are skipped.
                    if (folder.Contains("\\"))
                        strSeq = folder.Substring(folder.LastIndexOf("\\") + 1);
                    if (!Misc.IsNumeric(strSeq))
                    {
                        continue;
                    }

                    // This is a string comparison with _sequence, so with zero-padded names of
                    // equal length it follows numeric order, for example "0003" before "0010".
                    if (strSeq.CompareTo(_sequence) < 0 && !strSeqList.Contains(strSeq))
                    {
                        strSeqList.Add(strSeq);
                    }

                }
            }
            catch { }

            // let's check the alternative root paths too
            try
            {
                // The roots are separated by '|'. A single try surrounds the loop, so a root that
                // throws also ends the scan of the roots after it.
                if (!string.IsNullOrEmpty(RuntimeData.Get<string>("r_alternative_root_paths", "")))
                {
                    foreach (string sar in RuntimeData.Get<string>("r_alternative_root_paths", "").Split('|'))
                    {
                        foreach (string folder in Directory.GetDirectories(sar))
                        {
                            string strSeq = folder.EndsWith("\\") ? folder.Substring(folder.Length - iSeqNumberLength - 2) : folder;
                            if (folder.Contains("\\"))
                                strSeq = folder.Substring(folder.LastIndexOf("\\") + 1);
                            if (!Misc.IsNumeric(strSeq))
                            {
                                continue;
                            }

                            if (strSeq.CompareTo(_sequence) < 0 && !strSeqList.Contains(strSeq))
                            {
                                strSeqList.Add(strSeq);
                            }
                        }
                    }
                }
            }
            catch { }

            strSeqList.Sort();
            
            appTextForReport = "";
            // Same marker-and-join compression as in FinalizeContextInfo; see the trace there.
            OptimizeSummary(strSeqList, 1, "");

            appTextForReport = "";
            // collapse ranges (not needed):
            foreach (string s in strSeqList)
            {
                appTextForReport += s.Equals("-1") ? (!appTextForReport.EndsWith("-") ? "-" : "") : s + ",";
            }
            if (appTextForReport.EndsWith(","))
                appTextForReport = appTextForReport.Remove(appTextForReport.Length - 1);

            // optimize first step duos:
            return appTextForReport.Replace(",-", "-");
            
        }

        internal void CheckForProcessingErrors(XmlDocument xmlReport)
        {
        }

        /// <summary>
        /// Rebuilds the summary element from the main report and renders it. It does nothing unless
        /// the license is activated with the summary-report feature, or when
        /// p_report_stylesheet_summary is "n/a". Save calls it after SetGroupResults, so the copied
        /// counts are final.
        /// </summary>
        private void FillSummaryReport()
        {
            if (!(LicenseData.IsActivated && Misc.BoolFromString(LicenseData.GetLicenseValue("lickey_feature_summary_reports"))) || ProfileData.Get<string>("p_report_stylesheet_summary", "").Equals("n/a"))
                return;

            // An earlier summary element is removed first, so repeated saves do not stack copies.
            XmlNode nSummary = SummaryReport.DocumentElement.SelectSingleNode("summary");
            if (nSummary != null)
                SummaryReport.DocumentElement.RemoveChild(SummaryReport.DocumentElement.SelectSingleNode("summary"));
            nSummary = SummaryReport.DocumentElement.AppendChild(XmlHelper.Child(SummaryReport, "summary", ""));

            XmlNode n1;
            // Selects elements with show_in_summary "true" or "yes" whose visible attribute is
            // neither "false" nor "no". An element with no visible attribute does not match,
            // because != on a missing attribute is false. In the tree built here only groups carry
            // show_in_summary.
            XmlNodeList groups = Report.SelectNodes("//*[(@show_in_summary='true' or @show_in_summary='yes') and @visible!='false' and @visible!='no']");
            foreach (XmlNode g in groups)
            {
                n1 = nSummary.AppendChild(XmlHelper.Child(SummaryReport, "group", ""));
                n1.Attributes.Append(XmlHelper.Attr(SummaryReport, "name", g.SelectSingleNode("name").InnerText));
                // The group's results, with its severity counts and colour, are imported as a deep
                // copy into the summary document.
                XmlNode results = SummaryReport.ImportNode(g.SelectSingleNode("results"), true);
                n1.AppendChild(results);
                string refid=g.SelectSingleNode("id").InnerText;
                n1.Attributes.Append(XmlHelper.Attr(SummaryReport, "refid", refid));

                // A missing completed attribute is reported as "true".
                n1.Attributes.Append(XmlHelper.Attr(SummaryReport, "completed", g.Attributes["completed"] != null ? g.Attributes["completed"].Value : "true"));
            }

            SummaryReport.Save(SummaryReportFileName);

            CreateHtmlReport(SummaryReportFileName, System.IO.Path.Combine(System.IO.Path.Combine(ConfigDir, "Styles"), _summaryStylesheet));
            int i = SummaryReportFileName.LastIndexOf(".xml");
            SummaryReportFileNameHtml = SummaryReportFileName.Substring(0, i) + ".html";

        }

        /// <summary>
        /// Marks the inner members of consecutive numeric runs with "-1", one index per recursive
        /// call starting at 1. Index 0 and the last index are never replaced. For example, 1, 2, 3,
        /// 4 becomes 1, -1, -1, 4, and a list of two or fewer entries is left alone. A non-numeric
        /// entry throws; the exception is caught and the remaining entries stay as they are.
        /// </summary>
        private void OptimizeSummary(List<string> list, int startHere, string compareWith)
        {
            string strTemp = "";
            if (!(startHere < list.Count - 1))
                return;

            try
            {
                // An entry is marked when the next value is one higher and the previous one is
                // either one lower or already a "-1" marker, which lets a run keep growing across
                // several markers.
                if (int.Parse(list[startHere]) == int.Parse(list[startHere + 1]) - 1
                    && (int.Parse(list[startHere - 1]) == -1 || int.Parse(list[startHere - 1]) == int.Parse(list[startHere]) - 1))
                {
                    strTemp = list[startHere];
                    list[startHere] = "-1";

                }
                OptimizeSummary(list, startHere + 1, strTemp);
            }
            catch { }
        }

        private XmlNode LocateGroup(string groupId)
        {
            // Searches only the direct group children of the root.
            string xpath = string.Format("group[id='{0}']", new string[] { groupId });
            return Report.DocumentElement.SelectSingleNode(xpath);
        }

        private XmlNode LocateCheck(string ruleId)
        {
            // Finds the first check with this id at any depth.
            string xpath = string.Format("//check[id=\"{0}\"]", new string[] { ruleId });
            return Report.DocumentElement.SelectSingleNode(xpath);
        }

        internal XmlNode LocateFindingsBlock(string ruleId)
        {
            // The rule's findings element, or null when the check is missing or has none.
            string xpath = string.Format("//check[id=\"{0}\"]/findings", new string[] { ruleId });
            return Report.DocumentElement.SelectSingleNode(xpath);
        }

        private XmlNode LocateSubjectBlock(string ruleId, string subject)
        {
            // The subject is localized and escaped the same way AddSubject stores it, so the
            // details comparison can match.
            subject = ReplaceNonXmlChars(I18N.L10N( subject));
            string xpath = string.Format("//check[id=\"{0}\"]/findings/subject[details=\"{1}\"]", new string[] { ruleId, subject });
            return Report.DocumentElement.SelectSingleNode(xpath);
        }

        /// <summary>
        /// True only when every string in data equals the text of some existing finding under the
        /// subject. A null subject gives false, and an empty data array gives true.
        /// </summary>
        private bool IsExistingFinding(XmlNode nSubject, string[] data)
        {
            if (nSubject == null)
                return false;

            foreach (string s in data)
            {
                bool foundFinding = false;
                foreach (XmlNode n in (nSubject.SelectNodes("finding")))
                {
                    if (n.InnerText.Equals(s))
                    {
                        foundFinding = true;
                        break;
                    }
                }
                if (!foundFinding)
                    return false;
            }
            return true;
        }

        // This can be used to AddFinding if there has not been findings before, but findings are found in a later part of the same activity
        internal void UpdateFinding(string ruleId, string subject, int findingsCounterUpdate, string[] data)
        {
            // Invisible rules are ignored. Otherwise any ok_text attribute is removed from the
            // check, the subject's findings are replaced with the non-empty data entries, the
            // count is adjusted and the level is set.
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);

            if (!ruleInfo.IsVisible)
            {
                return;
            }
            XmlNode n = Report.SelectSingleNode(string.Format("//check[id='{0}']", ruleId));
            if (n != null)
                if ((n as XmlElement).Attributes["ok_text"] != null)
                    (n as XmlElement).Attributes.Remove((n as XmlElement).Attributes["ok_text"]);
            subject = ReplaceNonXmlChars(I18N.L10N(subject));

            string reportname = ruleInfo.ReportName;

            XmlNode result = LocateFindingsBlock(ruleId);
            if (result == null)
            {
                return;
            }

            // row-elements
            if (!string.IsNullOrEmpty(subject))
            {
                XmlNode resultSubject = LocateSubjectBlock(ruleId, subject);
                if (resultSubject == null)
                {
                    AddSubject(ruleId, subject);
                }
                resultSubject= LocateSubjectBlock(ruleId, subject);
                try
                {
                    try
                    {
                        // The loop ends when no finding remains: SelectSingleNode returns null,
                        // RemoveChild(null) throws, and the empty catch ends the removal.
                        while (resultSubject.RemoveChild(resultSubject.SelectSingleNode("finding")) != null)
                        {
                            // this is for deleting existing finding tags
                        }
                    }
                    catch
                    {
                    }
                    // Empty entries are skipped; every other entry becomes one finding stored as
                    // plain text.
                    foreach (string d in data)
                    {
                        if (string.IsNullOrEmpty(d))
                        {
                            continue;
                        }
                        XmlElement e = Report.CreateElement("finding");
                        resultSubject.AppendChild(e).InnerText = d;
                    }

                }
                catch (Exception e)
                {
                    Logg.Error("Error in UpdateFinding");
                    Logg.Exc(e);
                }

            }
            // set/modify result count.. 
            XmlNode resCount = result.SelectSingleNode("count");
            if (resCount == null)
            {
                resCount = result.AppendChild(XmlHelper.Child(Report, "count", "0"));
            }

            // Adds findingsCounterUpdate to the count, which starts at "0" when missing; for
            // example "3" plus 2 gives "5". A negative update lowers the count.
            resCount.InnerText = (Convert.ToInt32(resCount.InnerText) + findingsCounterUpdate).ToString();


            // check and set level
            XmlNode nCheck = LocateCheck(ruleId);

            // The result element built by CreateGroupTree carries attributes but no text. While it
            // has no text, its attributes are refreshed from the rule's severity.
            if (string.IsNullOrEmpty(nCheck.SelectSingleNode("result").InnerText))
            {
                Severity s=ProfileData.GetSeverity(ProfileData.GetActivity(ruleId).Severity);
                nCheck.SelectSingleNode("result").Attributes["i18n"].Value = s.Name;
                nCheck.SelectSingleNode("result").Attributes["name"].Value = I18N.L10N(s.Name);
                nCheck.SelectSingleNode("result").Attributes["reportcolor"].Value = s.Color;
                nCheck.SelectSingleNode("result").Attributes["level"].Value = s.Level.ToString();
            }

        }

        /// <summary>
        /// Replaces the findings under a subject without changing the count or the level. The
        /// subject is marked infoonly only when this call created it, so a subject that already
        /// existed keeps its status.
        /// </summary>
        internal void UpdateInfo(string ruleId, string subject, string[] data)
        {
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);

            if (!ruleInfo.IsVisible)
            {
                return;
            }
            subject = ReplaceNonXmlChars(I18N.L10N( subject));

            string reportname = ruleInfo.ReportName;

            XmlNode result = LocateFindingsBlock(ruleId);
            if (result == null)
            {
                return;
            }

            // one row
            bool infoOnly=false;
            XmlNode resultsubject = LocateSubjectBlock(ruleId, subject);
            if (resultsubject == null)
            {
                AddSubject(ruleId, subject);
                // Unlike UpdateFinding, this does not filter out empty data entries.
                infoOnly = true;
            }
            resultsubject = LocateSubjectBlock(ruleId, subject);
            try
            {
                try
                {
                    while (resultsubject.RemoveChild(resultsubject.SelectSingleNode("finding")) != null)
                    {
                        // this is for deleting existing finding tags
                    }
                }
                catch
                {
                }
                foreach (string d in data)
                {
                    XmlElement resultdetail = Report.CreateElement("finding");
                    resultsubject.AppendChild(resultdetail).InnerText = d;
                }

            }
            catch
            {
            }
            if (infoOnly)
            {
                XmlElement resultinfoonly = Report.CreateElement("infoonly");
                if (resultsubject.SelectNodes("infoonly").Count == 0)
                    resultsubject.AppendChild(resultinfoonly);
            }
        }

        /// <summary>
        /// Adds findings for a rule. Main-report rules get one finding per data entry under the
        /// subject; sub-report rules get a row in their bag plus a link subject in the main report.
        /// Information-only findings mark the subject, while the others update the count and the
        /// check's severity.
        /// </summary>
        internal void AddFinding(string ruleId, string subject, string[] data, bool infoOnly, bool omitDuplicates, bool isRawText)
        {
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);

            if (!ruleInfo.IsVisible)
            {
                return;
            }
            subject = ReplaceNonXmlChars(I18N.L10N(subject));

            string reportname = ruleInfo.ReportName;

            XmlNode result = LocateFindingsBlock(ruleId);
            if (result == null)
            {
                return;
            }

            XmlNode resultsubject;
            // A rule belongs to the main report when its ReportName equals the localized
            // main-report name or is empty.
            if (reportname.Equals(I18N.L10N("__I18N_REPORTNAME_MAIN")) || string.IsNullOrEmpty(reportname))
            {
                // one row
                resultsubject = LocateSubjectBlock(ruleId, subject);
                if (resultsubject == null && (reportname.Equals(I18N.L10N("__I18N_REPORTNAME_MAIN")) || string.IsNullOrEmpty(reportname)))
                {
                    AddSubject(ruleId, subject);
                }
                resultsubject = LocateSubjectBlock(ruleId, subject);
                try
                {
                    // check if existing finding exists
                    if (omitDuplicates && IsExistingFinding(resultsubject, data))
                        return;

                    int counter = 0;
                    foreach (string d in data)
                    {
                        counter++;
                        string s = XmlHelper.MakeStringXmlCompliant(d);
                        XmlElement resultdetail = Report.CreateElement("finding");
                        XmlNode newfinding = resultsubject.AppendChild(resultdetail);
                        // The context attribute numbers the entries of this call from 1.
                        resultdetail.Attributes.Append(XmlHelper.Attr(Report, "context", counter.ToString()));
                        // A "<fx>" prefix carries attributes. For example,
                        // "<fx>color=red,bold=1</fx>Text" adds color="red" and bold="1" and keeps
                        // "Text" as content. A malformed prefix is logged, and the finding keeps
                        // whatever attributes were already added.
                        if (s.StartsWith("<fx>"))
                        {
                            try
                            {
                                string strTemp = s.Substring(4, s.IndexOf("</fx>") - 4);
                                string[] arrTemp = strTemp.Split(',');
                                foreach (string at in arrTemp)
                                    newfinding.Attributes.Append(XmlHelper.Attr(Report, at.Split('=')[0], at.Split('=')[1]));
                                if (isRawText)
                                {
                                    // Raw text is parsed as markup and flagged with raw="true";
                                    // ordinary text is stored as text.
                                    newfinding.InnerXml = s.Substring(s.IndexOf("</fx>") + 5);
                                    newfinding.Attributes.Append(XmlHelper.Attr(Report, "raw", "true"));
                                }
                                else
                                {
                                    newfinding.InnerText = s.Substring(s.IndexOf("</fx>") + 5);
                                }
                            }
                            catch
                            {
                                Logg.Error("Error in formatting: " + data);
                            }
                        }
                        else
                        {
                            if (isRawText)
                            {
                                // Markup that fails to parse throws into the empty catch below,
                                // which skips the remaining entries; the count is still updated
                                // afterwards.
                                newfinding.InnerXml = s;
                                newfinding.Attributes.Append(XmlHelper.Attr(Report, "raw", "true"));
                            }
                            else
                            {
                                newfinding.InnerText = s;
                            }
                        }
                    }

                }
                catch
                {
                }
            }
            else
            {
                // A false result, from an invisible rule or a bag that rejects the row, ends the
                // call with no link and no count change.
                if (AddFindingToSubReport(ruleId, subject, data))
                {
                    AddLinkToSubReport(ruleId, I18N.L10N( "I18N_RPT_CLICK_HERE"), reportname);
                }
                else
                    return;
                // The link subject is the localized click-here text that AddLinkToSubReport
                // created.
                resultsubject = LocateSubjectBlock(ruleId, I18N.L10N( "I18N_RPT_CLICK_HERE"));
            }

            if (infoOnly)
            {
                XmlElement resultinfoonly = Report.CreateElement("infoonly");
                if (resultsubject.SelectNodes("infoonly").Count == 0)
                    resultsubject.AppendChild(resultinfoonly);
            }
            else
            {
                // set/modify result count.. 

                XmlNode resCount = result.SelectSingleNode("count");
                if (resCount == null)
                {
                    resCount = result.AppendChild(XmlHelper.Child(Report, "count", "0"));
                }
                // old: updates existing count.. newer: don't accumulate - overwrite!
                int tempCounter = (Convert.ToInt32(resCount.InnerText) + 1);
                if (tempCounter == 1 || ruleInfo.IsAccumulativeCounting)
                    resCount.InnerText = tempCounter.ToString();

                // check and set level

                XmlNode nCheck = LocateCheck(ruleId);
                // Sets the check's result attributes from the rule's severity while the result
                // element has no text.
                if (string.IsNullOrEmpty(nCheck.SelectSingleNode("result").InnerText))
                {
                    Severity s = ProfileData.GetSeverity(ProfileData.GetActivity(ruleId).Severity);
                    nCheck.SelectSingleNode("result").Attributes["i18n"].Value = s.Name;
                    nCheck.SelectSingleNode("result").Attributes["name"].Value = I18N.L10N( s.Name);
                    nCheck.SelectSingleNode("result").Attributes["reportcolor"].Value = s.Color;
                    nCheck.SelectSingleNode("result").Attributes["level"].Value = s.Level.ToString();
                }
            }
        }

        internal void AddFinding(string ruleId, string subject, string[] data, bool infoOnly)
        {
            // Default variant: duplicates are skipped and the text is stored as plain text.
            AddFinding(ruleId, subject, data, infoOnly, true, false);
        }

        internal void AddFindingRawText(string ruleId, string subject, string[] data, bool infoOnly)
        {
            // Same as above, but each entry is stored as markup and flagged raw.
            AddFinding(ruleId, subject, data, infoOnly, true, true);
        }

        /// <summary>
        /// Routes one row into the rule's bag. It returns false for invisible rules or when the
        /// bag's AddFinding returns -1, and true otherwise.
        /// </summary>
        internal bool AddFindingToSubReport(string ruleId, string subject, params string[] data)
        {
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);

            if (!ruleInfo.IsVisible)
            {
                return false;
            }
            
            // get subReport
            SubReportBag srb = GetSubReportBag(ruleId);
            if (srb != null)
            {
                return !(srb.AddFinding(subject, data) == -1);
            }
            return true;
        }

        /// <summary>
        /// Prepares a place for findings. Main-report rules get a findings element under their
        /// check when one is missing; other rules get a bag with the rule's columns.
        /// </summary>
        private void CreateFindingsBlock(string ruleId)
        {
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);
            if (!ruleInfo.IsVisible)
            {
                return;
            }

            string reportname = ruleInfo.ReportName;
            string reportstyle = ruleInfo.ReportStyle;
            string reporttitle = ruleInfo.ReportTitle;

            if (reportname.Equals(I18N.L10N("__I18N_REPORTNAME_MAIN")) || string.IsNullOrEmpty(reportname))
            {
                XmlNode check = LocateCheck(ruleId);
                if (check == null)
                {
                    return;
                }
                if (check.SelectSingleNode("findings") == null)
                {
                    check.AppendChild(XmlHelper.Child(Report, "findings", ""));
                }
            }
            else
            {
                // store link to subreport in report

                SubReportBag srb = CreateSubReport(reportname, reportstyle, reporttitle);

                srb.SetColumns(ruleInfo.GUID, ruleInfo.ReportColumns);
            }
        }

        /// <summary>
        /// Returns the existing bag with this name, or creates and registers a new one.
        /// </summary>
        private SubReportBag CreateSubReport(string reportName, string reportStyle, string reportTitle)
        {
            // is there a subreport with this name already?
            foreach (SubReportBag srb in _subReportList)
            {
                if (srb.ReportName.Equals(reportName))
                    return srb;
            }

            // here we could add a mapping function for mapping activity reportstyles to generic .xslt's
            string mainStylesheet;
            mainStylesheet = ProfileData.Get<string>("p_report_stylesheet_main", "");
            // A style that starts with "!" is used as given, without the "!". Otherwise, when the
            // main stylesheet starts with "v2_" (ignoring case) and old stylesheets are not
            // forced, the style is derived from it; for example "v2_Main.xslt" becomes
            // "v2_Main_SubReport.xslt".
            if (!reportStyle.StartsWith("!") && mainStylesheet.StartsWith("v2_",StringComparison.InvariantCultureIgnoreCase) && !RuntimeData.Get<bool>("r_report_use_old_stylesheet", false))
            { 
                reportStyle = mainStylesheet.Replace(".xslt","_SubReport.xslt");
            }
            else if (reportStyle.StartsWith("!"))
            {
                reportStyle = reportStyle.Substring(1);
            }

            // The bag's file base is SubReportFileNameCommonPart plus the report name, so
            // InitializeReportContext must have run.
            SubReportBag srbNew = new SubReportBag(this.SubReportFileNameCommonPart + reportName, reportStyle, reportName, reportTitle, _profileName);

            _subReportList.Add(srbNew);
            return srbNew;
        }

        /// <summary>
        /// Adds a link finding to a main-report rule. The href is passed through MakeURL, with an
        /// optional target attribute, and the link text may carry a "&lt;fx&gt;" attribute prefix
        /// as in AddFinding.
        /// </summary>
        internal void AddHyperlink(string ruleId, string subject, string href, string data, bool infoOnly, string target=null)
        {
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);

            if (!ruleInfo.IsVisible)
            {
                return;
            }
            subject = ReplaceNonXmlChars(I18N.L10N( subject));

            string reportname = ruleInfo.ReportName;

            XmlNode result = LocateFindingsBlock(ruleId);
            if (result == null)
            {
                return;
            }

            XmlNode resultsubject;
            // cannot add URLs to subreports
            if (!reportname.Equals(I18N.L10N("__I18N_REPORTNAME_MAIN")) && !string.IsNullOrEmpty(reportname))
            {
                return;
            }

            // one row
            resultsubject = LocateSubjectBlock(ruleId, subject);
            if (resultsubject == null && (reportname.Equals(I18N.L10N("__I18N_REPORTNAME_MAIN")) || string.IsNullOrEmpty(reportname)))
            {
                AddSubject(ruleId, subject);
            }
            resultsubject = LocateSubjectBlock(ruleId, subject);
            try
            {
                XmlElement resultdetail;
                resultdetail = Report.CreateElement("link");
                resultdetail.Attributes.Append(XmlHelper.Attr(Report, "href", MakeURL(href)));
                if (!string.IsNullOrEmpty(target))
                {
                    resultdetail.Attributes.Append(XmlHelper.Attr(Report, "target", target));
                }
                XmlNode newFinding = resultsubject.AppendChild(resultdetail);
                // Same "<fx>" format as in AddFinding, but the remaining text is always stored as
                // plain text.
                if (data.StartsWith("<fx>"))
                {
                    try
                    {
                        string strTemp = data.Substring(4,data.IndexOf("</fx>")-4);
                        string[] arrTemp=strTemp.Split(',');
                        foreach(string at in arrTemp)
                        newFinding.Attributes.Append(XmlHelper.Attr(Report, at.Split('=')[0], at.Split('=')[1]));
                        newFinding.InnerText = data.Substring(data.IndexOf("</fx>") + 5);
                    }
                    catch
                    {
                        Logg.Error("Error in formatting: " + data);
                    }
                }
                else
                {
                    newFinding.InnerText = data;
                }

                
            }
            catch
            {
            }

            if (infoOnly)
            {
                XmlElement resultinfoonly = Report.CreateElement("infoonly");
                if (resultsubject.SelectNodes("infoonly").Count == 0)
                    resultsubject.AppendChild(resultinfoonly);
            }
            else
            {
                // set/modify result count.. 
                XmlNode resCount = result.SelectSingleNode("count");
                if (resCount == null)
                {
                    resCount = result.AppendChild(XmlHelper.Child(Report, "count", "0"));
                }
                // updates existing count
                resCount.InnerText = (Convert.ToInt32(resCount.InnerText) + 1).ToString();

                // check and set level
                XmlNode nCheck = LocateCheck(ruleId);
                if (string.IsNullOrEmpty(nCheck.SelectSingleNode("result").InnerText))
                {
                    Severity s=ProfileData.GetSeverity(ProfileData.GetActivity(ruleId).Severity);
                    nCheck.SelectSingleNode("result").Attributes["i18n"].Value = s.Name;
                    nCheck.SelectSingleNode("result").Attributes["name"].Value = I18N.L10N(s.Name);
                    nCheck.SelectSingleNode("result").Attributes["reportcolor"].Value = s.Color;
                    nCheck.SelectSingleNode("result").Attributes["level"].Value = s.Level.ToString();
                }

            }
        }


        /// <summary>
        /// Ensures the subject exists, then appends links to the bag's split pages that are not yet
        /// linked.
        /// </summary>
        private void AddLinkToSubReport(string ruleId, string subject, string subReportName)
        {
            IWorkflowActivity ruleInfo = ProfileData.GetActivity(ruleId);

            if (!ruleInfo.IsVisible)
            {
                return;
            }
            subject = ReplaceNonXmlChars(I18N.L10N( subject));

            XmlNode resultsubject;
            // one row
            resultsubject = LocateSubjectBlock(ruleId, subject);
            if (resultsubject == null)
                AddSubject(ruleId, subject);

            resultsubject = LocateSubjectBlock(ruleId, subject);
            if (resultsubject != null)
            {
                // generate link to subreport
                SubReportBag srb = GetSubReportBag(ruleId);
                // find out how many links there are already: if there are links to split reports, split reports must be created. count existing links
                int counter = 0;
                counter = resultsubject.SelectNodes("link").Count;

                // Links already present are not added again. For example, with one existing link
                // and _iSplitCount 2, links "-1" and "-2" are appended. Each name is the bag's
                // file name minus its last four characters plus "-<i>.html", under "files/".
                for (int i = counter; i <= srb._iSplitCount; i++)
                {
                    XmlElement resultdetail = Report.CreateElement("link");
                    string strFileNameReport = (new System.IO.FileInfo(srb._strReportFileName)).Name;
                    strFileNameReport = strFileNameReport.Substring(0, strFileNameReport.Length - 4);
                    resultsubject.AppendChild(resultdetail).InnerText = @"files/" + strFileNameReport + string.Format("-{0}", i) + ".html";
                }
            }

        }

        /// <summary>
        /// Recomputes the counts for every root group and its subtree, then sums the root groups'
        /// counts into the results of both documents and sets the top-level colour.
        /// </summary>
        private void SetGroupResults()
        {
            Dictionary<string, Severity> counter = new Dictionary<string, Severity>();
            int i = 1;
            Severity s;

            foreach (XmlNode node in Report.SelectNodes("eValidatorReport/group"))
            {
                SetGroupResults(node);
            }

            i = 1;
            counter = new Dictionary<string, Severity>();
            while ((s = ProfileData.GetSeverity(i++)) != null)
                counter.Add(s.Level.ToString(), s); // dynamically generated severities must also work here

            int highestFindingLevel = 0;
            // severityCounter for total activity counts
            foreach (XmlNode node in Report.SelectNodes("eValidatorReport/group/results/severity"))
            {
                int severityCount = System.Convert.ToInt32(node.Attributes["count"].Value);
                string sLevel = node.Attributes["level"].Value;
                counter[sLevel].Counter = counter[sLevel].Counter + severityCount;
                if (severityCount > 0 && System.Convert.ToInt32(sLevel) > highestFindingLevel)
                    highestFindingLevel = System.Convert.ToInt32(sLevel);
            }

            XmlNodeList result = Report.SelectNodes("eValidatorReport/results/severity");
            foreach (XmlNode node in result)
            {
                node.Attributes["count"].Value = counter[node.Attributes["level"].Value].Counter.ToString();
            }

            // Collect results also for the summary
            result = SummaryReport.SelectNodes("eValidatorReport/results/severity");
            foreach (XmlNode node in result)
            {
                node.Attributes["count"].Value = counter[node.Attributes["level"].Value].Counter.ToString();
            }

            // top-level reportcolor
            if (highestFindingLevel > 0)
            {
                Report.SelectSingleNode("eValidatorReport/results").Attributes["reportcolor_toplevel"].Value = ProfileData.GetSeverity(highestFindingLevel).Color;
                SummaryReport.SelectSingleNode("eValidatorReport/results").Attributes["reportcolor_toplevel"].Value = ProfileData.GetSeverity(highestFindingLevel).Color;
            }
        }

        /// <summary>
        /// An empty guid recomputes everything; otherwise only the direct root child group with
        /// that id and its subtree are recomputed.
        /// </summary>
        public void SetGroupResults(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                SetGroupResults();
            }
            else
            {
                SetGroupResults(Report.DocumentElement.SelectSingleNode("group[id='" + guid + "']"));
            }
        }

        /// <summary>
        /// Writes the per-severity counts and colour of one group: the sum of its own checks'
        /// findings/count, by each check's level, plus the counts already written on its subgroups.
        /// </summary>
        private void SetGroupResults(XmlNode group)
        {
            Dictionary<string, Severity> counter = new Dictionary<string, Severity>();
            int i = 1;
            Severity s;

            while ((s = ProfileData.GetSeverity(i++)) != null)
                counter.Add(s.Level.ToString(), s);

            // Only direct check children are counted here; nested checks reach the group through
            // the subgroup totals.
            foreach (XmlNode node in group.SelectNodes("check"))
            {
                XmlNode resultNode = node.SelectSingleNode("result");
                    if (node != null && node.SelectSingleNode("findings/count") != null && !string.IsNullOrEmpty(node.SelectSingleNode("findings/count").InnerText))
                    {
                        counter[resultNode.Attributes["level"].Value].Counter += (System.Convert.ToInt32(node.SelectSingleNode("findings/count").InnerText));
                    }
            }

            XmlNodeList subgroups = group.SelectNodes("group");
            int highestFindingLevel = 0;

            // if this is a subgroup, reportcolor is the color of the single highest finding. but if there are other subgroups,
            // reportcolor is the highest of all finding severity counts (not only the highest severity of all severity counts)
            if (subgroups.Count == 0) // distinction between final and intermediate group
            {
                foreach (KeyValuePair<string, Severity> kvp in counter)
                {
                    group.SelectSingleNode(string.Format("results/severity[@level='{0}']", kvp.Value.Level.ToString())).Attributes["count"].Value = kvp.Value.Counter.ToString();
                    if (kvp.Value.Level > highestFindingLevel && kvp.Value.Counter>0)
                        highestFindingLevel = kvp.Value.Level;
                }
                if (highestFindingLevel > 0)
                    group.SelectSingleNode("results").Attributes["reportcolor"].Value = ProfileData.GetSeverity(highestFindingLevel).Color;
            }
            else
            {
                // Subgroups are finished first, so the counts read from them below are final.
                foreach (XmlNode subgroup in group.SelectNodes("group"))
                {
                    SetGroupResults(subgroup);
                }
            }
            
            // scan subgroups and search for severity counts
            foreach (XmlNode subgroup in group.SelectNodes("group"))
            {
                foreach (KeyValuePair<string, Severity> kvp in counter)
                {
                    // Adds the counts each subgroup has written for every level to this group's
                    // own sums.
                    kvp.Value.Counter+=(System.Convert.ToInt32(subgroup.SelectSingleNode(string.Format("results/severity[@level='{0}']",kvp.Value.Level.ToString())).Attributes["count"].Value));
                }
            }

            // The final counts are written and the colour is taken from the highest level with a
            // non-zero count. For example, 1 own finding at level 2 plus 3 subgroup findings at
            // level 3 gives the level-3 colour.
            highestFindingLevel = 0;
            foreach (KeyValuePair<string, Severity> kvp in counter)
            {
                group.SelectSingleNode(string.Format("results/severity[@level='{0}']", kvp.Value.Level.ToString())).Attributes["count"].Value = kvp.Value.Counter.ToString();
                if (kvp.Value.Level > highestFindingLevel && kvp.Value.Counter > 0)
                    highestFindingLevel = kvp.Value.Level;
            }
            if (highestFindingLevel > 0)
                group.SelectSingleNode("results").Attributes["reportcolor"].Value = ProfileData.GetSeverity(highestFindingLevel).Color;
        }

        /// <summary>
        /// Joins the names from the outermost parent down to this group with " / "; a group C under
        /// B under A gives "A / B / C".
        /// </summary>
        private string GetFullGroupName(IWorkflowCompositeItem group)
        {
            IWorkflowItem gi = group;
            string result = gi.Name;
            gi = gi.Parent;
            while (gi != null)
            {
                result = gi.Name + " / " + result;
                gi = gi.Parent;

            }
            return result;
        }

        /// <summary>
        /// Turns a path under the pool path into a URL, comparing paths without regard to case.
        /// With pool path "D:\Pool\" and URL "U", "D:\Pool\a\b.pdf" becomes "U/a/b.pdf". The other
        /// branches add or drop the separator so that the result is the same "U/a/b.pdf". The path
        /// part after the pool prefix is lowercased; other inputs are returned unchanged.
        /// </summary>
        internal string MakeURL(string s)
        {
            if (!_useAppPoolURL)
                return s;
            if (!s.ToLower().StartsWith(_poolPath.ToLower()))
                return s;
            if (_poolPath.EndsWith("\\") && !_poolURL.EndsWith("/")) // q<abc>\ p<def>/
                return s.ToLower().Replace(_poolPath.ToLower(), _poolURL+"/").Replace("\\","/");
            if (!_poolPath.EndsWith("\\") && _poolURL.EndsWith("/")) // p<def/
                return s.ToLower().Replace(_poolPath.ToLower()+"\\", _poolURL).Replace("\\", "/");
            return s.ToLower().Replace(_poolPath.ToLower(), _poolURL).Replace("\\", "/"); // q<abc>\ p<def/ or s<abc q<def/
        }
        /// <summary>
        /// Runs in the constructor and on every Save. Empty stylesheet values fall back to the
        /// default names, and r_report_use_old_stylesheet forces the defaults.
        /// </summary>
        internal void SetGeneralParameters()
        {
            _mainStylesheet = Extension.GetVariable<string>("p_report_stylesheet_main", "eValidator5MainReport.xslt");
            _summaryStylesheet = Extension.GetVariable<string>("p_report_stylesheet_summary", "eValidator5SummaryReport.xslt");
            if (string.IsNullOrEmpty(_mainStylesheet))
                _mainStylesheet = "eValidator5MainReport.xslt";
            if (string.IsNullOrEmpty(_summaryStylesheet))
                _summaryStylesheet = "eValidator5SummaryReport.xslt";

            if (RuntimeData.Get<bool>("r_report_use_old_stylesheet", false))
            {
                _mainStylesheet = "eValidator5MainReport.xslt";
                _summaryStylesheet = "eValidator5SummaryReport.xslt";
            }

            BrandingText = Extension.GetVariable<string>("p_report_branding_text", "");
            BrandingLogo = Extension.GetVariable<string>("p_report_branding_logo", "");

            // A branding text from the license replaces the one from the extension variable.
            if (!string.IsNullOrEmpty(LicenseData.GetLicenseValue("lickey_brandingtext")))
                BrandingText = LicenseData.GetLicenseValue("lickey_brandingtext");

           

            _poolURL = Extension.GetVariable<string>("r_app_pool_url",""); // utilized exlusively in helper function MakeURL
            _poolPath = Extension.GetVariable<string>("r_app_pool_path","");
            _useAppPoolURL = !string.IsNullOrEmpty(_poolURL) && !string.IsNullOrEmpty(_poolPath);

            _reportTitle = Extension.GetVariable<string>("p_report_title", "");
            _reportDescription = Extension.GetVariable<string>("p_report_description", "");

            _deleteXmlReports = !Extension.GetVariable<bool>("r_keep_raw_xml_reports", true);
        }

        /// <summary>
        /// Adds a panel under the root or under a parent panel, or updates the title and expanded
        /// state of an existing one, and returns true. New panels are ordered by comparing their id
        /// strings, so "p10" sorts before "p2". Panel content can come from a caller-supplied XML
        /// fragment.
        /// </summary>
        internal bool AddPanel(string panelId, string parentPanelId, string title, bool isExpanded, string fromXml=null)
        {
            XmlNode nPanel = Report.DocumentElement.SelectSingleNode("//panel[@id='" + panelId + "']");
            if (nPanel == null)
            {
                XmlNodeList panels = null;
                
                XmlNode nParent = Report.DocumentElement;
                if (!string.IsNullOrEmpty(parentPanelId))
                    nParent = Report.SelectSingleNode("//panel[@id='" + parentPanelId + "']");

                // When p_max_panels_per_page is positive and the panel count has reached it, the
                // current page is saved and the tree is rebuilt with only the ancestor panels, so
                // the parent has to be looked up again.
                int iMaxPanels = ProfileData.Get<int>("p_max_panels_per_page",0);

                if (iMaxPanels > 0)
                {
                    int icountPanels = Report.DocumentElement.SelectNodes("//panel").Count;
                    if (icountPanels >= iMaxPanels)
                    {
                        // new page problem: the "parentnode" is a panel!
                        CreateNewPanelsReport(nParent);
                        // after this, the node tree is newly created, and we need to find that panel parent in the new tree
                        nParent = Report.SelectSingleNode("//panel[@id='" + parentPanelId + "']");
                    }
                }
                if (nParent == null)
                    nParent = Report.DocumentElement;

                panels = nParent.SelectNodes("panel");
                // The first panel under a parent goes right after the parent's first child node.
                if (panels == null || panels.Count == 0)
                {
                    if (string.IsNullOrEmpty(fromXml))
                    {
                        nPanel = nParent.InsertAfter(Report.CreateElement("panel"), nParent.FirstChild);
                    }
                    else
                    {
                        XmlDocument fromXmlDocument = new XmlDocument();
                        fromXmlDocument.XmlResolver = null;
                        // The XmlResolver is null, so external entities and DTDs in the fragment
                        // are not resolved.
                        fromXmlDocument.LoadXml(fromXml);
                        nPanel = nParent.InsertAfter(Report.ImportNode(fromXmlDocument.DocumentElement, true), nParent.FirstChild);
                    }

                }
                else
                {
                    XmlNode nBefore = null;
                    XmlNode nNext = null;

                    // The new panel goes before the first sibling whose id is greater, or after
                    // the last sibling whose id is less than or equal to it. For example, siblings
                    // "p1" and "p3" put "p2" before "p3".
                    foreach (XmlNode panel in panels)
                    {
                        if (panelId.CompareTo(panel.Attributes["id"].Value) < 0)
                        {
                            nNext = panel;
                            break;
                        }
                        if (panelId.CompareTo(panel.Attributes["id"].Value) >= 0)
                        {
                            nBefore = panel;
                        }
                    }

                    if (nNext != null)
                    {
                        if (string.IsNullOrEmpty(fromXml))
                        {
                            nPanel = nParent.InsertBefore(Report.CreateElement("panel"), nNext);
                        }
                        else
                        {
                            XmlDocument fromXmlDocument = new XmlDocument();
                            fromXmlDocument.XmlResolver = null;
                            fromXmlDocument.LoadXml(fromXml);
                            nPanel = nParent.InsertBefore(Report.ImportNode(fromXmlDocument.DocumentElement, true), nNext);
                        }
                    }
                    else
                    {
                        if (nBefore != null)
                        {
                            if (string.IsNullOrEmpty(fromXml))
                            {
                                nPanel = nParent.InsertAfter(Report.CreateElement("panel"), nBefore);
                            }
                            else
                            {
                                XmlDocument fromXmlDocument = new XmlDocument();
                                fromXmlDocument.XmlResolver = null;
                                fromXmlDocument.LoadXml(fromXml);
                                nPanel = nParent.InsertAfter(Report.ImportNode(fromXmlDocument.DocumentElement, true), nBefore);
                            }
                        }
                    }
                }

                // panel needs title
                if (string.IsNullOrEmpty(fromXml))
                {
                    // A built panel gets its id, a title child and is_expanded. A fragment gets
                    // only the values supplied, with a title element added at the front if it has
                    // none.
                    nPanel.Attributes.Append(XmlHelper.Attr(Report, "id", panelId));
                    nPanel.AppendChild(XmlHelper.Child(Report, "title", title));
                    nPanel.Attributes.Append(XmlHelper.Attr(Report, "is_expanded", isExpanded.ToString().ToLower()));
                }
                else
                { 
                    // insert id, title etc. optionally (fromXML might be written by user with attributes or without)
                    if(!string.IsNullOrEmpty(panelId))
                        ((XmlElement)nPanel).SetAttribute("id", panelId);
                    if (!string.IsNullOrEmpty(title))   
                        (nPanel.SelectSingleNode("title") ?? nPanel.PrependChild(XmlHelper.Child(Report, "title", ""))).InnerText=title;
                    ((XmlElement)nPanel).SetAttribute("is_expanded", isExpanded.ToString().ToLower());
                }

                return true;
            }
            else
            {
                // Updating requires an existing title element and is_expanded attribute; a panel
                // imported without them throws here.
                nPanel.SelectSingleNode("title").InnerText = title;
                nPanel.Attributes["is_expanded"].Value = isExpanded.ToString().ToLower();
                return true;
            }
        }
        /// <summary>
        /// Adds a section with a table to a panel, creating the panel first when needed, or updates
        /// the title of an existing section. Sections are ordered by id string in the same way as
        /// panels, and the header row is built from the headers array.
        /// </summary>
        internal bool AddSection(string panelId, string sectionId, string title, string fromXml, string[] headers)
        {
            XmlNode nSection = Report.SelectSingleNode("//section[@id='"+sectionId+"']");
            if (nSection != null)
            {
                if (!string.IsNullOrEmpty(title))
                    nSection.SelectSingleNode("title").InnerText = title;
                return true;
            }
            // add section to panel
            XmlNode nPanel = Report.SelectSingleNode("//panel[@id='"+panelId+"']");
            if (nPanel == null)
            {
                // A missing panel is created under the root, collapsed, using the section's title.
                AddPanel(panelId,null,title,false,null);
                nPanel = Report.SelectSingleNode("//panel[@id='" + panelId + "']");
            }

            XmlNodeList sections = nPanel.SelectNodes("section");
            if (sections == null || sections.Count == 0)
            {
                if (string.IsNullOrEmpty(fromXml))
                {
                    nSection = nPanel.AppendChild(Report.CreateElement("section"));
                }
                else
                { 
                    XmlDocument fromXmlDocument = new XmlDocument();
                    fromXmlDocument.XmlResolver = null;
                    fromXmlDocument.LoadXml(fromXml);
                    nSection = nPanel.AppendChild(Report.ImportNode(fromXmlDocument.DocumentElement, true));                
                }
            }
            else
            {
                XmlNode nBefore = null;
                XmlNode nNext = null;

                foreach (XmlNode section in sections)
                {
                    if (sectionId.CompareTo(section.Attributes["id"].Value)<0)
                    {
                        nNext = section;
                        break;
                    }
                    if (sectionId.CompareTo(section.Attributes["id"].Value) >= 0)
                    {
                        nBefore = section;
                    }
                }

                if (nNext != null)
                {
                    if (string.IsNullOrEmpty(fromXml))
                    {
                        nSection = nPanel.InsertBefore(Report.CreateElement("section"), nNext);
                    }
                    else
                    {
                        XmlDocument fromXmlDocument = new XmlDocument();
                        fromXmlDocument.XmlResolver = null;
                        fromXmlDocument.LoadXml(fromXml);
                        nSection = nPanel.InsertBefore(Report.ImportNode(fromXmlDocument.DocumentElement, true), nNext);
                    }
                    
                }
                else
                    if (nBefore != null)
                    {
                        if (string.IsNullOrEmpty(fromXml))
                        {
                            nSection = nPanel.InsertAfter(Report.CreateElement("section"), nBefore);
                        }
                        else
                        {
                            XmlDocument fromXmlDocument = new XmlDocument();
                            fromXmlDocument.XmlResolver = null;
                            fromXmlDocument.LoadXml(fromXml);
                            nSection = nPanel.InsertAfter(Report.ImportNode(fromXmlDocument.DocumentElement, true), nBefore);
                        }
                    
                    }
            }

            if (string.IsNullOrEmpty(fromXml))
            {
                nSection.Attributes.Append(XmlHelper.Attr(Report, "id", sectionId));
                nSection.AppendChild(XmlHelper.Child(Report, "title", title));

                XmlNode nTable = nSection.AppendChild(XmlHelper.Child(Report, "table", ""));
                XmlNode nHeaders = nTable.AppendChild(XmlHelper.Child(Report, "tr", ""));
                

                foreach (string strHeader in headers)
                {
                    string strMyHeader = strHeader;
                    string strMyStyle = "";
                    // A header like "[style=width:20%]File" gives a th with style "width:20%" and
                    // the localized text of "File".
                    if (strMyHeader.StartsWith("[style="))
                    {
                        strMyStyle = strMyHeader.Substring(7);
                        strMyStyle = strMyStyle.Substring(0, strMyStyle.IndexOf("]"));

                        strMyHeader = strMyHeader.Replace("[style=" + strMyStyle + "]", "");
                    }
                    XmlNode nHeader = XmlHelper.Child(Report, "th", I18N.L10N(strMyHeader));
                    if (!string.IsNullOrEmpty(strMyStyle))
                    {
                        nHeader.Attributes.Append(XmlHelper.Attr(Report, "style", strMyStyle));
                    }
                    nHeaders.AppendChild(nHeader);
                }
            }
            else
            {
                // insert id, title etc. optionally (fromXML might be written by user with attributes or without)
                if (!string.IsNullOrEmpty(sectionId))
                    ((XmlElement)nSection).SetAttribute("id", sectionId);
                if (!string.IsNullOrEmpty(title))
                    (nSection.SelectSingleNode("title") ?? nSection.PrependChild(XmlHelper.Child(Report, "title", ""))).InnerText = title;
            }

            return true;
        }

        /// <summary>
        /// Appends one table row to a section and returns false when the section is missing. Each
        /// item becomes a cell and may start with a "[style=...]" prefix.
        /// </summary>
        internal bool AddSectionItems(string sectionId, bool borderTop, string[] items)
        {
            XmlNode nSection = Report.SelectSingleNode("//section[@id='" + sectionId + "']");
            if (nSection == null)
                return false;
            XmlNode nTable = nSection.SelectSingleNode("table");
            XmlNode nTr = nTable.AppendChild(XmlHelper.Child(Report, "tr", ""));
            // border_top is added only when requested and is absent otherwise.
            if (borderTop)
                nTr.Attributes.Append(XmlHelper.Attr(Report, "border_top", "true"));

            foreach (string strItem in items)
            {
                if (strItem.StartsWith("[style="))
                { 
                    string style=strItem.Substring(7);
                    style=style.Substring(0,style.IndexOf("]"));
                    XmlNode ntd = nTr.AppendChild(XmlHelper.Child(Report, "td", ""));
                    ntd.Attributes.Append(XmlHelper.Attr(Report, "style", style));
                    string strValue = strItem.Replace("[style=" + style + "]", "");
                    // A value that starts with "<" after trimming is parsed as markup; anything
                    // else is stored as text.
                    if (strValue.Trim().StartsWith("<"))
                    {
                        ntd.InnerXml = strValue;
                    }
                    else
                    {
                        ntd.InnerText = strValue;
                    }
                }
                else
                {
                    XmlNode ntd = nTr.AppendChild(XmlHelper.Child(Report, "td", ""));
                    if (strItem.Trim().StartsWith("<"))
                    {
                        ntd.InnerXml = strItem;
                    }
                    else
                    {
                        ntd.InnerText = strItem;
                    }
                }
            }
            return true;
        }

        internal void CreateNewPanelsReport(XmlNode nParent)
        {
            // the parent is the last panel of current report. It needs to be saved first. there isn't (to our knowledge) a simple way to "close" a report...

            // However, before the report tree is saved, panel ids and titles need to be cached. The report tree will be cleaned up and the cached ids will
            // be used for the new report tree
            // The "lastComletePanel" is the parent from where the new tree needs to be built

            if (_splitCount == 0) // this is the first report
            {
                // if there is an existing report in the current folder, this must be deleted first, otherwise old (deprecated) file would be filled up instead of the new one
                try
                {
                    if (System.IO.File.Exists(Path.Combine(ReportFolder, ReportPrefix + ".xml")))
                        System.IO.File.Delete(Path.Combine(ReportFolder, ReportPrefix + ".xml"));
                }
                catch
                {
                }
            }

            // iterate to find the marker node, so that we know from where to modify the Report
            
            XmlNode npages = Report.DocumentElement.SelectSingleNode("pages");
            
            // The pages element goes first under the root and holds the navigation entries for
            // split pages.
            if (npages == null) // because it is the first, the first node needs to be created
            {
                npages = XmlHelper.Child(Report, "pages", "");
                Report.DocumentElement.InsertBefore(npages, Report.DocumentElement.FirstChild);
            }

            // write host page no
            if (_splitCount > 0) // add only on report n+1
            {
                // Traced numbering: the first split (_splitCount 0) adds "<prefix>_1.html" with
                // page "2" and saves as "<prefix>.xml". The second split adds a "next" entry to
                // the current tree, appends "<prefix>_2.html" with page "3" to "<prefix>.xml" on
                // disk and re-renders it, then saves the current tree as "<prefix>_1.xml".
                npages.AppendChild(XmlHelper.Child(Report, "page", ReportPrefix + "_" + (_splitCount + 1).ToString() + ".html", XmlHelper.Attr(Report, "page", "next")));
                // we must update the previous report as well...
                XmlDocument previousReport = new XmlDocument();
                // since the previous xml might already be overwritten, we have to load its XML file from disc
                previousReport.Load(Path.Combine(ReportFolder, ReportPrefix + ".xml"));
                previousReport.DocumentElement.SelectSingleNode("pages").AppendChild(XmlHelper.Child(previousReport, "page", ReportPrefix + "_" + (_splitCount + 1).ToString() + ".html", XmlHelper.Attr(previousReport, "page", (_splitCount + 2).ToString())));

                previousReport.Save(System.IO.Path.Combine(this.ReportFolder, this.ReportPrefix + ".xml"));
                ReportBuilder.CreateHtmlReport(System.IO.Path.Combine(this.ReportFolder, this.ReportPrefix + ".xml"), System.IO.Path.Combine(System.IO.Path.Combine(ConfigDir, "Styles"), _mainStylesheet));
            }
            else // otherwise we write the subnavigation in the 1st report
                npages.AppendChild(XmlHelper.Child(Report, "page", ReportPrefix + "_" + (_splitCount + 1).ToString() + ".html", XmlHelper.Attr(Report, "page", (_splitCount + 2).ToString())));

            // Save writes the current tree under the name chosen by _splitCount, renders it, and
            // closes the bags; the counter rises afterwards, so the next Save uses the next
            // suffix.
            Save();
            _splitCount++;

            // The new page starts with a link back to the previous split page (from the second
            // split on) and a link to the main page.
            npages.RemoveAll();
            if (_splitCount > 1)
                npages.AppendChild(XmlHelper.Child(Report, "page", ReportPrefix + "_" + (_splitCount - 1).ToString() + ".html", XmlHelper.Attr(Report, "page", "previous")));
            npages.AppendChild(XmlHelper.Child(Report, "page", ReportPrefix + ".html", XmlHelper.Attr(Report, "page", "main")));


            Dictionary<string, string> iDs;
            Dictionary<string, bool> panelstatus;
            iDs = new Dictionary<string, string>();
            panelstatus = new Dictionary<string, bool>();
            // Collects the id, title and expanded state of nParent and each enclosing panel up to
            // the first non-panel ancestor.
            XmlNode iterate=nParent;
            while(iterate!=null && iterate != Report.DocumentElement)
            {
                iDs.Add(iterate.Attributes["id"].Value, iterate.SelectSingleNode("title").InnerText);
                panelstatus.Add(iterate.Attributes["id"].Value, Misc.BoolFromString(iterate.Attributes["is_expanded"].Value));
                iterate = iterate.ParentNode;
                if (!iterate.LocalName.Equals("panel"))
                {
                    break;
                }
            }

            while(true)
            {
                // Removes every panel, so the new page keeps only the context, results, groups and
                // pages elements.
                XmlNode panelToDelete=Report.SelectSingleNode("//panel");
                if(panelToDelete==null)
                    break;
                panelToDelete.ParentNode.RemoveChild(panelToDelete);
            }

            //create panel tree
            string strParentId = null;
            // The chain is replayed in reverse, so the outermost ancestor, collected last, is
            // recreated first and each inner panel is nested under the one before it.
            foreach (KeyValuePair<string, string> kvp in iDs.Reverse())
            {
                AddPanel(kvp.Key, strParentId, kvp.Value, panelstatus[kvp.Key], null);
                strParentId = kvp.Key;
            }
        }

        #endregion
    }
}
