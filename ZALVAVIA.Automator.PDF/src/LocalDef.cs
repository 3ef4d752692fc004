/*
 * Gathers string constants for report text in one place. Four constants hold literal parenthesised
 * markers, "(broken)" and "(internal)", with one pair for hyperlinks and one for bookmarks. Every
 * other constant holds a lowercase key which, in most cases, matches the constant's own name in
 * lowercase. The class has no state and no methods. Because the members are const, each value is
 * compiled into the code that uses it, so changing a value means rebuilding those callers as well.
 */
namespace ZALVAVIA.Automator
{
    public class LocalDef
    {
        /// <summary>
        /// The hyperlink and bookmark markers have identical text, so a "(broken)" or "(internal)"
        /// string alone does not show which of the two constants produced it.
        /// </summary>
        public const string TXT_BROKEN_HYPERLINK_INTERNAL_ERROR = "(broken)";
        public const string TXT_INTERNAL_HYPERLINK = "(internal)";
        public const string TXT_BROKEN_BOOKMARK_INTERNAL_ERROR = "(broken)";
        public const string TXT_INTERNAL_BOOKMARK = "(internal)";
        /// <summary>
        /// The three encrypted-document keys differ only in what is unavailable: annotations,
        /// bookmarks or hyperlinks.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_DOC_IS_ENCRYPTED_NO_ANNOTS_AVAIL = "i18n_txt_rpt_pdf_doc_is_encrypted_no_annots_avail";
        public const string I18N_TXT_RPT_PDF_DOC_IS_ENCRYPTED_NO_BOOKMARKS_AVAIL = "i18n_txt_rpt_pdf_doc_is_encrypted_no_bookmarks_avail";
        public const string I18N_TXT_RPT_PDF_DOC_IS_ENCRYPTED_NO_HYPERLINKS_AVAIL = "i18n_txt_rpt_pdf_doc_is_encrypted_no_hyperlinks_avail";
        public const string I18N_TXT_RPT_PDF_TOTAL = "i18n_txt_rpt_pdf_total";
        /// <summary>
        /// These keys form a pair for when hyperlinks or bookmarks could not be obtained.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_COULD_NOT_GET_HYPERLINKS = "i18n_txt_rpt_pdf_could_not_get_hyperlinks";
        public const string I18N_TXT_RPT_PDF_COULD_NOT_GET_BOOKMARKS = "i18n_txt_rpt_pdf_could_not_get_bookmarks";
        /// <summary>
        /// Keys for unexpected and missing entries are grouped by the NEES and VNEES names, with
        /// separate link and bookmark variants for the unexpected cases.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_UNEXPECTED_LINK_IN_NEES_MAIN_TOC = "i18n_txt_rpt_pdf_unexpected_link_in_nees_main_toc";
        public const string I18N_TXT_RPT_PDF_UNEXPECTED_BOOKMARK_IN_NEES_MAIN_TOC = "i18n_txt_rpt_pdf_unexpected_link_in_nees_main_toc";
        public const string I18N_TXT_RPT_PDF_UNEXPECTED_LINK_IN_VNEES_MAIN_TOC = "i18n_txt_rpt_pdf_unexpected_link_in_vnees_main_toc";
        public const string I18N_TXT_RPT_PDF_UNEXPECTED_BOOKMARK_IN_VNEES_MAIN_TOC = "i18n_txt_rpt_pdf_unexpected_bookmark_in_vnees_main_toc";
        public const string I18N_TXT_RPT_PDF_MISSING_LINK_IN_NEES_MAIN_TOC = "i18n_txt_rpt_pdf_missing_link_in_nees_main_toc";
        public const string I18N_TXT_RPT_PDF_MISSING_LINK_IN_VNEES_MAIN_TOC = "i18n_txt_rpt_pdf_missing_link_in_vnees_main_toc";
        /// <summary>
        /// These two general keys cover a missing link to a target and an incorrect link to a
        /// target.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_MISSING_LINK_TO = "i18n_txt_rpt_pdf_missing_link_to";
        public const string I18N_TXT_RPT_PDF_INCORRECT_LINK_TO = "i18n_txt_rpt_pdf_incorrect_link_to";
        /// <summary>
        /// The not-working keys are split into hyperlink and bookmark variants, like the
        /// format-problem pair further down.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_HYPERLINK_IS_NOT_WORKING = "i18n_txt_rpt_pdf_hyperlink_is_not_working";
        public const string I18N_TXT_RPT_PDF_BOOKMARK_IS_NOT_WORKING = "i18n_txt_rpt_pdf_bookmark_is_not_working";
        public const string I18N_TXT_RPT_PDF_INVALID_LAYOUT_OR_MAGNIFICATION = "i18n_txt_rpt_pdf_invalid_layout_or_magnification";

