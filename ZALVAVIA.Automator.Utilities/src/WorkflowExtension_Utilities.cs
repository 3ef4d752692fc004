/*
 * Provides workflow actions for extracting zip, tar, tar.gz and gz/gzip archives, for packing a
 * folder into a zip or tar.gz archive, for a password decryption check and for MD5 or SHA-256
 * checksums of a string or file. The host discovers the actions through the "MethodExport" MEF
 * export and fills the [Import] fields. Initialize must run first, because it builds the Extension
 * helper that every action dereferences. Each action then picks its parameter set with
 * GetActionParamsIndex and resolves its parameters. It returns early in test mode, and otherwise
 * reports results through Findings, log entries and workflow variables named by its save_*
 * parameters. A success variable is preset to "false" and set to "true" only when the work
 * finishes without errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// Holds the MEF-imported host services and the Extension helper built from them; every
    /// exported action shares this instance state, so Initialize has to be called on the same
    /// instance before any action runs.
    /// </summary>
    public class WorkflowExtension_Utilities
    {
        // ====================================================================================
        // DATA

        // License Data; IMPORTED via DLL
        [Import]
        CompositionContainer _myCC;

        /// <summary>
        /// Filled by MEF composition; Initialize passes it, together with _runtimeData, into the
        /// Extension constructor, so it must be composed before Initialize is called.
        /// </summary>
        [Import]
        IProfileData _profileData;
        /// <summary>
        /// Second constructor argument for Extension in Initialize; if it is still null when
        /// Initialize runs, Extension receives null.
        /// </summary>
        [Import]
        IWorkflowRuntimeData _runtimeData;
        [Import]
        ILicenseData _licenseData;

        /// <summary>
        /// Stays null until Initialize assigns it; the first statement of every action calls a
        /// method on it, so an action called before Initialize throws NullReferenceException.
        /// </summary>
        ZALVAVIA.Automator.Globals.Extension Extension;

        /// <summary>
        /// Static, so one dictionary is shared by all instances of this class; Initialize creates
        /// it on the first call and empties it on later calls, which also empties it for every
        /// other instance.
        /// </summary>
        private static Dictionary<string, int> _maxFileSize = null;

        public static CompositionContainer _debugCC;

        // Parameters
        const string P_PATH = "path";
        /// <summary>
        /// Used both inside the Parameters list of the export attributes and as the lookup key in
        /// GetParamResolved, so a change to the value changes both at once.
        /// </summary>
        const string P_FILE = "file";
        /// <summary>
        /// Key of a regular expression that selects files by full path in the compress actions; an
        /// empty value is replaced by ".*", which matches every path.
        /// </summary>
        const string P_FILTER = "filter";
        const string P_CHECK_MODE = "check_mode";
        const string P_CHECK_TYPE = "check_type";
        const string P_SYNTAX = "syntax";
        const string P_SAVE_RESULT_TO = "save_result_to";

        // Categories for this Assembly
        const string CATEGORY = "Tools and Utilities";
        const string MAIL = "Mail";
        /// <summary>
        /// Subject of all four archive actions below, so they are grouped together under CATEGORY.
        /// </summary>
        const string ZIP = "Compress and Extract";


        /// <summary>
        /// Carries no Export attribute, so the "MethodExport" discovery does not pick it up; it
        /// follows the same opening steps as the exported actions.
        /// </summary>
        public void XXX(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // The returned index selects which entry of activity.Implementations supplies the
            // stored parameters; modParams is passed along with them to every parameter lookup.
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            // The final argument is the value used when the parameter is not supplied; here an
            // absent "text" yields "".
            string text = Extension.GetParamResolved("text", actionParams, modParams, false, "");

        }


        /// ====================================================================================
        /// <summary>
        /// Initializes thr plug-in
        /// </summary>
        /// <param name="context">Optional context; not used</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "",
                                 Category = CATEGORY,
                                 Subject = "",
                                 Check = "",
                                 Parameters = "",
                                 LicKey = "General")]
        public void Initialize(string context = null)
        {
            // On the first call the static dictionary is created; on every later call it is
            // cleared, so each initialization starts with no entries.
            if (_maxFileSize == null)
            {
                _maxFileSize = new Dictionary<string, int>();
            }
            else
            {
                _maxFileSize.Clear();
            }

            // Must come after MEF has filled _profileData and _runtimeData, because their current
            // values are passed into the helper that all actions use.
            Extension = new ZALVAVIA.Automator.Globals.Extension(_profileData, _runtimeData);
        }

        /// <summary>
        /// Extracts one archive into a folder, chosen by file extension, and records the target
        /// folder in variables; unlike ProcessZipArchive it accepts a password and makes the
        /// archive-named subfolder optional.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{0A6FBE5F-7764-4959-8E09-92294F27606A}",
                                 Category = CATEGORY,
                                 Subject = ZIP,
                                 Check = "Extract compressed archive",
                                 Parameters = P_FILE + "," + "extract_to" + "," + "save_path_name_to" + ","
                                                            + "password" + "," + "use_file_name_as_root_folder" + ","
                                                            + "save_success_to" + "," + "report_error" + ","
                                                            + "save_error_to",
                                 LicKey = "General")]
        public void ProcessCompressedArchive(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Same pattern as every action: find the implementation index, then resolve each
            // parameter from that implementation's ActionParameters and modParams.
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            // No fallback value is passed for the archive path; a missing file is caught later by
            // File.Exists.
            string file = Extension.GetParamResolved(P_FILE, actionParams, modParams, false);
            string extractPath = Extension.GetParamResolved("extract_to", actionParams, modParams, false, "");
            // Variable names are trimmed so a name entered with stray spaces still addresses the
            // intended variable; an empty result means "do not save".
            string saveExtractPathTo = Extension.GetParamResolved("save_path_name_to", actionParams, modParams, false, "").Trim();
            // Deletion is forced on whenever extract_to is empty, because the target then becomes
            // a folder under the temp path named after the archive, and stale content from an
            // earlier run there is removed before extracting.
            bool deleteFolder = Misc.BoolFromString(Extension.GetParamResolved
                                    ("delete_existing_folder", actionParams, modParams, false, "false")) || string.IsNullOrEmpty(extractPath);
            string password = Extension.GetParamResolved("password", actionParams, modParams, false, "");
            bool useFileNameAsRootFolder = Misc.BoolFromString(Extension.GetParamResolved
                                    ("use_file_name_as_root_folder", actionParams, modParams, false, "false"));
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "").Trim();
            // When report_error is false, failures are only logged or written to save_error_to,
            // and no Finding is raised.
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "").Trim();

            // All parameters are resolved even in test mode, but the method returns before any
            // variable is preset, any file is touched or the password is decrypted.
            if (activity.IsTest)
            {
                return;
            }

            // Preset
            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                // Preset first so that every early return below leaves the success variable at
                // "false".
                Extension.SetVariable<string>(saveSuccessTo, "false");
            }

            if (!string.IsNullOrEmpty(password))
            {
                // The stored password is decrypted only when one is given; an empty password stays
                // empty and is passed on to DoExtraction as is.
                password = Extension.DecryptPassword(password);
            }

            // A missing archive ends the action before any folder is touched; the log entry is
            // always written, while the Finding and the error variable depend on their parameters.
            if (!File.Exists(file))
            {
                Logg.Error("Error in ProcessCompressedArchive (file not found): " + file);
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_find_file"), true, new string[] { file });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, I18N.L10N("i18n_rpt_cannot_find_file") + ": " + file);
                }
                return;
            }

            if (string.IsNullOrEmpty(extractPath))
            {
                // Example: file "C:\in\data.zip" with no extract_to gives the temp path joined
                // with "data"; the folder is not created here, and deleteFolder is already true
                // for this case.
                extractPath = Path.Combine(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file)));
            }
            else
            {
                // A given destination must already exist; it is never created, and a missing one
                // ends the action with a "cannot find folder" error.
                if (!Directory.Exists(extractPath))
                {
                    if (reportError)
                    {
                        Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { extractPath });
                    }
                    if (!string.IsNullOrEmpty(saveErrorTo))
                    {
                        Extension.SetVariable<string>(saveErrorTo, I18N.L10N("i18n_rpt_cannot_find_folder") + ": " + extractPath);
                    }
                    Logg.Error("Error extracting archive. Destination folder not found: " + extractPath);
                    return;
                }
                if (useFileNameAsRootFolder)
                {
                    // GetFileNameWithoutExtension strips only the last extension, so "D:\out" with
                    // "x.tar.gz" becomes "D:\out\x.tar", while "x.zip" becomes "D:\out\x".
                    extractPath = Path.Combine(Path.Combine(extractPath, Path.GetFileNameWithoutExtension(file)));
                }
            }

            // The non-short-circuit & evaluates both operands; the folder is deleted recursively
            // only when it exists and deletion is on. If extract_to was given,
            // delete_existing_folder is true and use_file_name_as_root_folder is false, the folder
            // removed is extract_to itself.
            if (Directory.Exists(extractPath) & deleteFolder)
            {
                try
                {
                    Directory.Delete(extractPath, true);
                }
                catch (Exception ex)
                {
                    // A failed delete ends the action, so extraction never runs into a folder that
                    // still holds the earlier content.
                    if (reportError)
                    {
                        Extension.Finding(activity, workflowActionIndex, "Target folder is not empty and content could not be deleted", true, new string[] { extractPath });
                    }
                    if (!string.IsNullOrEmpty(saveErrorTo))
                    {
                        Extension.SetVariable<string>(saveErrorTo, "Target folder is not empty and content could not be deleted: " + extractPath);
                    }
                    Logg.Error("Error deleting folder " + extractPath);
                    Logg.Exc(ex);
                    return;
                }
            }

            // Runs after any folder deletion, so an unsupported file still removes an existing
            // target folder. The lowercased name must end in one of the listed extensions; for
            // example "Data.TAR.GZ" matches through ".tar.gz".
            if (!Regex.IsMatch(file.ToLower(), @"\.zip$|\.gzip$|\.tar\.gz$|\.gz$|\.tar$"))
            {
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_process_file"), true, new string[] { "Unsupported compression format" });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, "Unsupported compression format");
                }
                return;
            }

            // DoExtraction adds at most one message, the text of the exception it caught, so the
            // list holds either nothing or a single error.
            List<string> findings = new List<string>();
            DoExtraction(file, extractPath, password, ref findings);

            string ErrorMessages = "";
            // Findings are reported only when reportError is set. Error messages for saveErrorTo
            // are collected either way.
            foreach (string finding in findings)
            {
                // Each collected message becomes its own Finding, all under the same localized
                // "cannot process file" title.
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_process_file"), true, new string[] { finding });
                }

                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    // Messages are joined with a newline after each one, so a single failure gives
                    // one line ending in Environment.NewLine.
                    ErrorMessages += I18N.L10N("i18n_rpt_cannot_process_file") + ": " + finding + Environment.NewLine;
                }
            }

            // Written even when nothing failed, in which case the error variable is overwritten
            // with an empty string.
            if (!string.IsNullOrEmpty(saveErrorTo))
            {
                Extension.SetVariable<string>(saveErrorTo, ErrorMessages);
            }

            if (!string.IsNullOrEmpty(saveExtractPathTo))
            {
                // The final path is saved whether or not extraction succeeded, including the temp
                // folder or the appended archive-named folder.
                Extension.SetVariable<string>(saveExtractPathTo, extractPath);
            }

            // Always save path to r_extraction_folder
            Extension.SetVariable<string>("r_extraction_folder", extractPath);

            // =============================
            // DONE
            // set variable for success feedback
            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                // Success is reported only when extraction raised no exception; otherwise the
                // preset "false" stays in place.
                if (findings.Count == 0)
                {
                    Extension.SetVariable<string>(saveSuccessTo, "true");
                }
            }
        }


        /// <summary>
        /// Chooses the extractor from the lowercased file ending and turns any exception into a
        /// message in findings, so the caller keeps control and does the reporting. The ".tar.gz"
        /// test must come before ".tar" and ".gz", because "x.tar.gz" also ends in ".gz" and would
        /// otherwise go to the plain GZip extractor.
        /// </summary>
        private void DoExtraction(string file, string extractPath, string password, ref List<string> findings)
        {
            try
            {
                if (file.ToLower().EndsWith(".zip"))
                {
                    FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                    // Only the zip branch receives the password; the tar, tar.gz and gz branches
                    // ignore it.
                    ZipUnzip.UnZipStream(fs, extractPath, password, true, false);
                    fs.Close();
                    fs.Dispose();

                }
                else if (file.ToLower().EndsWith(".tar.gz"))
                {
                    ZipUnzip.ExtractTGZ(file, extractPath);
                }
                else if (file.ToLower().EndsWith(".tar"))
                {
                    ZipUnzip.ExtractTar(file, extractPath);
                }
                else if (file.ToLower().EndsWith(".gz"))
                {
                    // ".gz" and ".gzip" go to the same extractor; their branches are separate only
                    // because each ending is tested on its own.
                    ZipUnzip.ExtractGZipArchive(file, extractPath);
                }
                else if (file.ToLower().EndsWith(".gzip"))
                {
                    ZipUnzip.ExtractGZipArchive(file, extractPath);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, and the stack trace is dropped; this is the single way
                // an entry gets into findings.
                findings.Add(ex.Message);
            }
        }





        /// ====================================================================================
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{9B204EB1-DFC6-497A-87B6-21242ED87431}",
                                 Category = CATEGORY,
                                 Subject = ZIP,
                                 Check = "Process ZIP archive",
                                 Parameters = P_FILE + "," + "extract_to" + "," + "save_path_name_to" + ","
                                                            + "save_success_to" + "," + "report_error" + ","
                                                            + "save_error_to",
                                 LicKey = "ZIP")]
        public void ProcessZipArchive(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Zip-only variant: no password is read, the archive-named subfolder is always
            // appended to a given destination, the stream is opened here rather than in a helper,
            // and the result path goes to r_zip_extract_folder.
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            string file = Extension.GetParamResolved(P_FILE, actionParams, modParams, false);
            string extractPath = Extension.GetParamResolved("extract_to", actionParams, modParams, false, "");
            string saveExtractPathTo = Extension.GetParamResolved("save_path_name_to", actionParams, modParams, false, "").Trim();
            // Forced to true when extract_to is empty, for the same temp-folder reason as in
            // ProcessCompressedArchive.
            bool deleteFolder = Misc.BoolFromString(Extension.GetParamResolved
                                    ("delete_existing_folder", actionParams, modParams, true, "false")) || string.IsNullOrEmpty(extractPath);
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "").Trim();
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "").Trim();

            // Returns before any variable is preset or any file is opened.
            if (activity.IsTest)
            {
                return;
            }

            // Preset
            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                // Preset so that every early return leaves "false".
                Extension.SetVariable<string>(saveSuccessTo, "false");
            }

            // A missing file ends the action before the stream below is opened.
            if (!File.Exists(file))
            {
                Logg.Error("Error in ProcessZipArchive (file not found): " + file);
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_find_file"), true, new string[] { file });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, I18N.L10N("i18n_rpt_cannot_find_file") + ": " + file);
                }
                return;
            }

            // Opened before the destination checks, so every later return has to close it; both
            // early exits below do so before returning.
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);

            if (String.IsNullOrEmpty(extractPath))
            {
                // Example: "C:\in\report.zip" with no extract_to extracts into the temp path
                // joined with "report".
                extractPath = Path.Combine(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file)));
            }
            else
            {
                if (!Directory.Exists(extractPath))
                {
                    if (reportError)
                    {
                        Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_find_folder"), true, new string[] { extractPath });
                    }
                    if (!string.IsNullOrEmpty(saveErrorTo))
                    {
                        Extension.SetVariable<string>(saveErrorTo, I18N.L10N("i18n_rpt_cannot_find_folder") + ": " + extractPath);
                    }
                    Logg.Error("Error extracting Zip archive. Destination folder not found: " + extractPath);
                    fs.Close();
                    return;
                }
                // Unlike ProcessCompressedArchive, the archive-named subfolder is always appended
                // here: "D:\out" with "report.zip" becomes "D:\out\report".
                extractPath = Path.Combine(Path.Combine(extractPath, Path.GetFileNameWithoutExtension(file)));
            }

            // Deletion applies to the archive-named subfolder or the temp folder, never to the
            // folder given in extract_to itself, because the subfolder was appended above.
            if (Directory.Exists(extractPath) & deleteFolder)
            {
                try
                {
                    Directory.Delete(extractPath, true);
                }
                catch (Exception ex)
                {
                    if (reportError)
                    {
                        Extension.Finding(activity, workflowActionIndex, "Target folder is not empty and content could not be deleted", true, new string[] { extractPath });
                    }
                    if (!string.IsNullOrEmpty(saveErrorTo))
                    {
                        Extension.SetVariable<string>(saveErrorTo, "Target folder is not empty and content could not be deleted: " + extractPath);
                    }
                    Logg.Error("Error deleting folder " + extractPath);
                    Logg.Exc(ex);
                    fs.Close();
                    return;
                }
            }

            try
            {
                // An empty password is always passed, so this action only handles archives that do
                // not need one.
                ZipUnzip.UnZipStream(fs, extractPath, "", true, false);
                if (!string.IsNullOrEmpty(saveSuccessTo))
                {
                    // Set immediately after extraction returns without throwing, so success
                    // depends only on UnZipStream.
                    Extension.SetVariable<string>(saveSuccessTo, "true");
                }
            }
            catch (Exception ex)
            {
                // An extraction failure is reported, but the code still falls through, closes the
                // stream and saves the target path.
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, I18N.L10N("i18n_rpt_cannot_process_file"), true, new string[] { ex.Message });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
                }
            }

            // Reached after both success and failure of the extraction, so the stream is released
            // in either case.
            fs.Close();
            fs.Dispose();


            if (!string.IsNullOrEmpty(saveExtractPathTo))
            {
                // The path is saved even when extraction failed, so callers should check the
                // success or error variable before using it.
                Extension.SetVariable<string>(saveExtractPathTo, extractPath);
            }

            // Always save path to r_zip_extract_folder
            Extension.SetVariable<string>("r_zip_extract_folder", extractPath);
        }


        /// ====================================================================================
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{9F7943DF-0E24-46CA-887C-6F53FBA46389}",
                                 Category = CATEGORY,
                                 Subject = ZIP,
                                 Check = "Create ZIP archive",
                                 Parameters = P_PATH + "," + "zip_name" + "," + "password" + ","
                                                            + P_FILTER + ","
                                                            + "save_success_to" + "," + "report_error" + ","
                                                            + "save_error_to",
                                 LicKey = "ZIP")]
        public void CompressFolderToZip(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Packs the files of a folder whose full paths match the filter into a zip archive,
            // optionally with a password. Before packing, it waits until each matching file can be
            // read, so that files still being written are not archived half-finished.
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            string directoryPath = Extension.GetParamResolved(P_PATH, actionParams, modParams, false);
            // Without zip_name the archive is placed inside the source folder as "zip.zip", for
            // example "C:\data" gives "C:\data\zip.zip".
            string zipName = Extension.GetParamResolved("zip_name", actionParams, modParams, false, Path.Combine(directoryPath, "zip.zip"));
            string password = Extension.GetParamResolved("password", actionParams, modParams, false, "");
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "").Trim();
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "").Trim();
            // The filter is a regular expression; an empty resolved value is replaced by ".*" so
            // that every file matches.
            string filter = Extension.GetParamResolved(P_FILTER, actionParams, modParams, false, ".*");
            if (string.IsNullOrEmpty(filter))
            {
                filter = ".*";
            }

            if (activity.IsTest)
            {
                return;
            }

            // Preset
            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                // Preset so that every early return and every failed step leaves "false".
                Extension.SetVariable<string>(saveSuccessTo, "false");
            }

            if (!string.IsNullOrEmpty(password))
            {
                // Decrypted only when a password is given; ZipFiles receives the empty string
                // otherwise.
                password = Extension.DecryptPassword(password);
            }

            FileStream fileStream;
            byte[] data;
            // Set when any file stays unreadable; it blocks the success flag later but does not
            // stop the archive from being created.
            bool iterationFail = false;
            try
            {
                // Walks all files in every subfolder; if the folder is missing or cannot be
                // listed, the outer catch ends the action before any archive is touched.
                foreach (string fileName in Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.AllDirectories))
                {
                    bool isReady = false;
                    // The regular expression is tested against the full path and is not anchored,
                    // so the filter "txt" also matches "C:\txt\a.doc".
                    if (Regex.IsMatch(fileName, filter))
                    {
                        int count = 0;
                        // Probes readability up to 500 times with 100 ms pauses, so one locked
                        // file can delay the action by about 500 × 100 ms = 50 seconds.
                        while (!isReady && count < 500)
                        {
                            try
                            {
                                fileStream = File.OpenRead(fileName);
                                data = new byte[10];
                                // Reading the first up to 10 bytes proves that the file can be
                                // opened and read; the bytes themselves are not used.
                                fileStream.Read(data, 0, data.Length);
                                isReady = true;
                                fileStream.Close();
                            }
                            catch (Exception ex)
                            {
                                // Every failed attempt is logged, so a file that stays locked
                                // produces up to 500 log entries.
                                Logg.Exc(ex);
                                Thread.Sleep(100);
                                count++;
                            }
                        }
                        // An unreadable file is reported, and the loop moves on to the next file;
                        // each such file overwrites the error variable, so only the last name
                        // remains there.
                        if (!isReady)
                        {
                            if (reportError)
                            {
                                Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { "Error accessing " + fileName });
                            }
                            if (!string.IsNullOrEmpty(saveErrorTo))
                            {
                                Extension.SetVariable<string>(saveErrorTo, "Error accessing " + fileName);
                            }
                            iterationFail = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the enumeration itself fails; the action ends before the old
                // archive is deleted.
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { ex.Message });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
                }
                return;
            }

            // Remove existing archive before adding to a previous or exitent archive
            try
            {
                // Path.Combine with a single element returns that element, so this deletes
                // zipName; a failure to delete is ignored, and the new archive is still attempted.
                File.Delete(Path.Combine(new string[] { zipName }));
            }
            catch
            {
                // Don't worry if we cannot delete it
            }

            // Check whether destination folder for ZIP-archive exists and otherwise create it
            string zipFolder = Path.GetDirectoryName(zipName);
            // GetDirectoryName returns an empty string for a bare file name such as "out.zip", and
            // the folder creation is then skipped.
            if (!string.IsNullOrEmpty(zipFolder) && !Directory.Exists(zipFolder))
            {
                try
                {
                    // CreateDirectory also creates any missing parent folders; a failure here ends
                    // the action with the error reported.
                    Directory.CreateDirectory(zipFolder);
                }
                catch (Exception ex)
                {
                    if (reportError)
                    {
                        Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { ex.Message });
                    }
                    if (!string.IsNullOrEmpty(saveErrorTo))
                    {
                        Extension.SetVariable<string>(saveErrorTo, ex.Message);
                    }
                    return;
                }
            }

            // ==============================
            try
            {
                // Packs directoryPath into zipName, passing along the password and the same filter
                // used for the readability probe.
                ZipUnzip.ZipFiles(directoryPath, zipName, password, filter, true);

                // set variable for success feedback
                if (!string.IsNullOrEmpty(saveSuccessTo) && !iterationFail)
                {
                    Extension.SetVariable<string>(saveSuccessTo, "true");
                }
            }
            catch (Exception ex)
            {
                // Compression failures are always logged; the Finding and the error variable still
                // depend on their parameters.
                Logg.Error("Error compressing files");
                Logg.Exc(ex);
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { ex.Message });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
                }
            }
        }


        /// ====================================================================================
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{3E1FE452-B92B-4F72-86AF-151135F92E02}",
                                 Category = CATEGORY,
                                 Subject = ZIP,
                                 Check = "Create TAR.GZ archive",
                                 Parameters = P_PATH + "," + "archive_name" + ","
                                                            + P_FILTER + ","
                                                            + "save_success_to" + "," + "report_error" + ","
                                                            + "save_error_to",
                                 LicKey = "ZIP")]
        public void CompressFolderToTarGZ(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Same flow as CompressFolderToZip, but it writes a tar.gz archive, takes no password
            // and probes every file in the folder regardless of the filter.
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            string directoryPath = Extension.GetParamResolved(P_PATH, actionParams, modParams, false);
            // Without archive_name the archive becomes "archive.tar.gz" inside the source folder.
            string archive_name = Extension.GetParamResolved("archive_name", actionParams, modParams, false, Path.Combine(directoryPath, "archive.tar.gz"));
            string saveSuccessTo = Extension.GetParamResolved("save_success_to", actionParams, modParams, false, "").Trim();
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "").Trim();
            // An empty resolved filter falls back to ".*"; here the filter is only handed to
            // CreateTarGZ and is not used in the probe.
            string filter = Extension.GetParamResolved(P_FILTER, actionParams, modParams, false, ".*");
            if (string.IsNullOrEmpty(filter))
            {
                filter = ".*";
            }

            if (activity.IsTest)
            {
                return;
            }

            // Preset
            if (!string.IsNullOrEmpty(saveSuccessTo))
            {
                // Preset so that every early return leaves "false".
                Extension.SetVariable<string>(saveSuccessTo, "false");
            }

            FileStream fileStream;
            byte[] data;
            bool iterationFail = false;
            try
            {
                // Unlike the zip action, there is no filter test in this loop, so a locked file
                // that the filter would exclude can still delay the action and mark it as failed.
                foreach (string fileName in Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.AllDirectories))
                {
                    bool isReady = false;
                    int count = 0;
                    // Same retry limit: up to 500 attempts at 100 ms, about 50 seconds per locked
                    // file.
                    while (!isReady && count < 500)
                    {
                        try
                        {
                            fileStream = File.OpenRead(fileName);
                            data = new byte[10];
                            fileStream.Read(data, 0, data.Length);
                            isReady = true;
                            fileStream.Close();
                        }
                        catch (Exception ex)
                        {
                            Logg.Exc(ex);
                            Thread.Sleep(100);
                            count++;
                        }
                    }
                    // Each unreadable file is reported, and its name overwrites the error
                    // variable; iterationFail later keeps success at "false".
                    if (!isReady)
                    {
                        if (reportError)
                        {
                            Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { "Error accessing " + fileName });
                        }
                        if (!string.IsNullOrEmpty(saveErrorTo))
                        {
                            Extension.SetVariable<string>(saveErrorTo, "Error accessing " + fileName);
                        }
                        iterationFail = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure ends the action before the old archive is touched.
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { ex.Message });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
                }
                return;
            }

            // Remove existing archive before adding to a previous or exitent archive
            try
            {
                // Deletes any existing archive of the same name and ignores any failure to do so.
                File.Delete(Path.Combine(new string[] { archive_name }));
            }
            catch
            {
                // Don't worry if we cannot delete it
            }

            // Check whether destination folder for the archive exists and otherwise create it
            string archiveFolder = Path.GetDirectoryName(archive_name);
            // Skipped when archive_name has no folder part.
            if (!string.IsNullOrEmpty(archiveFolder) && !Directory.Exists(archiveFolder))
            {
                try
                {
                    Directory.CreateDirectory(archiveFolder);
                }
                catch (Exception ex)
                {
                    if (reportError)
                    {
                        Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { ex.Message });
                    }
                    if (!string.IsNullOrEmpty(saveErrorTo))
                    {
                        Extension.SetVariable<string>(saveErrorTo, ex.Message);
                    }
                    return;
                }
            }

            // ==============================
            try
            {
                // Argument order differs from ZipFiles: the archive name comes first, then the
                // source folder, then the filter.
                ZipUnzip.CreateTarGZ(archive_name, directoryPath, filter);

                // set variable for success feedback
                if (!string.IsNullOrEmpty(saveSuccessTo) && !iterationFail)
                {
                    Extension.SetVariable<string>(saveSuccessTo, "true");
                }
            }
            catch (Exception ex)
            {
                // Always logged, independent of report_error.
                Logg.Error("Error compressing files");
                Logg.Exc(ex);
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { ex.Message });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
                }
            }
        }


        /// <summary>
        /// Checks the password decryption: an output identical to the input is taken as a failed
        /// decryption and raised as a Finding; nothing is written to variables.
        /// </summary>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{01FE5814-2543-4F14-8F4F-A18EA4F33756}",
                                 Category = CATEGORY,
                                 Subject = "Internal Tests",
                                 Check = "Decryption Test",
                                 Parameters = "password",
                                 LicKey = "General")]
        public void DecryptionTest(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            // Read with "" as the fallback, so the action works with or without a stored password
            // value.
            string password = Extension.GetParamResolved("password", actionParams, modParams, false, "");

            // Test mode returns before DecryptPassword is called.
            if (activity.IsTest)
            {
                return;
            }

            string password_decrypted = Extension.DecryptPassword(password);

            // Equality of input and output is the only failure test; any output that differs from
            // the input counts as decrypted.
            if (password_decrypted.Equals(password))
            {
                Extension.Finding(activity, workflowActionIndex, "", false, new string[] { "Error decrypting password!" });
            }

        }


        /// <summary>
        /// Copies the characters of input one by one into a new SecureString. A null input throws
        /// on input.Length, and an empty input gives an empty SecureString; MakeReadOnly is not
        /// called, so the caller can still append to it.
        /// </summary>
        public SecureString StringToSecureString(string input)
        {
            SecureString result = new SecureString();
            int lenght = input.Length;
            // ToCharArray(0, length) copies the whole string, the same result as ToCharArray()
            // with no arguments.
            char[] inputChars = input.ToCharArray(0, lenght);
            foreach (char inputChar in inputChars)
            {
                result.AppendChar(inputChar);
            }
            return result;
        }

        /// <summary>
        /// Matched case-insensitively in CalculateChecksum, which also accepts the spelling
        /// "sha256" for SHA-256.
        /// </summary>
        const string SHA2_ALGORITHM = "sha-256";
        const string MD5_ALGORITHM = "md5";

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{3A4DF182-12D8-4091-8CF9-E01F92EAD455}",
                                 Category = CATEGORY,
                                 Subject = "Checksums",
                                 Check = "Calculate Checksum",
                                 Parameters = "source_file" + "," + "source_string" + ","
                                                            + "algorithm" + ","
                                                            + "save_checksum_to" + "," + "report_error" + ","
                                                            + "save_error_to",
                                 LicKey = "General")]
        public void CalculateChecksum(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Hashes either a source string or a file with MD5 or SHA-256 and stores the hash text
            // in a variable. A source string takes precedence over a file when both are given.
            int workflowActionIndex = Extension.GetActionParamsIndex(activity, modParams);

            var actionParams = activity.Implementations[workflowActionIndex].ActionParameters;

            string file = Extension.GetParamResolved("source_file", actionParams, modParams, false, "");
            string sourceString = Extension.GetParamResolved("source_string", actionParams, modParams, false, "");
            // MD5 is the fallback both when the parameter is absent and when it resolves to an
            // empty string.
            string alg = Extension.GetParamResolved("algorithm", actionParams, modParams, false, MD5_ALGORITHM);
            if (string.IsNullOrEmpty(alg))
            {
                alg = MD5_ALGORITHM;
            }
            string saveChecksumTo = Extension.GetParamResolved("save_checksum_to", actionParams, modParams, false, "").Trim();
            bool reportError = Misc.BoolFromString(Extension.GetParamResolved("report_error", actionParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", actionParams, modParams, false, "").Trim();

            HashAlgorithm algorithm;
            // Only "sha-256" and "sha256", in any case, select SHA-256; every other value, for
            // example "sha1", silently falls back to MD5.
            if (alg.Equals(SHA2_ALGORITHM, StringComparison.InvariantCultureIgnoreCase) ||
                alg.Equals("sha256", StringComparison.InvariantCultureIgnoreCase))
            {
                algorithm = new SHA256CryptoServiceProvider();
            }
            else
            {
                algorithm = new MD5CryptoServiceProvider();
            }

            // A named file that does not exist ends the action even when a source string was also
            // given, because this check runs before the string-or-file choice.
            if (!string.IsNullOrEmpty(file) && !File.Exists(file))
            {
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, "Error", false, new string[] { file + I18N.L10N("i18n_does_not_exist") });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, "File not found: " + file);
                }
                return;
            }

            // Kept outside the try block so the catch can name the string or file that failed in
            // its Finding.
            string name = "";
            try
            {
                string checksum = "";
                // The choice uses the stored parameter from GetParam rather than the resolved
                // sourceString; when that is non-empty, the string is hashed and the file is
                // ignored.
                if (!string.IsNullOrEmpty(Extension.GetParam("source_string", actionParams, modParams, "")))
                {
                    name = sourceString;
                    checksum = Misc.GetHashFromString(sourceString, algorithm);
                }
                else if (File.Exists(file))
                {
                    name = file;
                    checksum = Misc.GetHashFromFile(file, algorithm);
                }

                // When neither a source string nor a file is given, an empty string is written as
                // the checksum.
                if (!string.IsNullOrEmpty(saveChecksumTo))
                {
                    Extension.SetVariable<string>(saveChecksumTo, checksum);
                }
            }
            catch (Exception ex)
            {
                // The Finding title is the string or file path being hashed, or "" if the failure
                // happened before one was chosen.
                if (reportError)
                {
                    Extension.Finding(activity, workflowActionIndex, name, false, new string[] { ex.Message });
                }
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
                }
            }

            return;
        }


    }
}
