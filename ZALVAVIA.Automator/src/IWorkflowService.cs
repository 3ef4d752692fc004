/*
 * WCF contract of the central job service. It is initialized with a data folder and a config file
 * or folder. It then accepts jobs as string settings dictionaries, returns job state, progress and
 * results, and lets callers abort, resume, remove, archive and delete jobs. Most per-job calls
 * take an optional serviceInstance, and the batch variants take all job ids in one string and
 * return an int. Other operations cover profiles, data pools, login sessions, audit trail records,
 * PowerShell scripts, resume data and storing or reading results and reports in a database. Two
 * enums list license types and levels.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace ZALVAVIA.Automator
{
    [ServiceContract]
    public interface IWorkflowService
    {
        [OperationContract]
        void Initialize(string dataFolder, string configFileOrFolder);
        [OperationContract]
        Dictionary<string, string> GetJob(string jobId, string serviceInstance = null);
        /// <summary>
        /// Returns an outer dictionary of string dictionaries, the same inner shape GetJob returns
        /// for one job. Jobs are filtered by session, date range, per-key text filters and per-key
        /// status filters, and applyFiltersToExecutingJobs defaults to false.
        /// </summary>
        [OperationContract]
        Dictionary<string, Dictionary<string, string>> GetJobs(string sessionId, DateTime fromDate, DateTime toDate,
            Dictionary<string, string> dicTextFilters, Dictionary<string, bool> dicStatusFilters, bool isExport, bool applyFiltersToExecutingJobs = false);
        [OperationContract]
        string GetJobProgress(string jobId, string serviceInstance = null);
        [OperationContract]
        string GetJobResults(string jobId, string serviceInstance = null);
        [OperationContract]
        void AbortJob(string jobId, string user, string serviceInstance = null);
        [OperationContract]
        void ResumeJob(string jobId, string user, string data, string serviceInstance = null);
        [OperationContract]
        int AbortJobs(string jobIds, string user);
        [OperationContract]
        void RemoveJob(string jobId, string user, string serviceInstance = null);
        [OperationContract]
        int RemoveJobs(string jobIds, string user);
        /// <summary>
        /// Takes the same string-to-string settings shape that GetJob returns and a worker's RunJob
        /// receives, and returns a string.
        /// </summary>
        [OperationContract]
        string AddJob(Dictionary<string, string> settings);
        [OperationContract]
        void ArchiveJob(string jobId, string user, string serviceInstance = null);
        [OperationContract]
        int ArchiveJobs(string jobIds, string user);
        /// <summary>
        /// Returns an int even for a single job, unlike RemoveJob and ArchiveJob, which return
        /// nothing.
        /// </summary>
        [OperationContract]
        int DeleteRemovedJob(string jobId, string user, string serviceInstance = null);
        [OperationContract]
        int DeleteRemovedJobs(string jobIds, string user);
        [OperationContract]
        Dictionary<string, string> GetProfiles(string profileFormats = "");
        /// <summary>
        /// The instance-aware variant makes profileFormats mandatory, while serviceInstances
        /// defaults to an empty string.
        /// </summary>
        [OperationContract]
        Dictionary<string, string> GetProfilesFromInstances(string profileFormats, string serviceInstances = "");
        [OperationContract]
        void SetComment(string jobId, string comment, string serviceInstance = null);
        [OperationContract]
        void SetProgress(string jobId, string progress, string serviceInstance = null);
        [OperationContract]
        void SetPriority(string jobId, string priority, string serviceInstance = null);
        [OperationContract]
        Dictionary<string, string> GetApplicationDataPools();
        [OperationContract]
        Dictionary<string, int> GetApplicationDataPoolItems(string rootFolder, string filter, bool isSearchMode, int startIndex, int maxItems);
        [OperationContract]
        void SetUser(string jobId, string userName, string serviceInstance = null);

        [OperationContract]
        string GetLicenseValue(string key);

        /// <summary>
        /// useAsynchMode defaults to true, so callers that omit it ask for asynchronous mode.
        /// </summary>
        [OperationContract]
        string InvokePowerShellScript(string scriptName, string scriptParams, bool useHostedMode, bool useAsynchMode = true);

        /// <summary>
        /// The session id here is the same kind of value GetJobs takes as its first argument.
        /// </summary>
        [OperationContract]
        void Login(string sessionId);
        [OperationContract]
        void Logout(string sessionId);

        /// <summary>
        /// isStartupParameters selects which of two kinds of resume data is written or read. Both
        /// calls take it, so a write and a later read must pass the same flag.
        /// </summary>
        [OperationContract]
        string SetResumeData(string jobId, string data, bool isStartupParameters, string serviceInstance = null);
        [OperationContract]
        string GetResumeData(string jobId, bool isStartupParameters, string serviceInstance = null);

        [OperationContract]
        void UpdateJobSetting(string jobId, string key, string value, string serviceInstance = null);
        [OperationContract]
        void UpdateJobSettings(string jobId, Dictionary<string, string> settings, string serviceInstance = null);

        [OperationContract]
        List<string> GetJobDependencies(string jobId);

        [OperationContract]
        string GetProfileSetting(string profile, string key, string defaultValue = null);

        [OperationContract]
        string GetAuditTrailRecords(string eventCode, string eventText, string jobId, string user, DateTime from, DateTime to, string searchJobByText = null);

        [OperationContract]
        void AddAuditTrailRecord(string eventCode, string eventText, string jobId, string user, string eventData);

        [OperationContract]
        string GetUserDialogTemplate(string filePath);

        [OperationContract]
        void CheckConnection(string serviceInstance = null);

        /// <summary>
        /// Results are stored and read by job, application and sequence. The read side narrows
        /// further by activity name and path.
        /// </summary>
        [OperationContract]
        void SaveResultInDatabase(string jobId, string app, string sequence, string results, bool removePreviousReports);

        [OperationContract]
        void SaveReportInDatabase(string jobId, string reportPath);

        [OperationContract]
        string GetResultFromDatabase(string jobId, string application, string sequence, string activityName, string activityPath);

        [OperationContract]
        string GetReportFromDatabase(string jobId, string application, string sequence, string reportName);

        [OperationContract]
        string GetAppSeqsFromDatabase(string application);
    }

    /// <summary>
    /// Every value except NotSet is a distinct power of two, so several can be combined in one int
    /// by bitwise OR. Each member has the same number as its namesake in LicenseLevel, so casting
    /// between the enums by value keeps the name, for example Premium = 8 in both. The values 32
    /// and 64 are unused here.
    /// </summary>
    public enum LicenseType
    {
        NotSet = 0,
        Free = 1,
        ONE = 2,
        Professional = 4,
        Premium = 8,
        ZALVAVIA = 16,
        Unlicensed = 128,
        ENTERPRISE___Unlimited = 256
    }

    /// <summary>
    /// Extends the same bit scheme up to 32768, adding Locked, OneWayOnly and levels that
    /// LicenseType lacks. No member carries the Flags attribute, so ToString on a combination that
    /// matches no single member, such as 1 | 2 = 3, prints the number instead of names.
    /// </summary>
    public enum LicenseLevel
    {
        NotSet = 0,
        Free = 1,
        ONE = 2,
        Professional = 4,
        Premium = 8,
        ZALVAVIA = 16,
        Locked = 32,
        OneWayOnly = 64,
        Unlicensed = 128,
        ENTERPRISE___Unlimited = 256,
        NotProtected = 512,
        Global = 1024,
        Developer = 2048,
        Basic = 4096,
        Standard = 8192,
        ENTERPRISE = 16384,
        ADMIN = 32768,
    }
}
