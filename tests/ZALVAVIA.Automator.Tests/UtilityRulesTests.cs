using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZALVAVIA.Automator.Tests
{
    /// <summary>
    /// The Utilities plug-in (ZALVAVIA.Automator.Utilities): archives, checksums and the decryption test, run by the engine.
    /// </summary>
    public class UtilityRulesTests : NumberedRules
    {
        const string Extract = "{0A6FBE5F-7764-4959-8E09-92294F27606A}", ProcessZip = "{9B204EB1-DFC6-497A-87B6-21242ED87431}",
            Zip = "{9F7943DF-0E24-46CA-887C-6F53FBA46389}", TarGz = "{3E1FE452-B92B-4F72-86AF-151135F92E02}",
            Decrypt = "{01FE5814-2543-4F14-8F4F-A18EA4F33756}", Checksum = "{3A4DF182-12D8-4091-8CF9-E01F92EAD455}";

        [Fact]
        public void CreatesAndExtractsArchives()
        {
            using (var run = new EngineRun())
            {
                // inDir is the folder holding a.txt.
                string inDir = Path.GetDirectoryName(run.AppFile("in/a.txt", "hello\n")), outDir = Path.Combine(run.Root, "out");
                run.AppFile("in/Bad Name.TXT", "x");
                run.AppFile("in/sub/data.xml", "<items/>");
                // zip2 must exist beforehand, because extracting into a missing folder fails, as
                // r_x5 shows.
                Directory.CreateDirectory(outDir + "/zip2");
                // The zip keeps only .txt/.TXT files and the tar.gz only data.xml. Extracting the
                // tar.gz into outDir gives sub/data.xml but no a.txt.
                run.RunProfile(EngineRun.Group("1", "g1",
                    R(Zip, "path", inDir, "zip_name", outDir + "/in.zip", "filter", "\\.(txt|TXT)$", "save_success_to", "r_zip_ok") +
                    R(Extract, "file", outDir + "/in.zip", "extract_to", outDir, "use_file_name_as_root_folder", "true", "save_path_name_to", "r_x1", "save_success_to", "r_x1_ok") +
                    R(TarGz, "path", inDir, "archive_name", outDir + "/in.tar.gz", "filter", "\\.xml$", "save_success_to", "r_tgz_ok") +
                    R(Extract, "file", outDir + "/in.tar.gz", "extract_to", outDir, "save_success_to", "r_x2_ok") +
                    R(ProcessZip, "file", outDir + "/in.zip", "extract_to", outDir + "/zip2", "save_success_to", "r_x3_ok") +
                    R(Extract, "file", inDir + "/sub/data.xml", "extract_to", outDir, "save_success_to", "r_x4_ok", "save_error_to", "r_x4_error", "report_error", "true") +
                    R(Extract, "file", outDir + "/in.zip", "extract_to", outDir + "/none", "save_success_to", "r_x5_ok", "save_error_to", "r_x5_error") +
                    R(Zip, "path", inDir, "zip_name", outDir + "/new/in.zip", "save_success_to", "r_zip2_ok") +
                    R(TarGz, "path", inDir, "archive_name", outDir + "/new2/in.tar.gz", "save_success_to", "r_tgz2_ok") +
                    R(Extract, "file", run.AppFile("bad.zip", "no zip"), "extract_to", outDir, "save_success_to", "r_x6_ok", "save_error_to", "r_x6_error")));

                Assert.Equal(new[] { "true", "true", "true", "true", "true", "false", "false" },
                    new[] { "r_zip_ok", "r_x1_ok", "r_tgz_ok", "r_x2_ok", "r_x3_ok", "r_x4_ok", "r_x5_ok" }.Select(v => run.Var<string>(v)));
                // Ordinal order puts "B" (0x42) before "a" (0x61).
                Assert.Equal(new[] { "Bad Name.TXT", "a.txt" }, Directory.GetFiles(outDir + "/in").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                Assert.Equal(outDir + "/in", run.Var<string>("r_x1"));
                Assert.Equal("<items/>", File.ReadAllText(outDir + "/sub/data.xml"));
                Assert.False(File.Exists(outDir + "/a.txt"));
                // ProcessZip sets r_zip_extract_folder, a variable the rule never names.
                Assert.Equal(outDir + "/zip2/in", run.Var<string>("r_zip_extract_folder"));
                Assert.True(File.Exists(outDir + "/zip2/in/a.txt"));
                Assert.Equal("Unsupported compression format", run.Var<string>("r_x4_error"));
                // r6 is the only failing extraction with report_error, so r7 reports nothing.
                Assert.Equal(new[] { "Unsupported compression format" }, run.FindingTexts("r6"));
                Assert.EndsWith(": " + outDir + "/none", run.Var<string>("r_x5_error"));
                Assert.Equal(0, run.Findings("r7"));
                // An archive goes into a folder that is created for it, and an extraction error is
                // saved without report_error.
                Assert.Equal(new[] { "true", "true", "false" }, new[] { "r_zip2_ok", "r_tgz2_ok", "r_x6_ok" }.Select(v => run.Var<string>(v)));
                Assert.True(File.Exists(outDir + "/new/in.zip") && File.Exists(outDir + "/new2/in.tar.gz"));
                Assert.StartsWith("Cannot process the file: ", run.Var<string>("r_x6_error"));
                Assert.Equal(0, run.Findings("r10"));
            }
        }

        [Fact]
        public void CalculatesChecksums()
        {
            using (var run = new EngineRun())
            {
                string file = run.AppFile("a.txt", "hello\n");
                run.RunProfile(EngineRun.Group("1", "g1",
                    R(Checksum, "source_string", "hello", "save_checksum_to", "r_md5") +
                    R(Checksum, "source_file", file, "algorithm", "sha-256", "save_checksum_to", "r_sha") +
                    R(Checksum, "source_file", file + ".none", "save_checksum_to", "r_none", "save_error_to", "r_error")));
                // With no algorithm given this is the MD5 of "hello" without a newline. The
                // SHA-256 below covers the file, newline included.
                Assert.Equal("5d41402abc4b2a76b9719d911017c592", run.Var<string>("r_md5"));
                Assert.Equal("5891b5b522d5df086d0ff0b110fbd9d21bb4fc7163af34d08286a2e846f6be03", run.Var<string>("r_sha"));
                Assert.Null(run.Var<string>("r_none"));
                Assert.Equal("File not found: " + file + ".none", run.Var<string>("r_error"));
            }
        }

        [Fact]
        public void DecryptionTestReportsAClearTextPassword()
        {
            using (var run = new EngineRun())
            {
                // "clear" is not an encrypted value, so decryption fails and one finding is
                // reported.
                run.RunProfile(EngineRun.Group("1", "g1", R(Decrypt, "password", "clear")));
                Assert.Equal(new[] { "Error decrypting password!" }, run.FindingTexts("r1"));
            }
        }
    }
}
