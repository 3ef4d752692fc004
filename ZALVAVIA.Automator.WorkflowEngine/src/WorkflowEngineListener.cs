using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// The service host of a running engine's listener. It carries the container it serves.
    /// </summary>
    public class ListenerHost : ServiceHost
    {
        /// <summary>
        /// The host opened last in this process; a listener created outside a service call
        /// serves its container.
        /// </summary>
        internal static ListenerHost Current;

        public EngineContainer eVContainer;

        public ListenerHost(System.Type serviceType, params System.Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        protected override void OnOpened()
        {
            base.OnOpened();
            Current = this;
        }
    }

    /// <summary>
    /// The listener service of a running engine: signals, abort, variables, report snapshots and
    /// results, each answered from the container of the host that runs it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WorkflowEngineListener : IWorkflowEngineListener
    {
        private readonly ListenerHost _host;

        public WorkflowEngineListener()
        {
            _host = OperationContext.Current != null ? (ListenerHost)OperationContext.Current.Host : ListenerHost.Current;
        }

        private EngineContainer Container
        {
            get { return _host.eVContainer; }
        }

        /// <summary>
        /// Keeps the signal in the runtime variable r_listener_signal, for the rules to read.
        /// </summary>
        public string SendSignal(string signal)
        {
            Container.RuntimeData.Set("r_listener_signal", signal);
            return signal;
        }

        public void Abort(bool keepReports)
        {
            if (keepReports)
                CreateReportSnapshot(true);
            Container.AbortWorker();
        }

        public object Get(string key, object defaultValue = null)
        {
            return Container.RuntimeData.Get<object>(key, defaultValue);
        }

        public void Set(string key, object value)
        {
            Container.RuntimeData.Set<object>(key, value);
        }

        /// <summary>
        /// Saves the report as it stands and returns the report folder.
        /// </summary>
        public string CreateReportSnapshot(bool isAbort = false)
        {
            Container.RuntimeData.Reporting.SaveReportSnapshot("", true, false, false);
            return Container.RuntimeData.Reporting.GetReportPath();
        }

        /// <summary>
        /// The path of the summary (or main) report, or the main XML report file.
        /// </summary>
        public string GetResults(bool returnSummaryReport = true)
        {
            IReportingExtension reporting = Container.RuntimeData.Reporting;
            return returnSummaryReport ? reporting.GetMainReportFilePath()
                : System.IO.Path.Combine(reporting.GetReportPath(), reporting.GetMainXmlReportFileName());
        }

        public List<Severity> GetGroupResults(string guid)
        {
            return Container.RuntimeData.Reporting.GetGroupResults(guid);
        }

        public ActivityResults GetActivityResults(string guid)
        {
            return Container.RuntimeData.Reporting.GetActivityResults(guid);
        }

        public string GetXmlReport(string reportName)
        {
            XmlDocument report = Container.RuntimeData.Reporting.GetReport(reportName) as XmlDocument;
            return report == null ? null : report.OuterXml;
        }
    }
}
