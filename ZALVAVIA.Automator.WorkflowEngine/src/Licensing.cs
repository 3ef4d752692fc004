/*
 * Loads the product license from one of several sources and exposes its values and status flags to
 * the engine. LoadLicense chooses the source: a name with no extension that exists under the job
 * storage folder is read through the cached handler, otherwise a license file or one of two
 * fallback files goes through the live handler, and with no file at all a free license is applied.
 * After a load, type, serial match, activation, expiry and hardware code are copied from the
 * handler. In mockup mode, which is refused in release builds, a fixed in-memory value set is used
 * instead of any file. The value getters check IsMockup first and then the static cached flag, so
 * LoadLicense must run before values are read.
 */
namespace ZALVAVIA.Automator
{
    using ZALVAVIA.Automator.Globals;
    using System;
    using System.Collections.Specialized;
    using System.Security;
    using System.Xml;

    internal class Licensing : ILicenseData
    {
        /// <summary>
        /// RSA public key in XML form; it is passed with version.xml to the handler calls that
        /// return secured values and check serial numbers.
        /// </summary>
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>7RnuOz/IPS9ZW+A3OM1whawjABwas81fKokbQHSZPwL52zZXqxkZjPeykjYV/ZcCzF8A2kTGH56L6T0YcAQ5vt4d2nOGUf9JmbAO5IpoF05rrj9g/84r5Hl+B8DSPpy+kKqSIoLm0/pRdxtJrdNJGt7BIUIg+QWEeDn4cgy9IH8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Static, so it is shared by every instance. Once any instance reads a cached license, all
        /// instances send lookups to the cached handler until the next LoadLicense resets it.
        /// </summary>
        private static bool IsCachedMode;
        private bool _isActivated;
        /// <summary>
        /// Shared by all instances; cleared and refilled on each mockup load.
        /// </summary>
        private static StringDictionary MockupLicVals = new StringDictionary();
        private static System.Collections.Generic.Dictionary<string, System.Security.SecureString> MockupLicValsSecured = new System.Collections.Generic.Dictionary<string, SecureString>();

        /// <summary>
        /// Always system.lic in the config folder. The setter discards any value assigned to it.
        /// </summary>
        internal string LicenseFile
        {
            get
            {
                return System.IO.Path.Combine(Config.ConfigPath, "system.lic");
            }
            set
            {
            }
        }

        /// <summary>
        /// Returns the whole value set from the source chosen by the last load: the mockup set, the
        /// cached handler or the live handler. IsMockup is an instance property while IsCachedMode
        /// is static, so the result depends on both.
        /// </summary>
        public StringDictionary GetLicenseValues()
        {
            if (this.IsMockup)
            {
                return MockupLicVals;
            }
            else if (IsCachedMode)
            {
                return ZALVAVIA.Licensing.CachedLicenseHandler.LicenseValues;
            }
            else
            {
                return ZALVAVIA.Licensing.LicenseHandler.LicenseValues;
            }
        }

        /// <summary>
        /// In mockup mode this reads a StringDictionary, whose indexer returns null for an absent
        /// key instead of throwing.
        /// </summary>
        public string GetLicenseValue(string key)
        {
            if (this.IsMockup)
            {
                return MockupLicVals[key];
            }
            else if (IsCachedMode)
            {
                return ZALVAVIA.Licensing.CachedLicenseHandler.GetLicenseValue(key);
            }
            else
            {
                return ZALVAVIA.Licensing.LicenseHandler.GetLicenseValue(key);
            }
        }

        /// <summary>
        /// In mockup mode this is a Dictionary lookup, so an absent key throws
        /// KeyNotFoundException. The handler paths also receive version.xml and the public key.
        /// </summary>
        public System.Security.SecureString GetLicenseValueSecured(string key)
        {
            if (this.IsMockup)
            {
                return MockupLicValsSecured[key];
            }
            else if (IsCachedMode)
            {
                return ZALVAVIA.Licensing.CachedLicenseHandler.GetLicenseValueSecured(key,
                System.IO.Path.Combine(Config.ConfigPath, "version.xml"),
                LicensePublicKey);
            }
            else
            {
                return ZALVAVIA.Licensing.LicenseHandler.GetLicenseValueSecured(key,
                    System.IO.Path.Combine(Config.ConfigPath, "version.xml"),
                    LicensePublicKey);
            }
        }

