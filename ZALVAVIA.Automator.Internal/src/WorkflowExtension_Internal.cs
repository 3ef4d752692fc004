using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Xml;
using ZALVAVIA.Automator.Globals;
using System.Diagnostics;
using System.Threading;
using System.ServiceModel;
using System.IO;
using System.Linq;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Workflow extension methods.
    /// </summary>
    public class WorkflowExtension_Internal
    {

        /// <summary>
        /// Manages the Workflow extensions
        /// </summary>
        [Import]
        private CompositionContainer _myCC;

        /// <summary>
        /// Provides access to profile data.
        /// </summary>
        [Import]
        private IProfileData _profileData;

        /// <summary>
        /// Provides access to runtime data.
        /// </summary>
        [Import]
        private IWorkflowRuntimeData _runtimeData;

        /// <summary>
        /// Provides acces to license data
        /// </summary>
        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Workflow extension helpers
        /// </summary>
        private Extension Extension;

        /// <summary>
        /// The maximum size in bytes of files to import.
        /// </summary>
        static Dictionary<string, int> _maxFileSize;

        /// <summary>
        /// For unit testing set a dummy WorkflowServiceClient.
        /// </summary>
        public static IWorkflowService UnitTestBatchServiceClient = null;

        /// <summary>
        /// For unit testing use a private CompositionContainer.
        /// </summary>
        public static CompositionContainer _debugCC = null;

        private const string P_PATH = "path";
        private const string P_FILE = "file";
        private const string P_FILTER = "filter";
        private const string P_CHECK_MODE = "check_mode";
        private const string P_CHECK_TYPE = "check_type";
        private const string P_SYNTAX = "syntax";

        // Category specific constants
        private const string CATEGORY = "Internal";

        #region Flow Control Extensions
        private const string FLOW_CONTROL = "Flow Control";
        #endregion
        #region Reporting Extensions
        private const string REPORTING = "Reporting";
        #endregion
        #region Job Control Extensions
        private const string JOB_CONTROL = "Job Control";
        #endregion
        #region Profile Verification Extensions
        private const string PROFILE_VERIFY = "Profile Verification";
        #endregion




        /// <summary>
        /// Initializes variable(s) used throughout the extension(s).
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "",
            Category = CATEGORY, Subject = "",
            Check = "", Parameters = "",
            LicKey = "General")]
        public void Initialize(string context = null)
        {
            // Store the maximum file size.
            if (_maxFileSize == null)
            {
                _maxFileSize = new Dictionary<String, int>();
            }
            else
            {
                _maxFileSize.Clear();
            }

            // Create our helper object
            Extension = new Extension(_profileData, _runtimeData);
        }





        #region Flow Control Extensions

        /// <summary>
        /// Sets the next rule which will be executed by the workflow
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{1C009F4C-5F55-4B4F-A7F6-3F8999DE0345}", Category = CATEGORY, Subject = FLOW_CONTROL, Check = "Set Next Rule", Parameters = "rule_guid", LicKey = "General")]
        public void SetNextRule(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters
            string guid = Extension.GetParamResolved("rule_guid", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Skip if guid is empty
            if (String.IsNullOrEmpty(guid))
            {
                return;
            }

            // Check if the guid is valid
            if (_profileData.GetActivity(guid) == null)
            {
                Logg.Error("Possible error in SetNextRule? Rule does not exist: " + guid);
            }

            // Remember the guid in a profile setting
            _profileData.Settings["p_profile_resume_at"] = new ProfileSetting(LicenseLevel.ADMIN, guid);
        }
        #endregion





        #region Reporting Extensions

        /// <summary>
        /// Adds one line of context of whatever makes it more clear what the rule did.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{23F23A7E-6E81-48B8-AF93-68E3AE510391}", Category = CATEGORY, Subject = REPORTING, Check = "Add Report Context", Parameters = "i18n,value", LicKey = "General")]
        public void AddReportContext(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String epId = Extension.GetParamResolved("i18n", actionParameters, modParams, false, "");
            String txtInput = Extension.GetParamResolved("value", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Call the Workflow's runtime data Reporting Manager
            _runtimeData.Reporting.AddContext(epId, txtInput);
        }


        /// <summary>
        /// Updates the finding for a given rule in the the reporting mechanism. Should be called after the the proessing for that rule is complete.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{D37DD038-E6F1-4B98-8C36-C092F7F6A15E}", Category = CATEGORY, Subject = REPORTING, Check = "Update Report Finding", Parameters = "rule_guid,subject,findings_counter_update,finding,save_success_to", LicKey = "General")]
        public void UpdateReportFinding(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String ruleId = Extension.GetParamResolved("rule_guid", actionParameters, modParams, false, "");
            String subject = Extension.GetParamResolved("subject", actionParameters, modParams, false, "");
            String txtInput = Extension.GetParamResolved("finding", actionParameters, modParams, false, "");
            String findingsCounterInput = Extension.GetParamResolved("findings_counter_update", actionParameters, modParams, false, "");
            String saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            bool asInfo = Misc.BoolFromString(Extension.GetParamResolved("as_info", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Number of findings
            int findingsCounter;
            // A findings counter that cannot be parsed counts as 0.
            if (!Int32.TryParse(findingsCounterInput, out findingsCounter))
            {
                findingsCounter = 0;
            }

            // Check that the rule exists and this does not work for unreported rules
            IWorkflowActivity rule = _profileData.GetActivity(ruleId);
            if (rule != null)
            {
                // Call Reporting Manager's UpdateFinding
                if (!asInfo)
                {
                    _runtimeData.Reporting.UpdateFinding(ruleId, subject, findingsCounter, new String[] { txtInput });
                }
                else
                {
                    _runtimeData.Reporting.UpdateInfo(ruleId, subject, new String[] { txtInput });
                }

                // Save success to variable
                if (!String.IsNullOrEmpty(saveSuccessTo))
                {
                    Extension.SetVariable<String>(saveSuccessTo, "true");
                }
            }
            else
            {
                Logg.Info("Could not find rule results to update finding for: " + ruleId);
                if (!String.IsNullOrEmpty(saveSuccessTo))
                {
                    Extension.SetVariable<String>(saveSuccessTo, "false");
                }
            }
        }
        #endregion





        #region Flow Control Extensions

        /// <summary>
        /// Tells the Workflow to sleep
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{515DAADF-B92E-4D5F-B530-B9FAB26EE4FB}", Category = CATEGORY, Subject = FLOW_CONTROL, Check = "Wait (sleep)", Parameters = "seconds_to_wait", LicKey = "General")]
        public void Wait(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            string seconds = Extension.GetParamResolved("seconds_to_wait", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Skip if seconds is empty
            if (String.IsNullOrEmpty(seconds))
            {
                return;
            }

            // Check if seconds is a decimal
            int secondsToWait;
            if (!Int32.TryParse(seconds, out secondsToWait))
            {
                Logg.Error("Error in Wait(). Value is not decimal: " + seconds);
                return;
            }

            // Wait
            try
            {
                // The value is whole seconds. Negative values other than -1 make Thread.Sleep
                // throw, and that is caught here. -1 second is -1000 ms, which also throws. Values
                // above about 2147483 seconds overflow the multiplication.
                Thread.Sleep(secondsToWait * 1000);
            }
            catch (Exception e)
            {
                Logg.Error("Error in Wait()");
                Logg.Exc(e);
                return;
            }
        }

        #endregion





        #region Profile Verification Extensions
        #region EVC

        /// <summary>
        /// Validates the meta_id attibute in action parameters
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{90524B61-613C-4329-AE58-F8D3E56E8534}", Category = CATEGORY, Subject = PROFILE_VERIFY, Check = "Check Extension MetaId", Parameters = "meta_id,profile", LicKey = "General")]
        public void CheckMetaId(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            string metaIdInput = Extension.GetParamResolved("meta_id", actionParameters, modParams, false, "");
            string profileInput = Extension.GetParamResolved("profile", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Check input
            if (!String.IsNullOrEmpty(metaIdInput))
            {
                // When meta_id is given, the profile parameter is ignored.
                if (!CheckMetaId(metaIdInput))
                {
                    Extension.Finding(activity, implementationIndex, "Unknown Extension Id", false, new String[] { metaIdInput });
                }
            }
            else
            {
                if (String.IsNullOrEmpty(profileInput))
                {
                    return;
                }

                // Dive into the profile
                XmlDocument outputDoc = new XmlDocument();
                outputDoc.Load(profileInput);
                // All rules in the profile are checked. One finding is raised per unknown meta
                // entry, tagged with the guid of its rule.
                foreach (XmlNode ruleNode in outputDoc.SelectNodes("//rule"))
                {
                    // Each implementation
                    foreach (XmlNode implNode in ruleNode.SelectNodes("implementation/meta"))
                    {
                        if (!CheckMetaId(implNode.InnerText))
                        {
                            Extension.Finding(activity, implementationIndex, "Unknown Extension Id: " + implNode.InnerText, false, new String[] { ruleNode.Attributes["guid"].Value });
                        }
                    }
                }
            }
        }
        #endregion



/// <summary>
/// Validates the severity definitions and the severity of each rule in profile.
/// </summary>
[Export("MethodExport")]
[WorkflowExtensionExport(Id = "{35C50DAA-C1FB-4085-89C6-F776DE566D85}", Category = CATEGORY, Subject = PROFILE_VERIFY, Check = "Check Severities", Parameters = "profile", LicKey = "General")]
        public void CheckSeverities(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            string profileInput = Extension.GetParamResolved("profile", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Check inputs
            if (String.IsNullOrEmpty(profileInput))
            {
                return;
            }

            // Load profile
            XmlDocument outputDoc = new XmlDocument();
            outputDoc.Load(profileInput);

            // Count level attributes - if none - None defined
            int count = outputDoc.SelectNodes("//severities/severity/@level").Count;
            if (count == 0)
            {
                Extension.Finding(activity, implementationIndex, "Severity Definition", false, new String[] { "There are no severities defined" });
                return;
            }

            // Check defined severities - numeration, uniqueness, and consecutive
            List<int> severities = new List<int>();
            // Non-numeric and duplicate levels are reported and skipped. The consecutiveness check
            // below then sees only the valid unique values.
            foreach (XmlNode node in outputDoc.SelectNodes("//severities/severity/@level"))
            {
                if (!node.Value.IsNumeric())
                {
                    Extension.Finding(activity, implementationIndex, "Severity Definition", false, new String[] { "Severities must be numeric. Found value: " + node.Value });
                    continue;
                }
                int severity = Convert.ToInt32(node.Value);
                if (severities.Contains(severity))
                {
                    Extension.Finding(activity, implementationIndex, "Severity Definition", false, new String[] { "Severities must be unique. Found duplicate value: " + node.Value });
                    continue;
                }
                severities.Add(severity);
            }

            // Verify they start at one and consecutive
            severities.Sort();
            int iter = 0;
            foreach (int value in severities)
            {
                if (value != (iter + 1))
                {
                    Extension.Finding(activity, implementationIndex, "Severity Definition", false, new String[] { "Severities must be consecutive (no gaps) and start with 1." });
                    break;
                }
                iter = value;
            }

            // Go through each rule and make sure the severity value exists in one of those defined above
            foreach (XmlNode ruleNode in outputDoc.SelectNodes("//rule"))
            {
                // A rule without a severity attribute throws here and ends the whole check.
                string ruleSeverity = ruleNode.Attributes["severity"].Value;
                if (!ruleSeverity.IsNumeric())
                {
                    Extension.Finding(activity, implementationIndex, "Rule Severity is not numeric: " + ruleSeverity, false, new String[] { ruleNode.Attributes["guid"].Value });
                    continue;
                }
                int convertedSeverity = Convert.ToInt32(ruleSeverity);

                // Check severity defined
                if (!severities.Contains(convertedSeverity))
                {
                    Extension.Finding(activity, implementationIndex, "Rule Severity is not defined: " + ruleSeverity, false, new String[] { ruleNode.Attributes["guid"].Value });
                    continue;
                }
            }
        }

        /// <summary>
        /// Validates the depends_on attribute of each rule element in profile.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{4F2105A2-A9F6-402F-92BC-165EAAF00ADF}", Category = CATEGORY, Subject = PROFILE_VERIFY, Check = "Check DependsOn", Parameters = "profile", LicKey = "General")]
        public void CheckDependsOn(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            string profileInput = Extension.GetParamResolved("profile", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Check inputs
            if (String.IsNullOrEmpty(profileInput))
            {
                return;
            }

            // Load profile
            XmlDocument outputDoc = new XmlDocument();
            outputDoc.Load(profileInput);

            // Build a list of GUIDs
            List<string> guids = new List<string>();
            // The guids are collected from every rule in the document before any depends_on is
            // checked, so forward references are valid.
            foreach (XmlNode ruleNode in outputDoc.SelectNodes("//rule/@guid"))
            {
                guids.Add(ruleNode.Value);
            }

            // Go through each rule's depends_on attribute and validate
            foreach (XmlNode ruleNode in outputDoc.SelectNodes("//rule"))
            {
                // Attributes["depends_on"] is null when a rule has no such attribute, and .Value
                // then throws. The empty check only covers an attribute that is present but empty.
                String dependsOn = ruleNode.Attributes["depends_on"].Value;
                if (String.IsNullOrEmpty(dependsOn))
                {
                    continue;
                }
                string ruleGuid;
                // A "[*]" prefix is only checked when it carries a "[text" part. The guid is the
                // text between "[*]" and "[text". Example: "[*]{G}[text]x" checks "{G}".
                if (dependsOn.StartsWith("[*]"))
                {
                    ruleGuid = dependsOn.Substring("[*]".Length);
                    if (!dependsOn.Contains("[text"))
                    {
                        continue;
                    }
                    else
                    {
                        ruleGuid = ruleGuid.Substring(0, ruleGuid.IndexOf("[text"));
                    }
                }
                else
                {
                    ruleGuid = dependsOn;
                    // In the plain form only the part before the first comma is the guid. Example:
                    // "{G},more" checks "{G}".
                    if (dependsOn.Contains(","))
                    {
                        ruleGuid = dependsOn.Substring(0, dependsOn.IndexOf(","));
                    }
                }

                // Check if rule guid exists
                if (!guids.Contains(ruleGuid))
                {
                    Extension.Finding(activity, implementationIndex, "Invalid rule guid in depends_on: " + ruleGuid, false, new String[] { ruleNode.Attributes["guid"].Value });
                    continue;
                }
            }
        }

        /// <summary>
        /// Validates the stylesheet of each rule element in profile.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{9C3364A5-423E-49FD-8486-A6A649730A8C}", Category = CATEGORY, Subject = PROFILE_VERIFY, Check = "Check Stylesheets", Parameters = "profile", LicKey = "General")]
        public void CheckStylesheets(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            string profileInput = Extension.GetParamResolved("profile", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Check inputs
            if (String.IsNullOrEmpty(profileInput))
            {
                return;
            }

            // Load profile
            XmlDocument outputDoc = new XmlDocument();
            outputDoc.Load(profileInput);
            foreach (XmlNode ruleNode in outputDoc.SelectNodes("//rule"))
            {
                // Check the rule definition
                string stylesheet = ruleNode.SelectSingleNode("report/@style") != null ? ruleNode.SelectSingleNode("report/@style").Value : "";
                if (!string.IsNullOrEmpty(stylesheet))
                {
                    // A stylesheet counts as found either at the given path or under the Styles
                    // folder of the configuration path.
                    if (!File.Exists(stylesheet) && !File.Exists(Path.Combine(Config.ConfigPath, "Styles\\" + stylesheet)))
                    {
                        Extension.Finding(activity, implementationIndex, "Stylesheet not found: " + stylesheet, false, new String[] { ruleNode.Attributes["guid"].Value });
                        continue;
                    }
                }
            }

            // Check the default stylesheet definitions
            foreach (XmlNode node in outputDoc.SelectNodes("//settings/setting[@name='p_report_stylesheet_main']"))
            {
                string stylesheet = node.InnerText;
                if (!string.IsNullOrEmpty(stylesheet))
                {
                    if (!File.Exists(stylesheet) && !File.Exists(Path.Combine(Config.ConfigPath, "Styles\\" + stylesheet)))
                    {
                        Extension.Finding(activity, implementationIndex, "Stylesheet not found: " + stylesheet, false, new String[] { stylesheet });
                    }
                }
            }

            // Check the default summary stylesheet definitions
            foreach (XmlNode node in outputDoc.SelectNodes("//settings/setting[@name='p_report_stylesheet_summary']"))
            {
                string stylesheet = node.InnerText;
                // "n/a" is the accepted marker for no summary stylesheet and is not looked up.
                if (!string.IsNullOrEmpty(stylesheet) && !stylesheet.Equals("n/a"))
                {
                    if (!File.Exists(stylesheet) && !File.Exists(Path.Combine(Config.ConfigPath, "Styles\\" + stylesheet)))
                    {
                            Extension.Finding(activity, implementationIndex, "Stylesheet not found: " + stylesheet, false, new String[] { stylesheet });
                    }
                }
            }
        }

        /// <summary>
        /// Validates linked_to references inside a profile
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{7C885552-94FF-49A3-AEA2-3A809251BDAA}", Category = CATEGORY, Subject = PROFILE_VERIFY, Check = "Check LinkedTo", Parameters = "profile", LicKey = "General")]
        public void CheckLinkedTo(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            string profileInput = Extension.GetParamResolved("profile", actionParameters, modParams, false, "");

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Check inputs
            if (String.IsNullOrEmpty(profileInput))
            {
                return;
            }

            // Load profile
            XmlDocument outputDoc = new XmlDocument();
            outputDoc.Load(profileInput);
            foreach (XmlNode linkedToNode in outputDoc.SelectNodes("//linked_to"))
            {
                // Reset to null
                if (String.IsNullOrEmpty(linkedToNode.InnerText))
                {
                    continue;
                }

                // Check the format
                if (!linkedToNode.InnerText.Contains("|"))
                {
                    Extension.Finding(activity, implementationIndex, "Invalid LinkedTo reference: Missing pipe symbol", false, new String[] { linkedToNode.ParentNode.Attributes["guid"].Value });
                    continue;
                }

                // Get the filename and the guid
                string externalProfileRaw = linkedToNode.InnerText.Split('|')[0];
                string externalGuid = linkedToNode.InnerText.Split('|')[1];

                // Load the profile and find the element
                externalProfileRaw = GetProfilePath(externalProfileRaw, profileInput);
                if (!File.Exists(externalProfileRaw))
                {
                    Extension.Finding(activity, implementationIndex, "Invalid LinkedTo reference: External profile does not exist", false, new String[] { linkedToNode.ParentNode.Attributes["guid"].Value });
                    continue;
                }

                // Get the external profile
                XmlDocument externalDoc = new XmlDocument();
                try
                {
                    externalDoc.Load(externalProfileRaw);
                    // The guid is inserted into the XPath as it stands. A guid containing a single
                    // quote makes the expression invalid, and the catch below reports that as an
                    // invalid profile.
                    XmlNode externalNode = externalDoc.SelectSingleNode("//*[@guid='" + externalGuid + "']");
                    if (externalNode == null)
                    {
                        Extension.Finding(activity, implementationIndex, "Invalid LinkedTo reference: Referenced item not found in external profile", false, new String[] { linkedToNode.ParentNode.Attributes["guid"].Value });
                        continue;
                    }

                    // Check type of the referenced element matches
                    if (!externalNode.Name.Equals(linkedToNode.ParentNode.Name))
                    {
                        Extension.Finding(activity, implementationIndex, "Invalid LinkedTo reference: Referenced item type does not match referencing item type.", false, new String[] { linkedToNode.ParentNode.Attributes["guid"].Value });
                        continue;
                    }
                }
                catch
                {
                    Extension.Finding(activity, implementationIndex, "Invalid LinkedTo reference: External profile not valid or encrypted", false, new String[] { linkedToNode.ParentNode.Attributes["guid"].Value });
                    continue;
                }
            }
        }
        #endregion






        #region Reporting Extensions

        /// <summary>
        /// This rule only can be used during a reporting phase of the profile. It takes a report that was genarated during the did_some phase of the profile and moves outputs (i.e. files and folders) into a new folder. The new folder is then decorated with an index.html file, which shows out the report and creates some sort of taskpane for this report. 
        /// The output folder will be created beneath the path that is specified in the action parameter "path". 
        /// If action parameter "keep_xml" is true, then the bare xml file (i.e. the report without any stylesheet applied) is keept in the output folder. 
        /// If action parameter "zip_content" is true, then the contents will be zipped up. This does not work when keep_xml is true.
        /// If action parameter "keep_new_location" is true, then the current location will not be set to the new location.
        /// If action parameter "create_subfolder" is true, then a sub-folder inside of the path will be created that is used to store the report and its assets. 
        /// If action parameter "delete_org_location" is true, then the original location of the report files will be deleted.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{20E39614-1B0B-4DE3-B80D-729E6F1D59B5}", Category = CATEGORY, Subject = REPORTING, Check = "Save Report Snapshot", Parameters = "path,keep_xml,zip_content,save_full_path_to,keep_new_location,create_subfolder,delete_org_location,save_success_to", LicKey = "General")]
        public void GetReportSnapshot(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String outputPath = Extension.GetParamResolved(P_PATH, actionParameters, modParams, false, "");
            String fullPath = Extension.GetParamResolved("save_full_path_to", actionParameters, modParams, false, "").Trim();
            String xmlInput = Extension.GetParamResolved("keep_xml", actionParameters, modParams, false, "false");
            String zipInput = Extension.GetParamResolved("zip_content", actionParameters, modParams, false, "false");
            String keepNewInput = Extension.GetParamResolved("keep_new_location", actionParameters, modParams, false, "false");
            String subfolderInput = Extension.GetParamResolved("create_subfolder", actionParameters, modParams, false, "true");
            String deleteOrgInput = Extension.GetParamResolved("delete_org_location", actionParameters, modParams, false, "false");
            String saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();

            // Set the defaults for optional parameters
            bool outputSub = true;

            // Get the option boolean
            bool keepInServerCopy = Misc.BoolFromString(xmlInput);
            bool zipContent = Misc.BoolFromString(zipInput);
            bool keepNewLocation = Misc.BoolFromString(keepNewInput);
            bool deleteOrgLocation = Misc.BoolFromString(deleteOrgInput);

            // An empty create_subfolder keeps the default of true, so a subfolder is created.
            if (!String.IsNullOrEmpty(subfolderInput))
            {
                outputSub = Misc.BoolFromString(subfolderInput);
            }

            // Move the report folder content to the output folder
            try
            {
                // An empty path is still passed on to SaveReportSnapshot. No folder is created and
                // no full path is saved.
                if (!String.IsNullOrEmpty(outputPath))
                {
                    // Create a new GUID for output sub folder
                    if (outputSub)
                    {
                        // Every snapshot gets a fresh guid-named subfolder by default, so repeated
                        // snapshots never collide.
                        outputPath = Path.Combine(outputPath, Guid.NewGuid().ToString());
                    }

                    // Create if does not exists
                    if (!Directory.Exists(outputPath))
                    {
                        Directory.CreateDirectory(outputPath);
                    }

                    // Save full path
                    if (!String.IsNullOrEmpty(fullPath))
                    {
                        Extension.SetVariable<String>(fullPath, outputPath);
                    }
                }

                // Get the original output report path
                String origPath = _runtimeData.Reporting.GetReportPath();

                // Save snapshot
                _runtimeData.Reporting.SaveReportSnapshot(outputPath, keepInServerCopy, zipContent, keepNewLocation);

                // Save success to variable
                if (!String.IsNullOrEmpty(saveSuccessTo))
                {
                    Extension.SetVariable<String>(saveSuccessTo, "true");
                }


                // Delete orignal report folder
                if (deleteOrgLocation)
                {
                    try
                    {
                        // Delete the original report folder
                        Directory.Delete(origPath, true);
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Could not delete original report folder");
                        Logg.Exc(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!String.IsNullOrEmpty(saveSuccessTo))
                {
                    Extension.SetVariable<String>(saveSuccessTo, "false");
                }

                Extension.Finding(activity, implementationIndex, "", false, new String[] { ex.Message });
                Logg.Error("Error saving report snapshot");
                Logg.Exc(ex);
                return;
            }
        }
        #endregion
        #region Flow Control Extensions

        /// <summary>
        /// This extension gets the activity results of another rule. The other rule must have been already processed. 
        /// The extension finds the report xml from the other rule, which is an XmlDocument, and applies the XPath expression (from the 
        /// XPath parameter) to find one or more matching XmlNodes. Each matching node's inner text is reported as a finding
        /// with the localized subject "result from other rule".
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{ADFE9E40-B27B-4274-B61B-46037C997035}", Category = CATEGORY, Subject = FLOW_CONTROL, Check = "Get result from other rule", Parameters = "rule_guid,xpath", LicKey = "General")]
        public void GetResultFromOtherRule(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters
            String ruleId = Extension.GetParamResolved("rule_guid", actionParameters, modParams, false);
            String xPathGet = Extension.GetParamResolved("xpath", actionParameters, modParams, false);

            ActivityResults rResult;
            // Resolve rule guid
            try
            {
                // The other rule's results must already exist. A thrown error or a missing report
                // both just log and return, with no finding raised.
                rResult = _runtimeData.Reporting.GetActivityResults(ruleId);
            }
            catch (Exception e)
            {
                Logg.Error("Could not resolve other rule's results: " + ruleId);
                Logg.Exc(e);
                return;
            }

            // Sanity checks
            if ((rResult == null) || (rResult.ActivityReport == null))
            {
                Logg.Error("Could not resolve other rule's results: " + ruleId);
                return;
            }

            // Get the node
            foreach (XmlNode node in rResult.ActivityReport.SelectNodes(xPathGet))
            {
                Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_result_from_other_rule"), false, new String[] { node.InnerText });
            }
        }
        #endregion

        #region Flow Control Extensions

        /// <summary>
        /// This extension does nothing, but serves as a container for other rules to bundle up and arrange on the canvas without being executliong. Think of this rule as a comment node with a run function.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{C7166E7E-F3E4-4DB9-B38D-BC8BFED8D91E}", Category = CATEGORY, Subject = FLOW_CONTROL, Check = "Do nothing", Parameters = "", LicKey = "General")]
        public void Dummy(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Do nothing - this method acts like an unbreakable comment block for rules
        }
        #endregion



        #region Flow Control Extensions

        /// <summary>
        /// This extension figures out what called this running instance of the RuleEngine
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{C6F7170D-C20C-4FCA-A4E4-DE3CAF720B0B}", Category = CATEGORY, Subject = FLOW_CONTROL, Check = "Get Caller Process", Parameters = "save_process_name_to,save_process_id_to,save_process_path_to", LicKey = "General")]
        public void WhoCalledMe(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            String pNameTo = Extension.GetParamResolved("save_process_name_to", actionParameters, modParams, false, "").Trim();
            String pIdTo = Extension.GetParamResolved("save_process_id_to", actionParameters, modParams, false, "").Trim();
            String pPathTo = Extension.GetParamResolved("save_process_path_to", actionParameters, modParams, false, "").Trim();

            // Skip rest
            if (activity.IsTest)
            {
                return;
            }

            // Reset
            if (!string.IsNullOrEmpty(pNameTo))
            {
                Extension.SetVariable<String>(pNameTo, "");
            }
            if (!string.IsNullOrEmpty(pIdTo))
            {
                Extension.SetVariable<String>(pIdTo, "");
            }
            if (!string.IsNullOrEmpty(pPathTo))
            {
                Extension.SetVariable<String>(pPathTo, "");
            }

            // Get parent process           
            Process parent = null;
            try
            {
                // ParentProcess is an extension method. If it fails, the variables keep the empty
                // values set above.
                parent = Process.GetCurrentProcess().ParentProcess();
            }
            catch (Exception e)
            {
                Logg.Error("Error getting process information");
                Logg.Exc(e);
                return;
            }

            // Get info
            try
            {
                if (parent != null)
                {
                    if (!string.IsNullOrEmpty(pNameTo))
                    {
                        Extension.SetVariable<String>(pNameTo, parent.ProcessName);
                    }
                    if (!string.IsNullOrEmpty(pIdTo))
                    {
                        Extension.SetVariable<String>(pIdTo, parent.Id.ToString());
                    }
                    if (!string.IsNullOrEmpty(pPathTo))
                    {
                        // Reading MainModule can throw, for example across bitness or access
                        // limits. The name and id may already be set when that happens.
                        Extension.SetVariable<String>(pPathTo, parent.MainModule.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logg.Error("Error getting process name, id or path");
                Logg.Exc(ex);
            }
        }
        #endregion



        #region Reporting Extensions

        /// <summary>
        /// Sets up the panels in the report - this should be called in the Reporting stage of the profile execution
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{B74ABD44-69B3-411F-B602-163AA2756BB5}", Category = CATEGORY, Subject = REPORTING, Check = "Add Report Panel", Parameters = "panel_id,title,save_success_to,parent_panel_id,is_expanded,from_xml", LicKey = "General")]
        public void AddReportPanel(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved     
            String panelId = Extension.GetParamResolved("panel_id", actionParameters, modParams, false, "");
            String parentPanelId = Extension.GetParamResolved("parent_panel_id", actionParameters, modParams, false, "");
            String title = Extension.GetParamResolved("title", actionParameters, modParams, false, "");
            String saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            bool isExpanded = Misc.BoolFromString(Extension.GetParamResolved("is_expanded", actionParameters, modParams, false, "false"));
            String fromXmlInput = Extension.GetParamResolved("from_xml", actionParameters, modParams, false, "").Trim();

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Ignore ins and outs parameter - they are just natural workflow parameters            
            List<string> ignoreParam = new List<string>();
            // Every parameter outside the listed keys is resolved and collected. parent_panel_id
            // and is_expanded are not excluded, so their values land in this list too.
            foreach (KeyValuePair<string, ActionParam> paramEntry in actionParameters)
            {
                if (!paramEntry.Key.Equals("panel_id") && !paramEntry.Key.Equals("save_success_to")
                    && !paramEntry.Key.Equals("title") && !paramEntry.Key.Equals("from_xml"))
                {
                    string param = Extension.GetParamResolved(paramEntry.Key, actionParameters, modParams, false, "");
                    ignoreParam.Add(param);
                }
            }

            // Call reporting
            bool success = _runtimeData.Reporting.AddPanel(panelId, parentPanelId, title, isExpanded, fromXmlInput);

            // Save to optional variables
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, success.ToString());
            }
        }

        /// <summary>
        /// Sets up the sections in the report - this should be called in the Reporting stage of the profile execution
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{B4461562-7609-41B9-A400-1272893AB82B}", Category = CATEGORY, Subject = REPORTING, Check = "Add Report Section", Parameters = "panel_id,section_id,title,header,save_success_to,from_xml", LicKey = "General")]
        public void AddReportSection(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved     
            String panelId = Extension.GetParamResolved("panel_id", actionParameters, modParams, false, "");
            String sectionId = Extension.GetParamResolved("section_id", actionParameters, modParams, false, "");
            String title = Extension.GetParamResolved("title", actionParameters, modParams, false, "");
            String saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            String fromXmlInput = Extension.GetParamResolved("from_xml", actionParameters, modParams, false, "").Trim();

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Ignore ins parameter - they are just natural workflow parameters
            List<string> ignoreParam = new List<string>();
            foreach (KeyValuePair<string, ActionParam> paramEntry in actionParameters)
            {
                if (!paramEntry.Key.Equals("panel_id") && !paramEntry.Key.Equals("section_id")
                    && !paramEntry.Key.Equals("save_success_to") && !paramEntry.Key.Equals("title") && !paramEntry.Key.Equals("from_xml"))
                {
                    string param = Extension.GetParamResolved(paramEntry.Key, actionParameters, modParams, false, "");
                    ignoreParam.Add(param);
                }
            }

            // Call reporting
            bool success = _runtimeData.Reporting.AddSection(panelId, sectionId, title, fromXmlInput, ignoreParam.ToArray<String>());

            // Save to optional variables
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, success.ToString());
            }
        }

        /// <summary>
        /// Sets up the information to be displayed in a section - this should be called in the Reporting stage of the profile execution
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{7AC12821-8BCA-4C06-8B21-F630DBC1BBDB}", Category = CATEGORY, Subject = REPORTING, Check = "Add Report Section Items", Parameters = "section_id,save_success_to,item,border_top", LicKey = "General")]
        public void AddReportSectionItems(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String sectionId = Extension.GetParamResolved("section_id", actionParameters, modParams, false, "");
            bool borderTopInput = Misc.BoolFromString(Extension.GetParamResolved("border_top", actionParameters, modParams, false, "false"));
            String saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Get the item list, while ignoring the ins parameter
            List<string> itemList = new List<string>();
            bool success = true;
            foreach (KeyValuePair<string, ActionParam> paramEntry in actionParameters)
            {
                // Every parameter except these three becomes a section item, in the dictionary's
                // enumeration order.
                if (!paramEntry.Key.Equals("section_id") && !paramEntry.Key.Equals("save_success_to") && !paramEntry.Key.Equals("border_top"))
                {
                    // Resolve param entries
                    String param = Extension.GetParamResolved(paramEntry.Key, actionParameters, modParams, false, "");

                    // Replace xpath entries - this now only works on non repeated execution (aka LOOP XML) since resolvedParams is cached for each parameters
                    // Format is [text]text[xpath]XPath_compliant_xpath[file]file_key_or_filename[text]text
                    // Text parts are optional
                    if ((param.Contains("[xpath]")) && (param.Contains("[file]")))
                    {
                        String prefix = "";
                        String suffix = "";
                        if (param.StartsWith("[text]"))
                        {
                            // Only a leading [text] is stripped here. The prefix is everything up
                            // to [xpath].
                            param = param.Substring(param.IndexOf("[text]") + "[text]".Length);
                            prefix = param.Substring(0, param.IndexOf("[xpath]"));
                        }
                        // After the prefix is removed, any remaining [text] marks the suffix. The
                        // suffix is cut out with Replace, so the same text elsewhere in the
                        // parameter would also be removed.
                        if (param.Contains("[text]"))
                        {
                            suffix = param.Substring(param.IndexOf("[text]") + "[text]".Length);
                            param = param.Replace("[text]" + suffix, "");
                        }
                        // The sections are cut in this order: the leading [text] first, then the
                        // trailing [text], then the xpath and the file. Example: "[text]Ver:
                        // [xpath]//v[file]k1[text] ok" gives prefix "Ver: ", xpath "//v", file
                        // "k1" and suffix " ok".
                        String xpath = param.Substring(param.IndexOf("[xpath]") + "[xpath]".Length);
                        // LastIndexOf is used so that an xpath which itself contains "[file]"
                        // still splits at the final marker.
                        xpath = xpath.Substring(0, xpath.LastIndexOf("[file]"));
                        String file = param.Substring(param.LastIndexOf("[file]") + "[file]".Length);

                        // If key try to load file
                        if (file.Length < 10)
                        { file = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, file, false); }

                        // If still not found error
                        if (String.IsNullOrEmpty(file))
                        {
                            // The item is dropped and success is cleared, but the remaining items
                            // are still collected and added.
                            success = false;
                            continue;
                        }

                        // Get the text
                        try
                        {
                            XmlDocument fileDoc = new XmlDocument();
                            fileDoc = Extension.GetXmlDocument(file, false, activity, null);
                            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(file, false, null);
                            try
                            {
                                // If the xpath matches nothing, SelectSingleNode returns null and
                                // InnerText throws. The item then becomes empty, with only its
                                // prefix and suffix kept.
                                param = fileDoc.SelectSingleNode(xpath, nsmgr).InnerText;
                            }
                            catch (Exception e)
                            {
                                param = "";
                                Logg.Error(xpath);
                                Logg.Exc(e);
                            }
                        }
                        catch
                        {
                            param = "";
                        }
                        param = prefix + param + suffix;
                    }
                    // Add
                    itemList.Add(param);
                }
            }

            // Call reporting
            success = success && _runtimeData.Reporting.AddSectionItems(sectionId, borderTopInput, itemList.ToArray<String>());

            // Save to optional variables
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, success.ToString());
            }
        }
        #endregion



        #region Reporting Extensions

        /// <summary>
        /// This extension gets a report from the database
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{473B850A-8D91-474E-955A-3A37C9510DD3}", Category = CATEGORY, Subject = REPORTING, Check = "Get Report from Database", Parameters = "job_id,application_name,application_sequence,report_name,save_report_to_file,save_report_to_var,save_success_to,save_errors_to,report_errors", LicKey = "General")]
        public void GetReportFromDatabase(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters
            String jobId = Extension.GetParamResolved("job_id", actionParameters, modParams, false, "");
            String appName = Extension.GetParamResolved("application_name", actionParameters, modParams, false, "");
            String appSeq = Extension.GetParamResolved("application_sequence", actionParameters, modParams, false, "");
            String reportName = Extension.GetParamResolved("report_name", actionParameters, modParams, false, "");
            String reportPath = Extension.GetParamResolved("save_report_to_file", actionParameters, modParams, false, "").Trim();
            string reportOutput = Extension.GetParamResolved("save_report_to_var", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrWhiteSpace(reportName))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get report. Report name must be specfied.", null);
                return;
            }
            if (String.IsNullOrWhiteSpace(jobId) && String.IsNullOrWhiteSpace(appName))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get report. Job Id, or application must be specified.", null);
                return;
            }
            // Both job id and application are forwarded to the service unchanged. The message only
            // records which one the service is taken to prefer.
            if (!String.IsNullOrWhiteSpace(jobId) && !String.IsNullOrWhiteSpace(appName))
            {
                // Give warning
                Logg.Info("Get result form database: Both JobId and application have been specified. JobId will be used.");
            }

            // Create the proxy for the Workflow Service. 
            IWorkflowService proxy = null;
            try
            {
                // Default return
                string report = "";

                // Set the Workflow Service Proxy.
                proxy = SetProxy();
                if (proxy != null)
                {
                    report = proxy.GetReportFromDatabase(jobId, appName, appSeq, reportName);

                    // Check if we got an error back
                    if (report.Contains("<error>"))
                    {
                        // Error out
                        throw new Exception(report.Replace("<error>", "").Replace("</error>", ""));
                    }

                    // Store output
                    if (!String.IsNullOrEmpty(reportOutput))
                    {
                        // Store in variables too
                        Extension.SetVariable<String>(reportOutput, reportOutput + "_");
                        // The variable named by the parameter holds only the name of a second
                        // variable, its name plus "_", and that second variable holds the report
                        // text. Example: "rep" gets "rep_", and "rep_" gets the report.
                        Extension.SetVariable<String>(reportOutput + "_", report);
                    }
                    if (!String.IsNullOrWhiteSpace(reportPath))
                    {
                        // To file
                        try
                        {
                            System.IO.File.WriteAllText(reportPath, report);
                        }
                        catch (Exception e)
                        {
                            // Error out
                            Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not write report to file " + reportPath, e);
                        }
                    }
                }
                else
                {
                    // Error out
                    Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get report. Accessing Workflow Service failed.", null);
                }

                // Close the proxy.
                CloseProxy(proxy);
            }
            catch (Exception ex)
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get report.", ex);

                // Close the proxy.
                CloseProxy(proxy);
            }
        }

        /// <summary>
        /// This extension gets a result from the database
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{D2A9506F-04D9-4B46-875B-08BF1FBF73D4}", Category = CATEGORY, Subject = REPORTING, Check = "Get Results from Database", Parameters = "job_id,application_name,application_sequence,activity_name,activity_path,save_results_to_var,save_results_to_file,save_success_to,save_errors_to,report_errors", LicKey = "General")]
        public void GetResultsFromDatabase(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters
            String jobId = Extension.GetParamResolved("job_id", actionParameters, modParams, false, "");
            String appName = Extension.GetParamResolved("application_name", actionParameters, modParams, false, "");
            String appSeq = Extension.GetParamResolved("application_sequence", actionParameters, modParams, false, "");
            String actName = Extension.GetParamResolved("activity_name", actionParameters, modParams, false, "");
            String actPath = Extension.GetParamResolved("activity_path", actionParameters, modParams, false, "");
            String resultPath = Extension.GetParamResolved("save_results_to_file", actionParameters, modParams, false, "").Trim();
            string resultOutput = Extension.GetParamResolved("save_results_to_var", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrWhiteSpace(jobId) && String.IsNullOrWhiteSpace(appName))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get report. Job Id, or application must be specified.", null);
                return;
            }
            if (!String.IsNullOrWhiteSpace(jobId) && !String.IsNullOrWhiteSpace(appName))
            {
                // Give warning
                Logg.Info("Get report form database: Both JobId and application have been specified. JobId will be used.");
            }

            // Create the proxy for the Workflow Service. 
            IWorkflowService proxy = null;
            try
            {
                // Default return
                string results = "";

                // Set the Workflow Service Proxy.
                proxy = SetProxy();
                if (proxy != null)
                {
                    results = proxy.GetResultFromDatabase(jobId, appName, appSeq, actName, actPath);

                    // Check if we got an error back
                    if (results.Contains("<error>"))
                    {
                        // Error out
                        throw new Exception(results.Replace("<error>", "").Replace("</error>", ""));
                    }

                    // Store output
                    if (!String.IsNullOrEmpty(resultOutput))
                    {
                        // Store in variables too
                        Extension.SetVariable<String>(resultOutput, resultOutput + "_");
                        // The same two-variable indirection as for reports: the named variable
                        // holds the name of a second variable, its name plus "_", which holds the
                        // results.
                        Extension.SetVariable<String>(resultOutput + "_", results);
                    }
                    if (!String.IsNullOrWhiteSpace(resultPath))
                    {
                        // To file
                        try
                        {
                            System.IO.File.WriteAllText(resultPath, results);
                        }
                        catch (Exception e)
                        {
                            // Error out
                            Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not write results to file " + resultPath, e);
                        }
                    }
                }
                else
                {
                    // Error out
                    Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get results. Accessing Workflow Service failed.", null);
                }

                // Close the proxy.
                CloseProxy(proxy);
            }
            catch (Exception ex)
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get results.", ex);

                // Close the proxy.
                CloseProxy(proxy);
            }
        }

        /// <summary>
        /// This extension gets a list of application sequences from the database
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{80D5EC04-52DD-4A21-BC26-FAD020544860}", Category = CATEGORY, Subject = REPORTING, Check = "Get Application Sequences from Database", Parameters = "application_name,save_results_to_var,save_results_to_file,save_success_to,save_errors_to,report_errors", LicKey = "General")]
        public void GetAppSeqsFromDatabase(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters
            String appName = Extension.GetParamResolved("application_name", actionParameters, modParams, false, "");
            String resultPath = Extension.GetParamResolved("save_results_to_file", actionParameters, modParams, false, "").Trim();
            string resultOutput = Extension.GetParamResolved("save_results_to_var", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrWhiteSpace(appName))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No application specified", null);
                return;
            }

            // Create the proxy for the Workflow Service. 
            IWorkflowService proxy = null;
            try
            {
                // Default return
                // Default return
                string results = "";

                // Set the Workflow Service Proxy.
                proxy = SetProxy();
                if (proxy != null)
                {
                    results = proxy.GetAppSeqsFromDatabase(appName);

                    // Check if we got an error back
                    if (results.Contains("<error>"))
                    {
                        // Error out
                        throw new Exception(results.Replace("<error>", "").Replace("</error>", ""));
                    }

                    // Store output
                    if (!String.IsNullOrEmpty(resultOutput))
                    {
                        // Store in variables too
                        Extension.SetVariable<String>(resultOutput, resultOutput + "_");
                        // The same two-variable indirection: the named variable holds the name of
                        // a second variable, its name plus "_", which holds the results.
                        Extension.SetVariable<String>(resultOutput + "_", results);
                    }
                    if (!String.IsNullOrWhiteSpace(resultPath))
                    {
                        // To file
                        try
                        {
                            System.IO.File.WriteAllText(resultPath, results);
                        }
                        catch (Exception e)
                        {
                            // Error out
                            Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not write results to file " + resultPath, e);
                        }
                    }
                }
                else
                {
                    // Error out
                    Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get results. Accessing Workflow Service failed.", null);
                }

                // Close the proxy.
                CloseProxy(proxy);
            }
            catch (Exception ex)
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "Could not get results.", ex);

                // Close the proxy.
                CloseProxy(proxy);
            }
        }

        /// <summary>
        /// This extension makes a URL out of a file path
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{D59C8E0D-7547-4206-9A7C-C5E5923D4662}", Category = CATEGORY, Subject = REPORTING, Check = "Make URL", Parameters = "file,save_result_to,save_success_to,save_errors_to,report_errors", LicKey = "General")]
        public void MakeUrl(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters
            String resultInput = Extension.GetParamResolved(P_FILE, actionParameters, modParams, false, "");
            String resultPath = Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrWhiteSpace(resultInput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No file specified", null);
                return;
            }
            if (String.IsNullOrWhiteSpace(resultPath))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No result variable specified", null);
                return;
            }

            // Resolve the file name given a APP POOL base
            String file_url = "";

            // Get the values
            string tenantUrl = Extension.GetVariable<String>("r_app_pool_url", "");
            string tenantPath = Extension.GetVariable<String>("r_app_pool_path", "");
            // Both settings must be non-empty. If either is missing, every rooted path becomes a
            // file URL and nothing is mapped to the pool URL.
            bool tenantAvailable = !String.IsNullOrEmpty(tenantUrl) && !String.IsNullOrEmpty(tenantPath);

            // Do only when we have a tenant
            if (tenantAvailable)
            {
                // Check host
                if (!resultInput.ToLower().StartsWith(tenantPath.ToLower()))
                {
                    // A path outside the pool folder is passed on unchanged unless it is rooted,
                    // in which case it becomes a file URL.
                    file_url = resultInput;
                    // Cover local path case
                    if (Path.IsPathRooted(resultInput))
                    {
                        // Make a file url
                        file_url = "file:///" + resultInput.Replace("\\", "/");
                    }
                }
                else
                {
                    // Make the URL
                    // Check app setup for last / in server path
                    if (tenantPath.EndsWith("\\") && !tenantUrl.EndsWith("/"))
                    {
                        file_url = resultInput.ToLower().Replace(tenantPath.ToLower(), tenantUrl + "/").Replace("\\", "/");
                    }
                    else if (!tenantPath.EndsWith("\\") && tenantUrl.EndsWith("/"))
                    {
                        file_url = resultInput.ToLower().Replace(tenantPath.ToLower() + "\\", tenantUrl).Replace("\\", "/");
                    }
                    else
                    {
                        // Both ends match, or neither does, so a plain swap is used. When neither
                        // ends in a separator the backslash after the pool folder becomes the only
                        // slash after the swap.
                        file_url = resultInput.ToLower().Replace(tenantPath.ToLower(), tenantUrl).Replace("\\", "/");
                    }
                }
                // Set Result
                Extension.SetVariable<String>(resultPath, file_url);
            }
            else
            {
                // Custom set to URL type
                if (Path.IsPathRooted(resultInput))
                {
                    // The original casing is kept here, unlike the pool-mapping branch above.
                    resultInput = "file:///" + resultInput.Replace("\\", "/");
                }
                // Set Result
                Extension.SetVariable<String>(resultPath, resultInput);
            }
        }
        #endregion



        #region Job Control Extensions

        /// <summary>
        /// Reads an application configuration setting into a variable.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{8D47B975-5721-4028-983E-3A9BB96A52B1}", Category = CATEGORY, Subject = JOB_CONTROL, Check = "Get Config Setting", Parameters = "setting_key,save_result_to,save_success_to,save_errors_to,report_errors,default_value", LicKey = "General")]
        public void GetConfigSetting(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String keyInput = Extension.GetParamResolved("setting_key", actionParameters, modParams, false, "");
            String defaultValueInput = Extension.GetParamResolved("default_value", actionParameters, modParams, false, "").Trim();
            String resultOutput = Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrWhiteSpace(keyInput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No setting key specified", null);
                return;
            }
            if (String.IsNullOrWhiteSpace(resultOutput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No result variable specified", null);
                return;
            }

            // Store output
            Extension.SetVariable<String>(resultOutput, Config.GetAppSetting<String>(keyInput, defaultValueInput));
        }
        #endregion



        #region Reporting Extensions

        /// <summary>
        /// Localized a i18n tag
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{E069B30F-ADA1-4DF7-AED1-506B60942058}", Category = CATEGORY, Subject = REPORTING, Check = "Localize", Parameters = "i18n,save_result_to,save_success_to,save_errors_to,report_errors", LicKey = "General")]
        public void Localize(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String i18nInput = Extension.GetParamResolved("i18n", actionParameters, modParams, false, "");
            String resultOutput = Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrEmpty(i18nInput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No i18n code specified", null);
                return;
            }
            if (String.IsNullOrWhiteSpace(resultOutput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No result variable specified", null);
                return;
            }

            // Lookup
            string localizedValue = I18N.L10NEx(i18nInput, "??????");

            // Check for error
            if (localizedValue.Equals("??????"))
            {
                // Fallback to i18n code
                localizedValue = i18nInput;
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "The i18n code was not found", null);
            }

            // Store output
            Extension.SetVariable<String>(resultOutput, localizedValue);
        }

        /// <summary>
        /// Localized a i18n tag
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{6E107324-7403-441B-9197-BDE59FB5C6DC}", Category = CATEGORY, Subject = REPORTING, Check = "Localize, formatted", Parameters = "i18n,save_result_to,save_success_to,save_errors_to,report_errors", LicKey = "General")]
        public void LocalizeFormatted(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Find the correct implementation 
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParameters = activity.Implementations[implementationIndex].ActionParameters;

            // Get parameters. Variables and daq tags will be resolved
            String i18nInput = Extension.GetParamResolved("i18n", actionParameters, modParams, false, "");
            String resultOutput = Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
            string saveErrorsTo = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
            bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

            // Skip if test mode
            if (activity.IsTest)
            {
                return;
            }

            // Save success to variable
            if (!String.IsNullOrEmpty(saveSuccessTo))
            {
                Extension.SetVariable<String>(saveSuccessTo, "true");
            }

            // Check inputs
            if (String.IsNullOrEmpty(i18nInput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No i18n code specified", null);
                return;
            }
            if (String.IsNullOrWhiteSpace(resultOutput))
            {
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "No result variable specified", null);
                return;
            }

            // Split
            string[] i18n = i18nInput.Split('|');
            // Lookup
            string localizedValue = String.Format(I18N.L10NEx(i18n[0], "??????"), i18n.Skip(1).ToArray());

            // Check for error
            if (localizedValue.Equals("??????"))
            {
                // Fallback to i18n code
                localizedValue = i18n[0];
                // Error out
                Extension.HandleError(activity, implementationIndex, saveSuccessTo, saveErrorsTo, reportErrors, "The i18n code was not found", null);
            }

            // Store output
            Extension.SetVariable<String>(resultOutput, localizedValue);
        }
        #endregion



        #region Private Helpers




        /// <summary>
        /// returns whether or not an extension exists with the given meta id
        /// </summary>
        private bool CheckMetaId(string metaId)
        {
            bool ret = false;

            // Debug Unit Test
            if (_debugCC != null)
            {
                _myCC = _debugCC;
            }

            // Search metadata for IWorkflowExtension
            var extensions = _myCC.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>();

            // The search covers both class-level extensions and method exports. A match needs the
            // exact, case-sensitive id string.
            foreach (Lazy<IWorkflowExtension, IWorkflowExtensionMetadata> extension in extensions)
            {
                for (int i = 0; i < extension.Metadata.Id.Length; i++)
                {
                    if (extension.Metadata.Id[i].Equals(metaId))
                    {
                        ret = true;
                        // break only leaves the inner id loop. The outer loop keeps scanning the
                        // remaining exports after a match, but the result does not change.
                        break;
                    }
                }
            }

            // Search metadata for direct functions
            if (ret == false)
            {
                // Search metadata for IWorkflowExtension
                var directExtensions = _myCC.GetExports<Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata>("MethodExport");

                foreach (Lazy<Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata> directExtension in directExtensions)
                {
                    for (int i = 0; i < directExtension.Metadata.Id.Length; i++)
                    {
                        if (directExtension.Metadata.Id[i].Equals(metaId))
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates the proxy for the Workflow Service.
        /// </summary>
        public IWorkflowService SetProxy()
        {
            // A static test client takes over from the real service for every instance while it is
            // set. CloseProxy only logs for it and does not close it.
            if (UnitTestBatchServiceClient == null)
            {
                try
                {
                    WorkflowServiceClient proxy = new WorkflowServiceClient(
                        Config.GetAppSetting<string>("jobhandler_svc_instance_name", "")
                        );
                    // The connection is checked as soon as the proxy is created, so an unreachable
                    // service gives null here instead of failing later in the service call.
                    proxy.CheckConnection();
                    return proxy;
                }
                catch (Exception e)
                {
                    Logg.Error("Could not create proxy for Workflow Service");
                    Logg.Exc(e);
                    return null;
                }
            }
            else
            {
                return UnitTestBatchServiceClient;
            }
        }

        /// <summary>
        /// Creates the proxy for the WorkflowEngine listener.
        /// </summary>
        public WorkflowEngineListenerClient SetListenerProxy(String listenerId)
        {
            // Set the channel binding 
            try
            {
                NetNamedPipeBinding binding = new NetNamedPipeBinding();
                
                // Settings to avoid socket failure
                binding.MaxReceivedMessageSize = Int32.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
                binding.ReaderQuotas.MaxDepth = Int32.MaxValue;

                binding.Security.Mode = NetNamedPipeSecurityMode.Transport;

                // Set the URL
                string ADDRESS_URL = "net.pipe://localhost/WorkflowEngine_" + listenerId;
                EndpointAddress address = new EndpointAddress(ADDRESS_URL);

                // Load the WorkflowEngineListener (instead of a normal client)
                WorkflowEngineListenerClient client = new WorkflowEngineListenerClient(binding, address);

                // Return the client
                return client;
            }
            catch (Exception e)
            {
                Logg.Error("Could not create proxy for WorkflowEngine (Listener)");
                Logg.Exc(e);
                return null;
       
            }
        }

        /// <summary>
        /// Closes the proxy for the Workflow Service.
        /// </summary>
        public void CloseProxy(IWorkflowService proxy)
        {
            try
            {
                // Only a real WorkflowServiceClient is closed. A null or test proxy just logs an
                // error.
                if (proxy is WorkflowServiceClient)
                {
                    (proxy as WorkflowServiceClient).Close();
                }
                else
                {
                    Logg.Error("Cannot close Workflow Service proxy (is not of type WorkflowServiceClient)");
                }
            }
            catch (Exception e)
            {
                Logg.Error("Error closing Workflow Service proxy");
                Logg.Exc(e);
            }
        }

        /// <summary>
        /// Returns the path of a profile, relative paths are resolved against the folder of the given profile
        /// </summary>
        private string GetProfilePath(String path, String profile)
        {
            // Resolve any variables first
            path = _runtimeData.ResolveVariables(path);

            // Resolve path
            if (!System.IO.Path.IsPathRooted(path))
            {
                // Assume going to be one level down
                path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(profile), path);
            }

            return path;
        }
        #endregion
    }
}
