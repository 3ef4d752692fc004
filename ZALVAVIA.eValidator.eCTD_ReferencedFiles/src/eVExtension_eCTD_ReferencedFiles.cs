/*
 * Runs workflow checks for eCTD submissions that compare the files referenced from XML index
 * documents against the files on disk, or against rules about where those files may lie. The
 * checks are exported through MEF and receive a rule plus module parameters. Each one resolves its
 * parameters through the shared Extension helper, stops after that when the rule is a test run,
 * and otherwise reports problems as findings. Initialize must run first, because it builds the
 * Extension object that every check uses. The two backbone-based checks read the identified
 * backbones from the runtime variable r_backbones_found and the XPath for each backbone from the
 * profile's backbone definitions.
 */
namespace ZALVAVIA.eValidator
{
    using ZALVAVIA.Automator;
    using ZALVAVIA.Automator.Globals;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Xml;

    /// <summary>
    /// Initialize combines the imported profile and runtime data into one Extension helper, which
    /// every check then uses for parameters, variables and findings; the profile's backbone
    /// definitions are also read directly.
    /// </summary>
    public class eVExtension_eCTD_ReferencedFiles
    {
        #region Import
        [Import]
        CompositionContainer _myCC;
        [Import]
        private IProfileData _profileData;
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;
        #endregion

        /// <summary>
        /// Null until Initialize runs; every check dereferences it on its first line, so calling a
        /// check before Initialize throws a NullReferenceException.
        /// </summary>
        private Extension Extension;

        private const string CATEGORY = "eCTD";
        private const string SUBJECT = "Files";
        /// <summary>
        /// These are parameter names looked up in the rule's action parameters;
        /// FindUnreferencedFiles also uses them to tell the fixed parameters apart from its
        /// file|xpath entries.
        /// </summary>
        private const string P_PATH = "path";
        private const string P_FILTER_IGNORE = "filter_ignore";
        private const string P_CHECK_MODE = "check_mode";
        private const string P_BACKBONE_KEY = "backbone_key";

        /// <summary>
        /// Creates the Extension helper from the imported profile and runtime data; the context
        /// argument is not read.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "", Parameters = "", LicKey = "eCTD")]
        public void Initialize(string context = null)
        {
            this.Extension = new ZALVAVIA.Automator.Globals.Extension(this._profileData, this._runtimeData);
        }

