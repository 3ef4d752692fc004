/*
 * Provides workflow actions that read Word documents through the Open XML SDK. OpenDocument keeps
 * a read-only package and a paragraph cursor per file path in _openDocuments. GetNextParagraph
 * advances that cursor and returns one paragraph as namespace-free XML. CloseDocument releases and
 * forgets the entry, so these three actions must be called in that order with the same file_path
 * string. SerializeToText opens its own copy of a document and walks the whole body to plain text.
 * Every action resolves its parameters through _extension, so Initialize has to run before any of
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZALVAVIA.Automator.Globals;
using System.ComponentModel.Composition.Hosting;
using System.Text;
using Misc = ZALVAVIA.Automator.Globals.Misc;

namespace ZALVAVIA.Automator
{
	/// <summary>
	/// One instance holds every open document, so a paragraph cursor persists between separate
	/// workflow actions that run on the same instance.
	/// </summary>
	public class WorkflowExtension_Word
	{
		/// <summary>
		/// These fields are filled by MEF composition. Initialize reads _profileData and
		/// _runtimeData, so composition must happen before Initialize is called.
		/// </summary>
		[Import]
		private CompositionContainer _myCC = null;
		[Import]
		private IProfileData _profileData = null;
		[Import]
		IWorkflowRuntimeData _runtimeData = null;
		[Import]
		ILicenseData _licenseData = null;

		/// <summary>
		/// Stays null until Initialize runs. Every exported action dereferences it first, so
		/// calling an action before Initialize throws.
		/// </summary>
		private Extension _extension = null;

		private const string SUBJECT = "Word documents";

		/// <summary>
		/// Initialize function that is called by the workflow automator engine
		/// </summary>
		/// <param name="context">Context to executed in</param>
		[Export("MethodExport")]
		[WorkflowExtensionExport(Id = "", Category = "Office Documents", Subject = "", Check = "",
			Parameters = "", LicKey = "General")]
		public void Initialize(string context = null)
		{
			_extension = new Extension(_profileData, _runtimeData);
		}


		/// <summary>
		/// Maps the file_path string, exactly as resolved, to the open package and a forward-only
		/// cursor over Body.Descendants&lt;Paragraph&gt;(). That cursor includes paragraphs nested
		/// inside table cells, in document order. Paths that differ only in spelling, such as
		/// "a.docx" and ".\a.docx", get separate entries.
		/// </summary>
		private readonly Dictionary<string, Tuple<WordprocessingDocument, IEnumerator<Paragraph>>> _openDocuments =
			new Dictionary<string, Tuple<WordprocessingDocument, IEnumerator<Paragraph>>>();


		/// <summary>
		/// Opens the document read-only and registers a fresh paragraph cursor for it under its
		/// path.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{B1C3059E-8BD7-417C-97F2-6A55FBA49E51}",
			Category = "Office Documents", 
			Subject = "Word documents",
			Check = "Open Document",
			Parameters = "save_error_to,save_success_to,report_error,file_path", 
			LicKey = "General")]
		public void OpenDocument(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{   // Get the correct parameter ID for this workflow execution:
			// The index chooses which of the activity's Implementations supplies the parameter set
			// for this run.
			int paramId = _extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> currentExecutionParameters = activity.Implementations[paramId].ActionParameters;

			string saveErrorTo = _extension.GetParamResolved("save_error_to", currentExecutionParameters, modParams);
			string saveSuccessTo = _extension.GetParamResolved("save_success_to", currentExecutionParameters, modParams);
			// The text "false" is supplied as the fallback, so a missing report_error parameter
			// parses to false.
			bool reportError = Misc.BoolFromString(_extension.GetParamResolved("report_error", 
				currentExecutionParameters, modParams, false, "false"));

			string filePath = _extension.GetParamResolved("file_path", currentExecutionParameters, modParams);

			// Also set Success to true because we only get here when all parameters and stuff are fine
			// If some error occured after this assignment, the object will be overwritten with a contradicting value
			if (!String.IsNullOrEmpty(saveSuccessTo))
				_extension.SetVariable(saveSuccessTo, true);

			try
			{
				var wp = WordprocessingDocument.Open(filePath, false);
				// The indexer overwrites any existing entry for the same path. Opening a path a
				// second time therefore restarts its cursor at the first paragraph.
				_openDocuments[filePath] = Tuple.Create(wp, wp.MainDocumentPart.Document.Body
					.Descendants<Paragraph>().GetEnumerator());
			}
			catch (Exception e)
			{
                // No entry is stored on failure, so a later GetNextParagraph with this path
                // reports that the document is not loaded.
                _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, reportError,
					"Unable to load the document \"" + filePath + "\"", e);
			}
		}

		/// <summary>
		/// Moves the cursor of an opened document one paragraph forward and stores an XML
		/// description of that paragraph.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{B72A79EA-8E23-4336-8E17-A0D4B186D5A3}",
			Category = "Office Documents",
			Subject = "Word documents",
			Check = "Get next paragraph",
			Parameters = "save_error_to,save_success_to,report_error,file_path,save_result_to,include_spl_text,include_original_xml",
			LicKey = "General")]
		public void GetNextParagraph(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{   // Get the correct parameter ID for this workflow execution:
			int paramId = _extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> currentExecutionParameters = activity.Implementations[paramId].ActionParameters;

			string saveErrorTo = _extension.GetParamResolved("save_error_to", currentExecutionParameters, modParams);
			string saveSuccessTo = _extension.GetParamResolved("save_success_to", currentExecutionParameters, modParams);
			// Trimmed so that a whitespace-only target name counts as empty at the check below.
			string saveResultTo = _extension.GetParamResolved("save_result_to", currentExecutionParameters, modParams).Trim();
			bool reportError = Misc.BoolFromString(_extension.GetParamResolved("report_error",
				currentExecutionParameters, modParams, false, "false"));

			string filePath = _extension.GetParamResolved("file_path", currentExecutionParameters, modParams);

			bool includeSplText = Misc.BoolFromString(_extension.GetParamResolved("include_spl_text",
				currentExecutionParameters, modParams, false, "false"));
			bool includeOriginalXml = Misc.BoolFromString(_extension.GetParamResolved("include_original_xml",
				currentExecutionParameters, modParams, false, "false"));

			// Also set Success to true because we only get here when all parameters and stuff are fine
			// If some error occured after this assignment, the object will be overwritten with a contradicting value
			if (!String.IsNullOrEmpty(saveSuccessTo))
				_extension.SetVariable(saveSuccessTo, true);

			// Requires an earlier OpenDocument call with the identical path string.
			if (!_openDocuments.ContainsKey(filePath))
			{
                _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, reportError,
					"The document has to be loaded before using this.", null);
				return;
			}

			// The cursor advances before the result target is checked. A call with an empty
			// save_result_to therefore still consumes one paragraph.
			bool hasNext = _openDocuments[filePath].Item2.MoveNext();
			if (!hasNext)
			{
                // Running past the last paragraph passes false instead of reportError. The end of
                // the document is signalled only through the error and success variables, which a
                // workflow loop can test.
                _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, false, "No more paragraphs available.", null);
				return;
			}
			if (String.IsNullOrEmpty(saveResultTo))
			{
				return;
			}

			try
			{
				Paragraph paragraph = _openDocuments[filePath].Item2.Current;
				StringBuilder textBuilder = new StringBuilder();
				// The text is every Text child of every run anywhere in the paragraph, joined with
				// no separators.
				AppendParagraphText(paragraph, textBuilder);
				NumberingProperties numberingProperties = GetNumberingProperties(paragraph);

				// The result has the shape <paragraph><text/>, then optionally originalXml,
				// splText, numbering and table, closing with </paragraph>, in that order.
				XDocument contentXml = new XDocument(
					new XElement("paragraph", new XElement("text", textBuilder.ToString())));
				if (contentXml.Root == null)
					throw new Exception("Construction of the return XmlDocument failed!");
				// The paragraph's OuterXml still carries the wordprocessing namespace prefixes,
				// which the loop below strips.
				if (includeOriginalXml) contentXml.Root.Add(new XElement("originalXml", XElement.Parse(paragraph.OuterXml)));

				if (includeSplText)
				{
					StringBuilder splBuilder = new StringBuilder();
					AppendParahraphTextSplFormat(paragraph, splBuilder);
					// The spl builder holds a serialized XElement, so it is parsed back to be
					// added as an element.
					contentXml.Root.Add(XElement.Parse(splBuilder.ToString()));
				}
				
				// Numbering is only emitted when a numbering id was found, either directly on the
				// paragraph or through its style chain. The level element reads "unknown" when the
				// definition lookup returns null.
				if (numberingProperties != null && numberingProperties.NumberingId != null)
				{
					Level numberingStyle = GetNumberingStyle(numberingProperties);
					contentXml.Root.Add(new XElement("numbering",
						new XElement("numberingId", numberingProperties.NumberingId.Val.ToString()),
						new XElement("level", numberingStyle == null ? (object) "unknown" : XElement.Parse(numberingStyle.OuterXml))));
				}

				// The table element is only added for paragraphs inside a table cell. It holds
				// zero-based column and row indexes.
				var tableIndices = GetTableInformation(paragraph);
				if (tableIndices != null)
				{
					contentXml.Root.Add(new XElement("table",
						new XElement("column", tableIndices.Item1), new XElement("row", tableIndices.Item2)));


				}

				// Namespaces are removed from the whole tree. Each element is renamed to its local
				// name, xmlns declarations are dropped, and other attributes are rebuilt by local
				// name. For example, <w:b w:val="0"/> becomes <b val="0"/>.
				foreach (XElement element in contentXml.Root.DescendantsAndSelf())
				{
					element.Name = element.Name.LocalName;
					element.ReplaceAttributes(from xa in element.Attributes()
						where !xa.IsNamespaceDeclaration
						select new XAttribute(xa.Name.LocalName, xa.Value));
				}

				// The result is stored indirectly. For save_result_to "para", the variable para
				// receives "para_", and the variable para_ receives the XML text.
				_extension.SetVariable(saveResultTo, saveResultTo + "_");
				_extension.SetVariable(saveResultTo + "_", contentXml.ToString());
			}
			catch (Exception e)
			{
                _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, reportError,
					"Error while extracting result data", e);
			}
		}

		/// <summary>
		/// Releases a document opened by OpenDocument and removes its entry so that the path can be
		/// opened again.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{92A1A331-B916-4D0B-AC57-268D826CD80B}",
			Category = "Office Documents",
			Subject = "Word documents",
			Check = "Close Document",
			Parameters = "save_error_to,save_success_to,report_error,file_path",
			LicKey = "General")]
		public void CloseDocument(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{   // Get the correct parameter ID for this workflow execution:
			int paramId = _extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> currentExecutionParameters = activity.Implementations[paramId].ActionParameters;

			string saveErrorTo = _extension.GetParamResolved("save_error_to", currentExecutionParameters, modParams);
			string saveSuccessTo = _extension.GetParamResolved("save_success_to", currentExecutionParameters, modParams);
			bool reportError = Misc.BoolFromString(_extension.GetParamResolved("report_error",
				currentExecutionParameters, modParams, false, "false"));

			string filePath = _extension.GetParamResolved("file_path", currentExecutionParameters, modParams);

			// Also set Success to true because we only get here when all parameters and stuff are fine
			// If some error occured after this assignment, the object will be overwritten with a contradicting value
			if (!String.IsNullOrEmpty(saveSuccessTo))
				_extension.SetVariable(saveSuccessTo, true);

			try
			{
				// Closing a path that was never opened, or that was already closed, is reported as
				// an error.
				if (!_openDocuments.ContainsKey(filePath))
				{
                    _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, reportError,
						"The document \"" + filePath + "\" was not open", null);
					return;
				}

				// Failures while closing the package or disposing the cursor are swallowed, so the
				// entry below is removed in every case where it existed.
				try
				{
					_openDocuments[filePath].Item1.Close();
					_openDocuments[filePath].Item2.Dispose();
				}
				catch (Exception)
				{
					// ignored
				}
				_openDocuments.Remove(filePath);
			}
			catch (Exception e)
			{
                _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, reportError,
					"Unable to close the document \"" + filePath + "\"", e);
			}
		}

		/// <summary>
		/// Opens the file independently of _openDocuments and returns the text of every matching
		/// paragraph, one per line, including paragraphs in table cells.
		/// </summary>
		[Export("MethodExport")]
		[WorkflowExtensionExport(
			Id = "{DA17EB47-7A5C-4B3A-940A-F1C44088808F}",
			Category = "Office Documents",
			Subject = "Word documents",
			Check = "Serialize to Text",
			Parameters = "save_error_to,save_success_to,report_error,file_path,save_result_to,limit_to_style",
			LicKey = "General")]
		public void SerializeToText(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
		{   // Get the correct parameter ID for this workflow execution:
			int paramId = _extension.GetActionParamsIndex(activity, modParams);
			Dictionary<string, ActionParam> currentExecutionParameters = activity.Implementations[paramId].ActionParameters;

			string saveErrorTo = _extension.GetParamResolved("save_error_to", currentExecutionParameters, modParams);
			string saveSuccessTo = _extension.GetParamResolved("save_success_to", currentExecutionParameters, modParams);
			string saveResultTo = _extension.GetParamResolved("save_result_to", currentExecutionParameters, modParams);
			bool reportError = Misc.BoolFromString(_extension.GetParamResolved("report_error",
				currentExecutionParameters, modParams, false, "false"));

			string filePath = _extension.GetParamResolved("file_path", currentExecutionParameters, modParams);

			string limitToStyle = _extension.GetParamResolved("limit_to_style", currentExecutionParameters, modParams);

			// Also set Success to true because we only get here when all parameters and stuff are fine
			// If some error occured after this assignment, the object will be overwritten with a contradicting value
			if (!String.IsNullOrEmpty(saveSuccessTo))
				_extension.SetVariable(saveSuccessTo, true);

			// Text builds up here as the walk proceeds. Because it is saved after the catch, a
			// failure midway still stores everything gathered before it.
			StringBuilder result = new StringBuilder();

			try
			{
				using (WordprocessingDocument wp = WordprocessingDocument.Open(filePath, false))
				{
					// Only direct children of the body are visited here; WalkThroughElement
					// descends into tables itself.
					foreach (OpenXmlElement element in wp.MainDocumentPart.Document.Body.ChildElements)
					{
						Func<Paragraph, bool> paragraphPredicate;
						// An empty limit_to_style lets every paragraph through. Otherwise only a
						// paragraph whose own style id equals the value exactly, with case
						// counting, is written. Styles inherited from elsewhere are not consulted.
						if (String.IsNullOrEmpty(limitToStyle))
						{
							paragraphPredicate = delegate { return true; };
						}
						else
						{
							paragraphPredicate = paragraph => paragraph.ParagraphProperties != null
													&& paragraph.ParagraphProperties.ParagraphStyleId != null
													&& String.Equals(limitToStyle, (paragraph.ParagraphProperties.ParagraphStyleId.Val.Value));
						}

						// Each accepted paragraph contributes its run text followed by a line
						// break, so an empty matching paragraph yields a blank line.
						WalkThroughElement(element, paragraphPredicate, (p, sb) => { AppendParagraphText(p, sb); sb.AppendLine(); }, result);
					}
				}
			}
			catch (Exception e)
			{
                _extension.HandleError(activity, paramId, saveSuccessTo, saveErrorTo, reportError,
					"Unable to extract the text from the word document.", e);
			}

			// This runs even after the catch above, so the stored text may be partial.
			if (!String.IsNullOrEmpty(saveResultTo))
				_extension.SetVariable(saveResultTo, result.ToString());
		}

		/// <summary>
		/// Descendants&lt;Run&gt;() also reaches runs nested in child elements such as hyperlinks.
		/// Only Text elements that are direct children of a run are appended.
		/// </summary>
		private void AppendParagraphText(Paragraph paragraph, StringBuilder resultBuilder)
		{
			foreach (var run in paragraph.Descendants<Run>())
			{
				foreach (var text in run.ChildElements.OfType<Text>())
				{
					resultBuilder.Append(text.InnerText);
				}
			}
		}

		/// <summary>
		/// Builds an &lt;splText&gt; element from the paragraph's direct child runs only, so runs
		/// nested inside other elements are not included, unlike in AppendParagraphText. Runs with
		/// no recognised formatting add their text straight to splText.
		/// </summary>
		private void AppendParahraphTextSplFormat(Paragraph paragraph, StringBuilder resultBuilder)
		{
			XElement result = new XElement("splText");

			foreach (var run in paragraph.ChildElements.OfType<Run>())
			{
				XElement textParent = result;
				RunProperties runProperties = run.RunProperties;
				if (runProperties != null)
				{
					List<string> styleCodes = new List<string>();
					// Bold counts when the element has no value or a true value. Italic and
					// underline count whenever their element is present, whatever value it holds.
					if (runProperties.Bold != null && (runProperties.Bold.Val == null || runProperties.Bold.Val))
						styleCodes.Add("bold");
					if (runProperties.Italic != null)
						styleCodes.Add("italics");
					if (runProperties.Underline != null)
						styleCodes.Add("underline");

					if (styleCodes.Any())
					{
						// A formatted run becomes <content styleCode="bold italics"> with its
						// codes separated by spaces, and its text goes inside that element.
						textParent = new XElement("content", new XAttribute("styleCode", String.Join(" ", styleCodes)));
						result.Add(textParent);
					}
				}

				foreach (var text in run.ChildElements.OfType<Text>())
				{
					textParent.Add(text.InnerText);
				}
			}

			// A text node that is a single space between two elements is written as &#160;. When
			// GetNextParagraph parses this back, that gap becomes a non-breaking space character.
			resultBuilder.Append(result.ToString().Replace("> <", ">&#160;<"));
		}

		/// <summary>
		/// Recursive dispatch over body content. A paragraph is written through output when
		/// outputPredicate accepts it, and tables are reached through their rows and then their
		/// cells.
		/// </summary>
		private void WalkThroughElement(OpenXmlElement element, Func<Paragraph, bool> outputPredicate, Action<Paragraph, StringBuilder> output,
			StringBuilder resultBuilder)
		{
			// Property and bookmark elements are skipped without output. Row and cell loops visit
			// every child, so they pass through here.
			if (element is TableProperties || element is TableCellProperties || element is ParagraphProperties || element is TableRowProperties
				|| element is SectionProperties || element is BookmarkStart || element is BookmarkEnd)
			{
				return;
			}

			if (element is Paragraph)
			{
				Paragraph paragraph = (Paragraph) element;
				if (outputPredicate(paragraph))
					output(paragraph, resultBuilder);
				GetStyleFromParagraph(paragraph);
				return;
			}

			// Only TableRow children are visited, so the table's other children, such as its grid,
			// are never dispatched.
			if (element is Table)
			{
				Table table = (Table) element;
				foreach (var row in table.ChildElements.OfType<TableRow>())
				{
					WalkThroughElement(row, outputPredicate, output, resultBuilder);
				}
			}
			else if (element is TableRow)
			{
				TableRow row = (TableRow) element;
				foreach (var cell in row.ChildElements)
				{
					WalkThroughElement(cell, outputPredicate, output, resultBuilder);
				}
			}
			else if (element is TableCell)
			{
				TableCell cell = (TableCell) element;
				foreach (var cellElement in cell.ChildElements)
				{
					WalkThroughElement(cellElement, outputPredicate, output, resultBuilder);
				}
			}
			else
			{
				// Any other element type, for example a content control at body level, writes a
				// DEBUG line into the returned text instead of its content.
				resultBuilder.Append("DEBUG: Unknonwn Element type: ").AppendLine(element.GetType().ToString());
			}
		}

		/// <summary>
		/// Finds the paragraph-type style whose id matches the paragraph's direct style id. It
		/// climbs parents to the Document and searches the style definitions part. It returns null
		/// when there is no style id or no Document ancestor.
		/// </summary>
		private static Style GetStyleFromParagraph(Paragraph paragraph)
		{
			if (paragraph.ParagraphProperties == null || paragraph.ParagraphProperties.ParagraphStyleId == null)
				return null;
			string styleId = paragraph.ParagraphProperties.ParagraphStyleId.Val.ToString();

			OpenXmlElement element = paragraph;
			while (element != null && !(element is Document))
				element = element.Parent;

			if (element == null) return null;
			var doc = (Document) element;

			return doc.MainDocumentPart.StyleDefinitionsPart.Styles.Elements<Style>()
				.FirstOrDefault(st => st.StyleId.ToString().Equals(styleId) && st.Type == StyleValues.Paragraph);
		}

		/// <summary>
		/// Numbering set directly on the paragraph takes precedence. Otherwise it is searched along
		/// the paragraph's style chain.
		/// </summary>
		private static NumberingProperties GetNumberingProperties(Paragraph paragraph)
		{
			if (paragraph.ParagraphProperties != null && paragraph.ParagraphProperties.NumberingProperties != null)
				return paragraph.ParagraphProperties.NumberingProperties;

			Style style = GetStyleFromParagraph(paragraph);

			return GetNumberingProperties(style, null);
		}

		/// <summary>
		/// Walks the BasedOn chain and fills in a missing numbering id or level reference from
		/// ancestor styles. The first properties found are cloned, so the filling changes the copy
		/// and not the styles. Once both parts are known, it returns the properties element of the
		/// style currently being visited.
		/// </summary>
		private static NumberingProperties GetNumberingProperties(Style style, NumberingProperties knownProperties)
		{
			if (style == null) return knownProperties;

			if (style.StyleParagraphProperties != null
				&& style.StyleParagraphProperties.NumberingProperties != null)
			{
				if (knownProperties != null)
				{
					if (knownProperties.NumberingId == null && style.StyleParagraphProperties.NumberingProperties.NumberingId != null)
						knownProperties.NumberingId = (NumberingId) style.StyleParagraphProperties.NumberingProperties.NumberingId.CloneNode(true);
					if (knownProperties.NumberingLevelReference == null && style.StyleParagraphProperties.NumberingProperties.NumberingLevelReference != null)
						knownProperties.NumberingLevelReference = (NumberingLevelReference)
							style.StyleParagraphProperties.NumberingProperties.NumberingLevelReference.CloneNode(true);
				}
				else
				{
					knownProperties = (NumberingProperties) style.StyleParagraphProperties.NumberingProperties.CloneNode(true);
				}

				if (knownProperties.NumberingId != null && knownProperties.NumberingLevelReference != null)
					return style.StyleParagraphProperties.NumberingProperties;
			}

			// The base style is looked up by id among the sibling styles. When there is no match,
			// the recursion receives null and returns what is known so far.
			if (style.BasedOn != null)
			{
				return
					GetNumberingProperties(
						(from Style st in style.Parent.Elements<Style>()
							where st.Type == StyleValues.Paragraph && st.StyleId.ToString().Equals(style.BasedOn.Val.ToString())
							select st).FirstOrDefault(), knownProperties);
			}

			return knownProperties;
		}

		/// <summary>
		/// Resolves numbering to its level definition. For example, numId 3 with ilvl 1 finds the
		/// num instance with id 3, then its abstractNum, then the level with index 1. A missing
		/// level reference means level 0.
		/// </summary>
		private static Level GetNumberingStyle(NumberingProperties numberingProperties)
		{
			int numberingId = numberingProperties.NumberingId.Val.Value;
			int numberingLevel = numberingProperties.NumberingLevelReference != null
				? numberingProperties.NumberingLevelReference.Val.Value
				: 0;

			OpenXmlElement element = numberingProperties;
			// Only properties inside the main document tree reach a Document here. Properties
			// taken from a style sit in the styles part or are detached clones, so the walk ends
			// at null and the caller writes "unknown".
			while (element != null && !(element is Document))
				element = element.Parent;
			if (element == null) return null;
			var doc = (Document)element;

			NumberingInstance numberingInstance =
				(from numberingInstanceLocal in doc.MainDocumentPart.NumberingDefinitionsPart.Numbering.Descendants<NumberingInstance>()
				where numberingInstanceLocal.NumberID.Value == numberingId
				select numberingInstanceLocal).FirstOrDefault();
			if (numberingInstance == null) return null;

			AbstractNum abstractNum = (from AbstractNum abstractNumLocal in
					doc.MainDocumentPart.NumberingDefinitionsPart.Numbering.Descendants<AbstractNum>()
										where abstractNumLocal.AbstractNumberId.Value == numberingInstance.AbstractNumId.Val.Value
										select abstractNumLocal).FirstOrDefault();
			if (abstractNum == null) return null;

			return abstractNum.Descendants<Level>().FirstOrDefault(level => level.LevelIndex.Value == numberingLevel);
		}

		/// <summary>
		/// Climbs from the paragraph's parent toward the Body. It records the zero-based index of
		/// the nearest cell among its sibling cells and of the nearest row among its sibling rows.
		/// For a paragraph in the second cell of the third row, the result is (column 1, row 2). In
		/// nested tables, the innermost cell and row are used.
		/// </summary>
		private Tuple<int, int> GetTableInformation(Paragraph paragraph)
		{
			int? tableRow = null;
			int? tableColumn = null;

			OpenXmlElement element = paragraph.Parent;
			// A paragraph placed directly in the body has the Body as its parent, so the loop
			// never runs and null is returned.
			while (!(element is Body) && (!tableColumn.HasValue || !tableRow.HasValue))
			{
				if (element is TableCell)
				{
					int cellCounter = 0;
					foreach (var cell in element.Parent.ChildElements.OfType<TableCell>())
					{
						if (element == cell)
						{
							tableColumn = cellCounter;
							break;
						}
						cellCounter++;
					}
				}
				else if (element is TableRow)
				{
					int rowCounter = 0;
					foreach (var row in element.Parent.ChildElements.OfType<TableRow>())
					{
						if (element == row)
						{
							tableRow = rowCounter;
							break;
						}
						rowCounter++;
					}
				}

				element = element.Parent;
			}

			// The tuple order is column first, then row, which is the order GetNextParagraph
			// writes them in.
			if (tableRow.HasValue && tableColumn.HasValue)
				return Tuple.Create(tableColumn.Value, tableRow.Value);

			return null;
		}


        public static CompositionContainer _debugCC = null;

	}
}
