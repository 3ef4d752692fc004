/*
 * Workflow checks that open PDF files, read their version, initial view, layout and page sizes,
 * and report findings or store results in workflow variables. Each exported check resolves its
 * parameters, clears or resets its output variables, and stops early for ignored files, non-.pdf
 * names and test activities. It then either uses a document passed in modParams under
 * P_PDIDOCUMENT or loads one through TryLoadPDF, and closes only a document it loaded itself.
 * TryLoadPDF records unreadable files and uses IsCorrruptedXFA, which relies on HasXfaData and
 * DumpStreams/InflateStream to scan the first page's content text. A baseline cache lets
 * CheckPreviousPDFValidationResults skip unchanged files, and ReusePreviousResults replays their
 * earlier findings from the previous XML reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml;
using ZALVAVIA.Automator.Globals;
using Zalvavia.YAPP;
using System.Text;
using System.IO;

namespace ZALVAVIA.Automator
{
  public partial class WorkflowExtension_PDF
  {
    #region Helpers

    /// <summary>
    /// Loads a PDF and classifies it; every file judged corrupted is passed to
    /// AddToListOfCorruptedPDFs. Documents flagged only by the XFA test are still returned, while
    /// other corrupted or unloadable files give null, which callers treat as "nothing to check".
    /// </summary>
    PDIDocument TryLoadPDF(string file)
    {
      try
      {
        PDIDocument pdf = PDIDocument.Load(file, false, false);

        // Do some test access if document is an xfa corrupted document
        bool bIsCorrupted = false;
        try
        {
          // A null document ends up flagged either here or through the catch below, because
          // reading Valid on it throws.
          if (pdf == null)
            bIsCorrupted = true;
          // An invalid document counts as corrupted only when it is neither encrypted nor
          // protected by a user password; protected files often cannot be parsed fully without the
          // password.
          if (!pdf.Valid)
            if (!pdf.IsUserPasswordSet && !pdf.Encrypted)
              bIsCorrupted = true;
            else
              bIsCorrupted = false;

          // Zero or negative page count marks an unencrypted document corrupted even if it passed
          // the validity test.
          bIsCorrupted = bIsCorrupted || ((pdf.PageCount <= 0) && !pdf.Encrypted);
        }
        catch
        {
          // Any exception while probing the document is treated as corruption.
          bIsCorrupted = true;
        }

        bool bCheckForCorrupedXFA = false;
        try
        {
          // The XFA probe runs only on documents that passed the basic checks; its result replaces
          // the flag, so a failing probe leaves the document marked as not corrupted.
          if (!bIsCorrupted)
          {
            bCheckForCorrupedXFA = IsCorrruptedXFA(pdf);
            bIsCorrupted = bCheckForCorrupedXFA;
          }
        }
        catch (Exception ex)
        {
          // A failure in the XFA probe is only logged and leaves both flags false, so the document
          // is returned as usable.
          Logg.Error("Error checking for being a corrupted XFA document: " + file);
          Logg.Exc(ex);
        }

        if (bIsCorrupted)
        {
          AddToListOfCorruptedPDFs(file);
          // XFA-corrupted documents are still listed as corrupted but returned open, so callers
          // can run checks on them.
          if (bCheckForCorrupedXFA)
            return pdf;
          return null;
        }

        return pdf;

      }
      catch (Exception ex)
      {
        // Reached when Load itself throws; the file is recorded as corrupted and no document is
        // returned.
        AddToListOfCorruptedPDFs(file);
        Logg.Error("Error in PDF analysis: " + file);
        Logg.Exc(ex);
        return null;
      }
    }
    #region Utility Functions

    /// <summary>
    /// Comparison for sorting LinkInfo items by FullTargetPath, with nulls first: (null, null)
    /// gives 0, (null, x) gives -1, (x, null) gives 1.
    /// </summary>
    static int Sort_LinkInfo(LinkInfo item1, LinkInfo item2)
    {
      if (item1 == null)
      {
        if (item2 == null)
          return 0;
        else
          return -1;
      }
      if (item2 == null)
        return 1;
      return item1.FullTargetPath.CompareTo(item2.FullTargetPath);
    }

    /// <summary>
    /// Decides from the previous run's cache whether this file's PDF checks can be skipped. Returns
    /// false when baseline optimization is off, no cache is loaded, or any lookup fails. Cache
    /// entries are keyed by the file path plus a suffix: "/PDF" holds the last write time, "/PDF$"
    /// and "/PDF?" mark earlier results that can block the skip.
    /// </summary>
    internal bool CheckPreviousPDFValidationResults(IWorkflowActivity activity, string file)
    {

      if (!_runtimeData.Get<bool>("r_baseline_optimization_enabled", false))
        return false;

      XmlDocument doc = _runtimeData.Get<XmlDocument>("r_baseline_optimization_previous_cache", null);
      if (doc == null)
        return false;

      bool bSkip = false;

      try
      {
        var origFile = XmlHelper.MakeStringXmlCompliant(file);
        origFile = XmlHelper.ReplaceNonXmlCharsEx(file);
        // The "/PDF" entry stores the file's last write time in the "s" format
        // (yyyy-MM-ddTHH:mm:ss); only an exact match with the file's current time allows skipping,
        // so any change to the file forces a new check.
        XmlNode node = doc.SelectSingleNode(String.Format("//item[@key='{0}/PDF']", origFile));
        if (node != null)
          if (node.InnerText.Equals(new FileInfo(file).LastWriteTime.ToString("s")))
            bSkip = true;

        // Any "/PDF$" entry for the file blocks the skip.
        var node2 = doc.SelectSingleNode(String.Format("//item[@key='{0}/PDF$']", origFile));
        bSkip = bSkip && (node2 == null);

        // Both the application setting and the runtime value must be true (each defaults to true)
        // for files with earlier findings to stay skippable.
        bool bSkipFilesWithFindingsAndNotChanged = Config.GetAppSetting<bool>("r_baseline_optimization_skip_pdf_with_findings_if_unchanged", true) && _runtimeData.Get<bool>("r_baseline_optimization_skip_pdf_with_findings_if_unchanged", true);
        if (!bSkipFilesWithFindingsAndNotChanged)
        {
          // With the option off, an existing "/PDF?" entry prevents skipping, so files with
          // earlier findings are checked again.
          node2 = doc.SelectSingleNode(String.Format("//item[@key='{0}/PDF?']", origFile));
          bSkip = bSkip && (node2 == null);
        }
        else
        {
          // With the option on, the file's "/PDF?" entry is copied into the new cache so its
          // record carries over to the next run even though the file is skipped.
          node2 = doc.SelectSingleNode(String.Format("//item[@key='{0}/PDF?']", origFile));
          if (node2 != null)
            Extension.OutBaselinOptimizationCache("append", file + "/PDF?", node2.InnerText);
        }

        // A "/PDF!" marker with the value "skipped" is written only when show_skipped is enabled
        // and the file is actually skipped.
        if (bSkip && _runtimeData.Get<bool>("r_baseline_optimization_show_skipped", false))
          Extension.OutBaselinOptimizationCache("append", file + "/PDF!", "skipped");
        

      }
      catch (Exception x)
      {
        Logg.Error("Error in CheckPreviousPDFValidationResults - file cannot be skipped");
        Logg.Exc(x);
        // Errors never allow a skip; the file is checked normally instead.
        bSkip = false;
      }

      return bSkip;
      
    }

    

    
    /// <summary>
    /// Recreates, for a skipped file, the findings an activity reported in the previous run.
    /// Composite items recurse into their children; leaf activities look up their check in the
    /// previous main XML report beside the cache file, open each linked detail report and re-report
    /// every finding that names this file.
    /// </summary>
    internal void ReusePreviousResults(IWorkflowItem item, string file)
    {
      if (item is IWorkflowCompositeItem)
      {
        var children = _profileData.GetCompositeChildren(item as IWorkflowCompositeItem);


        foreach (var childItem in children)
          ReusePreviousResults(childItem, file);

        return;
      }

      IWorkflowActivity activity = (item as IWorkflowActivity);

      // The previous cache path is needed to locate the old reports; its parent directory holds
      // the main report and the linked detail reports.
      string path = _runtimeData.Get<string>("r_baseline_optimization_previous_cache_path", "");
      if (String.IsNullOrEmpty(path))
      {
        Logg.Error("Could not access previous report location.");
        return;
      }

      XmlDocument doc = Extension.GetXmlDocument(Path.Combine(Directory.GetParent(path).FullName, _runtimeData.Reporting.GetMainXmlReportFileName()), false, activity);

      if (doc == null)
      {
        // A missing main report is recorded as a finding on the activity rather than silently
        // ignored, so the gap shows in the new report.
        _runtimeData.Reporting.UpdateFinding(activity.GUID, "Error in Baseline Optimization", 0, new string[] {"Missing: " + Path.Combine(Directory.GetParent(path).FullName, _runtimeData.Reporting.GetMainXmlReportFileName())});
        return;
      }

      // The previous report's check element is matched by its id child against this activity's
      // GUID.
      XmlNode node = doc.SelectSingleNode("//check[id='" + activity.GUID + "']");

      // Activities with an implementation carrying either of these two meta ids are never replayed
      // from earlier results.
      foreach (var impl in activity.Implementations.Values)
        if (impl.MetaId.Equals("{DF390977-E759-43B4-AF24-2972EBADA845}") || impl.MetaId.Equals("{5701F5F3-62D1-4B95-BB2A-2D6DE7B6BB12}"))
          return;

      if (node == null)
        return;

      // No linked detail reports means there is nothing to replay.
      int nLinks = node.SelectNodes("findings/subject/link").Count;
      if (nLinks == 0)
        return;

      foreach (XmlNode linkNode in node.SelectNodes("findings/subject/link"))
      {
        // A link such as "details/x.html" becomes the path "details\x.xml" under the old report
        // directory, since the XML twin of each HTML page holds the finding data.
        doc = Extension.GetXmlDocument(Path.Combine(Directory.GetParent(path).FullName, linkNode.InnerText.Replace("/", "\\").Replace(".html", ".xml")), false, activity);
        
        if (doc == null)
          _runtimeData.Reporting.UpdateFinding(activity.GUID, "Error in Baseline Optimization", 0, new string[] { "Missing: " + Path.Combine(Directory.GetParent(path).FullName, linkNode.InnerText.Replace("/", "\\").Replace(".html", ".xml"))});
        else
        {
          foreach (XmlNode findingNode in doc.SelectNodes("//finding"))
          {
            bool bIsFileInFinding = false;

            // Findings with column elements are matched against any of their columns; findings
            // without columns are matched against their whole text.
            if (findingNode.SelectSingleNode("column") != null)
            {
              List<string> arrayFilecolumn = new List<string>();

              foreach (XmlNode columnNode in findingNode.SelectNodes("column"))
              {
                arrayFilecolumn.Add(columnNode.InnerText);
                // A column matches when it equals the file path ignoring case.
                if (columnNode.InnerText.ToLower().Equals(file.ToLower()))
                  bIsFileInFinding = true;

                if ((columnNode.InnerText.Contains("//")) && (columnNode.InnerText.ToLower().Replace("/", "\\").Contains(file.ToLower().Replace(_runtimeData.Get<string>("r_app_path","").ToLower(), "").ToLower())))
                  bIsFileInFinding = true;

              }


              // All columns of a matching finding are passed on together, with the details text
              // from the finding's parent, so the replayed finding looks like the original one.
              if (bIsFileInFinding)
                Extension.FindingPDF(activity, 0, file, findingNode.ParentNode.SelectSingleNode("details").InnerText, false, arrayFilecolumn.ToArray());
                
            }
            else
            {

              // Same equality and relative-path tests as for columns, applied to the finding's
              // whole text when it has no columns.
              if ((findingNode.InnerText != null) && (findingNode.InnerText.ToLower().Equals(file.ToLower())))
                Extension.FindingPDF(activity, 0, file, findingNode.ParentNode.SelectSingleNode("details").InnerText, false, new string[] { findingNode.InnerText });

              if ((findingNode.InnerText != null) && (findingNode.InnerText.Contains("//")) && (findingNode.InnerText.ToLower().Replace("/","\\").Contains(file.ToLower().Replace(_runtimeData.Get<string>("r_app_path", "").ToLower(), "").ToLower())))
                Extension.FindingPDF(activity, 0, file, findingNode.ParentNode.SelectSingleNode("details").InnerText, false, new string[] { findingNode.InnerText });
              
            }
              
          }

        }

      }

    }

    /// <summary>
    /// Lazily yields the content streams of one zero-based page as text, two strings per stream:
    /// first the InflateStream result, then the raw data read with GetData offset 0, both decoded
    /// as ASCII. Nothing is read until the sequence is enumerated.
    /// </summary>
    internal IEnumerable<string> DumpStreams(PDIDocument pdi, int page)
    {
      PDObject navigator = pdi.Navigator;
      // The zero-based page index is written as page + 1 in the navigator path, so page 0 is
      // addressed as "Kids/1".
      PDObject dicts = navigator.GetObject("/Catalog/Pages/Kids/" + (page + 1).ToString() + "/Contents");

      // Contents may be a single stream or an array of streams; each array entry is taken without
      // resolving and processed the same way as a single stream.
      if (dicts.IsArray())
      {
        PDArray array = dicts.GetArray();
        for (int i = 0; i < array.Length; i++)
        {
          PDObject dict = array.GetNF(i);
          byte[] text = new byte[] { };
          dict.GetStream().GetData(ref text, 0);

          string str = System.Text.Encoding.ASCII.GetString(text, 0, text.Length);

          yield return InflateStream(dict);
          yield return str;
        }
      }
      else
      {
        byte[] text = new byte[] { };
        PDObject dict = dicts;
        dict.GetStream().GetData(ref text, 0);

        string str = System.Text.Encoding.ASCII.GetString(text, 0, text.Length);

        yield return InflateStream(dict);
        yield return str;
      }
    }

    /// <summary>
    /// Returns the data of a stream object read with GetData argument 4 as ASCII text, or null when
    /// the object is not a stream; a null yielded through DumpStreams adds nothing when
    /// concatenated.
    /// </summary>
    internal string InflateStream(PDObject stream)
    {
      if (stream.IsStream() == false)
        return null;

      byte[] buf = new byte[] { };
      stream.GetStream().GetData(ref buf, 4);
      return System.Text.Encoding.ASCII.GetString(buf, 0, buf.Length);
    }

    
    /// <summary>
    /// True only when /Catalog/AcroForm is a dictionary whose XFA entry is an array; an XFA entry
    /// of any other type, or a missing AcroForm, gives false.
    /// </summary>
    internal bool HasXfaData(PDIDocument pdf)
    {
      PDObject navigator = pdf.Navigator;
      PDObject dicts = navigator.GetObject("/Catalog/AcroForm");
      if (dicts.IsDict())
      {
        PDObject xfa = dicts.GetDict().Lookup("XFA");
        if (xfa.IsArray())
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Flags documents whose single page only shows placeholder text in place of the XFA form they
    /// depend on. Multi-page documents and documents that still contain XFA data are never flagged;
    /// otherwise the first page's content text must contain every identification string.
    /// </summary>
    internal bool IsCorrruptedXFA(PDIDocument pdi, List<string> identificationStrings = null)
    {
      if (pdi.PageCount != 1)
        return false;

      if (HasXfaData(pdi))
        return false;

      // Most XFA corrupted documents meight have a content like
      /*
       * <</Length 416/Filter/FlateDecode>>
        9 0 obj
        <</Length 473/Filter/FlateDecode>>
        10 0 obj
        <</EncodedTextStream(
        <html xmlns=h
        ttp://www.w3.org/1999/xhtml
        ><head><base href="x:///
        /"><title></title><style>#pageContainer1{position: relative;}</style></head><body style="margin:0px;overflow:hidden"><link rel="stylesheet" type="text/css" href="http://XDP/css/pdf.css"><script src="http://XDP/js/pdf.js"></script><script src="http://XDP/js/struct.js"></script><script src="http://XDP/css/CSSHook.js"></script><div id="page" style="position: relative; width:100%"><div style="width:100%;height:100%;text-align:center">Please wait...</div><div id="pageContainer1" class="xfaContentarea"></div></div><script type="text/javascript">var intent=null;var viewer = new XFAViewer("pageContainer1");viewer.loadStructure("/1.xml");</script></body></html>]]></EncodedTextStream
        >
        10 0 obj
        1444
        OST / ForceLgsEd

      if it has more then one page abort and return false
      if it does not contain all of the list keys, return false
      else return true

      */

      if (identificationStrings == null)
      {
        // Default markers used when the caller supplies no list; a caller's empty list makes every
        // single-page non-XFA document count as corrupted.
        identificationStrings = new List<string>();
        identificationStrings.Add("Please wait...");
        identificationStrings.Add("viewer may not be able to display this type of document");
      }

      string strContent = "";
      int i = 0;
      foreach (var s in DumpStreams(pdi, 0))
      {
        strContent += s;
        // The post-increment stops the loop after 102 strings (about 51 content streams), which
        // bounds the work on pages with many streams.
        if (i++ > 100)
          break;
      }
      
      foreach (var s in identificationStrings)
      {
        if (!strContent.Contains(s))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Reports whether any page's Contents array holds a null entry, which marks the document as
    /// corrupted. Entries are read unresolved so an empty reference is seen as null. Contents that
    /// are not arrays are not inspected, and any exception is logged and gives false.
    /// </summary>
    internal bool CheckInvalidPageContent(PDIDocument pdi)
    {
      try
      {
        for (int i = 0; i < pdi.PageCount; i++)
        {
          PDObject content = ((PDObject)pdi.GetPage(i)).GetDict().LookupNF("Contents");
          if (content.IsArray())
          {
            PDArray array = content.GetArray();

            for (int a = 0; a < array.Length; a++)
            {
              PDObject contentEntry = array.GetNF(a);
              if (contentEntry.IsNull())
              {
                Logg.Error(pdi.Filename + " is corrupted at page " + i.ToString());
                return true;
              }
            }
          }
          
        }
      }
      catch (Exception ex)
      {
        Logg.Error(pdi.Filename + ": Error checking page content");
        Logg.Exc(ex);
      }
      return false;
    }

    #endregion
    #endregion

    #region CheckVersion
    /// <summary>
    /// Version check: reads the PDF version and reports a finding when it is not in the
    /// comma-separated version_list. The version can also be stored in the save_result_to variable.
    /// </summary>
    [Export("MethodExport"), WorkflowExtensionExport(Id = "{5697A3A8-B613-4244-8D74-96C0102B4921}", Category = "PDF", Subject = "Misc", Check = "Version Check", Parameters = P_PDF + "," + P_IGNORE_FILE_LIST + ",version_list,show_ignored,hide_findings,save_result_to,report_text", LicKey = "PDF")]
    public void CheckVersion(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
    {
      int n_action_index = Extension.GetActionParamsIndex(activity, modParams);
      // Parameters are looked up in the selected implementation's own parameters together with
      // modParams.
      Dictionary<string, ActionParam> activityParams = activity.Implementations[n_action_index].ActionParameters;

      string pdf = Extension.GetParamResolved(P_PDF, activityParams, modParams);
      string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, activityParams, modParams, "");
      string acceptedVersions = Extension.GetParamResolved("version_list", activityParams, modParams);
      bool show_ignored = Misc.BoolFromString(Extension.GetParam("show_ignored", activityParams, modParams, "false"));
      bool hide_findings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", activityParams, modParams, false, "false"));
      string save_result_to = Extension.GetParamResolved("save_result_to", activityParams, modParams, false, "").Trim();
      string report_text = Extension.GetParamResolved("report_text", activityParams, modParams, false, "").Trim();


      // The result variable is cleared first so that it holds an empty value whenever the check
      // stops early.
      if (!String.IsNullOrEmpty(save_result_to))
        Extension.SetVariable(save_result_to, "");

     
      if (
        IgnoreThisDocument(activity, n_action_index, pdf, ignoreList, show_ignored) ||
        !pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
        return;

      // Test activities stop here, after parameter handling, without opening the document.
      if (activity.IsTest)
        return;

      PDIDocument doc;
      bool bCloseDoc = false;

      // A document supplied by the caller is used as is and stays open; only a document loaded
      // here is closed later.
      if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
      {
        doc = TryLoadPDF(pdf);
        if (doc == null)
          return;

        bCloseDoc = true;

      }
      else
        doc = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

      String docVersion = "0";
      // The catalog's Version entry is used first; the document's own Version property is the
      // fallback when the entry is missing or null.
      if (doc.Navigator.GetObject("/Catalog/Version") != null && !doc.Navigator.GetObject("/Catalog/Version").IsNull())
        docVersion = doc.Navigator.GetObject("/Catalog/Version").GetName();

      if (String.IsNullOrEmpty(docVersion) || docVersion.Equals("0"))
      {
        try
        {
          // If both sources fail, docVersion stays "0", which fails the check unless "0" is among
          // the accepted versions.
          docVersion = doc.Version;
        }
        catch
        {
        }
      }

      try
      {
        // The document can be closed this early because only the version string is needed from
        // here on.
        if (bCloseDoc)
          doc.Close();
      }
      catch { }

      if (!String.IsNullOrEmpty(save_result_to))
      {
        Extension.SetVariable(save_result_to, docVersion);
        // Resolving report_text again after writing the variable lets any reference to that
        // variable in it see the version just stored.
        report_text = Extension.GetParamResolved("report_text", activityParams, modParams, false, "").Trim();
      }


      // Versions are compared as exact strings after splitting on commas with no trimming; "1.4,
      // 1.5" accepts "1.4" and " 1.5" but not "1.5".
      if (!acceptedVersions.Split(',').Contains(docVersion))
      {
        // Without a report_text the finding lists the file and the version found; with one,
        // report_text replaces both columns.
        if (!hide_findings && string.IsNullOrEmpty(report_text))
          Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { pdf, docVersion});

        if (!hide_findings && !String.IsNullOrEmpty(report_text))
          Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { report_text});
      }
    }
    #endregion

    #region CheckInitialView
    /// <summary>
    /// Initial view check: compares the document's layout, magnification and bookmark-pane settings
    /// with the chosen options and reports each violation. The markers returned by
    /// CheckMagnificationAndPageLayout can also be stored in save_result_to.
    /// </summary>
    [Export("MethodExport"), WorkflowExtensionExport(Id = "{7BAF1E69-2E61-4770-8A88-838E8C555ECC}", Category = "PDF", Subject = "Misc", Check = "Initial view", Parameters = P_PDF + "," + P_IGNORE_FILE_LIST + ",options,allow_single_page_layout,show_ignored,check_for_document_level_javascript,hide_findings,save_result_to,report_text", LicKey = "PDF")]

    public void CheckInitialView(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
    {
      int n_action_index = Extension.GetActionParamsIndex(activity, modParams);
      Dictionary<string, ActionParam> activityParams = activity.Implementations[n_action_index].ActionParameters;

      string pdf = Extension.GetParamResolved(P_PDF, activityParams, modParams);
      string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, activityParams, modParams);
      string options = Extension.GetParam("options", activityParams, modParams);
      bool single_page_layout_allowed = Misc.BoolFromString(Extension.GetParamResolved("allow_single_page_layout", activityParams, modParams, true, "false"));
      bool show_ignored = Misc.BoolFromString(Extension.GetParam("show_ignored", activityParams, modParams, "false"));
      bool checkForDocJS = Misc.BoolFromString(Extension.GetParam("check_for_document_level_javascript", activityParams, modParams, "false"));
      
      bool hide_findings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", activityParams, modParams, false, "false"));
      string save_result_to = Extension.GetParamResolved("save_result_to", activityParams, modParams, false, "").Trim();
      string report_text = Extension.GetParamResolved("report_text", activityParams, modParams, false, "").Trim();


      if (!String.IsNullOrEmpty(save_result_to))
        Extension.SetVariable(save_result_to, "");

      if (
        IgnoreThisDocument(activity, n_action_index, pdf, ignoreList, show_ignored) ||
        !pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
        return;


      if (activity.IsTest)
        return;

      PDIDocument doc;
      bool bCloseDoc = false;

      // Same ownership rule as in CheckVersion: only a document loaded here is closed at the end.
      if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
      {
        doc = TryLoadPDF(pdf);
        if (doc == null)
          return;

        bCloseDoc = true;

      }
      else
        doc = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

      // The returned text carries markers such as "layout" or "[no_bookmarks_but_pane_visible]"
      // that the option tests below look for as substrings.
      string sValues = CheckMagnificationAndPageLayout(doc, pdf, single_page_layout_allowed, checkForDocJS);

      if (!String.IsNullOrEmpty(save_result_to))
      {
        Extension.SetVariable(save_result_to, sValues);
        report_text = Extension.GetParamResolved("report_text", activityParams, modParams, false, "").Trim();
      }


      // A layout finding needs both a layout marker in the result and "layout" in the options.
      if (sValues.Contains("layout") && options.Contains("layout"))
      {
        if (!hide_findings && string.IsNullOrEmpty(report_text))
          Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { pdf, I18N.L10N("i18n_txt_rpt_pdf_invalid_layout_or_magnification")});

        if (!hide_findings && !string.IsNullOrEmpty(report_text))
          Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { report_text });

      }


      // "no_bookmarks_pane" is tested before "bookmarks_pane" because it also contains that text
      // as a substring and would otherwise select the wrong branch.
      if (options.Contains("no_bookmarks_pane"))
      {
        if (sValues.Contains("[no_bookmarks_but_pane_visible]"))
        {
          if (!hide_findings && string.IsNullOrEmpty(report_text))
            Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { pdf, I18N.L10N("i18n_txt_rpt_pdf_bookmarks_panel_visible_but_should_not") });

          if (!hide_findings && !string.IsNullOrEmpty(report_text))
            Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { report_text });

        }
      }
      else if (options.Contains("bookmarks_pane"))
      {
        if (sValues.Contains("[bookmarks_but_pane_not_visible]"))
        {
          if (!hide_findings && string.IsNullOrEmpty(report_text))
            Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { pdf, I18N.L10N("i18n_txt_rpt_pdf_bookmarks_panel_not_visible") });

          if (!hide_findings && !string.IsNullOrEmpty(report_text))
            Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { report_text});

        }
      }
      else if (options.Contains("bookmarks_pane_always"))
      {
        if (sValues.Contains("[bookmarks_but_pane_not_visible]"))
        {
          if (!hide_findings && string.IsNullOrEmpty(report_text))
            Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] {  pdf, I18N.L10N("i18n_txt_rpt_pdf_bookmarks_panel_not_visible") });

          if (!hide_findings && !string.IsNullOrEmpty(report_text))
            Extension.FindingPDF(activity, n_action_index, pdf, activity.Implementations[n_action_index].ReportSubjectI18N, true, new string[] { report_text });

        }
      }

      try
      {
        // Closing happens after all findings, since nothing further is read from the document once
        // the result string exists.
        if (bCloseDoc)
          doc.Close();
      }
      catch { }
      
    }

    #endregion

    #region GetLayoutAndMagnification
    /// <summary>
    /// Reads the layout, magnification (from the open action) and navigation tab of a PDF into
    /// workflow variables. save_success_to becomes "true" only when all three values are non-empty.
    /// </summary>
    [Export("MethodExport"), WorkflowExtensionExport(Id = "{2FB0B0F4-C350-43DF-B051-2926B905CB71}", Category = "PDF", Subject = "Misc", Check = "Get Layout and Magnification details", Parameters = P_PDF + "," + P_IGNORE_FILE_LIST + ",save_layout_to,save_magnification_to,show_ignored,save_navigationmode_to,save_success_to", LicKey = "PDF")]
    public void GetLayoutAndMagnification(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
    {
      int n_action_index = Extension.GetActionParamsIndex(activity, modParams);
      Dictionary<string, ActionParam> activityParams = activity.Implementations[n_action_index].ActionParameters;

      string pdf = Extension.GetParamResolved(P_PDF, activityParams, modParams);
      string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, activityParams, modParams);
      bool show_ignored = Misc.BoolFromString(Extension.GetParam("show_ignored", activityParams, modParams, "false"));
      string save_layout_to = Extension.GetParamResolved("save_layout_to", activityParams, modParams, false, "").Trim();
      string save_magnification_to = Extension.GetParamResolved("save_magnification_to", activityParams, modParams, false, "").Trim();
      string save_tab = Extension.GetParamResolved("save_navigationmode_to", activityParams, modParams, false, "").Trim();
      string save_success_to = Extension.GetParam("save_success_to", activityParams, modParams, "").Trim();

      // Success starts as "false" so that every early return leaves it false.
      if (!String.IsNullOrEmpty(save_success_to))
        Extension.SetVariable(save_success_to, "false");


      if (
        IgnoreThisDocument(activity, n_action_index, pdf, ignoreList, show_ignored) ||
        !pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
        return;

      if (activity.IsTest)
        return;

      PDIDocument doc;
      bool bCloseDoc = false;

      if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
      {
        doc = TryLoadPDF(pdf);
        if (doc == null)
          return;

        bCloseDoc = true;

      }
      else
        doc = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

      if (doc != null)
      {
        Dictionary<String, String> strValues = GetMagnificationAndPageLayout(doc);

        if (!String.IsNullOrEmpty(save_layout_to))
          Extension.SetVariable(save_layout_to, strValues["layout"]);

        if (!String.IsNullOrEmpty(save_magnification_to))
          Extension.SetVariable(save_magnification_to, strValues["openaction"]);

        if (!String.IsNullOrEmpty(save_tab))
          Extension.SetVariable(save_tab, strValues["navigationtab"]);


        // Success requires all three values even if only some of them are saved.
        if (!String.IsNullOrEmpty(strValues["layout"]) && !String.IsNullOrEmpty(strValues["openaction"]) && !String.IsNullOrEmpty(strValues["navigationtab"]) && !String.IsNullOrEmpty(save_success_to))
          Extension.SetVariable(save_success_to, "true");

      }

      try
      {
        if (bCloseDoc)
          doc.Close();
      }
      catch { }
    }
    #endregion

    #region GetPageDimensions
    /// <summary>
    /// Measures page sizes and stores them as XML. Sizes are in points, with inches as points / 72
    /// and millimetres as 1000 * points / 2833; a width of 595 gives about 8.26 inches and 210.0
    /// mm. page_number "*" measures every page, a number picks that zero-based page, and anything
    /// else falls back to page 0.
    /// </summary>
    [Export("MethodExport"), WorkflowExtensionExport(Id = "{7004F634-4220-4FE6-982F-7CC2B8F844A7}", Category = "PDF", Subject = "Misc", Check = "Get Page Size", Parameters = P_PDF + "," + P_IGNORE_FILE_LIST + ",save_result_to,show_ignored,page_number,save_success_to", LicKey = "PDF")]
    public void GetPageDimensions(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
    {
      int n_action_index = Extension.GetActionParamsIndex(activity, modParams);
      Dictionary<string, ActionParam> activityParams = activity.Implementations[n_action_index].ActionParameters;

      string pdf = Extension.GetParamResolved(P_PDF, activityParams, modParams);
      string ignoreList = Extension.GetParam(P_IGNORE_FILE_LIST, activityParams, modParams);
      bool show_ignored = Misc.BoolFromString(Extension.GetParam("show_ignored", activityParams, modParams, "false"));
      string save_result_to = Extension.GetParamResolved("save_result_to", activityParams, modParams, false, "").Trim();
      string page_number = Extension.GetParamResolved("page_number", activityParams, modParams, false, "").Trim();
      string save_success_to = Extension.GetParam("save_success_to", activityParams, modParams, "").Trim();
      bool include_scaled_size = Misc.BoolFromString(Extension.GetParam("include_scaled_size", activityParams, modParams, "false"));

      if (!String.IsNullOrEmpty(save_success_to))
        Extension.SetVariable(save_success_to, "false");

      if (
        IgnoreThisDocument(activity, n_action_index, pdf, ignoreList, show_ignored) ||
        !pdf.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
        return;


      if (activity.IsTest)
        return;

      PDIDocument doc;
      bool bCloseDoc = false;

      if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
      {
        doc = TryLoadPDF(pdf);
        if (doc == null)
          return;

        bCloseDoc = true;

      }
      else
        doc = (PDIDocument)modParams[P_PDIDOCUMENT].Value;

      if (doc != null)
      {
        XmlDocument xdoc = new XmlDocument();
        xdoc.AppendChild(XmlHelper.Child(xdoc, "root", ""));

        // A non-numeric page_number other than "*" leaves page 0 selected.
        int nPageNumber = 0;

        if (Misc.IsNumeric(page_number))
          nPageNumber = Convert.ToInt32(page_number);

        // Success is set to true before measuring and reset to false by any failing page, so it
        // reads true only if every requested page was measured.
        if (!String.IsNullOrEmpty(save_success_to))
          Extension.SetVariable(save_success_to, "true");

        if (page_number.Equals("*"))
        {
          for (int i = 0; i < doc.PageCount; i++)
          {
            // Each page is measured in its own try, so one failing page is logged and skipped
            // while the remaining pages are still measured.
            try
            {
              PDIPage page = doc.GetPage(i);
              // Each page element carries its zero-based index in the number attribute and its
              // sizes in further attributes.
              XmlNode node = xdoc.DocumentElement.AppendChild(XmlHelper.Child(xdoc, "page", "", XmlHelper.Attr(xdoc, "number", i.ToString())));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "width", page.Width.ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "width_inches", (page.Width / (72.0f)).ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "width_mm", (1000.0f * page.Width / (2833.0f)).ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "height", page.Height.ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "height_inches", (page.Height / (72.0f)).ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "height_mm", (1000.0f * page.Height / (2833.0f)).ToString()));
              // Scaled sizes are added only when include_scaled_size is set, using the same unit
              // conversions.
              if (include_scaled_size)
              {
                node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_width", page.ScaledWidth.ToString()));
                node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_width_inches", (page.ScaledWidth / (72.0f)).ToString()));
                node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_width_mm", (1000.0f * page.ScaledWidth / (2833.0f)).ToString()));
                node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_height", page.ScaledHeight.ToString()));
                node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_height_inches", (page.ScaledHeight / (72.0f)).ToString()));
                node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_height_mm", (1000.0f * page.ScaledHeight / (2833.0f)).ToString()));
              }
              node.Attributes.Append(XmlHelper.Attr(xdoc, "rotate", page.Rotate.ToString()));
            }
            catch (Exception ex)
            {
              if (!String.IsNullOrEmpty(save_success_to))
                Extension.SetVariable(save_success_to, "false");
              Logg.Error("Error getting page size for page " + i.ToString());
              Logg.Exc(ex);

            }

          }
        }
        else
        {
          try
          {
            PDIPage page = doc.GetPage(nPageNumber);
            XmlNode node = xdoc.DocumentElement.AppendChild(XmlHelper.Child(xdoc, "page", "", XmlHelper.Attr(xdoc, "number", nPageNumber.ToString())));
            node.Attributes.Append(XmlHelper.Attr(xdoc, "width", page.Width.ToString()));
            node.Attributes.Append(XmlHelper.Attr(xdoc, "width_inches", (page.Width / (72.0f)).ToString()));
            node.Attributes.Append(XmlHelper.Attr(xdoc, "width_mm", (1000.0f * page.Width / (2833.0f)).ToString()));
            node.Attributes.Append(XmlHelper.Attr(xdoc, "height", page.Height.ToString()));
            node.Attributes.Append(XmlHelper.Attr(xdoc, "height_inches", (page.Height / (72.0f)).ToString()));
            node.Attributes.Append(XmlHelper.Attr(xdoc, "height_mm", (1000.0f * page.Height / (2833.0f)).ToString()));
            if (include_scaled_size)
            {
              node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_width", page.ScaledWidth.ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_width_inches", (page.ScaledWidth / (72.0f)).ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_width_mm", (1000.0f * page.ScaledWidth / (2833.0f)).ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_height", page.ScaledHeight.ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_height_inches", (page.ScaledHeight / (72.0f)).ToString()));
              node.Attributes.Append(XmlHelper.Attr(xdoc, "scaled_height_mm", (1000.0f * page.ScaledHeight / (2833.0f)).ToString()));
            }
            node.Attributes.Append(XmlHelper.Attr(xdoc, "rotate", page.Rotate.ToString()));
          }
          catch (Exception ex)
          {
            if (!String.IsNullOrEmpty(save_success_to))
              Extension.SetVariable(save_success_to, "false");
            Logg.Error("Error getting page size for page " + nPageNumber.ToString());
            Logg.Exc(ex);

          }
        }

        if (!String.IsNullOrEmpty(save_result_to))
        {
          // The result is stored indirectly: with save_result_to "dims", variable "dims" receives
          // the name "dims_", and "dims_" receives the XML text.
          Extension.SetVariable(save_result_to, save_result_to + "_");
          // Commas are replaced with dots so that decimals formatted by a culture using a comma
          // separator, such as "210,0", are stored as "210.0".
          Extension.SetVariable(save_result_to + "_", xdoc.OuterXml.Replace(",", "."));
        }

      }

      try
      {
        if (bCloseDoc)
          doc.Close();
      }
      catch { }

    }
    #endregion
  }
}
