using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using ZALVAVIA.Automator.Globals;
using System.Threading;
using System.Xml.XPath;

namespace ZALVAVIA.Automator
{
    public class WorkflowExtension_General
    {
        [ImportAttribute()]
        System.ComponentModel.Composition.Hosting.CompositionContainer _myCC;
        [ImportAttribute()]
        IProfileData _profileData;
        [ImportAttribute()]
        IWorkflowRuntimeData _runtimeData;
        [ImportAttribute()]
        ILicenseData _licenseData;

        private Extension Extension;

        #region PARAMETER & CATEGORY NAMES     

        // parameters
        private const string P_PATH = "path";
        private const string P_FILE = "file";
        private const string P_FILTER = "filter";
        private const string P_CHECK_MODE = "check_mode";
        private const string P_CHECK_TYPE = "check_type";
        private const string P_SYNTAX = "syntax";
        private const string P_SAVE_RESULT_TO = "save_result_to";
        private const string P_SAVE_SUCCESS_TO = "save_success_to";
        private const string P_SAVE_ERROR_TO = "save_error_to";
        private const string P_REPORT_ERROR = "report_error";
        private const string P_REPORT_FINDING = "report_finding";
        private const string P_FINDING_TEXT = "finding_text";

        //workflow extension
        private const string CATEGORY = "General";
        private const string SUBJECT_FILES_AND_FOLDERS = "Files and folders";



        #endregion



        #region DLLIMPORTS

        [DllImport("shlwapi.dll")]
        static extern bool PathIsNetworkPath(string pszPath);
        
        #endregion
        
