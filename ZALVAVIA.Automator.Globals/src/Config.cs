/*
 * Holds process-wide configuration state in static properties. It works out the folder where
 * config and version files live, loads an exe-style .config file into a cache keyed by lower-cased
 * names, and offers typed lookups over that cache. ReadConfig must run before
 * GetAppSetting(string), which throws while the cache is null; the first load also sets up
 * logging. CheckLicense reads version.xml from ConfigPath, so ConfigPath must be set first, either
 * by a path method or by the caller. It verifies the file's signature, records the formatted
 * system version and the release flag, then looks for the calling assembly among the listed
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Resources;
using System.Reflection;
using System.Diagnostics;
using System.Xml;
using System.IO;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Management;
using ICSharpCode.SharpZipLib.Zip;

namespace ZALVAVIA.Automator.Globals
{
    public static class Config
    {
        /// <summary>
        /// Folder that holds version.xml and is the base for the per-user path; the default path
        /// methods fill it only when it is empty, while a redirect or custom path always overwrites
        /// it.
        /// </summary>
        public static string ConfigPath { get; set; }
        public static string ConfigFilePath { get; set; }
        /// <summary>
        /// When set, it wins over the ProgramData default in both default path methods, and its
        /// last folder name renames the per-user folder.
        /// </summary>
        public static string ConfigPathCustom { get; set; }
        /// <summary>
        /// Cache of settings keyed by lower-cased name; null means not loaded, which
        /// GetAppSetting(string) treats as an error and GetAppSettings treats as empty.
        /// </summary>
        private static Dictionary<string, string> AppSettings { get; set; }
        public static System.Configuration.Configuration ConfigSettings { get; set; }
        /// <summary>
        /// Indicates the system version if running on a licensed system, based on version.xml 
        /// </summary>
        public static string SystemVersion { get; set; }
        /// <summary>
        /// The version attribute of versions/system exactly as written, unlike the normalised
        /// SystemVersion.
        /// </summary>
        public static string SystemVersionRaw { get; set; }
        /// <summary>
        /// Set by GetFormattedSystemVersion(XmlNode) from the isFinal attribute; it stays unchanged
        /// when that attribute cannot be read.
        /// </summary>
        public static bool IsReleaseBuild { get; set; }

        /// <summary>
        /// From where to load the .config file for the executing assembly.
        /// </summary>
        /// <returns>Configuration path for local file or redirect</returns>
        public static string GetDefaultConfigPath(string redirectPath = null)
        {
            // Precedence is a redirect path first, then ConfigPathCustom, then the common
            // ProgramData folder; the first two overwrite ConfigPath, the third fills it only when
            // empty.
            if (string.IsNullOrEmpty(redirectPath) && string.IsNullOrEmpty(ConfigPathCustom))
            {
                string s = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!s.EndsWith("\\")) s += "\\";
                // For example, "C:\ProgramData" becomes "C:\ProgramData\ZALVAVIA Life
                // Sciences\Automator\", which always ends with a separator.
                s = System.IO.Path.Combine(s, "ZALVAVIA Life Sciences\\Automator\\");
                if (string.IsNullOrEmpty(ConfigPath)) ConfigPath = s;
                return s;
            }
            else
            {
                if (!string.IsNullOrEmpty(redirectPath))
                {
                    ConfigPath = redirectPath;
                    return redirectPath;
                }

                ConfigPath = ConfigPathCustom;
                return ConfigPathCustom;
            }
        }

        /// <summary>
        /// Uses the same precedence as GetDefaultConfigPath, except that a context of "[ev]",
        /// compared case-insensitively, picks the eValidator folder; any other context, including
        /// empty, gives Automator. A null context throws on the default branch because of ToLower.
        /// </summary>
        public static string GetDefaultConfigPathByContext(string context, string redirectPath = null)
        {
            if (string.IsNullOrEmpty(redirectPath) && string.IsNullOrEmpty(ConfigPathCustom))
            {
                string s = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!s.EndsWith("\\")) s += "\\";
                if (context.ToLower().Equals("[ev]"))
                {
                    s = System.IO.Path.Combine(s, "ZALVAVIA Life Sciences\\eValidator\\");
                }
                else
                {
                    s = System.IO.Path.Combine(s, "ZALVAVIA Life Sciences\\Automator\\");
                }
                if (string.IsNullOrEmpty(ConfigPath)) ConfigPath = s;
                return s;
            }
            else
            {
                if (!string.IsNullOrEmpty(redirectPath))
                {
                    ConfigPath = redirectPath;
                    return redirectPath;
                }

                ConfigPath = ConfigPathCustom;
                return ConfigPathCustom;
            }
        }

        /// <summary>
        /// Returns the description attribute of the executing assembly.
        /// </summary>
        /// <returns>assembly description</returns>
        public static string GetEngineAssemblyDescription()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            AssemblyDescriptionAttribute attr = (AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyDescriptionAttribute));
            // GetExecutingAssembly is the assembly holding this class; when it has no description
            // attribute, attr is null and this line throws NullReferenceException.
            return attr.Description;
        }

        /// <summary>
        /// Returns a key value from the <appSettings> section of a
        /// .config file as a string.
        /// </summary>
        /// <returns>Returns string value or null.</returns>
        public static string GetAppSetting(string appSettingName)
        {
            if (AppSettings == null)
                throw new Exception("Configuration not initialized!");

            // Lookup ignores case because keys are stored lower-cased; a null, empty or unknown
            // name yields null rather than throwing.
            return (!string.IsNullOrEmpty(appSettingName) && AppSettings.ContainsKey(appSettingName.ToLower())) ? AppSettings[appSettingName.ToLower()] : null;
        }

        /// <summary>
        /// Returns a key value from the <appSettings> section of a
        /// .config file as a string.
        /// </summary>
        /// <returns>value</returns>
        public static T GetAppSetting<T>(string appSettingName, T defaultValue = default(T))
        {
            try
            {
                string strValue = GetAppSetting(appSettingName);
                // For bool, yes/no and 1/0 are rewritten to true/false before conversion; for
                // example "Yes" becomes "yes" and then "true". The replacements act on substrings
                // anywhere in the value.
                if (!string.IsNullOrEmpty(strValue) && typeof(T) == typeof(bool))
                    strValue = strValue
                        .ToLowerInvariant()
                        .Replace("yes", "true")
                        .Replace("1", "true")
                        .Replace("no", "false")
                        .Replace("0", "false");    

                // Returns defaultValue for a missing or empty value, and also when the cache is
                // not loaded or conversion fails, because the catch swallows every exception.
                return string.IsNullOrEmpty(strValue) ? defaultValue : (T)Convert.ChangeType(strValue, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Parses a value such as "a=1|b=2" into {a: "1", b: "2"}. Segments without '=' are
        /// skipped, and the first '=' splits key from value, so "x=y=z" gives key x with value
        /// "y=z". A repeated key keeps its first value. Returns an empty dictionary when nothing is
        /// loaded or the key is absent.
        /// </summary>
        public static Dictionary<string, string> GetAppSettingEnum(string appSettingName)
        {
            Dictionary<string, string> enumValues = new Dictionary<string, string>();

            if(AppSettings != null && AppSettings.ContainsKey(appSettingName.ToLower()))
            {
                foreach (string enm in AppSettings[appSettingName.ToLower()].Split('|'))
                {
                    if (enm.Contains("="))
                    {
                        string kvKey = enm.Substring(0, enm.IndexOf("="));
                        if(!enumValues.ContainsKey(kvKey))
                            enumValues.Add(enm.Substring(0, enm.IndexOf("=")), enm.Substring(enm.IndexOf("=") + 1));
                    }
                }
            }

            return enumValues;
        }

        /// <summary>
        /// Returns the available keys in an application setting.
        /// </summary>
        /// <returns>Returns string value or null.</returns>
        public static IEnumerable<string> GetAppSettings()
        {
            if (AppSettings == null)
                return new List<string>();
            // Keys come back lower-cased; Dictionary.Keys is a live view, so it reflects later
            // additions.
            return AppSettings.Keys;
        }

        /// <summary>
        /// Lower-cases the key so later lookups match regardless of case, and overwrites an
        /// existing key. The first call creates the cache, so GetAppSetting then works even without
        /// ReadConfig.
        /// </summary>
        public static void AddAppSetting(string key, string value)
        {
            if (AppSettings == null) AppSettings = new Dictionary<string, string>();

            if (!AppSettings.ContainsKey(key.ToLower()))
            {
                AppSettings.Add(key.ToLower(), value);
            }
            else
            {
                AppSettings[key.ToLower()] = value;
            }
        }

        /// <summary>
        /// Clears the local cached .config values.
        /// </summary>
        public static void ClearAppSettings()
        {
            // Setting the cache to null returns the class to the unloaded state that
            // GetAppSetting(string) rejects.
            if (AppSettings != null)
            {
                AppSettings.Clear();
                AppSettings = null;
            }
        }

        /// <summary>
        /// Rebuilds the cache from ConfigSettings. ClearAppSettings nulls it and the first
        /// AddAppSetting recreates it, so no key from an earlier load survives.
        /// </summary>
        private static void SetAppSettings()
        {
            if (AppSettings == null) AppSettings = new Dictionary<string, string>();

            ClearAppSettings();
            for (int i = 0; i < ConfigSettings.AppSettings.Settings.Count; i++)
            {
                AddAppSetting(ConfigSettings.AppSettings.Settings.AllKeys[i].ToLower(),
                    ConfigSettings.AppSettings.Settings[ConfigSettings.AppSettings.Settings.AllKeys[i]].Value);
            }

            // Logging
            if (Logg.LogFile == null)
            {
                // Runs only while Logg has no log file. Once LogFile has been assigned, even as
                // "", later ReadConfig calls skip this block. Defaults are logging off, no
                // separation, an empty log name and a split size of 500000 bytes.
                if (Misc.BoolFromString(GetAppSetting("log_enabled", "false")))
                    Logg.IsLogFileEnabled = true;
                if (Misc.BoolFromString(GetAppSetting("log_separation", "false")))
                    Logg.IsLogSeparationEnabled = true;
                Logg.LogFile = GetAppSetting("log", "");
                Logg.LogSplitSize = GetAppSetting("log_split_bytes", 500000);
            }
        }

        /// <summary>
        /// Opens configFile as a mapped exe configuration, records it in ConfigFilePath and
        /// ConfigSettings, then refills the settings cache; call it before any GetAppSetting
        /// lookup.
        /// </summary>
        public static void ReadConfig(string configFile)
        {
            System.Configuration.ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = configFile;
            ConfigFilePath = configFile;
            Config.ConfigSettings = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            SetAppSettings();
        }

        /// <summary>
        /// The per-user folder lives under LocalApplicationData. A custom folder name replaces
        /// "Automator", so ConfigPathCustom "D:\cfg\SiteA" gives "...\ZALVAVIA Life Sciences\SiteA\".
        /// </summary>
        public static string GetDefaultConfigPathForUser()
        {
            string s = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!s.EndsWith("\\"))
            {
                s += "\\";
            }
            if (!string.IsNullOrEmpty(ConfigPathCustom))
            {
                var d = new DirectoryInfo(ConfigPathCustom);
                return System.IO.Path.Combine(s, "ZALVAVIA Life Sciences\\Automator\\".Replace("Automator", d.Name));
            }

            // Any other ConfigPath becomes a subfolder of Automator: "D:\cfg\SiteB" gives
            // "...\ZALVAVIA Life Sciences\Automator\SiteB". Both endings are checked so that the
            // default path is recognised with or without a trailing separator.
            if (!string.IsNullOrEmpty(ConfigPath) && 
                !ConfigPath.EndsWith("ZALVAVIA Life Sciences\\Automator\\") && !ConfigPath.EndsWith("ZALVAVIA Life Sciences\\Automator"))
            {
                string configName = new DirectoryInfo(ConfigPath).Name;
                s = System.IO.Path.Combine(System.IO.Path.Combine(s, "ZALVAVIA Life Sciences\\Automator\\"), configName);
                return s;
            }

            // An empty ConfigPath and the default Automator path both land on the plain Automator
            // folder.
            return System.IO.Path.Combine(s, "ZALVAVIA Life Sciences\\Automator\\");
        }

        /// <summary>
        /// Returns the additional_info text of the matching entry. It throws a localised exception
        /// when version.xml is missing or fails signature verification, when no version can be
        /// read, when the caller is not listed, or when the listed entry needs a license key not
        /// covered by licensedStuff.
        /// </summary>
        public static string CheckLicense(string callingAssembly, string licensedStuff)
        {
            string additionalLicInfo = "";
            bool isRegisteredCaller = false;
            string xmlVFile = "";

            xmlVFile = Path.Combine(Config.ConfigPath, "version.xml");
            // A missing file leaves isRegisteredCaller false and so throws below, just as a failed
            // signature check does.
            if (File.Exists(xmlVFile))
            {
                isRegisteredCaller = XmlHelper.VerifyXmlFile(xmlVFile,
                    "<RSAKeyValue><Modulus>7RnuOz/IPS9ZW+A3OM1whawjABwas81fKokbQHSZPwL52zZXqxkZjPeykjYV/ZcCzF8A2kTGH56L6T0YcAQ5vt4d2nOGUf9JmbAO5IpoF05rrj9g/84r5Hl+B8DSPpy+kKqSIoLm0/pRdxtJrdNJGt7BIUIg+QWEeDn4cgy9IH8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", true, true);
            }

            bool moreRestrictiveRegistration = false;
            if (!isRegisteredCaller)
            {
                throw new Exception(I18N.L10N("i18n_usage_not_licensed_version_file_invalid"));
            }
            else
            {
                // Reset here, so from now on the flag means the caller was found in the file
                // rather than that the signature held.
                isRegisteredCaller = false;
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external resources such as DTDs are not fetched while loading.
                xDoc.XmlResolver = null;
                xDoc.Load(xmlVFile);
                try
                {
                    SystemVersion = GetFormattedSystemVersion(xDoc.SelectSingleNode("versions/system"));
                    SystemVersionRaw = xDoc.SelectSingleNode("versions/system/@version").Value;
                }
                catch
                {
                    throw new Exception(I18N.L10N("i18n_usage_not_licensed_version_not_available"));
                }

                var debugNode = xDoc.SelectSingleNode("//system/Debug");
                if (debugNode != null)
                {
                    // In this mode a missing additional_info attribute or a missing licenseDetails
                    // node throws, because no catch surrounds these reads.
                    additionalLicInfo = debugNode.Attributes["additional_info"].Value;
                    XmlNodeList asmEntries = xDoc.SelectSingleNode("//system/licenseDetails").ChildNodes;
                    foreach (XmlNode n in asmEntries)
                    {
                        if (callingAssembly.StartsWith(n.Attributes["name"].Value + ","))
                        {
                            isRegisteredCaller = true;
                            additionalLicInfo = XmlHelper.GetXmlValue(n, "@additional_info", "");

                            // An entry is accepted when its additional_info contains "override",
                            // when it has no lickey, or when licensedStuff is "*" or contains the
                            // lickey as a substring. A name match that fails all of these keeps
                            // the loop searching later entries.
                            if (additionalLicInfo.Contains("override") || n.Attributes["lickey"] == null || (licensedStuff != null && (licensedStuff.Contains(n.Attributes["lickey"].Value) || licensedStuff.Equals("*"))))
                            {
                                moreRestrictiveRegistration = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // check internal registration of services in version.xml
                    try
                    {
                        // Errors while reading the services list are swallowed, so the checks
                        // below decide from whatever the loop reached.
                        XmlNodeList internalRegistrations = xDoc.SelectSingleNode("//system/services").ChildNodes;
                        foreach (XmlNode n in internalRegistrations)
                        {
                            if (n.Attributes["FullVersion"] != null && n.Attributes["FullVersion"].Value.Equals(callingAssembly))
                            {
                                isRegisteredCaller = true;
                                additionalLicInfo = XmlHelper.GetXmlValue(n, "@additional_info", "");
                                if (additionalLicInfo.Contains("override"))
                                {
                                    moreRestrictiveRegistration = true;
                                    break;
                                }
                                if (n.Attributes["lickey"] == null || (licensedStuff != null && (licensedStuff.Contains(n.Attributes["lickey"].Value) || licensedStuff.Equals("*"))))
                                {
                                    moreRestrictiveRegistration = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Not-registered is checked first, so an unlisted caller never gets the license-key
            // message.
            if (!isRegisteredCaller)
            {
                throw new Exception(I18N.L10N("i18n_usage_not_licensed_caller_not_registered") + "\n" + callingAssembly);
            }
            if (!moreRestrictiveRegistration)
            {
                throw new Exception(I18N.L10N("i18n_usage_not_licensed_caller_requires_other_license") + "\n" + callingAssembly);
            }
            return additionalLicInfo;
        }

        public static string GetFormattedSystemVersion(System.Xml.XmlNode n)
        {
            // because of possible .XX at the end of the last version number, create Version object and re-create string without leading zeros
            Version v = new Version(n.SelectSingleNode("@version").Value);
            string vs = v.Major + "." + v.Minor + "." + v.Build + ((v.Revision == 0 || v.Revision == -1) ? "" : "." + v.Revision.ToString("D2"));
            try
            {
                // If isFinal is missing, or is not final and build is missing, the exception is
                // swallowed; IsReleaseBuild then stays unchanged and no pre-release suffix is
                // added.
                if (!Misc.BoolFromString(n.Attributes["isFinal"].Value))
                {
                    vs += " /" + n.Attributes["build"].Value + " - PRE-RELEASE. NOT FOR PRODUCTION!";
                    IsReleaseBuild = false;
                }
                else
                {
                    IsReleaseBuild = true;
                }
            }
            catch
            {
            }

            return vs;
        }

        /// <summary>
        /// Applies the same normalisation to a plain string; input that does not parse is returned
        /// unchanged instead of throwing.
        /// </summary>
        public static string GetFormattedSystemVersion(string vs)
        {
            string formattedVersion = vs;
            try
            {
                // because of possible .XX at the end of the last version number, create Version object and re-create string without leading zeros
                Version v = new Version(vs);
                formattedVersion = v.Major + "." + v.Minor + "." + v.Build + ((v.Revision == 0 || v.Revision == -1) ? "" : "." + v.Revision.ToString("D2"));
            }
            catch {}

            return formattedVersion;
        }

        /// <summary>
        /// colorVal names a setting, and its value, or defaultColor when unset, may be "#RRGGBB"
        /// HTML notation, a colour name, or decimal "r,g,b" such as "255,128,0". Parts after the
        /// third comma-separated value are ignored, while fewer than three parts or non-numeric
        /// parts throw.
        /// </summary>
        public static Color GetColor(string colorVal, string defaultColor)
        {
            string colorIn = Config.GetAppSetting(colorVal, defaultColor);
            if (!colorIn.Contains(","))
            {
                if (colorIn.StartsWith("#")) return ColorTranslator.FromHtml(colorIn);
                else return Color.FromName(colorIn);
            }
            
            string[] cols = colorIn.Split(',');
            return System.Drawing.Color.FromArgb(Convert.ToInt32(cols[0]),
                Convert.ToInt32(cols[1]), Convert.ToInt32(cols[2]));
        }

        public static Dictionary<string, ConnectionStringSettings> DatabaseConnectionSettings { get; set; }
    }
}
