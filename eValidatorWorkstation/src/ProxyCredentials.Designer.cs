namespace eValidatorWorkstation
{
    partial class ProxyCredentials
    {
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label lblProxyUrl;
        private System.Windows.Forms.Label lblProxyDomain;
        private System.Windows.Forms.Label lblProxyUser;
        private System.Windows.Forms.Label lblProxyPassword;
        private System.Windows.Forms.Label lblProxyEncryptPassword;
        private System.Windows.Forms.Label lblProxyBypass;
        private System.Windows.Forms.TextBox txtProxyUrl;
        private System.Windows.Forms.TextBox txtProxyDomain;
        private System.Windows.Forms.TextBox txtProxyUser;
        private System.Windows.Forms.TextBox txtProxyPassword;
        private System.Windows.Forms.CheckBox checkBoxEncryptPassword;
        private System.Windows.Forms.CheckBox checkBoxBypassProxy;
        private System.Windows.Forms.Label lblProxyShowDialogOnStart;
        private System.Windows.Forms.CheckBox checkBoxProxyShwoDialogOnStart;
        private System.Windows.Forms.Label lblProxyUseDefaultCredentials;
        private System.Windows.Forms.CheckBox checkBoxProxyUseDefaultCredentials;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProxyCredentials));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblProxyUrl = new System.Windows.Forms.Label();
            this.lblProxyDomain = new System.Windows.Forms.Label();
            this.lblProxyUser = new System.Windows.Forms.Label();
            this.lblProxyPassword = new System.Windows.Forms.Label();
            this.lblProxyEncryptPassword = new System.Windows.Forms.Label();
            this.txtProxyUrl = new System.Windows.Forms.TextBox();
            this.txtProxyDomain = new System.Windows.Forms.TextBox();
            this.txtProxyUser = new System.Windows.Forms.TextBox();
            this.txtProxyPassword = new System.Windows.Forms.TextBox();
            this.checkBoxEncryptPassword = new System.Windows.Forms.CheckBox();
            this.lblProxyUseDefaultCredentials = new System.Windows.Forms.Label();
            this.lblProxyShowDialogOnStart = new System.Windows.Forms.Label();
            this.checkBoxProxyShwoDialogOnStart = new System.Windows.Forms.CheckBox();
            this.lblProxyBypass = new System.Windows.Forms.Label();
            this.checkBoxBypassProxy = new System.Windows.Forms.CheckBox();
            this.checkBoxProxyUseDefaultCredentials = new System.Windows.Forms.CheckBox();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(302, 313);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(89, 25);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(203, 313);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(89, 25);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.lblProxyUrl, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyDomain, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyUser, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyPassword, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyEncryptPassword, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.txtProxyUrl, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.txtProxyDomain, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.txtProxyUser, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.txtProxyPassword, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxEncryptPassword, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyUseDefaultCredentials, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyShowDialogOnStart, 0, 6);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxProxyShwoDialogOnStart, 1, 6);
            this.tableLayoutPanel1.Controls.Add(this.lblProxyBypass, 0, 7);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxBypassProxy, 1, 7);
            this.tableLayoutPanel1.Controls.Add(this.checkBoxProxyUseDefaultCredentials, 1, 5);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(12, 12);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 10;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(379, 261);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // lblProxyUrl
            // 
            this.lblProxyUrl.AutoSize = true;
            this.lblProxyUrl.Location = new System.Drawing.Point(3, 0);
            this.lblProxyUrl.Name = "lblProxyUrl";
            this.lblProxyUrl.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyUrl.Size = new System.Drawing.Size(88, 21);
            this.lblProxyUrl.TabIndex = 0;
            this.lblProxyUrl.Text = "Web Proxy URL";
            // 
            // lblProxyDomain
            // 
            this.lblProxyDomain.AutoSize = true;
            this.lblProxyDomain.Location = new System.Drawing.Point(3, 30);
            this.lblProxyDomain.Name = "lblProxyDomain";
            this.lblProxyDomain.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyDomain.Size = new System.Drawing.Size(47, 21);
            this.lblProxyDomain.TabIndex = 0;
            this.lblProxyDomain.Text = "Domain";
            // 
            // lblProxyUser
            // 
            this.lblProxyUser.AutoSize = true;
            this.lblProxyUser.Location = new System.Drawing.Point(3, 60);
            this.lblProxyUser.Name = "lblProxyUser";
            this.lblProxyUser.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyUser.Size = new System.Drawing.Size(64, 21);
            this.lblProxyUser.TabIndex = 0;
            this.lblProxyUser.Text = "User Name";
            // 
            // lblProxyPassword
            // 
            this.lblProxyPassword.AutoSize = true;
            this.lblProxyPassword.Location = new System.Drawing.Point(3, 90);
            this.lblProxyPassword.Name = "lblProxyPassword";
            this.lblProxyPassword.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyPassword.Size = new System.Drawing.Size(57, 21);
            this.lblProxyPassword.TabIndex = 0;
            this.lblProxyPassword.Text = "Password";
            // 
            // lblProxyEncryptPassword
            // 
            this.lblProxyEncryptPassword.AutoSize = true;
            this.lblProxyEncryptPassword.Location = new System.Drawing.Point(3, 120);
            this.lblProxyEncryptPassword.Name = "lblProxyEncryptPassword";
            this.lblProxyEncryptPassword.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyEncryptPassword.Size = new System.Drawing.Size(147, 21);
            this.lblProxyEncryptPassword.TabIndex = 0;
            this.lblProxyEncryptPassword.Text = "Save and encrypt  Password";
            // 
            // txtProxyUrl
            // 
            this.txtProxyUrl.Location = new System.Drawing.Point(192, 3);
            this.txtProxyUrl.Name = "txtProxyUrl";
            this.txtProxyUrl.Size = new System.Drawing.Size(157, 20);
            this.txtProxyUrl.TabIndex = 1;
            // 
            // txtProxyDomain
            // 
            this.txtProxyDomain.Location = new System.Drawing.Point(192, 33);
            this.txtProxyDomain.Name = "txtProxyDomain";
            this.txtProxyDomain.Size = new System.Drawing.Size(157, 20);
            this.txtProxyDomain.TabIndex = 1;
            // 
            // txtProxyUser
            // 
            this.txtProxyUser.Location = new System.Drawing.Point(192, 63);
            this.txtProxyUser.Name = "txtProxyUser";
            this.txtProxyUser.Size = new System.Drawing.Size(157, 20);
            this.txtProxyUser.TabIndex = 1;
            // 
            // txtProxyPassword
            // 
            this.txtProxyPassword.Location = new System.Drawing.Point(192, 93);
            this.txtProxyPassword.Name = "txtProxyPassword";
            this.txtProxyPassword.PasswordChar = '*';
            this.txtProxyPassword.Size = new System.Drawing.Size(157, 20);
            this.txtProxyPassword.TabIndex = 1;
            // 
            // checkBoxEncryptPassword
            // 
            this.checkBoxEncryptPassword.AutoSize = true;
            this.checkBoxEncryptPassword.Location = new System.Drawing.Point(192, 123);
            this.checkBoxEncryptPassword.Name = "checkBoxEncryptPassword";
            this.checkBoxEncryptPassword.Size = new System.Drawing.Size(15, 14);
            this.checkBoxEncryptPassword.TabIndex = 2;
            this.checkBoxEncryptPassword.UseVisualStyleBackColor = true;
            // 
            // lblProxyUseDefaultCredentials
            // 
            this.lblProxyUseDefaultCredentials.AutoSize = true;
            this.lblProxyUseDefaultCredentials.Location = new System.Drawing.Point(3, 150);
            this.lblProxyUseDefaultCredentials.Name = "lblProxyUseDefaultCredentials";
            this.lblProxyUseDefaultCredentials.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyUseDefaultCredentials.Size = new System.Drawing.Size(122, 21);
            this.lblProxyUseDefaultCredentials.TabIndex = 0;
            this.lblProxyUseDefaultCredentials.Text = "Use Default Credentials";
            // 
            // lblProxyShowDialogOnStart
            // 
            this.lblProxyShowDialogOnStart.AutoSize = true;
            this.lblProxyShowDialogOnStart.Location = new System.Drawing.Point(3, 180);
            this.lblProxyShowDialogOnStart.Name = "lblProxyShowDialogOnStart";
            this.lblProxyShowDialogOnStart.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyShowDialogOnStart.Size = new System.Drawing.Size(109, 21);
            this.lblProxyShowDialogOnStart.TabIndex = 0;
            this.lblProxyShowDialogOnStart.Text = "Show dialog on Start";
            // 
            // checkBoxProxyShwoDialogOnStart
            // 
            this.checkBoxProxyShwoDialogOnStart.AutoSize = true;
            this.checkBoxProxyShwoDialogOnStart.Location = new System.Drawing.Point(192, 183);
            this.checkBoxProxyShwoDialogOnStart.Name = "checkBoxProxyShwoDialogOnStart";
            this.checkBoxProxyShwoDialogOnStart.Size = new System.Drawing.Size(15, 14);
            this.checkBoxProxyShwoDialogOnStart.TabIndex = 2;
            this.checkBoxProxyShwoDialogOnStart.UseVisualStyleBackColor = true;
            // 
            // lblProxyBypass
            // 
            this.lblProxyBypass.AutoSize = true;
            this.lblProxyBypass.Location = new System.Drawing.Point(3, 210);
            this.lblProxyBypass.Name = "lblProxyBypass";
            this.lblProxyBypass.Padding = new System.Windows.Forms.Padding(0, 4, 4, 4);
            this.lblProxyBypass.Size = new System.Drawing.Size(74, 21);
            this.lblProxyBypass.TabIndex = 0;
            this.lblProxyBypass.Text = "Bypass Proxy";
            // 
            // checkBoxBypassProxy
            // 
            this.checkBoxBypassProxy.AutoSize = true;
            this.checkBoxBypassProxy.Location = new System.Drawing.Point(192, 213);
            this.checkBoxBypassProxy.Name = "checkBoxBypassProxy";
            this.checkBoxBypassProxy.Size = new System.Drawing.Size(15, 14);
            this.checkBoxBypassProxy.TabIndex = 2;
            this.checkBoxBypassProxy.UseVisualStyleBackColor = true;
            this.checkBoxBypassProxy.CheckedChanged += new System.EventHandler(this.checkBoxBypassProxy_CheckedChanged);
            // 
            // checkBoxProxyUseDefaultCredentials
            // 
            this.checkBoxProxyUseDefaultCredentials.AutoSize = true;
            this.checkBoxProxyUseDefaultCredentials.Location = new System.Drawing.Point(192, 153);
            this.checkBoxProxyUseDefaultCredentials.Name = "checkBoxProxyUseDefaultCredentials";
            this.checkBoxProxyUseDefaultCredentials.Size = new System.Drawing.Size(15, 14);
            this.checkBoxProxyUseDefaultCredentials.TabIndex = 2;
            this.checkBoxProxyUseDefaultCredentials.UseVisualStyleBackColor = true;
            this.checkBoxProxyUseDefaultCredentials.CheckedChanged += new System.EventHandler(this.checkBoxProxyUseDefaultCredentials_CheckedChanged);
            // 
            // ProxyCredentials
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(403, 344);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(419, 400);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(419, 383);
            this.Name = "ProxyCredentials";
            this.Text = "Web Proxy Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProxyCredentials_FormClosing);
            this.Load += new System.EventHandler(this.ProxyCredentials_Load);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ProxyCredentials_KeyUp);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
