using System;
using System.IO;
using System.Linq;
using System.Reflection;
using eValidatorConsole;
using Xunit;
using ZALVAVIA.Automator.Globals;
using ZALVAVIA.eValidator.eVSharedLib;

namespace ZALVAVIA.Automator.Tests
{
    public class ConsoleTests
    {
        const string NoSpaces = "5d2e7a90-6c3b-4f18-a2d4-7e91b0c3f201";
        const string Short = "9a4c1e27-3b8d-4e6f-b015-2c7d9e8a4f32";
        const string Note = "c7e2b4d1-8f6a-4b39-9d20-5e1a3f7c6b43";

        /// <summary>
        /// Runs the console's Main with these switches; it reads the config and stops at the
        /// licence check. Returns what it printed.
        /// </summary>
        static string RunConsole(params string[] args)
        {
            var output = new StringWriter();
            // Console.Out is restored in finally, so a throw from Main does not leave later output
            // captured in this writer.
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is private. The switches are wrapped in an object array so that Invoke
                // passes the string array as one argument rather than spreading it.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        static void WriteConfig(EngineRun run, params string[] keyValues)
        {
            string settings = "";
            // Arguments come in key/value pairs, and an odd count throws on the last key.
            for (int i = 0; i < keyValues.Length; i += 2)
                settings += "<add key=\"" + keyValues[i] + "\" value=\"" + keyValues[i + 1] + "\" />";
            File.WriteAllText(Path.Combine(run.ConfigPath, "system.config"),
                "<configuration><appSettings><add key=\"AppNameTranslation\" value=\"ZALVAVIA.Automator\" />" + settings + "</appSettings></configuration>");
        }

        [Fact]
        public void SwitchesWinOverTheConfigAndChangeTheLoadedProfile()
        {
            using (var run = new EngineRun())
            {
                // The config sets report, p_colour and a regex for Short. The switches override
                // the first two, while the config regex still applies where no switch replaces it.
                WriteConfig(run, "report", "/nowhere", "culture", "de", "profile", "Sample.xml", "p_colour", "red",
                    "set_param_" + Short + "_value_regex", "^.{1,3}$");
                string printed = RunConsole("/config=" + run.ConfigPath, "/report=" + run.ReportPath, "/batch_mode", "/p_colour=blue",
                    "/set_param_" + NoSpaces + "_value_regex=^x", "/disable_item=" + NoSpaces, "/enable_item=" + Note, "/set_severity_" + Short + "=2");
                Assert.Contains("Error checking EngineContainer authorization", printed);
                // Environment.ExitCode is process-wide, so it is put back to 0 to keep the failed
                // licence check from becoming the exit code of the test process.
                Assert.Equal(1, Environment.ExitCode);
                Environment.ExitCode = 0;

                Assert.Equal(run.ReportPath, eVConsole.ReportFolder);
                // "de" from the config comes back as "de-DE".
                Assert.Equal("de-DE", eVConsole.Culture);
                Assert.Equal("Sample.xml", eVConsole.Profile);
                // The single /batch_mode switch turns on both flags.
                Assert.True(eVConsole.IsBatchMode && eVConsole.IsAutoClose);
                Assert.Equal("blue", eVConsole.CustomSettings["p_colour"]);

                // What ExecuteProfile does with them once the profile is loaded.
                run.Load(Path.Combine(run.ConfigPath, "Profiles", "Sample.xml"));
                // The loaded container is put into eVConsole's private field, so
                // ApplyModifiedSettings works on it without passing the licence check.
                typeof(eVConsole).GetField("_eVContainer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, run.Container);
                typeof(eVConsole).GetMethod("ApplyModifiedSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                ProfileData profile = run.Container.ProfileData;
                Assert.False(profile.GetItem(NoSpaces).IsEnabled);
                Assert.True(profile.GetItem(Note).IsEnabled);
                Assert.Equal(2, profile.GetActivity(Short).Severity);
                Assert.Equal("^x", profile.GetActivity(NoSpaces).Implementations[0].ActionParameters["value_regex"].Value);
                Assert.Equal("^.{1,3}$", profile.GetActivity(Short).Implementations[0].ActionParameters["value_regex"].Value);
                Assert.Equal("blue", profile.Settings["p_colour"].Value);
            }
        }

        [Fact]
        public void UpdateInstallsTheNewerPackageFromALocalFolder()
        {
            using (var run = new EngineRun())
            {
                string updates = Path.Combine(run.Root, "updates");
                Directory.CreateDirectory(updates);
                WriteConfig(run, "profile_package_update_location", updates, "profile_package_version", "5.0.1");
                RunConsole("/config=" + run.ConfigPath, "/batch_mode", "/update=auto");
                Environment.ExitCode = 0;
                Assert.Equal("auto", eVConsole.UpdateProfilesTo);

                string packages = "<packages><package><version>5.0.1</version><changelog>installed</changelog></package>" +
                    "<package><version>5.1.0</version><changelog>other line</changelog></package>{0}</packages>";
                // With only 5.0.1 (installed) and 5.1.0 listed, "auto" offers nothing. Adding
                // 5.0.2 makes it the single offer.
                File.WriteAllText(Path.Combine(updates, "packages.xml"), string.Format(packages, ""));
                Assert.Empty(UpdateProfileUtils.CheckForConfigurationUpdates(eVConsole.UpdateProfilesTo));

                File.WriteAllText(Path.Combine(updates, "packages.xml"), string.Format(packages,
                    "<package><version>5.0.2</version><changelog>newer</changelog></package>"));
                var found = UpdateProfileUtils.CheckForConfigurationUpdates(eVConsole.UpdateProfilesTo);
                Assert.Equal("5.0.2", found.Single().Item1.ToString());
                Assert.Equal("newer", found.Single().Item2);
                Assert.Equal(run.ConfigPath, Config.ConfigPath);

                // What DoStuff then runs: the shipped update profile on the config folder.
                string package = Path.Combine(run.Root, "package");
                Directory.CreateDirectory(Path.Combine(package, "Profiles"));
                File.WriteAllText(Path.Combine(package, "Profiles", "Updated.xml"), "<profile/>");
                // The package is zipped under its version's name in the update folder.
                ZipUnzip.ZipFiles(package, Path.Combine(updates, "5.0.2.zip"), null, null);
                run.Load(Path.Combine(Config.ConfigPath, "Profiles", "Profile_ConfigurationUpdate.xml"), "", Config.ConfigPath);
                run.Run();
                // After the update profile runs, the new file is in the config folder, the stored
                // version is 5.0.2 and no further update is offered.
                Assert.True(File.Exists(Path.Combine(run.ConfigPath, "Profiles", "Updated.xml")));
                Assert.Empty(UpdateProfileUtils.CheckForConfigurationUpdates(eVConsole.UpdateProfilesTo));
                Assert.Equal("5.0.2", Config.GetAppSetting("profile_package_version"));
            }
        }
    }
}
