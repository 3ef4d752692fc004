/*
 * Runs a workflow loop item: it resolves an init activity, then runs it once per iteration with a
 * fresh parameter dictionary that carries the current item. Iterations come either from a
 * "[while]" condition or from GetLoopEnumeration, which turns the resolved expression into items:
 * comma lists, regex matches, XML nodes or their text, files or folders sorted by name or size, or
 * lines of a text file. After dispatching, Run polls until Counter reaches the number of
 * dispatched iterations, then records completion in reporting and the progress-anchor counter.
 * RunLoopBody runs the loop's children for one item, registering each running activity in
 * ProgressInfoItems under RuntimeData.Container.ThisLock. A System.Threading.Timer callback,
 * running on a pool thread, reads those entries and reports one of them every two seconds.
 */
using System;
using System.Collections;
using System.Xml.XPath;
using System.Xml;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.IO;
using ZALVAVIA.Automator.Globals;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;


namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Serializable workflow item; the timer and the progress dictionary are marked NonSerialized
    /// because they only have meaning while Run is executing.
    /// </summary>
    [Serializable()]
    public class WorkflowLoop :WorkflowCompositeItem
    {

        /// <summary>
        /// Created afresh by each Run that gets past the structure checks, with a 3000 ms delay
        /// before the first tick and a 2000 ms period. It is disposed at the end of a normal run,
        /// on an exit-point return, and by the callback itself when the thread manager reports an
        /// abort.
        /// </summary>
        [NonSerialized]
        internal System.Threading.Timer TimerProgress;
        /// <summary>
        /// One entry per child activity currently running in RunLoopBody, keyed by a Guid made for
        /// that single run. It is added before the child runs and removed after it returns.
        /// Additions and removals happen under RuntimeData.Container.ThisLock because the timer
        /// callback reads the dictionary from another thread.
        /// </summary>
        [NonSerialized]
        internal Dictionary<Guid, ProgressInfo> ProgressInfoItems;


        public string InitActivity { get; set; }

        public string ForEach{ get; set; }

        /// <summary>
        /// Overwritten on each iteration with the lowercased key from ForEach; RunLoopBody uses it
        /// to fetch the current item from modParams for the progress note.
        /// </summary>
        public string LoopParam { get; set;}

        /// <summary>
        /// Reset to 0 at the start of the dispatch phase, and Run then polls until it reaches the
        /// number of dispatched iterations. Nothing in this class increments it. The copy
        /// constructor carries it over.
        /// </summary>
        internal int Counter{ get; set; }

        /// <summary>
        /// Resolved anew on each Run from InitActivity and reused for every iteration.
        /// </summary>
        private WorkflowActivity LoopInit { get; set; }

        /// <summary>
        /// Set by GetLoopEnumeration to the tag of the branch it took, and switched on by
        /// GetLoopItemText. It keeps its previous value when no branch matches or when the while
        /// mode is used.
        /// </summary>
        private string LoopItemType { get; set; }

        /// <summary>
        /// Label for the current iteration, such as " Iteration 3" in while mode or the
        /// GetLoopItemText result otherwise; it is used in progress reports and in error log lines.
        /// </summary>
        private string LoopItemText{ get;  set; }

        /// <summary>
        /// Item count that GetLoopEnumeration stores before its first yield, so it is valid once
        /// the first item arrives. RunLoopBody uses it as the progress denominator. The while mode
        /// never sets it.
        /// </summary>
        internal int EmumerationItemsTotal { get; set; }


        /// <summary>
        /// Starts every string at "" so that Substring, IndexOf and StartsWith calls in Run and
        /// GetLoopEnumeration do not meet null on a fresh instance.
        /// </summary>
        public WorkflowLoop() {
            InitActivity = "";
            ForEach = "";
            LoopParam = "";
            LoopItemText = "";
            LoopItemType = "";


        }

        /// <summary>
        /// Copies the configured expression, init identifier, parameter key and Counter, then the
        /// children through CopyChildren. The runtime-only members (LoopInit, LoopItemText,
        /// LoopItemType, timer and progress dictionary) start at their defaults.
        /// </summary>
        public WorkflowLoop(WorkflowLoop loop, bool resetParent = false) : base(loop)
        {
            InitActivity = loop.InitActivity;
            ForEach = loop.ForEach;
            LoopParam = loop.LoopParam;
            Counter = loop.Counter;

            CopyChildren(loop, resetParent);
        }


        /// <summary>
        /// Entry point for executing the loop. It first inherits profile and runtime data from the
        /// parent, returns early when disabled, suspended or childless, and checks dependencies. It
        /// then dispatches each iteration through LoopInit.Run with this loop as the parent.
        /// Finally it waits on Counter and marks completion. An iteration whose init reports an
        /// exit ends the whole loop at once: it skips the waiting, disposes the timer and returns.
        /// </summary>
        internal void Run(Dictionary<string, ActionParam> modParams)
        {

                // Cleared first so the item reads as unfinished for the whole time the method
                // runs; it is set back to true only on the exit-point and normal-completion paths.
                IsCompleted = false;

                // A nested loop may not have its own data yet, so it borrows the parent's profile
                // and runtime stores; everything below relies on both being set.
                if (ProfileData == null && Parent != null)
                    ProfileData = (Parent as WorkflowItem).ProfileData;
                if (RuntimeData == null && Parent != null)
                    RuntimeData = (Parent as WorkflowItem).RuntimeData;

                // A breakpoint suspends the profile, which makes the suspended check a few lines
                // down return before any iteration runs.
                if (IsBreakPoint) ProfileData.IsSuspended = true; // Stop workflow execution
                // A disabled loop is given one CheckResumeStatus call before the enabled check is
                // repeated and, if still disabled, the method returns.
                if (!IsEnabled) CheckResumeStatus();

                if (!IsEnabled) return;

                if (ProfileData.IsSuspended) return;

                // Returning here happens before the timer is created, so a childless loop leaves
                // no timer behind and IsCompleted stays false.
                if (Children == null || Children.Count == 0) return;  //Error in structure..

                Skipped = false;
                Completions = 0;

                // The field is NonSerialized, so it is null after construction or deserialization;
                // it is created once and then emptied at the start of each run.
                if (ProgressInfoItems == null)
                    ProgressInfoItems = new Dictionary<Guid, ProgressInfo>();

                ProgressInfoItems.Clear();
                // First tick after 3 s, then every 2 s; the callback does nothing while
                // ProgressInfoItems is empty.
                TimerProgress = new Timer(ProgressTimerCallback, null, 3000, 2000);

                ResetLoopCompletionStatus();

                // When dependencies are not met, the loop is only marked skipped; no init activity
                // and no iteration runs.
                if (!CheckDependenciesOnWBS(this))
                {
                    SetSkippedStatus(this);

                }
                else
                {

                    // A resume snapshot is taken only when this item is a resume point and the
                    // profile's resume target is not the "[End Workflow]" marker.
                    if (!ProfileData.Get<string>("p_profile_resume_at", "").Equals("[End Workflow]"))
                    {
                        if (IsResumePoint)
                            TakeResumeSnapshot();
                    }


                    // -- do the init actions
                    LoopInit = ProfileData.GetActivityEx(InitActivity);
                    // Without the init activity there is nothing to run per item, so the error is
                    // logged and neither completion marking nor the anchor counter update happens.
                    if (LoopInit == null)
                    {
                        Globals.Logg.Error("Error executing loop. Loopinit not found:" + InitActivity);
                    }
                    else
                    {

                        // Splits ForEach at its first '='. For "Row=[while]x<3", loopParam becomes
                        // "row" and equation becomes "[while]x<3". These lines sit outside the
                        // try, so a ForEach without '=' throws out of Run.
                        string loopParam = ForEach.Substring(0, ForEach.IndexOf("=")).ToLower();
                        string equation = ForEach.Substring(ForEach.IndexOf("=") + 1);

                        Counter = 0;
                        // Counts dispatched iterations, including ones whose init activity threw;
                        // it is the target of the Counter wait below.
                        int loopEnumerationItemsCount = 0;

                        ReportProgressMain();

                        bool isExitPoint = false;

                        // Covers both modes, so an exception from building the enumeration or from
                        // code outside the per-iteration try marks the loop skipped and returns.
                        try
                        {

                        // Condition-driven mode: the init activity repeats while EvaluateCondition
                        // returns true for the text after the tag.
                        if (equation.StartsWith("[while]"))
                        {
                            // Replace strips every "[while]" in the text, not only the leading
                            // tag.
                            string evalExp = equation.Replace("[while]", "");

                            // The condition is evaluated again before each iteration, so the init
                            // activity or its children must change whatever it reads, or an exit
                            // point must occur, for the loop to end.
                            while (EvaluateCondition(evalExp))
                            {
                                // Suspension leaves the loop early, but control still falls
                                // through to the wait and completion steps below.
                                if (ProfileData.IsSuspended) break;

                                LoopInit.IsLoopInit = true;
                                LoopItemText = " Iteration " + loopEnumerationItemsCount;
                                LoopParam = loopParam;

                                // Each iteration gets its own dictionary of new ActionParam
                                // objects, so values set during one iteration do not leak into the
                                // next. Keys are lowercased and the first of two keys differing
                                // only by case wins; for example, "Name" and "name" keep only the
                                // value of whichever comes first.
                                Dictionary<string, ActionParam> loopParams = new Dictionary<string, ActionParam>();
                                ActionParam ap;
                                if (modParams != null)
                                {
                                    foreach (KeyValuePair<string, ActionParam> kp in modParams)
                                    {
                                        ap = new ActionParam();
                                        ap.Value = kp.Value.Value;
                                        if (!loopParams.ContainsKey(kp.Key.ToLower()))
                                            loopParams.Add(kp.Key.ToLower(), ap);
                                    }
                                }

                                // In while mode there is no current item, so the loop parameter is
                                // always the empty string.
                                ap = new ActionParam();
                                ap.Value = "";
                                if (loopParams.ContainsKey(loopParam))
                                    loopParams[loopParam] = ap;
                                else loopParams.Add(loopParam, ap);

                                // Exposes the init activity's Id to the iteration under the fixed
                                // key "loopinitid".
                                ap = new ActionParam();
                                ap.Value = LoopInit.Id;
                                if (loopParams.ContainsKey("loopinitid"))
                                    loopParams["loopinitid"] = ap;
                                else loopParams.Add("loopinitid", ap);

                                try
                                {
                                    // LoopInit runs with this loop as parent. It counts as an exit
                                    // only when it is an exit point or requested a loop exit and
                                    // was not skipped. IsLoopExit is cleared so the request does
                                    // not carry into the next iteration. If Run throws,
                                    // isExitPoint keeps its previous value, which is false at that
                                    // point.
                                    LoopInit.Run(loopParams, this);
                                    isExitPoint = (LoopInit.IsExitPoint || LoopInit.IsLoopExit) && !LoopInit.Skipped;
                                    LoopInit.IsLoopExit = false;
                                }
                                catch (Exception ex)
                                {
                                    Globals.Logg.Error("Error executing loop init for: " + LoopItemText);
                                    Globals.Logg.Exc(ex);
                                }

                                // Incremented even when the init threw, so the wait below expects
                                // that iteration to be counted too.
                                loopEnumerationItemsCount++;

                                // Exit path: the loop is complete after this iteration, so
                                // NextItem is cleared and the Counter wait is skipped entirely.
                                if (isExitPoint)
                                {
                                    IsCompleted = true;
                                    NextItem = "";

                                    // when in loop, this will NOT directly mark as completed
                                    // Only when the loop ends the entire item is marked as completed by calling
                                    // SetReportCompletionStatus

                                    if(!IsLoopContext)
                                    {
                                        SetReportCompletionStatus(this);
                                        Globals.Logg.Info(" %%% Completed loop:" + Name);
                                    }
                                    else
                                    {
                                        IsExecutedAtLeastOnceWhenInLoop = true;
                                    }
                                    
                                    // Read-then-write of the shared anchor count: 4 becomes 5.
                                    // This happens once per finished loop, on whichever path it
                                    // ends.
                                    int completedAnchors = ProfileData.Get<int>("p_progress_anchors_completed", 0);
                                    ProfileData.Set("p_progress_anchors_completed", completedAnchors + 1);

                                    TimerProgress.Dispose();

                                    return;

                                }

                            }
                        }
                        else
                        {

                            // GetLoopEnumeration is an iterator, so its body runs on the first
                            // MoveNext. LoopItemType and EmumerationItemsTotal are therefore set
                            // before the first item is handled here, and an exception inside it
                            // surfaces from this foreach.
                            foreach (object loopItem in GetLoopEnumeration(equation))
                            {

                                Dictionary<string, ActionParam> loopParams = new Dictionary<string, ActionParam>();
                                ActionParam ap;
                                if (modParams != null)
                                {
                                    foreach (KeyValuePair<string, ActionParam> kp in modParams)
                                    {
                                        ap = new ActionParam();
                                        ap.Value = kp.Value.Value;
                                        if (!loopParams.ContainsKey(kp.Key.ToLower()))
                                            loopParams.Add(kp.Key.ToLower(), ap);
                                    }
                                }


                                // The loop parameter holds the item object itself: a string for
                                // most tags, an XmlNode for "[xmlnode]".
                                ap = new ActionParam();
                                ap.Value = loopItem;
                                if (loopParams.ContainsKey(loopParam))
                                    loopParams[loopParam] = ap;
                                else loopParams.Add(loopParam, ap);

                                // Zero-based position of the item, so the third item gets "#index"
                                // = 2.
                                ap = new ActionParam();
                                ap.Value = loopEnumerationItemsCount;
                                if (loopParams.ContainsKey("#index"))
                                    loopParams["#index"] = ap;
                                else loopParams.Add("#index", ap);

                                ap = new ActionParam();
                                ap.Value = LoopInit.Id;
                                if (loopParams.ContainsKey("loopinitid"))
                                    loopParams["loopinitid"] = ap;
                                else loopParams.Add("loopinitid", ap);


                                // Flagging the init activity lets RunLoopBody skip it when it
                                // walks the composite's children.
                                LoopInit.IsLoopInit = true;
                                LoopItemText = GetLoopItemText(loopItem);
                                LoopParam = loopParam;


                                try
                                {
                                    LoopInit.Run(loopParams, this);

                                    isExitPoint = (LoopInit.IsExitPoint || LoopInit.IsLoopExit) && !LoopInit.Skipped; ;
                                    LoopInit.IsLoopExit = false;
                                }
                                catch (Exception ex)
                                {
                                    Globals.Logg.Error("Error executing loop init for: " + LoopItemText);
                                    Globals.Logg.Exc(ex);
                                }

                                loopEnumerationItemsCount++;

                                // Same exit handling as the while mode, except that NextItem is
                                // left unchanged.
                                if (isExitPoint)
                                {
                                    IsCompleted = true;

                                    if (!IsLoopContext)
                                    {
                                        SetReportCompletionStatus(this);
                                        Globals.Logg.Info(" %%% Completed loop:" + Name);
                                    }
                                    else
                                    {
                                        IsExecutedAtLeastOnceWhenInLoop = true;  //whole loop needs to be marked as completed
                                    }


                                    int completedAnchors = ProfileData.Get<int>("p_progress_anchors_completed", 0);
                                    ProfileData.Set("p_progress_anchors_completed", completedAnchors + 1);

                                    TimerProgress.Dispose();

                                    return;
                                }

                            }
                        }      

                        // Reached only after every item was dispatched without an exit point.
                        LoopInit.IsCompleted = true;

                        }
                        catch (Exception ex)
                        {
                            Globals.Logg.Error("Error compiling loop enumeration items");
                            Globals.Logg.Exc(ex);

                            SetSkippedStatus(this);
                            return;
                        }

                        // Polls every 100 ms until Counter reaches the number of dispatched
                        // iterations, stopping early on suspension. With zero iterations the wait
                        // ends at once.
                        while (Counter < loopEnumerationItemsCount)
                        {
                            if (ProfileData.IsSuspended) break;

                            Thread.Sleep(100);
                        }

                        bool waitLoop = true;
                        while (waitLoop)
                        {
                            waitLoop = false;
                            lock (RuntimeData.Container.ThisLock) { 
                            if (Completions < loopEnumerationItemsCount)
                            {
                                waitLoop = true;
                                break;
                            }
                            }
                            if(waitLoop)
                                Thread.Sleep(100);

                        }

                        IsCompleted = true;

                        // && binds tighter than ||. The loop is reported complete when it is not
                        // nested, or when modParams carries "always_mark_loop_items_as_complete"
                        // with a true value. Otherwise only the deferred flag is set for an
                        // enclosing loop to act on.
                        if (!IsLoopContext || modParams.ContainsKey("always_mark_loop_items_as_complete")
                            && Globals.Misc.BoolFromString(modParams["always_mark_loop_items_as_complete"].Value))
                        {
                            SetReportCompletionStatus(this);
                            Globals.Logg.Info(" %%% Completed loop:" + Name);
                        }
                        else
                        {
                            IsExecutedAtLeastOnceWhenInLoop = true; //whole loop needs to be marked as completed
                        }




                        int completed = ProfileData.Get<int>("p_progress_anchors_completed", 0);

                        ProfileData.Set("p_progress_anchors_completed", completed + 1);

                        // Normal completion is one of the places that stop the progress timer.
                        TimerProgress.Dispose();


                        


                        // In editor debug mode an extra step report carrying this item's GUID is
                        // sent; any exception from it is ignored.
                        try
                        {                          
                            if(RuntimeData.Get<bool>("r_editor_debug", false))
                                ReportProgressStep(this, -1, -1, "#DEBUG#" + GUID);
                        }
                        catch { }
                    }







                }
                                 
                   
        }

        /// <summary>
        /// Generates items to use as loop masters 
        /// loopExpression:
        /// [match]regexp[string]<xmltext>
        ///  [match]<a href="(?<href>.*?)">(?<label>.*?)</a>[string]r_some_var
        /// 
        /// [folder]<foldername>
        ///  [folder]d:\test\
        ///  r_variable_with_directory    
        /// 
        /// [xmltext]
        ///  [xpath]<name>/html/body/p/text()</name>
        /// 
        /// [xmlnode]
        ///  [xpath]<name>/html/body/p</name>
        /// 
        /// [text_by_line]
        ///  p_saved_text <- contains newlines
        ///  
        /// [enum]
        ///  item1, item2, item3
        /// </summary>
        /// <param name="loopExpression"></param>
        /// <returns></returns>
        private IEnumerable<object> GetLoopEnumeration(string loopExpression)
        {

            // Variables are resolved before the tag is inspected, so both the tag and its
            // arguments may come from profile or runtime variables.
            loopExpression = ProfileData.ResolveVariables(loopExpression);
            Globals.Logg.Info("Loop foreach expression resolved:" + loopExpression);

            // Tags are tested in this order with StartsWith. An expression that matches none of
            // them yields nothing and leaves LoopItemType and EmumerationItemsTotal unchanged.
            if (loopExpression.StartsWith("[enum]"))
            {
                LoopItemType = "[enum]";
                string strItems = loopExpression.Replace("[enum]", "");
                // Items are split on ',' without trimming, so "[enum]a, b" yields "a" and " b",
                // with a total of 2.
                EmumerationItemsTotal = strItems.Split(',').Length;

                string[] itemEnum = strItems.Split(',');

                for (int i = 0;i<itemEnum.Length;i++)
                {
                    string item = itemEnum[i];
                    yield return item;
                }
            }
            else if (loopExpression.StartsWith("[match]"))
            {

                LoopItemType = "[match]";

                // The pattern is the text between "[match]" and "[string]", and "[string]" must be
                // present. For "[match]\d+[string]a1b22", the pattern is "\d+", the input is
                // "a1b22", and the yields are "1" and "22".
                string lookup = loopExpression.Replace("[match]", "");
                lookup = lookup.Substring(0, lookup.IndexOf("[string]"));
                
                MatchCollection mc;

                var fromText = new Regex(lookup);

                var str = loopExpression.Replace("[match]", "");
                // The input is built by removing the tags and the pattern text; the pattern text
                // is removed wherever it occurs, including inside the input.
                str = str.Replace(lookup, "");
                str = str.Replace("[string]", "");

                mc = fromText.Matches(str);

                // The total counts every match, including empty ones that the loop below does not
                // yield.
                EmumerationItemsTotal = mc.Count;

                foreach (Match item in mc)
                {
                    if (!String.IsNullOrEmpty(item.Value))
                        yield return item.Value;
                }



            }




            // NOTE:
            // Currently xpath is executed twice, once "counting" items, once iterating...
            // Maybe creating a list of nodes would save processing time
            else if (loopExpression.StartsWith("[xmlnode]"))
            {
                LoopItemType = "[xmlnode]";


                // Everything after "[xpath]" is the query and the rest is the source. For
                // "p_doc[xpath]//item", strXPath is "//item" and strLookup is "p_doc".
                string strLookup = loopExpression.Replace("[xmlnode]", "");
                string strXPath = strLookup.Substring(strLookup.IndexOf("[xpath]") + 7);

                strLookup = strLookup.Replace("[xpath]", "").Replace(strXPath, "");

                XmlDocument doc = null;
                // Setting
                if (strLookup.StartsWith("r_"))
                {
                    string v = RuntimeData.Get<string>(strLookup, "");
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(v);
                    v = null;
                }
                else if (strLookup.StartsWith("p_"))
                {
                    string v = ProfileData.Get<string>(strLookup, "");
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(v);
                    v = null;
                }
                else if (strLookup.Length < 10) // guid  or backbone_id
                {
                    // Only backbones with an empty Sequence are considered, matched when the
                    // lowercased Id starts with the lookup. If none matches, the lookup itself is
                    // loaded as a file name.
                    var backbones = RuntimeData.Get<List<IdentifiedBackbone>>("r_backbones_found", null);
                    if (backbones != null && !strLookup.Contains(">"))
                    {
                        foreach (var backbone in backbones)
                        {
                            if (!string.IsNullOrEmpty(backbone.Sequence))
                                continue;
                            if (backbone.Id.ToLower().StartsWith(strLookup))
                            {

                                doc = Globals.XmlHelper.LoadXmlFile(backbone.FileName);
                                break;
                            }
                        }
                        if (doc == null)
                        {
                            doc = Globals.XmlHelper.LoadXmlFile(strLookup);
                        }
                    }
                }
                // Not backbone_id or GUID....
                else
                {
                    doc = Globals.XmlHelper.LoadXmlFile(strLookup);


                }

                // The namespace manager is filled from the document through
                // XmlHelper.SetNamespaces, so prefixed names in the query can resolve.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                Globals.XmlHelper.SetNamespaces(nsmgr, doc);


                // The query runs twice, once to store the count and once to iterate.
                EmumerationItemsTotal = doc.SelectNodes(strXPath, nsmgr).Count;

                foreach (XmlNode node in doc.SelectNodes(strXPath, nsmgr))
                {
                    yield return node;
                }

                strLookup = null;
                strXPath = null;
                doc = null;
                nsmgr = null;

            }
            else if (loopExpression.StartsWith("[xmltext]"))
            {
                LoopItemType = "[xmltext]";

                // Same source resolution as "[xmlnode]", but each yielded item is the node's
                // InnerText instead of the node itself.
                string strLookup = loopExpression.Replace("[xmltext]", "");
                string strXPath = strLookup.Substring(strLookup.IndexOf("[xpath]") + 7);

                strLookup = strLookup.Replace("[xpath]", "").Replace(strXPath, "");

                XmlDocument doc = null;
                // it is setting
                if (strLookup.StartsWith("r_"))
                {
                    string v = RuntimeData.Get<string>(strLookup, "");
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(v);
                    v = null;
                }
                else if (strLookup.StartsWith("p_"))
                {
                    string v = ProfileData.Get<string>(strLookup, "");
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(v);
                    v = null;
                }
                else if (strLookup.Length < 10) // guid  or backbone id
                {
                    var backbones = RuntimeData.Get<List<IdentifiedBackbone>>("r_backbones_found", null);
                    if (backbones != null && !strLookup.Contains(">"))
                    {
                        foreach (var backbone in backbones)
                        {
                            if (!string.IsNullOrEmpty(backbone.Sequence))
                                continue;
                            if (backbone.Id.ToLower().StartsWith(strLookup))
                            {

                                doc = Globals.XmlHelper.LoadXmlFile(backbone.FileName);
                                break;
                            }
                        }
                        if (doc == null)
                        {
                            doc = Globals.XmlHelper.LoadXmlFile(strLookup);
                        }
                    }
                }
                // Not backbone_id or GUID....
                else
                {
                    doc = Globals.XmlHelper.LoadXmlFile(strLookup);


                }

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
               Globals.XmlHelper.SetNamespaces(nsmgr, doc);


                EmumerationItemsTotal = doc.SelectNodes(strXPath, nsmgr).Count;

                // The enumerator is walked by hand and each element is cast to XmlNode to read
                // InnerText.
                IEnumerator it = doc.SelectNodes(strXPath, nsmgr).GetEnumerator();
                while (it.MoveNext())
                {
                    XmlNode node = (XmlNode)it.Current;
                    yield return node.InnerText;
                }

                strLookup = null;
                strXPath = null;
                doc = null;
                nsmgr = null;





            }
            else if (loopExpression.StartsWith("[folder]"))
            {
                LoopItemType = "[folder]";

                // "[toponly]" is honoured only directly after the tag, and "[files]" must be
                // present. For "[folder][toponly]c:\in[files]F", the directory is "c:\in", "F" is
                // passed as the filter argument to Globals.IO.EnumerateFiles, and only the top
                // directory is searched.
                string strLookup = loopExpression.Replace("[folder]", "");
                bool topLevelOnly = false;
                if (strLookup.StartsWith("[toponly]"))
                {
                    topLevelOnly = true;
                    strLookup = strLookup.Replace("[toponly]", "");
                }
                string strExtensions = strLookup.Substring(strLookup.IndexOf("[files]") + 7);
                strLookup = strLookup.Replace("[files]", "").Replace(strExtensions, "");

                // The whole file list is materialized first, so the total is known before the
                // first yield.
                List<string> queue = new List<string>(Globals.IO.EnumerateFiles(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                EmumerationItemsTotal = queue.Count;

                foreach (string item in queue)
                {
                    yield return item;
                }

                strLookup = null;
                strExtensions = null;
                queue = null;




            }

            else if (loopExpression.StartsWith("[folder_by_name_asc]") || loopExpression.StartsWith("[files_by_name_asc]"))
            {
                // Either tag name is accepted. The text after "[files]" or "[folders]" is the
                // filter, and files are checked first. With neither marker the queue stays empty
                // and nothing is yielded.
                LoopItemType = "[folder_by_name_asc]";

                string strLookup = loopExpression.Replace("[folder_by_name_asc]", "");
                strLookup = strLookup.Replace("[files_by_name_asc]", "");

                bool topLevelOnly = false;
                if (strLookup.StartsWith("[toponly]"))
                {
                    topLevelOnly = true;
                    strLookup = strLookup.Replace("[toponly]", "");
                }
                
                string strExtensions="";
                List<string> queue = new List<string>();
                
                if (strLookup.Contains("[files]"))
                {
                    strExtensions = strLookup.Substring(strLookup.IndexOf("[files]") + 7);
                    strLookup = strLookup.Replace("[files]", "").Replace(strExtensions, "");

                    queue.AddRange(Globals.IO.EnumerateFiles(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                }
                else if (strLookup.Contains("[folders]"))
                {
                    strExtensions = strLookup.Substring(strLookup.IndexOf("[folders]") + 9);
                    strLookup = strLookup.Replace("[folders]", "").Replace(strExtensions, "");
                 
                    queue.AddRange(Globals.IO.EnumerateDirectories(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                }




                EmumerationItemsTotal = queue.Count;

                // List.Sort uses the default string comparer, which is culture-sensitive, applied
                // to the full paths.
                queue.Sort();

                foreach (string item in queue)
                {
                    yield return item;
                }

                

                strLookup = null;
                strExtensions = null;
                queue = null;




            }
            else if (loopExpression.StartsWith("[folder_by_name_desc]") || loopExpression.StartsWith("[files_by_name_desc]"))
            {
                // Same parsing as the ascending variant; the sorted list is reversed to give
                // descending order.
                LoopItemType = "[folder_by_name_desc]";

                string strLookup = loopExpression.Replace("[folder_by_name_desc]", "");
                strLookup = strLookup.Replace("[files_by_name_desc]", "");

                bool topLevelOnly = false;
                if (strLookup.StartsWith("[toponly]"))
                {
                    topLevelOnly = true;
                    strLookup = strLookup.Replace("[toponly]", "");
                }

                string strExtensions = "";
                List<string> queue = new List<string>();

                if (strLookup.Contains("[files]"))
                {
                    strExtensions = strLookup.Substring(strLookup.IndexOf("[files]") + 7);
                    strLookup = strLookup.Replace("[files]", "").Replace(strExtensions, "");
                    queue.AddRange(Globals.IO.EnumerateFiles(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                }
                else if (strLookup.Contains("[folders]"))
                {
                    strExtensions = strLookup.Substring(strLookup.IndexOf("[folders]") + 9);
                    strLookup = strLookup.Replace("[folders]", "").Replace(strExtensions, "");

                    queue.AddRange(Globals.IO.EnumerateDirectories(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                }




                EmumerationItemsTotal = queue.Count;

                queue.Sort();
                queue.Reverse();

                foreach (string item in queue)
                {
                    yield return item;
                }



                strLookup = null;
                strExtensions = null;
                queue = null;




            }
            else if (loopExpression.StartsWith("[folder_by_size_desc]") || loopExpression.StartsWith("[files_by_size_desc]"))
            {
                // Only files are supported here, and "[files]" must be present.
                LoopItemType = "[folder_by_size_desc]";

                string strLookup = loopExpression.Replace("[folder_by_size_desc]", "");
                strLookup = strLookup.Replace("[files_by_size_desc]", "");

                bool topLevelOnly = false;
                if (strLookup.StartsWith("[toponly]"))
                {
                    topLevelOnly = true;
                    strLookup = strLookup.Replace("[toponly]", "");
                }

                string strExtensions = strLookup.Substring(strLookup.IndexOf("[files]") + 7);
                strLookup = strLookup.Replace("[files]", "").Replace(strExtensions, "");

                List<string> queue = new List<string>(Globals.IO.EnumerateFiles(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                EmumerationItemsTotal = queue.Count;

                long longCount;
                var sl = new SortedList<long, string>();
                foreach (var item in queue)
                {
                    // The size is negated so the ascending SortedList yields the largest file
                    // first. On equal keys the key is bumped by 1 until free: two 100-byte files
                    // get -100 and -99, and a 99-byte file arriving next moves on to -98.
                    longCount = -new FileInfo(item).Length;
                    while (sl.ContainsKey(longCount))
                        longCount++;
                    sl.Add(longCount, item);
                }

                foreach (KeyValuePair<long, string> kp in sl)
                {
                    yield return kp.Value;
                }

                strLookup = null;
                strExtensions = null;
                queue = null;
                sl = null;




            }         
            else if (loopExpression.StartsWith("[folder_by_size_asc]") || loopExpression.StartsWith("[files_by_size_asc]"))
            {
                LoopItemType = "[folder_by_size_asc]";

                string strLookup = loopExpression.Replace("[folder_by_size_asc]", "");
                strLookup = strLookup.Replace("[files_by_size_asc]", "");

                bool topLevelOnly = false;
                if (strLookup.StartsWith("[toponly]"))
                {
                    topLevelOnly = true;
                    strLookup = strLookup.Replace("[toponly]", "");
                }

                string strExtensions = strLookup.Substring(strLookup.IndexOf("[files]") + 7);
                strLookup = strLookup.Replace("[files]", "").Replace(strExtensions, "");

                List<string> queue = new List<string>(Globals.IO.EnumerateFiles(strLookup, "*", topLevelOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories, strExtensions));

                EmumerationItemsTotal = queue.Count;

                long longCount;
                var sl = new SortedList<long, string>();
                foreach (var item in queue)
                {
                    // Ascending by size, with the same tie rule: two 100-byte files get keys 100
                    // and 101, and a later 101-byte file moves on to 102, so it still follows
                    // both.
                    longCount = new FileInfo(item).Length;
                    while (sl.ContainsKey(longCount))
                        longCount++;
                    sl.Add(longCount, item);
                }

                foreach (KeyValuePair<long, string> kp in sl)
                {
                    yield return kp.Value;
                }

                strLookup = null;
                strExtensions = null;
                queue = null;
                sl = null;
            }
            else if (loopExpression.StartsWith("[text_by_line]"))
            {
                LoopItemType = "[text_by_line]";

                // The text after the tag is opened as a file path. Every line is read and the
                // reader closed before the first yield.
                string fileName = loopExpression.Replace("[text_by_line]", "");
                var lines = new List<string>();
                StreamReader sr = new StreamReader(fileName);
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                sr.Close();

                EmumerationItemsTotal = lines.Count;

                foreach (string item in lines)
                {
                    yield return item;
                }
                fileName = null;
                lines = null;
                line = null;
                sr = null;

            }


        }





        /// <summary>
        /// Convenience overload for callers that do not need to know whether a child hit an exit
        /// point; the flag is discarded.
        /// </summary>
        public void RunLoopBody(Dictionary<string, ActionParam> modParams)
        {
            bool isExitPoint = false;

            RunLoopBody(modParams, ref isExitPoint);
        }

        /// <summary>
        /// Runs the loop's children once for the current iteration. Exit points propagate back
        /// through the ref flag. When modParams contains "INIT_ABORT", the children are not run and
        /// a single step report for the loop is sent instead. The loop parameter named by LoopParam
        /// must be a key of modParams, because it supplies each activity's progress note.
        /// </summary>
        public void RunLoopBody(Dictionary<string, ActionParam> modParams, ref bool isExitPoint)
        {


            CheckDependenciesOnWBS(this);


            // Progress arithmetic uses step = Completions × child count + itemCounter out of
            // EmumerationItemsTotal × child count. For example, with 2 completions, 3 children and
            // 5 items, the report reads 6 of 15; itemCounter is 0 while children run.
            double itemCounter = 0;

            // When running iteration only - of failed we need to report all items as complete

            if (!modParams.ContainsKey("INIT_ABORT"))
            {
                // Sequential runs show the current item's text in the main progress line; parallel
                // runs do not.
                if (!RunParallel)
                {
                    ReportProgressMain(LoopItemText);
                }
                else ReportProgressMain();


                foreach (WorkflowItem childItem in ProfileData.GetCompositeChildren(this))
                {
                    // An aborted thread manager stops the body before the next child starts.
                    if (RuntimeData.Container.ThreadManager.IsAborted)
                        return;

                    // Once a child has set the exit flag, no later child runs in this or any later
                    // call sharing the flag.
                    if (isExitPoint) return;

                    if (RunParallel)
                    {
                        ReportProgressStep(childItem, Completions * Children.Count,
                                                       (EmumerationItemsTotal * Children.Count)
                                                     );
                    }
                    else ReportProgressStep(childItem, (Completions * Children.Count + itemCounter),
                                                       (EmumerationItemsTotal * Children.Count)
                                                      );

                   

                    // Setting out object before run in case of exception
                    if (childItem is WorkflowActivity)
                    {
                        // LoopInit child..
                        if ((childItem as WorkflowActivity).IsLoopInit)
                        {
                            // The init activity is run by Run itself, so it is skipped when it
                            // appears among the children.
                            continue;
                        }

                        // A Guid made for this single run keys the progress entry, so concurrent
                        // iterations do not collide in ProgressInfoItems.
                        Guid guid = Guid.NewGuid();

                        lock (RuntimeData.Container.ThisLock)
                        {
                            ProgressInfoItems.Add(guid, new ProgressInfo(childItem, GetLoopItemText(modParams[LoopParam].Value)));
                        }

                        (childItem as WorkflowActivity).Run(modParams, this);

                        lock (RuntimeData.Container.ThisLock)
                        {
                            ProgressInfoItems.Remove(guid);
                        }
                    
                    }

                    
                        // Child is a loop
                        if (childItem is WorkflowLoop)
                        {
                            (childItem as WorkflowLoop).Run(modParams);
                            // item is a group
                        }
                        else if (childItem is WorkflowGroup)
                        {
                            (childItem as WorkflowGroup).Run(modParams);
                        }



                        // A completed exit-point child stops the remaining children through the
                        // ref flag.
                        if (childItem.IsExitPoint && childItem.IsCompleted) isExitPoint = true;

                        // A completed child with an existing successor moves the profile's resume
                        // target to that successor, unless the target is the "[End Workflow]"
                        // marker.
                        if ((ItemExists(childItem.NextItem) && childItem.IsCompleted))
                        {
                            if (!ProfileData.Get<string>("p_profile_resume_at", "").Equals("[End Workflow]"))
                            {
                                ProfileData.Set("p_profile_resume_at", childItem.NextItem);
                            }
                        }

                        // A disabled child that has both a predecessor and an existing successor
                        // also moves the resume target past itself.
                        if (!childItem.IsEnabled)
                        {
                            if (ItemExists(childItem.NextItem) &&
                                !string.IsNullOrEmpty(childItem.PreviousItem))
                            {
                                if (!ProfileData.Get<string>("p_profile_resume_at", "").Equals("[End Workflow]"))
                                {
                                    ProfileData.Set("p_profile_resume_at", childItem.NextItem);
                                }
                            }
                        }
                    }

                }
                else
                {
                    // In the "INIT_ABORT" case, the loop reports a step for itself with the item
                    // text instead of running children.
                    if (RunParallel)
                    {

                        ReportProgressStep(this, Completions * Children.Count,
                                                       (EmumerationItemsTotal * Children.Count), " >>> " + LoopItemText);
                    }
                    else ReportProgressStep(this, (Completions * Children.Count + itemCounter),
                                                       (EmumerationItemsTotal * Children.Count), " >>> " + LoopItemText);
                }


                // Taken under the shared lock because parallel iterations can reach this point at
                // the same time.
                lock (RuntimeData.Container.ThisLock)
                {


                    itemCounter++;

                    IsCompleted = true;
                }


            
        }

        /// <summary>
        /// Marks the item complete in reporting, then walks its children. Activities are marked
        /// only if they ran at least once inside a loop, and composites with that flag are handled
        /// recursively. The recursion re-enters ThisLock on the same thread, which Monitor-based
        /// locking allows.
        /// </summary>
        private void SetReportCompletionStatus(WorkflowCompositeItem item)
        {
            RuntimeData.Reporting.MarkAsCompleted(item.GUID);

            lock (RuntimeData.Container.ThisLock)
            {

                foreach (WorkflowItem childItem in ProfileData.GetCompositeChildren(item))
                {
                    if (childItem is WorkflowActivity)
                    {
                        // If executed atleast once and part of loop - then it has really run....
                        if (childItem.IsExecutedAtLeastOnceWhenInLoop) RuntimeData.Reporting.MarkAsCompleted(childItem.GUID);
                    }
                    else
                    {
                        if (childItem.IsExecutedAtLeastOnceWhenInLoop) SetReportCompletionStatus(childItem as WorkflowCompositeItem);
                    }
                }

            }

        }


        internal void SaveToXml(XmlNode nParent, bool resolveLinkedTo, bool updateResX)
        {

            AssertProfileData();

            XmlNode nLoop = nParent.AppendChild(XmlHelper.Child(ProfileData.XProfile, "loop", ""));
            SaveToXml(nLoop, resolveLinkedTo);

            XmlHelper.Append(ProfileData.XProfile, nLoop, "@foreach", ForEach);
            XmlHelper.Append(ProfileData.XProfile, nLoop, "@initrule", InitActivity);

            SaveContentToXml(nLoop, resolveLinkedTo, updateResX);
        }

        internal void LoadFromXml(XmlNode nLoopNode, int loopContextCounter)
        {
            LoadFromXml(nLoopNode);

            InitActivity = XmlHelper.ValueFromNode(nLoopNode.SelectSingleNode("@initrule"), "");
            ForEach = XmlHelper.ValueFromNode(nLoopNode.SelectSingleNode("@foreach"), "");

            IsLoopContext = loopContextCounter > 0;

            Children = new List<IWorkflowItem>();


            Name = I18N.L10N(this, Name);

            IsLoop = true;


        }



        /// <summary>
        /// Builds a display label from an item according to LoopItemType. Folder and size tags give
        /// the file name, so "c:\in\a.txt" becomes "a.txt". "[xmlnode]" gives the element name, and
        /// anything else, including "[folder_by_name_desc]", uses ToString. A cast that does not
        /// fit the item, or any other exception, gives "".
        /// </summary>
        private string GetLoopItemText(object loopItem)
        {
            try
            {
                switch (LoopItemType)
                {
                    case "[folder]":
                    case "[folder_by_size_desc]":
                    case "[folder_by_size_asc]":
                    case "[folder_by_name_asc]":
                        
                        return Path.GetFileName((string)loopItem);

                    case "[xmltext]":
                    case "[text_by_line]":
                     
                        return (string)loopItem;

                    case "[xmlnode]":
                        return ((XmlNode)loopItem).Name;

                   

                    case "[enum]":
                    case "[enum_string]":
                        return loopItem.ToString();

                    default:

                        return loopItem.ToString();
                }
            }
            catch { return ""; }
        }


        /// <summary>
        /// Used every 2 sec. to update the UI form timer.
        /// Runs only when there are iteration-calls to the rule/group the loop is a part of
        /// </summary>
        /// <param name="o"></param>
        void ProgressTimerCallback(Object o)
        {
            // On abort, the timer is disposed and the entries are dropped, so the check just below
            // returns.
            if (RuntimeData.Container.ThreadManager.IsAborted)
            {
                TimerProgress.Dispose();
                ProgressInfoItems.Clear();
            }

            if (ProgressInfoItems.Count == 0) return;

            lock (RuntimeData.Container.ThisLock)
            {
                if (ProgressInfoItems != null
                    && ProgressInfoItems.Keys != null
                    && ProgressInfoItems.Keys.Count > 0)
                {
                    try
                    {
                        // Starts from the first key enumerated and keeps the entry with the
                        // smallest Counter, taking the first one found on ties. Reporting it and
                        // then incrementing its Counter rotates among running activities: with A
                        // and B both at 0, A is reported, then B, then A again.
                        Guid guid = ProgressInfoItems.Keys.First();
                        int currCounter = ProgressInfoItems[guid].Counter;


                        foreach (KeyValuePair<Guid, ProgressInfo> kp in ProgressInfoItems)
                        {
                            if (kp.Value.Counter < currCounter)
                            {
                                guid = kp.Key;
                                currCounter = kp.Value.Counter;
                            }
                        }

                        ReportProgressStep(ProgressInfoItems[guid].Item, -1, -1, ProgressInfoItems[guid].Note);
                        ProgressInfoItems[guid].Counter++;

                    }
                    catch (Exception ex)
                    {
                        Globals.Logg.Error("Error in ProgressTimerCallback (in loop)");
                        Globals.Logg.Exc(ex);

                    }



                }
            } // lock
        }

     








    }
}
