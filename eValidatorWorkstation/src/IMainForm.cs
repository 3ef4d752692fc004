using System.Windows.Forms;

namespace eValidatorWorkstation
{
    /// <summary>
    /// The main window as its presenter (PMainForm) and the dialogs see it.
    /// </summary>
    public interface IMainForm
    {
        void ShowWait(string text, bool showProgress, bool visible);
        /// <summary>
        /// MainForm treats a max below 1 as 1 and clamps value into 0..max.
        /// </summary>
        void SetWaitProgress(int max, int value);
        void ShowMessage(string text, MessageBoxIcon icon);
        /// <summary>
        /// MainForm answers Yes without showing anything when prompts are switched off, even when
        /// Cancel is offered.
        /// </summary>
        DialogResult ShowMessagePrompt(string text, bool withCancel);
        void PopulateBinderPanel(bool selectDefault);
        void DisableEnableControls(bool disableAll);
        void SelectReportFolder();
        void UpdateProgress(string stepText, string stepNote);
        void SetResults(string guid, string newGuid);
        void PopulateDetailsPanel();
        void CloseProgram();
        void ResetResults(bool isFullReset);
        void AddToRecentItems(string path, string desc);
        void SetFont();
    }
}
