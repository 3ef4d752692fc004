using System.Collections.Generic;
using System.Xml;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// The loaded profile as the extensions see it: settings, definitions, severities, items and
    /// variables.
    /// </summary>
    public interface IProfileData
    {
        /// <summary>
        /// Settings are keyed by string, and each value carries its licence level beside the raw
        /// object.
        /// </summary>
        Dictionary<string, ProfileSetting> Settings { get; set; }
        Dictionary<string, BackboneDefinition> BackboneDefinitions { get; set; }
        Dictionary<string, XmlDocument> NamingFilesEmbedded { get; set; }
        Dictionary<string, List<string>> CustomEnums { get; set; }
        string DefaultColor { get; set; }
        string Format { get; set; }
        string FullName { get; set; }
        string ProfileVersion { get; set; }
        bool IsEncrypted { get; set; }
        bool IsProtected_Custom { get; set; }
        bool IsProtected_ZALVAVIA { get; set; }
        bool IsSuspended { get; set; }

        T Get<T>(string key, T defaultValue);
        T Get<T>(string key);
        IWorkflowActivity GetActivity(string guid);
        IEnumerable<IWorkflowItem> GetCompositeChildren(IWorkflowCompositeItem c);
        IEnumerable<IWorkflowCompositeItem> GetRootGroups();
        IEnumerable<string[]> GetModifiedProfileSettings(bool fullCompare);
        /// <summary>
        /// Severities can be looked up either by numeric level or by name.
        /// </summary>
        Severity GetSeverity(int level);
        Severity GetSeverity(string name);
        Dictionary<string, object> GetVariables();
        void SaveProfile(string file, bool resolveLinkedTo, bool updateResX, bool switchToSavedProfile = true);
        string ResolveVariables(string input, bool isRegExScope = false);
    }

    /// <summary>
    /// One profile setting with the licence level that protects it.
    /// </summary>
    public class ProfileSetting
    {
        public object Value { get; set; }
        /// <summary>
        /// LicenseLevel values are distinct powers of two, so a setting's level can be compared
        /// bitwise with other levels.
        /// </summary>
        public LicenseLevel LicenseLevel { get; set; }
        public string SettingType { get; set; }
        public string SettingRegEx { get; set; }
        public string SettingHelp { get; set; }

        /// <summary>
        /// Example: new ProfileSetting(LicenseLevel.Free, 5) gets type "text", the pattern ".*"
        /// that accepts any text, and empty help.
        /// </summary>
        public ProfileSetting(LicenseLevel level, object value)
            : this(level, value, "text", ".*", "")
        {
        }

        /// <summary>
        /// The regex and help are stored as given. Nothing here checks that regex is a valid
        /// pattern or that value matches it.
        /// </summary>
        public ProfileSetting(LicenseLevel level, object value, string type, string regex, string help)
        {
            LicenseLevel = level;
            Value = value;
            SettingType = type;
            SettingRegEx = regex;
            SettingHelp = help;
        }
    }

    /// <summary>
    /// One backbone version of the definitions file (e.g. an eCTD regional DTD) with the XPaths
    /// used to read its index files.
    /// </summary>
    public class BackboneDefinition
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string IndexFiles { get; set; }
        public string IdentXPath { get; set; }
        public string ContentXPath { get; set; }
        public string ChecksumXPath { get; set; }
        public string ChecksumTypeXPath { get; set; }
        public string HREFXPath { get; set; }
        public string OperationXPath { get; set; }
        public string ModifiedFileXPath { get; set; }
        public string LeafXPath { get; set; }
        /// <summary>
        /// Keyed by string. Each DefinitionFile carries its own checksum, so files can be checked
        /// one by one.
        /// </summary>
        public Dictionary<string, DefinitionFile> DefinitionFiles { get; set; }
        public Dictionary<string, string> NameSpaces { get; set; }
        public string DTDorSchemaFile { get; set; }
        public bool IsAllowed { get; set; }
        public string NamingFile { get; set; }
        public bool IsStrictNaming { get; set; }
        public string SchemaLocation { get; set; }
        public string SchemaNamespace { get; set; }
    }

    /// <summary>
    /// A file of a backbone definition with its checksum.
    /// </summary>
    public class DefinitionFile
    {
        public string Path { get; set; }
        public string Checksum { get; set; }
        public bool IsValidation { get; set; }

        public DefinitionFile(string path, string checksum, bool isValidation)
        {
            Path = path;
            Checksum = checksum;
            IsValidation = isValidation;
        }
    }
}
