using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Step that holds child steps. A new composite reports overall progress (anchor 0) and shows
    /// in the summary by default.
    /// </summary>
    [Serializable]
    public class WorkflowCompositeItem : WorkflowItem, IWorkflowCompositeItem
    {
        public List<IWorkflowItem> Children { get; set; }
        public bool IsLoop { get; set; }

        public WorkflowCompositeItem(WorkflowCompositeItem comp)
            : base(comp)
        {
            // The copy constructor does not copy children; the caller must add them.
            this.Children = new List<IWorkflowItem>();
            this.IsLoop = comp.IsLoop;
        }

        public WorkflowCompositeItem()
        {
            this.Children = new List<IWorkflowItem>();
            this.ProgressAnchor = 0;
            this.ShowInSummary = true;
            this.IsLoop = false;
        }

        internal void SaveToXml(XmlNode nParent, bool resolveLinkedTo)
        {
            base.SaveToXml(nParent, resolveLinkedTo);
        }

        /// <summary>
        /// Writes the item's name into the profile's resx block (when asked) and its children under
        /// nItem, unless it is still linked to another item.
        /// </summary>
        protected void SaveContentToXml(XmlNode nItem, bool resolveLinkedTo, bool updateResX)
        {
            if (updateResX)
            {
                var resKey = new FileInfo(ProfileData.FullName).Name;
                // Strips the last extension: "a.b.xml" gives the resource key "a.b".
                resKey = resKey.Contains('.') ? resKey.Substring(0, resKey.LastIndexOf(".")) : resKey;

                this.ProfileData.UpdateResxData(resKey, I18N.GetI18N(this), Name);
            }

            // LinkedTo is cleared only while saving so the children are written inline. It is
            // restored afterwards.
            string linkedTo = LinkedTo;
            if (resolveLinkedTo)
            {
                LinkedTo = "";
            }

            // A loop or group still linked to another item saves no children.
            if (string.IsNullOrEmpty(LinkedTo))
                // Stop here when linked to another item
            {
                foreach (WorkflowItem childItem in ProfileData.GetCompositeChildren(this))
                {
                    if (childItem is WorkflowGroup)
                    {
                        (childItem as WorkflowGroup).SaveToXml(nItem, resolveLinkedTo, updateResX);
                    }
                    else if (childItem is WorkflowLoop)
                    {
                        (childItem as WorkflowLoop).SaveToXml(nItem, resolveLinkedTo, updateResX);
                    }
                    else
                    {
                        (childItem as WorkflowActivity).SaveToXml(nItem, resolveLinkedTo, updateResX);
                    }

                }
            }

            LinkedTo = linkedTo;
        }

        /// <summary>
        /// Only groups, loops and activities are copied. Any other child type is dropped.
        /// </summary>
        protected void CopyChildren(WorkflowCompositeItem source, bool resetParent)
        {
            foreach (WorkflowItem item in source.Children)
            {
                WorkflowItem newItem =null;
                // Parents are reassigned only when resetParent is true. Otherwise the copies keep
                // the original children's parent.
                if (item is WorkflowGroup) newItem = new WorkflowGroup(item as WorkflowGroup, resetParent);
                else if (item is WorkflowLoop) newItem = new WorkflowLoop(item as WorkflowLoop, resetParent);
                else if (item is WorkflowActivity) newItem = new WorkflowActivity((item as WorkflowActivity) as IWorkflowActivity);

                if (newItem != null)
                {
                    Children.Add(newItem);
                    if (resetParent)
                    {
                        newItem.Parent = this;
                    }
                }

            }
        }

        /// <summary>
        /// Saves the variables and a report snapshot, so that a suspended run resumes at this item.
        /// </summary>
        protected void TakeResumeSnapshot()
        {
            // p_profile_resume_at is set to this item's GUID only while the
            // variables and snapshot are saved, so the snapshot resumes here. It
            // is cleared right after.
            if (ProfileData.Settings.ContainsKey("p_profile_resume_at"))
                ProfileData.Settings["p_profile_resume_at"].Value = GUID;
            else ProfileData.Settings.Add("p_profile_resume_at",
                 new ProfileSetting(LicenseLevel.Standard, GUID));


            RuntimeData.Set("r_is_configured_resumepoint", true); // So we can resume a non executed report from this point

            RuntimeData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "RuntimeVariables.xml"));
            ProfileData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "ProfileVariables.xml"));

            RuntimeData.Reporting.SaveReportSnapshot("", true, false, false);
            Globals.Logg.Info("Rule says: Snapshot taken (for resuming right here)");

            ReportProgressMain("SnapshotInfo:" + GUID);

            ProfileData.Settings["p_profile_resume_at"].Value = "";
        }

        internal bool ItemExists(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return false;
            // The end-of-workflow marker always counts as an existing target.
            if (guid.Equals("[End Workflow]"))
                return true;

            // Only direct children are searched, not deeper descendants.
            foreach (WorkflowItem item in Children)
            {
                if (item.GUID.Equals(guid))
                    return true;
            }
            return false;
        }

        protected void SetSkippedStatus(IWorkflowItem item)
        {
            
            lock (RuntimeData.Container.ThisLock)
            {
                // resume point has been sat and is not end of steps
                // resume before this..
               if (!string.IsNullOrEmpty(ProfileData.Get<string>("p_profile_resume_at", "")))
                {
                    return;
                }         
                

                (item as WorkflowItem).Skipped = true;

                if (item is IWorkflowCompositeItem)
                {
                    // Children are copied to a list before recursing over them.
                    List<IWorkflowItem> relItems = new List<IWorkflowItem>();
                    relItems.AddRange(ProfileData.GetCompositeChildren(item as IWorkflowCompositeItem));
                    foreach (IWorkflowItem childItem in relItems)
                    {
                        SetSkippedStatus(childItem);
                    }
                }
            }
        }
    }
}
