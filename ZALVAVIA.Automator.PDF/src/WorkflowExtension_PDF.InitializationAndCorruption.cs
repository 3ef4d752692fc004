/*
 * Loads PDF files for workflow steps, decides whether each one is corrupted or should be skipped,
 * and keeps the shared per-run state behind those decisions. Initialize creates or clears the
 * caches. InitializeLoop and CheckForCorruptedPDF then apply the ignore lists through
 * IgnoreThisDocument, open the document, test it, and record corrupted files, findings and page
 * totals. InitializeLoop also stores the opened document and a start time, which Cleanup later
 * uses to close the document, log the duration and drop the per-file link and font caches. Shared
 * collections are touched under the static ThisLock, which Initialize takes from the runtime data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Zalvavia.YAPP;
using static Zalvavia.YAPP.Tools.FontsAnalyzer;

namespace ZALVAVIA.Automator
{
    public partial class WorkflowExtension_PDF
    {
        #region # module interface implementation #

        /// <summary>
        /// Returns a document for the current thread, keyed by managed thread id so each thread has
        /// its own queue of cached entries. File names are compared in lower case, so "A.PDF" and
        /// "a.pdf" hit the same entry. On a miss the file goes to AddPDIDocumentToCache for this
        /// thread and that result is returned. The queue's initial capacity comes from
        /// r_int_max_cached_pdf, default 5; a capacity argument to Queue&lt;T&gt; does not cap how
        /// many items it holds.
        /// </summary>
        private Zalvavia.YAPP.PDIDocument GetPDIDocumenFromCache(string file)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                int threadid = System.Threading.Thread.CurrentThread.ManagedThreadId;

                // Lazy creation lets this run even before Initialize has built the dictionary.
                if (this._cachedPDIDocuments == null) this._cachedPDIDocuments = new Dictionary<int, Queue<PDICache>>();
                if (!this._cachedPDIDocuments.ContainsKey(threadid)) this._cachedPDIDocuments.Add(threadid, new Queue<PDICache>(this.Extension.GetVariable<int>("r_int_max_cached_pdf", 5)));

                // Try to use the cache first
                foreach (var cdoc in this._cachedPDIDocuments[threadid]) {
                    if (cdoc.file.ToLower().Equals(file.ToLower())) {
                        return cdoc.pdi;
                    }
                }
                return this.AddPDIDocumentToCache(file, threadid);
            }
        }

        /// <summary>
        /// Drops the current thread's queue from the dictionary; the documents in it are not closed
        /// here. A missing dictionary or thread entry leaves nothing to do, and any exception is
        /// swallowed so callers never see a failure from this step.
        /// </summary>
        private void RemovePDICacheForThread()
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                try {
                    int threadid = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    if (this._cachedPDIDocuments == null) return; // return - nothing to close
                    if (this._cachedPDIDocuments.ContainsKey(threadid)) {
                        // remove cached PDI
                        this._cachedPDIDocuments.Remove(threadid);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Stores the file in lower case so IsCorruptedPDF matches regardless of case, and skips
        /// duplicates so GetCorruptedPDFCounter counts each file once; "C:\A.pdf" and "c:\a.PDF"
        /// count as one.
        /// </summary>
        private void AddToListOfCorruptedPDFs(string file)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                if (this._corruptedOrInvalidPDFs == null) this._corruptedOrInvalidPDFs = new List<string>();
                if (!this._corruptedOrInvalidPDFs.Contains(file.ToLower())) {
                    this._corruptedOrInvalidPDFs.Add(file.ToLower());
                }
            }
        }

        /// <summary>
        /// Reports whether a file is known or found to be corrupted. Without openFileIfNecessary it
        /// is only a lookup in the corrupted list. With it, a file is opened at most once per run,
        /// tracked in _examinedFiles. Any failure in the lookup itself reports false, so an
        /// uninitialized list never marks a file corrupted.
        /// </summary>
        private bool IsCorruptedPDF(string file, bool openFileIfNecessary = false)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                try
                {
                    // Entries are stored lowered, so the lookup lowers the file as well.
                    if (this._corruptedOrInvalidPDFs.Contains(file.ToLower()))
                    {
                        return true;
                    }

                    // A file is opened only when the caller asks, it has no entry in
                    // _listHyperlinks, it has not been examined yet, it lies inside the sequence's
                    // context folder and it ends in .pdf. Unlike the corrupted list,
                    // _examinedFiles compares names with their case.
                    if (openFileIfNecessary && !this._listHyperlinks.ContainsKey(file) && !_examinedFiles.Contains(file) && this.Extension.IsFileInContextFolder(file, this.Extension.GetVariable<string>("r_sequence_path_backslash", "???"), false) && file.ToLower().EndsWith(".pdf")) {
                        // Marked before loading, so a file that throws is not reopened on a later
                        // call either.
                        _examinedFiles.Add(file);
                        PDIDocument pdi = null;
                        try
                        {
                            bool corrupted = false;
                            pdi = PDIDocument.Load(file, false, false);
                            if (pdi == null) corrupted = true;
                            // An invalid document counts as corrupted only when it has no user
                            // password and is not encrypted; otherwise the flag is set back to
                            // false.
                            if (!pdi.Valid)
                            {
                                if (!pdi.IsUserPasswordSet && !pdi.Encrypted)
                                {
                                    corrupted = true;
                                }
                                else
                                {
                                    corrupted = false;
                                }
                            }
                            // Zero or fewer pages also mean corrupted unless the file is
                            // encrypted. Example: invalid, encrypted, 0 pages stays false; valid,
                            // unencrypted, 0 pages becomes true.
                            corrupted = corrupted || (pdi.PageCount <= 0 && !pdi.Encrypted);

                            if (corrupted)
                            {
                                this.AddToListOfCorruptedPDFs(file);
                                return true;
                            }
                        }
                        catch
                        {
                            // Any load or property failure, including reading properties of a null
                            // document, counts as corrupted and is recorded.
                            this.AddToListOfCorruptedPDFs(file);
                            return true;
                        }
                        finally
                        {
                            // The document is opened only for this test, so it is closed on every
                            // path; a close failure is ignored so it cannot change the result.
                            try { if (pdi != null) pdi.Close(); } catch { }
                        }
                    }

                    // Reached for files already examined, files not eligible for opening, and
                    // files that passed the checks.
                    return false;
                }
                catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// Counts distinct corrupted files recorded so far; before Initialize the list is null,
        /// Count throws and 0 is returned.
        /// </summary>
        private int GetCorruptedPDFCounter()
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                try {
                    return _corruptedOrInvalidPDFs.Count();
                } catch {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Keeps the first filter stored for a key, so later calls with the same GUID do not
        /// replace it. The key "INIT" holds the loop-wide list from InitializeLoop; other keys are
        /// activity GUIDs.
        /// </summary>
        private void AddToIgnoredFilesFilters(string GUID, string filter)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                if (!this._ignoredFilesFilters.ContainsKey(GUID))
                {
                    this._ignoredFilesFilters.Add(GUID, filter);
                }
            }
        }

        /// <summary>
        /// An unknown key gives an empty string, so callers can test the result with IsNullOrEmpty.
        /// </summary>
        private string GetIgnoredFilesFilter(string GUID)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                if (this._ignoredFilesFilters.ContainsKey(GUID))
                {
                    return this._ignoredFilesFilters[GUID];
                }
                else
                {
                    return "";
                }
            }
        }

        private int GetIgnoredFilesCounter(string GUID)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                if (this._ignoredFilesCounters.ContainsKey(GUID))
                {
                    return this._ignoredFilesCounters[GUID];
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Creates the entry at 0 on first use and then increments it, so the first ignored file
        /// gives 1.
        /// </summary>
        private void UpdateIgnoredFilesCounters(string GUID)
        {
            lock (WorkflowExtension_PDF.ThisLock) {
                if (!this._ignoredFilesCounters.ContainsKey(GUID))
                {
                    this._ignoredFilesCounters.Add(GUID, 0);
                }
                this._ignoredFilesCounters[GUID] += 1;
            }
        }

        #endregion

        #region # PDF.INITIALIZE - Initializes additional PDF resources #

        /// <summary>
        /// Creates the Extension helper on first call. It then resets every shared collection when
        /// called with context "PDF/Initialization", or while the corrupted list is still null,
        /// which holds until the first reset. Existing collections are cleared in place rather than
        /// replaced.
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(Id = ""
            , Category = "PDF"
            , Subject = ""
            , Check = ""
            , Parameters = ""
            , LicKey = "PDF"
            )]
        public void Initialize(string context = null)
        {
            if (this.Extension == null) {
                this.Extension = new ZALVAVIA.Automator.Globals.Extension(this._profileData, this._runtimeData);
            }

            if ((context != null && context.Equals("PDF/Initialization")) || this._corruptedOrInvalidPDFs == null)
            {
                ZALVAVIA.Automator.Globals.Logg.Info("PDF initialization ---->");

                // Each locked member here uses this static field, so assigning it makes them all
                // share the runtime data's lock object.
                WorkflowExtension_PDF.ThisLock = _runtimeData.ThisLock;

                if (this._listAnnotations == null) this._listAnnotations = new Dictionary<string, List<LinkInfo>>();  else this._listAnnotations.Clear();
                if (this._listFonts == null) this._listFonts = new Dictionary<string, List<FontInfo>>();  else this._listFonts.Clear();
                if (this._listHyperlinks == null) this._listHyperlinks = new Dictionary<string, List<LinkInfo>>();  else this._listHyperlinks.Clear();
                if (this._listBookmarks == null) this._listBookmarks = new Dictionary<string, List<LinkInfo>>(); else this._listBookmarks.Clear();
                if (this._cachedPDIDocuments == null) this._cachedPDIDocuments = new Dictionary<int, Queue<PDICache>>(); else this._cachedPDIDocuments.Clear();
                if (this._linkTotals == null) this._linkTotals = new Dictionary<string, long[]>(); else this._linkTotals.Clear();
                if (this._corruptedOrInvalidPDFs == null) this._corruptedOrInvalidPDFs = new List<string>(); else this._corruptedOrInvalidPDFs.Clear();
                // Clearing _examinedFiles lets IsCorruptedPDF open each file again in the new run.
                if (this._examinedFiles == null) this._examinedFiles = new List<string>(); else this._examinedFiles.Clear();
                if (this._ignoredFilesFilters == null) this._ignoredFilesFilters = new Dictionary<string, string>(); else this._ignoredFilesFilters.Clear();
                if (this._ignoredFilesCounters == null) this._ignoredFilesCounters = new Dictionary<string, int>(); else this._ignoredFilesCounters.Clear();
            }
        }

        #endregion

        #region # PDF.CLOSE - Closes a previous opened PDF document (cleanup) #

        /// <summary>
        /// Ends work on one PDF. Unless keep_cache is true, it may mark the file's cache entry for
        /// overwrite and drops the file's link, bookmark, annotation and font caches. It then
        /// closes the document held in modParams and logs how long the file was open.
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(
              Id = "{BE786795-5DC5-4F95-BD28-A17C8ACB44EC}"
            , Category = "PDF"
            , Subject = "Hyperlinks/Bookmarks caches"
            , Check = "Cleanup"
            , Parameters = ""
            , LicKey = "PDF"
            )]
        public void Cleanup(
              IWorkflowActivity activity
            , Dictionary<string, ActionParam> modParams
            )
        {
            int actionParamsIndex = 0;
            actionParamsIndex = this.Extension.GetActionParamsIndex(activity, modParams);

            Dictionary<string, ActionParam> dynActionParameters = activity.Implementations[actionParamsIndex].ActionParameters;

            string file;
            file = this.Extension.GetParamResolved(P_PDF, dynActionParameters, modParams, false);

            bool keep_cache = ZALVAVIA.Automator.Globals.Misc.BoolFromString(this.Extension.GetParamResolved("keep_cache", dynActionParameters, modParams, false, "false"));
            if (!keep_cache) {
                // With r_baseline_optimization_do_not_write_cache set, no cache entry is written,
                // but the per-file caches below are still removed.
                if (!this._runtimeData.Get<bool>("r_baseline_optimization_do_not_write_cache", false)) {
                    // A link is external when it has a target path that differs from the file
                    // itself, ignoring case. One such hyperlink is enough, and bookmarks are then
                    // not checked, so at most one overwrite is written per file.
                    bool externalHyperlinkFound = false;
                    if (this._listHyperlinks != null && this._listHyperlinks.ContainsKey(file)) {
                        foreach (LinkInfo info in this._listHyperlinks[file]) {
                            if (!String.IsNullOrEmpty(info.FullTargetPath) && !info.FullTargetPath.Equals(file, StringComparison.InvariantCultureIgnoreCase)) {
                                this.Extension.OutBaselinOptimizationCache("overwrite", file + @"/PDF$", "PDF issue: external hyperlinks");
                                externalHyperlinkFound = true;
                                break;
                            }
                        }
                    }
                    if (this._listBookmarks != null && this._listBookmarks.ContainsKey(file) && !externalHyperlinkFound) {
                        foreach (LinkInfo info in this._listBookmarks[file]) {
                            if (!String.IsNullOrEmpty(info.FullTargetPath) && !info.FullTargetPath.Equals(file, StringComparison.InvariantCultureIgnoreCase)) {
                                this.Extension.OutBaselinOptimizationCache("overwrite", file + @"/PDF$", "PDF issue: external bookmarks");
                                break;
                            }
                        }
                    }
                }

                // Each dictionary is checked for null before use, since these may be called before
                // Initialize has created them.
                lock (ThisLock) {
                    if (this._listHyperlinks != null && this._listHyperlinks.ContainsKey(file)) this._listHyperlinks.Remove(file);
                    if (this._listBookmarks != null && this._listBookmarks.ContainsKey(file)) this._listBookmarks.Remove(file);
                    if (this._listAnnotations != null && this._listAnnotations.ContainsKey(file)) this._listAnnotations.Remove(file);
                    if (this._listFonts != null && this._listFonts.ContainsKey(file)) this._listFonts.Remove(file);
                }
            }

            // The document stored here by InitializeLoop is closed; a failure is logged with the
            // file name and does not stop the rest of the cleanup.
            if (modParams != null && modParams.ContainsKey(P_PDIDOCUMENT))
            {
                try {
                    ((Zalvavia.YAPP.PDIDocument)modParams[P_PDIDOCUMENT].Value).Close();
                }
                catch (Exception ex)
                {
                    ZALVAVIA.Automator.Globals.Logg.Error("Error closing PDI: " + file);
                    ZALVAVIA.Automator.Globals.Logg.Exc(ex);
                }
            }

            // _duration holds the open time set by InitializeLoop; a file opened five seconds ago
            // logs a duration of 00:00:05.
            if (_duration != null && _duration.ContainsKey(file)) {
                ZALVAVIA.Automator.Globals.Logg.Info("Closed: " + file + ";Duration;" + (DateTime.Now - _duration[file]).ToString());
            } else {
                ZALVAVIA.Automator.Globals.Logg.Info("Closed: " + file);
            }
            // The start time is removed so a later open of the same file starts fresh; Remove on a
            // missing key does nothing.
            lock (ThisLock) {
                _duration.Remove(file);
            }
        }

        #endregion

        #region # PDF.INITIALIZELOOP - Check if the document have to be skipped during looping #

        /// <summary>
        /// Runs at the start of each loop iteration for one PDF: it may reuse earlier validation
        /// results, skip an ignored file, or open and test the file. It signals the loop through
        /// modParams. INIT_ABORT with value "true" asks the loop to drop the file, and
        /// P_PDIDOCUMENT carries the opened document to later steps and to Cleanup.
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(
              Id = "{4A96F0F7-C0B6-46ED-84FD-E4484E6068F6}"
            , Category = "PDF"
            , Subject = "Initialization"
            , Check = "PDF loading with loop"
            , Parameters = "pdf,ignore_file_list,fast_skipping_mode,show_ignored,hide_findings,save_result_to,report_text"
            , LicKey = "PDF"
            )]
        public void InitializeLoop(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int actionParamsIndex = 0;
            actionParamsIndex = this.Extension.GetActionParamsIndex(activity, modParams);

            Dictionary<string, ActionParam> dynActionParameters = activity.Implementations[actionParamsIndex].ActionParameters;

            // Get needed parameters.
            string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, dynActionParameters, modParams);

            bool fastSkippingMode = ZALVAVIA.Automator.Globals.Misc.BoolFromString(Extension.GetParam("fast_skipping_mode", dynActionParameters, modParams, "false"));
            // show_ignored defaults to true here, and an empty value is treated as true too; in
            // CheckForCorruptedPDF it defaults to false.
            string showIgnoredRaw = Extension.GetParam("show_ignored", dynActionParameters, modParams, "true");
            if (String.IsNullOrEmpty(showIgnoredRaw)) showIgnoredRaw = "true";
            bool showIgnored = ZALVAVIA.Automator.Globals.Misc.BoolFromString(showIgnoredRaw);
            bool skipPageCheck = ZALVAVIA.Automator.Globals.Misc.BoolFromString(Extension.GetParam("skip_page_check", dynActionParameters, modParams, "false"));
            // The XFA marker list is separated by "|"; an empty value falls back to the default
            // list.
            string xfaErrorParam = Extension.GetParamResolved("xfa_corruption", dynActionParameters, modParams, false, "Please wait...|viewer may not be able to display this type of document");
            if (String.IsNullOrEmpty(xfaErrorParam)) xfaErrorParam = "Please wait...|viewer may not be able to display this type of document";
            bool hideFindings = ZALVAVIA.Automator.Globals.Misc.BoolFromString(Extension.GetParamResolved("hide_findings", dynActionParameters, modParams, false, "false"));
            string saveResultTo = Extension.GetParamResolved("save_result_to", dynActionParameters, modParams, false).Trim();
            string reportText = Extension.GetParamResolved("report_text", dynActionParameters, modParams, false).Trim();
            // The result variable is cleared first, so it stays empty when the file is neither
            // corrupted nor failing.
            if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "");

            // Test activities stop after reading parameters and clearing the result variable; no
            // file is opened.
            if (activity.IsTest)
            {
                return;
            }

            // Update ignored files filters
            if (!String.IsNullOrEmpty(ignoreList) && actionParamsIndex == 0)
            {
                this.AddToIgnoredFilesFilters("INIT", ignoreList);

                if (showIgnored)
                {
                    this._runtimeData.Reporting.UpdateInfo(activity.GUID,
                        ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignore_list_applies_to_all"),
                        String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files_filter"), ignoreList),
                        String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files"), this.GetIgnoredFilesCounter("INIT").ToString())
                        );
                }
            }

            if (modParams != null && modParams.ContainsKey(P_PDF))
            {
                // A flag left by the previous iteration is removed so it cannot drop this file.
                if (modParams.ContainsKey("INIT_ABORT")) modParams.Remove("INIT_ABORT");
                string file = modParams[P_PDF].Value.ToString();
                try
                {
                    // Records the file's last write time in sortable "s" format under file +
                    // "/PDF" before deciding whether earlier results can be reused.
                    Extension.OutBaselinOptimizationCache("overwrite", file + @"/PDF", new FileInfo(file).LastWriteTime.ToString("s"));
                    // When earlier results apply, the file is dropped from the loop and each child
                    // rule of the parent activity reuses those results for the file's URL form.
                    // Errors there are swallowed, and the method returns either way.
                    if (this.CheckPreviousPDFValidationResults(activity, file)) {
                        try {
                            ActionParam abortParam = new ActionParam();
                            abortParam.Value = "true";
                            modParams.Add("INIT_ABORT", abortParam);

                            IWorkflowCompositeItem parentActivity;
                            parentActivity = activity.Parent as IWorkflowCompositeItem;
                            var childRules = this._profileData.GetCompositeChildren(parentActivity);
                            foreach (IWorkflowItem activityEntry in childRules) {
                                file = Extension.MakeURL(file);
                                this.ReusePreviousResults(activityEntry, file);
                            }
                        }
                        catch {
                        }
                        return;
                    }
                }
                catch (Exception ex) {
                    // A failure here only means the file is not skipped; processing continues with
                    // the full check below.
                    ZALVAVIA.Automator.Globals.Logg.Error("Error in InitializeLoop - BOV preparation. File cannot be skipped.");
                    ZALVAVIA.Automator.Globals.Logg.Exc(ex);
                }

                try
                {
                    // Check, if the document have to be ignored
                    if (this.IgnoreThisDocument(activity, actionParamsIndex, file, ignoreList, false))
                    {
                        // In fast skipping mode the file is also dropped from the loop; otherwise
                        // later steps in the iteration still run for it.
                        if (fastSkippingMode) {
                            try {
                                ActionParam abortParam = new ActionParam();
                                abortParam.Value = "true";
                                modParams.Add("INIT_ABORT", abortParam);
                            } catch {
                            }
                        }

                        // Counts files skipped by the loop-wide list. Once this "INIT" counter
                        // exists, IgnoreThisDocument adds the "INIT" filter to the rule reports.
                        this.UpdateIgnoredFilesCounters("INIT");
                        if (showIgnored)
                        {
                            this._runtimeData.Reporting.UpdateInfo(activity.GUID,
                                ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignore_list_applies_to_all"),
                                String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files_filter"), ignoreList),
                                String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files"), this.GetIgnoredFilesCounter("INIT").ToString())
                                );
                        }
                        ZALVAVIA.Automator.Globals.Logg.Info(String.Format("Rule {0} - Ignored file: {1}", activity.Name, file));
                        return;
                    }

                    // Check, whether the PDF document exists or not 
                    ActionParam param = new ActionParam();
                    // Loading happens after the ignore check, so ignored files are never opened
                    // here. The document is stored in modParams for later steps and closed by
                    // Cleanup.
                    param.Value = Zalvavia.YAPP.PDIDocument.Load(file, false, false);
                    modParams.Add(P_PDIDOCUMENT, param);
                    ZALVAVIA.Automator.Globals.Logg.Info("Opened: " + file);
                    // An existing open time is replaced, so Cleanup logs the duration of the
                    // latest open only.
                    lock (ThisLock) {
                        if (_duration.ContainsKey(file)) _duration.Remove(file);
                        _duration.Add(file, DateTime.Now);
                    }

                    PDIDocument pdi = (PDIDocument)param.Value;
                    // Uses the same rules as IsCorruptedPDF, plus a page content test unless
                    // skip_page_check is set. Any exception, including reading properties of a
                    // null document, marks the file corrupted.
                    bool corrupted = false;
                    try {
                        if (pdi == null) corrupted = true;
                        if (!pdi.Valid)
                        {
                            if (!pdi.IsUserPasswordSet && !pdi.Encrypted)
                            {
                                corrupted = true;
                            }
                            else
                            {
                                corrupted = false;
                            }
                        }
                        corrupted = corrupted || (pdi.PageCount <= 0 && !pdi.Encrypted);
                        if (!skipPageCheck)
                        {
                            corrupted = corrupted || this.CheckInvalidPageContent(pdi);
                        }
                    } catch {corrupted = true;}

                    // check for specfic XFA corruption
                    try {
                        // The XFA test runs only on files that passed the checks above, and its
                        // result replaces the flag. If it throws, the error is logged and the file
                        // stays not corrupted.
                        if (!corrupted) {
                            List<string> keywords = xfaErrorParam.Split(new char[1] { '|' }).ToList(); // e.g. "Please wait...|viewer may not be able to display this type of document"
                            corrupted = this.IsCorrruptedXFA(pdi, keywords);
                        }
                    } catch (Exception ex) {
                        ZALVAVIA.Automator.Globals.Logg.Error("Error checking for being a corrupted XFA document: " + file);
                        ZALVAVIA.Automator.Globals.Logg.Exc(ex);
                    }

                    if (corrupted)
                    {
                        // The finding's last argument is report_text when given, otherwise the
                        // file path; hide_findings suppresses both.
                        this.AddToListOfCorruptedPDFs(file);
                        if (!hideFindings && String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, file);
                        if (!hideFindings && !String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, reportText);
                        
                        if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "corrupted");
                    }
                    else
                    {
                        // Reading, adding and writing the shared page total run under one lock so
                        // parallel iterations cannot lose counts; a total of 120 plus a 15-page
                        // file gives 135.
                        lock (ThisLock) {
                            double tempCounter = this.Extension.GetVariable<double>("r_pdf_total_pages", 0);
                            tempCounter = tempCounter + pdi.PageCount;
                            this.Extension.SetVariable<double>("r_pdf_total_pages", tempCounter);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when loading or storing the document throws; the file is treated as
                    // corrupted, reported and dropped from the loop.
                    this.AddToListOfCorruptedPDFs(file);
                    if (!hideFindings && String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, file);
                    if (!hideFindings && !String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, reportText);

                    ZALVAVIA.Automator.Globals.Logg.Error("Error in PDF analysis (initializing loop): " + file);
                    ZALVAVIA.Automator.Globals.Logg.Exc(ex);
                    
                    if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "corrupted");

                    // remove PDF from iteration cycle
                    ActionParam abortParam = new ActionParam();
                    abortParam.Value = "true";
                    modParams.Add("INIT_ABORT", abortParam);
                }
            }
        }

        #endregion

        #region # PDF.CheckForCorruptedPDF - Checks if the PDF document is corrupted or not #

        /// <summary>
        /// Tests one PDF outside a loop with the same rules as InitializeLoop, reusing the document
        /// already in modParams when present. It never asks a loop to drop the file and does not
        /// touch the "INIT" counter. The result variable ends empty when the file is fine,
        /// "corrupt" when it is not, "Error checking document." when the XFA test fails, or "!"
        /// plus the exception message.
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(
              Id = "{6264DA87-E2CB-4E7D-8B44-D4C73073D890}"
            , Category = "PDF"
            , Subject = "Initialization"
            , Check = "PDF loading without loop"
            , Parameters = "pdf,ignore_file_list,show_ignored,hide_findings,save_result_to,report_text"
            , LicKey = "PDF"
            )]
        public void CheckForCorruptedPDF(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int actionParamsIndex = 0;
            actionParamsIndex = this.Extension.GetActionParamsIndex(activity, modParams);

            Dictionary<string, ActionParam> dynActionParameters = activity.Implementations[actionParamsIndex].ActionParameters;

            // Get needed parameters.
            string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, dynActionParameters, modParams);
            string file;
            // Resolved from the parameters here, while InitializeLoop reads the file from
            // modParams.
            file = Extension.GetParamResolved(P_PDF, dynActionParameters, modParams, false);

            bool showIgnored = ZALVAVIA.Automator.Globals.Misc.BoolFromString(Extension.GetParam("show_ignored", dynActionParameters, modParams, "false"));
            bool skipPageCheck = ZALVAVIA.Automator.Globals.Misc.BoolFromString(Extension.GetParam("skip_page_check", dynActionParameters, modParams, "false"));
            bool hideFindings = ZALVAVIA.Automator.Globals.Misc.BoolFromString(Extension.GetParamResolved("hide_findings", dynActionParameters, modParams, false, "false"));
            string saveResultTo = Extension.GetParamResolved("save_result_to", dynActionParameters, modParams, false).Trim();
            string reportText = Extension.GetParamResolved("report_text", dynActionParameters, modParams, false).Trim();
            string xfaErrorParam = Extension.GetParamResolved("xfa_corruption", dynActionParameters, modParams, false, "Please wait...|viewer may not be able to display this type of document");
            if (String.IsNullOrEmpty(xfaErrorParam)) xfaErrorParam = "Please wait...|viewer may not be able to display this type of document";
            if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "");
            
            // Ignored files and names not ending in .pdf (any case) return before the test-mode
            // check, so the ignore reporting in IgnoreThisDocument also runs for test activities.
            if (this.IgnoreThisDocument(activity, actionParamsIndex, file, ignoreList, showIgnored) || !file.EndsWith(@".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            if (activity.IsTest)
            {
                return;
            }

            Zalvavia.YAPP.PDIDocument pdi = null;
            bool bClosePDFDocument = false;
            try
            {
                if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
                {
                    pdi = Zalvavia.YAPP.PDIDocument.Load(file, false, false);
                    bClosePDFDocument = true; // remember we opened it so we also have to close it afterwards
                }
                else
                {
                    // A document already opened by InitializeLoop is used as is and left open for
                    // Cleanup.
                    pdi = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
                }
                
                bool corrupted = false;
                // Uses the same corruption rules as InitializeLoop; a null document or any
                // property failure marks the file corrupted.
                try {
                    if (pdi == null) corrupted = true;
                    if (!pdi.Valid)
                    {
                        if (!pdi.IsUserPasswordSet && !pdi.Encrypted)
                        {
                            corrupted = true;
                        }
                        else
                        {
                            corrupted = false;
                        }
                    }
                    corrupted = corrupted || (pdi.PageCount <= 0 && !pdi.Encrypted);
                    if (!skipPageCheck)
                    {
                        corrupted = corrupted || this.CheckInvalidPageContent(pdi);
                    }
                } catch {corrupted = true;}

                // check for specfic XFA corruption
                try {
                    if (!corrupted) {
                        List<string> keywords = xfaErrorParam.Split(new char[1] { '|' }).ToList(); // e.g. "Please wait...|viewer may not be able to display this type of document"
                        corrupted = this.IsCorrruptedXFA(pdi, keywords);
                    }
                } catch (Exception ex) {
                    ZALVAVIA.Automator.Globals.Logg.Error("Error checking for being a corrupted XFA document: " + file);
                    ZALVAVIA.Automator.Globals.Logg.Exc(ex);
                    // The flag stays false in this case, so this text remains the final result.
                    if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "Error checking document.");
                }

                if (corrupted)
                {
                    this.AddToListOfCorruptedPDFs(file);
                    if (!hideFindings && String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, file);
                    if (!hideFindings && !String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, reportText);

                    // This step writes "corrupt", while InitializeLoop writes "corrupted".
                    if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "corrupt");
                }
                else
                {
                    lock (ThisLock)
                    {
                        // The same locked page total update as in InitializeLoop.
                        double tempCounter = this.Extension.GetVariable<double>("r_pdf_total_pages", 0);
                        tempCounter = tempCounter + pdi.PageCount;
                        this.Extension.SetVariable<double>("r_pdf_total_pages", tempCounter);
                    }
                }

                try
                {
                    if (bClosePDFDocument) pdi.Close(); // close PDFDocument if it was opened by this function only
                }
                catch { }
            }
            catch (Exception ex)
            {
                // If Load itself throws, bClosePDFDocument is still false, so no close is
                // attempted below.
                this.AddToListOfCorruptedPDFs(file);
                if (!hideFindings && String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, file);
                if (!hideFindings && !String.IsNullOrEmpty(reportText)) this.Extension.FindingPDF(activity, actionParamsIndex, file, ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), false, reportText);
 
                ZALVAVIA.Automator.Globals.Logg.Error("Error in PDF analysis: " + file);
                ZALVAVIA.Automator.Globals.Logg.Exc(ex);
                
                // A load failure with the message "File not found" stores "!File not found".
                if (!String.IsNullOrEmpty(saveResultTo)) Extension.SetVariable<string>(saveResultTo, "!" + ex.Message);
                
                try
                {
                    if (bClosePDFDocument) pdi.Close(); // close PDFDocument if it was opened by this function only
                }
                catch { } 
            }
        }

        #endregion

        #region # PDF.INITIALIZATIONONLY - Forces this WorkflowExtension to load #

        [Export("MethodExport"), WorkflowExtensionExport(
              Id = "{1721A43B-2980-4B4E-A6FD-39086D94AABD}"
            , Category = "PDF"
            , Subject = "Initialization"
            , Check = "Init/Reset PDF extension module"
            , Parameters = ""
            , LicKey = "PDF"
            )]
        public void InitializationOnly(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Returns at once; the step does no work of its own.
            return;
        }

        #endregion
        
        /// <summary>
        /// Decides whether a file is skipped by a comma-separated ignore list. Outside loop
        /// initialization it also applies the loop-wide "INIT" list and reports the counts. Files
        /// already recorded as corrupted are never ignored, because both lists are skipped for
        /// them.
        /// </summary>
        public bool IgnoreThisDocument(IWorkflowActivity activity, int implementationIndex, string file, string ignoreList, bool showIgnored = false)
        {
            // Corrupted PDFs are not matched against the ignore lists
            bool corrupted = this.IsCorruptedPDF(file);
            bool ignore = false;

            // Check, if the document have to be ignored per ignore_file_list
            if (!String.IsNullOrEmpty(ignoreList) && !corrupted)
            {
                // An invalid pattern throws and leaves ignore as it was, false unless an earlier
                // item matched.
                try {

                    // Runtime variables are resolved first; a list that resolves to empty ignores
                    // nothing.
                    ignoreList = this._runtimeData.ResolveVariables(ignoreList, false);
                    if (!String.IsNullOrEmpty(ignoreList)) {
                        // Items are not trimmed, so in "a, b" the second item is " b" with its
                        // leading space. With the list "draft,RegEx:_old\.pdf$", "C:\x\Draft1.pdf"
                        // is ignored by a case-insensitive substring match and "C:\x\rep_old.pdf"
                        // by the regex; the first match wins.
                        foreach (string item in ignoreList.Split(new char[1] { ',' }))
                        {
                            if (item.StartsWith(@"RegEx:"))
                            {
                                // Profile variables are resolved in the item, then every "RegEx:"
                                // text in it is removed, not only the prefix. The pattern matches
                                // case-sensitively, unlike plain items.
                                Regex r = new Regex(this._profileData.ResolveVariables(item, true).Replace("RegEx:", ""));
                                if (r.IsMatch(file))
                                {
                                    ignore = true;
                                    break;
                                }
                                continue;
                            }
                            if (item.StartsWith(@"[regex]"))
                            {
                                Regex r = new Regex(this._profileData.ResolveVariables(item, true).Replace("[regex]", ""));
                                if (r.IsMatch(file)) {
                                    ignore = true;
                                    break;
                                }
                                continue;
                            }
                            // Plain items match as case-insensitive substrings anywhere in the
                            // path, so "tmp" also matches "C:\tmpdata\a.pdf".
                            if (file.ToLower().Contains(item.ToLower()))
                            {
                                ignore = true;
                                break;
                            }
                        }
                    }

                }
                catch { }
            }

            // When activity.IsLoopInit is true, only the list passed in is applied, and nothing is
            // logged or reported here.
            if (!activity.IsLoopInit)
            {
                if (ignore) ZALVAVIA.Automator.Globals.Logg.Info(String.Format("Rule {0} / Impl {1} - Ignored file: {2}", activity.Name, implementationIndex, file));
                // Only the first implementation registers and counts, so a rule with several
                // implementations counts each ignored file once.
                if (showIgnored && implementationIndex == 0) {
                    if (!String.IsNullOrEmpty(ignoreList)) {
                        this.AddToIgnoredFilesFilters(activity.GUID, ignoreList);
                        if (ignore) this.UpdateIgnoredFilesCounters(activity.GUID);
                        // The "INIT" counter exists only after InitializeLoop has ignored at least
                        // one file; its filter is then appended to the list shown. The count shown
                        // is the "INIT" total plus this rule's own.
                        if (this._ignoredFilesCounters.ContainsKey("INIT")) {
                            ignoreList = ignoreList + "," + GetIgnoredFilesFilter("INIT");
                        }
                        int corruptedCounter = this.GetCorruptedPDFCounter();
                        this._runtimeData.Reporting.UpdateInfo(activity.GUID,
                            ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignore_list"),
                            String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files_filter"), ignoreList),
                            String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files"), (this.GetIgnoredFilesCounter("INIT") + this.GetIgnoredFilesCounter(activity.GUID)).ToString()),
                            String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files_corrupted"), corruptedCounter.ToString())
                            );
                    }
                    else if (this.GetCorruptedPDFCounter() > 0)
                    {
                        // Without a rule list, only the corrupted count is reported, and only when
                        // it is above zero.
                        this._runtimeData.Reporting.UpdateInfo(activity.GUID,
                            ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignore_corrupted_list"),
                            String.Format(ZALVAVIA.Automator.Globals.I18N.L10N("i18n_txt_rpt_pdf_ignored_files_corrupted"), this.GetCorruptedPDFCounter().ToString())
                            );
                    }
                }

                // The loop-wide list is applied in every rule as well, so a file skipped at loop
                // start is also skipped per rule; both regex prefixes are stripped in one step.
                // This also replaces ignoreList, so the rule's own list is not used after this
                // point.
                ignoreList = this.GetIgnoredFilesFilter("INIT");
                if (!String.IsNullOrEmpty(ignoreList) && !corrupted)
                {
                    try
                    {
                        foreach (string item in ignoreList.Split(new char[1] { ',' }))
                        {
                            if (item.StartsWith(@"RegEx:") || item.StartsWith(@"[regex]"))
                            {
                                Regex r = new Regex(this._profileData.ResolveVariables(item, true).Replace("RegEx:", "").Replace("[regex]", ""));
                                if (r.IsMatch(file))
                                {
                                    ignore = true;
                                    break;
                                }
                                continue;
                            }
                            if (file.ToLower().Contains(item.ToLower()))
                            {
                                ignore = true;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }

            // True when either list matched and the file is not recorded as corrupted.
            return ignore;
        }
    }
}
