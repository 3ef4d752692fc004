using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Client proxy of the job service; the endpoint is named in the client section of the
    /// configuration.
    /// </summary>
    public class WorkflowServiceClient : ClientBase<IWorkflowService>, IWorkflowService
    {
        /// <summary>
        /// Throws when no client endpoint of that name for IWorkflowService exists in
        /// configuration. The channel opens on the first call if it was not opened before.
        /// </summary>
        public WorkflowServiceClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        /// <summary>
        /// Every member hands its arguments to Channel unchanged. After a communication failure the
        /// channel is faulted, and later calls on this proxy throw until a new proxy is created.
        /// </summary>
        public void Initialize(string dataFolder, string configFileOrFolder) { Channel.Initialize(dataFolder, configFileOrFolder); }
        /// <summary>
        /// Optional defaults here apply only to calls made through this class. A call through
        /// IWorkflowService uses the defaults declared on the interface.
        /// </summary>
        public Dictionary<string, string> GetJob(string jobId, string serviceInstance = null) { return Channel.GetJob(jobId, serviceInstance); }
        public Dictionary<string, Dictionary<string, string>> GetJobs(string sessionId, DateTime fromDate, DateTime toDate, Dictionary<string, string> dicTextFilters, Dictionary<string, bool> dicStatusFilters, bool isExport, bool applyFiltersToExecutingJobs = false) { return Channel.GetJobs(sessionId, fromDate, toDate, dicTextFilters, dicStatusFilters, isExport, applyFiltersToExecutingJobs); }
        public string GetJobProgress(string jobId, string serviceInstance = null) { return Channel.GetJobProgress(jobId, serviceInstance); }
        public string GetJobResults(string jobId, string serviceInstance = null) { return Channel.GetJobResults(jobId, serviceInstance); }
        public void AbortJob(string jobId, string user, string serviceInstance = null) { Channel.AbortJob(jobId, user, serviceInstance); }
        public void ResumeJob(string jobId, string user, string data, string serviceInstance = null) { Channel.ResumeJob(jobId, user, data, serviceInstance); }
        /// <summary>
        /// The plural forms take all ids in one string and return an int from the service. The id
        /// format is set by the service.
        /// </summary>
        public int AbortJobs(string jobIds, string user) { return Channel.AbortJobs(jobIds, user); }
        public void RemoveJob(string jobId, string user, string serviceInstance = null) { Channel.RemoveJob(jobId, user, serviceInstance); }
        public int RemoveJobs(string jobIds, string user) { return Channel.RemoveJobs(jobIds, user); }
        public string AddJob(Dictionary<string, string> settings) { return Channel.AddJob(settings); }
        public void ArchiveJob(string jobId, string user, string serviceInstance = null) { Channel.ArchiveJob(jobId, user, serviceInstance); }
        public int ArchiveJobs(string jobIds, string user) { return Channel.ArchiveJobs(jobIds, user); }
        public int DeleteRemovedJob(string jobId, string user, string serviceInstance = null) { return Channel.DeleteRemovedJob(jobId, user, serviceInstance); }
        public int DeleteRemovedJobs(string jobIds, string user) { return Channel.DeleteRemovedJobs(jobIds, user); }
        /// <summary>
        /// These default to an empty string, while the per-job calls default serviceInstance to
        /// null. Both are forwarded as given.
        /// </summary>
        public Dictionary<string, string> GetProfiles(string profileFormats = "") { return Channel.GetProfiles(profileFormats); }
        public Dictionary<string, string> GetProfilesFromInstances(string profileFormats, string serviceInstances = "") { return Channel.GetProfilesFromInstances(profileFormats, serviceInstances); }
        public void SetComment(string jobId, string comment, string serviceInstance = null) { Channel.SetComment(jobId, comment, serviceInstance); }
        public void SetProgress(string jobId, string progress, string serviceInstance = null) { Channel.SetProgress(jobId, progress, serviceInstance); }
        public void SetPriority(string jobId, string priority, string serviceInstance = null) { Channel.SetPriority(jobId, priority, serviceInstance); }
        public Dictionary<string, string> GetApplicationDataPools() { return Channel.GetApplicationDataPools(); }
        public Dictionary<string, int> GetApplicationDataPoolItems(string rootFolder, string filter, bool isSearchMode, int startIndex, int maxItems) { return Channel.GetApplicationDataPoolItems(rootFolder, filter, isSearchMode, startIndex, maxItems); }
        public void SetUser(string jobId, string userName, string serviceInstance = null) { Channel.SetUser(jobId, userName, serviceInstance); }
        public string GetLicenseValue(string key) { return Channel.GetLicenseValue(key); }
        /// <summary>
        /// useAsynchMode defaults to true only when called through this class.
        /// </summary>
        public string InvokePowerShellScript(string scriptName, string scriptParams, bool useHostedMode, bool useAsynchMode = true) { return Channel.InvokePowerShellScript(scriptName, scriptParams, useHostedMode, useAsynchMode); }
        public void Login(string sessionId) { Channel.Login(sessionId); }
        public void Logout(string sessionId) { Channel.Logout(sessionId); }
        public string SetResumeData(string jobId, string data, bool isStartupParameters, string serviceInstance = null) { return Channel.SetResumeData(jobId, data, isStartupParameters, serviceInstance); }
        public string GetResumeData(string jobId, bool isStartupParameters, string serviceInstance = null) { return Channel.GetResumeData(jobId, isStartupParameters, serviceInstance); }
        public void UpdateJobSetting(string jobId, string key, string value, string serviceInstance = null) { Channel.UpdateJobSetting(jobId, key, value, serviceInstance); }
        public void UpdateJobSettings(string jobId, Dictionary<string, string> settings, string serviceInstance = null) { Channel.UpdateJobSettings(jobId, settings, serviceInstance); }
        public List<string> GetJobDependencies(string jobId) { return Channel.GetJobDependencies(jobId); }
        public string GetProfileSetting(string profile, string key, string defaultValue = null) { return Channel.GetProfileSetting(profile, key, defaultValue); }
        public string GetAuditTrailRecords(string eventCode, string eventText, string jobId, string user, DateTime from, DateTime to, string searchJobByText = null) { return Channel.GetAuditTrailRecords(eventCode, eventText, jobId, user, from, to, searchJobByText); }
        public void AddAuditTrailRecord(string eventCode, string eventText, string jobId, string user, string eventData) { Channel.AddAuditTrailRecord(eventCode, eventText, jobId, user, eventData); }
        public string GetUserDialogTemplate(string filePath) { return Channel.GetUserDialogTemplate(filePath); }
        public void CheckConnection(string serviceInstance = null) { Channel.CheckConnection(serviceInstance); }
        public void SaveResultInDatabase(string jobId, string app, string sequence, string results, bool removePreviousReports) { Channel.SaveResultInDatabase(jobId, app, sequence, results, removePreviousReports); }
        public void SaveReportInDatabase(string jobId, string reportPath) { Channel.SaveReportInDatabase(jobId, reportPath); }
        public string GetResultFromDatabase(string jobId, string application, string sequence, string activityName, string activityPath) { return Channel.GetResultFromDatabase(jobId, application, sequence, activityName, activityPath); }
        public string GetReportFromDatabase(string jobId, string application, string sequence, string reportName) { return Channel.GetReportFromDatabase(jobId, application, sequence, reportName); }
        public string GetAppSeqsFromDatabase(string application) { return Channel.GetAppSeqsFromDatabase(application); }
    }

    /// <summary>
    /// Client proxy of a running engine's listener.
    /// </summary>
    public class WorkflowEngineListenerClient : ClientBase<IWorkflowEngineListener>, IWorkflowEngineListener
    {
        /// <summary>
        /// The binding and address are given directly, so no configuration entry is needed and each
        /// engine can be reached at its own address.
        /// </summary>
        public WorkflowEngineListenerClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public string SendSignal(string signal) { return Channel.SendSignal(signal); }
        public void Abort(bool keepReports) { Channel.Abort(keepReports); }
        /// <summary>
        /// Values are typed object, so defaultValue and the returned value must both be
        /// serializable by the channel's serializer for the call to succeed.
        /// </summary>
        public object Get(string key, object defaultValue = null) { return Channel.Get(key, defaultValue); }
        public void Set(string key, object value) { Channel.Set(key, value); }
        public string CreateReportSnapshot(bool isAbort = false) { return Channel.CreateReportSnapshot(isAbort); }
        public string GetResults(bool returnSummaryReport = true) { return Channel.GetResults(returnSummaryReport); }
        /// <summary>
        /// Fully qualified to name the Severity type of this namespace.
        /// </summary>
        public List<ZALVAVIA.Automator.Severity> GetGroupResults(string guid) { return Channel.GetGroupResults(guid); }
        public ActivityResults GetActivityResults(string guid) { return Channel.GetActivityResults(guid); }
        public string GetXmlReport(string reportName) { return Channel.GetXmlReport(reportName); }
    }
}
