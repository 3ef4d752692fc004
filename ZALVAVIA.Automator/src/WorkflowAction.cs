using System.Collections.Generic;
using System.Drawing;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// One implementation of a rule: the extension method it calls (MetaId) with its parameters,
    /// condition and jump links.
    /// </summary>
    public class WorkflowAction
    {
        public string RuleGUID { get; set; }
        public string MetaId { get; set; }
        public string ReportSubjectI18N { get; set; }
        public Dictionary<string, ActionParam> ActionParameters { get; set; }
        public string Condition { get; set; }
        public string ConditionHelp { get; set; }
        public string ImplHelp { get; set; }
        public string InternalId { get; set; }
        public string PreviousImpl { get; set; }
        public string NextImpl { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsExitPoint { get; set; }
        public bool IsBreakPoint { get; set; }
        /// <summary>
        /// A width of -1 means no editor layout is stored.
        /// </summary>
        public RectangleF Size { get; set; }
        public RectangleF SizeCondition { get; set; }

        public WorkflowAction(string ruleGuid, string metaId, string reportSubjectI18N, Dictionary<string, ActionParam> actionParameters,
            string metaIdI18N, string condition, string implHelp, string conditionHelp, bool isCompleted)
        {
            RuleGUID = ruleGuid;
            MetaId = metaId;
            ReportSubjectI18N = reportSubjectI18N;
            // A null dictionary becomes an empty one, so ActionParameters is never null after
            // construction. The copy constructor relies on this when it adds to it.
            ActionParameters = actionParameters ?? new Dictionary<string, ActionParam>();
            Condition = condition;
            ImplHelp = implHelp;
            ConditionHelp = conditionHelp;
            IsCompleted = isCompleted;
            // New actions start enabled, while IsExitPoint and IsBreakPoint stay false.
            IsEnabled = true;
            Size = new RectangleF(0, 0, -1, -1);
            SizeCondition = new RectangleF(0, 0, -1, -1);
        }

        /// <summary>
        /// Copy with cloned parameters, so the copy's parameters can change on their own.
        /// </summary>
        public WorkflowAction(WorkflowAction src)
            : this(src.RuleGUID, src.MetaId, src.ReportSubjectI18N, null, null, src.Condition, src.ImplHelp, src.ConditionHelp, src.IsCompleted)
        {
            // Keys are strings and can be shared, but each ActionParam is cloned so edits to the
            // copy leave the source untouched.
            foreach (KeyValuePair<string, ActionParam> p in src.ActionParameters)
                ActionParameters.Add(p.Key, p.Value.Clone());
            InternalId = src.InternalId;
            PreviousImpl = src.PreviousImpl;
            NextImpl = src.NextImpl;
            IsEnabled = src.IsEnabled;
            IsExitPoint = src.IsExitPoint;
            IsBreakPoint = src.IsBreakPoint;
            // RectangleF is a struct, so these assignments copy the layout values.
            Size = src.Size;
            SizeCondition = src.SizeCondition;
        }
    }
}