        /// <summary>
        /// The two bookmarks-panel keys cover opposite cases: the panel is not visible, or it is
        /// visible when it should not be.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_BOOKMARKS_PANEL_NOT_VISIBLE = "i18n_txt_rpt_pdf_bookmarks_panel_not_visible";
        public const string I18N_TXT_RPT_PDF_BOOKMARKS_PANEL_VISIBLE_BUT_SHOULD_NOT = "i18n_txt_rpt_pdf_bookmarks_panel_visible_but_should_not";
        /// <summary>
        /// Permission keys: one for a required password, then one per denied right (commenting,
        /// copying content, assembling, printing, modifying content, fill and sign, accessibility),
        /// then keys for encryption and an owner password. The denied rights line up by name with
        /// the CheckMode flags in WorkflowExtension_PDF.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_DOCUMENT_REQUIRES_PASSWORD = "i18n_txt_rpt_pdf_document_requires_password";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_COMMENTING = "i18n_txt_rpt_pdf_document_denies_commenting";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_COPYCONTENT = "i18n_txt_rpt_pdf_document_denies_copycontent";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_ASSEMBLE_DOCUMENT = "i18n_txt_rpt_pdf_document_denies_assemble_document";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_PRINTING = "i18n_txt_rpt_pdf_document_denies_printing";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_MODIFYCONTENT = "i18n_txt_rpt_pdf_document_denies_modifycontent";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_FILLANDSIGN = "i18n_txt_rpt_pdf_document_denies_fillandsign";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_DENIES_ACCESSIBILITY = "i18n_txt_rpt_pdf_document_denies_accessibility";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_IS_ENCRYPTED = "i18n_txt_rpt_pdf_document_is_encrypted";
        public const string I18N_TXT_RPT_PDF_DOCUMENT_HAS_OWNERPW = "i18n_txt_rpt_pdf_document_has_ownerpw";
        
        
        
        /// <summary>
        /// Keys for whole-document findings: protection, portfolio, invalid attachments, missing
        /// text annotation, a corrupted or invalid file, and PDF/A.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_PROTECTION_FOUND = "i18n_txt_rpt_pdf_protection_found";
        public const string I18N_TXT_RPT_PDF_PORTFOLIO_FOUND = "i18n_txt_rpt_pdf_portfolio_found";
        public const string I18N_TXT_RPT_PDF_INVALID_ATTACHMENTS_FOUND = "i18n_txt_rpt_pdf_invalid_attachments_found";
        public const string I18N_TXT_RPT_PDF_NO_TEXT_ANNOTATION = "i18n_txt_rpt_pdf_no_text_annotation";
        public const string I18N_TXT_RPT_PDF_CORRUPTED_OR_INVALID = "i18n_txt_rpt_pdf_corrupted_or_invalid";
        public const string I18N_TXT_RPT_PDF_IS_PDFA = "i18n_txt_rpt_pdf_is_pdfa";
        /// <summary>
        /// Ignore-list keys: the list itself, a note that it applies to all, a list for corrupted
        /// files, and entries for ignored files, including filtered and corrupted ones.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_IGNORE_LIST_APPLIES_TO_ALL = "i18n_txt_rpt_pdf_ignore_list_applies_to_all";
        public const string I18N_TXT_RPT_PDF_IGNORE_LIST = "i18n_txt_rpt_pdf_ignore_list";
        public const string I18N_TXT_RPT_PDF_IGNORE_CORRUPTED_LIST = "i18n_txt_rpt_pdf_ignore_corrupted_list";
        public const string I18N_TXT_RPT_PDF_IGNORED_FILES = "i18n_txt_rpt_pdf_ignored_files";
        public const string I18N_TXT_RPT_PDF_IGNORED_FILES_FILTER = "i18n_txt_rpt_pdf_ignored_files_filter";


