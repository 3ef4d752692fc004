/*
 * Holds string constants for the naming checks: keys passed to I18N.L10N for report text, and eCTD
 * element names that those checks strip from or test against node paths.
 */
namespace ZALVAVIA.eValidator
{
	public static class LocalDef
	{
		#region Global Constants

		public const string I18N_TXT_RPT_LEAF_ELEM_ERROR = "i18n_txt_rpt_leaf_elem_error";
		public const string I18N_TXT_RPT_LEAF_ELEM_ERROR2 = "i18n_txt_rpt_leaf_elem_error2";
		public const string TXT_ECTD_ELEM_NODE_EXTENSION = "node-extension";
		public const string TXT_ECTD_ELEM_STUDY = "study";

		public const string I18N_TXT_RPT_NAMING_COULD_NOT_LOAD_NAMING_FILE =
			"i18n_txt_rpt_naming_could_not_load_naming_file";

		#endregion
	}
}
