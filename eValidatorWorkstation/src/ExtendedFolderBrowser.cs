using System.Windows.Forms;

namespace eValidatorWorkstation
{
    internal static class ExtendedFolderBrowser
    {
        /// <summary>
        /// Lets the user pick a folder, starting at startPath; "" when the dialog is cancelled.
        /// </summary>
        public static string GetFolder(string startPath, string title, bool showNewFolder)
        {
            using (var dlg = new FolderBrowserDialog { SelectedPath = startPath, Description = title, ShowNewFolderButton = showNewFolder })
            {
                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : "";
            }
        }
    }
}
