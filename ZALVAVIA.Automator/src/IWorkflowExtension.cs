/*
 * Contract for a pluggable workflow check. Run receives the activity being executed and its
 * parameters by name, and RuleResults holds the result array. The metadata interface lists ids,
 * categories, subjects, checks, keys and parameters as string arrays.
 */
using System.Collections.Generic;

namespace ZALVAVIA.Automator
{
    public interface IWorkflowExtension
    {
        ActivityResults[] RuleResults { get; set; }

        void Run(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams);
        void Initialize(string context = null);
    }

    public interface IWorkflowExtensionMetadata
    {
        string[] Id { get; }
        string[] Category { get; }
        string[] Subject { get; }
        string[] Check { get; }
        string[] LicKey { get; }
        string[] Parameters { get; }
        string[] CommonParams { get; }
    }
}
