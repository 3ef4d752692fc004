/*
 * Finds link annotations in PDF documents, classifies each one by action and target, and turns
 * them into report findings, count variables and XML result variables for workflow steps. Each
 * exported step resolves its parameters and skips ignored or non-.pdf files. It then reads the
 * links from the per-file cache _listHyperlinks or, on a miss, from a document passed in modParams
 * or loaded from disk. GetHyperlinks walks the annotations of each page, adds to the per-file
 * totals in _linkTotals and, unless only totals are wanted, hands each Link annotation to
 * ProcessHyperlink, which builds a LinkInfo with its LinkType flags. CheckLinkTotalThresholds and
 * IsLinked only read what earlier steps left in these caches and totals, so they depend on those
 * steps having run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using IFilterTextReader;
using Zalvavia.YAPP;
using ZALVAVIA.Automator.Globals;
using System.Xml;
namespace ZALVAVIA.Automator
{
	public partial class WorkflowExtension_PDF
	{
		/// <summary>
		/// Reports the links of one PDF that pass a type filter, a destination-path pattern or a
		/// raw-syntax pattern. When the type list contains excessiveusage, it only compares the
		/// file's link count with a threshold. Results go to findings, to count variables and to an
		/// XML result variable. Link lists are reused from, or added to, the per-file cache.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{CB5B5E4A-D1C0-4BFF-90ED-64E5C91D6F64}", Category = "PDF", Subject = "Hyperlinks", Check = "Find Hyperlinks", Parameters = "pdf,ignore_file_list,type_list,threshold,weblink_pattern,deep_tree_scan,show_ignored,invalid_link_syntax,save_count_to,include_encrypted,destination_pattern,save_matching_count_to,hide_findings,save_result_to", LicKey = "PDF")]
		public void FindHyperlinks(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = this.Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = this.Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = this.Extension.GetParam("ignore_file_list", actionParameters, modParams);
			string typeList = this.Extension.GetParamResolved("type_list", actionParameters, modParams, false);
			bool showIgnored = Misc.BoolFromString(this.Extension.GetParam("show_ignored", actionParameters, modParams, "false"));
			bool includeEncrypted = Misc.BoolFromString(this.Extension.GetParam("include_encrypted", actionParameters, modParams, "false"));
			// The default and the empty check below both fall back to 30000, so a parameter that
			// resolves to an empty string still gives a threshold.
			string threshold = this.Extension.GetParamResolved("threshold", actionParameters, modParams, false, "30000");
			if (string.IsNullOrEmpty(threshold))
			{
				threshold = "30000";
			}
			string saveCountTo = this.Extension.GetParamResolved("save_count_to", actionParameters, modParams, false, "");
			string saveMatchingCountTo = this.Extension.GetParamResolved("save_matching_count_to", actionParameters, modParams, false, "");
			bool deepTreeScan = Misc.BoolFromString(this.Extension.GetParamResolved("deep_tree_scan", actionParameters, modParams, false, "false"));
			string weblinkPattern = "";
			// An empty parameter falls back to the last stored r_weblink_pattern and then to the
			// built-in pattern. The result is written back below, so later steps without the
			// parameter reuse it.
			weblinkPattern = this.Extension.GetParamResolved("weblink_pattern", actionParameters, modParams, true, weblinkPattern);
			if (string.IsNullOrEmpty(weblinkPattern))
			{
				weblinkPattern = this.Extension.GetVariable<string>("r_weblink_pattern", "^(?i)https://|^(?i)http://|[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.(?:[a-zA-Z]{2}|(?i)com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)$|^(?i)file://");
			}
			string invalidLinkSyntax = this.Extension.GetParamResolved("invalid_link_syntax", actionParameters, modParams, true, "");
			string destinationPattern = this.Extension.GetParamResolved("destination_pattern", actionParameters, modParams, true, "");
			bool hideFindings = Misc.BoolFromString(this.Extension.GetParamResolved("hide_findings", actionParameters, modParams, false, "false"));
			string saveResultTo = this.Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
			// Clearing the result variable first means an early return leaves it empty rather than
			// holding the result for an earlier file.
			if (!string.IsNullOrEmpty(saveResultTo))
			{
				this.Extension.SetVariable<string>(saveResultTo, "");
			}
			// ThisLock is static, so concurrent calls on any instance of this class serialise this
			// write.
			lock (WorkflowExtension_PDF.ThisLock)
			{
				this.Extension.SetVariable<string>("r_weblink_pattern", weblinkPattern);
			}
			// Ignored documents, and paths not ending in .pdf (compared case-insensitively), end
			// the step with no output besides the cleared result variable.
			if (this.IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnored) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}
			LinkType typesToInclude = LinkType.notset;
			LinkType typesRequired = LinkType.notset;
			LinkType typesExcluded = LinkType.notset;
			// Any type list containing excessiveusage switches to totals-only mode: links are
			// counted rather than collected, and the filter sets stay notset.
			bool totalsOnly = typeList.Contains("excessiveusage");
			// Type names are comma-separated LinkType names. Plain names go into the include set,
			// + names into both the include and required sets, and - names only into the excluded
			// set. For +broken,-extwww,idoc this gives include broken|idoc, required broken and
			// excluded extwww. Enum.Parse is case-sensitive and throws on an unknown name, while
			// '*' skips parsing entirely.
			if (!totalsOnly && !string.IsNullOrEmpty(typeList) && !typeList.Equals("*"))
			{
				string[] typeNames = typeList.Split(new char[]
				{
					','
				});
				for (int i = 0; i < typeNames.Length; i++)
				{
					string typeName = typeNames[i];
					if (!typeName.StartsWith("-"))
					{
						if (typeName.StartsWith("+"))
						{
							typesToInclude |= (LinkType)Enum.Parse(typeof(LinkType), typeName.Substring(1));
						}
						else
						{
							typesToInclude |= (LinkType)Enum.Parse(typeof(LinkType), typeName);
						}
					}
					if (typeName.StartsWith("+"))
					{
						typesRequired |= (LinkType)Enum.Parse(typeof(LinkType), typeName.Substring(1));
					}
					if (typeName.StartsWith("-"))
					{
						typesExcluded |= (LinkType)Enum.Parse(typeof(LinkType), typeName.Substring(1));
					}
				}
			}
			List<LinkInfo> hyperlinks;
			// Test runs stop here, after the type list has been parsed, without touching the file.
			if (activity.IsTest)
			{
				return;
			}
			bool closeDocument = false;
			PDIDocument document = null;
			// A cache hit reuses links collected by an earlier step for this exact path, and
			// document stays null.
			if (this._listHyperlinks.ContainsKey(pdfFile))
			{
				hyperlinks = this._listHyperlinks[pdfFile];
			}
			else
			{
				hyperlinks = new List<LinkInfo>();
				// A PDIDocument passed in modParams belongs to the caller and is never closed
				// here; only a document loaded from disk sets closeDocument.
				if (modParams == null || !modParams.ContainsKey("pdidocument"))
				{
					if (!File.Exists(pdfFile))
					{
						Logg.Error("File not found:" + pdfFile);
						return;
					}
					document = this.TryLoadPDF(pdfFile);
					if (document == null)
					{
						return;
					}
					closeDocument = true;
				}
				else
				{
					document = (PDIDocument)modParams["pdidocument"].Value;
				}
				// This is decided before collection. Totals-only runs gather no links, and an
				// excluded encrypted file yields an empty list, so neither result is cached.
				bool cacheLinks = !totalsOnly && (includeEncrypted || !document.Encrypted);
				this.GetHyperlinks(document, pdfFile, typesToInclude | typesRequired, totalsOnly, deepTreeScan, ref hyperlinks, includeEncrypted);
				try
				{
					// When destination problems are to be checked, the loaded document stays open
					// for the tests below and is closed after them.
					if (closeDocument && !typeList.Contains("destproblem"))
					{
						document.Close();
					}
				}
				catch
				{
				}
				if (cacheLinks)
				{
					this.AddFileToCachedHyperlinkList(pdfFile);
					foreach (LinkInfo info in hyperlinks)
					{
						this.UpdateCachedHyperlinkList(pdfFile, info);
					}
				}
			}
			// Every link's destination is tested against the document, which is reloaded when the
			// links came from the cache. LinkInfo is a reference type, so when the list is the
			// cached one the destproblem flag stays on the cached links for later steps.
			if (typeList.Contains("destproblem"))
			{
				if (document == null)
				{
					closeDocument = false;
					if (modParams == null || !modParams.ContainsKey("pdidocument"))
					{
						document = this.TryLoadPDF(pdfFile);
						if (document == null)
						{
							return;
						}
						closeDocument = true;
					}
					else
					{
						document = (PDIDocument)modParams["pdidocument"].Value;
					}
				}
				// Sorting a copy leaves the order of the list used for reporting below untouched;
				// setting r_bool_sort_links_before_destination_check to false skips the sort.
				List<LinkInfo> linksToCheck = new List<LinkInfo>();
				foreach (LinkInfo link in hyperlinks)
				{
					linksToCheck.Add(link);
				}
				if (this.Extension.GetVariable<bool>("r_bool_sort_links_before_destination_check", true))
				{
					linksToCheck.Sort(new Comparison<LinkInfo>(Sort_LinkInfo));
				}
				foreach (LinkInfo link in linksToCheck)
				{
					if (!this.TestLinkDestination(pdfFile, link, document, deepTreeScan))
					{
						link.LinkType |= LinkType.destproblem;
					}
				}
				this.RemovePDICacheForThread();
			}
			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch
			{
			}
			int matchingCount = 0;
			XmlDocument resultXml = new XmlDocument();
			resultXml.AppendChild(XmlHelper.Child(resultXml, "root", ""));
			if (!totalsOnly)
			{
				int progressCounter = 0;
				int linkIndex = 0;
				foreach (LinkInfo link in hyperlinks)
				{
					progressCounter++;
					linkIndex++;
					// Progress goes out every 100 links, so for 250 links it is reported at
					// 100/250 and at 200/250.
					if (progressCounter == 100)
					{
						progressCounter = 0;
						activity.ReportProgress(Path.GetFileName(pdfFile) + " (" + linkIndex.ToString() + "/" + hyperlinks.Count.ToString() + ")", -1.0, -1.0);
					}
					// A link is included when the type list is non-empty and the link overlaps the
					// include set, has every required flag and has none of the excluded ones. With
					// the example sets above, broken|idoc passes and broken|extwww fails on the
					// exclusion. A set invalid_link_syntax turns these findings off, leaving only
					// the syntax check below, while '*' reports every link.
					bool include = !string.IsNullOrEmpty(typeList);
					if (typesToInclude != LinkType.notset)
					{
						include = (include && (typesToInclude & link.LinkType) != LinkType.notset);
					}
					if (typesRequired != LinkType.notset)
					{
						include = (include && (typesRequired & link.LinkType) == typesRequired);
					}
					if (typesExcluded != LinkType.notset)
					{
						include = (include && (typesExcluded & link.LinkType) == LinkType.notset);
					}
					include = (include && string.IsNullOrEmpty(invalidLinkSyntax));
					// Links without a resolved target path are not filtered by
					// destination_pattern.
					if (!string.IsNullOrEmpty(destinationPattern) && !string.IsNullOrEmpty(link.FullTargetPath))
					{
						bool destinationMatches = Regex.IsMatch(link.FullTargetPath, destinationPattern);
						include &= destinationMatches;
					}
					if (include || typeList.Equals("*"))
					{
						if (!hideFindings)
						{
							this.Extension.FindingPDF(activity, actionParamsIndex, pdfFile, activity.Implementations[actionParamsIndex].ReportSubjectI18N, true, new string[]
							{
								pdfFile,
								link.Page.ToString("000000"),
								link.Target
							});
						}
						// Matching links are added to resultXml, which is published through the
						// result variable at the end.
						if (!string.IsNullOrEmpty(saveResultTo))
						{
							this.AddLinkToVar(resultXml, link, false);
						}
						matchingCount++;
					}
					// The raw destination is cut at its first NUL character, so anything after
					// that terminator is neither matched nor reported.
					if (!string.IsNullOrEmpty(invalidLinkSyntax) && !string.IsNullOrEmpty(link.DestRaw))
					{
						string destRaw = link.DestRaw;
						if (destRaw.Contains("\0"))
						{
							destRaw = destRaw.Substring(0, destRaw.IndexOf("\0"));
						}
						if (Regex.IsMatch(destRaw, invalidLinkSyntax))
						{
							if (!hideFindings)
							{
								this.Extension.FindingPDF(activity, actionParamsIndex, pdfFile, I18N.L10N("i18n_txt_rpt_pdf_hyperlink_format_problem"), false, new string[]
								{
									pdfFile,
									link.Page.ToString("000000"),
									destRaw
								});
							}
							if (!string.IsNullOrEmpty(saveResultTo))
							{
								this.AddLinkToVar(resultXml, link, false);
							}
						}
					}
				}
			}
			else
			{
				// In totals-only mode a non-numeric threshold keeps 30000. Slot 1 of the file's
				// _linkTotals entry is compared with it, and slot 1 of the '#' entry is shown as
				// the overall total in run info rather than as a finding.
				int linkThreshold = 30000;
				if (Misc.IsNumeric(threshold))
				{
					linkThreshold = Convert.ToInt32(threshold);
				}
				if (!hideFindings)
				{
					if (this._linkTotals.ContainsKey(pdfFile) && this._linkTotals[pdfFile].Length > 1 && this._linkTotals[pdfFile][1] > linkThreshold)
					{
						this.Extension.FindingPDF(activity, actionParamsIndex, pdfFile, string.Format(I18N.L10N("i18n_txt_rpt_pdf_link_threshold"), linkThreshold.ToString()), false, new string[]
						{
							pdfFile,
							this._linkTotals[pdfFile][1].ToString()
						});
					}
					if (this._linkTotals.ContainsKey("#") && this._linkTotals["#"].Length > 1)
					{
						this._runtimeData.Reporting.UpdateInfo(((IWorkflowItem)activity).GUID, I18N.L10N("i18n_txt_rpt_pdf_links_total"), new string[]
						{
							this._linkTotals["#"][1].ToString()
						});
					}
				}
			}
			if (!string.IsNullOrEmpty(saveCountTo))
			{
				// In totals-only mode the count comes from _linkTotals; otherwise it is the size
				// of the link list before any filtering.
				this.Extension.SetVariable<string>(saveCountTo, (totalsOnly && this._linkTotals.ContainsKey(pdfFile) && this._linkTotals[pdfFile].Length > 1) ? this._linkTotals[pdfFile][1].ToString() : hyperlinks.Count.ToString());
			}
			if (!string.IsNullOrEmpty(saveMatchingCountTo))
			{
				this.Extension.SetVariable<string>(saveMatchingCountTo, matchingCount.ToString());
			}
			if (!string.IsNullOrEmpty(saveResultTo))
			{
				// The result variable receives the name of a second variable, formed from its own
				// name plus an underscore, and that second variable holds the XML. For
				// save_result_to=res, res holds res_ and res_ holds the document.
				this.Extension.SetVariable<string>(saveResultTo, saveResultTo + "_");
				this.Extension.SetVariable<string>(saveResultTo + "_", resultXml.OuterXml);
			}
		}

		/// <summary>
		/// Compares a link count with a threshold and reports it when exceeded. With no link type
		/// it uses the '#' total from _linkTotals. Otherwise it counts the cached links, across all
		/// files in _listHyperlinks, that carry any flag of the named type.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{DF390977-E759-43B4-AF24-2972EBADA845}", Category = "PDF", Subject = "Hyperlinks", Check = "Hyperlink totals", Parameters = "link_type,threshold,save_result_to,hide_findings", LicKey = "PDF")]
		public void CheckLinkTotalThresholds(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = this.Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string linkTypeName = this.Extension.GetParamResolved("link_type", actionParameters, modParams, false);
			string thresholdText = this.Extension.GetParamResolved("threshold", actionParameters, modParams, false);
			bool hideFindings = Misc.BoolFromString(this.Extension.GetParamResolved("hide_findings", actionParameters, modParams, false, "false"));
			string saveResultTo = this.Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "");
			if (!string.IsNullOrEmpty(saveResultTo))
			{
				// The variable starts at 0 and is only overwritten when the threshold is exceeded.
				this.Extension.SetVariable<string>(saveResultTo, "0");
			}
			// A missing or non-numeric threshold stays -1, so every count, even zero, exceeds it.
			int threshold = -1;
			if (Misc.IsNumeric(thresholdText))
			{
				threshold = int.Parse(thresholdText);
			}
			LinkType linkType = LinkType.notset;
			// An empty or unknown name fails to parse, which sends the step to the overall-total
			// branch.
			Enum.TryParse<LinkType>(linkTypeName, out linkType);
			if (this._runtimeData.Get<bool>("r_baseline_optimization_enabled", false) && this._runtimeData.Get<XmlDocument>("r_baseline_optimization_previous_cache", null) != null && !hideFindings)
			{
				this.Extension.Info(activity, actionParamsIndex, "Attention!", true, new string[]
				{
					I18N.L10N("i18n_txt_rpt_baseline_note")
				});
			}
			if (linkType.Equals(LinkType.notset))
			{
				// If no totals were ever recorded, the '#' lookup throws; the exception is logged
				// and the step ends without a finding.
				try
				{
					if (this._linkTotals["#"][1] > (long)threshold)
					{
						if (!hideFindings)
						{
							this.Extension.Finding(activity, actionParamsIndex, I18N.L10N("i18n_txt_rpt_pdf_total"), false, new string[]
							{
								this._linkTotals["#"][1].ToString()
							});
						}
						if (!string.IsNullOrEmpty(saveResultTo))
						{
							this.Extension.SetVariable<string>(saveResultTo, this._linkTotals["#"][1].ToString());
						}
					}
				}
				catch (Exception exc)
				{
					Logg.Error("Error getting hyperlink totals");
					Logg.Exc(exc);
				}
				return;
			}
			long total = 0L;
			// Only cached links are counted, so files scanned in totals-only mode or skipped as
			// encrypted add nothing.
			foreach (KeyValuePair<string, List<LinkInfo>> entry in this._listHyperlinks)
			{
				foreach (LinkInfo link in entry.Value)
				{
					if ((link.LinkType & linkType) != LinkType.notset)
					{
						total += 1L;
					}
				}
			}
			if (total > (long)threshold)
			{
				if (!hideFindings)
				{
					this.Extension.Finding(activity, actionParamsIndex, I18N.L10N("i18n_txt_rpt_pdf_total"), false, new string[]
					{
						total.ToString()
					});
				}
				if (!string.IsNullOrEmpty(saveResultTo))
				{
					this.Extension.SetVariable<string>(saveResultTo, total.ToString());
				}
			}
		}

		/// <summary>
		/// Reports the links of one PDF whose action name matches the action_types pattern,
		/// optionally keeping only those whose JavaScript text contains a given string, and can
		/// save them as XML. Links are collected for every type, without totals-only mode or deep
		/// scanning. The list is always cached, even when it is empty because an encrypted file was
		/// excluded.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{AA192E35-AE3B-4032-ABC5-BC2CE2E75C09}", Category = "PDF", Subject = "Hyperlinks", Check = "Hyperlinks, by Action type", Parameters = "pdf,ignore_file_list,show_ignored,action_types,include_encrypted,search_javascript_for,hide_findings,save_result_to", LicKey = "PDF")]
		public void GetHyperlinksByAction(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = this.Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = this.Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = this.Extension.GetParam("ignore_file_list", actionParameters, modParams, "");
			string actionTypes = this.Extension.GetParamResolved("action_types", actionParameters, modParams, false, "");
			string javaScriptSearch = this.Extension.GetParamResolved("search_javascript_for", actionParameters, modParams, false, "");
			bool showIgnored = Misc.BoolFromString(this.Extension.GetParam("show_ignored", actionParameters, modParams, "false"));
			bool includeEncrypted = Misc.BoolFromString(this.Extension.GetParam("include_encrypted", actionParameters, modParams, "false"));
			bool hideFindings = Misc.BoolFromString(this.Extension.GetParamResolved("hide_findings", actionParameters, modParams, false, "false"));
			string saveResultTo = this.Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
			if (!string.IsNullOrEmpty(saveResultTo))
			{
				this.Extension.SetVariable<string>(saveResultTo, "");
			}
			if (this.IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnored) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}
			List<LinkInfo> hyperlinks;
			bool closeDocument = false;
			PDIDocument document = null;
			if (this._listHyperlinks.ContainsKey(pdfFile))
			{
				hyperlinks = this._listHyperlinks[pdfFile];
			}
			else
			{
				hyperlinks = new List<LinkInfo>();
				if (modParams == null || !modParams.ContainsKey("pdidocument"))
				{
					if (!File.Exists(pdfFile))
					{
						Logg.Error("File not found:" + pdfFile);
						return;
					}
					document = this.TryLoadPDF(pdfFile);
					if (document == null)
					{
						return;
					}
					closeDocument = true;
				}
				else
				{
					document = (PDIDocument)modParams["pdidocument"].Value;
				}
				this.GetHyperlinks(document, pdfFile, LinkType.unknown, false, false, ref hyperlinks, includeEncrypted);
				try
				{
					if (closeDocument)
					{
						document.Close();
					}
				}
				catch
				{
				}
				this.AddFileToCachedHyperlinkList(pdfFile);
				foreach (LinkInfo info in hyperlinks)
				{
					this.UpdateCachedHyperlinkList(pdfFile, info);
				}
			}
			XmlDocument resultXml = new XmlDocument();
			resultXml.AppendChild(XmlHelper.Child(resultXml, "root", ""));
			foreach (LinkInfo link in hyperlinks)
			{
				bool matches = false;
				if (!string.IsNullOrEmpty(link.Action))
				{
					try
					{
						// '*' matches every link that has an action name. Any other value is a
						// case-insensitive regular expression, and an invalid one is logged and
						// leaves the link unmatched. Links without an action name never match.
						if (actionTypes.Equals("*"))
						{
							matches = true;
						}
						else
						{
							if (Regex.IsMatch(link.Action, actionTypes, RegexOptions.IgnoreCase))
							{
								matches = true;
							}
						}
					}
					catch (Exception exc)
					{
						Logg.Exc(exc);
					}
				}
				if (matches)
				{
					// The JavaScript filter is a case-sensitive substring test and excludes links
					// without JSCode only when a search string is set.
					if (string.IsNullOrEmpty(javaScriptSearch) || (!string.IsNullOrEmpty(link.JSCode) && link.JSCode.Contains(javaScriptSearch)))
					{
						if (!hideFindings)
						{
							this.Extension.Finding(activity, actionParamsIndex, "Hyperlinks with specified action type(s)", false, new string[]
							{
								pdfFile,
								link.Page.ToString("000000"),
								link.Action
							});
						}
						if (!string.IsNullOrEmpty(saveResultTo))
						{
							this.AddLinkToVar(resultXml, link, false);
						}
					}
				}
			}
			if (!string.IsNullOrEmpty(saveResultTo))
			{
				this.Extension.SetVariable<string>(saveResultTo, saveResultTo + "_");
				this.Extension.SetVariable<string>(saveResultTo + "_", resultXml.OuterXml);
			}
			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Counts the link annotations of a document into _linkTotals and, unless only totals are
		/// wanted, turns each one into a LinkInfo appended to hyperlinks. Encrypted documents yield
		/// nothing unless includeEncrypted is set. A page count that cannot be read leaves zero
		/// pages, so nothing is found.
		/// </summary>
		private void GetHyperlinks(PDIDocument inputPDF, string file, LinkType typesToLookFor, bool totalsOnly, bool deepTreeScan, ref List<LinkInfo> hyperlinks, bool includeEncrypted = false)
		{
			if (inputPDF.Encrypted)
			{
				Logg.Info("GetHyperlinks(): Document is encrypted:" + file);
				if (!includeEncrypted)
				{
					return;
				}
			}
			// A file counted before, in totals-only mode where its links are not cached, is not
			// counted again.
			bool counted = this._linkTotals != null && this._linkTotals.ContainsKey(file) && this._linkTotals[file][1] > 0;
			int pageCount = 0;
			try
			{
				pageCount = inputPDF.PageCount;
			}
			catch (Exception exc)
			{
				Logg.Error("Error getting page count: " + file);
				Logg.Exc(exc);
			}
			for (int i = 0; i < pageCount; i++)
			{
				// Pages are addressed zero-based in the navigator path, while ProcessHyperlink
				// stores them one-based. Only dictionary annotations whose Subtype is the name
				// Link are handled.
				PDObject annotations = inputPDF.Navigator.GetObject("/Page[" + i.ToString() + "]/Annots");
				if (annotations.IsArray())
				{
					for (int j = 0; j < annotations.GetArray().Length; j++)
					{
						PDObject annotation = annotations.GetArray().Get(j);
						if (annotation.IsDict())
						{
							PDObject subtype = annotation.GetDict().Lookup("Subtype");
							if (subtype.IsName() && subtype.GetName() == "Link")
							{
								if (!counted)
									this.UpdateLinkTotals(file, 0, 1);
								if (!totalsOnly)
								{
									this.ProcessHyperlink(file, inputPDF, annotation, i, typesToLookFor, deepTreeScan, ref hyperlinks);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds one LinkInfo from a link annotation by reading its resolved action fields through
		/// the navigator. It sets LinkType flags for the action kind, the target location and the
		/// target state, then appends the result to listHyperlinks. When a named target file cannot
		/// be examined, the link is added as unknown at once and the later fallbacks are skipped.
		/// </summary>
		private void ProcessHyperlink(string file, PDIDocument inputPDF, PDObject link, int iPage, LinkType typesToLookFor, bool deepTreeScan, ref List<LinkInfo> listHyperlinks)
		{
			PDObject actionEx = inputPDF.Navigator.GetObject("/ActionEx", link);
			PDObject destFile = inputPDF.Navigator.GetObject("/Destfile", actionEx);
			PDObject actionKind = inputPDF.Navigator.GetObject("/Actionkind", actionEx);
			PDObject uri = inputPDF.Navigator.GetObject("/URI", actionEx);
			PDObject destination = inputPDF.Navigator.GetObject("/Destination", actionEx);
			PDObject destName = inputPDF.Navigator.GetObject("/Destname", actionEx);
			PDObject destPage = inputPDF.Navigator.GetObject("/Destpage", actionEx);
			PDObject destFileRaw = inputPDF.Navigator.GetObject("/DestfileRaw", actionEx);
			string fullTargetPath = "";
			// Zoom is inherited when a five-element destination, such as the /XYZ form of the PDF
			// standard, has a null or non-positive zoom at index 4; for [page /XYZ 0 792 0] the
			// final 0 counts as inherit. GoToR actions with a named destination and Launch actions
			// also count as inheriting.
			bool inheritZoom = destination.IsArray(5);
			if (inheritZoom)
			{
				PDObject zoom = destination.GetArray().Get(4);
				inheritZoom = (zoom.IsNull() || (zoom.IsNum() && zoom.GetNum() <= 0f));
			}
			inheritZoom |= ((destName.IsName() || destName.IsString()) && !actionKind.IsNull() && actionKind.GetName().Equals("GoToR"));
			if (!actionKind.IsNull())
			{
				inheritZoom |= actionKind.GetName().Equals("Launch");
			}
			LinkInfo li = new LinkInfo(iPage + 1, "", LinkType.notset, 0, "", "", false, "", "", "", "");
			// Several branches below clear noinheritzoom again for link kinds to which zoom does
			// not apply.
			if (!inheritZoom)
			{
				li.LinkType |= LinkType.noinheritzoom;
			}
			try
			{
				li.DestRaw = destFileRaw.GetUnicodeString();
			}
			catch
			{
			}
			if (!actionKind.IsNull())
			{
				try
				{
					string actionText = inputPDF.Navigator.GetObject("/A", link).ToString();
					// A /Next entry means chained actions unless it is an empty array. Spaces are
					// removed before the test, so /Next [ ] is also treated as empty.
					if (actionText.Contains("/Next") && !actionText.Replace(" ", "").Contains("/Next[]"))
					{
						li.LinkType |= LinkType.multiaction;
					}
					if (actionText.Contains("/NewWindow true"))
					{
						li.LinkType |= LinkType.newwindow;
					}
				}
				catch
				{
				}
				try
				{
					li.Action = actionKind.GetName();
				}
				catch
				{
				}
				if (actionEx.IsNone())
				{
					li.LinkType |= LinkType.inactive;
				}
				else
				{
					// A rooted target file is taken as it is and flagged rooted. A relative one is
					// resolved with BuildFullPath against the folder of the PDF that holds the
					// link.
					if (destFile.IsString())
					{
						li.Target = destFile.GetUnicodeString();
						if (li.Target == null)
						{
							li.Target = "";
						}
						li.TargetFile = li.Target;
						try
						{
							if (Path.IsPathRooted(li.Target))
							{
								li.LinkType |= LinkType.rooted;
								fullTargetPath = li.Target;
							}
							else
							{
								fullTargetPath = this.Extension.BuildFullPath(new FileInfo(file).DirectoryName, li.Target, false);
							}
						}
						catch
						{
							// If the path cannot be examined, rooted and noinheritzoom are dropped
							// and the link is kept as unknown. The method then returns before the
							// DestRaw fallbacks, the GoTo target check and the destination name.
							if ((li.LinkType & LinkType.rooted) == LinkType.rooted)
							{
								li.LinkType &= ~LinkType.rooted;
							}
							li.LinkType |= LinkType.unknown;
							if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
							{
								li.LinkType &= ~LinkType.noinheritzoom;
							}
							listHyperlinks.Add(li);
							return;
						}
					}
					bool checkTarget = false;
					string actionName = actionKind.GetName();
					// GoTo links point inside the document, Launch and GoToR targets are checked
					// against the file system below, and URI and Movie become web links.
					// JavaScript keeps the whole action text as its code, and any other kind is
					// unknown. A failed page read leaves DestPage as constructed.
					switch (actionName)
					{
						case "GoTo":
							li.LinkType |= LinkType.idoc;
							try
							{
								li.DestPage = destPage.GetInt();
							}
							catch
							{
							}
							break;
						case "Launch":
						case "GoToR":
							try
							{
								li.DestPage = destPage.GetInt();
							}
							catch
							{
							}
							checkTarget = true;
							break;
						case "URI":
						case "Movie":
							li.Target = uri.GetUnicodeString();
							try
							{
								if (li.Target != null)
								{
									try
									{
										if (Path.IsPathRooted(li.Target))
										{
											li.LinkType |= LinkType.rooted;
										}
									}
									catch
									{
									}
								}
								li.LinkType |= LinkType.extwww;
								if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
								{
									li.LinkType &= ~LinkType.noinheritzoom;
								}
							}
							catch
							{
								li.LinkType |= LinkType.unknown;
								if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
								{
									li.LinkType &= ~LinkType.noinheritzoom;
								}
							}
							break;
						case "JavaScript":
							string jsCode = inputPDF.Navigator.GetObject("/A", link).ToString();
							li.Action = "JavaScript";
							li.JSCode = jsCode;
							li.LinkType |= LinkType.unknown;
							if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
							{
								li.LinkType &= ~LinkType.noinheritzoom;
							}
							break;
						default:
							li.LinkType |= LinkType.unknown;
							if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
							{
								li.LinkType &= ~LinkType.noinheritzoom;
							}
							break;
					}
					// A missing target is broken unless it is a web or mail address, and an
					// existing one is corrupt when IsCorruptedPDF rejects it. Its location is then
					// tested in order: the sequence folder (iseq), the application folder (iapp),
					// the application's parent folder (xapp), web or mail (extwww) and otherwise
					// extother. The first match wins.
					if (checkTarget)
					{
						if (!this.Extension.FileExists(fullTargetPath))
						{
							if (!this.IsWebLinkOrEMail(fullTargetPath))
							{
								li.LinkType |= LinkType.broken;
							}
						}
						else
						{
							if (this.IsCorruptedPDF(fullTargetPath, true))
							{
								li.LinkType |= LinkType.corrupt;
							}
						}
						if (this.Extension.IsFileInContextFolder(fullTargetPath, this.Extension.GetVariable<string>("r_sequence_path_backslash", "???"), false))
						{
							li.LinkType |= LinkType.iseq;
						}
						else
						{
							if (this.Extension.IsFileInContextFolder(fullTargetPath, this.Extension.GetVariable<string>("r_app_path", "???"), false))
							{
								li.LinkType |= LinkType.iapp;
							}
							else
							{
								// The trailing backslash is removed so that Directory.GetParent
								// returns the folder above the application: for C:\Tools\App\ it
								// yields C:\Tools, whereas without trimming it would return
								// C:\Tools\App. If this step fails, the application path itself is
								// tested again.
								string appParentPath = this.Extension.GetVariable<string>("r_app_path", "???");
								try
								{
									if (appParentPath.EndsWith("\\"))
									{
										appParentPath = appParentPath.Substring(0, appParentPath.Length - 1);
									}
									appParentPath = Directory.GetParent(appParentPath).ToString();
								}
								catch
								{
								}
								if (this.Extension.IsFileInContextFolder(fullTargetPath, appParentPath, false))
								{
									li.LinkType |= LinkType.xapp;
								}
								else
								{
									if (this.IsWebLinkOrEMail(fullTargetPath))
									{
										li.LinkType |= LinkType.extwww;
									}
									else
									{
										if (fullTargetPath != null)
										{
											li.LinkType |= LinkType.extother;
										}
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// Without a resolved action kind, the raw /A text decides, in this order.
				// JavaScript comes first, so its text is kept as JSCode even if it also mentions
				// Sound. Sound or GoTo3DView then mark media, and any other non-empty text other
				// than null marks unknown. No action, or a failed read, marks the link inactive.
				bool hasAction = false;
				try
				{
					string actionText = link.GetDict().Lookup("A").ToString();
					if (actionText.Contains("JavaScript"))
					{
						li.Action = "JavaScript";
						hasAction = true;
						li.JSCode = actionText;
						li.LinkType |= LinkType.unknown;
						if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
						{
							li.LinkType &= ~LinkType.noinheritzoom;
						}
					}
					else
					{
						if (actionText.Contains("Sound"))
						{
							hasAction = true;
							li.Action = actionText;
							li.LinkType |= LinkType.media;
							if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
							{
								li.LinkType &= ~LinkType.noinheritzoom;
							}
						}
						else
						{
							if (actionText.Contains("GoTo3DView"))
							{
								hasAction = true;
								li.Action = actionText;
								li.LinkType |= LinkType.media;
								if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
								{
									li.LinkType &= ~LinkType.noinheritzoom;
								}
							}
							else
							{
								if (!string.IsNullOrEmpty(actionText) && !actionText.Equals("null"))
								{
									hasAction = true;
									li.Action = actionText;
									li.LinkType |= LinkType.unknown;
									if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
									{
										li.LinkType &= ~LinkType.noinheritzoom;
									}
								}
							}
						}
					}
				}
				catch
				{
				}
				if (!hasAction)
				{
					li.LinkType |= LinkType.inactive;
					if ((li.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
					{
						li.LinkType &= ~LinkType.noinheritzoom;
					}
				}
			}
			// A GoTo link whose page resolves to an integer is shown as (internal); otherwise it
			// is flagged broken and shown as (broken), replacing any earlier target.
			if (!actionKind.IsNull() && actionKind.GetName().Equals("GoTo"))
			{
				PDObject internalPage = inputPDF.Navigator.GetObject("/Destpage", actionEx);
				if (internalPage.IsInt())
				{
					li.Target = "(internal)";
				}
				else
				{
					li.Target = "(broken)";
					li.LinkType |= LinkType.broken;
				}
			}
			try
			{
				// DestRaw falls back from the raw destination file to TargetFile and then to
				// Target, so the invalid-syntax check in FindHyperlinks also has text for URI and
				// internal links.
				if (string.IsNullOrEmpty(li.DestRaw))
				{
					li.DestRaw = li.TargetFile;
				}
			}
			catch
			{
			}
			try
			{
				if (string.IsNullOrEmpty(li.DestRaw))
				{
					li.DestRaw = li.Target;
				}
			}
			catch
			{
			}
			// A null action name or a GoTo action marks the link as internal.
			if (actionKind == null || actionKind.GetName() == null || actionKind.GetName().Equals("GoTo"))
			{
				li.IsInternalLink = true;
			}
			if (destName != null)
			{
				if (destName.IsName() || destName.IsString())
				{
					li.DestName = destName.ToString();
				}
			}
			// FullTargetPath stays empty unless the action named a target file, so
			// destination_pattern in FindHyperlinks lets other links through.
			li.FullTargetPath = fullTargetPath;
			listHyperlinks.Add(li);
		}

		/// <summary>
		/// Reports a bookmark flagged broken or corrupt, naming the bookmark and its target file;
		/// other bookmarks produce nothing.
		/// </summary>
		private void ReportBrokenBookmark(IWorkflowActivity activity, int implementationIndex, LinkInfo li, string sourceFile)
		{
			if ((li.LinkType & LinkType.broken) == LinkType.broken || (li.LinkType & LinkType.corrupt) == LinkType.corrupt)
			{
				this.Extension.FindingPDF(activity, implementationIndex, sourceFile, sourceFile, false, new string[]
				{
					string.Format(I18N.L10N("i18n_txt_rpt_pdf_bookmark_is_not_working"), li.Name, li.TargetFile)
				});
			}
		}

		/// <summary>
		/// Reports a link flagged broken or corrupt, with its page padded to six digits (page 7
		/// shows as 000007) and its target file.
		/// </summary>
		private void ReportBrokenLink(IWorkflowActivity activity, int implementationIndex, LinkInfo li, string sourceFile)
		{
			if ((li.LinkType & LinkType.broken) == LinkType.broken || (li.LinkType & LinkType.corrupt) == LinkType.corrupt)
			{
				this.Extension.FindingPDF(activity, implementationIndex, sourceFile, sourceFile, false, new string[]
				{
					string.Format(I18N.L10N("i18n_txt_rpt_pdf_hyperlink_is_not_working"), li.Page.ToString("000000"), li.TargetFile)
				});
			}
		}

		/// <summary>
		/// Tells whether any hyperlink or bookmark cached for tocFile resolves to file. Hyperlinks
		/// are checked before bookmarks, and each target is resolved against the ToC's folder. Both
		/// paths are compared case-insensitively after SystemPath, and file only needs to end with
		/// the resolved target: for a ToC in D:\Docs, target a\b.pdf matches D:\Docs\a\b.pdf.
		/// </summary>
		private bool IsLinked(string tocFile, string file)
		{
			// The folder is taken from the path as given, before the lookup below may replace
			// tocFile with a cached key written differently.
			string directoryName = new FileInfo(tocFile).DirectoryName;
			// The earlier rules cached the ToC under the path their profile gave (Mono lists '/').
			if (!this._listHyperlinks.ContainsKey(tocFile) && !this._listBookmarks.ContainsKey(tocFile))
				tocFile = this._listHyperlinks.Keys.Concat(this._listBookmarks.Keys).FirstOrDefault(k => SystemPath(k).Equals(SystemPath(tocFile))) ?? tocFile;
			if (this._listHyperlinks.ContainsKey(tocFile))
			{
				foreach (LinkInfo hyperlink in this._listHyperlinks[tocFile])
				{
					if (SystemPath(file).ToLower().EndsWith(SystemPath(this.Extension.BuildFullPath(directoryName, hyperlink.TargetFile, false)).ToLower()))
					{
						return true;
					}
				}
			}
			if (this._listBookmarks.ContainsKey(tocFile))
			{
				foreach (LinkInfo bookmark in this._listBookmarks[tocFile])
				{
					if (SystemPath(file).ToLower().EndsWith(SystemPath(this.Extension.BuildFullPath(directoryName, bookmark.TargetFile, false)).ToLower()))
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
