using System;
using System.Collections.Generic;
using System.Xml;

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
