/*
 * Runs either a full workflow validation or a partial run on a BackgroundWorker thread, and turns
 * the engine's progress callbacks into ReportProgress calls. OnDoWork picks the full run when no
 * argument is given and the subset run otherwise. Both runs attach ProgressMain and ProgressStep
 * to the runtime data's events for their duration and detach them in finally. Progress reporting
 * and Abort share the container's lock and aborted flag, so reports stop once an abort starts.
 */
using System;
using System.Collections.Generic;
using ZALVAVIA.Automator.Globals;
using System.ComponentModel;
using System.Threading;
using System.IO;

namespace ZALVAVIA.Automator {
    public class WorkflowBackgroundWorker : BackgroundWorker {
        EngineContainer _container;
        public Thread WorkerThread { get; set; }
        public WorkflowBackgroundWorker(EngineContainer c) {
            _container = c;
        }

        /// <summary>
        /// The percentage passed to ReportProgress is 0 here and in ProgressStep, so the receiver
        /// must read everything from the object array, whose first element, "main" or "step",
        /// selects the layout. Nothing is reported once the r_stop_progress_reporting flag is set
        /// or the run has been aborted.
        /// </summary>
        internal void ProgressMain(string itemGUID, double iOverallProgress, string text, string additionalNote) {
            lock (_container.ThisLock) {                
                if (_container.RuntimeData.Get<bool>("r_stop_progress_reporting", false)) return;
                if (_container.ThreadManager.IsAborted) return;

                ReportProgress(0, new object[] { "main", itemGUID, iOverallProgress, text, additionalNote });
            }
        }

        internal void ProgressStep(double iStepProgress, string text, string additionalNote, double iProgressStepMax) {
            lock (_container.ThisLock) {    
                if (_container.RuntimeData.Get<bool>("r_stop_progress_reporting", false)) return;
                if (_container.ThreadManager.IsAborted) return;

                // With thread info on, three tracked threads turn "Copying" into "[Threads: 3]
                // Copying".
                if (_container.ThreadManager.ShowThreadInfo)
                    ReportProgress(0, new object[] { "step", iStepProgress, "[Threads: " + _container.ThreadManager.Threads.Count.ToString() + "] " + text, additionalNote, iProgressStepMax });
                else
                    ReportProgress(0, new object[] { "step", iStepProgress, text, additionalNote, iProgressStepMax });
            }
        }

        internal void Abort() {
            // The flag is set before taking the lock, so a progress call waiting on the lock
            // returns without reporting once it gets in.
            _container.ThreadManager.IsAborted = true;
            lock (_container.ThisLock) {
                foreach (KeyValuePair<int, Thread> t in _container.ThreadManager.Threads ) {
                    try {
                        // Each thread's abort failure is swallowed, so one failing thread does not
                        // stop the others from being aborted.
                        t.Value.Abort();
                    }
                    catch {
                        ;
                    }
                }
            }
            _container.ThreadManager.Threads.Clear();
            Logg.Info("Aborted");
        }

        internal void ResetAbort() {
            try {
                // ResetAbort throws when no abort is pending on this thread, so catching lets
                // callers use it unconditionally.
                System.Threading.Thread.ResetAbort();
            }
            catch { }
        }

        protected override void OnDoWork(DoWorkEventArgs e) {
            try {
                WorkerThread = Thread.CurrentThread;
                Dictionary<string, object> args = new Dictionary<string, object>();
                if (e.Argument != null) {
                    args = (Dictionary<string, object>)e.Argument;
                    // A non-null argument must be a dictionary holding a bool "runSelectedOnly"
                    // and the "item", "modParams" and "impl" entries that RunSubset reads.
                    if ((bool)args["runSelectedOnly"]) {
                        RunSubset(true, e);
                    }
                    else {
                        RunSubset(false, e);
                    }
                }
                else {
                    RunValidation(null);
                }
               
                // The final 100% is only reported for a run that finished, not for one that was
                // aborted or suspended.
                if (!_container.ThreadManager.IsAborted && !_container.ProfileData.IsSuspended) {
                    ProgressStep(100, "", "", 100);
                    ProgressMain("", 100, "", "");
                }
            }
            catch (ThreadAbortException) {
                // Resetting the abort stops the ThreadAbortException from being rethrown at the
                // end of this catch, so DoWork ends normally.
                ResetAbort();
            }
        }

        internal void RunValidation(DoWorkEventArgs eva) {
            _container.ThreadManager.IsAborted = false;
            _container.RuntimeData.ProgressMain += new Action<string, double, string, string>(ProgressMain);
            _container.RuntimeData.ProgressAnchor += new Action<double, string, string, double>(ProgressStep);
            _container.ThreadManager.ShowThreadInfo = _container.RuntimeData.Get<bool>("r_show_threads", false);

            try {
                _container.RunValidation(false);
                if (!_container.ProfileData.IsSuspended) {
                    // write profile always into the run directory. this also helps if the "save" folder (for profile) could not be created...
                    try {
                        // A failed save is only logged when the profile is not encrypted.
                        _container.ProfileData.SaveProfile(Path.Combine(_container.RuntimeData.Reporting.GetReportPath(), "files\\profile.xml"), true, true, false);
                    }
                    catch (Exception exc) {
                        if (!_container.ProfileData.IsEncrypted) {
                            Logg.Error("Error saving profile as files\\profile.xml");
                            Logg.Exc(exc);
                        }
                    }


                    // The step bar gets -1 for progress and max, and the main bar goes to 99 while
                    // the report files are saved; OnDoWork then reports 100.
                    ProgressStep(-1, "", "", -1);
                    ProgressMain("", 99, I18N.L10N("i18n_progress_compiling_report_files"), "");
                    _container.RuntimeData.Reporting.Save();
                }

            }
            catch (Exception exc) {
                Logg.Error("Error in RunValidation (BackgroundWorker)");
                Logg.Exc(exc);
            }
            finally {
                // Removing a new delegate for the same method on this instance still detaches the
                // handler added earlier, because delegate equality compares target and method;
                // doing it in finally detaches it even when the run throws.
                _container.RuntimeData.ProgressMain -= new Action<string, double, string, string>(ProgressMain);
                _container.RuntimeData.ProgressAnchor -= new Action<double, string, string, double>(ProgressStep);
            }
        }


        /// <summary>
        /// With no catch here, exceptions other than thread aborts pass through OnDoWork to
        /// BackgroundWorker, which hands them to RunWorkerCompleted as its Error.
        /// </summary>
        internal void RunSubset(bool runSelectedOnly, DoWorkEventArgs eva) {
            Dictionary<string, object> args = eva.Argument as Dictionary<string, object>;

            _container.ThreadManager.IsAborted = false;
            _container.RuntimeData.ProgressMain += new Action<string, double, string, string>(ProgressMain);
            _container.RuntimeData.ProgressAnchor += new Action<double, string, string, double>(ProgressStep);
            try {
                string item = (string)args["item"];
                Dictionary<string, ActionParam> mods = (Dictionary<string, ActionParam>)args["modParams"];
                string impl = (string)args["impl"];
                _container.RunSubset(runSelectedOnly, item, mods, impl);
               
            }
            finally {
                _container.RuntimeData.ProgressMain -= new Action<string, double, string, string>(ProgressMain);
                _container.RuntimeData.ProgressAnchor -= new Action<double, string, string, double>(ProgressStep);
            }
        }
    }
}
