/*
 * Holds string constants whose values each equal the lowercase form of the constant's own name, so
 * callers can use a compile-time name instead of repeating the literal. The class has no state and
 * no methods. Because the members are const, each value is copied into calling assemblies at
 * compile time, so changing a value needs those callers to be rebuilt.
 */
using System.Net.Mail;
 
namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Static, so it cannot be instantiated, and every member is reached as LocalDef.NAME.
    /// </summary>
    public static class LocalDef
    {
        /// <summary>
        /// When adding a key, keep the pattern that the value is the name in lowercase, as in
        /// I18N_TXT_RPT_GENERAL_ERROR mapping to i18n_txt_rpt_general_error.
        /// </summary>
        public const string I18N_TXT_RPT_GENERAL_MAX_FILE_SIZE_EXCEEDED = "i18n_txt_rpt_general_max_file_size_exceeded";
        public const string I18N_TXT_RPT_GENERAL_EMPTY_FOLDER = "i18n_txt_rpt_general_empty_folder";
        public const string I18N_TXT_RPT_GENERAL_ERROR = "i18n_txt_rpt_general_error";
        public const string I18N_TXT_RPT_GENERAL_INVALID_SYNTAX = "i18n_txt_rpt_general_invalid_syntax";
        public const string I18N_TXT_RPT_GENERAL_INVALID_FILES_FOUND = "i18n_txt_rpt_general_invalid_files_found";
        public const string I18N_TXT_RPT_GENERAL_INVALID_NUMBER_OF_FILES_FOUND = "i18n_txt_rpt_general_invalid_number_of_files_found";
        public const string I18N_TXT_RPT_GENERAL_EXPECTED = "i18n_txt_rpt_general_expected";
        public const string I18N_TXT_RPT_GENERAL_EXPECTED_CHECKSUM = "i18n_txt_rpt_general_expected_checksum";
        public const string I18N_TXT_RPT_GENERAL_PROVIDED_CHECKSUM = "i18n_txt_rpt_general_provided_checksum";
        public const string I18N_TXT_RPT_GENERAL_FOUND = "i18n_txt_rpt_general_found";
        public const string I18N_TXT_RPT_GENERAL_ACTUAL = "i18n_txt_rpt_general_actual";
        public const string I18N_TXT_RPT_GENERAL_FOLDER_NOT_FOUND = "i18n_txt_rpt_general_folder_not_found";
        public const string I18N_TXT_RPT_GENERAL_INVALID_FOLDERS = "i18n_txt_rpt_general_invalid_folders";
        public const string I18N_TXT_RPT_GENERAL_INVALID_NUMBER_OF_FOLDERS_FOUND = "i18n_txt_rpt_general_invalid_number_of_folders_found";
        public const string I18N_TXT_RPT_GENERAL_MISSING_FILES = "i18n_txt_rpt_general_missing_files";
        public const string I18N_TXT_RPT_GENERAL_ACCESS_DENIED = "i18n_txt_rpt_general_access_denied";
        public const string I18N_TXT_RPT_GENERAL_INVALID_FILE_ATTRIBUTE = "i18n_txt_rpt_general_invalid_file_attribute";
        public const string I18N_TXT_RPT_GENERAL_INVALID_FILE_CONTENT = "i18n_txt_rpt_general_invalid_file_content";
        /// <summary>
        /// The two mismatch keys differ only by their trailing 1 and 2, so they are two distinct
        /// keys.
        /// </summary>
        public const string I18N_TXT_RPT_GENERAL_VARIABLE_MISMATCH1 = "i18n_txt_rpt_general_variable_mismatch1";
        public const string I18N_TXT_RPT_GENERAL_VARIABLE_MISMATCH2 = "i18n_txt_rpt_general_variable_mismatch2";
        public const string I18N_TXT_RPT_GENERAL_VARIABLE_MATCH = "i18n_txt_rpt_general_variable_match";
        public const string I18N_TXT_RPT_GENERAL_INFO_OUTPUT = "i18n_txt_rpt_general_info_output";
        public const string I18N_TXT_RPT_GENERAL_FILE_DOES_NOT_EXIST = "i18n_txt_rpt_general_file_does_not_exist";
        /// <summary>
        /// This key lacks the txt and general segments, and the next one lacks general. Both values
        /// still follow the lowercase-of-name rule, so lookups must use these exact strings.
        /// </summary>
        public const string I18N_RPT_CANNOT_FIND_FILE_OR_FOLDER = "i18n_rpt_cannot_find_file_or_folder";
        public const string I18N_TXT_RPT_OR = "i18n_txt_rpt_or";
    }
}
