/*
 * Hosts a workflow engine. Initialize reads the configuration, checks the license key for the
 * calling assembly, and builds a MEF container from the extension folders. SetupWorkflowProfile
 * then loads a profile, and SetupApplication fills the runtime variables for the application,
 * sequence and report location. RunProfile, RunSubset or RunWorkflow then run the profile's root
 * groups, track a resume anchor, and may switch to a triggered profile. Every step reads and
 * writes the two shared key/value stores, RuntimeData and ProfileData, so this call order must be
 * kept. A named-pipe WCF listener can also be opened so that other processes can reach this
 * container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Xml;
using System.Text;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator {

	public class EngineContainer {

		/// <summary>
		/// Static, so one instance is shared by every container. CheckAuthorization is also static
		/// and reads it. The run methods throw a localized error when it is null.
		/// </summary>
		static public ILicenseData LicenseData = new Licensing();

		/// <summary>
		/// The composition container which contains all of the workflow extensions and the workflow engine
		/// </summary>
		[Export]
		public CompositionContainer CC { get; set; }

		/// <summary>
		/// Stays null until StartWCFHost runs. Initialize only starts a host while this is null.
		/// </summary>
		internal ListenerHost MyServiceHost = null;

		/// <summary>
		/// List of all Metadata and Boxes for the workflow extensions found
		/// in the workflow extensions folder
		/// </summary>
		[ImportMany]
		public Lazy<IWorkflowExtension, IWorkflowExtensionMetadata>[] WorkflowExtensionTypes;

		/// <summary>
		/// MEF matches these imports by contract name and by delegate type. Method exports named
		/// "MethodExport" therefore split between this array and the next one according to their
		/// signature.
		/// </summary>
		[ImportMany("MethodExport")]
		public Lazy<Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata> [] WorkflowExtensionMethods;

		[ImportMany("MethodExport")]
		public Lazy<Action<string>, IWorkflowExtensionMetadata>[] WorkflowExtensionInitializationMethods;

		/// <summary>
		/// Filled by composition. InitializeReport queries the container again instead of reading
		/// this array.
		/// </summary>
		[ImportMany]
		public Lazy<IReportingExtension, IReportingExtensionMetadata>[] ReportingExtensions;

		/// <summary>
		/// WorkflowRuntimeData object that will be exported to WorkflowExtensions
		/// </summary>
		[Export]
		public IWorkflowRuntimeData WorkflowRuntimeDataExport { get; set; }

		/// <summary>
		/// ProfileData object that will be exported to WorkflowExtensions
		/// </summary>
		[Export]
		public IProfileData ProfileDataExport { get; set; }

		/// <summary>
		/// Assigned from the static LicenseData in SetupWorkflowProfile, together with the other
		/// two exports.
		/// </summary>
		[Export]
		public ILicenseData LicenseDataExport { get; set; }

		public ProfileData ProfileData { get; set; }

		public WorkflowRuntimeData RuntimeData { get; set; }

		/// <summary>
		/// Cleared by ResetExtensions, which also runs when execution switches to a triggered
		/// profile.
		/// </summary>
		internal List<string> InitializedExtensions { get; set; }

		public WorkflowBackgroundWorker WorkflowWorker { get; set; }

		public ThreadManager ThreadManager { get; set; }

		/// <summary>
		/// Folder list separated by '|'. Compose reads it before the configured and default
		/// extension folders.
		/// </summary>
		public string ExtensionsPath = null;

		public string AdditionalExtensionsPaths = null;

		/// <summary>
		/// Set only by CheckAuthorization, from flags in the license key it returns.
		/// </summary>
		internal static bool IgnoreSerialNo { get; set; }

		internal static bool SkipProfileValidation { get; set; }

		internal object ThisLock;

		/// <summary>
		/// Method to compose the Collection, ProfileData, and WorkflowExtensions objects from the MEF
		/// </summary>
		public void Initialize(string configPath, string listenerId = null) {
			// All per-run state is rebuilt here. RuntimeData must exist before the config path
			// variables below are stored in it.
			ThisLock = new Object();
			RuntimeData = new WorkflowRuntimeData(this);
			InitializedExtensions = new List<string>();
			ThreadManager = new ThreadManager(this);

			// Used when configPath is empty or names a folder. When configPath is an existing
			// file, it is split instead: "C:\cfg\my.config" gives the file name "my.config" and
			// the folder "C:\cfg".
			string configFileSpecific = "system.config";
			if (!string.IsNullOrEmpty(configPath))
			{
				if (File.Exists(configPath))
				{
					configFileSpecific = Path.GetFileName(configPath);
					configPath = Path.GetDirectoryName(configPath);
				}
				// Both spellings are always stored. For example, "C:\cfg\" gives r_config_path
				// "C:\cfg" and r_config_path_backslash "C:\cfg\"; "C:\cfg" gives the same pair.
				if (configPath.EndsWith("\\")) {
					RuntimeData.Set("r_config_path_backslash", configPath);
					RuntimeData.Set("r_config_path", configPath.Substring(0, configPath.Length - 1));
				}
				else {
					RuntimeData.Set("r_config_path", configPath);
					RuntimeData.Set("r_config_path_backslash", configPath + "\\");
				}
				// Only changed when a path is passed. Otherwise ReadConfig uses whatever
				// ConfigPath Globals.Config already holds.
				Globals.Config.ConfigPath = configPath;
			}
			// Localization is initialized before the configuration is read, so any localized
			// messages during reading resolve against en-US.
			Globals.I18N.Init("en-US");
			Globals.Config.ReadConfig(Path.Combine(Globals.Config.ConfigPath,configFileSpecific));

			RuntimeData.Set("r_systemversion", Globals.Config.SystemVersion);

			// Tries the entry assembly first. GetEntryAssembly can return null when the process
			// was started from unmanaged code, and the empty catch swallows the resulting
			// exception. It then falls back to the calling assembly and finally to the executing
			// assembly.
			string callingAssembly = "";
			try {
				callingAssembly = Assembly.GetEntryAssembly().FullName;
			} catch { }
			if (string.IsNullOrEmpty(callingAssembly)) {
				try {
					callingAssembly = Assembly.GetCallingAssembly().FullName;
				} catch { }
			}
			if (string.IsNullOrEmpty(callingAssembly)) {
				try {
					callingAssembly = Assembly.GetExecutingAssembly().FullName;
				} catch { }
			}

			// Any exception thrown here stops Initialize before the extensions are composed.
			CheckAuthorization(callingAssembly);
			RuntimeData.Set("r_systemversion", Globals.Config.SystemVersion);		
			Compose();

			// A second Initialize with a listener id keeps the existing host instead of opening
			// another one.
			if (!string.IsNullOrEmpty(listenerId) && MyServiceHost == null) {
				StartWCFHost(listenerId);
			}
		}

		/// <summary>
		/// Builds the search list in this order: the entries of ExtensionsPath, the entries of the
		/// "workflow_extensions" app setting, the WorkflowExtensions folder next to the loaded
		/// WorkflowEngine assembly, and eVExtensions when that folder exists. Compose runs again
		/// when execution switches to a triggered profile, so CC is replaced and the imports are
		/// refilled.
		/// </summary>
		private void Compose() {
			List<string> pathsToCheck = new List<string>();

			if (!string.IsNullOrEmpty(ExtensionsPath)) {
				pathsToCheck.AddRange(ExtensionsPath.Split('|'));				
			}
			if (!string.IsNullOrEmpty(Globals.Config.GetAppSetting("workflow_extensions", ""))) {
				pathsToCheck.AddRange(Globals.Config.GetAppSetting("workflow_extensions", "").Split('|'));
			}
			
			Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains("WorkflowEngine"));
			string path = asm.Location;
			pathsToCheck.Add(Path.Combine(Path.GetDirectoryName(path), "WorkflowExtensions"));
			if (Directory.Exists(Path.Combine(Path.GetDirectoryName(path), "eVExtensions")))
				pathsToCheck.Add(Path.Combine(Path.GetDirectoryName(path), "eVExtensions"));

			// Create an aggregate catalog that combines multiple catalogs.
			var catalog = new AggregateCatalog();
			// Root folders already handled are recorded here as lower-cased full paths separated
			// by ';'. This keeps a folder that is listed twice, in any letter case, from being
			// catalogued twice.
			string addedRoots = "";
			foreach (string pathToCheck in pathsToCheck) {
				DirectoryInfo di = new DirectoryInfo(pathToCheck);
				if (addedRoots.Contains(di.FullName.ToLower()))
				    continue;
				addedRoots += di.FullName.ToLower() + ";";
				// A missing root is logged and skipped, so one bad entry does not stop
				// composition.
				if (!di.Exists)
				{
					Globals.Logg.Error("Error accessing path to the MEF extensions" + pathToCheck);
				}
				else
				{
					// Only the immediate subfolders of each root become catalogs. A
					// DirectoryCatalog does not search below its own folder, so assemblies placed
					// directly in a root, or two levels down, are not loaded.
					foreach (var subDir in di.GetDirectories())
					{
						catalog.Catalogs.Add(new DirectoryCatalog(Path.Combine(di.FullName, subDir.Name)));
					}
				}
			}

			// Create the CompositionContainer with the parts in the catalog
			try {
				// A composition failure is logged and then rethrown, so Initialize fails as well.
				CC = new CompositionContainer(catalog);
				//Fill the imports of this object
				CC.ComposeParts(this);
			} catch (Exception e) {
				Globals.Logg.Exc(e);
				throw e;
			}
		}

		/// <summary>
		/// Kept as an alias; it does the same as SetupWorkflowProfile.
		/// </summary>
		public void SetupValidationProfile(string profile, string culture) {
			SetupWorkflowProfile(profile, culture);
		}

		/// <summary>
		/// The culture is switched before the profile is loaded. A relative profile name is looked
		/// up under the Profiles folder of the config path: "a.xml" becomes
		/// "&lt;ConfigPath&gt;\Profiles\a.xml".
		/// </summary>
		public void SetupWorkflowProfile(string profile, string culture) {
			Globals.I18N.ChangeResourceCulture(culture);
			if(!Path.IsPathRooted(profile))
				profile = Path.Combine(Path.Combine(Globals.Config.ConfigPath, "Profiles"), profile);
			ProfileData = new ProfileData(profile, this);
			ProfileDataExport = ProfileData; //notifies MEF to set the compose parts
			// Reassigning the exports hands the current license, profile and runtime objects to
			// extensions that import them.
			LicenseDataExport = LicenseData;
			WorkflowRuntimeDataExport = RuntimeData;
			RuntimeData.Set<string>("r_culture", culture);
		}

		/// <summary>
		/// Forgets which extensions were initialized and clears all runtime variables except the
		/// culture.
		/// </summary>
		public void Reset() {
			ResetExtensions();
			ResetRuntimeVariables();
		}

		/// <summary>
		/// This helper and the three after it log a failed load or save and never rethrow, so a
		/// missing or unwritable snapshot does not stop the caller.
		/// </summary>
		public void RestoreRuntimeVariables(string file) {
			try {
				RuntimeData.RestoreVariables(file);
			} catch (Exception e) {
				Globals.Logg.Error("Could not restore runtime variables from " + file);
				Globals.Logg.Exc(e);
			}
		}

		public void RestoreProfileVariables(string file) {
			try {
				ProfileData.RestoreVariables(file);
			} catch (Exception e) {
				Globals.Logg.Error("Could not restore profile variables from " + file);
				Globals.Logg.Exc(e);
			}
		}

		public void PersistProfileVariables(string file) {
			try {
				ProfileData.SaveVariables(file);
			} catch (Exception e) {
				Globals.Logg.Error("Could not persist profile variables to " + file);
				Globals.Logg.Exc(e);
			}
		}

		public void PersistRuntimeVariables(string file) {
			try {
				RuntimeData.SaveVariables(file);
			} catch (Exception e) {
				Globals.Logg.Error("Could not persist runtime variables to " + file);
				Globals.Logg.Exc(e);
			}
		}

		public void ResetExtensions() {
			InitializedExtensions.Clear();
		}

		public void ResetRuntimeVariables() {
			// Only r_culture survives the clear. If it was never set, "en" is written back.
			string culture = RuntimeData.Get<string>("r_culture", "en");
			RuntimeData.Settings.Clear();
			RuntimeData.Set<string>("r_culture", culture);
		}

		/// <summary>
		/// Requires SetupWorkflowProfile to have run first, because ProfileData is read here. It
		/// clears any earlier suspension, checks the license, and for profiles whose Format is not
		/// "None" rejects a failed report-folder check or an application path that is neither an
		/// existing folder nor an existing file.
		/// </summary>
		public void SetupApplication(string applicationPath, string sequence, string reportPath, string reportFormat) {
			ProfileData.IsSuspended = false;
			if (LicenseData == null)
			{
				throw new Exception(Globals.I18N.L10N("i18n_license_not_loaded"));
			}

			if (!ProfileData.Format.Equals("None")) {
				if (!Globals.Misc.IsReportFolderCollision((Path.Combine(applicationPath, sequence)), reportPath))
				{
					throw new Exception(Globals.I18N.L10N("i18n_report_folder_conflict"));
				}

				if (string.IsNullOrEmpty(applicationPath) || (!Directory.Exists(applicationPath) && !File.Exists(applicationPath))) {
					throw new Exception(Globals.I18N.L10N("i18n_invalid_application_path"));
				}
			}

			//reinit runtime vars?
			string repFrom = ProfileData.Get<string>("p_profile_restore_report_from", "");
			if (!string.IsNullOrEmpty(repFrom)) {
				RuntimeData.RestoreVariables(Path.Combine(repFrom, "RuntimeVariables.xml"));
				ProfileData.RestoreVariables(Path.Combine(repFrom, "ProfileVariables.xml"));
			}

			// Apply configuration
			if (Globals.Config.ConfigPath.EndsWith("\\")) { 
				RuntimeData.Set("r_config_path_backslash", Globals.Config.ConfigPath);
				RuntimeData.Set("r_config_path", Globals.Config.ConfigPath.Substring(0, Globals.Config.ConfigPath.Length - 1));
			}
			else { 
				RuntimeData.Set("r_config_path", Globals.Config.ConfigPath);
				RuntimeData.Set("r_config_path_backslash", Globals.Config.ConfigPath + "\\");
			}
			RuntimeData.Set("r_systemversion", Globals.Config.SystemVersion);

			//offline validation
			if (Globals.Config.GetAppSetting<bool>("offline_validation", false) && 
				string.IsNullOrEmpty(RuntimeData.Get<string>("r_offline_validation","")))
				RuntimeData.Set("r_offline_validation", "true");

			//set eCTD tracking mode to folder for backwards compatibility
			if (string.IsNullOrEmpty(RuntimeData.Get<string>("p_ectd_tracking_mode", ""))) {
				// Stored in the runtime store even though the key has a p_ prefix. It is only
				// filled when empty, from the app setting of the same name, which defaults to
				// "folder".
				RuntimeData.Set("p_ectd_tracking_mode", Globals.Config.GetAppSetting("p_ectd_tracking_mode", "folder"));
			}

			
			// There are three cases. A "File" profile with an existing file that has an extension
			// uses that file's folder. Other non-"None" formats treat applicationPath as a folder
			// that contains sequence subfolders. A "None" profile gets blank paths.
			string parentApplicationPath = "";
			if (Path.HasExtension(applicationPath) && File.Exists(applicationPath) && ProfileData.Format.Equals("File")) {
				RuntimeData.Set("r_app_single_file", applicationPath);
				// Example for "D:\Apps\0001\index.xml": r_app_path becomes "d:\apps\0001"
				// (lower-cased), r_app_path_original "D:\Apps\0001", and r_sequence_path
				// "D:\Apps\0001" with its original case. r_sequence_path_backslash becomes
				// "d:\apps\0001\", and r_app_name and r_app_folder both become "index.xml".
				RuntimeData.Set("r_app_path_backslash", (Path.GetDirectoryName(applicationPath).EndsWith("\\")) ? Path.GetDirectoryName(applicationPath) : Path.GetDirectoryName(applicationPath) + "\\");
				RuntimeData.Set("r_app_path", (Path.GetDirectoryName(applicationPath).EndsWith("\\")) ? Path.GetDirectoryName(applicationPath).ToLower().Substring(0, Path.GetDirectoryName(applicationPath).Length - 1) : Path.GetDirectoryName(applicationPath).ToLower());
				RuntimeData.Set("r_app_path_original", (Path.GetDirectoryName(applicationPath).EndsWith("\\")) ? Path.GetDirectoryName(applicationPath).Substring(0, Path.GetDirectoryName(applicationPath).Length - 1) : Path.GetDirectoryName(applicationPath));
				RuntimeData.Set("r_sequence_path", new FileInfo(applicationPath).Directory.FullName);
				RuntimeData.Set("r_sequence_path_backslash", new FileInfo(applicationPath).Directory.FullName.ToLower() + "\\");
				RuntimeData.Set("r_sequence_path_original", new FileInfo(applicationPath).Directory.FullName);
				RuntimeData.Set("r_app_name", new FileInfo(applicationPath).Name);
				RuntimeData.Set("r_app_folder", new FileInfo(applicationPath).Name);

				// The folder does not end in a backslash, so the parent of the file path itself is
				// taken. For "D:\Apps\0001\index.xml" this gives "d:\apps\0001". An error leaves
				// the parent empty.
				try {
					parentApplicationPath = Directory.GetParent((new FileInfo(applicationPath).Directory.FullName.ToLower().EndsWith("\\")) ?
					                                            applicationPath.ToLower().Substring(0, applicationPath.Length - 1) : applicationPath).FullName.ToLower();
				} catch { }
				RuntimeData.Set("r_app_path_parent", parentApplicationPath);
			}
			else if (!ProfileData.Format.Equals("None")) {
				// Example with applicationPath "D:\Apps\App1" and sequence "0002": r_app_path is
				// "d:\apps\app1", r_sequence_path is "d:\apps\app1\0002", r_sequence_path_original
				// is "D:\Apps\App1\0002", r_app_name is "App1" and r_app_folder is "app1\".
				RuntimeData.Set("r_app_path_backslash", (applicationPath.EndsWith("\\")) ? applicationPath.ToLower() : applicationPath.ToLower() + "\\");
				RuntimeData.Set("r_app_path", (applicationPath.EndsWith("\\")) ? applicationPath.ToLower().Substring(0, applicationPath.Length - 1) : applicationPath.ToLower());
				RuntimeData.Set("r_app_path_original", (applicationPath.EndsWith("\\")) ? applicationPath.Substring(0, applicationPath.Length - 1) : applicationPath);
				RuntimeData.Set("r_sequence_path", Path.Combine(applicationPath, sequence).ToLower());
				RuntimeData.Set("r_sequence_path_backslash", Path.Combine(applicationPath, sequence).ToLower() + "\\");
				RuntimeData.Set("r_sequence_path_original", Path.Combine(applicationPath, sequence));
				RuntimeData.Set("r_app_name", new DirectoryInfo(applicationPath).Name);
				RuntimeData.Set("r_app_folder", new DirectoryInfo(applicationPath).Name.ToLower() + "\\");
				parentApplicationPath = "";
				// A drive root such as "D:\" has no parent, so r_app_path_parent stays empty.
				// Otherwise, for "D:\Apps\App1" it becomes "d:\apps".
				if (!Directory.GetDirectoryRoot(applicationPath).Equals(applicationPath)) {
					try {
						parentApplicationPath = Directory.GetParent(applicationPath.ToLower().EndsWith("\\") ? applicationPath.ToLower().Substring(0, applicationPath.Length - 1) : applicationPath).FullName.ToLower();
					} catch { }
				}
				RuntimeData.Set("r_app_path_parent", parentApplicationPath);
			}
			else {
				// r_app_folder is a new GUID followed by a backslash on every call, so each "None"
				// run gets its own folder name. r_app_name falls back to the same GUID when no
				// application path is given.
				string runnerGuid = Guid.NewGuid().ToString();
				RuntimeData.Set("r_app_path_backslash", "");
				RuntimeData.Set("r_app_path", "");
				RuntimeData.Set("r_sequence_path", "");
				RuntimeData.Set("r_app_path_original", "");
				RuntimeData.Set("r_sequence_path_backslash", "");
				RuntimeData.Set("r_sequence_path_original", "");
				RuntimeData.Set("r_app_name", string.IsNullOrEmpty(applicationPath) ? runnerGuid : applicationPath);
				RuntimeData.Set("r_app_folder", runnerGuid + "\\");
				RuntimeData.Set("r_app_path_parent", "");
				parentApplicationPath = "";
			}
			// Stored in all three cases. IdentifyBackbones below also depends on r_sequence_path,
			// so it must run after the cases above.
			RuntimeData.Set("r_app_sequence", sequence);

			// Handle Parallel threading according its license
			if (!LicenseData.IsActivated || !Misc.BoolFromString(LicenseData.GetLicenseValue("lickey_feature_parallel_execution"))) {
				// Set to no threading when not being licensed.
				RuntimeData.Set<int>("r_max_threads", 0);
			}
			else {
				// -1 means "not set". A thread count that was already stored, for example by a
				// restore, is kept. Only an unset value receives the optimal count, and the
				// unlicensed case above always forces 0.
				if (RuntimeData.Get<int>("r_max_threads", -1) == -1) {
					RuntimeData.Set<int>("r_max_threads", Misc.GetOptimalNumberOfThreads());
				}
			}

			if (-1 == RuntimeData.Get<int>("r_int_max_cached_pdf", -1)) {
				RuntimeData.Set<int>("r_int_max_cached_pdf", 1);
			}

			// Defaults to "0000" when the value is empty. The same default is written if reading
			// the value throws.
			try {
				if (RuntimeData.Get<string>("r_app_sequence_initial", "").Equals("")) RuntimeData.Set("r_app_sequence_initial", "0000");
			} catch { RuntimeData.Set("r_app_sequence_initial", "0000"); }
			IdentifyBackbones(sequence);

			// A trailing backslash is removed except after a drive letter. "C:\Reports\" becomes
			// "c:\reports", while "C:\" stays "c:\". r_report_path_org gets the same value and is
			// used later to restore r_report_path when switching to a triggered profile.
			RuntimeData.Set("r_report_path", (reportPath.EndsWith("\\") && !reportPath.EndsWith(":\\")) ? reportPath.Substring(0, reportPath.Length - 1).ToLower() : reportPath.ToLower());
			RuntimeData.Set("r_report_path_backslash", (reportPath.EndsWith("\\") ) ? reportPath.ToLower() : reportPath.ToLower() + "\\");
			RuntimeData.Set("r_report_path_org", (reportPath.EndsWith("\\") && !reportPath.EndsWith(":\\")) ? reportPath.Substring(0, reportPath.Length - 1).ToLower() : reportPath.ToLower());
			
			RuntimeData.Set("r_report_format", reportFormat);

			// Throws when no reporting extension supports reportFormat, leaving the variables
			// above already set.
			InitializeReport(reportFormat);

			//workaround for "none" profiles
			if (ProfileData.Format.Equals("None") && Globals.Config.GetAppSetting<bool>("repeat_restore_after_init", true))
			{
				repFrom = ProfileData.Get<string>("p_profile_restore_report_from", "");
				if (!string.IsNullOrEmpty(repFrom)) {
					RuntimeData.RestoreVariables(Path.Combine(repFrom, "RuntimeVariables.xml"));
					ProfileData.RestoreVariables(Path.Combine(repFrom, "ProfileVariables.xml"));
					Globals.Logg.Info("Second Restore of variables from " + repFrom);
				}
			}
		}

		/// <summary>
		/// Finds the application's backbones: for the current sequence and every earlier numbered
		/// one, the index files of each backbone definition (IndexFiles, with {{r_sequence_path}}
		/// standing for that sequence's folder) that exist and match the definition's IdentXPath.
		/// Sets r_backbones_found (Sequence empty for the current one), r_backbones_found_current_sequence
		/// ("key,key") and r_backbones_found_previous_sequences ("0000#key,...").
		/// </summary>
		private void IdentifyBackbones(string sequence) {
			// Nothing is identified without an existing sequence folder or without backbone
			// definitions, and the three result variables are then left unchanged.
			string seqPath = RuntimeData.Get<string>("r_sequence_path", "");
			if (string.IsNullOrEmpty(seqPath) || !Directory.Exists(seqPath) || ProfileData.BackboneDefinitions == null)
				return;
			// Earlier sequences are the sibling folders with numeric names that sort before
			// sequence, ordered by character. That matches numeric order only when the names have
			// equal width. Folders 0000, 0001 and 0003 with sequence "0002" give 0000, 0001, 0002.
			// An empty sequence checks only the current folder.
			var sequences = sequence.Length == 0 ? new List<string>() : new DirectoryInfo(seqPath).Parent.GetDirectories().Select(d => d.Name)
				.Where(n => n.IsNumeric() && string.CompareOrdinal(n, sequence) < 0).OrderBy(n => n).ToList();
			sequences.Add(sequence);
			var found = new List<IdentifiedBackbone>();
			var current = new List<string>();
			var previous = new List<string>();
			foreach (string seq in sequences) {
				foreach (BackboneDefinition definition in ProfileData.BackboneDefinitions.Values) {
					if (string.IsNullOrEmpty(definition.IndexFiles))
						continue;
					// The sequence path is rebuilt for each seq by replacing the last
					// sequence.Length characters. "d:\apps\app1\0002" with sequence "0002" and seq
					// "0000" becomes "d:\apps\app1\0000". Other variables are resolved afterwards.
					string files = ProfileData.ResolveVariables(definition.IndexFiles.Replace("{{r_sequence_path}}", seqPath.Substring(0, seqPath.Length - sequence.Length) + seq));
					// A '*' in the file name stands for every matching file in that folder and below it
					// (e.g. the study tagging files stf-*.xml of a sequence).
					int cut = files.LastIndexOfAny(new[] { '\\', '/' });
					// Without '*' the single path is tried as it is. With a wildcard, a missing
					// folder yields no candidates. Any '/' in the results is turned into the
					// separator found at cut, and the list is sorted so the order is stable.
					string[] matches = !files.Contains("*") ? new[] { files } : !Directory.Exists(files.Substring(0, cut)) ? new string[0] :
						Directory.GetFiles(files.Substring(0, cut), files.Substring(cut + 1), SearchOption.AllDirectories).Select(f => f.Replace('/', files[cut])).OrderBy(f => f).ToArray();
					foreach (string file in matches) {
						if (!File.Exists(file))
							continue;
						// Namespaces declared in the file come first, then the definition's own
						// prefixes. A file that cannot be loaded or queried is logged and skipped,
						// so one broken index file does not stop the scan.
						try {
							XmlDocument doc = XmlHelper.LoadXmlFile(file);
							XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
							XmlHelper.SetNamespaces(nsmgr, doc);
							foreach (var ns in definition.NameSpaces)
								nsmgr.AddNamespace(ns.Key, ns.Value);
							if (!string.IsNullOrEmpty(definition.IdentXPath) && doc.SelectSingleNode(definition.IdentXPath, nsmgr) == null)
								continue;
						} catch (Exception e) {
							Globals.Logg.Error("Cannot identify backbone " + file + ": " + e.Message);
							continue;
						}
						// Results follow the order of the sequences, then the definitions, then
						// the file names. A definition that matches several files of one sequence
						// adds its id once per file.
						found.Add(new IdentifiedBackbone { Id = definition.Id, FileName = file, Sequence = seq == sequence ? "" : seq });
						if (seq == sequence) current.Add(definition.Id); else previous.Add(seq + "#" + definition.Id);
					}
				}
			}
			// Example: definition A found in 0000 and in the current sequence gives
			// r_backbones_found_current_sequence "A" and r_backbones_found_previous_sequences
			// "0000#A".
			RuntimeData.Set("r_backbones_found", found);
			RuntimeData.Set("r_backbones_found_current_sequence", string.Join(",", current));
			RuntimeData.Set("r_backbones_found_previous_sequences", string.Join(",", previous));
		}

		/// <summary>
		/// Runs the whole workflow. A suspended run returns without saving the profile copy or the
		/// report.
		/// </summary>
		public void RunProfile() {
			if (LicenseData == null) {
				throw new Exception(Globals.I18N.L10N("i18n_license_not_loaded"));
			}
			RunValidation(false);
			if (ProfileData.IsSuspended) return;
			try {
				// Writes a copy of the profile into the report's files folder. A failure is only
				// logged for profiles that are not encrypted and never stops the report from being
				// saved.
				ProfileData.SaveProfile(Path.Combine(RuntimeData.Reporting.GetReportPath(), "files\\profile.xml"), true, true, false);
			} catch (Exception e) {
				if (!ProfileData.IsEncrypted) {
					Globals.Logg.Error("Error saving profile as files\\profile.xml");
					Globals.Logg.Exc(e);
				}
			}
			RuntimeData.Reporting.Save();
		}

		/// <summary>
		/// Runs one item, or resumes the whole workflow from that item. In both cases
		/// r_enforce_altroot is forced false when no alternative root paths exist, and variables
		/// inside the paths are resolved first.
		/// </summary>
		public void RunSubset(bool runSelectedOnly, string guid, Dictionary<string, ActionParam> modParams = null, string implInternalId = null) {
			if (LicenseData == null) throw new Exception(Globals.I18N.L10N("i18n_license_not_loaded"));

			if (string.IsNullOrEmpty(RuntimeData.Get("r_alternative_root_paths", ""))) RuntimeData.Set<bool>("r_enforce_altroot", false);
			if (!string.IsNullOrEmpty(RuntimeData.Get("r_alternative_root_paths", ""))) {
				string tmp = RuntimeData.Get("r_alternative_root_paths", "");
				RuntimeData.Set("r_alternative_root_paths", ProfileData.ResolveVariables(tmp,false) );
			}

			if (runSelectedOnly) {
				WorkflowItem wfi = ProfileData.GetItem(guid);
				// Modified parameters are only passed to items that are a loop context. Otherwise
				// the item runs with its own parameters.
				if (!wfi.IsLoopContext) modParams = null;
				if (wfi is WorkflowActivity) {
					//on load reset, not process old variables
					((WorkflowActivity)wfi).SetDebugImplementation("", false);
					if (!string.IsNullOrEmpty(implInternalId)) ((WorkflowActivity)wfi).SetDebugImplementation(implInternalId, true);

					// An activity that references RESUME runs without its parent composite item.
					// Any other activity runs with its parent.
					if (((WorkflowActivity)wfi).References.Contains("RESUME")) {
						((WorkflowActivity)wfi).Run(modParams, null);
					}
					else {
						((WorkflowActivity)wfi).Run(modParams, wfi.Parent as WorkflowCompositeItem);
					}
				}
				if (wfi is WorkflowGroup) ((WorkflowGroup)wfi).Run(modParams);
				if (wfi is WorkflowLoop) ((WorkflowLoop)wfi).Run(modParams);
			}
			else {
				//on load reset, not process old variables
				WorkflowItem wfi = ProfileData.GetItem(guid);
				if (wfi is WorkflowActivity) {
					((WorkflowActivity)wfi).SetDebugImplementation("", false);
					if (!string.IsNullOrEmpty(implInternalId)) ((WorkflowActivity)wfi).SetDebugImplementation(implInternalId, false);
				}
				//set resume anchor and run profile
				if (ProfileData.Settings.ContainsKey("p_profile_resume_at")) {
					// The resume anchor is set to the item's GUID, and then the full workflow
					// runs. RunWorkflow moves or removes the anchor as groups complete.
					ProfileData.Settings["p_profile_resume_at"].Value = guid;
				}
				else {
					ProfileData.Settings.Add("p_profile_resume_at", new ProfileSetting(LicenseLevel.Basic, guid));
				}
				RunValidation(false);
			}
		}

		/// <summary>
		/// Asks the container directly for reporting exports and picks the first one whose Format
		/// list contains reportFormat (case-sensitive). That extension is initialized with null and
		/// becomes the reporting object even if its Initialize throws. WorkflowRuntimeDataExport
		/// must already be set by SetupWorkflowProfile.
		/// </summary>
		public void InitializeReport(string reportFormat) {
			bool found = false;
			foreach (var re in this.CC.GetExports<IReportingExtension, IReportingExtensionMetadata>()) {
				for (int i = 0; i < re.Metadata.Format.Length; i++) {
					if (re.Metadata.Format[i].Equals(reportFormat)) {
						try {
							re.Value.Initialize(null);
						} catch (Exception e) {
							Globals.Logg.Error("Error initializing report");
							Globals.Logg.Exc(e);
						}
						WorkflowRuntimeDataExport.Reporting = re.Value;
						found = true;
					}
				}
				if (found) break;
			}
			//the reporting format is invalid
			if (!found)
				throw new Exception(Globals.I18N.L10N("i18n_invalid_report_format") + reportFormat);
		}

		public ActivityResults RunSingleRule(IWorkflowActivity rule, bool isTest) {
			return RunSingleActivity(rule, isTest);
		}

		/// <summary>
		/// Runs one activity in isolation with the "SingleRule" reporting format, which replaces
		/// the current reporting object. It returns the results recorded under the rule's GUID. Any
		/// failure is logged with the rule's name and GUID when those can be read, and null is
		/// returned, so callers must check for null.
		/// </summary>
		public ActivityResults RunSingleActivity(IWorkflowActivity rule, bool isTest) {
			if (LicenseData == null) {
				throw new Exception(Globals.I18N.L10N("i18n_license_not_loaded"));
			}

			try
			{
				InitializeReport("SingleRule"); //Init the single rule reporting file
				WorkflowActivity activity = new WorkflowActivity(rule); //Initialize the activity object
				activity.IsTest = isTest; //Set if the rule should be a test or not
				activity.ProfileData = ProfileData; //Set the profile data object
				activity.RuntimeData = RuntimeData; //Set the runtime data object
				activity.Run(null, null); //Run the workflow activity		
				return WorkflowRuntimeDataExport.Reporting.GetActivityResults(((IWorkflowItem)rule).GUID); //Return the activity result
			} catch (Exception e) {
				string ruleDesc = "";
				try {
					ruleDesc = ((IWorkflowItem)rule).Name + " (" + ((IWorkflowItem)rule).GUID + ")";
				} catch { }
				Globals.Logg.Error("Error executing single rule " + ruleDesc);
				Globals.Logg.Exc(e);
				return null;
			}
		}

		public void RunValidation(bool isTest) {   // for backwards compatibility
			RunWorkflow(isTest);
		}

		/// <summary>
		/// Entry point for the whole profile. Offline validation is copied into a static XmlHelper
		/// flag, so it affects all XML loading in the process, and the progress counters are reset
		/// before any group runs.
		/// </summary>
		public void RunWorkflow(bool isTest) {
			if (LicenseData == null) {
				throw new Exception(Globals.I18N.L10N("i18n_license_not_loaded"));
			}
			XmlHelper.UseOfflineValidation = RuntimeData.Get<bool>("r_offline_validation", false);
			ProfileData.Set("p_progress_anchor_count", ProfileData.GetProgressAnchorCount());
			ProfileData.Set("p_progress_anchors_completed", 0);

			if (string.IsNullOrEmpty(RuntimeData.Get("r_alternative_root_paths", ""))) RuntimeData.Set<bool>("r_enforce_altroot", false);

			//dump all runtime variables at debug level
			string appPathVar = "";
			try {
				appPathVar = RuntimeData.Get<string>("r_app_path");
			}catch { }
			string appSeqVar = "";
			try {
				appSeqVar = RuntimeData.Get<string>("r_app_sequence");
			} catch { }
			Globals.Logg.Info("Start execution (EngineContainer) "+ appPathVar + "/" + appSeqVar);
			// Each variable is logged with its value cut to 400 characters and line breaks
			// removed. Keys that start with '[' are skipped.
			foreach (KeyValuePair<string, object> kv in RuntimeData.Settings) {
				string actionValueOutput = "";
				if (kv.Value != null) {
					actionValueOutput = kv.Value.ToString().Substring(0, Math.Min(400, kv.Value.ToString().Length));
					actionValueOutput = actionValueOutput.Replace(Environment.NewLine, "").Trim();
				}
				if (!kv.Key.StartsWith("[")) { //don't output traced action params
					try {
						Globals.Logg.Info("[R] " + kv.Key + ": " + actionValueOutput);
					}
					catch { }
				}
			}
			foreach (KeyValuePair<string, ProfileSetting> kv in ProfileData.Settings) {
				string actionValueOutput = "";
				if (kv.Value.Value != null) {
					actionValueOutput = kv.Value.Value.ToString().Substring(0, Math.Min(400, kv.Value.Value.ToString().Length));
					actionValueOutput = actionValueOutput.Replace(Environment.NewLine, "").Trim();
				}
				if (!kv.Key.StartsWith("[")) { //don't output traced action params
					try {
						Globals.Logg.Info("[P] " + kv.Key + ": " + actionValueOutput);
					}
					catch { }
				}
			}
			ProfileData.Set("p_progress_anchors_completed", 0);
			//if resume, reset result vars
			if (!string.IsNullOrEmpty(ProfileData.Get("p_profile_resume_at", ""))) {
				RuntimeData.Reporting.RestoreReport(ProfileData.Get("p_profile_restore_report_from", ""));
				RuntimeData.Reporting.AddContext("__I18N_RPT_NOTE", "");

			}
			// Trigger profiles never use baseline optimization. Otherwise these three flags are
			// forced on before InitializeBaselineOptimization, which may switch the feature off
			// again.
			if (RuntimeData.Get<bool>("r_baseline_optimization_enabled", false) && !ProfileData.Get("p_profile_is_trigger", false)) {
				RuntimeData.Set<bool>("r_keep_raw_xml_reports", true);
				RuntimeData.Set<bool>("r_create_datetime_folder", true);
				RuntimeData.Set<bool>("r_baseline_optimization_do_not_write_cache", false);
				InitializeBaselineOptimization();
			}
			if (!string.IsNullOrEmpty(RuntimeData.Get("r_alternative_root_paths", ""))) {
				string tmp = RuntimeData.Get("r_alternative_root_paths", "");
				RuntimeData.Set("r_alternative_root_paths", ProfileData.ResolveVariables(tmp,false));
			}

			// Once a completed exit-point group is passed, every later root group is only marked
			// as skipped. A suspension stops the loop at once.
			bool skipCall = false;
			foreach (WorkflowGroup loopGroup in ProfileData.GetRootGroups()) {
				if (!skipCall)
					RunValidation(loopGroup, isTest);
				else
					loopGroup.Skipped = true;
				if (ProfileData.IsSuspended) {
					break;
				}
				// Start additions for eValidator 5.0 resume feature
				if (loopGroup.IsExitPoint && loopGroup.IsCompleted) skipCall = true;
				// Unless the anchor is "[End Workflow]", it advances to the group's NextItem. This
				// happens when the group completed, or when it is disabled and has a previous
				// item, and only if NextItem is a root group.
				if (!ProfileData.Get<string>("p_profile_resume_at","").Equals("[End Workflow]")) { 
					if (ItemExists(loopGroup.NextItem) && loopGroup.IsCompleted) ProfileData.Set("p_profile_resume_at", loopGroup.NextItem);
					if (ItemExists(loopGroup.NextItem) && !loopGroup.IsEnabled && !string.IsNullOrEmpty(loopGroup.PreviousItem)) ProfileData.Set("p_profile_resume_at", loopGroup.NextItem);
				}
				// End additions for eValidator 5.0 resume feature
			}

			// A failed cache write is logged and does not stop the workflow.
			try {
				WriteOptimizationCache();
			} catch (Exception e) {
				Globals.Logg.Error("Error writing optmimization cache");
				Globals.Logg.Exc(e);
			}

			// A suspended run stops here and keeps its resume anchor and snapshot files, so it can
			// be continued later.
			if (ProfileData.IsSuspended) return;

			//clean up possible snapshots if necessary
			if (ProfileData.Settings.ContainsKey("p_profile_resume_at")) {
				// An empty anchor means the run finished. Its snapshot files are deleted unless
				// the profile asks to keep them. Otherwise the anchor becomes "(NOTHING LEFT)" and
				// fresh snapshots are written to the report folder. The anchor key is removed in
				// both cases.
				if (
					string.IsNullOrEmpty((string)ProfileData.Settings["p_profile_resume_at"].Value) && 
					!ProfileData.Get<bool>("p_keep_snapshot_files_after_completion", false) 
					) {
					try {
						File.Delete(Path.Combine(RuntimeData.Reporting.GetReportPath(), "RuntimeVariables.xml"));
					} catch { }
					try {
						File.Delete(Path.Combine(RuntimeData.Reporting.GetReportPath(), "ProfileVariables.xml"));
					} catch { }
					RuntimeData.Set<string>("p_profile_restore_report_from", "");
				}
				else {
					ProfileData.Settings["p_profile_resume_at"].Value = "(NOTHING LEFT)"; 
					RuntimeData.Set<bool>("r_is_configured_resumepoint", true); 
					//Needed, Reloading Data after the execution from an extension is more complicated
					RuntimeData.Set<string>("p_profile_restore_report_from", "");
					RuntimeData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "RuntimeVariables.xml"));
					ProfileData.SaveVariables(Path.Combine(RuntimeData.Reporting.GetReportPath(), "ProfileVariables.xml"));
				}
				ProfileData.Settings.Remove("p_profile_resume_at");

			} else {
				try {
					File.Delete(Path.Combine(RuntimeData.Reporting.GetReportPath(), "RuntimeVariables.xml"));
				} catch { }
				try {
					File.Delete(Path.Combine(RuntimeData.Reporting.GetReportPath(), "ProfileVariables.xml"));
				} catch { }
				RuntimeData.Set<string>("p_profile_restore_report_from", "");
			}
			//run trigger profile if required (res chain not supported currently)
			string triggerProfilePath = RuntimeData.Get<string>("r_triggered_profile", "");
			string triggerProfileDesc = RuntimeData.Get<string>("r_triggered_profile_desc", "");
			if (string.IsNullOrEmpty(triggerProfilePath))
				triggerProfilePath = RuntimeData.Get<string>("r_triggered_profile_fallback", ""); //try fallback for engine variable modifiers
			

			if (!string.IsNullOrEmpty(triggerProfilePath) && !RuntimeData.Get<bool>("r_triggered_profile_wait_before_switch", false))
			{
				Globals.Logg.Info("Triggered: " + triggerProfileDesc + " / " + triggerProfilePath);
				try {
					RuntimeData.ProgressMain.Invoke("Triggered", 0, triggerProfilePath, triggerProfileDesc);
				} catch { }
				//cleanup datetime folder of main profile if it does not contain any reports if necessary
				if ((Directory.GetFiles(RuntimeData.Reporting.GetReportPath(),"*.*",SearchOption.AllDirectories).Length == 0 ||
					!RuntimeData.Get("r_bool_keep_trigger_reports", false)) && 
					RuntimeData.Get<bool>("r_create_datetime_folder", false )
				   )
				   {
					try {
						Directory.Delete(RuntimeData.Reporting.GetReportPath(), true);
					}
					catch { }
				}
				// The switch repeats the setup on the same container. It recomposes, resets the
				// extensions, carries over report settings that differ from their defaults, loads
				// the new profile in the default culture, and restores the original report path.
				// SetupApplication is not called again, so the application variables remain.
				Compose();
				ResetExtensions();
				var profileVariablesToRetain = new Dictionary<string, object>();
				SaveProfileVariablesFromTriggeringProfile(profileVariablesToRetain);
				SetupValidationProfile(triggerProfilePath, Globals.I18N.DefaultCulture);
				RuntimeData.Set("r_report_path", RuntimeData.Get<string>("r_report_path_org", "")); 
				RuntimeData.Set("r_app_format", ProfileData.Format);
				RestoreProfileVariablesForTriggeredProfile(profileVariablesToRetain);
				
				// Alternative root paths are cleared unless distributed sequences are licensed.
				if (!Misc.BoolFromString(LicenseData.GetLicenseValue("lickey_feature_distributed_sequences"))) RuntimeData.Set("r_alternative_root_paths","");
				InitializeReport(RuntimeData.Get<string>("r_report_format"));
				// Both trigger keys are cleared before the nested run, so that run does not switch
				// to the same profile again.
				RuntimeData.Set("r_triggered_profile", "");
				RuntimeData.Set("r_triggered_profile_fallback", "");
				RunValidation(isTest);
			}
		}

		/// <summary>
		/// Either the baseline optimization license or the web panel license enables the feature.
		/// FindBaselineCacheFile runs outside the try block, so its exceptions reach RunWorkflow. A
		/// cache that is found is used only when the profile is not encrypted.
		/// </summary>
		public void InitializeBaselineOptimization() {
			Globals.Logg.Info("Initializing Baseline Optimization ...");
			if (
				!Misc.BoolFromString(LicenseData.GetLicenseValue("lickey_feature_baseline_optimization")) &&
			    !Misc.BoolFromString(LicenseData.GetLicenseValue("lickey_feature_webpanel"))
			   ) {
				Globals.Logg.Error("Baseline Optimization is not licensed!");
				RuntimeData.Set<bool>("r_baseline_optimization_enabled", false);
				return;
			}
			string cacheFileToUse = FindBaselineCacheFile();
			try {
				if (!string.IsNullOrEmpty(cacheFileToUse) && !ProfileData.IsEncrypted) {
					RuntimeData.Set("r_baseline_optimization_previous_cache_path", Path.GetDirectoryName(cacheFileToUse)); 
					//make sure the profiles are not drastically changed. Current restriction is to check name and version only.
					string currentProfilePath = Path.Combine(RuntimeData.Reporting.GetReportPath(), "files\\profileDejaVu.xml");
					string previousProfilePath = Path.Combine(Path.GetDirectoryName(cacheFileToUse), "profile.xml");
					ProfileData.SaveProfile(currentProfilePath, true, true, false);
					XmlDocument profileCurrent = new XmlDocument();
					profileCurrent.Load(currentProfilePath);
					string tokenCurr = profileCurrent.SelectSingleNode("profile/@name").Value;
					tokenCurr += profileCurrent.SelectSingleNode("profile/@version").Value;
					profileCurrent.Load(previousProfilePath);
					string tokenPrev = profileCurrent.SelectSingleNode("profile/@name").Value;
					tokenPrev += profileCurrent.SelectSingleNode("profile/@version").Value;
					if (!tokenCurr.Equals(tokenPrev)) {
						RuntimeData.Set<bool>("r_baseline_optimization_enabled", false);
						Globals.Logg.Error("Baseline optimization has been disabled because the current profile differs from the baseline profile!");
						return;
					}
					//also validation xml cache must exist else disable optimization (like if the baseline validation was stopped by user)
					if (!File.Exists(Path.Combine(Directory.GetParent(Path.GetDirectoryName(cacheFileToUse)).FullName,RuntimeData.Reporting.GetMainXmlReportFileName()))) {
						RuntimeData.Set<bool>("r_baseline_optimization_enabled", false);
						Globals.Logg.Error("Baseline optimization has been disabled because the previous validation did not create any xml reports!");
						return;
					}
					Globals.Logg.Info("Baseline cache file that will be used: " + cacheFileToUse);
				}
				else {
					// No cache and an unencrypted profile leave the optimization enabled, with no
					// previous cache to use.
					if (ProfileData.IsEncrypted) {
						RuntimeData.Set<bool>("r_baseline_optimization_enabled", false);
						Globals.Logg.Error("Baseline optimization has been disabled because the profile is encrypted!");
					}
				}
			} catch (Exception e) {
				Globals.Logg.Error("Baseline optimization initialization error!");
				Globals.Logg.Exc(e);
				RuntimeData.Set<bool>("r_baseline_optimization_enabled", false);
			}
		}

		/// <summary>
		/// Searches every report below the parent of r_report_path and picks the newest
		/// optimization.cache by last write time. The "s" format sorts text in time order, so a
		/// string comparison is enough. A cache is only eligible when the XML and HTML main reports
		/// exist in the report folder above its Files folder.
		/// </summary>
		public string FindBaselineCacheFile() {
			string projectFolder = Directory.GetParent(RuntimeData.Get<string>("r_report_path")).FullName;
			string winnerDateString = DateTime.MinValue.ToString("s");
			string winnerPath = "";
			foreach(string item in Globals.IO.EnumerateFiles(projectFolder, "optimization.cache", SearchOption.AllDirectories, "")) { 
				if (item.ToLower().StartsWith(RuntimeData.Get<string>("r_report_path").ToLower())) continue; //disciplinary: do not use previous runs in same same session (may produces unexpected results)
				if (!File.Exists(Path.Combine(Directory.GetParent(Path.GetDirectoryName(item)).FullName, RuntimeData.Reporting.GetMainXmlReportFileName()))) continue;
				if (!File.Exists(Path.Combine(Directory.GetParent(Path.GetDirectoryName(item)).FullName, RuntimeData.Reporting.GetMainXmlReportFileName().Replace(".xml", ".html")))) continue;
				string dateString = new FileInfo(item).LastWriteTime.ToString("s");
				if (dateString.CompareTo(winnerDateString) > 0) {
					winnerPath = item;
					winnerDateString = dateString;
				}
			}
			if (string.IsNullOrEmpty(winnerPath)) return null;
            //check for expiry
            int ageLimit = -1;
            // A missing or unparsable limit counts as -1, meaning no age limit. With a limit of 24
            // and a newest cache written 30 hours ago, null is returned.
            if (!int.TryParse(RuntimeData.Get("r_baseline_optimization_cache_max_age_in_hours", "-1"), out ageLimit)) ageLimit = -1;
			if (ageLimit != -1 && DateTime.Now.AddHours(-ageLimit) > DateTime.Parse(winnerDateString)) return null; 
			//add previous cache file to the runtime variables
			XmlDocument cacheFile = new XmlDocument();
			cacheFile.Load(winnerPath);
			// The chosen cache is loaded and stored for the extensions to read. A load error
			// propagates to the caller.
			RuntimeData.Set<XmlDocument>("r_baseline_optimization_previous_cache", cacheFile);
			return winnerPath;
		}

		/// <summary>
		/// Writes the cache that extensions built during the run into the Files folder of this
		/// report, which is where FindBaselineCacheFile looks for it in later runs. Nothing is
		/// written when no cache document exists or when writing is switched off.
		/// </summary>
		private void WriteOptimizationCache() {
			if (RuntimeData.Get<bool>("r_baseline_optimization_do_not_write_cache", false)) return;
			XmlDocument cacheFile = RuntimeData.Get<XmlDocument>("r_baseline_optimization_cache", null);
			if (cacheFile != null) cacheFile.Save(Path.Combine(RuntimeData.Get<string>("r_report_path"), "Files\\optimization.cache"));
		}

		public void RunValidation(WorkflowItem item, bool isTest) {  // for backwards compatibility
			RunWorkflow(item, isTest);
		}

		/// <summary>
		/// Throws an Exception without a message when no license is loaded. The item is marked test
		/// or live, then run without modified parameters and without a parent. Items that are not
		/// an activity, a loop or a group are not run.
		/// </summary>
		public void RunWorkflow(WorkflowItem item, bool isTest) {
			if (LicenseData == null) {
				throw new Exception();
			}
			item.IsTest = isTest;

			if (item is WorkflowActivity) {
				((WorkflowActivity)item).Run(null, null);
			} else if (item is WorkflowLoop) {
				((WorkflowLoop)item).Run(null);
			} else if (item is WorkflowGroup) {
				((WorkflowGroup)item).Run(null);
			}
		}

		/// <summary>
		/// Reports every extension id that appears more than once across type exports and method
		/// exports. The metadata arrays are parallel by index. The first occurrence is kept and
		/// each later one is reported with both locations. No duplicates returns an empty array.
		/// Only metadata is read, so no extension is created.
		/// </summary>
		public string[] VerifyExtensions() {
			Dictionary<string, string> ids = new Dictionary<string, string>();
			List<string> errors = new List<string>();
			foreach (var we in WorkflowExtensionTypes)
			{
				for (int i=0; i < we.Metadata.Id.Length; i++) {
					if (!ids.ContainsKey(we.Metadata.Id[i]))
						ids.Add(we.Metadata.Id[i], we.Metadata.Category[i]+"/"+we.Metadata.Subject[i]+"/"+we.Metadata.Check[i]);
					else
						errors.Add(we.Metadata.Id[i] + " at " + we.Metadata.Category[i] + "/" + we.Metadata.Subject[i] + "/" + we.Metadata.Check[i] + " is already given at " + ids[we.Metadata.Id[i]]);
				}
			}
			foreach (var we in WorkflowExtensionMethods)
			{
				for (int i = 0; i < we.Metadata.Id.Length; i++)
				{
					if (!ids.ContainsKey(we.Metadata.Id[i]))
						ids.Add(we.Metadata.Id[i], we.Metadata.Category[i] + "/" + we.Metadata.Subject[i] + "/" + we.Metadata.Check[i]);
					else
						errors.Add(we.Metadata.Id[i] + " at " + we.Metadata.Category[i] + "/" + we.Metadata.Subject[i] + "/" + we.Metadata.Check[i] + " is already given at " + ids[we.Metadata.Id[i]]);
				}
			}
			return errors.ToArray();
		}

		/// <summary>
		/// Checks only the root groups, so a nested item's GUID returns false, as do a null or
		/// empty GUID.
		/// </summary>
		internal bool ItemExists(string guid)
		{
			if (string.IsNullOrEmpty(guid)) return false;
			foreach (WorkflowItem wfi in ProfileData.GetRootGroups()) {
				if (wfi.GUID.Equals(guid)) 
					return true;
			}
			return false;
		}

		/// <summary>
		/// Check the license file for registered assemblies
		/// </summary>
		public static void CheckAuthorization(string callingAssembly = null) {
			//Try to figure out the calling assembly if nothing is provided
			if (string.IsNullOrEmpty(callingAssembly)) {
				// Same entry, calling, executing fallback as in Initialize, used when no assembly
				// name is passed.
				try {
					callingAssembly = Assembly.GetEntryAssembly().FullName;
				} catch { }
				if (string.IsNullOrEmpty(callingAssembly)) {
					try {
						callingAssembly = Assembly.GetCallingAssembly().FullName;
					} catch { }
				}
				if (string.IsNullOrEmpty(callingAssembly)) {
					try {
						callingAssembly = Assembly.GetExecutingAssembly().FullName;
					} catch { }
				}
			}
			// The returned key is searched for flags: "mockup" marks the license as a mockup,
			// "no_serial" or "override" sets IgnoreSerialNo, and "skip_profile_validation" sets
			// SkipProfileValidation. These static values apply to every container.
			string key = Globals.Config.CheckLicense(callingAssembly, LicenseData.GetLicenseValue("lickey_extensions"));
			LicenseData.IsMockup = key.Contains("mockup");
			IgnoreSerialNo = key.Contains("no_serial") || key.Contains("override");
			SkipProfileValidation = key.Contains("skip_profile_validation");
		}

		/// <summary>
		/// WorkflowWorker is never assigned in this class, so the caller must have set it before
		/// calling this.
		/// </summary>
		public void AbortWorker() {
			WorkflowWorker.Abort();
		}

		/// <summary>
		/// Returns the version of the assembly this code is compiled into.
		/// </summary>
		public static string GetVersion() {
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// Requires an activated license with the editor feature and an existing target folder. It
		/// writes extensions.xml, grouping checks under category and subject elements. Each check
		/// holds a localized description, its id, license key and parameter list, and an HTML
		/// version is then made from the stylesheet in the config Styles folder.
		/// </summary>
		public void ListExtensions(string reportLocation) {
			if (!LicenseData.IsActivated || !Misc.BoolFromString(LicenseData.GetLicenseValue("lickey_feature_editor")))
				throw new Exception(Globals.I18N.L10N("i18n_professional_license_required"));
			if (!Directory.Exists(reportLocation)) throw new Exception(reportLocation + Globals.I18N.L10N("i18n_does_not_exist"));

			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("ev5_extensions"));
			doc.InsertBefore(doc.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, "yes"), doc.DocumentElement);

			foreach (var wee in WorkflowExtensionTypes) {
				for (int i = 0; i < wee.Metadata.Id.Length; i++) {
					// Category and subject elements are created once and looked up by name, so
					// checks that share a category and subject end up under the same elements.
					if (doc.SelectSingleNode(string.Format("//category[@name='{0}']", wee.Metadata.Category[i])) == null) {
						doc.DocumentElement.AppendChild(
							XmlHelper.Child(doc, "category", "", XmlHelper.Attr(doc, "name", wee.Metadata.Category[i]))
						);
					}
					var category = doc.SelectSingleNode(string.Format("//category[@name='{0}']", wee.Metadata.Category[i]));
					if (category.SelectSingleNode(string.Format("subject[@name='{0}']", wee.Metadata.Subject[i])) == null) {
						category.AppendChild(
							XmlHelper.Child(doc, "subject", "", XmlHelper.Attr(doc, "name", wee.Metadata.Subject[i]))
						);
					}
					var subject = category.SelectSingleNode(string.Format("subject[@name='{0}']", wee.Metadata.Subject[i]));
					var check = subject.AppendChild(
						XmlHelper.Child(doc, "check", "", XmlHelper.Attr(doc, "name", wee.Metadata.Check[i]))
					);
					check.AppendChild(
						XmlHelper.Child(doc, "description", Globals.I18N.L10N(string.Format("i18n_extension_{0}", wee.Metadata.Id[i])))
					);
					check.AppendChild(
						XmlHelper.Child(doc, "guid", wee.Metadata.Id[i])
					);

					check.AppendChild(
						XmlHelper.Child(doc, "lickey", wee.Metadata.LicKey[i])
					);

					var parameters = check.AppendChild(
						XmlHelper.Child(doc, "parameters", "")
					);

					// Parameters are comma-separated, and empty entries are skipped, so "a,,b"
					// gives two params. Their texts use the keys i18n_extension_<id>_param__<name>
					// and i18n_extension_<id>_param_longtext__<name>.
					foreach (var param in wee.Metadata.Parameters[i].Split(',')) {
						if (string.IsNullOrEmpty(param)) { 
							continue;
						}
						var currentParam = parameters.AppendChild(
							XmlHelper.Child(doc, "param", "", XmlHelper.Attr(doc, "name", param))
						);
						currentParam.AppendChild(XmlHelper.Child(doc, "description_short", Globals.I18N.L10N(string.Format("i18n_extension_{0}_param__{1}", wee.Metadata.Id[i], param)))
						);
						currentParam.AppendChild(XmlHelper.Child(doc, "description_long", Globals.I18N.L10N(string.Format("i18n_extension_{0}_param_longtext__{1}", wee.Metadata.Id[i], param)))
						);
					}

				}
			}

			// Method exports are added to the same tree, so their checks can share category
			// elements with the type exports.
			foreach (var wee in WorkflowExtensionMethods) {
				for (int i = 0; i < wee.Metadata.Id.Length; i++) {
					if (doc.SelectSingleNode(string.Format("//category[@name='{0}']", wee.Metadata.Category[i])) == null) {
						doc.DocumentElement.AppendChild(
							XmlHelper.Child(doc, "category", "", XmlHelper.Attr(doc, "name", wee.Metadata.Category[i]))
						);
					}
					var category = doc.SelectSingleNode(string.Format("//category[@name='{0}']", wee.Metadata.Category[i]));
					if (category.SelectSingleNode(string.Format("subject[@name='{0}']", wee.Metadata.Subject[i])) == null) {
						category.AppendChild(
							XmlHelper.Child(doc, "subject", "", XmlHelper.Attr(doc, "name", wee.Metadata.Subject[i]))
						);
					}
					var subject = category.SelectSingleNode(string.Format("subject[@name='{0}']", wee.Metadata.Subject[i]));
					var check = subject.AppendChild(
						XmlHelper.Child(doc, "check", "", XmlHelper.Attr(doc, "name", wee.Metadata.Check[i]))
					);
					check.AppendChild(
						XmlHelper.Child(doc, "description", Globals.I18N.L10N(string.Format("i18n_extension_{0}", wee.Metadata.Id[i])))
					);
					check.AppendChild(
						XmlHelper.Child(doc, "guid", wee.Metadata.Id[i])
					);

					check.AppendChild(
						XmlHelper.Child(doc, "lickey", wee.Metadata.LicKey[i])
					);

					var parameters = check.AppendChild(
						XmlHelper.Child(doc, "parameters", "")
					);

					foreach (var param in wee.Metadata.Parameters[i].Split(',')) {
						if (string.IsNullOrEmpty(param))
						{
							continue;
						}
						var currentParam = parameters.AppendChild(
							XmlHelper.Child(doc, "param", "", XmlHelper.Attr(doc, "name", param))
						);
						currentParam.AppendChild(XmlHelper.Child(doc, "description_short", Globals.I18N.L10N(string.Format("i18n_extension_{0}_param__{1}", wee.Metadata.Id[i], param)))
						);
						currentParam.AppendChild(XmlHelper.Child(doc, "description_long", Globals.I18N.L10N(string.Format("i18n_extension_{0}_param_longtext__{1}", wee.Metadata.Id[i], param)))
						);
					}

				}
			}

			string target = Path.Combine(reportLocation, "extensions.xml");
			// If saving fails, the error is logged and the HTML transform is skipped.
			try {
				doc.Save(target);
			} catch (Exception e) {
				Globals.Logg.Error("Error saving extensions report");
				Globals.Logg.Exc(e);
				return;
			}

			XmlHelper.TransformToHtml(doc, target, Path.Combine(Path.Combine(Globals.Config.ConfigPath, "Styles"), "eValidator5ExtensionList.xslt"));
		}

		/// <summary>
		/// Covers nine report settings. Each value is compared with its "_[DEFAULT]_" counterpart,
		/// and only changed ones are collected. A title "Q" against a default "" is kept, while a
		/// threshold of 3000 against a default of 3000 is not, because the boxed values compare
		/// equal. Add throws if a key is already in the dictionary, so pass an empty one.
		/// </summary>
		public void SaveProfileVariablesFromTriggeringProfile(Dictionary<string, object> profileVariablesToRetain) {
			object actualValue;
			object defaultValue = ProfileData.Get<int>("p_report_split_threshold_[DEFAULT]_", 3000);
			actualValue = ProfileData.Get<int>("p_report_split_threshold", 3000);
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_split_threshold", actualValue);

			defaultValue = ProfileData.Get<string>("p_report_title_[DEFAULT]_", "");
			actualValue = ProfileData.Get<string>("p_report_title", "");
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_title", actualValue);

			defaultValue = ProfileData.Get<string>("p_report_description_[DEFAULT]_", "");
			actualValue = ProfileData.Get<string>("p_report_description", "");
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_description", actualValue);

			defaultValue = ProfileData.Get<string>("p_report_branding_text_[DEFAULT]_", "");
			actualValue = ProfileData.Get<string>("p_report_branding_text", "");
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_branding_text", actualValue);

			defaultValue = ProfileData.Get<string>("p_report_branding_logo_[DEFAULT]_", "");
			actualValue = ProfileData.Get<string>("p_report_branding_logo", "");
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_branding_logo", actualValue);

			defaultValue = ProfileData.Get<string>("p_report_stylesheet_main_[DEFAULT]_", "");
			actualValue = ProfileData.Get<string>("p_report_stylesheet_main", "");
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_stylesheet_main", actualValue);

			defaultValue = ProfileData.Get<string>("p_report_stylesheet_summary_[DEFAULT]_", "");
			actualValue = ProfileData.Get<string>("p_report_stylesheet_summary", "");
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_stylesheet_summary", actualValue);

			defaultValue = ProfileData.Get<bool>("p_report_show_user_[DEFAULT]_", true);
			actualValue = ProfileData.Get<bool>("p_report_show_user", true);
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_show_user", actualValue);

			defaultValue = ProfileData.Get<bool>("p_report_show_pdf_info_[DEFAULT]_", true);
			actualValue = ProfileData.Get<bool>("p_report_show_pdf_info", true);
			if (!defaultValue.Equals(actualValue))
				profileVariablesToRetain.Add("p_report_show_pdf_info", actualValue);
		}

		/// <summary>
		/// Must run after the triggered profile is loaded, so the values go into the new
		/// ProfileData.
		/// </summary>
		public void RestoreProfileVariablesForTriggeredProfile(Dictionary<string, object> profileVariablesToRetain) {
			foreach (KeyValuePair<string, object> kv in profileVariablesToRetain) {
				ProfileData.Set(kv.Key, kv.Value);
			}
		}

		/// <summary>
		/// Close errors are ignored, and the field keeps its reference.
		/// </summary>
		public void StopWCFHost() {
			try {
				if (MyServiceHost != null) MyServiceHost.Close();
			}
			catch {}
		}

		/// <summary>
		/// Replaces any running host. The endpoint is a local named pipe whose name ends in
		/// "WorkflowEngine_" followed by listenerId, so each listener id gets its own pipe. A
		/// failure to add the endpoint is only logged, while a failure to open is logged and
		/// rethrown.
		/// </summary>
		private void StartWCFHost(string listenerId) {
			// Shutdown running instance when there is any
			try {
				if (MyServiceHost != null) MyServiceHost.Close();
			} catch { }
			
			// Create WCF connection
			NetNamedPipeBinding eBinding = new NetNamedPipeBinding();
			// The message size and the reader quotas are raised to the largest int value, so large
			// messages are not rejected by WCF's default limits.
			eBinding.MaxReceivedMessageSize = 2147483647;
			eBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
			eBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
			eBinding.ReaderQuotas.MaxDepth = int.MaxValue;
			eBinding.Security.Mode = NetNamedPipeSecurityMode.Transport;
			MyServiceHost = new ListenerHost(typeof(WorkflowEngineListener));
			// The host is given this container before it opens, so the listener service can reach
			// it.
			MyServiceHost.eVContainer = this;

			try {
				MyServiceHost.AddServiceEndpoint(typeof(IWorkflowEngineListener), eBinding, @"net.pipe://localhost/WorkflowEngine_" + listenerId);
			} catch (Exception e) {
				Globals.Logg.Exc(e);
			}

			try {
				// Open host and startup
				MyServiceHost.Open();
				new WorkflowEngineListener();
			} catch (Exception e) {
				Globals.Logg.Exc(e);
				throw e;
			}
		}

    }

}
