/*
 * Gathers the program's shared text in one static class of constants. It covers keys for localized
 * messages, names of profile, runtime, configuration, job and license settings, XPath expressions
 * for index and study files, file and folder names, message and audit codes, and two RSA public
 * keys in XML form. Nothing here runs or holds state: every member is a const, so each value is
 * copied into the assemblies that use it when they are compiled. Many values are composite format
 * patterns with {0} and {1}. Several groups repeat each other's text: the XPath job-setting
 * expressions embed job-setting keys, and many job-setting keys equal system.config keys, so a
 * change to one text often has to be matched in another.
 */
using System;
using System.Linq;

namespace ZALVAVIA.Automator.Globals
{
	/// <summary>
	/// Static and made only of const fields, so there is no instance, no state and no
	/// initialization order to respect. Because const values are compiled into every referencing
	/// assembly, a changed value reaches other assemblies only once they are rebuilt. Constants
	/// with equal text, such as FILE_EXTENSION_XML and FILE_EXTENSION_PROFILE, stay independent, so
	/// editing one leaves the other as it was.
	/// </summary>
	public static class Def
	{
		public const string META_METHOD_EXPORT = "MethodExport";

		// in case of no logo in profile...
		public const string REPORT_DEFAULT_LOGO_SOURCE = "eva.sd6";
		/// <summary>
		/// Lowercase hexadecimal text of a 128-bit MD5 digest, 32 characters, paired with
		/// REPORT_DEFAULT_LOGO_SOURCE above. A digest computed at runtime must be rendered in the
		/// same lowercase hex form before an ordinal comparison. BitConverter.ToString, for
		/// instance, produces uppercase pairs joined by dashes, which would never equal this text
		/// as is.
		/// </summary>
		public const string REPORT_DEFAULT_LOGO_SOURCE_MD5 = "5b2bc045e8b909de362facec13783dab";

		/// <summary>
		/// XmlDocument.CreateXmlDeclaration accepts only "1.0" as the version argument and throws
		/// for anything else, so this value must stay as it is if it is passed there.
		/// </summary>
		public const string TXT_XML_VERSION = "1.0";

		public const string TXT_AUTOMATOR_NAME = "ZALVAVIA Automator";
		public const string TXT_AUTOMATOR_NAME0 = "Automator";
		/// <summary>
		/// Like REPORTNAME_MAIN, REPORTNAME_SUMMARY and I18N_RPT_NOTE below, this key starts with
		/// two underscores rather than "i18n_", and those three are also upper case. A StartsWith
		/// test for "i18n_" is therefore false for all four, so they need handling apart from the
		/// plain i18n_ keys.
		/// </summary>
		public const string TXT_COPYRIGHT = "__i18n_copyright";

		public const string TXT_YES_SMALL = "yes";
		public const string TXT_NO_SMALL = "no";

		/// <summary>
		/// These four are lowercase. bool.ToString() yields "True" and "False" with a capital
		/// letter, so an ordinal comparison of its output against these texts fails.
		/// XmlConvert.ToString(bool) or a case-insensitive comparison does match, and bool.Parse
		/// accepts either casing.
		/// </summary>
		public const string TXT_TRUE_SMALL = "true";
		public const string TXT_FALSE_SMALL = "false";

		public const string TXT_ATTRIBUTE_HREF_HTML = "href";

		public const string TXT_ECTD_OP_XXXXXX = "xxxxxx";

		/// <summary>
		/// A char, not a string, so it can be handed directly to string.Split. The vertical bar is
		/// one of the characters Windows forbids in file and folder names, so it cannot occur
		/// inside a single path, and splitting a joined list gives back each path whole. For
		/// example, C:\a|D:\b splits into C:\a and D:\b.
		/// </summary>
		public const char PATH_SEPARATOR_IN_LIST	= '|';

		public const string CONFIG_FILE_VERSION_FILE = "version.xml";
		public const string REPORTNAME_MAIN = "__I18N_REPORTNAME_MAIN";
		public const string REPORTNAME_SUMMARY = "__I18N_REPORTNAME_SUMMARY";

		// for multiple xml report files in sub folders...
		public const string REPORT_SUBFOLDER = "files";

		// for rules that accept any value in filter parameters.
		public const string REGEX_ALLOW_ALL = ".*";

		/// <summary>
		/// A bracketed marker: text that begins with it can be told apart from ordinary progress
		/// text by an ordinal StartsWith test. The brackets and exclamation mark make an accidental
		/// match in normal wording unlikely.
		/// </summary>
		public const string PROGRESS_PREFIX_OUT_OF_BAND_MSG = "[OOB!]";

		public const string WEB_CONFIG_FILE_NAME = "web.config";

		/// <summary>
		/// The four operation values are all lowercase. XML attribute values compare
		/// case-sensitively, so an attribute selected through ECTD_XML_LEAF_OPERATION holding
		/// "Replace" equals none of them under an ordinal comparison. TXT_ECTD_OP_XXXXXX above is
		/// not one of the four.
		/// </summary>
		public const string ECTD_OPERATION_NEW = "new";
		public const string ECTD_OPERATION_APPEND = "append";
		public const string ECTD_OPERATION_REPLACE = "replace";
		public const string ECTD_OPERATION_DELETE = "delete";

		// motivation for the secondary links (links to pdf) was oncology, 
		// where the data is presented in a way that the weblinks to pdf / dcf are included in the textual content
		// and not as enhanced links...
		public const string PDF_WEB_LINK_PATTERN = @"^(?i)https://|^(?i)http://|[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.(?:[a-zA-Z]{2}|(?i)com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)$|^(?i)file://";

		public const string CULTURE_EN = "en-US";

		// to form the rule help string...
		public const string RESOURCE_XML_CUSTOM_PART1 = "ZALVAVIA.Automator.";
		/// <summary>
		/// RESOURCE_XML_CUSTOM_PART1 above ends with a dot and this part begins with one, so PART1
		/// + name + PART2 needs no extra separators. For a middle name X, the result ends in
		/// "X.resources.resx".
		/// </summary>
		public const string RESOURCE_XML_PART2 = ".resources.resx";

		// the "core" resources are contained in eValidator.UIOfflineResource.dll, the rule localization key is "General".. 
		public const string RESOURCE_GENERAL = "General";

		public const string RESOURCE_EXTENSIONS = "Extensions";
		/// <summary>
		/// "webPanel" is a leading part of "webPanelNG", so a StartsWith test for RESOURCE_WEBPANEL
		/// is also true for RESOURCE_WEBPANEL_NG. Only an exact comparison keeps the two apart.
		/// </summary>
		public const string RESOURCE_WEBPANEL_NG = "webPanelNG";
		public const string RESOURCE_WEBPANEL = "webPanel";

		// this is the setting name for the user setting in the profile 
		public const string I18N_PROFILE_ITEM_NAME	= "i18n_item_{0}_name";
		/// <summary>
		/// These keys are composite format patterns whose {0} and {1} are replaced by
		/// string.Format. For example, string.Format(I18N_RULE_REPORT_COLUMN, "R7", "size") gives
		/// "i18n_rule_R7_report_column__size". In the parameter and column keys, a double
		/// underscore marks where the second argument begins.
		/// </summary>
		public const string I18N_PROFILE_SETTING_NAME	= "i18n_profile_setting_name_{0}";
		/// <summary>
		/// I18N_EXTENSION formatted with the same first argument is a leading part of both
		/// parameter keys. For "pdf" it gives "i18n_extension_pdf", while "pdf" and "level" give
		/// "i18n_extension_pdf_param__level". The long-text variant inserts "_longtext" before the
		/// double underscore.
		/// </summary>
		public const string I18N_EXTENSION_PARAM	= "i18n_extension_{0}_param__{1}";
		public const string I18N_EXTENSION_PARAM_LONGTEXT	= "i18n_extension_{0}_param_longtext__{1}";
		public const string I18N_EXTENSION		= "i18n_extension_{0}";
		public const string I18N_RULE_HELP			= "i18n_rule_{0}_help";
		public const string I18N_RULE_SHORTTEXT		= "i18n_rule_{0}_shorttext";
		public const string I18N_RULE_REPORT		= "i18n_rule_{0}_report";
		public const string I18N_RULE_REPORT_COLUMN	= "i18n_rule_{0}_report_column__{1}";
		/// <summary>
		/// Takes two arguments, the rule part and the implementation part; for example ("R7", "2")
		/// gives "i18n_rule_R7_impl_2_subject". I18N_RULE_TRIGGERED_AFFECTED_RULES and the keys
		/// after it have no placeholders and are complete keys as they stand.
		/// </summary>
		public const string I18N_RULE_IMPL_SUBJECT	= "i18n_rule_{0}_impl_{1}_subject";
		public const string I18N_RULE_TRIGGERED_AFFECTED_RULES	= "i18n_rule_triggered_affected_rules";
		public const string I18N_RULE_ERROR_PROCESSING	= "i18n_rule_error_processing";
		public const string I18N_RULE_NOT_FOUND	= "i18n_rule_not_found";
		public const string I18N_TXT_DETAILS	= "i18n_txt_details";
		public const string I18N_TXT_DETAILS_INFO	= "i18n_txt_details_info";
		public const string I18N_PROFILE_NOT_LICENSED_PLEASE_CHANGE	= "i18n_profile_not_licensed_please_change";
		public const string I18N_PROFILE_NOT_LICENSED	= "i18n_profile_not_licensed";
		public const string I18N_PROFILE_ID_NOT_LICENSED = "i18n_profile_id_not_licensed";

		public const string I18N_UNPROTECTED_PROFILE_NOT_ALLOWED = "i18n_unprotected_profile_not_allowed";
		public const string I18N_CUSTOMER_PROTECTED_PROFILE_NOT_ALLOWED = "i18n_customer_protected_profile_not_allowed";
		public const string I18N_ENCRYPTED_PROFILE_NOT_LICENSED_NO_KEY = "i18n_encrypted_profile_not_licensed_no_key";
		public const string I18N_ENCRYPTED_PROFILE_NOT_LICENSED_WRONG_KEY = "i18n_encrypted_profile_not_licensed_wrong_key";
		public const string I18N_ENCRYPTED_PROFILE_NOT_LICENSED_WRONG_SN = "i18n_encrypted_profile_not_licensed_wrong_sn";

