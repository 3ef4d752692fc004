/*
 * Runs three PDF workflow actions: text extraction with optional random sampling, analysis of
 * password and permission protection, and bookmark discovery with type filters, destination checks
 * and per-file totals. It also has helpers that read page layout, open action and bookmark-pane
 * settings and the XFA datasets packet. Each action takes its parameters from the activity
 * implementation chosen by GetActionParamsIndex and skips files matched by IgnoreThisDocument. The
 * protection and bookmark actions also skip files without a .pdf extension. Results go out through
 * Extension.SetVariable, FindingPDF or HandleError. Documents come from modParams under
 * P_PDIDOCUMENT or from TryLoadPDF, and only those loaded here are closed. Shared state includes
 * _job, ThisLock, _listBookmarks and _linkTotals.
 */
namespace ZALVAVIA.Automator
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Text.RegularExpressions;
    using Zalvavia.YAPP;

    public partial class WorkflowExtension_PDF
    {
        /// <summary>
        /// Extracts text from a PDF file and returns it in a variable.
        /// </summary>
        /// <param name="activity">Automator activity</param>
        /// <param name="modParams">Workflow action parameters</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{B29F934E-2432-4402-B5A8-18825FB534DA}",
            Category = "PDF",
            Subject = "Misc",
            Check = "Extract Text",
            Parameters = "pdf,ignore_file_list,show_ignored,text_length,random_selection,random_text_min_length,random_text_max_length,report_error,save_text_to_var,save_text_to_file,save_error_to,save_success_to,save_char_count_to,warn_if_less_chars_found",
            LicKey = "PDF")]
        public void ExtractPDFText(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Chooses which of the activity's implementations supplies the parameters; the same
            // index is passed to every error and finding call below.
            int iActionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> parDic = activity.Implementations[iActionParamsIndex].ActionParameters;
            // The path is read with GetParamResolved, while the ignore list is read with GetParam,
            // so the two are fetched differently.
            string pdf = Extension.GetParamResolved(P_PDF, parDic, modParams, false);
            string ignore_file_list = Extension.GetParam(P_IGNORE_FILE_LIST, parDic, modParams);
            bool show_ignored = Globals.Misc.BoolFromString(Extension.GetParam("show_ignored", parDic, modParams, "false"));
            bool report_error = Globals.Misc.BoolFromString(Extension.GetParam("report_error", parDic, modParams, "false"));
            bool warn_if_less_chars_found = Globals.Misc.BoolFromString(Extension.GetParam("warn_if_less_chars_found", parDic, modParams, "false"));

            // A missing or non-numeric value falls back to 5000; a parsed value is used as is, and
            // a negative one makes the buffer allocation below throw inside the try, which is
            // reported as an extraction failure.
            int textLength;
            if (!int.TryParse(Extension.GetParamResolved("text_length", parDic, modParams, false), out textLength))
            {
                textLength = 5000;
            }

            bool random_selection = Globals.Misc.BoolFromString(Extension.GetParam("random_selection", parDic, modParams, "false"));

            // Both excerpt bounds default when missing or non-numeric: max 250, min 40; they
            // matter only when random_selection is on.
            int random_text_max_length;
            if (!int.TryParse(Extension.GetParamResolved("random_text_max_length", parDic, modParams, false), out random_text_max_length))
            {
                random_text_max_length = 250;
            }
            int random_text_min_length;
            if (!int.TryParse(Extension.GetParamResolved("random_text_min_length", parDic, modParams, false), out random_text_min_length))
            {
                random_text_min_length = 40;
            }

            string save_text_to_var = Extension.GetParamResolved("save_text_to_var", parDic, modParams, false);
            string save_text_to_file = Extension.GetParamResolved("save_text_to_file", parDic, modParams, false);
            string save_error_to = Extension.GetParamResolved("save_error_to", parDic, modParams, false);
            string save_success_to = Extension.GetParamResolved("save_success_to", parDic, modParams, false);
            string save_char_count_to = Extension.GetParamResolved("save_char_count_to", parDic, modParams, false);

            // The success flag is set to true before any check; the ignored/non-PDF branch sets it
            // back to false, and every HandleError call receives its name.
            if (!string.IsNullOrWhiteSpace(save_success_to))
            {
                Extension.SetVariable(save_success_to, true);
            }

            // Checked only in random mode; returning here keeps the sampling loop from calling
            // Random.Next with a lower bound above max + 1, which throws
            // ArgumentOutOfRangeException.
            if (random_selection && (random_text_min_length > random_text_max_length))
            {
                Extension.HandleError(activity, iActionParamsIndex, save_success_to, save_error_to, report_error, Globals.I18N.L10NEx("i18n_txt_rpt_pdf_max_smalller_than_min", "The maximum length of random excerpts cannot be smaller than the minimum length."), null);
                return;
            }

            // IgnoreThisDocument runs before the extension test, so it also sees non-PDF paths;
            // the extension match ignores case under the current culture. This branch is not
            // routed through HandleError, it only sets the output variables.
            if (IgnoreThisDocument(activity, iActionParamsIndex, pdf, ignore_file_list, show_ignored) || !pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(save_success_to))
                {
                    Extension.SetVariable(save_success_to, false);
                }

                if (!string.IsNullOrWhiteSpace(save_error_to))
                {
                    Extension.SetVariable(save_error_to, string.Format(Globals.I18N.L10NEx("i18n_txt_rpt_pdf_ignored_or_no_pdf", "The file \"{0}\" was ignored or is no PDF"), pdf));
                }

                return;
            }

            Globals.Logg.Info(string.Concat("Starting extraction from \"", pdf, "\"."));
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            string text;
            int length;
            try
            {
                // Double-checked locking: the outer test skips the lock once the job exists, and
                // the inner test keeps two threads that both saw null from each creating one. The
                // current process is added before any FilterReader is opened.
                if (_job == null)
                {
                    lock (ThisLock)
                    {
                        if (_job == null)
                        {
                            _job = new IFilterTextReader.Job();
                            _job.AddProcess(System.Diagnostics.Process.GetCurrentProcess().Handle);
                        }
                    }
                }

                // The using block disposes the reader even when Read throws, and the catch below
                // reports any such throw.
                using (IFilterTextReader.FilterReader reader = new IFilterTextReader.FilterReader(pdf, "", false, false, true))
                {
                    // Sequential mode reads from the start of the text; Read may return fewer
                    // characters, and the string is cut to that count. Example: textLength 5000 on
                    // a document with 1200 characters gives length 1200.
                    if (!random_selection)
                    {
                        char[] chars = new char[textLength];
                        length = reader.Read(chars, 0, textLength);
                        text = new string(chars, 0, length);
                    }
                    else
                    {
                        //Create Random length for all excerpts
                        Random random = new Random();
                        int bufferLength = 0;
                        int remainingTextLength = textLength;
                        var tuples = new List<Tuple<int, int>>();
                        // Each pass draws a skip length and an excerpt length, both in [min, max];
                        // the last excerpt is trimmed so the excerpts sum to exactly textLength.
                        // The loop ends because min is checked to be no more than max and every
                        // excerpt takes at least one character.
                        while (remainingTextLength > 0)
                        {
                            // The upper bound is max + 1 because Random.Next excludes its upper
                            // bound, so max itself can be drawn. Example: min 40, max 250 gives a
                            // skip from 40 to 250.
                            var skipLength = random.Next(random_text_min_length, random_text_max_length + 1);
                            bufferLength = bufferLength + skipLength;

                            // Math.Max keeps an excerpt at least one character long even when min
                            // is zero or negative. Example: min -5, max 0 draws -5..0, which
                            // becomes 1.
                            var excerptLength = Math.Max(1, random.Next(random_text_min_length, random_text_max_length + 1));
                            // Only the final excerpt is trimmed. Example: 30 characters remain and
                            // 90 are drawn, so the excerpt becomes 30 and the loop ends.
                            if (excerptLength > remainingTextLength)
                            {
                                excerptLength = remainingTextLength;
                            }
                            remainingTextLength = remainingTextLength - excerptLength;
                            bufferLength = bufferLength + excerptLength;
                            //store the lengths of junks and junks for the random selection
                            tuples.Add(Tuple.Create(skipLength, excerptLength));
                        }
                        // The buffer spans every skip gap plus every excerpt, so one read covers
                        // the whole sampled range. Example: two pairs (100,40) and (80,60) give
                        // bufferLength 280 for a textLength of 100.
                        var chars = new char[bufferLength];
                        length = reader.Read(chars, 0, bufferLength);
                        // The whole range was read, so each excerpt is copied from its planned
                        // offset. Example: pairs (100,40) and (80,60) copy chars 100..139, move to
                        // 140+80=220, then copy 220..279, giving 100 characters.
                        if (length == bufferLength)
                        {
                            var sb_text = new StringBuilder(textLength);
                            var position = 0;
                            //iterate through the junks and add the excerpts to the extracted text
                            foreach (var item in tuples)
                            {
                                position = position + item.Item1;
                                sb_text.Append(chars, position, item.Item2);
                                position = position + item.Item2;
                            }
                            text = sb_text.ToString();
                        }
                        else if (length <= textLength)
                        {
                            text = new string(chars, 0, length);
                        }
                        else
                        {
                            var sb_text = new StringBuilder(textLength);
                            var position = 0;
                            //remaining text in PDF after reading requested text
                            var remainder = length - textLength;
                            //iterate through the junks and add the excerpts to the extracted text
                            foreach (var item in tuples)
                            {
                                // Example: length 150, textLength 100, excerpts 40 and 60:
                                // remainder 50, skip 30 leaves 20, copy 30..69; skip 20 leaves 0,
                                // copy 90..149.
                                var skip = random.Next(0, remainder + 1);
                                position = position + skip;
                                remainder = remainder - skip;
                                sb_text.Append(chars, position, item.Item2);
                                position = position + item.Item2;
                            }
                            text = sb_text.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from job setup, opening, reading or sampling ends the action here,
                // so the text, file and count outputs stay unset.
                Extension.HandleError(activity, iActionParamsIndex, save_success_to, save_error_to, report_error, string.Format(Globals.I18N.L10NEx("i18n_txt_rpt_pdf_no_text_extracted", "Unable to extract any Text from file \"{0}\""), pdf), ex);
                return;
            }
            // Recomputed from the final string because in random mode length held the raw read
            // count (bufferLength or more), not the excerpt total.
            length = text.Length;

            if (!string.IsNullOrWhiteSpace(save_text_to_var))
            {
                Extension.SetVariable(save_text_to_var, text);
            }

            // If the write fails the action returns, so the text variable is already set but the
            // character count and the shortfall check are skipped.
            if (!string.IsNullOrWhiteSpace(save_text_to_file))
            {
                try
                {
                    File.WriteAllText(save_text_to_file, text);
                }
                catch (Exception ex)
                {
                    Extension.HandleError(activity, iActionParamsIndex, save_success_to, save_error_to, report_error, string.Format(Globals.I18N.L10NEx("i18n_txt_rpt_pdf_can_not_write_to_file", "Error writing to file \"{0}\""), save_text_to_file), ex);
                    return;
                }
            }

            // The count is the length of the returned text, which in random mode can be less than
            // the characters read.
            if (!string.IsNullOrWhiteSpace(save_char_count_to))
            {
                Extension.SetVariable(save_char_count_to, length);
            }

            // The shortfall uses warn_if_less_chars_found as its report flag instead of
            // report_error, and execution continues to the final log line afterwards.
            if (length < textLength)
            {
                Extension.HandleError(
                    activity,
                    iActionParamsIndex,
                    save_success_to,
                    save_error_to,
                    warn_if_less_chars_found,
                    string.Format(Globals.I18N.L10NEx("i18n_txt_rpt_pdf_less_chars_found", "Unable to extract the requested amount of text from file \"{0}\". Extracted {1} of {2} characters"), pdf, length, textLength),
                    null);
            }

            stopWatch.Stop();
            Globals.Logg.Info(string.Concat("Finished extracting Text from \"", pdf, "\". Extracted ", length, " of ", textLength, " requested chars in ", stopWatch.Elapsed));
        }

        /// <summary>
        /// Checks page layout and OpenAction for valid values
        /// </summary>
        private string CheckMagnificationAndPageLayout(PDIDocument inputPDF, string docFullName, bool allowSinglePageLayout, bool checkforJavaScript = false)
        {
            //http://www.adobe.com/devnet/acrobat/pdfs/acrobat_sdk_developers_faq.pdf
            //What does it mean for a document to have, or not have, an OpenAction?
            //If OpenAction is defined, you should provide the viewing magnification.
            //If OpenAction is not defined, do not change the viewing magnification.
            //Also you should not use open actions due to potential security concerns.
            string report_info = "";
            // The result concatenates tags such as [layout]; an empty string means nothing was
            // flagged. An exception is logged, and any tags gathered before it are still returned.
            try
            {
                PDObject layout = inputPDF.Navigator.GetObject("/Catalog/PageLayout");
                bool layoutOk = false;
                // Without allowSinglePageLayout only an absent /PageLayout passes; with it,
                // /SinglePage passes too.
                if (!allowSinglePageLayout)
                {
                    layoutOk = layout.IsNull();
                }
                else
                {
                    layoutOk = layout.IsNull() || layout.IsName("SinglePage");
                }

                // The viewer-preferences entry is consulted only when the catalog has no
                // /PageLayout.
                if (layout.IsNull())
                {
                    //look in view preferences
                    layout = inputPDF.Navigator.GetObject("/Catalog/ViewerPreferences/PageLayout");
                    if (!allowSinglePageLayout)
                    {
                        layoutOk = layoutOk || layout.IsNull();
                    }
                    else
                    {
                        layoutOk = layoutOk || layout.IsNull() || layout.IsName("SinglePage");
                    }
                }

                // An absent OpenAction passes. A dictionary action needs a /D entry that passes
                // IsArray(5), and a bare array must pass the same test. Index 4 must be null or
                // the number 0; in a PDF /XYZ destination [page /XYZ left top zoom] that slot is
                // the zoom, where null or 0 keeps the viewer's magnification.
                bool openActionOk = true;
                PDObject openAction = inputPDF.Navigator.GetObject("/Catalog/OpenAction");
                if (openAction.IsDict())
                {
                    PDObject pdobj = openAction.GetDict().Lookup("D");
                    openActionOk = pdobj.IsArray(5);
                    if (openActionOk)
                    {
                        PDObject val = pdobj.GetArray().Get(4);
                        openActionOk = val.IsNull() || (val.IsNum() && val.GetNum() == 0);
                    }
                }
                else if (openAction.IsArray(5))
                {
                    PDObject val = openAction.GetArray().Get(4);
                    openActionOk = val.IsNull() || (val.IsNum() && val.GetNum() == 0);
                }
                else if (!openAction.IsNull())
                {
                    openActionOk = false;
                }

                // A document-level JavaScript name tree fails the open-action check only when
                // checkforJavaScript is set; the non-short-circuit & still performs the lookup
                // either way.
                if (!(inputPDF.Navigator.GetObject("/Catalog/Names/JavaScript").IsNull()) & checkforJavaScript)
                {
                    openActionOk = false;
                }
                // Layout and open-action failures share the single [layout] tag, so the caller
                // cannot tell which one failed.
                if (!layoutOk || !openActionOk)
                {
                    report_info += "[layout]";
                }

                if (inputPDF != null)
                {
                    //bookmarks only
                    if (inputPDF.HasOutline())
                    {
                        // The outline exists but PageMode is not /UseOutlines, so the bookmark
                        // pane would not open with the document.
                        if (!inputPDF.Navigator.GetObject("/Catalog/PageMode").IsName("UseOutlines"))
                        {
                            report_info += "[bookmarks_but_pane_not_visible]";
                        }
                    }
                    else
                    {
                        // PageMode asks for the bookmark pane although HasOutline is false. The
                        // tag is held back for an encrypted file whose catalog text still contains
                        // /Outlines.
                        if (inputPDF.Navigator.GetObject("/Catalog/PageMode").IsName("UseOutlines"))
                        {
                            if (!(inputPDF.Encrypted && inputPDF.Navigator.GetObject("/Catalog").ToString().Contains("/Outlines")))
                            {
                                report_info += "[no_bookmarks_but_pane_visible]";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.Logg.Error(ex.Message + ((ex.InnerException != null) ? ex.InnerException.Message : ""));
            }
            return report_info;
        }

        /// <summary>
        /// The three keys are added right after the first lookup, so an exception there leaves the
        /// dictionary empty, and a later exception leaves the keys with the values reached so far.
        /// An absent entry is given the text "null".
        /// </summary>
        private Dictionary<string, string> GetMagnificationAndPageLayout(PDIDocument inputPDF)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                PDObject layout = inputPDF.Navigator.GetObject("/Catalog/PageLayout");
                result.Add("layout", "");
                result.Add("openaction", "");
                result.Add("navigationtab", "");

                result["layout"] = "null";
                if (layout.IsNull())
                {
                    //look in view preferences
                    layout = inputPDF.Navigator.GetObject("/Catalog/ViewerPreferences/PageLayout");
                    if (!layout.IsNull())
                    {
                        result["layout"] = layout.ToString();
                    }
                }
                else
                {
                    result["layout"] = layout.ToString();
                }

                result["openaction"] = "null";
                PDObject openAction = inputPDF.Navigator.GetObject("/Catalog/OpenAction");
                // For a dictionary action only an array under /D is recorded; other /D values
                // leave "null". A non-null action of any other form is recorded through ToString.
                if (openAction.IsDict())
                {
                    PDObject pdobj = openAction.GetDict().Lookup("D");
                    if (pdobj.IsArray())
                    {
                        result["openaction"] = pdobj.ToString();
                    }
                }
                else if (openAction.IsArray())
                {
                    result["openaction"] = openAction.ToString();
                }
                else if (!openAction.IsNull())
                {
                    result["openaction"] = openAction.ToString();
                }

                // PageMode is stored through ToString even when it is absent, so this value is not
                // mapped to "null" by this code.
                result["navigationtab"] = inputPDF.Navigator.GetObject("/Catalog/PageMode").ToString();
            }
            catch (Exception ex)
            {
                Globals.Logg.Error(ex.Message + ((ex.InnerException != null) ? ex.InnerException.Message : ""));
            }
            return result;
        }

        /// <summary>
        /// Returns the XFA datasets packet as ASCII text, or null when there is no AcroForm
        /// dictionary, when XFA is not an array, or when no "datasets" entry is followed by a
        /// stream.
        /// </summary>
        public static string XfaDataSet(PDIDocument pdf)
        {
            PDObject acroForm = pdf.Navigator.GetObject("/Catalog/AcroForm");
            if (!acroForm.IsDict())
                return null;
            PDObject xfa = acroForm.GetDict().Lookup("XFA");
            if (xfa.IsArray())
            {
                // The XFA array alternates packet names and streams, as in [name1 stream1 name2
                // stream2 ...]. The loop stops one short of the end so n + 1 is always a valid
                // index, and the first matching name wins.
                for (int n = 0; n < xfa.GetArray().Length - 1; ++n)
                {
                    var name = xfa.GetArray().Get(n);
                    if (name.IsString() && name.GetString() == "datasets")
                    {
                        var obj = xfa.GetArray().Get(n + 1);
                        if (!obj.IsStream())
                            return null;
                        byte[] data = new byte[0];
                        obj.GetStream().GetData(ref data, 0);
                        return Encoding.ASCII.GetString(data, 0, data.Length);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Analyze all protection types.
        /// </summary>
        /// <param name="activity">Automator activity</param>
        /// <param name="modParams">Workflow action parameters</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{565E82BF-6889-4684-BE4F-F128A3683A12}",
            Category = "PDF",
            Subject = "Protection",
            Check = "Analyze all protection types",
            Parameters = "pdf,ignore_file_list,check_mode,show_ignored,hide_findings,save_result_to,report_text",
            LicKey = "PDF")]
        public void CheckProtection(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int iActionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> parDic = activity.Implementations[iActionParamsIndex].ActionParameters;
            string pdf = Extension.GetParamResolved(P_PDF, parDic, modParams, false);
            string ignore_file_list = Extension.GetParam(P_IGNORE_FILE_LIST, parDic, modParams);
            string check_mode = Extension.GetParamResolved("check_mode", parDic, modParams, false);
            // If true, show errors for files matching the ignore_file_list.
            bool show_ignored = Globals.Misc.BoolFromString(Extension.GetParam("show_ignored", parDic, modParams, "false"));
            bool hide_err_found = Globals.Misc.BoolFromString(Extension.GetParamResolved("hide_findings", parDic, modParams, false, "false"));

            string save_result_to = Extension.GetParamResolved("save_result_to", parDic, modParams, false, "").Trim();
            string report_text = Extension.GetParamResolved("report_text", parDic, modParams, false, "").Trim();

            // Cleared first so every early return below leaves an empty result instead of a value
            // from an earlier run.
            if (!string.IsNullOrEmpty(save_result_to))
            {
                Extension.SetVariable(save_result_to, "");
            }

            // Ignored files, non-PDF paths and test runs return without findings; the test check
            // comes after the ignore check, so IgnoreThisDocument still runs in tests.
            if (IgnoreThisDocument(activity, iActionParamsIndex, pdf, ignore_file_list, show_ignored))
                return;
            if (!pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;

            if (activity.IsTest) return;

            PDIDocument inputPDF;
            bool isdisposable = false;

            // A document passed in through modParams is borrowed and never closed here;
            // isdisposable marks one loaded by this call. If TryLoadPDF returns null the action
            // ends silently.
            if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
            {
                inputPDF = TryLoadPDF(pdf);
                if (inputPDF == null) return;
                isdisposable = true;
            }
            else
            {
                inputPDF = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
            }

            bool isUserPasswordSet = false;
            // If reading the protection details fails, every permission is reported as allowed, so
            // no permission restriction below can fire.
            var uap = GetProtectionDetailsPDF(inputPDF, out isUserPasswordSet);

            CheckMode mode = CheckMode.notset;
            // Enum.TryParse accepts one name, comma-separated names or a number, so check_mode can
            // enable several checks at once. An unparseable or empty mode closes an owned document
            // and returns with no findings.
            if (!Enum.TryParse<CheckMode>(check_mode, out mode))
            {
                try
                {
                    if (isdisposable)
                    {
                        inputPDF.Close(); ;
                    }
                }
                catch
                {
                }
                return;
            }

            string errortemp = "";
            // The open-password tag goes only into the saved result. The finding is raised with
            // the file path, or with report_text in its place when one is given.
            if (isUserPasswordSet && ((mode & CheckMode.cannot_open) != 0))
            {
                if (!string.IsNullOrEmpty(save_result_to))
                {
                    errortemp = "[Open Password]";
                }
                if (!hide_err_found && string.IsNullOrEmpty(report_text))
                {
                    Extension.FindingPDF(activity, iActionParamsIndex, pdf,
                        Globals.I18N.L10N("i18n_txt_rpt_pdf_document_requires_password"), false, new string[] { pdf });
                }
                if (!hide_err_found && !string.IsNullOrEmpty(report_text))
                {
                    Extension.FindingPDF(activity, iActionParamsIndex, pdf,
                        Globals.I18N.L10N("i18n_txt_rpt_pdf_document_requires_password"), false, new string[] { report_text });
                }
            }

            string perms = "";
            // Printing counts as denied only when both AllowPrinting and AllowFaithfulPrinting are
            // clear. Example: uap holding only AllowPrinting does not trigger this text.
            if (((mode & CheckMode.no_print) != 0) && (((int)uap & (int)UserAccessPermissions.AllowPrinting) == 0) && (((int)uap & (int)UserAccessPermissions.AllowFaithfulPrinting) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_printing");
            }

            if (((mode & CheckMode.no_commenting) != 0) && (((int)uap & (int)UserAccessPermissions.AllowModifyAnnotations) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_commenting");
            }

            if (((mode & CheckMode.no_copy_content) != 0) && (((int)uap & (int)UserAccessPermissions.AllowExtractContent) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_copycontent");
            }

            if (((mode & CheckMode.no_assembly) != 0) && (((int)uap & (int)UserAccessPermissions.AllowDocumentAssembly) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_assemble_document");
            }

            if (((mode & CheckMode.no_modify_content) != 0) && (((int)uap & (int)UserAccessPermissions.AllowModifyContents) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_modifycontent");
            }

            if (((mode & CheckMode.no_field_fill_and_sign) != 0) && (((int)uap & (int)UserAccessPermissions.AllowFillIn) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_fillandsign");
            }

            if (((mode & CheckMode.no_accessibility) != 0) && (((int)uap & (int)UserAccessPermissions.AllowScreenReaders) == 0))
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_denies_accessibility");
            }

            // Encryption and owner password come from document properties, not from the permission
            // bits, so they can be reported even when every permission is granted.
            if (((mode & CheckMode.encrypted) != 0) && inputPDF.Encrypted)
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_is_encrypted");
            }

            if (((mode & CheckMode.owner_password) != 0) && inputPDF.IsOwnerPasswordSet)
            {
                perms += Globals.I18N.L10N("i18n_txt_rpt_pdf_document_has_ownerpw");
            }

            // The saved result is the open-password tag followed by the permission texts, joined
            // with no separator, and it is written even when hide_findings is set.
            if (!string.IsNullOrEmpty(save_result_to))
            {
                errortemp += perms;
                Extension.SetVariable(save_result_to, errortemp);
            }
            if (!string.IsNullOrEmpty(perms) && !hide_err_found && string.IsNullOrEmpty(report_text))
            {
                Extension.FindingPDF(activity, iActionParamsIndex, pdf,
                    Globals.I18N.L10N("i18n_txt_rpt_pdf_protection_found"), false, new string[] { pdf, perms });
            }
            // With a report text, one finding is raised when a permission restriction was found.
            if (!string.IsNullOrEmpty(perms) && !hide_err_found && !string.IsNullOrEmpty(report_text))
            {
                Extension.FindingPDF(activity, iActionParamsIndex, pdf,
                    Globals.I18N.L10N("i18n_txt_rpt_pdf_protection_found"), false, new string[] { report_text });
            }
            // Only a document loaded by this call is closed; errors while closing are swallowed so
            // they cannot fail the action.
            try
            {
                if (isdisposable)
                {
                    inputPDF.Close();
                }
            }
            catch
            {
            }
        }

        private UserAccessPermissions GetProtectionDetailsPDF(PDIDocument pdi, out bool isUserPasswordSet)
        {
            // Both fallbacks return all eight allow flags. If IsUserPasswordSet succeeds and
            // UserAccessPermissions then throws, the out value keeps what was read while the flags
            // fall back to all allowed.
            isUserPasswordSet = false;
            if (pdi == null)
            {
                isUserPasswordSet = false;
                return UserAccessPermissions.AllowPrinting | UserAccessPermissions.AllowModifyContents | UserAccessPermissions.AllowExtractContent
                    | UserAccessPermissions.AllowModifyAnnotations | UserAccessPermissions.AllowFillIn | UserAccessPermissions.AllowScreenReaders
                    | UserAccessPermissions.AllowDocumentAssembly | UserAccessPermissions.AllowFaithfulPrinting;
            }
            try
            {
                isUserPasswordSet = pdi.IsUserPasswordSet;
                return pdi.UserAccessPermissions;
            }
            catch
            {
                return UserAccessPermissions.AllowPrinting | UserAccessPermissions.AllowModifyContents | UserAccessPermissions.AllowExtractContent
                    | UserAccessPermissions.AllowModifyAnnotations | UserAccessPermissions.AllowFillIn | UserAccessPermissions.AllowScreenReaders
                    | UserAccessPermissions.AllowDocumentAssembly | UserAccessPermissions.AllowFaithfulPrinting;
            }
        }

        /// <summary>
        /// Find Bookmarks.
        /// </summary>
        /// <param name="activity">Automator activity</param>
        /// <param name="modParams">Workflow action parameters</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{E1F07B6A-F183-4EAD-AEBA-ED22832BB42B}",
            Category = "PDF",
            Subject = "Bookmarks",
            Check = "Find Bookmarks",
            Parameters = "pdf,ignore_file_list,type_list,threshold,weblink_pattern,deep_tree_scan,show_ignored,invalid_link_syntax,save_count_to,include_encrypted,destination_pattern,hide_findings,save_result_to",
            LicKey = "PDF")]
        public void FindBookmarks(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int iActionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> parDic = activity.Implementations[iActionParamsIndex].ActionParameters;
            string pdf = Extension.GetParamResolved(P_PDF, parDic, modParams, false);
            string ignore_file_list = Extension.GetParam(P_IGNORE_FILE_LIST, parDic, modParams);
            string type_list = Extension.GetParamResolved(P_TYPE_LIST, parDic, modParams, false);
            bool show_ignored = Globals.Misc.BoolFromString(Extension.GetParam("show_ignored", parDic, modParams, "false"));
            bool include_encrypted = Globals.Misc.BoolFromString(Extension.GetParam("include_encrypted", parDic, modParams, "false"));
            // An empty threshold also falls back to 30000; the text is converted to a number only
            // in the totals branch.
            string threshold = Extension.GetParamResolved(P_THRESHOLD, parDic, modParams, false, "30000");
            if (string.IsNullOrEmpty(threshold)) threshold = "30000";
            string save_count_to = Extension.GetParamResolved("save_count_to", parDic, modParams, false, "");
            bool deep_tree_scan = Globals.Misc.BoolFromString(Extension.GetParamResolved("deep_tree_scan", parDic, modParams, false, "false"));
            string invalid_link_syntax = Extension.GetParamResolved("invalid_link_syntax", parDic, modParams, true, "");
            string weblink_pattern = "";
            weblink_pattern = Extension.GetParamResolved("weblink_pattern", parDic, modParams, true, weblink_pattern);
            // An empty pattern falls back to the workflow variable, whose built-in default matches
            // http, https and file URLs and e-mail addresses. The pattern in use is then stored
            // back under the lock, so later calls without their own pattern use this one.
            if (string.IsNullOrEmpty(weblink_pattern))
            {
                weblink_pattern = Extension.GetVariable<string>("r_weblink_pattern", @"^(?i)https://|^(?i)http://|[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.(?:[a-zA-Z]{2}|(?i)com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)$|^(?i)file://");
            }
            string destination_pattern = Extension.GetParamResolved("destination_pattern", parDic, modParams, true, "");
            bool hide_err_found = Globals.Misc.BoolFromString(Extension.GetParamResolved("hide_findings", parDic, modParams, false, "false"));

            string save_result_to = Extension.GetParamResolved("save_result_to", parDic, modParams, false, "").Trim();

            if (!string.IsNullOrEmpty(save_result_to))
            {
                Extension.SetVariable(save_result_to, "");
            }

            lock (ThisLock)
            {
                Extension.SetVariable("r_weblink_pattern", weblink_pattern);
            }

            if (IgnoreThisDocument(activity, iActionParamsIndex, pdf, ignore_file_list, show_ignored))
                return;
            if (!pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
            LinkType typesToInclude = LinkType.notset;
            LinkType typesRequired = LinkType.notset;
            LinkType typesExcluded = LinkType.notset;
            // The type list "excessiveusage" switches to totals mode, where no per-link findings
            // are made.
            bool totalsOnly = type_list.Equals("excessiveusage");
            // Entries are comma-separated LinkType names: a plain name includes, "+name" includes
            // and requires, "-name" excludes. Enum.Parse is called without ignoreCase, so names
            // must match the enum members' case. Example: "+X,Y,-Z" gives include X|Y, required X,
            // excluded Z.
            if (!totalsOnly && !string.IsNullOrEmpty(type_list) && !type_list.Equals("*"))
            {
                foreach (string type in type_list.Split(new char[] { ',' }))
                {
                    if (!type.StartsWith("-"))
                    {
                        if (type.StartsWith("+"))
                        {
                            typesToInclude |= (LinkType)Enum.Parse(typeof(LinkType), type.Substring(1));
                        }
                        else
                        {
                            typesToInclude |= (LinkType)Enum.Parse(typeof(LinkType), type);
                        }
                    }
                    if (type.StartsWith("+"))
                    {
                        typesRequired |= (LinkType)Enum.Parse(typeof(LinkType), type.Substring(1));
                    }
                    if (type.StartsWith("-"))
                    {
                        typesExcluded |= (LinkType)Enum.Parse(typeof(LinkType), type.Substring(1));
                    }
                }
            }

            // Test runs return after the type list is parsed, so a malformed list is still raised
            // in tests.
            if (activity.IsTest) return;

            List<LinkInfo> result;
            PDIDocument inputPDF = null;
            bool isdisposable = false;
            // On a cache hit the stored list is used and no document is opened, so inputPDF stays
            // null until the destination check needs it.
            if (_listBookmarks.ContainsKey(pdf))
            {
                result = _listBookmarks[pdf];
            }
            else
            {
                result = new List<LinkInfo>();

                if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
                {
                    inputPDF = TryLoadPDF(pdf);
                    if (inputPDF == null) return;
                    isdisposable = true;
                }
                else
                {
                    inputPDF = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
                }

                // Bookmarks are collected for the union of included and required types; excluded
                // types are applied later, when findings are filtered.
                GetBookmarks(pdf, inputPDF, typesToInclude | typesRequired, totalsOnly, deep_tree_scan, ref result, include_encrypted);

                AddFileToCachedBookmarkList(pdf);
                foreach (LinkInfo item in result)
                {
                    UpdateCachedBookmarkList(pdf, item);
                }
            }

            // A plain substring test, so "+destproblem" or "-destproblem" in the list also starts
            // the check. A document is opened here if the cache hit left none open.
            if (type_list.Contains(LinkType.destproblem.ToString()))
            {
                Globals.Logg.Info("destproblem check begin: " + pdf);
                if (inputPDF == null) 
                {
                    isdisposable = false;

                    if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
                    {
                        inputPDF = TryLoadPDF(pdf);
                        if (inputPDF == null) return;
                        isdisposable = true;
                    }
                    else
                    {
                        inputPDF = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
                    }
                }

                // The copy lets sorting change only the check order, while findings below keep the
                // order of result. The copy holds the same LinkInfo objects, so the destproblem
                // flag set below also shows on the items in result.
                List<LinkInfo> bookmarksToCheck = new List<LinkInfo>();
                foreach (LinkInfo item in result)
                {
                    bookmarksToCheck.Add(item);
                }
                if (Extension.GetVariable<bool>("r_bool_sort_links_before_destination_check", true)) // for performance reason
                {
                    bookmarksToCheck.Sort(new Comparison<LinkInfo>(Sort_LinkInfo));
                }

                foreach (LinkInfo item in bookmarksToCheck)
                {
                    if (!TestLinkDestination(pdf,item, inputPDF, deep_tree_scan))
                    {
                        item.LinkType |= LinkType.destproblem;
                    }
                }
                // Called once after all destinations are tested and before the document is closed.
                RemovePDICacheForThread();
                Globals.Logg.Info("destproblem check end: " + pdf);
            }

            // The XML root is built before either branch, so the saved result has at least an
            // empty root element.
            XmlDocument xmlVar = new XmlDocument();
            xmlVar.AppendChild(Globals.XmlHelper.Child(xmlVar, "root"));

            try
            {
                // inputPDF can be null here only when no document was opened; isdisposable is
                // false then, so Close is not called.
                if (isdisposable)
                {
                    inputPDF.Close(); ;
                }
            }
            catch
            {
            }

            if (!totalsOnly)
            {
                int total_counter = 0;
                int total_count = 0;
                foreach (LinkInfo item in result)
                {
                    total_counter++; total_count++;
                    // Progress is reported once every 100 items. Example: 250 items give reports
                    // at 100/250 and 200/250.
                    if (total_counter == 100)
                    {
                        total_counter = 0;
                        activity.ReportProgress(Path.GetFileName(pdf) + " (" + total_count + "/" + result.Count + ")");
                    }

                    // A link matches when the type list is non-empty, it shares a bit with the
                    // included types, holds every required bit, holds no excluded bit, and no
                    // syntax pattern was given. With a syntax pattern set, only "*" or the syntax
                    // check below can produce findings. Example: required X|Y on an item typed X
                    // alone fails.
                    bool cond = !string.IsNullOrEmpty(type_list);
                    if (typesToInclude != 0)
                        cond = cond & ((typesToInclude & item.LinkType) != 0);
                    if (typesRequired != 0)
                        cond = cond & ((typesRequired & item.LinkType) == typesRequired);
                    if (typesExcluded != 0)
                        cond = cond & ((typesExcluded & item.LinkType) == 0);
                    cond = cond & string.IsNullOrEmpty(invalid_link_syntax);

                    // The destination pattern filters only links that have a full target path;
                    // links without one keep their result.
                    if (!string.IsNullOrEmpty(destination_pattern) && !string.IsNullOrEmpty(item.FullTargetPath))
                    {
                        cond = cond && Regex.IsMatch(item.FullTargetPath, destination_pattern);
                    }

                    if (cond || type_list.Equals("*"))
                    {
                        if (!hide_err_found)
                        {
                            Extension.FindingPDF(activity, iActionParamsIndex, pdf, activity.Implementations[iActionParamsIndex].ReportSubjectI18N, true, new string[] { pdf, item.Name, item.Target });
                        }
                        if (!string.IsNullOrEmpty(save_result_to))
                        {
                            AddLinkToVar(xmlVar, item, true);
                        }
                    }
                    // The syntax check runs on the raw destination cut at the first NUL, and the
                    // cut text is what the finding shows. A link matching both "*" and this check
                    // is added to the XML twice.
                    if (!string.IsNullOrEmpty(invalid_link_syntax) && !string.IsNullOrEmpty(item.DestRaw))
                    {
                        string test = item.DestRaw;
                        if (test.Contains("\0"))
                        {
                            test = test.Substring(0, test.IndexOf("\0")); //ms pdf bug, strings are terminated by zero sometimes
                        }
                        if (Regex.IsMatch(test, invalid_link_syntax))
                        {
                            if (!hide_err_found)
                            {
                                Extension.FindingPDF(activity, iActionParamsIndex, pdf, Globals.I18N.L10N("i18n_txt_rpt_pdf_bookmark_format_problem"), false, new string[] { pdf, item.Name, test });
                            }
                            if (!string.IsNullOrEmpty(save_result_to))
                            {
                                AddLinkToVar(xmlVar, item, true);
                            }
                        }
                    }
                }
            }
            else
            {
                // A non-numeric threshold keeps 30000. The finding fires only when the bookmark
                // count exceeds it and _linkTotals has an entry for this file, and it shows that
                // entry's first value, not result.Count.
                int thresholdvalue = 30000;
                if (Globals.Misc.IsNumeric(threshold))
                {
                    thresholdvalue = Convert.ToInt32(threshold);
                }
                if (!hide_err_found)
                {
                    if (result.Count > thresholdvalue && _linkTotals.ContainsKey(pdf) && _linkTotals[pdf].Length > 0)
                    {
                        Extension.FindingPDF(activity, iActionParamsIndex, pdf, string.Format(Globals.I18N.L10N("i18n_txt_rpt_pdf_bookmark_threshold"), thresholdvalue.ToString()), false,
                            new string[] { pdf, _linkTotals[pdf][0].ToString() });
                    }
                    // The "#" entry holds a total that is attached to the run report as info; like
                    // the threshold finding, it is skipped when hide_findings is set.
                    if (_linkTotals.ContainsKey("#") && _linkTotals["#"].Length > 0)
                    {
                        _runtimeData.Reporting.UpdateInfo(((IWorkflowItem)activity).GUID, Globals.I18N.L10N("i18n_txt_rpt_pdf_bookmarks_total"), _linkTotals["#"][0].ToString());
                    }
                }
            }

            if (!string.IsNullOrEmpty(save_count_to))
            {
                // The count is for every collected bookmark, before any type, destination or
                // syntax filtering.
                Extension.SetVariable(save_count_to, result.Count.ToString());
            }
            if (!string.IsNullOrEmpty(save_result_to))
            {
                // The result variable gets the name of a second variable, which holds the XML.
                // Example: save_result_to "links" stores "links_" in links and "<root>...</root>"
                // in links_.
                Extension.SetVariable(save_result_to, save_result_to + "_");
                Extension.SetVariable(save_result_to + "_", xmlVar.OuterXml);
            }
        }
    }
}
