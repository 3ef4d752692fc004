using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Text;
using IFilterTextReader;
using Zalvavia.YAPP;
using static Zalvavia.YAPP.Tools.FontsAnalyzer;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator
{
	public partial class WorkflowExtension_PDF
	{
		
		[Import]
		private CompositionContainer _myCC;

		
		[Import]
		private IProfileData _profileData;

		[Import]
		private IWorkflowRuntimeData _runtimeData;

		[Import]
		private ILicenseData _licenseData;

		private ZALVAVIA.Automator.Globals.Extension Extension;
		private const string CATEGORY = "PDF";

		
		private const string P_PDF = "pdf";

		private const string P_PDIDOCUMENT = "pdidocument";
		private const string P_IGNORE_FILE_LIST = "ignore_file_list";
		private const string P_THRESHOLD = "threshold";
		private const string P_TYPE_LIST = "type_list";
		private const string P_LINK_TYPE = "link_type";
		private Dictionary<int, Queue<PDICache>> _cachedPDIDocuments = new Dictionary<int, Queue<PDICache>>();
		private Dictionary<string, long[]> _linkTotals = new Dictionary<string, long[]>();
		private List<string> _corruptedOrInvalidPDFs = new List<string>();
		private Dictionary<string, List<LinkInfo>> _listHyperlinks = new Dictionary<string, List<LinkInfo>>();
		private Dictionary<string, List<LinkInfo>> _listBookmarks = new Dictionary<string, List<LinkInfo>>();
		private Dictionary<string, List<LinkInfo>> _listAnnotations = new Dictionary<string, List<LinkInfo>>();
		private Dictionary<string, int> _ignoredFilesCounters = new Dictionary<string, int>();
		private Dictionary<string, string> _ignoredFilesFilters = new Dictionary<string, string>();
		private List<string> _examinedFiles = new List<string>();
		private static Job _job;
		private Dictionary<string, List<FontInfo>> _listFonts = new Dictionary<string, List<FontInfo>>();

		
		/// <summary>
		/// Copies the raw XMP metadata stream of the catalog into the save_value_to variable.
		/// Non-PDF, ignored and test runs return without touching the variable, so it keeps
		/// whatever value it had before.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{19003AB9-0390-46EF-8372-092683924DE4}", Category = "PDF", Subject = "Misc", Check = "Retrieve Metadata XMP from PDF document", Parameters = "pdf,ignore_file_list,show_ignored,save_value_to", LicKey = "PDF")]
		public void GetPDFMetaData(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// The index selects which of the activity's implementations supplies the action
			// parameters. It is used for both parameter lookup and error reporting.
			int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = Extension.GetParam("ignore_file_list", actionParameters, modParams);
			bool showIgnoredResults = Misc.BoolFromString(Extension.GetParam("show_ignored", actionParameters, modParams, "false"));
			string variableName = Extension.GetParamResolved("save_value_to", actionParameters, modParams, false, "").Trim();

			// The extension test uses the current culture and ignores case. Files without a ".pdf"
			// ending are skipped with no finding.
			if (IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnoredResults) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}
			// Test runs stop here, before any file is opened.
			if (activity.IsTest)
			{
				return;
			}

			// A document passed in through the "pdidocument" entry of modParams belongs to the
			// caller and is reused as is. Only a document loaded here sets closeDocument, so it
			// alone is closed at the end.
			PDIDocument document;
			bool closeDocument = false;
			if (modParams == null || !modParams.ContainsKey("pdidocument"))
			{
				document = TryLoadPDF(pdfFile);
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

			try
			{
				PDObject obj = document.Navigator.GetObject("/Catalog").GetDict().Lookup("Metadata");
				if (!obj.IsNull())
				{
					byte[] buffer = new byte[0];
					int offset = 0;
					// The buffer starts empty and is passed by ref so the call can supply the
					// filled array. The returned count is added to offset, which starts at zero,
					// so one read covers the stream.
					offset += obj.GetStream().GetData(ref buffer, offset);

					// The stream bytes are decoded as UTF-8 text with no further parsing. A
					// missing Metadata entry skips this, so the variable is left unchanged rather
					// than cleared.
					string metadata = Encoding.UTF8.GetString(buffer);

					if (!String.IsNullOrEmpty(variableName))
					{
						Extension.SetVariable<string>(variableName, metadata);
					}
				}
			}
			catch (Exception e)
			{
				Logg.Error("Error in MetaData detection: " + document.Filename);
				Logg.Exc(e);
			}

			// Close errors are swallowed so that a failure while releasing the file never hides
			// the result already stored.
			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch { }
		}

		
		/// <summary>
		/// Reads one Info-dictionary value chosen by metadata_item_name. Only the eight names in
		/// the switch are accepted, and they are matched case-sensitively.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{B2AB86CF-54A8-44A1-91C0-D7CA6F971010}", Category = "PDF", Subject = "Misc", Check = "Retrieve Metadata item from PDF document", Parameters = "pdf,ignore_file_list,show_ignored,save_value_to,metadata_item_name,save_success_to,save_error_to,report_error", LicKey = "PDF")]
		public void GetPDFMetaDataItem(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = Extension.GetParam("ignore_file_list", actionParameters, modParams);
			bool showIgnoredResults = Misc.BoolFromString(Extension.GetParam("show_ignored", actionParameters, modParams, "false"));
			string variableName = Extension.GetParamResolved("save_value_to", actionParameters, modParams, false, "").Trim();
			string itemName = Extension.GetParamResolved("metadata_item_name", actionParameters, modParams, false, "").Trim();

			string successVarName = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
			string errorVarName = Extension.GetParamResolved("save_error_to", actionParameters, modParams, false, "").Trim();
			bool reportErrorIfNotFound = Misc.BoolFromString(Extension.GetParam("report_error", actionParameters, modParams, "false"));

			// The output variables are reset before any early return. This way an ignored, non-PDF
			// or failed document never leaves a value from an earlier run.
			if (!String.IsNullOrEmpty(successVarName))
			{
				Extension.SetVariable<string>(successVarName, "false");
			}
			if (!String.IsNullOrEmpty(variableName))
			{
				Extension.SetVariable<string>(variableName, "");
			}

			if (IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnoredResults) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}
			if (activity.IsTest)
			{
				return;
			}
			// The item name is checked only after the ignore and test checks, so skipped documents
			// never report it as missing.
			if (String.IsNullOrEmpty(itemName))
			{
				// ERROR ACTION: missing metadata item name
				Extension.HandleError(activity, actionParamsIndex, successVarName, errorVarName, reportErrorIfNotFound, "Missing metadata item name");
				return;
			}

			PDIDocument document;
			bool closeDocument = false;
			if (modParams == null || !modParams.ContainsKey("pdidocument"))
			{
				document = TryLoadPDF(pdfFile);
				if (document == null)
				{
					// ERROR ACTION: cannot load
					Extension.HandleError(activity, actionParamsIndex, successVarName, errorVarName, reportErrorIfNotFound, "Cannot load document");
					return;
				}
				closeDocument = true;
			}
			else
			{
				document = (PDIDocument)modParams["pdidocument"].Value;
			}

			// Success is set to true before the item name is checked. The default branch passes
			// the success variable name to HandleError, which is the only path that can take it
			// back after this point.
			string result = "";
			if (!String.IsNullOrEmpty(successVarName))
			{
				Extension.SetVariable<string>(successVarName, "true");
			}

			switch (itemName)
			{
				case "Author":
					result = document.Author;
					break;
				case "CreationDate":
					result = document.CreationDate;
					break;
				case "Creator":
					result = document.Creator;
					break;
				case "Keywords":
					result = document.Keywords;
					break;
				case "ModifyDate":
					result = document.ModifyDate;
					break;
				case "Producer":
					result = document.Producer;
					break;
				case "Subject":
					result = document.Subject;
					break;
				case "Title":
					result = document.Title;
					break;
				default:
					// ERROR ACTION: wrong metadata item name
					result = "";
					Extension.HandleError(activity, actionParamsIndex, successVarName, errorVarName, reportErrorIfNotFound, "Unknown metadata item name");
					break;
			}

			// An empty or null property is not written. The variable then keeps the empty string
			// set at the start.
			if (!String.IsNullOrEmpty(variableName) && !String.IsNullOrEmpty(result))
			{
				Extension.SetVariable<string>(variableName, result);
			}

			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch { }
		}

		
		/// <summary>
		/// Reports whether the catalog has an AcroForm entry. The result variable answers that
		/// question, and the success variable only says that the check ran.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{98BC3100-5602-478F-9863-766D9759BBCE}", Category = "PDF", Subject = "Misc", Check = "Check if document is AcroForm", Parameters = "pdf,ignore_file_list,show_ignored,save_result_to,save_success_to,report_errors,save_errors_to", LicKey = "PDF")]
		public void IsAcroForm(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = Extension.GetParam("ignore_file_list", actionParameters, modParams);
			bool showIgnoredResults = Misc.BoolFromString(Extension.GetParam("show_ignored", actionParameters, modParams, "false"));

			string resultVarName = Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();
			string successVarName = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
			string errorVarName = Extension.GetParamResolved("save_errors_to", actionParameters, modParams, false, "").Trim();
			bool reportErrors = Misc.BoolFromString(Extension.GetParamResolved("report_errors", actionParameters, modParams, false, "false"));

			// Both variables are set to False before the ignore and test checks. A skipped
			// document therefore reads as "not a form, not checked".
			if (!String.IsNullOrEmpty(resultVarName))
			{
				Extension.SetVariable<string>(resultVarName, bool.FalseString);
			}
			if (!String.IsNullOrEmpty(successVarName))
			{
				Extension.SetVariable<string>(successVarName, bool.FalseString);
			}

			if (IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnoredResults) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}
			if (activity.IsTest)
			{
				return;
			}

			PDIDocument document = null;
			bool closeDocument = false;
			if (modParams == null || !modParams.ContainsKey("pdidocument"))
			{
				document = TryLoadPDF(pdfFile);
				closeDocument = true;
			}
			else
			{
				document = (PDIDocument)modParams["pdidocument"].Value;
			}

			// This check covers both a failed load and a null document passed in by the caller.
			if (document == null)
			{
				Extension.HandleError(activity, actionParamsIndex, successVarName, errorVarName, reportErrors, I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"));
				return;
			}

			try
			{
				PDObject acroForm = document.Navigator.GetObject("/Catalog/AcroForm");
				if (!acroForm.IsNull())
				{
					if (!String.IsNullOrEmpty(resultVarName))
					{
						Extension.SetVariable<string>(resultVarName, bool.TrueString);
					}
				}
				if (!String.IsNullOrEmpty(successVarName))
				{
					Extension.SetVariable<string>(successVarName, bool.TrueString);
				}
			}
			catch (Exception e)
			{
				// A failure while navigating counts as an invalid document. The result stays False
				// because it was preset.
				Extension.HandleError(activity, actionParamsIndex, successVarName, errorVarName, reportErrors, I18N.L10N("i18n_txt_rpt_pdf_corrupted_or_invalid"), e);
			}

			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch { }
		}

		
		/// <summary>
		/// Looks up a form field by exact, case-sensitive name. Only the fields reported for the
		/// first page are searched, and the first match wins.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{A8D38EAF-16BF-4529-8829-641EF22F0B2F}", Category = "PDF", Subject = "Misc", Check = "Read value from specific PDF form field", Parameters = "pdf,ignore_file_list,show_ignored,field_name,save_value_to,save_success_to,error_message,hide_findings", LicKey = "PDF")]
		public void GetPDFFormFieldValue(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = Extension.GetParam("ignore_file_list", actionParameters, modParams);
			bool showIgnoredResults = Misc.BoolFromString(Extension.GetParam("show_ignored", actionParameters, modParams, "false"));
			string fieldName = Extension.GetParam("field_name", actionParameters, modParams, "");
			string saveFieldValueTo = Extension.GetParam("save_value_to", actionParameters, modParams, "").Trim();
			string saveSuccessTo = Extension.GetParam("save_success_to", actionParameters, modParams, "").Trim();
			string errorMessage = Extension.GetParamResolved("error_message", actionParameters, modParams, false, "");
			bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParameters, modParams, false, "false"));

			if (IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnoredResults) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}

			if (activity.IsTest)
			{
				return;
			}

			// ERROR ACTION: missing field name
			if (String.IsNullOrEmpty(fieldName))
			{
				if (!String.IsNullOrEmpty(saveSuccessTo))
				{
					Extension.SetVariable<string>(saveSuccessTo, false.ToString());
				}
				if (!String.IsNullOrEmpty(errorMessage) && !hideFindings)
				{
					Extension.Finding(activity, actionParamsIndex, I18N.L10N("i18n_txt_rpt_pdf_error_reading_form_field"), false, new string[]
					{
					    errorMessage
					});
				}
				return;
			}

			PDIDocument document = null;
			bool closeDocument = false;
			if (modParams == null || !modParams.ContainsKey("pdidocument"))
			{
				document = TryLoadPDF(pdfFile);
				closeDocument = true;
			}
			else
			{
				document = (PDIDocument)modParams["pdidocument"].Value;
			}

			// Success is reset only after the ignore, test and missing-name checks. A skipped
			// document keeps the old success value.
			if (!String.IsNullOrEmpty(saveSuccessTo))
			{
				Extension.SetVariable<string>(saveSuccessTo, false.ToString());
			}

			bool anyFieldFound = false;
			if (document == null)
			{
				Logg.Error("Could not load document " + pdfFile);
				if (!hideFindings)
				{
					Extension.Finding(activity, actionParamsIndex, pdfFile, false, new string[]
					{
					    I18N.L10N("i18n_txt_rpt_pdf_form_not_readable")
					});
				}
				return;
			}

			if (document != null)
			{
				// Page index 0 is the first page. Fields that exist only on later pages are not
				// seen here.
				PDIPage firstPage = document.GetPage(0);
				if (firstPage.GetFieldInfo() == null || firstPage.GetFieldInfo().Length == 0)
				{
					// Without first-page fields, the AcroForm entry separates "a form with no
					// fields" from "not a form at all", and each gets its own finding text.
					if (!document.Navigator.GetObject("/Catalog/AcroForm").IsNull())
					{
						if (!hideFindings)
						{
							Extension.Finding(activity, actionParamsIndex, pdfFile, false, new string[]
							{
							    String.IsNullOrEmpty(errorMessage)
							        ? I18N.L10N("i18n_txt_rpt_pdf_form_has_no_fields") : errorMessage
							});
						}
					}
					else if (!hideFindings)
					{
						Extension.Finding(activity, actionParamsIndex, pdfFile, false, new string[]
						{
						    String.IsNullOrEmpty(errorMessage)
						        ? I18N.L10N("i18n_txt_rpt_pdf_not_a_form") : errorMessage
						});
					}
				}
				else
				{
					foreach (PDFieldInfo fInfo in firstPage.GetFieldInfo())
					{
						if (!String.IsNullOrEmpty(fInfo.Name) && fInfo.Name.Equals(fieldName))
						{
							string unicodeString = "";
							try
							{
								// A null field value or a failed Unicode read gives an empty
								// string. The field still counts as found and success becomes
								// True.
								unicodeString = fInfo.Value.IsNull() ? "" : fInfo.Value.GetUnicodeString();
							}
							catch { }
							if (unicodeString == null)
							{
								unicodeString = "";
							}

							if (!String.IsNullOrEmpty(saveFieldValueTo))
							{
								Extension.SetVariable<string>(saveFieldValueTo, unicodeString);
							}

							if (!String.IsNullOrEmpty(saveSuccessTo))
							{
								Extension.SetVariable<string>(saveSuccessTo, true.ToString());
							}
							anyFieldFound = true;
							break;
						}
					}
					// ERROR ACTION: field not found
					if (!anyFieldFound && !String.IsNullOrEmpty(errorMessage) && !hideFindings)
					{
						Extension.Finding(activity, actionParamsIndex, pdfFile, false, new string[]
						{
						    String.IsNullOrEmpty(errorMessage)
						        ? I18N.L10N("i18n_txt_rpt_pdf_form_field_not_found") + fieldName : errorMessage
						});
					}
				}
			}

			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch { }
		}

		
		/// <summary>
		/// Writes False to both variables and then replaces them with the HasXfaData answer. If an
		/// exception occurs, success stays False and the error is only logged.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{A745D3BC-0583-4AAA-88CE-14B8D8B1FD38}", Category = "PDF", Subject = "Misc", Check = "Checks if a document contains XFA data", Parameters = "pdf,ignore_file_list,show_ignored,save_success_to,save_result_to", LicKey = "PDF")]
		public void HasXFAData(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = Extension.GetParam("ignore_file_list", actionParameters, modParams);
			bool showIgnoredResults = Misc.BoolFromString(Extension.GetParamResolved("show_ignored", actionParameters, modParams, false, "false"));
			string successVarName = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
			string resultVarName = Extension.GetParamResolved("save_result_to", actionParameters, modParams, false, "").Trim();

			if (IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnoredResults) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}

			if (activity.IsTest)
			{
				return;
			}

			// These resets happen after the ignore and test checks. Skipped documents keep the
			// previous values.
			if (!String.IsNullOrEmpty(successVarName))
			{
				Extension.SetVariable<string>(successVarName, false.ToString());
			}

			if (!String.IsNullOrEmpty(resultVarName))
			{
				Extension.SetVariable<string>(resultVarName, false.ToString());
			}

			PDIDocument document;
			bool closeDocument = false;
			if (modParams == null || !modParams.ContainsKey("pdidocument"))
			{
				document = TryLoadPDF(pdfFile);
				// A document that cannot be loaded returns silently, leaving both variables False
				// and raising no finding.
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

			try
			{
				if (!String.IsNullOrEmpty(resultVarName))
				{
					Extension.SetVariable<string>(resultVarName, HasXfaData(document).ToString());
				}
				if (!String.IsNullOrEmpty(successVarName))
				{
					Extension.SetVariable<string>(successVarName, true.ToString());
				}
			}
			catch (Exception e)
			{
				Logg.Error("Could not check for XFA data in document " + pdfFile);
				Logg.Exc(e);
			}

			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch { }
		}

		
		/// <summary>
		/// Extracts the XFA dataset as XML. It can store the XML in a variable, an indirect
		/// "pointer" variable, and/or a file.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "{ADDEA975-3F7D-456C-8E9F-62697BE3EFFD}", Category = "PDF", Subject = "Misc", Check = "Retrieve XFA data (xml)", Parameters = "pdf,ignore_file_list,show_ignored,save_value_to_variable,save_value_to_file,save_success_to,save_value_as_memory_xml", LicKey = "PDF")]
		public void GetPDFXFAData(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			int actionParamsIndex = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> actionParameters = activity.Implementations[actionParamsIndex].ActionParameters;
			string pdfFile = Extension.GetParamResolved("pdf", actionParameters, modParams, false);
			string ignoreFileList = Extension.GetParam("ignore_file_list", actionParameters, modParams);
			bool showIgnoredResults = Misc.BoolFromString(Extension.GetParamResolved("show_ignored", actionParameters, modParams, false, "false"));
			string variableName = Extension.GetParamResolved("save_value_to_variable", actionParameters, modParams, false, "").Trim();
			string fileName = Extension.GetParamResolved("save_value_to_file", actionParameters, modParams, false, "");
			string successVarName = Extension.GetParamResolved("save_success_to", actionParameters, modParams, false, "").Trim();
			bool asXmlReference = Misc.BoolFromString(Extension.GetParamResolved("save_value_as_memory_xml", actionParameters, modParams, false, "false"));

			if (IgnoreThisDocument(activity, actionParamsIndex, pdfFile, ignoreFileList, showIgnoredResults) || !pdfFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
			{
				return;
			}

			if (activity.IsTest)
			{
				return;
			}

			if (!String.IsNullOrEmpty(successVarName))
			{
				Extension.SetVariable<string>(successVarName, bool.FalseString);
			}
			if (!String.IsNullOrEmpty(variableName))
			{
				Extension.SetVariable<string>(variableName, "");
			}

			PDIDocument document;
			bool closeDocument = false;
			if (modParams == null || !modParams.ContainsKey("pdidocument"))
			{
				document = TryLoadPDF(pdfFile);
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

			// Result stays null when extraction throws. The checks below then skip every output,
			// and success stays False.
			string result = null;
			try
			{
				result = XfaDataSet(document);
			}
			catch (Exception e)
			{
				Logg.Error("Could not retrieve XFA data from document " + pdfFile);
				Logg.Exc(e);
			}

			// An empty dataset is treated like a failure: nothing is stored, and no file is
			// written.
			if (!String.IsNullOrEmpty(result))
			{
				if (!String.IsNullOrEmpty(variableName))
				{
					// In memory-xml mode the XML is stored under the name plus "_pointer", and the
					// named variable holds only that name. For example, "xfa" receives
					// "xfa_pointer", and "xfa_pointer" receives the XML.
					if (asXmlReference)
					{
						Extension.SetVariable<string>(variableName + "_pointer", result);
						Extension.SetVariable<string>(variableName, variableName + "_pointer");
					}
					else
					{
						Extension.SetVariable<string>(variableName, result);
					}
				}
				// Success is set before the file is written, so a failed file write still leaves
				// success True and is only logged.
				if (!String.IsNullOrEmpty(successVarName))
				{
					Extension.SetVariable<string>(successVarName, bool.TrueString);
				}
				if (!String.IsNullOrEmpty(fileName))
				{
					try
					{
						// StreamWriter(path) overwrites an existing file and writes UTF-8 without
						// a byte order mark.
						StreamWriter sw = new StreamWriter(fileName);
						sw.Write(result);
						sw.Flush();
						sw.Close();
					}
					catch (Exception e)
					{
						Logg.Error("Error wrting to file" + fileName);
						Logg.Exc(e);
					}
				}
			}

			try
			{
				if (closeDocument)
				{
					document.Close();
				}
			}
			catch { }
		}
	}
}
