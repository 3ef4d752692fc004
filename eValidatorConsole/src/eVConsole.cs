using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Globalization;

using System.Security.Permissions;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using ZALVAVIA.eValidator.eVSharedLib;


namespace eValidatorConsole
{
  public class eVConsole
  {
    public const int EXIT_CODE_UPDATE_FAILED = -1;
    public const string UPDATE_LOCK_FILE_NAME = "ProfileUpdates.lock";
    public const string PROFILE_LOCK_FILE_NAME = "ProfileRunning";

    static int _stepProgressTracker = 1;
    static double _progressMain, _progressStep, _progressStepMax;
    static string _progressTextMain, _progressTextStep,_progressTextStepNote;
    static EngineContainer _eVContainer;
    static String _config;


    #region Static Properties

    static internal Hashtable CommandLineArgs { get; set; }
    static string CurrentItemGUID { get; set; }
    
    //params start
    #region App Params 

    static public string Binder { get; set; }
    static public string Profile { get; set; }
    static public List<string> MostRecentProfiles { get; set; }

    static public bool IsAdvancedRuleEditing { get; set; }
    static public bool IsBatchMode { get; set; }
    static public bool IsCompressReportsToZip { get; set; }
    static public bool IsKeepXmlReports { get; set; }
    static public bool IsUseOldStylesheet { get; set; }
    static public bool IsCreateDateTimeFolder { get; set; }
    static public bool IsAutoClose { get; set; }
    static public string Culture { get; set; }
    static public string ConfigPath { get; set; }
    static public string ApplicationPath { get; set; }
    static public string ApplicationPathBackup { get; set; }
    static public string ReportFolder { get; set; }
    static public string AltRootFolder { get; set; }
    static public string SerialNo { get; set; }
    static public int MaxThreads { get; set; }
    static public int MaxCache { get; set; }
    static public string InitialSequenceNumber { get; set; }
    static public string AppFormat { get; set; }
    static public bool ShowStepProgressValue { get; set; }
    static public bool ShowProgressInfo { get; set; }
    static public bool IsCompleted { get; set; }
    static public string ProfileForAutoDetection { get; set; }
    static public bool UseAutoDetection { get; set; }
    static public bool UseBaselineOptimization { get; set; }
    static public int StepProgressFrequency { get; set; }
    static public bool IsResumeContext { get; set; }
    static public string UpdateProfilesTo { get; set; } 
    static private bool IsUpdateRunning { get; set; }

    static public Dictionary<string, string> CustomSettings { get; set; }
    static public Dictionary<string, string> CustomParams { get; set; }
    static public List<string> CustomEnable { get; set; }
    static public List<string> CustomDisable { get; set; }
    static public Dictionary<string, int> CustomSeverity { get; set; }
    static public bool IsDebug { get; set; }
    static public bool IsJobContext { get; set; }
    static public string UpdateLockFilePath { get; set; }
    static public string ProfileLockFilePath { get; set; }

    #endregion
    //params end


    #endregion

