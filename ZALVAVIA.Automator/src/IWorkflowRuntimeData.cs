/*
 * Contract for the shared state of a workflow run: typed get and set by string key (with or
 * without a default), an object exposed as ThisLock, variable resolution inside strings, and the
 * reporting extension that receives output.
 */
using System.Collections.Generic;
using System.Reflection.Emit;

namespace ZALVAVIA.Automator
{
    public interface IWorkflowRuntimeData
    {
        void Set<T>(string key, T value);
        T Get<T>(string key);
        T Get<T>(string key, T defaultValue);
        object ThisLock { get; set; }
        string ResolveVariables(string input, bool isRegExScope = false, int stackCounter = 0);
        IReportingExtension Reporting { get; set; }
        Dictionary<string, object> GetVariables();
    }
}
