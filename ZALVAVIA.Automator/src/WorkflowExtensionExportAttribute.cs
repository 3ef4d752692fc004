using System;
using System.ComponentModel.Composition;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Metadata of an extension method export, read through IWorkflowExtensionMetadata. Every
    /// property of the view must be present here, or MEF drops the export.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class WorkflowExtensionExportAttribute : Attribute
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Subject { get; set; }
        public string Check { get; set; }
        public string LicKey { get; set; }
        /// <summary>
        /// Comma-separated parameter names.
        /// </summary>
        public string Parameters { get; set; }
        public string CommonParams { get; set; }
    }

    /// <summary>
    /// Metadata of a reporting export, read through IReportingExtensionMetadata.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ReportingExportAttribute : Attribute
    {
        public string Format { get; set; }
    }
}
