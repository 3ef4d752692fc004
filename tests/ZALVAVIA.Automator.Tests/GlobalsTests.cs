using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// Globals' Extension as the rules use it: parameter resolution, condition expressions and
    /// the out_var / out_file outputs of an implementation.
    /// </summary>
    public class GlobalsTests
    {
        const string SetValue = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}";

        /// <summary>
        /// Builds one SetValue rule. When output is given, it is added under outputKind ("out_var"
        /// or "out_file") as a "|"-separated spec: an optional condition, then the target, format,
        /// mode, key and value.
        /// </summary>
        static string Set(string id, string guid, string variable, string value, string output = null, string outputKind = "out_var", string attributes = "")
        {
            var p = new Dictionary<string, string> { { "variable", variable }, { "value", value } };
            if (output != null)
                p.Add(outputKind, output);
            return EngineRun.Rule(id, guid, SetValue, p, 1, attributes);
        }

        [Fact]
        public void ResolvesParametersConditionsAndOutputs()
        {
            using (var run = new EngineRun())
            {
                string outFile = Path.Combine(run.Root, "out.xml");
                run.RunProfile(EngineRun.Group("1", "g1",
                    Set("1", "r-name", "r_name", "Report-2024") + Set("2", "r-lc", "r_lc", "-") +
                    Set("3", "r-count", "r_count", "3",
                        "condition=is_match[regex=^Report-\\d+$,value={{r_name}}]|var=r_log|format=text|mode=append|key=count|value={{r_count}}") +
                    Set("4", "r-file", "r_file", "x",
                        "condition=( gt_num[{{r_count}},2.5] and not eq_str[{{r_name}},x] ) or False|file=" + outFile + "|format=xml|mode=overwrite|key=name|value={{r_name}}", "out_file") +
                    Set("5", "r-never", "r_unused", "y", "condition=lt_num[{{r_count}},2]|var=r_never|format=text|mode=overwrite|value=z") +
                    "<loop id=\"6\" guid=\"l-items\" name=\"items\" enabled=\"true\" foreach=\"item=[enum]Ab,Cd\" initrule=\"r-item\">" +
                    Set("1", "r-item", "r_lc", "{{r_lc}}[mod_param_lc:item][mod_param:item]", null, "out_var", "loopinit=\"true\"") + "</loop>"));

                // The append output writes "key|value" after a newline, so r_log starts with
                // Environment.NewLine even though nothing was in it before.
                Assert.Equal(Environment.NewLine + "count|3", run.Var<string>("r_log"));
                var doc = new XmlDocument();
                doc.Load(outFile);
                Assert.Equal("Report-2024", doc.SelectSingleNode("/root/item[@key='name']").InnerText);
                // Rule 5's condition is lt_num[3,2], which is false, so its output never runs and
                // r_never stays unset.
                Assert.Null(run.Var<string>("r_never"));
                // r_lc starts as "-", and the loop init rule runs once per item, appending the
                // item lower-cased and then as it is: "-" + "ab" + "Ab" + "cd" + "Cd".
                Assert.Equal("-abAbcdCd", run.Var<string>("r_lc"));
            }
        }
    }
}
