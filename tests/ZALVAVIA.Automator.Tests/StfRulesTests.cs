using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The STF rules (ZALVAVIA.eValidator.eCTD_STF) on an application whose sequence 0001 replaces the study tagging file of
    /// 0000; the STF files are found as backbones stf_2.2 of the shipped Definitions.xml. The
    /// application path is written the Windows way, as the rules build their paths with backslashes.
    /// </summary>
    public class StfRulesTests
    {
        static string Index(params string[] leaves)
        {
            return "<ectd:ectd xmlns:ectd=\"http://www.ich.org/ectd\" xmlns:xlink=\"http://www.w3c.org/1999/xlink\"><m5-clinical-study-reports>" +
                string.Concat(leaves) + "</m5-clinical-study-reports></ectd:ectd>";
        }

        static string Leaf(string id, string href, string title, string extra = "")
        {
            // The operation is "replace" only when a modified-file attribute is passed, and "new"
            // otherwise.
            return "<leaf ID=\"" + id + "\" operation=\"" + (extra.Contains("modified-file") ? "replace" : "new") + "\" xlink:href=\"m5/53/" + href + "\" " + extra + "><title>" + title + "</title></leaf>";
        }

        static string Stf(string title, string studyId, params string[] docContents)
        {
            // Each doc content is "href|title|file-tag". An empty title leaves out the title
            // element, and fewer than three parts throws at d[2].
            return "<ectd:study xmlns:ectd=\"http://www.ich.org/ectd\" xmlns:xlink=\"http://www.w3c.org/1999/xlink\" dtd-version=\"2.2\"><study-identifier><title>" + title + "</title>" +
                (studyId == null ? "" : "<study-id>" + studyId + "</study-id>") + "</study-identifier><study-document>" +
                string.Concat(docContents.Select(d => d.Split('|')).Select(d => "<doc-content xlink:href=\"" + d[0] + "\">" + (d[1].Length > 0 ? "<title>" + d[1] + "</title>" : "") +
                "<file-tag name=\"" + d[2] + "\" info-type=\"ich\"/></doc-content>")) + "</study-document></ectd:study>";
        }

        [Fact]
        public void ChecksStudyTaggingFilesAndTheirLeaves()
        {
            using (var run = new EngineRun())
            {
                // Sequence 0000 is valid: its STF s1 points to report p1.
                run.AppFile("0000/index.xml", Index(Leaf("s1", "stf-study-123.xml", "Study 123", "version=\"STF 2.2\""), Leaf("p1", "report.pdf", "Report")));
                run.AppFile("0000/m5/53/stf-study-123.xml", Stf("Study 123", "123", "../../index.xml#p1|Report|study-report"));
                // Sequence 0001 seeds one fault per rule. s2 replaces s1 with version STF 2.1, and
                // s3 has a capital in its file name and a mismatched title. s4 cites the same STF
                // a second time, s5 names a file that is never written, and p3 is never
                // referenced.
                run.AppFile("0001/index.xml", Index(
                    Leaf("s2", "stf-study-123.xml", "Study 123", "version=\"STF 2.1\" modified-file=\"../0000/index.xml#s1\""),
                    Leaf("s3", "stf-Study-456.xml", "Other title", "version=\"STF 2.2\""),
                    Leaf("s4", "stf-study-123.xml", "Study 123", "version=\"STF 2.2\""),
                    Leaf("s5", "stf-missing.xml", "Missing"),
                    Leaf("p2", "report2.pdf", "Report 2"), Leaf("p3", "report3.pdf", "Report 3")));
                // The study-id changes from 123 to 124. One doc content points back into 0000 and
                // one at the STF leaf s3 with a wrong title. One points to a missing ID with an
                // empty title and an unlisted file-tag.
                run.AppFile("0001/m5/53/stf-study-123.xml", Stf("Study 123", "124", "../../index.xml#p2|Report 2|study-report",
                    "../../../0000/index.xml#p1|Report|study-report", "../../index.xml#s3|Wrong|study-report", "../../index.xml#gone||bogus"));
                // This STF has no study-id element, for the metadata rule.
                run.AppFile("0001/m5/53/stf-Study-456.xml", Stf("Study 456", null));
                string values = run.AppFile("values.xml", "<values><value name=\"study-report\" info-type=\"ich\"/></values>");
                string stfLeaves = "//leaf[contains(@xlink:href,'stf-')]";
                // Each entry holds the rule name, then the GUID, the text its one finding must
                // contain, and name, value pairs.
                var rules = new[] {
                    R("cumulative", "55466C11-1CEC-4115-A881-21240BB8C094", "0000/index.xml#p1", "backbones", "stf_2.2", "xpath", "//doc-content/@xlink:href"),
                    R("dtd-version", "DEE395E7-1BFF-48D6-972D-0A026FE966FE", "[STF 2.1] / [2.2]", "xml_file", "ich_3.2", "xpath", stfLeaves),
                    R("complete", "486A1528-6BB6-4888-99F0-E92208556EEF", "report3.pdf [p3]", "index_file", "ich_3.2", "backbones", "stf_2.2", "xpath_stf_leaf", "//leaf[not(contains(@xlink:href,'stf-'))]"),
                    R("stf-to-stf", "57EB9E1A-BD3D-458A-864D-EB428A4475F8", "index.xml#s3", "backbones", "stf_2.2"),
                    R("to-leaves", "10F2733C-EB53-4A0D-958E-9B0B3C157063", "index.xml#gone", "backbones", "stf_2.2", "check_target_exists", "true"),
                    R("study-id", "54660E00-FFE2-4527-8780-477747E50D3E", "0001: [123] ===> [124]", "xml_file", "ich_3.2", "xpath", "//leaf"),
                    R("file-name", "349020AA-2164-4B6E-B22C-5C71EBE34BE3", "stf-Study-456.xml", "backbones", "stf_2.2", "regex", "\\\\stf-[a-z0-9-]+\\.xml$"),
                    R("title", "CE9FA8AC-8E87-4468-9080-F4B2CC85E317", "s3: [Study 456] / [Other title]", "xml_file", "ich_3.2", "xpath", stfLeaves),
                    R("doc-title", "BB289749-05E5-4A81-8F4E-AD3411F9C6A3", "[Other title] / [Wrong]", "backbones", "stf", "xpath_to_href", "@xlink:href"),
                    R("exists", "63800C27-8E48-4A09-9F08-F73BB8FA0BEA", "m5/53/stf-missing.xml", "xml_file", "ich_3.2", "xpath", stfLeaves + "/@xlink:href"),
                    R("once", "5E1CDD04-B2F5-4012-843D-4FF22016AA90", "m5/53/stf-study-123.xml", "xml_file", "ich_3.2", "xpath", stfLeaves + "/@xlink:href"),
                    R("titles-used", "B7EF7626-347B-488D-B25C-0A39B487EF5F", "stf-study-123.xml", "backbones", "stf_2.2", "xpath", "//doc-content/title"),
                    R("metadata", "990E6FFB-D55C-4D43-ABE9-25E1CEB46400", "stf-Study-456.xml", "xml_file", "ich_3.2", "xpath", stfLeaves + "/@xlink:href", "xpath_metadata", "//study-identifier/study-id"),
                    R("valid-values", "66D740CC-3B40-4EB4-A021-BA088FB4E064", "name=\"bogus\"", "backbones", "stf_2.2", "xpath", "//file-tag", "filepath_valid_values", values,
                        "xpath_valid_values", "//value[@name='{0}' and @info-type='{1}']") };
                // The pairs start at index 2, so there are Length/2 - 1 of them. For example,
                // "cumulative" has 8 values, giving 3 pairs at 2/3, 4/5 and 6/7. The app path uses
                // backslashes with a trailing one, as the rules expect.
                run.Load(run.WriteProfile(EngineRun.Group("1", "g1", string.Concat(rules.Select((r, i) => EngineRun.Rule(i.ToString(), r.Key, "{" + r.Value[0] + "}",
                    Enumerable.Range(0, r.Value.Length / 2 - 1).ToDictionary(k => r.Value[2 + 2 * k], k => r.Value[3 + 2 * k]))))), "eCTD"), "0001", run.AppPath.Replace('/', '\\') + "\\");
                run.Run();
                foreach (var r in rules)
                    Assert.True(run.FindingTexts(r.Key).Count == 1 && run.FindingTexts(r.Key)[0].Replace('\\', '/').Contains(r.Value[1]), r.Key + ": " + string.Join(" ## ", run.FindingTexts(r.Key)));
            }
        }

        /// <summary>
        /// A rule name with its GUID, the text its one finding must hold and its parameters.
        /// </summary>
        static KeyValuePair<string, string[]> R(string name, params string[] guidTextAndParameters)
        {
            return new KeyValuePair<string, string[]>(name, guidTextAndParameters);
        }
    }
}
