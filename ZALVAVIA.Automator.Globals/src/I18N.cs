using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZALVAVIA.Automator.Resources;

namespace ZALVAVIA.Automator.Globals
{
	/// <summary>
	/// Translations. They come from the resx files in the Resources folder of the configuration
	/// and from the resx block of a profile; a key without translation stays as it is.
	/// </summary>
	public static class I18N 
	{

#pragma warning disable 1591

		private static readonly object _lock = new object();
		private static string _culture;

		/// <summary>
		/// Loaded translation sets, keyed "resourceName.culture", each key to text.
		/// </summary>
		public static IDictionary<string, Dictionary<string, string>> RMLocalizations = new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// The culture chosen at start, as "xx-XX".
		/// </summary>
		public static string DefaultCulture { get; private set; } = Def.CULTURE_EN;

		/// <summary>
		/// Sets the culture on the first call and loads the core translation sets; a later call
		/// keeps the culture chosen first.
		/// </summary>
		public static void Init(string culture)
		{
			lock (_lock)
			{
				if (_culture == null)
				{
					DefaultCulture = MapLanguageToDefaultCulture(culture);
					_culture = DefaultCulture;
				}
			}
			LoadResources(_culture);
		}

		public static void ChangeResourceCulture(string culture)
		{
			_culture = MapLanguageToDefaultCulture(culture);
			LoadResources(_culture);
		}

		/// <summary>
		/// "de" gives "de-DE", "en" and an empty or unknown name give "en-US".
		/// </summary>
		public static string MapLanguageToDefaultCulture(string culture)
		{
			try
			{
				string name = string.IsNullOrEmpty(culture) ? "" : CultureInfo.CreateSpecificCulture(culture).Name;
				return string.IsNullOrEmpty(name) ? Def.CULTURE_EN : name;
			}
			catch
			{
				return Def.CULTURE_EN;
			}
		}

		/// <summary>
		/// Loads the core translation sets of a culture, and the English ones as fallback.
		/// </summary>
		public static void LoadResources(string culture)
		{
			foreach (string set in new[] { Def.RESOURCE_GENERAL, Def.RESOURCE_EXTENSIONS, Def.RESOURCE_WEBPANEL, Def.RESOURCE_WEBPANEL_NG })
			{
				LoadCustomResources(set, Def.CULTURE_EN, false);
				LoadCustomResources(set, MapLanguageToDefaultCulture(culture), false);
			}
		}

		public static void LoadCustomResources(string name, bool forceReload)
		{
			LoadCustomResources(name, _culture ?? DefaultCulture, forceReload);
		}

		/// <summary>
		/// Loads Resources\ZALVAVIA.Automator.name.culture.resources.resx of the configuration,
		/// once unless forceReload; a missing file loads nothing.
		/// </summary>
		public static void LoadCustomResources(string name, string culture, bool forceReload)
		{
			if (string.IsNullOrEmpty(Config.ConfigPath))
				return;
			lock (_lock)
			{
				if (!forceReload && RMLocalizations.ContainsKey(name + "." + culture))
					return;
			}
			string file = Path.Combine(Path.Combine(Config.ConfigPath, "Resources"), ResxFile.FileName(name, culture));
			if (!File.Exists(file))
				return;
			try
			{
				using (var stream = File.OpenRead(file))
					Store(name, culture, ResxFile.Read(stream));
			}
			catch (Exception e)
			{
				Logg.Exc(e);
			}
		}

		/// <summary>
		/// Loads the resx block of a profile; the stream is read from its start.
		/// </summary>
		public static void LoadCustomResourceFromStream(string name, Stream stream, string culture, bool forceReload)
		{
			lock (_lock)
			{
				if (!forceReload && RMLocalizations.ContainsKey(name + "." + culture))
					return;
			}
			stream.Position = 0;
			Store(name, culture, ResxFile.Read(stream));
		}

		private static void Store(string name, string culture, Dictionary<string, string> texts)
		{
			lock (_lock)
			{
				RMLocalizations[name + "." + culture] = texts;
			}
		}

		private static bool TryTranslate(string key, string culture, out string text)
		{
			text = null;
			if (key == null)
				return false;
			lock (_lock)
			{
				foreach (string c in new[] { culture, Def.CULTURE_EN })
				{
					foreach (var set in RMLocalizations.Where(s => s.Key.EndsWith("." + c)))
					{
						if (set.Value.TryGetValue(key, out text))
							return true;
					}
				}
			}
			return false;
		}

		private static string ReplaceAppName(string text)
		{
			// The product name is swapped for the configured translation only outside the
			// debugger.
			string appName = Config.GetAppSetting<string>("AppNameTranslation", null);
			if (!System.Diagnostics.Debugger.IsAttached && !string.IsNullOrEmpty(appName) && text != null)
				return text.Replace("ZALVAVIA.Automator", appName);
			return text;
		}

		public static string L10N(string text)
		{
			return L10NEx(text, text);
		}

		public static string L10N(string key, string culture)
		{
			string text;
			return ReplaceAppName(TryTranslate(key, MapLanguageToDefaultCulture(culture), out text) ? text : key);
		}

		/// <summary>
		/// The translation, or fallback when the key has none.
		/// </summary>
		public static string L10NEx(string key, string fallback)
		{
			string text;
			return ReplaceAppName(TryTranslate(key, _culture ?? DefaultCulture, out text) ? text : fallback);
		}

		/// <summary>
		/// The translated name of a profile item, or the given name.
		/// </summary>
		public static string L10N<T>(T item, string fallback) where T : IWorkflowItem
		{
			if (item == null)
				return fallback;
			return L10NEx(GetI18N(item), fallback);
		}

		/// <summary>
		/// The translated help of a rule parameter.
		/// </summary>
		public static string L10N<T>(T p) where T : ActionParam
		{
			return L10N(string.Format(Def.I18N_EXTENSION_PARAM, p.MethodMetaId, p.Name));
		}

		/// <summary>
		/// The translation key of an item's name, or of a rule's short text.
		/// </summary>
		public static string GetI18N<T>(T item, bool shortText = false) where T : IWorkflowItem
		{
			return string.Format(shortText ? Def.I18N_RULE_SHORTTEXT : Def.I18N_PROFILE_ITEM_NAME, item.GUID);
		}

		/// <summary>
		/// The cultures of the translation files in the Resources folder whose names contain
		/// filter, with their display names.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, string>> GetAvailableLocalizations(string filter)
		{
			var cultures = new SortedDictionary<string, string>();
			string path = Path.Combine(Config.ConfigPath ?? "", "Resources");
			if (!Directory.Exists(path))
				return cultures;
			foreach (string file in Directory.GetFiles(path, "ZALVAVIA.Automator.*" + filter + "*.resources.resx"))
			{
				string name = Path.GetFileName(file);
				string culture = name.Substring(name.IndexOf(Def.RESOURCE_XML_PART2) - DefaultCulture.Length, DefaultCulture.Length);
				try
				{
					if (!cultures.ContainsKey(culture))
						cultures.Add(culture, new CultureInfo(culture).NativeName);
				}
				catch (CultureNotFoundException) { }
			}
			return cultures;
		}
	}
}
