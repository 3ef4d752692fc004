/*
 * Defines the contract a reporting back end implements. It is set up with an optional context and
 * receives context entries, then findings and infos keyed by rule id and subject title, plus
 * hyperlinks and a panel, section and item layout. Afterwards it is saved, finalized, snapshotted
 * or restored. Findings and infos each come in plain, raw-text and with-duplicates variants, plus
 * an update call. Results can be read back per group or per rule, and EvaluateResults is a
 * separate step. A companion metadata interface exposes the formats an implementation declares.
 */
using System.Collections.Generic;

namespace ZALVAVIA.Automator
{
    public interface IReportingExtension
    {
        void Initialize(string context = null);
        void AddContext(string item, string value);
        void AddFinding(string ruleId, string subjectTitle, params string[] data);
        void AddFindingRawText(string ruleId, string subjectTitle, params string[] data);
        void AddFindingWithDuplicates(string ruleId, string subjectTitle, params string[] data);
        /// <summary>
        /// Unlike UpdateInfo, the finding update also carries an int change to apply to the
        /// finding's counter.
        /// </summary>
        void UpdateFinding(string ruleId, string subjectTitle, int findingsCounterUpdate, params string[] data);

        void AddInfo(string ruleId, string subjectTitle, params string[] data);
        void AddInfoRawText(string ruleId, string subjectTitle, params string[] data);
        void AddInfoWithDuplicates(string ruleId, string subjectTitle, params string[] data);
        void UpdateInfo(string ruleId, string subjectTitle, params string[] data);
        void AddInfoHyperlink(string ruleId, string subjectTitle, string href, string data, string target);
        void AddFindingHyperlink(string ruleId, string subjectTitle, string href, string data, string target);

        void Save();
        void FinalizeReport(string[] options);
        object GetReport(string subReportName);
        string GetReportPath();
        string GetMainReportFilePath();
        string GetMainXmlReportFileName();
        void MarkAsCompleted(string guid);
        /// <summary>
        /// keepNewLocation defaults to false, so a call with three arguments passes false for it.
        /// </summary>
        void SaveReportSnapshot(string path, bool keepXml, bool zipContent, bool keepNewLocation = false);
        void RestoreReport(string path);

        bool AddPanel(string panelId, string parentPanelId, string title, bool isExpanded, string fromXml = null);
        bool AddSection(string panelId, string sectionId, string title, string fromXml, string[] headers);
        bool AddSectionItems(string sectionId, bool borderTop, string[] items);

        List<ZALVAVIA.Automator.Severity> GetGroupResults(string groupId);
        ActivityResults GetActivityResults(string ruleId);
        void EvaluateResults();
    }

    public interface IReportingExtensionMetadata
    {
        /// <summary>
        /// Format is an array, so one implementation can declare several formats.
        /// </summary>
        string[] Format { get; }
    }
}
