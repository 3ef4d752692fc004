using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ZALVAVIA.Automator;
using G = ZALVAVIA.Automator.Globals;

namespace eValidatorWorkstation
{
    /// <summary>
    /// The main window: the profile (or the binder's profiles) as a tree whose check boxes enable
    /// and disable its items, the selected item's details (severity, parameters), the application
    /// and report folders, the run's progress and its results by severity. The presenter
    /// (PMainForm) does the work.
    /// </summary>
    public class MainForm : Form, IMainForm
    {
        /// <summary>
        /// The presenter of the most recently built MainForm; GetStaticPresenter returns null until
        /// a MainForm exists.
        /// </summary>
        private static PMainForm _staticPresenter;
        private readonly PMainForm _presenter;
        /// <summary>
        /// True while this code changes the tree, combos or grid itself, so their change handlers
        /// return instead of treating it as a user edit.
        /// </summary>
        private bool _isUpdating;

        private MenuStrip menuMain;
        private ToolStripMenuItem menuFile, menuOpen, menuRecent, menuSave, menuSaveAs, menuProfileReport, menuExit;
        private ToolStripMenuItem menuValidation, menuRun, menuAbort, menuOpenReport;
        private ToolStripMenuItem menuTools, menuOptions, menuLanguage, menuHelp, menuCheckForUpdates;
        private ComboBox comboProfiles, comboApplication;
        private TextBox txtReportFolder, txtName;
        private Button btnApplication, btnReportFolder;
        private SplitContainer splitMain;
        private TreeView treeProfile;
        private ImageList imagesSeverity;
        private ComboBox comboSeverity;
        private DataGridView gridParameters;
        private ProgressBar progressMain, progressStep;
        private Label lblProgress, lblResults;
        private StatusStrip statusMain;
        private ToolStripStatusLabel statusText, statusWait;
        private ToolStripProgressBar statusWaitProgress;

        public MainForm()
        {
            InitializeComponent();
            _presenter = new PMainForm(this);
            _staticPresenter = _presenter;
        }

        public static PMainForm GetStaticPresenter()
        {
            return _staticPresenter;
        }

        #region Start and close