    public static void ApplyCommandLineParams(string[] args)
    {
      // 0) Check for Debuggin
      if (CommandLineArgs.ContainsKey("debug")) IsDebug = true;

      // 1) Apply all general command line parameters
      if (CommandLineArgs.ContainsKey("application")) ApplicationPath = (string)CommandLineArgs["application"];
      if (CommandLineArgs.ContainsKey("index")) ApplicationPath = (string)CommandLineArgs["index"];
      if (CommandLineArgs.ContainsKey("initial_sequence_number")) InitialSequenceNumber = (string)CommandLineArgs["initial_sequence_number"];
      if (CommandLineArgs.ContainsKey("profile")) Profile = (string)CommandLineArgs["profile"];
      if (CommandLineArgs.ContainsKey("report")) ReportFolder = (string)CommandLineArgs["report"];
      if (CommandLineArgs.ContainsKey("culture")) Culture = (string)CommandLineArgs["culture"];
      Culture = I18N.MapLanguageToDefaultCulture(Culture);

      if (CommandLineArgs.ContainsKey("batch_mode")) IsBatchMode = true;
      if (CommandLineArgs.ContainsKey("autohide")) IsBatchMode = true;

      if (CommandLineArgs.ContainsKey("serial_number")) SerialNo = (string)CommandLineArgs["serial_number"];
      if (CommandLineArgs.ContainsKey("report_keep_xml"))
      {
        IsKeepXmlReports = true;

        if (!string.IsNullOrEmpty((string)CommandLineArgs["report_keep_xml"]))
        {
            IsKeepXmlReports = Misc.BoolFromString((string)CommandLineArgs["report_keep_xml"]);
        }
      }
      if (CommandLineArgs.ContainsKey("report_use_old_stylesheet"))
      {
        IsUseOldStylesheet = true;

        if (!string.IsNullOrEmpty((string)CommandLineArgs["report_use_old_stylesheet"]))
        {
            IsUseOldStylesheet = Misc.BoolFromString((string)CommandLineArgs["report_use_old_stylesheet"]);
        }
      }
      if (CommandLineArgs.ContainsKey("report_compress"))
      {
        IsCompressReportsToZip = true;

        if (!string.IsNullOrEmpty((string)CommandLineArgs["report_compress"]))
        {
            IsCompressReportsToZip = Misc.BoolFromString((string)CommandLineArgs["report_compress"]);
        }
      }
      if (CommandLineArgs.ContainsKey("report_create_date_time_folder"))
      {
        IsCreateDateTimeFolder = true;

        if (!string.IsNullOrEmpty((string)CommandLineArgs["report_create_date_time_folder"]))
        {
            IsCreateDateTimeFolder = Misc.BoolFromString((string)CommandLineArgs["report_create_date_time_folder"]);
        }
      }
      if (CommandLineArgs.ContainsKey("alt_root_folder")) AltRootFolder = (string)CommandLineArgs["alt_root_folder"];
      if (CommandLineArgs.ContainsKey("alternativeroot")) AltRootFolder = (string)CommandLineArgs["alternativeroot"];

          try
          {
              if (CommandLineArgs.ContainsKey("max_threads")) MaxThreads = Convert.ToInt32(CommandLineArgs["max_threads"]);
          }
          catch { }
          try
          {
              if (CommandLineArgs.ContainsKey("max_cache_count")) MaxCache = Convert.ToInt32(CommandLineArgs["max_cache_count"]);
          }catch { }
          if (CommandLineArgs.ContainsKey("auto_close")) IsAutoClose = true;
      if (CommandLineArgs.ContainsKey("autoclose")) IsAutoClose = true;
      if (CommandLineArgs.ContainsKey("report_no_date_time_folder")) IsCreateDateTimeFolder = false;
      if (CommandLineArgs.ContainsKey("nodatetimefolder")) IsCreateDateTimeFolder = false;

      if (CommandLineArgs.ContainsKey("log")) Logg.LogFile = (string)CommandLineArgs["log"];
      if (CommandLineArgs.ContainsKey("log_enabled")) Logg.IsLogFileEnabled= true;
      try 
      {
          if (CommandLineArgs.ContainsKey("log_split_bytes")) Logg.LogSplitSize = Convert.ToInt32(CommandLineArgs["log_split_bytes"]);
      }
      catch { }
      if (CommandLineArgs.ContainsKey("log_separation")) Logg.IsLogSeparationEnabled = true;

      if (CommandLineArgs.ContainsKey("app_format")) AppFormat = (string)CommandLineArgs["app_format"];
      if (CommandLineArgs.ContainsKey("show_step_progress_value")) ShowStepProgressValue = true;
      if (CommandLineArgs.ContainsKey("show_progress_info")) ShowProgressInfo = true;
      if (CommandLineArgs.ContainsKey("format")) AppFormat = (string)CommandLineArgs["format"];

      if (CommandLineArgs.ContainsKey("profile_for_auto_detection")) ProfileForAutoDetection = (string)CommandLineArgs["profile_for_auto_detection"];
      if (CommandLineArgs.ContainsKey("use_auto_detection")) UseAutoDetection = true;
      if (CommandLineArgs.ContainsKey("use_baseline_optimization")) UseBaselineOptimization = true;
      try
      {
          if (CommandLineArgs.ContainsKey("step_progress_ratio")) StepProgressFrequency = Convert.ToInt32(CommandLineArgs["step_progress_ratio"]);
      }
      catch { }
      if (CommandLineArgs.ContainsKey("p_profile_resume_at")) IsResumeContext = true;
      if (CommandLineArgs.ContainsKey("update")) UpdateProfilesTo = CommandLineArgs["update"].ToString();
      IsAutoClose = IsAutoClose || IsBatchMode;

      Binder = "";

      // All other params
      foreach (DictionaryEntry ar in CommandLineArgs)
      {
        if (ar.Key.ToString().StartsWith("p_") || ar.Key.ToString().StartsWith("r_"))
        {
          if (CustomSettings.ContainsKey(ar.Key.ToString())) CustomSettings[ar.Key.ToString()] = ar.Value.ToString();
          else CustomSettings.Add(ar.Key.ToString(), ar.Value.ToString());
        }
        if (ar.Key.ToString().StartsWith("set_param_"))
        {
          if (CustomParams.ContainsKey(ar.Key.ToString().Substring("set_param_".Length))) CustomParams[ar.Key.ToString().Substring("set_param_".Length)] = ar.Value.ToString();
          else CustomParams.Add(ar.Key.ToString().Substring("set_param_".Length), ar.Value.ToString());
        }
        if (ar.Key.ToString().StartsWith("enable_item"))
        {
          CustomEnable.Add(ar.Value.ToString());
        }
        if (ar.Key.ToString().StartsWith("disable_item"))
        {
          CustomDisable.Add(ar.Value.ToString());
        }
        if (ar.Key.ToString().StartsWith("set_severity_"))
        {
          if ( !Misc.IsNumeric(ar.Value.ToString()) ) continue;
          CustomSeverity.Add(ar.Key.ToString().Substring("set_severity_".Length), Convert.ToInt32(ar.Value.ToString()));
        }
      }

    }



    public static void ApplyConfigSettings()
    {
        if (CommandLineArgs.ContainsKey("config"))
        {
            _config = (String)CommandLineArgs["config"];
            if (File.Exists(_config))
            {
                Config.ConfigPath = Path.GetDirectoryName(_config);
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", _config);
                Config.ReadConfig(_config);
            }
            else
            {
                Config.ConfigPath = _config;
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(Config.ConfigPath, "system.config"));
                Config.ReadConfig(Path.Combine(Config.ConfigPath, "system.config"));
            }
            // The default config path (used by the profile update) follows the chosen folder.
            Config.ConfigPathCustom = Config.ConfigPath;
        }

        if (string.IsNullOrEmpty(Binder)) Binder = Config.GetAppSetting<string>("binder", "");
        if (string.IsNullOrEmpty(Profile)) Profile = Config.GetAppSetting<string>("profile", "");
      
     
        ReportFolder = Config.GetAppSetting<string>("report", "");
        Culture = Config.GetAppSetting<string>("culture", "");
        Culture = I18N.MapLanguageToDefaultCulture(Culture);
      
            ApplicationPath = Config.GetAppSetting<string>("application", "");

        IsCompressReportsToZip = Config.GetAppSetting<bool>("report_compress", false);
        IsKeepXmlReports = Config.GetAppSetting<bool>("report_keep_xml", false);
        IsUseOldStylesheet = Config.GetAppSetting<bool>("report_use_old_stylesheet", false);
        IsCreateDateTimeFolder = Config.GetAppSetting<bool>("report_create_date_time_folder", false);

        SerialNo = Config.GetAppSetting<string>("serial_number", "");
        InitialSequenceNumber = Config.GetAppSetting<string>("initial_sequence_number", "");

