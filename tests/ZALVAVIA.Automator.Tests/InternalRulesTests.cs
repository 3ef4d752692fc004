using System.IO;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The Internal rules (ZALVAVIA.Automator.Internal), run by the engine on small profiles.
    /// </summary>
    public class InternalRulesTests
    {
        /// <summary>
        /// Uses the GeneralRulesTests builder: a rule guid, its meta id, then key/value parameter
        /// pairs.
        /// </summary>
        static string R(string guid, string meta, params string[] kv)
        {
            return GeneralRulesTests.R(guid, meta, kv);
        }

        const string SetValue = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}", SetNextRule = "{1C009F4C-5F55-4B4F-A7F6-3F8999DE0345}";

        [Fact]
        public void FlowControlJumpsAndReadsOtherResults()
        {
            using (var run = new EngineRun())
            {
                // Rule order matters here. jump1 jumps to jump2, passing over skip1, and jump2
                // jumps to end, passing over skip2.
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("src", "{CC46B823-D98F-4664-BDD9-111601719ADD}", "text", "one|two", "split_line_at", "|") +
                    R("get", "{ADFE9E40-B27B-4274-B61B-46037C997035}", "rule_guid", "src", "xpath", "//finding[.!='']") +
                    R("getbad", "{ADFE9E40-B27B-4274-B61B-46037C997035}", "rule_guid", "nope", "xpath", "//finding") +
                    R("wait", "{515DAADF-B92E-4D5F-B530-B9FAB26EE4FB}", "seconds_to_wait", "abc") +
                    R("who", "{C6F7170D-C20C-4FCA-A4E4-DE3CAF720B0B}", "save_process_name_to", "r_pname") +
                    R("jump1", SetNextRule, "rule_guid", "jump2") +
                    R("skip1", SetValue, "variable", "r_skip1", "value", "x") +
                    R("jump2", SetNextRule, "rule_guid", "end") +
                    R("skip2", SetValue, "variable", "r_skip2", "value", "x") +
                    R("end", SetValue, "variable", "r_end", "value", "yes")));
                // src splits "one|two" at "|" into two findings. get reads them from src's result
                // by XPath, and the predicate leaves out empty findings.
                Assert.Equal(new[] { "one", "two" }, run.FindingTexts("get"));
                // A rule_guid that no rule has yields no findings, and the run still goes on to
                // the later rules.
                Assert.Empty(run.FindingTexts("getbad"));
                // The process name variable is set, but to the empty string rather than left null.
                Assert.Equal("", run.Var<string>("r_pname"));
                Assert.Null(run.Var<string>("r_skip1"));
                // A jump rule reports no findings of its own.
                Assert.Equal(0, run.Findings("jump2"));
                Assert.Null(run.Var<string>("r_skip2"));
                Assert.Equal("yes", run.Var<string>("r_end"));
            }
        }

        [Fact]
        public void ReportingRulesShapeTheReport()
        {
            using (var run = new EngineRun())
            {
                run.AppFile("data.xml", "<items><item code=\"ABC\">first</item><item code=\"abc1\">second</item></items>");
                string snap = run.Root + "/snap";
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("src", "{CC46B823-D98F-4664-BDD9-111601719ADD}", "text", "one") +
                    R("ctx", "{23F23A7E-6E81-48B8-AF93-68E3AE510391}", "i18n", "my_ctx", "value", "v1") +
                    R("upd", "{D37DD038-E6F1-4B98-8C36-C092F7F6A15E}", "rule_guid", "src", "subject", "new subject", "findings_counter_update", "5", "finding", "extra", "save_success_to", "r_upd") +
                    R("updbad", "{D37DD038-E6F1-4B98-8C36-C092F7F6A15E}", "rule_guid", "nope", "save_success_to", "r_updbad") +
                    R("panel", "{B74ABD44-69B3-411F-B602-163AA2756BB5}", "panel_id", "p1", "title", "P") +
                    R("section", "{B4461562-7609-41B9-A400-1272893AB82B}", "panel_id", "p1", "section_id", "s1", "title", "S", "header", "H") +
                    R("items", "{7AC12821-8BCA-4C06-8B21-F630DBC1BBDB}", "section_id", "s1", "item", "[text]code=[xpath]//item[2]/@code[file]" + run.AppPath + "/data.xml", "save_success_to", "r_items") +
                    R("url", "{D59C8E0D-7547-4206-9A7C-C5E5923D4662}", "file", "/x/y.txt", "save_result_to", "r_url") +
                    R("urlbad", "{D59C8E0D-7547-4206-9A7C-C5E5923D4662}", "file", "/x/y.txt", "save_errors_to", "r_url_err") +
                    R("loc", "{E069B30F-ADA1-4DF7-AED1-506B60942058}", "i18n", "i18n_no_such_key", "save_result_to", "r_loc", "save_errors_to", "r_loc_err") +
                    R("db1", "{473B850A-8D91-474E-955A-3A37C9510DD3}", "job_id", "1", "report_name", "x", "save_success_to", "r_db1", "save_errors_to", "r_db1_err") +
                    R("db2", "{D2A9506F-04D9-4B46-875B-08BF1FBF73D4}", "job_id", "1", "save_errors_to", "r_db2_err", "report_errors", "true") +
                    R("db3", "{80D5EC04-52DD-4A21-BC26-FAD020544860}", "application_name", "a", "save_errors_to", "r_db3_err") +
                    R("snap", "{20E39614-1B0B-4DE3-B80D-729E6F1D59B5}", "path", snap, "create_subfolder", "false", "save_full_path_to", "r_snap", "save_success_to", "r_snap_ok")), "AppBased");
                Assert.Equal("v1", run.Report.SelectSingleNode("//context/item[@i18n='my_ctx']").InnerText);
                // src has one finding for "one", and upd raises the count by
                // findings_counter_update: 1 + 5 = 6.
                Assert.Equal(6, run.Findings("src"));
                // upd replaces src's subject details with "new subject" and adds "extra" as a
                // finding under it.
                Assert.Equal("extra", run.Report.SelectSingleNode("//subject[details='new subject']/finding").InnerText);
                Assert.Equal("true", run.Var<string>("r_upd"));
                // An unknown rule_guid makes upd save "false" instead of stopping the run.
                Assert.Equal("false", run.Var<string>("r_updbad"));
                // The "[text]code=" prefix is joined to the value read by xpath from data.xml's
                // second item, "abc1". The section header "H" becomes the table's th.
                Assert.Equal("code=abc1", run.Report.SelectSingleNode("//panel[@id='p1']/section[@id='s1' and table/tr/th='H']/table/tr/td").InnerText);
                // This success flag is "True" while upd's is "true"; the comparisons are exact, so
                // the case must match.
                Assert.Equal("True", run.Var<string>("r_items"));
                // The path "/x/y.txt" becomes "file:" + "//" + "/x/y.txt".
                Assert.Equal("file:////x/y.txt", run.Var<string>("r_url"));
                // Without save_result_to, the URL rule fails with this message.
                Assert.Equal("No result variable specified", run.Var<string>("r_url_err"));
                // A missing i18n key gives the key itself as the result, and the error is saved as
                // well.
                Assert.Equal("i18n_no_such_key", run.Var<string>("r_loc"));
                Assert.Equal("The i18n code was not found", run.Var<string>("r_loc_err"));
                // The Workflow Service is not reached in this run, so db1, db2 and db3 all fail
                // with these messages.
                Assert.Equal("false", run.Var<string>("r_db1"));
                Assert.Equal("Could not get report. Accessing Workflow Service failed.", run.Var<string>("r_db1_err"));
                Assert.Equal("Could not get results. Accessing Workflow Service failed.", run.Var<string>("r_db2_err"));
                // With report_errors, db2 also turns its error into a finding.
                Assert.Equal(new[] { "Could not get results. Accessing Workflow Service failed." }, run.FindingTexts("db2"));
                Assert.Equal("Could not get results. Accessing Workflow Service failed.", run.Var<string>("r_db3_err"));
                // create_subfolder=false puts the snapshot directly in path, and that path is what
                // gets saved.
                Assert.Equal(snap, run.Var<string>("r_snap"));
                Assert.Equal("true", run.Var<string>("r_snap_ok"));
                Assert.True(File.Exists(snap + "/Report.xml") && File.Exists(snap + "/files/profile.xml"));
            }
        }

        [Fact]
        public void ProfileVerificationFindsProfileGaps()
        {
            using (var run = new EngineRun())
            {
                // v is the profile under check. sample is the shipped Sample profile; dep-sample
                // and style-sample must add nothing to the expected subjects.
                string v = run.Root + "/verify.xml", sample = run.ConfigPath + "/Profiles/Sample.xml";
                File.WriteAllText(run.Root + "/other.xml", "<profile><group guid=\"X1\"><rule guid=\"X2\"/></group></profile>");
                // The profile holds one case per check: severities 1 and 3 leave a gap, R2 uses
                // undefined severity 2, depends on unknown R9 and has an extension id no extension
                // has. The summary stylesheet nostyle.xslt is missing, while the main one points
                // at v, which exists. R1 links to rule X2 (same type) and R2 to group X1 (type
                // mismatch). R1's empty depends_on must not be reported.
                File.WriteAllText(v, "<profile><settings><setting name=\"p_report_stylesheet_main\">" + v + "</setting><setting name=\"p_report_stylesheet_summary\">nostyle.xslt</setting></settings>" +
                    "<severities><severity level=\"1\"/><severity level=\"3\"/></severities><group guid=\"G1\">" +
                    "<rule guid=\"R1\" severity=\"1\" depends_on=\"\"><implementation><meta name=\"id\">" + SetValue + "</meta></implementation><report style=\"\"/><linked_to>other.xml|X2</linked_to></rule>" +
                    "<rule guid=\"R2\" severity=\"2\" depends_on=\"R9\"><implementation><meta name=\"id\">{DEAD-BEEF}</meta></implementation><report style=\"missing.xslt\"/><linked_to>other.xml|X1</linked_to></rule>" +
                    "</group></profile>");
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("meta", "{90524B61-613C-4329-AE58-F8D3E56E8534}", "profile", v) +
                    R("sev", "{35C50DAA-C1FB-4085-89C6-F776DE566D85}", "profile", v) +
                    R("dep", "{4F2105A2-A9F6-402F-92BC-165EAAF00ADF}", "profile", v) +
                    R("style", "{9C3364A5-423E-49FD-8486-A6A649730A8C}", "profile", v) +
                    R("link", "{7C885552-94FF-49A3-AEA2-3A809251BDAA}", "profile", v) +
                    R("dep-sample", "{4F2105A2-A9F6-402F-92BC-165EAAF00ADF}", "profile", sample) +
                    R("style-sample", "{9C3364A5-423E-49FD-8486-A6A649730A8C}", "profile", sample)));
                // Each subject is read as "details:next sibling". The sibling is R2 for rule-level
                // gaps and the stylesheet name for the setting.
                string[] subjects = run.Report.SelectNodes("//subject/details").Cast<System.Xml.XmlNode>().Select(n => n.InnerText + ":" + n.NextSibling.InnerText).ToArray();
                // The order follows the rules meta, sev, dep, style, link, and within a rule the
                // order of the profile.
                Assert.Equal(new[] {
                    "Unknown Extension Id: {DEAD-BEEF}:R2",
                    "Severity Definition:Severities must be consecutive (no gaps) and start with 1.", "Rule Severity is not defined: 2:R2",
                    "Invalid rule guid in depends_on: R9:R2",
                    "Stylesheet not found: missing.xslt:R2", "Stylesheet not found: nostyle.xslt:nostyle.xslt",
                    "Invalid LinkedTo reference: Referenced item type does not match referencing item type.:R2" }, subjects);
            }
        }

        [Fact]
        public void ConfigSettingLogAndVersionCompare()
        {
            using (var run = new EngineRun())
            {
                string log = run.Root + "/new.log";
                run.RunProfile(EngineRun.Group("1", "g1",
                    R("cfg", "{8D47B975-5721-4028-983E-3A9BB96A52B1}", "setting_key", "culture", "save_result_to", "r_cfg") +
                    R("cfgdef", "{8D47B975-5721-4028-983E-3A9BB96A52B1}", "setting_key", "nokey", "default_value", "dflt", "save_result_to", "r_cfgdef") +
                    R("cfgbad", "{8D47B975-5721-4028-983E-3A9BB96A52B1}", "setting_key", "nokey", "save_errors_to", "r_cfg_err", "save_success_to", "r_cfg_ok") +
                    R("mlog", "{618C03DA-3B60-4E22-89A9-5101ED8EC44B}", "new_log_file", log, "enable_log", "true") +
                    R("log", "{AEA9B1C5-6EAF-435B-B1CA-9A75D953F6B9}", "text", "hello log", "is_error", "true") +
                    R("ver", "{BCCBEA17-667C-4D96-A4D4-4A3EEA42576A}", "expected_version", "1.2", "actual_version", "1.10", "relation", "gt", "save_result_to", "r_ver", "save_success_to", "r_ver_ok") +
                    R("verbad", "{BCCBEA17-667C-4D96-A4D4-4A3EEA42576A}", "expected_version", "1.2.x", "actual_version", "1.10", "relation", "gt", "save_error_to", "r_ver_err", "save_success_to", "r_verbad_ok") +
                    R("verrel", "{BCCBEA17-667C-4D96-A4D4-4A3EEA42576A}", "expected_version", "1.2", "actual_version", "1.10", "relation", "xx", "report_error", "true")));
                // The culture setting reads "en-US" in the test configuration.
                Assert.Equal("en-US", run.Var<string>("r_cfg"));
                Assert.Equal("dflt", run.Var<string>("r_cfgdef"));
                // With neither save_result_to nor default_value, the rule fails and saves "false"
                // as its success.
                Assert.Equal("No result variable specified", run.Var<string>("r_cfg_err"));
                Assert.Equal("false", run.Var<string>("r_cfg_ok"));
                // mlog saves the new log path to r_log_file, a variable its parameters do not
                // name.
                Assert.Equal(log, run.Var<string>("r_log_file"));
                // The files are matched as "new.log*" because the name on disk may carry a suffix.
                // The is_error line carries the ";!;" marker.
                Assert.Contains(Directory.GetFiles(run.Root, "new.log*").SelectMany(File.ReadAllLines), l => l.Contains(";!;") && l.Contains(";hello log;"));
                // Compared as versions, 1.10 > 1.2 because 10 > 2. As decimal numbers, 1.10 would
                // be less than 1.2.
                Assert.True(run.Var<bool>("r_ver"));
                Assert.True(run.Var<bool>("r_ver_ok"));
                // verbad uses save_error_to (singular), which this rule reads.
                Assert.Equal("\"1.2.x\" is no valid version string", run.Var<string>("r_ver_err"));
                Assert.Equal("false", run.Var<string>("r_verbad_ok"));
                // An unknown relation with report_error=true becomes a finding.
                Assert.Equal(new[] { "\"xx\" is no valid relation" }, run.FindingTexts("verrel"));
            }
        }
    }
}
