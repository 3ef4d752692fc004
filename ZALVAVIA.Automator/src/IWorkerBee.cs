/*
 * WCF service contract for a worker process: it runs a job given its id and string settings,
 * aborts by naming only the user (no job id), reports its status as a string, and stops.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace ZALVAVIA.Automator
{
    [ServiceKnownType(typeof(int))]
    [ServiceKnownType(typeof(long))]
    [ServiceKnownType(typeof(double))]
    [ServiceKnownType(typeof(bool))]
    [ServiceKnownType(typeof(string))]
    [ServiceContract]
    public interface IWorkerBee
    {
        [OperationContract]
        void RunJob(string jobId, Dictionary<string, string> jobSettings);

        [OperationContract]
        void AbortJob(string user);

        [OperationContract]
        string GetBeeStatus();

        [OperationContract]
        void StopBee();
    }
}
