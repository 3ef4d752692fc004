/*
 * Runs a set of workflow checks on a single PDF file: page count, fast web view, corruption,
 * fonts, portfolios and attachments, PDF/A or other metadata subtypes, and root-level JavaScript.
 * Each exported method follows the same path: find its implementation index, read its parameters,
 * clear the result variable, then return early for ignored files, names not ending in ".pdf" and
 * test runs. A document already opened and passed in modParams under P_PDIDOCUMENT is reused;
 * otherwise the file is loaded and closed again at the end. Findings go to Extension.FindingPDF or
 * Extension.Finding unless hidden, and results are stored through Extension.SetVariable.
 */
using ZALVAVIA.Automator.Globals;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalvavia.YAPP;
using Zalvavia.YAPP.Tools;   // For FontsAnalyzer


namespace ZALVAVIA.Automator
{
	public partial class WorkflowExtension_PDF
	{
		/// <summary>
		/// Get the number of pages of a PDF file
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{E6098ECF-B120-4618-80F0-21766D6E8C12}",
			Category = "PDF",
			Subject = "Misc",
			Check = "Get Page Count",
			Parameters = "pdf,ignore_file_list,save_result_to,show_ignored,save_success_to",
			LicKey = "PDF"
		)]
		public void GetPageCount(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			// _pos selects the implementation this call belongs to; its ActionParameters are read
			// together with modParams to resolve every setting below.
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));
			// The result variable stays empty unless a name is given, and only then is the page
			// count stored.
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			// Unlike save_result_to, the success variable name is read with GetParam rather than
			// GetParamResolved.
			string _saveSuccessTo = Extension.GetParam("save_success_to", _params, modParams, "").Trim();

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveSuccessTo)) Extension.SetVariable(_saveSuccessTo, "false");

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			// The suffix test ignores case, so "Report.PDF" is checked while "report.pdf.bak"
			// returns here without any result.
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			// Test runs stop after the ignore check and before any file is opened, so the cleared
			// result is all they produce.
			if (activity.IsTest) return;

			PDIDocument _pdf;
			bool needsClose = false;

			// A document opened by the caller is reused and must not be closed here; only a
			// document loaded in this method sets needsClose.
			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				_pdf = TryLoadPDF(_fName);
				// When the file cannot be loaded, the method returns quietly and the success
				// variable keeps the "false" set above.
				if (_pdf == null) return;
				needsClose = true;
			}
			else
				_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

			// Success becomes "true" only after the page count has been stored. Without a
			// save_result_to name, the success variable stays "false" even for a readable file.
			if (_pdf != null && !string.IsNullOrEmpty(_saveResultTo))
			{
				try
				{
					Extension.SetVariable(_saveResultTo, _pdf.PageCount.ToString());
					if (!string.IsNullOrEmpty(_saveSuccessTo)) Extension.SetVariable(_saveSuccessTo, "true");
				}
				catch
				{
				}
			}

			//Close
			try
			{
				// Closing happens only for a document loaded here, and any error while closing is
				// swallowed so the check still completes.
				if (needsClose) _pdf.Close();
			}
			catch
			{
			}
		}


		/// <summary>
		/// Check if PDF file is linearized (supports fast web view) or not
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{7272BAF7-5101-4075-801D-2C292EDB23C1}",
			Category = "PDF",
			Subject = "Misc",
			Check = "Fast web view",
			Parameters = "pdf,ignore_file_list,show_ignored,hide_findings,save_result_to,report_text",
			LicKey = "PDF"
		)]
		public void CheckFastWebView(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));
			bool _hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", _params, modParams, false, "false"));
			// The result variable is cleared first and receives "not linearized" only when a
			// finding is raised, so a linearized file leaves it empty.
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			string _reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveResultTo)) Extension.SetVariable(_saveResultTo, "");

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument _pdf;
			bool needsClose = false;

			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				_pdf = TryLoadPDF(_fName);
				if (_pdf == null) return;
				needsClose = true;
			}
			else
				_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

			bool linearized = false;
			try
			{
				// If reading the flag throws, linearized stays false, so a document whose state
				// cannot be read is reported as lacking fast web view.
				linearized = _pdf.Linearized;
			}
			catch
			{
			}

			// The flag holds the linearized state, so this branch reports
			// documents without fast web view.
			if (!linearized)
			{
				// At most one of this pair of findings fires: the file name is reported when no
				// report_text is given, and the custom text otherwise.
				if (!_hideFindings && string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _fName);

				if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _reportText);

				if (!string.IsNullOrEmpty(_saveResultTo))
					Extension.SetVariable(_saveResultTo, "not linearized");
			}

			//Close
			try
			{
				if (needsClose) _pdf.Close();
			}
			catch
			{
			}
		}


		/// <summary>
		/// Check for corrupted XFA documents and other errors
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{86C375A8-D9A9-45B2-8922-C03D76DDA0E6}",
			Category = "PDF",
			Subject = "Misc",
			Check = "Corrupted",
			Parameters = "pdf,ignore_file_list,show_ignored,hide_findings,save_result_to,report_text",
			LicKey = "PDF"
		)]
		public void FindCorrupted(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));
			// skip_page_check turns off the per-page content test, leaving only the validity, page
			// count and XFA tests.
			bool _skipPageCheck = Misc.BoolFromString(Extension.GetParam("skip_page_check", _params, modParams, "false"));
			bool _hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", _params, modParams, false, "false"));
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			string _reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();
			// The pattern list holds phrases separated by '|'; it is later split into separate
			// strings for the XFA test.
			string _xfaCorruption = Extension.GetParamResolved("xfa_corruption", _params, modParams, false, "Please wait...|viewer may not be able to display this type of document");
			// A parameter that resolves to an empty string falls back to the same default phrases.
			if (string.IsNullOrEmpty(_xfaCorruption)) _xfaCorruption = "Please wait...|viewer may not be able to display this type of document";

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveResultTo)) Extension.SetVariable(_saveResultTo, "");

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			bool _isCorrupt = false;
			PDIDocument _pdf = null;
			bool _needsClose = false;


			// Try to load the file as PDF
			try
			{
				// The file is opened with PDIDocument.Load directly, not through TryLoadPDF, so a
				// load that throws reaches the outer catch and the file counts as corrupt.
				if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
				{
					_pdf = PDIDocument.Load(_fName, false, false);
					_needsClose = true;
				}
				else
					_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

				// Checks for valid file
				try
				{
					if (_pdf == null)
						_isCorrupt = true;

					// An invalid document counts as corrupt only if it is neither protected by a
					// user password nor encrypted. In those cases invalidity is put down to
					// protection, and the flag is reset to false.
					if (!_pdf.Valid)
					{
						if (!_pdf.IsUserPasswordSet && !_pdf.Encrypted)
							_isCorrupt = true;
						else
							_isCorrupt = false;
					}

					// The flags only accumulate from here: for example, zero pages on an
					// unencrypted file sets corrupt, while zero pages on an encrypted file leaves
					// the earlier result unchanged.
					_isCorrupt = _isCorrupt || (_pdf.PageCount <= 0 && !_pdf.Encrypted);

					// CheckInvalidPageContent runs only while pages are checked; the || keeps an
					// earlier corrupt result whatever it returns.
					if (!_skipPageCheck)
						_isCorrupt = _isCorrupt || CheckInvalidPageContent(_pdf);

					try
					{
						// The XFA test runs only for documents not yet found corrupt, matching the
						// document against each phrase of the split pattern list.
						if (!_isCorrupt)
							_isCorrupt = IsCorrruptedXFA(_pdf, _xfaCorruption.Split('|').ToList<string>());
					}
					catch (Exception e)
					{
						// A failing XFA test is logged and written to the result variable as an
						// error text, but it does not mark the file corrupt.
						Logg.Error("Error checking for being a corrupted XFA document: " + _fName);
						Logg.Exc(e);
						if (!string.IsNullOrEmpty(_saveResultTo))
							Extension.SetVariable(_saveResultTo, "Error checking document.");
					}
				}
				catch
				{
					// Any other error while inspecting the loaded document, such as a property
					// that throws, marks the file corrupt.
					_isCorrupt = true;
				}
			}
			catch (Exception e)
			{
				// Reached when loading itself throws, so an unreadable file is reported as corrupt
				// rather than skipped.
				_isCorrupt = true;
				Logg.Error("Error in PDF analysis: " + _fName);
				Logg.Exc(e);
			}

			if (_isCorrupt)
			{
				// The file name is recorded in the corrupted list before any finding is written or
				// the result variable is set to "corrupt".
				AddToListOfCorruptedPDFs(_fName);
				if (!_hideFindings && string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _fName);

				if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _reportText);

				if (!string.IsNullOrEmpty(_saveResultTo))
					Extension.SetVariable(_saveResultTo, "corrupt");
			}

			//Close
			try
			{
				// When loading threw, _needsClose is still false, so no close is attempted on the
				// unset document.
				if (_needsClose) _pdf.Close();
			}
			catch
			{
			}
		}


		/// <summary>
		/// Check for non standard fonts and exclude some fonts
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{DEA0466F-8FA5-40C4-ADC6-588D331BC56B}",
			Category = "PDF",
			Subject = "Misc",
			Check = "Fonts, non standard",
			Parameters = "pdf,ignore_file_list,valid_fonts_list,check_type,show_ignored,pdf_a_compliance,hide_findings,save_result_to,report_text",
			LicKey = "PDF"
		)]
		public void FindNonStandardFonts(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			// valid_fonts_list is treated as one string; names are matched by substring in lower
			// case further below.
			string _validFonts = Extension.GetParamResolved("valid_fonts_list", _params, modParams, false);
			bool _checkPDFACompliance = Misc.BoolFromString(Extension.GetParamResolved("pdf_a_compliance", _params, modParams, false, "false"));
			string _checkType = Extension.GetParamResolved("check_type", _params, modParams); // embedded, not_embedded or both (embedded and none_standard fonts)
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));
			bool _hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", _params, modParams, false, "false"));
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			string _reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveResultTo)) Extension.SetVariable(_saveResultTo, "");

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument _pdf;
			bool needsClose = false;

			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				_pdf = TryLoadPDF(_fName);
				if (_pdf == null) return;
				needsClose = true;
			}
			else
				_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

			string _fonts;
			string _fonts_none_standard;
			// The password state is read now because the document is closed before the no_fonts
			// check runs. It is only true for the no_fonts check type.
			bool _userPasswordSet = _checkType.Equals("no_fonts") && _pdf.IsUserPasswordSet;
			// The font list is cached per file name. The document is read only when the
			// file is not yet cached, so later checks on the same file reuse the list without
			// reading the document.
			if (!_listFonts.ContainsKey(_fName))
			{
				// Check for standard PDF fonts
				// http://partners.adobe.com/public/developer/en/pdf/PDFReference16.pdf, page 334
				// http://partners.adobe.com/public/developer/en/ps/5004.Fonts.pdf

				// Try to build list of fonts in this PDF document
				try
				{
					// Each font found is added to the cache for this file name. If GetFonts throws
					// part way, the fonts already added stay cached and the error is swallowed.
					foreach (FontsAnalyzer.FontInfo fi in FontsAnalyzer.GetFonts(_pdf))
						UpdateCachedFontsList(_fName, fi);
				}
				catch
				{
				}
			}

			//Close
			try
			{
				// From here on only the cached font list is used, so the document can be closed
				// before reporting.
				if (needsClose) _pdf.Close();
			}
			catch
			{
			}

			// Report documents without any fonts (no text)
			if (_checkType.Equals("no_fonts") && !_userPasswordSet)
			{
				// No cache entry or an empty list both mean the document has no fonts and
				// therefore no text. A password-protected document skips this report because its
				// fonts cannot be listed.
				if (!_listFonts.ContainsKey(_fName) || (_listFonts[_fName].Count == 0))
				{
					if (!_hideFindings && string.IsNullOrEmpty(_reportText))
						Extension.FindingPDF(activity, _pos, _fName, I18N.L10N("i18n_txt_rpt_pdf_without_text"), false, _fName);

					if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
						Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _reportText);

					if (!string.IsNullOrEmpty(_saveResultTo))
						Extension.SetVariable(_saveResultTo, "[no fonts]");
				}
				// The no_fonts check type ends here whether or not a finding was made, so the
				// embedded checks below never run for it.
				return;
			}


			// Check for embedded or non-embedded fonts
			if (!_listFonts.ContainsKey(_fName) || (_listFonts[_fName].Count == 0)) return;
			// _fonts collects embedded fonts and _fonts_none_standard collects non-embedded ones,
			// each as "[Name] " or "[Name,Subset] " entries.
			_fonts = "";
			_fonts_none_standard = "";
			foreach (FontsAnalyzer.FontInfo fi in _listFonts[_fName])
			{
				// Standard fonts are skipped unless pdf_a_compliance is set; with it, every font
				// in the list goes through the name tests.
				if (!fi.IsStandard || _checkPDFACompliance)
				{
					// Embedded fonts count only for check types "embedded" or "both". For example,
					// embedded subset "MyFont" with valid list "arial" gives "[MyFont,Subset] ".
					if (fi.IsEmbedded)
					{
						// Check for valid embedded fonts
						if (!_validFonts.Contains(fi.Name.ToLower()))
							if (_checkType.Equals("embedded") || _checkType.Equals("both"))
								_fonts += "[" + fi.Name + (fi.IsSubset ? ",Subset" : "") + "] ";
					}
					else
					{
						// The test is a substring match on the whole list string. A valid list
						// "arialbold" therefore also accepts a font named "Arial".
						if (!_validFonts.Contains(fi.Name.ToLower()))
						{
							// Check for non-embedded fonts and paragraphs
							if (_checkType.Equals("not_embedded") || _checkType.Equals("both"))
								_fonts_none_standard += "[" + fi.Name + (fi.IsSubset ? ",Subset" : "") + "] ";
						}
					}
				}
			}
			if (!string.IsNullOrEmpty(_fonts))
			{
				if (!string.IsNullOrEmpty(_saveResultTo))
				{
					Extension.SetVariable(_saveResultTo, _fonts);
					// report_text is resolved again after the variable is set, so the text
					// reflects the newly stored value if it refers to that variable.
					_reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();
				}

				if (!_hideFindings && string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _fName, _fonts);

				if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _reportText);
			}
			// With check type "both" and both lists filled, this block runs after the embedded
			// one, so the result variable ends up holding the non-embedded list while both
			// findings are written.
			if (!string.IsNullOrEmpty(_fonts_none_standard))
			{
				if (!string.IsNullOrEmpty(_saveResultTo))
				{
					Extension.SetVariable(_saveResultTo, _fonts_none_standard);
					_reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();
				}

				if (!_hideFindings && string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _fName, _fonts_none_standard);

				if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
					Extension.FindingPDF(activity, _pos, _fName, activity.Implementations[_pos].ReportSubjectI18N, true, _reportText);
			}
		}


		/// <summary>
		/// Find PDF portfolios (PDFs with attachments)
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{139AB9A0-A60D-4BC3-9723-FD4B70B3D997}",
			Category = "PDF",
			Subject = "Misc",
			Check = "Portfolio detection",
			Parameters = "pdf,ignore_file_list,show_ignored,find_portfolios_only,invalid_embedded_file_types,hide_findings,save_result_to,report_text",
			LicKey = "PDF"
		)]
		public void FindPortfolioPDF(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));

			// Only detects portfolios
			bool _portfoliosOnly = Misc.BoolFromString(Extension.GetParam("find_portfolios_only", _params, modParams, "false"));
			// The default ".+" matches any non-empty attachment name, so every attachment is
			// reported unless a narrower pattern is given.
			string _invalidEmbeddedFileTypesList = Extension.GetParam("invalid_embedded_file_types", _params, modParams, ".+");
			if (string.IsNullOrEmpty(_invalidEmbeddedFileTypesList))
				_invalidEmbeddedFileTypesList = ".+";

			bool _hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", _params, modParams, false, "false"));
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			string _reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveResultTo)) Extension.SetVariable(_saveResultTo, "");

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument _pdf;
			bool needsClose = false;

			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				_pdf = TryLoadPDF(_fName);
				if (_pdf == null) return;
				needsClose = true;
			}
			else
				_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

			try
			{
				// An Extensions entry in the catalog routes to the portfolio test; the attachment
				// test runs only when this entry is absent.
				PDObject _obj = _pdf.Navigator.GetObject("/Catalog/Extensions");

				if (_obj != null && !_obj.IsNull())
				{
					// The tests are plain text searches on the object's string form: it must
					// mention both "1.7" and "ExtensionLevel".
					if (_obj.ToString().Contains("1.7") && _obj.ToString().Contains("ExtensionLevel"))
					{
						// Test for PDF 1.7 portfolio
						_obj = _pdf.Navigator.GetObject("/Catalog");
						// A catalog whose text contains "/Collection" is reported as a portfolio.
						// When Extensions is present without a collection, nothing is reported and
						// attachments are not examined.
						if (_obj.ToString().Contains("/Collection"))
						{
							if (!string.IsNullOrEmpty(_saveResultTo))
								Extension.SetVariable(_saveResultTo, "portfolio");

							if (!_hideFindings && string.IsNullOrEmpty(_reportText))
								Extension.FindingPDF(
								activity,
								_pos,
								_fName,
								I18N.L10N("i18n_txt_rpt_pdf_portfolio_found"),
								false,
								_pdf.Filename
								);
							if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
								Extension.FindingPDF(
								activity,
								_pos,
								_fName,
								I18N.L10N("i18n_txt_rpt_pdf_portfolio_found"),
								false,
								_reportText
								);
						}
					}
				}
				else
				{
					// find_portfolios_only turns off the attachment test for documents without an
					// Extensions entry.
					if (!_portfoliosOnly)
					{
						// Test for PDF 1.6 and above embedded portfolio
						try
						{
							_obj = _pdf.Navigator.GetObject("/Catalog/Names/EmbeddedFiles");
							if (_obj != null && !_obj.IsNull())
							{
								// The Names dictionary is looked up again from the catalog so that
								// its EmbeddedFiles name tree can be walked entry by entry.
								PDDictionary _embeddedFiles = _pdf.Navigator.GetObject("/Catalog").GetDict().Lookup("Names").GetDict();
								if (_embeddedFiles != null)
								{
									PDDictionary _embeddedFilesDict = _embeddedFiles.Lookup("EmbeddedFiles").GetDict();

									if (_embeddedFilesDict != null)
									{
										PDArray _embeddedArr = null;
										try
										{
											// A flat name tree keeps its entries directly in a
											// Names array; a lookup failure is swallowed and
											// leaves the array null.
											_embeddedArr = _embeddedFilesDict.Lookup("Names").GetArray();
										}
										catch
										{
										}
										if (_embeddedArr == null)
										{
											try
											{
												// Otherwise the tree is read through Kids, and only
												// the Names array of the first kid is taken.
												_embeddedArr = _embeddedFilesDict.Lookup("Kids").GetArray();
												_embeddedArr = _embeddedArr[0].GetDict().Lookup("Names").GetArray();
											}
											catch
											{
											}
										}
										if (_embeddedArr != null)
										{
											var _embeddedFileNames = new List<string>();
											// The array alternates name and file specification, so
											// each pass advances the index by two. For [(a.txt) d1
											// (b.exe) d2] the loop reads d1 at index 1 and d2 at
											// index 3.
											for (int arrIndex = 0; arrIndex < _embeddedArr.Length; arrIndex++)
											{
												arrIndex++;
												PDDictionary _embeddedFile = _embeddedArr[arrIndex].GetDict();

												// For each key in the spec's EF dictionary, the
												// entry with the same key on the spec itself is read
												// as the file name. A spec with both F and UF can
												// therefore add its name twice.
												foreach (string _efKey in _embeddedFile.Lookup("EF").GetDict().Keys)
												{
													var _embeddedFileName = _embeddedFile.Lookup(_efKey).GetUnicodeString();
													// Regex.IsMatch here is case-sensitive. With the
													// pattern "\.exe$", "b.exe" is collected but "B.EXE"
													// is not.
													if (Regex.IsMatch(_embeddedFileName, _invalidEmbeddedFileTypesList))
													{
														try
														{
															_embeddedFileNames.Add(_embeddedFileName);
														}
														catch
														{
														}
													}
												}
											}
											// Matching names are joined with commas into both the
											// result variable and the finding. No match leaves the
											// result empty and reports nothing.
											if (_embeddedFileNames.Count > 0)
											{
												if (!string.IsNullOrEmpty(_saveResultTo))
													Extension.SetVariable(_saveResultTo, string.Join(",", _embeddedFileNames.ToArray()));

												if (!_hideFindings && string.IsNullOrEmpty(_reportText))
													Extension.FindingPDF(
														activity,
														_pos,
														_fName,
														I18N.L10N("i18n_txt_rpt_pdf_invalid_attachments_found"),
														true,
														_pdf.Filename,
														string.Join(",", _embeddedFileNames.ToArray())
														);
												if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
													Extension.FindingPDF(
														activity,
														_pos,
														_fName,
														I18N.L10N("i18n_txt_rpt_pdf_portfolio_found"),
														false,
														_reportText
														);
											}
										}
									}
								}
							}
						}
						catch (Exception e)
						{
							Logg.Error("Error checking for attachments (legacy): " + _pdf.Filename);
							Logg.Exc(e);
							// Errors are written to the result variable as "!" followed by the
							// file name and the exception message.
							Extension.SetVariable(_saveResultTo, "!" + _pdf.Filename + " - " + e.Message);
						}
					}
				}

			}
			catch (Exception e)
			{
				Logg.Error("Error in PDF portfolio detection: " + _pdf.Filename);
				Logg.Exc(e);
				Extension.SetVariable(_saveResultTo, "!" + _pdf.Filename + " - " + e.Message);
			}
			//Close
			try
			{
				if (needsClose) _pdf.Close();
			}
			catch
			{
			}
		}


		/// <summary>
		/// Find PDF documents that may not be in PDF/A format
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{782F26D9-B408-4163-86D7-FC4C4766C7B4}",
			Category = "PDF",
			Subject = "Misc",
			Check = "PDF/A detection (and other subtypes)",
			Parameters = "pdf,ignore_file_list,show_ignored,regex_pdf_subtype,hide_findings,save_result_to,report_text",
			LicKey = "PDF"
		)]
		public void FindPDFSubType(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));
			// regex_pdf_subtype is matched against the XMP metadata text, so it can select
			// subtypes other than PDF/A.
			string _regExParam = Extension.GetParamResolved("regex_pdf_subtype", _params, modParams, false, "");

			bool _hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", _params, modParams, false, "false"));
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			string _reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveResultTo)) Extension.SetVariable(_saveResultTo, "false");

			// An empty pattern falls back to "pdfaid", which matches any PDF/A part or
			// conformance.
			if (string.IsNullOrEmpty(_regExParam))
				_regExParam = "pdfaid";

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument _pdf;
			bool needsClose = false;

			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				_pdf = TryLoadPDF(_fName);
				if (_pdf == null) return;
				needsClose = true;
			}
			else
				_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

			// A PDF/A document carries the "pdfaid" namespace in its XMP metadata, e.g.
			//   <pdfaid:part>1</pdfaid:part>
			//   <pdfaid:conformance>A</pdfaid:conformance>
			// Which part or conformance is present does not matter.
			//http://partners.adobe.com/public/developer/en/pdf/PDFReference16.pdf, page 780

			try
			{
				// Try to load the PDF/A Metadata
				PDObject _meta = _pdf.Navigator.GetObject("/Catalog").GetDict().Lookup("Metadata");
				// A catalog without a Metadata entry gives no finding and keeps the result
				// "false".
				if (!_meta.IsNull())
				{
					byte[] _data = new byte[0];
					int _offset = 0;
					// GetData fills _data through the ref argument, starting at offset zero, with
					// the stream contents.
					_offset += _meta.GetStream().GetData(ref _data, _offset);

					// The stream is decoded as UTF-8 and searched with the pattern, so a match
					// anywhere in the metadata counts.
					if (Regex.IsMatch(Encoding.UTF8.GetString(_data), _regExParam))
					{
						if (!string.IsNullOrEmpty(_saveResultTo))
						{
							Extension.SetVariable(_saveResultTo, "true");
							// report_text is resolved again after "true" is stored, so a text that
							// refers to that variable shows the new value.
							_reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();
						}

						if (!_hideFindings && string.IsNullOrEmpty(_reportText))
							Extension.FindingPDF(
								activity,
								_pos,
								_fName,
								I18N.L10N("i18n_txt_rpt_pdf_is_pdfa"),
								false,
								_pdf.Filename
								);

						if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
							Extension.FindingPDF(
									activity,
									_pos,
									_fName,
									I18N.L10N("i18n_txt_rpt_pdf_is_pdfa"),
									false,
									_reportText
									);
					}
				}
			}
			catch (Exception e)
			{
				Logg.Error("Error in PDF/A detection: " + _pdf.Filename);
				Logg.Exc(e);
				// Errors are written as "!" plus the message and do not raise a finding, since
				// this detection only adds information.
				Extension.SetVariable(_saveResultTo, "!" + e.Message);
				// We do not flag anything as an error - because the PDF/A detection is just optional information
			}

			//Close
			try
			{
				if (needsClose) _pdf.Close();
			}
			catch
			{
			}
		}


		/// <summary>
		/// Find PDF documents that have JavaScript at the root level of the PDF
		/// </summary>
		/// <param name="activity"></param>
		/// <param name="modParams"></param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{ECFFEB3E-B0CB-455A-9795-DF39A9A88C1A}",
			Category = "PDF",
			Subject = "Misc",
			Check = "Check for root level Javascript",
			Parameters = "pdf,ignore_file_list,show_ignored,hide_findings,save_result_to,report_text",
			LicKey = "PDF"
		)]
		public void FindJavaScriptAtRootLevel(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{
			// Checks if this action is the correct test
			int _pos = Extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> _params = activity.Implementations[_pos].ActionParameters;

			string _fName = Extension.GetParamResolved(P_PDF, _params, modParams);
			string _ignoreFileList = Extension.GetParam(P_IGNORE_FILE_LIST, _params, modParams);
			bool _showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", _params, modParams, "false"));

			bool _hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", _params, modParams, false, "false"));
			string _saveResultTo = Extension.GetParamResolved("save_result_to", _params, modParams, false, "").Trim();
			string _reportText = Extension.GetParamResolved("report_text", _params, modParams, false, "").Trim();

			// Clear result before execution - so if we return early, it gets the correct result
			if (!string.IsNullOrEmpty(_saveResultTo)) Extension.SetVariable(_saveResultTo, "");

			//Ignore?
			if (IgnoreThisDocument(activity, _pos, _fName, _ignoreFileList, _showIgnored)) return;
			if (!_fName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase)) return;
			if (activity.IsTest) return;

			PDIDocument _pdf;
			bool needsClose = false;

			if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
			{
				_pdf = TryLoadPDF(_fName);
				if (_pdf == null) return;
				needsClose = true;
			}
			else
				_pdf = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

			try
			{
				// Only the JavaScript name tree in the catalog's Names dictionary is tested.
				// Scripts attached to pages or annotations are not looked for here.
				PDObject _obj = _pdf.Navigator.GetObject("/Catalog/Names/JavaScript");

				if (!_obj.IsNull())
				{
					if (!string.IsNullOrEmpty(_saveResultTo))
						Extension.SetVariable(_saveResultTo, "JavaScript");

					// This check uses Extension.Finding with a fixed English subject, unlike the
					// other checks, which use FindingPDF with localized subjects.
					if (!_hideFindings && string.IsNullOrEmpty(_reportText))
						Extension.Finding(
							activity,
							_pos,
							"The following documents contain Javascript in the root level catalog!",
							false,
							_fName
							);
					if (!_hideFindings && !string.IsNullOrEmpty(_reportText))
						Extension.Finding(
							activity,
							_pos,
							"The following documents contain Javascript in the root level catalog!",
							false,
							_reportText
							);
				}
			}
			catch
			{
			}
			//Close
			try
			{
				// Only a document loaded by this method is closed; one passed in modParams is left
				// open for its caller.
				if (needsClose) _pdf.Close();
			}
			catch
			{
			}
		}
	}
}