		/// <summary>
		/// Report message keys, none with a placeholder. Most start with "i18n_rpt_", but the
		/// related-sequence and check-internet keys start with "i18n_txt_rpt_". So the TXT in a
		/// constant's name does not predict its value's prefix.
		/// </summary>
		public const string I18N_TXT_RPT_SEQUENCE_NOT_NUMERIC = "i18n_rpt_sequence_not_numeric";
		public const string I18N_TXT_RPT_CANNOT_LOAD_PREV_SEQUENCE = "i18n_rpt_cannot_load_previous_sequence";
		public const string I18N_TXT_RPT_CANNOT_LOAD_INITIAL_SEQ_INDEX_FILE = "i18n_rpt_cannot_load_initial_sequence_index_file";
		public const string I18N_TXT_RPT_CANNOT_PROCESS_FILE = "i18n_rpt_cannot_process_file";
		public const string I18N_TXT_RPT_CANNOT_PROCESS_INDEX_FILE = "i18n_rpt_cannot_process_index_file";
		public const string I18N_TXT_RPT_CANNOT_LOAD_INDEX_FILE = "i18n_rpt_cannot_load_index_file";
		public const string I18N_TXT_RPT_CANNOT_LOAD_FILE = "i18n_rpt_cannot_load_file";
		public const string I18N_TXT_RPT_CANNOT_FIND_FILE = "i18n_rpt_cannot_find_file";
		public const string I18N_TXT_RPT_CANNOT_FIND_FILE_OR_FOLDER = "i18n_rpt_cannot_find_file_or_folder";
		public const string I18N_TXT_RPT_CANNOT_FIND_FOLDER = "i18n_rpt_cannot_find_folder";
		public const string I18N_TXT_RPT_CANNOT_FIND_REQUIRED_BACKBONE = "i18n_rpt_cannot_find_required_backbone";
		public const string I18N_RPT_NOTE = "__I18N_RPT_NOTE";
		public const string I18N_TXT_RPT_CANNOT_LOAD_INDEX_FILE_FOR_RELATED_SEQUENCE = "i18n_txt_rpt_cannot_load_index_file_for_related_sequence";
		public const string I18N_TXT_RPT_NO_BACKBONES_FOUND = "i18n_rpt_no_backbones_found";
		public const string I18N_RPT_NO_ACCEPTABLE_BACKBONES_FOUND = "i18n_rpt_no_acceptable_backbones_found";
		public const string I18N_TXT_RPT_PLEASE_CHECK_INTERNET = "i18n_txt_rpt_please_check_internet";

		// no license errors
		public const string I18N_USAGE_NOT_LICENSED_A		= "i18n_usage_not_licensed_version_file_invalid";
		/// <summary>
		/// Four usage errors lettered A to D by constant name only. The reason each stands for
		/// appears solely in its key text.
		/// </summary>
		public const string I18N_USAGE_NOT_LICENSED_B		= "i18n_usage_not_licensed_version_not_available";
		public const string I18N_USAGE_NOT_LICENSED_C		= "i18n_usage_not_licensed_caller_not_registered";
		public const string I18N_USAGE_NOT_LICENSED_D		= "i18n_usage_not_licensed_caller_requires_other_license";

		// license module messages...
		public const string I18N_PROFILE_NOT_FOUND 			= "i18n_profile_not_found";
		public const string I18N_LICENSE_EXPIRATION 		= "i18n_license_expiration";
		public const string I18N_LICENSE_EXPIRED 			= "i18n_license_expired";	
		public const string I18N_LICENSE_INVALID_SERIALNO 	= "i18n_license_invalid_serialno";
		public const string I18N_LICENSE_NOT_FOUND_OR_INVALID 	= "i18n_license_not_found_or_invalid";

		public const string I18N_APPLICATION_FILE_DOES_NOT_EXIST	= "i18n_application_file_does_not_exist";
		public const string I18N_APPLICATION_DOES_NOT_EXIST = "i18n_application_does_not_exist";

		public const string I18N_RESULTS_ARE_INCOMPLETE = "i18n_results_are_incomplete";
		public const string I18N_RESULTS_ARE_INCOMPLETE2 = "i18n_results_are_incomplete2";

		public const string I18N_REPORT_FOLDER_DOES_NOT_EXIST = "i18n_report_folder_does_not_exist";
		public const string I18N_PLEASE_WAIT = "i18n_please_wait";
		public const string I18N_ENABLED = "i18n_enabled";
		public const string I18N_DISABLED = "i18n_disabled";
		public const string I18N_REPORT_FOLDER_COLLISION = "i18n_report_folder_collision";
		public const string I18N_ALTROOT_FOLDER_MISMATCH = "i18n_altroot_folder_mismatch";
		public const string I18N_ALTROOT_FOLDER_TOO_DEEP_GENERAL = "i18n_altroot_folder_too_deep_general";
		public const string I18N_ALTROOT_FOLDER_NOT_FOUND = "i18n_altroot_folder_not_found";

		public const string I18N_PROFILE_NOT_VALID = "i18n_profile_not_valid";

		public const string I18N_EXECUTION_SUSPENDED = "i18n_execution_suspended";

		public const string I18N_NOTHING_TO_DO_FOR_BULK_REQUEST			= "i18n_nothing_to_do_for_bulk_request";
		public const string I18N_JOB_SCHEDULING_JOBID_ONLY_WHEN_RUNNING_ONCE	= "i18n_job_scheduling_jobid_only_when_running_once";
		public const string I18N_JOB_SCHEDULING_JOBID_INVALID_CHARS	= "i18n_job_scheduling_jobid_invalid_chars";
		public const string I18N_JOB_SCHEDULING_INVALID_SCHEDULE 		= "i18n_job_scheduling_invalid_schedule";

		/// <summary>
		/// Fixed ten-character codes; none takes a format argument.
		/// </summary>
		public const string EXC_CON = "EVCON00001";
		public const string EXC_EXT = "EVEXT00001";
		public const string EXC_NOT_IMPLEMENTED = "EVNOTIMPL0";

		/// <summary>
		/// Extensions include the leading dot, matching what Path.GetExtension returns.
		/// FILE_FILTER_XML is instead a wildcard search pattern of the kind Directory.GetFiles
		/// takes, and FILE_TYPE_PDF below has no dot at all.
		/// </summary>
		public const string FILE_EXTENSION_HTML	= ".html";
		public const string FILE_EXTENSION_XML	= ".xml";
		public const string FILE_FILTER_XML	= "*.xml";

		/// <summary>
		/// Same text as FILE_EXTENSION_XML, so a profile cannot be told apart from any other XML
		/// file by its extension alone.
		/// </summary>
		public const string FILE_EXTENSION_PROFILE	= ".xml";
		public const string FILE_EXTENSION_PDF		= ".pdf";

		public const string FILE_TYPE_PDF		= "pdf";
	
		/// <summary>
		/// A reference is a variable name between these two markers, for example {{name}}. If text
		/// holding such a reference is used as a string.Format pattern, each {{ and }} is read as
		/// an escaped single brace, so {{name}} turns into {name}. References therefore have to be
		/// resolved before such text is ever used as a format pattern.
		/// </summary>
		public const string PROFILE_VARIABLE_REFERENCE_START 	=	"{{";
		public const string PROFILE_VARIABLE_REFERENCE_END 		= 	"}}";
	
	
		public const string PROFILE_END_WORKFLOW = "[End Workflow]";	
		

		/// <summary>
		/// The prefix ends right at its closing bracket, so everything after it is the expression.
		/// Substring(RUNTIME_VARIABLE_REGEX_PREFIX.Length) of "[regex]^a.*" leaves "^a.*".
		/// </summary>
		public const string RUNTIME_VARIABLE_REGEX_PREFIX = "[regex]";
		
		/// <summary>
		/// The EXPRESSION forms take a parameter name as {0}, and each PREFIX form is the same text
		/// up to the placeholder. Thus string.Format(PROFILE_MOD_PARAM_EXPRESSION, "x") gives
		/// "[mod_param:x]", which starts with PROFILE_MOD_PARAM_PREFIX. The two prefixes do not
		/// overlap: "[mod_param_lc:" has an underscore where "[mod_param:" has a colon, so a
		/// StartsWith test for one never matches the other's text.
		/// </summary>
		public const string PROFILE_MOD_PARAM_EXPRESSION = "[mod_param:{0}]";
		public const string PROFILE_MOD_PARAM_EXPRESSION_LC = "[mod_param_lc:{0}]";
		public const string PROFILE_MOD_PARAM_PREFIX = "[mod_param:";
		public const string PROFILE_MOD_PARAM_PREFIX_LC = "[mod_param_lc:";

		// used when the value selection should follow a defined syntax/regex
		public const string CUSTOM_VALUE_PREFIX = "[custom_enum";

		/// <summary>
		/// CUSTOM_VALUE_PREFIX above has no closing bracket, so it is a leading part of all three
		/// values here. A StartsWith test on it accepts any of them, and telling them apart takes a
		/// comparison against the full texts. CUSTOM_ENUM_XML and CUSTOM_ENUM_XML_PARSE_DTD do not
		/// start with it.
		/// </summary>
		public const string CUSTOM_ENUM_NORMAL = "[custom_enum]";
		public const string CUSTOM_ENUM_IGNORECASE = "[custom_enum_ignorecase]";
		public const string CUSTOM_ENUM_REGEX = "[custom_enum_regex]";

		// those do not need the endings like the above
		public const string CUSTOM_ENUM_XML = "[xml]";
		/// <summary>
		/// "[xml]" is not a leading part of "[xml_with_dtd]", because the bracket closes right
		/// after xml in one and an underscore follows in the other.
		/// </summary>
		public const string CUSTOM_ENUM_XML_PARSE_DTD = "[xml_with_dtd]";

		/// <summary>
		/// If this or any other bracketed token in this class is placed into a regular expression,
		/// it needs Regex.Escape first, since [ otherwise opens a character class. Unescaped, "[*]"
		/// is a class matching a single asterisk, not the three-character token.
		/// </summary>
		public const string PROFILE_DEPENDSON_SUSPEND = "[*]";

		/// <summary>
		/// Ends with a colon and no space, so any text after it follows directly.
		/// </summary>
		public const string PROFILE_SNAPSHOT_INFO = "SnapshotInfo:";

		public const string PROFILE_DEPENDSON_RESUME_AT = "[resume_at]";
		public const string PROFILE_DEPENDSON_TEXT = "[text]";

