/*
 * Provides workflow actions that open, edit, save and close spreadsheet packages through EPPlus,
 * and exports each action to the workflow host through MEF. OpenDocument loads or creates a
 * package and caches it in _openDocuments under its file_path string. Each later action finds its
 * package by that same string through GetPackageFromCache, so OpenDocument must run first, and
 * CloseDocument drops the entry. The cell actions resolve their target with GetAddressedCells,
 * which reads file_path, worksheet and either address or row and column. Edits stay in memory
 * until SaveDocument writes the package, and Initialize must run before any action because each
 * one relies on the Extension helper it creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using ZALVAVIA.Automator.Globals;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Holds MEF-imported services and a per-instance cache of open packages, so every action on
    /// one document has to reach the same instance for its cache lookups to succeed.
    /// </summary>
    public class WorkflowExtension_Excel
    {
    #region Attributes

        /// <summary>
        /// MEF sets imported fields after the object is constructed, so code that uses them, such
        /// as Initialize, can only work once composition has finished.
        /// </summary>
        [Import]
        private CompositionContainer _myCC;
        [Import]
        private IProfileData _profileData;
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Helper for parameter resolution, variable storage and error reporting, used by every
        /// action. It stays null until Initialize runs, so an action called earlier fails at its
        /// first parameter lookup.
        /// </summary>
        private ZALVAVIA.Automator.Globals.Extension _extension;

        /// <summary>
        /// Open packages keyed by the exact file_path string given to OpenDocument, or by the
        /// save_as path after a save-as. The default comparer is ordinal, so two spellings of one
        /// file, differing only in letter case, are two separate entries.
        /// </summary>
        private readonly Dictionary<string, ExcelPackage> _openDocuments = new Dictionary<string, ExcelPackage>();

        public static CompositionContainer _debugCC = null;

    #endregion

    #region Constants

        /// <summary>
        /// Subject shown in the export metadata of every spreadsheet action.
        /// </summary>
        private const string SUBJECT = "Spreadsheet documents";

        /// <summary>
        /// Values of the mode parameter of AddSetCellSegment. They are matched without regard to
        /// case, and append is passed as the fallback value.
        /// </summary>
        private const string MODE_INSERT = "insert";
        private const string MODE_APPEND = "append";
        private const string MODE_REPLACE = "replace";

        /// <summary>
        /// Values of the border parameter of SetCellStyle. The parameter is lower-cased before
        /// matching, so "Top" also selects the top edge.
        /// </summary>
        private const string BORDER_TOP      = "top";
        private const string BORDER_RIGHT    = "right";
        private const string BORDER_BOTTOM   = "bottom";
        private const string BORDER_LEFT     = "left";
        private const string BORDER_DIAGONAL = "diagonal";

    #endregion

    #region Extension Methods

        /// <summary>
        /// Creates the Extension helper from the imported profile and runtime data. It has to run
        /// before any other action, because every action resolves its parameters through that
        /// helper. The context argument is not used.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id   = "",
            Category = "Office Documents",
            Subject = "",
            Check = "",
            Parameters = "",
            LicKey = "General")]
        public void Initialize(string context = null)
        {
            _extension = new Extension(_profileData, _runtimeData);
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id   = "{800F787D-04CC-4DA3-8A92-325229140BCE}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Open Document",
            Parameters = "save_error_to,save_success_to,report_error,file_path,calculate_formulas,create_if_not_exists,worksheet",
            LicKey = "General")]
        public void OpenDocument(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // The index selects which of the activity's implementations supplies the action
            // parameters read below, and modParams is passed along with them to every lookup.
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            // Boolean parameters arrive as strings and are converted with BoolFromString.
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();
            string filePath      = _extension.GetParamResolved("file_path",       actionParams, modParams, false, string.Empty);
            bool   calcFormulas  = _extension.GetParamResolved("calculate_formulas", actionParams, modParams, false, "false").BoolFromString();
            bool   createIfNotExists = _extension.GetParamResolved("create_if_not_exists", actionParams, modParams, false, "false").BoolFromString();
            string worksheetName = _extension.GetParamResolved("worksheet",   actionParams, modParams, false, string.Empty);

            // The success variable is set to true before any work starts. Each failure path passes
            // its name to HandleError together with the error variable and the report flag.
            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                _extension.SetVariable(saveSuccessTo, true);
            }

            try
            {
                // Constructing a FileInfo does not touch the file; Exists is read here to choose
                // between loading an existing file and creating a new package.
                FileInfo packageFileInfo = new FileInfo(filePath);
                // Without create_if_not_exists, a missing file is reported and nothing is cached.
                // With it, the package below starts empty in memory, and the file appears on disk
                // only when SaveDocument saves it.
                if (!createIfNotExists && !packageFileInfo.Exists)
                {
                    _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                        string.Format("Unable to load the document \"{0}\". The document does not exist.", filePath));
                    return;
                }

                // An existing file is read into memory here. A locked or unreadable file throws,
                // and the catch below reports it with the path in the message.
                ExcelPackage package = new ExcelPackage(packageFileInfo);
                // A newly created package gets the requested worksheet, so later cell actions have
                // a sheet to address. For an existing file, the worksheet parameter is not used.
                if (!packageFileInfo.Exists && !string.IsNullOrEmpty(worksheetName))
                {
                    package.Workbook.Worksheets.Add(worksheetName);
                }
                
                // Recomputes every formula in the workbook once at load, so values read afterwards
                // come from the formulas rather than from results stored in the file.
                if (calcFormulas)
                {
                    package.Workbook.Calculate();
                }

                // The indexer overwrites any package already cached under the same path, so
                // opening a document twice keeps only the newest load and loses edits made to the
                // earlier one.
                _openDocuments[filePath] = package;
            }
            catch (Exception ex)
            {
                // The exception is passed on, so its details are available to the error handling
                // in addition to the message.
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("Unable to load the document \"{0}\".", filePath), ex);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id   = "{E9CE0FE3-314C-4114-8925-FA9B76295456}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Save Document",
            Parameters = "save_error_to,save_success_to,report_error,file_path,save_as",
            LicKey = "General")]
        public void SaveDocument(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();
            string filePath      = _extension.GetParamResolved("file_path",       actionParams, modParams, false, string.Empty);
            string saveAs        = _extension.GetParamResolved("save_as",         actionParams, modParams, false, string.Empty);

            try
            {
                // Throws when file_path is empty or was never opened; the catch below reports
                // either case.
                ExcelPackage package = GetPackageFromCache(filePath);
                // A save_as path points the package at a new file and moves the cache entry, and
                // the original file is not written. For example, after opening "in.xlsx" and
                // saving with save_as "out.xlsx", later actions must pass "out.xlsx" as file_path.
                if (!string.IsNullOrEmpty(saveAs))
                {
                    package.File = new FileInfo(saveAs);
                    // The old key is removed before the new one is added, so only one cache entry
                    // refers to this package.
                    _openDocuments.Remove(filePath);
                    _openDocuments[saveAs] = package;
                }

                package.Save();
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("Unable to close the document \"{0}\"", filePath), ex);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id     = "{BB4FE381-93DC-4952-98F7-C708809C01C1}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Close Document",
            Parameters = "save_error_to,save_success_to,report_error,file_path",
            LicKey = "General")]
        public void CloseDocument(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            // file_path is the only parameter used besides the success and error settings.
            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();
            string filePath      = _extension.GetParamResolved("file_path",       actionParams, modParams, false, string.Empty);

            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                _extension.SetVariable(saveSuccessTo, true);
            }

            try
            {
                // Dropping the cache entry discards any edits not yet saved. Removing a path that
                // was never opened does nothing and raises no error.
                _openDocuments.Remove(filePath);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("Unable to close the document \"{0}\"", filePath), ex);
            }

        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id     = "{0455C5F9-9E77-4A4D-98AC-9DAA9D986FA5}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Add Worksheet",
            Parameters = "save_error_to,save_success_to,report_error,file_path,worksheet",
            LicKey = "General")]
        public void AddWorksheet(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {

            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();
            string filePath      = _extension.GetParamResolved("file_path",       actionParams, modParams, false, string.Empty);
            string worksheetName = _extension.GetParamResolved("worksheet",       actionParams, modParams, false, string.Empty);

            // The worksheet name is checked before the package lookup, so a missing name is
            // reported even when the document is not open.
            if (string.IsNullOrEmpty(worksheetName))
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("You have to specify the parameter {0}", "worksheet"));
                return ;
            }

            ExcelPackage package;
            try
            {
                package = GetPackageFromCache(filePath);
            }
            catch (Exception ex)
            {
                // The lookup message, either an empty path or a document that was not opened, is
                // passed on as is.
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    ex.Message, ex);
                return;
            }

            // string.Equals is ordinal and case-sensitive, so this check treats "Data" and "data"
            // as different names. The sheet is added to the in-memory workbook only and reaches
            // the file on SaveDocument.
            if (package.Workbook.Worksheets.Any(sheet => sheet.Name.Equals(worksheetName)))
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("The document \"{0}\" already contains a worksheet named \"{1}\"", filePath, worksheetName));
            }
            else
            {
                package.Workbook.Worksheets.Add(worksheetName);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id     = "{6CCAB1A5-878C-47E0-ABDD-98B24DC6F37B}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Remove Worksheet",
            Parameters = "save_error_to,save_success_to,report_error,file_path,worksheet",
            LicKey = "General")]
        public void RemoveWorksheet(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {

            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();
            string filePath      = _extension.GetParamResolved("file_path",       actionParams, modParams, false, string.Empty);
            string worksheetName = _extension.GetParamResolved("worksheet",       actionParams, modParams, false, string.Empty);

            // Same order as AddWorksheet: the name is validated first, then the package is looked
            // up.
            if (string.IsNullOrEmpty(worksheetName))
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("You have to specify the parameter {0}", "worksheet"));
                return;
            }

            ExcelPackage package;
            try
            {
                package = GetPackageFromCache(filePath);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    ex.Message, ex);
                return;
            }

            // Uses the same case-sensitive name comparison as AddWorksheet. Delete is called only
            // after the lookup has found the sheet.
            if (!package.Workbook.Worksheets.Any(sheet => sheet.Name.Equals(worksheetName)))
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                    string.Format("The document does not contain a worksheet with the name \"{0}\"", worksheetName));
            }
            else
            {
                package.Workbook.Worksheets.Delete(worksheetName);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id     = "{F22CEB2F-D91D-4C35-A17B-A379C7DDCE01}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Get Cell Content",
            Parameters = "save_error_to,save_success_to,report_error,save_result_to,file_path,column,row,worksheet,address,save_rich_text_to",
            LicKey = "General")]
        public void GetCellContent(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            string saveResultTo  = _extension.GetParamResolved("save_result_to",  actionParams, modParams, false, string.Empty);
            string saveRichTextCellSegmentsTo = _extension.GetParamResolved("save_rich_text_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();

            ExcelRange cell;
            try
            {
                // GetAddressedCells resolves file_path, worksheet and address or row and column
                // itself, so those parameters are not read in this method.
                cell = GetAddressedCells(actionParams, modParams);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
                return;
            }

            // The stored cell object is returned, not the displayed text, so a number formatted as
            // currency comes back as the number.
            object value = cell.Value;
            if (!string.IsNullOrEmpty(saveResultTo))
            {
                _extension.SetVariable(saveResultTo, value);
            }

            // Segments are exported only when a target variable is named and the cell holds rich
            // text. For a plain cell, that variable is left untouched.
            if (!string.IsNullOrEmpty(saveRichTextCellSegmentsTo) && cell.IsRichText)
            {
                var richTextSegments = new List<RichTextSegment>(cell.RichText.Count);
                // i is the zero-based position of each run, and it becomes that segment's Index in
                // the exported list.
                int i = 0;
                foreach (ExcelRichText rtf in cell.RichText)
                {
                    var segment = RichTextSegment.CreateFrom(rtf, i);
                    // A segment whose color string equals this value takes the cell-level font
                    // color instead, converted with black passed as the fallback.
                    if (segment.FontColor.Equals("#00000000"))
                    {
                        segment.FontColor = cell.Style.Font.Color.Rgb.ToSystemDrawingColor(Color.Black).ToString(null);
                    }
                    // A segment without a font name takes the cell's font name.
                    if (string.IsNullOrEmpty(segment.FontName))
                    {
                        segment.FontName = cell.Style.Font.Name;
                    }
                    // A size within 0.00001 of zero counts as unset, and the cell font size is
                    // used instead; the tolerance avoids an exact float comparison.
                    if (Math.Abs(segment.FontSize) < 0.00001f)
                    {
                        segment.FontSize = cell.Style.Font.Size;
                    }
                    richTextSegments.Add(segment);
                    i++;
                }

                // The segments are serialized as a list, the same shape that SetCellContent reads
                // back from its rich_text parameter.
                var serializer = new XmlSerializer(typeof(List<RichTextSegment>));
                using (var stringWriter = new StringWriter())
                {
                    serializer.Serialize(stringWriter, richTextSegments);
                    // The named variable receives the name of a second variable, and that second
                    // variable holds the XML. With save_rich_text_to "segs", "segs" becomes
                    // "segs_" and "segs_" holds the serialized list.
                    _extension.SetVariable(saveRichTextCellSegmentsTo, saveRichTextCellSegmentsTo + "_");
                    _extension.SetVariable(saveRichTextCellSegmentsTo + "_", stringWriter.ToString());
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id     = "{9B19BDA4-4A8F-4576-80CF-B64DA48F2C65}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Set Cell Content",
            Parameters = "save_error_to,save_success_to,report_error,file_path,column,row,worksheet,address,value,calculate_formulas,rich_text",
            LicKey = "General")]
        public void SetCellContent(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();
            string filePath      = _extension.GetParamResolved("file_path",       actionParams, modParams, false, string.Empty);
            string value         = _extension.GetParamResolved("value",           actionParams, modParams, false, string.Empty);
            bool calcFormulas    = _extension.GetParamResolved("calculate_formulas", actionParams, modParams, false, "false").BoolFromString();
            string richTextSegSe = _extension.GetParamResolved("rich_text",       actionParams, modParams, false, string.Empty);

            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                _extension.SetVariable(saveSuccessTo, true);
            }

            ExcelRange cell;
            try
            {
                // From here on, the success variable stays true unless a later step reports an
                // error.
                cell = GetAddressedCells(actionParams, modParams);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
                return;
            }

            // Without rich_text, the value parameter is written. With rich_text, the value
            // parameter is ignored and the given runs replace the cell's content.
            if (string.IsNullOrEmpty(richTextSegSe))
            {
                // A leading "=" marks a formula, and the formula is stored without the sign:
                // "=A1*2" sets Formula to "A1*2".
                if (value.StartsWith("="))
                {
                    cell.Formula = value.Substring(1);
                }
                else
                {
                    // Any other text is stored as a string, so "42" is written as text, not as a
                    // number.
                    cell.Value = value;
                }
            }
            else
            {
                var serializer = new XmlSerializer(typeof(List<RichTextSegment>));

                List<RichTextSegment> segments;
                // When GetXmlDocument yields a document for rich_text, its root element is
                // deserialized. Otherwise, the parameter string itself is parsed as the XML of a
                // segment list.
                XmlDocument richTextSegSeDoc = _extension.GetXmlDocument(richTextSegSe, false, activity);
                if (richTextSegSeDoc != null)
                {
                    using (var readDoc = new XmlNodeReader(richTextSegSeDoc.DocumentElement))
                    {
                        segments = (List<RichTextSegment>)serializer.Deserialize(readDoc);
                    }
                }
                else
                {
                    using (var strReader = new StringReader(richTextSegSe))
                    {
                        segments = (List<RichTextSegment>)serializer.Deserialize(strReader);
                    }
                }

                // Existing runs are cleared, so the cell holds only the given segments, in list
                // order. MergeInto copies each segment's formatting onto the run created for its
                // text.
                cell.IsRichText = true;
                cell.RichText.Clear();
                foreach (var segment in segments)
                {
                    ExcelRichText rtf = cell.RichText.Add(segment.Text);
                    segment.MergeInto(rtf);
                }
            }

            // Recalculation covers the whole workbook, so cells that depend on this one reflect
            // the new content. The package is looked up again here by file_path.
            if (calcFormulas)
            {
                ExcelPackage openDocument = GetPackageFromCache(filePath);
                openDocument.Workbook.Calculate();
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id = "{EBED4897-B6AE-4E3C-A114-0E360849CFAE}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Get Cell Font Style",
            Parameters = "save_error_to,save_success_to,report_error,file_path,column,row,worksheet,address,save_result_to",
            LicKey = "General")]
        public void GetCellFontStyle(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveResultTo  = _extension.GetParamResolved("save_result_to",  actionParams, modParams, false, string.Empty);
            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();

            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                _extension.SetVariable(saveSuccessTo, true);
            }

            ExcelRange range;
            try
            {
                range = GetAddressedCells(actionParams, modParams);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
                return;
            }

            // Describes the style of the whole range as one segment. The font settings come from
            // the range style, black is passed as the fallback color, and Text is the displayed
            // text rather than the raw value. Index -1 keeps this segment apart from the
            // zero-based run indices used by GetCellContent.
            RichTextSegment fullTextSegment = new RichTextSegment
            {
                FontColor = range.Style.Font.Color.Rgb.ToSystemDrawingColor(Color.Black).ToString(null),
                FontName = range.Style.Font.Name,
                FontSize = range.Style.Font.Size,
                Index = -1,
                IsBold = range.Style.Font.Bold,
                IsItalic = range.Style.Font.Italic,
                IsStrikethrough = range.Style.Font.Strike,
                IsUnderlined = range.Style.Font.UnderLine,
                PreserveSpaces = "preserve",
                Text = range.Text,
                VerticalAlignment = range.Style.Font.VerticalAlign
            };

            // A single RichTextSegment is serialized rather than a list, so this result has a
            // different shape from GetCellContent's export.
            var serializer = new XmlSerializer(typeof(RichTextSegment));
            using (var segmentWriter = new StringWriter())
            {
                serializer.Serialize(segmentWriter, fullTextSegment);

                // Stored through the same two-variable scheme as GetCellContent: with
                // save_result_to "style", "style" holds "style_" and "style_" holds the XML.
                // Without save_result_to, the serialized text is discarded.
                if (!string.IsNullOrEmpty(saveResultTo))
                {
                    _extension.SetVariable(saveResultTo, saveResultTo + "_");
                    _extension.SetVariable(saveResultTo + "_", segmentWriter.ToString());
                }
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id = "{FE838F26-6F94-4D30-99D7-0DE7A4636B40}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Set Cell Style",
            Parameters = "save_error_to,save_success_to,report_error,file_path,column,row,worksheet,address,background_color,font_color,border_style,border_color,border,border_diagonal_draw_up,border_diagonal_draw_down",
            LicKey = "General")]
        public void SetCellStyle(IWorkflowActivity activity, System.Collections.Generic.Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();

            // Each setting is applied only when its parameter is not empty, so one call can change
            // the fill without touching the font or the borders.
            string backgroundColor     = _extension.GetParamResolved("background_color", actionParams, modParams, false, string.Empty);
            string fontColor           = _extension.GetParamResolved("font_color", actionParams, modParams, false, string.Empty);
            string borderStyleSe       = _extension.GetParamResolved("border_style", actionParams, modParams, false, string.Empty);
            string borderColor         = _extension.GetParamResolved("border_color", actionParams, modParams, false, string.Empty);
            string border              = _extension.GetParamResolved("border", actionParams, modParams, false, string.Empty);
            bool borderDiagonalDrawUps = _extension.GetParamResolved("border_diagonal_draw_up", actionParams, modParams, false, "false").BoolFromString();
            bool borderDiagonalDrawDn  = _extension.GetParamResolved("border_diagonal_draw_down", actionParams, modParams, false, "false").BoolFromString();

            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                _extension.SetVariable(saveSuccessTo, true);
            }

            ExcelRange range;
            try
            {
                range = GetAddressedCells(actionParams, modParams);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(backgroundColor))
                {
                    // The range's current fill color, or white when it has none, is passed as the
                    // fallback when the given color string is converted.
                    var color = backgroundColor.ToSystemDrawingColor(range.Style.Fill.BackgroundColor.Rgb.ToSystemDrawingColor(Color.White));
                    // EPPlus accepts a background color only once a fill pattern is set; the solid
                    // pattern makes the color fill the whole cell.
                    range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(color);
                }

                if (!string.IsNullOrEmpty(fontColor))
                {
                    // The current font color, or black when there is none, is passed as the
                    // fallback when converting font_color.
                    range.Style.Font.Color.SetColor(fontColor.ToSystemDrawingColor(range.Style.Font.Color.Rgb.ToSystemDrawingColor(Color.Black)));
                }

                // Borders are drawn when either border_style or border_color is given, and the
                // missing one keeps its default here: Medium style or black. Giving only
                // border_color therefore draws a Medium border in that color.
                bool doBorders = false;
                ExcelBorderStyle borderStyle = ExcelBorderStyle.Medium;
                if (!string.IsNullOrEmpty(borderStyleSe))
                {
                    doBorders = true;
                    // This Enum.TryParse overload is case-sensitive and also accepts numeric
                    // strings. Any other name that is not an ExcelBorderStyle member throws, and
                    // the outer catch reports it.
                    if (!Enum.TryParse(borderStyleSe, out borderStyle))
                    {
                        throw new ArgumentException(string.Format("The border style \"{0}\" is not valid", borderStyleSe), "border_style");
                    }
                }
                Color borderLineColor = Color.Black;
                if (!string.IsNullOrEmpty(borderColor))
                {
                    doBorders = true;
                    borderLineColor = borderColor.ToSystemDrawingColor(Color.Black);
                }

                if (doBorders)
                {
                    // With no edge named, BorderAround frames only the outer edges of the whole
                    // range; the edges between inner cells are left as they were.
                    if (string.IsNullOrEmpty(border))
                    {
                        range.Style.Border.BorderAround(borderStyle, borderLineColor);
                    }
                    else
                    {
                        // A single named edge is set on every cell of the range. The diagonal
                        // draw-up and draw-down flags are applied only for "diagonal".
                        switch (border.ToLower())
                        {
                            case BORDER_TOP:
                                range.Style.Border.Top.Style = borderStyle;
                                range.Style.Border.Top.Color.SetColor(borderLineColor);
                                break;
                            case BORDER_RIGHT:
                                range.Style.Border.Right.Style = borderStyle;
                                range.Style.Border.Right.Color.SetColor(borderLineColor);
                                break;
                            case BORDER_BOTTOM:
                                range.Style.Border.Bottom.Style = borderStyle;
                                range.Style.Border.Bottom.Color.SetColor(borderLineColor);
                                break;
                            case BORDER_LEFT:
                                range.Style.Border.Left.Style = borderStyle;
                                range.Style.Border.Left.Color.SetColor(borderLineColor);
                                break;
                            case BORDER_DIAGONAL:
                                range.Style.Border.Diagonal.Style = borderStyle;
                                range.Style.Border.Diagonal.Color.SetColor(borderLineColor);
                                range.Style.Border.DiagonalUp = borderDiagonalDrawUps;
                                range.Style.Border.DiagonalDown = borderDiagonalDrawDn;
                                break;
                            default:
                                // An unknown edge name is reported, but the fill and font colors
                                // set above stay applied to the range.
                                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                                    string.Format("No border with the name \"{0}\" is specified", border));
                                return;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Reports style errors and color conversion failures through the same path as a
                // failed range lookup.
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExportAttribute(
            Id = "{BEB6603C-8D57-49F5-BEEC-03EDBBB959AF}",
            Category = "Office Documents",
            Subject = SUBJECT,
            Check = "Add/Set Cell Segment",
            Parameters = "save_error_to,save_success_to,report_error,file_path,column,row,worksheet,address,index,preserve_spaces,font_name,is_bold,font_color,is_italic,is_underlined,is_strikethrough,font_size,vertical_alignment,text,mode",
            LicKey = "General")]
        public void AddSetCellSegment(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int paramsIndex = _extension.GetActionParamsIndex(activity, modParams);
            var actionParams = activity.Implementations[paramsIndex].ActionParameters;

            string saveErrorTo   = _extension.GetParamResolved("save_error_to",   actionParams, modParams, false, string.Empty);
            string saveSuccessTo = _extension.GetParamResolved("save_success_to", actionParams, modParams, false, string.Empty);
            bool   reportError   = _extension.GetParamResolved("report_error",    actionParams, modParams, false, "false").BoolFromString();

            // Booleans again go through BoolFromString. preserve_spaces is passed "true" as its
            // fallback, while the other flags are passed "false".
            string mode                 = _extension.GetParamResolved("mode", actionParams, modParams, false, MODE_APPEND);
            bool preserveSpaces         = _extension.GetParamResolved("preserve_spaces", actionParams, modParams, false, "true").BoolFromString();
            string sIndex               = _extension.GetParamResolved("index", actionParams, modParams, false, string.Empty);
            string fontName             = _extension.GetParamResolved("font_name", actionParams, modParams, false, string.Empty);
            bool isBold                 = _extension.GetParamResolved("is_bold", actionParams, modParams, false, "false").BoolFromString();
            string fontColor            = _extension.GetParamResolved("font_color", actionParams, modParams, false, "#FF000000");
            bool isItalic               = _extension.GetParamResolved("is_italic", actionParams, modParams, false, "false").BoolFromString();
            bool isUnderlined           = _extension.GetParamResolved("is_underlined", actionParams, modParams, false, "false").BoolFromString();
            bool isStrickedThrough      = _extension.GetParamResolved("is_strikethrough", actionParams, modParams, false, "false").BoolFromString();
            string fontSizeSe           = _extension.GetParamResolved("font_size", actionParams, modParams, false, "11");
            string sVerticalAlignment   = _extension.GetParamResolved("vertical_alignment", actionParams, modParams, false, "None");
            string text                 = _extension.GetParamResolved("text", actionParams, modParams, false, string.Empty);

            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                _extension.SetVariable(saveSuccessTo, true);
            }

            ExcelRange range;
            try
            {
                range = GetAddressedCells(actionParams, modParams);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
                return;
            }

            try
            {
                // float.Parse uses the current culture, so whether "10.5" parses depends on that
                // culture's decimal separator. A failure is reported by the catch below.
                var fontSize = float.Parse(fontSizeSe);
                ExcelVerticalAlignmentFont vAlignment;
                // Matches the name case-sensitively against ExcelVerticalAlignmentFont members. An
                // unknown name is reported and returns before the cell is changed.
                if (!Enum.TryParse(sVerticalAlignment, out vAlignment))
                {
                    _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                        string.Format("The vertical alignment \"{0}\" is unknown", sVerticalAlignment));
                    return;
                }

                // The segment is built only from parameters, and no formatting is read from the
                // cell. MergeInto later transfers it onto the run created for the text.
                RichTextSegment segment = new RichTextSegment
                {
                    PreserveSpaces = preserveSpaces ? "preserve" : "default",
                    FontName = fontName,
                    IsBold = isBold,
                    FontColor = fontColor,
                    IsItalic = isItalic,
                    IsUnderlined = isUnderlined,
                    IsStrikethrough = isStrickedThrough,
                    FontSize = fontSize,
                    VerticalAlignment = vAlignment,
                    Text = text
                };

                ExcelRichText rtf;

                // Append ignores index. The other modes parse index first, so an empty or
                // non-numeric index fails with a format error before the mode name is checked.
                if (MODE_APPEND.Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                {
                    // append
                    rtf = range.RichText.Add(segment.Text);
                }
                else
                {
                    int index = int.Parse(sIndex);
                    // With runs [A, B, C] and index 1, insert gives [A, X, B, C]; replace removes
                    // B and inserts X at the same position, giving [A, X, C]. An index outside the
                    // list throws, and the catch below reports it.
                    if (MODE_INSERT.Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // "insert"
                        rtf = range.RichText.Insert(index, segment.Text);
                    }
                    else if (MODE_REPLACE.Equals(mode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // replace
                        range.RichText.RemoveAt(index);
                        rtf = range.RichText.Insert(index, segment.Text);
                    }
                    else
                    {
                        _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError,
                            string.Format("The mode \"{0}\" is unknown", mode));
                        return;
                    }
                }

                // Applies the requested font settings to the run just added, whichever mode
                // created it.
                segment.MergeInto(rtf);
            }
            catch (Exception ex)
            {
                _extension.HandleError(activity, paramsIndex, saveSuccessTo, saveErrorTo, reportError, ex.Message, ex);
            }

            return;
        }

    #endregion

    #region Helper Methods

        /// <summary>
        /// Finds an open package by its exact file_path string. It throws an ArgumentException for
        /// an empty path and a plain Exception when neither OpenDocument nor a save-as registered
        /// that path. Most callers catch these and pass the message to HandleError.
        /// </summary>
        private ExcelPackage GetPackageFromCache(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException(string.Format("You have to specify a {0}", "file_path"), "file_path");
            }

            if (!_openDocuments.ContainsKey(filePath))
            {
                throw new Exception("The document has to be loaded before using this.");
            }

            return _openDocuments[filePath];
        }

        /// <summary>
        /// Resolves the target range for the cell actions from the same parameter sets the action
        /// uses. Each failure is thrown so that the caller can report it with its own error
        /// settings.
        /// </summary>
        private ExcelRange GetAddressedCells(Dictionary<string, ActionParam> actionParams, Dictionary<string, ActionParam> modParams)
        {
            string filePath      = _extension.GetParamResolved("file_path", actionParams, modParams, false, string.Empty);
            string sRow          = _extension.GetParamResolved("row", actionParams, modParams, false, string.Empty);
            string sColumn       = _extension.GetParamResolved("column", actionParams, modParams, false, string.Empty);
            string sAddress      = _extension.GetParamResolved("address", actionParams, modParams, false, string.Empty);
            string worksheetName = _extension.GetParamResolved("worksheet", actionParams, modParams, false, string.Empty);

            ExcelPackage package = GetPackageFromCache(filePath);

            // Either address alone, or both row and column, must be present. When address is given
            // it takes precedence, and row and column are ignored.
            if (string.IsNullOrEmpty(sAddress) && (string.IsNullOrEmpty(sRow) || string.IsNullOrEmpty(sColumn)))
            {
                throw new ArgumentException(string.Format("You have to specify either {0} and {1} or {2}", "row", "column", "address"));
            }

            ExcelWorksheet worksheet;
            try
            {
                // First throws when no sheet name matches exactly, with letter case counted. That
                // exception is rethrown as an ArgumentException naming the worksheet parameter,
                // with the original kept as the inner exception.
                worksheet = package.Workbook.Worksheets.First(sheet => sheet.Name.Equals(worksheetName));
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("The document does not contain a worksheet with the name \"{0}\"", worksheetName), "worksheet", ex);
            }

            ExcelRange range;
            if (string.IsNullOrEmpty(sAddress))
            {
                int row, column;
                try
                {
                    // Row and column are one-based, as EPPlus cell indexes are: row 1, column 1
                    // addresses A1.
                    row = int.Parse(sRow);
                    column = int.Parse(sColumn);
                }
                catch (Exception ex)
                {
                    // Covers both an empty value, when only address was left out but one number is
                    // missing text, and non-numeric text; the original parse error is kept as the
                    // inner exception.
                    throw new FormatException("Unable to convert the row and column to an integer.", ex);
                }

                range = worksheet.Cells[row, column];
            }
            else
            {
                // The address uses A1 notation and may span several cells, such as "B2:D4". The
                // returned range then covers all of them, and the style and segment actions apply
                // to each cell.
                range = worksheet.Cells[sAddress];
            }

            return range;
        }

    #endregion
    }
}
