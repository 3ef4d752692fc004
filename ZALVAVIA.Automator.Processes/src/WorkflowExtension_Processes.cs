/*
 * Exposes two workflow actions, marked with MEF Export attributes: one starts a Windows process,
 * and one looks up existing processes to kill them, wait for them or report their status. Both
 * actions read their settings from the activity's selected implementation parameters together with
 * modParams, through the shared Extension helper. Both return early for test activities and write
 * their results into workflow variables with Extension.SetVariable. StartProcess can capture
 * standard output and standard error on thread-pool workers while the calling thread optionally
 * waits for exit with a timeout. Initialize must run first because it builds the Extension object
 * that every action uses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Diagnostics;


namespace ZALVAVIA.Automator
{
    public class WorkflowExtension_Processes
    {
        #region Variables and Constants
        /// <summary>
        /// These fields are filled by MEF composition, not by this class; _profileData and
        /// _runtimeData are passed to Extension in Initialize.
        /// </summary>
        [Import]
        private CompositionContainer _myCC;

        [Import]
        private IProfileData _profileData;

        [Import]
        private IWorkflowRuntimeData _runtimeData;

        [Import]
        private ILicenseData _licenseData;

        /// <summary>
        /// Shared helper that both actions use to resolve parameters, decrypt passwords and write
        /// variables; it stays null until Initialize runs.
        /// </summary>
        private Globals.Extension Extension;
        #endregion Variables and Constants

        #region Initialize
        /// <summary>
        /// Static, so every instance shares it; Initialize creates it on the first call and clears
        /// it on later calls.
        /// </summary>
        private static Dictionary<string, int> _maxFileSize;
        public static CompositionContainer _debugCC;

        [Export("MethodExport"), WorkflowExtensionExport(Id = "", Category = "Tools and Utilities", Subject = "", Check = "", Parameters = "", LicKey = "General")]
        public void Initialize(string context = null)
        {
            if (_maxFileSize == null)
                _maxFileSize = new Dictionary<string, int>();
            else
            {
                _maxFileSize.Clear();
            }
            
            // Rebuilt on every Initialize call, so it always wraps the profile and runtime data
            // imported at that moment.
            Extension = new Globals.Extension(_profileData, _runtimeData);
        }
        #endregion Initialize

        #region Constants
        const string P_PATH = "path";
        const string P_FILE = "file";
        const string P_FILTER = "filter";
        const string P_CHECK_MODE = "check_mode";
        const string P_CHECK_TYPE = "check_type";
        const string P_SYNTAX = "syntax";
        const string P_SAVE_RESULT_TO = "save_result_to";

        const string CATEGORY = "Tools and Utilities";
        #endregion Constants

        #region Processes
        [Export("MethodExport"), WorkflowExtensionExport(Id = "{61E097BC-68D7-4A1B-AF8D-9FB355D38DB6}", Category = CATEGORY, Subject = "Windows Processes", Check = "Start Windows Process", Parameters = "file_path,working_directory,use_shell_execute,arguments,wait_for_completion,wait_for_completion_timeout,window_style,user_name,user_password,user_domain,verb,redirect_output_to_file,save_process_id_to,save_error_to,save_output_to_var,kill_process_after_timeout,save_output_to_var_line_separator", LicKey = "General")]
        public void StartProcess(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Picks the implementation of the activity whose stored parameters apply; each value
            // below is then resolved by name against those parameters and modParams.
            int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> aParams = activity.Implementations[actionParamsIndex].ActionParameters;
            
            string filePath = Extension.GetParamResolved("file_path", aParams, modParams);
            string workDirectory = Extension.GetParamResolved("working_directory", aParams, modParams);
            bool useShellExecute = Globals.Misc.BoolFromString(Extension.GetParamResolved("use_shell_execute", aParams, modParams,false,"false"));
            string arguments = Extension.GetParamResolved("arguments", aParams, modParams);
            bool waitForCompletion = Globals.Misc.BoolFromString(Extension.GetParamResolved("wait_for_completion", aParams, modParams, false, "false"));
            string waitForCompletionTimeout = Extension.GetParamResolved("wait_for_completion_timeout", aParams, modParams,false,"-1");
            bool killAfterTimeout = Globals.Misc.BoolFromString(Extension.GetParamResolved("kill_process_after_timeout", aParams, modParams, false, "false"));
            string windowStyleVal = Extension.GetParamResolved("window_style", aParams, modParams, false, "hidden");

            string userName = Extension.GetParamResolved("user_name", aParams, modParams);
            string userPassword = Extension.GetParamResolved("user_password", aParams, modParams);
            string userDomain = Extension.GetParamResolved("user_domain", aParams, modParams);
            string verb = Extension.GetParamResolved("verb", aParams, modParams);
            string redirectOutput = Extension.GetParamResolved("redirect_output_to_file", aParams, modParams);
            string saveProcessIdTo = Extension.GetParamResolved("save_process_id_to", aParams, modParams).Trim();
            bool showDecryptedPasswordInLog = Globals.Misc.BoolFromString(Extension.GetParamResolved("show_decrypted_password_in_log", aParams, modParams, false, "false"));
            string saveErrorTo = Extension.GetParamResolved("save_error_to", aParams, modParams, false, "").Trim();
            string saveResultTo = Extension.GetParamResolved("save_output_to_var", aParams, modParams, false, "").Trim();
            string saveResultToSeparator = Extension.GetParamResolved("save_output_to_var_line_separator", aParams, modParams, false, "");
            
            // A timeout that is missing or not an integer becomes -1, which WaitForExit treats as
            // an infinite wait; for example "abc" gives -1, while "5000" waits five seconds.
            int nWaitForCompletionTimeout;
            if (!Int32.TryParse(waitForCompletionTimeout, out nWaitForCompletionTimeout))
            {
                nWaitForCompletionTimeout = -1;
            }

            // Test activities stop here, after the parameters are resolved but before any process
            // is created or any variable is written.
            if (activity.IsTest)
                return;

            Process proc = new Process();
            
            // Specify redirection of standard output.
            proc.StartInfo.RedirectStandardOutput = !string.IsNullOrEmpty(saveResultTo) || (!string.IsNullOrEmpty(redirectOutput) && Directory.Exists(Path.GetDirectoryName(redirectOutput)));
            // Standard error is redirected only when an error variable is named. Standard output,
            // set just above, is redirected when a result variable is named or when the redirect
            // file's directory exists.
            proc.StartInfo.RedirectStandardError = !string.IsNullOrEmpty(saveErrorTo);

            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.FileName = filePath;
            proc.StartInfo.UseShellExecute = useShellExecute;
            proc.StartInfo.WorkingDirectory = workDirectory;

            ProcessWindowStyle windowStyle;
            // Enum.TryParse is case-sensitive here, so the default "hidden" does not parse and
            // falls back to Hidden; a value such as "Maximized" parses to that style.
            if (!Enum.TryParse(windowStyleVal, out windowStyle))
                windowStyle = ProcessWindowStyle.Hidden;

            proc.StartInfo.WindowStyle = windowStyle;
            // The window is suppressed only for the Hidden style.
            proc.StartInfo.CreateNoWindow = proc.StartInfo.WindowStyle.Equals(ProcessWindowStyle.Hidden);
            if (!string.IsNullOrEmpty(verb)) proc.StartInfo.Verb = verb; 
            
            // Credentials apply only when a user name is given: the password is decrypted through
            // Extension and copied into a SecureString, and the domain is set only if one is
            // provided.
            if (!string.IsNullOrEmpty(userName))
            {
                proc.StartInfo.UserName = userName;
                proc.StartInfo.Password = StringToSecureString(Extension.DecryptPassword(userPassword));

                if (showDecryptedPasswordInLog)
                    Globals.Logg.Info("Decrypted:" + Extension.DecryptPassword(userPassword));
                
                if(!string.IsNullOrEmpty(userDomain))
                    proc.StartInfo.Domain = userDomain;
            }
            try
            {
                string strOutput = "";
                bool isThreadStarted = true;
                string error = "";
                // Start comes before any reader is queued, because the redirected streams can only
                // be read once the process is running.
                proc.Start();

                // read error output
                if (!string.IsNullOrEmpty(saveErrorTo))
                {
                    // Error lines are joined with no separator, and the combined text is written
                    // to the error variable after every line, so the variable is current while the
                    // process runs. Each line is also logged as an error, and the loop ends when
                    // ReadLine returns null at the end of the stream.
                    WaitCallback errorCallBack = (o1 =>
                    {
                        string errorOutput = proc.StandardError.ReadLine();
                        // Read the standard error of the spawned process.
                        while (errorOutput != null)
                        {
                            error += errorOutput;

                            Extension.SetVariable<string>(saveErrorTo, error);

                            Globals.Logg.Error(errorOutput);
                            errorOutput = proc.StandardError.ReadLine();
                        }
                    });
                    ThreadPool.QueueUserWorkItem(errorCallBack);
                }

                // read normal output
                if (proc.StartInfo.RedirectStandardOutput)
                {
                    // Cleared here and set by the worker, so the loop after QueueUserWorkItem
                    // holds the caller in 100 ms steps until the output reader has begun.
                    isThreadStarted = false;
                    // Create a separate "listener" thread to actually capture the output
                    WaitCallback callBack = (o =>
                    {
                        try
                        {
                            isThreadStarted = true;
                            // Output goes to variables only when no redirect file is named; any
                            // named redirect file sends output to the file branch instead.
                            if (!string.IsNullOrEmpty(saveResultTo) && string.IsNullOrEmpty(redirectOutput))
                            {
                                string line = proc.StandardOutput.ReadLine();
                                // Read the standard output of the spawned process.
                                while (line != null)
                                {
                                    // Lines are joined with the configured separator, and two
                                    // variables are updated per line: one holds the full text and
                                    // the one named with "#" holds the latest line. With separator
                                    // "; " and lines "a" then "b", the first ends as "a; b" and
                                    // the "#" variable as "b".
                                    strOutput += string.IsNullOrEmpty(strOutput) ? line : saveResultToSeparator + line;
                                    if (!string.IsNullOrEmpty(saveResultTo))
                                    {
                                        Extension.SetVariable<string>(saveResultTo, strOutput);
                                        Extension.SetVariable<string>(saveResultTo + "#", line);
                                    }

                                    line = proc.StandardOutput.ReadLine();
                                }
                            }
                            else
                            {
                                // When the target's directory exists, the file is appended to;
                                // otherwise File.CreateText is used, which creates the file or
                                // overwrites an existing one.
                                if (Directory.Exists(Path.GetDirectoryName(redirectOutput)))
                                {
                                    // append to file
                                    using (StreamWriter w = File.AppendText(redirectOutput))
                                    {
                                        string line = proc.StandardOutput.ReadLine();
                                        // Read the standard output of the spawned process.
                                        while (line != null)
                                        {
                                            if (!string.IsNullOrEmpty(saveResultTo))
                                                strOutput += line;
                                            w.WriteLine(line);
                                            // Flushing after each line keeps the file current
                                            // while the process is still running.
                                            w.Flush();
                                            line = proc.StandardOutput.ReadLine();
                                        }
                                        w.Close();
                                    }
                                }
                                else
                                {
                                    // create file
                                    using (StreamWriter w = File.CreateText(redirectOutput))
                                    {
                                        string line = proc.StandardOutput.ReadLine();
                                        // Read the standard output of the spawned process.
                                        while (line != null)
                                        {
                                            if (!string.IsNullOrEmpty(saveResultTo))
                                                strOutput += line;
                                            w.WriteLine(line);
                                            w.Flush();
                                            line = proc.StandardOutput.ReadLine();
                                        }
                                        w.Close();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            isThreadStarted = true;
                            // inform user
                            Globals.Logg.Error("Error reading process output)!");
                            Globals.Logg.Exc(ex);
                            // A reader failure, such as a file that cannot be opened, is appended
                            // to the error text after a space and written to the error variable
                            // when one is named.
                            error += (string.IsNullOrEmpty(error) ? "" : " ") + "Error starting process (or reading its output)!" + ex.Message;
                            if (!string.IsNullOrEmpty(saveErrorTo))
                                Extension.SetVariable<string>(saveErrorTo, error);
                        }
                    });
                    ThreadPool.QueueUserWorkItem(callBack);
                    while (!isThreadStarted) { Thread.Sleep(100); }
                }

                // Without waitForCompletion, the action returns once the readers are queued, and
                // they keep filling variables while the process runs.
                if (waitForCompletion)
                {
                    proc.WaitForExit(nWaitForCompletionTimeout);
                    // After WaitForExit returns, a process that is still running means the timeout
                    // elapsed; with -1 the wait is unbounded, so this branch is not reached.
                    if (!proc.HasExited)
                    {
                        if (killAfterTimeout)
                        {
                            try
                            {
                                proc.Kill();
                            }
                            catch (Exception ex)
                            {
                                Globals.Logg.Error("Could not kill process.");
                                Globals.Logg.Exc(ex);
                            }
                        }
                        // The timeout message is appended to any existing error text and recorded
                        // whether or not the kill succeeded; with a 5000 ms timeout it reads
                        // "Process did not exit in time. Timeout was 5000 ms".
                        error += (string.IsNullOrEmpty(error) ? "" : " ") + "Process did not exit in time. Timeout was " + nWaitForCompletionTimeout + " ms";
                        if (!string.IsNullOrEmpty(saveErrorTo))
                            Extension.SetVariable<string>(saveErrorTo, error);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in Start or in setup replaces the error variable's content with just
                // the exception message.
                Globals.Logg.Error("Error starting process");
                Globals.Logg.Exc(ex);
                if (!string.IsNullOrEmpty(saveErrorTo))
                    Extension.SetVariable<string>(saveErrorTo, ex.Message);
            }

            // Reading Id throws if the process never started; the empty catch then leaves the
            // process-id variable unset.
            try{
                if (!string.IsNullOrEmpty(saveProcessIdTo))
                    Extension.SetVariable<string>(saveProcessIdTo, proc.Id.ToString());
            }catch{}
        }

        /// <summary>
        /// Finds processes by id or by name, then either applies one action ("kill" or "wait") to
        /// each of them or reports their status.
        /// </summary>
        [Export("MethodExport"), WorkflowExtensionExport(Id = "{151C370C-C277-4AB3-A6B7-4849DC05B740}", Category = CATEGORY, Subject = "Windows Processes", Check = "Check Windows Process", Parameters = "process_id,process_name,save_status_to,process_action,save_error_to", LicKey = "General")]
        public void CheckProcess(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> aParams = activity.Implementations[actionParamsIndex].ActionParameters;

            string processID = Extension.GetParamResolved("process_id", aParams, modParams);
            string processName = Extension.GetParamResolved("process_name", aParams, modParams);
            string saveStatusTo = Extension.GetParamResolved("save_status_to", aParams, modParams, false, "").Trim();
            string processAction = Extension.GetParamResolved("process_action", aParams, modParams);
            string saveErrorTo = Extension.GetParamResolved("save_error_to", aParams, modParams, false, "").Trim();
            
            if (activity.IsTest)
                return;

            // The status variable is cleared first, so it stays empty when no process is found or
            // when an action is requested.
            if (!string.IsNullOrEmpty(saveStatusTo))
                Extension.SetVariable<string>(saveStatusTo, "");

            // pID stays -1 when no id is given; a parsed id of 0 or less also falls through to the
            // lookup by name.
            int pID = -1;
            if (!string.IsNullOrEmpty(processID))
            {
                if (!Int32.TryParse(processID, out pID))
                {
                    Globals.Logg.Error("The process_id must be an integer!");
                    if (!string.IsNullOrEmpty(saveErrorTo))
                        Extension.SetVariable<string>(saveErrorTo, "The process_id must be an integer!");
                    return;
                }
            }

            // get processes
            List<Process> processes = new List<Process>();
            if (pID > 0)
            {
                // get by process id
                try
                {
                    // GetProcessById throws when no such process exists; the empty catch turns
                    // that case into an empty list.
                    processes.Add(Process.GetProcessById(pID));
                }
                catch { }
            }
            else
            {
                // get by process name
                try
                {
                    processes.AddRange(Process.GetProcessesByName(processName));
                }
                catch { }
            }

            // Nothing matched, so the method returns without logging, leaving the status variable
            // empty.
            if (processes.Count == 0)
                return;

            // handle
            foreach (Process p in processes)
            {
                if (!string.IsNullOrEmpty(processAction))
                {
                    // Action names are compared case-sensitively; any value other than "kill" or
                    // "wait" does nothing and also prevents status reporting.
                    if (processAction.Equals("kill"))
                    {
                        // kill process
                        try
                        {
                            p.Kill();
                        }
                        catch(Exception ex)
                        {
                            Globals.Logg.Error("Could not kill " + p.ProcessName + " (" + p.Id + ")");
                            Globals.Logg.Exc(ex);
                            // When several processes match, a later failure overwrites an earlier
                            // error message.
                            if (!string.IsNullOrEmpty(saveErrorTo))
                                Extension.SetVariable<string>(saveErrorTo, ex.Message);
                        }
                    }
                    else if (processAction.Equals("wait"))
                    {
                        // wait for process to exit
                        try
                        {
                            // WaitForExit with no timeout blocks the workflow until this process
                            // ends, and matched processes are waited on one after another.
                            p.WaitForExit();
                        }
                        catch (Exception ex)
                        {
                            Globals.Logg.Error("Could not wait for termination of " + p.ProcessName + " (" + p.Id + ")");
                            Globals.Logg.Exc(ex);
                            if (!string.IsNullOrEmpty(saveErrorTo))
                                Extension.SetVariable<string>(saveErrorTo, ex.Message);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(saveStatusTo))
                {
                    // Each matched process overwrites the status, so when several processes share
                    // a name, the last one decides the value.
                    if (!p.HasExited)
                        Extension.SetVariable<string>(saveStatusTo, "running");
                    else
                        Extension.SetVariable<string>(saveStatusTo, "exited");
                }
            }
        }
        #endregion Processes

        #region Helpers
        /// <summary>
        /// Copies the string into a new SecureString one character at a time; an empty string gives
        /// an empty SecureString, and the input must not be null because input.Length is read
        /// directly.
        /// </summary>
        public System.Security.SecureString StringToSecureString(string input)
        {
            var secureString = new System.Security.SecureString();
            var length = input.Length;
            var chars = input.ToCharArray(0, length);

            foreach (var c in chars)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }
        #endregion Helpers
    }
}
