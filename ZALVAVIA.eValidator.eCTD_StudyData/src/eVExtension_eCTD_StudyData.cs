/*
 * Exposes two workflow actions through MEF exports that work on XPT study data files. Both rely on
 * Initialize having set Extension, and both read their settings from the activity's action
 * parameters. XptGetValue streams the file through XptReader with an XptGetValueJob as handler.
 * The job checks the search and value columns once the NAMESTRs are known and collects the value
 * column of every matching row; the values are joined and stored in a variable. XptConvert writes
 * the file as XML or CSV. Failures go to Extension.HandleError with a localized message and end
 * the action early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using ZALVAVIA.eValidator.Xpt;

namespace ZALVAVIA.eValidator
{
    public class eVExtension_eCTD_StudyData
    {
        #region Global Import/Export

        /// <summary>
        /// Filled by the MEF container; _profileData and _runtimeData are what Initialize passes to
        /// Extension.
        /// </summary>
        [Import] private CompositionContainer _myCC;
        [Import] private IProfileData _profileData;
        [Import] private IWorkflowRuntimeData _runtimeData;
        [Import] private ILicenseData _licenseData;
        #endregion

        // ++++++++++++++++++++++++++
        // ++    LOCAL VARS        ++
        // ++++++++++++++++++++++++++

        #region Local Vars

        private Extension Extension;

        #endregion

        // ++++++++++++++++++++++++++++
        // ++    Local Constants     ++
        // ++++++++++++++++++++++++++++

        #region Local Constants

        private const string CATEGORY = "eCTD";
        private const string SUBJECT = "Study Data";
        
        public const string P_XPT_FILE = "xpt_file";
        public const string P_SEARCH_COLUMN_NAME = "search_column_name";
        public const string P_SEARCH_COLUMN_VALUE = "search_column_value";
        public const string P_VALUE_COLUMN = "value_column";
        public const string P_REPORT_ERROR = "report_error";
        public const string P_SAVE_SUCCESS_TO = "save_success_to";
        public const string P_SAVE_ERROR_TO = "save_error_to";
        public const string P_SAVE_VALUE_TO = "save_value_to";
        public const string P_CONCAT_CHAR = "concat_char";

        public const string P_OUTPUT_FORMAT = "output_format";
        public const string P_OUTPUT_FILE = "output_file";
        public const string P_CSV_SEPARATOR = "csv_separator";
        public const string P_ONLY_META_DATA = "only_meta_data";

        #endregion

        #region Initialize

        /// <summary>
        /// Must run before either action: until then Extension is null, and both actions use it on
        /// their first line.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "", Parameters = "", LicKey = CATEGORY)]
        public void Initialize(string context = null)
        {
            // Setting globals
            Extension = new Extension(_profileData, _runtimeData);
        }
        #endregion


        #region XptGetValue

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{2422623B-6CE4-4745-983C-0747659C3D79}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Get Value from XPT file",
            Parameters = P_XPT_FILE+","+P_SEARCH_COLUMN_NAME+","+P_SEARCH_COLUMN_VALUE+","+P_VALUE_COLUMN+","+P_REPORT_ERROR+","+P_SAVE_ERROR_TO+","+P_SAVE_SUCCESS_TO+","+P_SAVE_VALUE_TO+","+P_CONCAT_CHAR,
            LicKey = CATEGORY)]
        public void XptGetValue(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // The index selects which implementation's ActionParameters are read, and it is passed
            // on with every error report.
            var index = Extension.GetActionParamsIndex(activity, modParams);
            var actionParameters = activity.Implementations[index].ActionParameters;

            var xptFile = Extension.GetParamResolved(P_XPT_FILE, actionParameters, modParams);
            var searchColumnName = Extension.GetParamResolved(P_SEARCH_COLUMN_NAME, actionParameters, modParams);
            var searchColumnValue = Extension.GetParamResolved(P_SEARCH_COLUMN_VALUE, actionParameters, modParams);
            var valueColumn = Extension.GetParamResolved(P_VALUE_COLUMN, actionParameters, modParams);

            // report_error is read with GetParam rather than GetParamResolved, and it defaults to
            // false.
            var reportError = Misc.BoolFromString(Extension.GetParam(P_REPORT_ERROR, actionParameters, modParams, "false"));

            var saveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, actionParameters, modParams);
            var saveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, actionParameters, modParams);
            var saveValueTo = Extension.GetParamResolved(P_SAVE_VALUE_TO, actionParameters, modParams);

            // Matches are joined with this separator, | unless set; e.g. values A and B give A|B.
            var concatChar = Extension.GetParamResolved(P_CONCAT_CHAR, actionParameters, modParams, false, "|");

            // The job carries the error-reporting settings so it can report column and value
            // problems itself while the reader is running.
            var xptGetValueJob = new XptGetValueJob(
                searchColumnName,
                searchColumnValue,
                valueColumn,
                activity,
                index,
                saveSuccessTo,
                saveErrorTo,
                reportError,
                Extension);

            string result;
            try
            {
                using (var stream = File.OpenRead(xptFile))
                {
                    // No metadata handler is passed, because the column checks need the NAMESTRs;
                    // observations go to the job rather than into the document.
                    var xptReader = new XptReader(
                        null,
                        xptGetValueJob.NameStrRead,
                        xptGetValueJob.CheckObservation
                        );
                    xptReader.ReadDocument(stream);
                }
            }
            catch (Exception exception)
            {
                // Any exception from opening or parsing the file, including a short or malformed
                // header, is reported as an invalid XPT file.
                Extension.HandleError(
                    activity,
                    index,
                    saveSuccessTo,
                    saveErrorTo,
                    reportError,
                    string.Format(
                        I18N.L10NEx(
                            "i18n_txt_rpt_ectd_xpt_file_not_readable",
                            "The file \"{0}\" is not a valid XPT file"),
                        xptFile),
                    exception
                );
                return;
            }

            // error occured
            if (xptGetValueJob.ErrorOccured)
            {
                // The job has already reported its problem through HandleError, so nothing more is
                // reported here.
                return;
            }

            // check if value was found
            if (!xptGetValueJob.FoundValues.Any())
            {
                // Reached when the file was read fully but no row matched the search value.
                Extension.HandleError(
                    activity,
                    index,
                    saveSuccessTo,
                    saveErrorTo,
                    reportError,
                    string.Format(
                        I18N.L10NEx(
                            "i18n_txt_rpt_ectd_xpt_search_column_value_not_found",
                            "Found no observation with the value \"{0}\" in column \"{1}\""),
                        searchColumnValue,
                        searchColumnName),
                    null
                );
                return;
            }
            // Values keep file order, duplicates included.
            result = string.Join(concatChar, xptGetValueJob.FoundValues);
            // The success and value variables are set only when their names are non-blank.
            if (!string.IsNullOrWhiteSpace(saveSuccessTo))
            {
                Extension.SetVariable(saveSuccessTo, true);
            }
            if (!string.IsNullOrWhiteSpace(saveValueTo))
            {
                Extension.SetVariable(saveValueTo, result);
            }
        }
        #endregion

        #region XptConvert
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{5D62F405-5011-4C85-A522-9FE15BCBC82E}",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "Convert XPT file",
            Parameters = P_XPT_FILE + "," + P_OUTPUT_FORMAT + "," + P_OUTPUT_FILE + "," + P_REPORT_ERROR + "," + P_SAVE_SUCCESS_TO + "," + P_SAVE_ERROR_TO + "," + P_CSV_SEPARATOR + "," + P_ONLY_META_DATA,
            LicKey = CATEGORY)]
        public void XptConvert(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            var index = Extension.GetActionParamsIndex(activity, modParams);
            var actionParameters = activity.Implementations[index].ActionParameters;

            var xptFile = Extension.GetParamResolved(P_XPT_FILE, actionParameters, modParams);
            // Defaults to "xml"; any format other than xml or csv leaves an empty output file and
            // is reported as a conversion error.
            var outputFormat = Extension.GetParamResolved(P_OUTPUT_FORMAT, actionParameters, modParams, false, "xml");
            // An empty output path makes File.Open throw, which ends in the conversion error
            // below.
            var outputFile = Extension.GetParamResolved(P_OUTPUT_FILE, actionParameters, modParams, false, string.Empty);
            var csvSeparator = Extension.GetParamResolved(P_CSV_SEPARATOR, actionParameters, modParams, false, ",");
            var onlyMetaData = Misc.BoolFromString(Extension.GetParamResolved(P_ONLY_META_DATA, actionParameters, modParams, false, "false"));
            var reportError = Misc.BoolFromString(Extension.GetParam(P_REPORT_ERROR, actionParameters, modParams, "false"));
            var saveSuccessTo = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, actionParameters, modParams);
            var saveErrorTo = Extension.GetParamResolved(P_SAVE_ERROR_TO, actionParameters, modParams);
            try
            {
                using (var stream = File.OpenRead(xptFile))
                {
                    // FileMode.Create overwrites any existing file at outputFile.
                    using (var outputStream = File.Open(outputFile, FileMode.Create))
                    {
                        // Format names compare case-insensitively, so XML or Csv also select a
                        // writer.
                        if ("xml".Equals(outputFormat, StringComparison.InvariantCultureIgnoreCase))
                        {
                            XptXmlWriter.ConvertToXml(stream, outputStream, onlyMetaData);
                        }
                        else if ("csv".Equals(outputFormat, StringComparison.InvariantCultureIgnoreCase))
                        {
                            XptCsvWriter.ConvertToCsv(stream, outputStream, csvSeparator, onlyMetaData);
                        }
                        else throw new NotSupportedException("Unknown output format: " + outputFormat);
                    }
                    
                }
            }
            catch (Exception exception)
            {
                // Read, parse and write failures are all reported the same way, including the
                // exception for an unsupported format.
                Extension.HandleError(
                    activity,
                    index,
                    saveSuccessTo,
                    saveErrorTo,
                    reportError,
                    string.Format(
                        I18N.L10NEx(
                            "i18n_txt_rpt_ectd_xpt_can_not_convert",
                            "Can not convert the file \"{0}\""),
                        xptFile),
                    exception
                );
                return;
            }
            // Success is recorded only when no exception was thrown.
            if (!string.IsNullOrWhiteSpace(saveSuccessTo))
            {
                Extension.SetVariable(saveSuccessTo, true);
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds the state for one XptGetValue run: the column lookups made in NameStrRead are used by
    /// CheckObservation for every row, so NameStrRead must succeed first.
    /// </summary>
    internal class XptGetValueJob
    {
        private readonly string _searchColumnName;
        private readonly string _searchColumnValue;
        private readonly string _valueColumn;
        private readonly IWorkflowActivity _activity;
        private readonly int _implementationIndex;
        private readonly string _saveSuccessTo;
        private readonly string _saveErrorTo;
        private readonly bool _reportError;
        private readonly Extension _extension;

        /// <summary>
        /// Set by NameStrRead; _doubleSearchValue is set only when the search column is numeric.
        /// </summary>
        private XptNameStr _searchColumnNameStr;
        private double? _doubleSearchValue;
        private XptNameStr _valueColumnNameStr;

        /// <summary>
        /// Text of the value column for each matching row, in reading order.
        /// </summary>
        public List<string> FoundValues { get; private set; }
        /// <summary>
        /// True once a problem has been reported, which tells the caller not to report it again.
        /// </summary>
        public bool ErrorOccured { get; private set; }

        public XptGetValueJob(string searchColumnName, string searchColumnValue, string valueColumn, IWorkflowActivity activity, int implementationIndex, string saveSuccessTo, string saveErrorTo, bool reportError, Extension extension)
        {
            _searchColumnName = searchColumnName;
            _searchColumnValue = searchColumnValue;
            _valueColumn = valueColumn;
            _activity = activity;
            _implementationIndex = implementationIndex;
            _saveSuccessTo = saveSuccessTo;
            _saveErrorTo = saveErrorTo;
            _reportError = reportError;
            _extension = extension;
            FoundValues = new List<string>();
            ErrorOccured = false;
        }
        
        /// <summary>
        /// Returning false makes the reader stop before any observation, so CheckObservation never
        /// runs with unset columns.
        /// </summary>
        public bool NameStrRead(XptDocument document)
        {
            // find searchColumnName defict
            _searchColumnNameStr = document.NameStrs.Find(str => _searchColumnName.Trim().Equals(str.Name.Trim()));
            // Column names are matched after trimming, exactly and case-sensitively; the first
            // match wins.
            if (_searchColumnNameStr == null)
            {
                _extension.HandleError(
                    _activity,
                    _implementationIndex,
                    _saveSuccessTo,
                    _saveErrorTo,
                    _reportError,
                    string.Format(
                        I18N.L10NEx(
                            "i18n_txt_rpt_ectd_xpt_unknown_column_name",
                            "The column name \"{0}\" is not available"),
                        _searchColumnName),
                    null
                );
                ErrorOccured = true;
                return false;
            }

            if (_searchColumnNameStr.Type == XptNameStrType.Numeric)
            {
                try
                {
                    // Parsed with the current thread's culture, so whether 1.5 or 1,5 is accepted
                    // depends on it; any parse failure is reported and stops the read.
                    _doubleSearchValue = double.Parse(_searchColumnValue);
                }
                catch (Exception exception)
                {
                    _extension.HandleError(
                        _activity,
                        _implementationIndex,
                        _saveSuccessTo,
                        _saveErrorTo,
                        _reportError,
                        string.Format(
                            I18N.L10NEx(
                                "i18n_txt_rpt_ectd_xpt_search_column_value_no_double",
                                "The value of column \"{0}\" has to be a double number but the expected value \"{1}\" can not be converted to double."),
                            _searchColumnName,
                            _searchColumnValue),
                        exception
                    );
                    ErrorOccured = true;
                    return false;
                }
            }

            // find valueColumn defict
            _valueColumnNameStr = document.NameStrs.Find(str => _valueColumn.Trim().Equals(str.Name.Trim()));
            if (_valueColumnNameStr == null)
            {
                _extension.HandleError(
                    _activity,
                    _implementationIndex,
                    _saveSuccessTo,
                    _saveErrorTo,
                    _reportError,
                    string.Format(
                        I18N.L10NEx(
                            "i18n_txt_rpt_ectd_xpt_unknown_column_name",
                            "The column name \"{0}\" is not available"),
                        _valueColumn),
                    null
                );
                ErrorOccured = true;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Called by XptReader for each row that is not all blanks, only after NameStrRead returned
        /// true.
        /// </summary>
        public bool CheckObservation(XptDocument document, XptObservation observation)
        {
            // Char columns compare trimmed strings ordinally and case-sensitively.
            if (_searchColumnNameStr.Type == XptNameStrType.Char)
            {
                if(observation.Values[_searchColumnNameStr].ToString().Trim().Equals( _searchColumnValue.Trim())) {
                    // The value column's text is stored, with numbers formatted in the current
                    // culture.
                    FoundValues.Add(observation.Values[_valueColumnNameStr].ToString());
                }
            }
            else
            {
                // Numeric columns match within 0.0001: searching 1.5 accepts 1.50005 but not
                // 1.5002. SAS missing values decode to NaN, and NaN never passes this comparison.
                if (Math.Abs((double)observation.Values[_searchColumnNameStr] - _doubleSearchValue.Value) < 0.0001)
                {
                    FoundValues.Add(observation.Values[_valueColumnNameStr].ToString());
                }
            }
            // Always true, so every row of the file is checked.
            return true;
        }
    }
}
