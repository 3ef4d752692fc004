/*
 * Bundles an integer id, a parent composite item and a new parameter dictionary filled with
 * Clone() results of the given entries.
 */
using System.Collections.Generic;

namespace ZALVAVIA.Automator
{
    public class ThreadParams
    {
        public int ThreadId;
        public IWorkflowCompositeItem Parent;
        public Dictionary<string, ActionParam> ModParams;

        public ThreadParams(int id, Dictionary<string, ActionParam> modParams, IWorkflowCompositeItem parent)
        {
            ThreadId = id;
            Parent = parent;
            ModParams = new Dictionary<string, ActionParam>();
            // A null modParams leaves ModParams empty instead of null, so callers can read it
            // without a null check.
            if (modParams != null)
                foreach (KeyValuePair<string, ActionParam> kv in modParams)
                    ModParams.Add(kv.Key, kv.Value.Clone());
        }
    }
}
