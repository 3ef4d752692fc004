/*
 * Builds one XML findings report: a root holding a context block of run metadata plus subject
 * elements that group finding entries, then saves it and has it turned into HTML. The constructor
 * reads settings and writes the heading and context through WriteRptHeadingData. AddFinding skips
 * repeated findings, adds the rest under their subject, and splits the report once the finding
 * count would pass the threshold. A split calls CloseReport, which saves the current document as a
 * numbered file, and then starts a fresh document with the same heading. SetColumns switches
 * findings from plain text entries to rows of column cells, and the last part is only written when
 * CloseReport is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Text;
using System.Xml;
using ZALVAVIA.Automator.Globals;
using System.Linq.Expressions;
using System.Xml.XPath;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Holds one report document at a time. Its application, sequence and profile fields keep the
    /// values needed to rebuild the heading after every split.
    /// </summary>
    internal class SubReportBag
    {
        internal string ReportName { get; set; }
        internal string ReportTitle { get; set; }
        internal XmlDocument Report { get; set; }

        /// <summary>
        /// The constructor appends ".xml", and CloseReport inserts "-N" in front of that suffix for
        /// each saved part.
        /// </summary>
        internal string _strReportFileName = ""; // Name of final HTML file
        internal string _strStylesheet = ""; // Stylesheet used for final report
        /// <summary>
        /// Numbers the saved parts starting at 0. CloseReport also moves it past any part file that
        /// already exists on disk.
        /// </summary>
        internal int _iSplitCount = 0; // Number of splits for splitted report
        /// <summary>
        /// The constructor replaces this default with the p_report_split_threshold variable, which
        /// itself defaults to 3000.
        /// </summary>
        internal int _iSplitThreshold = 3000; // Maximum count of findings before report is splitted and saved as a new report
        internal string _strApplication = "";
        internal string _strSequence = "";
        internal string _strProfile = "";
        internal bool _bDeleteXmlReports = false;
        internal string _brandingText = "";
        /// <summary>
        /// Empty means plain findings. Once SetColumns fills it, findings are column rows, counted
        /// as one each and not checked for repeats.
        /// </summary>
        internal Dictionary<string, string> _columnHeaders;

        // Variables for path mapping
        internal string _poolURL;
        internal string _poolPath;
        internal bool _useAppPoolURL;


        /// <summary>
        /// Constructor for a sub report. The basic structure of a report is created. The context block is prepared and credentials are filled.
        /// </summary>
        /// <param name="reportFileName">Full file name of the XML report. This file will be created after the report is split. 
        /// The sum of all splits counts and the filename will be added accordingly to this name.</param>
        /// <param name="stylesheet">Name of the stylesheet inside the current branding, not including branding path and xslt folder (Report/Styles/[Branding]/xslt)</param>
        internal SubReportBag(string reportFileName, string stylesheet, string reportName, string reportTitle, string profileName)
        {

            // Variables for path mapping
            _poolURL = ReportBuilder.Extension.GetVariable<string>("r_app_pool_url", "");
            _poolPath = ReportBuilder.Extension.GetVariable<string>("r_app_pool_path", "");
            // Path mapping is on only when both values are set, and MakeURL returns its input
            // unchanged otherwise.
            _useAppPoolURL = !string.IsNullOrEmpty(_poolURL) && !string.IsNullOrEmpty(_poolPath);

            Report = new XmlDocument();
            ReportName = reportName;
            ReportTitle = reportTitle;

            _strReportFileName = reportFileName + ".xml";
            _strStylesheet = stylesheet;
            _iSplitCount = 0;
            _iSplitThreshold = ReportBuilder.Extension.GetVariable<int>("p_report_split_threshold", 3000);

            _brandingText = ReportBuilder.Extension.GetVariable<string>("p_report_branding_text", "");
            // A non-empty branding text from the license data replaces the one from the variable.
            if(!string.IsNullOrEmpty(ReportBuilder.LicenseData.GetLicenseValue("lickey_brandingtext")))
                _brandingText = ReportBuilder.LicenseData.GetLicenseValue("lickey_brandingtext");

            _bDeleteXmlReports = ReportBuilder.Extension.GetVariable<bool>("r_keep_raw_xml_reports", false);
            _strApplication = ReportBuilder.Extension.GetVariable<string>("r_app_name", "");
            _strSequence = ReportBuilder.Extension.GetVariable<string>("r_app_sequence", "");
            _columnHeaders = new Dictionary<string, string>();

            // Needs Report, ReportName, ReportTitle and _strStylesheet to be set first, because
            // the heading writes them into the document.
            WriteRptHeadingData(_strApplication, _strSequence, profileName);
        }
        public void SetColumns(string ruleGuid, params string[] i18nColumnHeaders)
        {
            // Only the first call with at least one header has any effect, so a report keeps one
            // column layout throughout.
            if (_columnHeaders.Count > 0)
                return;

            int index = 1;
            foreach (string header in i18nColumnHeaders)
            {
                // Keys are numbered from 1, e.g. guid "abc" with two headers gives
                // "i18n_rule_abc_report_column__1" and "..._2". Each key maps to its localised
                // text.
                string i18nIndex = string.Format("i18n_rule_{0}_report_column__{1}", ruleGuid, index.ToString());
                _columnHeaders.Add(i18nIndex, I18N.L10N(i18nIndex));
                index++;
            }
        }

        /*
        * Output methods for Headings
        */
        #region Output methods for headings
        internal void WriteRptHeadingData(string strApp, string strSeq, string strProfile)
        {

            // Expects an empty document, since a document holds only one root element. That is why
            // AddFinding creates a new XmlDocument before calling this again.
            Report.AppendChild(Report.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes"));

            // Processing instructions
            XmlDeclaration xdecl = Report.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes");
            XmlProcessingInstruction pi = Report.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + _strStylesheet + "\"");
            Report.AppendChild(pi);

            //Meta-data
            XmlElement reportRoot = Report.CreateElement("auxrpt");

            XmlAttribute rtype = Report.CreateAttribute("type");
            rtype.Value = ReportName;
            reportRoot.SetAttributeNode(rtype);

            XmlAttribute rtitle = Report.CreateAttribute("title");
            rtitle.Value = I18N.L10N(ReportTitle);
            reportRoot.SetAttributeNode(rtitle);
            Report.AppendChild(reportRoot);

            // AddContext finds this element by name under the root, so it must be in place before
            // the first AddContext call.
            Report.DocumentElement.AppendChild(Report.CreateElement("context"));

            //Add some nice to have info
            string iniI18Ndatetimeutc = "__I18N_RPT_DATETIME_UTC";
            string val = DateTime.Now.ToUniversalTime().ToString();
            AddContext(iniI18Ndatetimeutc, val);

            string iniI18Ndatetime = "__I18N_RPT_DATETIME";
            val = DateTime.Now.ToString();
            AddContext(iniI18Ndatetime, val);

            // With this flag set, the application, application path and sequence items are left
            // out of the context.
            if (ReportBuilder.Extension.GetVariable<bool>("r_omit_app_info_in_subreports", false))
            {
                // Context-info can be stripped from sub reports to save space.
            }
            else
            {
                //Additional meta-data in context-element
                string iniI18Napplication = "__I18N_RPT_APPLICATION";
                AddContext(iniI18Napplication, strApp);

                string iniI18NAppPath = "__I18N_RPT_APP_PATH";
                AddContext(iniI18NAppPath, ReportBuilder.Extension.GetVariable<string>("r_app_path"));

                if (!string.IsNullOrEmpty(strSeq))
                {
                    string iniI18Nsequence = "__I18N_RPT_SEQUENCE";
                    AddContext(iniI18Nsequence, strSeq);
                }
                else
                {
                    string iniI18Nsequence = "__I18N_RPT_SEQUENCE";
                    // An empty sequence is shown as the localised "not applicable" text, so the
                    // item is still present.
                    AddContext(iniI18Nsequence, I18N.L10N("i18n_rpt_not_applicable"));
                }
            }
            string iniI18Nprofile = "__I18N_RPT_PROFILE";
            AddContext(iniI18Nprofile, strProfile);

            string iniI18Nprofilepath = "__I18N_RPT_PROFILE_PATH";
            AddContext(iniI18Nprofilepath, ReportBuilder.ProfileData.FullName);

            string iniProfileStatus = I18N.L10N("__I18N_PROFILE_NOT_PROTECTED");
            // Customer protection is checked first and takes priority over the other protection
            // flag.
            if (ReportBuilder.ProfileData.IsProtected_Custom)
                iniProfileStatus = I18N.L10N("__I18N_PROFILE_PROTECTED_CUSTOMER");
            else if (ReportBuilder.ProfileData.IsProtected_ZALVAVIA)
                iniProfileStatus = I18N.L10N("__I18N_PROFILE_PROTECTED");

            if (!string.IsNullOrEmpty(ReportBuilder.ProfileData.ProfileVersion))
                iniProfileStatus = iniProfileStatus + " - v" + ReportBuilder.ProfileData.ProfileVersion;

            string iniI18NProfilePROTECTIONstatus = "__I18N_RPT_PROFILESTATUS";
            AddContext(iniI18NProfilePROTECTIONstatus, iniProfileStatus);

            string iniCopyright = "__I18N_RPT_COPYRIGHT";
            AddContext(iniCopyright, I18N.L10N("__i18n_copyright") + " (" + ReportBuilder.Extension.GetVariable<string>("r_systemversion") + ")");

            string iniBrandingText = "__I18N_RPT_BRANDINGTEXT";
            AddContext(iniBrandingText, _brandingText);

            string iniLicense = "__I18N_RPT_LICENSETEXT";
            AddContext(iniLicense, ReportBuilder.LicenseData.LicenseInfoText);



            string iniResult = "__I18N_RPT_RESULTS";
            AddContext(iniResult, "");

            if (ReportBuilder.Extension.GetVariable<bool>("p_report_show_user", true))
            {
                string iniUserName = "__I18N_RPT_USERNAME";
                AddContext(iniUserName, System.Environment.UserName);
            }
            else
            {
                string iniUserName = "__I18N_RPT_USERNAME";
                // A single space keeps the username item present while hiding the value.
                AddContext(iniUserName, " ");
            }

            // Stored so that the heading can be rebuilt with the same values after a split.
            _strProfile = strProfile;
            _strSequence = strSeq;
            _strApplication = strApp;
        }
        #endregion
        #region Output methods for findings
        /// <summary>
        /// Detects if at least one existing finding has the same data as the to be added finding. 
        /// Until there are some improvements in the rules which check for existing files (see ruleNonCompVars),
        /// this is the "final" check whether an added finding is already in the report.
        /// </summary>
        private bool IsExistingFinding(string strSubject, string[] data)
        {
            // Skip this test when headers are already added
            if (_columnHeaders.Count > 0)
                return false;

            // Attach all finding data to the subject
            XmlNode subNode = Report.SelectSingleNode(string.Format("//subject[details={0}]", XPathLiteral(I18N.L10N(strSubject))));
            // A subject not yet in the report cannot hold the finding, so the finding is new.
            if (subNode == null)
                return false;

            //B: pool-application aware path mapping
            string poolURL = ReportBuilder.Extension.GetVariable<string>("p_app_pool_url", "");    // ReportBuilder variable to determine URL/HTML version of APP_POOL
            string poolPath = ReportBuilder.Extension.GetVariable<string>("p_app_pool_path", "");
            // Sample: app_pool_url = "scripting/test_app"; app_pool_path = "d:\apache\htdocs\scripting\test_app\";

            // Subject already exists, lets have a look at the findings
            foreach (string f in data)
            {
                bool itemExists = false;
                foreach (XmlNode fn in subNode.SelectNodes("finding"))
                {
                    // The stored text went through MakeURL when it was added, so the incoming
                    // value is mapped the same way before comparing.
                    if (fn.InnerText.Equals(MakeURL(f)))
                    {
                        itemExists = true;
                        break;
                    }
                }

                if (!itemExists)
                    return false;

            }

            return true;
        }

        /// <summary>
        /// Returns -1 when every value is already listed under the subject and 0 once the values
        /// are added.
        /// </summary>
        internal int AddFinding(string strSubject, params string[] data)
        {
            // Do not accept the finding if it already exists
            if (IsExistingFinding(strSubject, data))
                return -1;

            // Count findings and split when threshold is reached
            int dataCount = data.Length;
            if (_columnHeaders.Count > 0)
            {
                // A column row becomes one finding element, whatever the number of its values.
                dataCount = 1;
            }

            // E.g. threshold 3000 with 2998 findings stored and 3 new values gives 3001, so the
            // current part is saved first. On an empty document CloseReport writes nothing and all
            // values still go into the fresh one.
            if (Report.SelectNodes("//finding").Count + dataCount > _iSplitThreshold)
            {
                CloseReport();
                _iSplitCount++;
                Report = new XmlDocument();
                WriteRptHeadingData(_strApplication, _strSequence, _strProfile);
            }

            // See if subject already exists
            XmlElement subject;
            // Subjects are matched by their localised details text. XPathLiteral keeps quotes in
            // that text from breaking the query.
            XmlNode subNode = Report.SelectSingleNode(string.Format("//subject[details={0}]", XPathLiteral(I18N.L10N(strSubject))));
            if (subNode == null)
            {
                subject = Report.CreateElement("subject");
                XmlElement details = Report.CreateElement("details");
                // The details text is localised, matching the localised subject used in the lookup
                // above.
                Report.DocumentElement.AppendChild(subject).AppendChild(details).InnerText = I18N.L10N(strSubject);
                subNode = subject;

                // The header row is added only when a subject is created, so subjects created
                // before SetColumns have no header.
                if (_columnHeaders.Count > 0)
                {
                    XmlElement headers = Report.CreateElement("header");
                    foreach (KeyValuePair<string, string> col in _columnHeaders)
                    {
                        headers.AppendChild(XmlHelper.Child(Report, "column", col.Value)).Attributes.Append(XmlHelper.Attr(Report, "i18n", col.Key));
                    }
                    subNode.AppendChild(headers);
                }
            }

            XmlNode finding;
            if (_columnHeaders.Count > 0)
            {
                // add finding
                finding = subNode.AppendChild(Report.CreateElement("finding"));
                int index = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    XmlNode newColumn = finding.AppendChild(XmlHelper.Child(Report, "column", XmlHelper.MakeStringXmlCompliant(MakeURL(data[i]))));
                    // Values beyond the number of headers are tagged "-" in place of a column key.
                    if (_columnHeaders.Keys.Count > i)
                        newColumn.Attributes.Append(XmlHelper.Attr(Report, "i18n", _columnHeaders.Keys.ElementAt(i)));
                    else
                        newColumn.Attributes.Append(XmlHelper.Attr(Report, "i18n", "-"));
                    index++;
                }
                // Pads the row with empty cells up to the header count. The post-increment makes
                // index one ahead inside the loop, hence index - 1. E.g. 3 headers and 1 value add
                // empty cells for the second and third keys.
                while (index++ < _columnHeaders.Count)
                {
                    XmlNode newColumn = finding.AppendChild(XmlHelper.Child(Report, "column", ""));
                    newColumn.Attributes.Append(XmlHelper.Attr(Report, "i18n", _columnHeaders.Keys.ElementAt(index - 1)));
                }

            }
            else
            {
                // Without columns, each value becomes its own finding under the subject.
                foreach (string f in data)
                {
                    // add finding
                    subNode.AppendChild(Report.CreateElement("finding")).InnerText = XmlHelper.MakeStringXmlCompliant(MakeURL(f));
                }
            }
            return 0;
        }

        internal void CloseReport()
        {
            // A part with no findings is not saved.
            if (Report.SelectNodes("//finding").Count > 0)
            {
                // Save XML sub report
                int posDot = _strReportFileName.LastIndexOf(".xml");
                string saveFile = _strReportFileName.Substring(0, posDot) +
                    string.Format("-{0}", _iSplitCount) + ".xml";
                // Existing files are never overwritten. The counter is moved to the next free
                // number and kept for later splits.
                while (File.Exists(saveFile))
                {
                    _iSplitCount++;
                    saveFile = _strReportFileName.Substring(0, posDot) +
                    string.Format("-{0}", _iSplitCount) + ".xml";
                }
                Report.Save(saveFile);
                try
                {
                    // An HTML transform failure is logged and not rethrown, so the saved XML part
                    // stays and reporting continues.
                    ReportBuilder.CreateHtmlReport(saveFile, Path.Combine(Path.Combine(ReportBuilder.ConfigDir, "Styles"), _strStylesheet));
                }
                catch (Exception e)
                {
                    Logg.Error("Error transforming sub report " + _strReportFileName);
                    Logg.Exc(e);
                }
            }
        }

        internal void AddContext(string strElementNameI18N, String strValue)
        {
            // The display name is the localised text of the key, or "" if there is none. A
            // "_profile_specific" translation replaces it when one exists.
            string strElementName = I18N.L10NEx(strElementNameI18N, "");
            strElementName = I18N.L10NEx(strElementNameI18N + "_profile_specific", strElementName);
            {
                var newItem = XmlHelper.Child(Report, "item", strValue);
                var i18nAttribute = XmlHelper.Attr(Report, "i18n", strElementNameI18N);
                var nameAttribute = XmlHelper.Attr(Report, "name", strElementName);
                // The raw key goes into the i18n attribute and the resolved text into the name
                // attribute.
                XmlNode item = Report.DocumentElement["context"].AppendChild(newItem);
                item.Attributes.Append(i18nAttribute);
                item.Attributes.Append(nameAttribute);
            }
        }

        /// <summary>
        /// Turns a local path under the pool path into a path under the pool URL. Any other string
        /// comes back as is.
        /// </summary>
        internal string MakeURL(string s)
        {
            if (!_useAppPoolURL) return s;
            // The prefix test ignores case. After a match, the whole result is lowercased except
            // the inserted pool URL.
            if (!s.ToLower().StartsWith(_poolPath.ToLower())) return s;
            // Each branch makes sure exactly one "/" joins the URL and the rest. E.g. path
            // "d:\apache\htdocs\scripting\test_app\" with URL "scripting/test_app" maps
            // "D:\Apache\htdocs\scripting\test_app\Sub\A.htm" to "scripting/test_app/sub/a.htm".
            if (_poolPath.EndsWith("\\") && !_poolURL.EndsWith("/")) return s.ToLower().Replace(_poolPath.ToLower(), _poolURL + "/").Replace("\\", "/");
            // Here the backslash after the path is dropped together with the path, because the URL
            // already ends in "/".
            if (!_poolPath.EndsWith("\\") && _poolURL.EndsWith("/")) return s.ToLower().Replace(_poolPath.ToLower() + "\\", _poolURL).Replace("\\", "/");
            // Replace changes every occurrence of the pool path, and all remaining backslashes
            // become "/".
            return s.ToLower().Replace(_poolPath.ToLower(), _poolURL).Replace("\\", "/");
        }

        // Builds an XPath string literal that is safe for any value, including quotes.
        private static string XPathLiteral(string value)
        {
            // A null value is treated as an empty string.
            if (value == null)
                value = "";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            if (!value.Contains("'"))
                return "'" + value + "'";
            // Text with both kinds of quote is split at each double quote, e.g. a"b'c becomes
            // concat("a",'"',"b'c").
            return "concat(\"" + value.Replace("\"", "\",'\"',\"") + "\")";
        }
        #endregion
    }
}
