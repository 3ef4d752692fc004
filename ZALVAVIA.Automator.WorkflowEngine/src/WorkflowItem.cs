/*
 * Base for every step of a workflow tree. It holds an item's layout, links and run flags, writes
 * and reads them as XML, decides before a run whether the item may start, and sends progress lines
 * to the delegates held in RuntimeData. Before starting, CheckDependenciesOnWBS asks
 * CheckResumeStatus, then the condition, then the previous item, then the DependsOn list.
 * Conditions are rewritten in stages (module parameters, regex tests, compare operations, profile
 * variables, leftover {{...}} spans) into text for BooleanEvaluator. Resume runs are steered by
 * the "p_profile_resume_at" setting, which the item whose GUID it names clears; ProfileData and
 * RuntimeData must be set before any run-time call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZALVAVIA.Automator.Globals;
using System.Drawing;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// The two NonSerialized fields are left out of serialized state, so an item restored that way
    /// has no services until they are assigned again.
    /// </summary>
    [Serializable]
    public class WorkflowItem : IWorkflowItem
    {
        /// <summary>
        /// Run-time services: the shared lock, the progress delegates, runtime variables and
        /// reporting. The clone constructor does not copy it.
        /// </summary>
        [NonSerialized] public WorkflowRuntimeData RuntimeData;
        /// <summary>
        /// Profile settings, variables and item lookup. When null, AssertProfileData fills it from
        /// the nearest ancestor that has one.
        /// </summary>
        [NonSerialized] public ProfileData ProfileData;

        public string Name { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Keys passed to ProfileData.GetItem and waited on before this item starts. A first entry
        /// beginning with "[*]" instead marks a suspend point. Saved joined with ';' and split on
        /// ';' when loaded.
        /// </summary>
        public List<string> DependsOn { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsCompleted { get; set; }
        /// <summary>
        /// Raised only through IncrementCompletions, under the shared lock.
        /// </summary>
        public int Completions { get; set; }
        public bool IsAborted { get; set; }
        public bool RunParallel { get; set; }
        public List<string> References { get; set; }
        public bool IsTest { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Main progress value: 0 means a percentage computed from completed anchors, above 0 is
        /// sent as it is, below 0 (the default -1) sends nothing.
        /// </summary>
        public int ProgressAnchor { get; set; }
        public IWorkflowItem Parent { get; set; }
        public bool ShowInSummary { get; set; }
        public bool IsLoopContext { get; set; }
        public string Condition { get; set; }
        public string ConditionHelp { get; set; }
        public bool Skipped { get; set; }
        public bool IsExitPoint { get; set; }
        /// <summary>
        /// GUID of the item before this one in the same parent; while that item is enabled and not
        /// completed, CheckDependenciesOnWBS keeps this item from starting.
        /// </summary>
        public string PreviousItem { get; set; }
        public string NextItem { get; set; }
        /// <summary>
        /// A width of -1 means no size is set, and SaveToXml then writes no size attribute.
        /// </summary>
        public RectangleF Size { get; set; }
        public RectangleF SizeCondition { get; set; }
        public string Comment { get; set; }
        public RectangleF SizeComment { get; set; }
        public bool IsCommentVisible { get; set; }
        public bool IsExecutedAtLeastOnceWhenInLoop { get; set; }
        /// <summary>
        /// While set on a composite, its children are not saved; SaveToXml writes it as a linked_to
        /// element only when resolveLinkedTo is false.
        /// </summary>
        public string LinkedTo { get; set; }
        public bool IsBreakPoint { get; set; }
        public bool IsResumePoint { get; set; }

        /*
        ** Wether the item is part of a yes branch or not, and all previous items are part of a possible yes branch
        */
        public bool IsPartOfYesBranch
        {
            // Walks back along the PreviousItem chain until an item with a condition is found.
            // Example: A has a condition, A.NextItem is B's GUID and B.PreviousItem is A's GUID,
            // so B is true, and so is C if it is linked to B the same way.
            get
            {
                // An item with its own condition starts a yes branch.
                if (!string.IsNullOrEmpty(Condition))
                {
                    return true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(PreviousItem))
                    {
                        // The previous item is looked up among the parent's children only,
                        // ignoring case, so Parent must be a composite whenever PreviousItem is
                        // set.
                        IWorkflowItem prevItem = (Parent as IWorkflowCompositeItem).Children.FirstOrDefault(item => PreviousItem.Equals(item.GUID, StringComparison.InvariantCultureIgnoreCase));
                        // The link counts only when both sides agree: the previous item's NextItem
                        // must point back to this GUID, otherwise the result is false.
                        if (prevItem != null && prevItem.NextItem.Equals(GUID, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return prevItem.IsPartOfYesBranch;
                        }
                    }
                }

                return false;
            }
        }

        /************************************************************************************************************************/
        /*** (1) CONSTRUCTUR ****************************************************************************************************/
        /************************************************************************************************************************/
        public WorkflowItem()
        {
            // Every list starts empty and every string starts as "" rather than null, so the save
            // and check code can use them without null tests.
            DependsOn = new List<string>();
            this.Name = "";
            this.Id = "";
            this.References = new List<string>();
            // A new item always gets a fresh GUID; the clone constructor keeps the source's GUID
            // instead.
            this.GUID = Guid.NewGuid().ToString();
            this.ProgressAnchor = -1;
            this.IsEnabled = true;
            this.IsVisible = true;
            this.RunParallel = false;
            this.Condition = "";
            this.ConditionHelp = "";
            this.PreviousItem = "";
            this.NextItem = "";
            // Width and height -1 mark the three rectangles as unset.
            this.Size = new RectangleF(0, 0, -1, -1);
            this.SizeCondition = new RectangleF(0, 0, -1, -1);
            this.Comment = "";
            IsCommentVisible = false;
            this.SizeComment = new RectangleF(0, 0, -1, -1);
            this.LinkedTo = "";
            this.IsBreakPoint = false;
            this.IsResumePoint = false;
        }

        /************************************************************************************************************************/
        /*** (2) CLONE **********************************************************************************************************/
        /************************************************************************************************************************/
        public WorkflowItem(WorkflowItem item)
        {
            // Copies the item's own state. Skipped, IsExecutedAtLeastOnceWhenInLoop, RuntimeData
            // and ProfileData are not copied and keep their defaults.
            this.Name = item.Name;
            this.Id = item.Id;
            // DependsOn and References get new lists, so changing the clone's lists leaves the
            // source's untouched.
            this.DependsOn = new List<string>();
            this.DependsOn.AddRange(item.DependsOn.ToArray());
            this.IsVisible = item.IsVisible;
            this.IsEnabled = item.IsEnabled;
            this.IsCompleted = item.IsCompleted;
            this.Completions = item.Completions;
            this.IsAborted = item.IsAborted;
            this.RunParallel = item.RunParallel;
            this.References = new List<string>();
            if (item.References != null)
                this.References.AddRange(item.References.ToArray());
            this.IsTest = item.IsTest;
            // The clone keeps the same GUID, so lookups and PreviousItem or NextItem links treat
            // it as the same item.
            this.GUID = item.GUID;
            this.ProgressAnchor = item.ProgressAnchor;
            // The parent reference is shared, not copied; a caller building a new tree has to
            // reassign it.
            this.Parent = item.Parent;
            this.IsLoopContext = item.IsLoopContext;
            this.Condition = item.Condition;
            this.ConditionHelp = item.ConditionHelp;
            this.ShowInSummary = item.ShowInSummary;
            this.PreviousItem = item.PreviousItem;
            this.NextItem = item.NextItem;
            this.Comment = item.Comment;
            this.LinkedTo = item.LinkedTo;
            IsCommentVisible = item.IsCommentVisible;
            this.IsExitPoint = item.IsExitPoint;
            // Only width and height are kept; the location is reset to 0,0.
            this.Size = new RectangleF(0, 0, item.Size.Width, item.Size.Height);
            this.SizeCondition = new RectangleF(0, 0, item.SizeCondition.Width, item.SizeCondition.Height);
            this.SizeComment = new RectangleF(0, 0, item.SizeComment.Width, item.SizeComment.Height);
            this.IsBreakPoint = item.IsBreakPoint;
            this.IsResumePoint = item.IsResumePoint;
        }

        /************************************************************************************************************************/
        /*** CHECK DEPENDENCIES *************************************************************************************************/
        /************************************************************************************************************************/
        protected bool CheckDependenciesOnWBS(WorkflowItem item, Dictionary<string, ActionParam> modParams = null)
        {
            // Read before CheckResumeStatus, because that call clears the setting when it names
            // this item. The local copy still holds the GUID, so the suspend branch below is
            // skipped when a run resumes at this very item.
            String suspendAt = ProfileData.Get("p_profile_resume_at", "");

            // Check for resume at != this item
            if (!CheckResumeStatus())
                return false;

            // Uses this item's own Condition and ConditionHelp, with modParams substituted; a
            // false condition keeps the item from starting.
            if (!EvaluateCondition(Condition, modParams))
                return false;

            // A previous item blocks only while it is enabled and not yet completed; a disabled
            // previous item is passed over.
            if (!string.IsNullOrEmpty(PreviousItem) && !ProfileData.GetItem(PreviousItem).IsCompleted && ProfileData.GetItem(PreviousItem).IsEnabled)
                return false;

            // An item loaded with an empty depends_on attribute holds one "" entry, not zero; that
            // entry does not start with "[*]" and is skipped in the loop below, so the result is
            // also true.
            if (item.DependsOn == null || item.DependsOn.Count == 0)
                return true;

            // SERVER DISCONNECT
            if (item.DependsOn[0].StartsWith(@"[*]") && (!item.GUID.Equals(suspendAt) || String.IsNullOrEmpty(suspendAt)))
            {
                // Suspend point: the variables are saved with r_is_configured_resumepoint false,
                // the report is marked incomplete and a snapshot is taken before the suspend note
                // is sent.
                RuntimeData.Set("r_is_configured_resumepoint", false);
                RuntimeData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "RuntimeVariables.xml"));
                ProfileData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "ProfileVariables.xml"));

                RuntimeData.Reporting.AddContext("__I18N_RPT_NOTE", Globals.I18N.L10N("i18n_results_are_incomplete2"));
                RuntimeData.Reporting.SaveReportSnapshot("", true, false, false);

                // Example: DependsOn[0] "[*]reconnect" on an item with GUID g gives
                // "[*]reconnect[resume_at]g[text]i18n_execution_suspended"; the default [text]
                // part is added only when the entry has none.
                String dependsOn = item.DependsOn[0] + @"[resume_at]" + this.GUID;
                int textVal = dependsOn.IndexOf(@"[text]");
                if (textVal < 0)
                    dependsOn += @"[text]i18n_execution_suspended";

                // The note contains "[*]", so ReportProgressMain sends it at 100; this happens
                // before IsSuspended is set.
                ReportProgressMain(ProfileData.ResolveVariables(dependsOn, false));
                ProfileData.IsSuspended = true;
                // Returns true with IsSuspended set, after which ReportProgressStep and plain
                // ReportProgressMain calls send nothing.
                return true;
            }

            foreach (string dependsOn in item.DependsOn)
            {
                if (string.IsNullOrEmpty(dependsOn))
                    continue;

                WorkflowItem workflowItem = ProfileData.GetItem(dependsOn);
                // An entry that names no known item ends the checks with true, and any entries
                // after it are not waited for.
                if (workflowItem == null)
                    return true;

                // Busy-waits in 100 ms steps until the dependency completes, aborts or is skipped;
                // a disabled dependency is not waited for. There is no timeout, so an enabled
                // dependency that never runs blocks this thread forever.
                while (!workflowItem.IsCompleted && !workflowItem.IsAborted && !workflowItem.Skipped && workflowItem.IsEnabled)
                {
                    Thread.Sleep(100);
                }

            }

            return true;
        }

        /// <summary>
        /// Searches up the Parent chain and takes the first ancestor's ProfileData; if no ancestor
        /// has one, the field stays null.
        /// </summary>
        protected void AssertProfileData()
        {
            if (this.ProfileData == null)
            {
                bool found = false;
                WorkflowItem wfParent = Parent as WorkflowItem;
                while (wfParent != null && !found)
                {
                    if (wfParent.ProfileData != null)
                    {
                        this.ProfileData = wfParent.ProfileData;
                        found = true;
                    }
                    wfParent = wfParent.Parent as WorkflowItem;
                }
            }
        }

        /// <summary>
        /// Writes the same names that LoadFromXml reads back with SelectSingleNode.
        /// AssertProfileData runs first because ProfileData.XProfile is needed for every append.
        /// </summary>
        protected void SaveToXml(XmlNode nItem, bool resolveLinkedTo)
        {
            AssertProfileData();

            XmlHelper.Append(ProfileData.XProfile, nItem, "@name", XmlHelper.ReplaceNonXmlChars(Name));
            XmlHelper.Append(ProfileData.XProfile, nItem, "@depends_on", string.Join(";", DependsOn));
            XmlHelper.Append(ProfileData.XProfile, nItem, "@parallel", RunParallel ? "true" : "false");
            // GetWBSNumber also rewrites Id to the dotted path, so the item keeps that value after
            // saving.
            XmlHelper.Append(ProfileData.XProfile, nItem, "@id", GetWBSNumber());
            XmlHelper.Append(ProfileData.XProfile, nItem, "@visible", IsVisible ? "true" : "false");
            XmlHelper.Append(ProfileData.XProfile, nItem, "@enabled", IsEnabled ? "true" : "false");
            XmlHelper.Append(ProfileData.XProfile, nItem, "@progress_anchor", ProgressAnchor.ToString());
            XmlHelper.Append(ProfileData.XProfile, nItem, "@show_in_summary", ShowInSummary ? "true" : "false");
            XmlHelper.Append(ProfileData.XProfile, nItem, "@enabled", IsEnabled ? "true" : "false");
            if (IsExitPoint)
                XmlHelper.Append(ProfileData.XProfile, nItem, "@is_exit_point", "true");
            // A missing GUID is created here, so the item and the saved file end up with the same
            // value.
            if (string.IsNullOrEmpty(GUID))
                GUID = Guid.NewGuid().ToString();
            XmlHelper.Append(ProfileData.XProfile, nItem, "@guid", GUID);
            XmlHelper.Append(ProfileData.XProfile, nItem, "@condition", Condition);
            if (!string.IsNullOrEmpty(ConditionHelp))
                XmlHelper.Append(ProfileData.XProfile, nItem, "@condition_help", ConditionHelp);
            if (!String.IsNullOrEmpty(PreviousItem))
                XmlHelper.Append(ProfileData.XProfile, nItem, "@previous_item", PreviousItem);
            if (!String.IsNullOrEmpty(NextItem))
                XmlHelper.Append(ProfileData.XProfile, nItem, "@next_item", NextItem);
            // When resolveLinkedTo is true the link is dropped from the output.
            if (!String.IsNullOrEmpty(LinkedTo) && !resolveLinkedTo)
                XmlHelper.Append(ProfileData.XProfile, nItem, "linked_to", LinkedTo);
            if (IsResumePoint)
                XmlHelper.Append(ProfileData.XProfile, nItem, "@is_resume_point", "true");

            RectangleConverter converter = new RectangleConverter();

            // Sizes are rounded to whole numbers and written with en-US formatting, the same
            // culture LoadFromXml parses with.
            if (Size.Width != -1)
                XmlHelper.Append(ProfileData.XProfile, nItem, "@size", converter.ConvertToString(null, new CultureInfo("en-US"), Rectangle.Round(Size)));
            if (SizeCondition.Width != -1)
                XmlHelper.Append(ProfileData.XProfile, nItem, "@condition_size", converter.ConvertToString(null, new CultureInfo("en-US"), Rectangle.Round(SizeCondition)));

            // A hidden comment is stored too, with visible="False", so its text is kept.
            if (IsCommentVisible || !String.IsNullOrEmpty(Comment))
            {
                XmlNode xComment = XmlHelper.Append(ProfileData.XProfile, nItem, "comment", Comment);
                XmlHelper.Append(ProfileData.XProfile, xComment, "@visible", IsCommentVisible.ToString());
                if (SizeComment.Width != -1)
                    XmlHelper.Append(ProfileData.XProfile, xComment, "@size", converter.ConvertToString(null, new CultureInfo("en-US"), Rectangle.Round(SizeComment)));
            }
        }

        /// <summary>
        /// Every attribute has a default, so a node with only a name still loads; depends_on is
        /// always rebuilt as a new list.
        /// </summary>
        protected void LoadFromXml(XmlNode nItem)
        {
            Id = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@id"), "0");
            RunParallel = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@parallel"), false);
            // A node without a guid gets a new GUID on each load, so links to it do not survive
            // reloading.
            GUID = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@guid"), Guid.NewGuid().ToString());
            Name = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@name"), "");
            Condition = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@condition"), "");
            ConditionHelp = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@condition_help"), "");
            DependsOn = new List<string>();
            DependsOn.AddRange(XmlHelper.ValueFromNode(nItem.SelectSingleNode("@depends_on"), "").Split(new char[] { ';' }));
            IsVisible = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@visible"), true);
            IsEnabled = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@enabled"), true);
            ProgressAnchor = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@progress_anchor"), -1);
            // ShowInSummary defaults to false here, unlike the true set by the composite
            // constructor.
            ShowInSummary = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@show_in_summary"), false);
            IsExitPoint = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@is_exit_point"), false);
            PreviousItem = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@previous_item"), "");
            NextItem = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@next_item"), "");
            Comment = XmlHelper.ValueFromNode(nItem.SelectSingleNode("comment"), "");
            IsCommentVisible = XmlHelper.ValueFromNode(nItem.SelectSingleNode("comment/@visible"), false);
            LinkedTo = XmlHelper.ValueFromNode(nItem.SelectSingleNode("linked_to"), "");
            IsResumePoint = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@is_resume_point"), false);

            RectangleConverter converter = new RectangleConverter();

            string sizeStr = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@size"), "");
            if (!String.IsNullOrEmpty(sizeStr))
                Size = (Rectangle)converter.ConvertFromString(null, new CultureInfo("en-US"), sizeStr);

            sizeStr = XmlHelper.ValueFromNode(nItem.SelectSingleNode("@condition_size"), "");
            if (!String.IsNullOrEmpty(sizeStr))
                SizeCondition = (Rectangle)converter.ConvertFromString(null, new CultureInfo("en-US"), sizeStr);

            sizeStr = XmlHelper.ValueFromNode(nItem.SelectSingleNode("comment/@size"), "");
            if (!String.IsNullOrEmpty(sizeStr))
                SizeComment = (Rectangle)converter.ConvertFromString(null, new CultureInfo("en-US"), sizeStr);

            // Completion is reset so a freshly loaded item always counts as not yet run.
            IsCompleted = false;
        }

        /// <summary>
        /// Wrapper that swallows any exception from the full overload, so a failing progress
        /// delegate never stops the step.
        /// </summary>
        protected virtual void ReportProgressStep(WorkflowItem item, double progressValue, double progressMax)
        {
            try
            {
                ReportProgressStep(item, progressValue, progressMax, "");
            }
            catch { }
        }

        protected virtual void ReportProgressStep(WorkflowItem item, double progressValue, double progressMax, string additionalNote)
        {
            // Holds the same container lock that IncrementCompletions and the composite's skip
            // marking take, so progress lines and those updates do not interleave.
            lock (RuntimeData.Container.ThisLock)
            {
                if (RuntimeData.ProgressAnchor == null)
                    return;

                // Once the profile is suspended no step progress is sent.
                if (ProfileData.IsSuspended)
                    return;

                if (String.IsNullOrEmpty(additionalNote))
                {
                    try
                    {
                        // Example: item "Copy" as an activity with ShortText "x" gives the prefix
                        // "[<local time>] " and the text " [Copy][x] ".
                        RuntimeData.ProgressAnchor(progressValue, "[" + DateTime.Now.ToLocalTime().ToString() + "] ", " [" + item.Name + "]" + (item is WorkflowActivity ? "[" + (item as WorkflowActivity).ShortText + "] " : " ") + additionalNote, progressMax);
                    }
                    catch { }
                        }
                else
                {
                    try
                    {
                        // With a note, the activity short text is left out and the note follows
                        // the item name.
                        RuntimeData.ProgressAnchor(progressValue, "[" + DateTime.Now.ToLocalTime().ToString() + "] ", " [" + item.Name + "] " + additionalNote, progressMax);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Sends to the main progress delegate. The note's content picks the case: "[*]" notes,
        /// snapshot notes, or normal progress built from the item's path.
        /// </summary>
        protected void ReportProgressMain(string additionalNote)
        {
            if (RuntimeData.ProgressMain == null)
                return;

            // Suspend notes are always sent at 100 and logged, even when the profile is suspended.
            if (additionalNote.Contains("[*]"))
            {
                RuntimeData.ProgressMain(this.GUID, 100, additionalNote, "");
                Logg.Info(this.GUID + " " + additionalNote);
            }
            else if (additionalNote.Contains("SnapshotInfo:"))
            {
                // Snapshot notes are sent with -1 as the value and logged.
                RuntimeData.ProgressMain(this.GUID, -1, additionalNote, "");
                Logg.Info(this.GUID + " " + additionalNote);
            }
        else
        {
                if (ProfileData.IsSuspended)
                    return;

                string itemIdPath = Name;

                IWorkflowItem parent = Parent;

                while (parent != null)
                {
                    // Each parent wraps the path so far. Example: "Copy" in "Group A" in "Root"
                    // gives "[Group A] [Copy] ", then "[Root] [[Group A] [Copy] ] ".
                    itemIdPath = "[" + parent.Name + "] [" + itemIdPath + "] ";
                    parent = parent.Parent;
                }

                itemIdPath += additionalNote;

                // With ProgressAnchor 0 the value is completed anchors times 100 over all anchors,
                // with integer division: 3 of 8 gives 37. With no anchors counted nothing is sent.
                int childCount = ProfileData.Get<int>("p_progress_anchors_completed", 0);
                if (this.ProgressAnchor == 0)
                {
                    int progressAnchorCount = ProfileData.Get<int>("p_progress_anchor_count", 0);
                    if (progressAnchorCount > 0)
                        RuntimeData.ProgressMain(this.GUID, 100 * childCount / progressAnchorCount, itemIdPath, "");
                }
                else if (this.ProgressAnchor > 0)
                {
                    // A positive anchor is sent as the progress value itself; a negative one sends
                    // nothing.
                    RuntimeData.ProgressMain(this.GUID, this.ProgressAnchor, itemIdPath, "");
                }
            }
            }

        protected void ReportProgressMain()
        {
            ReportProgressMain("");
            }

        public bool EvaluateCondition(string conditionExpression, Dictionary<string, ActionParam> modParams = null)
        {
            // ConditionHelp is only used in the log line.
            return EvaluateConditionEx(conditionExpression, ConditionHelp, modParams);
        }

        /// <summary>
        /// An empty or null expression counts as true.
        /// </summary>
        public bool EvaluateConditionEx(string conditionExpression, string conditionHelp, Dictionary<string, ActionParam> modParams = null)
        {
            if (!string.IsNullOrEmpty(conditionExpression))
            {
                string expression = conditionExpression;

                int loopCount = 0;
                // Repeats whole passes, at most 10, while placeholders remain, so a value that
                // itself holds a placeholder is substituted on a later pass; a placeholder with no
                // matching key stays in place once the limit is reached.
                while (expression.Contains("[mod_param:") && modParams != null && loopCount++ < 10)
                {
                    foreach (var entry in modParams)
                    {
                        if(entry.Value != null && entry.Value.Value != null)
                            expression = expression.Replace(String.Format("[mod_param:{0}]", entry.Key), entry.Value.Value.ToString());
                    }
                }

                loopCount = 0;
                // Same as above, but the value is lowercased before it is put in.
                while (expression.Contains("[mod_param_lc:") && modParams != null && loopCount++ < 10)
                {
                    foreach (var entry in modParams)
                    {
                        if (entry.Value != null && entry.Value.Value != null)
                            expression = expression.Replace(String.Format("[mod_param_lc:{0}]", entry.Key), entry.Value.Value.ToString().ToLower());
                    }
                }

                // Regex tests and compare operations are resolved before profile variables; both
                // resolve variables in their own arguments.
                expression = ResolveRegexMatches(expression);
                expression = ResolveCompare(expression);

				expression = ProfileData.ResolveVariables(expression, false);

                Logg.Info(conditionExpression + " ==> " + expression + " (" + conditionHelp + ")");

                // Any {{...}} span still present is turned into False so BooleanEvaluator gets
                // only boolean text.
                return BooleanEvaluator.Evaluate(ReplaceNonBoolElements(expression, "False"));
            }

            return true;
        }

        /// <summary>
        /// Replaces each op[a,b] with " True " or " False ". Example: "eq_num[1.50,1.5] and x"
        /// becomes " True  and x". On any exception the untouched input is returned, losing
        /// replacements already made.
        /// </summary>
        public string ResolveCompare(string expression)
        {
            string org = expression;

            try
            {
                // Each operation name is handled in turn, left to right for every occurrence of
                // it.
                string[] ops = new string[]{ "eq_num[", "le_num[", "lt_num[", "ne_num[", "gt_num[", "ge_num[", "eq_str[", "le_str[", "lt_str[", "ne_str[", "gt_str[", "ge_str["};
                foreach(string instr in ops)
                {
                    int idx = expression.IndexOf(instr);

                    while (idx >= 0)
                    {
                        // The first argument ends at the first comma after the name and the second
                        // at the first "]" after that comma; a malformed operation throws inside
                        // Substring and lands in the catch.
                        int idxComma = expression.IndexOf(",", idx);
                        int idxClosBr = expression.IndexOf("]", idxComma + ",".Length);

                        // Both arguments are resolved through profile variables before comparing.
                        string param1 = ProfileData.ResolveVariables(expression.Substring(idx + instr.Length, idxComma - idx - instr.Length), false);
                        string param2 = ProfileData.ResolveVariables(expression.Substring(idxComma + ",".Length, idxClosBr - idxComma - ",".Length), false);

                        bool matches = false;
                        double d1;
                        double d2;
                        switch (instr)
                        {
                            case "eq_num[":
                                try
                                {
                                    // Numbers are parsed with en-US rules, so "1.5" works; an
                                    // unparsable side leaves the result False for every numeric
                                    // operation.
                                    d1 = Convert.ToDouble(param1, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                try
                                {
                                    d2 = Convert.ToDouble(param2, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                matches = d1 == d2;

                                break;

                            case "ne_num[":
                                try
                                {
                                    d1 = Convert.ToDouble(param1, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                try
                                {
                                    d2 = Convert.ToDouble(param2, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                matches = !(d1 == d2);

                                break;

                            case "le_num[":
                                try
                                {
                                    d1 = Convert.ToDouble(param1, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                try
                                {
                                    d2 = Convert.ToDouble(param2, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                matches = d1 <= d2;

                                break;

                            case "lt_num[":
                                try
                                {
                                    d1 = Convert.ToDouble(param1, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                try
                                {
                                    d2 = Convert.ToDouble(param2, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                matches = d1 < d2;

                                break;

                            case "ge_num[":
                                try
                                {
                                    d1 = Convert.ToDouble(param1, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                try
                                {
                                    d2 = Convert.ToDouble(param2, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                matches = d1 >= d2;

                                break;

                            case "gt_num[":
                                try
                                {
                                    d1 = Convert.ToDouble(param1, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                try
                                {
                                    d2 = Convert.ToDouble(param2, new CultureInfo("en-US"));

                                }
                                catch
                                {
                                    matches = false;
                                    break;
                                }

                                matches = d1 > d2;

                                break;

                            case "eq_str[":
                                // String equality is ordinal; the ordering tests use
                                // String.CompareTo, which compares by the current culture.
                                matches = param1.Equals(param2);
                                break;
                            case "ne_str[":
                                matches = !param1.Equals(param2);
                                break;
                            case "le_str[":
                                matches = param1.CompareTo(param2) <= 0;
                                break;
                            case "lt_str[":
                                matches = param1.CompareTo(param2) < 0;
                                break;
                            case "ge_str[":
                                matches = param1.CompareTo(param2) >= 0;
                                break;
                            case "gt_str[":
                                matches = param1.CompareTo(param2) > 0;
                                break;

                            default:
                                matches = false;
                                break;

                        }

                        if (matches)
                        {
                            // The whole operation text is replaced, so searching again from the
                            // start finds the next occurrence and the loop ends when none is left.
                            expression = expression.Substring(0, idx) + " True " + expression.Substring(idxClosBr + "]".Length);
                        }
                        else
                        {
                            expression = expression.Substring(0, idx) + " False " + expression.Substring(idxClosBr + "]".Length);
                        }

                        idx = expression.IndexOf(instr);
                    }
                }


                Logg.Info(string.Format("Compare operations resolved in Condition. Org: {0} Resolved: {1}", org, expression));

                return expression;
            }
            catch(Exception ex)
            {
                Logg.Error("Error resolving compare operations in condition expression: " + org);
                Logg.Exc(ex);

                return org;
            }
        }

        /// <summary>
        /// Builds a dotted path from this Id and its ancestors' Ids. Example: Id "3" under parent
        /// "2" under root "1" gives "2.3", then "1.2.3". An Id that already contains a dot is
        /// returned unchanged.
        /// </summary>
        private string GetWBSNumber()
        {
            if (Id.Contains("."))
                return Id;

            IWorkflowItem parent = Parent;
            string idPath = Id;
            while (parent != null)
            {
                // For a parent already holding a dotted Id only its last part is taken, and the
                // walk still goes on to the parent's own parents.
                if (parent.Id.Contains("."))
                    idPath = parent.Id.Substring(parent.Id.LastIndexOf(".") + 1) + "." + idPath;
                else
                    idPath = parent.Id + "." + idPath;

                parent = parent.Parent;
            }

            // The result is stored in Id, so later calls return it at once through the dot test.
            Id = idPath;

            return Id;
        }

        /// <summary>
        /// Clears the loop flag on this item and, through Children, on every item below it.
        /// </summary>
        internal void ResetLoopCompletionStatus()
        {
            IsExecutedAtLeastOnceWhenInLoop = false;

            if (this is WorkflowCompositeItem)
            {
                foreach (WorkflowItem item in (this as WorkflowCompositeItem).Children)
                {
                    item.ResetLoopCompletionStatus();
                }
            }
        }

        /// <summary>
        /// Joins the ancestors' names root first with "/", leaving out the item's own name.
        /// Example: "Root/Group A"; a top-level item gives "".
        /// </summary>
        public string GetItemPath()
        {
            string ret = "";
            IWorkflowItem item = Parent;
            while (item != null)
            {
                ret = item.Name + (ret.Length > 0 ? "/" : "") + ret;
                item = item.Parent;
            }

            return ret;
        }

        /// <summary>
        /// Decides whether this item runs while a resume target is set. With no target every item
        /// passes; the target item passes and clears the target, so later items run normally.
        /// </summary>
        public bool CheckResumeStatus()
        {
            String suspendAt = ProfileData.Get("p_profile_resume_at", "");

            if (!String.IsNullOrEmpty(suspendAt))
            {
                if (GUID.Equals(suspendAt))
                {
                    ProfileData.Set("p_profile_resume_at", "");
                    return true;
                }
                else
                {
                    // Activities other than the target are skipped; groups and "[while]" loops
                    // pass only when the target lies inside them, other loops are skipped, and any
                    // other item type passes.
                    if (this is WorkflowActivity)
                        return false;
                    else if (this is WorkflowGroup)
                        return ProfileData.ContainsChild(this as WorkflowGroup, suspendAt);
                    else if (this is WorkflowLoop && (this as WorkflowLoop).ForEach.Contains("[while]"))
                        return ProfileData.ContainsChild(this as WorkflowLoop, suspendAt);
                    else if (this is WorkflowLoop)
                        return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Turns each {{...}} span, braces included, into " False ". Example: "{{x}} and True"
        /// becomes " False  and True".
        /// </summary>
        private string ReplaceNonBoolElements(string expression, string replaceWith)
        {
            while (true)
            {
                int idx = expression.IndexOf("{{");
                if (idx < 0)
                    break;

                int idxOf = expression.IndexOf("}}", idx);

                // Without a matching "}}" the rest is left as it is.
                if (idxOf < 0)
                    break;
                expression = expression.Substring(0, idx) + " False " + expression.Substring(idxOf + 2);
            }

            return expression;
        }

        /// <summary>
        /// Replaces each is_match[regex=P,value=V] with " True " or " False ". The pattern ends at
        /// the first ",value=", and the value at the first "]" after it.
        /// </summary>
        private string ResolveRegexMatches(string expression)
        {
            string org = expression;

            try
            {
                while (true)
                {

                    int idx = expression.IndexOf("is_match[regex=");
                    if (idx < 0)
                        break;

                    int idxVal = expression.IndexOf(",value=", idx);

                    // The pattern and the value are resolved through profile variables with
                    // different flags before the match is tried.
                    String pattern = ProfileData.ResolveVariables(expression.Substring(idx + "is_match[regex=".Length, idxVal - idx - "is_match[regex=".Length), true);

                    Regex regex = new Regex(pattern);

                    int idxClosBr = expression.IndexOf("]", idxVal + ",value=".Length);

                    string valueStr = expression.Substring(idxVal + ",value=".Length, idxClosBr - idxVal - ",value=".Length);
					valueStr = ProfileData.ResolveVariables(valueStr, false);
					
                    // IsMatch looks for a match anywhere in the value unless the pattern is
                    // anchored. Example: "is_match[regex=^a,value=abc]" becomes " True ".
                    if (regex.IsMatch(valueStr))
                    {
                        expression = expression.Substring(0, idx) + " True " + expression.Substring(idxClosBr + "]".Length);
                    }
                    else
                    {
                        expression = expression.Substring(0, idx) + " False " + expression.Substring(idxClosBr + "]".Length);
                    }
                }


                Logg.Info(string.Format("Regular expression in condition. Org: {0} Resolved: {1}", org, expression));

                return expression;
            }
            catch (Exception ex)
            {
                Logg.Error("Error resolving regular expression in condition expression: " + org);
                Logg.Exc(ex);

                // A bad pattern or missing markers return the untouched input, so no regex test in
                // it is resolved.
                return org;
            }
        }

        /// <summary>
        /// Counts one more completion under the shared lock.
        /// </summary>
        internal void IncrementCompletions()
        {
            lock (RuntimeData.Container.ThisLock)
            {
                Completions++;
                // In editor debug mode the new count is sent as a step note of the form
                // "#DEBUG#<GUID>#LoopCompletions#<count>" with -1 as value and maximum.
                if (RuntimeData.Get("r_editor_debug", false))
                    ReportProgressStep(this, -1, -1, "#DEBUG#" + GUID + "#LoopCompletions#" + Completions.ToString());
            }
        }
    }
}
