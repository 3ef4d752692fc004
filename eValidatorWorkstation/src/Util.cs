/*
 * Holds the workstation's process-wide settings as static properties and fills them in stages.
 * InitSettings parses the command line, resolves the configuration folder, reads system.config and
 * builds the fonts. InitConfig then copies app settings into the properties, and
 * ApplyCommandLineParams overrides them with switches when it runs afterwards. SaveConfig writes
 * chosen properties back to the per-user system.config one key at a time. Other helpers use
 * license data and isolated storage to decide whether a profile or binder may load, decrypt
 * profile XML, push proxy values into the proxy assembly and compare version strings. InitSettings
 * must run first, because it creates the collections the later steps add to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using ProxyAssembly;

namespace eValidatorWorkstation
{
    /// <summary>
    /// Every member is static, so all callers in the process share one set of these values.
    /// </summary>
    internal static class Util
    {
        #region Properties

        //Param: StartRun.cs
        public static string Binder { get; set; }
        //Param: StartRun.cs
        public static string Profile { get; set; }

        /// <summary>
        /// Filled by InitConfig from the '|'-separated "recent_profiles" setting and joined back
        /// with '|' by SaveConfig.
        /// </summary>
        public static List<string> MostRecentProfiles { get; set; }

        public static bool IsAdvancedRuleEditing { get; set; }

        internal static bool IsDirtyProfile = false;

        /// <summary>
        /// Set only by the "auto_start" or "autostart" switch; it is neither read from nor written
        /// to system.config.
        /// </summary>
        public static bool IsAutoStart { get; set; }

        /// <summary>
        /// Stored under the config key "report_compress", which is also the switch that forces it
        /// to true.
        /// </summary>
        public static bool IsCompressReportsToZip { get; set; }
        /// <summary>
        /// Uses "config_key_report_copyziptoapp" both as the config key and as the switch name.
        /// </summary>
        public static bool IsCopyZipFileToAppFolder { get; set; }

        public static bool IsKeepXmlReports { get; set; }

        public static bool IsUseOldStylesheet { get; set; }

        public static bool IsOfflineValidation { get; set; }

        /// <summary>
        /// The switches "report_no_date_time_folder" and "nodatetimefolder" are applied after
        /// "report_create_date_time_folder", so passing both kinds leaves this false.
        /// </summary>
        public static bool IsCreateDateTimeFolder { get; set; }

        public static bool IsPromptProtectedChanges { get; set; }

        /// <summary>
        /// Read from the "no_prompt" setting and switch.
        /// </summary>
        public static bool IsPromptUserDisabled { get; set; }

        public static bool IsAutoClose { get; set; }

        /// <summary>
        /// Read from the "no_save" setting and switch.
        /// </summary>
        public static bool IsExitWithoutSaving { get; set; }

        /// <summary>
        /// InitSettings sets "en-US" as a placeholder; InitConfig and ApplyCommandLineParams
        /// replace it with the configured or switched value passed through
        /// I18N.MapLanguageToDefaultCulture.
        /// </summary>
        public static string Culture { get; set; }
        public static string ConfigPath { get; set; }

        public static string ApplicationPath { get; set; }

        public static string ReportFolder { get; set; }

        public static string AltRootFolder { get; set; }

        public static string SerialNo { get; set; }

        /// <summary>
        /// -1 is both the value InitSettings assigns and the default InitConfig uses when
        /// "max_threads" is missing; a switch value that fails Convert.ToInt32 leaves the earlier
        /// value in place.
        /// </summary>
        public static int MaxThreads { get; set; }

        /// <summary>
        /// Same rules as MaxThreads, using the key and switch "max_cache_count".
        /// </summary>
        public static int MaxCache { get; set; }

        public static bool ShowThreads { get; set; }

        /// <summary>
        /// Kept as a string; InitConfig turns an empty value into "0000", but a later
        /// "initial_sequence_number" switch is copied as given.
        /// </summary>
        public static string InitialSequenceNumber { get; set; }

        public static bool ShowRedGreenHelper { get; set; }

        public static bool PromptBeforeTrigger { get; set; }

        public static string ProfileForAutoDetection { get; set; }

        public static bool UseAutoDetection { get; set; }

        public static bool UseBaselineOptimization { get; set; }

        /// <summary>
        /// Default 997 by 760 when the config has no "main_window_width" or "main_window_height";
        /// the switches with those names override it.
        /// </summary>
        public static int MainWindowWidth { get; set; }
        public static int MainWindowHeight { get; set; }

        /// <summary>
        /// Parsed and saved like MostRecentProfiles, under the key "recent_apps".
        /// </summary>
        public static List<string> MostRecentApps { get; set; }
        /// <summary>
        /// Read from "max_recent_apps" with a default of 10.
        /// </summary>
        public static int MaxRecentApps { get; set; }

        public static bool ProfileExpired { get; set; }

        public static string ProxyUrl { get; set; }
        public static string ProxyDomain { get; set; }
        public static string ProxyUser { get; set; }
        /// <summary>
        /// SaveConfig writes this back only when it contains "/!!!/"; otherwise the stored value is
        /// left as it was.
        /// </summary>
        public static string ProxyPassword { get; set; }
        public static bool ProxyBypass { get; set; }
        public static bool ProxyEncryptPassword { get; set; }
        public static bool ProxyShowDialogOnStart { get; set; }
        public static bool ProxyUseDefaultCredentials { get; set; }

        /// <summary>
        /// Keys keep their "p_" or "r_" prefix.
        /// </summary>
        public static Dictionary<string, string> CustomSettings { get; set; }
        /// <summary>
        /// Keys are stored with the "set_param_" prefix removed, e.g. "set_param_mode" becomes
        /// "mode".
        /// </summary>
        public static Dictionary<string, string> CustomParams { get; set; }
        /// <summary>
        /// Receives the value, not the key, of each switch whose name starts with "enable_item".
        /// </summary>
        public static List<string> CustomEnable { get; set; }
        public static List<string> CustomDisable { get; set; }
        /// <summary>
        /// Keys have "set_severity_" removed; values are the switch text converted to int.
        /// </summary>
        public static Dictionary<string, int> CustomSeverity { get; set; }

        public static LicenseLevel LicenseLevel { get; set; }

        /// <summary>
        /// Keys 0 to 9, each one pixel larger than the last, built once by CreateFonts.
        /// </summary>
        internal static Dictionary<int, Font> Fonts = new Dictionary<int, Font>();

        internal static int CurrentFontSize = 0;

        internal static int CurrentFontSizeDiagram = 0;

        /// <summary>
        /// Maps switch names, without their leading '/', to the text after '=' or ':', or to an
        /// empty string for a bare switch.
        /// </summary>
        internal static Hashtable CommandLineArgs { get; set; }

        public static string EndpointAddress_RegSvc { get; set; }
        public static string EndpointAddress_VersionSvc { get; set; }

        public static bool IsAbortStart { get; set; }

        /// <summary>
        /// Filled by GetLocalizations from the list I18N reports as available.
        /// </summary>
        public static Dictionary<string, string> Localizations { get; set; }
        #endregion

        #region Config

        /// <summary>
        /// Resets every collection, so it must come before InitConfig and ApplyCommandLineParams,
        /// which add to them without creating them.
        /// </summary>
        public static void InitSettings(String[] args)
        {
            CustomSettings = new Dictionary<string, string>();
            CustomParams = new Dictionary<string, string>();
            CustomDisable = new List<string>();
            CustomEnable = new List<string>();
            CustomSeverity = new Dictionary<string, int>();
            Localizations = new Dictionary<string, string>();

            MaxThreads = -1;
            MaxCache = -1;

            // Must run before the "config" check below, because it is what fills CommandLineArgs.
            ReadCommandLineParams(args);

            //First: guess default path from setup and set i.e. in TEMP folder!
            String ldp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!ldp.EndsWith("\\")) ldp += "\\";
            // Sets the machine-wide custom config folder under the common application data
            // directory.
            Config.ConfigPathCustom = Path.Combine(ldp, "ZALVAVIA Life Sciences\\eValidator");


            // A default config path is computed only when none has been set yet.
            if (String.IsNullOrEmpty(Config.ConfigPath))
                Config.GetDefaultConfigPath(null);
            // A "/config=folder" switch wins over the default, and system.config is then read from
            // that folder.
            if (CommandLineArgs.ContainsKey("config"))
                Config.ConfigPath = (String)CommandLineArgs["config"];

            Logg.LogFile = null;

            //Read from file
            Config.ReadConfig(Path.Combine(Config.ConfigPath, "system.config"));
            
            // Runs after ReadConfig because it reads "workstation_font_family" from the loaded
            // settings.
            CreateFonts();

            // Temporary value; InitConfig sets the real culture before calling I18N.Init.
            Culture = "en-US"; 

            MostRecentProfiles = new List<string>();
            MostRecentApps = new List<string>();

            // Copies the resolved folder so callers can read it without going through Config.
            ConfigPath = Config.ConfigPath;
        }

        /// <summary>
        /// Copies every known app setting into its property, pushes the proxy values out, collects
        /// custom keys and recent lists, and finally initialises I18N with the chosen culture.
        /// </summary>
        public static void InitConfig()
        {

            // Any failure here, including Add throwing on a duplicate key, is swallowed, leaving
            // Localizations with whatever was added before the failure.
            try
            {
                GetLocalizations();
            }
            catch { }

            // Binder and Profile are taken from the config only when something has already left
            // them empty.
            if (String.IsNullOrEmpty(Binder))
                Binder = Config.GetAppSetting("binder", "");
            if (String.IsNullOrEmpty(Profile))
                Profile = Config.GetAppSetting("profile", "");
            ReportFolder = Config.GetAppSetting("report", "");
            Culture = Config.GetAppSetting("culture", "");
            // Normalises the configured language through I18N before use, as
            // ApplyCommandLineParams also does.
            Culture = I18N.MapLanguageToDefaultCulture(Culture);
            ApplicationPath = Config.GetAppSetting("application", "");
            IsCompressReportsToZip = Config.GetAppSetting<bool>("report_compress", false);
            IsCopyZipFileToAppFolder = Config.GetAppSetting<bool>("config_key_report_copyziptoapp", false);
            IsKeepXmlReports = Config.GetAppSetting<bool>("report_keep_xml", false);
            IsOfflineValidation = Config.GetAppSetting<bool>("offline_validation", false);
            IsUseOldStylesheet = Config.GetAppSetting<bool>("report_use_old_stylesheet", false);
            IsCreateDateTimeFolder = Config.GetAppSetting<bool>("report_create_date_time_folder", false);
            IsAdvancedRuleEditing = Config.GetAppSetting<bool>("advanced_rule_editing", false);
            SerialNo = Config.GetAppSetting<string>("serial_number", "");
            InitialSequenceNumber = Config.GetAppSetting<string>("initial_sequence_number", "");
            IsPromptProtectedChanges = Config.GetAppSetting<bool>("prompt_protected_profile_changes", false);
            MaxThreads = Config.GetAppSetting<int>("max_threads", -1);
            MaxCache = Config.GetAppSetting<int>("max_cache_count", -1);
            ShowThreads = Config.GetAppSetting<bool>("show_threads", false);
            ShowRedGreenHelper = Config.GetAppSetting<bool>("show_red_green_blindness_helper", false);
            IsAutoClose = Config.GetAppSetting<bool>("auto_close", false);
            IsPromptUserDisabled = Config.GetAppSetting<bool>("no_prompt", false);
            IsExitWithoutSaving = Config.GetAppSetting<bool>("no_save", false);
            PromptBeforeTrigger = Config.GetAppSetting<bool>("prompt_before_starting_triggered_profile", false);
            ProfileForAutoDetection = Config.GetAppSetting<string>("profile_for_auto_detection", "");
            UseAutoDetection = Config.GetAppSetting<bool>("use_auto_detection", false);
            UseBaselineOptimization = Config.GetAppSetting<bool>("use_baseline_optimization", false);
            MainWindowWidth = Config.GetAppSetting<int>("main_window_width", 997);
            MainWindowHeight = Config.GetAppSetting<int>("main_window_height", 760);
            AltRootFolder = Config.GetAppSetting<string>("alt_root_folder", "");
            MaxRecentApps = Config.GetAppSetting<int>("max_recent_apps", 10);
            ProxyUrl = Config.GetAppSetting<string>("proxy_url", "");
            ProxyDomain = Config.GetAppSetting<string>("proxy_domain", "");
            ProxyUser = Config.GetAppSetting<string>("proxy_user", "");
            ProxyPassword = Config.GetAppSetting<string>("proxy_password", "");
            // The four proxy flags default to true, unlike the other boolean settings, which
            // default to false.
            ProxyBypass = Config.GetAppSetting<bool>("proxy_bypass", true);
            ProxyEncryptPassword = Config.GetAppSetting<bool>("proxy_encrypt_password", true);
            ProxyShowDialogOnStart = Config.GetAppSetting<bool>("proxy_show_dialog_on_start", true);
            ProxyUseDefaultCredentials = Config.GetAppSetting<bool>("proxy_use_default_credentials", true);
            // Called here so the proxy assembly already holds the configured values by the time
            // InitConfig returns.
            SetProxy();

            // Guarantees a non-empty starting sequence number when the config has none.
            if (String.IsNullOrEmpty(InitialSequenceNumber))
                InitialSequenceNumber = "0000";

            // Scans every app setting key: "p_"/"r_" keys go into CustomSettings whole, and
            // "set_param_" keys go into CustomParams with the prefix removed.
            foreach (string s in Config.GetAppSettings())
            {
                string v = Config.GetAppSetting(s);
                if ((s.StartsWith("p_") || s.StartsWith("r_")) && !CustomSettings.ContainsKey(s))
                {
                    CustomSettings.Add(s, v);
                }
                if (s.StartsWith("set_param_") && !CustomParams.ContainsKey(s))
                {
                    CustomParams.Add(s.Substring("set_param_".Length), v);
                }
            }

            // Split always yields at least one element, so an empty setting gives [""]; e.g.
            // "a|b|" gives ["a","b",""], and the trailing empty entry is then removed, leaving
            // ["a","b"].
            MostRecentProfiles.AddRange(Config.GetAppSetting<string>("recent_profiles", "").Split('|'));
            if (MostRecentProfiles != null && MostRecentProfiles.Any())
            {
                if (String.IsNullOrEmpty(MostRecentProfiles.Last()))
                    MostRecentProfiles.RemoveAt(MostRecentProfiles.Count-1);
            }

            // Same trimming as for the profiles: only a trailing empty entry is dropped, and empty
            // entries in the middle remain.
            MostRecentApps.AddRange(Config.GetAppSetting<string>("recent_apps", "").Split('|'));
            if (MostRecentApps != null && MostRecentApps.Any())
            {
                if (String.IsNullOrEmpty(MostRecentApps.Last()))
                    MostRecentApps.RemoveAt(MostRecentApps.Count - 1);
            }

            // Runs last, after Culture has its final value from the config.
            I18N.Init(Culture);
        }

        /// <summary>
        /// Returns a display name for a profile file by loading its XML, decrypting it when needed,
        /// and passing the file name and the root "name" attribute to I18N.L10NEx; any load or
        /// lookup failure returns the path unchanged.
        /// </summary>
        public static string GetProfileName(string path)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(path);
                // An "EncryptedData" root marks an encrypted profile; if decryption fails, the
                // error is logged and the name is read from the document as it stands.
                if (xDoc.DocumentElement.Name.Equals("EncryptedData"))
                {
                    try
                    {
                        DecryptProfile(xDoc);
                    }
                    catch (Exception exc)
                    {
                        Logg.Exc(exc);
                    }
                }
                // Stays empty when the root has no "name" attribute.
                string name = "";
                if (xDoc.DocumentElement.Attributes["name"] != null)
                {
                    name = xDoc.DocumentElement.Attributes["name"].Value;
                }
                return I18N.L10NEx(Path.GetFileName(path), name);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Picks the configured font family, or the default control font if the name is empty or
        /// FontFamily rejects it, and builds ten pixel-unit fonts. A second call would throw,
        /// because the keys 0 to 9 already exist.
        /// </summary>
        private static void CreateFonts()
        {
            FontFamily font = Control.DefaultFont.FontFamily;
            String fontName = Config.GetAppSetting<string>("workstation_font_family", "");
            if (!String.IsNullOrEmpty(fontName))
            {
                try
                {
                    font = new FontFamily(fontName);
                }
                catch (Exception exc)
                {
                    font = Control.DefaultFont.FontFamily;
                    Logg.Exc(exc);
                }
            }
            // Sizes run from DefaultFont.Size + 3 to + 12 pixels; with a default size of 8.25,
            // index 0 is 11.25 px and index 9 is 20.25 px.
            Fonts.Add(0, new Font(font, Control.DefaultFont.Size + 3, GraphicsUnit.Pixel));
            Fonts.Add(1, new Font(font, Control.DefaultFont.Size + 4, GraphicsUnit.Pixel));
            Fonts.Add(2, new Font(font, Control.DefaultFont.Size + 5, GraphicsUnit.Pixel));
            Fonts.Add(3, new Font(font, Control.DefaultFont.Size + 6, GraphicsUnit.Pixel));
            Fonts.Add(4, new Font(font, Control.DefaultFont.Size + 7, GraphicsUnit.Pixel));
            Fonts.Add(5, new Font(font, Control.DefaultFont.Size + 8, GraphicsUnit.Pixel));
            Fonts.Add(6, new Font(font, Control.DefaultFont.Size + 9, GraphicsUnit.Pixel));
            Fonts.Add(7, new Font(font, Control.DefaultFont.Size + 10, GraphicsUnit.Pixel));
            Fonts.Add(8, new Font(font, Control.DefaultFont.Size + 11, GraphicsUnit.Pixel));
            Fonts.Add(9, new Font(font, Control.DefaultFont.Size + 12, GraphicsUnit.Pixel));
        }

        /// <summary>
        /// Dictionary.Add throws if a key is already present, so this adds to a freshly created
        /// Localizations only once.
        /// </summary>
        public static void GetLocalizations()
        {
            foreach (KeyValuePair<string, string> pair in I18N.GetAvailableLocalizations(""))
            {
                Localizations.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Builds "version - license type - expiration - info text", where the license type text is
        /// localised through the "i18n_lictype_" prefix plus the license type name.
        /// </summary>
        internal static string GetStatusBarText()
        {
            string statusPart1 = Config.SystemVersion;
            statusPart1 += " - " + I18N.L10N("i18n_lictype_" + EngineContainer.LicenseData.LicenseType.ToString());
            // DateTime.MaxValue stands for no expiry, and that segment is then left out.
            if (!EngineContainer.LicenseData.ExpirationDate.Equals(DateTime.MaxValue))
            {
                statusPart1 += " - " + I18N.L10N("i18n_license_expiration") + EngineContainer.LicenseData.ExpirationDate.ToString();
            }
            statusPart1 += " - " + EngineContainer.LicenseData.LicenseInfoText;
            return statusPart1;
        }

        /// <summary>
        /// Returns true when the license is activated and enables profile switching. Otherwise it
        /// checks isolated storage: an empty store allows the load, and a non-empty one allows it
        /// only if it holds a file named path.GetMD5FromFile(), the same name UpdateIsolatedStorage
        /// creates.
        /// </summary>
        public static bool CanLoadBinder(string path)
        {
            if (EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_profile_switching")))
            {
                //Valid if profile switching is licensed
                return true;
            }
            else
            {
                //Valid if profile switching is for some reason not licensed, but profile switching lock is not activated at all.
                IsolatedStorageFile isoFile = IsolatedStorageHandler.Form1.Get(Config.GetAppSetting<bool>("use_machine_isolated_storage", false));
                // An empty store means nothing has been recorded yet, so the first load is
                // allowed.
                string[] fileNames = isoFile.GetFileNames("*.*");
                if (fileNames.Length > 0)
                {
                    //See if surrent profile/binder has been loaded before. If not return false.
                    fileNames = isoFile.GetFileNames(path.GetMD5FromFile());
                    // Once any file is recorded, only a path whose name matches an existing entry
                    // passes.
                    if (fileNames.Length==0) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns true while the unlicensed isolated store is still empty, meaning nothing has
        /// been recorded, and false when profile switching is licensed.
        /// </summary>
        public static bool IsBasicVirgin()
        {
            if (EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_profile_switching")))
            {
                //Not virgin (i.e. can't load until profile name is set)
                return false;
            }
            else
            {
                // A failure to open or list the store is treated as an empty store, so the method
                // returns true.
                try
                {
                    //Valid if profile switching is for some reason not licensed, but profile switching lock is not activated at all.
                    IsolatedStorageFile isoFile = IsolatedStorageHandler.Form1.Get(Config.GetAppSetting<bool>("use_machine_isolated_storage", false));
                    string[] fileNames = isoFile.GetFileNames("*.*");
                    return fileNames.Length == 0;
                }
                catch
                {
                    //most probabloy no write access rights
                    return true;
                }
            }            
        }
        /// <summary>
        /// Records a profile or binder for the unlicensed case by creating, or truncating, an empty
        /// isolated-storage file named path.GetMD5FromFile(). Both branches return true.
        /// </summary>
        internal static bool UpdateIsolatedStorage(string profileOrBinder)
        {
            //Has it already been loaded?
            if (EngineContainer.LicenseData.IsActivated && Misc.BoolFromString(EngineContainer.LicenseData.GetLicenseValue("lickey_feature_profile_switching")))
            {
                //Valid if profile switching is licensed
                return true;
            }
            else
            {
                IsolatedStorageFile isoFile = IsolatedStorageHandler.Form1.Get(Config.GetAppSetting<bool>("use_machine_isolated_storage", false));
                IsolatedStorageFileStream outFile = new IsolatedStorageFileStream(profileOrBinder.GetMD5FromFile(), FileMode.Create, isoFile);
                return true;
            }
        }

        /// <summary>
        /// Compares running version number with version number provided in parameter
        /// </summary>
        /// <param name="v">Version number to compare with</param>
        /// <returns>True if version number is smaller than provided version number, i.e. newer version is available. False in all other cases.</returns>
        internal static bool IsNewerVersion(string v)
        {
            // Any failure, such as a non-numeric part or v having more parts than the running
            // version, ends in the false return below.
            try
            {
                // Compares part by part from left to right, and the first differing part decides;
                // e.g. v "2.1.0" against running "2.0.5" returns true at the second part.
                string[] arrV = v.Split('.');
                string[] arrS = Config.SystemVersionRaw.Split('.');
                
                //Major-Minor-Build-Revision
                for (int i = 0; i < arrV.Length; i++)
			    {
			        //Newer version, update is available - exit!
                    if (Convert.ToInt32(arrV[i]) > Convert.ToInt32(arrS[i])) return true;
                    
                    //Older version... No update necessary - exit with false!
                    if (Convert.ToInt32(arrV[i]) < Convert.ToInt32(arrS[i])) return false;
                }
            }
            catch
            {
            }
            // Reached when every compared part is equal, e.g. "2.1" against "2.1.3", or when an
            // exception was caught.
            return false;
        }

        /// <summary>
        /// Only "Severity" yields values: the full severity names from the main form's presenter.
        /// Any other name returns an empty list.
        /// </summary>
        public static List<String> GetStandardValuesForSetting(String name)
        {
            List<String> ret = new List<String>();
            if (name.Equals("Severity"))
            {
                foreach (Severity s in MainForm.GetStaticPresenter().GetSeveritiesFull(null))
                {
                    ret.Add(s.Name);
                }
            }
            return ret;
        }

        /// <summary>
        /// Decrypts selected xDoc, if it is an encrypted profile. If xDoc is no encrypted profile, it returns false immidately.
        /// </summary>
        /// <param name="xDoc">xDoc to decrypt.</param>
        /// <returns>True if decryption was successful, false if xDoc is no encrypted profile.</returns>
        /// <exception cref="Exception">Thrown when profile is encrypted and NOT licensed.</exception>
        public static bool DecryptProfile(XmlDocument xDoc)
        {
            // Unencrypted documents return false before any license lookup.
            if (!EncryptDecrypt_KeyBased.IsEncrypted(xDoc)) return false;

            // Every exception in this block, including the two "no key" exceptions thrown below,
            // is rethrown as the "wrong key" message with the original kept as InnerException.
            try
            {
                //Load encrypted profile if license is capable to encrypt/decrypt profiles and keys.
                SecureString encAlg;
                try
                {
                    // If the license lookup throws, the algorithm falls back to "aes".
                    encAlg = EngineContainer.LicenseData.GetLicenseValueSecured("lickey_secured_alg");
                }
                catch { encAlg = EncryptDecrypt_KeyBased.StringToSecureString("aes"); }

                // A null algorithm from the license leads to the "no key" exception.
                if (encAlg != null)
                {
                    string encAlgString = encAlg.SecureStringToString();
                    // The key container from the license is assigned before decrypting, so both
                    // the AES and RSA paths use it.
                    EncryptDecrypt_KeyBased.KeyContainerXml = EngineContainer.LicenseData.GetLicenseValueSecured("lickey_secured_key_container");

                    // The algorithm name is matched case-insensitively; names other than "aes" and
                    // "rsa" are rejected.
                    if (encAlgString.Equals("aes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        EncryptDecrypt_KeyBased.Decrypt_AES(xDoc);
                    }
                    else if (encAlgString.Equals("rsa", StringComparison.InvariantCultureIgnoreCase))
                    {
                        EncryptDecrypt_KeyBased.Decrypt_RSA(xDoc, null);
                    }
                    else
                        throw (new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_no_key")));
                }
                else throw (new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_no_key")));
            }
            catch (Exception e)
            {
                throw (new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_wrong_key"), e));
            }
            // Reached only when one of the two decrypt calls returned without throwing.
            return true;
        }

        /// <summary>
        /// Set proxy based on eval_workstation.config or Util-Settings
        /// </summary>
        public static void SetProxy()
        {
            // Copies the Util proxy values into the static MyProxy; the certificate store name is
            // read straight from the config, not from a Util property.
            ProxyAssembly.MyProxy.IsProxyBypass = Util.ProxyBypass;
            ProxyAssembly.MyProxy.ProxyCertStore = Config.GetAppSetting<string>("proxy_password_cert_store", "");
            ProxyAssembly.MyProxy.ProxyDomain = Util.ProxyDomain;
            ProxyAssembly.MyProxy.ProxyPassword = Util.ProxyPassword;
            ProxyAssembly.MyProxy.ProxyUrl = Util.ProxyUrl;
            ProxyAssembly.MyProxy.ProxyUser = Util.ProxyUser;
            // Builds the SecureString one character at a time from the plain-text password just
            // assigned.
            SecureString ss = new SecureString();
            var pw = ProxyAssembly.MyProxy.ProxyPassword;
            for (Int32 i = 0; i < pw.Length; i++)
            {
                ss.AppendChar(pw[i]);
            }
            ProxyAssembly.MyProxy.PW = ss;
            ProxyAssembly.MyProxy.UseConfig = false;
        }

        public static void SaveConfig(string key, string value)
        {
            // Null is stored as an empty string.
            if (value == null) value = "";
            // The per-user system.config that StartUp points the AppDomain at, named here since Mono
            // ignores that redirection.
            var appCfg = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Config.GetDefaultConfigPathForUser(), "system.config") }, ConfigurationUserLevel.None);

            // Adds the key if it is missing, then assigns its value, so existing and new keys end
            // the same way.
            if (appCfg.AppSettings.Settings[key] == null)
            {
                appCfg.AppSettings.Settings.Add(key, value);
            }
            appCfg.AppSettings.Settings[key].Value = value;
            // Saves only the modified settings to the mapped per-user file; each call opens and
            // saves that file again.
            appCfg.Save(ConfigurationSaveMode.Modified);

            // Refreshes the cached appSettings section so later reads through ConfigurationManager
            // see the new value.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Writes the current settings to the user's system.config, one save per key.
        /// </summary>
        public static void SaveConfig()
        {
            // Persists only the keys listed here; settings such as max_threads or the window size
            // are read by InitConfig but not written back.
            SaveConfig("profile", Profile);
            SaveConfig("binder", Binder);
            SaveConfig("culture", Culture);            
            SaveConfig("report", ReportFolder);
            SaveConfig("application", ApplicationPath);
            // Joined with '|' to match the split in InitConfig.
            SaveConfig("recent_profiles", String.Join("|", MostRecentProfiles));
            SaveConfig("report_compress", IsCompressReportsToZip.ToString());
            SaveConfig("config_key_report_copyziptoapp", IsCopyZipFileToAppFolder.ToString());
            SaveConfig("report_keep_xml", IsKeepXmlReports.ToString());
            SaveConfig("offline_validation", IsOfflineValidation.ToString());
            SaveConfig("report_use_old_stylesheet", IsUseOldStylesheet.ToString());
            SaveConfig("report_create_date_time_folder", IsCreateDateTimeFolder.ToString());
            SaveConfig("serial_number", SerialNo);
            SaveConfig("use_baseline_optimization", UseBaselineOptimization.ToString());
            SaveConfig("prompt_before_starting_triggered_profile", PromptBeforeTrigger.ToString());
            SaveConfig("use_auto_detection", UseAutoDetection.ToString());
            SaveConfig("prompt_before_starting_triggered_profile", PromptBeforeTrigger.ToString());
            SaveConfig("report_compress", IsCompressReportsToZip.ToString());
            SaveConfig("config_key_report_copyziptoapp", IsCopyZipFileToAppFolder.ToString());
            SaveConfig("alt_root_folder", AltRootFolder);
            SaveConfig("recent_apps", String.Join("|", MostRecentApps));
            SaveConfig("proxy_url", ProxyUrl);
            SaveConfig("proxy_domain", ProxyDomain);
            SaveConfig("proxy_user", ProxyUser);
            // Without "/!!!/" in the password, the stored proxy_password entry is left untouched.
            if (ProxyPassword.Contains("/!!!/")) SaveConfig("proxy_password", ProxyPassword);
            SaveConfig("proxy_bypass", ProxyBypass.ToString());
            SaveConfig("proxy_encrypt_password", ProxyEncryptPassword.ToString());
            SaveConfig("proxy_show_dialog_on_start", ProxyShowDialogOnStart.ToString());
            SaveConfig("proxy_use_default_credentials", ProxyUseDefaultCredentials.ToString());
            ConfigurationManager.RefreshSection("appSettings");
        }

        #endregion
        #region Commandline

        /// <summary>
        /// Parses each argument with three alternatives: "/name=value", "/name:value" and a bare
        /// "/name". Alternatives are tried in that order, so "/profile=C:\p.xml" gives name
        /// "profile" and value "C:\p.xml". A bare "/auto_start" gives an empty value, because an
        /// unmatched group's Value is "".
        /// </summary>
        internal static void ReadCommandLineParams(String[] args)
        {
            CommandLineArgs = new Hashtable();
            string regExpCmd = @"(?<argname>/[\w-#\!]+)=(?<argvalue>.+)|" +
                              @"(?<argname>/[\w-#\!]+):(?<argvalue>.+)|(?<argname>/[\w-#\!]+)";

            foreach (string arg in args)
            {
                Logg.Info("Command line switch:" + arg);
                // The match is not anchored, so it finds the first such pattern anywhere in the
                // argument.
                Match m = Regex.Match(arg, regExpCmd);
                if (!m.Success)
                {
                    Logg.Error("Invalid command line switches: " + arg);
                    // The first argument that does not match stops parsing, and all later
                    // arguments are ignored.
                    break;
                }
                // Substring(1) drops the leading '/'; a repeated name overwrites the earlier
                // value.
                CommandLineArgs[m.Groups["argname"].Value.Substring(1)] = m.Groups["argvalue"].Value != null? m.Groups["argvalue"].Value : "";
            }
        }

        /// <summary>
        /// Applies the parsed switches on top of the current settings. Flag switches are tested by
        /// name alone, so "/report_keep_xml=false" still sets IsKeepXmlReports to true.
        /// </summary>
        internal static void ApplyCommandLineParams()
        {
            //Now cull the command line settings, setting global variables;
            if (CommandLineArgs.ContainsKey("application")) ApplicationPath = (String)CommandLineArgs["application"];
            // "index" is checked after "application", so when both are given, "index" sets
            // ApplicationPath.
            if (CommandLineArgs.ContainsKey("index")) ApplicationPath = (String)CommandLineArgs["index"];
            if (CommandLineArgs.ContainsKey("initial_sequence_number"))
                InitialSequenceNumber = (String)CommandLineArgs["initial_sequence_number"];
            // A profile switch clears Binder, so the profile is loaded on its own.
            if (CommandLineArgs.ContainsKey("profile"))
            {
                Profile = (String)CommandLineArgs["profile"];
                Binder = "";
            }
            if (CommandLineArgs.ContainsKey("report")) ReportFolder = (String)CommandLineArgs["report"];
            if (CommandLineArgs.ContainsKey("culture")) Culture = (String)CommandLineArgs["culture"];
            // Runs even without a culture switch, so the value from the config is normalised
            // again.
            Culture = I18N.MapLanguageToDefaultCulture(Culture);
            if (CommandLineArgs.ContainsKey("auto_start")) IsAutoStart = true;
            if (CommandLineArgs.ContainsKey("autostart")) IsAutoStart = true;
            if (CommandLineArgs.ContainsKey("serial_number")) SerialNo = (String)CommandLineArgs["serial_number"];
            if (CommandLineArgs.ContainsKey("prompt_protected_profile_changes")) IsPromptProtectedChanges = true;
            if (CommandLineArgs.ContainsKey("report_keep_xml")) IsKeepXmlReports = true;
            if (CommandLineArgs.ContainsKey("offline_validation")) IsOfflineValidation = true;
            if (CommandLineArgs.ContainsKey("report_use_old_stylesheet")) IsUseOldStylesheet = true;
            if (CommandLineArgs.ContainsKey("report_compress")) IsCompressReportsToZip = true;
            if (CommandLineArgs.ContainsKey("config_key_report_copyziptoapp")) IsCopyZipFileToAppFolder = true;
            if (CommandLineArgs.ContainsKey("report_create_date_time_folder")) IsCreateDateTimeFolder = true;

            if (CommandLineArgs.ContainsKey("alt_root_folder")) AltRootFolder = (string) CommandLineArgs["alt_root_folder"];
            // "alternativeroot" is checked second and wins over "alt_root_folder".
            if (CommandLineArgs.ContainsKey("alternativeroot")) AltRootFolder = (string)CommandLineArgs["alternativeroot"];
            try
            {
                // A value Convert.ToInt32 rejects is ignored, and the earlier value stays.
                if (CommandLineArgs.ContainsKey("max_threads")) MaxThreads = Convert.ToInt32(CommandLineArgs["max_threads"]);
            }
            catch { }
            try
            {
                if (CommandLineArgs.ContainsKey("max_cache_count")) MaxCache = Convert.ToInt32(CommandLineArgs["max_cache_count"]);
            }
            catch { }

            if (CommandLineArgs.ContainsKey("show_threads")) ShowThreads = true;

            if (CommandLineArgs.ContainsKey("no_prompt")) IsPromptUserDisabled = true;
            if (CommandLineArgs.ContainsKey("auto_close")) IsAutoClose = true;
            if (CommandLineArgs.ContainsKey("autoclose")) IsAutoClose = true;
            if (CommandLineArgs.ContainsKey("no_save")) IsExitWithoutSaving = true;

            // Checked after the enabling switch, so a "no folder" switch always wins.
            if (CommandLineArgs.ContainsKey("report_no_date_time_folder")) IsCreateDateTimeFolder = false;
            if (CommandLineArgs.ContainsKey("nodatetimefolder")) IsCreateDateTimeFolder = false;

            if (CommandLineArgs.ContainsKey("show_red_green_blindness_helper")) ShowRedGreenHelper = true;
            if (CommandLineArgs.ContainsKey("prompt_before_starting_triggered_profile")) PromptBeforeTrigger = true;
            if (CommandLineArgs.ContainsKey("profile_for_auto_detection"))
                ProfileForAutoDetection = (string) CommandLineArgs["profile_for_auto_detection"];
            if (CommandLineArgs.ContainsKey("use_auto_detection")) UseAutoDetection = true;
            if (CommandLineArgs.ContainsKey("use_baseline_optimization")) UseBaselineOptimization = true;

            try
            {
                if (CommandLineArgs.ContainsKey("main_window_width")) MainWindowWidth = Convert.ToInt32(CommandLineArgs["main_window_width"]);
            }
            catch { }
            try
            {
                if (CommandLineArgs.ContainsKey("main_window_height")) MainWindowHeight = Convert.ToInt32(CommandLineArgs["main_window_height"]);
            }
            catch { }

            // With auto start and an existing profile file, the binder is cleared so only the
            // profile is loaded.
            if (IsAutoStart)
            {
                //Clear others, if profile is present. i.e. -start -profile= => loads profile only
                if (!String.IsNullOrEmpty(Profile) && File.Exists(Profile))
                {
                    Binder = "";
                }
            }

            // Hashtable order is not defined, so the order of items added to CustomEnable and
            // CustomDisable cannot be relied on.
            foreach (DictionaryEntry entry in CommandLineArgs)
            {
                // Unlike InitConfig, which keeps the first value, switch values here replace
                // values already in the dictionaries.
                if (entry.Key.ToString().StartsWith("p_") || entry.Key.ToString().StartsWith("r_"))
                {
                    if (CustomSettings.ContainsKey(entry.Key.ToString()))
                        CustomSettings[entry.Key.ToString()] = entry.Value.ToString();
                    else
                        CustomSettings.Add(entry.Key.ToString(), entry.Value.ToString());
                }
                if (entry.Key.ToString().StartsWith("set_param_"))
                {
                    if (CustomParams.ContainsKey(entry.Key.ToString().Substring("set_param_".Length)))
                        CustomParams[entry.Key.ToString().Substring("set_param_".Length)] = entry.Value.ToString();
                    else
                        CustomParams.Add(entry.Key.ToString().Substring("set_param_".Length), entry.Value.ToString());
                }
                // Matched by prefix, so "enable_item1" and "enable_item2" each add their value.
                if (entry.Key.ToString().StartsWith("enable_item"))
                {
                    CustomEnable.Add(entry.Value.ToString());
                }
                if (entry.Key.ToString().StartsWith("disable_item"))
                {
                    CustomDisable.Add(entry.Value.ToString());
                }
                if (entry.Key.ToString().StartsWith("set_severity_"))
                {
                    // Values that Misc.IsNumeric rejects are skipped rather than converted.
                    if (!Misc.IsNumeric(entry.Value.ToString()))
                    {
                        continue;
                    }
                    CustomSeverity.Add(entry.Key.ToString().Substring("set_severity_".Length), Convert.ToInt32(entry.Value.ToString()));
                }
            }
        }
        #endregion
    }
}