        #region EXPORTS

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{9751DF14-96D8-4FD6-8B45-CCAA442D0867}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "Get Date",
            Parameters="variable,add_days,add_hours,add_minutes,add_seconds,format",
            LicKey="General")]
        public void GetDate(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String variable = Extension.GetParamResolved("variable", A, modParams, false).Trim();
            String add_days = Extension.GetParamResolved("add_days", A, modParams, false,"0");
            String add_hours = Extension.GetParamResolved("add_hours", A, modParams, false,"0");
            String add_minutes = Extension.GetParamResolved("add_minutes", A, modParams, false,"0");
            String add_seconds = Extension.GetParamResolved("add_seconds", A, modParams, false,"0");
            String format = Extension.GetParamResolved("format", A, modParams, false,"yyyy-MM-dd");
            int i_add_days;
            // Offsets that do not parse as integers count as 0. Negative values move the date into
            // the past.
            if (!int.TryParse(add_days, out i_add_days)) i_add_days = 0;
            int i_add_hours;
            if (!int.TryParse(add_hours, out i_add_hours)) i_add_hours = 0;
            int i_add_minutes;
            if (!int.TryParse(add_minutes, out i_add_minutes)) i_add_minutes = 0;
            int i_add_seconds;
            if (!int.TryParse(add_seconds, out i_add_seconds)) i_add_seconds = 0;

            try
            {
                // format is a .NET custom date format placed inside a composite format string. An
                // invalid format, or an overflow from the offsets, stores an empty string.
                Extension.SetVariable<string>(variable, string.Format("{0:"+format+"}", DateTime.Now.AddDays(i_add_days).AddHours(i_add_hours).AddMinutes(i_add_minutes).AddSeconds(i_add_seconds)));
            }
            catch
            {
                Extension.SetVariable<string>(variable, "");
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{21587436-B58E-44DE-86C9-9C92C3012655}",
           Category = CATEGORY,
           Subject = "Variable",
           Check = "Check Value",
           Parameters = "variable,value_regex,save_match_to,save_success_to,report_finding,report_match",
           LicKey="General")]
        public void CheckVariable(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String variable = Extension.GetParamResolved("variable", A, modParams, false);
            String value_regex = Extension.GetParamResolved("value_regex", A, modParams, true);
            String save_match_to = Extension.GetParamResolved("save_match_to", A, modParams, false, "").Trim();
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_finding = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_FINDING, A, modParams, true, "false"));
            string s_report_match = Extension.GetParamResolved("report_match", A, modParams, true, "true");
            // An empty report_match counts as true, not as false.
            if (string.IsNullOrEmpty(s_report_match)) s_report_match = "true";
            bool report_match = Misc.BoolFromString(s_report_match);

            if (activity.IsTest)
            {
                // nothing to do                
            }
            else
            {
                // value_regex is compiled without a timeout or options. An invalid pattern throws
                // out of the action.
                Regex rex = new Regex(value_regex);
                if (!rex.IsMatch(variable))
                {
                    if (report_finding)
                    {
                        if (report_match)
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_variable_mismatch1"), false, new string[] { I18N.L10N("i18n_txt_rpt_general_expected") + Misc.GetReportStringFromRegex(value_regex) + " / " + I18N.L10N("i18n_txt_rpt_general_actual") + variable });
                        else
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_variable_mismatch2"), false, new string[] { Misc.GetReportStringFromRegex(value_regex) });
                    }
                    // The flag is stored as "True" or "False" through Boolean's string form. Other
                    // actions store lowercase "true" or "false".
                    if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to,  Boolean.FalseString);
                }
                else
                {
                    if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to,  Boolean.TrueString);
                    if (report_match && report_finding) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_variable_match"), false, new string[] { rex.Match(variable).ToString() });
                }
                if (!string.IsNullOrEmpty(save_match_to))
                {
                    Extension.SetVariable<string>(save_match_to, rex.Match(variable).ToString());
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{A97E81E4-4571-426C-9024-0CBAF48483A8}",
           Category = CATEGORY,
           Subject = "Variable",
           Check = "Remove Profile Variable",
           Parameters = "variable",
           LicKey="General")]
        public void RemoveVariable(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String variable_name = Extension.GetParamResolved("variable", A, modParams, false);
            if (_profileData.Settings.ContainsKey(variable_name))
            {
                _profileData.Settings.Remove(variable_name);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "Set Value",
            Parameters = "variable,value,regex,replace_this,replace_with,prefix,suffix,report_result,match_all,match_all_concat,regex_case_sensitive_mode,case_mode,replace_ignore_case",
            LicKey="General")]
        public void SetVariable(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;

            string name = Extension.GetParamResolved("variable", A, modParams, false); // mandatory 
            string value = Extension.GetParamResolved("value", A, modParams, false);
            string regex = Extension.GetParamResolved("regex", A, modParams, false);
            string replace_this = Extension.GetParamResolved("replace_this", A, modParams, false, "");
            string replace_with = Extension.GetParamResolved("replace_with", A, modParams, false, "");
            string suffix = Extension.GetParamResolved("suffix", A, modParams, false, "");
            string prefix = Extension.GetParamResolved("prefix", A, modParams, false, "");
            bool report_result = Misc.BoolFromString(Extension.GetParamResolved("report_result", A, modParams, true, "false"));
            bool match_all = Misc.BoolFromString(Extension.GetParamResolved("match_all", A, modParams, true, "false"));
            string match_all_concat = Extension.GetParamResolved("match_all_concat", A, modParams, false, "");
            bool regex_case_sensitive_mode = Misc.BoolFromString(Extension.GetParamResolved("regex_case_sensitive_mode", A, modParams, true, "false"));
            bool replace_ignore_case = Misc.BoolFromString(Extension.GetParamResolved("replace_ignore_case", A, modParams, true, "false"));
            string case_mode = Extension.GetParamResolved("case_mode", A, modParams, true, "");

            // Resolving every parameter whose name starts with "*" has side effects only. The
            // resolved value itself is discarded.
            foreach (var pair in A)
            {
                if (pair.Key.StartsWith("*"))
                {
                    // new style mod param, which is not resolved by the action itself
                    string val = Extension.GetParamResolved(pair.Key, A, modParams, false, "");
                }
            }

            // A comma joins the matches when no separator is given. For example, "a1b2" with the
            // regex \d and match_all gives "1,2".
            if (string.IsNullOrEmpty(match_all_concat))
                match_all_concat = ",";

            if (!string.IsNullOrEmpty(regex))
            {
                if (!match_all)
                {
                    value = Regex.Match(value, regex, regex_case_sensitive_mode ? RegexOptions.None : RegexOptions.IgnoreCase).ToString();
                }
                else
                {
                    String ret = "";
                    foreach (Match m in Regex.Matches(value, regex, regex_case_sensitive_mode ? RegexOptions.None : RegexOptions.IgnoreCase))
                    {
                        ret += string.IsNullOrEmpty(ret) ? m.ToString() : match_all_concat + m.ToString();
                    }
                    value = ret;
                }
            }

            if (!string.IsNullOrEmpty(replace_this))
            {
                if (replace_ignore_case)
                {
                    // This overload of Replace with a StringComparison is not part of String on
                    // .NET Framework. It must come from an extension method in scope.
                    value = value.Replace(replace_this, replace_with, StringComparison.CurrentCultureIgnoreCase);
                }
                else
                {
                    value = value.Replace(replace_this, replace_with);
                }
            }


            // The order of steps is regex, then replace, then prefix and suffix, then case. The
            // case conversion therefore applies to the prefix and suffix too.
            if (!string.IsNullOrEmpty(prefix)) value = prefix + value;
            if (!string.IsNullOrEmpty(suffix)) value = value + suffix;

            if (case_mode.Equals("to_upper", StringComparison.InvariantCultureIgnoreCase)) value = value.ToUpper();
            if (case_mode.Equals("to_lower", StringComparison.InvariantCultureIgnoreCase)) value = value.ToLower();

            Extension.SetVariable<string>(name.Trim(), value);
            if (report_result) Extension.Finding(activity, implementationIndex, "", false, new string[] { value });


        }


        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{C7364E2E-0B84-4C2D-A303-FDD135A9CA17}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "Set Value, Integer",
            Parameters = "variable,value,regex,modificator,report_result,regex_case_sensitive_mode",
            LicKey="General")]
        public void SetVariableInteger(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            string name = Extension.GetParamResolved("variable", A, modParams, false); // mandatory 
            string value = Extension.GetParamResolved("value", A, modParams, false);
            string regex = Extension.GetParamResolved("regex", A, modParams, false);
            string modificator = Extension.GetParamResolved("modificator", A, modParams, false, "");
            bool report_result = Misc.BoolFromString(Extension.GetParamResolved("report_result", A, modParams, true, "false"));
            bool regex_case_sensitive_mode = Misc.BoolFromString(Extension.GetParamResolved("regex_case_sensitive_mode", A, modParams, true, "false"));


            if (!string.IsNullOrEmpty(regex))
            {
                value = Regex.Match(value, regex, regex_case_sensitive_mode ? RegexOptions.None : RegexOptions.IgnoreCase).ToString();
            }

            try
            {
                int intvalue = Convert.ToInt32(value);
                
                if (!string.IsNullOrEmpty(modificator))
                {
                    int intmodificator = 0;
                    try
                    {
                        // The number follows the first ":". For example, "MUL:3" times 4 gives 12.
                        // If the number cannot be parsed, the operand is 0, so ADD and SUB leave
                        // the value unchanged and MUL gives 0.
                        intmodificator = Convert.ToInt32(modificator.Substring(modificator.IndexOf(":") + 1));
                    }
                    catch { }
                    // A modificator shorter than 3 characters throws. The catch below then logs
                    // it, and the variable is not set.
                    switch (modificator.Substring(0, 3))
                    {
                        case "ADD": { intvalue += intmodificator; break; }
                        case "SUB": { intvalue -= intmodificator; break; }
                        case "MUL": { intvalue *= intmodificator; break; }
                        // Integer division truncates toward zero, and dividing by 0 throws.
                        case "DIV": { intvalue /= intmodificator; break; }
                        default: break;
                    }
                }

                Extension.SetVariable<int>(name.Trim(), intvalue);
                if (report_result) Extension.Finding(activity, implementationIndex, "", false, new string[] { intvalue.ToString() });

            }
            catch (Exception ex)
            {
                Logg.Exc(ex);
                Logg.Info("Error setting integer variable " + name + " from " + value + " or  applying " + modificator);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{D32A3089-0FEB-4607-99EF-79BC4CAF8D47}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "Set Value, Double",
            Parameters = "variable,value,regex,modificator,report_result,culture,regex_case_sensitive_mode",
            LicKey="General")]
        public void SetVariableDouble(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            string name = Extension.GetParamResolved("variable", A, modParams, false); // mandatory 
            string value = Extension.GetParamResolved("value", A, modParams, false);
            string regex = Extension.GetParamResolved("regex", A, modParams, false);
            string modificator = Extension.GetParamResolved("modificator", A, modParams, false, "");
            string culture = Extension.GetParamResolved("culture", A, modParams, false, "en-US");
            bool report_result = Misc.BoolFromString(Extension.GetParamResolved("report_result", A, modParams, true, "false"));
            bool regex_case_sensitive_mode = Misc.BoolFromString(Extension.GetParamResolved("regex_case_sensitive_mode", A, modParams, true, "false"));


            if (!string.IsNullOrEmpty(regex))
            {
                value = Regex.Match(value, regex, regex_case_sensitive_mode ? RegexOptions.None : RegexOptions.IgnoreCase).ToString();
            }

            if (string.IsNullOrEmpty(culture)) culture = "en-US";
            try
            {
                // The culture controls the decimal separator. With the default en-US, "1,5" is
                // read as 15.
                double dblvalue = Convert.ToDouble(value, new System.Globalization.CultureInfo(culture));

                if (!string.IsNullOrEmpty(modificator))
                {
                    double dblmodificator = 0;
                    try
                    {
                        dblmodificator = Convert.ToDouble(modificator.Substring(modificator.IndexOf(":") + 1),  new System.Globalization.CultureInfo(culture));
                    }
                    catch { }
                    switch (modificator.Substring(0, 3))
                    {
                        case "ADD": { dblvalue += dblmodificator; break; }
                        case "SUB": { dblvalue -= dblmodificator; break; }
                        case "MUL": { dblvalue *= dblmodificator; break; }
                        // Double division by 0 gives infinity and does not throw.
                        case "DIV": { dblvalue /= dblmodificator; break; }
                        default: break;
                    }
                }

                Extension.SetVariable<double>(name.Trim(), dblvalue);
                if (report_result) Extension.Finding(activity, implementationIndex, "", false, new string[] { dblvalue.ToString() });

            }
            catch (Exception ex)
            {
                Logg.Exc(ex);
                Logg.Info("Error setting integer variable " + name + " from " + value + " or  applying " + modificator);
            }
        }


        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{79855043-4752-4E6C-A6FB-26436F37122C}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "Set Value, XML",
            Parameters = "variable,value",
            LicKey="General")]
        public void SetVariableXML(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            string name = Extension.GetParamResolved("variable", A, modParams, false); // mandatory 
            string value = Extension.GetParamResolved("value", A, modParams, false);

            // The XML text is stored under name + "_", and the variable itself holds that name as
            // a pointer. The second call uses the untrimmed name.
            Extension.SetVariable<string>(name.Trim() + "_", value);
            Extension.SetVariable<string>(name.Trim(), name + "_");
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{3F4821DD-89F4-458F-8687-0D406F838C72}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "List Variables",
            Parameters = "filter",
            LicKey="General")]
        public void GetVariables(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;

            string filter = Extension.GetParamResolved(P_FILTER, A, modParams, false);

            Dictionary<string, object> _unresolvedRuntimeVars = _runtimeData.GetVariables();
            Dictionary<string, object> _unresolvedProfileVars = _profileData.GetVariables();

            foreach (KeyValuePair<string, object> entry in _unresolvedRuntimeVars)
            {
                // filter is a regex matched against each variable name. Runtime variables are
                // listed first, then profile variables.
                if (Regex.IsMatch(entry.Key, filter))
                {
                    // XML values are reported by their type name, not by their content.
                    if (entry.Value != null && entry.Value is System.Xml.XmlDocument)
                        Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value.GetType().ToString() });
                    else if (entry.Value != null && entry.Value is System.Xml.XPath.XPathNavigator)
                        Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value.GetType().ToString() });
                    else
                    {
                        try
                        {
                            Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value != null ? entry.Value.ToString() : "(null)" });
                        }
                        catch
                        {
                            Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value != null ? entry.Value.ToString() : "(?)" });
                        }
                    }
                }

            }


            foreach (KeyValuePair<string, object> entry in _unresolvedProfileVars)
            {
                if (Regex.IsMatch(entry.Key, filter))
                {
                    if (entry.Value != null && entry.Value is System.Xml.XmlDocument)
                        Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value.GetType().ToString() });
                    else if (entry.Value != null && entry.Value is System.Xml.XPath.XPathNavigator)
                        Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value.GetType().ToString() });
                    else
                    {
                        try
                        {
                            Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value != null ? entry.Value.ToString() : "(null)" });
                        }
                        catch
                        {
                            Extension.Finding(activity, implementationIndex, entry.Key, true, new string[] { entry.Value != null ? entry.Value.ToString() : "(?)" });
                        }
                    }
                }

            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{767D5017-144F-495D-9935-7D66ACD94889}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Out-File",
           Parameters="file,format,mode,key,value",
           LicKey="General")]
        public void OutFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String file = Extension.GetParamResolved(P_FILE, A, modParams, false, "");
            String format = Extension.GetParamResolved("format", A, modParams, false, "txt");// txt or xml
            String mode = Extension.GetParamResolved("mode", A, modParams, false, "append");
            String key = Extension.GetParamResolved("key", A, modParams, false, "");
            String value = Extension.GetParamResolved("value", A, modParams, false, "");
            // The value has the form "[text]prefix[xpath]expr[file]source[text]suffix". The XPath
            // result is placed between prefix and suffix. Only values containing both "[xpath]"
            // and "[file]" are looked up.
            if (value.Contains("[xpath]") && value.Contains("[file]"))
            {
                // get property from xml file
                string prefix = "";
                string suffix = "";
                if (value.StartsWith("[text]"))
                {
                    value = value.Substring(value.IndexOf("[text]") + 6);
                    prefix = value.Substring(0, value.IndexOf("[xpath]"));
                }
                if (value.Contains("[text]"))
                {
                    suffix = value.Substring(value.IndexOf("[text]") + 6);
                    value = value.Replace("[text]" + suffix, "");
                }
                string xpath = value.Substring(value.IndexOf("[xpath]") + 7);
                xpath = xpath.Substring(0, xpath.LastIndexOf("[file]"));
                String xml = value.Substring(value.LastIndexOf("[file]") + 6);
                // A source shorter than 10 characters is treated as a key and resolved to a file
                // path, not used as a path itself.
                if (xml.Length < 10) xml = Extension.GetIndexFileFromBackboneKeyOrFile(activity, implementationIndex, xml, false);
                if (!string.IsNullOrEmpty(xml))
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc = Extension.GetXmlDocument(xml, false, activity);
                        XmlNamespaceManager nsManager = Extension.GetXmlNameSpaceManager(xml, false);

                        try
                        {
                            value = xmlDoc.SelectSingleNode(xpath, nsManager).InnerText;
                        }
                        catch (Exception ex)
                        {
                            // When the XPath expression matches nothing, SelectSingleNode returns
                            // null and InnerText throws. That result is written as an empty value,
                            // not as an error.
                            value = "";
                            Logg.Error(xpath);
                            Logg.Exc(ex);
                        }
                    }
                    catch
                    {
                        value = "";
                    }
                    value = prefix + value + suffix;
                }
            }
            Extension.OutFile(file, format, mode, key, value);
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{DD71346B-20D5-4143-837B-49B50C324C5A}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Get File Time Property",
           Parameters = "file,property,format,culture,variable",
           LicKey = "General")]
        public void GetFileTimeProperty(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String file = Extension.GetParamResolved(P_FILE, A, modParams, false, "");
            String property = Extension.GetParamResolved("property", A, modParams, false, "LastWriteTime");
            String format = Extension.GetParamResolved("format", A, modParams, false, "s");
            String culture = Extension.GetParamResolved("culture", A, modParams, false, "en-US");
            String variable = Extension.GetParamResolved("variable", A, modParams, false, "").Trim();
            if (string.IsNullOrEmpty(culture)) culture = "en-US";
            if (string.IsNullOrEmpty(format)) format = "s";
            if (string.IsNullOrEmpty(property)) property = "LastWriteTime";

            // A missing file leaves the target variable unchanged, and so does an unknown property
            // name.
            if (!File.Exists(file)) return;
            FileInfo fi = new FileInfo(file);
            property = property.ToLower();
            string rval = "";

            // Property names are matched without regard to letter case, and the default is
            // LastWriteTime. The format string "s" gives a sortable ISO-style date.
            switch (property)
            {
                case "creationtime":
                    {
                        rval = fi.CreationTime.ToString(format,new System.Globalization.CultureInfo(culture));
                        break;
                    }
                case "creationtimeutc":
                    {
                        rval = fi.CreationTimeUtc.ToString(format, new System.Globalization.CultureInfo(culture));
                        break;
                    }
                case "lastaccesstime":
                    {
                        rval = fi.LastAccessTime.ToString(format, new System.Globalization.CultureInfo(culture));
                        break;
                    }
                case "lastaccesstimeutc":
                    {
                        rval = fi.LastAccessTimeUtc.ToString(format, new System.Globalization.CultureInfo(culture));
                        break;
                    }
                case "lastwritetime":
                    {
                        rval = fi.LastWriteTime.ToString(format, new System.Globalization.CultureInfo(culture));
                        break;
                    }
                case "lastwritetimeutc":
                    {
                        rval = fi.LastWriteTimeUtc.ToString(format, new System.Globalization.CultureInfo(culture));
                        break;
                    }
            }
            if (!string.IsNullOrEmpty(variable)) Extension.SetVariable<string>(variable, rval);
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{C62A62CA-0505-4755-8D59-7E940A63B7B6}",
            Category = CATEGORY,
            Subject = "Variable",
            Check = "Convert Date",
            Parameters = "variable,format_from,culture,format_to,save_result_to,report_error,error_message",
            LicKey="General")]
        public void ConvertDate(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;

            // mandatory params
            String variable = Extension.GetParamResolved("variable", A, modParams, false);

            String format_from = Extension.GetParamResolved("format_from", A, modParams, false, "");
            String culture = Extension.GetParamResolved("culture", A, modParams, false, "en-US");
            String format_to = Extension.GetParamResolved("format_to", A, modParams, false, "");
            String save_result_to = Extension.GetParamResolved(P_SAVE_RESULT_TO, A, modParams, false,"").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String error_message = Extension.GetParamResolved("error_message", A, modParams, false, "");
            if (activity.IsTest)
            {
                // nothing to do
            }
            else
            {
                try
                {
                    // The result is written only when save_result_to is set. A value that does not
                    // parse throws, which is caught below.
                    if (!string.IsNullOrEmpty(save_result_to)) Extension.SetVariable<string>(save_result_to,  string.Format("{0:" + format_to + "}", DateTime.ParseExact(variable, format_from, new System.Globalization.CultureInfo(culture))));
                }
                catch (Exception ex)
                {
                    Logg.Error("Error in date conversion. Input was: " + variable + " Target format:" + format_to);
                    Logg.Exc(ex);
                    if (report_error)
                    {
                        if (!string.IsNullOrEmpty(error_message))
                        {
                            Extension.Finding(activity, implementationIndex, "Error in Data Format", false, new string[] { error_message });
                        }
                        else
                        {
                            Extension.Finding(activity, implementationIndex, "Error in Data Format", false, new string[] { variable + " does not have the expected format " + format_from });
                        }
                    }
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{2F225BD7-91EA-4C81-8AC3-BDA9DD4AFEFC}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Check if file/folder path is Network Resource",
           Parameters = "path,variable,report_finding,finding_text,split,filter",
           LicKey="General")]
        public void CheckIfPathIsNetworkResource(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;

            String path = Extension.GetParamResolved(P_PATH, A, modParams, false, "");
            String variable = Extension.GetParamResolved("variable", A, modParams, false, "").Trim();
            bool report_finding = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_FINDING, A, modParams, true, "false"));
            String finding_text = Extension.GetParamResolved(P_FINDING_TEXT, A, modParams, false, "");
            String split = Extension.GetParamResolved("split", A, modParams, false, "");
            String filter = Extension.GetParamResolved(P_FILTER, A, modParams, false, "");

            if (activity.IsTest) return;
            if (String.IsNullOrEmpty(path)) return;
             bool result = false;
            List<string> paths = new List<string>();
            
            if (!string.IsNullOrEmpty(split))
            {
                // With split, each part is checked. The result variable ends up holding only the
                // last non-empty part's result.
                paths.AddRange(path.Split(new string[] { split }, StringSplitOptions.None));
            }
            else
            {
                paths.Add(path);
            }

            foreach (var p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                string evaluated = p;
                // With a filter, only the first regex match of each part is checked. No match
                // gives an empty string.
                if (!string.IsNullOrEmpty(filter)) evaluated = Regex.Match(evaluated, filter).Value;
                
                // Do the evalution
                try
                {
                    result = PathIsNetworkPath(evaluated);
                }
                catch(Exception ex)
                {
                    Logg.Error("Error checking path for being a network resource: " + evaluated);
                    if (!string.IsNullOrEmpty(split)) Logg.Error("Complete path expression was " + path);
                    Logg.Exc(ex);
                    result = false;
                }

                if (!string.IsNullOrEmpty(variable)) Extension.SetVariable<string>(variable, result.ToString());
                if (report_finding && result)
                {
                    Extension.Finding(activity, implementationIndex, "This is a network resource", false, new string[] { string.IsNullOrEmpty(finding_text) ? evaluated : string.Format(finding_text, evaluated) });
                }
            }
        }


        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{251CF585-0D62-4176-9316-CF2D506DC723}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Check if a given file/folder path exists (with advanced options)",
           Parameters = "path,variable,report_finding,finding_text,split,filter",
           LicKey = "General")]
        public void CheckIfPathExists_AdvancedOptions(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;

            String path = Extension.GetParamResolved(P_PATH, A, modParams, false, "");
            String variable = Extension.GetParamResolved("variable", A, modParams, false, "").Trim();
            bool report_finding = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_FINDING, A, modParams, true, "false"));
            String finding_text = Extension.GetParamResolved(P_FINDING_TEXT, A, modParams, false, "");
            String split = Extension.GetParamResolved("split", A, modParams, false, "");
            String filter = Extension.GetParamResolved(P_FILTER, A, modParams, false, "");

            if (activity.IsTest) return;
            if (String.IsNullOrEmpty(path)) return;
            bool result = true;
            List<string> paths = new List<string>();

            if (!string.IsNullOrEmpty(split))
            {
                paths.AddRange(path.Split(new string[] { split }, StringSplitOptions.None));
            }
            else
            {
                paths.Add(path);
            }

            foreach (var p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                string evaluated = p;
                if (!string.IsNullOrEmpty(filter)) evaluated = Regex.Match(evaluated, filter).Value;

                // Do the evalution
                try
                {
                    // A path counts as existing when it is either a folder or a file.
                    result = Directory.Exists(evaluated) || File.Exists(evaluated);
                }
                catch (Exception ex)
                {
                    Logg.Error("Error checking path for existence:" + evaluated);
                    if (!string.IsNullOrEmpty(split)) Logg.Error("Complete path expression was " + path);
                    Logg.Exc(ex);
                    result = false;
                }

                if (!string.IsNullOrEmpty(variable)) Extension.SetVariable<string>(variable, result.ToString());
                if (report_finding && !result)
                {
                    Extension.Finding(activity, implementationIndex, "This path does not exist or is not accessible", false, new string[] { string.IsNullOrEmpty(finding_text) ? evaluated : string.Format(finding_text, evaluated) });
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{A96204CA-8D0F-4376-8901-876E6D10633E}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Examine File",
           Parameters = "file,check_mode,report_finding,save_error_to,save_result_to",
           LicKey="General")]
        public void ExamineFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String file = Extension.GetParamResolved(P_FILE, A, modParams, false);
            String check_mode = Extension.GetParamResolved(P_CHECK_MODE, A, modParams,false);
            String save_result_to = Extension.GetParamResolved(P_SAVE_RESULT_TO, A, modParams,false).Trim();
            bool report_finding = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_FINDING, A, modParams, true, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false,"").Trim();
            bool exists = File.Exists(file);
            if (!exists)
            {
                if (!string.IsNullOrEmpty(save_error_to))Extension.SetVariable<string>(save_error_to, I18N.L10N("i18n_rpt_cannot_find_file_or_folder") + " " + file);
                if (report_finding) Extension.Finding(activity, implementationIndex, "File existence", false, new string[] { I18N.L10N("i18n_rpt_cannot_find_file_or_folder") + " " + file });
            }
            // In "exists" mode the flag is stored even when the file is missing. Every other mode
            // stops when the file is missing.
            if (check_mode.Equals("exists"))
            {
                if (!string.IsNullOrEmpty(save_result_to)) Extension.SetVariable<string>(save_result_to,  exists.ToString());
                return;
            }

            if (!exists) return;

            if (check_mode.Equals("size"))
            {
                // The result variable is reset before it is measured. This happens even when
                // save_result_to is empty.
                Extension.SetVariable<string>(save_result_to, "0");
                if (File.Exists(file) && !string.IsNullOrEmpty(save_result_to)) Extension.SetVariable<string>(save_result_to,  new FileInfo(file).Length.ToString());
            }
            else if (check_mode.Equals("size_kb"))
            {
                Extension.SetVariable<string>(save_result_to,  "0");
                double size = new FileInfo(file).Length;
                // Sizes are given as fractional KB with the en-US decimal point. For example, 1536
                // bytes gives "1.5".
                if (File.Exists(file) && !string.IsNullOrEmpty(save_result_to)) Extension.SetVariable<string>(save_result_to,  (size / 1024).ToString(new System.Globalization.CultureInfo("en-US")));
            }
            else if (check_mode.Equals("size_mb"))
            {
                Extension.SetVariable<string>(save_result_to,  "0");
                double size = new FileInfo(file).Length;
                if (File.Exists(file) && !string.IsNullOrEmpty(save_result_to)) Extension.SetVariable<string>(save_result_to,  (size / 1024 / 1024).ToString(new System.Globalization.CultureInfo("en-US")));
            }
            else if (check_mode.Equals("attributes"))
            {
                Extension.SetVariable<string>(save_result_to,  I18N.L10N("i18n_rpt_cannot_find_file_or_folder"));
                if (File.Exists(file) && !string.IsNullOrEmpty(save_result_to)) Extension.SetVariable<string>(save_result_to,  new FileInfo(file).Attributes.ToString());
            }                
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{1DD9B2F4-8EA2-499B-AA67-4D5B9C36EB44}",
           Category = CATEGORY,
           Subject = "Variable",
           Check = "Compare Values",
           Parameters = "variable,value,relation,case_sensitive,compare_numbers,culture,save_result_to",
           LicKey="General")]
        public void CompareVariableValues(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String variable = Extension.GetParamResolved("variable", A, modParams,false,"");
            String value = Extension.GetParamResolved("value", A, modParams,false,"");
            // The relation is lowercased, so EQ and eq are the same. An unknown relation leaves
            // the result variable unchanged.
            String relation = Extension.GetParamResolved("relation", A, modParams, true, "EQ").ToLower();//possible values: EQ NE LE LT GE GT
            bool case_sensitive = Misc.BoolFromString(Extension.GetParamResolved("case_sensitive", A, modParams, true, "true"));
            bool compare_numbers = Misc.BoolFromString(Extension.GetParamResolved("compare_numbers", A, modParams, true, "false"));
            String culture = Extension.GetParamResolved("culture", A, modParams, true, "en-US");
            string save_result_to = Extension.GetParamResolved(P_SAVE_RESULT_TO, A, modParams, false, "").Trim();
            if (string.IsNullOrEmpty(culture)) culture = "en-US";
            if (activity.IsTest) return;
            if (string.IsNullOrEmpty(save_result_to)) return;

            if(compare_numbers)
            {
                try
                {
                    double v1 = Convert.ToDouble(variable, new System.Globalization.CultureInfo(culture));
                    double v2 = Convert.ToDouble(value,new System.Globalization.CultureInfo(culture));
                    switch (relation)
                    {
                        case "ne": { Extension.SetVariable<string>(save_result_to, (v1 != v2).ToString()); break; }
                        case "eq": { Extension.SetVariable<string>(save_result_to, (v1 == v2).ToString()); break; }
                        case "le": { Extension.SetVariable<string>(save_result_to, (v1 <= v2).ToString()); break; }
                        case "lt": { Extension.SetVariable<string>(save_result_to, (v1 < v2).ToString()); break; }
                        case "ge": { Extension.SetVariable<string>(save_result_to, (v1 >= v2).ToString()); break; }
                        case "gt": { Extension.SetVariable<string>(save_result_to, (v1 > v2).ToString()); break; }
                        default: break;
                    }
                   
                    // A successful numeric comparison returns here. If parsing fails, the
                    // comparison falls back to text with the same relation.
                    return;
                }
                catch(Exception ex)
                {
                    Logg.Error("Error comparing numerical values (switching to text comparison instead):" + variable + " " + value);
                    Logg.Exc(ex);
                }
            }

            // Text comparison is culture-sensitive, through CompareTo.
            if (!case_sensitive)
            {
                variable = variable.ToLower();
                value = value.ToLower();
            }

            switch (relation)
            {
                case "ne": { Extension.SetVariable<string>(save_result_to,  (variable.CompareTo(value) != 0).ToString()); break; }
                case "eq": { Extension.SetVariable<string>(save_result_to,  (variable.CompareTo(value) == 0).ToString()); break; }
                case "le": { Extension.SetVariable<string>(save_result_to,  (variable.CompareTo(value) <= 0).ToString()); break; }
                case "lt": { Extension.SetVariable<string>(save_result_to,  (variable.CompareTo(value) < 0).ToString()); break; }
                case "ge": { Extension.SetVariable<string>(save_result_to,  (variable.CompareTo(value) >= 0).ToString()); break; }
                case "gt": { Extension.SetVariable<string>(save_result_to,  (variable.CompareTo(value) > 0).ToString()); break; }
                default: break;
            }

        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{4DA4C9AB-7738-487F-8014-DB52E176EB3C}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Get Folder Size",
           Parameters = "path,mode,save_result_to,save_success_to,report_error,save_error_to",
           LicKey="General")]
        public void GetFolderSize(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String path = Extension.GetParamResolved(P_PATH, A, modParams, false,"");
            String mode = Extension.GetParamResolved("mode", A, modParams, false,""); //byte, KB, MB
            // Without save_result_to the size is stored in "r_folder_size".
            String save_result_to = Extension.GetParamResolved(P_SAVE_RESULT_TO, A, modParams, false, "r_folder_size").Trim();
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();
            if (activity.IsTest) return;
            // Success is reset to "false" before any early return, so an empty path still shows
            // failure.
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(path)) return;

            

            if (!Directory.Exists(path))
            {
                if (report_error) Extension.Finding(activity, implementationIndex, "Error", false, new string[] { "Directory does not exist: " + path });
                if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to,  "Directory does not exist: " + path);
            }
            else
            {
                try
                {
                    Decimal retval = (decimal)GetDirectorySize(path);
                    // Mode "kb" or "mb", in lowercase only, gives 2 decimal places. For example,
                    // 1572864 bytes in mb gives "1.50". Any other mode gives plain bytes.
                    if (mode.Equals("kb"))
                    {
                        retval = retval / (new Decimal(1024));
                        Extension.SetVariable<string>(save_result_to,  retval.ToString("0.00", new System.Globalization.CultureInfo("en-US")));
                    }
                    else if (mode.Equals("mb"))
                    {
                        retval = retval / (new Decimal(1024)) / (new Decimal(1024));
                        Extension.SetVariable<string>(save_result_to,  retval.ToString("0.00", new System.Globalization.CultureInfo("en-US")));
                    }
                    else
                    {
                        Extension.SetVariable<string>(save_result_to,  retval.ToString());
                    }
                    if (!string.IsNullOrEmpty(save_success_to))Extension.SetVariable<string>(save_success_to, "true");
                }
                catch(Exception ex)
                {
                    Logg.Error("Error getting folder size for: " + path);
                    Logg.Exc(ex);
                    if (report_error) Extension.Finding(activity, implementationIndex, "Error", false, new string[] { ex.Message });
                    if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to,  ex.Message);
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{4FFA1B41-08FF-49B1-BCA8-3494C1B66CBD}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Get File Size",
           Parameters = "path,mode,save_result_to,save_success_to,report_error,save_error_to",
           LicKey="General")]
        public void GetFileSize(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String path = Extension.GetParamResolved(P_PATH, A, modParams, false, "");
            String mode = Extension.GetParamResolved("mode", A, modParams, false, ""); //byte, KB, MB
            String save_result_to = Extension.GetParamResolved(P_SAVE_RESULT_TO, A, modParams, false, "r_file_size").Trim();
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();
            if (activity.IsTest) return;
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(path)) return;

            if (!File.Exists(path))
            {
                if (report_error) Extension.Finding(activity, implementationIndex, "Error", false, new string[] { "File does not exist: " + path });
                if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to, "File does not exist: " + path);
            }
            else
            {
                try
                {
                    FileInfo fi = new FileInfo(path);
                    Decimal retval = (decimal)fi.Length;
                    if (mode.Equals("kb"))
                    {
                        retval = retval / (new Decimal(1024));
                        Extension.SetVariable<string>(save_result_to, retval.ToString("0.00", new System.Globalization.CultureInfo("en-US")));
                    }
                    else if (mode.Equals("mb"))
                    {
                        retval = retval / (new Decimal(1024)) / (new Decimal(1024));
                        Extension.SetVariable<string>(save_result_to, retval.ToString("0.00", new System.Globalization.CultureInfo("en-US")));
                    }
                    else
                    {
                        Extension.SetVariable<string>(save_result_to, retval.ToString());
                    }
                    if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "true");
                }
                catch (Exception ex)
                {
                    Logg.Error("Error getting file size for: " + path);
                    Logg.Exc(ex);
                    if (report_error) Extension.Finding(activity, implementationIndex, "Error", false, new string[] { ex.Message });
                    if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to, ex.Message);
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{77234EAE-A6FF-4B9B-B12F-BF283D2C8638}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Move Folder",
           Parameters = "path_from,path_to,save_success_to,report_error,save_error_to,retries_max,retries_wait",
           LicKey="General")]
        public void MoveFolder(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String path_from = Extension.GetParamResolved("path_from", A, modParams, false, "");
            String path_to = Extension.GetParamResolved("path_to", A, modParams, false, "");
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();
            String retries_max = Extension.GetParamResolved("retries_max", A, modParams, false, "0").Trim();
            String retries_wait = Extension.GetParamResolved("retries_wait", A, modParams, false, "1000").Trim();
            int max_retries = 0;
            if (!Int32.TryParse(retries_max, out max_retries)) max_retries = 0;
            int wait_retries = 1000;
            if (!Int32.TryParse(retries_wait, out wait_retries)) wait_retries = 1000;

            if (activity.IsTest) return;
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(path_from)) return;

            
            if (!Directory.Exists(path_from))
            {
                Extension.HandleError(activity, implementationIndex, save_success_to, save_error_to, report_error, "Directory does not exist: " + path_from, null);
            }
            else
            {

                bool successfully_copied = false;
                // max_retries counts retries on top of the first attempt. With retries_max=2 the
                // loop runs at most 3 times. A negative value means no attempt is made at all.
                while (!(max_retries-- < 0))
                {
                    try
                    {
                        // Moving between paths with the same root uses a native move. Across roots
                        // the code copies and then deletes, because a directory move fails across
                        // volumes.
                        if (Path.GetPathRoot(path_from).Equals(Path.GetPathRoot(path_to)))
                        {

                            DirectoryInfo di = new DirectoryInfo(path_from);
                            di.MoveTo(path_to);
                        }
                        else
                        {

                            // Once a copy has finished, a retry only repeats the delete, so a
                            // partial delete does not trigger a second full copy.
                            if (!successfully_copied) CopyAll(new DirectoryInfo(path_from), new DirectoryInfo(path_to));
                            successfully_copied = true;
                            System.IO.Directory.Delete(path_from, true);
                        }
                        if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "true");

                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Error moving folder '" + path_from + "' to '" + path_to + "'");
                        Logg.Exc(ex);

                        // max_retries was already decremented by the loop test, so a value below 0
                        // here means no attempt is left and the error is reported rather than
                        // waited out.
                        if (max_retries < 0)  // last attempt
                        {
                            Extension.HandleError(activity, implementationIndex, save_success_to, save_error_to, report_error, path_from, ex);
                        }
                        else
                        {
                            Thread.Sleep(wait_retries);
                        }
                        continue;
                    }

                    // A successful attempt ends the loop. The catch block uses continue to skip
                    // this break.
                    break;
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{A3CBBA89-4573-4F38-8676-8FFF18A89A2A}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Move File",
           Parameters = "path_from,path_to,save_success_to,report_error,save_error_to,retries_max,retries_wait",
           LicKey="General")]
        public void MoveFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String path_from = Extension.GetParamResolved("path_from", A, modParams, false, "");
            String path_to = Extension.GetParamResolved("path_to", A, modParams, false, "");
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();
            String retries_max = Extension.GetParamResolved("retries_max", A, modParams, false, "0").Trim();
            String retries_wait = Extension.GetParamResolved("retries_wait", A, modParams, false, "1000").Trim();
            int max_retries = 0;
            if (!Int32.TryParse(retries_max, out max_retries)) max_retries = 0;
            int wait_retries = 1000;
            if (!Int32.TryParse(retries_wait, out wait_retries)) wait_retries = 1000;

            if (activity.IsTest) return;
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(path_from)) return;
            
            if (!File.Exists(path_from))
            {
                Extension.HandleError(activity, implementationIndex, save_success_to, save_error_to, report_error, "File does not exist: " + path_from, null);
            }
            else
            {

                bool successfully_copied = false;
                while (!(max_retries-- < 0))
                {
                    try
                    {
                        if (Path.GetPathRoot(path_from).Equals(Path.GetPathRoot(path_to)))
                        {

                            FileInfo fi = new FileInfo(path_from);
                            fi.MoveTo(path_to);
                        }
                        else
                        {

                            // The copy overwrites an existing target. A retry after a failed
                            // delete does not copy again.
                            if (!successfully_copied) File.Copy(path_from, path_to, true);
                            successfully_copied = true;
                            File.Delete(path_from);
                        }
                        if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to,  "true");
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Error moving file '" + path_from + "' to '" + path_to + "'");
                        Logg.Exc(ex);
                        if (max_retries < 0) // last attempt
                        {
                            Extension.HandleError(activity, implementationIndex, save_success_to, save_error_to, report_error, "Error", ex);
                        }
                        else
                        {
                            Thread.Sleep(wait_retries);
                        }
                        continue;
                    }

                    break;
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{AC9698D1-12E0-4C6D-9E29-320DF26BDE67}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Create Folder",
           Parameters = "path,save_success_to,report_error,save_error_to",
           LicKey="General")]
        public void CreateFolder(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String path = Extension.GetParamResolved(P_PATH, A, modParams, false, "");
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();

            if (activity.IsTest) return;
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(path)) return;
           
            try
            {
                // A folder that already exists counts as success.
                if (!Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to,  "true");
            }
            catch(Exception ex)
            {
                Logg.Error("Error creating folder '" + path+"'");
                Logg.Exc(ex);
                if (report_error) Extension.Finding(activity, implementationIndex, "Error", false, new string[] { ex.Message });
                if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to,  ex.Message);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{18CC8178-4579-43B5-BD3B-A0FC1D12A017}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Load file content into variable",
           Parameters = "file,save_to,save_success_to,report_error,save_error_to",
           LicKey="General")]
        public void GetFileContent(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String file = Extension.GetParamResolved(P_FILE, A, modParams, false, "");
            String save_to = Extension.GetParamResolved("save_to", A, modParams, false, "").Trim();
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();

            if (activity.IsTest) return;
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(save_to)) return;
            if (string.IsNullOrEmpty(file)) return;

            if (!File.Exists(file))
            {
                if (report_error) Extension.Finding(activity, implementationIndex, "Error loading file", false, new string[] { "File does not exist: " + file});
                if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to, "File does not exist: " + file);
            }
            else
            {
                try
                {
                    // The reader is closed only on success. If an exception is thrown, it is left
                    // to be finalized.
                    StreamReader sr = new StreamReader(file);
                    string filecontent = sr.ReadToEnd();
                    Extension.SetVariable<string>(save_to, filecontent);
                    if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "true");
                    sr.Close();
                    sr.Dispose();
                }
                catch(Exception ex)
                {
                    Logg.Error("Error loading file: " + file);
                    Logg.Exc(ex);
                    if (report_error) Extension.Finding(activity, implementationIndex, "Error loading file", false, new string[] { ex.Message });
                    if (!string.IsNullOrEmpty(save_error_to)) Extension.SetVariable<string>(save_error_to,  ex.Message);
                }
            }
        }




        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{31ED659C-293F-4A4B-9A26-2CD54804CDC3}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Write value to file",
           Parameters = "value,save_to_file,is_append,save_success_to,report_error,save_error_to,encoding",
           LicKey="General")]
        public void WriteValueToFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String value = Extension.GetParamResolved("value", A, modParams, false, "");
            String save_to_file = Extension.GetParamResolved("save_to_file", A, modParams, false, "").Trim();
            bool is_append = Misc.BoolFromString(Extension.GetParamResolved("is_append", A, modParams, false, "false"));
            String encoding = Extension.GetParamResolved("encoding", A, modParams, false, "").Trim();
            String save_success_to = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, A, modParams, false, "").Trim();
            bool report_error = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, A, modParams, false, "false"));
            String save_error_to = Extension.GetParamResolved(P_SAVE_ERROR_TO, A, modParams, false, "").Trim();

            if (activity.IsTest) return;
            if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "false");
            if (string.IsNullOrEmpty(save_to_file)) return;

            try
            {
                System.Text.EncodingInfo[] encodings = System.Text.Encoding.GetEncodings();
                // If the encoding name is unknown or empty, ASCII is used, so characters outside
                // ASCII are written as "?".
                System.Text.Encoding enc = System.Text.Encoding.ASCII;
                foreach (var e in encodings)
                {
                    if (e.Name.Equals(encoding, StringComparison.InvariantCultureIgnoreCase))
                    {
                        enc = e.GetEncoding();
                        break;
                    }
                }

                if (is_append)
                {
                    File.AppendAllText(save_to_file, value, enc);

                }
                else
                {
                    File.WriteAllText(save_to_file, value, enc); //still a write operation -> overwrite
                }
                if (!string.IsNullOrEmpty(save_success_to)) Extension.SetVariable<string>(save_success_to, "true");
            }
            catch (Exception ex)
            {
                Extension.HandleError(activity, implementationIndex, save_success_to, save_error_to, report_error, "Error saving to file", ex);
            }

            
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{006AB8D9-97D5-441A-871A-F088CD78B332}",
           Category = CATEGORY,
           Subject = "Variable",
           Check = "Create GUID",
           Parameters = "save_to",
           LicKey="General")]
        public void CreateGUID(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> A = activity.Implementations[implementationIndex].ActionParameters;
            String save_to = Extension.GetParamResolved("save_to", A, modParams, false, "").Trim();
            if (!String.IsNullOrEmpty(save_to)) Extension.SetVariable(save_to, Guid.NewGuid().ToString());
        }
        #endregion


        #region LOCAL HELPER METHODS

        /// <summary>
        /// Sums the length of every file below path. An unreadable subfolder makes GetFiles throw, and
        /// the caller reports that as an error.
        /// </summary>
        private long GetDirectorySize(string path)
        {
            // 1. Get file names
            string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);

            // 2. Calculate size
            long size = 0;
            foreach (string name in files)
            {
                // 3. Use FileInfo to get length of each file
                FileInfo info = new FileInfo(name);
                size += info.Length;
            }
            return size;
        }

        /// <summary>
        /// Copies the whole tree and overwrites existing files. Each subfolder is created through
        /// CreateSubdirectory before its recursive call.
        /// </summary>
        private void CopyAll(System.IO.DirectoryInfo source, System.IO.DirectoryInfo target)
        {
            if (!System.IO.Directory.Exists(target.FullName))
            {
                System.IO.Directory.CreateDirectory(target.FullName);
            }

            // copy each file
            foreach (System.IO.FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(System.IO.Path.Combine(target.ToString(), fi.Name), true);
            }

            // copy each subdirectory
            foreach (System.IO.DirectoryInfo diSub in source.GetDirectories())
            {
                System.IO.DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSub.Name);
                CopyAll(diSub, nextTargetSubDir);
            }
        }
        #endregion

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "",
            Category = CATEGORY,
            Subject = "",
            Check = "",
            Parameters = "",
            LicKey="General")]
        public void Initialize(string context = null)
        {
            // _maxFileSize is static, so it is shared by every instance of this class. Initialize
            // empties it so that size limits parsed for one run are not reused by the next one.
            if (_maxFileSize == null)
            {
                _maxFileSize = new Dictionary<string, int>();
            }
            else
            {
                _maxFileSize.Clear();
            }
            // Every exported action calls into Extension. Initialize must therefore run before any
            // of them, or those calls hit a null field.
            Extension = new Extension(_profileData, _runtimeData);
        }

        #region FILE AND FOLDER CHECKS

        static Dictionary<string, int> _maxFileSize;
        //**********************************************************************
        // Check file size
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{834933BC-186F-4FD2-9392-D3197EB13EB1}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Check file size",
            Parameters = "path,file_sizes,filter,check_mode",
            LicKey="General")]
        public void CheckFileSize(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            // This pattern is built but never applied to the input.
            Regex rexFileSizes = new Regex(@"(^.+=\d+)(^,.+=\d+)*,\d+$");

            string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams,false);
            string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams, false);
            string strFileFilter = Extension.GetParamResolved(P_FILTER, implementation, modParams, true);
            string strFileSizes = Extension.GetParamResolved("file_sizes", implementation, modParams, true);
            if (activity.IsTest)
            {
                // nothing to do
            }
            else
            {
                
                if (strFileFilter.Length == 0) strFileFilter = ".*";
                FileCheckMode eCheckMode = FileCheckMode.notset;
                // An invalid check_mode is only logged and produces no finding.
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    Logg.Error("CheckFileSize invoked with invalid mode: " + strCheckMode);
                    return;
                }

                DirectoryInfo folderInfo;
                try
                {
                    if (eCheckMode == FileCheckMode.single_file)
                        folderInfo = new DirectoryInfo(Path.GetDirectoryName(strFolder));
                    else
                        folderInfo = new DirectoryInfo(strFolder);
                }
                catch (Exception ex)
                {
                    Logg.Error("Error in CheckFileSize: " + strFolder);
                    Logg.Exc(ex);
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_file_or_folder"), true, new string[] { strFolder });
                    return;
                }

                if (!folderInfo.Exists)
                {
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                    return;
                }

                // The table is built only once per activity GUID. That GUID is then added as a key
                // with value -1 and serves as a marker. The table is rebuilt from scratch, so only
                // the most recently parsed activity's limits remain in it.
                if ((_maxFileSize == null) || !_maxFileSize.ContainsKey(activity.GUID))
                {
                    _maxFileSize = new Dictionary<string, int>();

                    // file_sizes is a comma-separated list of "ext=KB" pairs. An entry without "="
                    // counts as the "*.*" default. For example, "txt=10,50" gives txt a limit of
                    // 10 KB and every other file 50 KB. A duplicate extension makes Add throw, and
                    // so does a non-numeric size.
                    string[] tuples = strFileSizes.Split(new char[] { ',' });
                    string[] tuple;
                    for (int j = 0; j <= tuples.GetUpperBound(0); j++)
                    {
                        if (tuples[j].Contains("="))
                        {
                            tuple = tuples[j].Split(new string[] { "=" }, StringSplitOptions.None);
                        }
                        else
                        {
                            tuple = new string[] { "*.*", tuples[j] };
                        }
                        _maxFileSize.Add(tuple[0].ToLower(), Convert.ToInt32(tuple[1]));
                    }
                    _maxFileSize.Add(activity.GUID, -1);
                }

                try
                {
                    Regex rexFilter = new Regex(strFileFilter);
                    foreach (string f in ZALVAVIA.Automator.Globals.IO.EnumerateFiles(folderInfo.FullName, "*", (eCheckMode == FileCheckMode.files_recursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly),strFileFilter))
                    {
                        // In single_file mode the parent folder is listed, and only the file at
                        // the given path is checked. The comparison ignores letter case.
                        if ((eCheckMode == FileCheckMode.single_file) && !f.Equals(strFolder, StringComparison.InvariantCultureIgnoreCase)) continue;
                        // The starting value is int.MaxValue, so with no "*.*" entry and no
                        // matching extension no file can ever exceed the limit.
                        long maxsize = 2147483647;
                        string extension = Path.GetExtension(f).ToLower();
                        // An extension entry beats the "*.*" default. Keys may be written as
                        // ".txt" or as "txt", and both are looked up.
                        if (_maxFileSize.ContainsKey("*.*")) maxsize = _maxFileSize["*.*"];
                        if (_maxFileSize.ContainsKey(extension))
                        {
                            maxsize = _maxFileSize[extension];
                        }
                        else if (extension.StartsWith("."))
                        {
                            extension = extension.Substring(1);
                            if (_maxFileSize.ContainsKey(extension)) maxsize = _maxFileSize[extension];
                        }

                        // Limits are given in KB. For example, a limit of 10 becomes 10240 bytes
                        // before it is compared with the file length.
                        maxsize *= 1024;

                        FileInfo fi = new FileInfo(f);
                        if (fi.Length > maxsize)
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_max_file_size_exceeded"), false, new string[] { f.Replace(Extension.GetVariable<string>("r_app_path", "?"),"") + ": " + ((float)fi.Length / 1024d).ToString(".00") + " KB" });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logg.Error(activity.GUID);
                    Logg.Exc(ex);
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_error"), true, new string[] { ex.Message });
                }
            }
        }

        //**********************************************************************
        // Check file size in interval defined by
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{F2421D09-CB90-4908-96FE-4E0ABFA44B60}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Check file size in interval",
            Parameters = "path,file_sizes_from,file_sizes_to,filter,check_mode",
            LicKey="General")]
        public void CheckFileSizeInterval(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            Regex rexFileSizes = new Regex(@"(^.+=\d+)(^,.+=\d+)*,\d+$");

            string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams,false);
            string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams, false);
            string strFileFilter = Extension.GetParamResolved(P_FILTER, implementation, modParams, true);
            string strFileSizesFrom = Extension.GetParamResolved("file_sizes_from", implementation, modParams, true);
            string strFileSizesTo = Extension.GetParamResolved("file_sizes_to", implementation, modParams, true);

            if (activity.IsTest)
            {
                // nothing to do
            }
            else
            {
                
                if (strFileFilter.Length == 0) strFileFilter = ".*";
                FileCheckMode eCheckMode = FileCheckMode.notset;
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    Logg.Error("CheckFileSize invoked with invalid mode: " + strCheckMode);
                    return;
                }

                DirectoryInfo folderInfo;
                try
                {
                    if (eCheckMode == FileCheckMode.single_file)
                        folderInfo = new DirectoryInfo(Path.GetDirectoryName(strFolder));
                    else
                        folderInfo = new DirectoryInfo(strFolder);
                }
                catch (Exception ex)
                {
                    Logg.Error("Error in CheckFileSize: " + strFolder);
                    Logg.Exc(ex);
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_file_or_folder"), true, new string[] { strFolder });
                    return;
                }

                if (!folderInfo.Exists)
                {
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                    return;
                }

                    Dictionary<string, long> rangeLowFileSize = new Dictionary<string, long>();

                    string[] tuples = strFileSizesFrom.Split(new char[] { ',' });
                    string[] tuple;
                    for (int j = 0; j <= tuples.GetUpperBound(0); j++)
                    {
                        if (tuples[j].Contains("="))
                        {
                            tuple = tuples[j].Split(new string[] { "=" }, StringSplitOptions.None);
                        }
                        else
                        {
                            tuple = new string[] { "*.*", tuples[j] };
                        }
                        rangeLowFileSize.Add(tuple[0].ToLower(), Convert.ToInt64(tuple[1]));
                    }

                    Dictionary<string, long> rangeHighFileSize = new Dictionary<string, long>();
                    if (!String.IsNullOrEmpty(strFileSizesTo))
                    {
                        tuples = strFileSizesTo.Split(new char[] { ',' });
                        tuple = null;

                        for (int j = 0; j <= tuples.GetUpperBound(0); j++)
                        {
                            if (tuples[j].Contains("="))
                            {
                                tuple = tuples[j].Split(new string[] { "=" }, StringSplitOptions.None);
                            }
                            else
                            {
                                tuple = new string[] { "*.*", tuples[j] };
                            }
                            rangeHighFileSize.Add(tuple[0].ToLower(), Convert.ToInt64(tuple[1]));
                        }
                    }
                
                try
                {
                    Regex rexFilter = new Regex(strFileFilter);
                    foreach (string f in ZALVAVIA.Automator.Globals.IO.EnumerateFiles(folderInfo.FullName, "*", (eCheckMode == FileCheckMode.files_recursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly),strFileFilter))
                    {
                        if ((eCheckMode == FileCheckMode.single_file) && !f.Equals(strFolder, StringComparison.InvariantCultureIgnoreCase)) continue;
                        // The low bound starts at long.MaxValue as well. A file with no applicable
                        // "from" entry can only match if its length equals long.MaxValue, so in
                        // practice it never shows up.
                        long rangelowtsize = long.MaxValue;
                        long rangehightsize = long.MaxValue;
                        
                        string extension = Path.GetExtension(f).ToLower();
                        if (rangeLowFileSize.ContainsKey("*.*")) rangelowtsize = rangeLowFileSize["*.*"];
                        if (rangeHighFileSize.ContainsKey("*.*")) rangehightsize = rangeHighFileSize["*.*"];
                        
                        if (rangeLowFileSize.ContainsKey(extension))
                        {
                            rangelowtsize = rangeLowFileSize[extension];
                        }
                        else if (extension.StartsWith("."))
                        {
                            extension = extension.Substring(1);
                            if (rangeLowFileSize.ContainsKey(extension)) rangelowtsize = rangeLowFileSize[extension];
                        }

                        // If the low-range lookup already stripped the leading dot, this lookup
                        // uses the bare extension. The "else if" strip then does not run a second
                        // time.
                        if (rangeHighFileSize.ContainsKey(extension))
                        {
                            rangehightsize = rangeHighFileSize[extension];
                        }
                        else if (extension.StartsWith("."))
                        {
                            extension = extension.Substring(1);
                            if (rangeHighFileSize.ContainsKey(extension)) rangehightsize = rangeHighFileSize[extension];
                        }



                        FileInfo fi = new FileInfo(f);
                        // Both bounds are inclusive and compared in bytes. Unlike CheckFileSize,
                        // these values are not multiplied by 1024.
                        if (fi.Length >= rangelowtsize && fi.Length <= rangehightsize)
                        {
                            Extension.Finding(activity, implementationIndex, "Files with sizes in specified range", false, new string[] { f.Replace(Extension.GetVariable<string>("r_app_path", "?"),"") + ": " + ((float)fi.Length / 1024d).ToString(".00") + " KB" });
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logg.Error(activity.GUID);
                    Logg.Exc(ex);
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_error"), true, new string[] { ex.Message });
                }
            }
        }

        //**********************************************************************
        // Check for empty directories
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{DD658E37-CC7F-4A45-A6FD-C584B318E692}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Empty folders",
            Parameters = "path,filter,check_mode",
            LicKey="General")]
        public void CheckForEmptyFolders(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams,false);
            string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams, false);
            string strPattern = Extension.GetParamResolved(P_FILTER, implementation, modParams, true);
            if (activity.IsTest)
            {
                Console.WriteLine("This is CheckForEmtpyFolders testing mode.");
            }
            else
            {

                if (strPattern.Length == 0) strPattern = ".*";
                FileCheckMode eCheckMode = FileCheckMode.notset;
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    eCheckMode = FileCheckMode.notset;
                }
                else
                {

                    try
                    {
                        DirectoryInfo folderInfo;
                        try
                        {
                            folderInfo = new DirectoryInfo(strFolder);
                        }
                        catch (Exception ex)
                        {
                            Logg.Error("Error in CheckForEmptyFolders: " + strFolder);
                            Logg.Exc(ex);
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                            return;
                        }

                        if (!folderInfo.Exists)
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                            return;
                        }
                        Regex rexFilter = new Regex(strPattern);

                        // The start folder is checked first, then, in recursive mode, every folder
                        // below it. The filter is matched against the full path.
                        if (folderInfo.GetFiles().Length == 0 && folderInfo.GetDirectories().Length == 0 && rexFilter.IsMatch(folderInfo.FullName))
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_empty_folder"), true, new string[] { folderInfo.FullName });
                        }
                        if (eCheckMode == FileCheckMode.folders_recursively)
                        {
                            foreach (string d in ZALVAVIA.Automator.Globals.IO.EnumerateDirectories(folderInfo.FullName, "*.*", SearchOption.AllDirectories))
                            {
                                DirectoryInfo childInfo = new DirectoryInfo(d);
                                if (childInfo.GetFiles().Length == 0 && childInfo.GetDirectories().Length == 0 && rexFilter.IsMatch(d))
                                {
                                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_empty_folder"), true, new string[] { d });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logg.Error(activity.GUID);
                        Logg.Exc(ex);
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_error"), true, new string[] { ex.Message });
                    }
                }
            }
        }

        //**********************************************************************
        // Check read access to files and folders
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{33C3C45C-AC25-4812-8A38-1C9646B16639}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Permission",
            Parameters = "path,filter,check_mode",
            LicKey="General")]
        public void CheckFileAndFolderPermissions(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams, false);
            string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams, false);
            string strPattern = Extension.GetParamResolved(P_FILTER, implementation, modParams, true);
            if (activity.IsTest)
            {
                // nothing to do
            }
            else
            {
                if (strPattern.Length == 0) strPattern = ".*";
                FileCheckMode eCheckMode = FileCheckMode.notset;
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    Logg.Error("CheckFileAndFolderPermissions invoked with invalid mode: " + strCheckMode);
                    return;
                }

                Regex rexFilter = new Regex(strPattern);
                CheckFileFolderPermission(activity, implementationIndex, strFolder, eCheckMode, rexFilter);
            }
        }

        //**********************************************************************
        // Check syntax of file and folder names
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{F5AB3EC1-0589-4642-B9F8-7FFE378FE37F}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Syntax",
            Parameters = "path,filter,check_mode,syntax,cut_off_finding",
            LicKey="General")]
        public void CheckFileAndFolderSyntax(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams, false);
            string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams, false);
            string strPattern = Extension.GetParamResolved(P_FILTER, implementation, modParams, true);
            string strSyntax = Extension.GetParamResolved(P_SYNTAX, implementation, modParams, true);
            string strCutOff = Extension.GetParamResolved("cut_off_finding", implementation, modParams, false, "[[NO CUT OFF]]");
            // "[[NO CUT OFF]]" is used because it will not occur in a path, so Replace leaves the
            // reported path unchanged.
            if (string.IsNullOrEmpty(strCutOff)) strCutOff = "[[NO CUT OFF]]";
            if (activity.IsTest)
            {
                // nothing to do
            }
            else
            {
                FileCheckMode eCheckMode = FileCheckMode.notset;
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    Logg.Error("CheckFileAndFolderSyntax invoked with invalid mode: " + strCheckMode);
                    return;
                }

                if (strPattern.Length == 0) strPattern = ".*";
                // A path that does not exist ends the method silently, with no finding.
                if (!File.Exists(strFolder) && !Directory.Exists(strFolder)) return;

                try
                {
                    DirectoryInfo folderInfo;
                    try
                    {
                        if (eCheckMode == FileCheckMode.single_file)
                            folderInfo = new DirectoryInfo(Path.GetDirectoryName(strFolder));
                        else
                            folderInfo = new DirectoryInfo(strFolder);
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Error in CheckFileAndFolderSyntax: " + strFolder);
                        Logg.Exc(ex);
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_file_or_folder"), true, new string[] { strFolder });
                        return;
                    }

                    Regex rexFilter = new Regex(strPattern);
                    Regex rexSyntax = new Regex(strSyntax);

                    if (eCheckMode == FileCheckMode.single_file)
                    {
                        string fileName = Path.GetFileName(strFolder);
                        if (rexFilter.IsMatch(fileName) && !rexSyntax.IsMatch(fileName))
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { fileName.Replace(strCutOff, "") });
                        }
                    }

                    if (eCheckMode == FileCheckMode.single_path)
                    {
                        if (rexFilter.IsMatch(strFolder) && !rexSyntax.IsMatch(strFolder))
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { strFolder.Replace(strCutOff, "") });
                        }
                    }

                    if (eCheckMode == FileCheckMode.folders_recursively || eCheckMode == FileCheckMode.single_folder)
                    {
                        // Here the filter is matched against the full path and the syntax rule
                        // against the bare name.
                        if (rexFilter.IsMatch(folderInfo.FullName) && !rexSyntax.IsMatch(folderInfo.Name))
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { folderInfo.FullName.Replace(strCutOff, "") });
                        }
                    }

                    bool checkPaths = eCheckMode == FileCheckMode.paths_in_folder || eCheckMode == FileCheckMode.paths_recursively;
                    bool checkNames = eCheckMode == FileCheckMode.files_in_folder || eCheckMode == FileCheckMode.files_recursively;

                    if (checkPaths || checkNames)
                    {
                        foreach (FileInfo fi in folderInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
                        {
                            if (!rexFilter.IsMatch(fi.FullName)) continue;
                            if (checkPaths && !rexSyntax.IsMatch(fi.FullName))
                            {
                                Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { fi.FullName.Replace(strCutOff, "") });
                            }
                            if (checkNames && !rexSyntax.IsMatch(fi.Name))
                            {
                                Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { fi.FullName.Replace(strCutOff, "") });
                            }
                        }
                    }

                    bool recursive = eCheckMode == FileCheckMode.files_recursively || eCheckMode == FileCheckMode.folders_recursively || eCheckMode == FileCheckMode.paths_recursively;
                    // Non-recursive modes still list the top-level subfolders, but none of the
                    // conditions inside act on them.
                    foreach (DirectoryInfo di in folderInfo.EnumerateDirectories("*.*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        if (eCheckMode == FileCheckMode.folders_recursively && rexFilter.IsMatch(di.FullName) && !rexSyntax.IsMatch(di.Name))
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { di.FullName.Replace(strCutOff, "") });
                        }
                        if (eCheckMode == FileCheckMode.files_recursively || eCheckMode == FileCheckMode.paths_recursively)
                        {
                            foreach (FileInfo fi in di.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
                            {
                                if (!rexFilter.IsMatch(fi.FullName)) continue;
                                if (eCheckMode == FileCheckMode.paths_recursively && !rexSyntax.IsMatch(fi.FullName))
                                {
                                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { fi.FullName.Replace(strCutOff, "") });
                                }
                                if (eCheckMode == FileCheckMode.files_recursively && !rexSyntax.IsMatch(fi.Name))
                                {
                                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_syntax"), false, new string[] { fi.FullName.Replace(strCutOff, "") });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logg.Error(activity.GUID);
                    Logg.Exc(ex);
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_error"), true, new string[] { ex.Message });
                }
            }
        }

        private void CheckFileFolderPermission(IWorkflowActivity activity, int implementationIndex, string folder, FileCheckMode checkMode, Regex rexFilter)
        {
            DirectoryInfo folderInfo;
            if (checkMode == FileCheckMode.single_file)
                folderInfo = new DirectoryInfo(Path.GetDirectoryName(folder));
            else
                folderInfo = new DirectoryInfo(folder);

            try
            {
                CheckFiles(activity, implementationIndex, folderInfo, checkMode, rexFilter);
                // This call only exists to throw when the folder cannot be listed. The catch then
                // reports the folder as access denied.
                folderInfo.GetDirectories();
                if (checkMode == FileCheckMode.files_recursively || checkMode == FileCheckMode.folders_recursively)
                {
                    foreach (DirectoryInfo di in folderInfo.EnumerateDirectories())
                    {
                        // Subfolders that do not match the filter are skipped, along with
                        // everything below them.
                        if (rexFilter.IsMatch(di.FullName))
                        {
                            activity.ReportProgress(di.Name, -1, -1);
                            CheckFileFolderPermission(activity, implementationIndex, di.FullName, checkMode, rexFilter);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_access_denied"), true, new string[] { folder });
            }
        }

        private void CheckFiles(IWorkflowActivity activity, int implementationIndex, DirectoryInfo di, FileCheckMode checkMode, Regex rexFilter)
        {
            FileInfo[] fi;
            string folder;
            int maxindex;
            try
            {
                fi = di.GetFiles();
            }
            catch (Exception ex)
            {
                Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_access_denied"), true, new string[] { di.FullName });
                return;
            }
            // This builds a "parent\name" label for progress reports only. The parent is taken by
            // its ToString value.
            folder = (di.Parent != null ? di.Parent + @"\" : "") + di.Name;
            maxindex = fi.GetUpperBound(0);
            activity.ReportProgress(folder, 0, 1);
            for (int i = 0; i <= maxindex; i++)
            {
                try
                {
                    // Per-file progress is reported only for folders with more than 21 files, so
                    // small folders do not flood the progress display.
                    if (maxindex > 20) activity.ReportProgress(fi[i].Name, i, maxindex);
                    if (!rexFilter.IsMatch(fi[i].FullName)) continue;
                    // Opening and closing a file for reading is the access test. A failure is
                    // reported as access denied.
                    Stream s = fi[i].OpenRead();
                    s.Close();
                }
                catch
                {
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_access_denied"), true, new string[] { fi[i].FullName });
                }
            }
        }
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{29969A86-D906-4C39-B583-740D665251EB}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Set File Attributes",
            Parameters = "path,save_success_to,report_error,save_error_to,pattern_files_regex,attributes",
            LicKey="General")]
        public void SetFileAttributes(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string strPath = Extension.GetParamResolved(P_PATH, implementation, modParams, false, "");

            string strAttributes = Extension.GetParamResolved("attributes", implementation, modParams, false, "");

            string pattern_files = Extension.GetParamResolved("pattern_files_regex", implementation, modParams, false, "");

            string strSaveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, implementation, modParams,false,"").Trim();
            bool bReportError = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, implementation, modParams, false,"false"));
            string strSaveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, implementation, modParams,false,"").Trim();

            if (activity.IsTest)
            {

            }
            else
            {

                List<string> problems = new List<string>();

                if (File.Exists(strPath))
                {
                    // Attributes are read again for each name, so changes made by earlier names in
                    // the list carry forward.
                    foreach (string s in strAttributes.Split(','))
                    {

                        try
                        {
                            FileAttributes currentAttributes = File.GetAttributes(strPath);
                            FileAttributes attribute;
                            bool gotattr;
                            // A leading "!" clears the attribute and no prefix sets it. For
                            // example, "ReadOnly,!Hidden" sets ReadOnly and clears Hidden.
                            if (s.StartsWith("!")) gotattr = Enum.TryParse<FileAttributes>(s.Substring(1), out attribute); else gotattr = Enum.TryParse<FileAttributes>(s, out attribute);
                            if (gotattr)
                            {
                                if (s.StartsWith("!"))
                                {
                                    // Normal is valid only when used alone. When it is present,
                                    // the new value replaces it instead of being combined with it.
                                    if (currentAttributes.HasFlag(FileAttributes.Normal)) File.SetAttributes(strPath, FileAttributes.Normal); else File.SetAttributes(strPath, currentAttributes & ~attribute);
                                }
                                else
                                {
                                    if (currentAttributes.HasFlag(FileAttributes.Normal)) File.SetAttributes(strPath, attribute); else File.SetAttributes(strPath, currentAttributes | attribute);
                                }
                            }
                            else
                            {
                                // The same invalid name would repeat for every file, so it is
                                // recorded only once.
                                if (!problems.Contains("Invalid attribute name: " + s))
                                {
                                    problems.Add("Invalid attribute name: " + s);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            problems.Add(strPath + " - Error setting attribute " +s + ": " + ex.Message);
                        }
                    }
                    if (problems.Count > 0)
                    {
                        foreach (string p in problems)
                        {
                            Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportError, p, null);
                        }
                    }

                }
                else if (Directory.Exists(strPath))
                {
                    // A folder path applies the change to every file in all subfolders that
                    // matches pattern_files_regex. The folders themselves are not changed.
                    foreach (string f in ZALVAVIA.Automator.Globals.IO.EnumerateFiles(strPath, "*", System.IO.SearchOption.AllDirectories,pattern_files))
                    {
                        foreach (string s in strAttributes.Split(','))
                        {
                            try
                            {
                                FileAttributes currentAttributes = File.GetAttributes(f);
                                FileAttributes attribute;
                                bool gotattr;
                                if (s.StartsWith("!")) gotattr = Enum.TryParse<FileAttributes>(s.Substring(1), out attribute); else gotattr = Enum.TryParse<FileAttributes>(s, out attribute);
                                if (gotattr)
                                {
                                    if (s.StartsWith("!"))
                                    {
                                        if (currentAttributes.HasFlag(FileAttributes.Normal)) File.SetAttributes(f, FileAttributes.Normal); else File.SetAttributes(f, currentAttributes & ~attribute);
                                    }
                                    else
                                    {
                                        if (currentAttributes.HasFlag(FileAttributes.Normal)) File.SetAttributes(f, attribute); else File.SetAttributes(f, currentAttributes | attribute);
                                    }
                                }
                                else
                                {
                                    if (!problems.Contains("Invalid attribute name: " + s))
                                    {
                                        problems.Add("Invalid attribute name: " + s);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                problems.Add(f + " - Error setting attribute " + s + ": " + ex.Message);
                            }
                        }
                    }
                    if (problems.Count > 0)
                    {
                        foreach (string p in problems)
                        {
                            Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportError, p, null);
                        }
                    }
                }
                else Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportError, "File system object does not exist: " + strPath, null);
            }
        }


        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{15BE0DA3-91FA-4021-809B-299A873F4DC9}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Delete file or folder",
            Parameters = "path,file_pattern,file_regex,delete_recursively,report_findings,report_error,save_success_to,save_error_to,retries_max,retries_wait",
            LicKey="General")]
        public void DeleteFileOrFolder(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string strPath = Extension.GetParamResolved(P_PATH, implementation, modParams, false);

            string strPattern = Extension.GetParamResolved("file_pattern", implementation, modParams, false, "");
            string strRegex = Extension.GetParamResolved("file_regex", implementation, modParams, false, "");

            bool bDeleteRecursively = Misc.BoolFromString(Extension.GetParamResolved("delete_recursively", implementation, modParams,false,"false"));
            bool bReportFinding = Misc.BoolFromString(Extension.GetParamResolved("report_findings", implementation, modParams,false,"false"));
            bool bReportError = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, implementation, modParams, false, "false"));
            string strSaveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, implementation, modParams,false,"").Trim();
            string strSaveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, implementation, modParams,false,"").Trim();
            string strRetriesMax = Extension.GetParamResolved("retries_max", implementation, modParams, false, "0").Trim();
            string strRetriesWait = Extension.GetParamResolved("retries_wait", implementation, modParams, false, "1000").Trim();
            // When errors are to be reported, findings are reported too. Every HandleError call
            // below receives this combined flag.
            bReportFinding |= bReportError;


            if (activity.IsTest)
            {

            }
            else
            {
                int retries = 0;
                if (!Int32.TryParse(strRetriesMax, out retries)) retries = 0;
                int wait = 1000;
                if (!Int32.TryParse(strRetriesWait, out wait)) wait = 1000;
                if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo,  "false");
                if (string.IsNullOrEmpty(strPattern) && string.IsNullOrEmpty(strRegex))
                {
                    if (File.Exists(strPath))
                    {
                        // The same retry scheme as MoveFolder applies: retries_max=0 means a
                        // single attempt.
                        while (!(retries-- < 0))
                        {
                            try { File.Delete(strPath); if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo, "true"); }
                            catch (Exception ex)
                            {
                                Logg.Error("Error deleting file " + strPath);
                                Logg.Exc(ex);
                                if (retries < 0) // last attempt
                                {
                                    Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportFinding, strPath, ex);
                                }
                                else
                                {
                                    Thread.Sleep(wait);
                                }
                                continue;
                            }
                            break;
                        }
                    }
                    else if (Directory.Exists(strPath))
                    {
                        while (!(retries-- < 0))
                        {
                            try { Directory.Delete(strPath, true); if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo, "true"); }
                            catch (Exception ex)
                            {
                                Logg.Error("Error deleting folder " + strPath);
                                Logg.Exc(ex);
                                if (retries < 0) // last attempt
                                {
                                    Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportFinding, strPath, ex);
                                }
                                else
                                {
                                    Thread.Sleep(wait);
                                }
                                continue;
                            }
                            break;
                        }
                    }
                    else Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportFinding, "File system object does not exist:" + strPath, null);
                }
                else
                {
                    if (Directory.Exists(strPath))
                    {
                        // Success is set before the loop so that a folder with no matching files
                        // still counts as success. A later failure is expected to reset it through
                        // HandleError.
                        if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo, "true"); // set this to true in advance, so if folder exists but is empty we know the delete command has succeeded

                        foreach (string filename in ZALVAVIA.Automator.Globals.IO.EnumerateFiles(strPath, strPattern, bDeleteRecursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly,strRegex))
                        {
                            // Each file gets its own retry budget, copied from the shared count.
                            int iretries = retries;
                            while (!(iretries-- < 0))
                            {
                                try
                                {
                                    if (File.Exists(filename)) File.Delete(filename);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    Logg.Error("Cannot delete file " + filename);
                                    Logg.Exc(ex);
                                    if (iretries < 0)  // last attempt
                                    {
                                        Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportFinding, strPath, ex);
                                    }
                                    else
                                    {
                                        Thread.Sleep(wait);
                                    }

                                }
                            }
                        }
                    }
                    else
                    {
                        Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportFinding, "Directory does not exist:" + strPath, null);
                    }
                }


            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
           Id = "{A1A0395C-2E59-4030-A336-DEE0470EE73A}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "Copy file or folder",
           Parameters = "path_from,path_to,save_success_to,report_error,save_error_to,pattern_files_regex,pattern_folders_regex,remove_empty_folders,retries_max,retries_wait",
           LicKey="General")]
        public void CopyFileOrFolder(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;
            string strPathFrom = Extension.GetParamResolved("path_from", implementation, modParams, false, "");
            string strPathTo = Extension.GetParamResolved("path_to", implementation, modParams, false, "");
            string pattern_files = Extension.GetParamResolved("pattern_files_regex", implementation, modParams, false, "");
            string pattern_folders = Extension.GetParamResolved("pattern_folders_regex", implementation, modParams, false, "");

            bool delete_empty_folders = Misc.BoolFromString(Extension.GetParamResolved("remove_empty_folders", implementation, modParams, false, "false"));
            string strSaveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, implementation, modParams, false, "").Trim();
            bool bReportError = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, implementation, modParams, false, "false"));
            string strSaveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, implementation, modParams, false, "").Trim();

            string strRetriesMax = Extension.GetParamResolved("retries_max", implementation, modParams, false, "0").Trim();
            string strRetriesWait = Extension.GetParamResolved("retries_wait", implementation, modParams, false, "1000").Trim();

            if (activity.IsTest)
            {
                // nothing to do
            }
            else
            {
                int retries = 0;
                if (!Int32.TryParse(strRetriesMax, out retries)) retries = 0;
                int wait = 1000;
                if (!Int32.TryParse(strRetriesWait, out wait)) wait = 1000;

                if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo,  "false");
                if (File.Exists(strPathFrom))
                {
                    // If the file does not match pattern_files, nothing is copied and success
                    // stays "false". That still ends the loop.
                    while (!(retries-- < 0))
                    {

                        try
                        {
                            bool doCopy = true;
                            if (!String.IsNullOrEmpty(pattern_files)) doCopy = Regex.IsMatch(strPathFrom, pattern_files);
                            if (doCopy)
                            {
                                File.Copy(strPathFrom, strPathTo, true);
                                if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo,  "true");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logg.Error("Error copying file " + strPathFrom);
                            Logg.Exc(ex);
                            if (retries < 0) // last attempt
                            {
                                Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportError, "", ex);
                            }
                            else
                            {
                                Thread.Sleep(wait);
                            }
                            continue;
                        }
                        break;
                    }

                }
                else if (Directory.Exists(strPathFrom))
                {
                    while (!(retries-- < 0))
                    {
                        try
                        {
                            // A retry runs the whole copy again. Files are overwritten, so files
                            // copied in the failed attempt are simply replaced.
                            CopyFolder(strPathFrom, strPathTo,pattern_files,pattern_folders);
                            if (delete_empty_folders)
                            {
                                // This runs after the copy. Folders filtered out by
                                // pattern_folders are still created, and this step removes those
                                // that stayed empty.
                                DeleteEmptySubdirectoriesSingleThread(strPathTo);
                            }
                            if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo,  "true");
                        }
                        catch (Exception ex)
                        {
                            Logg.Error("error copying folder " + strPathFrom);
                            Logg.Exc(ex);
                            if (retries < 0) // last attempt
                            {
                                Extension.HandleError(activity, implementationIndex, strSaveSuccessTo, strSaveErrorTo, bReportError, "", ex);
                            }
                            else
                            {
                                Thread.Sleep(wait);
                            }
                            continue;
                        }
                        break;
                    }
                }
                else
                {
                    if (bReportError) Extension.Finding(activity, implementationIndex, "File system object does not exist", false, new string[] { strPathFrom });
                    if (!string.IsNullOrEmpty(strSaveErrorTo)) Extension.SetVariable<string>(strSaveErrorTo,  "File system object does not exist: " + strPathFrom);
                }


            }
        }

        private void CopyFolder(string sourceFolder, string destFolder, string patternFiles, string patternFolders)
        {
            if (!System.IO.Directory.Exists(destFolder))
            {
                System.IO.Directory.CreateDirectory(destFolder);
            }
            bool doCopy = true;
            // pattern_folders is matched against the full source path and decides only which files
            // get copied. Subfolders are always walked and always created.
            if (!String.IsNullOrEmpty(patternFolders)) doCopy = Regex.IsMatch(sourceFolder, patternFolders);
            if (doCopy)
            {
                string[] files = System.IO.Directory.GetFiles(sourceFolder);
                foreach (string file in files)
                {
                    doCopy = true;
                    string name = System.IO.Path.GetFileName(file);
                    // pattern_files is matched against the bare file name here. The single-file
                    // branch of CopyFileOrFolder matches it against the full path instead.
                    if (!String.IsNullOrEmpty(patternFiles)) doCopy = Regex.IsMatch(name, patternFiles);
                    if (doCopy)
                    {
                        string dest = System.IO.Path.Combine(destFolder, name);
                        System.IO.File.Copy(file, dest, true);
                    }
                }
            }
            string[] folders = System.IO.Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                string name = System.IO.Path.GetFileName(folder);
                string dest = System.IO.Path.Combine(destFolder, name);
                CopyFolder(folder, dest, patternFiles, patternFolders);
            }
        }

        private void DeleteEmptySubdirectoriesSingleThread(string parentDirectory)
        {
            // Children are cleaned up first, so a parent whose only content was empty folders is
            // empty by the time it is checked. The starting folder itself is never deleted.
            foreach (string directory in Directory.GetDirectories(parentDirectory))
            {

                //delete empty subdirectories in the current directory
                DeleteEmptySubdirectoriesSingleThread(directory);

                // delete directory if it is empty
                if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory, false);
            }
        }



        //**********************************************************************
        // Check for existence of files in folder and possibly store full path of each file in variable
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{196CFC86-D816-4B0E-8D72-A143CF753423}",
           Category = CATEGORY,
           Subject = "Files and folders",
           Check = "File existence",
           Parameters = "path,filter,check_mode,check_type,save_result_to,save_count_to,hide_findings",
           LicKey="General")]
        public void CheckFileExistence(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            if (activity.IsTest)
            {
                Console.WriteLine("This is CheckFileExistence testing mode.");
            }
            else
            {

                string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams, false);
                string strPattern = Extension.GetParamResolved(P_FILTER, implementation, modParams, true, ".*");
                Regex rexFilter = new Regex(strPattern);
                string strCheckType = Extension.GetParamResolved(P_CHECK_TYPE, implementation, modParams, false, "1");

                string strSaveResultTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, implementation, modParams, false,"").Trim();
                string strSaveCountTo = Extension.GetParamResolved("save_count_to", implementation, modParams, false, "").Trim();
                string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams, false);
                bool bHideFinding = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", implementation, modParams,false, "false"));
                FileCheckMode eCheckMode = FileCheckMode.notset;
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    eCheckMode = FileCheckMode.notset;
                }
                else
                {

                    DirectoryInfo folderInfo;
                    try
                    {
                        folderInfo = new DirectoryInfo(strFolder);
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Error in CheckFileExistence: " + strFolder);
                        Logg.Exc(ex);
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                        return;
                    }

                    if (!folderInfo.Exists)
                    {
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                        return;
                    }

                    int count = 0;
                    string existingfiles = "";

                    if (folderInfo.Exists)
                    {
                        foreach (FileInfo fi in folderInfo.GetFiles("*.*", (eCheckMode == FileCheckMode.files_recursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)))

                        {
                            if (rexFilter.IsMatch(fi.FullName))
                            {
                                count++;
                                if (String.IsNullOrEmpty(existingfiles))
                                    existingfiles = fi.FullName;
                                else
                                    existingfiles = existingfiles + "|" + fi.FullName;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(strSaveResultTo))
                    {
                        Extension.SetVariable<string>(strSaveResultTo, existingfiles);
                    }

                    if (!String.IsNullOrEmpty(strSaveCountTo)) Extension.SetVariable<string>(strSaveCountTo, count.ToString());

                    // check_type "*" only stores the result and the count and never reports. "?"
                    // requires at least one match. A number requires exactly that many, and a
                    // non-numeric value throws.
                    if (strCheckType.Equals("*")) return;

                    if (strCheckType.Equals("?"))
                    {
                        if (count == 0 && !bHideFinding)
                        {

                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_missing_files"), false, new string[] { Misc.GetReportStringFromRegex(strPattern) });
                        }
                    }
                    else
                    {
                        int expectedcount = System.Convert.ToInt32(strCheckType);
                        if (count != expectedcount && !bHideFinding)
                        {
                            if (expectedcount == 0)
                            {
                                // An expected count of 0 reports each file that was found, one
                                // finding per file.
                                foreach (string existingFile in existingfiles.Split(new char[] { '|' })) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_files_found"), false, new string[] { existingFile });
                            }
                            else
                            {
                                if (count == 0)
                                {
                                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_missing_files"), false, new string[] { Misc.GetReportStringFromRegex(strPattern) });
                                }
                                else
                                {
                                    if (!String.IsNullOrEmpty(existingfiles))
                                    {
                                        foreach (string existingFile in existingfiles.Split(new char[] { '|' })) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_number_of_files_found") + " - " + I18N.L10N("i18n_txt_rpt_general_expected") + expectedcount.ToString() + " / " + I18N.L10N("i18n_txt_rpt_general_found") + count.ToString(), false, new string[] { existingFile });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //**********************************************************************
        // Examine file content -  shows up as info if no match
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{CDEF3524-5032-47D4-9F11-EF9697DC2E05}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "File content",
            Parameters = "file,regex_for_content,save_result_to,report_missing_file,max_read,save_success_to,hide_findings",
            LicKey="General")]
        public void CheckFileContent(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            if (activity.IsTest)
            {
                Console.WriteLine("This is testing mode.");
            }
            else
            {
                string strFile = Extension.GetParamResolved(P_FILE, implementation, modParams,false);
                string strRegex = Extension.GetParamResolved("regex_for_content", implementation, modParams,true);
                string strSaveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, implementation, modParams, true, "");
                bool bHideFinding = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", implementation, modParams,true, "false"));
                string strMaxRead = Extension.GetParamResolved("max_read", implementation, modParams, true, "");
                int iMaxRead = -1;
                if (!Int32.TryParse(strMaxRead, out iMaxRead)) iMaxRead = -1;
                string strReportMissingFile = Extension.GetParamResolved("report_missing_file", implementation, modParams,false,"true");
                if (String.IsNullOrEmpty(strReportMissingFile)) strReportMissingFile = "true";
                bool bReportMissingFile =Misc.BoolFromString(strReportMissingFile);
                // Create regular expression object
                Regex rexCheck = new Regex(strRegex);
                string strSaveResultTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, implementation, modParams, false);

                if (!File.Exists(strFile))
                {
                    if (bReportMissingFile && !bHideFinding) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { strFile });
                    // "[?]" marks a missing file in the result variable, separate from an empty
                    // match.
                    if (!string.IsNullOrEmpty(strSaveResultTo)) Extension.SetVariable<string>(strSaveResultTo,  "[?]");
                }
                else
                {


                    StreamReader sr = new StreamReader(strFile);
                    string content = "";
                    if (iMaxRead == -1)
                    {
                        content = sr.ReadToEnd();
                    }
                    else
                    {
                        // The buffer has one more slot than max_read. That last slot stays '\0'
                        // and is cut off below. If the file is shorter, the unfilled slots are
                        // kept as '\0' characters in content.
                        char[] cbuffer = new char[iMaxRead + 1];
                        sr.ReadBlock(cbuffer, 0, iMaxRead);
                        foreach (char c in cbuffer) content += c.ToString();
                        content = content.Substring(0, content.Length - 1);
                    }

                    sr.Close();
                    // "false" is written first and then overwritten with "true" only on a match,
                    // so a stale value from an earlier run cannot survive.
                    if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo,  "false");
                    if (!rexCheck.IsMatch(content))
                    {
                        if (!bHideFinding) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_file_content"), false, new string[] { strFile });
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(strSaveSuccessTo)) Extension.SetVariable<string>(strSaveSuccessTo,  "true");
                    }

                    if (!string.IsNullOrEmpty(strSaveResultTo))
                    {
                        // For files ending in index-md5.txt the ^ and $ anchors are removed before
                        // the value is extracted. The anchored pattern was used only for the match
                        // test above.
                        if (strFile.EndsWith("index-md5.txt",StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (strRegex.EndsWith("$")) strRegex = strRegex.Substring(0, strRegex.Length - 1);
                            if (strRegex.StartsWith("^")) strRegex = strRegex.Substring(1);
                            rexCheck = new Regex(strRegex);
                        }
                        Extension.SetVariable<string>(strSaveResultTo, rexCheck.Match(content).Value);
                    }

                }              

            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{F6CDE35A-72C9-47C8-AFF8-0F94E660C160}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Check if a given file is writable",
            Parameters = "path,save_success_to,save_error_to,report_finding,finding_text,report_error")]
        public void CheckFileWritable(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            var actionIndex = Extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[actionIndex].ActionParameters;
            var path = Extension.GetParamResolved(P_PATH, actionParams, modParams, false, string.Empty);
            var saveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, actionParams, modParams, false, string.Empty);
            var saveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, actionParams, modParams, false, string.Empty);
            var reportError = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR, actionParams, modParams, false, "false"));
            var reportFinding = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_FINDING, actionParams, modParams, false, "false"));
            var findingTxt = Extension.GetParamResolved(P_FINDING_TEXT, actionParams, modParams, false, string.Empty);

            if (!File.Exists(path))
            {
                // A missing file is reported through report_error. A failure to open the file is
                // reported through report_finding with finding_text.
                Extension.HandleError(activity, actionIndex, saveSuccessTo, saveErrorTo, reportError, string.Format(I18N.L10NEx("i18n_txt_rpt_general_file_does_not_exist", "The file {0} does not exist."), path), null);
                return;
            }
            try
            {
                // OpenWrite creates the file if it is missing and does not truncate it. Existence
                // is checked first, so no file is created here.
                using (var fs = File.OpenWrite(path))
                {
                    //file is writable only if this works
                }
            }
            catch (Exception ex)
            {
                Extension.HandleError(activity, actionIndex, saveSuccessTo, saveErrorTo, reportFinding, findingTxt, ex);
                return;
            }
            // The success flag is stored as a bool, unlike the string flags used elsewhere. It is
            // only ever set to true.
            if (!string.IsNullOrWhiteSpace(saveSuccessTo))Extension.SetVariable<bool>(saveSuccessTo,  true);
        }

        //**********************************************************************
        // Check folder existence
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{6B147705-79F9-419A-B66C-8076D4A7AC1E}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Folder existence",
           Parameters = "path,filter,check_mode,check_type,save_result_to,save_count_to",
           LicKey="General")]
        public void CheckFolderExistence(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;


            if (activity.IsTest)
            {
                Logg.Info("This is CheckFolderExistence testing mode.");
            }
            else
            {
                string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams,false);
                string strPattern = Extension.GetParamResolved(P_FILTER, implementation, modParams,true);
                Regex rexFilter = new Regex(strPattern);
                string strCheckType = Extension.GetParamResolved(P_CHECK_TYPE, implementation, modParams,false);
                string strSaveResultTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, implementation, modParams,false,"").Trim();
                string strSaveCountTo = Extension.GetParamResolved("save_count_to", implementation, modParams,false,"").Trim();
                string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams,false);
                FileCheckMode eCheckMode = FileCheckMode.notset;
                if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
                {
                    eCheckMode = FileCheckMode.notset;
                }
                else
                {

                    DirectoryInfo folderInfo;
                    try
                    {
                        folderInfo = new DirectoryInfo(strFolder);
                    }
                    catch (Exception ex)
                    {
                        Logg.Error("Error in CheckFolderExistence: " + strFolder);
                        Logg.Exc(ex);
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), false, new string[] { I18N.L10N("i18n_txt_rpt_general_folder_not_found") + ":" + strFolder });
                        return;
                    }

                    if (!folderInfo.Exists)
                    {
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), false, new string[] { I18N.L10N("i18n_txt_rpt_general_folder_not_found") + ":" + strFolder });
                        return;
                    }

                    int count = 0;
                    string existingfolders = "";


                    foreach (DirectoryInfo fi in folderInfo.GetDirectories("*.*", (eCheckMode == FileCheckMode.folders_recursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)))
                    {
                        bool doMatch = rexFilter.IsMatch(fi.FullName);
                        // In single_folder mode the filter is matched against the folder name.
                        // Every other mode matches it against the full path.
                        if (eCheckMode == FileCheckMode.single_folder) doMatch = rexFilter.IsMatch(fi.Name);

                        if (doMatch == true)
                        {
                            count++;
                            if (String.IsNullOrEmpty(existingfolders))
                                existingfolders = fi.FullName;
                            else
                                existingfolders = existingfolders + "|" + fi.FullName;
                        }

                    }


                    if (!string.IsNullOrEmpty(strSaveResultTo))
                    {
                        Extension.SetVariable<string>(strSaveResultTo,  existingfolders);
                    }

                    if (!String.IsNullOrEmpty(strSaveCountTo)) Extension.SetVariable<string>(strSaveCountTo,  count.ToString());

                    if (strCheckType.Equals("?"))
                    {
                        if (count == 0)
                        {
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_folder_not_found"), false, new string[] { strPattern });
                        }
                    }
                    else
                    {
                        int expectedcount = System.Convert.ToInt32(strCheckType);
                        if (count != expectedcount)
                        {
                            if (expectedcount == 0)
                            {
                                foreach (string existingFolder in existingfolders.Split(new char[] { '|' })) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_folders"), false, new string[] { existingFolder });
                            }
                            else
                            {
                                if (count == 0)
                                {
                                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_folder_not_found"), false, new string[] { Misc.GetReportStringFromRegex(strPattern) });
                                }
                                else
                                {
                                    if (!String.IsNullOrEmpty(existingfolders))
                                    {
                                        foreach (string existingFolder in existingfolders.Split(new char[] { '|' })) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_number_of_files_found") + " - " + I18N.L10N("i18n_txt_rpt_general_expected") + expectedcount.ToString() + " / " + I18N.L10N("i18n_txt_rpt_general_found") + count.ToString(), false, new string[] { existingFolder });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //**********************************************************************
        // Check folder content
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{009BEAE8-2A7D-4DCA-9153-22B6490FBF10}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Folder content",
           Parameters = "path,file_list,check_type,check_folders_or_files,save_result_to",
           LicKey="General")]
        public void CheckFolderContent(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;
            String _variable_save_result_to = Extension.GetParamResolved(P_SAVE_RESULT_TO, implementation, modParams, false, "").Trim();
            DirectoryInfo folderInfo;


            if (activity.IsTest)
            {
                Logg.Info("This is CheckFolderContent testing mode.");
            }
            else
            {
                string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams, false, "");

                if (String.IsNullOrEmpty(strFolder) || !Directory.Exists(strFolder))
                {
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_folder_not_found"), true, new string[] { "[" + strFolder + "]" });
                    return;
                }

                try
                {
                    folderInfo = new DirectoryInfo(strFolder);
                }
                catch (Exception ex)
                {
                    Logg.Error("Error in CheckFolderContent: " + strFolder);
                    Logg.Exc(ex);
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                    return;
                }

                if (!folderInfo.Exists)
                {
                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                    return;
                }

                String pattern = Extension.GetParamResolved("file_list", implementation, modParams,true);
                string[] filenames = pattern.Split(new char[] { ',' });

                String check_type = Extension.GetParamResolved(P_CHECK_TYPE, implementation, modParams, false, "files");
                String check_folders_or_files = Extension.GetParamResolved("check_folders_or_files", implementation, modParams, false, "files");
                if (String.IsNullOrEmpty(check_folders_or_files)) check_folders_or_files = "files";

                int count = 0;
                String existingfiles = "";
                String totalexistingfiles = "";

                foreach (FileSystemInfo fi in folderInfo.GetFileSystemInfos())
                {
                    if (check_folders_or_files.Equals("files") && (fi.Attributes & System.IO.FileAttributes.Directory).Equals(System.IO.FileAttributes.Directory))
                    {
                        continue;
                    }
                    else if (check_folders_or_files.Equals("folders") && !(fi.Attributes & System.IO.FileAttributes.Directory).Equals(System.IO.FileAttributes.Directory))
                    {
                        continue;
                    }
                    bool foundMatch = false;
              
                    foreach (String regexstr in filenames)
                    {
                        Regex tempRex = new Regex(regexstr);
                        if (tempRex.IsMatch(fi.Name))
                        {
                            count++;
                            foundMatch = true;
                            // Each entry begins with "|", so the first part after Split is empty.
                            // A pattern such as "^$" matches that empty part.
                            existingfiles = existingfiles + "|" + fi.Name;
                            if (!string.IsNullOrEmpty(_variable_save_result_to))
                            {
                                try
                                {
                                    // The existing variable is read back on every match, so the
                                    // names accumulate across runs as well. If the variable cannot
                                    // be read, the list starts from this name.
                                    totalexistingfiles = Extension.GetVariable<string>(_variable_save_result_to);
                                    totalexistingfiles = totalexistingfiles + "|" + fi.Name;
                                }
                                catch
                                {
                                    totalexistingfiles = fi.Name;
                                }
                                Extension.SetVariable<string>(_variable_save_result_to,  totalexistingfiles);
                            }
                        }
                    }

                    // Check types 0 and 2 report entries that match no pattern. Types 2 and 3
                    // report when nothing matched. Types 1 and 0 report each pattern left
                    // unmatched, and type 0 skips this when the list is the "^$" marker.
                    if ((check_type.Equals("0") || check_type.Equals("2")) && !foundMatch)
                    {
                        if (check_folders_or_files.Equals("files"))
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_files_found"), false, new string[] { fi.FullName });
                        else
                            Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_folders"), false, new string[] { fi.FullName });
                    }
                }

                if ((check_type.Equals("3") || check_type.Equals("2")) && count == 0)
                {
                    foreach (String fileRegex in filenames) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_missing_files"), false, new string[] { Misc.GetReportStringFromRegex(fileRegex) });
                }

                // The total counts matches, not distinct patterns. One entry matching two patterns
                // counts twice, so this count check is only a first test before the per-pattern
                // test.
                if ((check_type.Equals("1") || (check_type.Equals("0") && !pattern.Equals("^$"))) && count != filenames.Length)
                {
                    foreach (String single in filenames)
                    {
                        Boolean matchfound = false;
                        foreach (string value in existingfiles.Split(new char[] { '|' }))
                        {
                            Regex tempRex = new Regex(single);
                            if (!tempRex.IsMatch(value)) continue;
                            matchfound = true;
                        }
                        if (!matchfound) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_missing_files"), false, new string[] { Misc.GetReportStringFromRegex(single) });
                    }
                }
            }
        }

        //**********************************************************************
        // Check checksums
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{91E7173A-0DD7-4E95-AF7B-550B017F0329}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Compare Checksum",
            Parameters = "file,expected_checksums,report_missing_file,algorithm,finding_text,save_checksum_to,report_finding,save_result_to,save_error_to",
            LicKey="General")]
        public void CheckFileChecksum(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string file = Extension.GetParamResolved(P_FILE, implementation, modParams,false);
            // With no expected_checksums the default "[?]" is used, and the method returns after
            // the existence check without hashing.
            String[] expectedchecksums = Extension.GetParamResolved("expected_checksums", implementation, modParams,false, "[?]").Split(new char[] { ',' });
            string reportmissing = Extension.GetParamResolved("report_missing_file", implementation, modParams,false,"true");
            if (String.IsNullOrEmpty(reportmissing)) reportmissing = "true";
            bool bReportMissing = Misc.BoolFromString(reportmissing);
            String findingtext = Extension.GetParamResolved(P_FINDING_TEXT, implementation, modParams,false,"");
            string algo = Extension.GetParamResolved("algorithm", implementation, modParams,false,"md5");
            if (String.IsNullOrEmpty(algo)) algo = "md5";
            string savechecksumto = Extension.GetParamResolved("save_checksum_to", implementation, modParams,false,"").Trim();
            string reportfinding = Extension.GetParamResolved(P_REPORT_FINDING, implementation, modParams,false,"true");
            if (String.IsNullOrEmpty(reportfinding)) reportfinding = "true";
            bool bReportFinding =Misc.BoolFromString(reportfinding);
            string saveresultto = Extension.GetParamResolved(P_SAVE_RESULT_TO, implementation, modParams,false,"").Trim();
            string saveerrorto = Extension.GetParamResolved(P_SAVE_ERROR_TO, implementation, modParams,false,"").Trim();

            System.Security.Cryptography.HashAlgorithm ha;

            // Only "sha-256" and "sha256" select SHA-256, in any letter case. Every other value,
            // including an unknown one, falls back to MD5.
            if (algo.Equals("sha-256", StringComparison.InvariantCultureIgnoreCase) ||
                algo.Equals("sha256", StringComparison.InvariantCultureIgnoreCase))
                ha = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            else
                ha = new System.Security.Cryptography.MD5CryptoServiceProvider();
            string appdir = Extension.GetVariable<string>("r_app_path", "?");
            // The fallback "?" is used in place of an empty path, because Replace with an empty
            // search string throws.
            if (String.IsNullOrEmpty(appdir)) appdir = "?";
            if (!File.Exists(file))
            {
                if (bReportMissing) Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_missing_files"), false, new string[] { file.Replace(appdir,"") });
                if (!string.IsNullOrEmpty(saveerrorto)) Extension.SetVariable<string>(saveerrorto,  "File not found: " + file);
                return;
            }
            if (expectedchecksums.Length == 1 && expectedchecksums[0].Equals("[?]")) return;
            DirectoryInfo fi = new DirectoryInfo(file);
            Boolean found = false;

            String checksum = Misc.GetHashFromFile(file, ha);

            foreach (String expectedcheckum in expectedchecksums)
            {
                // This is an exact, case-sensitive comparison. The expected values must use the
                // same letter case and format that GetHashFromFile produces.
                if (checksum.Equals(expectedcheckum))
                {
                    found = true;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(saveresultto)) Extension.SetVariable<string>(saveresultto,  found.ToString());
            if (!string.IsNullOrEmpty(savechecksumto)) Extension.SetVariable<string>(savechecksumto,  checksum);
            if (!found)
            {
                if (!string.IsNullOrEmpty(saveerrorto)) Extension.SetVariable<string>(saveerrorto,  "Checksums do not match");
                if (bReportFinding)
                {
                    // Variables in the expected list are resolved for the report only. The
                    // comparison above uses the list as given.
                    String pexpectedchecksum = _profileData.ResolveVariables(String.Join(",", expectedchecksums), false);
                    pexpectedchecksum = pexpectedchecksum.Replace(",", I18N.L10N("i18n_txt_rpt_or"));
                    if (String.IsNullOrEmpty(findingtext))
                    {
                        Extension.Finding(activity, implementationIndex, file.Replace(appdir,""), false, new string[] { I18N.L10N("i18n_txt_rpt_general_expected_checksum") + checksum + " / " + I18N.L10N("i18n_txt_rpt_general_provided_checksum") + pexpectedchecksum });
                    }
                    else
                    {
                        try
                        {
                            // A finding_text with bad placeholders makes string.Format throw, and
                            // the default text is used instead. {0} is the computed checksum and
                            // {1} is the expected one.
                            Extension.Finding(activity, implementationIndex, file.Replace(appdir,""), false, new string[] { string.Format(findingtext, checksum, pexpectedchecksum) });
                        }
                        catch
                        {
                            Extension.Finding(activity, implementationIndex, file.Replace(appdir,""), false, new string[] { I18N.L10N("i18n_txt_rpt_general_expected_checksum") + checksum + " / " + I18N.L10N("i18n_txt_rpt_general_provided_checksum") + pexpectedchecksum });
                        }
                    }
                }
            }

        }

        //**********************************************************************
        // Check for particular file properties
        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{A92D6C6D-CDA9-4DF5-BD01-7F44CFE8F6A6}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "File property",
            Parameters = "path,filter,check_mode,property,save_error_to,match_mode",
            LicKey="General")]
        public void CheckFilesProperty(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;

            string strFolder = Extension.GetParamResolved(P_PATH, implementation, modParams,false);
            string strPattern = Extension.GetParamResolved(P_FILTER, implementation, modParams,true);
            string strCheckMode = Extension.GetParamResolved(P_CHECK_MODE, implementation, modParams,false);
            string strProperty = Extension.GetParamResolved("property", implementation, modParams,false);
            string sMatchMode = Extension.GetParamResolved("match_mode", implementation, modParams,false,"negative"); // negative or positive
            string strSaveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, implementation, modParams,false,"").Trim();
            FileCheckMode eCheckMode = FileCheckMode.notset;
            if (!Enum.TryParse<FileCheckMode>(strCheckMode, out eCheckMode))
            {
                eCheckMode = FileCheckMode.notset;
            }
            else
            {
                if (activity.IsTest)
                {
                    return;
                }
                else
                {
                    
                    if (strPattern.Length == 0) strPattern = ".*";
                    if (!Directory.Exists(strFolder))
                    {
                        Logg.Error("Error in CheckFilesProperty (path not found): " + strFolder);
                        Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { strFolder });
                        if (!string.IsNullOrEmpty(strSaveErrorTo)) Extension.SetVariable<string>(strSaveErrorTo,  I18N.L10N("i18n_rpt_cannot_find_folder") + ": " + strFolder);
                        return;
                    }


                    string errors = "";

                    foreach (string f in ZALVAVIA.Automator.Globals.IO.EnumerateFiles(strFolder, "*.*", (eCheckMode.Equals(FileCheckMode.files_recursively) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly),strPattern))
                    {
                        try
                        {
                            if (!sMatchMode.ToLower().Equals("positive"))
                            {
                                // In the default "negative" mode, files that lack the attribute
                                // are reported. An unknown attribute name throws, and that becomes
                                // a per-file error finding.
                                if (!((File.GetAttributes(f) & (FileAttributes)Enum.Parse(typeof(FileAttributes), strProperty)).Equals(Enum.Parse(typeof(FileAttributes), strProperty))))
                                {
                                    Extension.Finding(activity, implementationIndex, I18N.L10N("i18n_txt_rpt_general_invalid_file_attribute"), false, new string[] { f.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
                                }
                            }
                            else
                            {
                                if (((File.GetAttributes(f) & (FileAttributes)Enum.Parse(typeof(FileAttributes), strProperty)).Equals(Enum.Parse(typeof(FileAttributes), strProperty))))
                                {
                                    Extension.Finding(activity, implementationIndex, "", false, new string[] { f.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Extension.Finding(activity, implementationIndex, ex.Message, false, new string[] { f.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
                            errors = errors + f + ": " + ex.Message + System.Environment.NewLine;
                        }
                        // The error variable is written after every file, so it always holds the
                        // errors collected so far.
                        if (!string.IsNullOrEmpty(strSaveErrorTo)) Extension.SetVariable<string>(strSaveErrorTo,  errors);
                    }
                }
            }

            
        }

        [Flags]
        private enum FileCheckMode
        {
            notset = 0,
            single_folder = 1,
            single_file = 2,
            single_path = 4,
            files_in_folder = 8,
            files_recursively = 16,
            folders_recursively = 32,
            paths_in_folder = 64,
            paths_recursively = 128
        }
        #endregion



        #region INFORMATION

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{CBDC66D4-D56B-44A0-B1EC-7043B2D4B5E7}",
            Category = CATEGORY,
            Subject = "Information",
            Check = "Text output",
            Parameters = "text,text_formatting,split_line_at,allow_duplicates,use_raw_text,...",
            LicKey="General")]
        public void InfoOutput(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;
            string split_line_at = Extension.GetParamResolved("split_line_at", implementation, modParams, false, "");
            string text_formatting = Extension.GetParamResolved("text_formatting", implementation, modParams, false, "");
            bool allow_duplicates = Misc.BoolFromString(Extension.GetParamResolved("allow_duplicates", implementation, modParams, false, "false"));
            bool use_raw_text = Misc.BoolFromString(Extension.GetParamResolved("use_raw_text", implementation, modParams, false, "false"));

            if (activity.IsTest) return;

            List<string> lines = GetOutputLines(implementation, modParams, split_line_at, text_formatting);
            if (allow_duplicates)
                Extension.InfoWithDuplicatesEx(activity, implementationIndex, modParams, I18N.L10N("i18n_txt_rpt_general_info_output"), false, lines.ToArray());
            else
                Extension.InfoEx(activity, implementationIndex, modParams, I18N.L10N("i18n_txt_rpt_general_info_output"), false, use_raw_text, lines.ToArray());
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{CC46B823-D98F-4664-BDD9-111601719ADD}",
            Category = CATEGORY,
            Subject = "Information",
            Check = "Text output, with severity",
            Parameters = "text,text_formatting,split_line_at,allow_duplicates,use_raw_text,...",
            LicKey="General")]
        public void PrintMessage(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;
            string split_line_at = Extension.GetParamResolved("split_line_at", implementation, modParams, false, "");
            string text_formatting = Extension.GetParamResolved("text_formatting", implementation, modParams, false, "");
            bool allow_duplicates = Misc.BoolFromString(Extension.GetParamResolved("allow_duplicates", implementation, modParams, false, "false"));
            bool use_raw_text = Misc.BoolFromString(Extension.GetParamResolved("use_raw_text", implementation, modParams, false, "false"));

            if (activity.IsTest) return;

            List<string> lines = GetOutputLines(implementation, modParams, split_line_at, text_formatting);
            if (allow_duplicates)
                Extension.FindingWithDuplicatesEx(activity, implementationIndex, modParams, I18N.L10N("i18n_txt_rpt_general_info_output"), false, lines.ToArray());
            else
                Extension.FindingEx(activity, implementationIndex, modParams, I18N.L10N("i18n_txt_rpt_general_info_output"), false, use_raw_text, lines.ToArray());
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{F429DEAC-65D7-4C6F-A681-635FAA6EC7C2}",
            Category = CATEGORY,
            Subject = "Information",
            Check = "Text output as Hyperlink",
            Parameters = "text,text_formatting,link,target",
            LicKey="General")]
        public void InfoOutputAsLink(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;
            string text = Extension.GetParamResolved("text", implementation, modParams, false);
            string link = Extension.GetParamResolved("link", implementation, modParams, false);
            string text_formatting = Extension.GetParamResolved("text_formatting", implementation, modParams, false, "");
            string target = Extension.GetParamResolved("target", implementation, modParams, false, "");

            if (activity.IsTest) return;

            // text_formatting is wrapped in <fx> tags and placed in front of the text.
            if (!string.IsNullOrEmpty(text_formatting)) text_formatting = "<fx>" + text_formatting + "</fx>";
            string subject = _profileData.ResolveVariables(activity.Implementations[implementationIndex].ReportSubjectI18N, false);
            if (modParams != null) subject = Extension.GetModParamsResolved(subject, modParams);
            _runtimeData.Reporting.AddInfoHyperlink(activity.GUID, subject, link, text_formatting + text, target);
        }

        private List<string> GetOutputLines(Dictionary<string, ActionParam> implementation, Dictionary<string, ActionParam> modParams, string splitLineAt, string textFormatting)
        {
            if (!string.IsNullOrEmpty(textFormatting)) textFormatting = "<fx>" + textFormatting + "</fx>";
            List<string> lines = new List<string>();
            foreach (var pair in implementation)
            {
                // Every parameter except the control ones becomes output, so the order of lines
                // follows the parameter dictionary.
                if (pair.Key.Equals("out_file") || pair.Key.Equals("split_line_at") || pair.Key.Equals("text_formatting") || pair.Key.Equals("allow_duplicates") || pair.Key.Equals("use_raw_text")) continue;

                string text = Extension.GetParamResolved(pair.Key, implementation, modParams, false, "");
                if (!string.IsNullOrEmpty(splitLineAt) && text.Contains(splitLineAt))
                {
                    // Empty pieces are dropped. For example, "a||b" split at "|" gives two lines.
                    foreach (string line in text.Split(new string[] { splitLineAt }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        lines.Add(textFormatting + line);
                    }
                }
                else
                {
                    lines.Add(textFormatting + text);
                }
            }
            return lines;
        }

        #endregion



        #region DOWNLOADS

        [Export("MethodExport")]
        [WorkflowExtensionExport(
            Id = "{153DE618-82AD-4BA5-83CD-274D5A63E209}",
            Category = CATEGORY,
            Subject = "Files and folders",
            Check = "Download File",
            Parameters = "uri,timeout,save_to,save_destination_to,use_file_guids,preload_xml,parse_dtd",
            LicKey="General")]
        public void DownloadFile(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> implementation = activity.Implementations[implementationIndex].ActionParameters;
            string strUri = Extension.GetParamResolved("uri", implementation, modParams,false, "");
            int timeout;
            if (!Int32.TryParse(Extension.GetParamResolved("timeout", implementation, modParams, false, ""), out timeout)) timeout = 60;
            string strFile = Extension.GetParamResolved("save_to", implementation, modParams,false,"");
            string savedestinationto = Extension.GetParamResolved("save_destination_to", implementation, modParams,false,"").Trim();
            bool useguids =Misc.BoolFromString(Extension.GetParamResolved("use_file_guids", implementation, modParams, false, "false"));
            bool preload =Misc.BoolFromString(Extension.GetParamResolved("preload_xml", implementation, modParams, false, "false"));
            bool parsedtd =Misc.BoolFromString(Extension.GetParamResolved("parse_dtd", implementation, modParams, false, "false"));

            bool delfile = false;
            if (String.IsNullOrEmpty(strFile))
            {
                // With no target, the file goes to a new folder named by a GUID under temp. That
                // whole folder is removed after preloading.
                strFile = Path.Combine(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "Download.fil");
                delfile = true;
            }
            else
            {
                // use_file_guids appends a GUID with no dashes directly to the name, after any
                // extension.
                if (useguids) strFile += Guid.NewGuid().ToString().Replace("-", "");
            }
            if (!String.IsNullOrEmpty(savedestinationto)) Extension.SetVariable<string>(savedestinationto, "");
            // An empty savedestination variable during the download shows that no file is ready
            // yet.
            if (!Directory.Exists(Path.GetDirectoryName(strFile))) Directory.CreateDirectory(Path.GetDirectoryName(strFile));

            DateTime start = DateTime.UtcNow;

            System.Net.WebRequest req = System.Net.WebRequest.Create(strUri);
            System.Net.WebResponse resp = req.GetResponse();

            using (Stream sourceStream = resp.GetResponseStream())
            {
                using (Stream targetStream = File.Create(strFile))
                {
                    byte[] buffer = new byte[4096];
                    int read = sourceStream.Read(buffer, 0, 4096);
                    while (read > 0)
                    {
                        targetStream.Write(buffer, 0, read);
                        DateTime nowTime = DateTime.UtcNow;
                        // The timeout is checked only between reads, in seconds, and the default
                        // is 60. A read that blocks is not cut short.
                        if ((nowTime - start).TotalSeconds > timeout)
                        {
                            throw new ApplicationException("Download timed out");
                        }
                        read = sourceStream.Read(buffer, 0, 4096);
                    }
                }
            }

            if (!string.IsNullOrEmpty(savedestinationto)) Extension.SetVariable<string>(savedestinationto, strFile);
            // With preload, the file is loaded as XML and then deleted. The variable set above
            // still names the deleted path.
            if (preload)
            {
                XmlDocument x = Extension.GetXmlDocument(strFile, parsedtd,activity);
                if (delfile)
                {
                    try
                    {
                        Directory.Delete(Path.GetDirectoryName(strFile), true);
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        File.Delete(strFile);
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

    }
}