        private void MainForm_Load(object sender, EventArgs e)
        {
            SplashScreen.SplashScreen.CloseForm();
            Width = Util.MainWindowWidth;
            Height = Util.MainWindowHeight;
            // Set after the width so the splitter starts at half of the restored width.
            splitMain.SplitterDistance = splitMain.Width / 2;
            SetFont();
            statusText.Text = Util.GetStatusBarText();
            comboApplication.Items.AddRange(Util.MostRecentApps.ToArray());
            comboApplication.Text = Util.ApplicationPath;
            txtReportFolder.Text = Util.ReportFolder;
            // Each handler gets its own loc, since foreach makes a fresh variable for every pass.
            foreach (var loc in Util.Localizations)
                menuLanguage.DropDownItems.Add(loc.Value, null, (s, a) => ChangeLanguage(loc.Key));
            UpdateRecentMenu();
            DisableEnableControls(false);
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            string path = !string.IsNullOrEmpty(Util.Binder) ? Util.Binder : Util.Profile;
            // Auto-start runs only if the load succeeded; it waits for Shown so the window is
            // already on screen.
            if (!string.IsNullOrEmpty(path) && OpenProfile(path) && Util.IsAutoStart)
                RunValidation();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This also skips storing the application and report folders below.
            if (Util.IsExitWithoutSaving)
                return;
            // With prompts switched off this block is skipped, so dirty profiles are closed
            // without saving rather than saved through the automatic Yes.
            if (!Util.IsPromptUserDisabled && _presenter.GetDirtyProfiles().Any())
            {
                DialogResult dr = ShowMessagePrompt(G.I18N.L10NEx("i18n_prompt_save_changes", "Save the changes to the profile?"), true);
                if (dr == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                // The list is copied before saving, so the loop does not depend on the dirty set
                // staying the same while profiles are saved.
                if (dr == DialogResult.Yes)
                    foreach (string path in _presenter.GetDirtyProfiles().ToList())
                        _presenter.SaveProfile(path, false, false, false);
            }
            Util.ApplicationPath = comboApplication.Text;
            Util.ReportFolder = txtReportFolder.Text;
            Util.SaveConfig();
        }

        /// <summary>
        /// Loads a profile or binder and shows it; false when it cannot be loaded.
        /// </summary>
        public bool OpenProfile(string path)
        {
            string name = _presenter.LoadBinderOrProfile(path);
            if (name == null)
            {
                ShowMessage(G.I18N.L10NEx("i18n_msg_profile_not_loaded", "The profile could not be loaded: ") + path, MessageBoxIcon.Error);
                return false;
            }
            if (Util.IsBasicVirgin())
                Util.UpdateIsolatedStorage(path);
            AddToRecentItems(path, name);
            PopulateBinderPanel(true);
            return true;
        }

        #endregion

        #region IMainForm

        public void ShowWait(string text, bool showProgress, bool visible)
        {
            statusWait.Text = visible ? text : "";
            statusWaitProgress.Visible = visible && showProgress;
            Cursor = visible ? Cursors.WaitCursor : Cursors.Default;
            // Refresh repaints the strip at once, so the text shows even while the UI thread stays
            // busy.
            statusMain.Refresh();
        }

        public void SetWaitProgress(int max, int value)
        {
            // ProgressBar throws on a Value outside 0..Maximum, so both are clamped: max 0 with
            // value 5 gives Maximum 1 and Value 1.
            statusWaitProgress.Maximum = Math.Max(1, max);
            statusWaitProgress.Value = Math.Max(0, Math.Min(value, statusWaitProgress.Maximum));
            statusMain.Refresh();
        }

        /// <summary>
        /// Shows a message, or only logs it when prompts are switched off.
        /// </summary>
        public void ShowMessage(string text, MessageBoxIcon icon)
        {
            G.Logg.Info(text);
            if (!Util.IsPromptUserDisabled)
                MessageBox.Show(this, text, "ZALVAVIA eValidator", MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Asks Yes/No (or Yes/No/Cancel); Yes without asking when prompts are switched off.
        /// </summary>
        public DialogResult ShowMessagePrompt(string text, bool withCancel)
        {
            G.Logg.Info(text);
            // Yes also stands in for Cancel when withCancel is set.
            if (Util.IsPromptUserDisabled)
                return DialogResult.Yes;
            return MessageBox.Show(this, text, "ZALVAVIA eValidator", withCancel ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        /// <summary>
        /// Lists the loaded profiles (one, or a binder's) and selects the default one, or keeps the
        /// selected one.
        /// </summary>
        public void PopulateBinderPanel(bool selectDefault)
        {
            // Read before the combo is cleared, since a non-default refresh keeps this profile.
            string keep = selectDefault ? null : _presenter.SelectedProfile;
            // Clearing and refilling the combo fires SelectedIndexChanged, which must not select a
            // profile here.
            _isUpdating = true;
            comboProfiles.Items.Clear();
            comboProfiles.DisplayMember = "Name";
            comboProfiles.Items.AddRange(_presenter.ProfileInfoSet.ToArray());
            _isUpdating = false;
            // Falls back from the kept path to the default profile, then to the first; null when
            // the set is empty.
            ProfileInfo sel = _presenter.ProfileInfoSet.FirstOrDefault(p => p.Path == keep)
                ?? _presenter.ProfileInfoSet.FirstOrDefault(p => p.IsDefault) ?? _presenter.ProfileInfoSet.FirstOrDefault();
            comboProfiles.Visible = _presenter.ProfileInfoSet.Count > 1;
            // Setting SelectedItem raises SelectedIndexChanged now that _isUpdating is false, and
            // that handler calls SelectProfile for sel.
            comboProfiles.SelectedItem = sel;
            if (sel != null && sel.Path != _presenter.SelectedProfile)
                SelectProfile(sel.Path);
            else if (sel != null)
                PopulateTree();
        }

        public void DisableEnableControls(bool disableAll)
        {
            bool hasProfile = _presenter.SelectedProfile != null;
            // Idle is false during a run as well as when disableAll is set.
            bool idle = !disableAll && !_presenter.IsValidationRunning;
            menuFile.Enabled = idle;
            menuTools.Enabled = idle;
            menuSave.Enabled = hasProfile && (_presenter.IsDirty() || _presenter.IsDirtyCustomSettings());
            // Save, Save As and Profile Report sit under File, so disabling menuFile during a run
            // blocks them whatever their own state.
            menuSaveAs.Enabled = menuProfileReport.Enabled = hasProfile;
            menuRun.Enabled = hasProfile && idle;
            menuAbort.Enabled = _presenter.IsValidationRunning;
            menuOpenReport.Enabled = idle && (_presenter.IsValidationCompleted || _presenter.IsValidationAbortedWithResults);
            comboProfiles.Enabled = comboApplication.Enabled = btnApplication.Enabled = btnReportFolder.Enabled = idle;
            treeProfile.Enabled = splitMain.Panel2.Enabled = idle;
        }

        public void SelectReportFolder()
        {
            string folder = ExtendedFolderBrowser.GetFolder(txtReportFolder.Text, G.I18N.L10NEx("i18n_title_please_select_report_folder", "Report folder"), true);
            if (!string.IsNullOrEmpty(folder))
                txtReportFolder.Text = Util.ReportFolder = folder;
        }

        public void UpdateProgress(string stepText, string stepNote)
        {
            // Values outside a bar's range would throw, so both bars are clamped, and the step
            // bar's maximum is at least 1.
            progressMain.Value = (int)Math.Max(0, Math.Min(100, _presenter.ProgressMain));
            progressStep.Maximum = (int)Math.Max(1, _presenter.ProgressStepMax);
            progressStep.Value = (int)Math.Max(0, Math.Min(progressStep.Maximum, _presenter.ProgressStep));
            // Empty parts are left out with their separators: "Running", "Rule A" and "(2)" give
            // "Running - Rule A (2)".
            lblProgress.Text = _presenter.ProgressTextMain + (string.IsNullOrEmpty(stepText) ? "" : " - " + stepText) + (string.IsNullOrEmpty(stepNote) ? "" : " " + stepNote);
        }

        /// <summary>
        /// Shows the results of all nodes in the tree (with their enabled state when guid is null)
        /// and the totals by severity.
        /// </summary>
        public void SetResults(string guid, string newGuid)
        {
            _isUpdating = true;
            foreach (TreeNode node in AllNodes(treeProfile.Nodes))
            {
                // The key is the result severity as a number, for example "2", matching the keys
                // added in SelectProfile.
                node.ImageKey = node.SelectedImageKey = _presenter.GetResultSeverityForItem(node.Name).ToString();
                // The root node has no workflow item; check boxes are re-read from the items only
                // when guid is null.
                IWorkflowItem item = guid == null && node.Parent != null ? _presenter.GetItem(node.Name) : null;
                if (item != null)
                    node.Checked = item.IsEnabled;
            }
            _isUpdating = false;
            if (_presenter.GetResults() == null || _presenter.SelectedProfile == null)
            {
                lblResults.Text = "";
                return;
            }
            // One entry per severity, then OK (level 0) and Skipped (level -1); with levels A and
            // B this reads "A: 2   B: 5   OK: 40   Skipped: 3".
            var totals = _presenter.GetSeveritiesFull().Select(s => s.Name + ": " + _presenter.GetTotalsBySeverity(s.Level)).ToList();
            totals.Add(G.I18N.L10NEx("i18n_severity_ok", "OK") + ": " + _presenter.GetTotalsBySeverity(0));
            totals.Add(G.I18N.L10NEx("i18n_severity_skipped", "Skipped") + ": " + _presenter.GetTotalsBySeverity(-1));
            lblResults.Text = string.Join("   ", totals);
        }

        /// <summary>
        /// Shows the selected item: the profile's name and parameters, or a rule's severity and
        /// parameters.
        /// </summary>
        public void PopulateDetailsPanel()
        {
            _isUpdating = true;
            gridParameters.Rows.Clear();
            comboSeverity.Items.Clear();
            comboSeverity.Visible = false;
            TreeNode node = treeProfile.SelectedNode;
            if (node == null || _presenter.SelectedProfile == null)
            {
                txtName.Text = "";
            }
            else if (node.Parent == null && node.Name == _presenter.SelectedProfile)
            {
                // The root node stands for the profile; its name is editable only when the
                // presenter allows it.
                txtName.Text = _presenter.GetProfileDescription();
                txtName.ReadOnly = !_presenter.CanChangeProfileDescription();
                // Only parameter elements with a variable attribute are listed; the row's Tag
                // holds the XmlNode so an edit is written back into it.
                foreach (XmlNode p in _presenter.GetProfileParameters().SelectNodes("//parameter[@variable]"))
                    gridParameters.Rows[gridParameters.Rows.Add(p.Attributes["variable"].Value, XmlHelperValue(p))].Tag = p;
            }
            else
            {
                IWorkflowItem item = _presenter.GetItem(node.Name);
                txtName.Text = item.Name;
                txtName.ReadOnly = true;
                // Only activities carry a severity; other items show just their name.
                var rule = item as IWorkflowActivity;
                if (rule != null)
                {
                    comboSeverity.Items.AddRange(Util.GetStandardValuesForSetting("Severity").ToArray());
                    Severity sev = _presenter.GetSeverity(rule.Severity);
                    // The combo is matched by severity name; an unknown level leaves it without a
                    // selection.
                    comboSeverity.SelectedItem = sev == null ? null : sev.Name;
                    comboSeverity.Visible = true;
                    // The row's Tag holds the implementation key, which the cell handler casts
                    // back to int. Parameters show when user-editable or when advanced rule
                    // editing is on.
                    foreach (var impl in rule.Implementations)
                        foreach (ActionParam p in impl.Value.ActionParameters.Values.Where(p => p.IsUserEditEnabled || Util.IsAdvancedRuleEditing))
                            gridParameters.Rows[gridParameters.Rows.Add(p.Name, p.Value)].Tag = impl.Key;
                }
            }
            _isUpdating = false;
        }

        public void CloseProgram()
        {
            Close();
        }

        public void ResetResults(bool isFullReset)
        {
            _presenter.ResetResults(isFullReset);
            DisableEnableControls(false);
        }

        public void AddToRecentItems(string path, string desc)
        {
            // Removing first moves an existing path to the front without a duplicate; unlike the
            // application list, this one is not trimmed here.
            Util.MostRecentProfiles.Remove(path);
            Util.MostRecentProfiles.Insert(0, path);
            UpdateRecentMenu();
        }

        public void SetFont()
        {
            Font = Util.Fonts[Util.CurrentFontSize];
        }

        #endregion

        #region Actions

        private void SelectProfile(string path)
        {
            // The selected profile is set first, since the following calls read it.
            _presenter.SetSelectedProfile(path);
            _presenter.CreateImages(path);
            imagesSeverity.Images.Clear();
            // The image keys are the severity levels as strings plus -1 and -2; SetResults sets
            // each node's ImageKey from the same numbers.
            foreach (int sev in _presenter.GetSeverities(path).Keys.Concat(new[] { -1, -2 }))
                imagesSeverity.Images.Add(sev.ToString(), _presenter.GetImage(sev));
            // Results are cleared before PopulateTree, which shows them through SetResults.
            _presenter.ResetResults(true);
            PopulateTree();
            Text = "ZALVAVIA eValidator - " + _presenter.GetProfileDescription();
            DisableEnableControls(false);
        }

        /// <summary>
        /// The profile as the tree: its groups, loops and rules, checked when enabled.
        /// </summary>
        private void PopulateTree()
        {
            // _isUpdating keeps AfterCheck from acting on the initial check states; BeginUpdate
            // holds repaints until the tree is complete.
            _isUpdating = true;
            treeProfile.BeginUpdate();
            treeProfile.Nodes.Clear();
            TreeNode root = treeProfile.Nodes.Add(_presenter.SelectedProfile, _presenter.GetProfileDescription());
            // The root is always checked; AfterCheck undoes any user change to it.
            root.Checked = true;
            foreach (WorkflowCompositeItem g in _presenter.GetRootGroups())
                AddNode(root.Nodes, g);
            root.Expand();
            treeProfile.EndUpdate();
            _isUpdating = false;
            // Selecting the root raises AfterSelect, which fills the details panel.
            treeProfile.SelectedNode = root;
            SetResults(null, null);
        }

        private void AddNode(TreeNodeCollection nodes, IWorkflowItem item)
        {
            // A hidden item is left out together with all its children.
            if (!item.IsVisible || _presenter.IsHiddenFromResults(item.GUID))
                return;
            // Node names are item GUIDs, and every lookup from the tree uses them; the root's name
            // is the profile path instead.
            TreeNode node = nodes.Add(item.GUID, item.Name);
            node.Checked = item.IsEnabled;
            var composite = item as IWorkflowCompositeItem;
            if (composite != null)
            {
                foreach (IWorkflowItem child in _presenter.GetCompositeChildren(composite))
                    AddNode(node.Nodes, child);
                node.Expand();
            }
        }

        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (TreeNode c in AllNodes(n.Nodes))
                    yield return c;
            }
        }

        private static string XmlHelperValue(XmlNode parameter)
        {
            XmlNode v = parameter.SelectSingleNode("value");
            return v == null ? "" : v.InnerText;
        }

        private void treeProfile_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (_isUpdating)
                return;
            // The root node (no parent) is never toggled, and a change the presenter refuses is
            // undone as well.
            if (e.Node.Parent != null && _presenter.DisableEnableItem(e.Node.Name, e.Node.Checked, false))
            {
                // A changed enabled set makes the last results stale, so they are cleared, though
                // not fully reset.
                _presenter.ResetResults(false);
                SetResults(null, null);
                DisableEnableControls(false);
            }
            else
            {
                // The check is flipped back with _isUpdating set, so this handler does not act on
                // its own undo.
                _isUpdating = true;
                e.Node.Checked = !e.Node.Checked;
                _isUpdating = false;
            }
        }

        private void comboSeverity_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isUpdating || treeProfile.SelectedNode == null || comboSeverity.SelectedItem == null)
                return;
            // The combo holds severity names, which are mapped back to a level here.
            _presenter.ChangeRuleSeverity(treeProfile.SelectedNode.Name, _presenter.GetSeverity((string)comboSeverity.SelectedItem).Level);
            _presenter.SetDirty();
            DisableEnableControls(false);
        }

