using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ZALVAVIA.Automator;

namespace eValidatorWorkstation
{
    /// <summary>
    /// One profile of the workstation in its own engine container: the presenter's way to the
    /// engine, the profile's data and the report of its runs.
    /// </summary>
    public class ProfileHandler
    {
        private bool _isDirty;
        private bool _isDirtyCustomSettings;
        private XmlDocument _profileParameters;

        public EngineContainer Engine { get; private set; }

        /// <summary>
        /// Id of the engine's listener; none is opened while it is empty.
        /// </summary>
        public string ContainerListenerId { get; private set; }

        public void LoadProfile(string path)
        {
            Engine = new EngineContainer();
            Engine.Initialize(Util.ConfigPath, ContainerListenerId);
            Engine.SetupValidationProfile(path, Util.Culture);
        }

        public void StopServiceHost() { Engine.StopWCFHost(); }

        public void Reset() { Engine.Reset(); }

        public void SetupApplication(string applicationPath, string sequence, string reportPath, string reportFormat)
        {
            Engine.SetupApplication(applicationPath, sequence, reportPath, reportFormat);
        }

        /// <summary>
        /// Runs the profile on the calling thread.
        /// </summary>
        public void RunValidation() { Engine.RunValidation(false); }

        public WorkflowBackgroundWorker CreateWorkflowWorker()
        {
            Engine.WorkflowWorker = new WorkflowBackgroundWorker(Engine);
            return Engine.WorkflowWorker;
        }

        public WorkflowBackgroundWorker GetWorkflowWorker() { return Engine.WorkflowWorker; }

        public void AbortWorker() { Engine.AbortWorker(); }

        #region Variables

        public void SetRuntimeVariable(string key, object value) { Engine.RuntimeData.Set(key, value); }

        public T GetRuntimeVariable<T>(string key, T defaultValue) { return Engine.RuntimeData.Get<T>(key, defaultValue); }

        /// <summary>
        /// Sets a profile setting, adding it when the profile has none of that name; with
        /// trackChanges the profile's custom settings count as changed.
        /// </summary>
        public void SetProfileVariable(string key, object value, bool ignoreLicense = false, bool trackChanges = false)
        {
            key = key.ToLower();
            if (Engine.ProfileData.Settings.ContainsKey(key))
                Engine.ProfileData.Settings[key].Value = value;
            else
                Engine.ProfileData.Settings.Add(key, new ProfileSetting(LicenseLevel.Developer, value));
            if (trackChanges)
                _isDirtyCustomSettings = true;
        }

        public T GetProfileVariable<T>(string key, T defaultValue) { return Engine.ProfileData.Get<T>(key, defaultValue); }

        #endregion

        #region Profile data

        /// <summary>
        /// The parameters of the profile's custom section (parameter elements with a variable
        /// attribute and a value), without its messages.
        /// </summary>
        public XmlDocument ProfileParameters
        {
            get
            {
                if (_profileParameters == null)
                {
                    _profileParameters = new XmlDocument();
                    _profileParameters.LoadXml("<custom>" + Engine.ProfileData.CustomData + "</custom>");
                    foreach (XmlNode n in _profileParameters.SelectNodes("//messages").Cast<XmlNode>().ToList())
                        n.ParentNode.RemoveChild(n);
                }
                return _profileParameters;
            }
        }

        public string GetFormat() { return Engine.ProfileData.Format; }

        public bool IsProtected() { return Engine.ProfileData.IsProtected; }

        public bool IsEncrypted() { return Engine.ProfileData.IsEncrypted; }

        public object GetPicture() { return Engine.ProfileData.Picture; }

        public List<Severity> GetSeverities() { return Engine.ProfileData.Severities; }

        public string GetDefaultColor() { return Engine.ProfileData.DefaultColor; }

        public Severity GetSeverity(int level) { return Engine.ProfileData.GetSeverity(level); }

        public Severity GetSeverity(string name) { return Engine.ProfileData.GetSeverity(name); }

        public IEnumerable<WorkflowCompositeItem> GetRootGroups() { return Engine.ProfileData.GetRootGroups().Cast<WorkflowCompositeItem>(); }

        public IEnumerable<IWorkflowItem> GetCompositeChildren(IWorkflowCompositeItem c) { return Engine.ProfileData.GetCompositeChildren(c); }