		/// <summary>
		/// Two suffix tokens that share no ending, so an EndsWith test for one never matches the
		/// other.
		/// </summary>
		public const string PROFILE_DEPENDSON_TEXT_SUFFIX_MANUAL_RESUME = "[manually]";
		public const string PROFILE_DEPENDSON_TEXT_SUFFIX_TRIGGER_RESUME = "[trigger]";

		// I don't want this to be saved in the profile!!
		public const string PROFILE_RESUME_AT = "profile_resume_at";

		/// <summary>
		/// Bare file names with no folder part, like BASELINE_OPTIMIZATION_CACHE_FILE below.
		/// </summary>
		public const string PERSISTENCE_FILE_RUNTIMEVARIABLES = "RuntimeVariables.xml";
		public const string PERSISTENCE_FILE_PROFILEVARIABLES = "ProfileVariables.xml";
		public const string BASELINE_OPTIMIZATION_CACHE_FILE = "optimization.cache";

		// ===============================================================================
		// these variables must NOT be saved to the final profile data for a validation!
		// ===============================================================================

		// runtime variables...
		public const string R_SYSTEMVERSION = "r_systemversion";
		/// <summary>
		/// Every runtime key from R_SYSTEMVERSION through
		/// R_BOOL_SORT_LINKS_BEFORE_DESTINATION_CHECK starts with "r_", the text of
		/// PREFIX_RUNTIME_SETTING further down, so a StartsWith test on that prefix includes them
		/// all.
		/// </summary>
		public const string R_SEQUENCE_PATH_BACKSLASH = "r_sequence_path_backslash";
		public const string R_SEQUENCE_PATH = "r_sequence_path";
		/// <summary>
		/// The _ORIGINAL and _BACKSLASH keys are dictionary keys separate from R_SEQUENCE_PATH and
		/// R_APP_PATH, so a value stored under one of them is not found under the others.
		/// </summary>
		public const string R_SEQUENCE_PATH_ORIGINAL = "r_sequence_path_original";
		public const string R_APP_PATH_PARENT = "r_app_path_parent";
		public const string R_APP_SINGLE_FILE = "r_app_single_file";
		public const string R_APP_PATH = "r_app_path";
		public const string R_APP_PATH_ORIGINAL = "r_app_path_original";
		
		// for display purposes...
		public const string R_APP_PATH_BACKSLASH = "r_app_path_backslash";
		
		public const string R_APP_NAME = "r_app_name";
		public const string R_APP_FOLDER = "r_app_folder";
		public const string R_APP_FORMAT = "r_app_format";
		public const string R_APP_SEQUENCE = "r_app_sequence";
		public const string R_CONFIG_PATH = "r_config_path";
		
		// for display purposes...
		public const string R_CONFIG_PATH_BACKSLASH = "r_config_path_backslash";
		
		public const string R_REPORT_PATH = "r_report_path";
		
		// for display purposes...
		public const string R_REPORT_PATH_BACKSLASH = "r_report_path_backslash";
		
		public const string R_REPORT_FORMAT = "r_report_format";

		public const string R_REPORT_ZIP_FILE = "r_report_zip_file";
		
		public const string R_USER_NAME = "r_user_name";
		/// <summary>
		/// R_BACKBONES_FOUND is a leading part of the three keys after it, so only an exact
		/// comparison selects it alone.
		/// </summary>
		public const string R_BACKBONES_FOUND = "r_backbones_found";
		public const string R_BACKBONES_FOUND_CURRENT_SEQUENCE = "r_backbones_found_current_sequence";
		public const string R_BACKBONES_FOUND_PREVIOUS_SEQUENCES = "r_backbones_found_previous_sequences";
		public const string R_BACKBONES_FOUND_NEXT_SEQUENCES = "r_backbones_found_next_sequences";
		public const string R_WEBLINK_PATTERN = "r_weblink_pattern";
		public const string R_PDF_TOTAL_PAGES = "r_pdf_total_pages";
		public const string R_MAX_THREADS = "r_max_threads";
		public const string R_SHOW_THREADS = "r_show_threads";
		/// <summary>
		/// Likewise, R_TRIGGERED_PROFILE is a leading part of its _DESC, _FALLBACK and
		/// _WAIT_BEFORE_SWITCH keys. R_TRIGGERED_PROFILE_FALLBACK is in turn a leading part of its
		/// own _DESC key.
		/// </summary>
		public const string R_TRIGGERED_PROFILE = "r_triggered_profile";
		public const string R_TRIGGERED_PROFILE_DESC = "r_triggered_profile_desc";

		public const string R_TRIGGERED_PROFILE_FALLBACK = "r_triggered_profile_fallback";
		public const string R_TRIGGERED_PROFILE_FALLBACK_DESC = "r_triggered_profile_fallback_desc";
		public const string R_TRIGGERED_PROFILE_WAIT_BEFORE_SWITCH = "r_triggered_profile_wait_before_switch";

		public const string R_CAN_RESUME = "r_can_resume";
		public const string R_RESUMED_MANUALLY_USER = "r_resumed_manually_user";
		public const string R_RESUMED_MANUALLY_DATA = "r_resumed_manually_data";
		public const string R_RESUME_FAILURE_RESPONSE = "r_resume_failure_response";
		public const string R_CULTURE = "r_culture";

		/// <summary>
		/// These type prefixes sit inside key text. R_MAX_CACHED_PDF starts with "r_int_", and the
		/// two keys after it start with "r_bool_". Other r_ keys, such as R_MAX_THREADS or
		/// R_BASELINE_OPTIMIZATION_ENABLED, carry neither prefix. Both type prefixes themselves
		/// start with "r_".
		/// </summary>
		public const string RUNTIME_DATA_TYPE_PREFIX_INT = "r_int_";
		public const string RUNTIME_DATA_TYPE_PREFIX_BOOL = "r_bool_";
		public const string R_MAX_CACHED_PDF = "r_int_max_cached_pdf";
		public const string R_KEEP_TRIGGER_REPORTS = "r_bool_keep_trigger_reports";
		public const string R_BOOL_SORT_LINKS_BEFORE_DESTINATION_CHECK = "r_bool_sort_links_before_destination_check";

		/// <summary>
		/// Built from two arguments: {0} the DTD flag and {1} an identifier.
		/// string.Format(R_XMLDOCUMENT, true, "a.xml") gives "[xdoc][ParseDTD=True]a.xml", because
		/// bool formats as "True". The same identifier with false yields a different key, so the
		/// two parse modes never share a key. The leading tag differs per kind, and none of these
		/// three starts with "r_".
		/// </summary>
		public const string R_NAMESPACEMANAGER = "[nsmgr][ParseDTD={0}]{1}";
		public const string R_XMLDOCUMENT = "[xdoc][ParseDTD={0}]{1}";
		public const string R_XPATHNAVIGATOR = "[xpathnavigator][ParseDTD={0}]{1}";
		
		
		// profile variables
		public const string P_PROFILE_LOCALIZEDNAME	= "p_name";
		
		/// <summary>
		/// "p_fullpathname" and "p_profile_fullpathname" are different keys, so a value stored
		/// under one is not found under the other.
		/// </summary>
		public const string P_PROFILE_FULLPATHNAME	= "p_fullpathname";
		public const string P_PROFILE_FULLPATHNAME1	= "p_profile_fullpathname";
		public const string P_PROFILE_PATH = "p_profile_path";
		
		// for display purposes...
		public const string P_PROFILE_PATH_BACKSLASH = "p_profile_path_backslash";
		
		public const string P_PROFILE_PROGRESS_ANCHOR_COUNT = "p_progress_anchor_count";
		public const string P_PROFILE_PROGRESS_ANCHORS_COMPLETED = "p_progress_anchors_completed";
		
		/// <summary>
		/// Formats as [checksum][{0}]{1}; for example, arguments "A" and "b.pdf" give
		/// "[checksum][A]b.pdf". It does not start with "p_", even though it sits among the profile
		/// keys.
		/// </summary>
		public const string P_BACKBONE_CHECKSUM		= "[checksum][{0}]{1}";
		
		public const string P_PROFILE_IS_TRIGGER = "p_profile_is_trigger";
		/// <summary>
		/// "p_profile_resume_at" and PROFILE_RESUME_AT's "profile_resume_at" differ only by the
		/// leading "p_". So only this one passes a StartsWith test on PREFIX_PROFILE_SETTING.
		/// </summary>
		public const string P_PROFILE_RESUME_AT = "p_profile_resume_at";
		public const string P_PROFILE_RESTORE_REPORT_FROM = "p_profile_restore_report_from";
		
		public const string P_SEQNUMBER_LENGTH = "p_seqnumber_length";
		
		// profile variables that allow for changes via the UI...		
		public const string PREFIX_CUSTOM_PARAM 	= "set_param_";
		/// <summary>
		/// PREFIX_CUSTOM_PARAM and PREFIX_CUSTOM_SEVERITY end with an underscore, but these two do
		/// not, so text appended to enable_item or disable_item joins with no separator.
		/// </summary>
		public const string PREFIX_CUSTOM_ENABLE 	= "enable_item";
		public const string PREFIX_CUSTOM_DISABLE 	= "disable_item";
		public const string PREFIX_CUSTOM_SEVERITY 	= "set_severity_";
		
		// used for all runtime settings that are not already existing...
		public const string PREFIX_PROFILE_SETTING 	= "p_";
		/// <summary>
		/// These two short prefixes are shared by most keys above: "p_" for profile keys and "r_"
		/// for runtime keys. P_BACKBONE_CHECKSUM and R_XMLDOCUMENT do not carry their group's
		/// prefix. PARAM_IMPLEMENTATION_INDEX and the job support keys such as
		/// JOB_SETTING_TICKET_CREATED_BY do start with "r_".
		/// </summary>
		public const string PREFIX_RUNTIME_SETTING 	= "r_";
		
