/*
 * Common contract for every node in a workflow: identity through Name, Id and GUID, dependency,
 * reference and link data, and run flags such as enabled, completed, aborted, skipped, break point
 * and resume point. Each node also has a condition with its help text and an optional comment.
 * Nodes point up through Parent and sideways through PreviousItem and NextItem; the sideways links
 * are held as strings, not references. RectangleF bounds are kept separately for the item, its
 * condition and its comment.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ZALVAVIA.Automator
{
    public interface IWorkflowItem
    {
        string Name { get; set; }
        string Id { get; set; }
        List<string> DependsOn { get; set; }
        bool IsVisible { get; set; }
        bool IsEnabled { get; set; }
        bool IsCompleted { get; set; }
        int Completions { get; set; }
        bool IsAborted { get; set; }
        bool RunParallel { get; set; }
        int ProgressAnchor { get; set; }
        bool ShowInSummary { get; set; }
        string GUID { get; set; }
        string Condition { get; set; }
        string ConditionHelp { get; set; }
        bool IsExitPoint { get; set; }
        List<string> References { get; set; }
        string LinkedTo { get; set; }
        IWorkflowItem Parent { get; set; }
        string PreviousItem { get; set; }
        string NextItem { get; set; }
        bool IsBreakPoint { get; set; }
        bool IsResumePoint { get; set; }
        bool Skipped { get; set; }

        string GetItemPath();

        RectangleF Size { get; set; }
        RectangleF SizeCondition { get; set; }

        string Comment { get; set; }
        RectangleF SizeComment { get; set; }
        bool IsCommentVisible { get; set; }
        bool IsPartOfYesBranch { get; }
    }
}