        public WorkflowItem GetItem(string guid) { return Engine.ProfileData.GetItem(guid); }

        public IEnumerable<KeyValuePair<string, BackboneDefinition>> GetDefinedBackbones() { return Engine.ProfileData.BackboneDefinitions; }

        /// <summary>
        /// The GUID of the first group, at or below the item guid (the root when null), that holds
        /// rules directly; null if there is none.
        /// </summary>
        public string GetFirstGroupWithActivities(string guid)
        {
            IEnumerable<IWorkflowItem> items = guid == null ? GetRootGroups() : GetCompositeChildren((IWorkflowCompositeItem)GetItem(guid));
            foreach (IWorkflowCompositeItem c in items.OfType<IWorkflowCompositeItem>())
            {
                if (c.Children.Any(i => i is IWorkflowActivity))
                    return c.GUID;
                string found = GetFirstGroupWithActivities(c.GUID);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Enables or disables an item (toggle: the other of its state); false when nothing
        /// changes, also for a protected profile.
        /// </summary>
        public bool DisableEnableItem(string guid, bool isEnable, bool isToggle)
        {
            WorkflowItem item = GetItem(guid);
            if (item == null || IsProtected())
                return false;
            bool enable = isToggle ? !item.IsEnabled : isEnable;
            if (item.IsEnabled == enable)
                return false;
            item.IsEnabled = enable;
            _isDirty = true;
            return true;
        }

        public void ChangeActivitySeverity(string guid, int severity)
        {
            Engine.ProfileData.GetActivity(guid).Severity = severity;
            _isDirty = true;
        }

        public void SetActionParameter(string ruleGUID, int implIndex, string paramName, object value)
        {
            Engine.ProfileData.SetActionParam(ruleGUID, implIndex, paramName, value, Util.IsAdvancedRuleEditing);
            _isDirty = true;
        }

        public void Save(string path, bool updateResources, bool switchToProfile, bool saveCustomSettingsOnly)
        {
            Engine.ProfileData.SaveProfile(path, updateResources, switchToProfile);
        }

        public void RequestProfileReport(string reportPath, bool isExtendedReport, bool includeDisabledSections)
        {
            Engine.ProfileData.GetProfileReport(reportPath, isExtendedReport, includeDisabledSections);
        }

        public string GetProfileName() { return Engine.ProfileData.Name; }

        public void SetProfileName(string name)
        {
            Engine.ProfileData.Name = name;
            _isDirty = true;
        }

        public bool CanChangeProfileName() { return !IsProtected(); }

        public bool IsDirty() { return _isDirty; }

        /// <summary>
        /// True when settings were changed through the workstation or differ from the saved
        /// profile.
        /// </summary>
        public bool IsDirtyCustomSettings()
        {
            return _isDirtyCustomSettings || Engine.ProfileData.CheckSettingsDirtyStatus(Util.IsPromptProtectedChanges);
        }

        public void SetDirty(bool isCustomSetting)
        {
            if (isCustomSetting)
                _isDirtyCustomSettings = true;
            else
                _isDirty = true;
        }

        /// <summary>
        /// After a save: the custom settings are clean, and the profile too unless only the
        /// custom settings were saved.
        /// </summary>
        public void ResetDirty(bool customSettingsOnly)
        {
            _isDirtyCustomSettings = false;
            if (!customSettingsOnly)
                _isDirty = false;
        }

        #endregion

        #region Report

        public string GetReportPath() { return Engine.RuntimeData.Reporting.GetReportPath(); }

        public string GetMainReportFilePath() { return Engine.RuntimeData.Reporting.GetMainReportFilePath(); }

        public string GetMainXmlReportFileName() { return Engine.RuntimeData.Reporting.GetMainXmlReportFileName(); }

        public void FinalizeReport(string[] options) { Engine.RuntimeData.Reporting.FinalizeReport(options); }

        public void AddReportContext(string key, string value) { Engine.RuntimeData.Reporting.AddContext(key, value); }

        public void SaveReport() { Engine.RuntimeData.Reporting.Save(); }

        public ActivityResults GetActivityResults(string guid) { return Engine.RuntimeData.Reporting.GetActivityResults(guid); }

        #endregion
    }
}