        Logg.LogFile = Config.GetAppSetting<string>("log", "");
        Logg.IsLogFileEnabled = Config.GetAppSetting<bool>("log_enabled", false);
        Logg.IsLogSeparationEnabled = Config.GetAppSetting<bool>("log_separation", false);
        Logg.LogSplitSize = Convert.ToInt32(Config.GetAppSetting<string>("log_split_bytes", "500000"));
      
        MaxThreads = Config.GetAppSetting<int>("max_threads", -1);
        MaxCache = Config.GetAppSetting<int>("max_cache_count", -1);

        ShowStepProgressValue = Config.GetAppSetting<bool>("show_step_progress_value", false);
        ShowProgressInfo = Config.GetAppSetting<bool>("show_progress_info", false);
        IsAutoClose = Config.GetAppSetting<bool>("auto_close", false);
        ProfileForAutoDetection = Config.GetAppSetting<string>("profile_for_auto_detection", "");
        UseAutoDetection = Config.GetAppSetting<bool>("use_auto_detection", false);
        UseBaselineOptimization = Config.GetAppSetting<bool>("use_baseline_optimization", false);
        StepProgressFrequency = Convert.ToInt32(Config.GetAppSetting<string>("step_progress_ratio", "1"));

        foreach (string key in Config.GetAppSettings())
        {
            String value = Config.GetAppSetting(key);
            if ((key.StartsWith("p_") || key.StartsWith("r_")) && (!CustomSettings.ContainsKey(key)))
            {
                CustomSettings.Add(key, value);
            }
            if ((key.StartsWith("set_param_")) && (!CustomParams.ContainsKey(key)))
            {
                CustomParams.Add(key.Substring("set_param_".Length), value);
            }
        }
    }
    
    /// <summary>
    /// Runs the whole console flow: load the license, optionally apply profile updates, wait for
    /// any pending update, then start the validation in the background. Returns true only once the
    /// worker has been started. Completion is signalled later through IsCompleted. On update
    /// failure the process exits with EXIT_CODE_UPDATE_FAILED instead of returning.
    /// </summary>
    public static bool DoStuff()
    {
        IsCompleted = false;

        I18N.Init(Culture);

        UpdateLockFilePath = System.IO.Path.Combine(Config.ConfigPath, "Repositories", UPDATE_LOCK_FILE_NAME);
        // The per-process lock name ends in this process id, so CleanupLocks can tell which
        // profile locks belong to processes that are gone.
        ProfileLockFilePath = System.IO.Path.Combine(Config.ConfigPath, "Repositories", PROFILE_LOCK_FILE_NAME + Process.GetCurrentProcess().Id);

        // Must run after both lock paths are set, because it deletes files at those paths.
        CleanupLocks();

	    PrintProgress(String.Format(CultureInfo.InvariantCulture, "{0:P}", 0d) + ";Loading License;" + DateTime.Now.ToString());

        string jobId = CommandLineArgs.ContainsKey("r_job_id") ? (string)CommandLineArgs["r_job_id"] : "";

        if (!CheckAuthorization(jobId)) return false;

        if (!String.IsNullOrEmpty(UpdateProfilesTo))
        {
            // CreateLockFile fails while another process holds the update lock, so this loop waits
            // until that process removes it. Only one process can apply updates at a time.
            while (!CreateLockFile(UpdateLockFilePath))
            {
                Thread.Sleep(500);
                Console.WriteLine("Waiting for pending update");
            }

            List<Tuple<Version, string>> upgrades = new List<Tuple<Version, string>>();
            try
            {
                upgrades = UpdateProfileUtils.CheckForConfigurationUpdates(UpdateProfilesTo);
            }
            catch (Exception ex)
            {
                Logg.Exc(ex);
                eVConsole.PrintError(ex.Message);
                RemoveLockFile(UpdateLockFilePath);
                // The update lock is removed before exiting, because Environment.Exit skips any
                // later cleanup and would leave other processes waiting forever.
                Environment.Exit(eVConsole.EXIT_CODE_UPDATE_FAILED);
            }
            if (upgrades.Any())
            {
                // Updates are applied only once no process holds a profile lock, so profiles are
                // not changed while they are being validated.
                while (Directory.EnumerateFiles(System.IO.Path.Combine(Config.ConfigPath, "Repositories"), eVConsole.PROFILE_LOCK_FILE_NAME + "*").Any())
                {
                    Thread.Sleep(500);
                }

                // Set before the update profile starts. ValidationCompleted clears it, which
                // releases the wait loop below and restores ApplicationPath from the backup.
                IsUpdateRunning = true;

                ApplicationPathBackup = ApplicationPath;
                // The configuration-update profile validates the configuration folder itself, so
                // the real application path is kept in ApplicationPathBackup until the update
                // finishes.
                ApplicationPath = Config.ConfigPath;

                if (!ExecuteProfile(System.IO.Path.Combine(Config.ConfigPath, "Profiles", "Profile_ConfigurationUpdate.xml"), jobId))
                {
                    RemoveLockFile(UpdateLockFilePath);
                    Environment.Exit(EXIT_CODE_UPDATE_FAILED);
                }
            }
            else
            {
                IsUpdateRunning = false;
                RemoveLockFile(UpdateLockFilePath);
                Console.WriteLine("No updates found");
            }
        }

        // ExecuteProfile returns as soon as the background worker starts, so this blocks until the
        // update run's completion handler clears the flag.
        while (IsUpdateRunning)
        {
            Thread.Sleep(500);
        }

        // When only an update was requested and no profile was given, there is nothing left to
        // validate.
        if (!String.IsNullOrEmpty(UpdateProfilesTo) && string.IsNullOrEmpty(Profile))
        {
            IsAutoClose = true;
            return false;
        }

        // Waits for another process's update to finish before starting a validation. The update
        // lock file exists for the whole time an update runs.
        while (File.Exists(UpdateLockFilePath))
        {
            Thread.Sleep(500);
            Console.WriteLine("Waiting for pending update");
        }
        SetProfile();
        // The return value is ignored. The file name holds this process id, so in normal runs no
        // other process competes for it.
        CreateLockFile(ProfileLockFilePath);
        bool started = ExecuteProfile(Profile, jobId);
        if (!started) RemoveLockFile(ProfileLockFilePath);
        return started;
    }

