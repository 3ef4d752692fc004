using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    public class LifeCycleTests
    {
        const string DeepScan = "{CDFD4701-32D6-423A-BA5C-64492DE17907}";

        /// <summary>
        /// An ICH index.xml holding the given leaves; "ID op target" with target "SEQ#ID" or a href.
        /// </summary>
        static string Index(params string[] leaves)
        {
            // A "new" leaf gets xlink:href=target. Any other operation gets
            // modified-file="../SEQ/index.xml#ID" from target "SEQ#ID", and only non-delete leaves
            // also get href "m1/ID.pdf". For example, "d1 delete 0000#n1" gives
            // modified-file="../0000/index.xml#n1" and no href.
            return "<ectd:ectd xmlns:ectd=\"http://www.ich.org/ectd\" xmlns:xlink=\"http://www.w3c.org/1999/xlink\"><m1-administrative-information-and-prescribing-information>" +
                string.Concat(leaves.Select(l => l.Split(' ')).Select(l => "<leaf ID=\"" + l[0] + "\" operation=\"" + l[1] + "\" " + (l[1] == "new" ?
                    "xlink:href=\"" + l[2] + "\"" : "modified-file=\"../" + l[2].Replace("#", "/index.xml#") + "\"" + (l[1] == "delete" ? "" : " xlink:href=\"m1/" + l[0] + ".pdf\"")) + "><title>" + l[0] + "</title></leaf>")) +
                "</m1-administrative-information-and-prescribing-information></ectd:ectd>";
        }

        [Fact]
        public void FindsLifeCyclePatternsAcrossSequences()
        {
            using (var run = new EngineRun())
            {
                run.AppFile("0000/index.xml", Index("n1 new m1/a.pdf", "n2 new m1/b.pdf", "n3 new m1/c.pdf", "n4 new m1/d.pdf"));
                run.AppFile("0001/index.xml", Index("d1 delete 0000#n1", "r1 replace 0000#n2", "a1 append 0000#n3"));
                run.AppFile("0002/index.xml", Index("d2 delete 0000#n1", "r2 replace 0000#n2", "a3 append 0001#a1", "a4 append 0000#n4"));
                string[] patterns = { "MultipleDelete", "OperationOnDeleted", "BranchingReplace", "appendonappend", "BranchingDelete" };
                // Loads sequence 0002 with the application path in backslash form ending in "\";
                // 0000 and 0001 are found from there.
                run.Load(run.WriteProfile(EngineRun.Group("1", "g1", string.Concat(patterns.Select((p, i) =>
                    EngineRun.Rule(i.ToString(), p, DeepScan, new Dictionary<string, string> { { "xml_file", "ich_3.2" }, { "pattern", p } })))), "eCTD"), "0002", run.AppPath.Replace('/', '\\') + "\\");
                run.Run();
                // n1 is deleted in 0001 (d1) and again in 0002 (d2), so there are two findings,
                // each starting with the target "0000#n1".
                Assert.Equal(new[] { "0000#n1", "0000#n1" }, run.FindingTexts("MultipleDelete").Select(t => t.Substring(0, 7)));
                Assert.Contains("0001#d1", run.FindingTexts("MultipleDelete")[0]);
                Assert.Contains("0002#d2", run.FindingTexts("MultipleDelete")[1]);
                // d2 acts on n1 after d1 has already deleted it.
                Assert.True(run.FindingTexts("OperationOnDeleted").Single().StartsWith("0002#d2"));
                // r1 and r2 both replace n2.
                Assert.True(run.FindingTexts("BranchingReplace").Single().StartsWith("0002#r2"));
                // a3 appends to a1, which is itself an append.
                Assert.True(run.FindingTexts("appendonappend").Single().StartsWith("0002#a3"));
                // The double delete of n1 counts only as MultipleDelete, not as BranchingDelete.
                Assert.Equal(0, run.Findings("BranchingDelete"));
            }
        }
    }
}
