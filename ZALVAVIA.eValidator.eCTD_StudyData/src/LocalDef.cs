namespace ZALVAVIA.eValidator
{
	/// <summary>
	/// This class is used for local defintions, which are only 
	/// common in the whole solution. See global definitions in
	/// globals project.
	/// </summary>
	internal static class LocalDef
	{
		#region eCTD Existence Check
		public const string I18N_TXT_RPT_ECTD_XPT_FILE_NOT_READABLE = "i18n_txt_rpt_ectd_xpt_file_not_readable";
		public const string I18N_TXT_RPT_ECTD_XPT_UNKNOWN_COLUMN_NAME = "i18n_txt_rpt_ectd_xpt_unknown_column_name";
		/// <summary>
		/// Used when a value searched for in a column is not a double.
		/// </summary>
		public const string I18N_TXT_RPT_ECTD_XPT_SEARCH_COLUMN_VALUE_NO_DOUBLE = "i18n_txt_rpt_ectd_xpt_search_column_value_no_double";
		public const string I18N_TXT_RPT_ECTD_XPT_SEARCH_COLUMN_VALUE_NOT_FOUND = "i18n_txt_rpt_ectd_xpt_search_column_value_not_found";
		public const string I18N_TXT_RPT_ECTD_XPT_CAN_NOT_CONVERT = "i18n_txt_rpt_ectd_xpt_can_not_convert";
		#endregion
	}
}
