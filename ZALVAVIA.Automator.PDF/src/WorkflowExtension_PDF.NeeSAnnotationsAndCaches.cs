/*
 * Implements workflow check actions over PDF files. The NeeS table-of-contents checks compare a
 * TOC's hyperlinks with the module TOCs and the files on disk, and the annotation reports list a
 * document's annotations as findings, XML or variables. Each action reads its parameters, then
 * takes the document's links or annotations from a per-file cache, or extracts them from a loaded
 * document and stores them, before it compares or reports. The caches are dictionaries keyed by
 * file path that persist across actions. Every update to them, to the link totals and to the
 * per-thread document queues goes through one static lock.
 */
namespace ZALVAVIA.Automator
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using System.Text.RegularExpressions;

	using Globals;
	using Zalvavia.YAPP;
	using static Zalvavia.YAPP.Tools.FontsAnalyzer;

	public partial class WorkflowExtension_PDF
	{
		/// <summary>
		/// Returns true when the file path matches any comma-separated entry of ignoreList; a null
		/// or empty list ignores nothing. Entries prefixed "RegEx:" or "[regex]" have profile
		/// variables resolved and the prefix stripped, and are then used as an unanchored regular
		/// expression. Any other entry matches when it occurs anywhere in the path, ignoring case.
		/// For example "m4,RegEx:\.xml$" ignores "seq\m4\study.pdf" and "seq\index.xml".
		/// </summary>
		private bool IgnoreFile(string file, string ignoreList)
		{
			bool ignore = false;
			if (!string.IsNullOrEmpty(ignoreList))
			{
				// An exception, for instance from an invalid pattern, ends the scan with the file
				// treated as not ignored, because every match breaks out of the loop at once after
				// setting the flag.
				try
				{
					foreach (string s in ignoreList.Split(new char[] { ',' }))
					{
						if (s.StartsWith("RegEx:"))
						{
							// Variables are resolved before the prefix is removed, and Replace
							// drops every occurrence of the prefix, not only the leading one.
							Regex r = new Regex(_profileData.ResolveVariables(s, true).Replace("RegEx:", ""));
							if (r.IsMatch(file))
							{
								ignore = true;
								break;
							}
						}
						else if (s.StartsWith("[regex]"))
						{
							Regex r = new Regex(_profileData.ResolveVariables(s, true).Replace("[regex]", ""));
							if (r.IsMatch(file))
							{
								ignore = true;
								break;
							}
						}
						else if (file.ToLower().Contains(s.ToLower()))
						{
							ignore = true;
							break;
						}
					}
				}
				catch { }
			}
			return ignore;
		}

		/// <summary>
		/// The path with the system's separator (Mono gives '/'), so that paths built with '\'
		/// compare with the paths the file system lists.
		/// </summary>
		private static string SystemPath(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Criterion 1.5 check for the main TOC given as toc_file. When any mN\mN-toc.pdf exists
		/// beside it, the TOC must link to each existing module TOC and to nothing else. When none
		/// exist, every file below the TOC's folder must be the target of an in-sequence link from
		/// it. A missing toc_file produces no finding and no error.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{5510210A-D093-4213-926B-01372E47F4A7}", Category = "PDF", Subject = "Tables of Contents", Check = "Main CTD TOC references (crit. #1.5)", Parameters = "toc_file,include_encrypted", LicKey = "PDF")]
		public void Check_NeeS_Criterion_1_5(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int currentAction = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParams = activity.Implementations[currentAction].ActionParameters;

			string file = Extension.GetParamResolved("toc_file", actionParams, modParams);
			bool includeEncrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", actionParams, modParams, "false"));

			if (!File.Exists(file))
			{
				return;
			}
			else
			{
				// All module TOC paths and link targets are resolved against this folder, so the
				// TOC is expected at the sequence root.
				string baseDir = new FileInfo(file).DirectoryName;

				bool bM1 = File.Exists(Path.Combine(baseDir, @"m1\m1-toc.pdf"));
				bool bM2 = File.Exists(Path.Combine(baseDir, @"m2\m2-toc.pdf"));
				bool bM3 = File.Exists(Path.Combine(baseDir, @"m3\m3-toc.pdf"));
				bool bM4 = File.Exists(Path.Combine(baseDir, @"m4\m4-toc.pdf"));
				bool bM5 = File.Exists(Path.Combine(baseDir, @"m5\m5-toc.pdf"));

				List<LinkInfo> links;

				// Links come from the shared hyperlink cache when this file was read before, by
				// this or another check; otherwise they are extracted here and added to it.
				if (_listHyperlinks.ContainsKey(file))
				{
					links = _listHyperlinks[file];
				}
				else
				{
					links = new List<LinkInfo>();
					PDIDocument inputPDF;
					try
					{
						// A null result from TryLoadPDF ends the check silently, while an
						// exception becomes a load finding.
						inputPDF = TryLoadPDF(file);
						if (inputPDF == null) return;
					}
					catch (Exception e)
					{
						Extension.FindingPDF(activity, currentAction, file, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { file });
						Logg.Error("Could not load " + file);
						Logg.Exc(e);
						return;
					}

					try
					{
						// The document is closed after extraction both on success and on failure;
						// a failure in Close itself is ignored.
						GetHyperlinks(inputPDF, file, LinkType.notset, false, false, ref links, includeEncrypted);
						try
						{
							inputPDF.Close();
						}
						catch { }
					}
					catch (Exception e)
					{
						Extension.FindingPDF(activity, currentAction, file, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_hyperlinks"), true, new string[] { file });
						Logg.Error("Could not process hyperlinks from " + file);
						Logg.Exc(e);
						try
						{
							inputPDF.Close();
						}
						catch { }

						return;
					}

					// Extracted links are stored in the cache one by one, so a TOC without links
					// leaves no cache entry and is read again on the next call.
					foreach (LinkInfo link in links)
					{
						UpdateCachedHyperlinkList(file, link);
					}
				}

				// Flags of absent modules start as found, so only existing module TOCs are
				// required. Example: with only m1 and m3 present, a missing link to m3 is
				// reported, while a link to m2\m2-toc.pdf falls to the last branch as unexpected
				// because bM2 is false.
				if (bM1 | bM2 | bM3 | bM4 | bM5)
				{
					bool bL1Found = !bM1;
					bool bL2Found = !bM2;
					bool bL3Found = !bM3;
					bool bL4Found = !bM4;
					bool bL5Found = !bM5;

					foreach (LinkInfo link in links)
					{
						// The target is resolved against baseDir, given the system separator and
						// lowercased, so the comparison with the expected module TOC path ignores
						// case. Links that hit a module TOC are still passed to ReportBrokenLink.
						string targetFile = Extension.BuildFullPath(baseDir, link.TargetFile).Replace('\\', Path.DirectorySeparatorChar).ToLower();

						if (bM1 && targetFile.Equals(Path.Combine(baseDir, "m1", "m1-toc.pdf").ToLower()))
						{
							bL1Found = true;
							ReportBrokenLink(activity, currentAction, link, file);
						}
						else if (bM2 && targetFile.Equals(Path.Combine(baseDir, "m2", "m2-toc.pdf").ToLower()))
						{
							bL2Found = true;
							ReportBrokenLink(activity, currentAction, link, file);
						}
						else if (bM3 && targetFile.Equals(Path.Combine(baseDir, "m3", "m3-toc.pdf").ToLower()))
						{
							bL3Found = true;
							ReportBrokenLink(activity, currentAction, link, file);
						}
						else if (bM4 && targetFile.Equals(Path.Combine(baseDir, "m4", "m4-toc.pdf").ToLower()))
						{
							bL4Found = true;
							ReportBrokenLink(activity, currentAction, link, file);
						}
						else if (bM5 && targetFile.Equals(Path.Combine(baseDir, "m5", "m5-toc.pdf").ToLower()))
						{
							bL5Found = true;
							ReportBrokenLink(activity, currentAction, link, file);
						}
						else
						{
							// Any link that does not point to an existing module TOC is reported;
							// a link with no target file is named by the TOC itself.
							Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_unexpected_link_in_nees_main_toc") + (string.IsNullOrEmpty(link.TargetFile) ? file : link.TargetFile) });
						}
					}

					if (!bL1Found) Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_in_nees_main_toc") + "m1" });
					if (!bL2Found) Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_in_nees_main_toc") + "m2" });
					if (!bL3Found) Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_in_nees_main_toc") + "m3" });
					if (!bL4Found) Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_in_nees_main_toc") + "m4" });
					if (!bL5Found) Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_in_nees_main_toc") + "m5" });
				}
				else
				{
					// Let's make sure that remaining modules are linked from main toc
					foreach (string s in IO.EnumerateFiles(baseDir, "*.*", SearchOption.AllDirectories))
					{
						// Only a file named ctd-toc.pdf in baseDir is exempt, so a main TOC saved
						// under another name must link to itself.
						if (!s.Equals(Path.Combine(baseDir, "ctd-toc.pdf"), StringComparison.InvariantCultureIgnoreCase))
						{
							bool bLinkFound = false;
							foreach (LinkInfo link in links)
							{
								// Only links flagged iseq, without idoc or rooted, and with a
								// target file count. Their resolved target is compared with the
								// listed path after separator normalization, ignoring case.
								if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
									(link.LinkType & LinkType.idoc) != LinkType.idoc &&
									(link.LinkType & LinkType.rooted) != LinkType.rooted &&
									!string.IsNullOrEmpty(link.TargetFile) &&
									SystemPath(Extension.BuildFullPath(baseDir, link.TargetFile)).ToLower().Equals(SystemPath(s).ToLower()))
								{
									bLinkFound = true;
									ReportBrokenLink(activity, currentAction, link, file);
								}
							}
							if (!bLinkFound)
							{
								Extension.FindingPDF(activity, currentAction, file, I18N.L10N("i18n_txt_rpt_pdf_nees_missing_link"), false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + s });
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Criteria 1.6 and 1.7 check. Without toc_file, every file of the sequence folder named by
		/// r_sequence_path_backslash must be linked from ctd-toc.pdf or from one of the five module
		/// TOCs. With toc_file, every non-ignored file below the TOC's folder must be an
		/// in-sequence link target of that TOC, and links that leave that folder are reported. A
		/// toc_file that does not exist produces nothing.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{227B7EA2-06A1-49E5-9C91-E9077FED5311}", Category = "PDF", Subject = "Tables of Contents", Check = "Module TOC references (crit. #1.6)", Parameters = "toc_file,ignore_file_list,include_encrypted", LicKey = "PDF")]
		public void Check_NeeS_Criteria_1_6_and_1_7(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int currentAction = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParams = activity.Implementations[currentAction].ActionParameters;

			string file = Extension.GetParamResolved("toc_file", actionParams, modParams);
			string ignoreList = Extension.GetParamResolved("ignore_file_list", actionParams, modParams, false, "");
			bool includeEncrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", actionParams, modParams, "false"));

			if (string.IsNullOrEmpty(file))
			{
				// The folder comes from a workflow variable rather than from toc_file, which is
				// empty on this path.
				DirectoryInfo sequenceDirectory = new DirectoryInfo(Extension.GetVariable<string>("r_sequence_path_backslash"));

				foreach (string s in IO.EnumerateFiles(sequenceDirectory.FullName, "*.*", SearchOption.AllDirectories))
				{
					string moduleDirectory = new FileInfo(s).DirectoryName;
					// A file escapes a finding if it is ctd-toc.pdf itself, is matched by
					// IgnoreThisDocument, or is linked from the main TOC or any module TOC.
					// IsLinked is asked about each TOC in turn, and the chain stops at the first
					// one that answers true.
					if (!s.Equals(Path.Combine(sequenceDirectory.FullName, "ctd-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
						!IgnoreThisDocument(activity, currentAction, s, ignoreList) &&
						!IsLinked(Path.Combine(sequenceDirectory.FullName, @"ctd-toc.pdf"), s) &&
						!IsLinked(Path.Combine(sequenceDirectory.FullName, SystemPath(@"m1\m1-toc.pdf")), s) &&
						!IsLinked(Path.Combine(sequenceDirectory.FullName, SystemPath(@"m2\m2-toc.pdf")), s) &&
						!IsLinked(Path.Combine(sequenceDirectory.FullName, SystemPath(@"m3\m3-toc.pdf")), s) &&
						!IsLinked(Path.Combine(sequenceDirectory.FullName, SystemPath(@"m4\m4-toc.pdf")), s) &&
						!IsLinked(Path.Combine(sequenceDirectory.FullName, SystemPath(@"m5\m5-toc.pdf")), s))
					{
						Extension.FindingPDF(activity, currentAction, file, I18N.L10N("i18n_txt_rpt_pdf_nees_missing_link"), false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + s });
					}
				}
			}
			else
			{
				if (File.Exists(file))
				{
					#region Retrieve PDFs

					string baseDir = new FileInfo(file).DirectoryName;

					List<LinkInfo> links;

					if (_listHyperlinks.ContainsKey(file))
					{
						links = _listHyperlinks[file];
					}
					else
					{
						links = new List<LinkInfo>();
						PDIDocument inputPDF;
						try
						{
							inputPDF = TryLoadPDF(file);
							if (inputPDF == null) return;
						}
						catch (Exception e)
						{
							Extension.FindingPDF(activity, currentAction, file, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { file });
							Logg.Error("Could not load " + file);
							Logg.Exc(e);
							return;
						}

						try
						{
							GetHyperlinks(inputPDF, file, LinkType.notset, false, false, ref links, includeEncrypted);
							try
							{
								inputPDF.Close();
							}
							catch { }
						}
						catch (Exception e)
						{
							Extension.FindingPDF(activity, currentAction, file, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_hyperlinks"), true, new string[] { file });
							Logg.Error("Could not process hyperlinks from " + file);
							Logg.Exc(e);
							try
							{
								inputPDF.Close();
							}
							catch { }

							return;
						}

						foreach (LinkInfo link in links)
						{
							UpdateCachedHyperlinkList(file, link);
						}
					}

					// Files are collected up front so that files.Count can serve as the progress
					// total.
					DirectoryInfo baseDirectory = new DirectoryInfo(baseDir);
					int fileIndex = 0;
					List<string> files = new List<string>();
					files.AddRange(IO.EnumerateFiles(baseDir, "*.*", SearchOption.AllDirectories));
					// Holds every out-of-folder target already reported, so each wrong target is
					// reported once for the whole TOC rather than once per enumerated file.
					List<string> reportedTargetFiles = new List<string>();

					foreach (string s in files)
					{
						if (!IgnoreThisDocument(activity, currentAction, s, ignoreList))
						{
							try
							{
								// The progress label is the TOC path with baseDir removed, plus
								// the current file name; a failure to report progress is ignored.
								activity.ReportProgress(file.Replace(baseDir, "") + ":" + Path.GetFileName(s), fileIndex++, files.Count);
							}
							catch { }

							bool found = false;

							foreach (LinkInfo link in links)
							{
								if ((link.LinkType & LinkType.broken) == LinkType.broken)
								{
									ReportBrokenLink(activity, currentAction, link, file);
								}
								if ((link.LinkType & LinkType.corrupt) == LinkType.corrupt)
								{
									ReportBrokenLink(activity, currentAction, link, file);
								}

								// Same in-sequence filter as in criterion 1.5: iseq, not idoc, not
								// rooted, and a non-empty target.
								if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
									(link.LinkType & LinkType.idoc) != LinkType.idoc &&
									(link.LinkType & LinkType.rooted) != LinkType.rooted &&
									!string.IsNullOrEmpty(link.TargetFile))
								{
									string targetFile = SystemPath(Extension.BuildFullPath(baseDir, link.TargetFile)).ToLower();
									// A target outside the TOC's folder is wrong unless it is
									// ctd-toc.pdf in the parent folder. Example: for
									// seq\m2\m2-toc.pdf, a link to ..\m3\x.pdf resolves into
									// seq\m3 and is reported, while ..\ctd-toc.pdf is allowed. The
									// folder test is a case-insensitive prefix test.
									if (!Path.GetDirectoryName(targetFile).StartsWith(Path.GetDirectoryName(file), StringComparison.InvariantCultureIgnoreCase) && !reportedTargetFiles.Contains(targetFile) && !targetFile.Equals(Path.Combine(baseDirectory.Parent.FullName, "ctd-toc.pdf"), StringComparison.InvariantCultureIgnoreCase))
									{
										Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { string.Format(I18N.L10N("i18n_txt_rpt_pdf_incorrect_link_to"), link.TargetFile) });
										reportedTargetFiles.Add(targetFile);
									}
									// A file counts as linked when any qualifying link resolves to
									// it, ignoring case.
									if (targetFile.Equals(SystemPath(s).ToLower()))
									{
										found = true;
									}
								}
							}

							// Module TOC files are exempt from the missing-link finding, and this
							// exemption also covers the checked TOC itself.
							if (!found && !s.EndsWith(SystemPath(@"m1\m1-toc.pdf")) && !s.EndsWith(SystemPath(@"m2\m2-toc.pdf")) && !s.EndsWith(SystemPath(@"m3\m3-toc.pdf")) && !s.EndsWith(SystemPath(@"m4\m4-toc.pdf")) && !s.EndsWith(SystemPath(@"m5\m5-toc.pdf")))
							{
								Extension.FindingPDF(activity, currentAction, file, file, false, new string[] { I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + s });
							}
						}
					}

					#endregion
				}
			}
		}

		/// <summary>
		/// Reports each annotation of one PDF as a finding with its one-based page and text,
		/// leaving out the subtypes named in ignore_annotation_types (Link and Widget when that
		/// parameter is empty). Ignored files, non-.pdf paths and test runs end the action before
		/// any document is opened.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{AB9A5E77-33DB-4D02-8AC6-32C5C547FA3F}", Category = "PDF", Subject = "Misc", Check = "Annotations", Parameters = "pdf,ignore_file_list,show_ignored,ignore_annotation_types,reload_list", LicKey = "PDF")]
		public void FindAnnotations(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int currentAction = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParams = activity.Implementations[currentAction].ActionParameters;

			string file = Extension.GetParamResolved(P_PDF, actionParams, modParams);
			string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, actionParams, modParams);
			bool showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", actionParams, modParams, "false"));
			string ignoreAnnotationTypes = Extension.GetParam("ignore_annotation_types", actionParams, modParams, "Link,Widget");
			if (string.IsNullOrEmpty(ignoreAnnotationTypes)) ignoreAnnotationTypes = "Link,Widget";
			bool reload_list = Misc.BoolFromString(Extension.GetParam("reload_list", actionParams, modParams, "false"));

			if (IgnoreThisDocument(activity, currentAction, file, ignoreList, showIgnored) ||
				!file.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument inputPDF;
			bool createdOwnPdi = false;

			// A document passed in modParams belongs to the caller and is not closed here; a
			// document loaded here is closed once its annotations are read.
			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				if (IsCorruptedPDF(file, false)) return;

				inputPDF = TryLoadPDF(file);
				if (inputPDF == null) return;

				createdOwnPdi = true;
			}
			else
			{
				inputPDF = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
			}

			// The annotation cache is keyed by file only, not by the type filter. Without
			// reload_list, a list built earlier is reported as it stands, including one built by
			// FindAnnotations2 with a different filter.
			if (reload_list && _listAnnotations.ContainsKey(file)) _listAnnotations.Remove(file);
			if (!_listAnnotations.ContainsKey(file) || reload_list)
			{
				// GetAnnotations appends to the cached list, so removing the entry first is what
				// keeps a reload from duplicating entries.
				GetAnnotations(inputPDF, file, ignoreAnnotationTypes);
			}

			try
			{
				if (createdOwnPdi) inputPDF.Close();
			}
			catch { }

			// No entry means that nothing matched or that the document was encrypted, and then
			// there is nothing to report.
			if (!_listAnnotations.ContainsKey(file)) return;
			if (_listAnnotations[file] == null) return;

			foreach (LinkInfo la in _listAnnotations[file])
			{
				string annotationText = la.Target;
				// Annotations without text are named by their subtype after the placeholder.
				// Example: a Highlight with empty contents shows the no-text label followed by " /
				// Highlight".
				if (string.IsNullOrEmpty(annotationText) || annotationText.Equals(I18N.L10N("i18n_txt_rpt_pdf_no_text_annotation")))
				{
					annotationText = annotationText + " / " + la.Action;
				}
				// Page is zero-based, so index 0 is printed as "000001".
				Extension.FindingPDF(activity, currentAction, file, activity.Implementations[currentAction].ReportSubjectI18N, true, new string[] { file, (la.Page + 1).ToString("000000"), annotationText });
			}
		}

		/// <summary>
		/// New version of the annotation finder that allows to look for specific subtypes and collect data from the file.
		/// </summary>
		[Export("MethodExport"), WorkflowExtensionExport(Id = "{DE1A694B-D908-47DA-A0C5-B2A3F49E98AB}", Category = "PDF", Subject = "Misc", Check = "Annotations, selected", Parameters = "pdf,ignore_file_list,show_ignored,annotation_types,reload_list,save_result_to_var,save_result_to_file,show_in_report,include_details", LicKey = "PDF")]
		public void FindAnnotations2(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// The result can go to the report, to an XML file, to workflow variables or to any mix
			// of these; with none chosen, the annotations are only cached. An empty
			// annotation_types matches every subtype, as traced in GetAnnotations2.
			int currentAction = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParams = activity.Implementations[currentAction].ActionParameters;

			string file = Extension.GetParamResolved(P_PDF, actionParams, modParams);
			string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, actionParams, modParams);
			bool showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", actionParams, modParams, "false"));
			string annotationTypes = Extension.GetParamResolved("annotation_types", actionParams, modParams, false, "");
			bool reload_list = Misc.BoolFromString(Extension.GetParam("reload_list", actionParams, modParams, "false"));
			string saveResultStringToVariable = Extension.GetParam("save_result_to_var", actionParams, modParams, "");
			string saveResultFileToVariable = Extension.GetParamResolved("save_result_to_file", actionParams, modParams, false, "");
			bool showInReport = Misc.BoolFromString(Extension.GetParam("show_in_report", actionParams, modParams, "false"));
			bool includeDetails = Misc.BoolFromString(Extension.GetParamResolved("include_details", actionParams, modParams, false, "false"));

			if (IgnoreThisDocument(activity, currentAction, file, ignoreList, showIgnored) ||
				!file.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument inputPDF;
			bool createdOwnPdi = false;

			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				if (IsCorruptedPDF(file, false)) return;

				inputPDF = TryLoadPDF(file);
				if (inputPDF == null) return;

				createdOwnPdi = true;
			}
			else
			{
				inputPDF = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
			}

			if (reload_list && _listAnnotations.ContainsKey(file)) _listAnnotations.Remove(file);
			if (!_listAnnotations.ContainsKey(file) || reload_list)
			{
				GetAnnotations2(inputPDF, file, annotationTypes);
			}

			try
			{
				if (createdOwnPdi) inputPDF.Close();
			}
			catch { }

			if (!_listAnnotations.ContainsKey(file)) return;
			if (_listAnnotations[file] == null) return;

			// Each cached entry becomes one annotation element with page, text and type
			// attributes; with include_details, the raw annotation object text is added as its
			// content.
			XmlDocument xml = new XmlDocument();
			xml.AppendChild(xml.CreateElement("root"));

			foreach (LinkInfo la in _listAnnotations[file])
			{
				if (showInReport)
				{
					Extension.FindingPDF(activity, currentAction, file, activity.Implementations[currentAction].ReportSubjectI18N, true, new string[] { file, (la.Page + 1).ToString("000000"), la.Target, la.Action });
				}
				if (!string.IsNullOrEmpty(saveResultFileToVariable) || !string.IsNullOrEmpty(saveResultStringToVariable))
				{
					XmlNode node = xml.DocumentElement.AppendChild(XmlHelper.Child(xml, "annotation", ""));
					node.Attributes.Append(XmlHelper.Attr(xml, "page", (la.Page + 1).ToString("000000")));
					node.Attributes.Append(XmlHelper.Attr(xml, "text", la.Target));
					node.Attributes.Append(XmlHelper.Attr(xml, "type", la.Action));
					if (includeDetails)
					{
						node.InnerText = la.DestRaw;
					}
				}
			}

			// A failure to save the XML is only logged and does not stop the variable output
			// below.
			if (!string.IsNullOrEmpty(saveResultFileToVariable))
			{
				try
				{
					xml.Save(saveResultFileToVariable);
				}
				catch (Exception e)
				{
					Logg.Error("Error saving annotation info");
					Logg.Exc(e);
				}
			}

			// The named variable receives the name of a second variable, its own name plus an
			// underscore, and that second variable holds the XML. Example: save_result_to_var
			// "annots" sets annots to "annots_" and annots_ to "<root>…</root>". Unlike the file
			// path, this name is not resolved.
			if (!string.IsNullOrEmpty(saveResultStringToVariable))
			{
				Extension.SetVariable(saveResultStringToVariable, saveResultStringToVariable + '_');
				Extension.SetVariable(saveResultStringToVariable + '_', xml.OuterXml);
			}
		}

		/// <summary>
		/// Reads every page's /Annots array and caches one entry per dictionary annotation whose
		/// subtype name is not in the comma-separated ignore list; names must match exactly,
		/// including case. Encrypted documents are logged and leave no cache entry.
		/// </summary>
		private void GetAnnotations(PDIDocument inputPDF, string file, string annotationTypesIgnoreList)
		{
			if (inputPDF.Encrypted)
			{
				Logg.Info("GetAnnotations(): Document is encrypted:" + file);
				return;
			}

			List<string> plAnnotationTypesIgnoreList = new List<string>();
			if (annotationTypesIgnoreList != null)
			{
				plAnnotationTypesIgnoreList.AddRange(annotationTypesIgnoreList.Split(new char[] { ',' }));
			}

			int numPages = inputPDF.PageCount;

			for (int iPage = 0; iPage < numPages; iPage++)
			{
				PDObject annots = inputPDF.Navigator.GetObject("/Page[" + iPage.ToString() + "]/Annots");

				if (annots.IsArray())
				{
					for (int iAnnot = 0; iAnnot < annots.GetArray().Length; iAnnot++)
					{
						PDObject annot = annots.GetArray().Get(iAnnot);
						if (annot.IsDict())
						{
							PDObject subType = annot.GetDict().Lookup("Subtype");
							if (subType.IsName())
							{
								string subTypeName = subType.GetName();
								if (subTypeName == null) subTypeName = "";

								if (!plAnnotationTypesIgnoreList.Contains(subTypeName))
								{
									// The constructor's page argument is overwritten with the
									// zero-based index, which callers turn into a one-based page
									// for display.
									LinkInfo annotation = new LinkInfo(iPage + 1, "", LinkType.extother, 0, "", "", false, "", "", "", "");
									annotation.Page = iPage;
									// The Widget suffix survives, because the /Contents branch
									// below leaves Widget text unchanged apart from the
									// 100-character cap.
									annotation.Target = subTypeName + (subTypeName.Equals("Widget") ? " (Form Field)" : "");
									annotation.Action = subTypeName;

									try
									{
										// Text comes from /Contents, and the placeholder label is
										// used when it is empty or unreadable. If the lookup
										// itself throws, the subtype name set above stays.
										PDObject contents = inputPDF.Navigator.GetObject("/Contents", annot);
										if (!subTypeName.Equals("Widget"))
										{
											string s = "";
											try
											{
												s += contents.GetUnicodeString();
											}
											catch { }
											annotation.Target = (!string.IsNullOrEmpty(s)) ? s : I18N.L10N("i18n_txt_rpt_pdf_no_text_annotation");
										}
										else
										{
											annotation.Target = annotation.Target.Substring(0, Math.Min(annotation.Target.Length, 100));
										}
									}
									catch { }

									UpdateCachedAnnotationList(file, annotation);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same page walk as in GetAnnotations, but this method selects subtypes instead of
		/// excluding them, skips the encryption check and keeps the raw annotation text in DestRaw.
		/// </summary>
		private void GetAnnotations2(PDIDocument inputPDF, string file, string annotationTypes)
		{
			List<string> plAnnotationTypes = new List<string>();
			if (annotationTypes != null)
			{
				plAnnotationTypes.AddRange(annotationTypes.Split(new char[] { ',' }));
			}

			int numPages = inputPDF.PageCount;

			for (int iPage = 0; iPage < numPages; iPage++)
			{
				PDObject annots = inputPDF.Navigator.GetObject("/Page[" + iPage.ToString() + "]/Annots");

				if (annots.IsArray())
				{
					for (int iAnnot = 0; iAnnot < annots.GetArray().Length; iAnnot++)
					{
						PDObject annot = annots.GetArray().Get(iAnnot);
						if (annot.IsDict())
						{
							PDObject subType = annot.GetDict().Lookup("Subtype");
							if (subType.IsName())
							{
								string subTypeName = subType.GetName();
								if (subTypeName == null) subTypeName = "";

								// A subtype is kept when the list holds "*", holds its exact name,
								// or matches the first entry used as an unanchored regular
								// expression. Example: "Text|Highlight,Ink" keeps Text and
								// Highlight, and also FreeText, through the pattern, and keeps Ink
								// by name. An empty parameter gives the pattern "", which matches
								// every subtype.
								if (plAnnotationTypes.Contains("*") || plAnnotationTypes.Contains(subTypeName) || Regex.IsMatch(subTypeName, plAnnotationTypes[0]))
								{
									LinkInfo annotation = new LinkInfo(iPage + 1, "", LinkType.extother, 0, "", "", false, "", "", "", "");
									annotation.Page = iPage;
									annotation.Target = subTypeName;
									annotation.Action = subTypeName;

									try
									{
										PDObject contents = inputPDF.Navigator.GetObject("/Contents", annot);
										if (!subTypeName.Equals("Widget"))
										{
											string s = "";
											try
											{
												s += contents.GetUnicodeString();
											}
											catch { }
											annotation.Target = (!string.IsNullOrEmpty(s)) ? s : I18N.L10N("i18n_txt_rpt_pdf_no_text_annotation");
										}
										else
										{
											annotation.Target = annotation.Target.Substring(0, Math.Min(annotation.Target.Length, 100));
										}
									}
									catch { }
									
									try
									{
										// Used by include_details in FindAnnotations2; a failure
										// leaves DestRaw as it was built.
										annotation.DestRaw = annot.ToString();
									}
									catch { }

									UpdateCachedAnnotationList(file, annotation);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// One static lock, shared by every instance, guards all cache dictionaries and document
		/// queues in this class, so updates from parallel actions do not interleave.
		/// </summary>
		private static object ThisLock { get; set; }

		/// <summary>
		/// Creates the file's list on first use and appends a new LinkInfo built from li. The check
		/// methods treat any existing key as a complete cached list.
		/// </summary>
		private void UpdateCachedHyperlinkList(string file, LinkInfo li)
		{
			lock (ThisLock)
			{
				if (!_listHyperlinks.ContainsKey(file))
				{
					_listHyperlinks.Add(file, new List<LinkInfo>());
				}

				_listHyperlinks[file].Add(new LinkInfo(li));
			}
		}

		private void UpdateCachedBookmarkList(string file, LinkInfo li)
		{
			lock (ThisLock)
			{
				if (!_listBookmarks.ContainsKey(file))
				{
					_listBookmarks.Add(file, new List<LinkInfo>());
				}

				_listBookmarks[file].Add(new LinkInfo(li));
			}
		}

		/// <summary>
		/// Registers a file with an empty list, so a document with no bookmarks still counts as
		/// read and ContainsKey checks find it.
		/// </summary>
		private void AddFileToCachedBookmarkList(string file)
		{
			lock (ThisLock)
			{
				if (!_listBookmarks.ContainsKey(file))
				{
					_listBookmarks.Add(file, new List<LinkInfo>());
				}
			}
		}

		/// <summary>
		/// As for bookmarks, an empty entry marks the file as already scanned for hyperlinks, which
		/// stops the TOC checks from loading it again.
		/// </summary>
		private void AddFileToCachedHyperlinkList(string file)
		{
			lock (ThisLock)
			{
				if (!_listHyperlinks.ContainsKey(file))
				{
					_listHyperlinks.Add(file, new List<LinkInfo>());
				}
			}
		}

		private void UpdateCachedAnnotationList(string file, LinkInfo li)
		{
			lock (ThisLock)
			{
				if (!_listAnnotations.ContainsKey(file))
				{
					_listAnnotations.Add(file, new List<LinkInfo>());
				}

				_listAnnotations[file].Add(new LinkInfo(li));
			}
		}

		/// <summary>
		/// Unlike the link caches, this cache stores the given FontInfo instance itself.
		/// </summary>
		private void UpdateCachedFontsList(string file, FontInfo fontInfo)
		{
			lock (ThisLock)
			{

				if (!_listFonts.ContainsKey(file))
				{
					_listFonts.Add(file, new List<FontInfo>());
				}

				_listFonts[file].Add(fontInfo);
			}
		}

		/// <summary>
		/// Adds the bookmark and hyperlink counts to the file's totals and to the running grand
		/// total under "#"; index 0 holds bookmarks and index 1 hyperlinks. Example: (a, 2, 3) then
		/// (b, 1, 0) gives a = [2, 3], b = [1, 0] and "#" = [3, 3].
		/// </summary>
		private void UpdateLinkTotals(string file, int countBookmarks, int countHyperlinks)
		{
			lock (ThisLock)
			{
				if (_linkTotals == null)
				{
					_linkTotals = new Dictionary<string, long[]>();
					_linkTotals.Add("#", new long[2]);
				}
				if (!_linkTotals.ContainsKey(file))
				{
					_linkTotals.Add(file, new long[2]);
				}
				if (!_linkTotals.ContainsKey("#"))
				{
					_linkTotals.Add("#", new long[2]);
				}

				_linkTotals[file][0] += countBookmarks;
				_linkTotals[file][1] += countHyperlinks;

				_linkTotals["#"][0] += countBookmarks;
				_linkTotals["#"][1] += countHyperlinks;
			}
		}

		/// <summary>
		/// Opens file, queues it in the document cache of thread slot thid, and returns the
		/// document or null. When the slot already holds r_int_max_cached_pdf documents (5 by
		/// default), the oldest one is dequeued and closed first, so each call evicts at most one.
		/// The whole operation, loading included, holds the shared lock.
		/// </summary>
		private PDIDocument AddPDIDocumentToCache(string file, int thid)
		{
			lock (ThisLock)
			{
				try
				{
					if (_cachedPDIDocuments[thid].Count >= Extension.GetVariable<int>("r_int_max_cached_pdf", 5))
					{
						try
						{
							_cachedPDIDocuments[thid].Dequeue().pdi.Close();
						}
						catch (Exception e)
						{
							Logg.Error("Error dequeueing/closing pdi");
							Logg.Exc(e);
						}
					}

					PDIDocument pdi = null;
					try
					{
						// The queue stores the located path, which may differ from the one passed
						// in. A null from LocateFile returns null, even after an eviction.
						file = Extension.LocateFile(file);
						if (file == null) return null;
						pdi = PDIDocument.Load(file, false, true);
					}
					catch (Exception e)
					{
						// A load failure marks the located file as corrupted and adds nothing to
						// the queue.
						AddToListOfCorruptedPDFs(file);
						Logg.Error("Error adding to cache (inner catch): " + file);
						Logg.Exc(e);
						return null;
					}

					_cachedPDIDocuments[thid].Enqueue(new PDICache(file, pdi));
					return pdi;
				}
				catch (Exception e)
				{
					// Any other failure is logged, and the method returns null.
					Logg.Error("Error adding to cache (outer catch): " + file);
					Logg.Exc(e);
				}
				return null;
			}
		}
	}
}
