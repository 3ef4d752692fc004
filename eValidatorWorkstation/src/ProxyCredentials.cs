/*
 * Loads the stored web proxy settings from Util into the dialog, lets the user edit them, and on
 * OK writes them back, saves the configuration and applies the proxy. A stored password has the
 * form "<base64 CMS envelope>/!!!/<certificate thumbprint>". Load pulls the thumbprint into
 * _certThumbprint before decrypting, and EncryptPassword later reuses it, so Load must run before
 * Save. Ctrl with the mouse wheel, or Ctrl with the numpad plus or minus key, steps the shared
 * font size and tells View to refresh. EnableDisable keeps the input fields in step with the
 * bypass and default-credentials check boxes.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

using ZALVAVIA.Automator.Globals;

namespace eValidatorWorkstation
{
    public partial class ProxyCredentials : Form
    {
        /// <summary>
        /// Used without a null check by Proxy_MouseWheel and by EncryptPassword when it asks for a
        /// certificate, so the caller sets it before showing the dialog.
        /// </summary>
        public IMainForm View = null;

        /// <summary>
        /// The password as shown after decryption at load. EncryptPassword compares the text box
        /// with it to tell whether the user changed the password.
        /// </summary>
        private string _passwordOrg="";
        /// <summary>
        /// Encrypt check box state at load. If it was off and is on at save, the password is
        /// encrypted again even when unchanged.
        /// </summary>
        private bool _encryptPasswordOrg = false;
        /// <summary>
        /// Thumbprint parsed from the stored password at load, or picked by the user in
        /// EncryptPassword. Empty means no certificate is known yet, which brings up the
        /// certificate selection dialog.
        /// </summary>
        private string _certThumbprint = "";

        public ProxyCredentials()
        {
            InitializeComponent();
        }

        private void ProxyCredentials_Load(object sender, EventArgs e)
        {
            // Util.CurrentFontSize indexes Util.Fonts, and Proxy_MouseWheel keeps it within 0 to
            // 9.
            Font = Util.Fonts[Util.CurrentFontSize];

            this.MouseWheel += new System.Windows.Forms.MouseEventHandler(Proxy_MouseWheel);


            txtProxyUrl.Text = Util.ProxyUrl;
            txtProxyDomain.Text = Util.ProxyDomain;
            txtProxyUser.Text = Util.ProxyUser;

            checkBoxEncryptPassword.Checked = Util.ProxyEncryptPassword;
            checkBoxProxyShwoDialogOnStart.Checked = Util.ProxyShowDialogOnStart;

            _certThumbprint = "";
            // For "<cipher>/!!!/<thumb>", the +5 skips the five-character marker and leaves
            // "<thumb>".
            if(Util.ProxyPassword.Contains("/!!!/"))
                _certThumbprint = Util.ProxyPassword.Substring(Util.ProxyPassword.IndexOf("/!!!/")+5);

            // DecryptPassword returns its input unchanged when there is no marker or decryption
            // fails, so a clear-text password is shown as it is.
            txtProxyPassword.Text =DecryptPassword(Util.ProxyPassword);//uses _certThumbprint
            _passwordOrg = txtProxyPassword.Text;
            // An empty proxy URL counts as bypass, even if the bypass flag was not set.
            checkBoxBypassProxy.Checked = Util.ProxyBypass || string.IsNullOrEmpty(Util.ProxyUrl);
            _encryptPasswordOrg = checkBoxEncryptPassword.Checked;

            checkBoxProxyUseDefaultCredentials.Checked = Util.ProxyUseDefaultCredentials;
            // Called once all the check boxes are set, so the enabled state matches the final
            // combination.
            EnableDisable();

            L10N();
        }

        #region Save

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Save can return early without writing anything, but the dialog closes anyway.
            Save();
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Save()
        {
            // An empty password skips encryption. If encryption throws while the encrypt box is
            // checked, Save returns before any Util field is written. If the box is unchecked,
            // saving goes on with the text box contents.
            try
            {
                if (!string.IsNullOrEmpty(txtProxyPassword.Text))
                    EncryptPassword();//uses _certThumbprint
            } catch (Exception ex) {Logg.Exc(ex); if (checkBoxEncryptPassword.Checked) return;}

            Util.ProxyUrl = txtProxyUrl.Text;
            Util.ProxyDomain = txtProxyDomain.Text;
            Util.ProxyUser=txtProxyUser.Text;
            // The text box may now hold the encrypted form that EncryptPassword wrote into it.
            Util.ProxyPassword = txtProxyPassword.Text;
            Util.ProxyBypass = checkBoxBypassProxy.Checked;
            Util.ProxyEncryptPassword = checkBoxEncryptPassword.Checked;
            Util.ProxyShowDialogOnStart = checkBoxProxyShwoDialogOnStart.Checked;

            Util.ProxyUseDefaultCredentials = checkBoxProxyUseDefaultCredentials.Checked;

            // Persists the configuration first, then applies the new proxy settings.
            Util.SaveConfig();
            Util.SetProxy();
        }
        #endregion



        private void ProxyCredentials_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void Proxy_MouseWheel(object sender, MouseEventArgs e)
        {
            // Equality, not HasFlag: only Ctrl on its own zooms, so Ctrl+Shift with the wheel does
            // nothing.
            if (ModifierKeys == Keys.Control)
            {
                if (e.Delta != 0)
                {
                    Util.CurrentFontSize = e.Delta > 0
                        ? Util.CurrentFontSize + 1
                        : Util.CurrentFontSize - 1;
                    // Clamps to the range 0 to 9. For example, at 9 a wheel-up gives 10, which is
                    // clamped back to 9.
                    Util.CurrentFontSize = Math.Max(0, Util.CurrentFontSize);
                    Util.CurrentFontSize = Math.Min(9, Util.CurrentFontSize);

                    Font = Util.Fonts[Util.CurrentFontSize];

                    View.SetFont();
                }
            }
        }

        private void ProxyCredentials_KeyUp(object sender, KeyEventArgs e)
        {
            // Synthesizes a wheel event with delta +1 or -1. HasFlag lets other modifiers through
            // here, but Proxy_MouseWheel then needs Ctrl alone.
            if (ModifierKeys.HasFlag(Keys.Control) && e.KeyCode.Equals(Keys.Add))
            {
                Proxy_MouseWheel(null, new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 1));
            }
            else if (ModifierKeys.HasFlag(Keys.Control) && e.KeyCode.Equals(Keys.Subtract))
            {
                Proxy_MouseWheel(null,
                    new MouseEventArgs(MouseButtons.Left, 0, 0, 0 , -1 ));
            }
        }

        #region Password encryption / decryption
        /// <summary>
        /// Returns the input unchanged when it is empty, lacks the marker, has an empty thumbprint,
        /// no matching certificate is found, or any step throws. Otherwise it returns the UTF-8
        /// plaintext.
        /// </summary>
        private string DecryptPassword(string encrypted)
        {
            string result = encrypted;//return not decrypted by default and in case of an exception
            try
            {
                if (string.IsNullOrEmpty(encrypted)) return result;

                if (!encrypted.Contains("/!!!/")) return result;//unable to decrypt, save password has not been created with the new save method
                string certThumbprint = encrypted.Substring(encrypted.IndexOf("/!!!/")+5);
                if (string.IsNullOrEmpty(certThumbprint)) return result;

                // Cuts off the marker and thumbprint, leaving only the base64 envelope.
                encrypted = encrypted.Substring(0, encrypted.IndexOf("/!!!/"));

                // The store name comes from the proxy_password_cert_store app setting. An
                // unparseable value falls back to My.
                StoreName pasStore = StoreName.My;                if (!Enum.TryParse(ZALVAVIA.Automator.Globals.Config.GetAppSetting("proxy_password_cert_store", "My"), out pasStore)) pasStore = StoreName.My;
                // Searches LocalMachine first, then CurrentUser.
                X509Store store = new X509Store(pasStore, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);
                if (certificates.Count==0)
                {
                    store.Close();
                    Logg.Error("Certificate not found in Local Machine store:" + certThumbprint);
                    Logg.Info("... now looking in Current User store");
                    store = new X509Store(pasStore, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.OpenExistingOnly);
                    certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);
                }
                if (certificates.Count > 0)
                {
                    var decodedCipher = new EnvelopedCms();
                    decodedCipher.Decode(Convert.FromBase64String(encrypted));
                    // Decryption needs the private key of a matching certificate in certificates.
                    decodedCipher.Decrypt(certificates);
                    // UTF-8 matches the encoding EncryptPassword uses.
                    result = Encoding.UTF8.GetString(decodedCipher.ContentInfo.Content);
                }
                else
                {
                    Logg.Error("Certificate not found:" + certThumbprint);
                }
                store.Close();  
                                
            } catch (Exception ex)
            {
                // Reached, for example, when a clear-text password that happens to contain the
                // marker fails base64 decoding.
                Logg.Info("Password decryption failed. Possible reason: A clear text password has been provided?");
                Logg.Info(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Encrypts again only when the box is checked and the password changed, encryption was off
        /// at load, or no thumbprint is known. Otherwise, with the box checked, the stored
        /// ciphertext from Util is put back so it is saved as it was. With the box unchecked, the
        /// text stays clear. The final text is then handed to ProxyAssembly.MyProxy.
        /// </summary>
        private void EncryptPassword()
        {
            if (checkBoxEncryptPassword.Checked && 
                (!txtProxyPassword.Text.Equals(_passwordOrg) || !_encryptPasswordOrg //changed
                || string.IsNullOrEmpty(_certThumbprint) //already encrypted but was decrypted with old method
                ))
            {//Encrypt password 
                StoreName pasStore = StoreName.My; if (!Enum.TryParse(ZALVAVIA.Automator.Globals.Config.GetAppSetting("proxy_password_cert_store", "My"), out pasStore)) pasStore = StoreName.My;
                // If the user cancels the selection, the thumbprint stays empty, encryption is
                // skipped and the clear text is saved.
                if (string.IsNullOrEmpty(_certThumbprint))
                {//ask for certificate
                    View.ShowMessage(ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_msg_select_certificate", "To encrypt the password, please select a certificate from the following dialog."), MessageBoxIcon.Asterisk);
                    X509Store store = new X509Store(pasStore, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.OpenExistingOnly);
                    X509Certificate2Collection collection = store.Certificates;
                    // Only certificates valid at this moment are offered.
                    X509Certificate2Collection validCertificates = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                    X509Certificate2Collection selectedCertificates = X509Certificate2UI.SelectFromCollection(validCertificates, "Certificate Select",
                                                            "Select a certificate from the following list", X509SelectionFlag.SingleSelection);

                    if (selectedCertificates.Count > 0)
                    {
                        _certThumbprint = selectedCertificates[0].Thumbprint;
                    }
                    store.Close();
                }
                if (!string.IsNullOrWhiteSpace(_certThumbprint))
                {

                    var content = new ContentInfo(Encoding.UTF8.GetBytes(txtProxyPassword.Text));
                    var cipher = new EnvelopedCms(content);
                    // Encryption looks only in CurrentUser, while decryption tries LocalMachine
                    // first.
                    X509Store certStore = new X509Store(pasStore, StoreLocation.CurrentUser);
                    certStore.Open(OpenFlags.OpenExistingOnly);
                    X509Certificate2Collection storeCertificates = certStore.Certificates;
                    X509Certificate2Collection certificates = storeCertificates.Find(X509FindType.FindByThumbprint, _certThumbprint, false);
                    certStore.Close();
                    if (certificates.Count > 0)
                    {
                        // Encrypts to the certificate's public key. Decrypting later needs the
                        // matching private key.
                        cipher.Encrypt(new CmsRecipient(certificates[0]));
                        txtProxyPassword.Text = Convert.ToBase64String(cipher.Encode());
                        txtProxyPassword.Text = txtProxyPassword.Text + "/!!!/" + _certThumbprint;
                    }
                    else
                    {
                        // The selected thumbprint is no longer in the store, so an empty password
                        // is saved.
                        txtProxyPassword.Text = "";
                    }
                }
            }
            else if (checkBoxEncryptPassword.Checked)
            {
                txtProxyPassword.Text = Util.ProxyPassword;
            }
            // Built from the text box, which may now hold the encrypted string rather than the
            // plaintext.
            var passCode = new SecureString();
// ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var c in txtProxyPassword.Text)
            {
                passCode.AppendChar(c);
            }

            ProxyAssembly.MyProxy.PW = passCode;
            ProxyAssembly.MyProxy.UseConfig = false;

        }



        #endregion

        private void checkBoxProxyUseDefaultCredentials_CheckedChanged(object sender, EventArgs e)
        {
            EnableDisable();
        }

        private void checkBoxBypassProxy_CheckedChanged(object sender, EventArgs e)
        {
            EnableDisable();
        }

        /// <summary>
        /// Bypass disables every field, including the URL and the default-credentials box. Default
        /// credentials disables domain, user, password and encrypt, but leaves the URL enabled.
        /// </summary>
        private void EnableDisable()
        {
            txtProxyPassword.Enabled = !checkBoxProxyUseDefaultCredentials.Checked && !checkBoxBypassProxy.Checked;
            txtProxyDomain.Enabled = !checkBoxProxyUseDefaultCredentials.Checked && !checkBoxBypassProxy.Checked;
            txtProxyUser.Enabled = !checkBoxProxyUseDefaultCredentials.Checked && !checkBoxBypassProxy.Checked;
            checkBoxEncryptPassword.Enabled = !checkBoxProxyUseDefaultCredentials.Checked && !checkBoxBypassProxy.Checked;
            txtProxyUrl.Enabled = !checkBoxBypassProxy.Checked;
            checkBoxProxyUseDefaultCredentials.Enabled = !checkBoxBypassProxy.Checked;
        }

        private void L10N()
        {
            Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_dlg_proxy_settings", "Web Proxy Settings");

            btnCancel.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_button_cancel", "Cancel");
            btnOK.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_button_ok", "OK");

            // Labels fall back to their designer text when no translation exists, while the title
            // and buttons fall back to fixed literals.
            lblProxyBypass.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_bypass_proxy", lblProxyBypass.Text);
            lblProxyUrl.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_url", lblProxyUrl.Text);
            lblProxyDomain.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_domain", lblProxyDomain.Text);
            lblProxyUser.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_user", lblProxyUser.Text);
            lblProxyPassword.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_password", lblProxyPassword.Text);
            lblProxyEncryptPassword.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_encrypt_password", lblProxyEncryptPassword.Text);
            lblProxyShowDialogOnStart.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_show_dialog_on_start", lblProxyShowDialogOnStart.Text);
            lblProxyUseDefaultCredentials.Text = ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_label_proxy_use_default_credentials", lblProxyUseDefaultCredentials.Text);
        }
    }
}
