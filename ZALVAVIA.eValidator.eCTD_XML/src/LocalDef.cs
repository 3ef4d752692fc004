/*
 * Defines the report message keys for this extension as public string constants, with no methods,
 * fields or shared state. Each value is its constant's name written in lower case, and every value
 * in the class is distinct, so a key can be matched to its constant by its text alone.
 */
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.eValidator
{
    /// <summary>
    /// This class is for any messages used within this extension.
    /// </summary>
    public class LocalDef
    {
        /// <summary>
        /// Because these are const, the compiler copies each value into every assembly that
        /// references it. A changed value reaches callers only after they are rebuilt. New keys
        /// should follow the existing pattern, where the value is the lower-case form of the name:
        /// I18N_TXT_RPT_DTD_PATH_INVALID becomes "i18n_txt_rpt_dtd_path_invalid".
        /// </summary>
        public const string I18N_TXT_RPT_DTD_PATH_INVALID = "i18n_txt_rpt_dtd_path_invalid";
        /// <summary>
        /// Each _CASESENSITIVE key sits next to the key it extends, with its own separate value.
        /// The two keys in a pair never share text, so a caller can report the two conditions
        /// apart.
        /// </summary>
        public const string I18N_TXT_RPT_DTD_PATH_INVALID_CASESENSITIVE = "i18n_txt_rpt_dtd_path_invalid_casesensitive";
        public const string I18N_TXT_RPT_STYLE_PATH_INVALID = "i18n_txt_rpt_style_path_invalid";
        public const string I18N_TXT_RPT_STYLE_PATH_INVALID_CASESENSITIVE = "i18n_txt_rpt_style_path_invalid_casesensitive";

        /// <summary>
        /// The three checksum keys are separate constants with distinct values, so each checksum
        /// state named here has its own message key.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_CORRECT_CHECKSUM = "i18n_txt_rpt_xmlanalysis_correct_checksum";
        public const string I18N_TXT_RPT_XMLANALYSIS_MISSING_CHECKSUM = "i18n_txt_rpt_xmlanalysis_missing_checksum";
        public const string I18N_TXT_RPT_XMLANALYSIS_PROVIDED_CHECKSUM = "i18n_txt_rpt_xmlanalysis_provided_checksum";

        /// <summary>
        /// The keys from here to the invalid-characters entry share the XMLANALYSIS prefix. They
        /// cover leaf IDs, operations, file-reference syntax, sequence order, lookups of missing
        /// files and leaves, and the three length limits on path, folder and file name.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_NO_VALID_LEAF_ID = "i18n_txt_rpt_xmlanalysis_no_valid_leaf_id";
        public const string I18N_TXT_RPT_XMLANALYSIS_OP_IN_INITIAL_MUST_BE_NEW = "i18n_txt_rpt_xmlanalysis_op_in_initial_must_be_new";
        public const string I18N_TXT_RPT_XMLANALYSIS_INVALID_FILE_REF_SYNTAX = "i18n_txt_rpt_xmlanalysis_invalid_file_ref_syntax";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_FILE_IN_SAME_SEQ = "i18n_txt_rpt_xmlanalysis_ref_file_in_same_seq";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_FILE_ONLY_ALLOWED_IN_A_PREV_SEQ = "i18n_txt_rpt_xmlanalysis_ref_file_only_allowed_in_a_prev_seq";
        public const string I18N_TXT_RPT_XMLANALYSIS_HREF_FILE_IN_FUTURE_SEQ = "i18n_txt_rpt_xmlanalysis_href_file_in_future_seq";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_FILE_NOT_FOUND = "i18n_txt_rpt_xmlanalysis_ref_file_not_found";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_FILE_NO_CONTENT = "i18n_txt_rpt_xmlanalysis_ref_file_no_content";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_LEAF_NOT_FOUND = "i18n_txt_rpt_xmlanalysis_ref_leaf_not_found";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_INDEX_FILE_NOT_LOADED = "i18n_txt_rpt_xmlanalysis_ref_index_file_not_loaded";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_INDEX_FILE_NOT_FOUND = "i18n_txt_rpt_xmlanalysis_ref_index_file_not_found";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_MAX_PATH_LENGTH = "i18n_txt_rpt_xmlanalysis_ref_max_path_length";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_MAX_FOLDER_LENGTH = "i18n_txt_rpt_xmlanalysis_ref_max_folder_length";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_MAX_FILENAME_LENGTH = "i18n_txt_rpt_xmlanalysis_ref_max_filename_length";
        public const string I18N_TXT_RPT_XMLANALYSIS_REF_INVALID_CHARACTERS = "i18n_txt_rpt_xmlanalysis_ref_invalid_characters";

        /// <summary>
        /// The transition, history, circular-reference and relationship keys are grouped together.
        /// The three CANNOT_RETRIEVE_XPATH keys differ only in their PREV, NEXT and CURR suffixes.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_TRANSITION_ERROR = "i18n_txt_rpt_xmlanalysis_transition_error";
        public const string I18N_TXT_RPT_XMLANALYSIS_HISTORY_DIFFERS = "i18n_txt_rpt_xmlanalysis_history_differs";
        public const string I18N_TXT_RPT_XMLANALYSIS_HISTORY_IDENTICAL = "i18n_txt_rpt_xmlanalysis_history_identical";
        public const string I18N_TXT_RPT_XMLANALYSIS_CIRCULAR_REFS = "i18n_txt_rpt_xmlanalysis_circular_refs";
        public const string I18N_TXT_RPT_XMLANALYSIS_RELATIONSHIPS = "i18n_txt_rpt_xmlanalysis_relationships";
        public const string I18N_TXT_RPT_XMLANALYSIS_CANNOT_RETRIEVE_XPATH_PREV = "i18n_txt_rpt_xmlanalysis_cannot_retrieve_xpath_prev";
        public const string I18N_TXT_RPT_XMLANALYSIS_CANNOT_RETRIEVE_XPATH_NEXT = "i18n_txt_rpt_xmlanalysis_cannot_retrieve_xpath_next";
        public const string I18N_TXT_RPT_XMLANALYSIS_CANNOT_RETRIEVE_XPATH_CURR = "i18n_txt_rpt_xmlanalysis_cannot_retrieve_xpath_curr";

        /// <summary>
        /// There are two validation-error keys: one for whole validation and one whose name marks
        /// it for fragments.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_VALIDATION_ERROR = "i18n_txt_rpt_xmlanalysis_validation_error";
        public const string I18N_TXT_RPT_XMLANALYSIS_FRAGMENT_VALIDATION_ERROR = "i18n_txt_rpt_xmlanalysis_fragment_validation_error";

        /// <summary>
        /// These keys drop the XMLANALYSIS part of the prefix and start directly with IDENTIFIED or
        /// MODIFIED, unlike the group above.
        /// </summary>
        public const string I18N_TXT_RPT_IDENTIFIED_INDEX_FILES_IN_SEQUENCE = "i18n_txt_rpt_identified_index_files_in_sequence";
        public const string I18N_TXT_RPT_MODIFIED_LEAF_HAS_IDENTICAL_CONTENT = "i18n_txt_rpt_modified_leaf_has_identical_content";
        public const string I18N_TXT_RPT_MODIFIED_LEAF_IS_NOT_AN_STF_LEAF = "i18n_txt_rpt_modified_leaf_is_not_an_stf_leaf";

        /// <summary>
        /// The remaining keys are mixed. INVALIDVALUEINHISTORY has a _NOTFOUND variant. The three
        /// COMPARING keys name the initial, previous and next cases. The XML-file keys extend one
        /// base key with INAPPROPRIATE and TRANSITION_ERROR variants.
        /// </summary>
        public const string I18N_TXT_RPT_AS_REFERENCED_FROM = "i18n_txt_rpt_as_referenced_from";
        public const string I18N_TXT_RPT_CROSS_NODE_OPERATION = "i18n_txt_rpt_cross_node_operation";
        public const string I18N_TXT_RPT_XMLANALYSIS_INVALIDVALUEINHISTORY = "i18n_txt_rpt_xmlanalysis_invalidvalueinhistory";
        public const string I18N_TXT_RPT_XMLANALYSIS_INVALIDVALUEINHISTORY_NOTFOUND = "i18n_txt_rpt_xmlanalysis_invalidvalueinhistory_notfound";
        public const string I18N_TXT_RPT_XMLANALYSIS_INVALIDHISTORY = "i18n_txt_rpt_xmlanalysis_invalidhistory";
        public const string I18N_TXT_RPT_XMLANALYSIS_COMPARING_INITIAL = "i18n_txt_rpt_xmlanalysis_comparing_initial";
        public const string I18N_TXT_RPT_XMLANALYSIS_COMPARING_PREVIOUS = "i18n_txt_rpt_xmlanalysis_comparing_previous";
        public const string I18N_TXT_RPT_XMLANALYSIS_COMPARING_NEXT = "i18n_txt_rpt_xmlanalysis_comparing_next";
        public const string I18N_TXT_RPT_IDENTIFIED_XML_FILES_IN_SEQUENCE = "i18n_txt_rpt_identified_xml_files_in_sequence";
        public const string I18N_TXT_RPT_IDENTIFIED_XML_FILES_IN_SEQUENCE_INAPPROPRIATE = "i18n_txt_rpt_identified_xml_files_in_sequence_inappropriate";
        public const string I18N_TXT_RPT_IDENTIFIED_XML_FILES_WITH_TRANSITION_ERROR = "i18n_txt_rpt_identified_xml_files_with_transition_error";
        public const string I18N_TXT_RPT_IDENTIFIED_XML_FILES_WITH_TRANSITION_ERROR_SUBJECT = "i18n_txt_rpt_identified_xml_files_with_transition_error_subject";
        public const string I18N_TXT_RPT_XMLANALYSIS_DIFFERENCES_FOUND = "i18n_txt_rpt_xmlanalysis_differences_found";
        /// <summary>
        /// This last key has no group prefix beyond I18N_TXT_RPT. Like every other entry, its value
        /// is the lower-case form of its name.
        /// </summary>
        public const string I18N_TXT_RPT_ISSUES_FOUND = "i18n_txt_rpt_issues_found";
    }
}