		public const string R_ALTERNATIVE_ROOT_PATHS	= "r_alternative_root_paths";
		public const string R_APP_SEQUENCE_INITIAL 	= "r_app_sequence_initial";
		/// <summary>
		/// The value is "r_create_datetime_folder" with no "report" in it, just as
		/// R_REPORT_COMPILE_TO_MHT is "r_compile_to_mht". A key's text cannot be derived from its
		/// constant name.
		/// </summary>
		public const string R_REPORT_CREATE_DATETIME_FOLDER 	= "r_create_datetime_folder";
		public const string R_REPORT_COMPILE_TO_MHT 				= "r_compile_to_mht";
		public const string R_REPORT_COMPRESS_TO_ZIP 				= "r_compress_to_zip";
		public const string R_REPORT_KEEP_RAW_XML_REPORTS 			= "r_keep_raw_xml_reports";
		public const string R_REPORT_COPY_TO_ZIP_APPLICATION 		= "r_report_copy_to_zip_application";		
		public const string R_REPORT_USE_OLD_STYLESHEET 			= "r_report_use_old_stylesheet";		
		public const string P_REPORT_SPLIT_THRESHOLD				= "p_report_split_threshold";		
		
		public const string P_REPORT_TITLE				= "p_report_title";
		public const string P_REPORT_DESCRIPTION		= "p_report_description";
		public const string P_REPORT_BRANDINGTEXT		= "p_report_branding_text";
		public const string P_BRANDING_LOGO				= "p_report_branding_logo";
		public const string P_REPORT_SHOW_USER			= "p_report_show_user";
		public const string P_REPORT_SHOW_PDF_INFO		= "p_report_show_pdf_info";
		public const string P_REPORT_STYLESHEET_MAIN   	= "p_report_stylesheet_main";
		public const string P_REPORT_STYLESHEET_SUMMARY = "p_report_stylesheet_summary";

		public const string R_APP_POOL_URL				= "r_app_pool_url";
		public const string R_APP_POOL_PATH				= "r_app_pool_path";
		public const string R_JOB_ID 					= "r_job_id";

		public const string R_REPORT_POOL_URL			= "r_report_pool_url";
		public const string R_REPORT_URL				= "r_report_url";
		
		/// <summary>
		/// All eight baseline optimization keys start with "r_baseline_optimization_".
		/// R_BASELINE_OPTIMIZATION_CACHE is a leading part of the _CACHE_MAX_AGE_IN_HOURS key, and
		/// the _PREVIOUS_CACHE key is a leading part of its _PATH key. Exact comparison is needed
		/// to pick out the shorter ones.
		/// </summary>
		public const string R_BASELINE_OPTIMIZATION_ENABLED				= "r_baseline_optimization_enabled";
		public const string R_BASELINE_OPTIMIZATION_CACHE_MAX_AGE_IN_HOURS = "r_baseline_optimization_cache_max_age_in_hours";
		public const string R_BASELINE_OPTIMIZATION_CACHE					= "r_baseline_optimization_cache";
		public const string R_BASELINE_OPTIMIZATION_PREVIOUS_CACHE 		= "r_baseline_optimization_previous_cache";
		public const string R_BASELINE_OPTIMIZATION_SHOW_SKIPPED	 		= "r_baseline_optimization_show_skipped";
		public const string R_BASELINE_OPTIMIZATION_DO_NOT_WRITE_CACHE		= "r_baseline_optimization_do_not_write_cache";
		public const string R_BASELINE_OPTIMIZATION_PREVIOUS_CACHE_PATH 	= "r_baseline_optimization_previous_cache_path";
		public const string R_BASELINE_OPTIMIZATION_SKIP_PDF_WITH_FINDINGS_IF_UNCHANGED 	= "r_baseline_optimization_skip_pdf_with_findings_if_unchanged";
		
		// used to modify settings, e.g. disable_item in rule_settings ...
		//
		// the 'label' when used as is_loop_variable
		public const string MODPARAM_LOOP_VAR		= "loop_variable";
		
		// building block attribute to always mark as completed for a loop
		public const string MODPARAM_LOOP_COMPLETION = "always_mark_loop_items_as_complete";

		// -------------------------------------
		// lickey - see: CORE::LicenseProperty
		// -------------------------------------
		public const string LICKEY_SERIALNUMBER 		= "lickey_serialno";
		/// <summary>
		/// Apart from LICKEY_HARDWARECODE ("hardware_id") and the two "*" values, every value in
		/// this license group starts with "lickey_".
		/// </summary>
		public const string LICKEY_EXPIRATION 			= "lickey_expiration";
		public const string LICKEY_LICENSETYPE 			= "lickey_licensetype";
		public const string LICKEY_ENABLEFULLREPORT		= "lickey_enablefullreport";
		public const string LICKEY_ISHARDWARELOCKED		= "lickey_hardwarelock_enabled";
		public const string LICKEY_HARDWARECODE			= "hardware_id";
		
		public const string LICKEY_BRANDINGLOGOMD5		= "lickey_brandinglogomd5";
		public const string LICKEY_BRANDINGTEXT			= "lickey_brandingtext";
		public const string LICKEY_COMPANY 				= "lickey_issued_to_company";
		public const string LICKEY_NAME					= "lickey_issued_to_name";
		public const string LICKEY_EXTENSIONS			= "lickey_extensions";
		/// <summary>
		/// A value to compare against rather than a key name like the constants around it;
		/// LICKEY_REGIONALS_VALUE_ALL below holds the same "*". Under an equality test, a literal
		/// "*" acts only as itself, not as a wildcard.
		/// </summary>
		public const string LICKEY_EXTENSIONS_VALUE_ALL	= "*";
		
		public const string LICKEY_REGIONALS_VALUE_ALL	= "*";
		public const string LICKEY_REGIONALS			= "lickey_regionals";

		/// <summary>
		/// Every feature constant from here to LICKEY_FEATURE_MD5_PROOFREADER starts with
		/// "lickey_feature_". LICKEY_FEATURE_WEBPANEL is a leading part of the _CONCURRENT_USERS
		/// and _CONFIGURED_USERS keys, so exact comparison separates them.
		/// </summary>
		public const string LICKEY_FEATURE_WEBPANEL 					= "lickey_feature_webpanel";
		public const string LICKEY_FEATURE_AM_WEBPANEL 					= "lickey_feature_am_webpanel";
		public const string LICKEY_FEATURE_JOBPROCESSING 				= "lickey_feature_jobprocessing";
		public const string LICKEY_FEATURE_ALLOW_VALIDATION_ON_SERVER 	= "lickey_feature_allow_validation_on_server";
		public const string LICKEY_FEATURE_XML_REPORTS 					= "lickey_feature_xml_reports";
		public const string LICKEY_FEATURE_SUMMARY_REPORTS 				= "lickey_feature_summary_reports";
		public const string LICKEY_FEATURE_AUTO_DETECT 					= "lickey_feature_auto_detect";
		public const string LICKEY_FEATURE_BASELINE_OPTIMIZATION 		= "lickey_feature_baseline_optimization";
		public const string LICKEY_FEATURE_PARALLEL_EXECUTION 			= "lickey_feature_parallel_execution";
		public const string LICKEY_FEATURE_EDITOR 						= "lickey_feature_editor";
		public const string LICKEY_FEATURE_VIEWER 						= "lickey_feature_viewer";
		public const string LICKEY_FEATURE_SCRIPTING 					= "lickey_feature_scripting";
		public const string LICKEY_FEATURE_DISTRIBUTED_SEQUENCES 		= "lickey_feature_distributed_sequences";
		public const string LICKEY_FEATURE_PROFILE_SWITCHING 			= "lickey_feature_profile_switching";
		public const string LICKEY_FEATURE_PROFILE_SIGNING 				= "lickey_feature_profile_signing";
		public const string LICKEY_FEATURE_CONSOLE 						= "lickey_feature_console";
		public const string LICKEY_FEATURE_COMMAND_LINE_SWITCHES 		= "lickey_feature_command_line_switches";
		public const string LICKEY_FEATURE_PROFILE_SAVING 				= "lickey_feature_profile_saving";
		public const string LICKEY_FEATURE_RULE_PARAM_MODIFICATION_UI 	= "lickey_feature_rule_param_modification_ui";
		public const string LICKEY_FEATURE_PROFILE_CONTENT_REPORT 		= "lickey_feature_profile_content_report";
		public const string LICKEY_FEATURE_ALLOW_RESX_CHANGES 			= "lickey_feature_allow_resx_changes";
		public const string LICKEY_FEATURE_ALLOW_UNSIGNED_PROFILES 		= "lickey_feature_allow_unsigned_profiles";
		public const string LICKEY_FEATURE_ALLOW_CUSTOMER_SIGNED_PROFILES = "lickey_feature_allow_customer_signed_profiles";
		public const string LICKEY_FEATURE_ALLOW_UI 					= "lickey_feature_allow_ui";
		public const string LICKEY_FEATURE_WEBPANEL_CONCURRENT_USERS 	= "lickey_feature_webpanel_concurrent_users";
		public const string LICKEY_FEATURE_WEBPANEL_CONFIGURED_USERS 	= "lickey_feature_webpanel_configured_users";
		public const string LICKEY_FEATURE_BATCHSERVIVE_PARALLEL_JOBS 	= "lickey_feature_batchservive_parallel_jobs";
		public const string LICKEY_FEATURE_MD5_PROOFREADER 				= "lickey_feature_md5_proofreader";
		/// <summary>
		/// Named like a feature key, but its value lacks "feature_", so a StartsWith test on
		/// "lickey_feature_" does not include it.
		/// </summary>
		public const string LICKEY_FEATURE_WORKFLOWEDITOR_ENCRYPTEDPROFILES 				= "lickey_workfloweditor_encryptedprofiles";
		public const string LICKEY_LICENSED_PROFILES	= "lickey_licensed_profiles";

		public const string LICENSE_FILE_NAME = "system.lic";		
		public const string LICENSE_FILE_NAME_BASIC = "eValidatorBasic.lic";
		/// <summary>
		/// "LIC_BAS-" begins with "LIC_", so a StartsWith test on I18N_LICENSE_PREFIX is true for
		/// basic license text as well. Telling basic apart requires testing I18N_LICENSE_BASIC
		/// first.
		/// </summary>
		public const string I18N_LICENSE_PREFIX = "LIC_";
		public const string I18N_LICENSE_BASIC = "LIC_BAS-";
		public const string CONFIG_FILE_NAME = "system.config";			
		/// <summary>
		/// The template and the active defaults file differ only by ".template" before the ".xml"
		/// extension.
		/// </summary>
		public const string DEFAULT_ACTION_PARAM_CONFIG_FILE_NAME = "actionDefaults.xml";	
		public const string DEFAULT_ACTION_PARAM_CONFIG_TEMPLATE_FILE_NAME = "actionDefaults.template.xml";	

