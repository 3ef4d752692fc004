using System;
using System.Collections.Specialized;
using System.Security;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// The licence in force, as the engine, the programs and the extensions read it.
    /// </summary>
    public interface ILicenseData
    {
        string GetLicenseValue(string key);
        SecureString GetLicenseValueSecured(string key);
        StringDictionary GetLicenseValues();
        bool CheckSerialNo(string sn);
        void LoadLicense(string licenseFile = null);
        string SerialNumber { get; set; }
        DateTime ExpirationDate { get; }
        string LicenseInfoText { get; }
        bool IsActivated { get; }
        bool IsExpired { get; }
        LicenseType LicenseType { get; }
        bool IsMockup { get; set; }
    }
}
