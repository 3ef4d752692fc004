/*
 * Contract for a workflow item that holds child items and can be marked as a loop.
 */
using System.Collections.Generic;

namespace ZALVAVIA.Automator
{
    public interface IWorkflowCompositeItem : IWorkflowItem
    {
        List<IWorkflowItem> Children { get; set; }
        bool IsLoop { get; set; }
    }
}
