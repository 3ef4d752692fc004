/*
 * Console entry point that sets up configuration paths, parses slash-prefixed command-line
 * switches into a shared table and resets eVConsole's custom settings. It then applies config
 * settings followed by command-line settings, and runs validation through eVConsole.DoStuff. If
 * DoStuff reports that work started, Main polls IsCompleted until it turns true. Unless
 * IsAutoClose is set, the console waits for a key before exiting.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ZALVAVIA.Automator.Globals;

namespace eValidatorConsole
{
    public class Program
    {
        static void Main(string[] args)
        {
            // Stays false if DoStuff throws, so the wait loop is skipped.
            bool stuffWasRun = false;
            try
            {
                // Created only for its constructor, which sets config paths and reads
                // system.config before any settings are applied.
                StartUp startUp = new StartUp();

                ReadCommandLineParams(args);
                eVConsole.CustomSettings = new Dictionary<string, string>();
                eVConsole.CustomSeverity = new Dictionary<string, int>();
                eVConsole.CustomParams = new Dictionary<string, string>();
                eVConsole.CustomEnable = new List<string>();
                eVConsole.CustomDisable = new List<string>();
                eVConsole.Culture = "en-US";
                eVConsole.IsResumeContext = false;

                // Config settings are applied before command-line settings.
                eVConsole.ApplyConfigSettings();
                eVConsole.ApplyCommandLineParams(args);
            }
            catch (System.ArgumentException e)
            {
                // Only ArgumentException is caught here; execution still goes on to DoStuff.
                Console.WriteLine("Error: Error in initialization. " + e.Message);
            }

            try
            {
                stuffWasRun = eVConsole.DoStuff();
            }
            catch(Exception e)
            {
                Console.WriteLine("Error: Error in validation processing. " + e.Message);
                Logg.Error("Error: Error in validation processing. ");
                Logg.Exc(e);
                eVConsole.IsCompleted = true;
            }
            if (stuffWasRun)
            {
                // Blocks, checking every 100 ms, until IsCompleted becomes true.
                while (!eVConsole.IsCompleted)
                {
                    Thread.Sleep(100);
                }
            }

            if (eVConsole.IsAutoClose)
                return;

            Console.Write("Press any key to exit.");
            Console.Read();
        }

        public static void ReadCommandLineParams(string[] args)
        {
            eVConsole.CommandLineArgs = new Hashtable();

            // Accepts /name=value, /name:value or a bare /name; for example "/log=out.txt" gives
            // name "log" and value "out.txt".
            string pattern = @"(?<argname>/[\w-#\!]+)=(?<argvalue>.+)|"
                             + @"(?<argname>/[\w-#\!]+):(?<argvalue>.+)|" 
                             + @"(?<argname>/[\w-#\!]+)";
            foreach (var arg in args)
            {
                Logg.Info("Command line switch:" + arg);

                // The pattern is not anchored, so a switch may appear anywhere in the argument; a
                // bare switch leaves argvalue empty, and a repeated name overwrites the earlier
                // entry.
                Match m = Regex.Match(arg, pattern);
                if (!m.Success)
                {
                    Logg.Error("Invalid command line switches: " + arg);
                    // Parsing stops here, so arguments after an invalid one are never read.
                    break;
                }
                //remove '/'              
                eVConsole.CommandLineArgs[m.Groups["argname"].Value.Substring(1)] = m.Groups["argvalue"].Value != null ? m.Groups["argvalue"].Value : "";
            }
        }
    }
    
    public class StartUp
    {
        public StartUp()
        {
            var plugInsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!plugInsPath.EndsWith("\\")) plugInsPath += "\\";
            // The fixed subfolder is appended under the common application data folder.
            plugInsPath = Path.Combine(plugInsPath, "ZALVAVIA Life Sciences\\eValidator");
            Config.ConfigPath = plugInsPath;

            // Points the AppDomain's configuration file at system.config in that folder.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(Config.ConfigPath, "system.config"));
            Config.ConfigPathCustom = plugInsPath;

            //set config path
            Config.GetDefaultConfigPath(null);
            //read confit file
            Config.ReadConfig(Path.Combine(Config.ConfigPath, "system.config"));
        }
    }
}