		// -------------
		// 	repositories
		// -------------
		public const string REPOSITORY_PROFILE_PARAMETERS	= "ProfileParameters";
		
		// -----------------
		// 	system.config
		// -----------------
		public const string CONFIG_KEY_APPLICATIONPATH 					= "application";							// string
		public const string CONFIG_KEY_PROFILE 							= "profile";								// string
		public const string CONFIG_KEY_REPORT							="report";
		public const string CONFIG_KEY_BINDER 							= "binder";
		public const string CONFIG_KEY_CULTURE 							= "culture";								// string; e.g. en, de
		public const string CONFIG_KEY_CONFIG 							= "config";
		public const string CONFIG_KEY_BATCHMODE 						= "batch_mode";								// bool
		public const string CONFIG_KEY_AUTOSTART 						= "auto_start";								// bool
		public const string CONFIG_KEY_SERIALNUMBER 					= "serial_number";							// string
		public const string CONFIG_KEY_INITIAL_SEQUENCE_NUMBER 			= "initial_sequence_number";				// bool
		public const string CONFIG_KEY_PROMPTPROTECTED					= "prompt_protected_profile_changes";
		public const string CONFIG_KEY_RECENTPROFILES					= "recent_profiles";
		
		public const string CONFIG_KEY_REPORT_COMPRESS 					= "report_compress";						// bool
		/// <summary>
		/// The value keeps a "config_key_" start that the other keys in this group lack; its
		/// neighbour, for example, is plain "report_compress".
		/// </summary>
		public const string CONFIG_KEY_REPORT_COPYZIPTOAPP				= "config_key_report_copyziptoapp";							// bool		
		public const string CONFIG_KEY_REPORT_KEEPXML 					= "report_keep_xml";						// bool
		public const string CONFIG_KEY_OFFLINE_VALIDATION 				= "offline_validation";						// bool
		public const string CONFIG_KEY_REPORT_USE_OLD_STYLESHEET		= "report_use_old_stylesheet";						// bool
		/// <summary>
		/// This key and CONFIG_KEY_REPORT_NO_DATE_TIME_FOLDER below are independent texts, so both
		/// can be present in one configuration at the same time.
		/// </summary>
		public const string CONFIG_KEY_REPORT_DATETIMEFOLDER			= "report_create_date_time_folder";
		public const string CONFIG_KEY_ADVANCEDRULEEDITING					= "advanced_rule_editing";
		public const string CONFIG_KEY_ALTROOTFOLDER					= "alt_root_folder";
		public const string CONFIG_KEY_MAX_THREADS				= "max_threads";
		public const string CONFIG_KEY_MAX_CACHE_COUNT			= "max_cache_count";
		public const string CONFIG_KEY_SHOW_THREADS				= "show_threads";
		public const string CONFIG_KEY_REPORT_NO_DATE_TIME_FOLDER	= "report_no_date_time_folder";
		public const string CONFIG_KEY_AUTO_CLOSE				= "auto_close";
		public const string CONFIG_KEY_NO_PROMPT				= "no_prompt";
		public const string CONFIG_KEY_NO_SAVE					= "no_save";
		public const string CONFIG_KEY_PROFILE_FOR_AUTO_DETECTION = "profile_for_auto_detection";
		public const string CONFIG_KEY_USE_AUTO_DETECTION		= "use_auto_detection";
		public const string CONFIG_KEY_ALLOW_BASELINE_OPTIMIZATION_IN_WORKSTATION = "allow_baseline_optimization_in_workstation";
		public const string CONFIG_KEY_USE_BASELINE_OPTIMIZATION = "use_baseline_optimization";
		
		public const string CONFIG_KEY_MAIN_WINDOW_WIDTH = "main_window_width";
		public const string CONFIG_KEY_MAIN_WINDOW_HEIGHT = "main_window_height";
		public const string CONFIG_KEY_SHOW_RED_GREEN_BLINDNESS_HELPER = "show_red_green_blindness_helper";
		public const string CONFIG_KEY_PROMPT_BEFORE_STARTING_TRIGGERED_PROFILE = "prompt_before_starting_triggered_profile";
		public const string CONFIG_KEY_SHOW_STEP_PROGRESS_VALUE	= "show_step_progress_value";
		public const string CONFIG_KEY_SHOW_PROGRESS_INFO		= "show_progress_info";
		public const string CONFIG_KEY_APP_FORMAT		= "app_format";
		public const string CONFIG_KEY_STEP_PROGRESS_RATIO = "step_progress_ratio";
		/// <summary>
		/// "log" is a leading part of "log_enabled", "log_split_bytes" and "log_separation", so
		/// only an exact comparison picks out the first.
		/// </summary>
		public const string CONFIG_KEY_LOGTRACE = "log";
		public const string CONFIG_KEY_LOGTRACE_ENABLED = "log_enabled";
		public const string CONFIG_KEY_LOGTRACE_SPLITSIZE = "log_split_bytes";
		public const string CONFIG_KEY_LOGTRACE_SEPARATION = "log_separation";

		/// <summary>
		/// A configuration section path: the part before the slash names the section group and the
		/// part after it names the section, the form used for .NET user settings.
		/// CONFIG_SECTION_USERSETTINGS_ELEM_VALUE is the name of the element holding a setting's
		/// value within it.
		/// </summary>
		public const string CONFIG_SECTION_USERSETTINGS = "userSettings/eValidator.Properties.Settings";	
		public const string CONFIG_SECTION_USERSETTINGS_ELEM_VALUE = "value";	
		
		/// <summary>
		/// CONFIG_FOLDER_PATH and CONFIG_FOLDER_PATH_AM hold identical text, and _NOBACKSLASH is
		/// the same text without its trailing backslash. The backslash lets a file name be joined
		/// by plain concatenation; CONFIG_FOLDER_PATH + CONFIG_FILE_NAME ends in \system.config.
		/// Path.Combine works with either form. All are relative paths that need a base folder in
		/// front.
		/// </summary>
		public const string CONFIG_FOLDER_PATH			= @"ZALVAVIA Life Sciences\Automator\";	
		public const string CONFIG_FOLDER_PATH_NOBACKSLASH = @"ZALVAVIA Life Sciences\Automator";
		public const string CONFIG_FOLDER_PATH_EV		= @"ZALVAVIA Life Sciences\eValidator\";
		public const string CONFIG_FOLDER_PATH_AM		= @"ZALVAVIA Life Sciences\Automator\";

		/// <summary>
		/// Bare folder names with no separators.
		/// </summary>
		public const string CONFIG_FOLDER_RESOURCES		= @"Resources";	
		public const string CONFIG_FOLDER_PROFILES		= @"Profiles";
		public const string CONFIG_FOLDER_STYLES		= @"Styles";
		public const string CONFIG_FOLDER_NAMING		= @"Naming";
		public const string CONFIG_FOLDER_DTDS			= @"DTD";
		public const string CONFIG_FOLDER_REPOSITORIES	= @"Repositories";

		// reides in the profiles folder and contains a list of profile files that make up the licensed set
		public const string CONFIG_PROFILE_DEFINITIONS_FILE	= "Definitions.xml";

		/// <summary>
		/// Name of the standard appSettings section of a .NET configuration file.
		/// </summary>
		public const string CONFIG_SECTION_APPSETTINGS	 		= "appSettings";
		/// <summary>
		/// A key inside appSettings for a certificate thumbprint, the hex hash form that
		/// X509FindType.FindByThumbprint searches by. The two keys further below use the
		/// RSAKeyValue XML form read by RSA.FromXmlString. Each holds only a modulus and an
		/// exponent, with no private parameters, so a provider loaded from either can verify
		/// signatures but not create them.
		/// </summary>
		public const string CONFIG_APPSETTING_CERTIFICATE2_THUMBPRINT = "X509Certificate2_ThumbPrint";

		// version public key
		public const string CONFIG_VERSION_PUBLIC_KEY 	= "<RSAKeyValue><Modulus>7RnuOz/IPS9ZW+A3OM1whawjABwas81fKokbQHSZPwL52zZXqxkZjPeykjYV/ZcCzF8A2kTGH56L6T0YcAQ5vt4d2nOGUf9JmbAO5IpoF05rrj9g/84r5Hl+B8DSPpy+kKqSIoLm0/pRdxtJrdNJGt7BIUIg+QWEeDn4cgy9IH8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		// the customer public key
		public const string CONFIG_CUSTOMER_PUBLIC_KEY 	= "<RSAKeyValue><Modulus>rnmkE9BYw65NizlE+nZtgE296M9HSLDpjDhZ9lGO7EzQ8tfQQ5LJCWLJZ1BJkAsiSpXqWlTekBxJQMGhODGfXmZeHXWoHkiWNjldAykvWFdubXSUySEcCAKuSdHVJ1Vzf8Rjw8O+KObDBqjjh0POrWfeBt5abz9SBQQxAbtQnW8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		// used in classes below 'ectd'
		// XPathDocument -> [0]
		public const string ECTD_XPATH_LEAF 			= "//xxx:leaf";									// [0]	XPathDocument 			- gets all leaf-nodes for a namespaceManager...
		public const string ECTD_XPATH_LEAF_BY_ID 		= "//xxx:leaf[@ID='{0}']";						// [0]	XPathDocument 			- gets the leaf-node for the leaf-id passed as string-format param [0] for a namespaceManager
		public const string ECTD_XPATH_HREFS 			= "//xxx:leaf/@xlink:href";
		
		/// <summary>
		/// Relative attribute paths, evaluated against a leaf node as context rather than the
		/// document root; ECTD_XML_LEAF_HREF again needs the xlink prefix bound. ECTD_XML_STUDY is
		/// a plain element name with no @ and no path.
		/// </summary>
		public const string ECTD_XML_LEAF_OPERATION 	= "@operation";		
		public const string ECTD_XML_LEAF_CHECKSUM		= "@checksum";
		public const string ECTD_XML_LEAF_MODIFIED_FILE	= "@modified-file";
		public const string ECTD_XML_LEAF_ID 			= "@ID";				
		public const string ECTD_XML_LEAF_HREF 			= "@xlink:href";		
		public const string ECTD_XML_STUDY				= "study";
		
