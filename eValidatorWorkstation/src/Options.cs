/*
 * Shows an options dialog that copies settings from the shared Util static properties into its
 * controls, then applies license checks that clear or disable options the license lacks. Load
 * writes the license-forced values back to Util right away, so they stay in effect even if the
 * dialog is cancelled. OK copies every control back to Util and saves offline validation through
 * Config. Cancel only closes. The checkbox handlers tie baseline optimization to XML reports and
 * the timestamp subfolder. Ctrl+wheel and Ctrl+keypad plus/minus step the shared font size and
 * notify View.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using Globals = ZALVAVIA.Automator.Globals;

namespace eValidatorWorkstation
{
    public class Options : Form
    {
        /// <summary>
        /// Must be assigned before the user changes the font size, because each change calls
        /// View.SetFont; it is also handed on to the proxy dialog.
        /// </summary>
        public IMainForm View;
        

        public Options() { InitializeComponent(); }
        
        private void btnCancel_Click(object sender, EventArgs e) { Close(); }
        private void btnOK_Click(object sender, EventArgs e)
        {
            // Only the offline validation flag is also written to Config here; the other values
            // are only assigned to Util.
            Util.InitialSequenceNumber = txtInitialSequence.Text;
            Util.AltRootFolder = txtAltSequenceFolder.Text;
            Util.UseBaselineOptimization = checkBoxBaseline.Checked;
            Util.IsCreateDateTimeFolder = checkBoxTimestampSubfolder.Checked;
            Util.IsKeepXmlReports = checkBoxKeepXmlReports.Checked;
            Util.IsUseOldStylesheet = checkBoxOldStylesheet.Checked;
            Util.IsOfflineValidation = checkBoxOfflineValidation.Checked;
            Config.AddAppSetting("offline_validation", Util.IsOfflineValidation.ToString());
            Close();
        }

        private void Options_Load(object sender, EventArgs e)
        {
            // Util.CurrentFontSize is kept between 0 and 9 by the wheel handler, so it indexes
            // Util.Fonts.
            this.Font = Util.Fonts[Util.CurrentFontSize];
            this.MouseWheel += Options_MouseWheel;
            txtInitialSequence.Text = Util.InitialSequenceNumber;
            txtAltSequenceFolder.Text = Util.AltRootFolder;
            // Setting these checkboxes fires their CheckedChanged handlers. If baseline is true,
            // the timestamp and XML boxes are first checked, then overwritten from Util. A false
            // value in either one then unchecks baseline again, so baseline only stays on when
            // both are on in Util.
            checkBoxBaseline.Checked = Util.UseBaselineOptimization;
            checkBoxTimestampSubfolder.Checked = Util.IsCreateDateTimeFolder;            
            checkBoxKeepXmlReports.Checked = Util.IsKeepXmlReports;
            checkBoxKeepXmlReports.Enabled = true;
            // enforce validation if demo
            if (!EngineContainer.LicenseData.IsActivated)
            {
                checkBoxTimestampSubfolder.Checked = true;
                checkBoxTimestampSubfolder.Enabled = false;
                Util.IsCreateDateTimeFolder = true;

            }
            // turn off keep xmls if demo
            checkBoxKeepXmlReports.Enabled = EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_xml_reports"));
            // Unchecking here fires checkBoxKeepXmlReports_CheckedChanged, which also unchecks
            // baseline.
            if (!checkBoxKeepXmlReports.Enabled) checkBoxKeepXmlReports.Checked = false;
            Util.IsKeepXmlReports = checkBoxKeepXmlReports.Checked;

            // checkbox baseline
            checkBoxBaseline.Enabled = EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_baseline_optimization"));
            // The folder browse button follows the baseline feature, not the distributed-sequences
            // feature that governs the text box.
            btnSelectAltRoot.Enabled = checkBoxBaseline.Enabled;
            if (!checkBoxBaseline.Enabled) checkBoxBaseline.Checked = false;
            Util.UseBaselineOptimization = checkBoxBaseline.Checked;

            // Without activation or the distributed-sequences feature, the alternative folder is
            // cleared in both the box and Util.
            if (!EngineContainer.LicenseData.IsActivated || !Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_distributed_sequences")))
            {
                txtAltSequenceFolder.Text = "";
                txtAltSequenceFolder.Enabled = false;
                Util.AltRootFolder = "";
            }

            // offline validation
            checkBoxOfflineValidation.Checked = Util.IsOfflineValidation;

            checkBoxOldStylesheet.Checked = Util.IsUseOldStylesheet;

            // Runs after the values are loaded and replaces the designer's label texts with
            // localized ones.
            L10N();
        }
        private void Options_MouseWheel(object sender, MouseEventArgs e)
        {
            // This requires Control alone. With Ctrl+Shift, the keypad path in Options_KeyUp
            // passes its HasFlag check but is ignored here.
            if (ModifierKeys == Keys.Control)
            {
                if (e.Delta != 0)
                {
                    // Steps one size per wheel event regardless of delta size. For example, size 9
                    // plus one gives 10, and the clamp below brings it back to 9.
                    Util.CurrentFontSize = e.Delta > 0 ? Util.CurrentFontSize + 1 : Util.CurrentFontSize - 1;
                    Util.CurrentFontSize = Math.Max(0, Util.CurrentFontSize);
                    Util.CurrentFontSize = Math.Min(9, Util.CurrentFontSize);
                    this.Font = Util.Fonts[Util.CurrentFontSize];
                    View.SetFont();

                }
            }
        }

        private void Options_KeyUp(object sender, KeyEventArgs e)
        {
            // Keys.Add and Keys.Subtract are the numeric keypad keys. A fake wheel event with
            // delta +1 or -1 reuses the wheel handler, and sender is not used there.
            if (ModifierKeys.HasFlag(Keys.Control) && e.KeyCode.Equals(Keys.Add))
            {
                Options_MouseWheel(null, new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 1));
            }
            else if (ModifierKeys.HasFlag(Keys.Control) && e.KeyCode.Equals(Keys.Subtract))
            {
                Options_MouseWheel(null, new MouseEventArgs(MouseButtons.Left, 0, 0, 0, -1));
            }
        }

        private void btnSelectAltRoot_Click(object sender, EventArgs e)
        {
            string startPath = "";
            // Starts browsing at the current alternative folder if it exists, otherwise at the
            // user's Personal (Documents) folder.
            if (!string.IsNullOrEmpty(Util.AltRootFolder) && System.IO.Directory.Exists(Util.AltRootFolder))
            {
                startPath = System.IO.Path.GetFullPath(Util.AltRootFolder);
            }
            else
            {
                startPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            string selectedPath = ExtendedFolderBrowser.GetFolder(startPath, Globals.I18N.L10N("i18n_title_please_select_altseq_folder"), true);
            // An empty result leaves the text box unchanged. A chosen path reaches Util only when
            // OK is pressed.
            if (!string.IsNullOrEmpty(selectedPath))
            {
                txtAltSequenceFolder.Text = selectedPath;
            }
        }

        private void btnWebProxy_Click(object sender, EventArgs e)
        {
            ProxyCredentials credentials = new ProxyCredentials();
            credentials.View = View;
            credentials.StartPosition = FormStartPosition.CenterParent;
            credentials.ShowDialog();
            // Reapplies the shared font size once the modal proxy dialog closes, picking up any
            // change to Util.CurrentFontSize made meanwhile.
            this.Font = Util.Fonts[Util.CurrentFontSize];
        }


        /// <summary>
        /// L10NEx gets a key and an English fallback text for each control.
        /// </summary>
        void L10N()
        {
            this.Text = Globals.I18N.L10NEx("i18n_dlg_options", "Options");
            lblInitialSequenceNumber.Text = Globals.I18N.L10NEx("i18n_dlg_options_initial_seq", "Initial eCTD Sequence Number");
            lblAlternativeSequencePath2.Text = Globals.I18N.L10NEx("i18n_dlg_options_alt_root", "Previous Sequences Location");
            lblApplyBaseline.Text = Globals.I18N.L10NEx("i18n_dlg_options_apply_baseline", "Apply Baseline Optimization");
            lblTimestampReportFolder.Text = Globals.I18N.L10NEx("i18n_dlg_options_report_timestamp", "Create Timestamp Subfolder for Reports");
            lblUseOldStyleSheets.Text = Globals.I18N.L10NEx("i18n_dlg_options_use_old_style", "Use \"old\" Style for Reports");
            lblAddXmlReports.Text = Globals.I18N.L10NEx("i18n_dlg_options_add_xml_reports", "Add XML Report Files");
            btnCancel.Text = Globals.I18N.L10NEx("i18n_button_cancel", "Cancel");
            btnOK.Text = Globals.I18N.L10NEx("i18n_button_ok", "OK");
            lblOfflineValidation.Text = Globals.I18N.L10NEx("i18n_dlg_options_offline_validation", "Run Validation offline");
            btnWebProxy.Text = Globals.I18N.L10NEx("i18n_button_proxy", "Web Proxy ...");

        }

        /// <summary>
        /// Keeps the rule that baseline implies both XML reports and the timestamp subfolder.
        /// Checking those boxes fires their handlers, which act only on uncheck, so there is no
        /// loop.
        /// </summary>
        private void checkBoxBaseline_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxBaseline.Checked)
            {
                checkBoxKeepXmlReports.Checked = true;
                checkBoxTimestampSubfolder.Checked = true;
            }
        }

        /// <summary>
        /// The reverse side of the baseline rule: turning XML reports off turns baseline off.
        /// </summary>
        private void checkBoxKeepXmlReports_CheckedChanged(object sender, EventArgs e)
        {
            if (!checkBoxKeepXmlReports.Checked)
            {
                checkBoxBaseline.Checked = false;
            }
        }

        /// <summary>
        /// Turning the timestamp subfolder off also turns baseline off, matching the same rule.
        /// </summary>
        private void checkBoxTimestampSubfolder_CheckedChanged(object sender, EventArgs e)
        {
            if (!checkBoxTimestampSubfolder.Checked)
            {
                checkBoxBaseline.Checked = false;
            }
        }

        #region Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(eValidatorWorkstation.Options));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblOfflineValidation = new System.Windows.Forms.Label();
            this.lblInitialSequenceNumber = new System.Windows.Forms.Label();
            this.txtInitialSequence = new System.Windows.Forms.TextBox();
            this.lblAlternativeSequencePath2 = new System.Windows.Forms.Label();
            this.lblApplyBaseline = new System.Windows.Forms.Label();
            this.checkBoxBaseline = new System.Windows.Forms.CheckBox();
            this.lblTimestampReportFolder = new System.Windows.Forms.Label();
            this.checkBoxTimestampSubfolder = new System.Windows.Forms.CheckBox();
            this.lblUseOldStyleSheets = new System.Windows.Forms.Label();
            this.checkBoxOldStylesheet = new System.Windows.Forms.CheckBox();
            this.lblAddXmlReports = new System.Windows.Forms.Label();
            this.checkBoxKeepXmlReports = new System.Windows.Forms.CheckBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.txtAltSequenceFolder = new System.Windows.Forms.TextBox();
            this.btnSelectAltRoot = new System.Windows.Forms.Button();
            this.checkBoxOfflineValidation = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnWebProxy = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.lblOfflineValidation, 0, 6);
            this.tableLayoutPanel1.Controls.Add(this.lblInitialSequenceNumber, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.txtInitialSequence, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblAlternativeSequencePath2, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblApplyBaseline, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxBaseline, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.lblTimestampReportFolder, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxTimestampSubfolder, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.lblUseOldStyleSheets, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxOldStylesheet, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.lblAddXmlReports, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxKeepXmlReports, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.panel2, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxOfflineValidation, 1, 6);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 7;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(591, 294);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // lblOfflineValidation
            // 
            this.lblOfflineValidation.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblOfflineValidation.AutoSize = true;
            this.lblOfflineValidation.Location = new System.Drawing.Point(91, 248);
            this.lblOfflineValidation.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.lblOfflineValidation.Name = "lblOfflineValidation";
            this.lblOfflineValidation.Padding = new System.Windows.Forms.Padding(8);
            this.lblOfflineValidation.Size = new System.Drawing.Size(123, 29);
            this.lblOfflineValidation.TabIndex = 9;
            this.lblOfflineValidation.Text = "Run Validation offline";
            // 
            // lblInitialSequenceNumber
            // 
            this.lblInitialSequenceNumber.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInitialSequenceNumber.AutoSize = true;
            this.lblInitialSequenceNumber.Location = new System.Drawing.Point(44, 8);
            this.lblInitialSequenceNumber.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.lblInitialSequenceNumber.Name = "lblInitialSequenceNumber";
            this.lblInitialSequenceNumber.Padding = new System.Windows.Forms.Padding(8);
            this.lblInitialSequenceNumber.Size = new System.Drawing.Size(170, 29);
            this.lblInitialSequenceNumber.TabIndex = 0;
            this.lblInitialSequenceNumber.Text = "Initial eCTD Sequence Number";
            // 
            // txtInitialSequence
            // 
            this.txtInitialSequence.Dock = System.Windows.Forms.DockStyle.Left;
            this.txtInitialSequence.Location = new System.Drawing.Point(220, 12);
            this.txtInitialSequence.Margin = new System.Windows.Forms.Padding(3, 12, 3, 12);
            this.txtInitialSequence.Name = "txtInitialSequence";
            this.txtInitialSequence.Size = new System.Drawing.Size(38, 20);
            this.txtInitialSequence.TabIndex = 1;
            this.txtInitialSequence.Text = "0000";
            this.txtInitialSequence.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lblAlternativeSequencePath2
            // 
            this.lblAlternativeSequencePath2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblAlternativeSequencePath2.AutoSize = true;
            this.lblAlternativeSequencePath2.Location = new System.Drawing.Point(49, 42);
            this.lblAlternativeSequencePath2.Margin = new System.Windows.Forms.Padding(3, 2, 3, 0);
            this.lblAlternativeSequencePath2.Name = "lblAlternativeSequencePath2";
            this.lblAlternativeSequencePath2.Padding = new System.Windows.Forms.Padding(8);
            this.lblAlternativeSequencePath2.Size = new System.Drawing.Size(165, 29);
            this.lblAlternativeSequencePath2.TabIndex = 3;
            this.lblAlternativeSequencePath2.Text = "Previous Sequences Location";
            // 
            // lblApplyBaseline
            // 
            this.lblApplyBaseline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblApplyBaseline.AutoSize = true;
            this.lblApplyBaseline.Location = new System.Drawing.Point(62, 88);
            this.lblApplyBaseline.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.lblApplyBaseline.Name = "lblApplyBaseline";
            this.lblApplyBaseline.Padding = new System.Windows.Forms.Padding(8);
            this.lblApplyBaseline.Size = new System.Drawing.Size(152, 29);
            this.lblApplyBaseline.TabIndex = 3;
            this.lblApplyBaseline.Text = "Apply Baseline Optimization";
            // 
            // checkBoxBaseline
            // 
            this.checkBoxBaseline.AutoSize = true;
            this.checkBoxBaseline.Location = new System.Drawing.Point(220, 88);
            this.checkBoxBaseline.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.checkBoxBaseline.Name = "checkBoxBaseline";
            this.checkBoxBaseline.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.checkBoxBaseline.Size = new System.Drawing.Size(15, 24);
            this.checkBoxBaseline.TabIndex = 6;
            this.checkBoxBaseline.UseVisualStyleBackColor = true;
            this.checkBoxBaseline.CheckedChanged += new System.EventHandler(this.checkBoxBaseline_CheckedChanged);
            // 
            // lblTimestampReportFolder
            // 
            this.lblTimestampReportFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblTimestampReportFolder.AutoSize = true;
            this.lblTimestampReportFolder.Location = new System.Drawing.Point(3, 128);
            this.lblTimestampReportFolder.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.lblTimestampReportFolder.Name = "lblTimestampReportFolder";
            this.lblTimestampReportFolder.Padding = new System.Windows.Forms.Padding(8);
            this.lblTimestampReportFolder.Size = new System.Drawing.Size(211, 29);
            this.lblTimestampReportFolder.TabIndex = 3;
            this.lblTimestampReportFolder.Text = "Create Timestamp Subfolder for Reports";
            // 
            // checkBoxTimestampSubfolder
            // 
            this.checkBoxTimestampSubfolder.AutoSize = true;
            this.checkBoxTimestampSubfolder.Location = new System.Drawing.Point(220, 128);
            this.checkBoxTimestampSubfolder.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.checkBoxTimestampSubfolder.Name = "checkBoxTimestampSubfolder";
            this.checkBoxTimestampSubfolder.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.checkBoxTimestampSubfolder.Size = new System.Drawing.Size(15, 24);
            this.checkBoxTimestampSubfolder.TabIndex = 6;
            this.checkBoxTimestampSubfolder.UseVisualStyleBackColor = true;
            this.checkBoxTimestampSubfolder.CheckedChanged += new System.EventHandler(this.checkBoxTimestampSubfolder_CheckedChanged);
            // 
            // lblUseOldStyleSheets
            // 
            this.lblUseOldStyleSheets.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblUseOldStyleSheets.AutoSize = true;
            this.lblUseOldStyleSheets.Location = new System.Drawing.Point(38, 168);
            this.lblUseOldStyleSheets.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.lblUseOldStyleSheets.Name = "lblUseOldStyleSheets";
            this.lblUseOldStyleSheets.Padding = new System.Windows.Forms.Padding(8);
            this.lblUseOldStyleSheets.Size = new System.Drawing.Size(176, 29);
            this.lblUseOldStyleSheets.TabIndex = 3;
            this.lblUseOldStyleSheets.Text = "Use \"old\" Stylesheet for Reports";
            // 
            // checkBoxOldStylesheet
            // 
            this.checkBoxOldStylesheet.AutoSize = true;
            this.checkBoxOldStylesheet.Location = new System.Drawing.Point(220, 168);
            this.checkBoxOldStylesheet.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.checkBoxOldStylesheet.Name = "checkBoxOldStylesheet";
            this.checkBoxOldStylesheet.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.checkBoxOldStylesheet.Size = new System.Drawing.Size(15, 24);
            this.checkBoxOldStylesheet.TabIndex = 6;
            this.checkBoxOldStylesheet.UseVisualStyleBackColor = true;
            // 
            // lblAddXmlReports
            // 
            this.lblAddXmlReports.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblAddXmlReports.AutoSize = true;
            this.lblAddXmlReports.Location = new System.Drawing.Point(88, 208);
            this.lblAddXmlReports.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.lblAddXmlReports.Name = "lblAddXmlReports";
            this.lblAddXmlReports.Padding = new System.Windows.Forms.Padding(8);
            this.lblAddXmlReports.Size = new System.Drawing.Size(126, 29);
            this.lblAddXmlReports.TabIndex = 3;
            this.lblAddXmlReports.Text = "Add XML Report Files";
            // 
            // checkBoxKeepXmlReports
            // 
            this.checkBoxKeepXmlReports.AutoSize = true;
            this.checkBoxKeepXmlReports.Location = new System.Drawing.Point(220, 208);
            this.checkBoxKeepXmlReports.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.checkBoxKeepXmlReports.Name = "checkBoxKeepXmlReports";
            this.checkBoxKeepXmlReports.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.checkBoxKeepXmlReports.Size = new System.Drawing.Size(15, 24);
            this.checkBoxKeepXmlReports.TabIndex = 6;
            this.checkBoxKeepXmlReports.UseVisualStyleBackColor = true;
            this.checkBoxKeepXmlReports.CheckedChanged += new System.EventHandler(this.checkBoxKeepXmlReports_CheckedChanged);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.txtAltSequenceFolder);
            this.panel2.Controls.Add(this.btnSelectAltRoot);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(220, 43);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(368, 34);
            this.panel2.TabIndex = 8;
            // 
            // txtAltSequenceFolder
            // 
            this.txtAltSequenceFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAltSequenceFolder.Location = new System.Drawing.Point(0, 5);
            this.txtAltSequenceFolder.Margin = new System.Windows.Forms.Padding(3, 12, 3, 12);
            this.txtAltSequenceFolder.Name = "txtAltSequenceFolder";
            this.txtAltSequenceFolder.Size = new System.Drawing.Size(322, 20);
            this.txtAltSequenceFolder.TabIndex = 1;
            // 
            // btnSelectAltRoot
            // 
            this.btnSelectAltRoot.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectAltRoot.Location = new System.Drawing.Point(328, 3);
            this.btnSelectAltRoot.Margin = new System.Windows.Forms.Padding(3, 8, 3, 8);
            this.btnSelectAltRoot.Name = "btnSelectAltRoot";
            this.btnSelectAltRoot.Size = new System.Drawing.Size(37, 24);
            this.btnSelectAltRoot.TabIndex = 5;
            this.btnSelectAltRoot.Text = "...";
            this.btnSelectAltRoot.UseVisualStyleBackColor = true;
            this.btnSelectAltRoot.Click += new System.EventHandler(this.btnSelectAltRoot_Click);
            // 
            // checkBoxOfflineValidation
            // 
            this.checkBoxOfflineValidation.AutoSize = true;
            this.checkBoxOfflineValidation.Location = new System.Drawing.Point(220, 248);
            this.checkBoxOfflineValidation.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
            this.checkBoxOfflineValidation.Name = "checkBoxOfflineValidation";
            this.checkBoxOfflineValidation.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.checkBoxOfflineValidation.Size = new System.Drawing.Size(15, 24);
            this.checkBoxOfflineValidation.TabIndex = 10;
            this.checkBoxOfflineValidation.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(493, 305);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(8, 3, 3, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(92, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(396, 305);
            this.btnOK.Margin = new System.Windows.Forms.Padding(8);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(89, 25);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnWebProxy
            // 
            this.btnWebProxy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnWebProxy.Location = new System.Drawing.Point(12, 305);
            this.btnWebProxy.Name = "btnWebProxy";
            this.btnWebProxy.Size = new System.Drawing.Size(89, 25);
            this.btnWebProxy.TabIndex = 5;
            this.btnWebProxy.Text = "Web Proxy ...";
            this.btnWebProxy.UseVisualStyleBackColor = true;
            this.btnWebProxy.Click += new System.EventHandler(this.btnWebProxy_Click);
            // 
            // Options
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(591, 342);
            this.Controls.Add(this.btnWebProxy);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(587, 360);
            this.Name = "Options";
            this.Text = "Options";
            this.Load += new System.EventHandler(this.Options_Load);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Options_KeyUp);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        private TableLayoutPanel tableLayoutPanel1;
        private Label lblInitialSequenceNumber;
        private TextBox txtInitialSequence;
        private Label lblAlternativeSequencePath2;
        private TextBox txtAltSequenceFolder;
        private Button btnSelectAltRoot;
        private Label lblApplyBaseline;
        private CheckBox checkBoxBaseline;
        private Label lblTimestampReportFolder;
        private CheckBox checkBoxTimestampSubfolder;
        private Label lblUseOldStyleSheets;
        private CheckBox checkBoxOldStylesheet;
        private CheckBox checkBoxKeepXmlReports;
        #endregion
        private Button btnCancel;
        private Button btnOK;
        private Panel panel2;
        private Label lblAddXmlReports;
        private CheckBox checkBoxOfflineValidation;
        private Label lblOfflineValidation;
        private Button btnWebProxy;
    }
}
