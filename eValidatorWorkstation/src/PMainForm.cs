using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using OperatingSystem = Common.OperatingSystemVersion;
using OSProductType = Common.OSProductType;
using System.Xml;
using System.Drawing;
using ZALVAVIA.Automator;
using System.Windows.Forms;
using Microsoft.Win32;

using G = ZALVAVIA.Automator.Globals;
using System.ComponentModel;
using ZALVAVIA.eValidator.eVSharedLib;
using System.IO;
using System.Diagnostics.Eventing.Reader;

using eVUpdateService = eValidatorWorkstation.cc.zalvavia.www.CheckversionService;

namespace eValidatorWorkstation
{
    public class PMainForm
    {
        private Dictionary<string, ProfileHandler> _profiles;
        private IMainForm _view;

        // buffered stuff
        Dictionary<Int32, Image> _images;
        Dictionary<string, SolidBrush> _brushesSeverity;

        public List<ProfileInfo> ProfileInfoSet;
        public string SelectedProfile;
        private static ProfileHandler SelectedProfileHandler;
        private Dictionary<string, Result> _results;
        public double ProgressMain = 0;
        public double ProgressStep = 0;
        public double ProgressStepMax = 1;
        public string CurrentItemGUID;
        public string ProgressTextStep;
        public string ProgressTextStepNote;
        public string ProgressTextMain;
        public bool IsValidationRunning = false;
        public bool IsValidationCompleted = false;
        public bool IsValidationAborted = false;
        public bool IsValidationAbortedWithResults = false;
        public bool HasResults = false;
        public List<int> HiddenSeverities;
        public string AltRootPath = "";


        public PMainForm(IMainForm view)
        {
            _view = view;
            _profiles = new Dictionary<string, ProfileHandler>();
            ProfileInfoSet = new List<ProfileInfo>();
        }

        /// <summary>
        /// Load either Profile or ProfileBinder
        /// </summary>
        /// <param name="path"></param>
        /// <returns>human readable name of main profile/binder or null in case of an error, or the profile/binder is not configured</returns>
        public string LoadBinderOrProfile(string path)
        {
            // return early if file is not valid

            if (!Util.CanLoadBinder(path))
                return null;

            _view.ShowWait(ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_msg_loading", "Loading..."), true, true);

            XmlDocument xDoc = new XmlDocument();

            string pathOriginal = path;
            Util.ProfileExpired = false;

            if (!File.Exists(path))
            {
                string filename = Path.GetFileName(path);
                // now test in Expired folder
                path = Path.Combine(ZALVAVIA.Automator.Globals.Config.ConfigPath, @"Profiles\Expired\" + filename);
                if (File.Exists(path))
                {
                    Util.ProfileExpired = true;
                }
                else
                {
                    // Trigerred files cannot be found anymore
                    path = pathOriginal;
                }
            }

            xDoc.Load(path);

            bool isProtected = false;
            if (xDoc.DocumentElement.Name.Equals("EncryptedData"))
            {
                try
                {
                    isProtected = Util.DecryptProfile(xDoc);
                }
                catch (Exception exc)
                {
                    _view.ShowWait("", false, false);
                    G.Logg.Exc(exc);
                    return null;
                }
            }

            string mainProfileName = "";
            if (xDoc.DocumentElement.Attributes["name"] != null)
            {
                mainProfileName = xDoc.DocumentElement.Attributes["name"].Value;
            }

            mainProfileName = ZALVAVIA.Automator.Globals.I18N.L10NEx(Path.GetFileName(path), mainProfileName);



            int numProfiles, numProfilesDone;
            if (xDoc.DocumentElement.Name.Equals("ProfileBinder"))
            {
                numProfiles = xDoc.SelectNodes("//Profile").Count;
                numProfilesDone = 1;
                _view.SetWaitProgress(numProfiles, numProfilesDone++);
                PurgeProfiles();
                Util.Binder = path;

                foreach (XmlNode nodeProfile in xDoc.SelectNodes("//Profile"))
                {
                    string pathProfile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.Combine(nodeProfile.Attributes["file"].Value));

                    if (nodeProfile.Attributes["default"] != null)
                    {
                        AddProfile(pathProfile, G.Misc.BoolFromString(nodeProfile.Attributes["default"].Value));
                    }
                    else
                    {
                        AddProfile(pathProfile);
                    }

                    _view.SetWaitProgress(numProfiles, numProfilesDone++);
                }
                System.Threading.Thread.Sleep(200);
                _view.SetWaitProgress(numProfiles, numProfiles);
                System.Threading.Thread.Sleep(200);
            }
            else if (xDoc.DocumentElement.Name.Equals("profile"))
            {
                // fake progress
                PurgeProfiles();
                int max = 4;
                int done = 1;
                _view.SetWaitProgress(max, done++);
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
                PurgeProfiles();
                _view.SetWaitProgress(max, done++);
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);

                bool isLicenseCheckIgnored = AddProfile(path);
                _view.SetWaitProgress(max, done++);
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
                Util.Profile = path;
                _view.SetWaitProgress(max, max);

                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);

                if (isLicenseCheckIgnored) Util.Binder = "";
            }

            _view.ShowWait("", false, false);

            if (_profiles.Keys.Count == 0)
                return null;

            return mainProfileName;
        }

