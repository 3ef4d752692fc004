/*
 * Provides workflow checks, exported through MEF attributes, that test a folder tree's folder and
 * file names against a naming XML file, and its file extensions against a list. Initialize has to
 * run before either check, because both resolve parameters and variables and report findings
 * through the Extension object it builds. Check_NeeS_Naming resolves parameters, parses the check
 * mode and hands off to CheckNamingConventionsByFolders. That method loads the naming file and
 * walks leaf folders or files, testing relative folder paths with CheckFolderCompliance and file
 * names with CheckFileNameCompliance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.eValidator
{
    public class eVExtension_NeeS_Naming
    {
        [Import()]
        private CompositionContainer _myCC = null;
        /// <summary>
        /// Filled in by MEF composition and handed to the Extension constructor in Initialize
        /// together with the runtime data below.
        /// </summary>
        [Import()]
        private IProfileData _profileData = null;
        [Import()]
        private IWorkflowRuntimeData _runtimeData = null;
        [Import()]
        private ILicenseData _licenseData = null;
        /// <summary>
        /// Created by Initialize and used by both checks for parameters, variables and findings, so
        /// it stays null until Initialize has run.
        /// </summary>
        private Extension Extension;

        private const string CATEGORY = "NeeS";
        private const string SUBJECT = "Naming";
        private const string P_FOLDER = "folder";
        private const string P_BACKBONE_KEY = "backbone_key";
        private const string P_CHECK_MODE = "check_mode";
        #region Naming
        /// <summary>
        /// Enum.TryParse also accepts comma lists and numbers, e.g. "16" gives files_recursively.
        /// The naming check only reports for folders_recursively, files_recursively and
        /// paths_recursively; any other value walks the files but raises no finding.
        /// </summary>
        [Flags]
        private enum FileCheckMode
        {
            notset = 0x0000,
            single_folder = 0x0001,
            single_file = 0x0002,
            single_path = 0x0004,
            files_in_folder = 0x0008,
            files_recursively = 0x0010,
            folders_recursively = 0x0020,
            paths_in_folder = 0x0040,
            paths_recursively = 0x0080
        } 
        #endregion

        /// <summary>
        /// Exported with an empty Id and Check, unlike the two checks; its only job is building the
        /// Extension helper.
        /// </summary>
        [System.ComponentModel.Composition.ExportAttribute("MethodExport")]
        [ZALVAVIA.Automator.WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "", Parameters = "", LicKey = CATEGORY)]
        public void Initialize(string context = null)
        {
            Extension = new Extension(_profileData, _runtimeData);
        }

        [System.ComponentModel.Composition.ExportAttribute("MethodExport")]
        [ZALVAVIA.Automator.WorkflowExtensionExport(Id = "{BD31DCF2-93D0-4E62-BF62-181DC89DDCB3}", Category = CATEGORY, Subject = SUBJECT, Check = "Files and Folders", Parameters = "folder,naming_file,modules,check_mode,is_strict_naming", LicKey = CATEGORY)]
        public void Check_NeeS_Naming(IWorkflowActivity rule, Dictionary<string, ZALVAVIA.Automator.ActionParam> modParams)
        {
            // Picks the rule implementation whose ActionParameters, together with modParams,
            // supply every parameter value below.
            int implementationIndex = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<string, ActionParam> activityParams = rule.Implementations[implementationIndex].ActionParameters;
            string folder = Extension.GetParamResolved(P_FOLDER, activityParams, modParams);
            string moduleList = Extension.GetParamResolved("modules", activityParams, modParams);
            string checkMode = Extension.GetParamResolved(P_CHECK_MODE, activityParams, modParams);
            string namingFile = Extension.GetParamResolved("naming_file", activityParams, modParams);
            bool isStrictNaming = Misc.BoolFromString(Extension.GetParamResolved("is_strict_naming", activityParams, modParams));

            // An empty folder falls back to the sequence root variable, the same root later
            // stripped off to build relative paths.
            if (string.IsNullOrEmpty(folder))
            {
                folder = Extension.GetVariable<string>("r_sequence_path_backslash");
            }
            FileCheckMode fileCheckMode = FileCheckMode.notset;
            // An empty or unparsable check_mode ends the check with no finding and no log entry;
            // parsing is case-sensitive.
            if (!Enum.TryParse<FileCheckMode>(checkMode, out fileCheckMode))
            {
                fileCheckMode = FileCheckMode.notset;
                return;
            }

            CheckNamingConventionsByFolders(rule, implementationIndex, folder, moduleList, namingFile, isStrictNaming, fileCheckMode);
        }


        [System.ComponentModel.Composition.ExportAttribute("MethodExport")]
        [ZALVAVIA.Automator.WorkflowExtensionExport(Id = "{B1E6344D-33D2-4759-ADDF-6CC9F281CFF5}", Category = CATEGORY, Subject = SUBJECT, Check = "File Extensions", Parameters = "folder,extensions", LicKey = CATEGORY)]
        public void Check_NeeS_FileExtensions(IWorkflowActivity rule, Dictionary<string, ZALVAVIA.Automator.ActionParam> modParams)
        {
            int implementationIndex = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<string, ActionParam> activityParams = rule.Implementations[implementationIndex].ActionParameters;
            string folder = Extension.GetParamResolved(P_FOLDER, activityParams, modParams);
            string knownExtensions = Extension.GetParamResolved("extensions", activityParams, modParams);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Extension.GetVariable<string>("r_sequence_path_backslash");
            }
            // Entries are used exactly as split, so a space after a comma stays part of the entry.
            string[] occuredExtensions = knownExtensions.Split(',');
            bool contained = false;

            foreach (string file in IO.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories, (string)null))
            {
                contained = false;
                foreach (string extension in occuredExtensions)
                {
                    // EndsWith is case-sensitive, so "A.PDF" does not match "pdf", and an empty
                    // entry, e.g. from a trailing comma, matches every file.
                    if (file.EndsWith(extension))
                    {
                        contained = true;
                        break;
                    }
                }
                if (!contained)
                {
                    // One finding per file without a listed extension, with the file's full path
                    // as its detail.
                    Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_naming_incorrect_extension"), false, file);
                }
            }
        }


        /// <summary>
        /// In folders_recursively mode, reports leaf folders that no item path accepts; otherwise
        /// checks each file's folder and name against the items.
        /// </summary>
        private void CheckNamingConventionsByFolders(IWorkflowActivity rule, int implementationIndex, string folder, string moduleList, string namingFile, bool isStrictNaming, FileCheckMode checkMode)
        {
            XmlDocument validatorNaming;
            // "".Split(',') yields one empty entry, so the module filter always runs; an empty
            // entry selects anything whose lower-cased path contains path.
            List<string> nestedNonLeafConditions = new List<string>();
            nestedNonLeafConditions.AddRange(moduleList.Split(','));
            string appPath = Extension.GetVariable<string>("r_app_path");
            // The comparisons below treat sequencePathWithBackSlash as the root with a trailing
            // backslash and path as the same root without it. The compared strings are
            // lower-cased, so both variables have to be lower case for matches.
            string sequencePathWithBackSlash = Extension.GetVariable<string>("r_sequence_path_backslash");
            string path = Extension.GetVariable<string>("r_sequence_path");

            try
            {
                validatorNaming = Extension.LoadValidatorNamingFile(namingFile);
            }
            catch (Exception exc)
            {
                // A load failure is logged and also reported as a finding on the naming file, then
                // the check ends.
                Logg.Error("Could not load naming file " + namingFile);
                Logg.Exc(exc);
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_naming_could_not_load_naming_file"), false,  namingFile);
                return;
            }
            if (validatorNaming == null)
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_naming_could_not_load_naming_file"), false, namingFile);
                return;
            }
            // The root element needs a home attribute, otherwise SelectSingleNode returns null and
            // reading Value throws. Every item element at any depth counts as a rule.
            string homeAttribute = validatorNaming.DocumentElement.SelectSingleNode("@home").Value;
            XmlNodeList nItems = validatorNaming.DocumentElement.SelectNodes("//item");
            DirectoryInfo baseDir = new DirectoryInfo(folder);

            // This mode checks only leaf folders and returns without visiting files; every other
            // mode uses the file loop below.
            if (checkMode.Equals(FileCheckMode.folders_recursively))
            {
                // Whole paths with backslashes, as sequencePathWithBackSlash (Mono lists them mixed, with '/').
                foreach (string d in IO.EnumerateDirectories(folder, "*.*", SearchOption.AllDirectories, (string)null).Select(x => new DirectoryInfo(x).FullName.Replace(Path.DirectorySeparatorChar, '\\')))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(d);

                    try //VS kann sonst beim Nachladen aussteigen
                    {
                        // Folders with subfolders are skipped, as are folders whose subfolders
                        // cannot be listed.
                        if (dirInfo.GetDirectories().Length != 0)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    if (nestedNonLeafConditions.Count > 0) //filter for specific module or m1-m5 or root only
                    {
                        bool doContinue = false;
                        foreach (string s in nestedNonLeafConditions)
                        {
                            // The trailing backslash lets the root folder equal
                            // sequencePathWithBackSlash and lets module folders contain path plus
                            // "\\mN\\".
                            string comparer = d.EndsWith("\\") ? d : d + "\\";
                            comparer = comparer.ToLower();

                            // [root] selects the root itself or, in the next branch, any folder
                            // outside m1 to m5. Any other entry s selects folders whose path
                            // contains path + s, e.g. s "\\m3" with path "c:\\seq" matches
                            // "c:\\seq\\m3\\32-body".
                            if (s.Equals("[root]") && comparer.Equals(sequencePathWithBackSlash))
                            {
                                doContinue = true;
                                break;
                            }
                            else if (s.Equals("[root]") && !comparer.Contains(path + "\\m1\\")
                                                        && !comparer.Contains(path + "\\m2\\")
                                                        && !comparer.Contains(path + "\\m3\\")
                                                        && !comparer.Contains(path + "\\m4\\")
                                                        && !comparer.Contains(path + "\\m5\\"))
                            {
                                doContinue = true;
                                break;
                            }
                            else if (d.ToLower().Contains(path + s))
                            {
                                doContinue = true;
                                break;
                            }
                        }
                        if (!doContinue)
                        {
                            continue;
                        }
                    }
                    string relativePath = d.Replace(sequencePathWithBackSlash, "");
                    string checkPath;
                    // For the root itself, removing the root without its trailing backslash leaves
                    // "", and "\\" is appended. Otherwise the root is removed, e.g. root
                    // "c:\\seq\\" and d "c:\\seq\\m1\\eu" give "m1\\eu", matched as "m1/eu".
                    if ((d + "\\").Equals(sequencePathWithBackSlash))
                    {
                        checkPath = d.Replace(sequencePathWithBackSlash.Substring(0, sequencePathWithBackSlash.Length - 1), "") + "\\";
                    }
                    else
                    {
                        checkPath = d.Replace(sequencePathWithBackSlash, "");
                    }
                    // Despite its name, this turns true when some item's path pattern accepts the
                    // folder; the finding is raised for leaf folders that no item accepts.
                    bool badFolderFound = false;

                    foreach (XmlNode nItem in nItems)
                    {
                        if (CheckFolderCompliance(checkPath.Replace('\\', '/'), nItem, homeAttribute, isStrictNaming))
                        {
                            badFolderFound = true;
                            break;
                        }
                    }
                    if (!badFolderFound)
                    {
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, relativePath);
                    }
                }
                return;
            }

            foreach (string f in IO.EnumerateFiles(folder, "*", SearchOption.AllDirectories, (string)null))
            {
                if (nestedNonLeafConditions.Count > 0) //filter for specific module or m1-m5 or root only
                {
                    bool doContinue = false;
                    foreach (string s in nestedNonLeafConditions)
                    {
                        FileInfo fileInfo = new FileInfo(f);
                        string comparer = fileInfo.DirectoryName.EndsWith("\\") ? fileInfo.DirectoryName : fileInfo.DirectoryName + "\\";
                        // Separators become backslashes before lower-casing, so the comparisons
                        // still work where the platform separator is '/'.
                        comparer = comparer.Replace(Path.DirectorySeparatorChar, '\\').ToLower();

                        if (s.Equals("[root]") && comparer.Equals(sequencePathWithBackSlash))
                        {
                            doContinue = true;
                            break;
                        }
                        else if (s.Equals("[root]") && !comparer.Contains(path + "\\m1\\")
                                                    && !comparer.Contains(path + "\\m2\\")
                                                    && !comparer.Contains(path + "\\m3\\")
                                                    && !comparer.Contains(path + "\\m4\\")
                                                    && !comparer.Contains(path + "\\m5\\"))
                        {
                            doContinue = true;
                            break;
                        }
                        else if (fileInfo.FullName.Replace(Path.DirectorySeparatorChar, '\\').ToLower().Contains(path + s))
                        {
                            doContinue = true;
                            break;
                        }
                    }
                    if (!doContinue)
                    {
                        continue;
                    }
                }

                // Becomes true once any item's path pattern accepts the file's folder.
                bool isCompatibleWithPolicy = false;
                string relativePath = f.Replace(sequencePathWithBackSlash, "");

                FileInfo fi = new FileInfo(f);
                // With backslashes, as sequencePathWithBackSlash (Mono gives '/').
                string folderName = fi.DirectoryName.Replace(Path.DirectorySeparatorChar, '\\');

                string checkPath;
                // Files directly in the root get checkPath "\\", matched as "/", e.g.
                // "c:\\seq\\index.xml"; deeper files get their folder relative to the root.
                if ((folderName + "\\").Equals(sequencePathWithBackSlash))
                {
                    checkPath = folderName.Replace(sequencePathWithBackSlash.Substring(0, sequencePathWithBackSlash.Length - 1), "") + "\\";
                }
                else
                {
                    checkPath = folderName.Replace(sequencePathWithBackSlash, "");
                }
                bool compliantPath = false;

                // Items are tried in document order. compliantPath is reset for each item and the
                // loop breaks on success, so afterwards it is true only if one item accepted both
                // folder and name.
                foreach (XmlNode nItem in nItems)
                {
                    compliantPath = false;
                    if (CheckFolderCompliance(checkPath.Replace('\\', '/'), nItem, homeAttribute, isStrictNaming))
                    {
                        isCompatibleWithPolicy = true;
                        compliantPath = CheckFileNameCompliance(relativePath.Replace('\\', '/'), nItem);
                        if (compliantPath)
                        {
                            break;
                        }
                    }
                }
                // files_recursively reports files whose folder some item accepts but whose name
                // none of those items accepts.
                if ((checkMode.Equals(FileCheckMode.files_recursively) && isCompatibleWithPolicy && !compliantPath))
                {
                    Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, relativePath);
                }
                // paths_recursively reports only files whose folder no item accepts, ignoring
                // their names.
                if (!isCompatibleWithPolicy && checkMode.Equals(FileCheckMode.paths_recursively))
                {
                    Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, relativePath);
                }
                // Together with the first test, files_recursively reports every file that no
                // single item accepts by both folder and name, at most once per file since the
                // conditions exclude each other.
                if (!isCompatibleWithPolicy && !compliantPath && checkMode.Equals(FileCheckMode.files_recursively))
                {
                    Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, relativePath);
                }
            }
        }

        /// <summary>
        /// A file value of "-" rejects every name and an empty value accepts any. Otherwise it is
        /// an unanchored, case-sensitive regex on the name alone, so "\\.pdf" accepts both "a.pdf"
        /// and "a.pdf.bak".
        /// </summary>
        private bool CheckFileNameCompliance(string fileName, XmlNode nItem)
        {
            string fileRegexp = nItem.Attributes["file"].Value;
            if (fileRegexp.Equals("-"))
            {
                return false;
            }
            if (nItem.Attributes["file"].Value.Length > 0)
            {
                Regex rx = new Regex(fileRegexp);
                return rx.Match(System.IO.Path.GetFileName(fileName)).Success;
            }
            return true;
        }

        private bool CheckFolderCompliance(string folderName, XmlNode nItem, string homePath, bool isStrictNamingMode)
        {
            // Backslashes in the pattern become slashes, matching the slash form of the folder
            // path passed in.
            string pathPattern = nItem.Attributes["path"].Value;
            pathPattern = pathPattern.Replace('\\', '/');

            Regex rx;
            if (isStrictNamingMode || pathPattern.EndsWith("/-"))
            {
                if (pathPattern.EndsWith("/**"))
                {
                    pathPattern = pathPattern.Substring(0, pathPattern.Length - 2) + "(([a-z0-9-]{1,}/)+|)";
                }
                if (pathPattern.EndsWith("/*"))
                {
                    pathPattern = pathPattern.Substring(0, pathPattern.Length - 1) + "([a-z0-9-]{1,}/|)";
                }
                // The inserted groups contain no '*', so these replacements leave them intact. **
                // may cross slashes, * stays in one lower-case segment and ??? matches anything.
                // Other characters keep their regex meaning, so upper-case folder names fail the
                // wildcards.
                pathPattern = pathPattern.Replace("**", "[a-z0-9-/]{0,}").Replace("*", "[a-z0-9-]{0,}");
                pathPattern = pathPattern.Replace("???", ".*");
                rx = new Regex("^" + pathPattern + "$");
            }
            else
            {
                pathPattern = pathPattern.Replace("**", "[a-z0-9-/]{0,}");
                pathPattern = pathPattern.Replace("*", "[a-z0-9-/]{0,}");
                pathPattern = pathPattern.Replace("???", ".*");
                // A path that no other path extends is anchored only at the start and so also
                // accepts deeper folders. For example, if nothing else starts with "m2/", the
                // pattern "m2/" accepts "m2/23-qos/".
                if (IsLowestLevelInStructure(nItem, nItem.Attributes["path"].Value))
                {
                    rx = new Regex("^" + pathPattern);
                }
                else
                {
                    rx = new Regex("^" + pathPattern + "$");
                }
            }

            folderName = folderName.EndsWith("/") ? folderName : folderName + "/";	//when otherwise comparing with a folder that contains more files that matched our filter, a false positive would be given
            return rx.Match(folderName).Success;
        }

        /// <summary>
        /// Returns true when no path attribute in the naming file starts with this path and is
        /// longer. The root path "/" is never treated as lowest.
        /// </summary>
        private bool IsLowestLevelInStructure(XmlNode nItem, string path)
        {
            if (path.Equals("/") || path.Equals("\\"))
            {
                return false;
            }
            path = path.Replace("/", "\\");

            // "//@path" searches the whole document, not only the siblings of nItem. Paths are
            // compared as written in the naming file, after backslash conversion.
            XmlNodeList nList = nItem.ParentNode.SelectNodes("//@path");
            foreach (XmlNode node in nList)
            {
                // An equal path is not longer, so the item's own attribute and duplicates do not
                // count. "m1/eu/" is not lowest if "m1/eu/10-cover/" exists.
                if (node.InnerText.Replace("/", "\\").StartsWith(path) && node.InnerText.Length > path.Length)
                {
                    return false;
                }
            }
            return true;
        }        
    }
}
