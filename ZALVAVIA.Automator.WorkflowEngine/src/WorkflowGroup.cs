using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// A group of steps that runs its children once, in order; unlike a loop it does not repeat
    /// them.
    /// </summary>
    [Serializable()]
    public class WorkflowGroup : WorkflowCompositeItem
    {
        public WorkflowGroup()
        {
        }

        /// <summary>
        /// Parents are reassigned only when resetParent is true.
        /// </summary>
        public WorkflowGroup(WorkflowGroup group, bool resetParent = false) : base(group)
        {
            CopyChildren(group, resetParent);
        }

        /// <summary>
        /// Runs the children once: activities in the group's own parallel mode, loops and groups
        /// in turn. Stops after a completed exit point, on abort and on suspension.
        /// </summary>
        internal void Run(Dictionary<string, ActionParam> modParams)
        {
            IsCompleted = false;

            if (ProfileData == null && Parent != null)
                ProfileData = (Parent as WorkflowItem).ProfileData;
            if (RuntimeData == null && Parent != null)
                RuntimeData = (Parent as WorkflowItem).RuntimeData;

            if (IsBreakPoint) ProfileData.IsSuspended = true;
            if (!IsEnabled) CheckResumeStatus();
            if (!IsEnabled || ProfileData.IsSuspended) return;

            Skipped = false;
            Completions = 0;

            if (!CheckDependenciesOnWBS(this, modParams))
            {
                SetSkippedStatus(this);
                return;
            }
            if (ProfileData.IsSuspended) return;

            if (IsResumePoint && !ProfileData.Get<string>("p_profile_resume_at", "").Equals("[End Workflow]"))
                TakeResumeSnapshot();

            ReportProgressMain();

            List<WorkflowItem> children = ProfileData.GetCompositeChildren(this).Cast<WorkflowItem>().ToList();
            foreach (WorkflowItem childItem in children)
            {
                if (RuntimeData.Container.ThreadManager.IsAborted || ProfileData.IsSuspended)
                    break;

                if (childItem is WorkflowActivity)
                {
                    // A parallel child runs on its own thread; its state is reset first so the
                    // wait below does not see an earlier run.
                    if (RunParallel && childItem.IsEnabled)
                    {
                        childItem.IsCompleted = false;
                        childItem.Skipped = false;
                    }
                    (childItem as WorkflowActivity).Run(modParams, this);
                }
                else if (childItem is WorkflowLoop)
                    (childItem as WorkflowLoop).Run(modParams);
                else if (childItem is WorkflowGroup)
                    (childItem as WorkflowGroup).Run(modParams);

                if (!ProfileData.Get<string>("p_profile_resume_at", "").Equals("[End Workflow]")
                    && ItemExists(childItem.NextItem)
                    && (childItem.IsCompleted || (!childItem.IsEnabled && !string.IsNullOrEmpty(childItem.PreviousItem))))
                {
                    ProfileData.Set("p_profile_resume_at", childItem.NextItem);
                }

                if (childItem.IsExitPoint && childItem.IsCompleted) break;
            }

            // Waits for the children that run on threads of their own.
            foreach (WorkflowItem childItem in children.Where(c => c is WorkflowActivity && c.IsEnabled && !c.References.Contains("RESUME")))
            {
                while (!childItem.IsCompleted && !childItem.IsAborted && !childItem.Skipped
                    && !RuntimeData.Container.ThreadManager.IsAborted && !ProfileData.IsSuspended)
                {
                    Thread.Sleep(100);
                }
            }

            if (RuntimeData.Container.ThreadManager.IsAborted || ProfileData.IsSuspended)
                return;

            lock (RuntimeData.Container.ThisLock)
            {
                IsCompleted = true;
                if (!IsLoopContext || (modParams != null && modParams.ContainsKey("always_mark_loop_items_as_complete")
                    && Misc.BoolFromString(modParams["always_mark_loop_items_as_complete"].Value)))
                {
                    RuntimeData.Reporting.MarkAsCompleted(GUID);
                    Logg.Info(" %%% Completed group:" + Name);
                }
                else
                {
                    IsExecutedAtLeastOnceWhenInLoop = true;
                }
                ProfileData.Set("p_progress_anchors_completed", ProfileData.Get<int>("p_progress_anchors_completed", 0) + 1);
                IncrementCompletions();
            }
        }

        internal void SaveToXml(XmlNode nParent, bool resolveLinkedTo, bool updateResX)
        {
            AssertProfileData();

            XmlNode nGroup = nParent.AppendChild(XmlHelper.Child(ProfileData.XProfile, "group", ""));
            SaveToXml(nGroup, resolveLinkedTo);

            SaveContentToXml(nGroup, resolveLinkedTo, updateResX);
        }

        internal void LoadFromXml(XmlNode nGroupNode, int loopContextCounter)
        {
            LoadFromXml(nGroupNode);

            IsLoopContext = loopContextCounter > 0;

            // Children start empty and are added by the profile loader.
            Children = new List<IWorkflowItem>();

            Name = I18N.L10N(this, Name);

            IsLoop = false;
        }
    }

    /// <summary>
    /// A running loop child shown by the loop's progress timer, with the loop item it runs for.
    /// </summary>
    internal class ProgressInfo
    {
        internal WorkflowItem Item;
        internal string Note;
        internal int Counter;

        internal ProgressInfo(WorkflowItem item, string note)
        {
            Item = item;
            Note = note;
        }
    }
}
