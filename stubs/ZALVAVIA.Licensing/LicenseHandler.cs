// Stand-in for the vendor's licence library ZALVAVIA.Licensing, which cannot be had here. It holds
// only the members the engine calls, and it always refuses: no licence is valid, no licence value
// is given, and a cached licence cannot be loaded.
using System;
using System.Collections.Specialized;
using System.Security;

namespace ZALVAVIA.Licensing
{
    /// <summary>
    /// Licence file handler stand-in: every licence it loads is invalid.
    /// </summary>
    public static class LicenseHandler
    {
        private static bool _loaded;

        public static StringDictionary LicenseValues { get; } = new StringDictionary();

        public static string HardwareSignatureFilter { get; set; }

        public static bool IsLicenseValid { get { return false; } }

        public static string LicenseType { get { return "Free"; } }

        public static DateTime ExpirationDate { get { return DateTime.MaxValue; } }

        public static string HardwareCode { get { return ""; } }

        public static bool IsCorrectSerialNumber { get { return false; } }

        public static bool IsHardwareCodeMismatch { get { return true; } }

        public static bool IsHardwareLocked { get { return true; } }

        /// <summary>
        /// Null before a licence was loaded, empty after: a refused licence has no values.
        /// </summary>
        public static string GetLicenseValue(string key)
        {
            return _loaded ? "" : null;
        }

        public static SecureString GetLicenseValueSecured(string key, string versionXmlPath, string publicKeyXml)
        {
            return null;
        }

        public static bool CheckSerialNo(string serialNumber, string versionXmlPath, string publicKeyXml)
        {
            return false;
        }

        public static void LoadLicense(string licenseFile, string serialNumber)
        {
            _loaded = true;
        }

        public static void SetBasic()
        {
        }
    }

    /// <summary>
    /// Cached (job) licence handler stand-in: a cached licence never loads.
    /// </summary>
    public static class CachedLicenseHandler
    {
        public static StringDictionary LicenseValues { get; } = new StringDictionary();

        public static string LicenseType { get { return "Free"; } }

        public static DateTime ExpirationDate { get { return DateTime.MinValue; } }

        public static string HardwareCode { get { return ""; } }

        public static bool IsCorrectSerialNumber { get { return false; } }

        public static string GetLicenseValue(string key)
        {
            return "";
        }

        public static SecureString GetLicenseValueSecured(string key, string versionXmlPath, string publicKeyXml)
        {
            return null;
        }

        public static bool CheckSerialNo(string serialNumber, string versionXmlPath, string publicKeyXml)
        {
            return false;
        }

        public static void LoadLicense(string licenseFile, string serialNumber)
        {
            throw new UnauthorizedAccessException("No cached licence can be loaded: the licence library is not available.");
        }
    }
}
