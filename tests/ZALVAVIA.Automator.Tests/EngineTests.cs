using System.Collections.Generic;
using Xunit;
using ZALVAVIA.Automator;

namespace ZALVAVIA.Automator.Tests
{
    public class EngineTests
    {
        const string SetValue = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}";
        const string CheckValue = "{21587436-B58E-44DE-86C9-9C92C3012655}";

        [Fact]
        public void RunsAProfileAndReportsFindings()
        {
            using (var run = new EngineRun())
            {
                run.RunProfile(EngineRun.Group("1", "g1",
                    EngineRun.Rule("1", "r-set", SetValue, new Dictionary<string, string> { { "variable", "r_x" }, { "value", "abc" } }) +
                    EngineRun.Rule("2", "r-check", CheckValue, new Dictionary<string, string> { { "variable", "r_x" }, { "value_regex", "^x" }, { "report_finding", "true" } })));
                Assert.Equal("abc", run.Var<string>("r_x"));
                Assert.Equal(1, run.Findings("r-check"));
            }
        }

        [Fact]
        public void RunsTheShippedSampleProfile()
        {
            using (var run = new EngineRun())
            {
                string app = System.IO.Path.Combine(run.Root, "my application");
                System.IO.Directory.CreateDirectory(app);
                run.Load(System.IO.Path.Combine(run.ConfigPath, "Profiles", "Sample.xml"), "", app);
                run.Run();
                Assert.Equal(1, run.Findings("5d2e7a90-6c3b-4f18-a2d4-7e91b0c3f201"));
                Assert.Equal(1, run.Findings("9a4c1e27-3b8d-4e6f-b015-2c7d9e8a4f32"));
                Assert.Equal("False", run.Var<string>("r_name_is_short"));
            }
        }
    }
}
