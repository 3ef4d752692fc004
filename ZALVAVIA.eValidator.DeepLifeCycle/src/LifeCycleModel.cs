using System.Collections.Generic;

namespace ZALVAVIA.Automator.CommandLine
{
    /// <summary>
    /// The life-cycle patterns the deep scan looks for; the rule's "pattern" parameter names one.
    /// </summary>
    public enum EnumLifeCyclePatterns { MultipleDelete, BranchingAppend, BranchingAppendSTF, BranchingDelete, BranchingReplace, OperationOnDeleted, AppendOnAppend }

    /// <summary>
    /// The operations a leaf can apply to an earlier leaf.
    /// </summary>
    public enum EnumOA { Append, Replace, Delete }

    /// <summary>
    /// One operation: the positions, in the table's ParticipatingLeafs, of the modifying leaf and
    /// of its target, and the modifying leaf's href.
    /// </summary>
    public class OA
    {
        public EnumOA operation;
        public int LeafId;
        public int ModLeafId;
        public string Href;

        public OA(EnumOA operation, int leafId, int modLeafId, string href)
        {
            this.operation = operation;
            LeafId = leafId;
            ModLeafId = modLeafId;
            Href = href;
        }
    }

    /// <summary>
    /// The history of one leaf created with operation "new": every leaf taking part, starting with
    /// the new leaf itself ("0000#ID"), and the operations per sequence ("0001").
    /// </summary>
    public class HistoryTableLCM
    {
        public bool IsStf { get; set; }
        public string Sequence { get; private set; }
        public string Href { get; private set; }
        public List<string> ParticipatingLeafs = new List<string>();
        public Dictionary<string, List<OA>> DictOA = new Dictionary<string, List<OA>>();

        public HistoryTableLCM(string id, string sequence, string href)
        {
            ParticipatingLeafs.Add(id);
            Sequence = sequence;
            Href = href;
        }
    }
}