        /// <summary>
        /// Adds profile to the binder/profile list.
        /// </summary>
        /// <param name="path">Filename of the profile</param>
        /// <param name="isDefault">Flag set if this profile should be made the default profile</param>
        public bool AddProfile(string path, bool isDefault = false)
        {
            ProfileHandler profHandler = new ProfileHandler();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(path);
                bool isEncrypted = false;
                if (xDoc.DocumentElement.Name.Equals("EncryptedData"))
                {
                    try
                    {
                        isEncrypted = Util.DecryptProfile(xDoc);
                    }
                    catch (Exception exdec)
                    {
                        _view.ShowWait("", false, false);
                        ZALVAVIA.Automator.Globals.Logg.Exc(exdec);
                    }
                }

                string profileName = xDoc.DocumentElement.Attributes["name"].Value;
                profileName = G.I18N.L10NEx(Path.GetFileName(path), profileName);


                profHandler.LoadProfile(path);

                if (ZALVAVIA.Automator.EngineContainer.LicenseData.IsActivated || profHandler.IsProtected())
                {
                    ProfileInfoSet.Add(new ProfileInfo(profileName, path, isDefault));
                    if (!string.IsNullOrEmpty(profileName))
                        _profiles.Add(path, profHandler);
                }
            }
            catch (Exception exc)
            {
                ZALVAVIA.Automator.Globals.Logg.Error("Could not load profile " + path);
                ZALVAVIA.Automator.Globals.Logg.Exc(exc);
                profHandler = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Remove all profiles from profile list
        /// </summary>
        public void PurgeProfiles()
        {
            foreach (KeyValuePair<string, ProfileHandler> item in _profiles)
            {
                try
                {
                    item.Value.StopServiceHost();
                }
                catch { }
            }
            _profiles.Clear();
            ProfileInfoSet = new List<ProfileInfo>();
        }

        /// <summary>
        /// Gets profile handler for profile passed. If no path is supplied, returns currently selected profile
        /// </summary>
        /// <param name="path">Path of profile to be returned; if null, returns currently selected profile</param>
        /// <returns>Requested profile handler</returns>
        private ProfileHandler GetProfileHandler(string path)
        {
            if (path == null)
                return SelectedProfileHandler;
            else
                return _profiles[path];
        }

        /// <summary>
        /// Query if the application folder is required for the specificied profile.
        /// If path is null, request for the selected profile
        /// </summary>
        /// <param name="path">File name of profile to be requested. If null, request for currently selected profile will be returned</param>
        /// <returns>True = Folder is required; False = folder is not required</returns>
        public bool IsFolderRequired(string path = null)
        {
            if (path == null)
            {
                if (SelectedProfileHandler.GetFormat().Equals("File")) return false;
                if (SelectedProfileHandler.GetFormat().Equals("None")) return false;
            }
            else
            {
                if (GetProfileHandler(path).GetFormat().Equals("File")) return false;
                if (GetProfileHandler(path).GetFormat().Equals("None")) return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the first node that has a dialog
        /// </summary>
        /// <returns>string containing GUID of first node with dialog</returns>
        public string GetFirstNodeWithDetails()
        {
            return this._profiles[SelectedProfile].GetFirstGroupWithActivities(null);
        }

        /// <summary>
        /// Get severity colors for colored traffic light
        /// </summary>
        /// <param name="path">File name of the profile to be requested</param>
        /// <returns>severity level: color</returns>
        public Dictionary<int, string> GetSeverities(string path)
        {
            Dictionary<int, string> returnsevs = new Dictionary<int, string>();
            foreach (Severity sev in _profiles[path].GetSeverities())
            {
                returnsevs.Add(sev.Level, sev.Color);
            }

            returnsevs.Add(0, _profiles[path].GetDefaultColor());

            return returnsevs;
        }

        /// <summary>
        /// Full record of all severity information, with colors as hex colors (including transpancey)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public List<ZALVAVIA.Automator.Severity> GetSeveritiesFull(string path = null)
        {
            return GetProfileHandler(path).GetSeverities();
        }


        /// <summary>
        /// Get report file name
        /// </summary>
        /// <returns>Path and filename for summary report file</returns>
        public string GetReportFile(bool getSummary = true)
        {
            if (getSummary)
            {
                return _profiles[SelectedProfile].GetMainReportFilePath();
            }
            else
            {
                return Path.Combine(GetReportFolder(), _profiles[SelectedProfile].GetMainXmlReportFileName()).Replace(".xml",".html");
            }
        }

        /// <summary>
        /// Gets the path where the reports are stored
        /// </summary>
        /// <returns></returns>
        public string GetReportFolder()
        {
            return _profiles[SelectedProfile].GetReportPath();
        }

        /// <summary>
        /// Opens the default browser to display the anchor
        /// </summary>
        /// <param name="url">URL to be opened</param>
        public void GoToAnchor(string url)
        {
            Process print = new Process();
            print.StartInfo.FileName = GetDefaultBrowserPath();
            print.StartInfo.Arguments = "\"" + (url ?? "").Replace("\"", "%22") + "\"";
            print.Start();
        }

        internal static String GetDefaultBrowserPath()
        {
            string urlAssociation = @"HTTP\shell\open\command";
            using (RegistryKey userChoiceKey = Registry.ClassesRoot.OpenSubKey(urlAssociation, false))
            {
                // Without that association (not Windows), the desktop's opener starts the browser.
                if (userChoiceKey == null) return "xdg-open";
                string browserPathKey = (string) userChoiceKey.GetValue(null, null);

                // Trim parameters.
                if (browserPathKey.StartsWith("\""))
                    return ((string)userChoiceKey.GetValue(null, null)).Split('"')[1];
                else
                    return ((string)userChoiceKey.GetValue(null, null)).Split('"')[0];
            }
        }



        /// <summary>
        /// Checks ZALVAVIA website with web service for software and configuration updates
        /// </summary>
        public void CheckForUpdates()
        {
            try
            {
                _view.ShowWait(ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_checking_zalvavia_website", "Checking ZALVAVIA Web Site "), false, true);

                G.Config.ReadConfig(Path.Combine(ZALVAVIA.Automator.Globals.Config.GetDefaultConfigPathForUser(),"system.config"));
                System.ServiceModel.Configuration.ServiceModelSectionGroup serviceModelSectionGroup = System.ServiceModel.Configuration.ServiceModelSectionGroup.GetSectionGroup(ZALVAVIA.Automator.Globals.Config.ConfigSettings);


                System.ServiceModel.EndpointAddress endpointaddress = null;
                System.ServiceModel.BasicHttpBinding endpointbinding = new System.ServiceModel.BasicHttpBinding();

                foreach (System.ServiceModel.Configuration.ChannelEndpointElement el in serviceModelSectionGroup.Client.Endpoints)
                {
                    if (el.Name.Equals("eValidatorRegServiceSoap"))
                    {
                        endpointaddress = new System.ServiceModel.EndpointAddress(el.Address, new System.ServiceModel.Channels.AddressHeader[] { });
                        foreach (System.ServiceModel.Configuration.BasicHttpBindingElement basic in serviceModelSectionGroup.Bindings.BasicHttpBinding.Bindings)
                        {
                            if (basic.Name.Equals(el.BindingConfiguration))
                                basic.ApplyConfiguration(endpointbinding);
                        }
                    }
                }



                eVUpdateService cv = new eVUpdateService();
                string webServiceVersion = cv.eValidator();
                _view.ShowWait(ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_checking_zalvavia_website", "Checking ZALVAVIA Web Site "), false, false);

                string myVersion = ZALVAVIA.Automator.Globals.Config.SystemVersionRaw;
                while (myVersion.EndsWith(".0"))
                {
                    myVersion = myVersion.Substring(0, myVersion.Length - 2);
                }

                while (webServiceVersion.EndsWith(".0"))
                {
                    webServiceVersion = webServiceVersion.Substring(0, webServiceVersion.Length - 2);
                }

                if (webServiceVersion.Equals(myVersion, StringComparison.CurrentCultureIgnoreCase))
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_updates_nothing"), MessageBoxIcon.Information);
                }
                else
                {
                    // Check if this installation's version is newer
                    if (Util.IsNewerVersion(webServiceVersion))
                    {
                        _view.ShowMessage(string.Format(G.I18N.L10N("i18n_updates_available"), webServiceVersion, ZALVAVIA.Automator.Globals.Config.SystemVersionRaw), MessageBoxIcon.Information);
                    }
                    else
                    {
                        _view.ShowMessage(string.Format(G.I18N.L10N("i18n_different_version_available"), webServiceVersion, ZALVAVIA.Automator.Globals.Config.SystemVersionRaw), MessageBoxIcon.Information);
                    }
                }

                if (!ZALVAVIA.Automator.EngineContainer.LicenseData.IsActivated)
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_configuration_updates_not_licensed"), MessageBoxIcon.Information);
                }
                else // it is activated
                {
                    if (UpdateProfileUtils.IsAdministrator())
                    {
                        CheckForConfigurationUpdates();
                    }
                }
                
            }
            catch (Exception ex)
            {
                _view.ShowWait(ZALVAVIA.Automator.Globals.I18N.L10NEx("i18n_checking_zalvavia_website", "Checking ZALVAVIA Web Site "), false, false);
                _view.ShowMessage(G.I18N.L10N("i18n_updates_error") + ex.Message, MessageBoxIcon.Error);
                G.Logg.Error("Error getting product update information!");
                G.Logg.Exc(ex);
            }
        }

        /// <summary>
        /// Checks the ZALVAVIA website for profile configuration updates (new configurations, or updates to existing configurations) and prompts the user to review and apply the updates.
        /// </summary>
        private void CheckForConfigurationUpdates()
        {
            var changelogs = UpdateProfileUtils.CheckForConfigurationUpdates();
            if (!changelogs.Any())
            {
                _view.ShowMessage(G.I18N.L10N("i18n_configuration_updates_nothing"), MessageBoxIcon.Information);
                return;
            }
                
            var changelogString = string.Join("\n\n", changelogs.Select(changelog => $"{changelog.Item1}:\n{changelog.Item2}"));
            var promptResult = _view.ShowMessagePrompt(string.Format(G.I18N.L10N("i18n_configuration_updates_available"), changelogString), false);

            if (promptResult == DialogResult.Yes)
            {
                ExecuteConfigurationUpdate();
            }
        }

        /// <summary>
        /// Executes the given profile
        /// </summary>
        public void ExecuteConfigurationUpdate()
        {
            LoadBinderOrProfile(Path.Combine(
                G.Config.GetDefaultConfigPath(),
                "Profiles",
                "Profile_ConfigurationUpdate.xml"));

            _view.PopulateBinderPanel(true);
            Run();
        }

        /// <summary>
        /// Sets the main profile for operation.
        /// </summary>
        /// <param name="path">filename of the profile</param>
        public void SetSelectedProfile(string path)
        {
            SelectedProfile = path;
            SelectedProfileHandler = _profiles[path];
        }


        // Buffered storage

        /// <summary>
        /// Creates the traffic light images for requested profile
        /// </summary>
        /// <param name="path"></param>
        internal void CreateImages(string path)
        {
            _images = new Dictionary<int,Image>();
            if (_brushesSeverity == null)
                _brushesSeverity = new Dictionary<string, SolidBrush>();

            Dictionary<int, string> sevs = GetSeverities(path);
            foreach (var kvpSev in sevs)
            {
                Bitmap bm = new Bitmap(16, 16);
                Graphics g = Graphics.FromImage(bm);

                if (!_brushesSeverity.ContainsKey(kvpSev.Value))
                {
                    _brushesSeverity.Add(kvpSev.Value, new SolidBrush(ZALVAVIA.Automator.Globals.Config.GetColor(kvpSev.Value,kvpSev.Value)));
                }
                g.FillEllipse(_brushesSeverity[kvpSev.Value], 0, 0, 16, 16);
                _images.Add(kvpSev.Key, bm);
            }
            // add a n/a circle (gray, severity -1)
            Bitmap grayBitmap = new Bitmap(16, 16);
            Graphics grayGraphics = Graphics.FromImage(grayBitmap);
            grayGraphics.FillEllipse(Brushes.LightGray, 0, 0, 16, 16);
            _images.Add(-1, grayBitmap);
            _images.Add(-2, grayBitmap);
        }

        internal Image GetImage(int severity)
        {
            if (severity == 0 && Util.ShowRedGreenHelper)
            {
                return Properties.Resources.check24;
            }

            return _images[severity];
        }

        /// <summary>
        /// Gets the config section information for requested profile
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal object GetProfilePicture(string path = null)
        {
            if (path == null)
            {
                return SelectedProfileHandler.GetPicture();
            }
            else
            {
                return GetProfileHandler(path).GetPicture();
            }
        }

        /// <summary>
        /// Gets variable from profile pasesd
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        internal T GetProfileVariable<T>(string key, T defaultValue)
        {
            return SelectedProfileHandler.GetProfileVariable<T>(key, defaultValue);
        }

        /// <summary>
        /// Sets the specified variable
        /// </summary>
        /// <param name="key">variable name</param>
        /// <param name="value">value</param>
        /// <param name="ignoreLicense">ignore license check</param>
        internal void SetProfileVariable(string key, object value, bool ignoreLicense, bool trackChanges = false)
        {
            SelectedProfileHandler.SetProfileVariable(key, value, ignoreLicense, trackChanges);
        }

        internal bool IsProtected(string path = null)
        {
            try
            {
                return GetProfileHandler(path).IsProtected();
            }
            catch
            {
                return false;
            }
        }

        internal bool IsEncrypted(string path = null)
        {
            return GetProfileHandler(path).IsEncrypted();
        }

        /// <summary>
        /// Gets an item by GUID.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        internal IWorkflowItem GetItem(string guid)
        {
            return SelectedProfileHandler.GetItem(guid);
        }

        /// <summary>
        /// get profile parameters. this does not include the "messages" section
        /// </summary>
        /// <returns></returns>
        internal XmlDocument GetProfileParameters()
        {
            return _profiles[SelectedProfile].ProfileParameters;
        }

        /// <summary>
        /// Gets the root list of groups.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal IEnumerable<WorkflowCompositeItem> GetRootGroups(string path = null)
        {
            return GetProfileHandler(path).GetRootGroups();
        }

        /// <summary>
        /// Gets all the children of a group or activity.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        internal IEnumerable<IWorkflowItem> GetCompositeChildren(IWorkflowCompositeItem c, string path = null)
        {
            return GetProfileHandler(path).GetCompositeChildren(c);
        }

        /// <summary>
        /// Gets the severity.
        /// </summary>
        /// <param name="sev"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        internal Severity GetSeverity(int sev, string path = null)
        {
            return GetProfileHandler(path).GetSeverity(sev);
        }


        /// <summary>
        /// Gets the severity for the given name
        /// </summary>
        /// <param name="name">human-readable display name: Informational, Completed Successfully, Minor Issue(s) Found, Major Issue(s) Found, Critical Issue(s) Found, No Results, Skipped</param>
        /// <param name="path"></param>
        /// <returns></returns>
        internal Severity GetSeverity(string name, string path = null)
        {
            return GetProfileHandler(path).GetSeverity(name);
        }


        /// <summary>
        /// Disables (or re-enables) a workflow item (group or activity); items that are decendents of disabled groups are inherently disabled and will not validate
        /// </summary>
        /// <param name="guid">Target item GUID</param>
        /// <param name="isEnable">True = enable; False = disable</param>
        /// <param name="isToggle">True = toggle the enabled status</param>
        /// <returns>True if the item enabled status is changed; false if the enabled status is not changed. (e.g., the profile is locked/protected from changes)</returns>
        public bool DisableEnableItem(string guid, bool isEnable, bool isToggle)
        {
            bool ret = GetProfileHandler(null).DisableEnableItem(guid, isEnable, isToggle);
            _view.DisableEnableControls(false);
            return ret;
        }

        /// <summary>
        /// write a report of the profile configuration
        /// </summary>
        /// <param name="reportPath"></param>
        /// <param name="isExtendedReport"></param>
        /// <param name="includeDisabledSections"></param>
        public void RequestProfileReport(string reportPath, bool isExtendedReport, bool includeDisabledSections)
        {
            GetProfileHandler(null).RequestProfileReport(reportPath, isExtendedReport, includeDisabledSections);
        }

        /// <summary>
        /// Set action parameters
        /// </summary>
        /// <param name="ruleGUID">GUID of rule to be modified</param>
        /// <param name="implIndex">Index number of this action implementation (default = 1)</param>
        /// <param name="paramName">Nody name of paremeter to be modified</param>
        /// <param name="value">New value for this paramteter</param>
        public void SetActionParameter(string ruleGUID, int implIndex, string paramName, object value)
        {
            GetProfileHandler(null).SetActionParameter(ruleGUID, implIndex, paramName, value);
        }

        /// <summary>
        /// change the severity setting for an activity
        /// </summary>
        /// <param name="guid">GUID of rule to be modified</param>
        /// <param name="sev">New severity level</param>
        public void ChangeRuleSeverity(string guid, int sev)
        {
            (GetProfileHandler(null).GetItem(guid) as IWorkflowActivity).Severity = sev;
        }

        /// <summary>
        /// Gets the name/description of the profile
        /// </summary>
        /// <returns>string containing the name/description</returns>
        public string GetProfileDescription()
        {
            return SelectedProfileHandler.GetProfileName();
        }

        /// <summary>
        /// Updates the name/description of the profile
        /// </summary>
        /// <param name="newName">string containing the name/description</param>
        public void SetProfileDescription(string newName)
        {
            SelectedProfileHandler.SetProfileName(newName);
        }

        /// <summary>
        /// Determines if the name/description of the profile can be changed
        /// </summary>
        /// <returns>true if the property can be set</returns>
        public bool CanChangeProfileDescription()
        {
            return SelectedProfileHandler.CanChangeProfileName();
        }


        /// <summary>
        /// Gets list of all dirty profiles
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetDirtyProfiles()
        {
            foreach (var kvp in _profiles)
            {
                if (kvp.Value.IsDirty())
                    yield return kvp.Key;
            }
        }

        public IEnumerable<string> GetDirtyCustomsSettingsProfiles()
        {
            foreach (var kvp in _profiles)
            {
                if (kvp.Value.IsDirtyCustomSettings())
                    yield return kvp.Key;
            }
        }

        /// <summary>
        /// Marks the selected profile as dirty (changes made since loading or last save/save as)
        /// </summary>
        public void SetDirty(bool isCustomSetting = false)
        {
            try
            {
                GetProfileHandler(null).SetDirty(isCustomSetting);
            }
#pragma warning disable CS0168 // Variable is declared but never used
            catch (Exception exc)
#pragma warning restore CS0168 // Variable is declared but never used
            {
            }
        }

        public bool IsDirty()
        {
            try
            {
                return GetProfileHandler(null).IsDirty();
            }
            catch
            {
                return false;
            }
        }

        public bool IsDirtyCustomSettings()
        {
            try
            {
                return GetProfileHandler(null).IsDirtyCustomSettings();
            }
            catch 
            {
                return false;
            }
        }

        public void ResetDirtyStatus(bool isProfileSettings)
        {
            
            GetProfileHandler(null).ResetDirty(isProfileSettings);
            
            _view.DisableEnableControls(false);
        }

        /// <summary>
        /// Saves profile
        /// </summary>
        /// <param name="path">File name in which to save profile</param>
        /// <param name="updateResources">Update any external resources such as spreadsheets or SQL databases</param>
        /// <param name="switchToProfile">When used when saving a profile, instructs the validation engine to reset and load a new profile</param>
        public void SaveProfile(string path, bool updateResources, bool switchToProfile, bool saveCustomSettingsOnly)
        {
            ProfileHandler profHandlerToBeSaved = null;
            try
            {
                profHandlerToBeSaved = GetProfileHandler(path);
            }
#pragma warning disable CS0168 // Variable is declared but never used
            catch (Exception exc)
#pragma warning restore CS0168 // Variable is declared but never used
            {

            }

            if (profHandlerToBeSaved != null)
            {
                profHandlerToBeSaved.Save(path, updateResources, switchToProfile, saveCustomSettingsOnly);
            }
            else
            {
                GetProfileHandler(null).Save(path, updateResources, switchToProfile, saveCustomSettingsOnly);
            }
            
            GetProfileHandler(null).ResetDirty(saveCustomSettingsOnly);

            _view.DisableEnableControls(false);
        }

        /// <summary>
        /// Setup the validation engine for currently selected profile
        /// </summary>
        /// <returns>true = valid verifications have been selected; false = no valid verifications have been selected.</returns>
        public bool Setup()
        {
            if (Util.UseAutoDetection)
            {
                if (!AutoDetectProfile())
                    return false;
            }

            HiddenSeverities = new List<int>();

            string appPath;
            string seq;
            string format = _profiles[SelectedProfile].GetFormat();
            if (string.IsNullOrEmpty(Util.ReportFolder))
                Util.ReportFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (!AnalyzeApplicationPath(out appPath, out seq, format))
                return false;

            if (!AssertUsage())
                return false;

            try
            {
                SetupValidationEngine(_profiles[SelectedProfile], appPath, seq);
            }
            catch (Exception exc)
            {
                G.Logg.Error("Error initializing validation engine");
                G.Logg.Exc(exc);
                _view.ShowMessage(exc.Message, MessageBoxIcon.Error);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Initiates the validation & report generation process. This method will start a request thread and separate engine thread to run the bulk of the process; this method will return immediately and callback methods will be used to communicate status and when complete.
        /// </summary>
        public void Run()
        {
            if (!Setup())
            {
                IsValidationRunning = false;
                _view.DisableEnableControls(false);
                return;
            }

            WorkflowBackgroundWorker w = _profiles[SelectedProfile].CreateWorkflowWorker();

            {
                ProgressMain = 0;
                ProgressStep = 0;
                ProgressStepMax = 1;

                try
                {
                    w.ProgressChanged -= new ProgressChangedEventHandler(ValidationProgressChanged);
                    w.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(ValidationCompleted);

                    w.WorkerThread.Abort();
                }
                catch { }
            }

            IsValidationRunning = true;
            _view.DisableEnableControls(false);
            w.WorkerReportsProgress = true;
            w.WorkerSupportsCancellation = true;

            w.ProgressChanged += new ProgressChangedEventHandler(ValidationProgressChanged);

            w.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ValidationCompleted);

            // Start the asynchronous operation.
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Sets up the validation engine by applying all modified values and settings to object instances in the workflow container
        /// </summary>
        private void SetupValidationEngine(ProfileHandler profileHandler, string appPath, string seq)
        {
            string format = profileHandler.GetFormat();

            // reset any variables
            profileHandler.Reset();

            // parse and apply command line switches r_*
            this.ApplyModifiedRuntimeSettings(profileHandler);

            // forced setting!
            profileHandler.SetRuntimeVariable("r_app_format", format);

            // set start time
            profileHandler.SetRuntimeVariable("r_create_datetime_folder", Util.IsCreateDateTimeFolder);
            profileHandler.SetRuntimeVariable("r_app_sequence_initial", Util.InitialSequenceNumber);

            // add threads
            profileHandler.SetRuntimeVariable("r_max_threads", Util.MaxThreads);
            profileHandler.SetRuntimeVariable("r_int_max_cached_pdf", Util.MaxCache);
            profileHandler.SetRuntimeVariable("r_show_threads", Util.ShowThreads);
            profileHandler.SetRuntimeVariable("r_alternative_root_paths", AltRootPath);
            profileHandler.SetRuntimeVariable("r_triggered_profile_wait_before_switch", true);
            profileHandler.SetRuntimeVariable("r_baseline_optimization_enabled", Util.UseBaselineOptimization);
            profileHandler.SetRuntimeVariable("r_offline_validation", Util.IsOfflineValidation);
            profileHandler.SetRuntimeVariable("r_engine_listener_id", profileHandler.ContainerListenerId);


            // set parameters found in current profile infos
            bool isCustomParamsLoaded = false;
            foreach (XmlNode xParam in SelectedProfileHandler.ProfileParameters.SelectNodes("//parameter"))
            {
                try
                {
                    if (xParam.Attributes["variable"].Value.StartsWith("p_"))
                    {
                        profileHandler.SetProfileVariable(xParam.Attributes["variable"].Value, xParam.SelectSingleNode("value").InnerText, true, false);
                        isCustomParamsLoaded = true;
                    }
                    else
                    {
                        profileHandler.SetRuntimeVariable(xParam.Attributes["variable"].Value, xParam.SelectSingleNode("value").InnerText);
                        isCustomParamsLoaded = true;
                    }
                }
                catch (Exception exc)
                {
                    G.Logg.Error("Error setting custom profile parameters");
                    G.Logg.Exc(exc);
                }
            }

            if (isCustomParamsLoaded)
            {
                profileHandler.SetRuntimeVariable("r_profile_parameters_already_loaded", "true");
            }
                
            // parse and apply command line switches
            this.ApplyCommandLineSwitches(profileHandler);

            if (Util.IsUseOldStylesheet)
            {
                profileHandler.SetRuntimeVariable("r_report_use_old_stylesheet", "true");
            }

            profileHandler.SetupApplication(appPath, seq, Util.ReportFolder, "HTML");

            ApplyModifiedRuntimeSettings(profileHandler);
        }

        /// <summary>
        /// Analyzes the application path and gets the sequence portion. This also applies the _latest_ path macro and verifies correct folder
        /// </summary>
        /// <param name="appPath">out: path without sequence folder</param>
        /// <param name="seq">out: sequence folder/name</param>
        /// <param name="format">format of the profile; usually used with line feed</param>
        /// <param name="isAutoDetectMode">auto-detect running; limits some of the checks performed</param>
        /// <returns>true = application path found; false = invalid/ambigous or not found</returns>
        private bool AnalyzeApplicationPath(out string appPath, out string seq, string format,  bool isAutoDetectMode = false)
        {
            appPath = Util.ApplicationPath;
            seq = "";
            AltRootPath = "";

            try
            {
                if (format.Equals("eCTD") && appPath.EndsWith(@"\index.xml", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    appPath = appPath.Replace(@"\index.xml", "");
                }

                if (format.Equals("eCTD") || format.Equals("NeeS") || format.Equals("SequenceBased"))
                {
                    if (appPath.EndsWith("\\"))
                        appPath = appPath.Substring(0, appPath.LastIndexOf(@"\"));

                    if (appPath.EndsWith(":"))
                        appPath = appPath + @"\";

                    DirectoryInfo applicationDirInfo = new DirectoryInfo(appPath);
                    seq = applicationDirInfo.Name;
                    if (applicationDirInfo.Parent != null)
                        appPath = applicationDirInfo.Parent.FullName;
                    else
                        appPath = applicationDirInfo.FullName;

                    if (seq.Equals(appPath) || (applicationDirInfo.FullName.Equals(applicationDirInfo.Root.FullName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        seq = "";
                    }

                    if (!CheckAppFolder(appPath, format, isAutoDetectMode, seq))
                        return false;
                }
                else if (format.Equals("VNeeS") || format.Equals("AppBased"))
                {
                    if (!CheckAppFolder(appPath, format, isAutoDetectMode, seq))
                        return false;
                }
                else if (format.Equals("File"))
                {
                    if (!CheckAppFolder(appPath, format, isAutoDetectMode, seq))
                        return false;
                }
            }
            catch (Exception exc)
            {
                _view.ShowMessage(exc.Message, MessageBoxIcon.Error);
                return false;
            }

            return true;

        }
  
        private bool CheckAppFolder(string appPathWithoutSequence, string format, bool isAutoDetectMode, string sequence)
        {
            if (format.Equals("File"))
            {
                if (!File.Exists(Util.ApplicationPath))
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_application_file_does_not_exist"), MessageBoxIcon.Error);
                    return false;
                }
            }

            if (!format.Equals("File"))
            {
                if (!Directory.Exists(Util.ApplicationPath))
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_application_does_not_exist"), MessageBoxIcon.Warning);
                    return false;
                }

                if (!G.Misc.IsReportFolderCollision(Util.ApplicationPath, Util.ReportFolder))
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_report_folder_collision"), MessageBoxIcon.Warning);
                    return false;
                }
                string applicationPath = Path.Combine(Util.ApplicationPath, "");
                DirectoryInfo diCurrentAppSequence = new DirectoryInfo(appPathWithoutSequence);
                string folderCurrentAppSequence = diCurrentAppSequence.Name;

                if (!string.IsNullOrEmpty(Util.AltRootFolder))
                {
                    AltRootPath = Util.AltRootFolder;

                    // update for: FDA working folder structure
                    if (!AltRootPath.EndsWith(@"\" + folderCurrentAppSequence) && Directory.Exists(Path.Combine(Util.AltRootFolder, folderCurrentAppSequence)))
                    {
                        AltRootPath = Path.Combine(Util.AltRootFolder, folderCurrentAppSequence);
                    }
                }

                if (!string.IsNullOrEmpty(AltRootPath) && !sequence.Equals(Util.InitialSequenceNumber) && !sequence.Equals("0001"))
                {

                    DirectoryInfo diAltRootPath = new DirectoryInfo(AltRootPath);
                    string folderAltRootPath = diAltRootPath.Name;
                    if (!folderCurrentAppSequence.Equals(folderAltRootPath))
                    {
                        if (!_view.ShowMessagePrompt(G.I18N.L10N("i18n_altroot_folder_mismatch") + System.Environment.NewLine + AltRootPath, false).Equals(DialogResult.Yes))
                            return false;
                    }

                    if (!Directory.Exists(AltRootPath))
                    {
                        if (_view.ShowMessagePrompt(G.I18N.L10N("i18n_altroot_folder_not_found") + System.Environment.NewLine + AltRootPath, false).Equals(DialogResult.Yes))
                            return true;
                        else
                            return false;
                    }
                }

                if (applicationPath.EndsWith(":\\") || applicationPath.EndsWith(":"))
                {
                    if (_view.ShowMessagePrompt(G.I18N.L10N("i18n_application_is_root_drive"), false).Equals(DialogResult.Yes))
                        return true;
                    else
                        return false;
                }

                if (!G.Misc.IsNumeric(new DirectoryInfo(applicationPath).Name))
                {
                    if ((format.Equals("eCTD") || format.Equals("NeeS") || format.Equals("SequenceBased")) && (!isAutoDetectMode))
                    {

                        if (_view.ShowMessagePrompt(G.I18N.L10N("i18n_application_sequence_not_numeric"), false).Equals(DialogResult.Yes))
                            return true;
                        else
                            return false;
                    }
                }
            }

            if (format.Equals("eCTD") && !isAutoDetectMode)
            {
                DirectoryInfo m1Folder = new DirectoryInfo(Path.Combine(Util.ApplicationPath, "m1"));
                if (!m1Folder.Exists)
                {
                    if (_view.ShowMessagePrompt(G.I18N.L10N("i18n_application_does_not_have_m1"), false).Equals(DialogResult.Yes))
                        return true;
                    else
                        return false;
                }

                bool bIsMatch = false;
                // identify m1 files only to avoid false positive if selected folder directory name is a substring of m1 xml file name
                foreach (string m1File in G.IO.EnumerateFiles(Path.Combine(Util.ApplicationPath, "m1"), "*-regional*.xml", SearchOption.AllDirectories))
                {
                    foreach (var item in _profiles[SelectedProfile].GetDefinedBackbones())
                    {
                        // e.g., eu-regional
                        if (new FileInfo(m1File).Name.ToLower().StartsWith(item.Key.ToLower().Substring(0, item.Key.IndexOf('_')) + "-") && item.Value.IsAllowed)
                        {
                            bIsMatch = true;
                        }
                    }
                }
                if (!bIsMatch)
                {
                    if (_view.ShowMessagePrompt(G.I18N.L10N("i18n_application_does_not_match_profile"), false).Equals(DialogResult.Yes))
                        return true;
                    else
                        return false;
                }
            }



            return true;
        }

        /// <summary>
        /// Apply custom settings passed on the command line, in the UI, or by the triggered profile. These include profile variables (p_*), action parameters, enabled/disabled items and severity changes.
        /// </summary>
        /// <param name="profileHandler"></param>
        private void ApplyCommandLineSwitches(ProfileHandler profileHandler)
        {
            foreach (KeyValuePair<string, string> kvp in Util.CustomSettings)
            {
                if (!kvp.Key.StartsWith("p_"))
                    continue;

                try
                {
                    profileHandler.SetProfileVariable(kvp.Key, kvp.Value);
                }
                catch (Exception exc)
                {
                    _view.ShowMessage(exc.Message, MessageBoxIcon.Warning);
                }
            }

            // PARAMETERS
            // set_param[guid_ParamName]=value
            // set_param[guid_ParamName!#]=value
            // PARAMETERS

            foreach (KeyValuePair<string, string> kvp in Util.CustomParams)
            {
                try
                {
                    int actionIndex = -1;
                    string guid = kvp.Key.Substring(0, kvp.Key.IndexOf("_"));
                    if (guid.Contains("!"))
                    {
                        actionIndex = Convert.ToInt32(guid.Substring(guid.IndexOf("!") + 1));
                        guid = guid.Substring(0, guid.IndexOf("!"));
                    }
                    string paramName = kvp.Key.Substring(kvp.Key.IndexOf("_") + 1);

                    profileHandler.SetActionParameter(guid, actionIndex, paramName, kvp.Value);
                }
                catch (Exception exc)
                {
                    G.Logg.Error("Error in set_param " + kvp.Key);
                    G.Logg.Exc(exc);
                }
            }


            // ENABLE/DISABLE
            foreach (string guid in Util.CustomEnable)
            {
                profileHandler.DisableEnableItem(guid, true, false);
            }

            foreach (string guid in Util.CustomDisable)
            {
                profileHandler.DisableEnableItem(guid, false, false);
            }

            // change severity
            foreach (var kvp in Util.CustomSeverity)
            {
                profileHandler.ChangeActivitySeverity(kvp.Key, kvp.Value);
            }
        }


        /// <summary>
        /// Checks for r_ (runtime properties)_ passed via the command line. These include both system and profile settings.
        /// </summary>
        /// <param name="profileHandler"></param>
        private void ApplyModifiedRuntimeSettings(ProfileHandler profileHandler)
        {
            // settings
            foreach (KeyValuePair<string, string> kvp in Util.CustomSettings)
            {
                if (kvp.Key.StartsWith("r_"))
                {
                    if (kvp.Key.StartsWith("r_int_"))
                        profileHandler.SetRuntimeVariable(kvp.Key, Convert.ToInt32(kvp.Value));
                    else if (kvp.Key.StartsWith("r_bool_"))
                        profileHandler.SetRuntimeVariable(kvp.Key, G.Misc.BoolFromString(kvp.Value.ToString()));
                    else
                        profileHandler.SetRuntimeVariable(kvp.Key, kvp.Value.ToString());
                }
            }
        }



        /// <summary>
        /// Verifies the software is being used correctly. Intended both to protect legal concerns as well as operational concerns.
        /// </summary>
        /// <returns></returns>
        private bool AssertUsage()
        {
            // check if the software is being used as it was intended
            if (String.IsNullOrEmpty(Util.ApplicationPath))
            {
                if (this._profiles[SelectedProfile].GetFormat().Equals("None"))
                {
                    Util.ApplicationPath = Path.GetTempPath();
                }
                else
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_application_does_not_exist"), MessageBoxIcon.Warning);
                    return false;
                }
            }

            if (string.IsNullOrEmpty(Util.ReportFolder) || !Directory.Exists(Util.ReportFolder))
            {
                _view.ShowMessage(G.I18N.L10N("i18n_report_folder_does_not_exist") + Util.ReportFolder, MessageBoxIcon.Error);
                _view.SelectReportFolder();
                return false;
            }

            OperatingSystem osInfo = OperatingSystem.Current;
            if (osInfo.OSProductType.Equals(OSProductType.Server) && !G.Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_allow_validation_on_server")))
            {
                _view.ShowMessage(G.I18N.L10N("i18n_txt_license_not_for_server"), MessageBoxIcon.Error);
                return false;
            }

            if (!EngineContainer.LicenseData.IsActivated && !G.Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_allow_resx_changes")))
            {
                // verify the signature of the report stylesheet and the MD5 hash of the report logo
                if (!G.XmlHelper.VerifyXmlFile(System.IO.Path.Combine(System.IO.Path.Combine(G.Config.ConfigPath, "Styles"), "eValidator5MainReport.xslt"),
                "<RSAKeyValue><Modulus>7RnuOz/IPS9ZW+A3OM1whawjABwas81fKokbQHSZPwL52zZXqxkZjPeykjYV/ZcCzF8A2kTGH56L6T0YcAQ5vt4d2nOGUf9JmbAO5IpoF05rrj9g/84r5Hl+B8DSPpy+kKqSIoLm0/pRdxtJrdNJGt7BIUIg+QWEeDn4cgy9IH8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                true, true) ||
                    !G.Misc.GetMD5FromFile(System.IO.Path.Combine(System.IO.Path.Combine(G.Config.ConfigPath, "Styles"), "eva.sd6")).Equals(GetReportLogoMD5()))
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_msg_xslt_signature_invalid"), MessageBoxIcon.Error);
                    return false;
                }
            }

            return true;
        }


        private string GetReportLogoMD5()
        {
            if (!string.IsNullOrEmpty(ZALVAVIA.Automator.EngineContainer.LicenseData.GetLicenseValue("lickey_brandinglogomd5")))
            {
                return ZALVAVIA.Automator.EngineContainer.LicenseData.GetLicenseValue("lickey_brandinglogomd5");
            }
            else
                return "5b2bc045e8b909de362facec13783dab";
        }


        /// <summary>
        /// Callback used by the validation thread to communicates progress information. The information communicated is updated in this object and the main form is notified to refresh its display.
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Arguments from the validation thread</param>
        private void ValidationProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                if (e.UserState != null)
                {
                    object[] args = (object[])e.UserState;

                    string section = (string)args[0];

                    if (section.Equals("main"))
                    {
                        ProgressMain = (double)args[2];

                        // necessary to update results
                        if (!string.IsNullOrEmpty(CurrentItemGUID) && !CurrentItemGUID.Equals((string)args[1]))
                        {
                            ProgressTextStep = "";
                            ProgressTextStepNote = "";
                            ProgressStep = 0;

                            try
                            {
                                RefreshResults(CurrentItemGUID, (string)args[1]);
                            }
                            catch (Exception exc)
                            {
                                G.Logg.Error("Error updating results for " + CurrentItemGUID);
                                G.Logg.Exc(exc);
                            }
                        }
                        CurrentItemGUID = (string)args[1];

                        ProgressTextMain = (string)args[3];
                        _view.UpdateProgress(null, null);
                    }
                    else
                    {
                        // may be -1 to not change value
                        if (!((double)args[1] == -1))
                            ProgressStep = (double)args[1];

                        // may be -1 to not change value
                        if (!((double)args[4] == -1))
                            ProgressStepMax = (double)args[4];

                        _view.UpdateProgress((string)args[2], (string)args[3]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Callback method used by the validation thread to communicate that the process has completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ValidationCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            G.Logg.Info("Completed");

            IsValidationCompleted = true;
            IsValidationRunning = false;
            IsValidationAborted = false;

            // indexing returns "true" if file copied/compressed successfully
            List<String> args = new List<string>();
            if (Util.IsKeepXmlReports) args.Add("r_keep_raw_xml_reports");
            if (Util.IsCompressReportsToZip) args.Add("r_compress_to_zip");
            if (Util.IsCopyZipFileToAppFolder) args.Add("r_report_copy_to_zip_application");

            if (args.Contains("r_compress_to_zip"))
            {
                if (Directory.EnumerateFiles(_profiles[SelectedProfile].GetReportPath(), "*.*", SearchOption.AllDirectories).Select(file => file).Count() > 100)
                {
                    if (DialogResult.No == _view.ShowMessagePrompt(G.I18N.L10N("i18n_prompt_proceed_zip"), false))
                    {
                        args.Remove("r_compress_to_zip");
                    }
                }
            }
            if (!_profiles[SelectedProfile].GetProfileVariable<bool>("p_profile_is_trigger", false))
            {
                _profiles[SelectedProfile].FinalizeReport(args.ToArray());

                if (Util.IsAutoClose)
                {
                    _view.CloseProgram();
                }
            }
            else
            {
                string altProfile = _profiles[SelectedProfile].GetRuntimeVariable<string>("r_triggered_profile", "");
            }

            ResetResults();
            IsValidationCompleted = true;
            UpdateResults(null);
            _view.SetResults(null, null);

            _view.PopulateDetailsPanel();
            _view.DisableEnableControls(false);

        }

        /// <summary>
        /// Aborts the validation process and offers the user the option to save the results up to the point of the cancel command
        /// </summary>
        internal void AbortValidation()
        {
            if (!this.IsValidationRunning)
                return;

            try
            {
                _profiles[SelectedProfile].GetWorkflowWorker().WorkerThread.Abort();
            }
            catch { }

            try
            {
                _profiles[SelectedProfile].GetWorkflowWorker().ProgressChanged -= new ProgressChangedEventHandler(ValidationProgressChanged);
            }
            catch { }

            try
            {
                _profiles[SelectedProfile].GetWorkflowWorker().RunWorkerCompleted -= new RunWorkerCompletedEventHandler(ValidationCompleted);
            }
            catch { }


            _profiles[SelectedProfile].AbortWorker();

            if (!this.IsValidationRunning)
                return;

            DialogResult dres = _view.ShowMessagePrompt(G.I18N.L10N("i18n_prompt_keep_report_files"), false);
            // saves profile and intermediate results
            if (dres.Equals(DialogResult.Yes))
            {
                if (!this.IsValidationRunning)
                    return;

                try
                {
                    _profiles[SelectedProfile].Save(System.IO.Path.Combine(_profiles[SelectedProfile].GetReportPath(), @"files\profile.xml"), true, false, false);
                }
                catch (Exception exc)
                {
                    if (!_profiles[SelectedProfile].IsEncrypted())
                    {
                        G.Logg.Error(@"Error saving profile as files\profile.xml");
                        G.Logg.Exc(exc);
                    }
                }

                _profiles[SelectedProfile].AddReportContext("__I18N_RPT_NOTE", G.I18N.L10N("i18n_results_are_incomplete"));
                _profiles[SelectedProfile].SaveReport();
            }

            if (!this.IsValidationRunning)
                return;

            CancelValidation(dres.Equals(DialogResult.No));
        }

        /// <summary>
        /// This aborts validation but allows for DialogResults to be kept; always call Setup() after CancelValidation has been called
        /// </summary>
        /// <param name="deleteFiles">True = delete all files; False = set flags to indiciate validation was aborted but DialogResults may be exported</param>
        private void CancelValidation(bool deleteFiles)
        {
            ProgressStepMax = 0;
            ProgressStep = 0;
            ProgressMain = 0;
            IsValidationRunning = false;
            IsValidationAborted = true;
            IsValidationAborted = true;

            if (deleteFiles)
            {
                try
                {
                    string reportPath = _profiles[SelectedProfile].GetReportPath();
                    if (reportPath.StartsWith(Util.ReportFolder, StringComparison.OrdinalIgnoreCase) && !reportPath.Equals(Util.ReportFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        int cnt = 0;
                        
                        while (Directory.Exists(reportPath) && cnt < 10)
                        {
                            try
                            {
                                Directory.Delete(new FileInfo(reportPath).DirectoryName, true);
                            }
                            catch (IOException)
                            {
                                System.Threading.Thread.Sleep(500); // C/# tooks some time to release the file
                                cnt++;
                            }
                        }

                        string reportFolderOfCurrentAppAndSequence = Directory.GetParent(reportPath).Parent.Parent.FullName;
                        string reportFolderOfCurrentApp = Directory.GetParent(reportPath).Parent.FullName;

                        if (Directory.GetFiles(reportFolderOfCurrentApp, "*.*", SearchOption.AllDirectories).GetUpperBound(0) < 0)
                        {
                            if (_view.ShowMessagePrompt(reportFolderOfCurrentApp + G.I18N.L10N("i18n_prompt_folder_delete"), false).Equals(DialogResult.Yes))
                                Directory.Delete(reportFolderOfCurrentApp, true);
                        }
                        if (Directory.GetFiles(reportFolderOfCurrentAppAndSequence, "*.*", SearchOption.AllDirectories).GetUpperBound(0) < 0)
                        {
                            if (!reportFolderOfCurrentAppAndSequence.Equals(Util.ReportFolder, StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (_view.ShowMessagePrompt(reportFolderOfCurrentAppAndSequence + G.I18N.L10N("i18n_prompt_folder_delete"), false).Equals(DialogResult.Yes))
                                    Directory.Delete(reportFolderOfCurrentAppAndSequence, true);
                            }
                        }
                    }
                }
                catch { }
                IsValidationAbortedWithResults = false;

                _view.ResetResults(false);
            }
            else
            {
                IsValidationAbortedWithResults = true;
                _view.DisableEnableControls(false);
            }
        }

        /// <summary>
        /// Resets the Results information
        /// </summary>
        /// <param name="isFullReset">True = reset everything and remove all hits and completed flags from all items; False = reset visual display only</param>
        public void ResetResults(bool isFullReset = false)
        {
            _results = new Dictionary<string, Result>();

            if (SelectedProfile != null && _profiles.ContainsKey(SelectedProfile))
            {
                foreach (WorkflowGroup g in _profiles[SelectedProfile].GetRootGroups())
                {
                    _results.Add(g.GUID, new Result(-1, 0, true, g.IsEnabled && g.Skipped, g.IsVisible));
                    if (isFullReset)
                        g.IsCompleted = false;
                    ResetResults(g, isFullReset);
                }
            }

            IsValidationAbortedWithResults = false;
            IsValidationAborted = false;
            IsValidationCompleted = false;
            IsValidationRunning = false;
            HasResults = false;

            _view.SetResults(null, null);
        }

        private void ResetResults(WorkflowCompositeItem c, bool isFullReset = false)
        {
            foreach (var child in c.Children)
            {
                _results.Add(child.GUID, new Result(-1, 0, child is IWorkflowCompositeItem,
                    (!(!child.IsEnabled && SelectedProfileHandler.IsProtected()) && child.Skipped && c.IsEnabled) || (c.Skipped && c.IsEnabled),
                    child.IsVisible && c.IsVisible));
                if (isFullReset)
                    child.IsCompleted = false;

                if (child is IWorkflowCompositeItem)
                    ResetResults(child as WorkflowCompositeItem, isFullReset);
            }
        }


        /// <summary>
        /// Gets the combined _results in a dictionary object
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Result> GetResults()
        {
            return _results;
        }


        /// <summary>
        /// Gets the finding count details by severity level
        /// </summary>
        /// <param name="sev"></param>
        /// <returns></returns>
        public int GetTotalsBySeverity(int sev)
        {
            int count = 0;

            if (sev > 0)
            {
                foreach (Result r in GetResults().Values)
                {
                    if (!r.IsComposite && !r.IsSkipped && r.IsVisible && r.Severity.Equals(sev))
                    {
                        count += r.FindingsCount;
                    }
                }
            }
            else
            {
                foreach (var kvp in GetResults())
                {
                    if (sev == 0)
                    {
                        if (!kvp.Value.IsComposite && !kvp.Value.IsSkipped && kvp.Value.IsVisible && kvp.Value.Severity.Equals(sev))
                        {
                            count++;
                        }
                    }
                    else
                    {
                        if (!kvp.Value.IsComposite && kvp.Value.IsVisible)
                        {
                            IWorkflowItem item = SelectedProfileHandler.GetItem(kvp.Key);
                            bool isEnabled = true;
                            while (item != null)
                            {
                                if(!item.IsEnabled)
                                {
                                    isEnabled = false;
                                    break;
                                }
                                item = item.Parent;
                            }
                            if ((!isEnabled && !SelectedProfileHandler.IsProtected()) || kvp.Value.IsSkipped)
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            return count;
        }



        public int GetResultSeverityForItem(string guid)
        {
           
                try
                {
                    return _results[guid].Severity;
                }
                catch
                {
                    return -1;
                }
          

        }

        /// <summary>
        /// Query if the item in referenced is hidden by configuration; TreeView can skip it and Details panel should not populate
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public bool IsHiddenFromResults(string guid)
        {
            try
            {
                return _results[guid].IsHiddenFromResults || _results[guid].Severity == -2;
            }
            catch 
            {
                return false;            
            }
        }


        /// <summary>
        /// Calculates the results at completion of validation for a single item/rule (pass null for reset/clearing of non-leaf results)
        /// </summary>
        /// <param name="guid">GUID of the item to be queried and updated</param>
        public void UpdateResults(string guid)
        {
            if (guid == null)
            {
                foreach (var r in _results.Values.ToList())
                {
                    r.FindingsCount = 0;
                }
            }

            HasResults = true;
            if (string.IsNullOrEmpty(guid))
            {
                // do all root nodes
                foreach (IWorkflowCompositeItem c in _profiles[SelectedProfile].GetRootGroups())
                {
                    // recursive call
                    UpdateResults(c.GUID);
                }

            }
            else
            {
                _results[guid].Severity = -2;
                _results[guid].IsHiddenFromResults = false;
                // get itme
                WorkflowItem child = _profiles[SelectedProfile].GetItem(guid);
                // if null, might be a rule with no results
                if (child == null)
                    return;

                _results[child.GUID].IsSkipped = (child.Skipped || !child.IsCompleted) && _results[child.GUID].FindingsCount == 0;

                // null protection
                if (child is IWorkflowCompositeItem && child.IsVisible && child.IsEnabled)
                {
                    // iterate
                    foreach (WorkflowItem c in (child as IWorkflowCompositeItem).Children)
                    {
                        if (!c.IsVisible)
                            continue;
                        _results[c.GUID].IsSkipped = (c.Skipped || !c.IsCompleted) && _results[c.GUID].FindingsCount == 0;
                        // does item have detailed results?
                        if (c is IWorkflowActivity)
                        {
                            // SET RESULT
                            // composite results are always calculated
                            // activity results are found in a separate object used within the validation thread; pull them out here to display a result count to the user
                            try
                            {
                                ActivityResults ar = null;
                                try
                                {
                                    ar = _profiles[SelectedProfile].GetActivityResults(c.GUID);
                                }
                                catch { }
                                if (ar != null && ar.FindingsCounter > 0)
                                {
                                    _results[c.GUID].Severity = (c as IWorkflowActivity).Severity; ;
                                    _results[c.GUID].FindingsCount += ar.FindingsCounter;
                                    _results[c.GUID].IsSkipped = false;
                                }
                                else
                                {
                                    if (_results[c.GUID].FindingsCount == 0)
                                        // -1 is the initial value for "no rule results available"
                                        _results[c.GUID].Severity = (c.Skipped || !c.IsCompleted || !c.IsEnabled) ? -1 : 0; // 0 = OK, -1 = skipped
                                }
                                _results[c.GUID].IsHiddenFromResults = HiddenSeverities.Contains(_results[c.GUID].Severity);
                            }
#pragma warning disable CS0168 // Variable is declared but never used
                            catch (Exception exc)
#pragma warning restore CS0168 // Variable is declared but never used
                            {
                                G.Logg.Error(c.GUID);
                                G.Logg.Exc(exc);
                            }
                        }
                        else
                        {
                            // composite; recursive call
                            UpdateResults(c.GUID);
                        }

                        // bubble result to top
                        if (_results[guid].Severity < _results[c.GUID].Severity && !HiddenSeverities.Contains(_results[c.GUID].Severity))
                        {
                            _results[guid].Severity = _results[c.GUID].Severity;
                        }
                    }

                    _results[guid].IsHiddenFromResults = HiddenSeverities.Contains(_results[guid].Severity);
                }

                foreach (Result r in _results.Values)
                {
                    if (r.IsSkipped && HiddenSeverities.Contains(-1))
                        r.IsHiddenFromResults = true;
                }
            }
        }

        /// <summary>
        /// Calculate the results up to this item and update the display
        /// </summary>
        /// <param name="guid">GUID of activity/rule of record</param>
        public void RefreshResults(string guid, string newGuid)
        {
            try
            {
                UpdateResults(guid);
            }
            catch (Exception exc)
            {
                G.Logg.Error("Error updating results");
                G.Logg.Exc(exc);
            }
            _view.SetResults(guid, newGuid);
        }




        // autodetection

        /// <summary>
        /// Automatically determines and changes to the most appropriate profile based on the selected profile's auto-detection method
        /// </summary>
        /// <returns>True if the autodetection mode is completed or if the profile should continue unchanged; false if the autodetection is aborted and the profile should not be run.</returns>
        /// <remarks>This method should be completed synchronously as the detection step should be completed before any settings are modified.</remarks>
        private bool AutoDetectProfile()
        {
            if (!Util.UseAutoDetection)
                return false;
            else
            {
                if (String.IsNullOrEmpty(Util.ProfileForAutoDetection))
                {
                    _view.ShowMessage(G.I18N.L10N("i18n_msg_no_configured_triggering_profile"), MessageBoxIcon.Error);
                    return false;
                }

                _view.ShowWait(G.I18N.L10N("i18n_msg_auto_detect_in_progress"), false, true);
                try
                {
                    ProfileHandler triggerProfHandler = new ProfileHandler();
                    triggerProfHandler.LoadProfile(Path.Combine(Path.Combine(Util.ConfigPath, "Profiles"), Util.ProfileForAutoDetection));

                    if (!AssertUsage())
                    {
                        _view.ShowWait("", false, false);
                        return false;
                    }
                    ApplyCommandLineSwitches(triggerProfHandler);
                    bool keepReports = triggerProfHandler.GetRuntimeVariable<bool>("r_bool_keep_trigger_reports", false);

                    string appPath;
                    string seq;
                    string format = triggerProfHandler.GetFormat();

                    if (!AnalyzeApplicationPath(out appPath, out seq, format, true))
                    {
                        _view.ShowWait("", false, false);
                        return false;
                    }

                    SetupValidationEngine(triggerProfHandler, appPath, seq);

                    triggerProfHandler.RunValidation();
                    if ((Directory.GetFiles(triggerProfHandler.GetReportPath(), "*.*", SearchOption.AllDirectories).Length == 0 || !keepReports) && triggerProfHandler.GetRuntimeVariable<bool>("r_create_datetime_folder", false))
                    {
                        try
                        {
                            Directory.Delete(triggerProfHandler.GetReportPath(), true); // no files, nuke that directory
                        }
                        catch { }
                    }

                    _view.ShowWait("", false, false);

                    string altProfile = triggerProfHandler.GetRuntimeVariable<string>("r_triggered_profile", "");
                    string altProfileDescription = triggerProfHandler.GetRuntimeVariable<string>("r_triggered_profile_desc", "");

                    if (String.IsNullOrEmpty(altProfile))
                    {
                        _view.ShowMessage(G.I18N.L10N("i18n_msg_auto_detect_not_successful"), MessageBoxIcon.Warning);
                        return false;
                    }

                    if (altProfile.Equals(SelectedProfile, StringComparison.InvariantCultureIgnoreCase))
                        return true;

                    DialogResult dr = DialogResult.Yes;
                    if (Util.PromptBeforeTrigger)
                    {
                        dr = _view.ShowMessagePrompt(string.Format(G.I18N.L10N("i18n_msg_auto_detect_confirm_switch"), altProfileDescription), false);
                        if (dr.Equals(System.Windows.Forms.DialogResult.Cancel))
                            return false;
                    }
                    if (dr.Equals(DialogResult.Yes))
                    {
                        LoadBinderOrProfile(altProfile);
                        _view.AddToRecentItems(altProfile, altProfileDescription);
                        Util.Profile = altProfileDescription;

                        _view.PopulateBinderPanel(false);
                        ResetResults(false);
                    }


                    return true;
                }
                catch (Exception exc)
                {
                    _view.ShowWait("", false, false);
                    _view.ShowMessage(G.I18N.L10N("i18n_msg_auto_detect_not_successful") + "\n" + exc.Message, MessageBoxIcon.Warning);
                    return false;
                }
            }
        }
    }
}
