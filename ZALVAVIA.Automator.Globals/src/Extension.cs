using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.ServiceModel;
using System.Security.Cryptography.Pkcs;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZALVAVIA.Automator.Globals
{
    //! @brief This mimics a COM object with some methods we need.
    //! 
    //! One instance of this class is created per app sequence.
    //! We're not using C# extension methods because this is an interface to the VB Code so in this case a COM interface would be easier to comprehend and to change.
    public class Extension
    {
        private IProfileData _profileData;
        private IWorkflowRuntimeData _runtimeData;

        //! collection of Xpath helpers that used to assist errors reported by the Xpath checker
        public static Dictionary<string, string> XPathHelper = new Dictionary<string, string>();

        /// <summary>
        /// All sequence folders belonging to this application.
        /// Index: "0000" + seq + "0000" = seq folder including backslashes.
        /// </summary>
        /// <remarks>Please use GetListOfAllSequenceFolders, that is synchronized</remarks>
        public static SortedDictionary<string, string> ApplicationSequenceFoldersCombined = new SortedDictionary<string, string>();

        private static object _myLock = new object();

        internal string _poolURL;
        internal string _poolPath;
        internal bool _useAppPoolURL;

        public CompositionContainer Container;

        public Extension(IProfileData pd, IWorkflowRuntimeData rd)
        {
            _profileData = pd;
            _runtimeData = rd;
            _poolURL = GetVariable<string>("r_app_pool_url", "");
            _poolPath = GetVariable<string>("r_app_pool_path", "");

            _useAppPoolURL = !String.IsNullOrEmpty(_poolURL) && !String.IsNullOrEmpty(_poolPath);

            I18N.ChangeResourceCulture(_runtimeData.Get<string>("r_culture", "en"));

            Config.ReadConfig(Path.Combine(GetVariable<String>("r_config_path"), "system.config"));
            Logg.Initialize(GetVariable<String>("r_log_file", ""), Misc.BoolFromString(GetVariable<String>("r_log_enabled", "")), Misc.BoolFromString(GetVariable<String>("r_log_debug_wfe", "")));
        }

        public void FindingPDF(IWorkflowActivity activity, int implementationIndex, string file, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            Finding(activity, implementationIndex, subjectDetailsText, overrideActivitySubject, findingItems);
            // not in DRM-mode and calling task generated a PDF
            if (!_runtimeData.Get<bool>("r_baseline_optimization_do_not_write_cache", false) && activity.Implementations[implementationIndex].ActionParameters.ContainsKey("pdf"))
                OutBaselinOptimizationCache("overwrite", file + "/PDF?", activity.Name);
        }

        public void FindingEx(IWorkflowActivity activity, int implementationIndex, Dictionary<String, ActionParam> modParams, string subjectDetailsText, bool overrideActivitySubject, bool useRawText, params string[] findingItems)
        {
            string reportSubject = _profileData.ResolveVariables(activity.Implementations[implementationIndex].ReportSubjectI18N, false);

            if (modParams != null)
                reportSubject = GetModParamsResolved(reportSubject, modParams);

            string saveRuleFailedVarName = "";
            if (activity.Implementations[implementationIndex].ActionParameters.ContainsKey("save_rule_failed_to"))
            {
                string tmp = (string)activity.Implementations[implementationIndex].ActionParameters["save_rule_failed_to"].Value;
                if (!String.IsNullOrEmpty(tmp))
                    saveRuleFailedVarName = tmp;
            }

            if (String.IsNullOrEmpty(reportSubject) || overrideActivitySubject)
            {
                reportSubject = subjectDetailsText;
            }

            if (useRawText)
                _runtimeData.Reporting.AddFindingRawText(activity.GUID, reportSubject, findingItems);
            else
                _runtimeData.Reporting.AddFinding(activity.GUID, reportSubject, findingItems);

            if (!String.IsNullOrEmpty(saveRuleFailedVarName))
                SetBoolResult(saveRuleFailedVarName, true);
        }

        //! Adds a finding to the report, exactly the same to AddFinding of WorkflowReporting.cs.
        //!
        //! Should be called as restricted as possible to avoid inlined duplicates in the report.
        public void Finding(IWorkflowActivity activity, int implementationIndex, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            FindingEx(activity, implementationIndex, null, subjectDetailsText, overrideActivitySubject, false, findingItems);
        }

        public void FindingWithDuplicatesEx(IWorkflowActivity activity, int implementationIndex, Dictionary<String, ActionParam> modParams, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            string reportSubject = _profileData.ResolveVariables(activity.Implementations[implementationIndex].ReportSubjectI18N, false);

            if (modParams != null)
                reportSubject = GetModParamsResolved(reportSubject, modParams);

            string saveRuleFailedVarName = "";
            if (activity.Implementations[implementationIndex].ActionParameters.ContainsKey("save_rule_failed_to"))
            {
                string tmp = (string)activity.Implementations[implementationIndex].ActionParameters["save_rule_failed_to"].Value;
                if (!String.IsNullOrEmpty(tmp))
                    saveRuleFailedVarName = tmp;
            }

            if (String.IsNullOrEmpty(reportSubject) || overrideActivitySubject)
            {
                reportSubject = subjectDetailsText;
            }

            _runtimeData.Reporting.AddFindingWithDuplicates(activity.GUID, reportSubject, findingItems);

            if (!String.IsNullOrEmpty(saveRuleFailedVarName))
                SetBoolResult(saveRuleFailedVarName, true);
        }

        //! Adds a finding to the report, exactly the same to AddFindingWithDuplicates of WorkflowReporting.cs.
        //!
        //! Should be called as restricted as possible to avoid inlined duplicates in the report.
        public void FindingWithDuplicates(IWorkflowActivity activity, int implementationIndex, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            FindingWithDuplicatesEx(activity, implementationIndex, null, subjectDetailsText, overrideActivitySubject, findingItems);
        }

        //! Adds a finding for an application deeplinking, if deeplinking is applicable for the application (not due to QC).
        //! If deeplinking (most of the time) is not applicable because it will be a duplicate ridiculous finding or duplicate findings to the known past deeplinking findings, the
        //! FindingDeepLC is called with false and the rule will be processed to anything else. If it is known that the current application has no deeplinking issue, 
        //! the onebox rule can be simply passed with all application indication its work on. In the passing case the game ends here...
        public void FindingDeepLC(IWorkflowActivity activity, bool suppressPastFindings, int implementationIndex, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            if (suppressPastFindings == false) // for e.g. document reference should be deeplinked, but it should not be reported as a finding!
            {
                Finding(activity, implementationIndex, subjectDetailsText, overrideActivitySubject, findingItems);
            }
            else // the caller wants to report the finding only when deeplinking is not core issue due to QC existing. In this case the rule finishes here
            {
                bool matchFound = false;
                string thisSequence = GetVariable<string>("r_app_sequence");
                string seqPattern = thisSequence + "#";
                foreach (string item in findingItems)
                {
                    if (item.Contains(seqPattern)) // we found it: the previous sequence info is there
                    {
                        // now our output is needed
                        matchFound = true;
                        break;
                    }
                }

                // finally create a finding if needed...
                if (matchFound)
                    Finding(activity, implementationIndex, subjectDetailsText, overrideActivitySubject, findingItems);

            } // end of 'deeplinking is truly present as issue'
        } // end of 'Finding method for deep linking action'

        //! Adds a finding of a Cumulative non-duplicated for cumulative JP applications
        //!
        //! the default reporting is the same as Finding, but suppressPastFindings is checked whether the first findingItem is in the reportSubject if this method is called.
        //!
        //! That is to avoid duplucation in a Cumulative application report, where the reportSubject is usually the first findingItem (otherwise than present report bug).
        public void FindingCumulativeJP(IWorkflowActivity activity, bool suppressPastFindings, int implementationIndex, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            if (suppressPastFindings == false) // if wanted to show finding...
            {
                Finding(activity, implementationIndex, subjectDetailsText, overrideActivitySubject, findingItems);
            }
            else // suppress finding if sequence is reported in the reportSubject, as this is the most cases what we find for example duplicate valid events
            {
                if (subjectDetailsText.ToLower().Contains(GetVariable<string>("r_sequence_path", "??").ToLower()))
                {
                    // okay then, this is a GLB-JP cumulative and we want to silently report finding
                    Finding(activity, implementationIndex, subjectDetailsText, overrideActivitySubject, findingItems);
                } // otherwise, nothing should happens.
            } // end of 'supress finding'            
        } // end of Finding for cumulative JP method



        //! Adds an info to the report, similar to Finding.
        //!
        //! There can be multiple calls of Info, the caller is responsible to call it not too often as every represents a line.
        public void Info(IWorkflowActivity activity, int implementationIndex, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            InfoEx(activity, implementationIndex, null, subjectDetailsText, overrideActivitySubject, false, findingItems);
        }

        public void InfoEx(IWorkflowActivity activity, int implementationIndex, Dictionary<String, ActionParam> modParams, string subjectDetailsText, bool overrideActivitySubject, bool useRawText, params string[] findingItems)
        {
            string reportSubject = _profileData.ResolveVariables(activity.Implementations[implementationIndex].ReportSubjectI18N, false);

            if (modParams != null)
                reportSubject = GetModParamsResolved(reportSubject, modParams);

            if (String.IsNullOrEmpty(reportSubject) || overrideActivitySubject)
            {
                reportSubject = subjectDetailsText;
            }

            if (useRawText)
                _runtimeData.Reporting.AddInfoRawText(activity.GUID, reportSubject, findingItems);
            else
                _runtimeData.Reporting.AddInfo(activity.GUID, reportSubject, findingItems);
        }
        /// <summary>
        /// Appends a informational finding to a rule. Duplicate findings may be added several times. Duplicate
        /// findings grouping in the publisher.
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="implementationIndex"></param>
        /// <param name="subjectDetailsText"></param>
        /// <param name="overrideActivitySubject"></param>
        /// <param name="findingItems"></param>
        public void InfoWithDuplicates(IWorkflowActivity activity, int implementationIndex, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            InfoWithDuplicatesEx(activity, implementationIndex, null, subjectDetailsText, overrideActivitySubject, findingItems);
        }

        /// <summary>
        /// Appends a informational finding to a rule. Duplicate findings may be added several times. Duplicate
        /// findings grouping in the publisher. Clones the activity subject and resolves the mod_params.
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="implementationIndex"></param>
        /// <param name="subjectDetailsText"></param>
        /// <param name="overrideActivitySubject"></param>
        /// <param name="findingItems"></param>
        public void InfoWithDuplicatesEx(IWorkflowActivity activity, int implementationIndex, Dictionary<String, ActionParam> modParams, string subjectDetailsText, bool overrideActivitySubject, params string[] findingItems)
        {
            string reportSubject = _profileData.ResolveVariables(activity.Implementations[implementationIndex].ReportSubjectI18N, false);

            if (modParams != null)
                reportSubject = GetModParamsResolved(reportSubject, modParams);

            if (String.IsNullOrEmpty(reportSubject) || overrideActivitySubject)
            {
                reportSubject = subjectDetailsText;
            }

            _runtimeData.Reporting.AddInfoWithDuplicates(activity.GUID, reportSubject, findingItems);
        }

        public string GetParamResolved(string paramName, Dictionary<String, ActionParam> actionParams, Dictionary<String, ActionParam> modParams, bool isRegExScope = false)
        {
            paramName = paramName.ToLower();
            if (!actionParams.ContainsKey(paramName))
                Logg.Error("Parameter not found:" + paramName);

            string value = actionParams[paramName].Value.ToString();
            if (modParams != null)
            {
                if (modParams.ContainsKey(paramName))
                {
                    value = modParams[paramName].Value.ToString();
                }
                int safeGuard = 0;
                while (value.Contains("[mod_param:") && safeGuard++ < 10)
                {
                    // Recursive / multiple resolving allowed here, but only for mod_params
                    foreach (KeyValuePair<String, ActionParam> entry in modParams)
                    {
                        value = value.Replace(String.Format("[mod_param:{0}]", entry.Key), entry.Value.Value.ToString());
                    }
                }

                safeGuard = 0;
                while (value.Contains("[mod_param_lc:") && safeGuard++ < 10)
                {
                    // Lower case of mod_param
                    foreach (KeyValuePair<String, ActionParam> entry in modParams)
                    {
                        value = value.Replace(String.Format("[mod_param_lc:{0}]", entry.Key), entry.Value.Value.ToString().ToLower());
                    }
                }
            }

            return _profileData.ResolveVariables(value, isRegExScope);
        }

        public string GetModParamsResolved(string text, Dictionary<String, ActionParam> modParams)
        {
            string value = text;
            if (modParams != null)
            {
                    int safeGuard = 0;
                while (value.Contains("[mod_param:") && safeGuard++ < 10)
                {
                    // Recursive / multiple resolving allowed here, but only for mod_params
                    foreach (KeyValuePair<String, ActionParam> entry in modParams)
                    {
                        value = value.Replace(String.Format("[mod_param:{0}]", entry.Key), entry.Value.Value.ToString());
                    }
                }

                safeGuard = 0;
                while (value.Contains("[mod_param_lc:") && safeGuard++ < 10)
                {
                    // Lower case of mod_param
                    foreach (KeyValuePair<String, ActionParam> entry in modParams)
                    {
                        value = value.Replace(String.Format("[mod_param_lc:{0}]", entry.Key), entry.Value.Value.ToString().ToLower());
                    }
                }
            }
            return value;
        }

        public string GetParamResolved(string paramName, Dictionary<String, ActionParam> actionParams, Dictionary<String, ActionParam> modParams, bool isRegExScope, string defaultValue)
        {
            paramName = paramName.ToLower();
            if (!actionParams.ContainsKey(paramName))
                return defaultValue;
            return GetParamResolved(paramName, actionParams, modParams, isRegExScope);
        }

        public string GetParam(string paramName, Dictionary<String, ActionParam> actionParams, Dictionary<String, ActionParam> modParams)
        {
            paramName = paramName.ToLower();
            string value = actionParams[paramName].Value.ToString();
            if (modParams != null)
            {
                if (modParams.ContainsKey(paramName))
                {
                    value = modParams[paramName].Value.ToString();
                }
            }
            return value;
        }

        public string GetParam(string paramName, Dictionary<String, ActionParam> actionParams, Dictionary<String, ActionParam> modParams, string defaultValue)
        {
            paramName = paramName.ToLower();
            if (!actionParams.ContainsKey(paramName))
                return defaultValue;
            return GetParam(paramName, actionParams, modParams);
        }

        public string GetFindingsHelpInfo(XPathNavigator node, XmlNamespaceManager nsmgr, string findingsHelper, string findingText = "")
        {
            string findingResults = findingText;

            if (!String.IsNullOrEmpty(findingsHelper))
            {
                string findingsHelperOriginal = findingsHelper;
                string[] parameters = findingsHelper.Split(new char[] { '|' });

                #region error handling

                if (String.IsNullOrEmpty(parameters[0]))
                    return findingResults;


                if (parameters.Length > 1)         // otherwise take finding text only as it is, this is usefull for testing, if you want to test the finding text as it is, use only |, e.g. short description|
                {
                    List<string> finalParam1 = new List<string>();
                    for (int curParamNo = 1; curParamNo < parameters.Length; curParamNo++)
                    {
                        string curParam = parameters[curParamNo].Trim();
                        string id = "";
                        if (curParam.StartsWith("{xph:"))
                        {
                            id = curParam.Substring(5, curParam.IndexOf("}") - 5);
                            curParam = curParam.Substring(curParam.IndexOf("}") + 1); // => param without xph:
                        }

                        if (curParam.Equals("{context}"))
                        {
                            finalParam1.Add(ResolveXPathHelper(id, findingText));
                        }
                        else
                        {
                            XPathNavigator helper = node.SelectSingleNode(curParam, nsmgr);
                            if (helper != null)
                            {
                                finalParam1.Add(ResolveXPathHelper(id, helper.Value));
                            }
                        }
                    }

                    try
                    {
                        findingResults = String.Format(I18N.L10N(parameters[0]), finalParam1.ToArray());
                    }
                    catch
                    {
                        // do notthing, because you find out after if something whent wrong
                    }

                    #endregion
                }
                else
                {
                    findingResults = findingsHelper;
                }
            }

            if (findingResults == null)
                findingResults = "";

            return findingResults;
        }

        // New: 2010-01-19
        // Returns a string looking like this: ID="0001" xlink:href="0001.hmm..." operation="new". All information is returned if available in the XindiceNavigator.
        public string GetLeafDescriptionFromNav(XPathNavigator leaf, XmlNamespaceManager nsmgr)
        {
            string ldesc = "";
            string xmlns = leaf.LookupNamespace("");
            string xlink = leaf.LookupNamespace("xlink");
            string id = leaf.GetAttribute("ID", "");
            string href = leaf.GetAttribute("xlink:href", "");
            string op = leaf.GetAttribute("operation", "");
            string title = leaf.SelectSingleNode("xxx:title", nsmgr) != null ? leaf.SelectSingleNode("xxx:title", nsmgr).Value : null;

            if (!String.IsNullOrEmpty(id)) ldesc = ldesc + "ID=[" + id + "] ";
            if (!String.IsNullOrEmpty(href)) ldesc = ldesc + "xlink:href=[" + href + "] ";
            if (!String.IsNullOrEmpty(op)) ldesc = ldesc + "operation=[" + op + "] ";
            if (!String.IsNullOrEmpty(title)) ldesc = ldesc + "Title=[" + title + "]";

            return ldesc;
        }
        // New: 2010-01-19
        // Returns a string looking like this: ID="0001" xlink:href="0001.hmm..." operation="new". All information is returned if available in the XmlNode(XmlNodeRoot).
        public string GetLeafDescription(XmlNode leaf, XmlNamespaceManager nsmgr)
        {
            string ldesc = "";
            string id = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("@ID", nsmgr));
            string href = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("@xlink:href", nsmgr));
            string op = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("@operation", nsmgr));
            string title = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("xxx:title", nsmgr));

            if (!String.IsNullOrEmpty(id)) ldesc = ldesc + "ID=[" + id + "] ";
            if (!String.IsNullOrEmpty(href)) ldesc = ldesc + "xlink:href=[" + href + "] ";
            if (!String.IsNullOrEmpty(op)) ldesc = ldesc + "operation=[" + op + "] ";
            if (!String.IsNullOrEmpty(title)) ldesc = ldesc + "Title=[" + title + "]";

            return ldesc;
        }
        // New: 2010-06-29
        // Returns a string looking like this: ID="108385" modified-file="txt\an_analysis_report.pdf" operation="new". All information is returned if available in the XmlNode(XmlNodeRoot) and valid.
        public string GetLeafDescription_ModifiedFile(XmlNode leaf, XmlNamespaceManager nsmgr)
        {
            string ldesc = "";
            string id = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("@ID", nsmgr));
            string modfile = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("@modified-file", nsmgr));
            string op = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("@operation", nsmgr));
            string title = XmlHelper.ValueFromNode<string>(leaf.SelectSingleNode("xxx:title", nsmgr));

            if (!String.IsNullOrEmpty(id)) ldesc = ldesc + "ID=[" + id + "] ";
            if (!String.IsNullOrEmpty(modfile)) ldesc = ldesc + "modified-file=[" + modfile + "] ";
            if (!String.IsNullOrEmpty(op)) ldesc = ldesc + "operation=[" + op + "] ";
            if (!String.IsNullOrEmpty(title)) ldesc = ldesc + "Title=[" + title + "]";

            return ldesc;
        }

        public XmlNamespaceManager GetXmlNameSpaceManager(string file, bool parseDTD = true, string namespaces = null)
        {
            if (String.IsNullOrEmpty(file))
                return null;
            if (file.StartsWith("<"))
                return null;

            if (GetVariable<bool>("p_disable_xml_cache", false))
            {
                string xmlContent = "";
                if (file.StartsWith("p_") || file.StartsWith("r_"))
                {
                    xmlContent = GetVariable<string>(file, "");
                }

                try
                {
                    XmlDocument xmlDoc;
                    if (String.IsNullOrEmpty(xmlContent))
                    {
                        xmlDoc = XmlHelper.LoadXmlFile(file, parseDTD ? DtdProcessing.Parse : DtdProcessing.Ignore);
                    }
                    else
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlContent);
                    }
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    XmlHelper.SetNamespaces(nsmgr, xmlDoc);

                    if (!String.IsNullOrEmpty(namespaces))
                    {
                        foreach (string ns in namespaces.Split('|'))
                        {
                            try
                            {
                                string key = ns.Split('=')[0];
                                string value = ns.Split('=')[1];

                                nsmgr.AddNamespace(key, value);
                            }
                            catch
                            {
                            }
                        }
                    }

                    return nsmgr;
                }
                catch (Exception ex)
                {
                    Logg.Error("Could not load xml file: " + file);
                    Logg.Exc(ex);

                    return null;
                }
            }
            else
            {
                return GetVariable<XmlNamespaceManager>(String.Format("[nsmgr][ParseDTD={0}]{1}", parseDTD, file), null);
            }
        }

        public XmlDocument GetXmlDocument(string file, bool parseDTD, IWorkflowActivity activity, string namespaces = null)
        {
            if (String.IsNullOrEmpty(file))
                return null;
            if (file.StartsWith("<"))
                return null;

            XmlDocument xmlDoc = GetVariable<XmlDocument>(String.Format("[xdoc][ParseDTD={0}]{1}", parseDTD, file), null);
            XmlNamespaceManager nsmgr = GetVariable<XmlNamespaceManager>(String.Format("[nsmgr][ParseDTD={0}]{1}", parseDTD, file), null);

            string xmlContent = "";
            if (file.StartsWith("p_") || file.StartsWith("r_"))
            {
                xmlContent = GetVariable<string>(file, "");
            }

            if (GetVariable<bool>("p_disable_xml_cache", false))
                xmlDoc = null;

            if (xmlDoc == null || nsmgr == null || !String.IsNullOrEmpty(namespaces))
            {
                try
                {
                    if (String.IsNullOrEmpty(xmlContent))
                    {
                        xmlDoc = XmlHelper.LoadXmlFile(file, parseDTD ? DtdProcessing.Parse : DtdProcessing.Ignore);
                    }
                    else
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlContent);
                    }

                    if (String.IsNullOrEmpty(xmlContent) && !String.IsNullOrEmpty(file) && !new FileInfo(file).Name.StartsWith("stf-", StringComparison.InvariantCulture))
                    {
                        if (!GetVariable<bool>("p_disable_xml_cache", false))
                            SetVariable(String.Format("[xdoc][ParseDTD={0}]{1}", parseDTD, file), xmlDoc);
                    }
                    else
                    {
                        nsmgr = null; // to have always parsed xml and newly created nsmgr
                    }

                    if (!GetVariable<bool>("p_disable_xml_cache", false))
                    {
                        if (nsmgr == null || !String.IsNullOrEmpty(namespaces))
                        {
                            nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                            XmlHelper.SetNamespaces(nsmgr, xmlDoc);
                            if (!String.IsNullOrEmpty(namespaces))
                            {
                                foreach (string ns in namespaces.Split('|'))
                                {
                                    try
                                    {
                                        string key = ns.Split('=')[0];
                                        string value = ns.Split('=')[1];

                                        nsmgr.AddNamespace(key, value);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                            SetVariable(String.Format("[nsmgr][ParseDTD={0}]{1}", parseDTD, file), nsmgr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    xmlDoc = null;
                    Logg.Error("Could not load xml file: " + file);
                    Logg.Exc(ex);
                }
            }

            return xmlDoc;
        }

        public XPathNavigator GetXPathNavigator(string file, bool parseDTD, IWorkflowActivity activity, string namespaces = null)
        {
            if (String.IsNullOrEmpty(file))
                return null;
            if (file.StartsWith("<"))
                return null;

            XPathNavigator xpathNav = GetVariable<XPathNavigator>(String.Format("[xpathnavigator][ParseDTD={0}]{1}", parseDTD, file), null);
            XmlNamespaceManager nsmgr = GetVariable<XmlNamespaceManager>(String.Format("[nsmgr][ParseDTD={0}]{1}", parseDTD, file), null);

            string xmlContent = "";
            if (file.StartsWith("p_") || file.StartsWith("r_"))
            {
                xmlContent = GetVariable<string>(file, "");
            }

            if (GetVariable<bool>("p_disable_xml_cache", false))
                xpathNav = null;

            if (xpathNav == null || nsmgr == null || !String.IsNullOrEmpty(namespaces))
            {
                try
                {
                    XmlDocument xmlDoc;

                    if (String.IsNullOrEmpty(xmlContent))
                    {
                        xmlDoc = XmlHelper.LoadXmlFile(file, parseDTD ? DtdProcessing.Parse : DtdProcessing.Ignore);
                    }
                    else
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlContent);
                    }

                    xpathNav = xmlDoc.CreateNavigator();

                    if (String.IsNullOrEmpty(xmlContent) && !String.IsNullOrEmpty(file) && !new FileInfo(file).Name.StartsWith("stf-", StringComparison.InvariantCulture))
                    {
                        if (!GetVariable<bool>("p_disable_xml_cache", false))
                            SetVariable(String.Format("[xpathnavigator][ParseDTD={0}]{1}", parseDTD, file), xpathNav);
                    }
                    else
                    {
                        nsmgr = null; // to have always parsed xml and newly created nsmgr
                    }

                    if (!GetVariable<bool>("p_disable_xml_cache", false))
                    {
                        if (nsmgr == null || !String.IsNullOrEmpty(namespaces))
                        {
                            nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                            XmlHelper.SetNamespaces(nsmgr, xmlDoc);
                            if (!String.IsNullOrEmpty(namespaces))
                            {
                                foreach (string ns in namespaces.Split('|'))
                                {
                                    try
                                    {
                                        string key = ns.Split('=')[0];
                                        string value = ns.Split('=')[1];

                                        nsmgr.AddNamespace(key, value);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                            SetVariable(String.Format("[nsmgr][ParseDTD={0}]{1}", parseDTD, file), nsmgr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    xpathNav = null;
                    Logg.Error("Could not load xml file: " + file);
                    Logg.Exc(ex);
                }
            }

            return xpathNav;
        }

        //! function to retrieve a specific sequence index file associated with the current index file and the required sequence to retrieve
        //! where no index file exists. it returns an empty string
        public string GetPreviousIndexFile(string currentIndexFile, string format = null)
        {
            string sequence = GetVariable<string>("r_app_sequence");
            string seqInitial = GetVariable<string>("r_app_sequence_initial");
            if (!Misc.IsNumeric(sequence)) // when we are in non-normative operation, there is no sequence defined
                return "";
            int sequence_int = Convert.ToInt32(sequence);

            // pad the sequences with zeros
            int seqInitial_int = 0;
            Int32.TryParse(seqInitial, out seqInitial_int);
            // loop through the required look back sequences to see if index files exist, load the first index file that is found
            for (int seqLookBack = sequence_int - 1; seqLookBack >= seqInitial_int; seqLookBack--)
            {
                string prevSeqIndexFile = GetSpecifiedIndexFile((format == null) ? seqLookBack.ToString("0000") : seqLookBack.ToString(format), currentIndexFile);
                if (!(String.IsNullOrEmpty(prevSeqIndexFile)))
                    if (prevSeqIndexFile.Equals(currentIndexFile, StringComparison.InvariantCultureIgnoreCase) == false)
                        return prevSeqIndexFile; // found it
            }

            return "";
        }

        //! function to retrieve a specific sequence index file associated with the current index file and the required sequence to retrieve
        //! where no index file exists. it returns an empty string
        public string GetSpecifiedIndexFile(string sequence, string currentIndexFile)
        {
            string fileName = "";
            string appPath = GetVariable<string>("r_app_path").ToLower();
            string seqFolderName = GetVariable<string>("r_sequence_path_backslash").ToLower();
            string appPaths = GetVariable<string>("r_alternative_root_paths", "");
            string[] appPathsArray = null;
            if (!String.IsNullOrEmpty(appPaths))
                appPathsArray = appPaths.ToLower().Split('|');
            string currentSequence = GetVariable<string>("r_app_sequence");

            // get the seq folder for the current index file
            string currentSeqDirName = eCTD.GetSequenceFromFilePath(currentIndexFile, appPath, appPaths);

            if (!appPath.EndsWith("\\"))
                appPath += "\\";

            currentIndexFile = currentIndexFile.ToLower();
            // if the index file is with the required sequence then return this
            if (currentSeqDirName.Equals(sequence))
            {
                return currentIndexFile;
            }
            else
            {
                // the index file needs to be built from the required sequence folder, checking several alternatives
                if (currentIndexFile.StartsWith(appPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName = currentIndexFile.Replace(appPath + currentSequence, appPath + sequence);
                    if (File.Exists(fileName) && fileName.Equals(currentIndexFile) == false)
                        return fileName; // found it

                    if (appPathsArray != null && appPathsArray.Length > 0)
                    {
                        foreach (string runpath in appPathsArray)
                        {
                            if(String.IsNullOrEmpty(runpath))
                                continue;
                            // check for sporadic syncronization issues, where some jouj come from alt reg path and there is also a similar in the main
                            fileName = currentIndexFile.Replace(appPath + currentSequence, (!runpath.EndsWith("\\") ? runpath + "\\" : runpath) + sequence);
                            if (File.Exists(fileName) && fileName.Equals(currentIndexFile) == false)
                                return fileName; // found it
                        }
                    }
                }

                // now check for the case where application is stored in an alternative path
                if (appPathsArray != null && appPathsArray.Length > 0)
                {
                    // ok, app is stored in an alternative path so try simply extract the file name. Check the following:
                    // 1. does the file exist in this alternative path?
                    // 2. or does the file exist in the main athena path?
                    // 3. or does file exist in another alternative path
                    foreach (string runpath in appPathsArray)
                    {
                        if (String.IsNullOrEmpty(runpath))
                            continue;
                        if (currentIndexFile.StartsWith(runpath, StringComparison.InvariantCultureIgnoreCase) && String.IsNullOrEmpty(runpath) == false)
                        {
                            // 1
                            fileName = currentIndexFile.Replace(Path.Combine(runpath, currentSeqDirName), Path.Combine(runpath, sequence));
                            if (File.Exists(fileName) && fileName.Equals(currentIndexFile) == false)
                                return fileName; // found it

                            // 2
                            fileName = currentIndexFile.Replace(Path.Combine(runpath, currentSeqDirName), Path.Combine(appPath, sequence));
                            if (File.Exists(fileName) && fileName.Equals(currentIndexFile) == false)
                                return fileName; // found it

                            // 3 check if file available in any other alternative path
                            foreach (string runpath3 in appPathsArray)
                            { // the other alternative paths
                                fileName = currentIndexFile.Replace(Path.Combine(appPath, currentSeqDirName), Path.Combine(runpath3, sequence));
                                if (File.Exists(fileName) && fileName.Equals(currentIndexFile) == false)
                                    return fileName; // found it

                            }
                        }
                    } // end of 'alt reg path application'
                } // end of 'app sequence folders'

            } // end of 'none-current sequence index file'
            // the index files should better not be created as to do so could create additional xml parsing issues
            // if the sequence file is not in the normal app, or not exists, it will return an empty string
            return "";
        }

        // a version of ResolveIndexReference working for 'include leaf' references. it returns the referred file or data.
        // note, that it is generic version, it reads the referred file also if not include node!
        public string ResolveIndexReference(IWorkflowActivity activity, string href, string backboneFileName)
        {
            string sXmlFile = "";
            string sXmlID = "";

            // get embedded href
            int pos = href.IndexOf("#");
            if (pos > 0)
            {
                sXmlFile = href.Substring(0, pos);
                sXmlID = href.Substring(pos + 1);

                sXmlFile = BuildFullPath(new FileInfo(backboneFileName).DirectoryName, sXmlFile, true);
                if (FileExists(sXmlFile))
                {
                    XmlDocument xmlIncludedDoc = GetXmlDocument(sXmlFile, true, activity, null);
                    XmlNamespaceManager nsmgrIncluded = GetXmlNameSpaceManager(sXmlFile, true, null);
                    if (nsmgrIncluded == null || xmlIncludedDoc == null)
                    {
                        Logg.Error(String.Format("Could not load xml file {0}", sXmlFile));
                        return null;
                    }

                    XmlNode leaf = xmlIncludedDoc.SelectSingleNode(String.Format("//xxx:leaf[@ID='{0}']", sXmlID), nsmgrIncluded);
                    if (leaf != null)
                    {
                        string newHref = XmlHelper.GetXmlValue(leaf, "@xlink:href", nsmgrIncluded, "");
                        if (!String.IsNullOrEmpty(newHref))
                            return Path.Combine(new FileInfo(sXmlFile).DirectoryName, newHref.Replace("/", "\\")); // replace possible / with \ as FileInfo class does not understand /
                    }
                }
            }

            return null;
        }
        //! Checks if a certain file is part of the intended sequence. This is dangerous as it accesses the the global variables of r_sequence_path
        //! by intention, do not use this method from other extensions but passing file names as the script does.
        public bool IsFileInSequenceFolder(string strHREF, int iSequence, string strIndexFile, bool returnTrueForInvalidPath = false, string format = "0000")
        {
            FileInfo fInfo;
            string mainPath = GetVariable<string>("r_app_path");
            string strappPath = GetVariable<string>("r_alternative_root_paths", "");
            try
            {
                fInfo = new FileInfo(strIndexFile);
            }
            catch
            {
                // Invalid path
                return returnTrueForInvalidPath;
            }

            // Keep only the filename.
            int n = strHREF.IndexOf("#");
            if (n > 0)
            {
                strHREF = strHREF.Substring(0, n);
            }

            // Check if this eCTD has alternative paths, this is used to determinate whether a combined list has to be created later
            GetListOfAllSequenceFolders(mainPath);

            if (ApplicationSequenceFoldersCombined.ContainsKey(iSequence.ToString(format)))
            {
                string check = BuildFullPath(fInfo.DirectoryName, strHREF, false);
                string checkAlt = !String.IsNullOrEmpty(strappPath) ? check.Replace(mainPath, strappPath) : check;
                return (check.StartsWith(ApplicationSequenceFoldersCombined[iSequence.ToString(format)], StringComparison.InvariantCultureIgnoreCase) ||
                        checkAlt.StartsWith(ApplicationSequenceFoldersCombined[iSequence.ToString(format)], StringComparison.InvariantCultureIgnoreCase));

            }
            else
                return false;       // Not found --> false
        }
        // A version of IsFileInSequenceFolder - just more generic
        public bool IsFileInContextFolder(string file, string context, bool returnTrueForInvalidPath = false)
        {
            FileInfo fInfo;
            string mainPath = GetVariable<string>("r_app_path");
            string appPaths = GetVariable<string>("r_alternative_root_paths", "");
            try
            {
                fInfo = new FileInfo(file);
            }
            catch
            {
                // Invalid path
                return returnTrueForInvalidPath;
            }

            if (!String.IsNullOrEmpty(fInfo.DirectoryName))
            {
                // Compared with backslashes, as the callers build their paths (Mono gives '/').
                string check = fInfo.DirectoryName.Replace(Path.DirectorySeparatorChar, '\\');
                if (!check.EndsWith("\\")) check += "\\";

                try
                {
                    context = context.Replace(Path.DirectorySeparatorChar, '\\');
                    if (!context.EndsWith("\\")) context += "\\";
                    if (check.StartsWith(context, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                }

                if (appPaths != null)
                {
                    foreach (string runpath in appPaths.Split('|'))
                    {
                        if (String.IsNullOrEmpty(runpath))
                            continue;

                        string path = context.Replace(mainPath, runpath);
                        if (check.StartsWith(path, StringComparison.InvariantCultureIgnoreCase))
                            return true;
                    }
                }
            }

            return false;       // Not found --> false
        }

        ///! Checks whether a file or path exists or not in any activated alternatibe path
        ///! This is quite similar to what system.io.file.exists tells us but also considers alternative file roots
        public bool FileExists(string file)
        {
            if (String.IsNullOrEmpty(file))
                return false;

            string appPath = GetVariable<string>("r_app_path");
            string appPaths = GetVariable<string>("r_alternative_root_paths", "");
            string seqPath = GetVariable<string>("r_app_sequence", "");
            try
            {
                if (System.IO.File.Exists(file))
                {
                    if(GetVariable<bool>("r_enforce_altroot", false) && IsFileInContextFolder(file, appPath, false))
                    {
                        if(IsFileInContextFolder(file, GetVariable<string>("r_sequence_path", ""), false))
                        {
                            return true;
                        }
                    }
                    else
                        return true;
                }

                // now that file actually does not exist in workspace we need to check one more thing, 
                // because there might be filesystem redirection issues perfom a check whether sequence really exists in base onlybecause of a .exe is 32 Bit on x64 it does not find
                // the alternative file system view, therefore we can check this case here for runtime errors. If the applicatioj is

                // preferred alternative filesystem view does not work well togehter with message's significant folder when
                // the message is located in an alternative file systemview such as Wow6432Node e.g. 
                // workaround: Simply check whether the application .exe is not in alternative path, if yes cancel whole thing after module's task was done
                try
                {
                    if (Directory.Exists(Path.Combine(appPath, GetSequenceFromFilePath(Path.GetFullPath(file)))) && !GetVariable<bool>("r_enforce_altroot", false))
                        return false;
                }
                catch
                {
                    return false;
                }

                // now check if file exists in alternative paths where an eCTD could be strapped
                if (appPaths != null)
                {
                    foreach (string runpath in appPaths.Split('|'))
                    {
                        if (String.IsNullOrEmpty(runpath))
                            continue;
                        string check = file.Replace(appPath, runpath);
                        if (System.IO.File.Exists(check))
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false; // nothing left. We return false
        }

        //! Builds a full path by appending a second path to a first path. Checks for existence if the sequence folder needs to be handled as well.
        //!
        //! This function contains a faulty implementation but cannot be solved in an generic way. If it is known that the second path is a file,
        //! put an "a" or another character behind the la\\ slashes are required otherwise the last path is always cut.
        //! Better would be to use an simple indication on how many directories up, will be dropped for example up( 2 ) to go up two directories and not more complicated
        //! path transforamtions.
        public string BuildFullPath(string strPath1, string strPath2, bool checkExistence = false)
        {
            if (String.IsNullOrEmpty(strPath1))
                return "";

            if (String.IsNullOrEmpty(strPath2))
            {
                return (checkExistence ? "" : strPath1);
            }

            // strPath1: The base path
            // strPath2: The relative to append to the base
            try
            {
                if (Path.IsPathRooted(strPath2))
                {
                    // its a full URL, not need to build it
                    if (checkExistence)
                        return LocateFile(strPath2);
                    return strPath2;
                }

                if (strPath1.Substring(strPath1.Length - 1, 1).Equals("\\"))
                {
                    strPath1 = strPath1.Substring(0, strPath1.Length - 1);
                }
                strPath1 = strPath1.Replace("/", "\\");
                strPath2 = strPath2.Replace("/", "\\");

                // remove all back subfolder paths
                while (true)
                {
                    if (strPath2.StartsWith("..\\"))
                    {
                        int it = strPath1.LastIndexOf("\\");
                        if (it >= 0)
                        {
                            if (it == 0)
                                strPath1 = "";
                            if (it > 0)
                                strPath1 = strPath1.Substring(0, it);
                        }

                        strPath2 = strPath2.Substring(3);
                    }
                    else
                        break;
                }

                if (checkExistence)
                {
                    return LocateFile(strPath1 + "\\" + strPath2);
                }
                else
                {
                    return strPath1 + "\\" + strPath2;
                }
            }
            catch (Exception ex)
            {
                Logg.Error("Error building path from " + strPath1 + " -and- " + strPath2);
                Logg.Exc(ex);

                return "";
            }
        }

        ///! Check whether file does exit in current application or in some alternative file root folder.
        ///! When it does, the return value is the full path to the existing file if not an empty string.
        public string LocateFile(string file)
        {
            if (String.IsNullOrEmpty(file))
                return null;

            string appPath = GetVariable<string>("r_app_path");
            string appPaths = GetVariable<string>("r_alternative_root_paths", "");
            string seqPath = GetVariable<string>("r_app_sequence", "");
            try
            {
                if (System.IO.File.Exists(file))
                {
                    if (GetVariable<bool>("r_enforce_altroot", false) && IsFileInContextFolder(file, appPath, false))
                    {
                        if (IsFileInContextFolder(file, GetVariable<string>("r_sequence_path", ""), false))
                        {
                            return file;
                        }
                    }
                    else
                        return file;
                }

                // now that file actually does not exist in workspace we need to check one more thing, 
                // because there might be filesystem redirection issues perfom a check whether sequence really exists in base onlybecause of a .exe is 32 Bit on x64 it does not find
                // the alternative file system view, therefore we can check this case here for runtime errors. If the applicatioj is

                // preferred alternative filesystem view does not work well togehter with message's significant folder when
                // the message is located in an alternative file systemview such as Wow6432Node e.g. 
                // workaround: Simply check whether the application .exe is not in alternative path, if yes cancel whole thing after module's task was done
                try
                {
                    if (Directory.Exists(Path.Combine(appPath, GetSequenceFromFilePath(Path.GetFullPath(file)))) && !GetVariable<bool>("r_enforce_altroot", false))
                    {
                        return null;
                    }
                }
                catch
                {
                    return null;
                }

                // now check if file exists in alternative paths where an eCTD could be strapped
                if (appPaths != null)
                {
                    foreach (string runpath in appPaths.Split('|'))
                    {
                        if (String.IsNullOrEmpty(runpath))
                            continue;

                        string check = file.Replace(appPath, runpath);
                        if (System.IO.File.Exists(check))
                            return check;
                    }
                }
            }
            catch (Exception ex)
            {
                Logg.Error("Error locating file " + file);
                Logg.Exc(ex);
            }

            return null; // nothing left. We return null
        }

        /// <summary>
        /// Scans the application directory, searches for sequence folders and returns a list of them. The list is sorted and will
        /// include alternative file roots if the there are alternative paths for this eCTD for example in case of combined REG-LOCs
        ///  NOTE this cannot more be a simple function call as as ApplicationSequenceFoldersCombined was pre-built in the script before
        /// </summary>
        public SortedDictionary<string, string> GetListOfAllSequenceFolders(string appPath)
        {
            lock (_myLock)
            {
                //! Checks if there are more than one alternative path and if there are, treats it like a combined file root context of two or more deliveries within one folder root.
                // this algorithms brings other modules to the wrong outcomes, they will not find sequences located in alternative roots. This is done by intention
                // if alterantive roots are in general allowed!
                if (ApplicationSequenceFoldersCombined != null && ApplicationSequenceFoldersCombined.Count > 0)
                    return ApplicationSequenceFoldersCombined;

                string altPaths = GetVariable<string>("r_alternative_root_paths", "");

                // by default, we take the application path as first one
                string[] altPathsArray = null;
                if (!String.IsNullOrEmpty(altPaths))
                {
                    altPathsArray = altPaths.Split('|');
                }

                // Always: Get all sequence
                DirectoryInfo[] seqDirs = new DirectoryInfo(appPath).GetDirectories("*.*", SearchOption.TopDirectoryOnly);
                foreach (DirectoryInfo seqDir in seqDirs)
                {
                    if (GetVariable<bool>("r_enforce_altroot", false) && !seqDir.Name.Equals(GetVariable<string>("r_app_sequence", "")))
                    {
                        continue; // if enforce enabled, skip walk other sequence CREATE CORRECT GLB->REG ALT REFS!!
                    }

                    ApplicationSequenceFoldersCombined.Add(seqDir.Name, seqDir.FullName);
                }

                // Check for alternative root paths 
                if (altPathsArray != null)
                {
                    for (int i = 0; i < altPathsArray.Length; i++)
                    {
                        if (String.IsNullOrEmpty(altPathsArray[i]))
                            continue;
                        try
                        {
                            // get the list of appfolders in this specific subfolder
                            DirectoryInfo[] appSeqDirsplus = new DirectoryInfo(altPathsArray[i]).GetDirectories("*.*", SearchOption.TopDirectoryOnly);
                            foreach (DirectoryInfo appSeqDir in appSeqDirsplus)
                            {
                                // add these sequence folders - they will not be added if their apps seq doubled, as we use 
                                // --> redundant eCTDs...and double sequences should not exist in eCTDs
                                // however, if double content would exist in case of an alternative file roots from two REGs, we assume both sequences to be equal...which is true for combined LOC
                                if (!ApplicationSequenceFoldersCombined.ContainsKey(appSeqDir.Name))
                                {
                                    ApplicationSequenceFoldersCombined.Add(appSeqDir.Name, appSeqDir.FullName);
                                }
                                else if(GetVariable<bool>("r_enforce_altroot", false))
                                {
                                    // if we want to have the alt root folder, overwrite main path
                                    if(!appSeqDir.Name.Equals(GetVariable<string>("r_app_sequence", "")))
                                        ApplicationSequenceFoldersCombined[appSeqDir.Name] = appSeqDir.FullName;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logg.Error("Error checking alternative seq folder");
                            Logg.Exc(ex);
                        }
                    }
                }

                return ApplicationSequenceFoldersCombined;
            }
        }

        //! Finds an index file based on a (standard) backbone or a file name
        //!
        //! The most simple way to call this method is to give "backbone" just the value given by the profile, and the mattching definition file will be loaded (eg. "eu-eee-xep-d5").
        //! Otherwise, you can give a part of the definition to match first (along with the resolve part) (eg. "gbri-gbrv-um-d2" instead of "gbri-gbrv-um-d2 (Blinded version)").
        //! Alternatively, you can provide the index file itself, in format that can be resolved through the profile (such as "p_app_path", "r_app_path", or full file name)
        public string GetIndexFileFromBackboneKeyOrFile(IWorkflowActivity activity, int implementationIndex, string backboneKeyOrFile, bool reportFinding)
        {
            if (String.IsNullOrEmpty(backboneKeyOrFile))
                return null;
            List<IdentifiedBackbone> backbonesFound = GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

            int fileLength = 0;
            string resultFileName = backboneKeyOrFile;
            if (backbonesFound != null && !resultFileName.Contains(">"))
            {
                foreach (IdentifiedBackbone bdef in backbonesFound)
                {
                    if (!String.IsNullOrEmpty(bdef.Sequence))
                        continue;

                    if (bdef.Id.ToLower().StartsWith(backboneKeyOrFile))
                        return bdef.FileName;
                }
            }

            if (resultFileName.StartsWith("p_") || resultFileName.StartsWith("r_"))
            {
                return resultFileName;
            }
            // def: if no > was found then indirection by definitions is not intended
            if (!resultFileName.Contains("<"))
            {
                // now we can safely attempt to look for that file name
                string indexFile = LocateFile(resultFileName);
                if (indexFile != null)
                    return indexFile;
            }

            // we did neither find in our known backbones nor a file / actualbackbone etc. and reportFinding true
            if (reportFinding)
            {
                if (resultFileName.Contains("<"))
                {
                    Finding(activity, implementationIndex, "You cannot load an XML string directly. Please use indirection!", true, resultFileName.Substring(0, Math.Min(resultFileName.Length, 50)) + "...");
                }
                else
                {
                    resultFileName = backboneKeyOrFile;
                    // replacing file name with nice backbone definition name if available
                    foreach (KeyValuePair<string, BackboneDefinition> entry in _profileData.BackboneDefinitions)
                    {
                        if (entry.Key.Equals(backboneKeyOrFile))
                        {
                            resultFileName = _profileData.ResolveVariables(entry.Value.IndexFiles);
                            break;
                        }
                        else if (entry.Key.StartsWith(backboneKeyOrFile))
                        {
                            resultFileName = _profileData.ResolveVariables(entry.Value.IndexFiles);
                            break;
                        }
                    }
                    if (resultFileName.Equals(backboneKeyOrFile))
                    {
                        Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_file"), true, resultFileName);
                    }
                    else
                    {
                        Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_required_backbone"), true, Misc.GetReportStringFromRegex(resultFileName));
                    }
                }
            }

            Logg.Error(String.Format("File not found: {0}", resultFileName));
            return null;
        }
        //! Accesses activity's action parameter enhanced implementation index if defined, else returns activity's actual action parameter index
        public int GetActionParamsIndex(IWorkflowActivity activity, Dictionary<String, ActionParam> modParams)
        {
            if (modParams != null && modParams.ContainsKey("r_implementationindex"))
                return (int)modParams["r_implementationindex"].Value;
            return activity.ActualParamIndex;
        }

        //! Loads a validator naming file either from files in the profile, with some indirection logic by naming file definitions and backbone file definitions
        public XmlDocument LoadValidatorNamingFile(string key)
        {
            if (_profileData.NamingFilesEmbedded.ContainsKey(key))
            {
                return _profileData.NamingFilesEmbedded[key];
            }
            else
            {
                if (_profileData.BackboneDefinitions.ContainsKey(key))
                {
                    if (_profileData.NamingFilesEmbedded.ContainsKey(_profileData.BackboneDefinitions[key].NamingFile))
                    {
                        return _profileData.NamingFilesEmbedded[_profileData.BackboneDefinitions[key].NamingFile];
                    }
                }

                string filePath = "";
                if (_profileData.BackboneDefinitions.ContainsKey(key))
                    filePath = Path.Combine(Path.Combine(Config.ConfigPath, "Naming"), _profileData.BackboneDefinitions[key].NamingFile);
                else
                    filePath = Path.Combine(Path.Combine(Config.ConfigPath, "Naming"), key);

                if (!File.Exists(filePath))
                {
                    Logg.Error("File not found:" + filePath);
                    return null;
                }

                XmlDocument xmlDoc = new XmlDocument();
                using (XmlTextReader reader = new XmlTextReader(filePath))
                {
                    xmlDoc.Load(filePath);
                    reader.Close();
                }
                return xmlDoc;

            }
        }

        public string ResolveRegexMatches(string expression)
        {
            string orgExpression = expression;

            try
            {
                for (int idx = expression.IndexOf("is_match[regex="); idx >= 0; idx = expression.IndexOf("is_match[regex="))
                {
                    int commaIdx = expression.IndexOf(",value=", idx);
                    string rx = _profileData.ResolveVariables(expression.Substring(idx + "is_match[regex=".Length, commaIdx - idx - "is_match[regex=".Length), true);
                    Regex r = new Regex(rx);

                    int closingBraketIdx = expression.IndexOf("]", commaIdx + ",value=".Length);
                    string s = expression.Substring(commaIdx + ",value=".Length, closingBraketIdx - commaIdx - ",value=".Length);
                    s = _profileData.ResolveVariables(s);
                    if (r.IsMatch(s))
                    {
                        expression = expression.Substring(0, idx) + " True " + expression.Substring(closingBraketIdx + "]".Length);
                    }
                    else
                    {
                        expression = expression.Substring(0, idx) + " False " + expression.Substring(closingBraketIdx + "]".Length);
                    }
                }

                Logg.Info(String.Format("Regular expression in condition. Org: {0} Resolved: {1}", orgExpression, expression));
                return expression;
            }
            catch (Exception ex)
            {
                Logg.Error("Error resolving regular expression in condition expression: " + orgExpression);
                Logg.Exc(ex);

                return orgExpression;
            }
        }

        public string ResolveCompare(string expression)
        {
            string orgExpression = expression;

            try
            {
                foreach (string program in "eq_num[|le_num[|lt_num[|ne_num[|gt_num[|ge_num[|eq_str[|le_str[|lt_str[|ne_str[|gt_str[|ge_str[".Split('|'))
                {
                    int idx = expression.IndexOf(program);
                    while (idx >= 0)
                    {
                        int commaIdx = expression.IndexOf(",", idx);
                        int closingBraketIdx = expression.IndexOf("]", commaIdx + ",".Length);
                        string valueA = _profileData.ResolveVariables(expression.Substring(idx + program.Length, commaIdx - idx - program.Length));
                        string valueB = _profileData.ResolveVariables(expression.Substring(commaIdx + ",".Length, closingBraketIdx - commaIdx - ",".Length));
                        bool result = false;

                        switch (program)
                        {
                            case "eq_num[":
                                {
                                    double dValueA, dValueB;
                                    try
                                    {
                                        dValueA = Convert.ToDouble(valueA, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    try
                                    {
                                        dValueB = Convert.ToDouble(valueB, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    result = (dValueA == dValueB);
                                    break;
                                }
                            case "ne_num[":
                                {
                                    double dValueA, dValueB;
                                    try
                                    {
                                        dValueA = Convert.ToDouble(valueA, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    try
                                    {
                                        dValueB = Convert.ToDouble(valueB, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    result = (dValueA != dValueB);
                                    break;
                                }
                            case "le_num[":
                                {
                                    double dValueA, dValueB;
                                    try
                                    {
                                        dValueA = Convert.ToDouble(valueA, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    try
                                    {
                                        dValueB = Convert.ToDouble(valueB, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    result = (dValueA <= dValueB);
                                    break;
                                }
                            case "lt_num[":
                                {
                                    double dValueA, dValueB;
                                    try
                                    {
                                        dValueA = Convert.ToDouble(valueA, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    try
                                    {
                                        dValueB = Convert.ToDouble(valueB, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    result = (dValueA < dValueB);
                                    break;
                                }
                            case "ge_num[":
                                {
                                    double dValueA, dValueB;
                                    try
                                    {
                                        dValueA = Convert.ToDouble(valueA, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    try
                                    {
                                        dValueB = Convert.ToDouble(valueB, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    result = (dValueA >= dValueB);
                                    break;
                                }
                            case "gt_num[":
                                {
                                    double dValueA, dValueB;
                                    try
                                    {
                                        dValueA = Convert.ToDouble(valueA, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    try
                                    {
                                        dValueB = Convert.ToDouble(valueB, new CultureInfo("en-US"));
                                    }
                                    catch
                                    {
                                        result = false;
                                        break;
                                    }
                                    result = (dValueA > dValueB);
                                    break;
                                }

                            case "eq_str[":
                                {
                                    result = (valueA.Equals(valueB));
                                    break;
                                }
                            case "ne_str[":
                                {
                                    result = (!valueA.Equals(valueB));
                                    break;
                                }

                            case "le_str[":
                                {
                                    result = (valueA.CompareTo(valueB) <= 0);
                                    break;
                                }
                            case "lt_str[":
                                {
                                    result = (valueA.CompareTo(valueB) < 0);
                                    break;
                                }
                            case "ge_str[":
                                {
                                    result = (valueA.CompareTo(valueB) >= 0);
                                    break;
                                }
                            case "gt_str[":
                                {
                                    result = (valueA.CompareTo(valueB) > 0);
                                    break;
                                }

                            default:
                                result = false;
                                break;
                        }

                        if (result == true)
                        {
                            expression = expression.Substring(0, idx) + " True " + expression.Substring(closingBraketIdx + "]".Length);
                        }
                        else
                        {
                            expression = expression.Substring(0, idx) + " False " + expression.Substring(closingBraketIdx + "]".Length);
                        }

                        idx = expression.IndexOf(program);
                    }
                }

                Logg.Info(String.Format("Compare operations resolved in Condition. Org: {0} Resolved: {1}", orgExpression, expression));
                return expression;
            }
            catch (Exception ex)
            {
                Logg.Error("Error resolving compare operations in condition expression: " + orgExpression);
                Logg.Exc(ex);

                return orgExpression;
            }
        }

        private string ReplaceNonBoolElements(string expression, string replaceWith)
        {
            for (int idx = expression.IndexOf("{{"); idx >= 0; idx = expression.IndexOf("{{"))
            {
                int closingBraketIdx = expression.IndexOf("}}", idx);
                expression = expression.Substring(0, idx) + " False " + expression.Substring(closingBraketIdx + 2);
            }
            return expression;
        }

        //! Evaluates a condition expression for false formats, for example like: eq_num[{p_min_national_ct_number},0]. It calls ResolveRegexMatches, ResolveCompare internally and resolves the profile.
        public bool EvaluateCondition(string conditionExpression)
        {
            if (!String.IsNullOrEmpty(conditionExpression))
            {
                // we need for the next step: resolve is_matches since rx information could be confused with profile variables
                string rxResolved = ResolveRegexMatches(conditionExpression);

                // now resolved compare conntructs so that resolving does not destroy parameter containing > or <
                string compareResolved = ResolveCompare(rxResolved);

                // no resolve profile finally all is left
                string resolved = _profileData.ResolveVariables(compareResolved);

                return BooleanEvaluator.Evaluate(ReplaceNonBoolElements(resolved, "False"));
            }

            return true;
        }

        public void OutFile(string param)
        {
            string outfile = "";
            string format = "append";
            string mode = "xml";
            string key = "";
            string value = "";
            string condition = "";

            string xoutfile = "file=";

            try
            {
                if (param.Contains("condition="))
                {
                    condition = param.Substring(param.IndexOf("condition=") + "condition=".Length, param.IndexOf("|") - "condition=".Length);
                    if (!EvaluateCondition(condition))
                        return;
                    param = param.Substring(param.IndexOf("|") + 1);
                }

                outfile = param.Substring(param.IndexOf(xoutfile) + xoutfile.Length, param.IndexOf("|") - xoutfile.Length);
                param = param.Substring(param.IndexOf("|") + 1);

                format = param.Substring(param.IndexOf("format=") + "format=".Length, param.IndexOf("|") - "format=".Length);
                param = param.Substring(param.IndexOf("|") + 1);

                mode = param.Substring(param.IndexOf("mode=") + "mode=".Length, param.IndexOf("|") - "mode=".Length);
                param = param.Substring(param.IndexOf("|") + 1);

                if (param.Contains("key="))
                {
                    key = param.Contains("key=") ? param.Substring(param.IndexOf("key=") + "key=".Length, param.IndexOf("|") - "key=".Length) : "";
                    param = param.Substring(param.IndexOf("|") + 1);
                }

                value = param.Substring(param.IndexOf("value=") + "value=".Length);
            }
            catch
            {
                Logg.Error("Invalid format for out-file: " + param);
                return;
            }

            OutFile(condition, outfile, format, mode, key, value);
        }

        public void OutVar(string param)
        {
            string outvar = "";
            string format = "append";
            string mode = "xml";
            string key = "";
            string value = "";
            string condition = "";

            string xoutvar = "var=";

            try
            {
                if (param.Contains("condition="))
                {
                    condition = param.Substring(param.IndexOf("condition=") + "condition=".Length, param.IndexOf("|") - "condition=".Length);
                    if (!EvaluateCondition(condition))
                        return;
                    param = param.Substring(param.IndexOf("|") + 1);
                }

                outvar = param.Substring(param.IndexOf(xoutvar) + xoutvar.Length, param.IndexOf("|") - xoutvar.Length);
                param = param.Substring(param.IndexOf("|") + 1);

                format = param.Substring(param.IndexOf("format=") + "format=".Length, param.IndexOf("|") - "format=".Length);
                param = param.Substring(param.IndexOf("|") + 1);

                mode = param.Substring(param.IndexOf("mode=") + "mode=".Length, param.IndexOf("|") - "mode=".Length);
                param = param.Substring(param.IndexOf("|") + 1);

                if (param.Contains("key="))
                {
                    key = param.Contains("key=") ? param.Substring(param.IndexOf("key=") + "key=".Length, param.IndexOf("|") - "key=".Length) : "";
                    param = param.Substring(param.IndexOf("|") + 1);
                }

                value = param.Substring(param.IndexOf("value=") + "value=".Length);
            }
            catch
            {
                Logg.Error("Invalid format for out-file: " + param);
                return;
            }

            OutVar(condition, outvar, format, mode, key, value);
        }

        public void OutFile(string file, string format, string mode, string key, string value)
        {
            OutFile("true", file, format, mode, key, value);
        }

        public void OutBaselinOptimizationCache(string mode, string key, string value)
        {
            if (_runtimeData.Get<bool>("r_baseline_optimization_do_not_write_cache", false))
                return;

            lock (_myLock)
            {
                bool append = mode.Equals("append", StringComparison.InvariantCultureIgnoreCase);

                XmlDocument xmlDocBov = _runtimeData.Get<XmlDocument>("r_baseline_optimization_cache", null);
                if (xmlDocBov == null)
                {
                    xmlDocBov = new XmlDocument();
                    xmlDocBov.AppendChild(xmlDocBov.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes"));
                    xmlDocBov.AppendChild(xmlDocBov.CreateElement("root"));
                }
                try
                {
                    key = XmlHelper.MakeStringXmlCompliant(key);
                    key = XmlHelper.ReplaceNonXmlCharsEx(key); // if it contains a weird char which the replace above not replaces, this method must clear it because like between \n xml is not legal anymore and an exception arises
                    XmlNode nodeItem;
                    if (append)
                    {
                        nodeItem = XmlHelper.Child(xmlDocBov, "item", value, XmlHelper.Attr(xmlDocBov, "key", key));
                        xmlDocBov.DocumentElement.AppendChild(nodeItem);
                    }
                    // no more overwrite must be enabled, because otherwise when we do overwriteing into use cases with this key already in this cache,
                    // it might lead to corrupt conclusions because it is not too far away from a further down the road check whether a a file is stand-alone a
                    // baseline or not. For example when a rule is based upon change mode pdf check - the key must change too like p_expression-element/new-op/pdf?
                    if (!append)
                    {
                        nodeItem = xmlDocBov.SelectSingleNode("//item[@key='" + key + "']");
                        if (nodeItem != null)
                        {
                            nodeItem.InnerText = value;
                        }
                        else
                        {
                            nodeItem = XmlHelper.Child(xmlDocBov, "item", value, XmlHelper.Attr(xmlDocBov, "key", key));
                            xmlDocBov.DocumentElement.AppendChild(nodeItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logg.Error("Error writing BOV cache! Possibly due to an invalid file name: " + key);
                    Logg.Error("Value was: " + value);
                    Logg.Exc(ex);
                }
                _runtimeData.Set<XmlDocument>("r_baseline_optimization_cache", xmlDocBov);
            }
        }

        public void OutFile(string condition, string file, string format, string mode, string key, string value)
        {
            if (!EvaluateCondition(condition))
                return;
            bool isXml = format.StartsWith("xml", StringComparison.InvariantCultureIgnoreCase);
            bool append = mode.Equals("append", StringComparison.InvariantCultureIgnoreCase);

            try
            {
                if (isXml)
                {
                    // make sure only one thread accesses the global optimization xml file
                    lock (_myLock)
                    {
                        XmlDocument xmlDocBov = new XmlDocument();
                        if (File.Exists(file))
                            xmlDocBov.Load(file);
                        else
                        {
                            xmlDocBov.AppendChild(xmlDocBov.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes"));
                            xmlDocBov.AppendChild(xmlDocBov.CreateElement("root"));
                        }

                        XmlNode nodeItem;
                        if (append)
                        {
                            nodeItem = XmlHelper.Child(xmlDocBov, "item", value, XmlHelper.Attr(xmlDocBov, "key", key));
                            if (format.Equals("xmlraw"))
                                nodeItem.InnerXml = value;

                            xmlDocBov.DocumentElement.AppendChild(nodeItem);
                        }

                        if (!append)
                        {
                            nodeItem = xmlDocBov.SelectSingleNode("//item[@key='" + key + "']");
                            if (nodeItem != null)
                            {
                                if (format.Equals("xmlraw"))
                                {
                                    nodeItem.InnerXml = value;
                                }
                                else
                                {
                                    nodeItem.InnerText = value;
                                }
                            }
                            else
                            {
                                nodeItem = XmlHelper.Child(xmlDocBov, "item", value, XmlHelper.Attr(xmlDocBov, "key", key));
                                xmlDocBov.DocumentElement.AppendChild(nodeItem);
                            }
                        }

                        xmlDocBov.Save(file);
                    }
                }
                else
                {
                    // make sure only one thread accesses the global optimization xml file
                    lock (_myLock)
                    {
                        if (append)
                        {
                            // for a textfile we can just append in-place
                            File.AppendAllLines(file, new string[] { (!String.IsNullOrEmpty(key) ? key + "|" + value : value) });
                        }
                        else
                        {
                            // for a textfile we can just overwrite in-place
                            File.WriteAllLines(file, new string[] { !String.IsNullOrEmpty(key) ? key + "|" + value : value });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logg.Error("Error in OutFile");
                Logg.Exc(ex);
            }
        }

        public void OutVar(string condition, string var, string format, string mode, string key, string value)
        {
            if (!EvaluateCondition(condition))
                return;
            bool isXml = format.Equals("xml", StringComparison.InvariantCultureIgnoreCase);
            bool append = mode.Equals("append", StringComparison.InvariantCultureIgnoreCase);

            try
            {
                if (isXml)
                {
                    // make sure only one thread accesses the global optimization xml file
                    lock (_myLock)
                    {
                        XmlDocument xmlDocBov = new XmlDocument();
                        string xmlContent = GetVariable(var + "_", "");
                        if (!String.IsNullOrEmpty(xmlContent))
                        {
                            xmlDocBov.LoadXml(xmlContent);
                        }
                        else
                        {
                            xmlDocBov.AppendChild(xmlDocBov.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes"));
                            xmlDocBov.AppendChild(xmlDocBov.CreateElement("root"));
                        }

                        XmlNode nodeItem;
                        if (append)
                        {
                            nodeItem = XmlHelper.Child(xmlDocBov, "item", value, XmlHelper.Attr(xmlDocBov, "key", key));
                            xmlDocBov.DocumentElement.AppendChild(nodeItem);
                        }

                        if (!append)
                        {
                            nodeItem = xmlDocBov.SelectSingleNode("//item[@key='" + key + "']");
                            if (nodeItem != null)
                            {
                                nodeItem.InnerText = value;
                            }
                            else
                            {
                                nodeItem = XmlHelper.Child(xmlDocBov, "item", value, XmlHelper.Attr(xmlDocBov, "key", key));
                                xmlDocBov.DocumentElement.AppendChild(nodeItem);
                            }
                        }
                        SetVariable(var + "_", xmlDocBov.OuterXml);
                        SetVariable(var, var + "_");
                    }
                }
                else
                {
                    // make sure only one thread accesses the global optimization xml file
                    lock (_myLock)
                    {
                        if (append)
                        {
                            string oldValue = GetVariable(var, "");
                            SetVariable(var, oldValue + Environment.NewLine + (!String.IsNullOrEmpty(key) ? key + "|" + value : value));
                        }
                        else
                        {
                            SetVariable(var, (!String.IsNullOrEmpty(key) ? key + "|" + value : value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logg.Error("Error in OutVar");
                Logg.Exc(ex);
            }
        }

        // extract sequence
        public string GetSequenceFromFilePath(string file)
        {
            string appPath = GetVariable<string>("r_app_path");
            string appPaths = GetVariable<string>("r_alternative_root_paths", "");
            string[] rootPaths = (appPath + "|" + appPaths).ToLower().Split(new char[] { '|' });
            file = file.ToLower();
            foreach (string rootPath in rootPaths)
            {
                if (String.IsNullOrEmpty(rootPath))
                    continue;

                if (file.StartsWith(rootPath))
                {
                    if (rootPath.EndsWith("\\"))
                        file = file.Replace(rootPath, "");
                    else
                        file = file.Replace(rootPath + "\\", "");

                    int it = file.IndexOf("\\");
                    return it >= 0 ? file.Substring(0, it) : file;
                }
            }
            return "????";
        }

        private void SetBoolResult(string saveBoolTo, bool result)
        {
            if (!String.IsNullOrEmpty(saveBoolTo))
            {
                SetVariable(saveBoolTo, result);
            }
        }

        public void SetVariable<T>(string name, T value)
        {
            if (name.StartsWith("p_"))
            {
                if (_profileData.Settings.ContainsKey(name))
                {
                    _profileData.Settings[name] = new ProfileSetting(LicenseLevel.Global, value);
                }
                else
                {
                    _profileData.Settings.Add(name, new ProfileSetting(LicenseLevel.Global, value));
                }
            }
            else
            {
                _runtimeData.Set<T>(name, value);
            }
        }

        public T GetVariable<T>(string name, T defaultValue)
        {
            if (name.StartsWith("p_"))
                return _profileData.Get<T>(name, defaultValue);
            else
                return _runtimeData.Get<T>(name, defaultValue);
        }
        public T GetVariable<T>(string name)
        {
            if (name.StartsWith("p_"))
                return _profileData.Get<T>(name);
            else
                return _runtimeData.Get<T>(name);
        }
        /// <summary>
        /// Converts an UNC file name to an url using the r_app_pool_path and r_app_pool_url parameters defined in web.config. Returns the original file when used
        /// in the WorkflowApp(not as a web application), as r_app_pool_path and r_app_pool_url are not defined in the appSettings of the WorkflowApp.config.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public string MakeURL(string s)
        {
            if (!_useAppPoolURL)
                return s;
            if (!s.ToLower().StartsWith(_poolPath.ToLower()))
                return s;

            if (_poolPath.EndsWith("\\") && !_poolURL.EndsWith("/"))
                return s.ToLower().Replace(_poolPath.ToLower(), _poolURL + "/").Replace("\\", "/");
            if (!_poolPath.EndsWith("\\") && _poolURL.EndsWith("/"))
                return s.ToLower().Replace(_poolPath.ToLower() + "\\", _poolURL).Replace("\\", "/");
            else
                return s.ToLower().Replace(_poolPath.ToLower(), _poolURL).Replace("\\", "/");
        }

        public string DecryptPassword(string encrypted)
        {
            string res = encrypted;

            try
            {
                if (String.IsNullOrEmpty(encrypted))
                    return res;

                string thumb = GetVariable<string>("p_password_certificate_thumb", "");

                if (String.IsNullOrEmpty(thumb))
                    return res;

                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection certCol = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);

                if (certCol.Count > 0)
                {
                    EnvelopedCms e = new EnvelopedCms();
                    e.Decode(Convert.FromBase64String(encrypted));
                    e.Decrypt(certCol);
                    res = Encoding.UTF8.GetString(e.ContentInfo.Content);
                }
                else
                {
                    Logg.Error("Certificate not found:" + thumb);
                }

                store.Close();
            }
            catch (Exception ex)
            {
                Logg.Info("Password decryption failed. Possible reason: A clear text password has been provided?");
                Logg.Info(ex.Message);
            }

            return res;
        }

        public bool InvokeExtensionMethod(IWorkflowActivity activity, string metaId, int implementationIndex, bool isLoopContext, bool initExtension, Dictionary<String, ActionParam> modParams)
        {
            if (Container == null)
                return false;

            bool found = false;
            foreach (Lazy<IWorkflowExtension, IWorkflowExtensionMetadata> extension in Container.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>())
            {
                for (int i = 0; i < extension.Metadata.Id.Length; i++)
                {
                    if (extension.Metadata.Id[i].Equals(metaId))
                    {
                        if (initExtension)
                            InitializeForeignExtension(extension.Metadata.Category[i] + "/" + extension.Metadata.Subject[i]);
                        extension.Value.Run(activity, modParams);
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }

            foreach (Lazy<Action<IWorkflowActivity, Dictionary<String, ActionParam>>, IWorkflowExtensionMetadata> method in Container.GetExports<Action<IWorkflowActivity, Dictionary<String, ActionParam>>, IWorkflowExtensionMetadata>("MethodExport"))
            {
                for (int i = 0; i < method.Metadata.Id.Length; i++)
                {
                    if (method.Metadata.Id[i].Equals(metaId))
                    {
                        if (isLoopContext && modParams != null)
                        {
                            ActionParam newParam = new ActionParam();
                            newParam.Name = "r_implementationindex";
                            newParam.Value = implementationIndex;
                            if (modParams.ContainsKey("r_implementationindex"))
                                modParams["r_implementationindex"].Value = implementationIndex;
                            else
                                modParams.Add("r_implementationindex", newParam);
                        }

                        if (initExtension)
                            InitializeForeignExtension(method.Metadata.Category[i] + "/" + method.Metadata.Subject[i]);
                        method.Value.Invoke(activity, modParams);
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }
            return found;
        }

        private void InitializeForeignExtension(string categoryAndSubject)
        {
            foreach (Lazy<IWorkflowExtension, IWorkflowExtensionMetadata> extension in Container.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>())
            {
                for (int i = 0; i < extension.Metadata.Id.Length; i++)
                {
                    string extCategoryAndSubject = extension.Metadata.Category[i] + "/" + extension.Metadata.Subject[i];
                    if (extCategoryAndSubject.Equals(categoryAndSubject) || categoryAndSubject.StartsWith(extension.Metadata.Category[i] + "/"))
                    {
                        extension.Value.Initialize(categoryAndSubject);
                    }
                }
            }
            foreach (Lazy<Action<string>, IWorkflowExtensionMetadata> method in Container.GetExports<Action<string>, IWorkflowExtensionMetadata>("MethodExport"))
            {
                for (int i = 0; i < method.Metadata.Id.Length; i++)
                {
                    string extCategoryAndSubject = method.Metadata.Category[i] + "/" + method.Metadata.Subject[i];
                    if (extCategoryAndSubject.Equals(categoryAndSubject) || categoryAndSubject.StartsWith(method.Metadata.Category[i] + "/"))
                    {
                        method.Value.Invoke(categoryAndSubject);
                    }
                }
            }
        }

        public void SetProgressText(IWorkflowActivity activity, String text, String jobId = null)
        {
            if (String.IsNullOrEmpty(jobId))
            {
                activity.ReportProgress(text, -1.0, -1.0);
            }
            else
            {
                try
                {
                    WorkflowServiceClient client = new WorkflowServiceClient(Config.GetAppSetting<string>("jobhandler_svc_instance_name"));
                    client.SetProgress(jobId, "-1.00 %;" + text + ";100;111", null); // as no progress can be set, "-1.00 %;" is used to scale the progress bar to full length
                    client.Close();
                }
                catch (Exception ex)
                {
                    Logg.Error("Could not create or close proxy for Workflow Service");
                    Logg.Exc(ex);
                }
            }
        }

        public void HandleError(IWorkflowActivity activity, int implementationIndex, string saveSuccessTo, string saveErrorTo, bool reportError, string errorText, Exception exc = null)
        {
            if (!String.IsNullOrEmpty(saveErrorTo))
            {
                string errorMessage = errorText;
                if (exc != null)
                    errorMessage = errorMessage + " " + exc.Message;
                SetVariable(saveErrorTo, errorMessage);
            }

            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                SetVariable(saveSuccessTo, "false");
            }

            if (reportError)
            {
                Finding(activity, implementationIndex, "Error", false, errorText);
                if (exc != null)
                    Info(activity, implementationIndex, "Error", false, exc.Message);
            }

            Logg.Error(errorText);
            if (exc != null)
                Logg.Exc(exc);
        }

        private string ResolveXPathHelper(string id, string parameter, IWorkflowActivity activity = null)
        {
            if (String.IsNullOrEmpty(id))
                return parameter;

            if (!XPathHelper.ContainsKey(id))
                return parameter;

            string xphValue = XPathHelper[id];
            xphValue = xphValue.Replace("{0}", parameter);
            if (xphValue.Contains("[xpath]") && xphValue.Contains("[file]"))
            {
                string xpath = xphValue.Substring(xphValue.IndexOf("[xpath]") + 7);
                xpath = xpath.Substring(0, xpath.LastIndexOf("[file]"));
                string file = xphValue.Substring(xphValue.LastIndexOf("[file]") + 6);
                if (file.Length < 10)
                    file = GetIndexFileFromBackboneKeyOrFile(activity, -1, file, false);

                if (String.IsNullOrEmpty(file))
                {
                    return parameter;
                }

                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc = GetXmlDocument(file, false, activity);
                    XmlNamespaceManager nsmgr = GetXmlNameSpaceManager(file, false);
                    try
                    {
                        xphValue = xmlDoc.SelectSingleNode(xpath, nsmgr).InnerText;
                    }
                    catch (Exception ex)
                    {
                        xphValue = parameter;
                        Logg.Error(xpath);
                        Logg.Exc(ex);
                    }
                }
                catch
                {
                    xphValue = parameter;
                }
            }
            return xphValue;
        }
    }
}
