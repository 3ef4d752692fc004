/*
 * Validates identified eCTD backbone XML files against a DTD or an XML schema, as a workflow
 * action published through MEF exports. Initialize must run first: it clears the shared error list
 * and builds the Extension helper that ValidateAllBackbones relies on. ValidateAllBackbones
 * resolves its parameters and reads the identified backbones from a runtime variable. It then
 * validates each selected file through XmlHelper, with ValidationCallback gathering parser
 * messages into the static list. Finally it reports findings and writes a joined error string and
 * a success flag to the requested variables.
 */
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace ZALVAVIA.eValidator
{
    /// <summary>
    /// This is the primary class for this workflow extension.  All requirements
    /// to be an extension to eValidator are listed here.
    /// </summary>
    public class eVExtension_eCTD_XMLValidation
    {
        [Import]
        private CompositionContainer _myCC;

        /// <summary>
        /// Import the automator profile data, runtime data and license variables.
        /// </summary>
        [Import]
        private IProfileData _profileData;

        [Import]
        private IWorkflowRuntimeData _runtimeData;

        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Helper built in Initialize from the imported profile and runtime data; it stays null
        /// until Initialize has run, so calling an action before it would throw
        /// NullReferenceException.
        /// </summary>
        Extension Extension;

        #region Parameter Constants

        /// <summary>
        /// Static, so every instance shares one list; it is filled by the callbacks below and read
        /// back after each file's validation.
        /// </summary>
        private static List<string> _validationErrors = new List<string>();

        /// <summary>
        /// Used in the export attributes to group these actions for the host.
        /// </summary>
        private const string CATEGORY = "eCTD";
        private const string SUBJECT = "Xml Analysis";

        private const string P_XML_FILE = "xml_file";
        private const string P_PARSE_DTD = "parse_dtd";
        private const string P_SAVE_RESULT_TO = "save_result_to";
        private const string P_BACKBONES = "backbones";
        private const string P_CHECK_MODE = "check_mode";
        private const string P_CUSTOM_RELATION = "custom_relation";
        private const string P_XPATH = "xpath";

        #endregion Parameter Constants

        #region Actions Methods

        /// <summary>
        /// Optional function.  You can create functions to execute
        /// during image load (import) and when the class is instantiated.  Note, this method
        /// must be marked with the Export attribute.
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "n/a", Parameters = "", LicKey = "eCTD")]
        public void Initialize(string context = null)
        {
            // Creates the list if it is null, or else empties it, so errors from an earlier run
            // are not reported again.
            if (_validationErrors == null) _validationErrors = new List<string>(); else _validationErrors.Clear();
            Extension = new Extension(_profileData, _runtimeData);
        }

        /// <summary>
        /// Check an identified sequence or all identified sequences in a submission for
        /// application of the correct DTD and/or use of XML schema (CTD v4.0)
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(Id = "{C504A5F6-8367-421D-B9F0-3C305D227678}", Category = CATEGORY, Subject = SUBJECT, Check = "Backbones Validation", Parameters = P_BACKBONES + ",use_delivered_dtd_or_schema,include_history,hide_errors_from_report,save_success_to,save_errors_to", LicKey = "eCTD")]
        public void ValidateAllBackbones(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Selects which implementation of the rule supplies the parameter set; the resolver
            // calls below receive both that set and modParams.
            int ruleImplementationIndex = Extension.GetActionParamsIndex(rule, modParams);

            Dictionary<string, ActionParam> ruleParams = rule.Implementations[ruleImplementationIndex].ActionParameters;

            string ruleTarget = Extension.GetParamResolved(P_BACKBONES, ruleParams, modParams, false);
            bool useDeliveredDTD = Misc.BoolFromString(Extension.GetParamResolved("use_delivered_dtd_or_schema", ruleParams, modParams, false));
            bool includeHistory = Misc.BoolFromString(Extension.GetParamResolved("include_history", ruleParams, modParams, false));
            // The default "false" means errors are shown unless the parameter says otherwise.
            bool showErrors = !Misc.BoolFromString(Extension.GetParamResolved("hide_errors_from_report", ruleParams, modParams, false, "false"));
            string successVarName = Extension.GetParamResolved("save_success_to", ruleParams, modParams, false, "");
            string errorsVarName = Extension.GetParamResolved("save_errors_to", ruleParams, modParams, false, "");

            // Preset outputs so that an early return leaves success as False and the errors
            // variable empty.
            if (!String.IsNullOrEmpty(successVarName)) Extension.SetVariable(successVarName, bool.FalseString);
            if (!String.IsNullOrEmpty(errorsVarName)) Extension.SetVariable(errorsVarName, "");
                
            Dictionary<string, BackboneDefinition> bbDefinitions = _profileData.BackboneDefinitions;
            // The identified backbones come from the "r_backbones_found" runtime variable; null
            // means none were found, which is reported as a processing error.
            List<IdentifiedBackbone> backbones = Extension.GetVariable("r_backbones_found", (List<IdentifiedBackbone>)null);
            
            int i = 0;
            if (backbones == null)
            {
                if (showErrors) Extension.Finding(rule, ruleImplementationIndex, I18N.L10N("i18n_rule_error_processing"), true, new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
                if (!String.IsNullOrEmpty(errorsVarName)) Extension.SetVariable(errorsVarName, I18N.L10N("i18n_rpt_no_backbones_found"));
                return;
            }

            string allErrors = "";
            foreach (IdentifiedBackbone backbone in backbones)
            {
                // Progress counts every backbone in the list, including those skipped by the
                // filters below.
                rule.ReportProgress(Path.GetFileName(backbone.FileName), i++, (double)backbones.Count);
                // An empty target selects all backbones; otherwise only the one whose Id matches.
                if (backbone.Id.Equals(ruleTarget) || ruleTarget.Length == 0)
                {
                    // Backbones with a non-empty Sequence are checked only when include_history is
                    // set.
                    if (includeHistory || String.IsNullOrEmpty(backbone.Sequence))
                    {
                        // A schema namespace in the backbone definition selects XSD validation;
                        // without one, DTD validation is used.
                        bool hasNamespace = (!String.IsNullOrEmpty(bbDefinitions[backbone.Id].SchemaNamespace));
                        // Cleared per file so that only messages raised while validating this file
                        // are attributed to it.
                        _validationErrors.Clear();
                        if (hasNamespace)
                        {
                            // Configured schemas are looked up in the "DTD" subfolder of the
                            // config path, while configured DTDs are looked up directly in the
                            // config path.
                            string xsdPath = Path.Combine(Path.Combine(Config.ConfigPath, "DTD"), bbDefinitions[backbone.Id].DTDorSchemaFile);
                            string xmlns = bbDefinitions[backbone.Id].SchemaNamespace;
                            try
                            {
                                if (useDeliveredDTD)
                                {
                                    //In this case we need to find the delivered schema location and use that
                                    XmlDocument xml = XmlHelper.LoadXmlFile(backbone.FileName, DtdProcessing.Parse);
                                    XmlHelper.SetNamespaces(new XmlNamespaceManager(xml.NameTable), xml);
                                    string schemaLocation = xml.DocumentElement.GetAttribute("xsi:schemaLocation");
                                    // xsi:schemaLocation holds "namespace location"; the text
                                    // after the first space is the schema path, resolved against
                                    // the backbone's folder. For "urn:a ../util/a.xsd" the path is
                                    // "../util/a.xsd" and the namespace is "urn:a".
                                    xsdPath = ZALVAVIA.Automator.Globals.IO.BuildFullPath1(new FileInfo(backbone.FileName).DirectoryName, schemaLocation.Trim().Substring(schemaLocation.Trim().IndexOf(" ") + " ".Length).Trim());
                                    // If the attribute has no space, IndexOf returns -1 and
                                    // Substring(0, -1) throws; the catch below records that
                                    // exception as this file's error.
                                    xmlns = schemaLocation.Trim().Substring(0, schemaLocation.Trim().IndexOf(" ")).Trim();
                                }
                                XmlHelper.ValidateXmlFile_Schema(backbone.FileName, ValidationCallback, xsdPath, xmlns);
                            }
                            catch (Exception ex)
                            {
                                // Exceptions raised by loading or validation become one finding
                                // for the file and one entry in allErrors.
                                if (showErrors) Extension.Finding(rule, ruleImplementationIndex, backbone.FileName, false, new string[] { ex.Message });
                                // Entries are joined with "|" as "file:message", with the
                                // r_app_path text removed from the file name. For example, two
                                // failures give "a.xml:m1|b.xml:m2".
                                allErrors += (String.IsNullOrEmpty(allErrors) ? "" : "|") + backbone.FileName.Replace(Extension.GetVariable("r_app_path", "?"), "") + ":" + ex.Message;
                            }
                        }
                        else
                        {
                            try
                            {
                                // With delivered DTDs an empty path is passed in place of the
                                // configured DTD file.
                                XmlHelper.ValidateXmlFile_DTD(backbone.FileName, ValidationCallback, useDeliveredDTD ? "" : Path.Combine(Config.ConfigPath, bbDefinitions[backbone.Id].DTDorSchemaFile));
                            }
                            catch (Exception ex)
                            {
                                if (showErrors) Extension.Finding(rule, ruleImplementationIndex, backbone.FileName, false, new string[] { ex.Message });
                                allErrors += (String.IsNullOrEmpty(allErrors) ? "" : "|") + backbone.FileName.Replace(Extension.GetVariable("r_app_path", "?"), "") + ":" + ex.Message;
                            }
                        }

                        //Report any errors reported by the validation engine
                        foreach (string error in _validationErrors)
                        {
                            if (showErrors) Extension.Finding(rule, ruleImplementationIndex, backbone.FileName.Replace(Extension.GetVariable("r_app_path", "?"), ""), true, new string[] { error });
                            allErrors += (String.IsNullOrEmpty(allErrors) ? "" : "|") + backbone.FileName.Replace(Extension.GetVariable("r_app_path", "?"), "") + ":" + error;
                        }
                    }
                }
            }
            if (!String.IsNullOrEmpty(errorsVarName)) Extension.SetVariable(errorsVarName, allErrors);
            // Success is True only when neither exceptions nor validation messages were recorded
            // for any checked file, including when errors were hidden from the report.
            if (!String.IsNullOrEmpty(successVarName)) Extension.SetVariable(successVarName, String.IsNullOrEmpty(allErrors) ? bool.TrueString : bool.FalseString);
        }

        #endregion Actions Methods

        /// <summary>
        /// Validation callback given to XmlHelper; it formats the position and message with a
        /// localized template and appends the result to the shared list.
        /// </summary>
        public void ValidationCallback(string line, string column, string message)
        {
            _validationErrors.Add(String.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_validation_error"), line, column, message));
        }

        /// <summary>
        /// Fragment variant; the localized template receives the message first and the context
        /// second.
        /// </summary>
        public void ValidationCallback_Fragment(string context, string message)
        {
            _validationErrors.Add(String.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_fragment_validation_error"), message, context));
        }
    }
}
