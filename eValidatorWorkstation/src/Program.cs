/*
 * Starts the desktop workstation. Main sets DPI awareness and visual styles, shows a splash screen
 * and loads settings and arguments. StartUp then merges the machine-wide system.config into a
 * per-user copy, and that copy is read as the configuration. Next Main checks engine authorization
 * and loads the license, and the licensed features decide which settings are kept, cleared or
 * forced. Relative profile and binder paths are resolved under a Profiles folder, and unless the
 * start is aborted the thread culture is switched and MainForm runs. The StartUp field is built
 * during static initialization, so its constructor redirects APP_CONFIG_FILE before Main's first
 * line.
 */
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;

namespace eValidatorWorkstation
{
  internal static class Program
  {
    /// <summary>
    /// Created when Program is first initialized, so the constructor's redirect to the machine-wide
    /// file happens before Main; SynchUserConfig on this instance later points the AppDomain at the
    /// per-user copy.
    /// </summary>
    private static StartUp _startup = new StartUp();
    /// <summary>
    /// Hold the thread's culture and UI culture from before Main replaces them with Util.Culture;
    /// both stay null when the start is aborted or stopped earlier.
    /// </summary>
    public static CultureInfo CurrentCulture = null;
    public static CultureInfo CurrentUICulture = null;

    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main(string[] args)
    {
      // DPI awareness must be set before any window, including the splash screen, is created. The
      // call exists only on Windows, from Vista (major version 6) on.
      if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
        SetProcessDPIAware();

      // Both calls must come before the splash screen creates the first window, since
      // SetCompatibleTextRenderingDefault throws once a window exists.
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      SplashScreen.SplashScreen.ShowSplashScreen();
      
      // Order matters: SynchUserConfig can overwrite Util.Binder and Util.Profile from the system
      // file after InitSettings, and InitConfig runs only after the per-user file has been merged
      // and read.
      Util.InitSettings(args);
      Logg.Info("eValidator Workstation is starting...");
      _startup.SynchUserConfig();
      Util.InitConfig();

      try
      {
        // Any exception here closes the splash, logs the error, shows a message and returns, so
        // Main ends without a main form.
        EngineContainer.CheckAuthorization();
      }
      catch (Exception ex)
      {
        SplashScreen.SplashScreen.CloseForm();
        Logg.Error("Could not initialize EngineContainer.");
        Logg.Exc(ex);
        // When the lookup returns the key unchanged, a fixed English text is shown instead.
        string initErrMsg = I18N.L10N("i18n_msg_error_initializing_engine");
        if (initErrMsg.Equals("i18n_msg_error_initializing_engine"))
          initErrMsg = "Error initializing the eValidator engine. \n Please see the log file for additional information.";
        MessageBox.Show(initErrMsg, "ZALVAVIA eValidator", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        return;
      }
      
      // Only the presence of the "licmock" key matters; its value is not read.
      EngineContainer.LicenseData.IsMockup = Util.CommandLineArgs.ContainsKey("licmock");
      EngineContainer.LicenseData.SerialNumber = Util.SerialNo;
      EngineContainer.LicenseData.LoadLicense();
  
      // Converts by name: the license type's ToString must match a LicenseLevel member name, or
      // Enum.Parse throws and nothing here catches it.
      Util.LicenseLevel = (LicenseLevel)Enum.Parse(typeof(LicenseLevel), EngineContainer.LicenseData.LicenseType.ToString());

      SetLicensedFeatures();

      // A missing key (null) allows the UI; only a present value that BoolFromString reads as
      // false blocks it, and Main then ends after the message without opening the main window.
      var allowUI = EngineContainer.LicenseData.GetLicenseValue("lickey_feature_allow_ui");
      if (allowUI != null && !Misc.BoolFromString(allowUI))
      {
        SplashScreen.SplashScreen.CloseForm();
        MessageBox.Show(I18N.L10N(I18N.L10N("i18n_usage_not_licensed_caller_requires_other_license")), "ZALVAVIA eValidator", MessageBoxButtons.OK, MessageBoxIcon.Hand);
      }
      else
      {
        // Switches apply only with at least one argument, an activated license and the switches
        // feature. Culture is saved first so resources are reloaded only if a switch changed it,
        // e.g. "en-US" to "de-DE".
        if (args.Length >= 1 && EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_command_line_switches")))
        {
          string tmpCulture = Util.Culture;
          Util.ApplyCommandLineParams();
          if (!Util.Culture.Equals(tmpCulture))
            I18N.ChangeResourceCulture(Util.Culture);
        }

        // Without activation or the profile-switching feature, recent profiles, custom parameters,
        // kept XML reports and offline validation are reset, whatever config or command line set.
        if (!EngineContainer.LicenseData.IsActivated || !Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_profile_switching")))
        {
          Util.MostRecentProfiles.Clear();
          Util.CustomParams.Clear();
          Util.IsKeepXmlReports = false;
          Util.IsOfflineValidation = false;
        }

        // Relative names go under ConfigPath\Profiles; with ConfigPath C:\cfg, Profile "a.xml"
        // becomes C:\cfg\Profiles\a.xml. Rooted paths stay unchanged.
        if (!string.IsNullOrEmpty(Util.Profile) && !Path.IsPathRooted(Util.Profile))
          Util.Profile = Path.Combine(Path.Combine(Config.ConfigPath, "Profiles"), Util.Profile);

        if (!string.IsNullOrEmpty(Util.Binder) && !Path.IsPathRooted(Util.Binder))
          Util.Binder = Path.Combine(Path.Combine(Config.ConfigPath, "Profiles"), Util.Binder);

        // An empty report folder falls back to the user's documents folder.
        if (string.IsNullOrEmpty(Util.ReportFolder))
          Util.ReportFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        if (!Util.IsAbortStart)
        {
          // Copies are built from the culture names before the thread switches to Util.Culture;
          // new CultureInfo throws if that name is unknown.
          CurrentCulture = new CultureInfo(Thread.CurrentThread.CurrentCulture.ToString());
          CurrentUICulture = new CultureInfo(Thread.CurrentThread.CurrentUICulture.ToString());
          Thread.CurrentThread.CurrentCulture = new CultureInfo(Util.Culture);
          Thread.CurrentThread.CurrentUICulture = new CultureInfo(Util.Culture);
          Application.Run(new MainForm());
        }
      }
    }

    /// <summary>
    /// Each option flag stays on only if it was already on, the license is activated and its
    /// license key reads true. The date-time folder works the other way and is forced on without
    /// activation. Without the distributed-sequences feature the alternate root folder is emptied.
    /// </summary>
    private static void SetLicensedFeatures()
    {
      Util.IsKeepXmlReports = Util.IsKeepXmlReports && EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_xml_reports"));
      Util.IsCreateDateTimeFolder = Util.IsCreateDateTimeFolder || !EngineContainer.LicenseData.IsActivated;
      Util.UseBaselineOptimization = Util.UseBaselineOptimization && EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_baseline_optimization"));
      Util.UseAutoDetection = Util.UseAutoDetection && EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_auto_detect"));
      if (!(EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_distributed_sequences"))))
      {
        Util.AltRootFolder = "";
      }
    }

  }

  
  /// <summary>
  /// Sets up the configuration file: the constructor points the AppDomain at the machine-wide
  /// system.config, and SynchUserConfig creates and merges a per-user copy and switches the
  /// AppDomain to it.
  /// </summary>
  public class StartUp
  {
    public StartUp()
    {
      var fileName = "system.config";

      // Setting APP_CONFIG_FILE has effect only if the configuration system has not loaded yet,
      // which is why this runs in a static field initializer.
      AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZALVAVIA Life Sciences\\eValidator", fileName));
    }
    public void SynchUserConfig()
    {
      var fileName = "system.config";
      var CommonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      if (!CommonAppData.EndsWith("\\")) CommonAppData += "\\";
      Config.ConfigPathCustom = Path.Combine(CommonAppData, "ZALVAVIA Life Sciences\\eValidator");
      if (string.IsNullOrEmpty(Config.ConfigPath))
        Config.GetDefaultConfigPath();
 
      // A user file with the older name, if present, is copied over system.config on every start,
      // so its content replaces any existing per-user system.config.
      if (File.Exists(Path.Combine(Config.GetDefaultConfigPathForUser(), "eValidator.exe.config")))
      {
        File.Copy(Path.Combine(Config.GetDefaultConfigPathForUser(), "eValidator.exe.config"), Path.Combine(Config.GetDefaultConfigPathForUser(), fileName), true);
      }
 
      // First start for this user: the folder is created and the system file copied without
      // overwrite.
      if (!File.Exists(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName)))
      {
        if (!Directory.Exists(Config.GetDefaultConfigPathForUser()))
          Directory.CreateDirectory(Config.GetDefaultConfigPathForUser());
        File.Copy(Path.Combine(Config.ConfigPath, fileName), Path.Combine(Config.GetDefaultConfigPathForUser(), fileName), false);
      }
      AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
      try
      {
        XmlDocument xdocSystemConfig = new XmlDocument();
        XmlDocument xdocUserConfig = new XmlDocument();
        // A missing file or missing Version node throws into the outer catch, which leaves the
        // per-user file as it is; ReadConfig below still runs.
        xdocSystemConfig.Load(Path.Combine(Config.ConfigPath, fileName));
        xdocUserConfig.Load(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
        var xPathToVersion = "//appSettings/add[@key='Version']/@value";
        string versionElement = xdocSystemConfig.SelectSingleNode(xPathToVersion).InnerText;
        try
        {
          // If the binder node is missing the exception skips the profile read too, and earlier
          // values stay.
          Util.Binder = xdocSystemConfig.SelectSingleNode(string.Format("//appSettings/add[@key='{0}']/@value", "binder")).InnerText;
          Util.Profile = xdocSystemConfig.SelectSingleNode(string.Format("//appSettings/add[@key='{0}']/@value", "profile")).InnerText;
        }
        catch { }
        // The merge runs only when the Version strings differ, e.g. system "5.2" against user
        // "5.1"; equal versions go straight to the serial and proxy checks.
        if (!versionElement.Equals(xdocUserConfig.SelectSingleNode(xPathToVersion).InnerText))
        {
          //check for delete_user_config
          XmlNode del = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='delete_user_config']/@value");
          // With delete_user_config true, the user file is replaced by the system copy. The user's
          // serial is kept unless the system holds a different non-empty one.
          if (del != null && Misc.BoolFromString(del.InnerText))
          {
            string serialUID = "";
            string serialTMP = "";
            try
            {
              serialUID = xdocUserConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value;
              serialTMP = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value;
            }
            catch { }
            File.Copy(Path.Combine(Config.ConfigPath, fileName), Path.Combine(Config.GetDefaultConfigPathForUser(), fileName), true);
            xdocUserConfig.Load(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
            xdocUserConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value = serialUID;
            if (!string.IsNullOrEmpty(serialTMP) && !serialTMP.Equals(serialUID))
            {
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value = serialTMP;
            }
          }
          //user version is pre 5.0 clear appSettings
          if (!xdocUserConfig.SelectSingleNode(xPathToVersion).InnerText.StartsWith("5"))
          {
            xdocUserConfig.DocumentElement.RemoveChild(xdocUserConfig.SelectSingleNode("//appSettings"));
            xdocUserConfig.DocumentElement.AppendChild(XmlHelper.Child(xdocUserConfig, "appSettings"));
          }
          // Keys missing in the user file are imported with their attributes. Existing keys are
          // overwritten only when the system value is non-empty and differs, so an empty system
          // value keeps the user's value.
          foreach (XmlNode nd in xdocSystemConfig.SelectNodes("//appSettings/add"))
          {
            XmlNode userNode = xdocUserConfig.SelectSingleNode(string.Format("//appSettings/add[@key='{0}']", nd.Attributes["key"].Value));
            if( userNode == null)
            {
              XmlNode ndImport = xdocUserConfig.ImportNode(nd, false);
              xdocUserConfig.SelectSingleNode("//appSettings").AppendChild(ndImport);
            }
            else
            {
              if (!string.IsNullOrEmpty(nd.Attributes["value"].Value) && !userNode.Attributes["value"].Value.Equals(nd.Attributes["value"].Value))
              {
                userNode.Attributes["value"].Value = nd.Attributes["value"].Value;
              }
            }
          }
          // Four size limits of this binding come from the system file; if any node is absent, the
          // exception reaches the outer catch before Save and none of this merge is written.
          xdocUserConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/@maxBufferSize").Value = xdocSystemConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/@maxBufferSize").Value;
          xdocUserConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/@maxBufferPoolSize").Value = xdocSystemConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/@maxBufferPoolSize").Value;
          xdocUserConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/@maxReceivedMessageSize").Value = xdocSystemConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/@maxReceivedMessageSize").Value;
          xdocUserConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/readerQuotas/@maxStringContentLength").Value = xdocSystemConfig.SelectSingleNode("//binding[@name='eValidatorRegServiceSoap']/readerQuotas/@maxStringContentLength").Value;
          xdocUserConfig.Save(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
        }
        //serial synch
        try
        {
          // Runs on every start: a non-empty system serial that differs from the user's replaces
          // it and saves.
          string serialUID = xdocUserConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value;
          string serialTMP = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value;
          if (!string.IsNullOrEmpty(serialTMP) && !serialTMP.Equals(serialUID))
          {
            xdocUserConfig.SelectSingleNode("//appSettings/add[@key='serial_number']/@value").Value = serialTMP;
            xdocUserConfig.Save(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
          }
        }
        catch { }
        //proxy_mode
        try
        {
          // Same rule as the serial, applied to the tracking mode key.
          string userTrackingMode = xdocUserConfig.SelectSingleNode("//appSettings/add[@key='p_ectd_tracking_mode']/@value").Value;
          string systemTrackingMode = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='p_ectd_tracking_mode']/@value").Value;
          if (!string.IsNullOrEmpty(systemTrackingMode) && !systemTrackingMode.Equals(userTrackingMode))
          {
            xdocUserConfig.SelectSingleNode("//appSettings/add[@key='p_ectd_tracking_mode']/@value").Value = systemTrackingMode;
            xdocUserConfig.Save(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
          }
        }
        catch  {   }
        try
        {
          // Only a user file with no system.net section gets the system's section, deep-copied and
          // saved; an existing user section is left alone. If the system file also lacks it,
          // ImportNode throws and the catch skips the proxy copy.
          XmlNode userSystemNet = xdocUserConfig.SelectSingleNode("//system.net");
          if (userSystemNet == null)
          {
            XmlNode xml_remove = xdocUserConfig.SelectSingleNode("//system.net");
            if (xml_remove != null)
              xml_remove.ParentNode.RemoveChild(xml_remove);
            XmlNode sharedSystemNet = xdocSystemConfig.SelectSingleNode("//system.net");
            XmlNode xmlNode = xdocUserConfig.ImportNode(sharedSystemNet, true);
            xdocUserConfig.SelectSingleNode("//configuration").AppendChild(xmlNode);
            xdocUserConfig.Save(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));

            // With proxy_common true, the proxy password is copied only when the system value is
            // non-empty, while the other proxy keys are copied unconditionally.
            XmlNode use = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_common']/@value");
            bool useproxy = use != null && Misc.BoolFromString(use.Value);
            if (useproxy)
            {
              var xUser = xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_user']/@value").Value;
              var xPasso = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_password']/@value").Value;
              if (!string.IsNullOrEmpty(xUser))
                xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_user']/@value").Value = xUser;
              if (!string.IsNullOrEmpty(xPasso))
                xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_password']/@value").Value = xPasso;

              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_encrypt_password']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_encrypt_password']/@value").Value;
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_url']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_url']/@value").Value;
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_domain']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_domain']/@value").Value;
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_bypass']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_bypass']/@value").Value;
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_show_dialog_on_start']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_show_dialog_on_start']/@value").Value;
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_use_default_credentials']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_use_default_credentials']/@value").Value;
              xdocUserConfig.SelectSingleNode("//appSettings/add[@key='proxy_password_cert_store']/@value").Value = xdocSystemConfig.SelectSingleNode("//appSettings/add[@key='proxy_password_cert_store']/@value").Value;
              xdocUserConfig.Save(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));
            }
          }
        }
        catch
        { }
      }
      catch {  }
      // Reads the per-user file whether or not the merge above succeeded.
      Config.ReadConfig(Path.Combine(Config.GetDefaultConfigPathForUser(), fileName));

      // Builds the old-name path in the user folder by swapping the file name; its content was
      // already copied over system.config above, and a failed delete is ignored.
      string xPathOld = Path.Combine(Config.GetDefaultConfigPathForUser(), fileName).Replace(fileName, "evalidator.exe.config");
      if (File.Exists(xPathOld))
      {
        try
        {
          File.Delete(xPathOld);
        }
        catch { }
      }
    }
  }
}
