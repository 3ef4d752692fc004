/*
 * WCF contract for controlling and querying a running workflow engine: it sends signals, aborts
 * while optionally keeping reports, reads and writes values by key, creates report snapshots and
 * returns results and XML reports.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Get returns and Set accepts values typed object, so these primitives are declared as known
    /// types, letting the serializer send them in that slot.
    /// </summary>
    [ServiceKnownType(typeof(int))]
    [ServiceKnownType(typeof(long))]
    [ServiceKnownType(typeof(double))]
    [ServiceKnownType(typeof(bool))]
    [ServiceKnownType(typeof(string))]
    [ServiceContract]
    public interface IWorkflowEngineListener
    {
        [OperationContract]
        string SendSignal(string signal);

        [OperationContract]
        void Abort(bool keepReports);

        [OperationContract]
        object Get(string key, object defaultValue = null);

        [OperationContract]
        void Set(string key, object value);

        [OperationContract]
        string CreateReportSnapshot(bool isAbort = false);

        [OperationContract]
        string GetResults(bool returnSummaryReport = true);

        [OperationContract]
        List<ZALVAVIA.Automator.Severity> GetGroupResults(string guid);

        [OperationContract]
        ActivityResults GetActivityResults(string guid);

        [OperationContract]
        string GetXmlReport(string reportName);
    }
}
