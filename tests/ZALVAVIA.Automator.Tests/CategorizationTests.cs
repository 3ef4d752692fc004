using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    public class CategorizationTests
    {
        const string Validate = "{9e0bcebf-2c34-49d2-a0b0-420b537e2a75}";
        const string English = "the drug was given to the patient in the trial";

        // The stored profiles are read once per process, so every case shares one run.
        [Fact]
        public void ValidatesTheLanguageOfTextsAndFiles()
        {
            using (var run = new EngineRun())
            {
                string dir = Path.Combine(run.ConfigPath, "Repositories", "CVM", "Profiles");
                WriteProfile(dir, "shortWords", "TokenCount", "Count", "en", "the was to in of and a is", "1");
                WriteProfile(dir, "shortWords", "TokenCount", "Count", "de", "der die das und ist zu in ein", "1");
                WriteProfile(dir, "ngram", "TokenProbability", "Probability", "en", "_th the he_ _wa was as_", "0.05");
                WriteProfile(dir, "ngram", "TokenProbability", "Probability", "de", "_de der er_ _di die ie_ und", "0.05");
                string file = run.AppFile("text.txt", English);
                // Rule 2 gives no text but the English file, against expected "de". Rule 3 asks
                // for "fr", which has no profile. Rule 5 gets a parent_category param spliced in
                // before its closing implementation tag.
                run.RunProfile(EngineRun.Group("1", "g1",
                    Cvm("1", "r-en", "en", "shortwords", English, "", "r_ranking", "r_valid_en", "") +
                    Cvm("2", "r-de", "de", "shortwords", "", file, "", "r_valid_de", "") +
                    Cvm("3", "r-fr", "fr", "shortwords", English, "", "", "r_valid_fr", "") +
                    Cvm("4", "r-ngram", "de", "ngram", "die Studie und der Patient in der Studie", "", "", "r_valid_ngram", "r_rank_ngram") +
                    Cvm("5", "r-parent", "en", "shortwords", English, "", "", "r_valid_parent", "").Replace("</implementation>", "<param name=\"parent_category\">none\\</param></implementation>")));
                // The shares come out as hits over all hits: "the" three times plus "was", "to"
                // and "in" match en, and only "in" matches de, so 6/7 = 0.857142857142857 and 1/7
                // = 0.142857142857143.
                Assert.Equal("1;en;0.857142857142857;2;de;0.142857142857143;", run.Var<string>("r_ranking"));
                Assert.True(run.Var<bool>("r_valid_en"));
                Assert.Equal(0, run.Findings("r-en"));
                Assert.False(run.Var<bool>("r_valid_de"));
                Assert.Contains(run.FindingTexts("r-de"), t => t.Contains("Please check the language of the file \"" + file + "\""));
                Assert.Equal("false", run.Var<string>("r_valid_fr"));
                Assert.Contains(run.FindingTexts("r-fr"), t => t.Contains("\"fr\" is unknown"));
                Assert.True(run.Var<bool>("r_valid_ngram"));
                // The ngram profiles rank de first for the German text.
                Assert.Equal(1, run.Var<int>("r_rank_ngram"));
                // An unknown parent category is reported as the rule's error.
                Assert.Equal("false", run.Var<string>("r_valid_parent"));
                Assert.Equal(new[] { "The parent category \"none\\\" is unknown" }, run.FindingTexts("r-parent"));
            }
        }

        static void WriteProfile(string dir, string algorithm, string type, string value, string name, string tokens, string amount)
        {
            Directory.CreateDirectory(Path.Combine(dir, algorithm));
            // Every token gets the same amount, and the element names are built from type and
            // value, e.g. a TokenCountProfile whose entries hold a Count.
            File.WriteAllText(Path.Combine(dir, algorithm, name + ".profile"), "<" + type + "Profile><Tokens>" +
                string.Concat(tokens.Split(' ').Select(t => "<" + type + "><Token>" + t + "</Token><" + value + ">" + amount + "</" + value + "></" + type + ">")) +
                "</Tokens><Name>" + name + "</Name></" + type + "Profile>");
        }

        static string Cvm(string id, string guid, string expected, string algorithm, string text, string file, string ranking, string valid, string rank)
        {
            return EngineRun.Rule(id, guid, Validate, new Dictionary<string, string> {
                { "expected_category", expected }, { "algorithm", algorithm }, { "input_text", text }, { "input_file", file },
                { "save_ranking_to", ranking }, { "save_valid_to", valid }, { "save_rank_to", rank }, { "report_error", "true" }, { "create_finding_if_invalid", "true" } });
        }
    }
}
