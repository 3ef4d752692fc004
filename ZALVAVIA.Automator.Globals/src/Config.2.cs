/*
 * Reads and writes appSettings of the file at ConfigFilePath. The file is opened on first access
 * and cached in _Config, so ConfigFilePath must be set before any setting is read, and a later
 * change of the path is not picked up. Save writes the cached settings to disk.
 */
using System;
using System.Configuration;
using System.IO;

namespace ZALVAVIA.Automator.Globals
{
	public static class Config
	{
		private static Configuration _Config = null;
		private static object lockObj = new object();
		public static string ConfigFilePath = "";

		private static Configuration GetConfig
		{
			get
			{

				if (_Config == null)
				{
					var fileMap = new ExeConfigurationFileMap
					{
						ExeConfigFilename = ConfigFilePath
					};
					_Config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
				}

				return _Config;
			}
		}

		public static void Save()
		{

			try
			{


				var fileMap = new ExeConfigurationFileMap
				{
					ExeConfigFilename = ConfigFilePath
				};

				// Saving to a sibling file named path plus a GUID first leaves the original
				// untouched if SaveAs fails; only then is the original deleted and replaced.
				string guid = Guid.NewGuid().ToString();

				fileMap.ExeConfigFilename = ConfigFilePath + guid;

				GetConfig.SaveAs(fileMap.ExeConfigFilename);

				File.Delete(ConfigFilePath);
				File.Move(ConfigFilePath + guid, ConfigFilePath);
			}
			catch(Exception ex)
			{
				Logg.Exc(ex);
			}
		}

		public static void SetAppSetting(string key,string value)
		{
			lock (lockObj)
			{
				// A key missing from appSettings gives a null entry whose Value throws, so the key
				// must already exist.
				GetConfig.AppSettings.Settings[key].Value = value;
			}
		}

		public static string GetAppSetting(string key)
		{
            try
            {
                // A missing key gives a null entry whose Value throws, and the catch turns that
                // into null.
                return GetConfig.AppSettings.Settings[key].Value;
            }
            catch { return null; }
		}
	}
}
