using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel.Composition;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.eValidator
{
    public class eVExtension_eCTD
    {
        #region MEF Composition
        [Import]
        private System.ComponentModel.Composition.Hosting.CompositionContainer _myCC;
        [Import]
        private IProfileData _profileData;
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;
        #endregion

        private Extension Extension;
        private const string CATEGORY = "eCTD";
        private const string SUBJECT = "General";

        private const string P_XML_FILE = "xml_file";
        private const string P_BACKBONE_KEY = "backbone_key";

        /// <summary>
        /// Initilaize data for extended class
        /// </summary>
        /// <param name="context">Additional information used for place specific logic e.g. context == 'import'</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "", Parameters = "", LicKey = "eCTD")]
        public void Initialize(string context = null)
        {
            // The previous Extension instance is cleared before it is replaced. On the first call
            // Extension is still null, so this access needs a non-null instance.
            if (Extension.ApplicationSequenceFoldersCombined != null)
            {
                Extension.ApplicationSequenceFoldersCombined.Clear();
            }

            Extension = new Extension(_profileData, _runtimeData);
        }

        /// <summary>
        /// Check sequence number properties
        /// </summary>
        ///  <remarks>
        ///  The method checks the sequence number properties (r_sequence_id, r_sequence_io).
        ///  <para>Parameters:</para>
        ///  <para> - save_previous_sequences - Save sequence numbers that sorted before the current sequence</para>
        ///  <para> - save_next_sequences - Save sequence numbers that sorted after the current sequence</para>
        ///  <para> - initial_sequence_number - Initial sequence specified in rule (e.g. Im_Report)</para>
        ///  <para> - check_seq_folder_syntax_only - Check only the syntax (format) of the initial sequence number. Don't test for initial sequence found.</para>
        ///  <para> - exclude_non_numeric_sequences_in_history - Do not include none numeric sequence folders in previous and next collection. Default is false.</para>
        ///  </remarks>
        ///  <param name="rule">Implementation details for current rule in eValidator workflow</param>
        ///  <param name="modParams">Additional parameters that can be used instead of 'real' parameters (ActionParams) in excecution of rule</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{5AA429E2-9AC2-4A6F-ADB8-6D7415F94763}", Category = CATEGORY, Subject = "Sequence Folder", Check = "Check sequence number properties", Parameters = "save_previous_sequences,save_next_sequences,initial_sequence_number,check_seq_folder_syntax_only,exclude_non_numeric_sequences_in_history", LicKey = "eCTD")]
        public void CheckSequenceNumber(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Get implementation id
            int implId = Extension.GetActionParamsIndex(rule, modParams);

            // Get parameters specified for the rule
            Dictionary<string, ActionParam> par = rule.Implementations[implId].ActionParameters;

            // Get (sequence path) variables set in previous rule
            var currentSeq = Extension.GetVariable<string>("r_app_sequence", "0000");
            var prevSeqSep = Extension.GetParamResolved("save_previous_sequences", par, modParams, true, "");
            var nextSeqSep = Extension.GetParamResolved("save_next_sequences", par, modParams, true, "");

            // Get variables (properties) used for check
            var initialSequence = Extension.GetParamResolved("initial_sequence_number", par, modParams, true, Extension.GetVariable<string>("r_app_sequence_initial", ""));
            var excludeNonNumericSequences = Misc.BoolFromString(Extension.GetParamResolved("exclude_non_numeric_sequences_in_history", par, modParams, true, "false"));
            var seqFolderSyntaxOnly = Misc.BoolFromString(Extension.GetParamResolved("check_seq_folder_syntax_only", par, modParams, false, "false"));

            var altInitial = Extension.GetVariable<string>("r_app_sequence_initial", "");

            // An initial sequence that is empty, or that sorts below the stored
            // "r_app_sequence_initial", is replaced by the stored value, so a rule parameter can
            // raise the initial sequence but never lower it. Comparison is ordinal on strings,
            // e.g. "0003" against "0010" gives "0003" < "0010".
            if (string.IsNullOrEmpty(initialSequence) || altInitial.CompareTo(initialSequence) > 0)
            {
                initialSequence = Extension.GetVariable<string>("r_app_sequence_initial", "");
            }
            string sequencesBefore = "";
            string sequencesAfter = "";

            // Convert initial sequence to 0000 if set specified sequence start 
            if (currentSeq.CompareTo(initialSequence) < 0 && currentSeq.Length == 4)
            {
                Extension.Info(rule, implId, Extension.GetVariable<string>("r_sequence_path", "?"), false, string.Format(I18N.L10N("i18n_txt_rpt_initial_seq_number_corrected"), initialSequence, currentSeq));
                Extension.SetVariable<string>("r_app_sequence_initial", currentSeq);
                initialSequence = currentSeq;
            }

            // Check that sequence have a 4 numerical characters
            if (currentSeq.Length != 4 || !Misc.IsNumeric(currentSeq))
            {
                Extension.Finding(rule, implId, Extension.GetVariable<string>("r_sequence_path", "?"), false, I18N.L10N("i18n_txt_rpt_general_sequence_folder_not_numeric"));
            }
            else
            {
                // Find previous and later (on file system) sequences
                bool sequenceBeforeExists = false;

                foreach (KeyValuePair<string, string> seqFolder in Extension.GetListOfAllSequenceFolders(Extension.GetVariable<string>("r_app_path", "")))
                {
                    // Only folder names that int.TryParse accepts are kept when exclusion is on. A
                    // name with a leading sign or surrounding spaces would still parse.
                    if (excludeNonNumericSequences)
                    {
                        int seqNumber = -1;
                        if (!int.TryParse(seqFolder.Key, out seqNumber))
                        {
                            continue;
                        }
                    }

                    // Folder names are compared as strings, not numbers. With four-digit names
                    // this matches numeric order, but a non-numeric name such as "abcd" sorts
                    // after every digit string and so lands in the "after" list unless it is
                    // excluded.
                    if ( seqFolder.Key.CompareTo(currentSeq) < 0 )
                    {
                        // This records that any earlier folder exists. A current sequence that is
                        // neither the initial one nor has an earlier folder is reported as a
                        // finding below.
                        sequenceBeforeExists = true;
                        if (!string.IsNullOrEmpty(sequencesBefore))
                        {
                            // The lists are pipe-separated with no leading or trailing pipe, e.g.
                            // "0000|0001". When nothing matches, the list stays an empty string.
                            sequencesBefore += "|";
                        }
                        sequencesBefore += seqFolder.Key;
                    }
                    else if (seqFolder.Key.CompareTo(currentSeq) > 0 )
                    {
                        if (!string.IsNullOrEmpty(sequencesAfter))
                        {
                            sequencesAfter += "|";
                        }
                        sequencesAfter += seqFolder.Key;
                    }
                }

                // Check if initial sequence have been found
                if (!initialSequence.Equals(currentSeq) && !sequenceBeforeExists && !seqFolderSyntaxOnly)
                {
                    Extension.Finding(rule, implId, Extension.GetVariable<string>("r_sequence_path", "?"), false, I18N.L10N("i18n_txt_rpt_general_sequence_not_initial"));
                }

                // set variables if requested
                if (!string.IsNullOrEmpty(nextSeqSep))
                {
                    Extension.SetVariable<string>(nextSeqSep, sequencesAfter);
                }
                if (!string.IsNullOrEmpty(prevSeqSep))
                {
                    Extension.SetVariable<string>(prevSeqSep, sequencesBefore);
                }

            }
        }

        /// <summary>
        /// Check application folder location
        /// </summary>
        ///  <remarks>
        ///  The method checks that application folder is in valid position in relation to sequence folder.
        ///  </remarks>
        ///  <param name="rule">Implementation details for current rule in eValidator workflow</param>
        ///  <param name="modParams">Additional parameters that can be used instead of 'real' parameters (ActionParams) in excecution of rule</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{55DFCEFD-8584-43CF-87F5-498AA969A3A9}", Category = CATEGORY, Subject = "Application Folder", Check = "Check application folder location", Parameters = "", LicKey = "eCTD")]
        public void CheckAppFolder(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Get implementation id
            int implId = Extension.GetActionParamsIndex(rule, modParams);

            // Get parameters specified for the rule (not needed)
            Dictionary<string, ActionParam> par = rule.Implementations[implId].ActionParameters;

            bool validLocation = true;
            string seqDir = Extension.GetVariable<string>("r_sequence_path_backslash");

            try
            {
                // new Uri throws on a relative or otherwise invalid path. The empty catch leaves
                // validLocation true in that case, and the finally block still runs the parent
                // check.
                Uri uri = new System.Uri(seqDir);
                if (uri.IsUnc) // is UNC path
                {
                    // For a UNC path such as \\server\share\app\0000, a parent that is null or
                    // named like the host means the sequence folder sits too close to the share
                    // root.
                    if (Directory.GetParent(seqDir) == null || uri.Host.Equals(Directory.GetParent(seqDir).Name,StringComparison.InvariantCultureIgnoreCase) )
                    {
                        validLocation = false;
                    }
                }
            }
            catch
            { }
            finally
            {
                try
                {
                    // Sequence folder must have an application folder and a parent of it
                    if (new DirectoryInfo(seqDir).Parent.Parent == null)
                    {
                        validLocation = false;
                    }
                }
                catch
                {
                    validLocation = false;
                }
            }
            if (!validLocation)
            {
                // The sequence path is reported as the detail of a generic "issues found" message.
                Extension.Finding(rule, implId, I18N.L10N("i18n_txt_rpt_issues_found"), false, seqDir);
            }
        }

        /// <summary>
        /// Resolve file reference according to the specification
        /// </summary>
        ///  <remarks>
        ///  The method resolves a file referece as specifid in the spec for eCTD and check that the file exist.
        ///  <para>Parameters:</para>
        ///  <para> - report_result - Boolean specifing if the result should be handled as eValidator findings</para>
        ///  <para> - file_path - File path (href attribute) to resolve (both application and sequence folder)</para>
        ///  <para> - base_path - Path for file reference, if empty application path is used</para>
        ///  <para> - check_existence - Should the method check that the file exists</para>
        ///  <para> - save_result_to - Save the result path in a variable after scripting (only first file path found is saved)</para>
        ///  </remarks>
        ///  <param name="rule">Implementation details for current rule in eValidator workflow</param>
        ///  <param name="modParams">Additional parameters that can be used instead of 'real' parameters (ActionParams) in excecution of rule</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{610FEEDD-DD14-46F9-A091-8E88ED8A2EEC}", Category = CATEGORY, Subject = "File Reference", Check = "Resolve", Parameters = "file_path,base_path,check_existence,report_result,save_result_to", LicKey = "eCTD")]
        public void ResolveFileReference(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Get implementation id
            int implId = Extension.GetActionParamsIndex(rule, modParams);

            // Get parameters specified for the rule
            Dictionary<string, ActionParam> par = rule.Implementations[implId].ActionParameters;

            string filePath = Extension.GetParamResolved("file_path", par, modParams, false);
            string basePath = Extension.GetParamResolved("base_path", par, modParams, false);
            string saveIn = Extension.GetParamResolved("save_result_to", par, modParams, false);

            bool reportResult = Misc.BoolFromString(Extension.GetParamResolved("report_result", par, modParams, true, "false"));
            bool checkExistence = Misc.BoolFromString(Extension.GetParamResolved("check_existence", par, modParams, true, "false"));

            // Convert forward slashes to backslashes before building the full path
            filePath = filePath.Replace('/', '\\');
            string result = Extension.BuildFullPath(basePath, filePath, false);

            // A missing file is reported only when existence is checked. Without the check, the
            // built path is always treated as resolved and saved.
            if (checkExistence && Extension.LocateFile(result) == null)
            {
                if (!string.IsNullOrEmpty(saveIn))
                {
                    // The target variable receives the literal "false" instead of a path, so later
                    // rules must handle that value.
                    Extension.SetVariable<string>(saveIn, "false");
                }

                if (reportResult)
                {
                    Extension.Finding(rule, implId, string.Format(I18N.L10N("i18n_txt_rpt_general_file_does_not_exist"), result), false, result);
                }
            }
            else
            {
                if (reportResult)
                {
                    // Info lists the reference after slash conversion, not the original href.
                    Extension.Info(rule, implId, filePath, false, result);
                }
                if (!string.IsNullOrEmpty(saveIn))
                {
                    Extension.SetVariable<string>(saveIn, result);
                }
            }
        }

    }

    /// <summary>
    /// Static class with I18N text keys for the eCTD extension
    /// </summary>
    public static class LocalDef
    {
        /// <summary>
        /// These keys must match the literal strings passed to I18N.L10N in the methods above,
        /// which use the literals directly.
        /// </summary>
        public const string I18N_TXT_RPT_GENERAL_SEQUENCE_FOLDER_NOT_NUMERIC = "i18n_txt_rpt_general_sequence_folder_not_numeric";
        public const string I18N_TXT_RPT_GENERAL_SEQUENCE_NOT_INITIAL = "i18n_txt_rpt_general_sequence_not_initial";
        public const string I18N_TXT_RPT_GENERAL_FILE_DOES_NOT_EXIST = "i18n_txt_rpt_general_file_does_not_exist";
        public const string I18N_TXT_RPT_ISSUES_FOUND = "i18n_txt_rpt_issues_found";
        public const string I18N_TXT_RPT_INITIAL_SEQ_NUMBER_CORRECTED = "i18n_txt_rpt_initial_seq_number_corrected";
    }
}
