/*
 * Provides the XML actions of a workflow host that finds them through MEF exports. Each public
 * action reads its parameters through Extension.GetParamResolved and resolves its input in one of
 * three ways: a file path, a backbone key, or a scan of backbone files. It then queries, compares,
 * extracts, validates, signs, verifies or transforms that XML. Results go to workflow variables or
 * files. Problems become findings, or text that AddToErrorVariable appends to a named variable, or
 * both. The Backbones variants walk the r_backbones_found list, or every file under
 * r_sequence_path when the backbone starts with [regex], and pass each file to the same private
 * worker that the single-file variant uses. Initialize must run first because it builds the
 * Extension helper that every action uses, and the two validation actions share the static
 * _validationErrors list, which their callbacks fill.
 */
namespace ZALVAVIA.Automator
{
    #region The Usings
    using System;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Xsl;
    using System.Security.Cryptography.Xml;
    using System.Security.Cryptography;
    using System.IO;
    using System.Net;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.ComponentModel.Composition;
    using ZALVAVIA.Automator.Globals;
    #endregion

    #region WorkflowExtension_XmlGeneric
    /// <summary>
    /// Although the values are flag bits, CheckXPathValue turns the relation text into one value
    /// with Enum.TryParse, and CompareToCustomValue switches on exact values. A combined text such
    /// as "eq, ne" parses to 5, matches no case, and so fails every value. Text that cannot be
    /// parsed leaves notset, which means a plain regex match.
    /// </summary>
    [Flags]
    enum CustomRelation { notset = 0, eq = 1, eqic = 2, ne = 4, ge = 8, le = 16, gt = 32, lt = 64, match = 128, nomatch = 256, concat = 512 };

    /// <summary>
    /// The MEF container creates and fills this class through the [Import] fields. The Extension
    /// field stays null until Initialize is called, so every exported action depends on Initialize
    /// having run first.
    /// </summary>
    public class WorkflowExtension_XmlGeneric
    {   
        #region Workflow Data
        /// <summary>
        /// The composition container is injected by MEF alongside the other imports.
        /// </summary>
        [Import]
        private System.ComponentModel.Composition.Hosting.CompositionContainer _myCC;

        /// <summary>
        /// Supplies CustomEnums, which CompareToCustomValue searches before it falls back to
        /// external enumeration files. It is also passed to the Extension helper in Initialize.
        /// </summary>
        [Import]
        private IProfileData _profileData;

        /// <summary>
        /// The Concat actions read runtime values straight from here (r_backbones_found,
        /// r_sequence_path, r_app_path), while the other actions read the same names through
        /// Extension.GetVariable.
        /// </summary>
        [Import]
        private IWorkflowRuntimeData _runtimeData;

        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Helper built in Initialize from the profile and runtime data. Every parameter read,
        /// finding, variable write and XML load below goes through it.
        /// </summary>
        ZALVAVIA.Automator.Globals.Extension Extension;
        /// <summary>
        /// Used as both the export category and the LicKey of most actions, so changing it affects
        /// the category grouping and the license key at once.
        /// </summary>
        private const string CATEGORY = "XML";
        private const string SUBJECT = "General";
        /// <summary>
        /// These names appear both in the Parameters lists of the export attributes and as lookup
        /// keys in GetParamResolved. Renaming one changes the advertised parameter and the key that
        /// is read.
        /// </summary>
        const string P_CUSTOM_VALUE = "custom_value";
        const string P_XPATH = "xpath";
        const string P_XPATHS = "xpaths";
        const string P_XML_FILE = "xml_file";
        const string P_CUSTOM_RELATION = "custom_relation";
        const string P_PARSE_DTD = "parse_dtd";
        const string P_SAVE_RESULT_TO = "save_result_to";
        const string P_BACKBONES = "backbones";
        #endregion

        //Read external enumerations only once
        private Dictionary<string, HashSet<string>> _externalEnums = null;

        #region Methods

        #region XmlToolsBackbone