        private void gridParameters_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_isUpdating || e.RowIndex < 0 || treeProfile.SelectedNode == null)
                return;
            DataGridViewRow row = gridParameters.Rows[e.RowIndex];
            // Convert.ToString turns an empty (null) cell into "".
            string value = Convert.ToString(row.Cells[1].Value);
            // A profile parameter row holds its XmlNode; a rule parameter row holds the
            // implementation key.
            var parameter = row.Tag as XmlNode;
            if (parameter != null)
            {
                XmlNode v = parameter.SelectSingleNode("value") ?? parameter.AppendChild(parameter.OwnerDocument.CreateElement("value"));
                v.InnerText = value;
                _presenter.SetDirty(true);
            }
            else
            {
                _presenter.SetActionParameter(treeProfile.SelectedNode.Name, (int)row.Tag, (string)row.Cells[0].Value, value);
                _presenter.SetDirty();
            }
            DisableEnableControls(false);
        }

        private void txtName_Validated(object sender, EventArgs e)
        {
            // Only the root's description is stored, and only when it is editable and has changed.
            if (txtName.ReadOnly || treeProfile.SelectedNode == null || treeProfile.SelectedNode.Parent != null || txtName.Text == _presenter.GetProfileDescription())
                return;
            _presenter.SetProfileDescription(txtName.Text);
            treeProfile.SelectedNode.Text = txtName.Text;
            DisableEnableControls(false);
        }

        /// <summary>
        /// Runs the selected profile on the application folder into the report folder.
        /// </summary>
        public void RunValidation()
        {
            Util.ApplicationPath = comboApplication.Text;
            Util.ReportFolder = txtReportFolder.Text;
            // Moves the path to the front and drops entries beyond MaxRecentApps: with a cap of 5
            // and a sixth new path, the last entry goes.
            if (!string.IsNullOrEmpty(Util.ApplicationPath))
            {
                Util.MostRecentApps.Remove(Util.ApplicationPath);
                Util.MostRecentApps.Insert(0, Util.ApplicationPath);
                while (Util.MostRecentApps.Count > Util.MaxRecentApps)
                    Util.MostRecentApps.RemoveAt(Util.MostRecentApps.Count - 1);
            }
            _presenter.ResetResults(true);
            _presenter.Run();
        }

        private void OpenFile()
        {
            using (var dlg = new OpenFileDialog { Filter = "Profiles (*.xml)|*.xml", InitialDirectory = Path.Combine(Util.ConfigPath, "Profiles") })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    OpenProfile(dlg.FileName);
            }
        }

        private void SaveAs()
        {
            using (var dlg = new SaveFileDialog { Filter = "Profiles (*.xml)|*.xml", InitialDirectory = Path.Combine(Util.ConfigPath, "Profiles") })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _presenter.SaveProfile(dlg.FileName, false, true, false);
            }
        }

        private void ProfileReport()
        {
            string folder = ExtendedFolderBrowser.GetFolder(Util.ReportFolder, G.I18N.L10NEx("i18n_title_profile_report", "Profile report folder"), true);
            if (string.IsNullOrEmpty(folder))
                return;
            _presenter.RequestProfileReport(folder, true, false);
            ShowMessage(G.I18N.L10NEx("i18n_msg_profile_report_written", "Profile report written to ") + folder, MessageBoxIcon.Information);
        }

        private void ChangeLanguage(string culture)
        {
            Util.Culture = culture;
            G.I18N.ChangeResourceCulture(culture);
        }

        private void UpdateRecentMenu()
        {
            menuRecent.DropDownItems.Clear();
            foreach (string path in Util.MostRecentProfiles)
                menuRecent.DropDownItems.Add(path, null, (s, a) => OpenProfile(((ToolStripItem)s).Text));
            menuRecent.Enabled = menuRecent.DropDownItems.Count > 0;
        }

        private void BrowseApplication()
        {
            string folder = ExtendedFolderBrowser.GetFolder(comboApplication.Text, G.I18N.L10NEx("i18n_title_please_select_application", "Application folder"), false);
            if (!string.IsNullOrEmpty(folder))
                comboApplication.Text = folder;
        }

        #endregion

        #region Controls

        /// <summary>
        /// Docking lays out controls in reverse order of adding, so the status strip and menu take
        /// the edges first, then top and bottom, and splitMain, added first, fills what is left.
        /// </summary>
        private void InitializeComponent()
        {
            menuMain = new MenuStrip();
            menuFile = new ToolStripMenuItem("&File");
            menuOpen = new ToolStripMenuItem("&Open Profile or Binder...", null, (s, e) => OpenFile());
            menuRecent = new ToolStripMenuItem("&Recent Profiles");
            menuSave = new ToolStripMenuItem("&Save Profile", null, (s, e) => _presenter.SaveProfile(_presenter.SelectedProfile, false, false, false));
            menuSaveAs = new ToolStripMenuItem("Save Profile &As...", null, (s, e) => SaveAs());
            menuProfileReport = new ToolStripMenuItem("Profile &Report...", null, (s, e) => ProfileReport());
            menuExit = new ToolStripMenuItem("E&xit", null, (s, e) => Close());
            menuFile.DropDownItems.AddRange(new ToolStripItem[] { menuOpen, menuRecent, menuSave, menuSaveAs, menuProfileReport, new ToolStripSeparator(), menuExit });
            menuValidation = new ToolStripMenuItem("&Validation");
            menuRun = new ToolStripMenuItem("&Run", null, (s, e) => RunValidation());
            menuAbort = new ToolStripMenuItem("&Abort", null, (s, e) => _presenter.AbortValidation());
            menuOpenReport = new ToolStripMenuItem("&Open Report", null, (s, e) => _presenter.GoToAnchor(_presenter.GetReportFile()));
            menuValidation.DropDownItems.AddRange(new ToolStripItem[] { menuRun, menuAbort, menuOpenReport });
            menuTools = new ToolStripMenuItem("&Tools");
            menuOptions = new ToolStripMenuItem("&Options...", null, (s, e) => { using (var o = new Options { View = this, StartPosition = FormStartPosition.CenterParent }) o.ShowDialog(this); });
            menuLanguage = new ToolStripMenuItem("&Language");
            menuTools.DropDownItems.AddRange(new ToolStripItem[] { menuOptions, menuLanguage });
            menuHelp = new ToolStripMenuItem("&Help");
            menuCheckForUpdates = new ToolStripMenuItem("Check for &Updates", null, (s, e) => _presenter.CheckForUpdates());
            menuHelp.DropDownItems.Add(menuCheckForUpdates);
            menuMain.Items.AddRange(new ToolStripItem[] { menuFile, menuValidation, menuTools, menuHelp });

            var top = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 3, AutoSize = true };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            comboProfiles = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
            comboProfiles.SelectedIndexChanged += (s, e) => { if (!_isUpdating && comboProfiles.SelectedItem != null) SelectProfile(((ProfileInfo)comboProfiles.SelectedItem).Path); };
            comboApplication = new ComboBox { Dock = DockStyle.Fill };
            btnApplication = new Button { Text = "...", Width = 30 };
            btnApplication.Click += (s, e) => BrowseApplication();
            txtReportFolder = new TextBox { Dock = DockStyle.Fill };
            txtReportFolder.TextChanged += (s, e) => Util.ReportFolder = txtReportFolder.Text;
            btnReportFolder = new Button { Text = "...", Width = 30 };
            btnReportFolder.Click += (s, e) => SelectReportFolder();
            top.Controls.Add(new Label { Text = "Profile", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            top.Controls.Add(comboProfiles, 1, 0);
            top.Controls.Add(new Label { Text = "Application", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            top.Controls.Add(comboApplication, 1, 1);
            top.Controls.Add(btnApplication, 2, 1);
            top.Controls.Add(new Label { Text = "Report folder", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
            top.Controls.Add(txtReportFolder, 1, 2);
            top.Controls.Add(btnReportFolder, 2, 2);

            imagesSeverity = new ImageList();
            treeProfile = new TreeView { Dock = DockStyle.Fill, CheckBoxes = true, HideSelection = false, ImageList = imagesSeverity };
            treeProfile.AfterCheck += treeProfile_AfterCheck;
            treeProfile.AfterSelect += (s, e) => PopulateDetailsPanel();
            txtName = new TextBox { Dock = DockStyle.Top };
            txtName.Validated += txtName_Validated;
            comboSeverity = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
            comboSeverity.SelectedIndexChanged += comboSeverity_SelectedIndexChanged;
            gridParameters = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            gridParameters.Columns.Add("name", "Parameter");
            gridParameters.Columns.Add("value", "Value");
            gridParameters.Columns[0].ReadOnly = true;
            gridParameters.CellValueChanged += gridParameters_CellValueChanged;
            splitMain = new SplitContainer { Dock = DockStyle.Fill };
            splitMain.Panel1.Controls.Add(treeProfile);
            splitMain.Panel2.Controls.Add(gridParameters);
            splitMain.Panel2.Controls.Add(comboSeverity);
            splitMain.Panel2.Controls.Add(txtName);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 1, RowCount = 4, AutoSize = true };
            progressMain = new ProgressBar { Dock = DockStyle.Fill, Maximum = 100 };
            progressStep = new ProgressBar { Dock = DockStyle.Fill };
            lblProgress = new Label { Dock = DockStyle.Fill, AutoSize = true };
            lblResults = new Label { Dock = DockStyle.Fill, AutoSize = true };
            bottom.Controls.Add(progressMain, 0, 0);
            bottom.Controls.Add(progressStep, 0, 1);
            bottom.Controls.Add(lblProgress, 0, 2);
            bottom.Controls.Add(lblResults, 0, 3);

            statusMain = new StatusStrip();
            statusText = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            statusWait = new ToolStripStatusLabel();
            statusWaitProgress = new ToolStripProgressBar { Visible = false };
            statusMain.Items.AddRange(new ToolStripItem[] { statusText, statusWait, statusWaitProgress });

            Controls.Add(splitMain);
            Controls.Add(bottom);
            Controls.Add(top);
            Controls.Add(menuMain);
            Controls.Add(statusMain);
            MainMenuStrip = menuMain;
            Text = "ZALVAVIA eValidator";
            StartPosition = FormStartPosition.CenterScreen;
            Load += MainForm_Load;
            Shown += MainForm_Shown;
            FormClosing += MainForm_FormClosing;
        }

        #endregion
    }
}
