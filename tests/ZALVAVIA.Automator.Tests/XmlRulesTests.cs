using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The XmlGeneric plug-in (ZALVAVIA.Automator.XmlGeneric) run by the engine on small XML files.
    /// </summary>
    public class XmlRulesTests : NumberedRules
    {
        const string ConcatBackbones = "{A656A6F5-FC4C-4B22-A0BA-01035BC297B1}", Concat = "{45B3C471-348B-453C-BEC6-3E5F1948644B}",
            Retrieve = "{6C80ED55-7F53-43C4-A21D-8216BCF3DA51}", RetrieveBackbones = "{BE3DED41-9809-4964-A30C-03EA074CE421}",
            Unique = "{4C1E5998-BB97-42E0-865D-D043B5965223}", InnerOuter = "{9BFD04A2-C8F8-4FE6-8A53-441C8E7D78FE}",
            LoopInnerOuter = "{0384EF1C-21F9-4A75-9650-D3F91E69DE5B}", LoopName = "{3CA88E6D-75DA-4154-B68D-F01A759F76F7}",
            LoopAttribute = "{F62F9992-9126-4B6B-BADA-2E3DFFC56E8A}", LoopXPath = "{BEC16ED6-CA89-4C50-B050-3F8C787E3B18}",
            Verify = "{69245DE5-12D2-49A4-A50C-21A17B108919}", Sign = "{E11F7868-B1A2-45AC-9403-924BAF152BC1}",
            Transform = "{57E2649E-9254-4BFE-806B-63EB94634605}", Fragment = "{E9324D82-B71C-4A68-9945-DE7197117F8E}",
            Validate = "{A0674881-E934-4B07-B574-E4F5B5DFA704}", CheckBackbones = "{8AAC9B8C-7054-4089-9A70-29B5C5696510}",
            Check = "{B878A0EE-B877-43C1-8236-55761FD2556A}", Helper = "{E23F5AFA-DBEC-48EA-8E12-D15F2F5897E8}";

        const string Data = "<items><item code=\"ABC\">first</item><item code=\"abc1\">second</item><item code=\"ABC\">third</item></items>";

        /// <summary>
        /// The number of findings of rules r1..rN.
        /// </summary>
        static int[] Findings(EngineRun run, int rules)
        {
            return Enumerable.Range(1, rules).Select(i => run.Findings("r" + i)).ToArray();
        }

        [Fact]
        public void ChecksAndRetrievesXPathValuesOfAFile()
        {
            using (var run = new EngineRun())
            {
                string data = run.AppFile("data.xml", Data), codes = run.AppFile("codes.txt", "ABC\nXYZ\n"),
                    ns = run.AppFile("ns.xml", "<a:items xmlns:a=\"urn:a\"><a:item>xY</a:item></a:items>");
                run.RunProfile("<resx><custom><enumeration name=\"codes\"><value>abc</value></enumeration></custom></resx>" + EngineRun.Group("1", "g1",
                    R(Check, "xml_file", data, "xpath", "//item/@code", "custom_value", "^[A-Z]{3}$", "custom_relation", "match", "save_error_to", "r_e1") +
                    R(Check, "xml_file", data, "xpath", "//item/@code", "custom_value", ".", "custom_relation", "concat", "concat_chars", ",", "save_result_to", "r_concat") +
                    R(Check, "xml_file", data, "xpath", "count(//item)=2", "save_result_to", "r_bool") +
                    R(Check, "xml_file", data, "xpath", "count(//item)", "custom_value", "^3$", "save_result_to", "r_count") +
                    R(Check, "xml_file", data, "xpath", "//item/@code", "custom_value", "[custom_enum]" + codes, "custom_relation", "match") +
                    R(Helper, "id", "h", "xpath", "[{0}]") +
                    R(Unique, "xml_file", data, "xpath", "//item/@code", "findings_helper", "{0} at {1}|{xph:h}.|..", "save_error_to", "r_e7") +
                    R(Concat, "xml_file", data, "xpaths", "//item;@code;.", "separator_xpath_results", "=", "separator_for_combined_results", ",", "save_result_to", "r_cat") +
                    R(Retrieve, "xml_file", data, "xpath", "//item", "xpath_1", "@code", "save_to_variable", "var=r_ret|format=txt|mode=append|value={xpath_1}:{context}") +
                    R(Retrieve, "xml_file", data, "xpath", "//item", "save_error_to", "r_e10") +
                    R(InnerOuter, "xml_file", data, "xpath", "//item[2]", "get_innerxml", "false", "save_result_to_variable", "r_outer") +
                    R(ConcatBackbones, "backbones", "ich", "xpaths", "//item", "save_error_to", "r_e12") +
                    R(Check, "xml_file", data + ".none", "xpath", "//item", "save_error_to", "r_e13") +
                    R(Check, "xml_file", data, "xpath", "//item/@code", "custom_value", "[custom_enum_ignorecase]" + codes, "custom_relation", "nomatch") +
                    R(Check, "xml_file", ns, "xpath", "string(/a:items/a:item)", "custom_value", "^xY$", "save_result_to", "r_ns") +
                    R(Check, "xml_file", data, "xpath", "string(//item[2]/@code)", "custom_value", "ABC", "custom_relation", "eqic") +
                    R(Concat, "xml_file", data, "xpaths", "//item;@code;", "separator_xpath_results", "=", "separator_for_combined_results", ",", "save_result_to", "r_cat2") +
                    R(Check, "xml_file", data, "xpath", "//item/@code", "custom_value", "[custom_enum_ignorecase]codes", "custom_relation", "nomatch")));

                Assert.Equal(new[] { 1, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 1, 1, 2, 0, 1, 0, 2 }, Findings(run, 18));
                Assert.Equal("code=\"abc1\" ===> <item code=\"abc1\">second</item>", run.Var<string>("r_e1"));
                Assert.Equal(new[] { "[01] code=\"abc1\" ===> <item code=\"abc1\">second</item>" }, run.FindingTexts("r5"));
                Assert.Equal("ABC,abc1,ABC", run.Var<string>("r_concat"));
                Assert.Equal("3", run.Var<string>("r_count"));
                Assert.False(run.Var<bool>("r_bool", true));
                Assert.Equal("[ABC] at third", run.Var<string>("r_e7"));
                Assert.Equal("first=ABC=first,second=abc1=second,third=ABC=third", run.Var<string>("r_cat"));
                Assert.Equal(new[] { "", "ABC:first", "abc1:second", "ABC:third" }, run.Var<string>("r_ret").Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                Assert.StartsWith("Method called with invalid parameters", run.Var<string>("r_e10"));
                Assert.Equal("<item code=\"abc1\">second</item>", run.Var<string>("r_outer"));
                Assert.Equal("No index files found", run.Var<string>("r_e12"));
                Assert.Equal("Cannot load the file:" + data + ".none", run.Var<string>("r_e13"));
                Assert.Equal("xY", run.Var<string>("r_ns"));
                Assert.Equal("first=ABC,second=abc1,third=ABC", run.Var<string>("r_cat2"));
            }
        }

        [Fact]
        public void ChecksAndRetrievesXPathValuesOfBackbones()
        {
            using (var run = new EngineRun())
            {
                run.AppFile("0000/index.xml", "<ectd:ectd xmlns:ectd=\"http://www.ich.org/ectd\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><m1>" +
                    "<leaf xlink:href=\"m1/a.pdf\"><title>A</title></leaf><leaf xlink:href=\"m1/b.pdf\"><title>B</title></leaf></m1></ectd:ectd>");
                string titles = Path.Combine(run.Root, "titles.txt");
                run.Load(run.WriteProfile(EngineRun.Group("1", "g1",
                    R(ConcatBackbones, "backbones", "ich", "xpaths", "//leaf/@xlink:href", "separator_for_combined_results", ",", "save_result_to", "r_cat") +
                    R(RetrieveBackbones, "backbones", "ich", "xpath", "//leaf/title", "save_to_file", "file=" + titles + "|format=txt|mode=append|value={context}") +
                    R(CheckBackbones, "backbones", "ich", "xpath", "//leaf/@xlink:href", "custom_value", "^m1/a", "custom_relation", "match") +
                    R(CheckBackbones, "backbones", "[regex]index\\.xml$", "xpath", "//leaf/title", "custom_value", "^A$", "custom_relation", "match") +
                    R(RetrieveBackbones, "backbones", "ich", "xpath", "//leaf/title", "save_error_to", "r_e5") +
                    R(RetrieveBackbones, "backbones", "ich", "xpath", "//leaf/title", "save_to_variable", "var=r_titles|format=txt|mode=append|value={context}")), "AppBased"), "0000");
                run.Run();

                Assert.Equal("m1/a.pdf,m1/b.pdf", run.Var<string>("r_cat"));
                Assert.Equal(new[] { "A", "B" }, File.ReadAllLines(titles));
                Assert.Equal(new[] { 0, 0, 1, 1, 0, 0 }, Findings(run, 6));
                Assert.Equal(new[] { "", "A", "B" }, run.Var<string>("r_titles").Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                Assert.Equal(new[] { "Title=[B]" }, run.FindingTexts("r3"));
                Assert.StartsWith("Method called with invalid parameters", run.Var<string>("r_e5"));
            }
        }

        [Fact]
        public void SignsVerifiesAndTransforms()
        {
            using (var run = new EngineRun())
            {
                string data = run.AppFile("data.xml", Data), signedFile = Path.Combine(run.AppPath, "signed.xml"), key, pub, otherPub;
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
                using (var other = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
                {
                    key = run.AppFile("key.xml", rsa.ToXmlString(true));
                    pub = rsa.ToXmlString(false);
                    otherPub = other.ToXmlString(false);
                }
                run.RunProfile(EngineRun.Group("1", "g1",
                    R(Sign, "xml_file", data, "xml_file_out", signedFile, "private_key_file", key, "save_success_to", "r_signed") +
                    R(Verify, "xml_file", signedFile, "public_key", pub, "save_success_to", "r_v1") +
                    R(Verify, "xml_file", signedFile, "public_key", otherPub, "save_success_to", "r_v2") +
                    R(Verify, "xml_file", data + ".none", "public_key", pub, "save_success_to", "r_v3", "save_error_to", "r_e4", "report_error", "true") +
                    R(Transform, "xml_file", data, "xslt_string", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/><xsl:param name=\"prefix\"/>" +
                        "<xsl:template match=\"/\"><xsl:value-of select=\"concat($prefix, count(//item))\"/></xsl:template></xsl:stylesheet>", "prefix", "count=", "save_result_to_variable", "r_t1", "save_success_to", "r_t1_ok") +
                    R(Transform, "xml_file", data, "save_result_to_variable", "r_t2", "save_success_to", "r_t2_ok", "save_error_to", "r_e6") +
                    R(Sign, "xml_file", data, "xml_file_out", signedFile + "2", "private_key_file", key, "preserve_whitespace", "true") +
                    R(Verify, "xml_file", signedFile + "2", "public_key", pub, "preserve_whitespace", "true", "save_success_to", "r_v8") +
                    R(Transform, "xml_file", data, "xslt_string", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/>" +
                        "<xsl:template match=\"/\">Müller</xsl:template></xsl:stylesheet>", "output_encoding", "iso-8859-1", "save_result_to_variable", "r_t9", "save_result_to_file", signedFile + ".txt")));

                Assert.Equal(new object[] { true, true, false, "false" }, new[] { "r_signed", "r_v1", "r_v2", "r_v3" }.Select(v => run.Var<object>(v)));
                Assert.Contains("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", File.ReadAllText(signedFile));
                Assert.Equal("File not found", run.Var<string>("r_e4"));
                Assert.Equal(new[] { "File not found" }, run.FindingTexts("r4"));
                Assert.Equal("count=3", run.Var<string>("r_t1"));
                Assert.Equal("true", run.Var<string>("r_t1_ok"));
                Assert.Equal("false", run.Var<string>("r_t2_ok"));
                Assert.Equal("Missing XSLT.", run.Var<string>("r_e6"));
                Assert.True(run.Var<bool>("r_v8"));
                Assert.Equal("Müller", run.Var<string>("r_t9"));
                Assert.Equal("Müller", File.ReadAllText(signedFile + ".txt", System.Text.Encoding.GetEncoding("iso-8859-1")));
            }
        }

        [Fact]
        public void ValidatesXml()
        {
            using (var run = new EngineRun())
            {
                string xsd = run.AppFile("schemas/items.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"items\"><xs:complexType><xs:sequence><xs:element ref=\"item\" maxOccurs=\"unbounded\"/></xs:sequence></xs:complexType></xs:element>" +
                    "<xs:element name=\"item\"><xs:complexType><xs:simpleContent><xs:extension base=\"xs:string\"><xs:attribute name=\"code\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:pattern value=\"[A-Z]{3}\"/></xs:restriction></xs:simpleType></xs:attribute></xs:extension></xs:simpleContent></xs:complexType></xs:element></xs:schema>");
                run.AppFile("items.dtd", "<!ELEMENT items (item+)><!ELEMENT item (#PCDATA)><!ATTLIST item code CDATA #REQUIRED>");
                string data = run.AppFile("data.xml", Data), dtdData = run.AppFile("dtd.xml", "<!DOCTYPE items SYSTEM \"items.dtd\"><items><item>x</item><item code=\"A\">y</item></items>"),
                    ok = run.AppFile("ok.xml", "<items><item code=\"XYZ\">z</item></items>");
                run.RunProfile(EngineRun.Group("1", "g1",
                    R(Validate, "xml_file", data, "use_schema", "true", "dtd_or_schema_location", xsd, "save_success_to", "r_ok1", "save_errors_to", "r_e1") +
                    R(Validate, "xml_file", dtdData, "use_schema", "false", "save_success_to", "r_ok2", "save_errors_to", "r_e2") +
                    R(Validate, "xml_file", ok, "use_schema", "true", "dtd_or_schema_location", "http://example.invalid/items.xsd", "cache_location", Path.GetDirectoryName(xsd), "save_success_to", "r_ok3", "save_errors_to", "r_e3") +
                    R(Fragment, "xml_file", data, "xpath", "//item[@code='ABC']", "use_schema", "true", "dtd_or_schema_location", xsd, "save_success_to", "r_ok4", "save_errors_to", "r_e4") +
                    R(Fragment, "xml_file", dtdData, "xpath", "//item", "use_schema", "false", "save_success_to", "r_ok5", "save_errors_to", "r_e5") +
                    R(Validate, "xml_file", data + ".none", "use_schema", "true", "dtd_or_schema_location", xsd, "save_success_to", "r_ok6", "save_errors_to", "r_e6")));

                Assert.Equal(new[] { "False", "False", "True", "True", "False", "False" }, Enumerable.Range(1, 6).Select(i => run.Var<string>("r_ok" + i)));
                Assert.Equal(new[] { 1, 1, 0, 0, 1, 0 }, Findings(run, 6));
                Assert.Equal("Line 1, column 43: The 'code' attribute is invalid - The value 'abc1' is invalid according to its datatype 'String' - The Pattern constraint failed.", run.Var<string>("r_e1"));
                Assert.Equal("Line 1, column 44: The required attribute 'code' is missing.", run.Var<string>("r_e2"));
                Assert.Equal("", run.Var<string>("r_e3"));
                Assert.Equal("The required attribute 'code' is missing. (in " + dtdData + ")", run.Var<string>("r_e5"));
                Assert.Equal("File not found: " + data + ".none", run.Var<string>("r_e6"));
            }
        }

        [Fact]
        public void ReadsTheLoopItem()
        {
            using (var run = new EngineRun())
            {
                string data = run.AppFile("data.xml", "<items xmlns:x=\"urn:x\">" + Data.Replace("\">", "\"><x:t>").Replace("</item>", "</x:t></item>").Substring(7));
                const string Set = "{F17195AD-44F0-4B71-B1F9-4ED579C79877}";
                run.RunProfile(EngineRun.Group("1", "g0", R(Set, "variable", "r_all", "value", "-")) + EngineRun.Group("2", "g1",
                    "<loop id=\"1\" guid=\"l-items\" name=\"items\" enabled=\"true\" foreach=\"item=[xmlnode]" + data + "[xpath]//item\" initrule=\"r2\">" +
                    RA("loopinit=\"true\"", LoopAttribute, "attribute_name", "code", "loop_var_name", "item", "save_result_to_variable", "r_code") +
                    R(LoopName, "loop_var_name", "item", "save_result_to_variable", "r_name") +
                    R(LoopInnerOuter, "loop_var_name", "item", "get_innerxml", "false", "add_root_element", "false", "save_result_to_variable", "r_xml") +
                    R(LoopXPath, "xml_file", data, "loop_var_name", "item", "xpath", "x:t", "namespaces", "x=urn:x", "save_result_to_variable", "r_text") +
                    R(Set, "variable", "r_all", "value", "{{r_all}}{{r_code}}:{{r_name}}:{{r_text}};") +
                    "</loop>") +
                    EngineRun.Group("3", "g2", R(LoopAttribute, "attribute_name", "code", "save_result_to_variable", "r_outside", "save_error_to", "r_error")));

                Assert.Equal("-ABC:item:first;abc1:item:second;ABC:item:third;", run.Var<string>("r_all"));
                Assert.Equal("<item code=\"ABC\"><x:t xmlns:x=\"urn:x\">third</x:t></item>", run.Var<string>("r_xml"));
                Assert.Null(run.Var<string>("r_outside"));
                Assert.NotEmpty(run.Var<string>("r_error"));
            }
        }
    }
}