        /// <summary>
        /// In mockup mode, compares sn with the stored lickey_serialno value.
        /// </summary>
        public bool CheckSerialNo(string sn)
        {
            if (this.IsMockup)
            {
                return MockupLicVals["lickey_serialno"].Equals(sn);
            }
            else if (IsCachedMode)
            {
                return ZALVAVIA.Licensing.CachedLicenseHandler.CheckSerialNo(sn,
                System.IO.Path.Combine(Config.ConfigPath, "version.xml"),
                LicensePublicKey);
            }
            else
            {
                return ZALVAVIA.Licensing.LicenseHandler.CheckSerialNo(sn,
                    System.IO.Path.Combine(Config.ConfigPath, "version.xml"),
                    LicensePublicKey);
            }
        }

        /// <summary>
        /// Uses LicenseFile when no name is given, and the current IsMockup value selects the
        /// mockup branch.
        /// </summary>
        public void LoadLicense(string licenseFile = null)
        {
            this.LoadLicense(this.IsMockup, string.IsNullOrEmpty(licenseFile) ? this.LicenseFile : licenseFile);
        }

        public string SerialNumber { get; set; }

        public DateTime ExpirationDate { get; private set; }

        public string LicenseInfoText { get; set; }

        /// <summary>
        /// Reports activated when the last load activated the license or when
        /// EngineContainer.IgnoreSerialNo is set, whatever the stored field holds.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                return _isActivated || EngineContainer.IgnoreSerialNo;
            }
            private set
            {
                _isActivated = value;
            }
        }

        public bool IsExpired
        {
            get;
            private set;
        }

        public LicenseType LicenseType { get; private set; }

        public bool IsMockup { get; set; }

        public string HardwareCode { get; private set; }

        public bool IsSerialNumberMatch { get; private set; }

        /// <summary>
        /// LicenseType keeps the enum's default value until a load sets it.
        /// </summary>
        public Licensing()
        {
            this.LicenseType = default(LicenseType);
        }

        internal void LoadLicense(bool isMockup, string licenseFile)
        {
            //load cached license file
            IsCachedMode = false;
            // A name without an extension is treated as a cached license in the job storage
            // repository; for example, "job42" becomes ConfigPath\Repositories\JobStorage\job42.
            // If that file is absent, the combined path is kept, the File.Exists check below fails
            // on it, and the fallback files are tried.
            if (string.IsNullOrEmpty(System.IO.Path.GetExtension(licenseFile)))
            {
                licenseFile = System.IO.Path.Combine(Config.ConfigPath, @"Repositories\JobStorage\" + licenseFile);
                if (System.IO.File.Exists(licenseFile))
                {
                    this.ReadCachedLicense(licenseFile);
                    return;
                }
            }

            if (!isMockup)
            {
                // Reset before loading so that values from an earlier license do not stay in
                // place.
                this.HardwareCode = "";
                this.IsExpired = false;
                if (System.IO.File.Exists(licenseFile))
                {
                    try
                    {
                        // The filter is read from version.xml on each load and set on the static
                        // handler before LoadLicense, so that call sees the current value.
                        ZALVAVIA.Licensing.LicenseHandler.HardwareSignatureFilter = GetHardwareSignatureFilter();
                        ZALVAVIA.Licensing.LicenseHandler.LoadLicense(licenseFile, SerialNumber);
                    }
                    catch (Exception e)
                    {
                        // Load errors are only logged. Control continues to the validity check
                        // below, which uses whatever state the handler now holds.
                        Logg.Exc(e);
                    }
                }
                else if (System.IO.File.Exists(System.IO.Path.Combine(Config.ConfigPath, "eValidator.lic")))
                {
                    try
                    {
                        ZALVAVIA.Licensing.LicenseHandler.HardwareSignatureFilter = GetHardwareSignatureFilter();
                        ZALVAVIA.Licensing.LicenseHandler.LoadLicense(System.IO.Path.Combine(Config.ConfigPath, @"eValidator.lic"), SerialNumber);
                    }
                    catch (Exception e)
                    {
                        Logg.Exc(e);
                    }
                }
                else if (System.IO.File.Exists(System.IO.Path.Combine(Config.ConfigPath, "eValidatorBasic.lic")))
                {
                    try
                    {
                        ZALVAVIA.Licensing.LicenseHandler.HardwareSignatureFilter = GetHardwareSignatureFilter();
                        ZALVAVIA.Licensing.LicenseHandler.LoadLicense(System.IO.Path.Combine(Config.ConfigPath, @"eValidatorBasic.lic"), SerialNumber);
                    }
                    catch (Exception e)
                    {
                        Logg.Exc(e);
                    }
                }
                else
                {
                    // With no license file at all, the free license is applied and the method
                    // returns early. LicenseInfoText is then set only by SetFreeLicense.
                    this.SetFreeLicense();
                    this.ExpirationDate = ZALVAVIA.Licensing.LicenseHandler.ExpirationDate;
                    this.IsExpired = (DateTime.Now.CompareTo(this.ExpirationDate) > 0);
                    return;
                }


                // An invalid license, or one whose type string is "Free", drops to the free
                // license. The handler's hardware code and expiry are still copied.
                if (!ZALVAVIA.Licensing.LicenseHandler.IsLicenseValid || ZALVAVIA.Licensing.LicenseHandler.LicenseType.Equals("Free"))
                {
                    this.SetFreeLicense();
                    this.HardwareCode = ZALVAVIA.Licensing.LicenseHandler.HardwareCode;
                    this.ExpirationDate = ZALVAVIA.Licensing.LicenseHandler.ExpirationDate;
                    this.IsExpired = (DateTime.Now.CompareTo(this.ExpirationDate) > 0);
                    return;
                }
                // Enum.Parse throws if the handler's type string has no matching LicenseType
                // member. This call is outside the try blocks, so the exception reaches the
                // caller.
                this.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), ZALVAVIA.Licensing.LicenseHandler.LicenseType);
                this.IsSerialNumberMatch = ZALVAVIA.Licensing.LicenseHandler.IsCorrectSerialNumber;
                this.IsActivated = false;
                // Activation needs a matching serial and either a matching hardware code or a
                // license that is not hardware locked. For example, a matching serial with
                // mismatched hardware on an unlocked license gives activated.
                if (this.IsSerialNumberMatch && (!ZALVAVIA.Licensing.LicenseHandler.IsHardwareCodeMismatch || !ZALVAVIA.Licensing.LicenseHandler.IsHardwareLocked))
                    this.IsActivated = true;
                this.ExpirationDate = ZALVAVIA.Licensing.LicenseHandler.ExpirationDate;
                this.IsExpired = (DateTime.Now.CompareTo(this.ExpirationDate) > 0);
                // Expiry overrides activation: a past expiration date turns activation off even
                // when the serial and hardware checks passed.
                if (IsExpired)
                    this.IsActivated = false;
                this.HardwareCode = ZALVAVIA.Licensing.LicenseHandler.HardwareCode;
            }
            else
            {
                // Mockup values are refused in release builds by throwing before any state
                // changes.
                if (ZALVAVIA.Automator.Globals.Config.IsReleaseBuild == true)
                {
                    throw new Exception("THIS IS A RELEASE BUILD. LICENSE MOCKUP IS NOT PERMITTED!");
                }
                // Both collections are cleared first, because Add throws on a key already present
                // from an earlier mockup load.
                MockupLicVals.Clear();
                MockupLicValsSecured.Clear();

                // StringDictionary stores only strings, so flags and numeric entries such as the
                // user counts are kept as text.
                MockupLicVals.Add("lickey_extensions", "*");
                MockupLicVals.Add("lickey_regionals", "*");
                MockupLicVals.Add("lickey_issued_to_company", "Sample Company");
                MockupLicVals.Add("lickey_issued_to_name", "Max Sample");
                MockupLicVals.Add("lickey_expiration", "31-Dec-2100");
                MockupLicVals.Add("lickey_licensetype", "Professional License");
                MockupLicVals.Add("lickey_serialno", "12345");
                MockupLicVals.Add("lickey_feature_allow_customer_signed_profiles", "true");
                MockupLicVals.Add("lickey_feature_allow_resx_changes", "true");
                MockupLicVals.Add("lickey_feature_allow_ui", "true");
                MockupLicVals.Add("lickey_feature_allow_unsigned_profiles", "true");
                MockupLicVals.Add("lickey_feature_allow_validation_on_server", "true");
                MockupLicVals.Add("lickey_feature_auto_detect", "true");
                MockupLicVals.Add("lickey_feature_baseline_optimization", "true");
                MockupLicVals.Add("lickey_feature_batchservive_parallel_jobs", "true");
                MockupLicVals.Add("lickey_feature_command_line_switches", "true");
                MockupLicVals.Add("lickey_feature_console", "true");
                MockupLicVals.Add("lickey_feature_distributed_sequences", "true");
                MockupLicVals.Add("lickey_feature_editor", "true");
                MockupLicVals.Add("lickey_feature_jobprocessing", "true");
                MockupLicVals.Add("lickey_feature_parallel_execution", "true");
                MockupLicVals.Add("lickey_feature_profile_content_report", "true");
                MockupLicVals.Add("lickey_feature_profile_saving", "true");
                MockupLicVals.Add("lickey_feature_profile_signing", "true");
                MockupLicVals.Add("lickey_feature_profile_switching", "true");
                MockupLicVals.Add("lickey_feature_rule_param_modification_ui", "true");
                MockupLicVals.Add("lickey_feature_scripting", "true");
                MockupLicVals.Add("lickey_feature_summary_reports", "true");
                MockupLicVals.Add("lickey_feature_webpanel", "true");
                MockupLicVals.Add("lickey_feature_webpanel_concurrent_users", "5");
                MockupLicVals.Add("lickey_feature_webpanel_configured_users", "500");
                MockupLicVals.Add("lickey_feature_xml_reports", "true");
                MockupLicVals.Add("lickey_workfloweditor_encryptedprofiles", "true");

                MockupLicValsSecured.Clear();
                // Stored as a SecureString through EncryptDecrypt_KeyBased, so
                // GetLicenseValueSecured returns the same type as on the handler paths.
                MockupLicValsSecured.Add("lickey_secured_key_container",EncryptDecrypt_KeyBased.StringToSecureString("Hallo"));

                this.IsActivated = true;
                this.IsExpired = false;
                // Mockup grants the unlimited enterprise type with no expiry.
                this.LicenseType = Automator.LicenseType.ENTERPRISE___Unlimited;
                this.ExpirationDate = DateTime.MaxValue;


            }
            // Built from the two issued-to values through GetLicenseValue, so it reads the mockup
            // set or the live handler depending on IsMockup. For example, company A and name B
            // give "A / B".
            this.LicenseInfoText = "";
            this.LicenseInfoText += this.GetLicenseValue("lickey_issued_to_company") + " / " + this.GetLicenseValue("lickey_issued_to_name");
        }

        /// <summary>
        /// Switches all lookups to the cached handler and copies its state. Activation is set
        /// without serial, hardware or expiry checks, and IsExpired is not updated here.
        /// </summary>
        private void ReadCachedLicense(string licenseFile)
        {
            IsCachedMode = true;
            this.HardwareCode = "";
            ZALVAVIA.Licensing.CachedLicenseHandler.LoadLicense(licenseFile, SerialNumber);


            this.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), ZALVAVIA.Licensing.CachedLicenseHandler.LicenseType);
            this.IsSerialNumberMatch = ZALVAVIA.Licensing.CachedLicenseHandler.IsCorrectSerialNumber;
            this.IsActivated = true;
            this.ExpirationDate = ZALVAVIA.Licensing.CachedLicenseHandler.ExpirationDate;
            this.HardwareCode = ZALVAVIA.Licensing.CachedLicenseHandler.HardwareCode;

            this.LicenseInfoText = GetLicenseValue("lickey_issued_to_company") + " / " + GetLicenseValue("lickey_issued_to_name");
        }

        /// <summary>
        /// Moves to the free tier and calls SetBasic on the live handler before reading the
        /// issued-to company. When that value is empty, the fixed basic-license text is shown
        /// instead.
        /// </summary>
        private void SetFreeLicense()
        {
            this.IsActivated = false;
            this.LicenseType = LicenseType.Free;
            this.ExpirationDate = DateTime.MaxValue;
            ZALVAVIA.Licensing.LicenseHandler.SetBasic();

            if (string.IsNullOrEmpty(GetLicenseValue("lickey_issued_to_company")))
                this.LicenseInfoText = "Basic License (free, limited functionality)";
            else
                this.LicenseInfoText = GetLicenseValue("lickey_issued_to_company") + " / " + GetLicenseValue("lickey_issued_to_name");
        }

        /// <summary>
        /// Returns the text of the licenseHardwareCheckSignature element in version.xml, or an
        /// empty string when the element is absent. XmlResolver is null, so external references in
        /// the file are not resolved. Load throws if the file is missing, which the callers in
        /// LoadLicense catch and log.
        /// </summary>
        private static string GetHardwareSignatureFilter()
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(System.IO.Path.Combine(Config.ConfigPath, "version.xml"));
            if (xdoc.SelectSingleNode("//licenseHardwareCheckSignature") == null)
            {
                return "";
            }
            else
            {
                return xdoc.SelectSingleNode("//licenseHardwareCheckSignature").InnerText;
            }
        }
    }
}
