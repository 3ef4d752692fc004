/*
 * Runs one workflow step by passing each of its configured actions, in key order, to extensions
 * exported through System.ComponentModel.Composition whose metadata id matches the action's
 * MetaId. The step's configuration is also saved to and loaded from profile XML. Run decides
 * whether the step executes on the calling thread or on a new thread registered with the
 * container's thread manager, then links findings to affected activities.
 * InvokeRuleImplementations walks Implementations, applying conditions, enabled flags,
 * breakpoints, PreviousImpl ordering and NextImpl chaining, and uses CheckInitialization to
 * initialize each extension category once per container. State shared across threads (suspension,
 * loop counters, reporting, initialized extensions) is guarded by the static lock and the
 * container's ThisLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using System.IO;
using System.Drawing;
using ZALVAVIA.Automator.Globals;
using System.Globalization;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// An extension rule
    /// </summary>
    [Serializable]
    public class WorkflowActivity : WorkflowItem , IWorkflowActivity
    {
        /// <summary>
        /// Static, so one lock object is shared by every activity instance; it serializes creating
        /// a thread and registering it with the thread manager across concurrent Run calls.
        /// </summary>
        private static object _lock = new Object();

        #region Data Properties

        public int Severity { get; set; }
        /// <summary>
        /// When true and the parent is a WorkflowLoop, running this activity also drives one pass
        /// of the loop body, counts a completion and increments the loop's Counter.
        /// </summary>
        public bool IsLoopInit { get; set; }
        public string Help { get; set; }
        public string ShortText { get; set; }
        public string ReportName { get; set; }
        public string ReportTitle { get; set; }
        public string ReportStyle { get; set; }
        /// <summary>
        /// Report column headers; SaveToXml joins them with "|", and LoadFromXml rebuilds them from
        /// localized resources, one entry per "|"-separated part.
        /// </summary>
        public string[] ReportColumns { get; set; }
        public bool IsAccumulativeCounting { get; set; }
        /// <summary>
        /// Key of the implementation currently being dispatched; it stays -1 until the first match
        /// and is set right before each extension call, so the extension can tell which
        /// implementation's parameters apply.
        /// </summary>
        public int ActualParamIndex { get; set; }
        /// <summary>
        /// Comma-separated GUIDs of other activities; Run splits on "," and skips blank entries.
        /// </summary>
        public string OtherActivitiesAffected { get; set; }
        /// <summary>
        /// Set after an inline loop pass reports an error through its ref flag; nothing in this
        /// class resets it.
        /// </summary>
        public bool IsLoopExit { get; set; }
        /// <summary>
        /// Debug selection: when non-empty, implementations are skipped until the one with this
        /// InternalId is reached, and the field is then cleared so the implementations after it run
        /// normally.
        /// </summary>
        private string _debugRunSelectedImpl { get; set; }
        /// <summary>
        /// Debug flag: when true, InvokeRuleImplementations leaves its loop after the first
        /// implementation that matched an export, and Run does not run the loop body for a
        /// loop-init item.
        /// </summary>
        private bool _debugStopAfterImpl { get; set; }

        #endregion

        #region IWorkflowActivity Members

        /// <summary>
        /// Keys are assigned 0, 1, 2… in document order by LoadFromXml; execution and saving order
        /// by key, and the keys also name the resx entries for report subjects.
        /// </summary>
        public Dictionary<int, WorkflowAction> Implementations { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor for a new extension rule object
        /// </summary>
        public WorkflowActivity()
        {
            // -1 marks that no implementation has been dispatched yet.
            ActualParamIndex = -1;
            Help = "";
            ReportName = "";
            ReportStyle = "";
            ReportTitle = "";
            OtherActivitiesAffected = "";
            ShortText = "";
            Severity = 1;
            // These defaults match the fallbacks LoadFromXml uses when the attributes are missing.
            IsAccumulativeCounting = true;
            // Starts empty so Run and SaveToXml can iterate without a null check.
            Implementations = new Dictionary<int, WorkflowAction>();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="rule">An extension rule object to copy</param>
        public WorkflowActivity(IWorkflowActivity rule)
            : base(rule as WorkflowItem)
        {
            Help = rule.Help;
            ReportName = rule.ReportName;
            ReportStyle = rule.ReportStyle;
            ReportTitle = rule.ReportTitle;
            Severity = rule.Severity;
            ActualParamIndex = rule.ActualParamIndex;
            OtherActivitiesAffected = rule.OtherActivitiesAffected;
            IsAccumulativeCounting = rule.IsAccumulativeCounting;
            IsLoopInit = rule.IsLoopInit;
            // Clone gives the copy its own array, so editing the copy's columns leaves the source
            // untouched; a null source leaves ReportColumns null here.
            if (rule.ReportColumns != null) ReportColumns = rule.ReportColumns.Clone() as string[];
            ShortText = rule.ShortText;

            // Each action is rebuilt through the WorkflowAction copy constructor under its
            // original key, so execution order and the resx subject keys carry over.
            Implementations = new Dictionary<int, WorkflowAction>();
            foreach (KeyValuePair<int, WorkflowAction> item in rule.Implementations)
            {
                Implementations.Add(item.Key, new WorkflowAction(item.Value));
            }
        }

        #endregion

        #region Main Processing Method

        /// <summary>
        /// The processing method, will be called by WorkflowLoop and is called for delegated runs, e.g in the debug environment
        /// </summary>
        /// <param name="modParams">A dictionary containing the current set of modifiable parameters</param>
        /// <param name="parent">Optional - the parent element (e.g. a workflow loop), if not null the calling code must ensure that parameters 
        /// are initialized, checks / etc. were executed etc.</param>
        public void Run(Dictionary<string, ActionParam> modParams, IWorkflowCompositeItem parent)
        {
            // A delegated run can arrive without its own profile or runtime context and then
            // borrows the parent's; when either is unset, the parent must be a
            // WorkflowCompositeItem, otherwise the cast yields null.
            if (ProfileData == null) ProfileData = (parent as WorkflowCompositeItem).ProfileData;
            if (RuntimeData == null) RuntimeData = (parent as WorkflowCompositeItem).RuntimeData;

            // A breakpoint suspends the whole profile before anything runs, so the check below
            // returns at once and later items see the suspension as well.
            if (IsBreakPoint)
                ProfileData.IsSuspended = true;

            // For a disabled item, CheckResumeStatus is called before the skip test, which then
            // reads IsEnabled again.
            if (!IsEnabled)
                CheckResumeStatus();

            // On this early return nothing runs, not even the affected-activity linking, and any
            // debug selection stays in place for the next call.
            if (!IsEnabled || ProfileData.IsSuspended)
                return;

            //don't run WBS items in main method
            if (References != null && References.Contains("RESUME") && parent != null)
                return;

            // A linked activity whose external rule could not be loaded is left with no
            // implementations; this is reported as a finding, but execution continues.
            if (!string.IsNullOrEmpty(LinkedTo))
            {
                if (Implementations.Count == 0)
                {//Linked item not found!
                    AddFinding(I18N.L10N("i18n_rule_error_processing"), "Workflow definition error: Linked external item not found!");
                }
            }

            // Parallel execution needs configured threads, RunParallel on both this item and its
            // parent, and either a parent that is not a loop or this item being the loop init;
            // when all hold, poll every 100 ms until a thread slot is free.
            if (RuntimeData.Container.ThreadManager.MaxThreads > 0 && this.RunParallel && parent != null && parent.RunParallel && (!(parent is WorkflowLoop) || (IsLoopInit)))
            {
                while (RuntimeData.Container.ThreadManager.IsThreadLimitReached())
                {
                    Thread.Sleep(100);
                }
            }

            // The same conditions are checked again together with a free slot; if another thread
            // took the slot between the wait and this test, execution falls back to the inline
            // branch below.
            if (RuntimeData.Container.ThreadManager.MaxThreads > 0 && this.RunParallel && parent != null && parent.RunParallel && (!(parent is WorkflowLoop) || (IsLoopInit)) && !RuntimeData.Container.ThreadManager.IsThreadLimitReached())
            {
                // The thread is created and registered by its id under the shared lock before
                // Start, so the manager counts it before it can finish and remove itself.
                lock (_lock)
                {
                    Thread t = new Thread(ParallelWorker);
                    RuntimeData.Container.ThreadManager.AddThreadId(t.ManagedThreadId, t);
                    // A thread start takes a single object, so ThreadParams bundles the id, the
                    // parameters and the parent for ParallelWorker.
                    ThreadParams o = new ThreadParams(t.ManagedThreadId, modParams, parent);
                    t.Start(o);
                }
            }
            else
            {
                // Inline path: runs the implementations on the calling thread, then runs one loop
                // pass when this item initializes its parent loop.
                InvokeRuleImplementations(modParams);
                if (parent is WorkflowLoop && IsLoopInit && !_debugStopAfterImpl)
                {
                    // err is set by the loop body on failure; a true value marks IsLoopExit.
                    bool err = false;
                    (parent as WorkflowLoop).RunLoopBody(modParams, ref err);
                    if (err) IsLoopExit = true;
                    (parent as WorkflowLoop).IncrementCompletions();
                    // Counter is incremented under the container lock because parallel workers
                    // update the same loop's counter.
                    lock (RuntimeData.Container.ThisLock)
                    {
                        (parent as WorkflowLoop).Counter++;
                    }
                }
            }

            // With no affected activities, the debug selection is cleared and the method ends
            // here.
            if (string.IsNullOrEmpty(OtherActivitiesAffected))
            {
                SetDebugImplementation("", false);
                return;
            }

            // Example: "a, ,b" yields "a", " " and "b"; the blank middle entry is skipped after
            // trimming.
            foreach (string affectedRuleGuid in OtherActivitiesAffected.Split(','))
            {
                ActivityResults ar = null;
                if (string.IsNullOrEmpty(affectedRuleGuid.Trim()))
                {
                    continue;
                }
                try
                {
                    // Looks up the results stored under this activity's own GUID; if the lookup
                    // throws, the error is logged and the loop moves to the next entry.
                    ar = RuntimeData.Reporting.GetActivityResults(GUID);
                }
                catch (Exception ex)
                {
                    Logg.Error("Rule " + Name + ": Error setting result for affected rule:" + affectedRuleGuid);
                    Logg.Exc(ex);
                    continue;
                }

                // A hyperlink finding is added to the affected activity only when this lookup has
                // at least one finding; the link target is the main report's file name followed by
                // "#" and this activity's GUID.
                if (ar.FindingsCounter > 0)
                {
                    try
                    {
                        RuntimeData.Reporting.AddFindingHyperlink(affectedRuleGuid, I18N.L10N("i18n_rule_triggered_affected_rules"), Path.GetFileName(RuntimeData.Reporting.GetMainReportFilePath()) + "#" + GUID,
                                                I18N.L10N(ProfileData.GetActivity(GUID).Name), "");
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, so the remaining affected entries are
                        // still processed.
                        Logg.Error("Error adding hyperlink to affected rule(s) " + Name);
                        Logg.Exc(ex);
                    }
                }
            }

            // Clears the debug selection and stop flag after a full Run, so the next run executes
            // all implementations again.
            SetDebugImplementation("", false);
        }

        /// <summary>
        /// Worker for Parallel tasks
        /// </summary>
        /// <param name="o"></param>
        private void ParallelWorker(object o)
        {
            // The object is always the ThreadParams built in Run.
            ThreadParams p = (ThreadParams)o;
            try
            {
                // Mirrors the inline branch without the error flag; it also reports a "<" progress
                // step unless the parameters carry INIT_ABORT.
                InvokeRuleImplementations(p.ModParams);
                if (p.Parent is WorkflowLoop && IsLoopInit)
                {
                    (p.Parent as WorkflowLoop).RunLoopBody(p.ModParams);
                    (p.Parent as WorkflowLoop).IncrementCompletions();
                    if (!p.ModParams.ContainsKey("INIT_ABORT"))
                        ReportProgressStep(this, -1, -1, "<");
                    lock (RuntimeData.Container.ThisLock)
                    {
                        (p.Parent as WorkflowLoop).Counter++;
                    }
                }
                // The thread slot is released here on success and in the catch block on an
                // exception.
                RuntimeData.Container.ThreadManager.RemoveThreadId(p.ThreadId);
            }
            catch (Exception ex)
            {
                // Any exception marks the activity aborted and frees the thread slot, so Runs
                // polling for a free slot can continue.
                IsAborted = true;
                RuntimeData.Container.ThreadManager.RemoveThreadId(p.ThreadId);
                // For a loop-init item the loop Counter is still incremented on failure, so the
                // counter advances for this pass even though it failed.
                if (p.Parent is WorkflowLoop && IsLoopInit)
                {
                    Logg.Error(ex.Message);
                    lock (RuntimeData.Container.ThisLock)
                    {
                        (p.Parent as WorkflowLoop).Counter++;
                    }
                }
            }
        }

        /// <summary>
        /// Invokation of rule implementations, will be used by the processing thread methods
        /// </summary>
        /// <param name="modParams">A current set of modifyable </param>
        private void InvokeRuleImplementations(Dictionary<string, ActionParam> modParams)
        {
            // Both flags are reset first, so a skipped or failed pass does not keep a completion
            // from an earlier run.
            IsCompleted = false;
            Skipped = false;

            // Unmet dependencies mark the item Skipped and return before any implementation runs,
            // before completion marking and before the completion counter is updated.
            if (!CheckDependenciesOnWBS(this, modParams))
            {
                Skipped = true;
                return;
            }

            // The resume-point snapshot is skipped once an implementation has ended the workflow
            // by storing "[End Workflow]" as the resume target.
            if (!this.ProfileData.Get<string>("p_profile_resume_at", "").Equals("[End Workflow]"))
            {
                // At a resume point this GUID is stored as the resume target, then runtime and
                // profile variables and a report snapshot are saved; the setting is cleared
                // afterwards, so the GUID persists only in the saved files.
                if (IsResumePoint)
                {
                    // the workflow should resume here
                    if (ProfileData.Settings.ContainsKey("p_profile_resume_at"))
                        ProfileData.Settings["p_profile_resume_at"].Value = GUID;
                    else
                        ProfileData.Settings.Add("p_profile_resume_at", new ProfileSetting(LicenseLevel.ENTERPRISE, GUID));

                    RuntimeData.Set<bool>("r_is_configured_resumepoint", true);
                    RuntimeData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "RuntimeVariables.xml"));
                    ProfileData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "ProfileVariables.xml"));
                    RuntimeData.Reporting.SaveReportSnapshot("", true, false, false);
                    Logg.Info("Rule says: Snapshot taken (for resuming right here)");
                    ReportProgressMain("SnapshotInfo:" + GUID);
                    ProfileData.Settings["p_profile_resume_at"].Value = "";
                }
            }


            // nextImpl holds the InternalId that the next run implementation must have; empty
            // means any eligible one may run. It is taken from the NextImpl of the last
            // implementation that completed.
            string nextImpl = "";
            // Runs in ascending key order; for example, keys 2, 0, 1 execute as 0, 1, 2.
            foreach (KeyValuePair<int, WorkflowAction> item in Implementations.OrderBy((entry) => entry.Key))
            {

                // Cleared before anything is evaluated, so a skipped implementation does not carry
                // a completion from a previous run into PreviousImpl checks.
                item.Value.IsCompleted = false;

                // In debug selection mode, implementations before the selected one are passed over
                // without changing their nextImpl handling.
                if (!string.IsNullOrEmpty(_debugRunSelectedImpl))
                {
                    if (!item.Value.InternalId.Equals(_debugRunSelectedImpl))
                    {
                        continue;
                    }
                    else
                    {
                        _debugRunSelectedImpl = "";
                    }
                }

                // A breakpoint on an implementation suspends the profile; the enabled/suspended
                // test below then skips this and every later implementation.
                if (item.Value.IsBreakPoint)
                    ProfileData.IsSuspended = true;

                // When the condition fails and this implementation was the required next one, the
                // requirement is dropped so later implementations may run; a different pending
                // nextImpl is kept.
                if (!EvaluateConditionEx(item.Value.Condition, item.Value.ConditionHelp, modParams))
                {
                    if (!string.IsNullOrEmpty(nextImpl))
                    {
                        if (nextImpl.Equals(item.Value.InternalId))
                            nextImpl = ""; //ignore on. theres another chance in the ordered listing that follows          
                    }

                    continue;//if the condition is not met,
                }

                // The same release of a pending nextImpl applies to disabled implementations and
                // to those reached after a suspension.
                if (!item.Value.IsEnabled || ProfileData.IsSuspended)
                {
                    if (!string.IsNullOrEmpty(nextImpl))
                    {
                        if (nextImpl.Equals(item.Value.InternalId))
                            nextImpl = ""; //ignore on. theres another chance in the ordered listing that follows          
                    }

                    continue; //skip disabled implementations and everything after a suspension
                }

                // An implementation with a predecessor only runs after that predecessor completed
                // earlier in this run; a PreviousImpl id that matches no implementation is
                // tolerated, as in CanExecute.
                if (!string.IsNullOrEmpty(item.Value.PreviousImpl))
                {
                    WorkflowAction prev = GetImpl(item.Value.PreviousImpl);
                    if (prev != null && !prev.IsCompleted)
                        continue;//this is a way to prevent that implementations are executed prior to the one they are dependent on
                    //this is ensured by checking the implementation completion status. 
                }
                // abort means an export matched this MetaId: it is set after a dispatch attempt,
                // successful or not, and after a license rejection. If it is still false after
                // both searches, no extension was found.
                bool abort = false;
                // Class exports are searched first; the first export whose metadata Id array
                // contains MetaId is used. The metadata arrays are parallel, so index n also
                // selects LicKey, Category and Subject.
                foreach (var fileImpl in ProfileData.MyContainer.CC.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>())
                {
                    for (int n = 0; n < fileImpl.Metadata.Id.Length; n++)
                    {
                        if (fileImpl.Metadata.Id[n].Equals(item.Value.MetaId))
                        {
                            // A non-empty license key is enforced unless the license is a mockup;
                            // "*" grants every extension, otherwise the licensed string must
                            // contain the key as a substring.
                            if (!string.IsNullOrEmpty(fileImpl.Metadata.LicKey[n]) && !EngineContainer.LicenseData.IsMockup)
                            {
                                if (!EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Equals("*") &&
                                    !EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Contains(fileImpl.Metadata.LicKey[n]))
                                {
                                    RuntimeData.Reporting.AddFinding(GUID, I18N.L10N("i18n_rule_not_licensed_subject"), I18N.L10N("i18n_rule_not_licensed_text"));
                                    abort = true;
                                    break;
                                }
                            }
                            ActualParamIndex = item.Key;
                            // Inside loops, the current implementation key is published to the
                            // shared parameters as r_implementationindex, and an existing entry is
                            // updated in place.
                            if (IsLoopContext && modParams != null)
                            {
                                ActionParam p = new ActionParam();
                                p.Name = "r_implementationindex";
                                p.Value = item.Key;
                                if (modParams.ContainsKey("r_implementationindex"))
                                    modParams["r_implementationindex"].Value = item.Key;
                                else
                                    modParams.Add("r_implementationindex", p);
                            }

                            try
                            {
                                // CanExecute can still reject the call because of suspension or
                                // the NextImpl chain; the export still counts as matched, so no
                                // "module not found" finding is raised.
                                if (CanExecute(Implementations[item.Key], nextImpl))
                                {
                                    // Makes sure the extension's category/subject is initialized
                                    // once per container before its first call.
                                    CheckInitialization(fileImpl.Metadata.Category[n] + "/" + fileImpl.Metadata.Subject[n]);
                                    fileImpl.Value.Run(this, modParams);
                                    // The optional out_file and out_var parameters are resolved
                                    // against modParams after the run and passed to Extension
                                    // helpers.
                                    if (Implementations[item.Key].ActionParameters.ContainsKey("out_file"))
                                    {
                                        var eout = new Extension(ProfileData, RuntimeData);
                                        eout.OutFile(eout.GetParamResolved("out_file", Implementations[item.Key].ActionParameters, modParams));
                                    }
                                    if (Implementations[item.Key].ActionParameters.ContainsKey("out_var"))
                                    {
                                        var eout = new Extension(ProfileData, RuntimeData);
                                        eout.OutVar(eout.GetParamResolved("out_var", Implementations[item.Key].ActionParameters, modParams));
                                    }
                                    // Marked complete only after a successful run; its NextImpl
                                    // then restricts which implementation may run next in this
                                    // pass.
                                    Implementations[item.Key].IsCompleted = true;
                                    nextImpl = Implementations[item.Key].NextImpl;
                                    // A NextImpl of "[End Workflow]" is also stored as the resume
                                    // target, which makes later calls skip the resume-point
                                    // snapshot block above.
                                    if (nextImpl.Equals("[End Workflow]"))
                                    {
                                        ProfileData.Set("p_profile_resume_at", nextImpl);
                                    }
                                    // In editor debug mode, the finished implementation's id is
                                    // sent as a "#DEBUG#" progress note.
                                    if (RuntimeData.Get<bool>("r_editor_debug", false)) ReportProgress("#DEBUG#" + Implementations[item.Key].InternalId);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The InternalId read is guarded so that building the log message
                                // cannot throw a second time.
                                string internalId = "";
                                try { internalId = Implementations[item.Key].InternalId; }
                                catch { }
                                Logg.Error(string.Format("Error in rule {0}/{1}/{2}", GUID, internalId, fileImpl.Metadata.Id[n]));
                                Logg.Exc(ex);
                                // An exception from an extension becomes a finding on this
                                // activity; abort is still set below, so no further class exports
                                // are searched.
                                AddFinding(I18N.L10N("i18n_rule_error_processing"), ex.Message);
                            }
                            abort = true;
                            break;
                        }
                    }
                    if (abort)
                    {
                        break;
                    }
                }

                // Exported methods under the MethodExport contract are then searched the same way,
                // even if a class export already matched; a match here runs the method as well and
                // sets abort.
                foreach (var methodImpl in ProfileData.MyContainer.CC.GetExports<Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata>("MethodExport"))
                {
                    for (int n = 0; n < methodImpl.Metadata.Id.Length; n++)
                    {// method impl matching metadata id
                        if (methodImpl.Metadata.Id[n].Equals(item.Value.MetaId))
                        {
                            if (!string.IsNullOrEmpty(methodImpl.Metadata.LicKey[n]) && !EngineContainer.LicenseData.IsMockup)
                            {
                                if (!EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Equals("*") &&
                                    !EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Contains(methodImpl.Metadata.LicKey[n]))
                                {
                                    RuntimeData.Reporting.AddFinding(GUID, I18N.L10N("i18n_rule_not_licensed_subject"), I18N.L10N("i18n_rule_not_licensed_text"));
                                    abort = true;
                                    break;
                                }
                            }
                            ActualParamIndex = item.Key;
                            if (IsLoopContext && modParams != null)
                            {
                                ActionParam p = new ActionParam();
                                p.Name = "r_implementationindex";
                                p.Value = item.Key;
                                if (modParams.ContainsKey("r_implementationindex"))
                                    modParams["r_implementationindex"].Value = item.Key;
                                else
                                    modParams.Add("r_implementationindex", p);
                            }

                            try
                            {
                                if (CanExecute(Implementations[item.Key], nextImpl))
                                {
                                    CheckInitialization(methodImpl.Metadata.Category[n] + "/" + methodImpl.Metadata.Subject[n]);
                                    methodImpl.Value(this, modParams);
                                    if (Implementations[item.Key].ActionParameters.ContainsKey("out_file"))
                                    {
                                        var e = new Extension(ProfileData, RuntimeData);
                                        e.OutFile(e.GetParamResolved("out_file", Implementations[item.Key].ActionParameters, modParams));
                                    }
                                    if (Implementations[item.Key].ActionParameters.ContainsKey("out_var"))
                                    {
                                        var e = new Extension(ProfileData, RuntimeData);
                                        e.OutVar(e.GetParamResolved("out_var", Implementations[item.Key].ActionParameters, modParams));
                                    }
                                    Implementations[item.Key].IsCompleted = true;
                                    nextImpl = Implementations[item.Key].NextImpl;
                                    if (nextImpl.Equals("[End Workflow]"))
                                    {
                                        ProfileData.Set("p_profile_resume_at", nextImpl);
                                    }
                                    if (RuntimeData.Get<bool>("r_editor_debug", false)) ReportProgress("#DEBUG#" + Implementations[item.Key].InternalId);
                                }
                            }
                            catch (Exception ex)
                            {
                                string internalId = "";
                                try { internalId = Implementations[item.Key].InternalId; }
                                catch { }
                                Logg.Error(string.Format("Error in rule {0}/{1}/{2}", GUID, internalId, methodImpl.Metadata.Id[n]));
                                Logg.Exc(ex);
                                AddFinding(I18N.L10N("i18n_rule_error_processing"), ex.Message);
                            }
                            abort = true;
                            break;
                        }
                    }
                    if (abort)
                    {
                        break;
                    }
                }

                // When neither search matched the MetaId, the activity is aborted and a finding is
                // added, but the loop goes on with the next implementation.
                if (!abort)
                {
                    IsAborted = true;
                    Logg.Error(string.Format("Error in implementation call for {0}. The extension module was not found.", GUID));
                    AddFinding(I18N.L10N("i18n_rule_error_processing"), "Could not load the required extension module for " + GUID);
                }
                else if (_debugStopAfterImpl)
                    break; //debugger: stop after this implementation
                else if (item.Value.IsExitPoint)
                    break; //exit point reached

            }

            // Completion bookkeeping runs under the container lock because parallel workers share
            // the reporting state and counters.
            lock (RuntimeData.Container.ThisLock)
            {
                // Outside a loop, or when always_mark_loop_items_as_complete parses as true, the
                // activity is marked completed in the report; inside a loop it only records that
                // it ran at least once.
                if (!IsLoopContext || (modParams.ContainsKey("always_mark_loop_items_as_complete") && Misc.BoolFromString(modParams["always_mark_loop_items_as_complete"].Value)))
                {
                    RuntimeData.Reporting.MarkAsCompleted(GUID);
                    Logg.Info(" %%% Completed rule:" + Name);
                    try { ReportProgressMain(); }
                    catch { }
                }
                else
                {
                    IsExecutedAtLeastOnceWhenInLoop = true;
                }
                try
                {
                    if (RuntimeData.Get<bool>("r_editor_debug", false)) ReportProgress("#DEBUG#" + GUID);
                }
                catch { }
                // Set even when implementations failed or no extension was found; only the
                // dependency skip above returns without reaching this point.
                IsCompleted = true;
                IncrementCompletions();
            }
        }

        /// <summary>
        /// Returns true when no chain constraint is pending. When nextImpl is set, only the
        /// implementation with that id qualifies, and only if its known predecessor has completed.
        /// Example: with nextImpl "B", implementation "A" gets false; "B" with PreviousImpl "A" not
        /// yet complete also gets false.
        /// </summary>
        public bool CanExecute(WorkflowAction impl, string nextImpl)
        {
            if (ProfileData.IsSuspended) return false;

            if (string.IsNullOrEmpty(nextImpl)) return true;

            if (!impl.InternalId.Equals(nextImpl)) return false;

            //even if the $NEXT_on Id is set, the required previous implementation may not have been executed so far
            //If this is the case implementation order is violated
            if (!string.IsNullOrEmpty(impl.PreviousImpl))
            {
                WorkflowAction prevImpl = GetImpl(impl.PreviousImpl);
                // As in the caller, an unknown PreviousImpl id is tolerated here.
                if (prevImpl != null && !prevImpl.IsCompleted)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Linear search over the implementations by InternalId; returns the first match, or null
        /// when none matches.
        /// </summary>
        public WorkflowAction GetImpl(string id)
        {
            foreach (WorkflowAction a in Implementations.Values)
            {
                if (a.InternalId.Equals(id))
                    return a;
            }
            return null;
        }

        /// <summary>
        /// Keyed by "Category/Subject". The first call for a key initializes every class export and
        /// exported method whose entry equals the key or shares its category; for example,
        /// "Files/Copy" also initializes entries under "Files/…". Each initializer receives the
        /// full key. The container lock keeps parallel threads from initializing the same key
        /// twice.
        /// </summary>
        private void CheckInitialization(string categoryAndSubject)
        {
            lock (RuntimeData.Container.ThisLock)
            {
                if (!RuntimeData.Container.InitializedExtensions.Contains(categoryAndSubject))
                {
                    //Initialize extensions:
                    foreach (var fileImpl in ProfileData.MyContainer.CC.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>())
                    {
                        for (int n = 0; n < fileImpl.Metadata.Id.Length; n++)
                        {
                            string actionType = fileImpl.Metadata.Category[n] + "/" + fileImpl.Metadata.Subject[n];
                            if (actionType.Equals(categoryAndSubject) || categoryAndSubject.StartsWith(fileImpl.Metadata.Category[n] + "/"))
                            {
                                fileImpl.Value.Initialize(categoryAndSubject);
                            }
                        }
                    }

                    //Initialize Methods:
                    foreach (var methodImpl in ProfileData.MyContainer.CC.GetExports<Action<string>, IWorkflowExtensionMetadata>("MethodExport"))
                    {
                        for (int n = 0; n < methodImpl.Metadata.Id.Length; n++)
                        {
                            string actionType = methodImpl.Metadata.Category[n] + "/" + methodImpl.Metadata.Subject[n];
                            if (actionType.Equals(categoryAndSubject) || categoryAndSubject.StartsWith(methodImpl.Metadata.Category[n] + "/"))
                            {
                                methodImpl.Value(categoryAndSubject);
                            }
                        }
                    }

                    // The key is recorded only after every initializer has returned; if one
                    // throws, the key stays unrecorded and the next call tries again.
                    RuntimeData.Container.InitializedExtensions.Add(categoryAndSubject);
                }
            }
        }

        #endregion

        #region Saving And Loading

        /// <summary>
        /// Save the extension rule in the current profile context (the parent node of the ruleNode must belong to the current profile DOM)
        /// </summary>
        /// <param name="nParent">The parent node for the extension rule node, e.g. the workflow loop node), the rule node will be 
        /// saved relative to this node after all validity checks are cleared</param>
        internal void SaveToXml(XmlNode nParent, bool resolveLinkedTo, bool updateResX)
        {
            // The activity must have profile data, since every node is created in
            // ProfileData.XProfile.
            AssertProfileData();
            // A new "rule" element is appended under nParent, and the shared item attributes are
            // written into it before the activity-specific ones below.
            XmlNode n = XmlHelper.Append(ProfileData.XProfile, nParent, "rule", "");
            SaveToXml(n, resolveLinkedTo); // saving is one level up in WorkflowItem class
            if (updateResX)
            {
                // The resx base name is the profile file name without its last extension, for
                // example "flow.v2.xml" becomes "flow.v2".
                string filename = new FileInfo(ProfileData.FullName).Name;
                filename = (filename.Contains(".")) ? filename.Substring(0, filename.LastIndexOf(".")) : filename;
                ProfileData.UpdateResxData(filename, I18N.GetI18N<WorkflowActivity>(this, true), ShortText);
                ProfileData.UpdateResxData(filename, I18N.GetI18N<WorkflowActivity>(this, false), Name);
            }
            XmlHelper.Append(ProfileData.XProfile, n, "@severity", Severity.ToString());
            XmlHelper.Append(ProfileData.XProfile, n, "@accumulativecounting", IsAccumulativeCounting ? "true" : "false");
            XmlHelper.Append(ProfileData.XProfile, n, "@loopinit", IsLoopInit ? "true" : "false");
            // With resolveLinkedTo, LinkedTo is cleared for the rest of the save so
            // implementations are written inline, and it is restored afterwards.
            string linkedTo = LinkedTo;
            if (resolveLinkedTo)
            {
                LinkedTo = "";
            }

            // While LinkedTo stays set, no implementation elements are written.
            if (string.IsNullOrEmpty(LinkedTo))
            {
                foreach (KeyValuePair<int, WorkflowAction> item in Implementations.OrderBy((entry) => entry.Key))
                {
                    XmlNode i = XmlHelper.Append(ProfileData.XProfile, n, "implementation", "");
                    XmlHelper.Append(ProfileData.XProfile, i, "@report_subject", item.Value.ReportSubjectI18N);
                    // Optional attributes are written only when they are set or differ from the
                    // LoadFromXml default, which keeps the XML small; a missing internal_id gets a
                    // fresh GUID on the next load.
                    if (!string.IsNullOrEmpty(item.Value.Condition)) XmlHelper.Append(ProfileData.XProfile, i, "@condition", item.Value.Condition);
                    if (!string.IsNullOrEmpty(item.Value.ConditionHelp)) XmlHelper.Append(ProfileData.XProfile, i, "@condition_help", item.Value.ConditionHelp);
                    if (!string.IsNullOrEmpty(item.Value.ImplHelp)) XmlHelper.Append(ProfileData.XProfile, i, "@impl_help", item.Value.ImplHelp);
                    if (item.Value.IsExitPoint) XmlHelper.Append(ProfileData.XProfile, i, "@is_exit_point", "true");
                    if (!string.IsNullOrEmpty(item.Value.InternalId)) XmlHelper.Append(ProfileData.XProfile, i, "@internal_id", item.Value.InternalId);
                    if (!string.IsNullOrEmpty(item.Value.PreviousImpl)) XmlHelper.Append(ProfileData.XProfile, i, "@previous_impl", item.Value.PreviousImpl);
                    if (!string.IsNullOrEmpty(item.Value.NextImpl)) XmlHelper.Append(ProfileData.XProfile, i, "@next_impl", item.Value.NextImpl);
                    if (!item.Value.IsEnabled) XmlHelper.Append(ProfileData.XProfile, i, "@enabled", "false");
                    RectangleConverter rc = new RectangleConverter();
                    // A width of -1 means no stored geometry; rectangles are rounded to integers
                    // and formatted with the en-US culture, so the load side parses them the same
                    // way on any machine.
                    if (!item.Value.Size.Width.Equals(-1))
                        XmlHelper.Append(ProfileData.XProfile, i, "@size", rc.ConvertToString(null
                                , new CultureInfo("en-US"), Rectangle.Round(item.Value.Size)));
                    if (!item.Value.SizeCondition.Width.Equals(-1))
                        XmlHelper.Append(ProfileData.XProfile, i, "@condition_size", rc.ConvertToString(null
                                , new CultureInfo("en-US"), Rectangle.Round(item.Value.SizeCondition)));

                    // The meta element's name attribute is written as "id", which is exactly what
                    // LoadFromXml selects with meta[@name='id'].
                    XmlNode m = XmlHelper.Append(ProfileData.XProfile, i, "meta", item.Value.MetaId);
                    XmlHelper.Append(ProfileData.XProfile, m, "@name", "@id".Replace("@", ""));
                    foreach (KeyValuePair<string, ActionParam> item1 in item.Value.ActionParameters)
                    {
                        // Each parameter value is converted to a string, and characters XML cannot
                        // hold are replaced.
                        XmlNode p = XmlHelper.Append(ProfileData.XProfile, i, "param", XmlHelper.ReplaceNonXmlChars(item1.Value.Value.ToString()));
                        XmlHelper.Append(ProfileData.XProfile, p, "@name", item1.Key);
                        XmlHelper.Append(ProfileData.XProfile, p, "@enable_user_edit", item1.Value.IsUserEditEnabled ? "true" : "false");
                        XmlHelper.Append(ProfileData.XProfile, p, "@regex", item1.Value.RegEx);
                        XmlHelper.Append(ProfileData.XProfile, p, "@type", item1.Value.ParamType);
                    }
                }
            }
            LinkedTo = linkedTo;
            foreach (string refName in References)
            {
                XmlHelper.Append(ProfileData.XProfile, n, "reference", XmlHelper.ReplaceNonXmlChars(refName));
            }
            XmlHelper.Append(ProfileData.XProfile, n, "affected_rules", OtherActivitiesAffected);

            XmlNode m1 = XmlHelper.Append(ProfileData.XProfile, n, "report", "");
            XmlHelper.Append(ProfileData.XProfile, m1, "@name", XmlHelper.ReplaceNonXmlChars(ReportName));
            XmlHelper.Append(ProfileData.XProfile, m1, "@style", ReportStyle);
            XmlHelper.Append(ProfileData.XProfile, m1, "@title", ReportTitle);
            // Columns are joined with "|"; a null array is written as an empty string.
            XmlHelper.Append(ProfileData.XProfile, m1, "@columns", XmlHelper.ReplaceNonXmlChars(ReportColumns != null ? string.Join("|", ReportColumns) : ""));
            if (updateResX)
            {
                string filename = new FileInfo(ProfileData.FullName).Name;
                filename = (filename.Contains(".")) ? filename.Substring(0, filename.LastIndexOf(".")) : filename;
                // The help, short text and report keys embed the GUID, and the resx comment is
                // built from Name and Id.
                ProfileData.UpdateResxData(filename, string.Format("i18n_rule_{0}_help", GUID), XmlHelper.ReplaceNonXmlChars(Help), Name + " help [Id]" + Id);
                ProfileData.UpdateResxData(filename, string.Format("i18n_rule_{0}_shorttext", GUID), XmlHelper.ReplaceNonXmlChars(ShortText), Name + " short [Id]" + Id);
                ProfileData.UpdateResxData(filename, string.Format("i18n_rule_{0}_report", GUID), XmlHelper.ReplaceNonXmlChars(ReportTitle).Trim(), Name + " report [Id]" + Id);
                if (ReportColumns != null)
                {
                    int x = 1;
                    foreach (string s in ReportColumns)
                    {
                        string s1 = s;
                        // The first letter is capitalized, for example "status" becomes "Status";
                        // column numbering starts at 1, matching the keys LoadFromXml reads.
                        if (!string.IsNullOrEmpty(s1)) s1 = s.Substring(0, 1).ToUpper() + s.Substring(1);
                        ProfileData.UpdateResxData(filename, string.Format("i18n_rule_{0}_report_column__{1}", GUID, x.ToString())
                                                                        , XmlHelper.ReplaceNonXmlChars(s1), Name + " column" + x.ToString() + " [Id]" + Id);
                        x++;
                    }
                }
                // Subject keys use the dictionary key, while LoadFromXml reads them back by
                // position, so they match when the keys are 0..n-1 in order.
                foreach (KeyValuePair<int, WorkflowAction> item in Implementations)
                {
                    if (!string.IsNullOrEmpty(item.Value.ReportSubjectI18N))
                    {
                        ProfileData.UpdateResxData(filename, string.Format("i18n_rule_{0}_impl_{1}_subject", GUID, item.Key.ToString())
                                                        , XmlHelper.ReplaceNonXmlChars(item.Value.ReportSubjectI18N).Trim(), Name + " subject" + item.Key.ToString() + " [Id]" + Id);
                    }
                }
            }
        }

        /// <summary>
        /// Load attributes of this Extension Rule object from XML form the current profile
        /// </summary>
        /// <param name="nRuleNode">The XML profile node containing the extension rule - NOTE: There are NO checks, make sure this is a valid entity</param>
        public void LoadFromXml(XmlNode nRuleNode, int loopContextCounter)
        {
            XmlNode l = nRuleNode.SelectSingleNode("linked_to");
            string linkedTo = "";
            if (l != null)
                linkedTo = l.InnerText;

            // A linked activity stores "profile|ruleGuid": the part before "|" is resolved to the
            // external profile path, and the part after selects the rule by its guid attribute.
            if (!string.IsNullOrEmpty(linkedTo))
            {//load a WorkflowActivity (rule) from another profile - much analogous structure exists for loops
                XmlDocument xDocLT = new XmlDocument();
                // A null XmlResolver stops the external document from loading external entities or
                // DTDs.
                xDocLT.XmlResolver = null;
                try
                {
                    string profile = GetProfilePath(linkedTo.Split('|')[0]);

                    xDocLT.Load(profile);
                    l = xDocLT.SelectSingleNode("//rule[@guid='" + linkedTo.Split('|')[1] + "']");
                    // A failure is only logged; l then still points at the local linked_to node,
                    // or is null when the rule was not found.
                    if (l == null) throw new Exception("External Rule not found.");
                    // The linked profile's resources are loaded without forcing a reload, so
                    // localized texts for the external rule resolve.
                    LoadResourcesFromLinkedProfile(profile, false);
                }
                catch (Exception ex)
                {
                    Logg.Error("Could not load item referenced in " + linkedTo);
                    Logg.Exc(ex);
                }
            }

            // The shared item data is always loaded from the local node, even for linked
            // activities.
            LoadFromXml(nRuleNode);

            // The localized name is used only when the lookup returns something other than the key
            // itself, since that echo is how a missing entry shows.
            string name = I18N.L10N(string.Format("i18n_item_{0}_name", GUID));
            if (!name.Equals(string.Format("i18n_item_{0}_name", GUID))) Name = name;//only assign, if the new stuff works

            Severity = XmlHelper.ValueFromNode<int>(nRuleNode.SelectSingleNode("@severity"), 1);
            IsAccumulativeCounting = XmlHelper.ValueFromNode<bool>(nRuleNode.SelectSingleNode("@accumulativecounting"), true);
            IsAborted = false;
            IsLoopInit = XmlHelper.ValueFromNode<bool>(nRuleNode.SelectSingleNode("@loopinit"), false);
            OtherActivitiesAffected = XmlHelper.ValueFromNode<string>(nRuleNode.SelectSingleNode("affected_rules"), "");
            // Any positive loop-context counter marks the activity as running inside a loop.
            IsLoopContext = loopContextCounter > 0;
            Help = I18N.L10NEx("i18n_rule_" + GUID + "_help", "");
            ShortText = I18N.L10NEx("i18n_rule_" + GUID + "_shorttext", "");

            //load implementations (do this here because of the LinkedTo-Mechanism (parent profile becomes active in this method)
            Implementations = new Dictionary<int, WorkflowAction>();
            int onr = 0;
            XmlNode x = nRuleNode;
            // l is a "rule" element only when the external lookup succeeded; otherwise the local
            // node's own implementations are read.
            if (l != null && l.Name.Equals("rule"))
            {//special case - a linked item, take the values from the other profile
                nRuleNode = l;
            }

            foreach (XmlNode nImpl in nRuleNode.SelectNodes("implementation"))
            {
                Dictionary<string, ActionParam> mParams = new Dictionary<string, ActionParam>();

                // Every implementation needs a meta element named id, because InnerText is read
                // without a null check.
                string meta = nImpl.SelectSingleNode("meta[@name='id']").InnerText;

                foreach (XmlNode p in nImpl.SelectNodes("param"))
                {
                    var param = new ActionParam();
                    // Parameter names are lowercased; empty names are dropped, and a repeated name
                    // makes Add throw.
                    param.Name = p.SelectSingleNode("@name").InnerText.ToLower();
                    param.Value = XmlHelper.ValueFromNode<string>(p, "");
                    param.MethodMetaId = meta;
                    param.IsUserEditEnabled = XmlHelper.ValueFromNode<bool>(p.SelectSingleNode("@enable_user_edit"), false);
                    param.RegEx = XmlHelper.ValueFromNode<string>(p.SelectSingleNode("@regex"), ".*");
                    param.Help = (I18N.L10N<ActionParam>(param));
                    param.ParamType = XmlHelper.ValueFromNode<string>(p.SelectSingleNode("@type"), "string");
                    if (!string.IsNullOrEmpty(param.Name)) mParams.Add(param.Name, param);
                }
                string sr = "";

                // The report subject comes from resources keyed by position; when the lookup
                // echoes the key or is empty, @report_subject is used. Newlines are then removed.
                sr = I18N.L10N(string.Format("i18n_rule_{0}_impl_{1}_subject", GUID, onr.ToString()));
                if (sr.Equals(string.Format("i18n_rule_{0}_impl_{1}_subject", GUID, onr.ToString())) || string.IsNullOrEmpty(sr))
                    sr = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@report_subject"), "");
                sr = sr.Replace("\n", "").Trim();
                string condition = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@condition"), "");
                string conditionHelp = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@condition_help"), "");
                string implHelp = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@impl_help"), "");
                bool isExitPoint = XmlHelper.ValueFromNode<bool>(nImpl.SelectSingleNode("@is_exit_point"), false);
                // A missing internal_id gets a fresh GUID on every load, so chains can only refer
                // to ids that were saved.
                string internalId = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@internal_id"), Guid.NewGuid().ToString());
                string previousImpl = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@previous_impl"), "");
                string nextImpl = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@next_impl"), "");
                string metaID = I18N.L10N(string.Format("i18n_extension_{0}", meta));
                bool isEnabled = XmlHelper.ValueFromNode<bool>(nImpl.SelectSingleNode("@enabled"), true);

                var impl = new WorkflowAction(GUID, meta, sr, mParams, metaID, condition, implHelp, conditionHelp, false);
                impl.IsExitPoint = isExitPoint;
                impl.InternalId = internalId;
                impl.PreviousImpl = previousImpl;
                impl.NextImpl = nextImpl;
                impl.IsEnabled = isEnabled;
                RectangleConverter rc = new RectangleConverter();
                string size = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@size"), "");
                if (!string.IsNullOrEmpty(size))
                    impl.Size = (RectangleF)(Rectangle)rc.ConvertFromString(null, new CultureInfo("en-US"), size);
                size = XmlHelper.ValueFromNode<string>(nImpl.SelectSingleNode("@condition_size"), "");
                if (!string.IsNullOrEmpty(size))
                    impl.SizeCondition = (RectangleF)(Rectangle)rc.ConvertFromString(null, new CultureInfo("en-US"), size);
                // Keys are assigned 0, 1, 2… in document order, which is the order used for
                // execution.
                Implementations.Add(onr++, impl);
            }

            //take back:
            nRuleNode = x;

            //load References (e.g. to a WBS, topic reference unsupported at present
            References = new List<string>();
            // References are always read from the local node, even when implementations come from
            // a linked rule.
            foreach (XmlNode refNode in nRuleNode.SelectNodes("reference"))
            {
                References.Add(XmlHelper.ValueFromNode<string>(refNode, ""));
            }

            ReportName = XmlHelper.ValueFromNode<string>(nRuleNode.SelectSingleNode("report/@name"), "");
            string titleFallback = XmlHelper.ValueFromNode<string>(nRuleNode.SelectSingleNode("report/@title"), "");
            string titleRes = I18N.L10N(titleFallback);
            string report = I18N.L10NEx(string.Format("i18n_rule_{0}_report", GUID), "");
            report = report.Replace("\n", "").Trim();
            // The rule-specific report resource wins; when it is blank, the localized @title is
            // used.
            string reportRes = string.IsNullOrEmpty(report.Trim()) ? titleRes : report;
            ReportTitle = reportRes.Replace("\n", "").Trim();
            ReportStyle = "";
            List<string> l1 = new List<string>();
            // Starts empty; ReportColumns is replaced only after every column was resolved, so a
            // parse error leaves it empty.
            ReportColumns = new string[] { };
            try
            {
                ReportStyle = XmlHelper.ValueFromNode<string>(nRuleNode.SelectSingleNode("report/@style"), "");
                string cols = XmlHelper.ValueFromNode<string>(nRuleNode.SelectSingleNode("report/@columns"), "");
                int colNr = 1;
                if (cols.Length > 0)
                {
                    // Only the number of "|"-separated parts matters; each header comes from a
                    // resource numbered from 1, so "a|b" reads ..._column__1 and ..._column__2.
                    foreach (string col in cols.Split('|'))
                    {
                        l1.Add(I18N.L10N(string.Format("i18n_rule_{0}_report_column__{1}", GUID, colNr.ToString())));
                        colNr++;
                    }
                    ReportColumns = l1.ToArray();
                }
            }
            catch { }
            // Linked implementations get fresh InternalIds and this activity's GUID, and an
            // old-to-new map is built; NextImpl and PreviousImpl are then remapped so chains stay
            // inside this copy. For duplicate old ids the first mapping is kept.
            if (!string.IsNullOrEmpty(linkedTo))
            {
                Dictionary<string, string> guidChanger = new Dictionary<string, string>();
                foreach (WorkflowAction ai in Implementations.Values.ToList()) // even if the Implementations are taken fromanother rule (by linking) 
                {// the rule id associated with the implementation is the same as the original one, that's why this adjustment is necessary
                    string newId = Guid.NewGuid().ToString();
                    try { if (!string.IsNullOrEmpty(ai.InternalId)) guidChanger.Add(ai.InternalId, newId); } catch { }
                    ai.InternalId = newId;
                    ai.RuleGUID = GUID;
                }
                foreach (WorkflowAction ai in Implementations.Values.ToList())
                {
                    if (!string.IsNullOrEmpty(ai.NextImpl) && guidChanger.ContainsKey(ai.NextImpl))
                        ai.NextImpl = guidChanger[ai.NextImpl];
                    if (!string.IsNullOrEmpty(ai.PreviousImpl) && guidChanger.ContainsKey(ai.PreviousImpl))
                        ai.PreviousImpl = guidChanger[ai.PreviousImpl];
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reporting failures are only logged, so adding a finding never stops the run.
        /// </summary>
        private void AddFinding(string title, params string[] msg)
        {
            try
            {
                RuntimeData.Reporting.AddFinding(GUID, title, msg);
            }
            catch (Exception ex)
            {
                Logg.Error("Error in AddFinding");
                Logg.Exc(ex);
            }
        }

        #endregion

        #region Other Members

        /// <summary>
        /// Report progress from rules
        /// </summary>
        /// <param name="note"></param>
        /// <param name="progress"></param>
        /// <param name="progressMax"></param>
        public void ReportProgress(string note, double progress = -1, double progressMax = -1)
        {
            // Inside loops, numeric progress is replaced with -1, -1, and only the note is
            // reported.
            if (IsLoopContext) ReportProgressStep(this, -1, -1, note);
            else ReportProgressStep(this, progress, progressMax, note);
        }


        /// <summary>
        /// Main Progress reporter
        /// </summary>
        /// <param name="note">to be put into the command line</param>
        public void ReportProgressMain(string note)
        {
            // Passes the note straight to the base class reporter.
            base.ReportProgressMain(note);
        }

        /// <summary>
        /// Load profile resources from linked external profiles, via import / export
        /// </summary>
        /// <param name="profile"></param>
        internal void LoadResourcesFromLinkedProfile(string profile, bool forceReload = true)
        {
            // When the profile embeds a resx under //resx/root, that block is written as UTF-8
            // into a memory stream and registered under the profile's file name, with the culture
            // defaulting to en-US. Resources are then loaded by base name, with a flag that is
            // true only when no embedded resx was found.
            bool resxImported = false;
            XmlDocument external = new XmlDocument();
            external.XmlResolver = null;
            external.Load(profile);
            if (external.SelectSingleNode("//resx/root") != null)
            {
                XmlNode resxNode = external.SelectSingleNode("//resx");
                MemoryStream ms = new MemoryStream();
                StreamWriter sw = new StreamWriter(ms, Encoding.UTF8);
                sw.Write(resxNode.OuterXml);
                sw.Flush();
                string culture = "";
                if (resxNode.Attributes["culture"] != null)
                    culture = resxNode.Attributes["culture"].Value;
                if (string.IsNullOrEmpty(culture)) culture = "en-US";
                I18N.LoadCustomResourceFromStream(new FileInfo(profile).Name, ms, culture, forceReload);
                resxImported = true;
            }

            string filename = new FileInfo(profile).Name;
            filename = (filename.Contains(".")) ? filename.Substring(0, filename.LastIndexOf(".")) : filename;
            I18N.LoadCustomResources(filename, !resxImported);
        }

        /// <summary>
        /// Aliases are resolved first; a relative result is combined with the current profile's
        /// directory, for example "lib/shared.xml" next to "C:\p\main.xml" becomes
        /// "C:\p\lib\shared.xml".
        /// </summary>
        private string GetProfilePath(string p)
        {
            //resolve any aliases defined with p_cfg_project_profile_aliases
            p = RuntimeData.ResolveVariables(ProfileData, p, false);

            // if the profile should be linked to directly, LinkedTo contains a path relative to the project dir
            if (!Path.IsPathRooted(p))
            {//if it is relative and p_cfg_project_anchor is not set, this still fails
                p = Path.Combine(Path.GetDirectoryName(ProfileData.FullName), p);
            }
            return p;
        }

        /// <summary>
        /// With the default stopHere, the debugger runs the selected implementation and then stops;
        /// Run calls this with ("", false) to clear both settings.
        /// </summary>
        public void SetDebugImplementation(string internalId, bool stopHere = true)
        {
            _debugRunSelectedImpl = internalId;
            _debugStopAfterImpl = stopHere;
        }

        #endregion


    }

}