    /// <summary>
    /// Removes stale locks left by crashed runs. When this is the only running instance, every lock
    /// is stale and all are removed. Otherwise only profile locks whose process id matches no
    /// running instance with the same name are removed. The update lock is kept in that case, since
    /// a live instance may own it.
    /// </summary>
    private static void CleanupLocks()
    {
        Directory.CreateDirectory(System.IO.Path.Combine(Config.ConfigPath, "Repositories"));
        Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
        if (processes.Length == 1)
        {
            RemoveLockFile(UpdateLockFilePath);
            foreach(string file in Directory.EnumerateFiles(System.IO.Path.Combine(Config.ConfigPath, "Repositories"), eVConsole.PROFILE_LOCK_FILE_NAME + "*"))
            {
                File.Delete(file);
            }
        }
        else
        {
            foreach (string file in Directory.EnumerateFiles(System.IO.Path.Combine(Config.ConfigPath, "Repositories"), eVConsole.PROFILE_LOCK_FILE_NAME + "*"))
            {
                // The text after the fixed prefix is the process id. For example,
                // "ProfileRunning1234" gives "1234".
                string processIdString = Path.GetFileName(file).Substring(eVConsole.PROFILE_LOCK_FILE_NAME.Length);
                if (!processes.Any((process) => process.Id.ToString().Equals(processIdString)))
                {
                    File.Delete(file);
                }
            }

        }
        
    }

