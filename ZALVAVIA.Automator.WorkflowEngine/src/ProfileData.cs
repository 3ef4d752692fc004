/*
 * Loads a workflow profile from XML into memory, and can save it back, report on it and compare it
 * with another copy. Loading runs in a fixed order. The file is decrypted and checked against the
 * schema, the signatures and the license. Then resources, custom enumerations, root attributes,
 * settings, backbone definitions, naming files, the group/loop/rule tree and finally severities
 * are read. Failures in several of those later steps are only logged. Settings live in one
 * lower-cased dictionary, read through typed Get calls that resolve "{{" variables. Tree lookups
 * walk root groups and children sorted by their dotted Id. XProfile is the shared working
 * document: loading fills it, while SaveProfile and GetProfileReport rebuild it from scratch.
 */
namespace ZALVAVIA.Automator
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Serialization;
	using System.IO;
	using ZALVAVIA.Automator.Globals;
	using System.Linq;
	using System.Text.RegularExpressions;
	using ZALVAVIA.Automator;

	/// <summary>
	/// Implements IProfileData; one instance holds a single loaded profile together with the
	/// EngineContainer it was loaded for.
	/// </summary>
	public class ProfileData : IProfileData
	{
		#region Properties

		/// <summary>
		/// Keys are lower case whenever they go through Set or Get; the constructor, LoadSettings
		/// and LoadCustomEnums add some entries directly with keys that are already lower case.
		/// </summary>
		public Dictionary<string, ProfileSetting> Settings { get; set; }
		public List<WorkflowGroup> Groups { get; set; }
		public string FullName { get; set; }
		public string Name { get; set; }
		public List<Severity> Severities { get; set; }
		/// <summary>
		/// Working document: the loaded profile after LoadProfile, but SaveProfile and
		/// GetProfileReport replace it, so after a report it holds the report XML. GetItemsCount
		/// and CheckSettingsDirtyStatus query whatever it holds at that moment.
		/// </summary>
		internal XmlDocument XProfile { get; set; }
		/// <summary>
		/// Right after LoadProfile this is the same instance as XProfile;
		/// GetModifiedProfileSettings uses it as the baseline, and SaveProfile replaces it when
		/// switchToSavedProfile is true.
		/// </summary>
		internal XmlDocument XProfileOrg { get; set; }
		public Dictionary<string, BackboneDefinition> BackboneDefinitions { get; set; }
		public string Format { get; set; }
		public string ProfileId { get; set; }
		internal EngineContainer MyContainer { get; set; }
		public string DefaultColor { get; set; }
		public bool IsProtected { get; set; }
		public bool IsProtected_ZALVAVIA { get; set; }
		public bool IsProtected_Custom { get; set; }
		public bool IsEncrypted { get; set; }
		public string BasedOnProfile { get; set; }
		public string ProfileVersion { get; set; }
		public bool ShowInBrowser { get; set; }
		/// <summary>
		/// Maps an enumeration name to its values, taken from the embedded custom data; when a name
		/// occurs twice, the first occurrence wins.
		/// </summary>
		public Dictionary<string, List<string>> CustomEnums { get; set; }
		public string CustomData { get; set; }
		/// <summary>
		/// Keyed by the key attribute of each resx/naming/codebase element; each value is a
		/// separate XmlDocument holding only that element.
		/// </summary>
		public Dictionary<string, XmlDocument> NamingFilesEmbedded { get; set; }
		public bool IsSuspended { get; set; }
		public string Picture { get; set; }
		
		#endregion

		#region Constructor

		public ProfileData(string profile, EngineContainer c)
		{
			this.MyContainer = c;
			this.Settings = new Dictionary<string, ProfileSetting>();
			this.Groups = new List<WorkflowGroup>();
			this.FullName = profile;
			// Localised from the file name with its extension; LoadResources and the @name
			// attribute read in LoadProfile may overwrite it later.
			this.Name =  string.IsNullOrEmpty(profile) ? "" : I18N.L10N(new FileInfo(profile).Name);
			this.Severities = new List<Severity>();
			this.DefaultColor = "Green";
			// A null or empty profile leaves path empty, so the two path settings become "" and
			// "\".
			string path = string.IsNullOrEmpty(profile) ? "" :  Path.GetDirectoryName(profile);
			// Strips a trailing backslash so p_profile_path has none and p_profile_path_backslash
			// has exactly one. For "C:\x.xml", GetDirectoryName gives "C:\", which becomes "C:"
			// and "C:\".
			if (path.EndsWith(@"\"))
				path = path.Substring(0, path.Length - 1);
			
			// These built-in entries are NotProtected, so SaveSettings never writes them back into
			// the profile file.
			Settings.Add("p_fullpathname", new ProfileSetting(LicenseLevel.NotProtected, FullName, "text", ".*", ""));
			Settings.Add("p_profile_fullpathname", new ProfileSetting(LicenseLevel.NotProtected, FullName, "text", ".*", ""));
			Settings.Add("p_profile_path", new ProfileSetting(LicenseLevel.NotProtected, path, "text", ".*", ""));
			Settings.Add("p_profile_path_backslash", new ProfileSetting(LicenseLevel.NotProtected, path + @"\", "text", ".*", ""));
			NamingFilesEmbedded = new  Dictionary<string, XmlDocument>();
			// Loading runs last, so settings read from the file can overwrite the path entries
			// above through Set.
			if (!string.IsNullOrEmpty(profile))
				LoadProfile(profile);
		}

		#endregion

		/// <summary>
		/// Lazily yields one four-string row per difference: key, localised label, value in the
		/// loaded original, and value in the report folder's files\profile.xml. Nothing is read
		/// until the caller enumerates.
		/// </summary>
		public IEnumerable<string[]> GetModifiedProfileSettings(bool fullCompare)
		{
			if (this.XProfileOrg == null)
				yield break;
			// Encrypted profiles, or a report folder without a saved copy, yield no rows at all.
			if (this.IsEncrypted || !File.Exists(Path.Combine(MyContainer.RuntimeData.Reporting.GetReportPath(), @"files\profile.xml")))
				yield break;
				
			var xprofileFromDirtyProfile = new XmlDocument();
			// Whitespace is kept so text values compare exactly as written in the file.
			xprofileFromDirtyProfile.PreserveWhitespace = true;
			xprofileFromDirtyProfile.Load(Path.Combine(MyContainer.RuntimeData.Reporting.GetReportPath(), @"files\profile.xml"));

			foreach (XmlNode xnSetting in XProfileOrg.SelectNodes("//profile/settings/setting"))
			{
				// The report title and description, and any setting whose name does not start with
				// "p_" (such as runtime "r_" ones), are never reported.
				if (xnSetting.Attributes["name"].Value.Equals("p_report_title", StringComparison.InvariantCultureIgnoreCase))
					continue;
				if (xnSetting.Attributes["name"].Value.Equals("p_report_description", StringComparison.InvariantCultureIgnoreCase))
					continue;
				if (!xnSetting.Attributes["name"].Value.StartsWith("p_", StringComparison.InvariantCultureIgnoreCase))
					continue;
				string xmlValue1 = XmlHelper.ValueFromNode<string>(xnSetting, "");
				// The setting name goes straight into the XPath predicate, so the lookup is by
				// exact attribute value.
				string xmlValue2 = XmlHelper.ValueFromNode<string>(xprofileFromDirtyProfile.SelectSingleNode("//profile/settings/setting[@name='" + xnSetting.Attributes["name"].Value + "']"), "");
				if (xmlValue1.Equals(xmlValue2))
					continue;
				// Boolean-looking values are compared ignoring case. Original "False" against
				// saved "false" therefore produces no row.
				if (xmlValue1.Equals("False", System.StringComparison.InvariantCultureIgnoreCase) ||  xmlValue1.Equals("true", System.StringComparison.InvariantCultureIgnoreCase))
				{
					if (xmlValue2.Equals(xmlValue1, StringComparison.InvariantCultureIgnoreCase))
						continue;
				}
				yield return new string[] { xnSetting.SelectSingleNode("@name").InnerText, I18N.L10N(xnSetting.SelectSingleNode("@name").InnerText), xmlValue1, xmlValue2 };
			}
			// The full comparison adds enabled-state changes for every group and loop, and enabled
			// and severity changes for rules.
			if (fullCompare)
			{
				foreach(XmlNode groupNode in XProfileOrg.SelectNodes("//group"))
				{
					var xmlValue1 = groupNode.SelectSingleNode("@enabled").InnerText;
					var xnDirtyEnabled = xprofileFromDirtyProfile.SelectSingleNode("//group[@guid='" + groupNode.SelectSingleNode("@guid").InnerText + "']/@enabled");
					// Groups that do not exist in the saved copy are skipped rather than reported.
					if (xnDirtyEnabled == null)
						continue;
					var xmlValue2 = xnDirtyEnabled.InnerText;
					var foundGuid = groupNode.SelectSingleNode("@guid").InnerText;
					if (!xmlValue1.Equals(xmlValue2))
					{
						var itemLabel = I18N.L10N<WorkflowGroup>((WorkflowGroup)GetItem(foundGuid), foundGuid);
						// Enabled flags are shown as the localised words for enabled and disabled
						// rather than the raw attribute text.
						var originalState = Misc.BoolFromString(xmlValue1) ? I18N.L10N("i18n_enabled") : I18N.L10N("i18n_disabled");
						var currentState = Misc.BoolFromString(xmlValue2) ? I18N.L10N("i18n_enabled") : I18N.L10N("i18n_disabled");
						yield return new string[] { I18N.L10N<WorkflowGroup>((WorkflowGroup)GetItem(foundGuid), foundGuid), itemLabel, originalState, currentState };
					}
				}
				foreach (XmlNode loopNode in XProfileOrg.SelectNodes("//loop"))
				{
					var xmlValue1 = loopNode.SelectSingleNode("@enabled").InnerText;
					var foundGuid = loopNode.SelectSingleNode("@guid").InnerText;
					var xnDirtyEnabled = xprofileFromDirtyProfile.SelectSingleNode("//loop[@guid='" + foundGuid + "']/@enabled");
					if (xnDirtyEnabled == null)
						continue;
					var xmlValue2 = xnDirtyEnabled.InnerText;
					if (!xmlValue1.Equals(xmlValue2))
					{
						var itemLabel = I18N.L10N<WorkflowLoop>((WorkflowLoop)GetItem(foundGuid), foundGuid);
						var originalState = Misc.BoolFromString(xmlValue1) ? I18N.L10N("i18n_enabled") : I18N.L10N("i18n_disabled");
						var currentState = Misc.BoolFromString(xmlValue2) ? I18N.L10N("i18n_enabled") : I18N.L10N("i18n_disabled");
						yield return new string[] { I18N.L10N<WorkflowLoop>((WorkflowLoop)GetItem(foundGuid), foundGuid), itemLabel, originalState, currentState };
					}
				}
			}
			// Every rule is visited for parameter changes; its enabled and severity attributes are
			// compared only in full mode, and only when the saved copy has the rule.
			foreach (XmlNode xnRule in XProfileOrg.SelectNodes("//rule"))
			{
				string ruleGUID = xnRule.SelectSingleNode("@guid").InnerText;
				// Gives a label such as "MyRule (localised activity name)"; parameter rows below
				// extend it with " / " and the parameter label.
				var retRuleName = xnRule.SelectSingleNode("@name").InnerText + " (" + I18N.L10N<WorkflowActivity>((WorkflowActivity) GetItem(ruleGUID), ruleGUID) +")";
				var xnRuleDirty = xprofileFromDirtyProfile.SelectSingleNode("//rule[@guid='" + ruleGUID + "']");
				if (fullCompare && xnRuleDirty != null)
				{
					var xmlValue1 = xnRule.SelectSingleNode("@enabled").InnerText;
					var xmlValue2 = xnRuleDirty.SelectSingleNode("@enabled").InnerText;
					if (!xmlValue1.Equals(xmlValue2))
					{
						var originalState = Misc.BoolFromString(xmlValue1) ? I18N.L10N("i18n_enabled") : I18N.L10N("i18n_disabled");
						var currentState = Misc.BoolFromString(xmlValue2) ? I18N.L10N("i18n_enabled") : I18N.L10N("i18n_disabled");
						yield return new string[] { xnRule.SelectSingleNode("@name").InnerText , retRuleName, originalState, currentState};
					}
					// The severity numbers are turned into names with GetSeverity, so both levels
					// must be defined in Severities.
					xmlValue1 = xnRule.SelectSingleNode("@severity").InnerText;
					xmlValue2 = xnRuleDirty.SelectSingleNode("@severity").InnerText;
					if (!xmlValue1.Equals(xmlValue2))
					{
						yield return new string[] { xnRule.SelectSingleNode("@name").InnerText, retRuleName, GetSeverity(Convert.ToInt32(xmlValue1)).Name, GetSeverity(Convert.ToInt32(xmlValue2)).Name };
					}
				}
				// Parameters are matched per implementation through its internal_id attribute,
				// then by parameter name inside that implementation.
				var xnImpls = xnRule.SelectNodes("implementation");
				if (xnImpls != null && xnImpls.Count > 0)
				{
					var addedParameters = new List<string>();
					foreach (XmlNode impl in xnImpls)
					{
						foreach (XmlNode param in impl.SelectNodes("param"))
						{
							var xmlValue1 = XmlHelper.ValueFromNode<string>(param, "");
							var xmlValue2 = "";
							// If the saved copy lacks the rule, the implementation or the
							// parameter, the lookup throws. The parameter then counts as
							// unchanged.
							try
							{
								xmlValue2 = XmlHelper.ValueFromNode<string>(
									xnRuleDirty.SelectSingleNode("implementation[@internal_id='" + impl.Attributes["internal_id"].Value + "']").SelectSingleNode("param[@name='" + param.SelectSingleNode("@name").InnerText + "']")
									, "");
							}
							catch { xmlValue2 = xmlValue1; }
							
							if (xmlValue1.Equals(xmlValue2))
								continue;
								
							// Parameters typed bool are compared ignoring case, as settings are
							// above.
							if (XmlHelper.GetXmlValue(param, "@type", "").Equals("bool", System.StringComparison.InvariantCultureIgnoreCase))
							{
								if (xmlValue1.Equals(xmlValue2, System.StringComparison.InvariantCultureIgnoreCase))
									continue;
							}
							
							var currentParamName = param.SelectSingleNode("@name").InnerText;
							// A parameter name is reported at most once per rule, even when
							// several implementations of the rule carry it.
							if (addedParameters.Contains(currentParamName))
								continue;
							else
								addedParameters.Add(currentParamName);
							// The implementation's meta text serves as the extension id in the
							// resource key "i18n_extension_{id}_param__{name}".
							string extId = param.ParentNode.SelectSingleNode("meta").InnerText;
							retRuleName = retRuleName + " / " + I18N.L10N(string.Format("i18n_extension_{0}_param__{1}", extId, currentParamName));
							var name = xnRule.SelectSingleNode("@name").InnerText + " / " + string.Format("i18n_extension_{0}_param__{1}", extId, currentParamName);
							yield return new string[] { name, retRuleName, xmlValue1, xmlValue2 };
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Never throws for a missing key or a failed conversion; it returns defaultValue instead.
		/// </summary>
		public T Get<T>(string key, T defaultValue)
		{
			return Get<T>(key, defaultValue, true);
		}

		/// <summary>
		/// Throws when the key is missing or the conversion fails; the missing-key exception
		/// carries only the lower-cased key as its message.
		/// </summary>
		public virtual T Get<T>(string key)
		{
			return Get<T>(key, default(T), false);
		}

		/// <summary>
		/// Returns the stored value as it is, with no variable resolution and no conversion.
		/// </summary>
		public virtual object Get(string key)
		{
			key = key.ToLower();
			if (Settings.ContainsKey(key))
			{
				return Settings[key].Value;
			}
			throw new System.Exception(key);
		}

		/// <summary>
		/// Shared by both typed Get overloads; hasDefaultValue decides whether failures return
		/// defaultValue or propagate.
		/// </summary>
		private T Get<T>(string key, T defaultValue, bool hasDefaultValue)
		{
			key = key.ToLower();
			if (Settings.ContainsKey(key))
			{
				T result;
				try
				{
					// Bool values go through text: any "{{" variables are resolved, then the text
					// is lower-cased and mapped. For example "Yes" becomes "true", and "0" becomes
					// "false", before Convert.ChangeType.
					if (typeof(T) == typeof(bool))
					{
						string s = Settings[key].Value.ToString();
						if (s.Contains("{{"))
							s = ResolveVariables(s, false);
						s = s.ToLowerInvariant().Replace("yes", "true").Replace("1", "true").Replace("no", "false").Replace("0", "false");
						result = (T) Convert.ChangeType(s, typeof(T));
					} else if (Settings[key].Value is string) {
						string sv = (string)Settings[key].Value;
						if (sv.Contains("{{"))
							sv = ResolveVariables(sv, false);
						result = (T) Convert.ChangeType(sv, typeof(T));
					} else {
						// Non-string values must already be of type T; otherwise the cast throws
						// and the catch below decides what happens.
						result = (T) Settings[key].Value;
					}
				} catch(Exception) {
					if (hasDefaultValue)
						return defaultValue;
					// With no default, the conversion exception reaches the caller unchanged.
					throw;
				}

				return result;
			}

			if (hasDefaultValue)
				return defaultValue;
			throw new System.Exception(key);
		}

		/// <summary>
		/// Resolves through the runtime data starting at depth 0; any resolver exception is logged,
		/// and the input comes back unchanged.
		/// </summary>
		public virtual string ResolveVariables(string input, bool isRegExScope = false)
		{
			try
			{
				return MyContainer.RuntimeData.ResolveVariables(input, isRegExScope, 0);
			}
			catch (Exception e)
			{
				Logg.Exc(e);
				return input;
			}
		}

		/// <summary>
		/// Builds a new dictionary from key to raw value; adding or removing settings afterwards
		/// does not change the returned dictionary.
		/// </summary>
		public Dictionary<string, object> GetVariables()
		{
			var variables = new Dictionary<string, object>();
			foreach(KeyValuePair<string, ProfileSetting> setting in this.Settings)
			{
				variables.Add(setting.Key, setting.Value.Value);
			}
			return variables;
		}
		
		/// <summary>
		/// Lower-cases the key. An existing entry keeps its license level, type, regex and help and
		/// only gets the new value. A new entry gets NotProtected, "text", ".*" and a help text
		/// localised from the key as given.
		/// </summary>
		internal void Set(string key, string value)
		{
			if (Settings.ContainsKey(key.ToLower()))
			{
				Settings[key.ToLower()].Value = value;
			}
			else
			{
				Settings.Add(key.ToLower(), new ProfileSetting(LicenseLevel.NotProtected, value, "text", ".*", I18N.L10N(key)));
			}
		}

		/// <summary>
		/// Like the two-argument Set, but it also replaces the license level of an existing entry.
		/// </summary>
		internal void Set(string key, string value, LicenseLevel licLevel)
		{
			if (Settings.ContainsKey(key.ToLower()))
			{
				Settings[key.ToLower()].Value = value;
				Settings[key.ToLower()].LicenseLevel = licLevel;
			}
			else
			{
				Settings.Add(key.ToLower(), new ProfileSetting(licLevel, value, "text", ".*", I18N.L10N(key)));
			}
		}

		/// <summary>
		/// Updates value, license level, type and regex of an existing entry; a new entry gets its
		/// help text from the localised key.
		/// </summary>
		internal void Set(string key, string value, LicenseLevel licLevel, string type, string regex)
		{
			if (Settings.ContainsKey(key.ToLower()))
			{
				Settings[key.ToLower()].Value = value;
				Settings[key.ToLower()].LicenseLevel = licLevel;
				Settings[key.ToLower()].SettingType = type;
				Settings[key.ToLower()].SettingRegEx = regex;
			}
			else
			{
				Settings.Add(key.ToLower(), new ProfileSetting(licLevel, value, type, regex, I18N.L10N(key)));
			}
		}

		/// <summary>
		/// The only overload that stores the given help text instead of deriving it from the key.
		/// </summary>
		internal void Set(string key, string value, LicenseLevel licLevel, string type, string regex, string help)
		{
			if (Settings.ContainsKey(key.ToLower()))
			{
				Settings[key.ToLower()].Value = value;
				Settings[key.ToLower()].LicenseLevel = licLevel;
				Settings[key.ToLower()].SettingType = type;
				Settings[key.ToLower()].SettingRegEx = regex;
				Settings[key.ToLower()].SettingHelp = help;
			}
			else
			{
				Settings.Add(key.ToLower(), new ProfileSetting(licLevel, value, type, regex, help));
			}
		}

		/// <summary>
		/// Accepts any object, which RestoreVariables uses to put back deserialized ints, lists and
		/// other values.
		/// </summary>
		internal void Set(string key, object value)
		{
			if (Settings.ContainsKey(key.ToLower()))
			{
				Settings[key.ToLower()].Value = value;
			}
			else
			{
				Settings.Add(key.ToLower(), new ProfileSetting(LicenseLevel.NotProtected, value, "text", ".*", I18N.L10N(key)));
			}
		}

		/// <summary>
		/// Carries out a recursive search through all composite items to find the requested rule by its GUID.
		/// </summary>
		/// <param name="guid">GUID of the rule to be found</param>
		/// <returns>Workflow rule; <c>null</c> if there is no such GUID present</returns>
		public IWorkflowActivity GetActivity(string guid)
		{
			// Root groups are searched in their stored list order, not in the Id order used by
			// GetItem.
			foreach (WorkflowGroup group in Groups)
			{
				WorkflowActivity wi = null;
				// GetRule scans the whole group and keeps the last match, so the result is
				// whichever matching activity comes last in child order.
				GetRule(group, guid, ref wi);
				if(wi != null && wi.GUID.Equals(guid))
					return wi;
			}
			return null;
		}

		/// <summary>
		/// Carries out a recursive search through all composite items to find the rule
		/// requested by its GUID.
		/// </summary>
		/// <param name="composite">Composite item</param>
		/// <param name="id">GUID of the rule to be found</param>
		/// <param name="rule">found rule</param>
		private void GetRule(WorkflowCompositeItem composite, string id, ref WorkflowActivity rule)
		{
			// Visits every child without stopping early, so a later match overwrites an earlier
			// one. Any child that is not a WorkflowActivity is treated as a composite and searched
			// recursively.
			foreach (var item in composite.Children)
			{
				if (item is WorkflowActivity)
				{
					if ((item as WorkflowActivity).GUID.Equals(id))
						rule = item as WorkflowActivity;
				}
				else
				{
					GetRule(item as WorkflowCompositeItem, id, ref rule);
				}
			}
		}

		/// <summary>
		/// Same search as GetActivity, but returns the concrete WorkflowActivity type for internal
		/// callers.
		/// </summary>
		internal WorkflowActivity GetActivityEx(string guid)
		{
			foreach (WorkflowGroup group in Groups)
			{
				WorkflowActivity wi = null;
				GetRule(group, guid, ref wi);
				if (wi != null && wi.GUID.Equals(guid))
					return wi;
			}
			return null;
		}

		/// <summary>
		/// Carries out a recursive search through all composite items to find the requested activity by its GUID.
		/// </summary>
		/// <param name="guid">GUID of the activity to be found</param>
		/// <returns>Workflow activity; <c>null</c> if there is no such GUID present</returns>
		public WorkflowItem GetItem(string guid)
		{
			// Root groups are visited in Id order; each group is checked itself before its
			// descendants, depth first in sorted child order. The first match wins.
			foreach (WorkflowCompositeItem group in GetRootGroups())
			{
				if (group.GUID.Equals(guid))
					return (WorkflowItem)group;
				var wi = GetItem(guid, group);
				if (wi != null)
					return wi;
			}
			return null;
		}

		/// <summary>
		/// Carries out a recursive search through all composite items to find the implementation with the requested GUID.
		/// </summary>
		/// <param name="id">GUID of the activity to be found</param>
		/// <returns>the activity with its internal ID</returns>
		public object SearchById(string id)
		{
			// Walks the tree like GetItem, but an id may also match an implementation. The result
			// is then the implementation object rather than a WorkflowItem.
			foreach (WorkflowCompositeItem group in GetRootGroups())
			{
				if (group.GUID.Equals(id))
					return (WorkflowItem)group;
				// look at child activities
				var wi = GetItemOrImpl(id,group);
				if (wi != null)
					return wi;
			}
			return null;
		}

		/// <summary>
		/// For each sorted child, checks in order: the child's own GUID, the ids of its
		/// implementations when it is an activity, and then recursion when it is a group or loop.
		/// </summary>
		internal object GetItemOrImpl(string id, WorkflowCompositeItem composite)
		{
			foreach (var item in GetCompositeChildren(composite))
			{
				if (item.GUID.Equals(id))
					return item;
				if (item is IWorkflowActivity)
				{
					var wa = (item as IWorkflowActivity).GetImpl(id);
					if (wa != null)
						return wa;
				}
				if (item is WorkflowGroup || item is WorkflowLoop)
				{
					var wic = GetItemOrImpl(id, (item as WorkflowCompositeItem));
					if (wic != null)
						return wic;
				}
			}
			return null;
		}

		/// <summary>
		/// Recursive part of GetItem; children that are neither groups nor loops are only compared,
		/// never descended into.
		/// </summary>
		internal WorkflowItem GetItem(string guid, WorkflowCompositeItem composite)
		{
			foreach (WorkflowItem item in GetCompositeChildren(composite))
			{
				if (item.GUID.Equals(guid))
					return item;
				if (item is WorkflowGroup || item is WorkflowLoop)
				{
					var wi = GetItem(guid, (WorkflowCompositeItem)item);
					if (wi != null)
						return wi;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns a new Severity with Counter set to 0, so callers can count on it without
		/// touching the shared Severities list. Returns null when the level is not defined.
		/// </summary>
		public Severity GetSeverity(int level)
		{
			foreach (var sev in Severities)
			{
				if (sev.Level == level)
				{
					return new Severity
					{
						Color = sev.Color,
						Counter = 0,
						Level = sev.Level,
						Name = sev.Name
					};
				}
			}
			return null;
		}
		
		/// <summary>
		/// Compares against the localised display name, case-sensitively; returns a fresh copy or
		/// null, as the level overload does.
		/// </summary>
		public Severity GetSeverity(string name)
		{
			foreach (var sev in Severities)
			{
				if (sev.Name == name)
				{
					return new Severity
					{
						Color = sev.Color,
						Counter = 0,
						Level = sev.Level,
						Name = sev.Name
					};
				}
			}
			return null;
		}

		/// <summary>
		/// Sorts a copy of Groups, so the stored list keeps its order. Because it iterates that
		/// copy, callers may remove groups from Groups while enumerating.
		/// </summary>
		public IEnumerable<IWorkflowCompositeItem> GetRootGroups()
		{
			List<WorkflowGroup> groupList = new List<WorkflowGroup>();
			groupList.AddRange(Groups.ToArray());
			groupList.Sort(Compare_WorkflowItems);
			foreach (WorkflowGroup group in groupList)
			{
				yield return group;
			}
		}

		/// <summary>
		/// Compares dotted Ids such as "1.2" and "1.10" segment by segment as numbers, so "1.2"
		/// sorts before "1.10" (2 &lt; 10). A null item sorts before any non-null item.
		/// </summary>
		static int Compare_WorkflowItems(IWorkflowItem item1, IWorkflowItem item2)
		{
			// The invariant culture's NumberFormat is read-only, so a clone is needed before its
			// separator can be changed.
			System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo(System.Globalization.CultureInfo.InvariantCulture.LCID);
			var numberFormatInfo = (System.Globalization.NumberFormatInfo)ci.NumberFormat.Clone();
			
			// enforce numbering with "," as digit seperator, e.g. "1.10.15" ne "1.10"
			numberFormatInfo.NumberDecimalSeparator = ",";
			
			if (item1 == null)
			{
				if (item2 == null)
				{
					return 0; // both are null
				}
				else
				{
					return -1; // "item2" is greater
				}
			}
			else
			{
				if (item2 == null)
				{
					return 1; // "item1" is greater
				}
				else
				{
					// With different Ids but equal numeric segments and equal length (for example
					// "01" and "1"), the loop below finishes and the result is -1.
					if (item1.Id.Equals(item2.Id))
						return 0;
					string[] itemId1 = item1.Id.Split(new string[] { "." }, StringSplitOptions.None);
					string[] itemId2 = item2.Id.Split(new string[] { "." }, StringSplitOptions.None);
					// When item1 has more segments and all shared segments are equal, item1 sorts
					// after: "1.10.15" against "1.10" returns 1.
					if (itemId1.Length > itemId2.Length)
					{
						for (int i = 0; i < itemId2.Length; i++)
						{
							try
							{
								// A segment that does not parse as a number ends the comparison
								// with -1.
								if (Convert.ToSingle(itemId2[i], numberFormatInfo) > Convert.ToSingle(itemId1[i], numberFormatInfo))
									return -1;
								if (Convert.ToSingle(itemId2[i], numberFormatInfo) < Convert.ToSingle(itemId1[i], numberFormatInfo))
									return 1;
							} catch{
								return -1;
							}
						}
						return 1;
					}
					else
					{
						for (int i = 0; i < itemId1.Length; i++)
						{
							try
							{
								if (Convert.ToSingle(itemId2[i], numberFormatInfo) > Convert.ToSingle(itemId1[i], numberFormatInfo))
									return -1;
								if (Convert.ToSingle(itemId2[i], numberFormatInfo) < Convert.ToSingle(itemId1[i], numberFormatInfo))
									return 1;
							} catch {
								return -1;
							}
						}
						return -1;
					}
				}
			}
		}

		/// <summary>
		/// Returns the children sorted by Id from a separate list. Removing items from c.Children
		/// during enumeration, as RemoveWorkflowItem does, therefore does not disturb the loop.
		/// </summary>
		public IEnumerable<IWorkflowItem> GetCompositeChildren(IWorkflowCompositeItem c)
		{
			List<IWorkflowItem> childList = new List<IWorkflowItem>();
			childList.AddRange(c.Children.ToArray());
			childList.Sort(Compare_WorkflowItems);
			foreach (WorkflowItem item in childList)
			{
				yield return item;
			}
		}

		/// <summary>
		/// Does nothing when the GUID is unknown. A root group that matches is removed from Groups,
		/// and the search ends there. Otherwise each root group is searched in turn.
		/// </summary>
		public void RemoveItem(string guid)
		{
			var item = GetItem(guid);
			if (item != null)
			{
				foreach (WorkflowCompositeItem g in GetRootGroups())
				{
					if (g.GUID.Equals(guid))
					{
						Groups.Remove(g as WorkflowGroup);
						break;
					} 
					RemoveWorkflowItem(g, guid);
				}
			}
		}

		/// <summary>
		/// Removes the first matching child of this composite and stops looking in it; composite
		/// children are searched recursively before the next sibling.
		/// </summary>
		private void RemoveWorkflowItem(WorkflowCompositeItem composite, string guid)
		{
			foreach (var item in GetCompositeChildren(composite))
			{
				if (item.GUID.Equals(guid))
				{
					composite.Children.Remove(item);
					break;
				}
				if (item is WorkflowCompositeItem)
				{
					RemoveWorkflowItem(item as WorkflowCompositeItem, guid);
				}
			}
		}

		/// <summary>
		/// Loops and child groups are added to parent as soon as enumeration starts, while rules
		/// are only yielded for the caller to add. Children therefore arrive in the order loops,
		/// groups, then rules; lookups later sort them by Id.
		/// </summary>
		public IEnumerable<WorkflowActivity> LoadCompositeChildren(XmlNode groupNode, WorkflowCompositeItem parent)
		{
			foreach (XmlNode loopNode in groupNode.SelectNodes("loop"))
			{
				WorkflowLoop wl = LoadLoop(loopNode);
				parent.Children.Add(wl);
				wl.Parent = parent;
				wl = null;
			}
			foreach (XmlNode childGroupNode in groupNode.SelectNodes("group"))
			{
				WorkflowGroup wg = LoadGroup(childGroupNode);
				parent.Children.Add(wg);
				wg.Parent = parent;
				wg = null;
			}
			foreach (XmlNode rule in groupNode.SelectNodes("rule"))
			{
				var wi = new WorkflowActivity();
				wi.RuntimeData = MyContainer.RuntimeData;
				wi.ProfileData = this;
				// _loopContextCounter carries the current loop nesting depth into each rule being
				// loaded.
				wi.LoadFromXml(rule, _loopContextCounter);
				wi.Parent = parent;
				yield return wi;
			}
		}

		/// <summary>
		/// Reads the group's own attributes from the local node; a linked_to value "file|guid"
		/// makes its children come from that group in another profile file.
		/// </summary>
		private WorkflowGroup LoadGroup(XmlNode g)
		{
			var wg = new WorkflowGroup();
			wg.RuntimeData = MyContainer.RuntimeData;
			wg.ProfileData = this;
			wg.LoadFromXml(g, _loopContextCounter);
			XmlNode actualNode = g;
			XmlNode linkedCheckNode = g.SelectSingleNode("linked_to");
			string linked = "";
			if (linkedCheckNode != null)
				linked = linkedCheckNode.InnerText;
			if (!string.IsNullOrEmpty(linked))
			{
				XmlDocument xDocLinked = new XmlDocument();
				try
				{
					// For "shared.xml|abc", GetProfilePath resolves "shared.xml" against this
					// profile's folder, and the group with guid "abc" is looked up in that file.
					var profilepath = GetProfilePath(linked.Split(new char[] { '|' })[0]);
					xDocLinked.Load(profilepath);
					linkedCheckNode = xDocLinked.SelectSingleNode("//group[@guid='" + linked.Split(new char[] { '|' })[1] + "']");
					if (linkedCheckNode == null)
						throw new Exception("External Group not found.");
					actualNode = linkedCheckNode;
					// The linked file's resources are registered so that texts of the borrowed
					// items can be localised.
					this.LoadResourcesFromLinkedProfile(profilepath, false);
				}
				catch (Exception xe)
				{
					// If the link cannot be resolved, the error is logged and the children are
					// loaded from the local node instead.
					Logg.Error("Could not load item referenced in " + linked);
					Logg.Exc(xe);
				}
			}
			foreach (WorkflowActivity wi in this.LoadCompositeChildren(actualNode, wg))
				wg.Children.Add(wi);
			// Whenever linked_to is set, even when the link failed, every descendant gets new
			// GUIDs. Several profiles can then link the same group without their ids colliding.
			if (!string.IsNullOrEmpty(linked))
				this.ReGUID(wg);
			return wg;
		}

		
		/// <summary>
		/// Builds a loop the same way LoadGroup builds a group, resolving linked_to the same way.
		/// The chosen node must carry foreach and initrule attributes.
		/// </summary>
		private WorkflowLoop LoadLoop(XmlNode g)
		{
			var wl = new WorkflowLoop();
			wl.RuntimeData = MyContainer.RuntimeData;
			wl.ProfileData = this;
			wl.LoadFromXml(g, _loopContextCounter);
			// The loop itself is loaded at the outer depth; everything inside it is loaded one
			// level deeper until the counter is decremented again below.
			_loopContextCounter++;
			XmlNode actualNode = g;
			XmlNode linkedCheckNode = g.SelectSingleNode("linked_to");
			string linked = "";
			if (linkedCheckNode != null)
				linked = linkedCheckNode.InnerText;
			if (!string.IsNullOrEmpty(linked))
			{
				XmlDocument xDocLinked = new XmlDocument();
				try
				{
					var profilepath = GetProfilePath(linked.Split(new char[] { '|' })[0]);
					xDocLinked.Load(profilepath);
					linkedCheckNode = xDocLinked.SelectSingleNode("//loop[@guid='" + linked.Split(new char[] { '|' })[1] + "']");
					if (linkedCheckNode == null)
						throw new Exception("External Loop not found.");
					actualNode = linkedCheckNode;
					this.LoadResourcesFromLinkedProfile(profilepath, false);
				}
				catch (Exception xe)
				{
					Logg.Error("Could not load item referenced in " + linked);
					Logg.Exc(xe);
				}
			}
			foreach (WorkflowActivity wi in LoadCompositeChildren(actualNode, wl))
				wl.Children.Add(wi);
			// Read from the linked node when the link resolved, so a linked loop takes its
			// iteration expression and init activity from the other file.
			wl.ForEach = actualNode.Attributes["foreach"].Value;
			wl.InitActivity = actualNode.Attributes["initrule"].Value;
			_loopContextCounter--;
			if (!string.IsNullOrEmpty(linked))
				this.ReGUID(wl);
			return wl;
		}

		/// <summary>
		/// Gives every descendant of comp a new GUID, recursing into nested composites first; comp
		/// keeps its own GUID. References between siblings at the same level are rewritten through
		/// an old-to-new map.
		/// </summary>
		internal void ReGUID(IWorkflowCompositeItem comp)
		{
			Dictionary<string, string> dGuids = new Dictionary<string, string>();
			foreach (IWorkflowItem wc in comp.Children)
			{
				if (wc is IWorkflowCompositeItem)
					ReGUID(wc as IWorkflowCompositeItem);
				var newGuid = System.Guid.NewGuid().ToString();
				try
				{
					// A duplicate old GUID makes Add throw, which is ignored; the first mapping is
					// kept.
					if (!string.IsNullOrEmpty(wc.GUID)) // some constructions use these GUIDs as references, so we memorize them here
						dGuids.Add(wc.GUID, newGuid);
				} catch { }
				wc.GUID = newGuid; // set new GUID
				if (wc is IWorkflowActivity)
				{
					// When the loop's init activity is re-GUIDed, InitActivity follows it to the
					// new GUID.
					if (comp is WorkflowLoop && (wc as IWorkflowActivity).IsLoopInit)
					{
						(comp as WorkflowLoop).InitActivity = wc.GUID;
					}
					Dictionary<string, string> dImplGuids = new Dictionary<string, string>();
					// Each implementation gets a new InternalId and points to its activity's new
					// GUID; the map only covers implementations of this one activity.
					foreach (var wa in ((wc as IWorkflowActivity).Implementations.Values).ToList())
					{
						var newImplGuid = System.Guid.NewGuid().ToString();
						try
						{
							if (!string.IsNullOrEmpty(wa.InternalId)) // some constructions use these GUIDs as references, so we memorize them here
								dImplGuids.Add(wa.InternalId, newImplGuid);
						} catch { }
						wa.InternalId = newImplGuid; // set new GUID
						wa.RuleGUID = wc.GUID;
					}
					// Next/previous links between implementations are rewritten only when they
					// point to an implementation of the same activity.
					foreach (var wa in ((wc as IWorkflowActivity).Implementations.Values).ToList())
					{
						if (!string.IsNullOrEmpty(wa.NextImpl) && dImplGuids.ContainsKey(wa.NextImpl))
							wa.NextImpl = dImplGuids[wa.NextImpl];
						if (!string.IsNullOrEmpty(wa.PreviousImpl) && dImplGuids.ContainsKey(wa.PreviousImpl))
							wa.PreviousImpl = dImplGuids[wa.PreviousImpl];
					}
				}
			}
			// Only sibling links at this level are remapped; links to items at other levels keep
			// their old GUIDs.
			foreach (IWorkflowItem child in comp.Children)
			{
				if (!string.IsNullOrEmpty(child.NextItem) && dGuids.ContainsKey(child.NextItem))
					child.NextItem = dGuids[child.NextItem];
				if (!string.IsNullOrEmpty(child.PreviousItem) && dGuids.ContainsKey(child.PreviousItem))
					child.PreviousItem = dGuids[child.PreviousItem];
				if (child.DependsOn.Count > 0)
				{
					// Only the first DependsOn entry is rewritten, and only in the form
					// "[*]<guid>[text]...".
					if (child.DependsOn[0].StartsWith("[*]"))
					{
						var dependsOnEntry = child.DependsOn[0];
						// For "[*]abc[text]xyz" the extracted GUID is "abc"; the entry must
						// contain "[text]" after the GUID.
						var itemGuid = dependsOnEntry.Substring("[*]".Length, dependsOnEntry.IndexOf("[text]")-"[*]".Length);
						if (dGuids.ContainsKey(itemGuid))
						{
							child.DependsOn[0] = child.DependsOn[0].Replace(itemGuid, dGuids[itemGuid]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true when childGUID appears anywhere below item; item's own GUID is not
		/// compared.
		/// </summary>
		internal bool ContainsChild(IWorkflowCompositeItem item, string childGUID)
		{
			foreach (var child in GetCompositeChildren(item))
			{
				if (child.GUID.Equals(childGUID))
					return true;
				if (child is WorkflowActivity)
					continue;
				var wi = GetItem(childGUID, (WorkflowCompositeItem)child);
				if (wi != null)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Throws when the rule is unknown, and only logs when the maker-protected flag is set. A
		/// paramIndex of -1 targets every implementation; any other value targets only the
		/// implementation with that key.
		/// </summary>
		public void SetActionParam(string ruleGUID, int paramIndex, string paramName, object value, bool isAdvancedMode)
		{
			var wi = GetActivity(ruleGUID);
			if (wi == null)
			{
				throw new Exception(I18N.L10N("i18n_rule_not_found") + ruleGUID);
			}
			if (IsProtected_ZALVAVIA)
			{
				Logg.Error("Could not set rule parameter because profile is protected: " + paramName + " in " + ruleGUID);
				return;
			}
			foreach (var impl in wi.Implementations)
			{
				if (!impl.Value.ActionParameters.ContainsKey(paramName))
					continue;
				var ap = impl.Value.ActionParameters[paramName];
				// Parameters that are not edit-enabled are never changed. Advanced mode only makes
				// the skip produce an error log instead of passing silently.
				if (!ap.IsUserEditEnabled && !isAdvancedMode)
					continue;
				if (paramIndex != -1 && impl.Key != paramIndex)
					continue;
				if (!ap.IsUserEditEnabled)
				{
					Logg.Error("Could not set rule parameter because parameter is not edit enabled: " + paramName + " in " + ruleGUID);
					continue;
				}
				ap.Value = value;
			}
		}

		/// <summary>
		/// Appends settings, severities and backbone definitions to the root of XProfile;
		/// SaveProfile and GetProfileReport both rely on it.
		/// </summary>
		private void SaveSettings(bool updateResX)
		{
			XmlNode xnProfile = XProfile.DocumentElement;
			XmlNode xnSettings = xnProfile.AppendChild(XmlHelper.Child(XProfile, "settings", ""));
			string profileName = (new FileInfo(FullName)).Name;
			// Strips the last extension: "My.profile.xml" gives "My.profile".
			profileName = profileName.Contains(".")? profileName.Substring(0,profileName.LastIndexOf(".")): profileName;
			
			// Copied into a SortedDictionary so settings are written in key order, which keeps
			// saved files stable.
			var SortedSettings = new SortedDictionary<string, ProfileSetting>();
			foreach (KeyValuePair<string, ProfileSetting> setting in Settings)
			{
				SortedSettings.Add(setting.Key, setting.Value);
			}
			foreach (KeyValuePair<string, ProfileSetting> setting in SortedSettings)
			{
				// This excludes everything stored as NotProtected: the built-in path entries, the
				// "_[DEFAULT]_" shadows, the "[checksum]" entries and the custom-data entries.
				if (setting.Value.LicenseLevel.Equals(LicenseLevel.NotProtected))
				{
					// do not add variables from the backbone!
					continue;
				}
				XmlNode variable = xnSettings.AppendChild(XmlHelper.Child(XProfile, "setting", XmlHelper.ReplaceNonXmlChars(setting.Value.Value.ToString())));
					XmlHelper.Append(XProfile, variable, "@name", setting.Key);
					XmlHelper.Append(XProfile, variable, "@license_level", setting.Value.LicenseLevel.ToString());
					XmlHelper.Append(XProfile, variable, "@regex", setting.Value.SettingRegEx.ToString());
					XmlHelper.Append(XProfile, variable, "@type", setting.Value.SettingType.ToString());
					
				if (updateResX)
					UpdateResxData(profileName, setting.Key, string.IsNullOrEmpty(setting.Value.SettingHelp) ? setting.Key : setting.Value.SettingHelp, null);
			}

			// add severity levels
			XmlNode xnSeverities = xnProfile.AppendChild(XmlHelper.Child(XProfile, "severities", ""));
			xnSeverities.Attributes.Append(XmlHelper.Attr(XProfile, "default_color", DefaultColor));
			foreach (Severity severity in this.Severities)
			{
				XmlNode xnSeverity = xnSeverities.AppendChild(XmlHelper.Child(XProfile, "severity", ""));
				XmlHelper.Append(XProfile, xnSeverity, "@level", severity.Level.ToString());
				Guid guid;
				// Severity names are stored in the file as a GUID key. A missing or non-GUID key
				// is replaced with a new GUID on the shared Severity object, and the display name
				// goes into the resx under "i18n_severity_<guid>".
				if (string.IsNullOrEmpty(severity.I18N) || !Guid.TryParse(severity.I18N, out guid))
					severity.I18N = Guid.NewGuid().ToString();
				XmlHelper.Append(XProfile, xnSeverity, "@name", severity.I18N);
				XmlHelper.Append(XProfile, xnSeverity, "@reportcolor", severity.Color);
				if (updateResX)
					UpdateResxData(profileName, "i18n_severity_" + severity.I18N, XmlHelper.ReplaceNonXmlChars(severity.Name), null);
			}
			XmlNode xnBackboneVersions = xnProfile.AppendChild(XmlHelper.Child(XProfile, "definitions", ""));
			foreach (KeyValuePair<string, BackboneDefinition> version in this.BackboneDefinitions)
			{
				// Only definitions the loaded profile itself listed (IsAllowed) are written back.
				if (!version.Value.IsAllowed)
				{
					continue;
				}
				XmlNode variable = xnBackboneVersions.AppendChild(XmlHelper.Child(XProfile, "version", ""));
				XmlHelper.Append(XProfile, variable, "@id", version.Key);
				XmlHelper.Append(XProfile, variable, "@versionno", version.Value.Version.ToString());
				XmlHelper.Append(XProfile, variable, "@description", XmlHelper.ReplaceNonXmlChars(version.Value.Description));
				XmlHelper.Append(XProfile, variable, "@naming_mode", version.Value.IsStrictNaming ? "strict" : "");
				if (!string.IsNullOrEmpty(version.Value.NamingFile))
				{
					XmlHelper.Append(XProfile, variable, "@naming_file", version.Value.NamingFile);
				}
			}
		}

		/// <summary>
		/// Puts the CustomData markup under resx/custom, creating resx as the root's first child
		/// when it is missing. CustomData must be a well-formed XML fragment, or the InnerXml
		/// assignment throws.
		/// </summary>
		private void SaveCustomData()
		{
			XmlNode xnRes = XProfile.SelectSingleNode("//resx");
			if (xnRes == null)
			{
				xnRes = XProfile.DocumentElement.PrependChild(XmlHelper.Child(XProfile, "resx", ""));

			}
			XmlNode xnCustom = xnRes.AppendChild(XmlHelper.Child(XProfile, "custom", ""));
			xnCustom.InnerXml = this.CustomData;
		}

		private static object _lock = new object();

		/// <summary>
		/// Rebuilds XProfile from the in-memory model instead of editing the loaded document, then
		/// writes it to file. Encrypted profiles are refused before anything changes.
		/// </summary>
		public void SaveProfile(string file, bool resolveLinkedTo, bool updateResX, bool switchToSavedProfile = true)
		{
			if (this.IsEncrypted)
				throw new Exception("Cannot save encrypted profiles");
			XProfile = new XmlDocument();
			XmlNode xnProfile = XProfile.AppendChild(XProfile.CreateElement("profile"));
			XmlHelper.Append(XProfile, xnProfile, "@name", this.Name);
			XProfile.InsertBefore(XProfile.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.HeaderName, "yes"), XProfile.DocumentElement);
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@name", this.Name));
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@format", this.Format));
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@version", this.ProfileVersion));
			
			if (!string.IsNullOrEmpty(this.ProfileId))
				XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@profile_id", this.ProfileId));
			
			if (!string.IsNullOrEmpty(this.Picture))
				XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@picture", this.Picture));
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@show_in_browser", this.ShowInBrowser.ToString()));
			
			// Must run after the root element exists; SaveSettings may also create the resx node
			// through UpdateResxData, which SaveCustomData then reuses.
			SaveSettings(updateResX);
			SaveCustomData();
			// Root groups are written in Id order; each group writes its own subtree.
			foreach (WorkflowGroup group in GetRootGroups())
			{
				group.SaveToXml(xnProfile, resolveLinkedTo, updateResX);
			}
			try
			{
				XmlHelper.SaveXml(XProfile, file);
				if (switchToSavedProfile)
					XProfileOrg = XProfile; // set to original to update original profile content
			}
			catch(Exception e)
			{
				Logg.Error("Error saving profile " + file);
				Logg.Exc(e);
				throw e;
			}
			
		}
		
		/// <summary>
		/// Same as the four-argument overload with resolveLinkedTo set to false.
		/// </summary>
		public void SaveProfile(string file, bool updateResX, bool switchToSavedProfile = true)
		{
			this.SaveProfile(file, false, updateResX, switchToSavedProfile);
		}

		/// <summary>
		/// Current loop nesting depth while the tree is being built; LoadLoop raises and lowers it,
		/// UpdateLoopContextCounter lets callers adjust it, and LoadProfile resets it to 0.
		/// </summary>
		int _loopContextCounter = 0;
		string _cultureInProfile;

		/// <summary>
		/// Decryption, the signature and license checks, the serial-number check, the backbone
		/// license check and group loading all throw to the caller. Resources, custom enums,
		/// settings, backbone definitions, naming files and severities are only logged on failure.
		/// </summary>
		public void LoadProfile(string profile, bool forceResourceStreamReload = true)
		{
			_loopContextCounter = 0;
			XProfile = CheckLicenseAndDecrypt(profile);
			XProfile.PreserveWhitespace = true;
			
			// Both properties point at the same document until a save or report replaces XProfile.
			XProfileOrg = XProfile;  // save original profile (for DiffReport)
			try
			{
				LoadResources(profile, forceResourceStreamReload);
			}
			catch (Exception e)
			{
				Logg.Error("Error loading resources");
				Logg.Exc(e);
			}
			try
			{
				this.LoadCustomEnums();
			}
			catch (Exception e)
			{
				Logg.Error("Error loading custom enums for profile");
				Logg.Exc(e);
			}
			// A "licenses" custom enumeration requires at least one entry to pass CheckSerialNo
			// unless the license grants the encrypted-profiles feature; an empty list fails.
			if (this.CustomEnums != null && this.CustomEnums.ContainsKey("licenses") 
				&& !EngineContainer.LicenseData.GetLicenseValue("lickey_workfloweditor_encryptedprofiles").BoolFromString())
			{
				bool licValid = false;
				foreach (var snEntry in this.CustomEnums["licenses"]) // list of serial numbers with the syntax EntryName|SN
				{
					licValid = EngineContainer.LicenseData.CheckSerialNo(snEntry);
					if (licValid)
						break;
				}
				if (!licValid)
					throw new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_wrong_sn"));
			}
			// The root @name attribute, when present, overrides the name derived from the file.
			Name = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@name", this.Name);
			Format = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@format", "");
			ProfileId = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@profile_id", "");
			// A missing version reads as "1.0", and a missing show_in_browser as true.
			ProfileVersion = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@version", "1.0");
			Picture = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@picture", "");
			ShowInBrowser = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@show_in_browser", "true").BoolFromString();
			
			try
			{
				LoadSettings();
			}
			catch (Exception e)
			{
				Logg.Error("Error profile settings");
				Logg.Exc(e);
			}
			
			try
			{
				LoadBackboneDefinitions();
			}
			catch (Exception e)
			{
				Logg.Error("Error loading backbone definitions");
				Logg.Exc(e);
			}
			// Runs after LoadSettings and LoadBackboneDefinitions because it reads p_ settings and
			// the loaded definitions; unlike those steps it is allowed to throw.
			CheckLicensedBackbones();
			
			try
			{
				LoadNamingFilesEmbedded();
			}
			catch (Exception e)
			{
				Logg.Error("Error loading embedded naming config");
				Logg.Exc(e);
			}
			// Only group elements directly under the root become root groups; nested ones are
			// built by LoadGroup.
			foreach (XmlNode group in XProfile.SelectNodes("//profile/group"))
			{
				if (group.Name.Equals("group"))
					Groups.Add(LoadGroup(group));
			}
			try
			{
				// Severities are loaded only after the group tree, so they are not available while
				// groups and rules are being built.
				LoadSeverities();
			}
			catch (Exception e)
			{
				Logg.Error("Error loading profile severities");
				Logg.Exc(e);
			}
		}

		/// <summary>
		/// An embedded resx/root is written as UTF-8 into a memory stream and registered under the
		/// file name with its extension; the culture defaults to "en-US". Resources of the based_on
		/// profile, or of the file's own base name, are loaded afterwards.
		/// </summary>
		private void LoadResources(string profile, bool forceReload = true)
		{
			bool ownResx = false;
			if (this.XProfile.SelectSingleNode("//resx/root") != null)
			{
				XmlNode xnResource = this.XProfile.SelectSingleNode("//resx");
				var ms = new MemoryStream();
				var ss = new StreamWriter(ms, System.Text.Encoding.UTF8);
				ss.Write(xnResource.OuterXml);
				ss.Flush();
				_cultureInProfile = "";
				if (xnResource.Attributes["culture"] != null)
					_cultureInProfile = xnResource.Attributes["culture"].Value;
				if (string.IsNullOrEmpty(_cultureInProfile))
					_cultureInProfile = "en-US";
				I18N.LoadCustomResourceFromStream(new FileInfo(profile).Name, ms, _cultureInProfile, forceReload);
				this.Name = I18N.L10N(new FileInfo(profile).Name);
				ownResx = true;
			}
			var basedOnProfile = XmlHelper.GetXmlValue(XProfile.DocumentElement, "@based_on", "");
			if (!string.IsNullOrEmpty(basedOnProfile))
			{
				this.BasedOnProfile = basedOnProfile;
				// The second argument is true only when the profile has no embedded resx of its
				// own.
				I18N.LoadCustomResources(basedOnProfile, !ownResx);
			} 
			else
			{
				basedOnProfile = (new FileInfo(profile)).Name;
				basedOnProfile = basedOnProfile.Contains(".") ? basedOnProfile.Substring(0, basedOnProfile.LastIndexOf(".")) : basedOnProfile;
				I18N.LoadCustomResources(basedOnProfile, !ownResx);
			}
		}

		/// <summary>
		/// Loads the linked file a second time and registers its resources the same way, but leaves
		/// Name untouched; the base-name resources are always loaded by the extension-less file
		/// name.
		/// </summary>
		public void LoadResourcesFromLinkedProfile(string profile, bool forceReload = true)
		{
			bool ownResx = false;
			XmlDocument xDocLinked = new XmlDocument();
			xDocLinked.Load(profile);
			if (xDocLinked.SelectSingleNode("//resx/root") != null)
			{
				XmlNode xnResource = xDocLinked.SelectSingleNode("//resx");
				var ms = new MemoryStream();
				var ss = new StreamWriter(ms, System.Text.Encoding.UTF8);
				ss.Write(xnResource.OuterXml);
				ss.Flush();
				string culture = "";
				if (xnResource.Attributes["culture"] != null)
					culture = xnResource.Attributes["culture"].Value;
				if (string.IsNullOrEmpty(culture))
					culture = "en-US";
				I18N.LoadCustomResourceFromStream(new FileInfo(profile).Name, ms, culture, forceReload);
				ownResx = true;
			}
			var linkedProfileName = (new FileInfo(profile)).Name;
			linkedProfileName = linkedProfileName.Contains(".") ? linkedProfileName.Substring(0, linkedProfileName.LastIndexOf(".")) : linkedProfileName;
			I18N.LoadCustomResources(linkedProfileName, !ownResx);
		}

		/// <summary>
		/// Makes sure XProfile has a resx section, seeded from the en-US template in the config
		/// Resources folder, then adds or updates one data entry. resxType is not read here.
		/// </summary>
		internal void UpdateResxData(string resxType, string i18n, string l10n, string note = null)
		{
			var path = System.IO.Path.Combine(Config.ConfigPath, @"Resources");
			DirectoryInfo di = new DirectoryInfo(path);
			var resxTemplate = new XmlDocument();
			resxTemplate.Load(Path.Combine(path, "ZALVAVIA.Automator.Template.en-US.resources.resx"));
			if (XProfile.SelectSingleNode("//resx") == null)
			{
				var xnRes = XProfile.DocumentElement.PrependChild(XmlHelper.Child(XProfile, "resx", ""));
				xnRes.AppendChild(XProfile.ImportNode(resxTemplate.DocumentElement, true));
			}
			var xnResx = XProfile.SelectSingleNode("//resx/root");
			// The lookup searches the whole document for a data element with that name, not just
			// the resx root.
			var xnData = xnResx.SelectSingleNode(string.Format("//data[@name='{0}']", i18n));
			if (xnData == null)
			{
				var xnNew = XmlHelper.Append(XProfile, xnResx, "data", "");
				xnNew.AppendChild(XmlHelper.Child(XProfile, "value", l10n));
				xnNew.AppendChild(XmlHelper.Child(XProfile, "comment", note != null ? note : ""));
				xnNew.Attributes.Append(XmlHelper.Attr(XProfile, "name", i18n));
				xnNew.Attributes.Append(XmlHelper.Attr(XProfile, "xml:space", "preserve"));
			}
			else
			{
				// An existing entry only gets its value replaced when the text differs; its
				// comment stays as it was.
				if (!xnData.SelectSingleNode("value").InnerText.Equals(l10n))
				{
					xnData.SelectSingleNode("value").InnerText = l10n;
				}
			}
		}

		/// <summary>
		/// Replaces XProfile with a report document and fills it in. The XML is saved as
		/// "Report_&lt;profile file name&gt;" in reportLocation, which must already exist, and then
		/// transformed to HTML.
		/// </summary>
		public void GetProfileReport(string reportLocation, bool isExtendedReport = false, bool includeDisabledSections = false)
		{
			if (!Directory.Exists(reportLocation))
				throw new Exception(reportLocation + " does not exist!");

			XProfile = new XmlDocument();
			XmlNode xnProfile = XProfile.AppendChild(XProfile.CreateElement("ProfileReport"));
			XmlHelper.Append(XProfile, xnProfile, "@name", this.Name);
			XProfile.InsertBefore(XProfile.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.HeaderName, "yes"), XProfile.DocumentElement);
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@format", this.Format));
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "@version", this.ProfileVersion));
			XProfile.DocumentElement.Attributes.Append(XmlHelper.Attr(XProfile, "extended_report", isExtendedReport.ToString()));
			SaveSettings(false);
			
			// Setting names become their localised texts; names without a usable resource are left
			// as they are.
			foreach (XmlNode n in XProfile.SelectNodes("//settings/setting"))
			{
				try
				{
					n.Attributes["name"].Value = I18N.L10N(n.Attributes["name"].Value);
				} catch { }
			}
			
			foreach (XmlNode n in XProfile.SelectNodes("//severities/severity"))
			{
				try
				{
					// Turns the stored GUID key of each severity back into its display name.
					n.Attributes["name"].Value = I18N.L10N("i18n_severity_" + n.Attributes["name"].Value);
				} catch { }
			}
			
			foreach (WorkflowGroup group in GetRootGroups())
			{
				// Linked items are written resolved, and resx data is not touched while building
				// the report.
				group.SaveToXml(xnProfile, true, false);
			}
			if (!string.IsNullOrEmpty(BasedOnProfile))
				XProfile.DocumentElement.SetAttribute("@based_on".Replace("@", ""), BasedOnProfile);

			foreach (XmlNode n in XProfile.SelectNodes("//group|//loop"))
			{
				var guid = n.Attributes["guid"].Value;
				n.AppendChild(XProfile.CreateElement("help")).InnerText = I18N.L10N(string.Format("i18n_item_{0}_name", guid));
				// The full name joins ancestor names with " / ", for example "Root / Sub / Loop".
				n.AppendChild(XProfile.CreateElement("fullname")).InnerText = GetFullGroupName((IWorkflowCompositeItem)(object)GetItem(guid));
			}
			foreach (XmlNode n in XProfile.SelectNodes("//rule"))
			{
				var guid = n.Attributes["guid"].Value;
				var shortText = I18N.L10N(string.Format("i18n_rule_{0}_shorttext", guid));
				n.AppendChild(XProfile.CreateElement("shorttext")).InnerText = shortText;
				var l10n = I18N.L10N(string.Format("i18n_rule_{0}_help", guid));
				// Help text is left empty when it equals the short text, so the report does not
				// show it twice.
				n.AppendChild(XProfile.CreateElement("help")).InnerText = l10n.Equals(shortText) ? "" : l10n;
				// Every rule's severity level must exist in Severities so its colour and name can
				// be added.
				n.Attributes.Append(XmlHelper.Attr(XProfile, "reportcolor", GetSeverity(Convert.ToInt32(n.Attributes["severity"].Value)).Color));
				n.Attributes.Append(XmlHelper.Attr(XProfile, "levelname", GetSeverity(Convert.ToInt32(n.Attributes["severity"].Value)).Name));
			}
			foreach (XmlNode n in XProfile.SelectNodes("//implementation"))
			{
				n.AppendChild(XProfile.CreateElement("help")).InnerText = I18N.L10N(string.Format("i18n_extension_{0}", n.SelectSingleNode("meta[@name='id']").InnerText));
				n.AppendChild(XProfile.CreateElement("lickey")).InnerText = GetExtensionLicense(n.SelectSingleNode("meta[@name='id']").InnerText);
			}
			string tempName = Path.Combine(reportLocation, "Report_" + Path.GetFileName(this.FullName));
			try
			{
				if (!includeDisabledSections)
				{
					// Each query is repeated until it finds nothing, so no element with
					// enabled='false' (and, below, visible='false') is left when the file is
					// saved. A failed removal is ignored.
					while (true)
					{
						XmlNodeList xnlDis = XProfile.SelectNodes("//*[@enabled='false']");
						if (xnlDis.Count == 0)
							break;
						foreach (XmlNode n in xnlDis)
						{
							try
							{
								n.ParentNode.RemoveChild(n);
							}
							catch { }
						}
					}
					while (true)
					{
						XmlNodeList xnlHidden = XProfile.SelectNodes("//*[@visible='false']");
						if (xnlHidden.Count == 0)
							break;
						foreach (XmlNode n in xnlHidden)
						{
							try
							{
								n.ParentNode.RemoveChild(n);
							}
							catch { }
						}
					}
				}
				XmlHelper.SaveXml(XProfile, tempName);
			}
			catch (Exception e)
			{
				Logg.Error("Error saving profile report");
				Logg.Exc(e);
				throw e;
			}
			// The HTML is produced from the same filtered XML that was just saved.
			XmlHelper.TransformToHtml(XProfile, tempName, System.IO.Path.Combine(Path.Combine(Config.ConfigPath, "Styles"), @"eValidator5ProfileReport.xslt"));
		}

		/// <summary>
		/// An empty name counts group, rule, loop and check elements together; any other value is
		/// used as an element name in "//name". Both run against the current XProfile.
		/// </summary>
		public int GetItemsCount(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return XProfile.SelectNodes("//group").Count + XProfile.SelectNodes("//rule").Count + XProfile.SelectNodes("//loop").Count + XProfile.SelectNodes("//check").Count;
			}
			return XProfile.SelectNodes("//" + name).Count;
		}

		/// <summary>
		/// Adds p_name first. Settings whose name starts with "r_" go to the runtime data; every
		/// other one is stored with its level, type and regex, plus a NotProtected
		/// "&lt;name&gt;_[DEFAULT]_" copy of the loaded value.
		/// </summary>
		public void LoadSettings()
		{
			Settings.Add("p_name", new ProfileSetting(LicenseLevel.NotProtected, this.Name, "text", ".*", ""));
			foreach (XmlNode xnSetting in XProfile.SelectNodes("//profile/settings/setting"))
			{
				string settingName = xnSetting.SelectSingleNode("@name").InnerText;
				if (settingName.StartsWith("r_"))
					MyContainer.RuntimeData.Set(xnSetting.SelectSingleNode("@name").InnerText, XmlHelper.ValueFromNode<string>(xnSetting, ""));
				else
				{
					// A missing license_level attribute gives default(LicenseLevel); type and
					// regex fall back to "text" and ".*".
					Set(xnSetting.SelectSingleNode("@name").InnerText, XmlHelper.ValueFromNode<string>(xnSetting, ""),
					XmlHelper.ValueFromNode<LicenseLevel>(xnSetting.SelectSingleNode("@license_level"), default(LicenseLevel)),
					XmlHelper.ValueFromNode<string>(xnSetting.SelectSingleNode("@type"), "text"),
					XmlHelper.ValueFromNode<string>(xnSetting.SelectSingleNode("@regex"), ".*")
					);
					Set(xnSetting.SelectSingleNode("@name").InnerText + "_[DEFAULT]_", XmlHelper.ValueFromNode<string>(xnSetting, ""),
					LicenseLevel.NotProtected,
					XmlHelper.ValueFromNode<string>(xnSetting.SelectSingleNode("@type"), "text"),
					XmlHelper.ValueFromNode<string>(xnSetting.SelectSingleNode("@regex"), ".*")
					);
				}
			}
		}

		/// <summary>
		/// Counts enabled items with ProgressAnchor above -1. For a root group with an anchor, a
		/// child loop with an anchor and two anchored rules inside the loop, the count is 2,
		/// because an anchored composite is counted instead of being descended into.
		/// </summary>
		internal int GetProgressAnchorCount()
		{
			int anchorCount = 0;
			foreach (WorkflowGroup group in GetRootGroups())
			{
				if (group.ProgressAnchor > -1 && group.IsEnabled)
					anchorCount = anchorCount + 1;
				anchorCount = anchorCount + GetProgressAnchorCount(group);
			}
			return anchorCount;
		}

		/// <summary>
		/// Root groups are always searched below; nested composites are searched only when they are
		/// not themselves counted, and activities never are.
		/// </summary>
		private int GetProgressAnchorCount(WorkflowCompositeItem g)
		{
			int anchorCount = 0;
			if (g.Children == null)
				return 0;
			foreach (WorkflowItem wi in g.Children)
			{
				if (wi.ProgressAnchor > -1 && wi.IsEnabled)
					anchorCount = anchorCount + 1;
				else if (!(wi is WorkflowActivity))
					anchorCount = anchorCount + GetProgressAnchorCount(wi as WorkflowCompositeItem);
			}
			return anchorCount;
		}

		/// <summary>
		/// Throws on the first enabled rule whose implementation meta fails CheckExtensionLicense;
		/// disabled groups, loops and rules are not checked.
		/// </summary>
		private void CheckEnabledRules(XmlNode n)
		{
			foreach (XmlNode ruleMeta in n.SelectNodes("rule[@enabled='true']/implementation/meta"))
			{
				if (!CheckExtensionLicense(ruleMeta.InnerText))
					throw new Exception(I18N.L10N("i18n_profile_not_licensed"));
			}
			foreach (XmlNode group in n.SelectNodes("group[@enabled='true']"))
			{
				CheckEnabledRules(group);
			}
			foreach (XmlNode loop in n.SelectNodes("loop[@enabled='true']"))
			{
				CheckEnabledRules(loop);
			}
		}

		/// <summary>
		/// Returns true as soon as one saved setting's text differs from the current value's string
		/// form. A protected profile returns false unless promptProtected is set.
		/// </summary>
		public bool CheckSettingsDirtyStatus(bool promptProtected)
		{
			if (this.IsProtected && !promptProtected)
				return false;
			foreach (XmlNode n in this.XProfile.SelectNodes("//profile/settings/setting"))
			{
				// Saved settings that are not held in Settings (such as runtime ones) are skipped.
				ProfileSetting ps;
				if (!this.Settings.TryGetValue(XmlHelper.GetXmlValue(n, "@name", "").ToLower(), out ps))
					continue;
				if (!n.InnerText.Equals(ps.Value.ToString()))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Climbs Parent links to the root and joins the names with " / ".
		/// </summary>
		private string GetFullGroupName(IWorkflowCompositeItem group)
		{
			var namePath = group.Name;
			var parent = group.Parent;
			while (parent != null)
			{
				namePath = parent.Name + " / " + namePath;
				parent = parent.Parent;
			}
			return namePath;
		}

		/// <summary>
		/// Static, so it is shared by all instances; CheckLicenseAndDecrypt resets it before each
		/// validation, and the callback only ever sets it.
		/// </summary>
		private static bool _profileValidationFailed = false;
		private static void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs e)
		{
			_profileValidationFailed = true;
			Logg.Error(e.Message);
		}

		/// <summary>
		/// Definitions embedded in the profile's resx are read first, then those from the config
		/// folder's DTD\Definitions.xml. Because LoadDefinitions skips ids it has already seen, the
		/// profile's own definitions win.
		/// </summary>
		private void LoadBackboneDefinitions()
		{
			// get from profile
			this.BackboneDefinitions = new Dictionary<string, BackboneDefinition>();
			LoadDefinitions(this.XProfile.SelectNodes("//resx/definitions/version"));
			var definitionFile = System.IO.Path.Combine(System.IO.Path.Combine(Config.ConfigPath, "DTD"), "Definitions.xml");
			if (System.IO.File.Exists(definitionFile))
			{
				XmlDocument doc = new XmlDocument();
				// now add profile definitions (XML in config dir)
				doc.Load(definitionFile);
				LoadDefinitions(doc.SelectNodes("//definitions/version"));
			}
		}

		private void LoadDefinitions(System.Xml.XmlNodeList nl)
		{
			foreach (XmlNode version in nl)
			{
				// Ids are compared lower-cased, so "EU" and "eu" count as the same definition.
				if (BackboneDefinitions.ContainsKey(version.SelectSingleNode("@id").InnerText.ToLower()))
				{
					continue;
				}
				BackboneDefinition definition = new BackboneDefinition();
				definition.ContentXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_contentelements"), "");
				definition.ChecksumXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_checksum"), @"@checksum");
				definition.ChecksumTypeXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_checksum_type"), @"@checksum-type");
				definition.HREFXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_href"), @"@xlink:href");
				definition.OperationXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_operation"), @"@operation");
				definition.ModifiedFileXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_modified_file"), @"@modified-file");
				definition.LeafXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_leaf"), @"//xxx:leaf");
				definition.DefinitionFiles = new Dictionary<string, DefinitionFile>();
				definition.NameSpaces = new Dictionary<string, string>();

				foreach (XmlNode defFile in version.SelectNodes("definition/file"))
				{
					// Keyed by the file's type attribute; two files with the same type in one
					// version make Add throw.
					DefinitionFile df = new DefinitionFile(defFile.SelectSingleNode("@path").InnerText, defFile.SelectSingleNode("@checksum").InnerText, XmlHelper.ValueFromNode<bool>(defFile.SelectSingleNode("@validation"), false));
					definition.DefinitionFiles.Add(defFile.SelectSingleNode("@type").InnerText, df);
					if (XmlHelper.ValueFromNode<bool>(defFile.SelectSingleNode("@validation"), false))
						definition.DTDorSchemaFile = defFile.SelectSingleNode("@path").InnerText;
					// The checksum is stored as a NotProtected setting. Id "EU" with path "a.dtd"
					// gives the key "[checksum][eu]a.dtd".
					this.Set(string.Format(@"[checksum][{0}]{1}", version.SelectSingleNode("@id").InnerText, defFile.SelectSingleNode("@path").InnerText).ToLower(), defFile.SelectSingleNode("@checksum").InnerText, LicenseLevel.NotProtected);
				}
				foreach (XmlNode ns in version.SelectNodes("namespace"))
				{
					definition.NameSpaces.Add(ns.SelectSingleNode("@tag").InnerText, ns.InnerText);
				}
				definition.Description = I18N.L10N(XmlHelper.ValueFromNode<string>(version.SelectSingleNode("@description"), ""));
				definition.Id = version.SelectSingleNode("@id").InnerText.ToLower();
				definition.IdentXPath = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("xpath_identify"), "");
				definition.IndexFiles = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("indexfiles"), "");
				// A definition is allowed when any definitions/version element in the profile
				// carries the lower-cased id; the embedded resx/definitions section also matches
				// this query.
				definition.IsAllowed = XProfile.SelectSingleNode(string.Format("//definitions/version[@id='{0}']", definition.Id)) != null;
				//initial values
				definition.NamingFile = @"";
				
				// Naming file and mode come from the definition first; for allowed definitions,
				// the profile's own version entry overrides them below.
				definition.NamingFile = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("@naming_file"), @"");
				definition.IsStrictNaming = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("@naming_mode"), "").Equals("strict", StringComparison.InvariantCultureIgnoreCase);

				definition.Version = version.SelectSingleNode("@versionno").InnerText;
				definition.SchemaLocation = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("schema_location"), "");
				definition.SchemaNamespace = XmlHelper.ValueFromNode<string>(version.SelectSingleNode("schema_namespace"), "");
				
				//overwrite initial values
				if (definition.IsAllowed)
				{
					definition.NamingFile = XmlHelper.ValueFromNode<string>(XProfile.SelectSingleNode(string.Format("//profile/definitions/version[@id='{0}']/@naming_file", definition.Id)), definition.NamingFile);
					string nm = XmlHelper.ValueFromNode<string>(XProfile.SelectSingleNode(string.Format("//profile/definitions/version[@id='{0}']/@naming_mode", definition.Id)), "");
					if (nm != null)
						definition.IsStrictNaming = nm.Equals("strict", StringComparison.InvariantCultureIgnoreCase);
				}
				BackboneDefinitions.Add(definition.Id, definition);
			}
		}

		/// <summary>
		/// Loads the file with whitespace kept, decrypts it in place if needed, checks the root
		/// element, validates the schema, verifies signatures and then applies the license rules.
		/// Every failure here throws.
		/// </summary>
		private XmlDocument CheckLicenseAndDecrypt(string profile)
		{
			XmlDocument xDoc = new XmlDocument();
			
			try
			{						
				xDoc.PreserveWhitespace = true;
				xDoc.Load(profile);
			}
			catch (Exception e)
			{
				Logg.Error("Error loading profile " + profile);
				Logg.Exc(e);
				throw e;
			}
			// Must run before the root-element check, since an encrypted document only has a
			// profile root once it is decrypted.
			this.IsEncrypted = this.DecryptProfile(xDoc);
			try
			{
				if (!xDoc.DocumentElement.Name.Equals("profile"))
					throw new Exception(I18N.L10N("i18n_profile_not_valid"));
			}
			catch (Exception e)
			{
				Logg.Error("Error loading profile " + profile);
				Logg.Exc(e);
				throw e;
			}
			if (!this.IsEncrypted && !EngineContainer.SkipProfileValidation)
			{
				// Validation reads the file on disk, not the in-memory document; encrypted
				// profiles are not validated.
				_profileValidationFailed = false;
				// validate profile according to schema 
				XmlHelper.ValidateXmlFile_Schema(profile, new  System.Xml.Schema.ValidationEventHandler(ValidationCallBack), System.IO.Path.Combine(System.IO.Path.Combine(Config.ConfigPath, "Profiles"), "profile.xsd"), "");
				if (_profileValidationFailed)
				{
					throw new Exception(I18N.L10N("i18n_profile_not_valid"));
				}
			}
			// Signature verification also reads the file on disk; each of the two embedded public
			// keys marks a different kind of protection.
			bool IsProtectedZalvavia = XmlHelper.VerifyXmlFile(profile,
				"<RSAKeyValue><Modulus>7RnuOz/IPS9ZW+A3OM1whawjABwas81fKokbQHSZPwL52zZXqxkZjPeykjYV/ZcCzF8A2kTGH56L6T0YcAQ5vt4d2nOGUf9JmbAO5IpoF05rrj9g/84r5Hl+B8DSPpy+kKqSIoLm0/pRdxtJrdNJGt7BIUIg+QWEeDn4cgy9IH8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", true, true);
			bool IsProtectedCustomer = false;
			if (!IsProtectedZalvavia) // only if it is not protected with the maker's certificate, check customer certificate
				IsProtectedCustomer = XmlHelper.VerifyXmlFile(profile,
			"<RSAKeyValue><Modulus>rnmkE9BYw65NizlE+nZtgE296M9HSLDpjDhZ9lGO7EzQ8tfQQ5LJCWLJZ1BJkAsiSpXqWlTekBxJQMGhODGfXmZeHXWoHkiWNjldAykvWFdubXSUySEcCAKuSdHVJ1Vzf8Rjw8O+KObDBqjjh0POrWfeBt5abz9SBQQxAbtQnW8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", true, true);

			string strProfileId = XmlHelper.GetXmlValue((XmlNode)xDoc.DocumentElement, "@profile_id", "").ToLower();
			// The maker's protection counts only with a valid signature and an is_protected
			// attribute that is not false; a missing attribute counts as true.
			this.IsProtected_ZALVAVIA = IsProtectedZalvavia && XmlHelper.GetXmlValue((XmlNode)xDoc.DocumentElement, "@is_protected", "true").BoolFromString();
			this.IsProtected_Custom = IsProtectedCustomer;
			this.IsProtected = this.IsProtected_Custom || this.IsProtected_ZALVAVIA;
			if (EngineContainer.LicenseData.IsMockup) // do not do license checks when engine is running in "mockup-mode" e.g. to show details
				return xDoc;

			// No unprotected profiles allowed
			if (!this.IsProtected && (!EngineContainer.LicenseData.IsActivated || !EngineContainer.LicenseData.GetLicenseValue("lickey_feature_allow_unsigned_profiles").BoolFromString()))
			{
				// Reached for an unsigned profile when the license is not activated or lacks the
				// unsigned-profiles feature.
				Logg.Error(I18N.L10N("i18n_unprotected_profile_not_allowed") + " : " + this.Name);
				throw new Exception(I18N.L10N("i18n_unprotected_profile_not_allowed"));
			}
			// No protected/customer profiles allowed
			if (this.IsProtected_Custom && (!EngineContainer.LicenseData.IsActivated || !EngineContainer.LicenseData.GetLicenseValue("lickey_feature_allow_customer_signed_profiles").BoolFromString()))
			{
				Logg.Error(I18N.L10N("i18n_customer_protected_profile_not_allowed") + " : " + this.Name);
				throw new Exception(I18N.L10N("i18n_customer_protected_profile_not_allowed"));
			}
			// check if profile is licensed to run
			if (!string.IsNullOrEmpty(strProfileId))
			{
				// Starts from lickey_licensed_profiles and appends the profile id for every true
				// license value whose key ends with that id. Key "lickey_profile_p7" set to true
				// licenses id "p7"; "*" licenses every id.
				string licensedProfiles = EngineContainer.LicenseData.GetLicenseValue("lickey_licensed_profiles");
				foreach (System.Collections.DictionaryEntry de in EngineContainer.LicenseData.GetLicenseValues())
				{
					if (de.Key.ToString().EndsWith(strProfileId, StringComparison.InvariantCultureIgnoreCase) && Misc.BoolFromString(de.Value))
						licensedProfiles += strProfileId;
				}
				if (string.IsNullOrEmpty(licensedProfiles) || (!licensedProfiles.ToLower().Contains(strProfileId.ToLower()) && !licensedProfiles.Equals("*")))
				{
					Logg.Error(I18N.L10N("i18n_profile_id_not_licensed") + " : " + this.Name);
					throw new Exception(I18N.L10N("i18n_profile_id_not_licensed"));
				}
			}

			// handle licensing
			foreach (XmlNode group in xDoc.SelectNodes("//group[@enabled='true']"))
			{
				// Every enabled group in the document is checked; nested enabled groups are
				// covered both by this query and by the recursion inside CheckEnabledRules.
				CheckEnabledRules(group);
			}
			return xDoc;
		}

		/// <summary>
		/// Returns false and leaves xDoc as it is when it is not encrypted. Otherwise it decrypts
		/// in place with the algorithm and key container from the license, and wraps any failure in
		/// a wrong-key exception.
		/// </summary>
		private bool DecryptProfile(XmlDocument xDoc)
		{
			if (!EncryptDecrypt_KeyBased.IsEncrypted(xDoc))
				return false;

			try
			{
				// get encryption and key from license
				System.Security.SecureString encKey;
				try
				{
					encKey = EngineContainer.LicenseData.GetLicenseValueSecured("lickey_secured_alg");
				}
				catch
				{
					// When the license value cannot be read, the algorithm defaults to "aes".
					encKey = EncryptDecrypt_KeyBased.StringToSecureString("aes");
				}
				if (encKey != null)
				{
					string algornithm = EncryptDecrypt_KeyBased.SecureStringToString(encKey);
					// from license
					EncryptDecrypt_KeyBased.KeyContainerXml = EngineContainer.LicenseData.GetLicenseValueSecured("lickey_secured_key_container");
					if (algornithm.Equals("aes", StringComparison.InvariantCultureIgnoreCase))
					{
						EncryptDecrypt_KeyBased.Decrypt_AES(xDoc);
					}
					else if (algornithm.Equals("rsa", StringComparison.InvariantCultureIgnoreCase))
					{
						EncryptDecrypt_KeyBased.Decrypt_RSA(xDoc, null); // do not use client container as it uses same RSA for encryption and signing
					}
					else
						throw new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_no_key"));
				}
				else
					throw new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_no_key"));
			} catch(Exception e)
			{
				throw new Exception(I18N.L10N("i18n_encrypted_profile_not_licensed_wrong_key"), e);
			}

			return true;
		}

		/// <summary>
		/// Each allowed definition id must start with one of the comma-separated licensed prefixes,
		/// and "ich" and "stf" are always added. With "eu", the list becomes "eu,ich,stf": "eu-3.0"
		/// passes, while "us-1" throws. "*" skips the check.
		/// </summary>
		private void CheckLicensedBackbones()
		{
			string licensedRegionals = EngineContainer.LicenseData.GetLicenseValue("lickey_regionals");
			if (licensedRegionals == null)
				licensedRegionals = "";
			if (!licensedRegionals.Trim().Equals("*"))
			{
				if (!licensedRegionals.Contains("ich")) licensedRegionals += ",ich";
				if (!licensedRegionals.Contains("stf")) licensedRegionals += ",stf";
			}

			// The check is skipped for "*" licenses and for maker-protected profiles, and
			// otherwise depends on the trigger, check_backbones_lic and report-title settings
			// loaded before.
			if (!licensedRegionals.Trim().Equals("*") && !this.IsProtected_ZALVAVIA && (!(this.Get<bool>("p_profile_is_trigger", false) && !this.Get<bool>("p_check_backbones_lic", true)) || !this.Get<string>("p_report_title", "").Equals("Automatic Submission Format Detection Profile")))
			{
				foreach (var definition in BackboneDefinitions)
				{
					bool checkIfLicensed = false;
					if (definition.Value.IsAllowed)
					{
						foreach (string allowed in licensedRegionals.Split(new char[] { ',' }))
						{
							if (string.IsNullOrEmpty(allowed))
								continue;
							if (definition.Key.StartsWith(allowed.Trim(), StringComparison.InvariantCultureIgnoreCase))
							{
								checkIfLicensed = true;
								break;
							}
						}
						if (!checkIfLicensed)
							throw new Exception(I18N.L10N("i18n_profile_not_licensed"));
					}
				}
			}
		}

		/// <summary>
		/// Metadata Id and LicKey are parallel arrays, so the key at the matching index is
		/// returned. Class exports are searched before "MethodExport" method exports; with no match
		/// the result is "".
		/// </summary>
		private string GetExtensionLicense(string metaId)
		{
			foreach (var i in MyContainer.CC.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>())
			{
				for (int j = 0; j < i.Metadata.Id.Length; j++)
				{
					if (i.Metadata.Id[j].Equals(metaId))
						return i.Metadata.LicKey[j];
				}
			}
			foreach (var i in MyContainer.CC.GetExports<System.Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata>("MethodExport"))
			{
				for (int j = 0; j < i.Metadata.Id.Length; j++)
				{
					if (i.Metadata.Id[j].Equals(metaId))
						return i.Metadata.LicKey[j];
				}
			}
			return "";
		}

		/// <summary>
		/// Unlicensed installations and licenses without lickey_extensions fail; "*" passes.
		/// Otherwise a known extension fails when its non-empty key is not contained in the
		/// extensions string, and an unknown meta id passes.
		/// </summary>
		private bool CheckExtensionLicense(string metaid)
		{
			if (EngineContainer.LicenseData.LicenseType.Equals(LicenseType.Unlicensed))
				return false;
			if (EngineContainer.LicenseData.GetLicenseValue("lickey_extensions") == null)
				return false;
			if (EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Equals("*"))
				return true;

			foreach (var i in MyContainer.CC.GetExports<IWorkflowExtension, IWorkflowExtensionMetadata>())
			{
				for (int j = 0; j < i.Metadata.Id.Length; j++)
				{
					if (i.Metadata.Id[j].Equals(metaid))
					{
						if (!string.IsNullOrEmpty(i.Metadata.LicKey[j]) && !EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Contains(i.Metadata.LicKey[j]))
						{
							Logg.Info("Not Licensed" + i.Metadata.LicKey[j]);
							return false;
						}
					}
				}
			}
			foreach (var i in MyContainer.CC.GetExports<System.Action<IWorkflowActivity, Dictionary<string, ActionParam>>, IWorkflowExtensionMetadata>("MethodExport"))
			{
				for (int j = 0; j < i.Metadata.Id.Length; j++)
				{
					if (i.Metadata.Id[j].Equals(metaid))
					{
						if (!string.IsNullOrEmpty(i.Metadata.LicKey[j]) && !EngineContainer.LicenseData.GetLicenseValue("lickey_extensions").Contains(i.Metadata.LicKey[j]))
						{
							Logg.Info("Not Licensed" + i.Metadata.LicKey[j]);
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A missing level defaults to 1, a missing name key to the level's text and a missing
		/// colour to "Red"; the display name is localised from "i18n_severity_&lt;key&gt;". Entries
		/// are appended to Severities.
		/// </summary>
		private void LoadSeverities()
		{
			foreach (XmlNode xnSev in this.XProfile.SelectNodes("//profile/severities/severity"))
			{
				Severity s = new Severity();
				s.Level = XmlHelper.ValueFromNode<int>(xnSev.SelectSingleNode("@level"), 1);
				s.I18N = XmlHelper.ValueFromNode<string>(xnSev.SelectSingleNode("@name"), s.Level.ToString());
				s.Name = I18N.L10N("i18n_severity_" + s.I18N);
				s.Color = XmlHelper.ValueFromNode<string>(xnSev.SelectSingleNode("@reportcolor"), "Red");
				this.Severities.Add(s);
			}
			DefaultColor = XmlHelper.ValueFromNode<string>(this.XProfile.SelectSingleNode("//severities/@default_color"), "Green");

		}

		private void LoadCustomEnums()
		{
			XmlDocument xprofile = this.XProfile;
			try
			{
				// Falls back to an XmlDocument stored under the setting "[xdoc]xprofile" when no
				// working document exists.
				if (xprofile == null)
					xprofile = this.Get<XmlDocument>("[xdoc]xprofile");
			}
			catch { }
			// CustomData is reset on every call, so it reflects only the first resx/custom element
			// of the current document.
			CustomData = "";
			XmlNode xnCustom = xprofile.SelectSingleNode("//resx/custom");
			if (xnCustom != null)
				CustomData = xnCustom.InnerXml;
			if (!this.Settings.ContainsKey("p_custom_data_embedded_"))
				this.Settings.Add("p_custom_data_embedded_", new ProfileSetting(LicenseLevel.NotProtected, CustomData));
			if (!this.Settings.ContainsKey("p_custom_data_embedded"))
				this.Settings.Add("p_custom_data_embedded", new ProfileSetting(LicenseLevel.NotProtected, "p_custom_data_embedded_"));
			this.Settings["p_custom_data_embedded_"].Value = CustomData;
			// The "p_custom_data_embedded" setting holds the name of the setting that carries the
			// data, not the data itself; both values are reassigned on every call, also after
			// RestoreVariables.
			this.Settings["p_custom_data_embedded"].Value = "p_custom_data_embedded_";
			var xnlCustoms = xprofile.SelectNodes("//custom/descendant-or-self::enumeration");
			if (xnlCustoms != null)
			{
				// The dictionary is rebuilt on every call; an enumeration without a name attribute
				// throws inside the try and is skipped.
				this.CustomEnums = new Dictionary<string, List<string>>();
				foreach (XmlNode n in xnlCustoms)
				{
					try
					{
						if (this.CustomEnums.ContainsKey(n.Attributes["name"].Value))
						{
							continue;
						}
						this.CustomEnums.Add(n.Attributes["name"].Value, new List<string>());
						foreach (XmlNode no in n.SelectNodes("value"))
						{
							this.CustomEnums[n.Attributes["name"].Value].Add(no.InnerText);
						}
					}
					catch { }
				}
			}
		}

		private void LoadNamingFilesEmbedded()
		{
			// A codebase without a key attribute, or with a key already added, is logged and left
			// out.
			foreach (XmlNode n in this.XProfile.SelectNodes("//resx/naming/codebase"))
			{
				XmlDocument namingDoc = new XmlDocument();
				namingDoc.LoadXml(n.OuterXml);
				try
				{
					this.NamingFilesEmbedded.Add(n.Attributes["key"].Value, namingDoc);
				}
				catch(Exception e)
				{
					Logg.Error("Error loading embedded naming config");
					Logg.Exc(e);
				}
			}
		}

		/// <summary>
		/// Saves the variables.
		/// </summary>
		/// <param name="file">The file.</param>
		internal void SaveVariables(string file)
		{
			// Writes one variable element per setting value, serialized with XmlSerializer by its
			// runtime type. RestoreVariables can read back int, long, double, bool,
			// List<IdentifiedBackbone>, List<string> and string.
			var vars = new XmlDocument();
			var valueDoc = new XmlDocument();
			vars.AppendChild(XmlHelper.Child(vars, "variables", ""));
			XmlNode xnVar;
			XmlSerializer ser;
			MemoryStream ms;
			bool isConfiguredResumePoint = MyContainer.RuntimeData.Get<bool>("r_is_configured_resumepoint", false);
			foreach (KeyValuePair<string, ProfileSetting> v in this.Settings)
			{
				if (v.Value == null)
				{	
					continue;
				}
				if (v.Value.Value == null)
				{
					continue;
				}
					
				// evaluate if variable should be persisted
				bool bExcludedBySetting = false;
				// The app setting is a comma-separated list of key prefixes: with "tmp_,r_", a
				// setting named "tmp_x" is not persisted.
				foreach (string s in Config.GetAppSetting<string>("jobhandler_svc_persistence_exclude_list", "").Split(new char[] { ',' }))
				{
					if (!string.IsNullOrEmpty(s))
					{
						if (v.Key.StartsWith(s))
						{
							bExcludedBySetting = true;
							break;
						}
					}
				}
				// The resume-point setting is kept, despite the exclusion list, when the runtime
				// flag marks a configured resume point.
				if (isConfiguredResumePoint && v.Key.Equals("p_profile_resume_at"))
					bExcludedBySetting = false;
				if (bExcludedBySetting)
				{
					continue;
				}
				
				try
				{
					xnVar = vars.DocumentElement.AppendChild(XmlHelper.Child(vars, "variable", ""));
					ser = new XmlSerializer(v.Value.Value.GetType());
					ms = new MemoryStream();
					ser.Serialize(ms, v.Value.Value);
					ms.Seek(0, SeekOrigin.Begin);
					// The same valueDoc is reused; Load replaces its previous content each time.
					valueDoc.Load(ms);
					xnVar.InnerXml = valueDoc.DocumentElement.OuterXml;
					xnVar.Attributes.Append(XmlHelper.Attr(vars, "name", v.Key));
					ms.Close();
				}
				catch (Exception e)
				{
					Logg.Error("Error serializing profile variable " + v.Key);
					Logg.Exc(e);
				}
			}
			vars.Save(file);

		}

		/// <summary>
		/// Restores the variables.
		/// <see cref="SaveVariables"/>. 
		/// </summary>
		/// <param name="file">The file.</param>
		internal void RestoreVariables(string file)
		{
			// Missing files are ignored. The root element name of each serialized value picks the
			// deserializer; any unrecognised name is read as a string.
			if (!File.Exists(file))
				return;
			var vars = new XmlDocument();
			vars.Load(file);
			XmlSerializer ser;
			StringReader reader;
			foreach (XmlNode v in vars.SelectNodes("//variable"))
			{
				switch (v.FirstChild.LocalName)
				{
					case "int":
                        ser = new XmlSerializer(typeof(int));
						break;
					case "long":
                        ser = new XmlSerializer(typeof(long));
						break;
					case "double":
                        ser = new XmlSerializer(typeof(double));
						break;
					case "boolean":
                        ser = new XmlSerializer(typeof(bool));
						break;
					case "ArrayOfIdentifiedBackbone":
						ser = new XmlSerializer(typeof(List<IdentifiedBackbone>));
						break;
                     case "ArrayOfString":
                        ser = new XmlSerializer(typeof(List<string>));
                        break;
                    default:
						ser = new XmlSerializer(typeof(string));
						break;
				}
				reader = new StringReader(v.InnerXml);
				try
				{
					// Set(string, object) keeps the existing license level, type and regex of a
					// known key; unknown keys are added as NotProtected text settings.
					this.Set(v.Attributes["name"].Value, ser.Deserialize(reader));
				}
				catch(Exception e)
				{
					Logg.Error("Error restoring variable " + v.Attributes["name"].Value);
					Logg.Exc(e);
				}
				reader.Close();
			}
			try
			{
				// Custom enums are reloaded so the custom-data settings match the document again
				// after restoring.
				this.LoadCustomEnums();
			}
			catch (Exception e)
			{
				Logg.Error("Error loading custom enums for profile");
				Logg.Exc(e);
			}
		}

		/// <summary>
		/// Resolves variables in the path, then makes a relative result relative to this profile's
		/// own folder.
		/// </summary>
		private string GetProfilePath(string p)
		{
			p = this.MyContainer.RuntimeData.ResolveVariables(this, p, false, 0);
			if (!Path.IsPathRooted(p))
			{
				p = Path.Combine(Path.GetDirectoryName(this.FullName), p);
			}
			return p;
		}

		/// <summary>
		/// Adds i to the loop depth; a negative i lowers it.
		/// </summary>
		public void UpdateLoopContextCounter(int i)
		{
			this._loopContextCounter = this._loopContextCounter + i;
		}
	}
}