		/// <summary>
		/// Splitting "a/b.pdf#p3" at this separator gives "a/b.pdf" and "p3".
		/// </summary>
		public const string ECTD_XML_LEAF_HREF_SEPARATOR 	= "#";
		/// <summary>
		/// Starting with //, this finds dtd-version attributes on any element anywhere in the
		/// document, not only on the root.
		/// </summary>
		public const string ECTD_XPATH_DTD_VERSION 			= @"//@dtd-version";
		
		// ---------
		// stf
		// ---------
		// top-element
		public const string STF_XPATH_CONTENT 				= "//doc-content";
		/// <summary>
		/// The STF expressions use unprefixed element names, which in XPath 1.0 match only elements
		/// in no namespace; STF_XPATH_CONTENT_HREF also needs the xlink prefix bound.
		/// STF_XPATH_CONTENT_HREF_STF20 selects property child elements whose name attribute is
		/// leaf-id, a different node shape from the href attribute above.
		/// </summary>
		public const string STF_XPATH_CONTENT_HREF 			= "//doc-content/@xlink:href";
		public const string STF_XPATH_CONTENT_HREF_STF20 	= "//doc-content/property[@name='leaf-id']";	// stf20 (leafId as attribute)
		
		public const string STF_XML_ATTR_VERSION_IN_LEAF 	= "@version";

		/// <summary>
		/// The two title expressions look under different parents, study-identifier and
		/// document-identifier, so each finds only titles under its own parent.
		/// </summary>
		public const string STF_XPATH_STUDY_ID 			= "//study-identifier/study-id";
		public const string STF_XPATH_STUDY_TITLE 		= "//study-identifier/title";
		public const string STF_XPATH_STUDY_TITLE_20 	= "//document-identifier/title";	// STF 2.0 Title
		
		// profile_formats...
		public const string PROFILE_FORMAT_ECTD = "eCTD";
		/// <summary>
		/// Format names are mixed-case texts such as "eCTD" and "NeeS", so an ordinal comparison
		/// with "ectd" fails.
		/// </summary>
		public const string PROFILE_FORMAT_NEES = "NeeS";
		public const string PROFILE_FORMAT_VNEES = "VNeeS";
		public const string PROFILE_FORMAT_SEQUENCE_BASED = "SequenceBased";
		public const string PROFILE_FORMAT_FILE = "File";
		public const string PROFILE_FORMAT_APP_BASED = "AppBased";
		public const string PROFILE_FORMAT_NONE = "None";

		/// <summary>
		/// Named PARAM_, but its value starts with "r_", so a StartsWith test on
		/// PREFIX_RUNTIME_SETTING includes it.
		/// </summary>
		public const string PARAM_IMPLEMENTATION_INDEX	= "r_implementationindex";

		// 'failed' / false, since the condition is met, to implemnent the here defined property value!
		public const string PARAM_RULE_FAILED_BOOL	= "save_rule_failed_to";
		public const string PARAM_RULE_OUT_FILE	= "out_file";
		public const string PARAM_RULE_OUT_VAR	= "out_var";
		

		/// <summary>
		/// Filter names are lowercase except CreatedAfter and CreatedBefore. JOB_FILTER_PENDING's
		/// "open" differs from JOB_STATUS_OPEN's "Open" only by case, so an ordinal comparison
		/// between them fails.
		/// </summary>
		public const string JOB_FILTER_RESULTS = "results";
		public const string JOB_FILTER_USER = "user";
		public const string JOB_FILTER_PROFILE = "profile";
		public const string JOB_FILTER_DESCRIPTION	 = "description";
		public const string JOB_FILTER_ABORTED = "aborted";
		public const string JOB_FILTER_PENDING = "open";
		public const string JOB_FILTER_COMPLETED = "completed";
		public const string JOB_FILTER_REMOVED = "removed";
		public const string JOB_FILTER_ARCHIVED	 = "archived";
		public const string JOB_FILTER_SUSPENDED = "suspended";
		public const string JOB_FILTER_EXECUTING = "executing";
		public const string JOB_FILTER_CREATED_AFTER = "CreatedAfter";
		public const string JOB_FILTER_CREATED_BEFORE = "CreatedBefore";

		/// <summary>
		/// Enclosed in angle brackets, so as XML element text it has to be escaped. XmlWriter and
		/// XmlDocument do this themselves; XML built by string concatenation would not.
		/// </summary>
		public const string JOB_SESSION_INTERNAL = "<JOB_SESSION_INTERNAL>";

		public const string MSG_PROCESSING_FOLLOW_UP   	= "msg_processing_follow_up";
		public const string MSG_RESUME_REQUESTED   	= "msg_resume_requested";

		// ------------------------
		// event-log display
		// ------------------------
		// job variables
		// not everything is persisted...
		public const string JOB_SETTING_RESULTS 	= "_results";
		/// <summary>
		/// Job setting keys here start with an underscore, which separates them from the plain keys
		/// from JOB_SETTING_REPORT on. Several are leading parts of others: "_started" of
		/// "_started_orgtime", "_archived" of "_archived_by_user", "_report_file" of
		/// "_report_file_zip", and "_aborted" and "_removed" of their _by_user keys.
		/// </summary>
		public const string JOB_SETTING_CREATED 	= "_created";
		public const string JOB_SETTING_STARTED 	= "_started";
		public const string JOB_SETTING_STARTED_ORGTIME 	= "_started_orgtime";
		public const string JOB_SETTING_REMOVED		= "_removed";
		public const string JOB_SETTING_DELETED			= "_deleted";
		public const string JOB_SETTING_ARCHIVED		= "_archived";
		public const string JOB_SETTING_ARCHIVED_USER	= "_archived_by_user";
		public const string JOB_SETTING_ABORTED 	= "_aborted";
		public const string JOB_SETTING_COMPLETED = "_completed";
		public const string JOB_SETTING_SUSPENDED = "_suspended";
		public const string JOB_SETTING_RESUMED 	= "_resumed";
		public const string JOB_SETTING_RESUME_DATA	= "_resume_data";
		public const string JOB_SETTING_PROGRESS 	= "_progress_info";
		public const string JOB_SETTING_SNAPSHOT 	= "_snapshot";
		public const string JOB_SETTING_REPORT_FILE	= "_report_file";
		public const string JOB_SETTING_REPORT_FILE_ZIP	= "_report_file_zip";
		public const string JOB_SETTING_ERRORS 		= "_errors";
		public const string JOB_SETTING_ABORTED_USER	= "_aborted_by_user";
		public const string JOB_SETTING_REMOVED_USER	= "_removed_by_user";
		public const string JOB_SETTING_JOBID			= "_jobid";
		public const string JOB_SETTING_COMMENT			= "_comment";
		public const string JOB_SETTING_EXECUTE_SCRIPT_WHEN_ABORTED	= "_execute_script_when_aborted";
		public const string JOB_SETTING_STATUS = "_status";

		public const string  JOB_SETTING_RESTORE_FROM_SNAPSHOT = "_restore_from_snapshot";

		// job support variables (set in RF, passed on to job)
		public const string JOB_SETTING_TICKET_CREATED_BY = "r_ticket_created_by";
		/// <summary>
		/// Unlike the job keys around them, these two support keys start with "r_" rather than an
		/// underscore.
		/// </summary>
		public const string JOB_SETTING_TICKET_CREATED_DATE = "r_ticket_created_date";
		public const string JOB_SETTING_USER = "_user";
		public const string JOB_SETTING_APP_POOL = "_app_pool";
		public const string JOB_SETTING_APP_POOL_PATH = "_app_pool_path";
		public const string JOB_SETTING_APP_POOL_URL = "_app_pool_url";
		public const string JOB_SETTING_REP_POOL = "_report_pool";
		public const string JOB_SETTING_REP_POOL_URL = "_report_pool_url";
		public const string JOB_SETTING_APP_RELATIVE  = "_app_relative";
		public const string JOB_SETTING_PROFILE_DESCRIPTION  = "_profile_desc";
		public const string JOB_SETTING_AUTO_DETECTION_MODE = "_auto_detection_mode";
		public const string JOB_SETTING_BULK_SEQUENCES = "_bulk_sequences";
		public const string JOB_SETTING_PRIORITY = "_priority";
		public const string JOB_SETTING_DEPENDS_ON = "_depends_on";
		public const string JOB_SETTING_SERVICE_INSTANCE = "_service_instance";

		/// <summary>
		/// "_report_use_old_stylesheet" is CONFIG_KEY_REPORT_USE_OLD_STYLESHEET's text with a
		/// leading underscore, and R_REPORT_USE_OLD_STYLESHEET is the same words with "r_"; the
		/// three are separate keys.
		/// </summary>
		public const string JOB_SETTING_REPORT_USE_OLD_STYLESHEET = "_report_use_old_stylesheet";

		/// <summary>
		/// These thirteen keys have no underscore and each equals a CONFIG_KEY_ value: report,
		/// application, alt_root_folder, profile, culture, log, log_enabled, max_threads,
		/// max_cache_count, initial_sequence_number, report_compress, report_keep_xml and
		/// report_create_date_time_folder. Changing one side alone makes the texts differ.
		/// </summary>
		public const string JOB_SETTING_REPORT = "report";
		public const string JOB_SETTING_APPLICATION = "application";
		public const string JOB_SETTING_ALTROOTFOLDER = "alt_root_folder";
		public const string JOB_SETTING_PROFILE 		= "profile";
		public const string JOB_SETTING_CULTURE 		= "culture";
		public const string JOB_SETTING_LOG 		= "log";
		public const string JOB_SETTING_LOG_ENABLED 		= "log_enabled";
		public const string JOB_SETTING_MAX_THREADS = "max_threads";
		public const string JOB_SETTING_MAX_CACHE_COUNT = "max_cache_count";
		public const string JOB_SETTING_INITIAL_SEQUENCE = "initial_sequence_number";
		public const string JOB_SETTING_REPORT_COMPRESS = "report_compress";
		public const string JOB_SETTING_REPORT_KEEP_XML = "report_keep_xml";
		public const string JOB_SETTING_REPORT_DATETEIME_FOLDER = "report_create_date_time_folder";
		
		
		// xpath
		public const string HMTL_ATTRIBUTE_FIELD = "field";
		