        #region ConcatMultipleXPathValues_Backbones
        /// <summary>
        /// For the given backbones, returns the XPATH node values concatenated together, 
        /// e.g. getting APPSM_Min versions or retrieving SWID info.
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{A656A6F5-FC4C-4B22-A0BA-01035BC297B1}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Concatenate XPath values (Backbones)",
            Parameters = P_BACKBONES + "," + P_XPATHS + "," + "separator_xpath_results" + "," + "separator_for_combined_results" + "," + "report_duplicates" + "," + P_SAVE_RESULT_TO + "," + "hide_findings" + "," + "save_error_to",
            LicKey = CATEGORY)]
        public void ConcatMultipleXPathValues_Backbones(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Chooses which implementation of the activity this call serves. Its ActionParameters
            // are then passed together with modParams to every parameter read below.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            // Every later parameter read uses this dictionary, which belongs to the chosen
            // implementation.
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameter values
            string backbone = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams,false);
            // A semicolon-separated list. The first XPath selects the rows, and each later XPath
            // is evaluated relative to each selected row.
            string xPaths = Extension.GetParamResolved(P_XPATHS, actionParams, modParams, false);
            // Both separators default to empty, so with no separators set the pieces are joined
            // directly, e.g. "a" and "1" give "a1".
            string separatorItems = Extension.GetParamResolved("separator_xpath_results", actionParams, modParams, false, "");
            string separatorCombined = Extension.GetParamResolved("separator_for_combined_results", actionParams, modParams, false, "");
            string saveTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, actionParams, modParams, false, "").Trim();
            // The text is lower-cased before conversion, so "TRUE" and "true" are read the same
            // way.
            bool reportDuplicates = Misc.BoolFromString(Extension.GetParamResolved("report_duplicates", actionParams, modParams, false, "false").ToLower());
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));
            // An empty name makes every AddToErrorVariable call below do nothing.
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            
            //make calculation
            if (!backbone.StartsWith("[regex]"))
            {
                // A null list means no backbone list has been stored for this run. In that case
                // the method reports the problem and processes nothing.
                List<IdentifiedBackbone> backbonesFound = _runtimeData.Get<List<IdentifiedBackbone>>("r_backbones_found", null);
                if (backbonesFound == null)
                {
                    // hide_findings only suppresses the finding; the message still goes to the
                    // error variable on the next line.
                    if(!hideFindings) 
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rule_error_processing"), true, new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
                    AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_no_backbones_found"));
                    return;
                }
                // Counts every list entry, including entries skipped by the filters below, so
                // progress reaches the full list count.
                int ct = 0;
                foreach (IdentifiedBackbone backboneFile in backbonesFound)
                {
                    // Progress is reported before filtering, so an entry that the sequence or Id
                    // test skips still advances the counter.
                    activity.ReportProgress(Path.GetFileName(backboneFile.FileName), ct++, backbonesFound.Count);

                    //Parse only actual XML files, no sequences embedded in text files                
                    if (string.IsNullOrEmpty(backboneFile.Sequence))
                    {
                        // An empty backbone selects every entry. Otherwise the entry's Id must
                        // begin with the backbone text, e.g. backbone "ABC" selects Ids "ABC" and
                        // "ABC_2" but not "XABC".
                        if (backboneFile.Id.StartsWith(backbone)||backbone.Length==0)
                        {
                            // Each matching file gets its own ConcatXPathValues call. When saveTo
                            // is set, each call overwrites the variable, so after the loop it
                            // holds the result of the last matching file.
                            ConcatXPathValues(activity, implementationIndex, backboneFile.FileName, xPaths.Split(new char[]{';'}), separatorItems, separatorCombined, reportDuplicates, saveTo, namespaces, hideFindings, saveErrorTo);
                        }                        
                    }
                }
            }
            else
            {
                // With the [regex] prefix the list of found backbones is not used. The remaining
                // text goes to IO.EnumerateFiles together with r_sequence_path, a "*" pattern and
                // a recursive search, and every file it returns is processed without progress
                // reporting.
                foreach (var file in IO.EnumerateFiles(_runtimeData.Get<string>("r_sequence_path"), "*", SearchOption.AllDirectories, backbone.Replace("[regex]", "")))
                {
                    ConcatXPathValues(activity, implementationIndex, file, xPaths.Split(new char[]{';'}), separatorItems, separatorCombined, reportDuplicates, saveTo, namespaces, hideFindings, saveErrorTo);
                }
            }
        }
        #endregion

        #region ConcatMultipleXPathValues_SingleFile
        /// <summary>
        /// For the given XML, returns the XPATH node values concatenated together, 
        /// e.g. getting SWID info or product config info.
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{45B3C471-348B-453C-BEC6-3E5F1948644B}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Concatenate XPath values (single file)",
            Parameters = P_XML_FILE + "," + P_XPATHS + "," + "separator_xpath_results" + "," + "separator_for_combined_results" + "," + "report_duplicates" + "," + P_SAVE_RESULT_TO + "," + "hide_findings" + "," + "save_error_to" + "," + "namespaces" + "," + "report_missing_file",
            LicKey = CATEGORY)]
        public void ConcatMultipleXPathValues_SingleFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Same flow as the Backbones variant, except that a single file or backbone key is
            // resolved first.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameter values
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false);
            string xPaths = Extension.GetParamResolved(P_XPATHS, actionParams, modParams, false);
            string separatorItems = Extension.GetParamResolved("separator_xpath_results", actionParams, modParams, false, "");
            string separatorCombined = Extension.GetParamResolved("separator_for_combined_results", actionParams, modParams, false, "");
            string saveTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, actionParams, modParams, false, "").Trim();
            bool reportDuplicates = Misc.BoolFromString(Extension.GetParamResolved("report_duplicates", actionParams, modParams, false,"false").ToLower());
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            string reportMissingCheck = Extension.GetParamResolved("report_missing_file", actionParams, modParams, true, "true");
            // Older action definitions have no report_missing_file entry; they keep the reporting
            // behaviour through this default.
            if (string.IsNullOrEmpty(reportMissingCheck)) reportMissingCheck = "true"; //default true for existing analyses
            bool reportMissingFile = Misc.BoolFromString(reportMissingCheck);
            // The unresolved value is kept so that the error text names what the author supplied,
            // not the resolved path.
            string originalFile = xmlFile;
            // Turns a file path or backbone key into a physical path. The last argument controls
            // whether the lookup itself reports a missing file, so hide_findings also silences
            // that report.
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, reportMissingFile && !hideFindings);
            // An empty result means the file could not be resolved. Only the error variable is
            // written here, because any finding has already come from the lookup.
            if (string.IsNullOrEmpty(xmlFile))
            {
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + originalFile);
                return;
            }

            //Make calculation
            ConcatXPathValues(activity, implementationIndex, xmlFile, xPaths.Split(new char[] { ';' }), separatorItems, separatorCombined, reportDuplicates, saveTo, namespaces, hideFindings, saveErrorTo);

        }
        #endregion

        #region ConcatXPathValues
        private void ConcatXPathValues(IWorkflowActivity activity, int implementationIndex, string file, string[] xPaths, string separatorItems, string separatorCombined, bool reportDuplicates, string saveTo, string namespaces, bool hideFindings, string saveErrorTo)
        {
            //Set up structures for query
            XPathNavigator nav = Extension.GetXPathNavigator(file, true, activity, namespaces);
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(file, true, namespaces);
            // Either object being null means the file could not be loaded. The error is recorded
            // and no variable is written.
            if (nsmgr == null || nav == null)
            {
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + file);
                // The path shown in the finding has the r_app_path prefix removed ("?" is used
                // when that variable is unset), so reports show paths relative to the application.
                if(!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { file.Replace(_runtimeData.Get<string>("r_app_path", "?"), "") });
                return;
            }

            //Query
            XPathNodeIterator it = nav.Select(xPaths[0], nsmgr);
            List<string> combinedValues = new List<string>();
            string outValue;
            string combinedResults;
            string result;
            while (it.MoveNext())
            {
                // The node's Value is its full text content, e.g. "<a>x<b>y</b></a>" gives "xy".
                outValue = it.Current.Value;
                for (int i = 1; i < xPaths.Length; i++)
                {
                    // Blank entries are skipped, so a trailing ";" in the xpaths list adds no
                    // extra separator.
                    if (!string.IsNullOrEmpty(xPaths[i].Trim()))
                    {
                        var node = it.Current.SelectSingleNode(xPaths[i], nsmgr);
                        // A relative XPath that matches nothing still adds the separator with an
                        // empty value, so columns stay aligned, e.g. "x" + ":" + "" gives "x:".
                        result = node != null ? node.Value : "";
                        outValue = outValue + separatorItems + result;
                    }
                }
                // The single & evaluates both sides. A repeated row is reported and dropped only
                // when reportDuplicates is true. With it false, the else branch adds the repeat,
                // so duplicates appear more than once in the joined result.
                if (combinedValues.Contains(outValue)&reportDuplicates)
                {
                    if(!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_xmlanalysis_duplicates_found"), false, new string[] { outValue });
                    // suppressDuplicates is true, so the same duplicate message is added to the
                    // error variable only once per distinct text.
                    AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_txt_rpt_xmlanalysis_duplicates_found") + ":" + outValue, true);
                }
                else
                {
                    // Rows keep the order in which the XPath iterator returned them.
                    combinedValues.Add(outValue);
                }

            }
            // The join tests for an empty accumulator rather than for a first item, so leading
            // empty rows add nothing, e.g. rows "", "b", "c" with "," give "b,c".
            combinedResults = "";
            foreach (string combined in combinedValues)
            {
                // Once the accumulator is non-empty, every later row, including an empty one, adds
                // a separator, e.g. rows "a", "", "c" give "a,,c".
                if (!string.IsNullOrEmpty(combinedResults))
                {
                    combinedResults = combinedResults + separatorCombined + combined;
                }
                else
                {
                    combinedResults = combined;
                }
            }
            // When no nodes match, saveTo is still written, with an empty string.
            if (!string.IsNullOrEmpty(saveTo.Trim()))
            {
                Extension.SetVariable<string>(saveTo, combinedResults);
            }
        }
        #endregion

        #region RetrieveDataFromXml_SingleFile
        /// <summary>
        /// For the given single file, retrieves data from the XML,
        /// using XPath with substitution,
        /// e.g. to find license keys.
        /// Different parameters here so we can process other XML info later if required.
        /// Supports relative XPaths.
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{6C80ED55-7F53-43C4-A21D-8216BCF3DA51}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Retrieve data from XML (single file)",
            Parameters = P_XML_FILE + "," + P_XPATH + "," + "regex" + "," + P_PARSE_DTD + "," + "xpath_1" + "," + "xpath_2" + "," + "report_missing_file" + "," + "save_to_file" + "," + "save_to_variable" + ",namespaces,hide_findings,save_error_to,report_progress",
            LicKey = CATEGORY)]
        public void RetrieveDataFromXml_SingleFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Single-file wrapper around RetrieveXmlData. It validates parameters, collects every
            // xpath_* parameter as a placeholder source, checks that the file loads, and converts
            // exceptions into findings and error text.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false, "");
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false, "");
            string regexp = Extension.GetParamResolved("regex", actionParams, modParams, false, "");
            string xPath1 = Extension.GetParamResolved("xpath_1", actionParams, modParams, false, "");
            string xPath2 = Extension.GetParamResolved("xpath_2", actionParams, modParams, false, "");
            // Maps each xpath_* parameter name to its XPath. RetrieveXmlData replaces "{name}" in
            // the output templates with the result.
            Dictionary<string, string> relativeXPathes = new Dictionary<string, string>();

            // save_to_file and save_to_variable are templates, not plain names; RetrieveXmlData
            // fills in {context} and {xpath_*} for each node.
            string saveToFile = Extension.GetParamResolved("save_to_file", actionParams, modParams, false, "");
            string saveToVar = Extension.GetParamResolved("save_to_variable", actionParams, modParams, false, "").Trim();
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false));
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            bool reportProgress = Misc.BoolFromString(Extension.GetParamResolved("report_progress", actionParams, modParams, false, "false"));
            string reportMissingCheck = Extension.GetParamResolved("report_missing_file", actionParams, modParams, true, "true");
            if (string.IsNullOrEmpty(reportMissingCheck)) reportMissingCheck = "true"; //default true for existing analyses
            bool reportMissingFile = Misc.BoolFromString(reportMissingCheck);

            //check parameters
            if (string.IsNullOrEmpty(xmlFile) || string.IsNullOrEmpty(xPath) ||
                (string.IsNullOrEmpty(saveToFile) && string.IsNullOrEmpty(saveToVar))
                )
            {
                // This check requires a file, an XPath and at least one output template. Failure
                // is only logged and recorded in the error variable, without a finding.
                AddToErrorVariable(saveErrorTo, "Method called with invalid parameters: File, XPath, or saveToFile not given.");
                Logg.Error("RetrieveDataFromXml_SingleFile: Method called with invalid parameters: File, XPath, or saveToFile not given.");
                return;
            }

            //do it
            foreach (var attr in actionParams)
            {
                // Every parameter whose name begins with "xpath_" is included, not only xpath_1
                // and xpath_2, e.g. an extra "xpath_7" becomes the placeholder {xpath_7}. Add
                // throws on a repeated key, which cannot occur because the keys come from a
                // dictionary.
                if (attr.Key.StartsWith("xpath_")) relativeXPathes.Add(attr.Key, Extension.GetParamResolved(attr.Key, actionParams, modParams, false, ""));
            }
            string originalFile = xmlFile;
            // Missing-file reporting here depends only on hide_findings.
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, !hideFindings);
            if (string.IsNullOrEmpty(xmlFile))
            {
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + originalFile);
                return;
            }
            // The file is loaded here only to confirm that it parses. RetrieveXmlData requests the
            // navigator and namespace manager again with the same arguments.
            XPathNavigator nav = Extension.GetXPathNavigator(xmlFile, parseDTD, activity, namespaces);
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(xmlFile, parseDTD, namespaces);
            if (nav == null || nsmgr == null)
            {
                // The finding path is shortened by r_app_path read through Extension.GetVariable,
                // with "?" as the fallback.
                if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { xmlFile.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + xmlFile);
                return;
            }
            // Exceptions from XPath compilation, regex patterns or output writing are caught here
            // and turned into a finding and error text instead of reaching the host.
            try
            {
                RetrieveXmlData(activity, implementationIndex, xmlFile, xPath, namespaces, parseDTD, saveToFile, saveToVar, regexp, reportProgress, relativeXPathes);
            }
            catch (System.Exception e)
            {
                Logg.Exc(e);
                if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rule_error_processing"), true, new string[] { e.Message });
                AddToErrorVariable(saveErrorTo, e.Message);
            }
        }
        #endregion

        #region RetrieveDataFromXml_Backbones
        /// <summary>
        /// For the given backbones, retrieves data from the XML,
        /// using XPath with substitution.
        /// with capability to put data to file in which case relative path
        /// to /application folder is taken into account
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{BE3DED41-9809-4964-A30C-03EA074CE421}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Retrieve data from XML  (Backbones)",
            Parameters = P_BACKBONES + "," + P_XPATH + "," + "regex" + "," + P_PARSE_DTD+ "," + "xpath_1" + "," + "xpath_2" + "," + "report_missing_file" + "," + "save_to_file" + "," + "save_to_variable" + ",namespaces,hide_findings,save_error_to",
            LicKey = CATEGORY)]
        public void RetrieveDataFromXml_Backbones(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Backbone variant of RetrieveDataFromXml. It runs RetrieveXmlData on each selected
            // backbone file, or on each regex-selected file, and records per-file failures without
            // stopping the loop.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters

            string backbone = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams, false, "");
            // The same parameters as the single-file action are read, but report_missing_file does
            // not affect this flow.
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false, "");
            string regexp = Extension.GetParamResolved("regex", actionParams, modParams, false, "");
            string xPath1 = Extension.GetParamResolved("xpath_1", actionParams, modParams, false, "");
            string xPath2 = Extension.GetParamResolved("xpath_2", actionParams, modParams, false, "");
            string saveToFile = Extension.GetParamResolved("save_to_file", actionParams, modParams, false, "");
            string saveToVar = Extension.GetParamResolved("save_to_variable", actionParams, modParams, false, "").Trim();
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false));
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            string reportMissingCheck = Extension.GetParamResolved("report_missing_file", actionParams, modParams, true, "true");
            if (string.IsNullOrEmpty(reportMissingCheck)) reportMissingCheck = "true"; //default true for existing analyses
            bool reportMissingFile = Misc.BoolFromString(reportMissingCheck);

            //check parameters
            if (string.IsNullOrEmpty(backbone) || string.IsNullOrEmpty(xPath) || (string.IsNullOrEmpty(saveToFile) && string.IsNullOrEmpty(saveToVar)))
            {
                // Same requirements as the single-file action; the log text is identical to that
                // action's text.
                Logg.Error("RetrieveDataFromXml_SingleFile: Method called with invalid parameters: File, XPath, or saveToFile not given.");
                AddToErrorVariable(saveErrorTo, "Method called with invalid parameters: File, XPath, or saveToFile not given.");
                return;
            }
            // Built once and reused for every file, so all files share the same placeholder
            // XPaths.
            Dictionary<string, string> relativeXPathes = new Dictionary<string, string>();
            foreach (var attr in actionParams)
            {
                if (attr.Key.StartsWith("xpath_")) relativeXPathes.Add(attr.Key, Extension.GetParamResolved(attr.Key, actionParams, modParams, false, ""));
            }
            //do it
            if (!backbone.StartsWith("[regex]"))
            {
                // Unlike the Concat actions, the list is read through Extension.GetVariable.
                List<IdentifiedBackbone> backbonesFound = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);
                if (backbonesFound == null)
                {
                    if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rule_error_processing"), true, new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
                    AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_no_backbones_found"));
                    return;
                }
                // The counter advances only for entries that pass both filters, while the total
                // stays the full list count. The bar can therefore end below 100%.
                int ct = 0;
                foreach (IdentifiedBackbone backboneFile in backbonesFound)
                {
                    //Parse only actual XML files, no sequences embedded in text files                
                    if (string.IsNullOrEmpty(backboneFile.Sequence))
                    {
                        // Same prefix rule as in ConcatMultipleXPathValues_Backbones: an empty
                        // backbone selects every entry.
                        if (backboneFile.Id.StartsWith(backbone)||backbone.Length==0)
                        {
                            activity.ReportProgress(Path.GetFileName(backboneFile.FileName), ct++, backbonesFound.Count);
                            // Each file has its own try, so one bad file adds "file:message" to
                            // the error variable and the loop continues with the next file.
                            try
                            {
                                // reportProgress is false because progress is already reported per
                                // file.
                                RetrieveXmlData(activity, implementationIndex, backboneFile.FileName, xPath, namespaces, parseDTD, saveToFile, saveToVar, regexp, false, relativeXPathes);
                            }
                            catch (System.Exception e)
                            {
                                AddToErrorVariable(saveErrorTo, backboneFile.FileName + ":" + e.Message);
                            }
                        }
                        
                    }
                }
            }
            else
            {

                // The [regex] form works as in the Concat action: the text after the prefix goes
                // to IO.EnumerateFiles over r_sequence_path, searching recursively.
                foreach (var file in IO.EnumerateFiles(Extension.GetVariable<string>("r_sequence_path"), "*", SearchOption.AllDirectories, backbone.Replace("[regex]", "")))
                {
                    try
                    {
                        RetrieveXmlData(activity, implementationIndex, file, xPath, namespaces, parseDTD, saveToFile, saveToVar, regexp, false, relativeXPathes);
                    }
                    catch (System.Exception e)
                    {
                        // The failing file's full path prefixes the message, e.g.
                        // "C:\seq\a.xml:Expression must evaluate to a node-set.".
                        AddToErrorVariable(saveErrorTo, file + ":" + e.Message);
                    }
                }
            }
        }
        #endregion

        
        #region RetrieveXmlData
        /// <summary>
        /// For each node that xPath selects, the node's text is taken and, if a regex is given,
        /// narrowed to its first match. That text and each {xpath_*} result fill the file and
        /// variable templates, and OutFile/OutVar are called once per node, so three selected nodes
        /// give three outputs. The navigator is not null-checked here; the single-file caller
        /// checks it first, and any exception reaches the caller's catch.
        /// </summary>
        private void RetrieveXmlData(IWorkflowActivity activity, int implementationIndex, string file, string xPath, string namespaces, bool parseDTD, string saveToFile, string saveToVar, string regex,bool reportProgress,Dictionary<string,string> relativeXPathes)
        {
            //Create structures for query
            XPathNavigator navigator = Extension.GetXPathNavigator(file, parseDTD, activity, namespaces);
            // Prefixes used in xPath and in the relative XPaths must be declared in this manager.
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(file, parseDTD, namespaces);

            //Create the query
            XPathNodeIterator xPathNodeIterator = navigator.Select(xPath, nsmgr);
            // Used only for progress positions.
            int itCount = 0;

            //Iterate through the results and yield them to the action.
            while (xPathNodeIterator.MoveNext())
            {
                // ToString on the navigator gives the node's string value, the same as Value.
                string value = xPathNodeIterator.Current.ToString();
                // Only the single-file action turns this on; the Backbones action always passes
                // false.
                if (reportProgress)
                {
                    // The node text is shown as the progress label, and the iterator's Count is
                    // the total.
                    activity.ReportProgress(value, itCount++, xPathNodeIterator.Count);
                }
                //Use regex if any
                if (!string.IsNullOrEmpty(regex))
                {
                    // Only the first match is kept, and no match gives "". Example: "id=AB12;x"
                    // with regex "[A-Z]{2}\d+" gives "AB12".
                    value = Regex.Match(value, regex).Value;
                }
                //substitute context variable {context}
                string saveToFileSubst = saveToFile;
                // The copies are taken per node, so each node's substitution starts again from the
                // unfilled template.
                string saveToVarSubst = saveToVar;

                // Example: template "out_{context}.txt" with node text "AB12" becomes
                // "out_AB12.txt".
                if (!string.IsNullOrEmpty(saveToFile))
                {
                    // Replace already changes every occurrence; the while re-checks until no
                    // "{context}" is left in the text.
                    string temp = saveToFileSubst;
                    while (temp.Contains("{context}"))
                    {
                        temp = temp.Replace("{context}", value);
                    }
                    saveToFileSubst = temp;
                }

                // The same substitution is applied to the variable template.
                if (!string.IsNullOrEmpty(saveToVar))
                {
                    string temp = saveToVarSubst;
                    while (temp.Contains("{context}"))
                    {
                        temp = temp.Replace("{context}", value);
                    }
                    saveToVarSubst = temp;
                }
                //substitute wildcards in sring xpath_1, xpath_2 from file
                foreach (var tempPath in relativeXPathes)
                {
                    // Stays empty when the XPath is blank or its result type is not handled below,
                    // so the placeholder is then replaced with "".
                    string relXpathResult="";
                    if (!string.IsNullOrEmpty(tempPath.Value))
                    {
                        // local-name() and name() are answered directly from the current node
                        // instead of being evaluated as XPath.
                        if (tempPath.Value.Equals("local-name()"))
                        {
                            // Local name without a prefix, e.g. "item" for "x:item".
                            relXpathResult = xPathNodeIterator.Current.LocalName;
                        }
                        else if (tempPath.Value.Equals("name()"))
                        {
                            // Qualified name including any prefix, e.g. "x:item".
                            relXpathResult = xPathNodeIterator.Current.Name;
                        }

                        else
                        {
                            // The expression is compiled only to learn its result type. Evaluation
                            // below runs again from the current node with the namespace manager.
                            XPathExpression compiledXPath = navigator.Compile(tempPath.Value);
                            // Evaluating on a separate navigator keeps the iterator's position
                            // unchanged.
                            XPathNavigator currentNavigator = xPathNodeIterator.Current.CreateNavigator();
                            // Each result type is converted to text in its own way before it fills
                            // the placeholder.
                            switch (compiledXPath.ReturnType)
	                        {

                                // Boolean results become bool.ToString text, i.e. "True" or
                                // "False".
                                case XPathResultType.Boolean:
                                    // Evaluated relative to the current node, e.g. "@enabled='1'"
                                    // is checked on each selected node.
                                    relXpathResult = ((bool)currentNavigator.Evaluate(compiledXPath.Expression, nsmgr)).ToString();
                                    break;
                                // For node-sets only the first node is used, and its Value is
                                // taken.
                                case XPathResultType.NodeSet:
                                    // SelectSingleNode uses the raw XPath text relative to the
                                    // current node.
                                    XPathNavigator selectedNode = xPathNodeIterator.Current.SelectSingleNode(tempPath.Value, nsmgr);
                                    if (selectedNode != null)
                                        relXpathResult = selectedNode.Value;
                                    else relXpathResult = "";
                                    break;
                                // Numbers go through double.ToString with the current culture,
                                // e.g. count(child) of 3 gives "3" and 1.5 may give "1,5" under
                                // some cultures.
                                case XPathResultType.Number:
                                    // The cast matches Evaluate's double result for number-typed
                                    // expressions.
                                    relXpathResult = ((double)currentNavigator.Evaluate(compiledXPath.Expression, nsmgr)).ToString();
                                    break;
                                // String results, such as concat(...) or string(@x), are used as
                                // returned.
                                case XPathResultType.String:
                                    relXpathResult = (string)currentNavigator.Evaluate(compiledXPath.Expression, nsmgr);
                                    break;
                                // Any other result type leaves relXpathResult empty.
                                default:
                                    break;
                            }
                        }
                    }
                    // The placeholder name is the parameter key in braces, e.g. key "xpath_1"
                    // fills "{xpath_1}".
                    if (!string.IsNullOrEmpty(saveToFile))
                    {
                        string temp = saveToFileSubst;
                        // As with {context}, the loop runs until no placeholder text is left.
                        while (temp.Contains("{"+tempPath.Key +"}"))
                        {
                            temp = temp.Replace("{"+tempPath.Key +"}", relXpathResult);
                        }
                        saveToFileSubst = temp;
                    }
                    if (!string.IsNullOrEmpty(saveToVar))
                    {
                        string temp = saveToVarSubst;
                        while (temp.Contains("{" + tempPath.Key + "}"))
                        {
                            temp = temp.Replace("{" + tempPath.Key + "}", relXpathResult);
                        }
                        saveToVarSubst = temp;
                    }
                }
                // Called once per node with that node's filled template; what OutFile does with
                // each call is up to the Extension helper.
                if (!string.IsNullOrEmpty(saveToFile))
                    Extension.OutFile(saveToFileSubst);

                // Called once per node, in the order the iterator returns the nodes.
                if (!string.IsNullOrEmpty(saveToVar))
                    Extension.OutVar(saveToVarSubst);

            }
        }
        #endregion


        #region CheckValueUniqueness
        /// <summary>
        /// Checks generic XML file for value uniqueness
        /// (i.e. no value appears twice).
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{4C1E5998-BB97-42E0-865D-D043B5965223}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Check value uniqueness",
            Parameters = P_XML_FILE + "," + P_XPATH + "," + P_PARSE_DTD
           
            + "," + "report_missing_file" + ","
            + "findings_helper,hide_findings,save_error_to" + ",namespaces",
            LicKey = CATEGORY)]
        public void CheckValueUniqueness(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Reports each node value selected by the XPath that has already been seen. Comparison
            // is by exact string value, and all output goes to findings and the error variable.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false);
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false, "");
            // The navigator and namespace manager are loaded with this DTD setting.
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false));
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            string findingsHelp = Extension.GetParamResolved("findings_helper", actionParams, modParams, false, "").Trim();
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            //backwared compatibility: by default true, it was not existing at first
            string reportMissingCheck = Extension.GetParamResolved("report_missing_file", actionParams, modParams, true, "true");
            if (string.IsNullOrEmpty(reportMissingCheck)) reportMissingCheck = "true"; //default true for existing analyses
            bool reportMissingFile = Misc.BoolFromString(reportMissingCheck);

            string originalFile = xmlFile;
            // Missing-file reporting through the lookup requires both report_missing_file and
            // hide_findings to allow it.
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, reportMissingFile&&!hideFindings);
            if (string.IsNullOrEmpty(xmlFile))
            {
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + originalFile);
                return;
            }

            // The navigator and namespace manager come from the resolved path.
            XPathNavigator navigator = Extension.GetXPathNavigator(xmlFile, parseDTD, activity, namespaces);
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(xmlFile, parseDTD, namespaces);
            // A load failure produces a finding (unless hidden) and error text, then the method
            // returns.
            if (navigator == null || nsmgr == null)
            {
                if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { xmlFile.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + xmlFile);
                return;
            }

            // List.Contains is a linear scan, so cost grows with the square of the number of
            // selected nodes.
            List<string> valuesFound = new List<string>();
            // Selected in document order.
            XPathNodeIterator nodesFound = navigator.Select(xPath, nsmgr);
            while (nodesFound.MoveNext())
            {
                // The node's text content is the uniqueness key, e.g. "<id> 1</id>" and
                // "<id>1</id>" count as different.
                string nodeValue = nodesFound.Current.ToString();
                // Every repeat after the first occurrence is reported, e.g. values a, b, a, a give
                // two duplicate reports for "a".
                if (valuesFound.Contains(nodeValue))
                {
                    // The finding has an empty title. Its text comes from GetFindingsHelpInfo,
                    // which combines findings_helper, the current node and the default message.
                    if(!hideFindings) Extension.Finding(activity, implementationIndex, "", false, new string[] { Extension.GetFindingsHelpInfo(nodesFound.Current, nsmgr, findingsHelp, "Duplicate(s) found for:" + nodeValue) });
                    // The error variable gets the same text, built a second time, without
                    // duplicate suppression.
                    AddToErrorVariable(saveErrorTo, Extension.GetFindingsHelpInfo(nodesFound.Current, nsmgr, findingsHelp, "Duplicate(s) found for:" + nodeValue));
                }
                else
                    valuesFound.Add(nodeValue);
            }
        }
        #endregion

        #region GetInnerOuterXml
        /// <summary>
        /// Extracts part of XML based on XPath
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{9BFD04A2-C8F8-4FE6-8A53-441C8E7D78FE}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Get InnerXml/OuterXml",
            Parameters = P_XML_FILE + "," + P_XPATH + "," + P_PARSE_DTD  + "," + "report_missing_file" + ","
                    + "save_result_to_variable" + ","
                    + "save_result_to_file" + ",namespaces,"
                    + "add_root_element" + ","
                    + "get_innerxml" + ",save_error_to" + ",hide_findings",
            LicKey = CATEGORY)]
        public void GetInnerOuterXml(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Concatenates the InnerXml or OuterXml of every node that the XPath selects, then
            // writes the result raw or wrapped in a <root> element to a file and/or a variable.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false, "");
            // Used with document.SelectNodes, so the XPath must return a node-set.
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false, "");

            // Both output targets are optional; with neither set, the nodes are read and nothing
            // is written.
            string saveToVar = Extension.GetParamResolved("save_result_to_variable", actionParams, modParams, false, "").Trim();
            string saveToFile = Extension.GetParamResolved("save_result_to_file", actionParams, modParams, false, "").Trim();
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");

            // Unlike some other actions, parse_dtd defaults to "false" here.
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false, "false"));

            // Defaults to wrapping the output in <root>.
            bool addRootElement = Misc.BoolFromString(Extension.GetParamResolved("add_root_element", actionParams, modParams, false, "true"));

            // Defaults to InnerXml, i.e. the node's content without its own tags.
            bool getInnerXml = Misc.BoolFromString(Extension.GetParamResolved("get_innerxml", actionParams, modParams, false, "true"));

            //backwared compatibility: by default true, it was not existing at first
            string reportMissingCheck = Extension.GetParamResolved("report_missing_file", actionParams, modParams, false, "true");
            if (string.IsNullOrEmpty(reportMissingCheck)) reportMissingCheck = "true"; //default true for existing analyses
            bool reportMissingFile = Misc.BoolFromString(reportMissingCheck);
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));

            string originalFile = xmlFile;
            // The lookup reports a missing file only when both flags allow it.
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, reportMissingFile&&!hideFindings);
            if (string.IsNullOrEmpty(xmlFile))
            {
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + originalFile);
                return;
            }

            // An XmlDocument is loaded here, not a navigator, because XmlNode exposes
            // InnerXml/OuterXml.
            XmlDocument document = Extension.GetXmlDocument(xmlFile, parseDTD, activity, namespaces);
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(xmlFile, parseDTD, namespaces);
            // This failure message is plain English text, not a localized key.
            if (document == null || nsmgr == null)
            {
                Logg.Error("Could not load file: " + xmlFile);
                // The finding appears only when report_missing_file is true and findings are not
                // hidden.
                if (reportMissingFile&&!hideFindings) Extension.Finding(activity, implementationIndex, "Could not load file", false, new string[] { xmlFile });
                AddToErrorVariable(saveErrorTo, "Could not load file:" + xmlFile);
                return;
            }
            // The parts are joined without any separator, e.g. two <a/> nodes in OuterXml mode
            // give "<a/><a/>", and no matches give "".
            string node_inner = "";
            // SelectNodes returns an empty list when nothing matches, so the loop below does not
            // run.
            XmlNodeList nodes = document.SelectNodes(xPath, nsmgr);

            // Nodes are taken in document order.
            foreach (XmlNode nde in nodes)
            {
                if (getInnerXml) node_inner += nde.InnerXml;
                else node_inner += nde.OuterXml;
            }

            // make the target string XML representation.
            XmlDocument tempD = new XmlDocument();
            // XmlHelper.Child creates the element named "root" in tempD, which becomes its
            // document element.
            tempD.AppendChild(XmlHelper.Child(tempD, "root"));
            // Setting InnerXml parses the collected text. This happens even when add_root_element
            // is false, so text that does not parse as element content throws here before any
            // output is written. The method has no catch, so the exception goes to the caller.
            tempD.DocumentElement.InnerXml = node_inner;

            //output results
            if (!string.IsNullOrEmpty(saveToFile))
            {
                // The wrapped form is saved through XmlDocument.Save, which overwrites the file.
                if (addRootElement)
                {
                    // Example: nodes "<a/><b/>" are saved as a document whose root is
                    // <root><a/><b/></root>.
                    tempD.Save(saveToFile);
                }
                else
                {
                    // The raw fragment text is written as it is, with StreamWriter's default UTF-8
                    // without a byte order mark, overwriting any existing file.
                    StreamWriter tempWriter = new StreamWriter(saveToFile);
                    tempWriter.Write(node_inner);
                    tempWriter.Flush();
                    tempWriter.Close();
                }
            }

            // The variable gets the same choice of form as the file.
            if (!string.IsNullOrEmpty(saveToVar))
            {
                if (addRootElement)
                {
                    // Example: "<root><a/><b/></root>".
                    Extension.SetVariable<string>(saveToVar, tempD.OuterXml);
                }
                else
                {
                    // Example: "<a/><b/>", possibly several top-level elements, so not necessarily
                    // a well-formed document.
                    Extension.SetVariable<string>(saveToVar, node_inner);
                }
            }
        }
        #endregion

        #region GetInnerOuterXmlFromNode
        /// <summary>
        /// For author loop action.
        /// Extracts part of XML for the current loop entry.
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{0384EF1C-21F9-4A75-9650-D3F91E69DE5B}",
            Category = "XML",
            Subject = "Loop context",
            Check = "Loop context: Get InnerXml/OuterXml from XmlNode",
            Parameters = "save_result_to_variable" + ","
                    + "save_result_to_file" + ","
                    + "add_root_element" + ","
                    + "get_innerxml" + ",loop_var_name,save_error_to,report_error",
            LicKey = "XML")]
        public void GetInnerOuterXmlFromNode(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Works like GetInnerOuterXml, but the source is the XmlNode that a loop action stored
            // in modParams under the loop variable name, so no file is loaded.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string saveToVar = Extension.GetParamResolved("save_result_to_variable", actionParams, modParams, false, "").Trim();
            // Both output targets trim whitespace; an all-blank name means no output of that kind.
            string saveToFile = Extension.GetParamResolved("save_result_to_file", actionParams, modParams, false, "").Trim();
            bool addRootElement = Misc.BoolFromString(Extension.GetParamResolved("add_root_element", actionParams, modParams, false, "true"));
            bool getInnerXml = Misc.BoolFromString(Extension.GetParamResolved("get_innerxml", actionParams, modParams, false, "true"));
            // GetParam is used rather than GetParamResolved because the value is a key into
            // modParams, not text to resolve. The default is "loop_variable".
            string loopVariable = Extension.GetParam("loop_var_name", actionParams, modParams, "loop_variable").Trim();
            // A blank name also falls back to "loop_variable".
            if (string.IsNullOrEmpty(loopVariable)) loopVariable = "loop_variable";
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            bool reportErrorVal = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            //do
            try
            {
                // Throws KeyNotFoundException when the loop variable is absent and
                // InvalidCastException when its value is not an XmlNode. Both are caught below.
                XmlNode nodeCurrent = (XmlNode)modParams[loopVariable].Value;
                string resultNode = "";
                // InnerXml is the node's content; OuterXml includes the node's own tags.
                if (getInnerXml)
                {
                    resultNode = nodeCurrent.InnerXml;
                }
                else
                {
                    resultNode = nodeCurrent.OuterXml;
                }

                // make the target string XML representation.
                XmlDocument tempD = new XmlDocument();
                // Wrapping works as in GetInnerOuterXml; the InnerXml assignment also throws for
                // text that does not parse, and that is caught below.
                tempD.AppendChild(XmlHelper.Child(tempD, "root"));
                // The parse happens even when no wrapping is wanted.
                tempD.DocumentElement.InnerXml = resultNode;

                //output results
                if (!string.IsNullOrEmpty(saveToFile))
                {
                    // The wrapped document is saved, overwriting the target file.
                    if (addRootElement)
                    {
                        tempD.Save(saveToFile);
                    }
                    else
                    {
                        // The raw text is written as UTF-8 without a byte order mark.
                        StreamWriter tempWriter = new StreamWriter(saveToFile);
                        tempWriter.Write(resultNode);
                        tempWriter.Flush();
                        tempWriter.Close();
                    }
                }


                // As in GetInnerOuterXml, the variable holds either the wrapped document's
                // OuterXml or the raw text.
                if (!string.IsNullOrEmpty(saveToVar))
                {
                    if (addRootElement)
                    {
                        Extension.SetVariable<string>(saveToVar, tempD.OuterXml);
                    }
                    else
                    {
                        Extension.SetVariable<string>(saveToVar, resultNode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are always logged and recorded in the error variable; the finding appears
                // only when report_error is true.
                Logg.Exc(ex);
                AddToErrorVariable(saveErrorTo, ex.Message);
                if (reportErrorVal) Extension.Finding(activity, implementationIndex, "Error getting outer XML from node", false, new string[] { ex.Message });
            }
        }
        #endregion

        #region GetElementNameFromNode
        /// <summary>
        /// For author loop action.
        /// Takes the element name from the current loop element
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{3CA88E6D-75DA-4154-B68D-F01A759F76F7}",
            Category = CATEGORY,
            Subject = "Loop context",
            Check = "Loop context: Get Element Name from XmlNode",
            Parameters = 
                    "save_result_to_variable" + ","
                    + "with_namespace_prefix"  + ",loop_var_name,save_error_to,report_error",
            LicKey = CATEGORY)]
        public void GetElementNameFromNode(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Stores the name of the loop's current node in a variable, with or without its
            // namespace prefix.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string saveToVar = Extension.GetParamResolved("save_result_to_variable", actionParams, modParams, false, "").Trim();
            // Defaults to the local name without a prefix.
            bool withPrefix = Misc.BoolFromString(Extension.GetParamResolved("with_namespace_prefix", actionParams, modParams, false, "false"));
            // Same lookup rules as the other loop-context actions: unresolved text, default
            // "loop_variable".
            string loopVariable = Extension.GetParam("loop_var_name", actionParams, modParams, "loop_variable").Trim();
            if (string.IsNullOrEmpty(loopVariable)) loopVariable = "loop_variable";
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            bool reportErrorVal = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            //do
            try
            {
                // Failures to find or cast the loop value are caught below.
                XmlNode nodeCurrent = (XmlNode)modParams[loopVariable].Value;
                //output results
                if (!string.IsNullOrEmpty(saveToVar))
                {
                    // Nothing is written when no target variable is named.
                    if (withPrefix)
                    {
                        // Qualified name, e.g. "x:item".
                        Extension.SetVariable<string>(saveToVar, nodeCurrent.Name);
                    }
                    else
                    {
                        // Local name only, e.g. "item" for "x:item".
                        Extension.SetVariable<string>(saveToVar, nodeCurrent.LocalName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logg.Exc(ex);
                AddToErrorVariable(saveErrorTo, ex.Message);
                if (reportErrorVal) Extension.Finding(activity, implementationIndex, "Error getting element name from node", false, new string[] { ex.Message });
            }
        }
        #endregion

        #region GetAttributeValueFromNode
        /// <summary>
        /// For author loop action.
        /// Takes the element name attribute value from the current loop element
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{F62F9992-9126-4B6B-BADA-2E3DFFC56E8A}",
            Category = CATEGORY,
            Subject = "Loop context",
            Check = "Loop context: Get Attribute value from XmlNode",
            Parameters = "attribute_name" + ","
                    + "save_result_to_variable"  + ",loop_var_name,save_error_to,report_error",
            LicKey = CATEGORY)]
        public void GetAttributeValueFromNode(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Stores the value of one named attribute of the loop's current node, or "" when that
            // attribute is absent.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string attribute = Extension.GetParamResolved("attribute_name", actionParams, modParams, false, "").Trim();
            // The output variable name is trimmed; an empty name means nothing is written.
            string saveToVar = Extension.GetParamResolved("save_result_to_variable", actionParams, modParams, false, "").Trim();
            // Same lookup rules as the other loop-context actions.
            string loopVariable = Extension.GetParam("loop_var_name", actionParams, modParams, "loop_variable").Trim();
            if (string.IsNullOrEmpty(loopVariable)) loopVariable = "loop_variable";
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            bool reportErrorVal = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            //do
            try
            {
                // A missing key or a non-XmlNode value goes to the catch below.
                XmlNode nodeCurrent = (XmlNode)modParams[loopVariable].Value;
                //output results
                if (!string.IsNullOrEmpty(saveToVar))
                {
                    // The indexer looks up the attribute by qualified name, so a prefixed
                    // attribute needs its prefix, e.g. "xml:lang". For nodes that are not elements
                    // Attributes is null, and the resulting exception is caught below.
                    if (nodeCurrent.Attributes[attribute] != null)
                    {
                        // The attribute's value is stored as is.
                        Extension.SetVariable<string>(saveToVar, nodeCurrent.Attributes[attribute].Value);
                    }
                    else
                    {
                        // An absent attribute stores an empty string rather than leaving the
                        // variable unchanged.
                        Extension.SetVariable<string>(saveToVar, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Same error handling as the other loop-context actions.
                Logg.Exc(ex);
                AddToErrorVariable(saveErrorTo, ex.Message);
                if (reportErrorVal) Extension.Finding(activity, implementationIndex, "Error getting attribute value", false, new string[] { ex.Message });
            }
        }
        #endregion

        #region GetXPathInnerTextFromNode
        /// <summary>
        /// For author loop action
        /// Extracts text node based on XPath
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{BEC16ED6-CA89-4C50-B050-3F8C787E3B18}",
            Category = CATEGORY,
            Subject = "Loop context",
            Check = "Loop context: Get XPath value (InnerText) from XmlNode",
            Parameters = P_XML_FILE + "," + P_XPATH + "," +P_PARSE_DTD+","
                    + "save_node_name_to_variable" + ",save_node_localname_to_variable,"
                    + "save_result_to_variable" + "," + "namespaces" + ",loop_var_name,save_error_to,report_error",
            LicKey = CATEGORY)]
        public void GetXPathInnerTextFromNode(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Evaluates an XPath relative to the loop's current node and stores the selected
            // node's InnerText, and optionally its name and local name. Namespace prefixes come
            // from xml_file, not from the loop node's own document.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false, "");
            // Evaluated with SelectSingleNode, so only the first match is used.
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false, "");

            // Everything below is written only when this name is given.
            string saveToVar = Extension.GetParamResolved("save_result_to_variable", actionParams, modParams, false, "").Trim();
            // These two outputs are written only when the main result is found.
            string saveNameToVar = Extension.GetParamResolved("save_node_name_to_variable", actionParams, modParams, false, "").Trim();
            string saveLocalNameToVar = Extension.GetParamResolved("save_node_localname_to_variable", actionParams, modParams, false, "").Trim();
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false, "false"));

            string loopVariable = Extension.GetParam("loop_var_name", actionParams, modParams, "loop_variable").Trim();
            if (string.IsNullOrEmpty(loopVariable)) loopVariable = "loop_variable";
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            bool reportErrorVal = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            //do
            try
            {
                // Lookup and cast failures go to the outer catch.
                XmlNode nodeCurrent = (XmlNode)modParams[loopVariable].Value;
                // The returned document is not kept. The call runs with the same file and settings
                // just before the namespace manager is requested for them.
                Extension.GetXmlDocument(xmlFile, parseDTD, activity, namespaces);
                // The prefixes available to the XPath are those from this file and the namespaces
                // parameter.
                XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(xmlFile, parseDTD, namespaces);
                //result output
                if (!string.IsNullOrEmpty(saveToVar))
                {
                    // The inner try keeps XPath and missing-node errors separate from
                    // loop-variable errors, so they clear the result variable instead of raising a
                    // finding.
                    try
                    {
                        // Relative to the loop node, e.g. "./name" reads its <name> child.
                        XmlNode resultNode = nodeCurrent.SelectSingleNode(xPath, nsmgr);
                        // When nothing matches, resultNode is null; the exception lands in the
                        // inner catch, which stores "".
                        Extension.SetVariable<string>(saveToVar, resultNode.InnerText);

                        // Qualified name of the matched node, e.g. "x:name".
                        if (!string.IsNullOrEmpty(saveNameToVar))
                            Extension.SetVariable<string>(saveNameToVar, resultNode.Name);

                        if (!string.IsNullOrEmpty(saveLocalNameToVar))
                            Extension.SetVariable<string>(saveLocalNameToVar, resultNode.LocalName);
                    }
                    catch (Exception exp)
                    {
                        //in case of malformed name with dots XPath error
                        Logg.Error("Error evaluating XPath: " + xPath);
                        // No finding is raised for XPath errors; they are only logged and
                        // recorded, and the result variable is set to "".
                        Logg.Exc(exp);
                        AddToErrorVariable(saveErrorTo, exp.Message);
                        Extension.SetVariable<string>(saveToVar, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Outer failures are logged and recorded; a finding is raised only when
                // report_error is true.
                Logg.Exc(ex);
                AddToErrorVariable(saveErrorTo, ex.Message);
                if (reportErrorVal) Extension.Finding(activity, implementationIndex, "Error getting inner text from XML", false, new string[] { ex.Message });
            }
        }
        #endregion

        #region VerifyXmlSignature
        /// <summary>
        /// Verifies the Signature of Xml file with given public key (set of params)
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{69245DE5-12D2-49A4-A50C-21A17B108919}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Verify Xml Signature",
            Parameters = P_XML_FILE + ","
                + "public_key" + ","
                + "public_key_file" + ","
                + "," + "save_success_to" + ","
                + "save_error_to" + "," + "report_error,preserve_whitespace",
            LicKey = CATEGORY)]
        public void VerifyXmlSignature(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Checks the XML signature in a file against an RSA public key given as XML text or as
            // a key file, and stores the boolean result. Missing files and key or verification
            // errors go through Extension.HandleError.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false, "");
            // Expected to be RSA key XML as read by RSA FromXmlString. A key file, if present,
            // replaces it.
            string pubKeyXml = Extension.GetParamResolved("public_key", actionParams, modParams, false, "");
            // A key file takes precedence over inline key text only when the file exists;
            // otherwise the inline text is used.
            string pubKeyXmlFile = Extension.GetParamResolved("public_key_file", actionParams, modParams, false, "");
            string saveErrorVar = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            string saveSuccessVar = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "");
            // Passed to HandleError, which decides whether errors become findings.
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            // Passed to the verification so the document is read with or without whitespace in the
            // same way as when it was signed.
            bool preserveWhiteSpace = Misc.BoolFromString(Extension.GetParamResolved("preserve_whitespace", actionParams, modParams, false, "false"));
            //do
            if (!string.IsNullOrEmpty(saveErrorVar))
            {
                // The error variable is cleared first so it reflects only this run. The success
                // variable is left alone until verification sets it.
                Extension.SetVariable<string>(saveErrorVar, "");
            }

            // The outer try catches failures in the verification itself.
            try
            {
                // Tested before the key is parsed, so a missing file is reported even when the key
                // is also bad.
                if (!File.Exists(xmlFile))
                {
                    // HandleError receives both output variable names and the report flag and
                    // returns nothing; the method then stops.
                    Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "File not found");
                    return;
                }

                //first see if the "key" is a file
                try
                {
                    // The provider is used only to confirm that the key text parses. Verification
                    // below receives the key XML text, not this object.
                    RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
                    // A blank or missing key file path leaves pubKeyXml as given.
                    if (!string.IsNullOrEmpty(pubKeyXmlFile) && File.Exists(pubKeyXmlFile))
                    {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, the key file's DTD or external entities are not
                        // fetched while it loads.
                        doc.XmlResolver = null;
                        doc.Load(pubKeyXmlFile);
                        // The whole document's markup becomes the key text, e.g.
                        // "<RSAKeyValue><Modulus>…</Modulus><Exponent>…</Exponent></RSAKeyValue>".
                        pubKeyXml = doc.InnerXml;
                    }
                    // Throws for empty or malformed key XML, which the catch below reports as "RSA
                    // key error".
                    RSAalg.FromXmlString(pubKeyXml);
                }
                catch (Exception ex)
                {
                    // The message is short because HandleError also receives the exception.
                    Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "RSA key error", ex);
                    return;
                }
                // The result of XmlHelper.VerifyXmlFile is stored unchanged. A false result is not
                // passed to HandleError, only stored in the success variable.
                bool signSuccess = XmlHelper.VerifyXmlFile(xmlFile, pubKeyXml, preserveWhiteSpace, true);
                //output result
                if (!string.IsNullOrEmpty(saveSuccessVar))
                {
                    // Stored as a bool, whereas TransformXML stores the string "true".
                    Extension.SetVariable<bool>(saveSuccessVar, signSuccess);
                }
            }
            catch (Exception ex)
            {
                // Any failure during verification, such as an unreadable XML file, is handed to
                // HandleError with the exception.
                Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "Error verifying Xml signature", ex);
                return;
            }
        }
        #endregion

        #region SignXmlFile
        /// <summary>
        /// Signs an Xml file and saves the signature in a second file.
        /// </summary>
        /// <param name="FileName">Source Xml file</param>
        /// <param name="SignedFileName">Signed Xml output file</param>
        /// <param name="Key">Key pair</param>
        public static void SignXmlFile(string FileName, string SignedFileName, bool preserveWhiteSpace, RSA Key)
        {
            // Loads FileName, removes any existing Signature children of the root element, adds an
            // enveloped XML-DSig signature over the whole document using Key, and writes the
            // result to SignedFileName as UTF-8 without a byte order mark.
            XmlDocument doc = new XmlDocument();
            // Load an XML file into the XmlDocument object.
            doc.PreserveWhitespace = preserveWhiteSpace;
            // A failed load only prints to the console. The document then has no root element, so
            // the signature removal below throws, and the caller's catch reports it.
            try
            {
                // XmlTextReader is used so that the resolver can be switched off before loading.
                using (XmlTextReader xtr = new XmlTextReader(FileName))
                {
                    // With no resolver, external DTDs and entities in the source are not fetched.
                    xtr.XmlResolver = null;
                    doc.Load(xtr);
                    xtr.Close();
                }
            }
            catch (Exception e)
            {
                // Console output is the only trace of a load failure inside this method.
                Console.WriteLine(e.Message);
            }

            //remove any prior existing signature as it might be the update case

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // The prefix is arbitrary; it binds the standard XML Digital Signature namespace so
            // that Signature elements can be selected.
            ns.AddNamespace("xxx", "http://www.w3.org/2000/09/xmldsig#");
            // Every Signature that is a direct child of the root is removed, so re-signing
            // replaces the old signature instead of adding a second one. Signatures deeper in the
            // tree are kept.
            while (doc.DocumentElement.SelectSingleNode("xxx:Signature", ns) != null)
            {
                try
                {
                    // Each pass removes the first remaining match; the empty catch swallows
                    // removal errors.
                    doc.DocumentElement.RemoveChild(doc.DocumentElement.SelectSingleNode("xxx:Signature", ns));
                }
                catch { }
            }

            // Create a SignedXml object and add the key to it.
            SignedXml signedXml = new SignedXml(doc) { SigningKey = Key };

            // Create a reference to be signed.
            Reference reference = new Reference();
            // An empty URI references the whole containing document.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform leaves the Signature element out of the digest, so appending
            // it to the root below does not change what was signed. GetXml builds the signature in
            // another document, which is why it is copied in with ImportNode before appending.
            reference.AddTransform(env);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            // Output formatting is chosen to fit how the document was loaded.
            XmlWriterSettings ws = new XmlWriterSettings();
            // Indentation is added only when whitespace was not preserved at load time, so a
            // document loaded with its whitespace is written back without new whitespace.
            ws.Indent = !preserveWhiteSpace;
            // Newlines in text are written unchanged rather than normalised.
            ws.NewLineHandling = NewLineHandling.None;
            // The false argument means no byte order mark is written.
            ws.Encoding = new UTF8Encoding(false);
            // SignedFileName may equal FileName, as the caller's default makes it. The source is
            // already fully loaded, so it is overwritten in place.
            XmlWriter writer = XmlWriter.Create(SignedFileName, ws);
            doc.WriteTo(writer);
            writer.Close();
        }

        /// <summary>
        /// Signs the XML file with Xml DSig and saves the Signature to the document
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{E11F7868-B1A2-45AC-9403-924BAF152BC1}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Sign Xml File",
            Parameters = P_XML_FILE + "," + "xml_file_out" + "," + "private_key" + "," + "private_key_file" + "," +
                "," + "save_success_to" + "," + "save_error_to" + "," + "report_error,preserve_whitespace",
            LicKey = CATEGORY)]
        public void SignXmlFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Exported action around the static SignXmlFile. It reads the private key from XML
            // text or a key file, signs xml_file into xml_file_out (in place when that is empty),
            // and reports through the success and error variables.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false, "");
            // Optional output path; empty means the input file is signed in place.
            string xmlFileOut = Extension.GetParamResolved("xml_file_out", actionParams, modParams, false, "");
            // Must be RSA key XML that includes the private parameters, because signing needs
            // them; a public-only key makes ComputeSignature throw, and the catch reports it.
            string keyXml = Extension.GetParamResolved("private_key", actionParams, modParams, false, "");
            // A key file, if present, replaces the inline key text.
            string keyFile = Extension.GetParamResolved("private_key_file", actionParams, modParams, false, "");
            string saveErrorVar = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            string saveSuccessVar = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "");
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            bool preserveWhiteSpace = Misc.BoolFromString(Extension.GetParamResolved("preserve_whitespace", actionParams, modParams, false, "false"));
            //do
            if (!string.IsNullOrEmpty(saveErrorVar))
            {
                // Both outputs are reset first, so any early return leaves success false and
                // errors empty apart from HandleError's message.
                Extension.SetVariable<string>(saveErrorVar, "");
            }
            if (!string.IsNullOrEmpty(saveSuccessVar))
            {
                // Stored as a bool.
                Extension.SetVariable<bool>(saveSuccessVar, false);
            }
            // Checked outside the try, and the method stops with "File not found".
            if (!File.Exists(xmlFile))
            {
                Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "File not found");
                return;
            }
            // Key parsing, signing and writing all fall under this catch.
            try
            {
                if (string.IsNullOrEmpty(xmlFileOut))
                {
                    // With no output path, the signed document overwrites the source.
                    xmlFileOut = xmlFile;
                }

                // The key parsed here is the one passed to SignXmlFile.
                RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
                XmlDocument doc = new XmlDocument();
                // With no resolver, the key file's external references are not fetched.
                doc.XmlResolver = null;
                // A missing key file path leaves the inline text in use.
                if (!string.IsNullOrEmpty(keyFile) && File.Exists(keyFile))
                {
                    doc.Load(keyFile);
                    keyXml = doc.InnerXml;
                }
                // Throws for empty or malformed key XML; the catch reports it as a signing error.
                RSAalg.FromXmlString(keyXml);
                // The static overload does the work; it overwrites xmlFileOut.
                SignXmlFile(xmlFile, xmlFileOut, preserveWhiteSpace, RSAalg);
            }
            catch (Exception ex)
            {
                // The message and the exception go to HandleError, which writes the error variable
                // and optionally a finding.
                Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "Error signing Xml file. ", ex);
                return;
            }

            //output result
            if (!string.IsNullOrEmpty(saveSuccessVar))
            {
                // Set only after SignXmlFile returns without throwing.
                Extension.SetVariable<bool>(saveSuccessVar, true);
            }
        }
        #endregion

        #region Transform XML

        /// <summary>
        /// Applies an XSLT stylesheet, given as a file or as inline text, to xml_file. Other action
        /// parameters become stylesheet parameters, and the output goes to a file and/or a variable
        /// in the chosen encoding. Failures go through HandleError, and success is stored as the
        /// string "true".
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{57E2649E-9254-4BFE-806B-63EB94634605}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Transform XML",
            Parameters = P_XML_FILE + "," + "xslt_file" + "," + "save_result_to_file" + "," + "save_result_to_variable" + "," +
                "report_error,xslt_string,output_encoding,save_error_to,save_success_to",
            LicKey = CATEGORY)]
        public void TransformXML(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // The implementation chosen here also supplies the action parameters that become
            // stylesheet parameters.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false, "");
            // A stylesheet file takes precedence over xslt_string when both are given.
            string xslt_file = Extension.GetParamResolved("xslt_file", actionParams, modParams, false, "");
            // Inline stylesheet text, used only when no file is given.
            string xslt_string = Extension.GetParamResolved("xslt_string", actionParams, modParams, false, "");
            string result_variable = Extension.GetParamResolved("save_result_to_variable", actionParams, modParams, false, "").Trim();
            string result_file = Extension.GetParamResolved("save_result_to_file", actionParams, modParams, false, "").Trim();
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            // Matched against .NET encoding names below; the default "utf-8" replaces whatever
            // encoding the stylesheet's xsl:output declares.
            string outputEncoding = Extension.GetParamResolved("output_encoding", actionParams, modParams, false, "utf-8").Trim();
            string saveErrorVar = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            string saveSuccessVar = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "");

            // At least one output target is required before any work is done.
            if (string.IsNullOrEmpty(result_file) && string.IsNullOrEmpty(result_variable))
            {
                Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "Missing output file or variable.");
                return;
            }
            // At least one stylesheet source is required.
            if (string.IsNullOrEmpty(xslt_file) && string.IsNullOrEmpty(xslt_string))
            {
                Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "Missing XSLT.");
                return;
            }
            //do
            try
            {
                // The source is loaded without DTD processing and with no namespace list.
                XmlDocument document = Extension.GetXmlDocument(xmlFile, false, activity, null);
                // Used while loading the stylesheet, for example to resolve xsl:import and
                // xsl:include references.
                XmlUrlResolver resolver = new XmlUrlResolver();
                // Resolution runs with the current process's default network credentials.
                resolver.Credentials = CredentialCache.DefaultCredentials; //for retrieving external documents

                //for the XSL: enable document, disable scripts
                XsltSettings xslSettings = new XsltSettings(false, false);
                // XsltSettings(false, false) disables both document() and embedded scripts;
                // document() is then switched back on while scripts stay off.
                xslSettings.EnableDocumentFunction = true;

                //Load Transform
                XslCompiledTransform xslt = new XslCompiledTransform();
                // The file form loads by URI or path through the resolver above.
                if (!string.IsNullOrEmpty(xslt_file))
                {
                    // Relative imports in the file are resolved against the stylesheet's own
                    // location.
                    xslt.Load(xslt_file, xslSettings, resolver);
                }
                else
                {
                    // The inline form is parsed into a document first.
                    XmlDocument xsl_doc = new XmlDocument();
                    xsl_doc.XmlResolver = null;
                    // With XmlResolver set to null, the inline text's DTD or external entities are
                    // not fetched while it is parsed.
                    xsl_doc.LoadXml(xslt_string);
                    // Imports inside inline text are resolved through the same resolver.
                    xslt.Load(xsl_doc, xslSettings, resolver);
                }

                // Create the XsltArgumentList.
                XsltArgumentList args = new XsltArgumentList();
                // Every action parameter not excluded below is passed to the stylesheet, including
                // output_encoding, save_error_to and save_success_to.
                foreach (var attr in actionParams)
                {
                    // Only these six names are kept out of the argument list.
                    if (!attr.Key.Equals(P_XML_FILE) &&
                        !attr.Key.Equals("xslt_file") &&
                        !attr.Key.Equals("xslt_string") &&
                        !attr.Key.Equals("save_result_to_variable") &&
                        !attr.Key.Equals("save_result_to_file") &&
                        !attr.Key.Equals("report_error"))
                    {
                        // Values are resolved like any other parameter, so workflow substitution
                        // applies.
                        string argVal = Extension.GetParamResolved(attr.Key, actionParams, modParams, false, "");
                        // Parameters go in with an empty namespace URI, e.g. action parameter
                        // "version" with value "2" is visible as $version when the stylesheet
                        // declares <xsl:param name="version"/>.
                        args.AddParam(attr.Key, "", argVal);
                    }
                }
                // Starts from the stylesheet's own xsl:output settings (method, indent and so on),
                // so only the encoding is overridden.
                XmlWriterSettings writeSettings = xslt.OutputSettings.Clone();
                // An empty encoding name keeps the stylesheet's own encoding.
                if (!string.IsNullOrEmpty(outputEncoding))
                {
                    // The loop continues after a match, and a name that matches nothing keeps the
                    // stylesheet's encoding.
                    foreach (EncodingInfo ei in Encoding.GetEncodings())
                    {
                        // Compared ignoring case, e.g. "UTF-8" matches the registered name
                        // "utf-8".
                        if (ei.Name.Equals(outputEncoding, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The chosen encoding is used for both the writer and the later
                            // read-back.
                            writeSettings.Encoding = ei.GetEncoding();
                        }
                    }
                }
                // The result is buffered in memory so that the same bytes can go to the file and
                // to the variable.
                MemoryStream result = new MemoryStream();

                XmlWriter transformed = null;


                // The writer uses the cloned stylesheet settings with the chosen encoding.
                transformed = XmlWriter.Create(result, writeSettings);
                // The transform writes into the memory stream, using the argument list built
                // above.
                xslt.Transform(document, args, transformed);


                //write the output
                if (!string.IsNullOrEmpty(result_file))
                {
                    // The stream is rewound before each read because both outputs read from the
                    // start.
                    result.Seek(0, SeekOrigin.Begin);
                    // The bytes are decoded with the writer's encoding and written out again in
                    // that encoding, so the file matches the requested encoding.
                    File.WriteAllText(result_file, new StreamReader(result, writeSettings.Encoding).ReadToEnd(), writeSettings.Encoding);
                }
                if (!string.IsNullOrEmpty(result_variable))
                {
                    // Rewound again so the variable also gets the complete output.
                    result.Seek(0, SeekOrigin.Begin);
                    // The variable receives the decoded text, including any XML declaration that
                    // the output settings produced.
                    Extension.SetVariable<string>(result_variable, new StreamReader(result, writeSettings.Encoding).ReadToEnd());
                }
                // The memory stream is released once both outputs are written.
                result.Close();

                if (!string.IsNullOrEmpty(saveSuccessVar))
                {
                    // Stored as the string "true", whereas SignXmlFile and VerifyXmlSignature
                    // store booleans.
                    Extension.SetVariable<string>(saveSuccessVar, "true");
                }
            }
            catch (Exception ex)
            {
                // The message names the source file; HandleError receives the exception as well.
                Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError, "Error transforming XML file " + xmlFile, ex);
            }

        }

        #endregion


        #region ValidateXmlFragment
        /// <summary>
        /// Verifying Xml Schema overal as well as fragments found in the testPath inside the xml file
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{E9324D82-B71C-4A68-9945-DE7197117F8E}",
            Category = CATEGORY,
            Subject = SUBJECT,
           Check = "Xml Fragment Validation",
            Parameters = P_XML_FILE + ","
            + P_XPATH + "," +
            "use_schema" + ","
            + "dtd_or_schema_location" + ","
            + "schema_namespace" + ","
            + "hide_errors_from_report" + ","
            + "save_success_to" + ","
            + "save_errors_to",
            LicKey = CATEGORY)]
        public void ValidateXmlFragment(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Validates each node selected by the XPath as a separate fragment, against a schema
            // or against a DTD. The DTD is the document's own, re-declared for the fragment, or
            // one given by location. Thrown errors and callback messages are joined with "|" into
            // the errors variable, and success is "True" only when there are none.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false);
            // No fallback text is given; the XPath selects the fragments.
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false);
            // Schema validation is the default, and an empty value also means schema.
            string loadSchemaTxt = Extension.GetParamResolved("use_schema", actionParams, modParams, false, "true");
            // An empty value falls back to "true", i.e. schema validation.
            if (string.IsNullOrEmpty(loadSchemaTxt)) loadSchemaTxt = "true";
            bool loadSchema = Misc.BoolFromString(loadSchemaTxt);
            string schemaLocation = Extension.GetParamResolved("dtd_or_schema_location", actionParams, modParams, false, "");
            string schemaNamespace = Extension.GetParamResolved("schema_namespace", actionParams, modParams, false, "");
            // Inverted: hide_errors_from_report true means no findings, but errors still reach the
            // variable.
            bool reportErrors = !(Misc.BoolFromString(Extension.GetParamResolved("hide_errors_from_report", actionParams, modParams, false, "false")));

            string outputVarSuccess = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "");
            string outputVarErrors = Extension.GetParamResolved("save_errors_to", actionParams, modParams, false, "");

            // Kept so the not-found message names the value the author gave.
            string origFile = xmlFile;

            // Outputs are reset first, so an early return leaves "False" and either "" or the
            // not-found message.
            if (!string.IsNullOrEmpty(outputVarSuccess)) Extension.SetVariable<string>(outputVarSuccess, bool.FalseString);
            if (!string.IsNullOrEmpty(outputVarErrors)) Extension.SetVariable<string>(outputVarErrors, "");
            //no different actions for a backbone being deployed here, path is always found

            //move physical path
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, false);
            // The last argument false means the lookup raises no finding; only the errors variable
            // records the miss. After the miss is recorded, _validationErrors is cleared because
            // it is a static list that ValidationCallback_Fragment fills.
            if (string.IsNullOrEmpty(xmlFile))
            {
                if (!string.IsNullOrEmpty(outputVarErrors)) Extension.SetVariable<string>(outputVarErrors, "File not found: " + origFile);
                return;
            }

            //do
            _validationErrors.Clear();
            // Both documents are created empty; xmlDocumentDTD stays empty if the DTD-processing
            // load below fails.
            XmlDocument xmlDocument = new XmlDocument();
            // The empty default means the document has no DocumentType, so the DTD branch then
            // builds no document-based preamble.
            XmlDocument xmlDocumentDTD = new XmlDocument();
            //Load without DTD processing so it does not get loaded
            xmlDocument = XmlHelper.LoadXmlFile(xmlFile, DtdProcessing.Ignore);
            // A failure here is ignored; the validation still runs on the first load.
            try
            {
                //Load a second time with DTD processing to keep the document type declaration
                xmlDocumentDTD = XmlHelper.LoadXmlFile(xmlFile, DtdProcessing.Parse);
            }
            catch
            {
                //Do nothing. No DTDProcessing.
            }
            //Validate the File using the schema information
            //Set up namespaces
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            // XmlHelper.SetNamespaces registers the document's namespaces so that prefixed XPaths
            // resolve. The manager is built over the DTD-ignoring document, which is the one
            // queried.
            XmlHelper.SetNamespaces(nsmgr, xmlDocument);
            // Collects messages joined with "|".
            string errMessage = "";
            // Each selected node is validated on its own, in document order.
            foreach (XmlNode nde in xmlDocument.SelectNodes(xPath, nsmgr))
            {                   
                // Schema validation receives the whole document, since the schema declarations sit
                // on its root element, plus the fragment's markup.
                if (loadSchema)
                {
                    // Fragment validation requires to pass the whole document as string so that validation code 
                    //  can extract namespaces from the root element root element must have schema declarations

                    try
                    {
                        //validate
                        XmlHelper.ValidateXmlFragment_Schema(xmlFile,
                            xmlDocument,
                            nde.OuterXml,
                            new XmlHelper.ExtensionCallback_Fragment(ValidationCallback_Fragment),
                            schemaLocation,
                            schemaNamespace);

                    }
                    catch (Exception ex)
                    {
                        // Thrown errors are joined with "|", e.g. "e1" then "e2" gives "e1|e2".
                        errMessage += (string.IsNullOrEmpty(errMessage) ? "" : "|") + ex.Message;
                        // The finding's title is the resolved file path.
                        if (reportErrors) Extension.Finding(activity, implementationIndex, xmlFile, true, new string[] { ex.Message });
                    }
                }
                else
                {
                    // Stays empty when there is neither a document DTD nor a given location.
                    string documentPreamble = "";
                    // The document's own DTD is used only when no location is given; a given
                    // location takes precedence.
                    if (xmlDocumentDTD.DocumentType != null && string.IsNullOrEmpty(schemaLocation))
                    {
                        //the document's own DTD, declared for the fragment's node
                        XmlDocumentType docType = xmlDocumentDTD.DocumentType;
                        // The fragment's element becomes the DOCTYPE root. Example: public id
                        // "-//X//DTD" with system id "a.dtd" and fragment <item> gives <!DOCTYPE
                        // item PUBLIC "-//X//DTD" "a.dtd">; without a public id it gives <!DOCTYPE
                        // item SYSTEM "a.dtd">.
                        documentPreamble = "<!DOCTYPE " + nde.Name + (docType.PublicId != null ? " PUBLIC \"" + docType.PublicId + "\" \"" : " SYSTEM \"") + docType.SystemId + "\">";
                    }
                    else if (!string.IsNullOrEmpty(schemaLocation))
                    {
                        documentPreamble = "<!DOCTYPE " + nde.Name + " SYSTEM \"" + (new Uri(schemaLocation)).AbsoluteUri + "\">";
                    }
                    // Errors thrown during validation are collected like those from the schema
                    // branch.
                    try
                    {
                        // The preamble, fragment markup, callback and location go to
                        // XmlHelper.ValidateXmlFragment_DTD.
                        XmlHelper.ValidateXmlFragment_DTD(xmlFile,
                            documentPreamble,
                            nde.OuterXml,
                            new XmlHelper.ExtensionCallback_Fragment(ValidationCallback_Fragment),
                            schemaLocation);
                    }
                    catch (Exception ex)
                    {
                        // Joined with "|" the same way as schema errors.
                        errMessage += (string.IsNullOrEmpty(errMessage) ? "" : "|") + ex.Message;
                        if (reportErrors) Extension.Finding(activity, implementationIndex, xmlFile, true, new string[] { ex.Message });
                    }
                }

            }
            // Callback messages come after all thrown errors, so exception texts come first in the
            // joined result.
            foreach (var valid in _validationErrors)
            {
                // Each callback message becomes its own finding when reporting is on.
                if (reportErrors) Extension.Finding(activity, implementationIndex, xmlFile, true, new string[] { valid });
                errMessage += (string.IsNullOrEmpty(errMessage) ? "" : "|") + valid;
            }

            //write outputs
            if (!string.IsNullOrEmpty(outputVarErrors)) Extension.SetVariable<string>(outputVarErrors, errMessage);
            // "True" only when no thrown error and no callback message was collected.
            if (!string.IsNullOrEmpty(outputVarSuccess)) Extension.SetVariable<string>(outputVarSuccess, string.IsNullOrEmpty(errMessage) ? bool.TrueString : bool.FalseString);
        }
        #endregion

        #region ValidateXml
        /// <summary>
        /// Verifying Xml Schema overal as well as fragments found in the testPath inside the xml file
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{A0674881-E934-4B07-B574-E4F5B5DFA704}",
            Category = CATEGORY,
            Subject = SUBJECT,
           Check = "Single Xml Validation",
            Parameters = P_XML_FILE + ","
            + "use_schema" + ","
            + "dtd_or_schema_location" + ","
            + "schema_namespace" + ","
            + "cache_location" + ","
            + "hide_errors_from_report" + ","
            + "save_success_to" + ","
            + "save_errors_to",
            LicKey = CATEGORY)]
        public void ValidateXml(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Validates a whole file against a schema (optionally through a local schema cache) or
            // against a DTD. It collects messages the same way as ValidateXmlFragment and writes
            // them to the errors and success variables.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false);
            // Read without a fallback value and without ValidateXmlFragment's empty-to-true rule.
            bool loadSchema = Misc.BoolFromString(Extension.GetParamResolved("use_schema", actionParams, modParams, false));
            string schemaLocation = Extension.GetParamResolved("dtd_or_schema_location", actionParams, modParams, false, "");
            string schemaNamespace = Extension.GetParamResolved("schema_namespace", actionParams, modParams, false, "");
            // A non-empty cache location sends schema validation through the local-cache variant.
            string schemaCacheLocation = Extension.GetParamResolved("cache_location", actionParams, modParams, false, "");
            bool reportErrors = !(Misc.BoolFromString(Extension.GetParamResolved("hide_errors_from_report", actionParams, modParams, false, "false")));

            string outputVarSuccess = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "");
            string outputVarErrors = Extension.GetParamResolved("save_errors_to", actionParams, modParams, false, "");

            string origFile = xmlFile;

            // Outputs are reset first, as in the fragment action.
            if (!string.IsNullOrEmpty(outputVarSuccess)) Extension.SetVariable<string>(outputVarSuccess, bool.FalseString);
            if (!string.IsNullOrEmpty(outputVarErrors)) Extension.SetVariable<string>(outputVarErrors, "");
            //no different actions for a backbone being deployed here, path is always found

            //move physical path
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, false);
            // A file that cannot be resolved sets only the errors variable and returns. Before
            // validation, _validationErrors is cleared because it is the static list that
            // ValidationCallback fills.
            if (string.IsNullOrEmpty(xmlFile))
            {
                if (!string.IsNullOrEmpty(outputVarErrors)) Extension.SetVariable<string>(outputVarErrors, "File not found: " + origFile);
                return;
            }


            //do
            _validationErrors.Clear();
            // Thrown errors and callback messages are joined into this string with "|".
            string errMessage = "";
            // Any exception from the XmlHelper validators is collected instead of leaving the
            // method.
            try
            {
                // Schema mode is chosen by use_schema; otherwise the DTD validator runs.
                if (loadSchema)
                {
                    // The cache location only matters in schema mode.
                    if (!string.IsNullOrEmpty(schemaCacheLocation))
                    {
                        // The callback adds one formatted message per problem to
                        // _validationErrors.
                        XmlHelper.ValidateXmlFile_Schema_LocalCache(xmlFile, new XmlHelper.ExtensionCallback(ValidationCallback),
                        schemaCacheLocation, schemaLocation, schemaNamespace);
                    }
                    else
                    {
                        // Without a cache location, the schema location and namespace are passed
                        // directly.
                        XmlHelper.ValidateXmlFile_Schema(xmlFile, new XmlHelper.ExtensionCallback(ValidationCallback),
                            schemaLocation, schemaNamespace);
                    }
                }
                else
                {
                    // DTD mode takes the optional DTD location.
                    XmlHelper.ValidateXmlFile_DTD(xmlFile, new XmlHelper.ExtensionCallback(ValidationCallback),
                        schemaLocation);
                }
            }
            catch (Exception ex)
            {
                // The first error starts the string; later ones are prefixed with "|".
                errMessage += (string.IsNullOrEmpty(errMessage) ? "" : "|") + ex.Message;
                if (reportErrors) Extension.Finding(activity, implementationIndex, xmlFile, true, new string[] { ex.Message });
            }

            // Callback messages follow the thrown error, if any.
            foreach (var valid in _validationErrors)
            {
                if (reportErrors) Extension.Finding(activity, implementationIndex, xmlFile, true, new string[] { valid });
                errMessage += (string.IsNullOrEmpty(errMessage) ? "" : "|") + valid;
            }

            //write outputs
            if (!string.IsNullOrEmpty(outputVarErrors)) Extension.SetVariable<string>(outputVarErrors, errMessage);
            // "True" only when nothing was collected.
            if (!string.IsNullOrEmpty(outputVarSuccess)) Extension.SetVariable<string>(outputVarSuccess, string.IsNullOrEmpty(errMessage) ? bool.TrueString : bool.FalseString);
        }
        #endregion

        #region Validation Call Back Methods

        /// <summary>
        /// Callback for the ValidateXml method. Do not remove unless you remove ValidateXml.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="column"></param>
        /// <param name="message"></param>
        public void ValidationCallback(string line, string column, string message)
        {
            // Formats the localized template with line, column and message as arguments 0, 1 and 2
            // and adds the result to the shared list that ValidateXml reads after validation.
            _validationErrors.Add(string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_validation_error"), line, column, message));

        }

        /// <summary>
        /// Callback for the ValidateXml method. Do not remove unless you remove ValidateXml.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        public void ValidationCallback_Fragment(string context, string message)
        {
            // The template arguments are the message first and the context second.
            _validationErrors.Add(string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_fragment_validation_error"), message, context));
        }

        #endregion

        #region Initialize
        /// <summary>
        /// Static, so every instance of this class shares one list. Each validation action clears
        /// it at the start and reads it at the end, so two validations running at the same time
        /// would mix their messages.
        /// </summary>
        private static List<string> _validationErrors = new List<string>();

        /// <summary>
        /// Initialize the extension.
        /// </summary>
        /// <param name="context">Nothing for this extension.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "",
            Parameters = "",
            LicKey = CATEGORY)]
        public void Initialize(string context = null)
        {
            //Initializes the extension.
            Extension = new Extension(_profileData, _runtimeData);


            // Clear this out on reinitailzation.
            if (_externalEnums != null)
                _externalEnums.Clear();

            // Always reset it so we have a fresh view of the currently loaded examples on reinitialization.
            _externalEnums = new Dictionary<string, HashSet<string>>();
        }
        #endregion

        #region CheckXPathValue_Backbones
        /// <summary>
        /// Checks XML (backbone) XPath with too small length or of the wrong value
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{8AAC9B8C-7054-4089-9A70-29B5C5696510}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Check XPath Value (Backbones)",
            Parameters = P_BACKBONES + "," +
                    P_XPATH + "," +
                    P_CUSTOM_VALUE + "," +
                    P_CUSTOM_RELATION + "," +
                    "xpath_ext_enum" + "," +
                    P_SAVE_RESULT_TO + "," +
                    "report_load_problem" + "," +
                    "findings_helper" + "," + "concat_chars,"
                    + P_PARSE_DTD +",namespaces",
            LicKey = "XML")]
        public void CheckXPathValue_Backbones(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Applies CheckXPathValue to each matching backbone file, or to each file under
            // r_sequence_path when the backbone starts with [regex]. This action has no
            // hide_findings or error variable, so failures appear only as findings.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string backbone = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams, false);
            // The same XPath is used for every file.
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false);
            string customValue = Extension.GetParamResolved(P_CUSTOM_VALUE, actionParams, modParams, true);
                //empty string is allowed
            string customRelation = Extension.GetParamResolved(P_CUSTOM_RELATION, actionParams, modParams, false);
            // Read without a fallback value and trimmed.
            string saveTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, actionParams, modParams, false).Trim();
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false));
            // Only the [regex] branch passes this on. The list branch always passes false, so
            // files there that fail to load are skipped silently.
            bool report_load_problem = Misc.BoolFromString(Extension.GetParamResolved("report_load_problem", actionParams, modParams, false, "false"));
            string findingsHelp = Extension.GetParamResolved("findings_helper", actionParams, modParams, false, "").Trim();
            string concatChars = Extension.GetParamResolved("concat_chars", actionParams, modParams, false, "");
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            // XPath into external XML enumerations, used when a [custom_enum...] key refers to an
            // [xml] file.
            string externalEnums = Extension.GetParamResolved("xpath_ext_enum", actionParams, modParams, false, "");

            // Default path for external XML enumerations, e.g.
            // <list><item><value>A</value></item></list> contributes "A".
            if (string.IsNullOrEmpty(externalEnums))
                externalEnums = "//item/value";

            // Second read of custom_value, kept as given for the prefix tests.
            string customValuePlain =  Extension.GetParamResolved(P_CUSTOM_VALUE, actionParams, modParams, false);
            
            //do calculation
            if (!backbone.StartsWith("[regex]"))
            {
                // Read through Extension.GetVariable, as in RetrieveDataFromXml_Backbones.
                List<IdentifiedBackbone> backbonesFound = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);
                if (backbonesFound == null)
                {
                    // Not suppressible, because this action has no hide_findings parameter.
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rule_error_processing"), true, new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
                    return;
                }
                // Counts every entry, including skipped ones, as in the Concat action.
                int ct = 0;
                foreach (IdentifiedBackbone backboneFile in backbonesFound)
                {
                    // Reported before the filters, so progress reaches the full list count.
                    activity.ReportProgress(Path.GetFileName(backboneFile.FileName), ct++, backbonesFound.Count);
                    //Parse only actual XML files, no sequences embedded in text files                
                    if (string.IsNullOrEmpty(backboneFile.Sequence))
                    {
                        // Empty backbone text selects every entry; otherwise the Id must begin
                        // with it.
                        if (backboneFile.Id.StartsWith(backbone)||backbone.Length==0)
                        {
                            // The trailing arguments mean: no load-problem report, findings shown,
                            // and no error variable.
                            CheckXPathValue(activity, implementationIndex, backboneFile.FileName, xPath, customValue, customValuePlain, customRelation, externalEnums, saveTo, parseDTD, findingsHelp, concatChars
                            , namespaces
                                , false,false,""
                                );
                        }
                        
                    }
                }
            }
            else
            {
               // Files come from IO.EnumerateFiles over r_sequence_path, searched recursively,
               // with the text after [regex] as the last argument.
               foreach (var file in IO.EnumerateFiles(Extension.GetVariable<string>("r_sequence_path"), "*", SearchOption.AllDirectories, backbone.Replace("[regex]", "")))
               {
                   // In this branch load failures are reported when report_load_problem is true.
                   CheckXPathValue(activity, implementationIndex, file, xPath, customValue, customValuePlain, customRelation, externalEnums, saveTo, parseDTD, findingsHelp, concatChars, 
                   namespaces,
                                report_load_problem,false,""
                                );
               }
                
            }
        }

        #endregion

        #region CheckXPathValue_SingleFile
        /// <summary>
        /// Checks XML XPath with too small length or of the wrong value
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        /// <param name="modParams">Generic dictionary of attribute names and their values from the calling workflow action.</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{B878A0EE-B877-43C1-8236-55761FD2556A}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Check XPath Value (single Xml file)",
            Parameters = P_XML_FILE + "," + P_XPATH + "," + P_CUSTOM_VALUE + "," + P_CUSTOM_RELATION + "," + "xpath_ext_enum"
                    + "," + P_SAVE_RESULT_TO + "," + "report_missing_file" + ","
                    + "findings_helper" + "," + "concat_chars" + "," +
                    P_PARSE_DTD + ",namespaces,hide_findings,save_error_to",
            LicKey = "XML")]
        public void CheckXPathValue_SingleFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Single-file entry to CheckXPathValue. It resolves the file or backbone key first and
            // turns any exception from the check into a finding and error text.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false);
            // The XPath's result type decides which comparison branch CheckXPathValue takes.
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false);
            // Two reads of custom_value, as in the Backbones action, one with true and one with
            // false as the fourth argument.
            string customValue = Extension.GetParamResolved(P_CUSTOM_VALUE, actionParams, modParams, true);
                //empty string is allowed
            string customRelation = Extension.GetParamResolved(P_CUSTOM_RELATION, actionParams, modParams, false).ToLower();
            // The relation was lower-cased just above, so "EQ" and "eq" both parse. The Backbones
            // action does not lower-case, so "EQ" there falls back to a plain regex match.
            string saveTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, actionParams, modParams, false).Trim();
            string findingsHelp = Extension.GetParamResolved("findings_helper", actionParams, modParams, false, "").Trim();
            string concatChars = Extension.GetParamResolved("concat_chars", actionParams, modParams, false, "");
            string namespaces = Extension.GetParamResolved("namespaces", actionParams, modParams, false, "");
            string externalEnums = Extension.GetParamResolved("xpath_ext_enum", actionParams, modParams, false, "");
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "");
            // Same default path for external XML enumerations as the Backbones action.
            if (string.IsNullOrEmpty(externalEnums))
                externalEnums = "//item/value";

            // Kept as given for the [custom_enum...] prefix tests.
            string customValuePlain = Extension.GetParamResolved(P_CUSTOM_VALUE, actionParams, modParams, false);
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams, false));
            //backwared compatibility: by default true, it was not existing at first
            string reportMissingCheck = Extension.GetParamResolved("report_missing_file", actionParams, modParams, true, "true");
            // Missing-file reporting defaults to on.
            if (string.IsNullOrEmpty(reportMissingCheck)) reportMissingCheck = "true"; //default true for existing analyses
            bool reportMissingFile = Misc.BoolFromString(reportMissingCheck);

            string origFile = xmlFile;
            // The lookup reports a missing file only when both flags allow it.
            xmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xmlFile, reportMissingFile&&!hideFindings);
            if (string.IsNullOrEmpty(xmlFile))
            {
                AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + origFile);
                return;
            }
            // Catches invalid regex patterns, bad XPaths and comparison errors that the Backbones
            // action leaves uncaught.
            try
            {
                // reportMissingFile doubles as the report-load-problem switch for files that exist
                // but do not load.
                CheckXPathValue(activity, implementationIndex, xmlFile, xPath, customValue, customValuePlain, customRelation, externalEnums, saveTo, parseDTD, findingsHelp, concatChars, namespaces, reportMissingFile,hideFindings,saveErrorTo);
            }
            catch (Exception ex)
            {
                // The exception is logged, shown as a finding unless hidden, and appended to the
                // error variable.
                Logg.Exc(ex);
                if(!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rule_error_processing"), true, new string[] { ex.Message });
                AddToErrorVariable(saveErrorTo, ex.Message);
            }
        }
        #endregion

        #region AddXPathHelper
        /// <summary>
        /// Stores an XPath under an id in the static Extension.XPathHelper dictionary, so the value
        /// is shared by everything that reads that dictionary.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{E23F5AFA-DBEC-48EA-8E12-D15F2F5897E8}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Add XPath Helper",
            Parameters = P_XPATH + "," + "id",
            LicKey = "XML")]
        public void AddXPathHelper(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Only the xpath and id parameters are read.
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[implementationIndex].ActionParameters;

            //get parameters
            string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams, false, "");
            // The fourth argument true lets the id come back empty, and an empty id is still used
            // as a key.
            string id = Extension.GetParamResolved("id", actionParams, modParams, true, "");
            //do calculation
            if (!ZALVAVIA.Automator.Globals.Extension.XPathHelper.ContainsKey(id))
                ZALVAVIA.Automator.Globals.Extension.XPathHelper.Add(id, "");
            // A later call with the same id overwrites the earlier XPath, e.g. two calls for id
            // "a" leave the second XPath.
            ZALVAVIA.Automator.Globals.Extension.XPathHelper[id] = xPath;
        }
        #endregion
        
        #region CheckXPathValue
        /// <summary>
	    /// Loads any XML file with given XPath specification. If XPath is a string or a number and XMLfile failed matching
        /// the content inside, processes it as a string and compares according to $relation
        /// with the user specifid value at $customValue
        /// </summary>
        /// <param name="activity">The current workflow activity <see cref="IWorkflowActivity"/></param>
        private void CheckXPathValue(IWorkflowActivity activity, int implementationIndex, string file, string xPath, string customValue, string customValueUnhandled, string relation, string xPathExtEnum, string saveTo, bool parseDTD, string findingsHelp, string concatChars
            , string namespaces,
            bool reportLoadProblem,bool hideFindings, string saveErrorTo)
        {
            //Create structures for query
            XPathNavigator navigator = Extension.GetXPathNavigator(file, parseDTD, activity, namespaces);

            // Loaded with the DTD setting and namespaces that the caller passes on.
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(file, parseDTD, namespaces);
            // A load failure is silent unless reportLoadProblem is set; either way nothing is
            // checked for this file.
            if (nsmgr == null || navigator == null)
            {
                // Only the [regex] backbone branch and the single-file action can turn this on.
                if (reportLoadProblem)
                {
                    // Here an empty r_app_path leaves the path whole; the "?" fallback applies
                    // only when the variable is unset.
                    string appPath = Extension.GetVariable<string>("r_app_path", "?");
                    if (!string.IsNullOrEmpty(appPath))
                        file = file.Replace(appPath, "");
                    if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { file });
                    AddToErrorVariable(saveErrorTo, I18N.L10N("i18n_rpt_cannot_load_file") + ":" + file);
                }
                // Returns without writing saveTo, so the variable keeps any earlier value.
                return;
            }
            // TryParse sets op to its default on failure, so text it cannot parse behaves as
            // notset, a plain regex match.
            CustomRelation op = CustomRelation.notset;
            // The parse is case-sensitive and accepts comma-separated names, e.g. "eq, ne" gives a
            // combined value that CompareToCustomValue rejects.
            System.Enum.TryParse<CustomRelation>(relation, out op);
            
            // This pattern matches only the empty string. It stays in effect for [custom_enum...]
            // values, where relations such as eq then compare against the text "^$".
            Regex rex = new Regex(@"^$");
            // The expression is compiled to learn its result type; the branches below evaluate it.
            XPathExpression expr = navigator.Compile(xPath);
            // Setting the context gives the compiled expression the namespace prefixes it needs.
            expr.SetContext(nsmgr);

            // Any and Error result types have no case, so such expressions check nothing and write
            // nothing.
            switch (expr.ReturnType)
            {
                // Boolean expressions ignore custom_value and the relation; the result itself is
                // the check.
                case XPathResultType.Boolean:
                    // Example: "count(//item) > 0" on a file without items gives false.
                    bool isTrue = (bool)navigator.Evaluate(expr.Expression, nsmgr);
                    // A false result reports the shortened file path and appends it to the error
                    // variable.
                    if (!isTrue)
                    {
                        string appPath = Extension.GetVariable<string>("r_app_path", "?");
                        if (string.IsNullOrEmpty(appPath)) appPath = "?";
                        if(!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("I18N_TXT_RPT_XMLANALYSIS_INVALID_VALUE"), false, new string[] { file.Replace(appPath, "") });
                        AddToErrorVariable(saveErrorTo, file.Replace(appPath, ""));

                    }
                    // Stored as a bool, whether the check passed or failed.
                    if (!string.IsNullOrEmpty(saveTo))
                    {
                        Extension.SetVariable<bool>(saveTo, isTrue);
                    }
                    break;
                // Each selected node is compared on its own, and each failing node gets its own
                // finding. For other values, custom_value becomes a regex, except [custom_enum...]
                // values and values with {{xpath:...}}, which are built per node.
                case XPathResultType.NodeSet:

                    //Custom enum needs no pattern
                    if (!customValue.StartsWith("[custom_enum")&&!customValue.Contains("{{xpath:"))
                        rex = new Regex(customValue);

                    //Create the query
                    XPathNodeIterator it = navigator.Select(xPath, nsmgr);

                    // Counts failing nodes only, for the "[NN] " numbering.
                    int customValueCount = 0;

                    // Reset for each failing node, so it carries only that node's number prefix.
                    string separatedValues = "";
                    //Iterate through the results and yield them to the action.
                    while (it.MoveNext())
                    {
                        // The node's string value is what gets compared.
                        string xPathResult = it.Current.ToString();

                        // With {{xpath:...}} parts, a new regex is built for each node after
                        // substitution, e.g. "^{{xpath:@max}}$" on a node with @max="5" gives
                        // "^5$". The substituted text is not escaped, so regex characters in it
                        // take effect.
                        if (customValue.Contains("{{xpath:")) // handle relative xpaths in custom_valid
                        {
                            // An XPath part that fails to resolve becomes empty, so
                            // "^{{xpath:@x}}$" with no @x gives "^$".
                            rex = new Regex(ResolveRelativeXPaths(customValue, it.Current));
                        }

                        // Resolve potentially xpath-dependent external enum paths.
                        string externalEnum = ResolveExtNodeReference(xPathExtEnum, it.Current, nsmgr);

                        // The relations in CompareToCustomValue compare against rex.ToString(),
                        // i.e. the pattern text, not only regex matches.
                        if (!CompareToCustomValue(activity, rex, xPathResult, externalEnum, op, customValueUnhandled))
                        {
                            string foundVal;
                            // Markup shorter than 1000 characters is shown whole; longer nodes are
                            // shown only by name.
                            if (it.Current.OuterXml.Length < 1000)
                            {
                                foundVal = it.Current.OuterXml;
                            }
                            else
                                foundVal = it.Current.Name;
                            // Cleared for each failure so that prefixes do not pile up.
                            separatedValues = "";
                            // Numbers start at 1 for the first failure.
                            customValueCount++;
                            // A prefix is added when the XPath selected more than one node,
                            // whether or not they all fail, and the helper text does not start
                            // with "^ ". Example: the third failure gives "[03] ". The "^ " prefix
                            // itself is stripped from the help text before use.
                            if (it.Count > 1 && !findingsHelp.StartsWith("^ "))
                                separatedValues = "[" + customValueCount.ToString("00") + "] ";

                            //while notes with xpath info fail we inject the help string into corresponding leaf's notes attribute
                            string help = findingsHelp.StartsWith("^ ") ? findingsHelp.Substring(2) : findingsHelp;
                            // Set to the node itself when it is named "leaf", otherwise to its
                            // parent, which is null for the root.
                            XPathNavigator parent = null;
                            // Checks Name, i.e. the qualified name, so a prefixed "x:leaf" does
                            // not match here.
                            if (it.Current.Name.Equals("leaf"))
                            {
                                parent = it.Current;
                            }
                            else
                            {
                                // ".." gives the parent, which attribute nodes always have.
                                parent = it.Current.SelectSingleNode("..");
                                // For attributes the owning element is appended for context.
                                if (it.Current.NodeType.Equals(XPathNodeType.Attribute))
                                {
                                    if (parent.OuterXml.Length < 1000)
                                    {
                                        // Example: foundVal ' id="7"' plus ' ===> <item id="7"/>'.
                                        foundVal += " ===> " + parent.OuterXml;
                                    }
                                    else foundVal += " [" + parent.Name + "] ";

                                }
                            }
                            // "{name()}" and "{local-name()}" in the help text are replaced with
                            // the failing node's names, e.g. "x:item" and "item".
                            help = help.Replace("{name()}", it.Current.Name);
                            help = help.Replace("{local-name()}", it.Current.LocalName);
                            // The path is shown relative to r_app_path when that variable is
                            // non-empty.
                            string reportedFile = file;
                            // GetVariable is called twice with the same arguments, once for the
                            // test and once for the replacement.
                            if(!string.IsNullOrEmpty(Extension.GetVariable<string>("r_app_path", "?"))) reportedFile = file.Replace(Extension.GetVariable<string>("r_app_path", "?"),"");
                            // When the parent is named leaf (matched by LocalName here), the
                            // finding text comes from GetLeafDescriptionFromNav instead of the
                            // node's markup.
                            if (parent != null && parent.LocalName.Equals("leaf"))
                            {
                                if (!hideFindings) Extension.Finding(activity, implementationIndex, reportedFile, false, new string[] 
                                    { Extension.GetFindingsHelpInfo(it.Current, nsmgr, help, Extension.GetLeafDescriptionFromNav(parent, nsmgr)) }
                            );
                            // The error variable gets the same text without the numbering prefix.
                            AddToErrorVariable(saveErrorTo, Extension.GetFindingsHelpInfo(it.Current, nsmgr, help, Extension.GetLeafDescriptionFromNav(parent, nsmgr)));
                            }
                            else if (!string.IsNullOrEmpty(foundVal))
                            {
                                // Normal case: numbering prefix plus helper text built around the
                                // node's markup.
                                if(!hideFindings)Extension.Finding(activity, implementationIndex, reportedFile, false, new string[] { separatedValues + Extension.GetFindingsHelpInfo(it.Current, nsmgr, help, foundVal) });
                                AddToErrorVariable(saveErrorTo, Extension.GetFindingsHelpInfo(it.Current, nsmgr, help, foundVal));

                            }
                            else
                            {
                                // Reached only when foundVal is empty, i.e. the node had no markup
                                // and no name. The file path is then reported instead.
                                string appPath = Extension.GetVariable<string>("r_app_path", "?");
                                if (string.IsNullOrEmpty(appPath)) appPath = "?";
                                // The finding is titled with the localized see-files text and
                                // names the shortened path.
                                if (!hideFindings)Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_xmlanalysis_see_files"), false, new string[] { separatedValues + Extension.GetFindingsHelpInfo(it.Current, nsmgr, help, file.Replace(appPath, "")) });
                                AddToErrorVariable(saveErrorTo, Extension.GetFindingsHelpInfo(it.Current, nsmgr, help, file.Replace(appPath, "")));
                            }
                        }
                        else if(!String.IsNullOrEmpty(saveTo))
                        {
                            // When the comparison passes and saveTo is set, the node's value is
                            // stored.
                            string separator = "";
                            // Every node passes under concat, because CompareToCustomValue returns
                            // true for it.
                            if (op.Equals(CustomRelation.concat) )
                            {
                                // Concat appends to whatever the variable already holds, including
                                // values from earlier files or runs, e.g. existing "a",
                                // concat_chars "," and node "b" give "a,b".
                                separator = Extension.GetVariable<string>(saveTo,"");
                                if (separator.Length > 0)
                                    separator += concatChars;
                            }
                            // Without concat the variable is overwritten for each passing node, so
                            // the last passing node's value remains.
                            separator += xPathResult;
                            // Stored as text after each passing node.
                            Extension.SetVariable<string>(saveTo, separator);
                        }

                    }
                    break;
                case XPathResultType.Number:
                    // Number results are compared and stored as Int32 via Convert.ToInt32, which
                    // rounds to the nearest integer with halves going to the even number, e.g. 2.5
                    // gives "2" and 3.5 gives "4". The regex is built here unless the value is a
                    // [custom_enum...] value; {{xpath:...}} parts are not substituted in this
                    // branch.
                    double dbl = (double)navigator.Evaluate(expr.Expression, nsmgr);

                    //Custom enum needs no pattern
                    if (!customValue.StartsWith("[custom_enum")) rex = new Regex(customValue);

                    // The external enumeration path is passed without per-node substitution
                    // because there is no current node.
                    if (!CompareToCustomValue(activity, rex, Convert.ToInt32(dbl).ToString(), xPathExtEnum, op, customValueUnhandled))
                    {
                        string appPath = Extension.GetVariable<string>("r_app_path", "?");
                        if (string.IsNullOrEmpty(appPath)) appPath = "?";
                        // The finding text is built from the file path, the number and the
                        // localized found-matches suffix, through GetFindingsHelpInfo on the root
                        // navigator.
                        if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("I18N_TXT_RPT_XMLANALYSIS_INVALID_VALUE"), false, new string[] { Extension.GetFindingsHelpInfo(navigator, nsmgr, findingsHelp, file.Replace(appPath, "") + ": " + Convert.ToInt32(dbl).ToString() + I18N.L10N("i18n_txt_rpt_xmlanalysis_found_matches")) });
                        AddToErrorVariable(saveErrorTo, file.Replace(appPath, "") + ": " + Convert.ToInt32(dbl).ToString() + I18N.L10N("i18n_txt_rpt_xmlanalysis_found_matches"));
                    }

                    //output value
                    if (!string.IsNullOrEmpty(saveTo))
                    {
                        // The number is stored whether the check passed or failed.
                        Extension.SetVariable<string>(saveTo, Convert.ToInt32(dbl).ToString());
                    }
                    break;
                case XPathResultType.String:
                    //Custom enum needs no pattern
                    if (!customValue.StartsWith("[custom_enum")) rex = new Regex(customValue);

                    // The expression is evaluated again for each use, up to four times in this
                    // branch. The regex is built here unless the value is a [custom_enum...]
                    // value.
                    if (!CompareToCustomValue(activity, rex, (string)navigator.Evaluate(expr), xPathExtEnum, op, customValueUnhandled))
                    {
                        string appPath = Extension.GetVariable<string>("r_app_path", "?");
                        if (string.IsNullOrEmpty(appPath)) appPath = "?";
                        // The finding lists the shortened path and the failing string as separate
                        // entries.
                        if (!hideFindings) Extension.Finding(activity, implementationIndex, I18N.L10N("I18N_TXT_RPT_XMLANALYSIS_INVALID_VALUE"), false, new string[] { file.Replace(appPath, ""), (string)navigator.Evaluate(expr) });
                        AddToErrorVariable(saveErrorTo, file.Replace(appPath, "") + ":" + (string)navigator.Evaluate(expr));
                    }

                    // Unlike the node-set branch, the string is stored even when the comparison
                    // failed.
                    if (!string.IsNullOrEmpty(saveTo))
                    {
                        // Same append-or-overwrite rule as the node-set branch.
                        string separator = "";
                            if (op.Equals(CustomRelation.concat) )
                            {
                                separator = Extension.GetVariable<string>(saveTo,"");
                                if (separator.Length > 0)
                                    separator += concatChars;
                            }
                        // The evaluated string is added after any previous value and separator.
                        separator += (string)navigator.Evaluate(expr);
                        // The accumulated or overwritten text is stored in saveTo.
                        Extension.SetVariable<string>(saveTo, separator);
                    }
                    break;
            }
        }

        /// <summary>
        /// Appends text to the named workflow variable, separating entries with " | ". An empty
        /// name does nothing, so callers can pass save_error_to without checking it.
        /// </summary>
        private void AddToErrorVariable(string saveErrorTo, string text, bool suppressDuplicates = false)
        {
            // An empty variable name turns every error record into a no-op.
            if (string.IsNullOrEmpty(saveErrorTo)) return;
            // A variable that was never set reads as "", so the first message gets no separator.
            string currentText = Extension.GetVariable<string>(saveErrorTo, "");
            // The duplicate test is a substring check, so "A" is skipped when the variable already
            // holds "AB".
            if (suppressDuplicates&&currentText.Contains(text))
            {
                return;
            }
            // Example: "" then "A" gives "A", and then "B" gives "A | B".
            if (!string.IsNullOrEmpty(currentText)) currentText += " | ";
            currentText += text;
            Extension.SetVariable<string>(saveErrorTo, currentText);
        }
        #endregion
        #region CompareToCustomValue
        /// <summary>
        /// Returns true when xPathValue passes the relation. Regex relations use rex; enum
        /// relations use the [custom_enum...] prefixes of the raw custom value, looking first in
        /// the profile's CustomEnums and then in external files. Comparison relations use
        /// rex.ToString(), i.e. the custom value text.
        /// </summary>
        private bool CompareToCustomValue(IWorkflowActivity activity, Regex rex, string xPathValue, string xPathExtEnum, CustomRelation op, string customValueUnhandled)
        {
            // Each relation returns or breaks; a break falls through to the final return false.
            switch (op)
            {
                // No relation means the value must match the regex.
                case CustomRelation.notset:
                    if (rex.IsMatch(xPathValue))
                    {
                        return true;
                    }
                    break;
                // match supports three enum forms and otherwise a plain regex. The three prefixes
                // differ at their 13th character, so none of them is mistaken for another.
                case CustomRelation.match:
                    // Exact membership in the named enumeration.
                    if (customValueUnhandled.StartsWith("[custom_enum]"))
                    {
                        // Replace removes the prefix wherever it occurs, e.g.
                        // "[custom_enum]colors" gives the key "colors".
                        string enumkey = customValueUnhandled.Replace("[custom_enum]", "");
                        // A key found in the profile's enumerations is never looked up in external
                        // files, even when the value is missing from the profile list.
                        if (_profileData.CustomEnums != null && _profileData.CustomEnums.ContainsKey(enumkey))
                            return _profileData.CustomEnums[enumkey].Contains(xPathValue);
                        else
                            return CheckExternalEnumeration(activity,enumkey, xPathValue, xPathExtEnum, false);
                    }
                    else if (customValueUnhandled.StartsWith("[custom_enum_ignorecase]"))
                    {
                        // The same key extraction as the exact form.
                        string enumkey = customValueUnhandled.Replace("[custom_enum_ignorecase]", "");
                        // Profile values are compared ignoring case; no hit falls through to the
                        // final return false.
                        if (_profileData.CustomEnums != null && _profileData.CustomEnums.ContainsKey(enumkey))
                        {
                            foreach (string enumval in _profileData.CustomEnums[enumkey])
                            {

                                if (xPathValue.Equals(enumval, StringComparison.InvariantCultureIgnoreCase))
                                    return true;
                            }
                        }
                        else
                            return CheckExternalEnumeration(activity,enumkey, xPathValue, xPathExtEnum, false, true);
                    }
                    else if (customValueUnhandled.StartsWith("[custom_enum_regex]"))
                    {
                        // Each enumeration entry is a regex pattern, and any single match passes
                        // the value.
                        string enumkey = customValueUnhandled.Replace("[custom_enum_regex]", "");
                        if (_profileData.CustomEnums != null && _profileData.CustomEnums.ContainsKey(enumkey))
                        {
                            foreach (string enumval in _profileData.CustomEnums[enumkey])
                            {
                                // Example: entries "^A\d+$" and "^B" pass "A12" and "Bx".
                                if (Regex.IsMatch(xPathValue, enumval))
                                    return true;
                            }

                        }
                        else
                            return CheckExternalEnumeration(activity,enumkey, xPathValue, xPathExtEnum, true);
                    }
                    else if (rex.IsMatch(xPathValue))
                    {
                        return true;
                    }
                    break;
                // nomatch is the inverse of match for all three enum forms and for the regex.
                case CustomRelation.nomatch:
                    if (customValueUnhandled.StartsWith("[custom_enum]"))
                    {
                        string enumkey = customValueUnhandled.Replace("[custom_enum]", "");
                        if (_profileData.CustomEnums != null && _profileData.CustomEnums.ContainsKey(enumkey))
                            return !_profileData.CustomEnums[enumkey].Contains(xPathValue);
                        else
                            return !CheckExternalEnumeration(activity, enumkey, xPathValue, xPathExtEnum, false);
                    }
                    else if (customValueUnhandled.StartsWith("[custom_enum_ignorecase]"))
                    {
                        // Passes only when no profile entry equals the value ignoring case.
                        string enumkey = customValueUnhandled.Replace("[custom_enum_ignorecase]", "");
                        if (_profileData.CustomEnums != null && _profileData.CustomEnums.ContainsKey(enumkey))
                        {
                            foreach (string enumval in _profileData.CustomEnums[enumkey])
                            {
                                if (xPathValue.Equals(enumval,StringComparison.InvariantCultureIgnoreCase))
                                    return false;
                            }
                            // Reached when no entry matched, so the value passes.
                            return true;
                        }
                        else
                            return !CheckExternalEnumeration(activity, enumkey, xPathValue, xPathExtEnum, false,true);
                    }
                    else if (customValueUnhandled.StartsWith("[custom_enum_regex]"))
                    {
                        // Passes only when no entry pattern matches the value.
                        string enumkey = customValueUnhandled.Replace("[custom_enum_regex]", "");
                        if (_profileData.CustomEnums != null && _profileData.CustomEnums.ContainsKey(enumkey))
                        {
                            foreach (string enumval in _profileData.CustomEnums[enumkey])
                            {
                                if (Regex.IsMatch(xPathValue, enumval))
                                    return false;
                            }
                            // Reached when no pattern matched, so the value passes.
                            return true;
                        }
                        else
                            return !CheckExternalEnumeration(activity, enumkey, xPathValue, xPathExtEnum, true);

                    }
                    else if (!rex.IsMatch(xPathValue))
                    {
                        return true;
                    }
                    break;
                // eq compares the pattern text literally, e.g. custom value "1.0" passes "1.0" but
                // not "1x0", although as a regex "." would match any character.
                case CustomRelation.eq:
                    if (rex.ToString().Equals(xPathValue))
                    {
                        return true;
                    }
                    break;
                // Like eq but ignoring case, e.g. "ABC" passes "abc".
                case CustomRelation.eqic:
                    if (rex.ToString().Equals(xPathValue, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                    break;
                // ge passes when the value is at least the custom value. The comparison is numeric
                // when both sides are numeric by Misc.IsNumeric and Convert.ToInt32; otherwise it
                // is a culture-sensitive string comparison.
                case CustomRelation.ge:
                    // Both sides must pass IsNumeric for a numeric comparison; otherwise the
                    // string comparison below applies.
                    if (Misc.IsNumeric(rex.ToString()) && Misc.IsNumeric(xPathValue))
                    {
                        // Numeric example: custom "10" and value "9" gives 9 >= 10, false.
                        return (Convert.ToInt32(xPathValue) >= Convert.ToInt32(rex.ToString()));
                    }
                    // String example: custom "b" and value "c" gives a negative CompareTo, so ge
                    // passes.
                    if (rex.ToString().CompareTo(xPathValue) <= 0)
                    {
                        return true;
                    }
                    break;
                // gt uses the same rules as ge but with a strict comparison.
                case CustomRelation.gt:
                    if (Misc.IsNumeric(rex.ToString()) && Misc.IsNumeric(xPathValue))
                    {
                        return (Convert.ToInt32(xPathValue) > Convert.ToInt32(rex.ToString()));
                    }
                    if (rex.ToString().CompareTo(xPathValue) < 0)
                    {
                        return true;
                    }
                    break;
                // le passes when the value is at most the custom value, with the same numeric and
                // string rules.
                case CustomRelation.le:
                    if (Misc.IsNumeric(rex.ToString()) && Misc.IsNumeric(xPathValue))
                    {
                        return (Convert.ToInt32(xPathValue) <= Convert.ToInt32(rex.ToString()));
                    }
                    if (rex.ToString().CompareTo(xPathValue) >= 0)
                    {
                        return true;
                    }
                    break;
                // lt uses the same rules as le but with a strict comparison.
                case CustomRelation.lt:
                    if (Misc.IsNumeric(rex.ToString()) && Misc.IsNumeric(xPathValue))
                    {
                        return (Convert.ToInt32(xPathValue) < Convert.ToInt32(rex.ToString()));
                    }
                    if (rex.ToString().CompareTo(xPathValue) > 0)
                    {
                        return true;
                    }
                    break;
                // ne uses the culture-sensitive string comparison only, so numeric values such as
                // "01" and "1" are not equal.
                case CustomRelation.ne:
                    if (rex.ToString().CompareTo(xPathValue) != 0)
                    {
                        return true;
                    }
                    break;
                // concat always passes; CheckXPathValue then appends the value to saveTo.
                case CustomRelation.concat:
                    return true; // To be processed above, as concat was valid.
                // Combined flag values and any other value not listed fail.
                default:
                    break;
            }
            // Reached after any break, meaning the value did not pass.
            return false;
        }
        #endregion

        #region CheckExternalEnumeration
        /// <summary>
        /// Checks a value against an external enumeration named by fileName. With an [xml] or
        /// [xml_with_dtd] marker the value is looked up through XPath in that XML file on every
        /// call. Otherwise the named text file is read once per case mode into _externalEnums, one
        /// entry per line, and later calls use the cached set.
        /// </summary>
        private bool CheckExternalEnumeration(IWorkflowActivity activity,string fileName, string value, string xPathExtEnum, bool useRegex, bool ignoreCase = false)
        {
            // The cache is created here if Initialize has not set it up yet.
            if (_externalEnums == null)
            {
                _externalEnums = new Dictionary<string, HashSet<string>>();
            }
            // The markers are found anywhere in the name and every occurrence is removed, e.g.
            // "[xml]C:\enum.xml" gives "C:\enum.xml".
            if (fileName.Contains("[xml]"))
            {
                //Reading externals as XML with a path given
                return CheckExternalXPath(activity, fileName.Replace("[xml]", ""), value, xPathExtEnum, useRegex, ignoreCase, false);
            }
            else if (fileName.Contains("[xml_with_dtd]"))
            {
                //Reading externals as XML with a path given
                return CheckExternalXPath(activity, fileName.Replace("[xml_with_dtd]", ""), value, xPathExtEnum, useRegex, ignoreCase, true);
            }
            // The lines are kept lower-cased for ignoreCase, so each case mode has its own entry.
            string enumKey = ignoreCase ? "[ignorecase]" + fileName : fileName;
            // The key gets an "[ignorecase]" prefix in ignore-case mode, so the same file is
            // cached once as given and once lower-cased.
            if (!_externalEnums.ContainsKey(enumKey))
            {
                //Reading simple text file
                if (File.Exists(fileName))
                {
                    // A read failure returns false for this call only.
                    try
                    {
                        // The entry is added before reading. If reading fails part way, the partly
                        // filled set stays cached and later calls use it without reading again.
                        _externalEnums.Add(enumKey, new HashSet<string>());
                        TextReader rdr;
                        rdr = new StreamReader(fileName);
                        string line = "";

                        do
                        {
                            // Every line, including empty ones, becomes an entry, and duplicate
                            // lines collapse in the set.
                            line = rdr.ReadLine();
                            if (line != null)
                            {
                                // Lines are lower-cased with the current culture in ignore-case
                                // mode.
                                if (ignoreCase)
                                    line = line.ToLower();
                                _externalEnums[enumKey].Add(line);
                            }

                        } while (line != null);
                        // The reader is closed only after every line has been read.
                        rdr.Close();
                    }
                    catch (Exception ex)
                    {
                        // The file name is logged before the exception details.
                        Logg.Error("Error reading external enumeration from file "+fileName);
                        Logg.Exc(ex);
                        return false;
                    }
                }
                else
                {
                    // Nothing is cached for a missing file, so the next call checks again.
                    return false; //files is not existing
                }
            }
            // Exact lookup in the set, or a pattern scan in regex mode.
            if (!useRegex)
            {
                // The value is lower-cased to match the stored lines, e.g. "Red" against the line
                // "RED" compares "red" with "red".
                if (ignoreCase)
                    value = value.ToLower();
                return _externalEnums[enumKey].Contains(value);
            }
            else
            {
                // In regex mode each line is a pattern, and any single match passes. ignoreCase
                // does not apply here.
                foreach (string externalValue in _externalEnums[enumKey])
                {
                    if (Regex.IsMatch(value, externalValue))
                        return true;
                }
            }
            return false;
        }
        #endregion

        #region CheckExternalXPath
        /// <summary>
        /// Check XPath in external XML
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="fileName"></param>
        /// <param name="value"></param>
        /// <param name="xPathExtEnum"></param>
        /// <param name="useRegex"></param>
        /// <param name="ignoreCase"></param>
        /// <param name="parseDTD"></param>
        /// <returns></returns>
        private bool CheckExternalXPath(IWorkflowActivity activity, string fileName, string value, string xPathExtEnum, bool useRegex, bool ignoreCase,bool parseDTD)
        {
            // The external XML is loaded with no namespace list.
            XmlDocument enumDoc = Extension.GetXmlDocument(fileName, parseDTD, activity, null);
            // The XPath from xpath_ext_enum is evaluated with this manager, so only prefixes
            // available to it can be used.
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(fileName, parseDTD, null);
            // A file that does not load gives false.
            if (enumDoc != null)
            {
                try
                {
                    // Once set, the flag stays true for the rest of the loop.
                    bool isEnumValMatching = false;

                    // Nodes are tested in document order, and the first match ends the loop.
                    foreach (XmlNode node in enumDoc.SelectNodes(xPathExtEnum, nsmgr))
                    {
                        // Tests run in order: regex, then ignore-case, then exact. In regex mode a
                        // value that fails the pattern can still pass the equality tests.
                        if (useRegex && Regex.IsMatch(value, node.InnerText))
                            isEnumValMatching = true;
                        else if (ignoreCase && value.Equals(node.InnerText, StringComparison.InvariantCultureIgnoreCase))
                            isEnumValMatching = true;
                        else if (value.Equals(node.InnerText))
                            isEnumValMatching = true;

                        // A matching node without a parent passes at once, without storing
                        // variables.
                        if (node.ParentNode == null && isEnumValMatching)
                            return isEnumValMatching;
                        else if (node.ParentNode != null && isEnumValMatching)
                        {
                            // Push variables to memory with regex prefix if regex was used.
                            foreach (XmlNode childNode in node.ParentNode.ChildNodes)
                            {
                                // If a match is found, set all sibling nodes as variables.
                                if (!childNode.LocalName.Equals(node.LocalName))
                                {
                                    // On a match, each sibling element with a different local name
                                    // is stored as a variable. Example: root name="prod", a match
                                    // in <value> and a sibling <desc>ABC</desc> give "r_prod_desc"
                                    // = "ABC".
                                    if (useRegex)
                                    {
                                        try
                                        {
                                            // Regex mode uses the prefix "r_[regex]_". A root
                                            // without a name attribute throws, which the empty
                                            // catch skips, so no variable is stored.
                                            Extension.SetVariable<string>("r_[regex]_" + enumDoc.DocumentElement.Attributes["name"].Value + "_" + childNode.LocalName, childNode.InnerText);
                                            continue;
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                    }
                                    try
                                    {
                                        // Plain mode uses the prefix "r_"; a root without a name
                                        // attribute is skipped the same way.
                                        Extension.SetVariable<string>("r_" + enumDoc.DocumentElement.Attributes["name"].Value + "_" + childNode.LocalName, childNode.InnerText);
                                        continue;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // A match returns true after the siblings are stored; later nodes are
                            // not examined.
                            return true;
                        }

                    }
                }
                catch
                {
                    // Invalid patterns or XPath errors count as no match.
                    return false;
                }
            }
            // No node matched.
            return false;
        }


        #endregion
        #region ResolveExtNodeReference
        /// <summary>
        /// Resolves expression to inject element value found by navNode into the expression {NODE}
        /// </summary>
        /// <param name="xPathExtEnum"></param>
        /// <param name="navNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private string ResolveExtNodeReference(string xPathExtEnum, XPathNavigator navNode, XmlNamespaceManager nsmgr)
        {
            // Each "{...}" part is replaced with the value that its inner XPath selects relative
            // to the current node, e.g. "//item[@id='{@ref}']/value" with @ref="7" gives
            // "//item[@id='7']/value".
            if (xPathExtEnum.Contains("{") && xPathExtEnum.Contains("}"))
            {
                //resolve only as long as there is stuff to resolve
                while (xPathExtEnum.Contains("{") && xPathExtEnum.Contains("}"))
                {
                    //resolve reference
                    int openBrace = xPathExtEnum.IndexOf("{");
                    // Uses the first "{" and the first "}", so parts are resolved left to right,
                    // one per pass.
                    int closeBrace = xPathExtEnum.IndexOf("}");
                    // The text between the braces is used as an XPath.
                    string val = xPathExtEnum.Substring(openBrace + 1, closeBrace - openBrace - 1);
                    // Evaluated relative to the current node with the namespace manager.
                    XPathNavigator child = navNode.SelectSingleNode(val, nsmgr);
                    if (child != null)
                    {
                        // Only this part is replaced; the rest of the text is kept for the next
                        // pass.
                        xPathExtEnum = xPathExtEnum.Substring(0, openBrace) + child.Value + xPathExtEnum.Substring(closeBrace + 1);
                    }
                    else
                    {
                        // An unresolved part leaves the text, including that part and any later
                        // ones, unchanged.
                        return xPathExtEnum; //could not be resolved, use as is
                    }
                }
                return xPathExtEnum;
            }
            return xPathExtEnum;
        }
        #endregion

        #region ResolveRelativeXPath
        private string ResolveRelativeXPaths(string customValue, XPathNavigator nav)
        {
            // Runs until no placeholder is left or the outer catch stops the loop.
            while (customValue.Contains("{{xpath:"))
            {
                try
                {
                    // The search starts at the first placeholder each time.
                    int xpathStart = customValue.IndexOf("{{xpath:");
                    // The closing "}}" is searched from the opening marker onward.
                    int xpathEnd = customValue.IndexOf("}}", xpathStart);
                    // 8 is the length of "{{xpath:", so this extracts X.
                    string xpath = customValue.Substring(xpathStart + 8, xpathEnd - xpathStart - 8);
                    //do the replacement, regardless of result. In case XPath fails, we replace it with empty string
                    try
                    {
                        // Replace changes every copy of the same placeholder at once. A node that
                        // does not exist makes .Value throw, which the inner catch handles.
                        customValue = customValue.Replace("{{xpath:" + xpath + "}}", nav.SelectSingleNode(xpath).Value);
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Invalid XPath removed from custom_value: " + xpath);
                        Logg.Exc(ex);
                        // A failed XPath is replaced with "" so the placeholder loop can end and
                        // the regex can still be built.
                        customValue = customValue.Replace("{{xpath:" + xpath + "}}", ""); //substitute with empty string so the check won't crash later
                    }
                }
                catch (Exception ex)
                {
                    // A missing "}}" makes Substring throw. The loop then stops, and the partly
                    // resolved text is returned as it is.
                    Logg.Error("Invalid custom_value: " + customValue);
                    Logg.Exc(ex);
                    break;
                }
            }
            return customValue;
        }
        #endregion

        #endregion

        #endregion
    }
    #endregion
}