        public const string I18N_TXT_RPT_PDF_IGNORED_FILES_CORRUPTED = "i18n_txt_rpt_pdf_ignored_files_corrupted";


        public const string I18N_TXT_RPT_PDF_HYPERLINK_FORMAT_PROBLEM = "i18n_txt_rpt_pdf_hyperlink_format_problem";
        public const string I18N_TXT_RPT_PDF_BOOKMARK_FORMAT_PROBLEM = "i18n_txt_rpt_pdf_bookmark_format_problem";
        public const string I18N_TXT_RPT_PDF_WITHOUT_TEXT = "i18n_txt_rpt_pdf_without_text";

        public const string I18N_TXT_RPT_PDF_NEES_MISSING_LINK = "i18n_txt_rpt_pdf_nees_missing_link";


        /// <summary>
        /// Threshold and total keys come in pairs, one pair for links and one for bookmarks.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_LINK_THRESHOLD = "i18n_txt_rpt_pdf_link_threshold";
        public const string I18N_TXT_RPT_PDF_LINKS_TOTAL = "i18n_txt_rpt_pdf_links_total";
        public const string I18N_TXT_RPT_PDF_BOOKMARK_THRESHOLD = "i18n_txt_rpt_pdf_bookmark_threshold";
        public const string I18N_TXT_RPT_PDF_BOOKMARKS_TOTAL = "i18n_txt_rpt_pdf_bookmarks_total";
        public const string I18N_TXT_RPT_ISSUES_FOUND = "i18n_txt_rpt_issues_found";
        public const string I18N_TXT_RPT_BASELINE_NOTE = "i18n_txt_rpt_baseline_note";
        /// <summary>
        /// The form keys run from one field that could not be read, through an unreadable form and
        /// a form with no fields, to a file that is not a form and a field that was not found.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_ERROR_READING_FORM_FIELD = "i18n_txt_rpt_pdf_error_reading_form_field";
        public const string I18N_TXT_RPT_PDF_FORM_NOT_READABLE = "i18n_txt_rpt_pdf_form_not_readable";
        public const string I18N_TXT_RPT_PDF_FORM_HAS_NO_FIELDS = "i18n_txt_rpt_pdf_form_has_no_fields";
        public const string I18N_TXT_RPT_PDF_NOT_A_FORM = "i18n_txt_rpt_pdf_not_a_form";
        public const string I18N_TXT_RPT_PDF_FORM_FIELD_NOT_FOUND = "i18n_txt_rpt_pdf_form_field_not_found";
        public const string I18N_TXT_RPT_PDF_MAX_SMALLLER_THAN_MIN = "i18n_txt_rpt_pdf_max_smalller_than_min";
        public const string I18N_TXT_RPT_PDF_IGNORED_OR_NO_PDF = "i18n_txt_rpt_pdf_ignored_or_no_pdf";

        /// <summary>
        /// Keys for extraction and output results: no text extracted, a file that cannot be written
        /// to, and fewer characters found.
        /// </summary>
        public const string I18N_TXT_RPT_PDF_NO_TEXT_EXTRACTED = "i18n_txt_rpt_pdf_no_text_extracted";

        public const string I18N_TXT_RPT_PDF_CAN_NOT_WRITE_TO_FILE = "i18n_txt_rpt_pdf_can_not_write_to_file"; 

        public const string I18N_TXT_RPT_PDF_LESS_CHARS_FOUND = "i18n_txt_rpt_pdf_less_chars_found"; 




    }
}
