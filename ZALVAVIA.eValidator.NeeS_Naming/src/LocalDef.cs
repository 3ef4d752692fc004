/*
 * Holds shared string constants: two element names and localisation report keys, three of which
 * equal the literal keys the naming checks pass to I18N.L10N.
 */
namespace ZALVAVIA.eValidator
{
    public static class LocalDef
    {
        public const string I18N_TXT_RPT_LEAF_ELEM_ERROR = "DOB_ECTDVAL_2070";

        public const string TXT_ECTD_ELEM_NODE_EXTENSION = "node-extension";
        public const string TXT_ECTD_ELEM_STUDY = "study";

        public const string I18N_TXT_RPT_NAMING_COULD_NOT_LOAD_NAMING_FILE = "i18n_txt_rpt_naming_could_not_load_naming_file";
        public const string I18N_TXT_RPT_NAMING_INCORRECT_EXTENSION = "i18n_txt_rpt_naming_incorrect_extension";
        public const string I18N_TXT_RPT_ISSUES_FOUND = "i18n_txt_rpt_issues_found";
    }
}
