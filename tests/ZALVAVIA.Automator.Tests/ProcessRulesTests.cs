using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The Processes plug-in (ZALVAVIA.Automator.Processes): start an OS process and check it, run by the engine.
    /// </summary>
    public class ProcessRulesTests : NumberedRules
    {
        /// <summary>
        /// The meta GUIDs that the engine resolves to the Start and Check rules of the Processes
        /// plug-in.
        /// </summary>
        const string Start = "{61E097BC-68D7-4A1B-AF8D-9FB355D38DB6}", Check = "{151C370C-C277-4AB3-A6B7-4849DC05B740}";

        [Fact]
        public void StartsAndChecksProcesses()
        {
            using (var run = new EngineRun())
            {
                // The order matters: rule 2 reads {{r_out}} from rule 1, and the checks use the
                // pid that rule 3 saved. The status is read before the kill, so it is still
                // "running".
                run.RunProfile(EngineRun.Group("1", "g1",
                    R(Start, "file_path", "/bin/echo", "arguments", "hello world", "wait_for_completion", "true", "save_output_to_var", "r_out", "save_process_id_to", "r_pid1") +
                    R(Start, "file_path", "/bin/sh", "arguments", "-c \"echo a; echo {{r_out}}\"", "wait_for_completion", "true", "save_output_to_var", "r_ab", "save_output_to_var_line_separator", ";") +
                    R(Start, "file_path", "/bin/sleep", "arguments", "30", "save_process_id_to", "r_pid2") +
                    R(Check, "process_id", "{{r_pid2}}", "save_status_to", "r_status") +
                    R(Check, "process_id", "{{r_pid2}}", "process_action", "kill") +
                    R(Check, "process_id", "abc", "save_error_to", "r_check_error") +
                    R(Start, "file_path", "/bin/sleep", "arguments", "5", "wait_for_completion", "true", "wait_for_completion_timeout", "300", "kill_process_after_timeout", "true", "save_error_to", "r_timeout") +
                    R(Start, "file_path", "/no/such/program", "save_error_to", "r_start_error", "save_process_id_to", "r_pid3")));

                Assert.Equal("hello world", run.Var<string>("r_out"));
                Assert.Matches("^[0-9]+$", run.Var<string>("r_pid1"));
                // Rule 2 prints two lines, which are joined by the ";" separator. The test expects
                // r_ab# to hold the last line.
                Assert.Equal("a;hello world", run.Var<string>("r_ab"));
                Assert.Equal("hello world", run.Var<string>("r_ab#"));
                Assert.Equal("running", run.Var<string>("r_status"));
                // After the kill the pid no longer names a process, so GetProcessById throws
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(run.Var<string>("r_pid2"))));
                Assert.Equal("The process_id must be an integer!", run.Var<string>("r_check_error"));
                // sleep runs for 5 s against a 300 ms timeout, so the wait always times out.
                Assert.Equal("Process did not exit in time. Timeout was 300 ms", run.Var<string>("r_timeout"));
                Assert.NotEmpty(run.Var<string>("r_start_error"));
                // A failed start saves an error but never sets the pid variable.
                Assert.Null(run.Var<string>("r_pid3"));
            }
        }
    }

    /// <summary>
    /// Rules r1, r2, ... of a test's profile, parameters given as name, value pairs.
    /// </summary>
    public abstract class NumberedRules
    {
        int _n;

        /// <summary>
        /// A rule with no attributes. kv holds name, value pairs.
        /// </summary>
        protected string R(string meta, params string[] kv)
        {
            return RA("", meta, kv);
        }

        protected string RA(string attributes, string meta, params string[] kv)
        {
            var p = new Dictionary<string, string>();
            // An odd-length kv throws IndexOutOfRangeException at kv[i + 1]. A name given twice
            // keeps its last value.
            for (int i = 0; i < kv.Length; i += 2)
                p[kv[i]] = kv[i + 1];
            // xUnit creates a new class instance per test, so numbering starts at 1 in each test.
            // This is why findings can be looked up as "r6" or "r10".
            string id = (++_n).ToString();
            return EngineRun.Rule(id, "r" + id, meta, p, 1, attributes);
        }
    }
}
