namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Each value is the key passed to the message lookup, so editing a value breaks the match with
    /// the localized text even when the constant name stays the same.
    /// </summary>
    public static class LocalDef
    {
        /// <summary>
        /// XML-Datei: Unerlaubter Wert ’{0}’.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_INVALID_VALUE = "I18N_TXT_RPT_XMLANALYSIS_INVALID_VALUE";

        /// <summary>
        /// These keys are lower case while the invalid-value key is upper case, so copy each value
        /// exactly as written.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_FOUND_MATCHES = "i18n_txt_rpt_xmlanalysis_found_matches";

        public const string I18N_TXT_RPT_XMLANALYSIS_SEE_FILES = "i18n_txt_rpt_xmlanalysis_see_files";

        public const string I18N_TXT_RPT_XMLANALYSIS_DUPLICATES_FOUND = "i18n_txt_rpt_xmlanalysis_duplicates_found";

        /// <summary>
        /// XML-Datei: Die Datei {0} kann nicht geöffnet oder validiert werden. Das XML Dokument verstößt gegen das Schema {1}.
        /// </summary>
        public const string I18N_TXT_RPT_XMLANALYSIS_VALIDATION_ERROR = "i18n_txt_rpt_xmlanalysis_validation_error";

        public const string I18N_TXT_RPT_XMLANALYSIS_FRAGMENT_VALIDATION_ERROR = "i18n_txt_rpt_xmlanalysis_fragment_validation_error";
    }
}
