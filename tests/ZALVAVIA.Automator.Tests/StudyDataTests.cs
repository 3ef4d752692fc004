using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    public class StudyDataTests
    {
        const string GetValue = "{2422623B-6CE4-4745-983C-0747659C3D79}";
        const string Convert = "{5D62F405-5011-4C85-A522-9FE15BCBC82E}";

        [Fact]
        public void ReadsAndConvertsXptDatasets()
        {
            using (var run = new EngineRun())
            {
                // Three rows of 18 bytes leave 26 bytes of blank padding in the last record.
                string xpt = run.AppFile("dm.xpt");
                File.WriteAllBytes(xpt, Xpt(new object[] { "S-001", 45.0, "F" }, new object[] { "S-002", 61.5, "M" }, new object[] { "S-003", 30.25, "F" }));
                string csv = Path.Combine(run.Root, "dm.csv"), xml = Path.Combine(run.Root, "dm.xml");
                // A SAS missing value: the marker '.' followed by zero bytes.
                string missing = run.AppFile("missing.xpt");
                File.WriteAllBytes(missing, Xpt(new object[] { "S-004", new byte[] { 0x2E, 0, 0, 0, 0, 0, 0, 0 }, "M" }));
                run.RunProfile(EngineRun.Group("1", "g1",
                    Get(xpt, "1", "r-age", "USUBJID", "S-002", "AGE", "r_age") +
                    Get(xpt, "2", "r-sex", "SEX", "F", "USUBJID", "r_females") +
                    Get(xpt, "3", "r-by-age", "AGE", "30.25", "USUBJID", "r_subject") +
                    Get(xpt, "4", "r-column", "SUBJID", "S-002", "AGE", "r_none") +
                    Get(xpt, "5", "r-number", "AGE", "old", "USUBJID", "r_none") +
                    EngineRun.Rule("6", "r-csv", Convert, new Dictionary<string, string> { { "xpt_file", xpt }, { "output_format", "csv" }, { "output_file", csv }, { "csv_separator", ";" } }) +
                    EngineRun.Rule("7", "r-xml", Convert, new Dictionary<string, string> { { "xpt_file", xpt }, { "output_format", "xml" }, { "output_file", xml } }) +
                    EngineRun.Rule("8", "r-bad", Convert, new Dictionary<string, string> { { "xpt_file", csv }, { "output_format", "xml" }, { "output_file", xml + ".bad" }, { "report_error", "true" } }) +
                    Get(missing, "9", "r-missing", "USUBJID", "S-004", "AGE", "r_missing") +
                    EngineRun.Rule("10", "r-format", Convert, new Dictionary<string, string> { { "xpt_file", xpt }, { "output_format", "json" }, { "output_file", xml + ".json" }, { "report_error", "true" } })));
                Assert.Equal("61.5", run.Var<string>("r_age"));
                Assert.Equal("S-001|S-003", run.Var<string>("r_females"));
                Assert.Equal("S-003", run.Var<string>("r_subject"));
                Assert.Equal(new[] { "The column name \"SUBJID\" is not available" }, run.FindingTexts("r-column"));
                Assert.Contains(run.FindingTexts("r-number"), t => t.Contains("can not be converted to double"));
                Assert.Equal(new[] { "USUBJID;AGE;SEX", "S-001;45;F", "S-002;61.5;M", "S-003;30.25;F" }, File.ReadAllLines(csv));
                var doc = new System.Xml.XmlDocument();
                doc.Load(xml);
                Assert.Equal("dm S-001 S-002 S-003", doc.SelectSingleNode("//DataSetName").InnerText + " " +
                    string.Join(" ", doc.SelectNodes("//Observation/USUBJID").Cast<System.Xml.XmlNode>().Select(n => n.InnerText)));
                Assert.Equal(new[] { "Can not convert the file \"" + csv + "\"", "Unable to read library header" }, run.FindingTexts("r-bad"));
                Assert.Equal("NaN", run.Var<string>("r_missing"));
                Assert.Equal("Can not convert the file \"" + xpt + "\"", run.FindingTexts("r-format").First());
            }
        }

        static string Get(string xpt, string id, string guid, string column, string value, string valueColumn, string saveTo)
        {
            return EngineRun.Rule(id, guid, GetValue, new Dictionary<string, string> {
                { "xpt_file", xpt }, { "search_column_name", column }, { "search_column_value", value },
                { "value_column", valueColumn }, { "save_value_to", saveTo }, { "report_error", "true" }, { "concat_char", "|" } });
        }

        /// <summary>
        /// A SAS XPORT v5 file with the columns USUBJID (char 8), AGE (numeric 8), SEX (char 2).
        /// </summary>
        static byte[] Xpt(params object[][] rows)
        {
            var columns = new[] { Tuple.Create("USUBJID", 2, 8), Tuple.Create("AGE", 1, 8), Tuple.Create("SEX", 2, 2) };
            var bytes = new List<byte>();
            Action<string> record = text => bytes.AddRange(Encoding.ASCII.GetBytes(text.PadRight(80)));
            Action pad = () => { while (bytes.Count % 80 != 0) bytes.Add(0x20); };
            string header = "HEADER RECORD*******{0,-8}HEADER RECORD!!!!!!!{1}";
            record(string.Format(header, "LIBRARY", new string('0', 30)));
            record(new string(' ', 24) + "9.4     X64_7PRO" + new string(' ', 24) + "27DEC14:22:47:28");
            record("27DEC14:22:47:28");
            record(string.Format(header, "MEMBER", "000000000000000001600000000140"));
            record(string.Format(header, "DSCRPTR", new string('0', 30)));
            record("SAS     dm      SASDATA");
            record("27DEC14:22:47:28".PadRight(32) + "Demographics".PadRight(40) + "DATA");
            record(string.Format(header, "NAMESTR", "000000" + columns.Length.ToString("0000") + new string('0', 20)));
            int position = 0;
            foreach (var c in columns)
            {
                var nameStr = new byte[140];
                nameStr[1] = (byte)c.Item2;
                nameStr[5] = (byte)c.Item3;
                Encoding.ASCII.GetBytes(c.Item1.PadRight(56)).CopyTo(nameStr, 8);
                Encoding.ASCII.GetBytes(new string(' ', 8)).CopyTo(nameStr, 72);
                BitConverter.GetBytes(position).Reverse().ToArray().CopyTo(nameStr, 84);
                position += c.Item3;
                bytes.AddRange(nameStr);
            }
            pad();
            record(string.Format(header, "OBS", new string('0', 30)));
            foreach (var row in rows)
                for (int i = 0; i < columns.Length; i++)
                    bytes.AddRange(row[i] is byte[] ? (byte[])row[i] : row[i] is double ? Ibm((double)row[i]) : Encoding.ASCII.GetBytes(((string)row[i]).PadRight(columns[i].Item3)));
            pad();
            return bytes.ToArray();
        }

        /// <summary>
        /// A positive number as an IBM base-16 double: exponent byte biased by 64, 56-bit fraction.
        /// </summary>
        static byte[] Ibm(double value)
        {
            int exponent = 0;
            while (value >= 1) { value /= 16; exponent++; }
            var bytes = BitConverter.GetBytes((ulong)(value * Math.Pow(2, 56))).Reverse().ToArray();
            bytes[0] = (byte)(64 + exponent);
            return bytes;
        }
    }
}