    /// <summary>
    /// FileMode.CreateNew throws if the file already exists. That makes this an atomic
    /// test-and-create across processes: true means this caller now owns the lock. The handle is
    /// closed at once, and only the file's existence matters.
    /// </summary>
    private static bool CreateLockFile(string path)
    {
        try
        {
            using (File.Open(path, FileMode.CreateNew))
            {
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Errors are swallowed so that cleanup never prevents an exit or a completion.
    /// </summary>
    private static void RemoveLockFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
        
    }

    /// <summary>
    /// Sets up the engine for one profile and starts the validation on a background worker. Returns
    /// true when the worker has started, not when validation has finished. In interactive mode, a
    /// missing profile, report folder or application is asked for on the console once before it is
    /// checked again.
    /// </summary>
    public static bool ExecuteProfile(string profileName, string jobId)
    {
        if (!IsBatchMode) // Interactive Mode
        {
            if (!File.Exists(profileName))
            {
                Console.Write("Profile:"); profileName = Console.ReadLine();
            }
         
            if (!Directory.Exists(ReportFolder))
            {
                Console.Write("Report Path:"); ReportFolder = Console.ReadLine();
            }
        }

        if (!File.Exists(profileName))
        {
            PrintError("!Missing profile");
            return false;
        }

        if (!Directory.Exists(ReportFolder))
        {
            PrintError("!Report base folder does not exist");
            return false;
        }

        _eVContainer = new EngineContainer();
        if (Logg.IsLogSeparationEnabled)
        {
          // With log separation enabled, each run writes its own log. The name gets "_jobid_<id>"
          // when a job id is given and a dashless GUID otherwise. For example, "run.log" with job
          // id 7 becomes "run_jobid_7.log".
          if (CommandLineArgs.ContainsKey("r_job_id")) Logg.LogFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Logg.LogFile), System.IO.Path.GetFileNameWithoutExtension(Logg.LogFile) + "_jobid_" + (string)CommandLineArgs["r_job_id"] + System.IO.Path.GetExtension(Logg.LogFile));
          else Logg.LogFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Logg.LogFile), System.IO.Path.GetFileNameWithoutExtension(Logg.LogFile) + "_" + System.Guid.NewGuid().ToString().Replace("-", "") + System.IO.Path.GetExtension(Logg.LogFile));
        }
        try
        {
          _eVContainer.Initialize(_config, jobId);
          _eVContainer.SetupValidationProfile(profileName, Culture);
          // A sequence number from the command line or config wins. The profile's runtime value is
          // only a fallback.
          if (string.IsNullOrEmpty(InitialSequenceNumber)) InitialSequenceNumber = _eVContainer.RuntimeData.Get<string>("r_app_sequence_initial", InitialSequenceNumber);
        }
        catch (Exception ex)
        {
          Logg.Error("Could not setup validation profile " + profileName); Logg.Exc(ex);
          PrintError(ex.Message);
          return false;
        }

        string appFormat = _eVContainer.ProfileDataExport.Format;

        // For "File" formats the application must be a file, and batch mode checks this here. For
        // other formats, batch mode leaves the check to CheckAppFolder.
        if (appFormat.Equals("File", StringComparison.InvariantCultureIgnoreCase)) 
        {
            if (!IsBatchMode) // Interactive Mode
            {
                if (!File.Exists(ApplicationPath))
                {
                    Console.Write("Application:"); ApplicationPath = Console.ReadLine();
                }
            }

            if (!File.Exists(ApplicationPath))
            {
                PrintError("!Missing application file to validate");
                return false;
            }
        }
        else
        {
                if (!IsBatchMode) // Interactive Mode
                {
                    if (!Directory.Exists(GetAppFolder(appFormat)))
                    {
                        Console.Write("Application:"); ApplicationPath = Console.ReadLine();
                    }

                    if (!Directory.Exists(GetAppFolder(appFormat)))
                    {
                        PrintError("!Missing application to validate");
                        return false;
                    }
                }
        }
      
        var appPathWithoutSequence = ApplicationPath;
        var applicationName = "";

        // For eCTD, a path pointing at index.xml is reduced to its sequence folder before that
        // folder is split off below.
        if ((appFormat.Equals("eCTD")) && ApplicationPath.EndsWith(@"\index.xml", StringComparison.InvariantCultureIgnoreCase))
        {
            appPathWithoutSequence = ApplicationPath.Replace(@"\index.xml", "");

        }
      
        try
        {
            // For sequence-based formats, the last folder is the sequence name and its parent is
            // the application root. For example, "D:\App\0001\" gives applicationName "0001" with
            // root "D:\App". The name is cleared when the path is a drive root, so the root itself
            // is validated.
            if ((appFormat.Equals("eCTD")) || (appFormat.Equals("NeeS")) || (appFormat.Equals("SequenceBased")))
            {
                if (appPathWithoutSequence.EndsWith("\\")) appPathWithoutSequence = appPathWithoutSequence.Substring(0, appPathWithoutSequence.LastIndexOf("\\")); //remove end backslash
                // "C:" without a backslash refers to the current directory on that drive, not the
                // root. Adding the backslash makes DirectoryInfo resolve the drive root.
                if (appPathWithoutSequence.EndsWith(":")) appPathWithoutSequence += "\\";  //on the C: drive there is no tailing backslash
                var di = new DirectoryInfo(appPathWithoutSequence);
                applicationName = di.Name;
                if (di.Parent!=null) appPathWithoutSequence = di.Parent.FullName; else appPathWithoutSequence = di.FullName;
                if ((applicationName.Equals(appPathWithoutSequence)) || (di.FullName.Equals(di.Root.FullName, StringComparison.InvariantCultureIgnoreCase))) { applicationName = ""; }
                if (!CheckAppFolder(appPathWithoutSequence, appFormat)) return false;
            }
            else if (appFormat.Equals("VNeeS") || appFormat.Equals("AppBased"))
            {
                if (!CheckAppFolder(appPathWithoutSequence, appFormat)) return false;
            }
            else if (appFormat.Equals("File"))
            {
                if (!CheckAppFolder(appPathWithoutSequence, appFormat)) return false;
            }
        }
        catch (Exception ex)
        {
            PrintError(ex.Message);
            return false;
        }
       
        // Must run after SetupValidationProfile, because it writes into ProfileData, and before
        // the fixed runtime values below. Those values then override any same-named r_ settings
        // from it.
        ApplyModifiedSettings();

        _eVContainer.RuntimeData.Set("r_app_format", appFormat);
        _eVContainer.RuntimeData.Set("r_create_datetime_folder", IsCreateDateTimeFolder);
        if (!string.IsNullOrEmpty(InitialSequenceNumber)) _eVContainer.RuntimeData.Set("r_app_sequence_initial", InitialSequenceNumber);
        _eVContainer.RuntimeData.Set("r_max_threads", MaxThreads);
        _eVContainer.RuntimeData.Set("r_int_max_cached_pdf", MaxCache);
        _eVContainer.RuntimeData.Set("r_show_threads", false);
        _eVContainer.RuntimeData.Set("r_alternative_root_paths", AltRootFolder);
        _eVContainer.RuntimeData.Set("r_compress_to_zip", IsCompressReportsToZip);
        _eVContainer.RuntimeData.Set("r_baseline_optimization_enabled", UseBaselineOptimization);
        if (IsUseOldStylesheet)
        {
            _eVContainer.RuntimeData.Set("r_report_use_old_stylesheet", "true");
        }

        // The literal "auto" means no fixed target, so only an explicit version is passed to the
        // update profile.
        if (IsUpdateRunning && !"auto".Equals(UpdateProfilesTo, StringComparison.InvariantCultureIgnoreCase))
        {
            _eVContainer.RuntimeData.Set("r_target_version", UpdateProfilesTo);
        }
        try
        {
            _eVContainer.SetupApplication(appPathWithoutSequence, applicationName, ReportFolder, "HTML");
        }
        catch (Exception ex)
        {
          Logg.Error("Could not initialize application validation for " + appPathWithoutSequence); Logg.Exc(ex);
          PrintError(ex.Message);
          return false;
        }
      
        //copy custom r params
        foreach (KeyValuePair<string, string> pair in CustomSettings)
        {
          if (pair.Key.StartsWith("r_"))
          {
            // Prefixes decide the stored type. "r_int_" values must parse as Int32, or Convert
            // throws here and the exception is not caught. "r_bool_" values go through
            // BoolFromString, and anything else is stored as a string.
            if (pair.Key.StartsWith("r_int_")) _eVContainer.RuntimeData.Set(pair.Key, Convert.ToInt32(pair.Value));
            else if (pair.Key.StartsWith("r_bool_")) _eVContainer.RuntimeData.Set(pair.Key, Misc.BoolFromString(pair.Value.ToString()));
            else _eVContainer.RuntimeData.Set(pair.Key, pair.Value.ToString());
          }
        }

        // Startup parameters from a job file are applied last, so they override command-line and
        // config settings with the same key.
        ProcessStartupParams(jobId);

        Console.WriteLine("Application: " + ApplicationPath);
        Console.WriteLine("Profile: " + profileName);
        Console.WriteLine("Culture: " + I18N.DefaultCulture);
        Console.WriteLine("Report base: " + ReportFolder);

        _eVContainer.WorkflowWorker = new WorkflowBackgroundWorker(_eVContainer);

        // Register progress and completed events for background worker
        try
        {
            // Unhooks handlers and aborts any previous worker thread before hooking up again. This
            // is wrapped in a catch because a fresh worker may have no thread to abort.
            if (ShowProgressInfo) _eVContainer.WorkflowWorker.ProgressChanged -= new ProgressChangedEventHandler(ValidationProgressChanged);
            _eVContainer.WorkflowWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(ValidationCompleted);
            _eVContainer.WorkflowWorker.WorkerThread.Abort();
        }
        catch { }
        _eVContainer.WorkflowWorker.WorkerReportsProgress = true;
        _eVContainer.WorkflowWorker.WorkerSupportsCancellation = true;
        if (ShowProgressInfo)  _eVContainer.WorkflowWorker.ProgressChanged += new ProgressChangedEventHandler(ValidationProgressChanged);
        _eVContainer.WorkflowWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ValidationCompleted);
        _eVContainer.WorkflowWorker.RunWorkerAsync();

        return true;
    }

    /// <summary>
    /// Pushes collected overrides into the loaded profile. r_ keys go to runtime data, and p_ keys
    /// update or add profile settings with Developer level. set_param_ keys have the form
    /// "path[!index]_field". For example, "Check!2_limit" sets field "limit" on index 2 of "Check",
    /// and no "!" gives index -1. Enable, disable and severity entries must name existing items or
    /// activities, since GetItem and GetActivity results are used without checks.
    /// </summary>
    private static void ApplyModifiedSettings()
    {
      foreach (KeyValuePair<string, string> pair in CustomSettings)
      {
        if (pair.Key.StartsWith("r_"))
        {
          if (pair.Key.StartsWith("r_int_")) _eVContainer.RuntimeData.Set(pair.Key, Convert.ToInt32(pair.Value));
          else if (pair.Key.StartsWith("r_bool_")) _eVContainer.RuntimeData.Set(pair.Key, Misc.BoolFromString(pair.Value.ToString()));
          else _eVContainer.RuntimeData.Set(pair.Key, pair.Value.ToString());
        }
        else if (pair.Key.StartsWith("p_"))
        {
            if (_eVContainer.ProfileData.Settings.ContainsKey(pair.Key))
            {
                _eVContainer.ProfileData.Settings[pair.Key].Value = pair.Value;
            }
            else
            {
                _eVContainer.ProfileData.Settings.Add(pair.Key, new ZALVAVIA.Automator.ProfileSetting(LicenseLevel.Developer, pair.Value));
            }
        }
      }
      foreach (KeyValuePair<string, string> pair in CustomParams)
      {
        try
        {
          // The first underscore splits path from field, so a path cannot contain "_", while a
          // field can.
          string path = pair.Key.Substring(0, pair.Key.IndexOf("_"));
          string field = pair.Key.Substring(pair.Key.IndexOf("_") + 1);
          int index = -1;
          if (path.Contains("!"))
          {
            index = Convert.ToInt32(path.Substring(path.IndexOf("!") + 1));
            path = path.Substring(0, path.IndexOf("!"));
          }
          _eVContainer.ProfileData.SetActionParam(path, index, field, pair.Value, false);
        }
        catch (Exception ex) { Logg.Error("Error in set_param " + pair.Key); Logg.Exc(ex); }
      }
      foreach(string itemGuid in CustomEnable)
      {
        _eVContainer.ProfileData.GetItem(itemGuid).IsEnabled = true;
      }
      foreach (string itemGuid in CustomDisable)
      {
        _eVContainer.ProfileData.GetItem(itemGuid).IsEnabled = false;
      }
      foreach (KeyValuePair<string, int> pair in CustomSeverity)
      {
        _eVContainer.ProfileData.GetActivity(pair.Key).Severity = pair.Value;
      }
    }

    public static string GetParentProcess()
    {
        return Process.GetCurrentProcess().ParentProcess().ProcessName;
    }
    /// <summary>
    /// Returns false and prints an error instead of throwing. The license must load, must not be
    /// expired, must be activated, and must enable the console feature.
    /// </summary>
    public static bool CheckAuthorization(string jobId)
    {
        if (string.IsNullOrEmpty(SerialNo)) SerialNo = Config.GetAppSetting<string>("serial_number", "");
        EngineContainer.LicenseData.SerialNumber = SerialNo;

        try
        {
          EngineContainer.CheckAuthorization(null);
        }
        catch (Exception ex1)
        {
          PrintError("Error checking EngineContainer authorization"+ex1.Message);
          return false;
        }

        // Load license

        String currentLicense = "";
        try
        {
            String parentApp = Process.GetCurrentProcess().ParentProcess().ProcessName; 
            currentLicense = Path.Combine(Config.ConfigPath, "system.lic");
            string serverLicense = "";
            Logg.Info("Parent:" + parentApp);

            // Only when started by the workflow service host or the test runners is a job-specific
            // license file used. That file is deleted once it has been loaded, so it serves a
            // single run.
            if ((parentApp.StartsWith("WorkflowServiceHost", StringComparison.InvariantCultureIgnoreCase))
              || (parentApp.Equals("nunit", StringComparison.InvariantCultureIgnoreCase))
              || (parentApp.Equals("NCover.Console", StringComparison.InvariantCultureIgnoreCase))
              || (parentApp.Equals("nunit-console-x86", StringComparison.InvariantCultureIgnoreCase))
              || (parentApp.Equals("nunit-agent", StringComparison.InvariantCultureIgnoreCase))
              )
            {
                serverLicense = Path.Combine(Config.ConfigPath, @"Repositories\JobStorage\" + jobId);
                if ((!string.IsNullOrEmpty(jobId)) && (File.Exists(serverLicense)))
                {
                    // The job id is passed as the license to load, and the later Equals check
                    // relies on this to know the cached file was used.
                    currentLicense = jobId;
                    Logg.Info("Cached Lic");
                }
            }

            EngineContainer.LicenseData.LoadLicense(currentLicense);
            
            try
            {
                if (currentLicense.Equals(jobId)) File.Delete(serverLicense);
            } 
            catch { } //cleanup

            if (EngineContainer.LicenseData.IsExpired) throw new Exception("License has expired!");
        }
        catch (Exception ex)
        {
            PrintError("Error loading eValidator license"+ex.Message);
            return false;
        }

        try
        {
          // Authorization is checked again after the license loads, because the first check ran
          // before any license was present.
          EngineContainer.CheckAuthorization(null);
          if ((!EngineContainer.LicenseData.IsActivated)||(!Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_console"))))
          {
            if (string.IsNullOrEmpty(SerialNo))
            {
              PrintError("Missing serial number for license.");
            }
            else
            {
              PrintError("License does not allow using the Console.");
            }
            return false;
          }
        }
        catch (Exception ex)
        {
          PrintError(ex.Message);
          return false;
        }
        return true;
    }
    /// <summary>
    /// Checks ApplicationPath (its folder when an eCTD path names index.xml), not the parameter,
    /// which is not read. For folder formats it also
    /// rejects a report folder that collides with the application.
    /// </summary>
    private static bool CheckAppFolder(string appPathWithoutSequence, string format)
    {
      if (format.Equals("File"))
      {
        if (!File.Exists(ApplicationPath))
        {
          PrintError("!" + I18N.L10N("i18n_application_file_does_not_exist"));
          return false;
        }
      }
      if (!format.Equals("File"))
      {
        string appFolder = GetAppFolder(format);
        if (!Directory.Exists(appFolder))
        {
          PrintError("!" + I18N.L10N("i18n_application_does_not_exist"));
          return false;
        }

        if (!Misc.IsReportFolderCollision(appFolder, ReportFolder))
        {
          PrintError("!" + I18N.L10N("i18n_report_folder_collision"));
          return false;
        }
      }
      return true;
    }
    /// <summary>
    /// The application folder: for eCTD, the sequence folder when ApplicationPath names its
    /// index.xml.
    /// </summary>
    private static string GetAppFolder(string format)
    {
      return (format.Equals("eCTD") && (ApplicationPath ?? "").EndsWith(@"\index.xml", StringComparison.InvariantCultureIgnoreCase)) ? ApplicationPath.Substring(0, ApplicationPath.LastIndexOf('\\')) : ApplicationPath;
    }
    
    // PROGRESS EVENT
    private static void ValidationProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      if (e.UserState != null)
      {
        object[] userState = (object[])e.UserState;

        string type = (string)userState[0];
        if (type.Equals("main"))
        {
          if (((string)userState[1]).Equals("Triggered"))
          {
            PrintTrigger((string)userState[3], false);
            PrintTrigger((string)userState[4], true);
            return;
          }
          else
          {
            // A new main item resets the step text and progress, so values from the previous item
            // are not shown with it.
            if ((!string.IsNullOrEmpty(CurrentItemGUID)) && (!CurrentItemGUID.Equals((string)userState[1])))
            {
              _progressTextStep = "";
              _progressTextStepNote = "";
              _progressStep = 0;
            }
          }
          CurrentItemGUID = (string)userState[1];
          _progressMain = (double)userState[2];
          _progressTextMain = (string)userState[3];
          
          if (_progressTextMain.Contains("SnapshotInfo:"))
          {
            PrintSnapshotInfo(CurrentItemGUID);
            return;
          }
        }
        else
        {
          _progressTextStep = (string)userState[2];
          _progressTextStepNote = (string)userState[3];
          if (((double)userState[1]!=-1)) _progressStep = (double)userState[1];
          if (((double)userState[4] != -1)) _progressStepMax = (double)userState[4];

          //print progress
          if (_stepProgressTracker < StepProgressFrequency)
          {
            _stepProgressTracker++;
            return;
          }
          _stepProgressTracker = 1;
        }

        PrintProgress();
      }
    }
    // COMPLETED EVENT
    private static void ValidationCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      List<string> FinishStepsList = new List<string>();
      if ((IsKeepXmlReports) || (_eVContainer.RuntimeData.Get<bool>("r_keep_raw_xml_reports",false))) FinishStepsList.Add("r_keep_raw_xml_reports");
      if ((IsCompressReportsToZip) || (_eVContainer.RuntimeData.Get<bool>("r_compress_to_zip", false))) FinishStepsList.Add("r_compress_to_zip");

      //finalize
      _eVContainer.RuntimeData.Reporting.FinalizeReport(FinishStepsList.ToArray());

      //print results
      PrintResult();
      //print links
      PrintReportLink();

      Logg.Info("Completed");
      if (IsUpdateRunning)
      {
        IsUpdateRunning = false;
        ApplicationPath = ApplicationPathBackup;
        // Releasing the update lock and clearing IsUpdateRunning let DoStuff go on to the real
        // profile in this process, and let other processes proceed.
        RemoveLockFile(UpdateLockFilePath);
        foreach (IWorkflowCompositeItem activeGroup in _eVContainer.ProfileData.GetRootGroups())
        {
          WorkflowGroup group = (WorkflowGroup)activeGroup; //root groups
          if (!group.IsEnabled) continue;
          foreach (Severity result in _eVContainer.RuntimeData.Reporting.GetGroupResults(group.GUID))
          {
            if (result.Name == "Error" && result.Counter > 0)
            {
              Environment.Exit(eVConsole.EXIT_CODE_UPDATE_FAILED);
            }
          }
        }
      }
      else { 
        IsCompleted = true;
        RemoveLockFile(ProfileLockFilePath);
      }
    }

    /// <summary>
    /// Profile lookup order: the explicit profile, then the app setting named by the format, then
    /// "format_"+format, then autodetect.xml. Relative names resolve under the Profiles folder.
    /// </summary>
    public static void SetProfile()
    {
      if (string.IsNullOrEmpty(Profile))
      {
        if (!string.IsNullOrEmpty(AppFormat))
        {
          Profile = Config.GetAppSetting(AppFormat);
          if (string.IsNullOrEmpty(Profile)) Profile = Config.GetAppSetting("format_" + AppFormat);
        }
        if (string.IsNullOrEmpty(Profile))
        {
          Profile = Path.Combine(Config.ConfigPath, @"Profiles\autodetect.xml");
        }
      }
      if (!Path.IsPathRooted(Profile)) Profile = Path.Combine(Config.ConfigPath, @"Profiles\" + Profile);
    }

    public static void PrintError(string text)
    {
      Console.WriteLine("Error:" + text);
      // Every printed error ends the run unsuccessfully.
      Environment.ExitCode = 1;
    }

    public static void PrintTrigger(string text,bool isDesc=false)
    {
      if (isDesc)
      {
        Console.WriteLine("TriggeredProfileDesc:" + text);
      }
      else
      {
        Console.WriteLine("TriggeredProfile:" + text);
      }
    }

    /// <summary>
    /// When called without text, it builds a line from the current main and step state. A main text
    /// containing "[*]" is printed from that marker onward as it is. Step text is appended from
    /// after its first "]".
    /// </summary>
    private static void PrintProgress(string text=null)
    {
      if (!string.IsNullOrEmpty(text))
      {
        Console.WriteLine("Progress:" + text);
      }
      else
      {
        string textOut = _progressTextMain;
        if (textOut != null && textOut.Contains("[*]")) { Console.WriteLine(textOut.Substring(textOut.IndexOf("[*]"))); return; }  //HACK: if external function overrides progress   
        if (!string.IsNullOrEmpty(_progressTextStep)) textOut += _progressTextStep.Substring(_progressTextStep.IndexOf("]") + 1);
        if (!string.IsNullOrEmpty(_progressTextStepNote)) textOut += _progressTextStepNote;
        double steps = 0;
        if (ShowStepProgressValue)
        {
          if (_progressStepMax > 0) steps = _progressStep / _progressStepMax;
          textOut += ";" + String.Format(CultureInfo.InvariantCulture, "{0:P}", steps);
        }
        // Keeps the main value at 99 so the output does not reach 100% before completion. Steps is
        // a fraction of at most 1, so this applies whenever main reaches 100.
        if ((steps < 100) && (_progressMain >= 100)) _progressMain = 99;
        Console.WriteLine("Progress:" + String.Format(CultureInfo.InvariantCulture, "{0:P}", _progressMain / 100) + ";" + textOut + ";" + DateTime.Now.ToString());
        Logg.Info("Progress:" + String.Format(CultureInfo.InvariantCulture, "{0:P}", _progressMain / 100) + ";" + textOut + ";" + DateTime.Now.ToString());
      }
    }

    /// <summary>
    /// Adds up severity counts by level across enabled root groups. Two lines are printed, for
    /// example "Results:0:3;2:1;" and "L10NResults:Info:3;Error:1|green;red" with the names and
    /// colours taken from the profile.
    /// </summary>
    private static void PrintResult()
    {
      Dictionary<int, int> mergedResults=new Dictionary<int,int>();

      foreach (IWorkflowCompositeItem activeGroup in _eVContainer.ProfileData.GetRootGroups())
      {
        WorkflowGroup group = (WorkflowGroup)activeGroup; //root groups
        if (!group.IsEnabled) continue;
        foreach (Severity result in _eVContainer.RuntimeData.Reporting.GetGroupResults(group.GUID))
        {
          if (!mergedResults.ContainsKey(result.Level)) mergedResults.Add(result.Level, 0);
          mergedResults[result.Level] += result.Counter;
        }
      }
      
      string resultstring = "";
      string namedResultString = "";
      foreach (KeyValuePair<int, int> pair in mergedResults) resultstring += pair.Key + ":" + pair.Value + ";";
      foreach (KeyValuePair<int, int> pair in mergedResults) namedResultString += _eVContainer.ProfileData.GetSeverity(pair.Key).Name + ":" + pair.Value + ";";
      
      namedResultString += "|";
      foreach (KeyValuePair<int, int> pair in mergedResults) namedResultString += _eVContainer.ProfileData.GetSeverity(pair.Key).Color + ";";
      Console.WriteLine("Results:" + resultstring);
      string l10nstring = namedResultString.Replace(";|", "|");
      if (l10nstring.EndsWith(";")) l10nstring = l10nstring.Substring(0,l10nstring.Length-1);
      Console.WriteLine("L10NResults:" + l10nstring);
    }
      
    private static void PrintReportLink()
    {
      try
      {
        Console.WriteLine("Report:"+_eVContainer.RuntimeData.Reporting.GetMainReportFilePath());
      }
      catch { }

      if (IsCompressReportsToZip)
      {
        try
        {
        Console.WriteLine("ReportZip:"+_eVContainer.RuntimeData.Get<string>("r_report_zip_file", ""));
        }
        catch { }
      }
      Console.WriteLine("***");
    }

    
    public static void PrintSnapshotInfo(string GUID)
    {
      try
      {
      Console.WriteLine("Report:" + _eVContainer.RuntimeData.Reporting.GetMainReportFilePath());
      }
      catch { }
      
      try
      {
      Console.WriteLine("Snapshot:" + GUID);
      }
      catch { }
      
      Logg.Info("Snapshot info processed. Resumue GUID is " + GUID);
    }

      /// <summary>
      /// Applies the job's StartupParams XML unless resuming, since a resumed run has already taken
      /// them in. Every item with a non-empty "saveto" is written to runtime data when it starts
      /// with "r_" and to profile settings otherwise. External resolution is turned off while the
      /// file loads.
      /// </summary>
      private static void ProcessStartupParams(string jobId)
      {
          String startupParamFileName = System.IO.Path.Combine(System.IO.Path.Combine(Config.ConfigPath, @"Repositories\\Jobs\StartupParams"), jobId + ".xml");
          if (File.Exists(startupParamFileName) && !IsResumeContext)
          {
              XmlDocument xmldoc = new XmlDocument();
              xmldoc.XmlResolver = null;
              xmldoc.Load(startupParamFileName);

              foreach (XmlNode node in xmldoc.SelectNodes("//item"))
              {
                  if (node.Attributes["saveto"] != null)
                  {
                      String storageId = node.Attributes["saveto"].Value;
                      if (!String.IsNullOrEmpty(storageId))
                      {
                          if (storageId.StartsWith("r_"))
                          {
                              // use global runtime_data variable
                              _eVContainer.RuntimeData.Set<String>(storageId, node.InnerText);
                          }
                          else
                          {
                              // create a setting object
                              if (_eVContainer.ProfileData.Settings.ContainsKey(storageId))
                              {
                                  _eVContainer.ProfileData.Settings[storageId].Value = node.InnerText;
                              }
                              else
                              {
                                  _eVContainer.ProfileData.Settings.Add(storageId, new ZALVAVIA.Automator.ProfileSetting(LicenseLevel.Developer, node.InnerText));
                              }
                          }
                          Logg.Info("Startup parameter " + storageId + " = " + node.InnerText);
                      }
                  }
              }
          }
      }

  }
}
