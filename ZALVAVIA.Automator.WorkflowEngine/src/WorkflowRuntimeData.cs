/*
 * Holds a workflow run's variables in a dictionary with lowercased keys, and every access is
 * guarded by the container's shared lock. Set stores values, and Get reads them back with type
 * conversion, expanding {{name}} placeholders in strings. ResolveVariables does the expansion: it
 * substitutes runtime variables first, then the profile's settings, and repeats for up to ten
 * passes. SaveVariables and RestoreVariables round-trip the dictionary through an XML file with
 * XmlSerializer so a job can resume later. RuleProgressInfo forwards rule progress to the
 * ProgressAnchor callback.
 */
namespace ZALVAVIA.Automator
{
    using System;
    using System.Xml;
    using ZALVAVIA.Automator.Globals;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    public class WorkflowRuntimeData : IWorkflowRuntimeData
    {
        /// <summary>
        /// Set and every Get lowercase their keys, so any code that writes this dictionary directly
        /// must store lowercased keys too.
        /// </summary>
        internal Dictionary<string, object> Settings { get; set; }

        public IReportingExtension Reporting { get; set; }

        internal Action<string, double, string, string> ProgressMain;
        /// <summary>
        /// Called by RuleProgressInfo with the value, a timestamp prefix, the rule text and the
        /// maximum.
        /// </summary>
        internal Action<double, string, string, double> ProgressAnchor;

        public object ThisLock { get; set; }

        public EngineContainer Container { get; set; }

        /// <summary>
        /// ThisLock is copied before the null check. If the container had no lock, this property
        /// stays null while the container receives a new object; the methods here all lock on
        /// Container.ThisLock.
        /// </summary>
        public WorkflowRuntimeData(EngineContainer c)
        {
            this.Container = c;
            this.ThisLock = this.Container.ThisLock;
            if (this.Container.ThisLock == null)
            {
                Logg.Info("Lock not initialized (VRT)!");
                this.Container.ThisLock = new object();
            }
            this.Settings = new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns defaultValue for a missing key or a value that cannot be converted, instead of
        /// throwing.
        /// </summary>
        public T Get<T>(string key, T defaultValue)
        {
            return this.Get<T>(key, defaultValue, true);
        }

        /// <summary>
        /// Throws for a missing key, with the key as the message, and rethrows conversion errors.
        /// </summary>
        public T Get<T>(string key)
        {
            return this.Get<T>(key, default(T), false);
        }

        private T Get<T>(string key, T defaultValue, bool hasDefaultValue)
        {
            lock (this.Container.ThisLock)
            {
                key = key.ToLower();
                if (Settings.ContainsKey(key))
                {
                    try
                    {
                        // Booleans are read through the value's text, so stored strings, numbers
                        // and bools can all be converted.
                        if (typeof(T) == typeof(bool))
                        {
                            var value = Settings[key].ToString();
                            if (value.Contains("{{"))
                            {
                                try
                                {
                                    value = this.ResolveVariables(value, false);
                                }
                                catch { }
                            }

                            // Normalizes common spellings before conversion; for example, "Yes"
                            // becomes "yes" and then "true", and "0" becomes "false". The
                            // replacements match substrings, not whole words.
                            value = value.ToLowerInvariant()
                                          .Replace("yes", "true")
                                          .Replace("1", "true")
                                          .Replace("no", "false")
                                          .Replace("0", "false");
                            return (T)Convert.ChangeType(value, typeof(T));
                        }
                        else if (Settings[key] is string)
                        {
                            var value = (string)Settings[key];
                            if (value.Contains("{{"))
                            {
                                try
                                {
                                    value = this.ResolveVariables(value, false);
                                }
                                catch { }
                            }
                            // Strings are converted with Convert.ChangeType under the current
                            // culture, so "42" read as int gives 42.
                            return (T)Convert.ChangeType(value, typeof(T));
                        }
                        else if ((Settings[key] is bool) && (typeof(T) == typeof(string)))
                        {
                            // A stored bool read as a string gives "True" or "False".
                            string value = Settings[key].ToString();
                            return (T)Convert.ChangeType(value, typeof(T));
                        }
                        else
                        {
                            // Any other stored value is cast directly. A boxed int read as long
                            // therefore throws InvalidCastException, because unboxing needs the
                            // exact type.
                            return (T)this.Settings[key];
                        }
                    }
                    catch (Exception)
                    {
                        // When a default exists, conversion failures fall through to the default
                        // below.
                        if (!hasDefaultValue)
                        {
                            throw;
                        }
                    }
                }
                if (hasDefaultValue)
                {
                    return defaultValue;
                }
                else
                {
                    // Missing key with no default: the exception message is the lowercased key.
                    throw new Exception(key);
                }
            }
        }

        /// <summary>
        /// Untyped read with no conversion and no placeholder expansion.
        /// </summary>
        public object Get(string key)
        {
            lock (this.Container.ThisLock)
            {
                key = key.ToLower();
                if (Settings.ContainsKey(key))
                    return this.Settings[key];
                throw new Exception(key);
            }
        }

        /// <summary>
        /// Overwrites any existing value. This overload and the string overload store values the
        /// same way.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            lock (this.Container.ThisLock)
            {
                this.Settings[key.ToLower()] = value;
            }
        }

        public void Set(string key, string value)
        {
            lock (this.Container.ThisLock)
            {
                this.Settings[key.ToLower()] = value;
            }
        }

        public virtual string ResolveVariables(ProfileData profileData, string input, bool isRegExScope, int stackCounter = 0)
        {
            // Returns early, without taking the lock, when there is nothing to expand.
            if (!input.Contains("{{")) return input;

            lock (this.Container.ThisLock)
            {
                string oldInput = input;
                bool recursivefound = false;
                // Runtime variables are substituted before profile settings, so a runtime key
                // hides a profile setting of the same name. Replace is case-sensitive and keys are
                // stored lowercased, so placeholders must be written in lower case to match.
                foreach (var kvp in this.Settings)
                {
                    if (kvp.Value is bool)
                    {
                        input = input.Replace("{{" + kvp.Key + "}}", kvp.Value.ToString());
                        // After Replace, the placeholder can still be present only if the inserted
                        // value contains it, which marks a self-reference.
                        if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                    }
                    else if (kvp.Value is int)
                    {
                        input = input.Replace("{{" + kvp.Key + "}}", kvp.Value.ToString());
                        if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                    }
                    else if (kvp.Value is double)
                    {
                        // Doubles use en-US formatting so the decimal separator is a dot on any
                        // machine; for example, 2.5 never becomes 2,5.
                        input = input.Replace("{{" + kvp.Key + "}}", ((double)kvp.Value).ToString(new System.Globalization.CultureInfo("en-US")));
                        if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                    }
                    else if (kvp.Value is string)
                    {
                        var value = (string)kvp.Value;
                        // In regex scope, the value is escaped for use in a pattern unless the key
                        // contains "[regex]", in which case it is inserted as a raw pattern.
                        // Backslash is escaped first so the escapes added afterwards are not
                        // doubled.
                        if (isRegExScope && !kvp.Key.Contains("[regex]"))
                        {
                            value = value.Replace("\\", "\\\\");
                            value = value.Replace(".", "\\.");
                            value = value.Replace("(", "\\(");
                            value = value.Replace(")", "\\)");
                            value = value.Replace("[", "\\[");
                            value = value.Replace("]", "\\]");
                            value = value.Replace("$", "\\$");
                            value = value.Replace("+", "\\+");
                            value = value.Replace("^", "\\^");
                            value = value.Replace("{", "\\{");
                            value = value.Replace("}", "\\}");
                            value = value.Replace("?", "\\?");
                        }
                        input = input.Replace("{{" + kvp.Key + "}}", value);
                        if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                    }
                }

                if (profileData != null && profileData.Settings != null)
                {
                    foreach (var kvp in profileData.Settings)
                    {
                        // Profile settings wrap their value, so the substituted value is
                        // kvp.Value.Value.
                        if (kvp.Value.Value is bool)
                        {
                            input = input.Replace("{{" + kvp.Key + "}}", kvp.Value.Value.ToString());
                            if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                        }
                        else if (kvp.Value.Value is int)
                        {
                            input = input.Replace("{{" + kvp.Key + "}}", kvp.Value.Value.ToString());
                            if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                        }
                        else if (kvp.Value.Value is double)
                        {
                            input = input.Replace("{{" + kvp.Key + "}}", ((double)kvp.Value.Value).ToString(new System.Globalization.CultureInfo("en-US")));
                            if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                        }
                        else if (kvp.Value.Value is string)
                        {
                            string val = (string)kvp.Value.Value;
                            // Same escaping as for runtime variables, except that '?' is left as
                            // it is.
                            if (isRegExScope && !kvp.Key.Contains("[regex]"))
                            {
                                val = val.Replace("\\", "\\\\");
                                val = val.Replace(".", "\\.");
                                val = val.Replace("(", "\\(");
                                val = val.Replace(")", "\\)");
                                val = val.Replace("[", "\\[");
                                val = val.Replace("]", "\\]");
                                val = val.Replace("$", "\\$");
                                val = val.Replace("+", "\\+");
                                val = val.Replace("^", "\\^");
                                val = val.Replace("{", "\\{");
                                val = val.Replace("}", "\\}");
                            }
                            input = input.Replace("{{" + kvp.Key + "}}", val);
                            if (input.Contains("{{" + kvp.Key + "}}")) recursivefound = true;
                        }
                    }
                }

                // Recurses only when placeholders remain, this pass changed the input, no
                // self-reference was found and fewer than ten passes have run. For example, with a
                // = "{{b}}" and b = "x", and b iterated before a, the first pass turns "{{a}}"
                // into "{{b}}" and the second pass gives "x". The lock is re-entrant, so the
                // nested call inside it does not block.
                if (input.Contains("{{") && input.Contains("}}") && !input.Equals(oldInput) && !recursivefound && stackCounter < 10)
                {
                    stackCounter++;
                    input = this.ResolveVariables(profileData, input, isRegExScope, stackCounter);
                }
                else
                {
                    // Only logged, not thrown; the partly resolved string is still returned. A
                    // placeholder with no matching variable ends recursion quietly, because the
                    // input stops changing.
                    if ((stackCounter >= 10) | recursivefound )
                    {
                        Logg.Error("Caution! Possible variable reference loop in " + input);
                    }
                }
                

                // A "[formatted]" prefix turns the result into a composite format: after the
                // marker is removed, the text is split on '|' and the first segment is the format
                // string. For example, "[formatted]{0}-{1}|a|b" gives "a-b". Every occurrence of
                // the marker is removed, not only the prefix.
                if (input.StartsWith("[formatted]"))
                {
                    //formatted string
                    var segments = input.Replace("[formatted]", "").Split('|');
                    input = string.Format(segments[0], segments.Skip(1).ToArray());
                }
                return input;
            }
        }
        /// <summary>
        /// Uses the container's current profile data for the second substitution pass.
        /// </summary>
        public virtual string ResolveVariables(string input, bool isRegExScope, int stackCounter = 0)
        {
            return ResolveVariables(this.Container.ProfileData, input, isRegExScope, stackCounter);
        }

        public Dictionary<string, object> GetVariables()
        {
            // Returns the live dictionary, not a copy, so callers can read and change it outside
            // the lock.
            return this.Settings;
        }

        public void RuleProgressInfo(IWorkflowItem item, double progressValue, double progressMax, string additionalNote)
        {
            lock (this.Container.ThisLock)
            {
                try
                {
                    // All exceptions are swallowed, including one from a null ProgressAnchor, so
                    // progress reporting never stops a rule.
                    this.ProgressAnchor(progressValue, "[" + DateTime.Now.ToLocalTime().ToString() + "] ", " [" + item.Name + "]  " + additionalNote, progressMax);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes each non-null variable whose key does not start with an excluded prefix as a
        /// variable element that holds its XmlSerializer output and a name attribute. The file is
        /// saved after the lock is released.
        /// </summary>
        internal void SaveVariables(string file)
        {
            XmlDocument xdoc = new XmlDocument();
            XmlDocument valueDoc = new XmlDocument();

            xdoc.AppendChild(XmlHelper.Child(xdoc, "variables"));
            XmlNode variableNode;
            // This loop reads Settings under the lock.
            lock (this.Container.ThisLock)
            foreach (var kvp in this.Settings)
            {
                if (kvp.Value == null)
                {
                    continue;
                }

                bool excludeVal = false;

                //exclude parameters listed in config as key prefix
                foreach (string excludedKeyPrefix in Config.GetAppSetting<string>("jobhandler_svc_persistence_exclude_list", "").Split(','))
                {
                    if (!string.IsNullOrEmpty(excludedKeyPrefix))
                    {
                        if (kvp.Key.StartsWith(excludedKeyPrefix))
                        {
                            excludeVal = true;
                            break;
                        }
                    }
                }

                if (excludeVal)
                {
                    continue;
                }

                // The element is added before serializing and removed again if the value fails
                // to serialize.
                variableNode = xdoc.DocumentElement.AppendChild(XmlHelper.Child(xdoc, "variable"));
                try
                {
                    // The value's runtime type selects the serializer. Its root element name, such
                    // as int, boolean or ArrayOfString, is what RestoreVariables later switches
                    // on.
                    var serializer = new XmlSerializer(kvp.Value.GetType());
                    MemoryStream ms = new MemoryStream();
                    serializer.Serialize(ms, kvp.Value);
                    ms.Seek(0, SeekOrigin.Begin);
                    valueDoc.Load(ms);
                    variableNode.InnerXml = valueDoc.DocumentElement.OuterXml;
                    variableNode.Attributes.Append(XmlHelper.Attr(xdoc, "name", kvp.Key));
                    ms.Close();
                }
                catch (Exception e)
                {
                    xdoc.DocumentElement.RemoveChild(variableNode);
                    Logg.Error("Error serializing runtime variable " + kvp.Key);
                    Logg.Exc(e);
                }
            }

            xdoc.Save(file);
        }

        /// <summary>
        /// Does nothing if the file is missing. Restored values go through Set, so they add to or
        /// overwrite current variables without clearing the others.
        /// </summary>
        internal void RestoreVariables(string file)
        {
            if (!File.Exists(file))
                return;

            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;

            xdoc.Load(file);

            foreach (XmlNode varitem in xdoc.SelectNodes("//variable"))
            {
                // Checked for each variable, which requires Container.ProfileData to be set.
                if (!string.IsNullOrEmpty(Container.ProfileData.Get<string>("p_profile_resume_at", "")))
                {
                    //prevent resuming on different reportfolder -> if it exists, the cached folder is not used
                    if (varitem.Attributes["name"].Value.Equals("r_report_path"))
                    {
                        continue;
                    }
                    //never load path with doulbe backslash
                    if (varitem.Attributes["name"].Value.Equals("r_report_path_backslash"))
                    {
                        continue;
                    }
                }

                XmlSerializer deserializer;
                // The saved root element name selects the type. Any other name is read as a
                // string; a root that does not match raises an error, which is logged, and that
                // variable is skipped.
                switch (varitem.FirstChild.LocalName)
                {
                    case "int":
                        deserializer = new XmlSerializer(typeof(int));
                        break;
                    case "long":
                        deserializer = new XmlSerializer(typeof(long));
                        break;
                    case "double":
                        deserializer = new XmlSerializer(typeof(double));
                        break;
                    case "boolean":
                        deserializer = new XmlSerializer(typeof(bool));
                        break;
                    case "ArrayOfIdentifiedBackbone":
                        deserializer = new XmlSerializer(typeof(List<IdentifiedBackbone>));
                        break;
                    case "ArrayOfString":
                        deserializer = new XmlSerializer(typeof(List<string>));
                        break;
                    default:
                        deserializer = new XmlSerializer(typeof(string));
                        break;
                }

                // Each variable's inner XML is deserialized on its own, so one failure skips only
                // that variable.
                using (StringReader reader = new StringReader(varitem.InnerXml))
                {
                    try
                    {
                        this.Set(varitem.Attributes["name"].Value, deserializer.Deserialize(reader));
                    }
                    catch (Exception e)
                    {
                        Logg.Error("Error restoring variable " + varitem.Attributes["name"].Value);
                        Logg.Exc(e);
                    }
                    reader.Close();
                }
            }
        }
    }
}