        /// <summary>
        /// Collects every path named by the configured XPath expressions in the listed XML files,
        /// then reports each file in the path folder tree that no reference names and that the
        /// ignore pattern does not match.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{FE8B38BC-927A-46A9-AE99-FCFDB008D546}", Category = CATEGORY, Subject = SUBJECT, Check = "Find unreferenced files", Parameters = P_PATH + "," + P_FILTER_IGNORE + ",parse_dtd,...", LicKey = "eCTD")]
        public void FindUnreferencedFiles(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // The index picks which implementation of the rule supplies the action parameters used
            // below.
            int index = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<string, ActionParam> paramValues = rule.Implementations[index].ActionParameters;

            string mask = Extension.GetParamResolved(P_PATH, paramValues, modParams, false);
            // The default "^$" matches only an empty string, so with no filter nothing is ignored.
            string filter_ignore = Extension.GetParamResolved(P_FILTER_IGNORE, paramValues, modParams, true, "^$");
            string parse_dtd = Extension.GetParamResolved("parse_dtd", paramValues, modParams, false, "true");
            // An empty resolved value is treated as true, so DTDs are parsed unless parse_dtd says
            // otherwise.
            if (string.IsNullOrEmpty(parse_dtd)) parse_dtd = "true";
            bool parseDtd = Misc.BoolFromString(parse_dtd);

            Dictionary<string, List<string>> docRefs = new Dictionary<string, List<string>>();
            // Every parameter other than the three fixed ones is read as "file|xpath", split at
            // the first bar and grouped by file, so each XML file is loaded once for all its
            // expressions; for example, "a.xml|//leaf/@href" adds "//leaf/@href" to the list for
            // "a.xml".
            foreach (var pv in paramValues)
            {
                if (pv.Key.Equals(P_PATH) || pv.Key.Equals(P_FILTER_IGNORE) || pv.Key.Equals("parse_dtd")) continue;
                string val = Extension.GetParamResolved(pv.Key, paramValues, modParams, false);
                string file = val.Substring(0, val.IndexOf("|"));
                if (!docRefs.ContainsKey(file)) docRefs.Add(file, new List<string>());
                docRefs[file].Add(val.Substring(val.IndexOf("|") + 1));
            }

            // Test runs stop here, after the parameters have been resolved, so nothing is loaded
            // or reported.
            if (rule.IsTest) return;

            Regex rxIgnore;
            try
            {
                rxIgnore = new Regex(string.IsNullOrEmpty(filter_ignore) ? "^$" : filter_ignore);
            }
            catch 
            {
                // An invalid pattern falls back to "^$", so a bad filter ignores nothing instead
                // of aborting the check.
                rxIgnore = new Regex("^$");
            }

            // Alle im Modul referenzierten Dateien sammeln
            List<string> fileNamesRefFromModul = new List<string>();
            foreach (var docRef in docRefs)
            {
                XmlDocument xdoc = new XmlDocument();
                try
                {
                    // DTD processing follows parse_dtd; with Ignore, any DTD in the file is
                    // skipped.
                    xdoc = XmlHelper.LoadXmlFile(docRef.Key, parseDtd ? DtdProcessing.Parse : DtdProcessing.Ignore);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                    XmlHelper.SetNamespaces(nsmgr, xdoc);
                    foreach (string xpath in docRef.Value)
                    {
                        foreach (XmlNode node in xdoc.SelectNodes(xpath, nsmgr))
                        {
                            string fileName = node.InnerText;
                            // Relative references are resolved against the folder of the XML file
                            // that holds them, not against the working directory.
                            if (!Path.IsPathRooted(fileName))
                            {
                                fileName = Extension.BuildFullPath(Path.GetDirectoryName(docRef.Key), fileName, true);
                            }
                            // A null result from path building drops the reference.
                            if (fileName != null)
                            {
                                // Names are stored lowercased and only once, so the later lookup
                                // is case-insensitive and duplicate references add nothing.
                                fileName = fileName.ToLower();
                                if (!fileNamesRefFromModul.Contains(fileName.ToLower())) fileNamesRefFromModul.Add(fileName.ToLower());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be loaded or queried is reported and the remaining files
                    // are still processed; references already collected from it before the failure
                    // stay in the list.
                    Extension.Finding(rule, index, I18N.L10N("i18n_rpt_cannot_load_file"), true, docRef.Key, ex.Message);
                }
            }
            // Alle im Verzeichnis vorhandenen Dateien mit denen im Modul vergleichen und auf Übereinstimmung prüfen
            List<string> filesInFolder = new List<string>(IO.EnumerateFiles(mask, "*", SearchOption.AllDirectories, null));
            // Every file in the path folder and all its subfolders is checked; each path is
            // lowercased and its directory separators turned into backslashes before the lookup,
            // so it matches only a referenced name in that same form.
            foreach (string file in filesInFolder)
            {
                // The ignore pattern is tested against the full path as enumerated, not the
                // lowercased form, so its case sensitivity follows the regex itself.
                if (!rxIgnore.IsMatch(file) && !fileNamesRefFromModul.Contains(file.ToLower().Replace(Path.DirectorySeparatorChar, '\\')))
                {
                    Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILES_NOT_REFERENCED), false, file);
                }
            }
        }

        /// <summary>
        /// Works like FindUnreferencedFiles, but takes the referenced paths from identified
        /// backbones whose Id starts with one of the comma-separated backbones prefixes, using each
        /// backbone definition's ContentXPath.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{66BB8224-0895-4EDC-AAE6-F5A52B199DC5}", Category = CATEGORY, Subject = SUBJECT, Check = "Find unreferenced files using the identified backbones", Parameters = P_PATH + ",backbones," + P_FILTER_IGNORE + ",parse_dtd", LicKey = "eCTD")]
        public void FindUnreferencedFilesUsingIdentifiedBackbones(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            int index = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<string, ActionParam> paramValues = rule.Implementations[index].ActionParameters;

            string mask = Extension.GetParamResolved(P_PATH, paramValues, modParams, false);
            // The value is split on commas without trimming, so " m1" keeps its leading space; an
            // empty value gives one empty prefix, and every Id starts with that.
            string[] backbones = Extension.GetParamResolved("backbones", paramValues, modParams, false).Split(',');

            string parse_dtd = Extension.GetParamResolved("parse_dtd", paramValues, modParams, false, "true");
            if (string.IsNullOrEmpty(parse_dtd)) parse_dtd = "true";
            bool parseDtd = Misc.BoolFromString(parse_dtd);

            // Test runs return before the ignore filter, the backbone list or any file is touched.
            if (rule.IsTest) return;

            Regex rxIgnore;
            try
            {
                // Resolved inside the try, so an invalid pattern and an empty value both end up as
                // "^$", which ignores nothing.
                string filterIgnore = Extension.GetParamResolved(P_FILTER_IGNORE, paramValues, modParams, true);
                rxIgnore = new Regex(string.IsNullOrEmpty(filterIgnore) ? "^$" : filterIgnore);
            }
            catch 
            {
                rxIgnore = new Regex("^$");
            }

            // Alle im Modul referenzierten Dateien sammeln
            List<string> fileNamesRefFromModul = new List<string>();
            Dictionary<string, BackboneDefinition> backboneDefinitions = _profileData.BackboneDefinitions;
            // The backbone list is a runtime variable filled by an earlier step; when it is
            // missing, one error finding is reported and the check ends.
            List<IdentifiedBackbone> backbonesFound = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);
            if (backbonesFound == null)
            {
                Extension.Finding(rule, index, I18N.L10N("i18n_rule_error_processing"), true, I18N.L10N("i18n_rpt_no_backbones_found"));
                return;
            }
            foreach (IdentifiedBackbone identBackbone in backbonesFound)
            {
                // Only backbones with an empty Sequence are used.
                if (string.IsNullOrEmpty(identBackbone.Sequence))
                {
                    bool passesFilter = false;
                    // The Id is lowercased but the prefixes are not, so a prefix matches only when
                    // written in lowercase; the loop keeps running after a match, which does not
                    // change the result.
                    foreach (string backbone in backbones)
                    {
                        if (identBackbone.Id.ToLower().StartsWith(backbone))
                        {
                            passesFilter = true;
                        }
                    }
                    if (passesFilter)
                    {
                        XmlDocument xdoc = new XmlDocument();
                        try
                        {
                            xdoc = XmlHelper.LoadXmlFile(identBackbone.FileName, parseDtd ? DtdProcessing.Parse : DtdProcessing.Ignore);
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                            XmlHelper.SetNamespaces(nsmgr, xdoc);
                            // A backbone Id missing from the profile's definitions throws here and
                            // is reported by the catch below; an empty ContentXPath adds no
                            // references.
                            if (!string.IsNullOrEmpty(backboneDefinitions[identBackbone.Id].ContentXPath))
                            {
                                foreach (XmlNode node in xdoc.SelectNodes(backboneDefinitions[identBackbone.Id].ContentXPath, nsmgr))
                                {
                                    if (!string.IsNullOrEmpty(node.InnerText))
                                    {
                                        string fileName = node.InnerText;
                                        if (!Path.IsPathRooted(fileName))
                                        {
                                            // Relative references are resolved against the folder
                                            // of the backbone file.
                                            fileName = IO.BuildFullPath1(Path.GetDirectoryName(identBackbone.FileName), fileName);
                                        }
                                        fileName = fileName.ToLower();
                                        if (!fileNamesRefFromModul.Contains(fileName.ToLower())) fileNamesRefFromModul.Add(fileName.ToLower());
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are reported with the application path text cut out of the
                            // file name; if r_app_path is not set, the text "?" is removed
                            // instead.
                            Extension.Finding(rule, index, I18N.L10N("i18n_rpt_cannot_process_index_file"), true, identBackbone.FileName.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") + ":" + ex.Message);
                        }
                    }
                }
            }
            // Alle im Verzeichnis vorhandenen Dateien mit denen im Modul vergleichen und auf Übereinstimmung prüfen
            List<string> filesInFolder = new List<string>(IO.EnumerateFiles(mask, "*", SearchOption.AllDirectories, null));
            // Uses the same comparison as FindUnreferencedFiles; reported paths have the
            // application path text removed.
            foreach (string file in filesInFolder)
            {
                if (!rxIgnore.IsMatch(file) && !fileNamesRefFromModul.Contains(file.ToLower().Replace(Path.DirectorySeparatorChar, '\\')))
                {
                    Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILES_NOT_REFERENCED), false, file.Replace(Extension.GetVariable<string>("r_app_path", "?"), ""));
                }
            }
        }

        /// <summary>
        /// For each selected backbone, checks every referenced file against the rules named in
        /// check_mode: rooted paths, files outside the application or sequence folder, and several
        /// leaves acting on the same modified-file within one backbone or across backbones.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{B55C4D69-98E2-4B36-96FE-756998613C3D}", Category = CATEGORY, Subject = SUBJECT, Check = "Check referenced files", Parameters = P_BACKBONE_KEY + "," + P_CHECK_MODE + ",xpath_leaf,parse_dtd", LicKey = "eCTD")]
        public void CheckReferencedFile(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            int index = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<string, ActionParam> paramValues = rule.Implementations[index].ActionParameters;

            string[] backbones = Extension.GetParamResolved(P_BACKBONE_KEY, paramValues, modParams, false).Split(',');
            // check_mode is tested with Contains, so it can hold several flags at once; a mode
            // holding "multiple_operations_on_same_target_crossref" also contains, and so also
            // enables, "multiple_operations_on_same_target".
            string check_mode = Extension.GetParamResolved(P_CHECK_MODE, paramValues, modParams, false);
            string xpath_leaf = Extension.GetParamResolved("xpath_leaf", paramValues, modParams, false, "");
            string parse_dtd = Extension.GetParamResolved("parse_dtd", paramValues, modParams, false, "true");
            if (string.IsNullOrEmpty(parse_dtd)) parse_dtd = "true";
            bool parseDtd = Misc.BoolFromString(parse_dtd);

            // Per backbone Id, this maps each modified-file value to a description of the first
            // leaf recorded for it; later backbones compare against these entries to find
            // operations on the same target across backbones.
            Dictionary<string, Dictionary<string, string>> crossrefsLifecycle = new Dictionary<string, Dictionary<string, string>>();

            if (rule.IsTest) return;

            Dictionary<string, BackboneDefinition> backboneDefinitions = _profileData.BackboneDefinitions;
            List<IdentifiedBackbone> backbonesFound = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);
            if (backbonesFound == null)
            {
                Extension.Finding(rule, index, I18N.L10N("i18n_rule_error_processing"), true, I18N.L10N("i18n_rpt_no_backbones_found"));
                return;
            }
            foreach (IdentifiedBackbone identBackbone in backbonesFound)
            {
                if (string.IsNullOrEmpty(identBackbone.Sequence))
                {
                    bool passesFilter = false;
                    foreach (string backbone in backbones)
                    {
                        if (identBackbone.Id.ToLower().StartsWith(backbone))
                        {
                            passesFilter = true;
                        }
                    }
                    // In crossref mode, backbones whose Id starts with "ich_" are loaded even when
                    // the prefix filter rejects them, so their leaves are recorded for the
                    // cross-backbone comparison, but same-backbone duplicates are reported only
                    // for backbones that pass the filter.
                    if (passesFilter || (check_mode.Contains(@"multiple_operations_on_same_target_crossref") && identBackbone.Id.ToLower().StartsWith("ich_")))
                    {
                        XmlDocument xdoc = new XmlDocument();
                        try
                        {
                            xdoc = Extension.GetXmlDocument(identBackbone.FileName, parseDtd, rule, null);
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                            XmlHelper.SetNamespaces(nsmgr, xdoc);
                            if (!string.IsNullOrEmpty(backboneDefinitions[identBackbone.Id].ContentXPath))
                            {
                                foreach (XmlNode node in xdoc.SelectNodes(backboneDefinitions[identBackbone.Id].ContentXPath, nsmgr))
                                {
                                    string refFile = node.InnerText;
                                    if (!string.IsNullOrEmpty(refFile))
                                    {
                                        // The map entry for this backbone is created from its
                                        // first non-empty reference on, so the recording step
                                        // below has a dictionary to add to.
                                        if (!crossrefsLifecycle.ContainsKey(identBackbone.Id))
                                        {
                                            crossrefsLifecycle.Add(identBackbone.Id, new Dictionary<string, string>());
                                        }
                                        try
                                        {
                                            // A rooted reference is reported only when check_mode
                                            // contains "rooted", and it is still checked against
                                            // the application and sequence folders below.
                                            if (Path.IsPathRooted(refFile) && check_mode.Contains(@"rooted"))
                                            {
                                                Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILE_IS_ROOTED), false, refFile);
                                            }
                                            if (!Path.IsPathRooted(refFile))
                                            {
                                                refFile = Extension.BuildFullPath(Path.GetDirectoryName(identBackbone.FileName), refFile, false);
                                            }

                                            // The modified-file attribute is read from the parent
                                            // of the selected node, with an empty default when it
                                            // is absent.
                                            string modFile = XmlHelper.GetXmlValue(node, "../@modified-file", "");
                                            if (check_mode.Contains(@"multiple_operations_on_same_target") && !string.IsNullOrEmpty(modFile))
                                            {
                                                // Example: modFile "../0000/m1/a.pdf" with no
                                                // xpath_leaf gives
                                                // "//leaf[@modified-file='../0000/m1/a.pdf']"; the
                                                // value is inserted as it is, so one containing an
                                                // apostrophe makes the expression invalid and the
                                                // inner catch logs it.
                                                string sameTargetXPath = (string.IsNullOrEmpty(xpath_leaf) ? "//leaf" : xpath_leaf) + "[@modified-file='" + modFile + "']";
                                                string sameTargetNonAppendXPath = (string.IsNullOrEmpty(xpath_leaf) ? "//leaf" : xpath_leaf) + "[@modified-file='" + modFile + "' and @operation!='append']";
                                                XmlNodeList lstLeafs = xdoc.SelectNodes(sameTargetXPath, nsmgr);
                                                XmlNodeList lstNonAppend = xdoc.SelectNodes(sameTargetNonAppendXPath, nsmgr);
                                                // Within this backbone, two or more leaves on the
                                                // same target are reported when at least one is not
                                                // an append: one replace leaf and one append leaf
                                                // give counts 2 and 1 and are reported, while two
                                                // append leaves give 2 and 0 and are not.
                                                if ((lstLeafs.Count > 1 && lstNonAppend.Count > 0) && passesFilter)
                                                {
                                                    foreach (XmlNode n in lstLeafs)
                                                    {
                                                        Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILE_MULTIPLE_OPERATIONS), false, identBackbone.FileName + ": " + n.Attributes["ID"].Value + " - " + modFile + " (" + n.Attributes["operation"].Value + ")");
                                                    }
                                                }
                                                if (lstLeafs.Count > 0 && lstNonAppend.Count > 0)
                                                {
                                                    // Only the file name after the last slash is
                                                    // compared, so "../0000/m1/a.pdf" is matched by any
                                                    // target recorded for another backbone whose key
                                                    // ends with "a.pdf".
                                                    string modFileName = modFile.Substring(modFile.LastIndexOf("/") + 1);
                                                    foreach (var crossrefItem in crossrefsLifecycle)
                                                    {
                                                        // Only targets recorded for other, earlier-processed
                                                        // backbones are compared; both the earlier entry and
                                                        // every leaf here are reported.
                                                        if (!crossrefItem.Key.Equals(identBackbone.Id))
                                                        {
                                                            foreach (var targets in crossrefItem.Value)
                                                            {
                                                                if (targets.Key.EndsWith(modFileName))
                                                                {
                                                                    Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILE_MULTIPLE_OPERATIONS), false, targets.Value);
                                                                    foreach (XmlNode n in lstLeafs)
                                                                    {
                                                                        Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILE_MULTIPLE_OPERATIONS), false, identBackbone.FileName + ": " + n.Attributes["ID"].Value + " - " + modFile + " (" + n.Attributes["operation"].Value + ")");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Records each leaf under this backbone; Add throws
                                                // on a modified-file key already present and the
                                                // empty catch swallows that, so only the first
                                                // description per target is kept.
                                                foreach (XmlNode n in lstLeafs)
                                                {
                                                    try
                                                    {
                                                        if (!string.IsNullOrEmpty(modFile))
                                                        {
                                                            crossrefsLifecycle[identBackbone.Id].Add(modFile, identBackbone.FileName + ": " + n.Attributes["ID"].Value + " - " + modFile + " (" + n.Attributes["operation"].Value + ")");
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }

                                            // A null path from BuildFullPath skips the location
                                            // checks for this reference.
                                            if (refFile == null) continue;
                                            refFile = refFile.ToLower();
                                            // The sequence folder is checked only for files inside
                                            // the application folder, so a file outside the
                                            // application is reported at most once, under xapp.
                                            if (!Extension.IsFileInContextFolder(refFile, Extension.GetVariable<string>("r_app_path"), true))
                                            {
                                                if (check_mode.Contains(@"xapp"))
                                                {
                                                    // Findings show the reference as written in the XML,
                                                    // not the resolved path.
                                                    Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILE_IS_NOT_IN_THIS_APP), false, node.InnerText);
                                                }
                                            }
                                            else if (!Extension.IsFileInContextFolder(refFile, Extension.GetVariable<string>("r_sequence_path"), true))
                                            {
                                                if (check_mode.Contains(@"iapp"))
                                                {
                                                    Extension.Finding(rule, index, I18N.L10N(LocalDef.I18N_TXT_RPT_REFFILE_IS_NOT_IN_THIS_SEQUENCE), false, node.InnerText);
                                                }
                                            }
                                        }
                                        catch (Exception ex) 
                                        {
                                            // Errors for a single reference are only logged, not
                                            // reported as findings, and processing moves on to the
                                            // next node.
                                            Logg.Error("Error in CheckReferencedFile for " + refFile);
                                            Logg.Exc(ex);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Load failures and missing backbone definitions end processing of
                            // this backbone with one finding.
                            Extension.Finding(rule, index, I18N.L10N("i18n_rpt_cannot_load_file"), true, identBackbone.FileName + ":" + ex.Message);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resource keys passed to I18N.L10N to get the localized text of each finding raised by the
    /// reference checks.
    /// </summary>
    public static class LocalDef
    {
        public const string I18N_TXT_RPT_REFFILES_NOT_REFERENCED = "i18n_txt_rpt_reffiles_not_referenced";
        public const string I18N_TXT_RPT_REFFILE_IS_ROOTED = "i18n_txt_rpt_reffile_is_rooted";
        public const string I18N_TXT_RPT_REFFILE_IS_NOT_IN_THIS_SEQUENCE = "i18n_txt_rpt_reffile_is_not_in_this_sequence";
        public const string I18N_TXT_RPT_REFFILE_IS_NOT_IN_THIS_APP = "i18n_txt_rpt_reffile_is_not_in_this_app";
        public const string I18N_TXT_RPT_REFFILE_MULTIPLE_OPERATIONS = "i18n_txt_rpt_reffile_multiple_operations";
    }
}