		/// <summary>
		/// These relative XPath expressions select child setting elements of the context node whose
		/// key attribute equals a job setting key. Each embedded key repeats a JOB_SETTING_ text,
		/// for example '_results' and JOB_SETTING_RESULTS, so renaming a key means changing both.
		/// The context must be the element directly holding the setting elements.
		/// </summary>
		public const string XPATH_JOB_SETTING_PROFILE = "setting[@key='profile']";		
		public const string XPATH_JOB_SETTING_RESULTS = "setting[@key='_results']";		
		public const string XPATH_JOB_SETTING_REPORT = "setting[@key='report']";		
		public const string XPATH_JOB_SETTING_REPORT_FILE = "setting[@key='_report_file']";		
		public const string XPATH_JOB_SETTING_REPORT_POOL_URL	= "setting[@key='_report_pool_url']";		
		public const string XPATH_JOB_SETTING_USER = "setting[@key='_user']";
		public const string XPATH_JOB_SETTING_APPLICATION		= "setting[@key='application']";		
		public const string XPATH_JOB_SETTING_ALTROOTFOLDER		= "setting[@key='alt_root_folder']";		
		public const string XPATH_JOB_SETTING_COMPLETED = "setting[@key='_completed']";
		public const string XPATH_JOB_SETTING_STARTED = "setting[@key='_started']";		
		public const string XPATH_JOB_SETTING_REMOVED = "setting[@key='_removed']";		
		public const string XPATH_JOB_SETTING_ABORTED = "setting[@key='_aborted']";
		public const string XPATH_JOB_SETTING_ARCHIVED	= "setting[@key='_archived']";		
		public const string XPATH_JOB_SETTING_SUSPENDED = "setting[@key='_suspended']";
		public const string XPATH_JOB_SETTING_ERRORS 				= "setting[@key='_errors']";
		public const string XPATH_JOB_SETTING_COMMENT 				= "setting[@key='_comment']";
		public const string XPATH_JOB_SETTING_PRIORITY 				= "setting[@key='_priority']";
		public const string XPATH_JOB_SETTING_DEPENDS_ON 			= "setting[@key='_depends_on']";
		public const string XPATH_JOB_SETTING_CREATED 				= "setting[@key='_created']";
		public const string XPATH_JOB_SETTING_STATUS 				= "setting[@key='_status']";
		public const string XPATH_JOB_SETTING_SERVICE_INSTANCE 		= "setting[@key='_service_instance']";
		/// <summary>
		/// The element and attribute names from which the expressions above are built.
		/// </summary>
		public const string XPATH_JOB_SETTING							= "setting";
		public const string XPATH_JOB_SETTING_KEY						= "key";

		public const string XPATH_JOB_SETTING_ABORTED_USER			= "setting[@key='_aborted_by_user']";		
		public const string XPATH_JOB_SETTING_REMOVED_USER			= "setting[@key='_removed_by_user']";
		public const string XPATH_JOB_SETTING_GENERIC				= "setting[@key='{0}']";

		// xml job status
		public const string JOB_STATUS_OPEN = "Open";
		/// <summary>
		/// Seven status texts, each capitalized, unlike the lowercase filter names.
		/// </summary>
		public const string JOB_STATUS_COMPLETED = "Completed";
		public const string JOB_STATUS_EXECUTING = "Executing";
		public const string JOB_STATUS_REMOVED = "Removed";
		public const string JOB_STATUS_ARCHIVED = "Archived";
		public const string JOB_STATUS_ABORTED = "Aborted";
		public const string JOB_STATUS_SUSPENDED = "Suspended";

		/// <summary>
		/// Holds localized-text keys for five of the seven statuses above: completed, aborted,
		/// suspended, removed and archived. Open and Executing have no key here. Being nested, its
		/// members are reached as Def.JobStatus followed by the name.
		/// </summary>
		public static class JobStatus
		{
			public const string I18N_JOBSTATUS_COMPLETED = "i18n_evpanel_jobstatus_completed";		// ('Completed')
			public const string I18N_JOBSTATUS_ABORTED = "i18n_evpanel_jobstatus_aborted";
			public const string I18N_JOBSTATUS_SUSPENDED = "i18n_evpanel_jobstatus_suspended";		// ('Suspended')
			public const string I18N_JOBSTATUS_REMOVED = "i18n_evpanel_jobstatus_removed";
			public const string I18N_JOBSTATUS_ARCHIVED = "i18n_evpanel_jobstatus_archived";
		}

		// job storage directory
		public const string JOB_FOLDER = "Jobs";
		/// <summary>
		/// Bare folder names with no separators; JOB_FOLDER_SCHEDULED_TICKETS is just "Tickets", so
		/// any nesting under another folder comes from how the paths are combined.
		/// </summary>
		public const string JOB_FOLDER_INCOMING = "Incoming";
		public const string JOB_FOLDER_CORRUPTED = "Corrupted";
		public const string JOB_FOLDER_SCHEDULED = "Scheduled";
		public const string JOB_FOLDER_SCHEDULED_TICKETS = "Tickets";

		public const string JOB_SCHEDULING_SOURCE_TICKET_PATH 	= "SourceTicketPath";
		public const string JOB_SCHEDULING_TARGET_DIRECTORY_PATH	= "TargetDirectoryPath";

		public const string JOB_SCHEDULING_BINDING				= "jobscheduling";
		public const string JOB_SCHEDULING_SCHEDULED_JOBS_XML	= "scheduledJobs.xml";

		/// <summary>
		/// Named JOB_CONFIG_, but these four start with "jobhandler_svc_", as does every
		/// JOBHANDLER_SVC_ value. JOB_CONFIG_CONSOLE is a leading part of
		/// JOB_CONFIG_CONSOLE_PARAMS, so exact comparison separates them.
		/// </summary>
		public const string JOB_CONFIG_MAX_PARALLEL 							= "jobhandler_svc_max_parallel_jobs";
		public const string JOB_CONFIG_CONSOLE 									= "jobhandler_svc_console";
		public const string JOB_CONFIG_CONSOLE_PARAMS 							= "jobhandler_svc_console_params";
		public const string JOB_CONFIG_JOB_STORAGE_LOCATION 					= "jobhandler_svc_job_storage_location";
		public const string JOBHANDLER_SVC_TIMER_CHECK_FOR_NEW_JOBS				 = "jobhandler_svc_timer_check_for_new_jobs";
		public const string JOBHANDLER_SVC_TIMER_CHECK_FOR_SUSPENDED_JOBS		 = "jobhandler_svc_timer_check_for_suspended_jobs";
		public const string JOBHANDLER_SVC_MAX_JOBS_RETURNED					 = "jobhandler_svc_max_jobs_returned";
		public const string JOBHANDLER_SVC_DEBUG								 = "jobhandler_svc_debug";

		public const string JOBHANDLER_SVC_USE_HOSTED_PS_IN_POST_PROCESSING = "jobhandler_svc_use_hosted_ps_in_post_processing";
		public const string JOBHANDLER_SVC_SET_EXECUTIONPOLICY = "jobhandler_svc_set_executionpolicy";
		public const string JOBHANDLER_SVC_FILTER_CASE_SENSITIVE = "jobhandler_svc_filter_case_sensitive";
		public const string JOBHANDLER_SVC_IGNORE_FILTERS_FOR_EXECUTING_JOBS 	= "jobhandler_svc_ignore_filters_for_executing_jobs";
		public const string JOBHANDLER_SVC_APPLICATION_DATA_POOLS 				= "jobhandler_svc_application_data_pools";
		public const string JOBHANDLER_SVC_PERSISTENCE_EXCLUDE_LIST 			= "jobhandler_svc_persistence_exclude_list";
		public const string JOBHANDLER_SVC_MAP_DRIVES 							= "jobhandler_svc_map_drives";
		/// <summary>
		/// The value starts with JOBHANDLER_SVC_MAP_DRIVES's text, so only an exact comparison
		/// distinguishes the two keys.
		/// </summary>
		public const string JOBHANDLER_SVC_MAP_DRIVES_TIMEOUT_MILLISECS			= "jobhandler_svc_map_drives_millisecs";
		public const string JOBHANDLER_SVC_JOB_STORAGE_PROVIDER					= "jobhandler_svc_job_storage_provider";
		public const string JOBHANDLER_SVC_TIMEOUT_MINUTES_INACTIVE_USER		= "jobhandler_svc_timeout_minutes_inactive_user";
		public const string JOBHANDLER_SVC_REMOVE_ALL_PARENT_REPORT_FOLDERS_WHEN_DELETING	= "jobhandler_svc_remove_all_parent_report_folders_when_deleting";
		public const string JOBHANDLER_SVC_INSTANCE_NAME						= "jobhandler_svc_instance_name";
		public const string JOBHANDLER_SVC_OTHER_INSTANCES						= "jobhandler_svc_other_instances";
		public const string JOBHANDLER_SVC_DATABASE_MODE						= "jobhandler_svc_database_mode";
		public const string JOBHANDLER_SVC_IS_PRIMARY							= "jobhandler_svc_is_primary";
		public const string JOBHANDLER_SVC_GET_RESULTS_ON_THE_FLY				= "jobhandler_svc_get_results_on_the_fly";
		public const string JOBHANDLER_SVC_KILL_CONSOLES_ON_EXIT				= "jobhandler_svc_kill_consoles_on_exit";
		public const string JOBHANDLER_SVC_USE_CONSOLE_AS_WORKER_BEE			= "jobhandler_svc_use_console_as_worker_bee";
		public const string JOBHANDLER_SVC_BEEHIVE_PIPE_ID						= "jobhandler_svc_beehive_pipe_id";
		public const string JOBHANDLER_SVC_CLOSE_WORKERBEE_ON_JOB_COMPLETION	= "jobhandler_svc_close_workerbee_on_job_completion";
		public const string JOBHANDLER_SVC_FULL_FILE_FOLDER_SORT				= "jobhandler_svc_full_file_folder_sort";

		// exceptions
		public const string JOB_ERROR_JOBNOTFOUND = "JE_0000";
		/// <summary>
		/// Thirteen codes, JE_0000 through JE_0012, each value unique in the list.
		/// </summary>
		public const string JOB_ERROR_COMPLETING1 = "JE_0001";
		public const string JOB_ERROR_COMPLETING2 = "JE_0002";
		public const string JOB_ERROR_PURGING = "JE_0003";
		public const string JOB_ERROR_REMOVING = "JE_0004";
		public const string JOB_ERROR_ABORTING = "JE_0005";
		public const string JOB_ERROR_PROFILE = "JE_0006";
		public const string JOB_ERROR_SUSPENDING1 = "JE_0007";
		public const string JOB_ERROR_SUSPENDING2 = "JE_0008";
		public const string JOB_ERROR_TOO_MANY_CONCURRENT_USERS = "JE_0009";
		public const string JOB_ERROR_JOB_STORAGE_NOT_INITIALIZED = "JE_0010";
		public const string JOB_ERROR_ACCOUNT_IS_LOCKED = "JE_0011";
		public const string JOB_ERROR_DUPLICATE_JOBID = "JE_0012";
				
