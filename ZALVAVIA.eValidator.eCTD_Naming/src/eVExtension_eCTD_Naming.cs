/*
 * Validates the folder and file names referenced by the leaf elements of an eCTD index XML against
 * patterns from a naming XML chosen by backbone key, and reports reused leaf targets. Each of the
 * three exported checks resolves its parameters and the index file through the shared Extension
 * helper, then calls CheckNamingConventions with a fixed or parsed CheckType. That method walks
 * every leaf with an xlink:href and decides whether the target lies in the current index file's
 * scope and application. It trims the href with GetCorePartHREF, tests it with
 * CheckSingleHREFNaming or CheckSingleHREFExtension, and collects results and reuse messages in
 * sorted lists keyed by leaf ID before emitting findings. Initialize must run first, since every
 * check dereferences the Extension it creates.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using Misc = ZALVAVIA.Automator.Globals.Misc;

#endregion

namespace ZALVAVIA.eValidator
{
	/// <summary>
	/// The Import fields are filled by MEF composition, and the public methods are exported under
	/// the contract name MethodExport together with their workflow metadata.
	/// </summary>
	public class eVExtension_eCTD_Naming
	{
		#region Element Definition

		/// <summary>
		/// Selects what part of an href is validated; the values are powers of two, but every test
		/// below compares with Equals against one member at a time.
		/// </summary>
		private enum CheckType
		{
			files = 1,
			extensions = 2,
			folders = 4,
			fullpath = 8,
			reuse = 16,
			/// <summary>
			/// Like folders, but a matched folder item whose file attribute is "-" makes the leaf
			/// fail, because no files may sit in that folder.
			/// </summary>
			foldersandfileswherenofilesareallowed = 32
		}

		#endregion

		#region Initialize

		[System.ComponentModel.Composition.Import] private System.ComponentModel.Composition.Hosting.CompositionContainer _myCC;

		[System.ComponentModel.Composition.Import] private IProfileData _profileData;
		[System.ComponentModel.Composition.Import] private IWorkflowRuntimeData _runtimeData;
		[System.ComponentModel.Composition.Import] private ILicenseData _licenseData;

		/// <summary>
		/// Helper for parameters, variables, XML loading and findings; null until Initialize runs.
		/// </summary>
		private Extension Extension;

		private const string CATEGORY = "eCTD";

		// ReSharper disable once InconsistentNaming
		private const string SUBJECT = "Naming";

		/// <summary>
		/// Parameter names, also listed in the export attributes: the index file path, the backbone
		/// definition key that selects the naming file, and the CheckType name.
		/// </summary>
		private const string P_XML_FILE = "xml_file";
		private const string P_BACKBONE_KEY = "backbone_key";
		private const string P_CHECK_TYPE = "check_type";

		/// <summary>
		/// Creates the shared Extension from the imported profile and runtime data; the check
		/// methods need it, so this has to run before any of them. The context argument is not
		/// read.
		/// </summary>
		[System.ComponentModel.Composition.Export("MethodExport")]
		[WorkflowExtensionExportAttribute(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "", Parameters = "",
			LicKey = "eCTD")]
		public void Initialize(string context = null)
		{
			Extension = new Extension(_profileData, _runtimeData);
		}

		#endregion

		#region eCTD eC - Naming

		/// <summary>
		/// General naming check: check_type may name any CheckType member, with fullpath as the
		/// fallback.
		/// </summary>
		[System.ComponentModel.Composition.Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{7B2D8369-32CC-405C-878B-866478AE9058}", Check = "Files and Folders",
			Category = CATEGORY, Subject = SUBJECT, Parameters = P_XML_FILE + "," + P_BACKBONE_KEY + "," + P_CHECK_TYPE,
			LicKey = "eCTD")]
		public void Check_eCTD_Naming(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
		{
			var implementationIndex = Extension.GetActionParamsIndex(rule, modParams);
			var implementationParams = rule.Implementations[implementationIndex].ActionParameters;

			var indexFileOrManyFiles = Extension.GetParamResolved(P_XML_FILE, implementationParams, modParams);
			var backboneKey = Extension.GetParamResolved(P_BACKBONE_KEY, implementationParams, modParams);
			var checkType = Extension.GetParamResolved(P_CHECK_TYPE, implementationParams, modParams).ToLower();

			// Turns the backbone key or given file into the index file path; an empty result means
			// there is nothing to check, and the method returns.
			indexFileOrManyFiles = Extension.GetIndexFileFromBackboneKeyOrFile(rule, implementationIndex,
				indexFileOrManyFiles, true);

			if (string.IsNullOrEmpty(indexFileOrManyFiles)) return;

			// Parsing ignores case, so "Folders" gives folders. On failure TryParse sets the value
			// to 0, which is why fullpath is assigned again.
			var checkTypeName = CheckType.fullpath;
			if (!Enum.TryParse(checkType, true, out checkTypeName))
				checkTypeName = CheckType.fullpath;

			CheckNamingConventions(rule, implementationIndex, backboneKey, indexFileOrManyFiles, checkTypeName);
		}

		[System.ComponentModel.Composition.Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{CC85AE6F-A6D0-436C-8BA1-1CAF662297A1}", Check = "File extensions",
			Category = CATEGORY, Subject = SUBJECT, Parameters = P_XML_FILE + "," + P_BACKBONE_KEY,
			LicKey = "eCTD")]
		public void Check_eCTD_FileExtensions(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
		{
			var implementationIndex = Extension.GetActionParamsIndex(rule, modParams);
			var implementationParams = rule.Implementations[implementationIndex].ActionParameters;

			var indexFileOrManyFiles = Extension.GetParamResolved(P_XML_FILE, implementationParams, modParams);
			var backboneKey = Extension.GetParamResolved(P_BACKBONE_KEY, implementationParams, modParams);

			indexFileOrManyFiles = Extension.GetIndexFileFromBackboneKeyOrFile(rule, implementationIndex,
				indexFileOrManyFiles, true);

			if (string.IsNullOrEmpty(indexFileOrManyFiles)) return;

			CheckNamingConventions(rule, implementationIndex, backboneKey, indexFileOrManyFiles,
				CheckType.extensions);
		}

		[System.ComponentModel.Composition.Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{790B1301-DE63-456C-835C-919DFB722B32}", Check = "File reuse",
			Category = CATEGORY, Subject = SUBJECT,
			Parameters = P_XML_FILE + "," + P_BACKBONE_KEY + ",include_cross_application_links",
			LicKey = "eCTD")]
		public void Check_eCTD_FileReuse(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
		{
			var implementationIndex = Extension.GetActionParamsIndex(rule, modParams);
			var implementationParams = rule.Implementations[implementationIndex].ActionParameters;

			var indexFileOrManyFiles = Extension.GetParamResolved(P_XML_FILE, implementationParams, modParams);
			var backboneKey = Extension.GetParamResolved(P_BACKBONE_KEY, implementationParams, modParams);
			// False when the parameter is absent; when true, out-of-scope targets outside the
			// current application also count as reuse.
			var includeCrossApplicationLinks =
				Misc.BoolFromString(Extension.GetParamResolved("include_cross_application_links",
					implementationParams, modParams, false, "false"));

			indexFileOrManyFiles = Extension.GetIndexFileFromBackboneKeyOrFile(rule, implementationIndex,
				indexFileOrManyFiles, true);

			if (string.IsNullOrEmpty(indexFileOrManyFiles)) return;

			CheckNamingConventions(rule, implementationIndex, backboneKey, indexFileOrManyFiles,
				CheckType.reuse, includeCrossApplicationLinks);
		}

		/// <summary>
		/// Loads the naming file for backboneKey and the index file, classifies each leaf, then
		/// reports. Leaves are keyed by their ID attribute, or by a fresh GUID plus "?" when it is
		/// missing. SortedList.Add throws on a duplicate key and the empty catches drop that entry,
		/// so only the first leaf with a given ID is kept in each list.
		/// </summary>
		private void CheckNamingConventions(IWorkflowActivity rule, int implementationIndex, string backboneKey,
			string indexFile,
			CheckType checkType, bool includeCrossApplication = false)
		{
			var strHREF = "";

			XmlDocument xmlDocNaming;
			// Leaf ID to trimmed href for leaves that failed the check.
			var xmlDocIndexHREFS = new SortedList();
			// Leaf ID to trimmed href for leaves that passed; a failure is not reported if the
			// same href passed under another leaf.
			var xmlDocLeafNamingViolatedHREFS = new SortedList();
			// Leaf ID to the failure message shown in the report.
			var fileExpectedToFailValStatus = new SortedList();
			// Leaf ID to reuse message; these are filled for several check types but only reported
			// for reuse.
			var reuseData = new SortedList();
			// Leaf ID to original href for leaves in this index file's scope, used to spot a later
			// leaf with the same href.
			var reusedLeadsMapping = new SortedList();

            // The application root is stripped from the index path shown in findings; the sequence
            // read is given "0000" as its default.
            var validatorRootPath = Extension.GetVariable<string>("r_app_path");
            var currentSequence = Extension.GetVariable<string>("r_app_sequence", "0000");

            try
			{
				xmlDocNaming = Extension.LoadValidatorNamingFile(backboneKey);
			}
			catch (Exception ex)
			{
				Logg.Error("Could not load naming file from " + Config.ConfigPath + " and " +
				           backboneKey);
				Logg.Exc(ex);
				xmlDocNaming = null;
			}

			// Without a naming file nothing can be checked: one finding names the backbone's
			// configured naming file, or "?" when the key is unknown.
			if (xmlDocNaming == null)
			{
				Extension.Finding(
					rule, implementationIndex, I18N.L10N(LocalDef.I18N_TXT_RPT_NAMING_COULD_NOT_LOAD_NAMING_FILE),
					true, new[]
					{
						_profileData.BackboneDefinitions.ContainsKey(backboneKey)
							? _profileData.BackboneDefinitions[backboneKey].NamingFile
							: "?"
					});

				return;
			}

			// Load naming XML doc from XML file
			// Get XML namespace
			var indexFileDocument = Extension.GetXmlDocument(indexFile, true, rule);
			var indexFileNamespaces = Extension.GetXmlNameSpaceManager(indexFile);

			// Both the document and the namespace manager are needed for the XPath queries below.
			if ((indexFileNamespaces == null) || (indexFileDocument == null))
			{
				Extension.Finding(rule, implementationIndex,
					I18N.L10N("i18n_rpt_cannot_load_index_file"), false, new[] { indexFile });
				return;
			}

			// Get all nodes with name leaf
			// Get the href attribute of the node
			foreach (XmlNode node in indexFileDocument.SelectNodes("//xxx:leaf", indexFileNamespaces))
			{
				strHREF = XmlHelper.GetXmlValue(node, @"@xlink:href", indexFileNamespaces, "");
				if (string.IsNullOrEmpty(strHREF)) continue;

                //Determine if the file is defined within the same eCTD sequence or is an attachment of another sequence

                var isInSameIndexFileScope = IsInSameIndexFileScope(strHREF, Path.GetFullPath(indexFile).Replace(Path.DirectorySeparatorChar, '\\'), false);

                //determine if the file is in the same application

                var isInSameApplication = false;

                //determine the sequence that a given xlink:href belongs to

                var sequenceOfReferencedFile = Extension.GetSequenceFromFilePath(
                    Extension.BuildFullPath(Path.GetDirectoryName(indexFile), strHREF));

                // isInSameApplication starts from whether the resolved target lies in the
                // r_app_path folder; the third argument is true only for targets outside this
                // index file's scope. A failure here is logged and leaves it false.
                try
                    {
                        isInSameApplication = Extension.IsFileInContextFolder(
                            Extension.BuildFullPath(Path.GetDirectoryName(indexFile), strHREF),
                            Extension.GetVariable<string>("r_app_path"), !isInSameIndexFileScope);
                }
                catch (Exception ex)
                    {
                        Logg.Error("Error in CheckNamingConventions, checking isInSameApplication 1");
                        Logg.Exc(ex);
                    } 

                try {
				// The first result is kept only if the target's sequence is not later than the
				// current one, the href is not rooted, and the strict BuildFullPath call gives a
				// path. Sequences compare as strings: current "0002" with target "0003" gives
				// CompareTo > 0, so the target is not counted. If an operand throws, the
				// assignment never happens and the earlier value stands.
				isInSameApplication = isInSameApplication && 
                    !(sequenceOfReferencedFile.CompareTo(currentSequence) > 0) //check that the sequence of the file being checked is not greater than the current sequence
                    && !Path.IsPathRooted(strHREF.Replace("/", "\\")) //check that the href would not make it a rooted path
                    && !string.IsNullOrEmpty(Extension.BuildFullPath(Path.GetDirectoryName(indexFile), strHREF, true));
				} 
				catch (Exception ex) 
				{
                    Logg.Error("Error in CheckNamingConventions, checking isInSameApplication 2");
                    Logg.Exc(ex);
				}


                //Get the "naked" part of the HREF value. For example, "hw/sample2009b-v-f04-tif.pdf" from "../m2/cover/hw/sample2009b-v-f04-tif.pdf" 
                var originalStrHref = strHREF;
				// Later checks and the failure report use this trimmed href, while originalStrHref
				// keeps the full value for reuse detection and messages.
				strHREF = GetCorePartHREF(strHREF);

				// Check if there is something to validate
				if (strHREF.Length > 0)
				{
					bool nodeHasValue;

					if (checkType.Equals(CheckType.extensions))
					{
						nodeHasValue = CheckSingleHREFExtension(strHREF, node, xmlDocNaming);
					}
					else
					{
						// For naming checks a target outside this index file's scope always counts
						// as passing, so only in-scope leaves can fail; the extension check has no
						// such exemption.
						nodeHasValue = CheckSingleHREFNaming(strHREF, node, indexFileNamespaces,
							xmlDocNaming,
							_profileData.BackboneDefinitions[backboneKey].IsStrictNaming, checkType) ||
						!isInSameIndexFileScope; 
					}

					// Out-of-scope targets in the same application, or in any application when
					// includeCrossApplication is set, are recorded as reuse, except leaves
					// directly under m1-administrative-information-and-prescribing-information.
					// Each message is the original href, " <=== [", the leaf ID, "] " and the
					// leaf's context.
					if (!isInSameIndexFileScope && (isInSameApplication || includeCrossApplication) && !node.ParentNode.Name.Equals("m1-administrative-information-and-prescribing-information"))
					{

                        //add files being re-used to the violations list

                        try
						{
							reuseData.Add(XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"),
								originalStrHref + " <=== [" +
								XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?") + "] " +
								GetReusedFileContext(node, indexFileNamespaces));

						}
						catch
						{
							/* do nothing */
						}

					}

					// For in-scope leaves of every type but extensions, a second leaf with the
					// same original href records both itself and the first leaf. Example: id1 and
					// then id2 both point to m3/a.pdf, so at id2 both entries are added; a third
					// leaf id3 adds its own entry, while the id1 entry fails as a duplicate key
					// and is dropped.
					if (isInSameIndexFileScope && !checkType.Equals(CheckType.extensions))
					{
						if (reusedLeadsMapping.ContainsValue(originalStrHref))
						{
							// Set the old original reference as violated
							try
							{
								reuseData.Add(
									XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"),
									originalStrHref + " <=== [" +
									XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?") +
									"] " +
									GetReusedFileContext(node, indexFileNamespaces));
							}
							catch
							{
								/* do nothing */
							}


							// validate also the old node where the referece was first detected 
							var firstOccurrenceOfFile = "";
							// Finds the first leaf by the ID stored for this href; the ID is
							// placed inside single quotes in the XPath.
							var childXmlNode =
								indexFileDocument.SelectSingleNode(
									string.Format(@"//xxx:leaf[@ID='{0}']",
										(string) reusedLeadsMapping.GetKey(
											reusedLeadsMapping.IndexOfValue(originalStrHref))),
									indexFileNamespaces);

							if (childXmlNode != null)
							{
								try
								{
									firstOccurrenceOfFile = GetReusedFileContext(childXmlNode, indexFileNamespaces);
								}
								catch
								{
									/* do nothing */
								}

								try
								{
									reuseData.Add(
										XmlHelper.GetXmlValue(childXmlNode, @"@ID", indexFileNamespaces,
											Guid.NewGuid() + "?"),
										originalStrHref + " <=== [" +
										XmlHelper.GetXmlValue(childXmlNode, @"@ID", indexFileNamespaces,
											Guid.NewGuid() + "?") + "] " + firstOccurrenceOfFile);
								}
								catch
								{
									/* do nothing */
								}
							}
							else
							{
								// This will trigger unknown error, if file is copy to another domain folder
								reuseData.Add(Guid.NewGuid() + "?",
									originalStrHref + " <=== [???]" + firstOccurrenceOfFile);
							}
						}

						// Recorded only after the lookup above, so a leaf never matches its own
						// entry.
						try
						{
							reusedLeadsMapping.Add(
								XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"),
								originalStrHref);
						}
						catch
						{
							/* do nothing */
						}
					}

					// A failed leaf gets entries in both the href list and the message list; the
					// message is the leaf's context, a space, the localized error text, then the
					// trimmed href.
					if (!nodeHasValue)
					{
						try
						{
							xmlDocIndexHREFS.Add(
								XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"), strHREF);
						}
						catch
						{
							/* do nothing */
						}

						// Extension failures use the second error text, naming failures the first.
						if (checkType.Equals(CheckType.extensions))
						{
							try
							{
								fileExpectedToFailValStatus.Add(
									XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"),
									GetReusedFileContext(node, indexFileNamespaces) + " " +
									I18N.L10N("i18n_txt_rpt_leaf_elem_error2") + strHREF);
							}
							catch
							{
								/* do nothing */
							}
						}
						else
						{
							try
							{
								fileExpectedToFailValStatus.Add(
									XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"),
									GetReusedFileContext(node, indexFileNamespaces) + " " +
									I18N.L10N("i18n_txt_rpt_leaf_elem_error") + strHREF);
							}
							catch
							{
								/* do nothing */
							}
						}
					}
					else
					{
						// Passing leaves are kept so the report can skip a failed href that passed
						// elsewhere.
						try
						{
							xmlDocLeafNamingViolatedHREFS.Add(
								XmlHelper.GetXmlValue(node, @"@ID", indexFileNamespaces, Guid.NewGuid() + "?"),
								strHREF);
						}
						catch
						{
							/* do nothing */
						}
					}
				}
			}

			// Report any file violating the specification
			foreach (string currentKey in xmlDocIndexHREFS.Keys)
			{
				// A failure is reported unless the same trimmed href passed under another leaf;
				// the extension check skips that exemption. Example: m3/x.pdf fails under one leaf
				// and passes under another, so a naming check reports nothing for it. The location
				// shown is the index path with the application root removed.
				if (!xmlDocLeafNamingViolatedHREFS.ContainsValue(xmlDocIndexHREFS[currentKey]) ||
				    checkType.Equals(CheckType.extensions))
				{
					// Excludes reuse, whose in-scope leaves always land in the failed list because
					// CheckSingleHREFNaming returns false for that type.
					if (checkType.Equals(CheckType.files) || checkType.Equals(CheckType.extensions) ||
					    checkType.Equals(CheckType.folders) || checkType.Equals(CheckType.fullpath) ||
					    checkType.Equals(CheckType.foldersandfileswherenofilesareallowed))
					{
						Extension.Finding(rule, implementationIndex, indexFile.Replace(validatorRootPath, ""),
							false, new[] {(string) fileExpectedToFailValStatus[currentKey]});
					}
				}
			}


			//Show violations of files being re-used


			if (reuseData.Count > 0 && checkType.Equals(CheckType.reuse))
			{
				// Messages are sorted as strings, so output follows href text rather than leaf
				// order; each message becomes its own finding.
				var messages = new List<string>();

				foreach (string currentReuseMessage in reuseData.Values)
				{
					messages.Add(currentReuseMessage);
				}

				messages.Sort();

				foreach (var messageToShow in messages)
				{
					Extension.Finding(rule, implementationIndex, indexFile.Replace(validatorRootPath, ""),
						false, new[] {messageToShow});
				}
			}


		}

		/// <summary>
		/// Describes where a leaf sits: the parent element name, and for a node-extension parent
		/// also its title (or "?") and the leaf's absolute node path.
		/// </summary>
		private string GetReusedFileContext(XmlNode n, XmlNamespaceManager nsmgr)
		{
			if (!n.ParentNode.Name.Equals(LocalDef.TXT_ECTD_ELEM_NODE_EXTENSION))
				return n.ParentNode.Name;


			return n.ParentNode.Name + " (" + XmlHelper.GetXmlValue(n, "../title", nsmgr, "?") + ")  " +
			       XmlHelper.GetAbsoluteNodePath(n);
		}

		/// <summary>
		/// Removes each leading "../" while counting them, then removes that many further leading
		/// segments. Example: "../../0001/m3/x/y.pdf" loses both "../" to give "0001/m3/x/y.pdf",
		/// then "0001/" and "m3/" to give "x/y.pdf". An href without "../" comes back unchanged; if
		/// no "/" is left, IndexOf gives -1 and Substring(0) keeps the string.
		/// </summary>
		private string GetCorePartHREF(string strHREF)
		{
			int indexSlash;
			var slashesFound = 0;

			while (strHREF.StartsWith("../"))
			{
				indexSlash = strHREF.IndexOf("/");
				strHREF = strHREF.Substring(indexSlash + 1);
				slashesFound++;
			}

			for (; slashesFound > 0; slashesFound--)
			{
				indexSlash = strHREF.IndexOf("/");
				strHREF = strHREF.Substring(indexSlash + 1);
			}


			return strHREF;
		}

		private bool CheckSingleHREFNaming(string strHREF, XmlNode n, XmlNamespaceManager nsmgr,
			XmlDocument xmlDocNaming,
			bool isStrictNamingMode, CheckType check)
		{
			Regex sRegEx;
			Match myMatch;

			var xpathFilter = "";

			// Get the xpath of the XNode and remove node-extension and study
			var elementPath = XmlHelper.GetAbsoluteNodePath(n.ParentNode);
			// Every occurrence of these substrings is removed, so leaves under node-extension or
			// study wrappers look up the same item element as their enclosing section.
			elementPath = elementPath.Replace("/" + LocalDef.TXT_ECTD_ELEM_NODE_EXTENSION, "");
			elementPath = elementPath.Replace("/" + LocalDef.TXT_ECTD_ELEM_STUDY, "");

			var validFilepath = false;

			var homeElement = "";
			// An optional home attribute on the naming root is a prefix removed from every path
			// pattern.
			var homeNode = xmlDocNaming.DocumentElement.SelectSingleNode("@home");
			if (homeNode != null)
				homeElement = homeNode.InnerText;

			XmlNodeList namingNodes;

			if (check.Equals(CheckType.folders) || check.Equals(CheckType.fullpath) ||
			    check.Equals(CheckType.foldersandfileswherenofilesareallowed))
			{
				// Query the naming file per xpath of the current node
				namingNodes =
					xmlDocNaming.DocumentElement.SelectNodes(string.Format(@"item[@element='{0}']/@path", elementPath));

				foreach (XmlNode xNResultItem in namingNodes)
				{
					// Get the naming check pattern
					if (xNResultItem != null)
					{
						xpathFilter = xNResultItem.InnerText;

						// Resolve folders located in {{xpath}}
						xpathFilter = ResolveContainedXPath(n, nsmgr, xpathFilter);

						// Patterns may use backslashes, while hrefs are compared with slashes.
						xpathFilter = xpathFilter.Replace('\\', '/');

						if (homeElement.Length > 0)
						{
							homeElement = homeElement.Replace('\\', '/');
							xpathFilter = xpathFilter.Replace(homeElement, "");
						}

						// Patterns become regular expressions: ** spans folders and * one name.
						// Strict mode allows only lowercase letters, digits and hyphens and
						// anchors both ends; otherwise * may also cross folders and only the start
						// is anchored, so the match works as a prefix test. Other regex characters
						// in a pattern, such as ".", keep their regex meaning.
						if (!xpathFilter.EndsWith(@"/"))
						{
							if (xpathFilter.Contains(@"/"))
							{
								var sPathContentRegExp = xpathFilter;

								if (isStrictNamingMode)
								{
									if (sPathContentRegExp.EndsWith("/**"))
										sPathContentRegExp = sPathContentRegExp.Substring(0,
											sPathContentRegExp.Length - 2) +
										                     @"(([a-z0-9-]{1,}/)+|)";

									if (sPathContentRegExp.EndsWith("/*"))
										sPathContentRegExp = sPathContentRegExp.Substring(0,
											sPathContentRegExp.Length - 1) + @"([a-z0-9-]{1,}/|)";

									sPathContentRegExp = sPathContentRegExp.Replace("**", @"[a-z0-9-/]{0,}")
										.Replace("*", @"[a-z0-9-]{0,}");
								}
								else
								{
									sPathContentRegExp = sPathContentRegExp.Replace("**", @"[a-z0-9-/]{0,}");
									sPathContentRegExp = sPathContentRegExp.Replace("*", @"[a-z0-9-/]{0,}");
								}

								// create the expression and match
								sRegEx = new Regex("^" + sPathContentRegExp + (isStrictNamingMode ? "$" : ""));
							}
							else
							{
								// A pattern with no slash accepts any non-empty folder part made
								// of the allowed characters.
								sRegEx = new Regex("^" + @"[a-z0-9-/]{1,}" + (isStrictNamingMode ? "$" : ""));
							}
						}
						else
						{
							// A pattern ending in "/" is converted without the trailing-wildcard
							// forms.
							var sPathContentRegExp = "";
							if (isStrictNamingMode)
							{
								sPathContentRegExp = xpathFilter.Replace("**", @"[a-z0-9-/]{0,}")
									.Replace("*", @"[a-z0-9-]{0,}");
							}
							else
							{
								sPathContentRegExp = xpathFilter.Replace("**", @"[a-z0-9-/]{0,}");
								sPathContentRegExp = xpathFilter.Replace("*", @"[a-z0-9-/]{0,}");
							}

							sRegEx = new Regex("^" + sPathContentRegExp + (isStrictNamingMode ? "$" : ""));
						}

						// check the path of the file
						myMatch = sRegEx.Match(strHREF.Substring(0, strHREF.LastIndexOf("/") + 1));

						if (myMatch.Success)
						{
							// is valid path
							var typeOfDir = "";
							try
							{
								// The file attribute sits on the same item as the matched @path;
								// when it is absent, typeOfDir stays empty.
								typeOfDir = xNResultItem.SelectSingleNode(@"..").Attributes["file"].Value;
							}
							catch
							{
								/* do nothing */
							}

							// The first matching item decides: it makes the path valid unless its
							// file attribute is "-" and the type is
							// foldersandfileswherenofilesareallowed, in which case the leaf fails.
							if (!typeOfDir.Equals("-") || !check.Equals(CheckType.foldersandfileswherenofilesareallowed))
							{
								validFilepath = true;

								break;
							}

							if (!typeOfDir.Equals("-") || !check.Equals(CheckType.foldersandfileswherenofilesareallowed))
							{
								break;
							}

							// i.e. module3/3-2-3/3-2-3-e/**/*    file="-"
							validFilepath = false;
							break;
						}
					}
				}

				// violated path rule
				if (!validFilepath)
				{
					// Also reached when the element has no @path item at all.
					return false;
				}
			}


			// folders and foldersandfileswherenofilesareallowed end here with true; reuse and
			// extensions skipped the path phase and get false.
			if (!check.Equals(CheckType.files) && !check.Equals(CheckType.fullpath))
			{
				return validFilepath;
			}

			var filename = "";
			var filenamePart = "";

			// Query the naming file per xpath of the current node
			namingNodes =
				xmlDocNaming.DocumentElement.SelectNodes(string.Format(@"item[@element='{0}']/@file", elementPath));

			// Each @file item is tried in turn, and the first match returns true.
			foreach (XmlNode xNResultItem in namingNodes)
			{
				// Get the naming check pattern
				if (xNResultItem != null)
				{
					if (xNResultItem.InnerText.Length > 0)
					{
						filename = xNResultItem.InnerText;

						// Resolve filenames located in {{xpath}}
						filename = ResolveContainedXPath(n, nsmgr, filename);

						// A lone * accepts any name without ?, *, :, /, |, < or >.
						if (filename.Equals("*"))
						{
							filename = @"[^?*:/|<>]{0,}";
						}

						// A lone - becomes ^$, which only an empty file name matches, so a leaf
						// fails where no files are allowed.
						if (filename.Equals("-"))
						{
							filename = filename.Replace("-", "^$");
						}


						// Other patterns are used without added anchors, so a match anywhere in
						// the file name counts; the file name is the text after the last "/", or
						// the whole href.
						sRegEx = new Regex(filename);

						var splitPosition = strHREF.LastIndexOf("/");
						if (splitPosition >= 0)
							myMatch = sRegEx.Match((filenamePart = strHREF.Substring(splitPosition + 1)));
						else
							myMatch = sRegEx.Match((filenamePart = strHREF));
					}
					else
					{
						// An empty file attribute accepts the file at once, even if earlier items
						// did not match.
						return true;
					}

					// is valid file
					if (myMatch.Success)
					{
						return true;
					}
				}
			}

			// Example: two @file items, neither matching, give Count 2 and false; no @file item
			// gives true.
			if (namingNodes != null)
			{
				// if the file is bad but no file rule is present return empty result
				return (namingNodes.Count == 0);
			}

			return true;
		}
		  
		/// <summary>
		/// Replaces each {{xpath}} in s with the InnerText of the node that xpath selects relative
		/// to nRef, using nsmgr. Example: "{{../title}}" becomes the text of the leaf's sibling
		/// title element, and every copy of the same placeholder is replaced at once. If the XPath
		/// selects nothing or the braces do not pair up, the exception is logged and s is returned
		/// as resolved so far.
		/// </summary>
		internal string ResolveContainedXPath(XmlNode nRef, XmlNamespaceManager nsmgr, string s)
		{
			var xpathWithin = "";
			var fillIn = "";
			var indexCurlyStart = -1;

			while (s.IndexOf("{{", System.StringComparison.Ordinal) >= 0)
			{
				indexCurlyStart = s.IndexOf("{{", System.StringComparison.Ordinal);
				try
				{
					if (indexCurlyStart >= 0)
					{
						fillIn = s.Substring(indexCurlyStart,
							s.IndexOf("}}", System.StringComparison.Ordinal) - indexCurlyStart + 2);
						xpathWithin = fillIn.Substring(2, fillIn.Length - 4);
					}

					if (!string.IsNullOrEmpty(xpathWithin))
					{
						s = s.Replace(fillIn, nRef.SelectSingleNode(xpathWithin, nsmgr).InnerText);
					}
				}
				catch (Exception ex)
				{
					Logg.Error("ResolveContainedXPath: " + s);
					Logg.Exc(ex);

					return s;
				}


			}

			return s;
		}

		private bool CheckSingleHREFExtension(string strHREF, XmlNode n, XmlDocument xmlDocNaming)
		{
			Regex sRegEx;
			Match myMatch;

			// Get the xpath of the XNode and remove node-extension and study
			var strXPathFilename = XmlHelper.GetAbsoluteNodePath(n.ParentNode);
			strXPathFilename = strXPathFilename.Replace("/" + LocalDef.TXT_ECTD_ELEM_NODE_EXTENSION, "");
			strXPathFilename = strXPathFilename.Replace("/" + LocalDef.TXT_ECTD_ELEM_STUDY, "");

			//Extract the file reg exp and name
			var xNResultItem =
				xmlDocNaming.DocumentElement.SelectSingleNode(
					string.Format(@"item[@element='{0}']/@file", strXPathFilename));

			if ((xNResultItem != null))
			{
				if (xNResultItem.InnerText.Length > 0)
				{
					var filenamePart = xNResultItem.InnerText;

					if (filenamePart.Equals("*"))
					{
						return true;
					}

					if (filenamePart.Equals("-"))
					{
						return true;
					}

					var findPos = 0;
					filenamePart = filenamePart.Substring(findPos);

					sRegEx = new Regex(filenamePart);

					var splitAt = strHREF.LastIndexOf(@"/");
					if (splitAt >= 0)
					{
						myMatch = sRegEx.Match(strHREF.Substring(splitAt + 1));
					}
					else
					{
						myMatch = sRegEx.Match(strHREF);
					}

					// is valid file
					return myMatch.Success;
				}

				return true;
			}

			return true;
		}

		/// <summary>
		/// Decides whether an href's target belongs with the index file. The href is resolved
		/// against the index folder and must start, ignoring case, with both
		/// r_sequence_path_backslash and r_app_path. Then an index under \m1\ accepts only targets
		/// under \m1\, and any other index only targets outside it. Errors return
		/// returnTrueForInvalidPath.
		/// </summary>
		private bool IsInSameIndexFileScope(string strHREF, string strIndexFile,
			bool returnTrueForInvalidPath = false)
		{
			try
			{
				if (string.IsNullOrEmpty(strHREF))
				{
					return false;
				}

				// Slashes become backslashes so the prefix and \m1\ tests see one separator; a
				// rooted href is compared as given.
				strHREF = strHREF.Replace("/", @"\");
				var indexFilePath = Path.GetDirectoryName(strIndexFile);

				var fullPath = strHREF;

				if (!Path.IsPathRooted(fullPath))
				{
					// If resolving throws, fullPath stays the backslashed relative href and is
					// compared as is.
					try
					{
						fullPath = Extension.BuildFullPath(indexFilePath, strHREF);
						// Back to backslashes, as the variables compared below have them (Mono gives '/').
						fullPath = Path.GetFullPath(fullPath).Replace(Path.DirectorySeparatorChar, '\\');
					}
					catch
					{
						/* do nothing */
					}
				}

				if (
					!fullPath.StartsWith(Extension.GetVariable<string>("r_sequence_path_backslash"), StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}

				// Here fullpath could be wrong, due to xlink:href errors
				if (!fullPath.StartsWith(Extension.GetVariable<string>("r_app_path"), StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}

				// The \m1\ test compares substrings, so a folder named m1 anywhere in either path
				// counts.
				if (strIndexFile.Contains(@"\m1\"))
				{
					return fullPath.Contains(@"\m1\");
				}

				return !fullPath.Contains(@"\m1\");
			}
			catch (Exception ex)
			{
				Logg.Error("Error checking file location");
				Logg.Exc(ex);
				// The caller in this class passes false, so an error puts the leaf out of scope.
				return returnTrueForInvalidPath;
			}
		}

		#endregion
	}
}
