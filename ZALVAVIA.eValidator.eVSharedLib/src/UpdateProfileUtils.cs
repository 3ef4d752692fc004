/*
 * Finds newer configuration package versions and returns their changelogs.
 * CheckForConfigurationUpdates reads the update location and current package version from
 * system.config, reads the compatible version prefix from version.xml and checks an optional
 * target version. It then hands off to a directory reader or a web reader. Both readers load
 * packages.xml and pass it to ExtractChangelogFromPackagesXml, which keeps packages matching the
 * prefix that are newer than the current version and sorts them newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using ZALVAVIA.Automator.Globals;

// ReSharper disable once CheckNamespace
namespace ZALVAVIA.eValidator.eVSharedLib
{
    public class UpdateProfileUtils
    {
        /// <summary>
        /// Returns true when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static List<Tuple<Version, string>> CheckForConfigurationUpdates(string targetVersionString = null)
        {
            // Loads system.config from the default config directory before the settings below are
            // read.
            Config.ReadConfig(Path.Combine(Config.GetDefaultConfigPath((string)null), "system.config"));
            var updateLocation = Config.GetAppSetting<string>("profile_package_update_location", "http://support.updates.example/ev5update");
            // When the setting is absent the current version is "0.0", so any matching package
            // with a higher version counts as an update.
            var currentVersionString = Config.GetAppSetting<string>("profile_package_version", "0.0");

            var versionFilePath = Path.Combine(Config.ConfigPath, "version.xml");
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(versionFilePath);

            // The additional_info attribute of the ConfigurationPackageVersion component holds the
            // compatible version prefix, for example "5.2". If it is missing, an exception with a
            // localized message is thrown.
            var compatibleVersionsNode = xmlDocument.SelectSingleNode("//component[@name='ConfigurationPackageVersion']/@additional_info");
            if (compatibleVersionsNode == null) throw new Exception(I18N.L10N(LocalDef.I18N_CONFIGURATION_UPDATES_COMPATIBLE_VERSIONS_UNKNOWN));
            var compatibleVersions = compatibleVersionsNode.InnerText;

            Version targetVersion = null;
            // Null, empty or "auto" in any case leaves targetVersion null, meaning no upper bound.
            // An explicit target below the current version throws; for example, target "5.1" with
            // current "5.2" fails. A malformed version string makes the Version constructor throw.
            if (!string.IsNullOrEmpty(targetVersionString) && !targetVersionString.Equals("auto", StringComparison.InvariantCultureIgnoreCase))
            {
                targetVersion = new Version(targetVersionString);
                if (targetVersion.CompareTo(new Version(currentVersionString)) < 0) throw new Exception(I18N.L10N(LocalDef.I18N_CONFIGURATION_UPDATES_TARGET_VERSION_LOWER));
            }

            // Locations beginning with "http", which includes "https", are read over the web.
            // Anything else is treated as a file system directory.
            if (!updateLocation.StartsWith("http")) return CheckForConfigurationUpdatesLocal(updateLocation, currentVersionString, compatibleVersions, targetVersion);
            return CheckForConfigurationUpdatesWeb(updateLocation, currentVersionString, compatibleVersions, targetVersion);
        }

        public static List<Tuple<Version, string>> CheckForConfigurationUpdatesLocal(string path, string currentVersionString, string compatibleVersionString, Version targetVersion)
        {
            // A missing directory is logged and yields null rather than an empty list, so callers
            // must handle null.
            if (!new DirectoryInfo(path).Exists)
            {
                Logg.Error($"The specified update location \"{path}\" does not exist");
                return null;
            }

            var currentVersion = new Version(currentVersionString);
            var packagesXmlFilePath = Path.Combine(path, "packages.xml");

            var xmlDocument = new XmlDocument();
            xmlDocument.Load(packagesXmlFilePath);

            return ExtractChangelogFromPackagesXml(xmlDocument, compatibleVersionString, currentVersion, targetVersion);
        }

        public static List<Tuple<Version, string>> CheckForConfigurationUpdatesWeb(string path, string currentVersionString, string compatibleVersionString, Version targetVersion)
        {
            Uri packageListUri = new Uri(path+"/packages.xml");

            var xmlDocument = new XmlDocument();
            xmlDocument.Load(packageListUri.AbsoluteUri);

            Version currentVersion = new Version(currentVersionString);

            return ExtractChangelogFromPackagesXml(xmlDocument, compatibleVersionString, currentVersion, targetVersion);
        }

        public static List<Tuple<Version, string>> ExtractChangelogFromPackagesXml(XmlDocument packagesXml, string compatibleVersionString, Version currentVersion, Version targetVersion)
        {
            var availableChangeLogs = new List<Tuple<Version, string>>();

            // The first pass takes packages whose version exactly equals the prefix, such as
            // "5.2". targetVersion is not applied to these.
            var compatibleVersionNodes = packagesXml.SelectNodes($"//package[version='{compatibleVersionString}']");
            if (compatibleVersionNodes != null)
            {
                foreach (XmlNode compatibleVersionNode in compatibleVersionNodes)
                {
                    availableChangeLogs.Add(Tuple.Create(new Version(compatibleVersionNode.SelectSingleNode("version").InnerText), compatibleVersionNode.SelectSingleNode("changelog").InnerText));
                }
            }

            // The second pass matches "5.2." prefixes such as 5.2.1 or 5.2.10 but not 5.20. When a
            // target is set, it drops any version above it.
            var versionNodesByPrefix = packagesXml.SelectNodes($"//package[starts-with(version,'{compatibleVersionString}.')]");
            if (versionNodesByPrefix != null)
            {
                foreach (XmlNode versionNodeByPrefix in versionNodesByPrefix)
                {
                    var version = new Version(versionNodeByPrefix.SelectSingleNode("version").InnerText);
                    if (targetVersion == null || version.CompareTo(targetVersion) <= 0)
                    {
                        availableChangeLogs.Add(Tuple.Create(version, versionNodeByPrefix.SelectSingleNode("changelog").InnerText));
                    }
                }
            }

            // Removes entries at or below the current version, then orders them descending. For
            // example, current 5.2.1 with entries 5.2, 5.2.1 and 5.2.3 leaves only 5.2.3.
            // Duplicate package entries both remain.
            availableChangeLogs = availableChangeLogs.Where(changelog => changelog.Item1.CompareTo(currentVersion) > 0).OrderByDescending(changelog => changelog.Item1, new VersionComparer()).ToList();
            return availableChangeLogs;
        }
    }

    /// <summary>
    /// Orders versions by Version.CompareTo for the descending sort of changelogs.
    /// </summary>
    internal class VersionComparer : IComparer<Version>
    {
        public int Compare(Version x, Version y) => x.CompareTo(y);
    }

    /// <summary>
    /// Holds the localization keys for the two exceptions and setting names matching the literals
    /// read in CheckForConfigurationUpdates.
    /// </summary>
    public static class LocalDef
    {
        public const string I18N_CONFIGURATION_UPDATES_COMPATIBLE_VERSIONS_UNKNOWN = "i18n_configuration_updates_compatible_versions_unknown";
        public const string I18N_CONFIGURATION_UPDATES_TARGET_VERSION_LOWER = "i18n_configuration_updates_target_version_lower";

        public const string APP_SETTING_CONFIGURATION_UPDATE_PACKAGE_LOCATION = "profile_package_update_location";
        public const string APP_SETTING_CONFIGURATION_PACKAGE_VERSION = "profile_package_version";
    }
}
