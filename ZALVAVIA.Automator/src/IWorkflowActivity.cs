/*
 * Contract for one runnable workflow step, adding severity, help, report and test settings to the
 * common item contract. Implementations are held in a map keyed by int, while GetImpl takes a
 * string id.
 */
using System.Collections.Generic;

namespace ZALVAVIA.Automator
{
    public interface IWorkflowActivity : IWorkflowItem
    {
        int Severity { get; set; }
        bool IsLoopInit { get; set; }
        string Help { get; set; }
        string ShortText { get; set; }
        string ReportName { get; set; }
        string ReportTitle { get; set; }
        string ReportStyle { get; set; }
        string[] ReportColumns { get; set; }
        bool IsAccumulativeCounting { get; set; }
        int ActualParamIndex { get; set; }
        bool IsTest { get; set; }
        string OtherActivitiesAffected { get; set; }

        Dictionary<int, WorkflowAction> Implementations { get; set; }

        /// <summary>
        /// progress and progressMax default to -1, so a call with only a note passes -1 for both.
        /// </summary>
        void ReportProgress(string note, double progress = -1, double progressMax = -1);
        void ReportProgressMain(string note);
        WorkflowAction GetImpl(string id);
    }
}
