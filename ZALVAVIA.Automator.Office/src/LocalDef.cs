/*
 * Holds only compile-time string constants: a category label, the key names of parameters, error
 * message format strings, and two XML attribute values. There is no state and no required call
 * order. Because every member is const, each value is copied into any assembly that uses it when
 * that assembly is compiled, so a changed value only shows up there after it is rebuilt.
 */
namespace ZALVAVIA.Automator
{
    public static class LocalDef
    {
        public const string CATEGORY = "Office Documents";

        public const string PARAM_SAVE_ERROR_TO = "save_error_to";
        public const string PARAM_SAVE_SUCCESS_TO = "save_success_to";
        public const string PARAM_REPORT_ERROR = "report_error";
        /// <summary>
        /// Joined at compile time into "save_error_to,save_success_to,report_error". Renaming any
        /// of the three keys above changes this list as well.
        /// </summary>
        public const string DEFAULT_PARAMS = PARAM_SAVE_ERROR_TO + "," + PARAM_SAVE_SUCCESS_TO + "," + PARAM_REPORT_ERROR;

        public const string PARAM_SAVE_RESULT_TO = "save_result_to";

        public const string PARAM_FILE_PATH = "file_path";
        public const string PARAM_LIMIT_TO_STYLE = "limit_to_style";
        public const string PARAM_INCLUDE_SPL_TEXT = "include_spl_text";
        public const string PARAM_INCLUDE_ORIGINAL_XML = "include_original_xml";
        public const string PARAM_COLUMN = "column";
        public const string PARAM_ROW = "row";
        /// <summary>
        /// The key string is "create_if_not_exists", without the word "file" that appears in the
        /// constant's name.
        /// </summary>
        public const string PARAM_CREATE_FILE_IF_NOT_EXISTS = "create_if_not_exists";
        public const string PARAM_SAVE_AS = "save_as";

        public const string PARAM_WORKSHEET = "worksheet";
        public const string PARAM_ADDRESS = "address";
        public const string PARAM_CALCULATE_FORMULAS = "calculate_formulas";
        public const string PARAM_VALUE = "value";
        public const string PARAM_RICH_TEXT = "rich_text";
        public const string PARAM_SAVE_RICH_TEXT_TO = "save_rich_text_to";
        public const string PARAM_BACKGROUND_COLOR = "background_color";
        public const string PARAM_FONT_COLOR = "font_color";
        public const string PARAM_BORDER = "border";
        public const string PARAM_BORDER_STYLE = "border_style";
        public const string PARAM_BORDER_COLOR = "border_color";
        public const string PARAM_BORDER_DIAGONAL_DRAW_UP = "border_diagonal_draw_up";
        public const string PARAM_BORDER_DIAGONAL_DRAW_DOWN = "border_diagonal_draw_down";

        public const string PARAM_MODE = "mode";
        public const string PARAM_INDEX = "index";
        public const string PARAM_PRESERVE_SPACES = "preserve_spaces";

        // http://officeopenxml.com/WPconvertFormatting.php
        public const string PARAM_FONT_NAME = "font_name";
        public const string PARAM_IS_BOLD = "is_bold";
        public const string PARAM_IS_ITALIC = "is_italic";
        public const string PARAM_IS_UNDERLINED = "is_underlined";
        public const string PARAM_IS_STRIKETHROUGH = "is_strikethrough";
        public const string PARAM_FONT_SIZE = "font_size";

        public const string PARAM_VERTICAL_ALIGNMENT = "vertical_alignment";
        public const string PARAM_TEXT = "text";

        /// <summary>
        /// Each message with {0} expects one format argument, and the message is incomplete until
        /// it is filled.
        /// </summary>
        public const string ERROR_MISSING_FILE_PATH = "You have to specify a {0}";
        public const string ERROR_UNABLE_TO_LOAD_DOCUMENT = "Unable to load the document \"{0}\".";
        /// <summary>
        /// Builds on the load message, so it keeps its {0} placeholder and gives "Unable to load
        /// the document \"{0}\". The document does not exist."
        /// </summary>
        public const string ERROR_UNABLE_TO_LOAD_DOCUMENT_NOT_EXISTING = ERROR_UNABLE_TO_LOAD_DOCUMENT + " The document does not exist.";
        public const string ERROR_UNABLE_TO_CLOSE_DOCUMENT = "Unable to close the document \"{0}\"";
        /// <summary>
        /// This message and the one for a missing worksheet parameter have no placeholders, so they
        /// can be shown without formatting.
        /// </summary>
        public const string ERROR_DOCUMENT_NOT_LOADED = "The document has to be loaded before using this.";
        public const string ERROR_WORKSHEET_NOT_FOUND = "The document does not contain a worksheet with the name \"{0}\"";
        public const string ERROR_WORKSHEET_NOT_SPECIFIED = "You have to specify the parameter worksheet";
        /// <summary>
        /// Takes two arguments in a fixed order: {0} for the document and {1} for the worksheet
        /// name.
        /// </summary>
        public const string ERROR_WORKSHEET_DUPLICATE = "The document \"{0}\" already contains a worksheet named \"{1}\"";
        public const string ERROR_UNKNOWN_COLOR_NAME = "There is no color named \"{0}\"";
        public const string ERROR_UNKNOWN_BORDER_STYLE = "The border style \"{0}\" is not valid";
        public const string ERROR_UNKNOWN_VERTICAL_ALIGNMENT = "The vertical alignment \"{0}\" is unknown";
        public const string ERROR_UNKNOWN_MODE = "The mode \"{0}\" is unknown";
        public const string ERROR_UNKNONW_BORDER = "No border with the name \"{0}\" is specified";

        /// <summary>
        /// These are the two values that the XML standard allows for the xml:space attribute.
        /// </summary>
        public const string XML_ATTRIBUTE_SPACES_PRESERVE = "preserve";
        public const string XML_ATTRIBUTE_SPACES_DEFAULT = "default";
    }
}