		// -----------------------------------------
		// 	CORE - bean messages (error codes)
		// -----------------------------------------

		// codes follow the rollowing convention: first 3 letters identify the class (ERR=general, USR=user,CFG=Config, LIC=license,USM=usermgmt)
		// the following sequence of three numbers identifies the individueal massage,
		// the last three letters identify the service/class (COR=core,..)
		// the naming convention for the messages is the following: XXXNNNYYY where XXX is the exception cathegory (ERR, USR, CFG, LIC, USM etc.)
		// NNN are tree digits in ascending sequence starting wit hoe. YYY is the the service code (COR)

		public const string COR_UNEXPECTED_EXCEPTION 					= "ERR000COR";	// Unexpected Exception
		
		/// <summary>
		/// The LIC codes run from 001 to 013 without gaps.
		/// </summary>
		public const string COR_NO_LICENSE								= "LIC001COR";	// No License Found, license verification suspended	 
		public const string COR_LICENSE_NOT_ACTIVATED					= "LIC002COR";	// The license is not activated
		public const string COR_LICENSE_NOT_FOUND_OR_INVALID			= "LIC003COR";	// Cannot read license file
		public const string COR_INVALID_SIGNATURE_IN_VERSION_FILE		= "LIC004COR";	// Invalid signature in version file
		public const string COR_LICENSE_DOES_NOT_MATCH_VERSION			= "LIC005COR";	// License does not match version 
		public const string COR_LICENSE_LIMIT_EXCEEDED					= "LIC006COR";	// license does support only {n} {units}			
		public const string COR_LICENSE_EXPIRED 						= "LIC007COR";	// Your License has expired
		public const string COR_LICENSE_EXPIRES_SOON 					= "LIC008COR";	// expires in {n} days
		public const string COR_LICENSE_LIMIT_SERVICE_EXCEEDED 			= "LIC009COR";	// Webpanel and job-service are mutually exclusive
		public const string COR_SYSTEM_NOT_FINAL 						= "LIC010COR";	// This is a test and not a final system
		public const string COR_LICENSED_USERS_IN_DB_EXCEEDED 			= "LIC011COR";	// The license does not cover all user-accounts in the data-source
		public const string COR_LICENSED_USERS_IN_DB_EXCEEDED2 			= "LIC012COR";	// users not covered by the license will not be able to login
		public const string COR_FUNCTIONALITY_NOT_LICENSED				= "LIC013COR";	// Your license does not include {component}			

		/// <summary>
		/// The USR codes run from 001 to 041 without gaps.
		/// </summary>
		public const string COR_USER_NOT_FOUND 							= "USR001COR";	// User not found [user]
		public const string COR_USER_ALREADY_EXISTS 					= "USR002COR";	// User already exists [user]
		public const string COR_USER_PASSWORD_MISSING 					= "USR003COR";	// User password missing [user]
		public const string COR_USER_ACCOUNT_LOCKED 					= "USR004COR";	// User account is locked [user]		
		public const string COR_USER_OR_PASSWORD_INVALID 				= "USR005COR";	// user or password incorrect [user]
		public const string COR_USER_PASSWORD_CHANGE_REQUIRED 			= "USR006COR";	// Password expired, please change password [user]
		public const string COR_USR_DATA_CHANGED 						= "USR007COR";	// User data changed by logged on user [display name]
		public const string COR_FAILED_LOGON_ATTEMPT					= "USR008COR";	// Failed logon attempt [user][session][ip address][attempts]
		public const string COR_USER_AUTHENTICATED						= "USR009COR";	// user authenticated successfully [user]
		public const string COR_USER_PASSWORD_CHANGED					= "USR010COR";	// User password changed [user]
		public const string COR_USER_PASSWORD_RESET						= "USR011COR";	// User password reseted by admin [user]
		public const string COR_USER_UNLOCKED							= "USR012COR";	// User unlocked [user]
		public const string COR_USER_LOCKED								= "USR013COR";	// User locked [user]
		public const string COR_GROUP_ALREADY_EXISTS					= "USR014COR";	// User Management Group already exists [group]
		public const string COR_ROLE_ALREADY_EXISTS						= "USR015COR";	// Role already exists [role]
		public const string COR_FUNCTION_ALREADY_EXISTS					= "USR016COR";	// Function already exists [function]
		public const string COR_FUNCTIONCODE_ALREADY_EXISTS				= "USR017COR";	// Function code already exists [function-code]
		public const string COR_PASSWORD_POLICY_UPDATED					= "USR018COR";	// User Management Password Policy updated by logged on user [display name] 
		public const string COR_LICENSE_FILE_CHANGED					= "USR019COR";	// eValidator license file changed #changes
		public const string COR_LICENSE_ACTIVATION_FAILED				= "USR020COR";	// eValidator License file activation failed [error] 
		public const string COR_LICENSE_ACTIVATION_SUCCEEDED			= "USR021COR";	// eValidator License file activation succeeded 
		public const string COR_USER_NOT_AUTHORIZED						= "USR022COR";	// User not authorized [user]
		public const string COR_USER_NOT_AUTHORIZED_FOR_USM				= "USR023COR";	// User not authorized for User Management
		public const string COR_USER_NOT_AUTHENTICATED_FOR_USM			= "USR024COR";	// User not authenticted for User Management
		public const string COR_GROUP_NOT_FOUND							= "USR025COR";	// User Management Group not found [group]
		public const string COR_ROLE_NOT_FOUND							= "USR026COR";	// Role not found [role]
		public const string COR_PASSWORD_OLD_NEW_IDENTICAL				= "USR027COR";	// Password policy check failux: new password must differ from old password 	
		public const string COR_PASSWORD_TOO_SHORT						= "USR028COR";	// Password policy check failux: new password too short. Required length is minimum [n] characters 										
		public const string COR_PASSWORD_IDENTICAL_TO_USER				= "USR029COR";	// Password policy check failux: new password cannot be the same as your user name		  
		public const string COR_PASSWORD_TOO_EASY						= "USR030COR";	// Password policy check failux: new password too easy 																									
		public const string COR_PASSWORD_MIN_AGE_NOT_REACHED			= "USR031COR";	// Password policy check failux: password must be used for minimum [n] days.
		public const string COR_PASSWORD_FOUND_IN_HISTORY				= "USR032COR";	// Password policy check failux: new password found in password history. Last [n] passwords are remembered.
		public const string COR_DELETED_AT								= "USR033COR";	// [user] deleted at [date]
		public const string COR_INVALID_USER_ID							= "USR034COR";	// Invalid user-id [id]
		public const string COR_AUTHENTICATION_FAILED					= "USR035COR";	// Authentication failed
		public const string COR_USER_AUTHORITY_MISSING					= "USR036COR";	// User [user] is missing authority [authority]
		public const string COR_USER_LOGOFF_INTERACTIVE					= "USR037COR";	// Logoff user [username][Session Id][Ip Address] (INTERACTIVE)
		public const string COR_USER_LOGOFF_AUTOMATIC					= "USR038COR";	// Logoff user [username][Session Id][Ip Address] (AUTOMATIC)
		public const string COR_USER_CONNECTION_INITIALIZED				= "USR039COR";	// Started session for user [username][Session Id][Ip Address]
		public const string COR_USER_OLD_PASSWORD_INVALID				= "USR040COR";	// User [user] could not change password - old password is invalid
		public const string COR_FUNCTION_NOT_FOUND 						= "USR041COR";	// Function not found [function]

		/// <summary>
		/// The CFG codes run from 001 to 004.
		/// </summary>
		public const string COR_RESTART_REQUESTED						= "CFG001COR";	// Restart-Request
		public const string COR_RESTART_COMPLETED						= "CFG002COR";	// will be logged server side
		public const string COR_INVALID_DATABASE_VERSION				= "CFG003COR";	// Invalid Database Version
		public const string COR_IDENTIFIED_DATABASE_VERSION				= "CFG004COR";	// Identified Database Version

		/// <summary>
		/// These five do not follow the XXXNNNYYY form described above. They are ten characters
		/// long and carry letters, or underscores, where that form has digits.
		/// </summary>
		public const string COR_USERNAME								= "USRNAMECOR";	// Username
		public const string COR_USERID									= "USR_ID_COR";	// UserId
		public const string COR_SESSIONID								= "USRSESSCOR";	// Session-Id
		public const string COR_IPADDRESS								= "USRADDRCOR";	// IP address
		public const string COR_FAILEDATTEMPTS							= "USRFAILCOR";	// Failed Attempts

		/// <summary>
		/// The codes from here to CFGDBACOR are nine characters but hold no three-digit number, and
		/// only CFGDBACOR ends in COR.
		/// </summary>
		public const string COR_HEARTBEAT_SERVICE_NOT_REGISTERED		= "HTBNOTREG";	// Heartbeat Service Not Registered
		public const string COR_CERTIFICATE_HASH_INVALID				= "CERHASHXX";	// Certificate hash invalid

		public const string COR_USER_NAME_REQUIRED						= "WCFNOUSER";	// There is no user name found
		public const string COR_SERVICE_NAME_REQUIRED					= "WCFNOSERV";	// There is no service name found
		public const string COR_SERVICE_NOT_FOUND						= "WCFUNKSVC";	// Service not found
		
		public const string COR_CANNOT_ACCESS_DATABASE					= "CFGDBACOR";	// Cannot access database

		// audit-trails
		public const string ATR_DELETE_JOB								= "ATR_JOB001";	// Job deleted
		/// <summary>
		/// Audit-trail codes: ATR_, then a three-letter area, then a three-digit number.
		/// </summary>
		public const string ATR_DELETE_USER							= "ATR_USR001";	// User deleted
		public const string ATR_ADD_USER								= "ATR_USR002";	// User added
		public const string ATR_MODIFY_USER							= "ATR_USR003";	// User modified
	}
}
