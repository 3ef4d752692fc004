/*
 * Provides workflow actions that write log entries and manage the log file. Each action is
 * exported through MEF under "MethodExport", with metadata giving its id, category, parameters and
 * license key. Initialize must run first, because it builds the Extension helper that both actions
 * use to choose the active implementation and resolve parameters. Each action resolves its
 * parameters, returns early on a test run, and otherwise acts on the shared Globals.Logg. Further
 * helpers create and close WCF proxies to the workflow service and a named-pipe listener, check
 * whether an id is exported, and resolve profile-relative paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZALVAVIA.Automator {
    public class WorkflowExtension_Internal_Log {
        #region Imports
        /// <summary>
        /// Filled by MEF composition; CheckMetaId searches this container for exports unless
        /// _debugCC is set.
        /// </summary>
        [Import]
        private CompositionContainer _myCC;
        /// <summary>
        /// Passed to Extension in Initialize together with _runtimeData.
        /// </summary>
        [Import]
        private IProfileData _profileData;
        /// <summary>
        /// Also used by GetProfilePath to expand variables in paths.
        /// </summary>
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Null until Initialize runs; the action methods use it without a null check.
        /// </summary>
        private Globals.Extension Extension;

        /// <summary>
        /// When set, SetProxy returns it instead of building a WCF client, so no service connection
        /// is attempted.
        /// </summary>
        public static IWorkflowService UnitTestBatchServiceClient;
        /// <summary>
        /// When set, CheckMetaId overwrites _myCC with it, and the replacement lasts for the rest
        /// of the instance's life.
        /// </summary>
        public static CompositionContainer _debugCC;
        #endregion

        #region IDs
        //params
        const string
            P_PATH = "path",
            P_FILE = "file",
            P_FILTER = "filter",
            P_CHECK_MODE = "check_mode",
            P_CHECK_TYPE = "check_type",
            P_SYNTAX = "syntax";

        //categories
        const string
            CATEGORY = "Internal",
            FLOW_CONTROL = "Flow Control",
            REPORTING = "Log Output",
            JOB_CONTROL = "Job Control",
            PROFILE_VERIFY = "Profile Verification";
        #endregion

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = "", Check = "", Parameters = "", LicKey = "General")]
        public void Initialize(string context = null) {
            // The context argument is ignored; only the helper is built here.
            Extension = new Globals.Extension(_profileData, _runtimeData);
        }

        /// <summary>
        /// Logs the given <paramref name="text"/> and <paramref name="is_error"/> into the log file and the log window.
        /// Returns nothing.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{AEA9B1C5-6EAF-435B-B1CA-9A75D953F6B9}", Category = CATEGORY, Subject = "Log Output", Check = "Log output", Parameters = "text,is_error", LicKey = "General")]
        public void LogOutput(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams) {
            // Picks which of the activity's implementations holds the parameters, and modParams is
            // passed along to every GetParamResolved call.
            int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[actionParamsIndex].ActionParameters;
            string text = Extension.GetParamResolved("text", actionParams, modParams, false, "");
            // A missing is_error resolves to "false", so an entry defaults to Info level.
            bool is_error = Globals.Misc.BoolFromString(Extension.GetParamResolved("is_error", actionParams, modParams, false, "false"));
            #region Test Run
            // Parameters are resolved before this check, so a test run exercises resolution
            // without writing anything to the log.
            if (activity.IsTest) {
                return;
            }
            #endregion
            #region Actual Execution
            if (is_error) {
                Globals.Logg.Error(text);
            }
            else {
                Globals.Logg.Info(text);
            }
            #endregion
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{618C03DA-3B60-4E22-89A9-5101ED8EC44B}", Category = CATEGORY, Subject = "Log Output", Check = "Manage Log", Parameters = "delete_log_file,new_log_file,enable_log", LicKey = "General")]
        public void ManageLog(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams) {
            int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> actionParams = activity.Implementations[actionParamsIndex].ActionParameters;
            bool delete_log_file = Globals.Misc.BoolFromString(Extension.GetParamResolved("delete_log_file", actionParams, modParams, false, "false"));
            // Defaults to "false", so running this action without enable_log turns file logging
            // off.
            bool enable_log = Globals.Misc.BoolFromString(Extension.GetParamResolved("enable_log", actionParams, modParams, false, "false"));
            string new_log_file = Extension.GetParamResolved("new_log_file", actionParams, modParams, false, "");
            #region Test Run
            if (activity.IsTest) {
                return;
            }
            #endregion
            #region Actual Execution
            // Applied before the delete and path change, and mirrored into r_log_enabled as "True"
            // or "False" through bool.ToString.
            Globals.Logg.IsLogFileEnabled = enable_log;
            Extension.SetVariable<string>("r_log_enabled", enable_log.ToString());
            // Deletion targets the current log path before any new path is assigned, so the old
            // file is removed, not the new one.
            if (delete_log_file) {
                try {
                    File.Delete(Globals.Logg.LogFile);
                }
                catch (Exception ex) {
                    // A failed delete is only logged; execution continues to the path change.
                    Globals.Logg.Error("Could not delete log file");
                    Globals.Logg.Exc(ex);
                }
            }
            // An empty new_log_file keeps the current path and leaves r_log_file unchanged.
            if (!String.IsNullOrEmpty(new_log_file)) {
                Extension.SetVariable<string>("r_log_file", new_log_file);
                Globals.Logg.LogFile = new_log_file;
            }
            #endregion
        }

        /// <summary>
        /// Returns true if any export lists metaId among its Id values. IWorkflowExtension exports
        /// are searched first, and MethodExport actions only when none of them matched.
        /// </summary>
        private bool CheckMetaId(string metaId) {
            bool result = false;
            if(_debugCC != null) {
                _myCC = _debugCC;
            }

            // Each Metadata.Id is an array, and every element is compared with Equals.
            foreach (Lazy<IWorkflowExtension, IWorkflowExtensionMetadata> export in _myCC.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>()) {
                for (int j = 0; j < export.Metadata.Id.Length; j++) {
                    if (export.Metadata.Id[j].Equals(metaId)) {
                        result = true;
                        // Ends only the inner loop; the outer loop keeps scanning the remaining
                        // exports even after a match.
                        break;
                    }
                }
            }
            if (!result) {
                foreach (Lazy<Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata> export in _myCC.GetExports<Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata>("MethodExport")) {
                    for (int j = 0; j < export.Metadata.Id.Length; j++) {
                        if (export.Metadata.Id[j].Equals(metaId)) {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        public IWorkflowService SetProxy() {
            // Without a test client, a new WCF client is built from the configured instance name,
            // which defaults to an empty string.
            if (UnitTestBatchServiceClient == null) {
                try {
                    WorkflowServiceClient proxy = new WorkflowServiceClient(Globals.Config.GetAppSetting<string>("jobhandler_svc_instance_name", ""));
                    proxy.CheckConnection(null); /* client object is created lazily, err is thrown here if service could not be reached */
                    return proxy;
                }
                catch (Exception ex) {
                    // On failure the exception is logged and null is returned, so callers must
                    // check the result.
                    Globals.Logg.Error("Could not create proxy for Workflow Service");
                    Globals.Logg.Exc(ex);
                    return null;
                }
            }
            else {
                return UnitTestBatchServiceClient;
            }
        }

        public WorkflowEngineListenerClient SetListenerProxy(string listenerId) {
            try {
                NetNamedPipeBinding binding = new NetNamedPipeBinding();
                // These limits are raised to Int32.MaxValue so that large messages are not
                // rejected by WCF's default size and depth quotas.
                binding.MaxReceivedMessageSize = Int32.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
                binding.ReaderQuotas.MaxDepth = Int32.MaxValue;
                binding.Security.Mode = NetNamedPipeSecurityMode.Transport;

                string uri = "net.pipe://localhost/WorkflowEngine_" + listenerId;
                EndpointAddress endPoint = new EndpointAddress(uri);

                return new WorkflowEngineListenerClient(binding, endPoint);
            }
            catch (Exception ex) {
                Globals.Logg.Error("Could not create proxy for WorkflowEngine (Listener)");
                Globals.Logg.Exc(ex);
                return null;
            }
        }

        public void CloseProxy(IWorkflowService proxy) {
            try {
                // Only WorkflowServiceClient instances are closed; any other IWorkflowService
                // implementation is logged as an error and left untouched.
                if (proxy is WorkflowServiceClient) {
                    (proxy as WorkflowServiceClient).Close();
                }
                else {
                    Globals.Logg.Error("Cannot close Workflow Service proxy (is not of type WorkflowServiceClient)");
                }
            }
            catch (Exception ex) {
                Globals.Logg.Error("Error closing Workflow Service proxy");
                Globals.Logg.Exc(ex);
            }
        }

        /// <summary>
        /// If path is a relative one, the result is combined of action's profile path and given path.
        /// Returns string
        /// </summary>
        private string GetProfilePath(string path, string profile) {
            // Variables are expanded before the rooted check, so a variable that expands to an
            // absolute path is used as it stands.
            path = _runtimeData.ResolveVariables(path, false, 0);
            if (!Path.IsPathRooted(path)) {
                // Relative paths are joined to the profile file's directory; for example, profile
                // C:\p\job.xml with path out\log.txt gives C:\p\out\log.txt.
                path = Path.Combine(Path.GetDirectoryName(profile), path);
            }
            return path;
        }
    }
}
