/*
 * Runs a set of workflow checks on STF files and on the index files that list them. Each check is
 * exported through MEF under the MethodExport contract, with a WorkflowExtensionExport attribute
 * giving its id, category, check name and parameter list. Initialize must be called first, because
 * it builds the shared Extension helper from the imported profile and runtime data. Every check
 * then routes parameter resolution, XML loading, path building, workflow variables and findings
 * through that helper. A check resolves its parameters from the selected rule implementation, then
 * either walks the backbones in the r_backbones_found workflow variable or loads an index file and
 * walks the nodes a configured XPath selects. Study ids across sequences are compared by
 * CheckStudyIdHistory, and node values are tested against a valid values XML file by
 * CheckValidValues.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.eValidator
{
  /// <summary>
  /// Implement validation checks for STF analysis
  /// </summary>
  public class eVExtension_eCTD_STF
  {
    /// <summary>
    /// Filled in by MEF composition through the Import attribute; none of these four fields is
    /// assigned anywhere in this class.
    /// </summary>
    [Import()]
    CompositionContainer _myCC;
    /// <summary>
    /// _profileData supplies BackboneDefinitions and, together with _runtimeData, is handed to the
    /// Extension helper built in Initialize.
    /// </summary>
    [Import()]
    IProfileData _profileData;
    [Import()]
    IWorkflowRuntimeData _runtimeData;
    [Import()]
    ILicenseData _licenseData;

    /// <summary>
    /// Shared helper for parameter resolution, XML loading, path building, workflow variables and
    /// findings. It stays null until Initialize runs, so a check called earlier throws a
    /// NullReferenceException on its first statement.
    /// </summary>
    ZALVAVIA.Automator.Globals.Extension Extension;

    #region defines

    #region constants to be used in Workflow metadata attribute

    /// <summary>
    /// Category and subject shared by every WorkflowExtensionExport attribute in this class, so all
    /// checks are grouped under one category and subject.
    /// </summary>
    const string CATEGORY = "eCTD";
    const string SUBJECT = "STF Analysis";

    #endregion
    #region parameter constants that may be used multiple times

    /// <summary>
    /// Parameter names used twice: in the comma-separated Parameters lists of the export
    /// attributes, and as the keys passed to GetParamResolved. Renaming one changes both the
    /// declared parameter and the key looked up at run time.
    /// </summary>
    const string P_INDEX_FILE = "index_file";
    const string P_XML_FILE = "xml_file";
    const string P_BACKBONES = "backbones";
    const string P_PARSE_DTD = "parse_dtd";
    const string P_XPATH = "xpath";
    const string P_XPATH_VV = "xpath_valid_values";
    const string P_FILEPATH_VV = "filepath_valid_values";

    #endregion
    #endregion

    #region Check Methods

    /// <summary>
    /// Exported under the same MethodExport contract as the checks, but with empty Id, Check and
    /// Parameters. It only creates the Extension helper from the imported profile and runtime data,
    /// and must run before any check method.
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "", Category = CATEGORY, Subject = SUBJECT, Check = "", Parameters = "", LicKey = "eCTD")]
    public void Initialize(string context = null)
    {
        Extension = new Automator.Globals.Extension(_profileData, _runtimeData);
    }
    /// <summary>
    /// Check that all sequences do not contain any cumulative elements
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{55466C11-1CEC-4115-A881-21240BB8C094}", Category = CATEGORY, Subject = SUBJECT, Check = "Cumulative not allowed", Parameters = P_BACKBONES + "," + P_XPATH + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_Cumulative(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      // Picks the rule implementation that applies for these modParams. The index selects the
      // action parameters below and is passed to every Finding, so each result is tied to that
      // implementation.
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      // parse_dtd is turned into a bool by Misc.BoolFromString. It is then passed on to
      // GetXmlDocument and GetXmlNameSpaceManager for each file this check loads.
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      var backboneDefs = _profileData.BackboneDefinitions;
      // The identified backbones come from the r_backbones_found workflow variable, with null as
      // the default. When the variable is absent, one processing-error finding with the true flag
      // is raised and the check ends.
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }

      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        // backbones is a plain string, so this is a substring test. With backbones
        // "stf_2.0,stf_2.2", a backbone with Id "stf_2.0" is processed. An empty value processes
        // every backbone.
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          // Only backbones whose Sequence is null or empty are examined; all others are passed
          // over.
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            XmlDocument bbXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            XmlNamespaceManager bbNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);
            // Only the namespace manager is tested for a failed load. A null manager gives a
            // cannot-load finding for the backbone file, and the loop moves on to the next
            // backbone.
            if (bbNsMgr == null)
            {
              Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { bb.FileName });
              continue;
            }
            // xPath comes from the rule and is expected to select reference texts in this STF
            // file. Each text is split at its first '#' into a file part and a fragment.
            foreach (XmlNode n in bbXmlDoc.SelectNodes(xPath, bbNsMgr))
            {
              // delim > 0 skips texts without '#' (-1) and texts that start with '#' (0), so only
              // references that name a file are checked. For "../../index.xml#leaf1", delim is 15,
              // the file part is "../../index.xml" and the fragment is "leaf1".
              int delim = n.InnerText.IndexOf("#");
              if (delim > 0)
              {
                string file2Ref = n.InnerText.Substring(0, delim);
                string fragment = n.InnerText.Substring(delim + 1);
                // The file part is resolved against the folder of the STF file itself. A null
                // result from BuildFullPath skips the reference without a finding.
                file2Ref = Extension.BuildFullPath(new FileInfo(bb.FileName).DirectoryName, file2Ref);
                if (file2Ref != null)
                {
                  // Reports a reference whose resolved file is not in the folder held in
                  // r_sequence_path_backslash. The detail is the STF path with the r_app_path
                  // prefix removed, then " ==> ", then the raw reference text.
                  if (!Extension.IsFileInContextFolder(file2Ref, Extension.GetVariable<string>("r_sequence_path_backslash",""), true))
                    Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_stf_referencing_other_sequence"), false, new string[] { bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), "") + " ==> " + n.InnerText });
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Check that leaves that reference STF specify the correct DTD version
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{DEE395E7-1BFF-48D6-972D-0A026FE966FE}", Category = CATEGORY, Subject = SUBJECT, Check = "STF DTD version in leaves", Parameters = P_XML_FILE + "," + P_XPATH + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_DTDVersionInLeaf(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      // The xml_file parameter is turned into an index file path by
      // GetIndexFileFromBackboneKeyOrFile. An empty result ends this check without loading
      // anything.
      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, true);
      if (String.IsNullOrEmpty(indexFile))
        return;

      XmlDocument indexXmlDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);
      // Both the document and the namespace manager must be present. Otherwise a single
      // cannot-load finding with the true flag is raised for the index file, and no leaf is
      // checked.
      if (indexNsMgr == null || indexXmlDoc == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_load_index_file"), true, new string[] { indexFile });
        return;
      }

      // Find leaf content
      foreach (XmlNode n in indexXmlDoc.SelectNodes(xPath, indexNsMgr))
      {
        string leafDTDVer = "";
        // Leaves without a version attribute are skipped entirely, so their STF files are never
        // opened by this check.
        if (n.SelectSingleNode("@version") != null)  // leaf elements do not always specify the DTD version
        {
          // The leaf version text is kept as written. The comparison below tests whether it
          // contains the STF file's version as a substring.
          leafDTDVer = n.SelectSingleNode("@version", indexNsMgr).InnerText;

          // load stf leaf (xml-stylesheet href)
          string stfLeaf = Extension.BuildFullPath(Extension.GetVariable<string>("r_sequence_path"),n.SelectSingleNode("@xlink:href", indexNsMgr).InnerText);
          // The leaf href is resolved against r_sequence_path, not against the index file's own
          // folder. A null path skips the leaf.
          if (stfLeaf != null)
          {
            // The STF file is always loaded with DTD parsing off, whatever parse_dtd says.
            XmlDocument stfLeafXmlDoc = Extension.GetXmlDocument(stfLeaf, false, rule);
            XmlNamespaceManager stfLeafNsMgr = Extension.GetXmlNameSpaceManager(stfLeaf, false);
            if (stfLeafNsMgr != null & stfLeafXmlDoc != null)
            {
              // Takes the first dtd-version attribute found anywhere in the STF document.
              XmlNode leafDTDVerInLeaf = stfLeafXmlDoc.SelectSingleNode("//@dtd-version", stfLeafNsMgr);  // dtd version in stf leaf
              // Both findings use the STF path without r_app_path as the message, with a detail of
              // the form index.xml / href[leaf version] / [STF version]. [?] replaces the STF
              // version when the file has none. Because the match is a substring test, leaf
              // version "STF 2.2" accepts dtd-version "2.2".
              if (leafDTDVerInLeaf == null)
                // stf leaf might have specified no dtd-version, which is an error
                Extension.Finding(rule, actionIndex, stfLeaf.Replace(Extension.GetVariable<string>("r_app_path"), ""), false, new string[] { "index.xml / " + n.SelectSingleNode("@xlink:href", indexNsMgr).InnerText + "[" + leafDTDVer + "] / [?]" });
              else
                if (!leafDTDVer.Contains(leafDTDVerInLeaf.InnerText))
                  Extension.Finding(rule, actionIndex, stfLeaf.Replace(Extension.GetVariable<string>("r_app_path"), ""), false, new string[] { "index.xml / " + n.SelectSingleNode("@xlink:href", indexNsMgr).InnerText + "[" + leafDTDVer + "] / [" + leafDTDVerInLeaf.InnerText + "]" });
            }
          }
        }
      }
    }
    /// <summary>
    /// STF references in index must be complete
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{486A1528-6BB6-4888-99F0-E92208556EEF}", Category = CATEGORY, Subject = SUBJECT, Check = "STF completeness", Parameters = P_INDEX_FILE + "," + P_BACKBONES + ",xpath_stf_leaf," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_ReferenceCompleteness (IWorkflowActivity rule, Dictionary<string,ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_INDEX_FILE, actionParams, modParams);
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      // xpath_stf_leaf selects the STF leaf elements in the index. Their ID attributes are what
      // the STF files have to reference.
      string xPath = Extension.GetParamResolved("xpath_stf_leaf", actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, true);
      if (String.IsNullOrEmpty(indexFile))
        return;


      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);
      // Collects every fragment referenced from the processed STF files, across all selected
      // backbones, before the index is examined.
      List<string> stfLeavesInIndex = new List<string>();

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }
      // cnt counts only backbones that pass both filters, while the total is foundBackbones.Count.
      // The progress shown can therefore end below the total.
      int cnt = 0;
      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            rule.ReportProgress(bb.FileName, cnt++, foundBackbones.Count);
            XmlDocument bbXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            XmlNamespaceManager bbNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);
            // Here a failed load is only logged. The backbone then contributes no references, so
            // leaves it would have covered can be reported below as unreferenced.
            if (bbNsMgr == null)
            {
              Logg.Error($"Could not load xml file {bb.FileName}");
              continue;
            }

            // By default the entries are the href attributes of doc-content elements. For backbone
            // Id stf_2.0 they are the leaf-id property elements instead.
            string xPathBbEntries = "//doc-content/@xlink:href";
            if (bb.Id.Equals("stf_2.0"))
              xPathBbEntries = "//doc-content/property[@name='leaf-id']";
            foreach (XmlNode n in bbXmlDoc.SelectNodes(xPathBbEntries, bbNsMgr))
            {
              // Keeps the text after the first '#', or the whole text when there is none, since
              // IndexOf gives -1 and -1 + 1 is 0. So "../index.xml#abc" gives "abc", and "abc"
              // gives "abc".
              stfLeavesInIndex.Add(n.InnerText.Substring(n.InnerText.IndexOf("#") + 1));
            }
          }
        }
      }

      // now load all stf leaves
      XPathNavigator indexXPathNav = Extension.GetXPathNavigator(indexFile, parseDTD, rule);
      // The index is read through an XPathNavigator plus a namespace manager. Both must be
      // present, or a single cannot-load finding ends the check.
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);

      if (indexNsMgr == null || indexXPathNav == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_load_index_file"), true, new string[] { indexFile });
        return;
      }
      // Each leaf matched by xpath_stf_leaf is reported when its ID attribute, read with no
      // namespace, is not among the collected fragments. The lookup is a linear search of the list
      // for each leaf.
      XPathNodeIterator xInd = indexXPathNav.Select(xPath, indexNsMgr);

      cnt = 0;
      while (xInd.MoveNext())
      {
        // cnt restarts at zero for this second pass, and the iterator's Count is used as the
        // progress total.
        rule.ReportProgress(xInd.Current.GetAttribute("ID", ""),cnt++,xInd.Count);
        // The finding detail is the leaf's href attribute, read with the namespace string given on
        // the next line, followed by the ID in brackets.
        if (!stfLeavesInIndex.Contains(xInd.Current.GetAttribute("ID", "")))
          Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
            new string[] { xInd.Current.GetAttribute("href", "http://www.w3c.org/1999/xlink") + " [" + xInd.Current.GetAttribute("ID", "") + "]" } );
      }
    }
    /// <summary>
    /// STF must not reference other STF
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{57EB9E1A-BD3D-458A-864D-EB428A4475F8}", Category = CATEGORY, Subject = SUBJECT, Check = "STF cannot reference STF", Parameters = P_BACKBONES + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_ReferenceToOtherSTF(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }
      // curr advances once per backbone that loaded and is reported against foundBackbones.Count.
      int curr = 0;
      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            // stf leaf:
            XmlDocument stfXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            XmlNamespaceManager stfNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);
            // A failed STF load is only logged, and that backbone is skipped.
            if (stfNsMgr == null)
            {
              Logg.Error($"Could not load xml file {bb.FileName}");
              continue;
            }
            // Progress is reported after the load, so backbones that failed to load are not
            // counted.
            rule.ReportProgress(Path.GetFileName(bb.FileName), curr++, foundBackbones.Count);

            // The same href query runs twice, once to count for progress and once to iterate. With
            // more than 100 entries, progress is reported after every 31 entries; for example, 250
            // entries give reports at 31, 62, 93, 124, 155, 186, 217 and 248.
            int totalNodes = stfXmlDoc.SelectNodes("//doc-content/@xlink:href", stfNsMgr).Count;
            int currNode = 0;
            int nodesSinceReport = 0;
            foreach (XmlNode e in stfXmlDoc.SelectNodes("//doc-content/@xlink:href", stfNsMgr))
            {
              if (totalNodes > 100)
              {
                nodesSinceReport++;
                currNode++;
                if (nodesSinceReport > 30)
                {
                  rule.ReportProgress($"{Path.GetFileName(bb.FileName)} {currNode}/{totalNodes}", currNode, totalNodes);
                  nodesSinceReport = 0;
                }
              }

              // matching STF: handle self-references or reference to another STF
              var file2Ref = "";
              var fragment = "";
              int delim = e.InnerText.IndexOf("#");
              // As in the other checks, only hrefs with a file part before '#' are followed. The
              // referenced file is resolved from the STF file's own folder.
              if (delim > 0)
              {
                file2Ref = e.InnerText.Substring(0, delim);
                fragment = e.InnerText.Substring(delim + 1);
                file2Ref = Extension.BuildFullPath(new FileInfo(bb.FileName).DirectoryName, file2Ref);

                if (file2Ref != null)
                {
                  XmlDocument xf2RefXmlDoc = Extension.GetXmlDocument(file2Ref, parseDTD, rule);
                  XmlNamespaceManager file2RefNsMgr = Extension.GetXmlNameSpaceManager(file2Ref, parseDTD);
                  // An unreadable target file is logged and only this entry is skipped; the loop
                  // continues with the next href.
                  if (file2RefNsMgr == null || xf2RefXmlDoc==null)
                  {
                    Logg.Error($"Could not load xml file {file2Ref}");
                    continue;
                  }

                  // is referenced file an STF?
                  Regex rx = new Regex(@"/stf-[^/]+\.xml$");
                  // The fragment is looked up as a leaf ID in the target file through the xxx
                  // prefix, which the namespace manager from GetXmlNameSpaceManager has to define,
                  // or XPath evaluation throws. The regex above requires the leaf href to end in
                  // "/stf-<name>.xml" after a forward slash. "m5/stf-a.xml" matches; "stf-a.xml"
                  // with no folder does not.
                  XmlNode x = xf2RefXmlDoc.SelectSingleNode($"//xxx:leaf[@ID='{fragment}']", file2RefNsMgr);

                  if (x != null)
                  {
                    // A leaf with no href or an empty href is not reported. A regex match means
                    // the STF entry points, through an index leaf, to another STF file, and the
                    // raw entry text becomes the detail.
                    string href = XmlHelper.GetXmlValue(x, "@xlink:href", file2RefNsMgr, "");
                    if (!String.IsNullOrEmpty(href))
                    {
                      if (rx.IsMatch(href))
                        Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""), false, new string[] { e.InnerText });
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Make sure that STF leaves are referenced
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{10F2733C-EB53-4A0D-958E-9B0B3C157063}", Category = CATEGORY, Subject = SUBJECT, Check = "STF must reference leaves", Parameters = P_BACKBONES + ",check_target_exists," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_ReferenceToLeaves (IWorkflowActivity rule, Dictionary<string,ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      // check_target_exists chooses between two modes. When false, the check only looks for empty
      // STF files that the current sequence adds as new. When true, it resolves and verifies every
      // entry.
      bool checkTargetExists = Misc.BoolFromString(Extension.GetParamResolved("check_target_exists", actionParams, modParams));
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }
      // Same backbone selection as the other checks: a substring match of Id against backbones, or
      // every backbone when backbones is empty, and only those with an empty Sequence.
      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            // stf leaf:
            XmlDocument stfXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            XmlNamespaceManager stfNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);
            if (stfNsMgr == null)
            {
              Logg.Error($"Could not load xml file {bb.FileName}");
              continue;
            }

            string xPathBbEntries = "//doc-content/@xlink:href";
            if (bb.Id.Equals("stf_2.0"))
              xPathBbEntries = "//doc-content/property[@name='leaf-id']";
            // get all @xlink:href in doc-content of stf
            XmlNodeList xlinkHref = stfXmlDoc.SelectNodes(xPathBbEntries, stfNsMgr);
            // In this mode an STF file with at least one entry is not examined further.
            if (!checkTargetExists)
            {
              // only check that STF are referenced when new
              if (xlinkHref.Count == 0)
              {
                // The sequence's index.xml is located by combining r_sequence_path with that name.
                // It is always loaded with DTD parsing on, whatever parse_dtd says.
                XmlDocument indexXmlDoc = Extension.GetXmlDocument(Path.Combine(Extension.GetVariable<string>("r_sequence_path"), "index.xml"), true, rule);
                XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(Path.Combine(Extension.GetVariable<string>("r_sequence_path"), "index.xml"), true);
                // Only the namespace manager is tested. The first leaf whose href contains the STF
                // file name is used, and a finding is raised only when that leaf's operation
                // attribute is exactly "new".
                if (indexNsMgr != null)
                {
                  XmlNode x = indexXmlDoc.SelectSingleNode($"//leaf[contains(@xlink:href,'{Path.GetFileName(bb.FileName)}')]", indexNsMgr);
                  if (x != null)
                    x = x.SelectSingleNode("@operation");
                  if (x != null && x.InnerText.Equals("new"))
                    Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, new string[] { bb.FileName });
                }
              }
            }
            else
            {
              // Progress follows the same rule as the other loops: only above 100 entries, and
              // then every 31 entries.
              int totalNodes = xlinkHref.Count;
              int currNode = 0;
              int nodesSinceReport = 0;
              foreach (XmlNode e in xlinkHref)
              {
                if (totalNodes>100)
                {
                  nodesSinceReport++;
                  currNode++;
                  if (nodesSinceReport>30)
                  {
                    rule.ReportProgress($"{Path.GetFileName(bb.FileName)} {currNode}/{totalNodes}", currNode, totalNodes);
                    nodesSinceReport = 0;
                  }
                }
                var file2Ref = "";
                var fragment = "";
                int delim = e.InnerText.IndexOf("#");
                // Entries with no '#', or with '#' as the first character, are skipped without a
                // finding.
                if (delim > 0)
                {
                  file2Ref = e.InnerText.Substring(0, delim);
                  fragment = e.InnerText.Substring(delim + 1);
                  file2Ref = Extension.BuildFullPath(new FileInfo(bb.FileName).DirectoryName, file2Ref);
                  // A file part that BuildFullPath cannot turn into a path gives a finding with
                  // the STF path (r_app_path removed) and the raw entry text.
                  if (file2Ref==null)
                  {
                    Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""),
                    false, new string[] { e.InnerText });
                  }
                  else
                  {
                    XmlDocument xf2RefXmlDoc = Extension.GetXmlDocument(file2Ref, parseDTD, rule);
                    XmlNamespaceManager file2RefNsMgr = Extension.GetXmlNameSpaceManager(file2Ref, parseDTD);
                    if (file2RefNsMgr == null || xf2RefXmlDoc==null)
                    {
                      Logg.Error($"Could not load xml file {file2Ref}");
                      continue;
                    }

                    // A target file without a leaf carrying this ID gives the same kind of
                    // finding.
                    XmlNode x = xf2RefXmlDoc.SelectSingleNode($"//xxx:leaf[@ID='{fragment}']", file2RefNsMgr);
                    if (x == null)
                      Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""),
                      false, new string[] { e.InnerText });

                    // in stf 2.0 we need to check that leaf has href referenced
                    else if (bb.Id.Equals("stf_2.0"))
                    {
                      // For stf_2.0 the entries are leaf-id property elements, so '../@xlink:href'
                      // reads the href of the enclosing doc-content. Either case is reported: a
                      // missing href, with a localized missing-href prefix, or an href that
                      // BuildFullPath cannot resolve.
                      XmlNode href = e.SelectSingleNode("../@xlink:href", stfNsMgr);
                      if (href != null)
                      {
                        if (Extension.BuildFullPath(new FileInfo(bb.FileName).DirectoryName, href.InnerText) == null)
                          Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path", "?"), ""),
                            false, new string[] { e.InnerText });
                      }
                      else
                        Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path", "?"), ""),
                          false, new string[] { I18N.L10N("i18n_txt_rpt_stf_missing_href") + e.InnerText });
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// STF Study Ids must not change
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{54660E00-FFE2-4527-8780-477747E50D3E}", Category = CATEGORY, Subject = SUBJECT, Check = "STF Study Ids must remain constant", Parameters = P_XML_FILE + "," + P_XPATH + ",check_all_sequences," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_StudyIdsMustNotChange (IWorkflowActivity rule, Dictionary<string,ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      // check_all_sequences adds a pass over earlier sequences after the current sequence is
      // checked.
      bool checkObsoleteSequences = Misc.BoolFromString(Extension.GetParamResolved("check_all_sequences", actionParams, modParams));
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      // Unlike most checks here, false is passed as the last argument of
      // GetIndexFileFromBackboneKeyOrFile.
      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, false);
      if (String.IsNullOrEmpty(indexFile))
        return;

      // r_app_sequence names the current sequence. Its index is always checked first, whether or
      // not the extra pass runs.
      string curSequence = Extension.GetVariable<string>("r_app_sequence");

      CheckStudyIdHistory(rule, actionIndex, indexFile, xPath, curSequence, parseDTD);

      if (checkObsoleteSequences)
      {
        // When the current sequence equals r_app_sequence_initial, the extra pass is skipped.
        string initSequence = Extension.GetVariable<string>("r_app_sequence_initial");
        if (curSequence.Equals(initSequence))
          return;

        // Sequences are visited by number from 0 up to the current one, each formatted with four
        // digits. With current "0005" and initial "0000", the loop skips 0000, checks 0001 to
        // 0004, and stops at 0005, which was already checked. A non-numeric current name leaves
        // lastSequence at 0, so only 0000 is tried.
        int currSequence = 0;
        int lastSequence = 0;
        if (Misc.IsNumeric(curSequence))
          lastSequence = Convert.ToInt32(curSequence);
        while (currSequence <= lastSequence)
        {

          rule.ReportProgress(currSequence.ToString("0000"), currSequence, lastSequence);
          if (currSequence.ToString("0000").Equals(initSequence))
          {
            currSequence++;
            continue;
          }
          if (currSequence.ToString("0000").Equals(curSequence))
            break;

          // indexFile is replaced by the index for this sequence, derived from the value held so
          // far. An empty result, or one not ending in .xml (case-insensitive), skips this number.
          indexFile = Extension.GetSpecifiedIndexFile(currSequence.ToString("0000"), indexFile);
          if (indexFile.Length == 0 || !indexFile.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
          {
            currSequence = currSequence + 1;
            continue;
          }
          // The four-digit number is passed as the sequence label shown in the findings.
          CheckStudyIdHistory(rule, actionIndex, indexFile, xPath, currSequence.ToString("0000"), parseDTD);
          currSequence = currSequence + 1;
        }
      }
    }

    /// <summary>
    /// Compares study ids between each index leaf's STF file and the file it replaces, for every
    /// leaf matched by xPath that has both an href and a modified-file attribute. The href is
    /// resolved from the index file's folder, and modified-file is resolved through
    /// ResolveIndexReference. An unreadable current file is only logged, while an unreadable
    /// previous file also gives a finding. A missing study-id element counts as an empty string, so
    /// an id present on one side only is reported as a change.
    /// </summary>
    void CheckStudyIdHistory(IWorkflowActivity rule, int implementationIndex, string file, string xPath, string sequence, bool parseDTD)
    {
      XmlDocument indexXmlDoc = Extension.GetXmlDocument(file, parseDTD, rule);
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(file, parseDTD);
      if (indexNsMgr == null || indexXmlDoc == null)
      {
        Logg.Error($"Could not load xml file {file}");
        return;
      }

      string indexDir = new FileInfo(file).DirectoryName;


      // Find leaf content
      foreach (XmlNode n in indexXmlDoc.SelectNodes(xPath, indexNsMgr))
      {
        string href = XmlHelper.ValueFromNode<string>(n.SelectSingleNode("@xlink:href", indexNsMgr), "");
        string modfile = XmlHelper.ValueFromNode<string>(n.SelectSingleNode("@modified-file", indexNsMgr), "");
        // old leaves will have modified-file, new leaves do not have this attribute
        if (String.IsNullOrEmpty(href) || String.IsNullOrEmpty(modfile))
          continue;
        string lastLeafXML = Extension.BuildFullPath(indexDir, href);
        if (lastLeafXML != null)
        {
          XmlDocument lastLeafXmlDoc = Extension.GetXmlDocument(lastLeafXML, parseDTD, rule);
          XmlNamespaceManager lastLeafNsMgr = Extension.GetXmlNameSpaceManager(lastLeafXML, parseDTD);
          if (lastLeafXmlDoc == null || lastLeafNsMgr == null)
          {
            Logg.Error($"Could not load xml file {lastLeafXML}");
            continue;
          }

          // modfile is resolved relative to this index file. An empty result skips the leaf
          // silently.
          string prevLeafXML = Extension.ResolveIndexReference(rule, modfile, file);
          if (!String.IsNullOrEmpty(prevLeafXML))
          {
            XmlDocument prevLeafXmlDoc = Extension.GetXmlDocument(prevLeafXML, parseDTD, rule);
            XmlNamespaceManager prevLeafNsMgr = Extension.GetXmlNameSpaceManager(prevLeafXML, parseDTD);
            if (prevLeafXmlDoc == null || prevLeafNsMgr == null)
            {
              Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"),
                  false, new string[] { I18N.L10N("i18n_rpt_cannot_process_file") + " " + modfile + " (" + prevLeafXML + ")" });
              Logg.Error($"Could not load xml file {prevLeafXML}");
            }
            else
            {
              string lastLeafStudyId = XmlHelper.ValueFromNode<string>(lastLeafXmlDoc.SelectSingleNode("//study-identifier/study-id", lastLeafNsMgr), "");
              string prevLeafStudyId = XmlHelper.ValueFromNode<string>(prevLeafXmlDoc.SelectSingleNode("//study-identifier/study-id", prevLeafNsMgr), "");
              // The comparison is ordinal and case-sensitive. For sequence 0003 with previous id A
              // and current id B, the detail reads "0003: [A] ===> [B]" followed by the STF path,
              // with the index folder removed, in parentheses.
              if (!lastLeafStudyId.Equals(prevLeafStudyId))
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_stf_study_id_changed"),
                  false, new string[] { String.Format("{0}: [{1}] ===> [{2}] ({3})", sequence, prevLeafStudyId, lastLeafStudyId, lastLeafXML.Replace(indexDir, "")) });
            }
          }
        }
      }
    }
    /// <summary>
    /// STF File must be named correctly
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{349020AA-2164-4B6E-B22C-5C71EBE34BE3}", Category = CATEGORY, Subject = SUBJECT, Check = "STF File Names", Parameters = P_BACKBONES + ",regex", LicKey = "eCTD")]
    public void STFCheck_STFFileName(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      // The regex text comes from the regex parameter, read with an extra true argument. It is
      // tested against the full backbone path, not only the file name, and IsMatch finds a match
      // anywhere unless the pattern is anchored.
      Regex rx = new Regex(Extension.GetParamResolved("regex", actionParams, modParams, true));

      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }

      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            // stf leaf:
            if (!rx.IsMatch(bb.FileName))
              Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_stf_file_name_incorrect"), false,
                  new string[] { bb.FileName.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
          }
        }
      }
    }
    /// <summary>
    /// STF Title must be equal to XML title
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{CE9FA8AC-8E87-4468-9080-F4B2CC85E317}", Category = CATEGORY, Subject = SUBJECT, Check = "STF XML title and leaf element title should match", Parameters = P_XML_FILE + "," + P_XPATH + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_TitleMatch(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, true);
      if (String.IsNullOrEmpty(indexFile))
        return;

      XmlDocument indexXmlDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);
      if (indexNsMgr == null || indexXmlDoc==null)
      {
        Logg.Error($"Could not load xml file {indexFile}");
        return;
      }

      // Go over all STF leaves
      foreach (XmlNode n in indexXmlDoc.SelectNodes(xPath, indexNsMgr))
      {
        // Leaves without an href are skipped. The href is resolved from the index file's folder,
        // and a null path skips the leaf.
        string leafXML = XmlHelper.ValueFromNode<string>(n.SelectSingleNode("@xlink:href", indexNsMgr), "");
        if (!String.IsNullOrEmpty(leafXML))
        {
          string lastLeafXML = Extension.BuildFullPath(new FileInfo(indexFile).DirectoryName, leafXML);
          if (lastLeafXML != null)
          {
            XmlDocument lastLeafXmlDoc = Extension.GetXmlDocument(lastLeafXML, parseDTD, rule);
            XmlNamespaceManager lastLeafNsMgr = Extension.GetXmlNameSpaceManager(lastLeafXML, parseDTD);
            if (lastLeafXmlDoc == null || lastLeafNsMgr == null)
            {
              Logg.Error($"Could not load xml file {lastLeafXML}");
              continue;
            }

            // The union query returns the first study-identifier or document-identifier title in
            // document order, or an empty string when there is none. The index leaf's title child
            // is read without the namespace manager, and the two texts must match exactly,
            // including case and whitespace.
            string lastLeafTitle = XmlHelper.ValueFromNode<string>(lastLeafXmlDoc.SelectSingleNode("//study-identifier/title|//document-identifier/title", lastLeafNsMgr), "");
            string leafTitle = XmlHelper.ValueFromNode<string>(n.SelectSingleNode("title"), "");
            if (!lastLeafTitle.Equals(leafTitle))
            {
              // The leaf ID, or ? when absent, heads the detail, followed by [STF title] / [index
              // title].
              string leafID = XmlHelper.ValueFromNode<string>(n.SelectSingleNode("@ID"), "?");
              Extension.Finding(rule, actionIndex,
                  I18N.L10N("i18n_txt_rpt_stf_study_title_mismatch"),
                  false, new string[] { String.Format("{0}: [{1}] / [{2}]", leafID, lastLeafTitle, leafTitle) });
            }
          }
        }
      }
    }
    /// <summary>
    /// STF Title must be equal to XML title
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{BB289749-05E5-4A81-8F4E-AD3411F9C6A3}", Category = CATEGORY, Subject = SUBJECT, Check = "STF doc-content title and leaf element title should match", Parameters = P_BACKBONES + ",xpath_to_href," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_TitleMatchDocContent(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      // xpath_to_href is evaluated relative to each doc-content element to read its reference
      // text.
      string xPath = Extension.GetParamResolved("xpath_to_href", actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }
      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        // Unlike the other backbone checks, this one uses a case-insensitive prefix test.
        // Backbones "stf" selects Ids "stf_2.0" and "STF_2.2" alike, and an empty value selects
        // all.
        if (bb.Id.StartsWith(backbones, StringComparison.InvariantCultureIgnoreCase) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            XmlDocument bbXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            XmlNamespaceManager bbNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);
            if (bbXmlDoc == null || bbNsMgr == null)
            {
              Logg.Error($"Could not load xml file {bb.FileName}");
              continue;
            }

            // doc-content is selected without the namespace manager. Progress reporting follows
            // the same rule: above 100 entries, every 31.
            int totalNodes = bbXmlDoc.SelectNodes("//doc-content").Count;
            int currNode = 0, nodesSinceReport = 0;
            foreach (XmlNode n in bbXmlDoc.SelectNodes("//doc-content"))
            {
              if (totalNodes>100)
              {
                currNode++;
                nodesSinceReport++;
                if (nodesSinceReport>30)
                {
                  rule.ReportProgress($"{Path.GetFileName(bb.FileName)} {currNode}/{totalNodes}", currNode, totalNodes);
                  nodesSinceReport = 0;
                }
              }
              // A doc-content with no match for xpath_to_href gives an empty reference text, which
              // has no '#' and so is never followed.
              string leafXML = XmlHelper.ValueFromNode<string>(n.SelectSingleNode(xPath, bbNsMgr), "");
              string stfTitle = XmlHelper.ValueFromNode<string>(n.SelectSingleNode("title", bbNsMgr), "");
              // Entries without their own title are not compared.
              if (!String.IsNullOrEmpty(stfTitle))
              {
                var file2Ref = "";
                var fragment = "";
                int delim = leafXML.IndexOf("#");
                if (delim > 0)
                {
                  file2Ref = leafXML.Substring(0, delim);
                  fragment = leafXML.Substring(delim + 1);
                  file2Ref = Extension.BuildFullPath(new FileInfo(bb.FileName).DirectoryName, file2Ref);
                  // Both findings start with the raw reference text, followed by a localized
                  // message: one when the file part cannot be resolved, another when the
                  // referenced index has no leaf with the fragment ID.
                  if (file2Ref == null)
                  {
                    Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""),
                    false, new string[] { leafXML + " ===> " + I18N.L10N("i18n_txt_rpt_stf_ich_index_file_not_found") });
                  }
                  else
                  {
                    XmlDocument xf2RefXmlDoc = Extension.GetXmlDocument(file2Ref, parseDTD, rule);
                    XmlNamespaceManager file2RefNsMgr = Extension.GetXmlNameSpaceManager(file2Ref, parseDTD);
                    if (file2RefNsMgr == null || xf2RefXmlDoc==null)
                    {
                      Logg.Error($"Could not load xml file {file2Ref}");
                      continue;
                    }

                    XmlNode x = xf2RefXmlDoc.SelectSingleNode($"//xxx:leaf[@ID='{fragment}']", file2RefNsMgr);
                    if (x == null)
                      Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""),
                      false, new string[] { leafXML + " ===> " + I18N.L10N("i18n_txt_rpt_stf_missing_leaf_in_index_for_href_in_stf") });
                    else
                    {
                      // The index leaf's title child is compared exactly with the doc-content
                      // title. The detail shows [index title] / [STF title].
                      string indexLeafTitle = XmlHelper.ValueFromNode<string>(x.SelectSingleNode("title"), "");
                      if (!indexLeafTitle.Equals(stfTitle))
                        Extension.Finding(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""),
                        false, new string[] { leafXML + ": " + String.Format("[{0}] / [{1}]", indexLeafTitle, stfTitle) });
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// STF Files referenced must exist
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{63800C27-8E48-4A09-9F08-F73BB8FA0BEA}", Category = CATEGORY, Subject = SUBJECT, Check = "STF file not found", Parameters = P_XML_FILE + "," + P_XPATH + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_STFFileExistence(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, true);
      if (String.IsNullOrEmpty(indexFile))
        return;

      XmlDocument indexXmlDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);
      if (indexNsMgr == null || indexXmlDoc==null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { indexFile });
        return;
      }

      // all files referenced in index.xml must exist
      foreach (XmlNode n in indexXmlDoc.SelectNodes(xPath, indexNsMgr))
      {
        // Each node's text is resolved from the index folder and tested with FileExists. The raw
        // text is the finding detail.
        if (!Extension.FileExists(Extension.BuildFullPath(new FileInfo(indexFile).DirectoryName, n.InnerText)))
          Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_find_file"), false,
                   new string[] { n.InnerText } );
      }
    }
    /// <summary>
    /// STF Files must not be referenced multiple times
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{5E1CDD04-B2F5-4012-843D-4FF22016AA90}", Category = CATEGORY, Subject = SUBJECT, Check = "STF must not be referenced more than once", Parameters = P_XML_FILE + "," + P_XPATH + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_STFReferenceCount(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, true);
      if (String.IsNullOrEmpty(indexFile))
        return;

      XmlDocument indexXmlDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);
      if (indexNsMgr == null || indexXmlDoc==null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { indexFile });
        return;
      }

      // each file in index.xml must be referenced only once
      List<string> seenReferences = new List<string>();
      // excl records references already reported, so each duplicate text is reported once. For A,
      // A, A: the second A gives a finding and enters excl, and the third falls to the else branch
      // and is added to seenReferences again. Comparison uses the exact node text.
      List<string> excl = new List<string>();
      foreach (XmlNode n in indexXmlDoc.SelectNodes(xPath, indexNsMgr))
      {
        if (seenReferences.Contains(n.InnerText) && !excl.Contains(n.InnerText))
        {
          Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                   new string[] { n.InnerText });
          excl.Add(n.InnerText);
        }
        else
          seenReferences.Add(n.InnerText);
      }
    }
    /// <summary>
    /// STF must not contain title entries for all leaves
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{B7EF7626-347B-488D-B25C-0A39B487EF5F}", Category = CATEGORY, Subject = SUBJECT, Check = "STF doc-content title used", Parameters = P_BACKBONES + "," + P_XPATH + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_DocContentTitleUsed(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }
      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            XmlDocument bbXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            XmlNamespaceManager bbNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);

            if (bbNsMgr == null)
            {
              Logg.Error($"Could not load xml file {bb.FileName}");
              continue;
            }
            // Any match of xPath in the STF file, even a single node, yields one finding for the
            // whole file.
            if (bbXmlDoc.SelectNodes(xPath, bbNsMgr).Count > 0)
              Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, new string[] { bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), "") });
          }
        }
      }
    }
    /// <summary>
    /// STF must contain meta data
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{990E6FFB-D55C-4D43-ABE9-25E1CEB46400}", Category = CATEGORY, Subject = SUBJECT, Check = "STF Meta Data Existence", Parameters = P_XML_FILE + "," + P_XPATH + ",xpath_metadata," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_MetaDataExistence(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      string xPathMetaData = Extension.GetParamResolved("xpath_metadata", actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionIndex, indexFile, true);

      if (String.IsNullOrEmpty(indexFile))
        return;

      XmlDocument indexXmlDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
      XmlNamespaceManager indexNsMgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);
      if (indexNsMgr == null || indexXmlDoc==null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rpt_cannot_load_file"), true, new string[] { indexFile });
        return;
      }

      // existing files referenced in index.xml must contain meta data
      foreach (XmlNode n in indexXmlDoc.SelectNodes(xPath, indexNsMgr))
      {
        // Files that do not exist are skipped, and their absence is not reported by this check.
        string file2Test = Extension.BuildFullPath(new FileInfo(indexFile).DirectoryName, n.InnerText);
        if (Extension.FileExists(file2Test))
        {
          XmlDocument xmlDocLeaf = Extension.GetXmlDocument(file2Test, parseDTD, rule);
          XmlNamespaceManager indexNsMgrLeaf = Extension.GetXmlNameSpaceManager(file2Test, parseDTD);
          if (xmlDocLeaf != null && indexNsMgrLeaf != null)
          {
            // xpath_metadata is evaluated on the leaf document without the namespace manager. A
            // missing node, or one with empty text, is a finding naming the file with r_app_path
            // removed.
            XmlNode testNode = xmlDocLeaf.SelectSingleNode(xPathMetaData);
            if (testNode == null || String.IsNullOrEmpty(testNode.InnerText))
              Extension.Finding(rule, actionIndex, I18N.L10N("i18n_txt_rpt_stf_missing_metadata"), false,
                new string[] { file2Test.Replace(Extension.GetVariable<string>("r_app_path", "?"), "") });
          }
        }
      }
    }
    /// <summary>
    /// STF values must be listed in the valid values file
    /// </summary>
    [Export("MethodExport")]
    [WorkflowExtensionExport(Id = "{66D740CC-3B40-4EB4-A021-BA088FB4E064}", Category = CATEGORY, Subject = SUBJECT, Check = "STF Valid Values", Parameters = P_BACKBONES + "," + P_XPATH + "," + P_FILEPATH_VV + "," + P_XPATH_VV + "," + P_PARSE_DTD, LicKey = "eCTD")]
    public void STFCheck_ValidValues(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
    {
      int actionIndex = Extension.GetActionParamsIndex(rule, modParams);
      Dictionary<string, ActionParam> actionParams = rule.Implementations[actionIndex].ActionParameters;
      string backbones = Extension.GetParamResolved(P_BACKBONES, actionParams, modParams);
      string xPath = Extension.GetParamResolved(P_XPATH, actionParams, modParams);
      string valueFile = Extension.GetParamResolved(P_FILEPATH_VV, actionParams, modParams);
      string valueXPath = Extension.GetParamResolved(P_XPATH_VV, actionParams, modParams);
      bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParams, modParams));

      var backboneDefs = _profileData.BackboneDefinitions;
      List<IdentifiedBackbone> foundBackbones = Extension.GetVariable<List<IdentifiedBackbone>>("r_backbones_found", null);

      if (foundBackbones == null)
      {
        Extension.Finding(rule, actionIndex, I18N.L10N("i18n_rule_error_processing"), true,
          new string[] { I18N.L10N("i18n_rpt_no_backbones_found") });
        return;
      }

      foreach (IdentifiedBackbone bb in foundBackbones)
      {
        if (backbones.Contains(bb.Id) || backbones.Length == 0)
        {
          if (String.IsNullOrEmpty(bb.Sequence))
          {
            XmlDocument bbXmlDoc = Extension.GetXmlDocument(bb.FileName, parseDTD, rule);
            // The file is loaded both as a document and as a separate XPathNavigator; the queries
            // below run on the navigator.
            XPathNavigator bbXPathNav = Extension.GetXPathNavigator(bb.FileName, parseDTD, rule);
            XmlNamespaceManager bbNsMgr = Extension.GetXmlNameSpaceManager(bb.FileName, parseDTD);
            if (bbNsMgr == null)
            {
              Logg.Error($"Could not load xml file {bb.FileName}");
              continue;
            }

            bbXPathNav.Compile(xPath);
            // Each matched node is checked on its own, and CheckValidValues loads the valid values
            // file again for each node.
            XPathNodeIterator xi = bbXPathNav.Select(xPath, bbNsMgr);
            while (xi.MoveNext())
              CheckValidValues(rule, actionIndex, bb.FileName.Replace(Extension.GetVariable<string>("r_app_path","?"), ""), xi.Current, valueFile, valueXPath);
          }
        }
      }
    }

    #endregion
    #region helper methods
    internal bool CheckValidValues(IWorkflowActivity rule, int implementationIndex,
      string stfFile, XPathNavigator xn, string vvFile, string xPathVV)
    {
      // XPathNavigator.ToString returns the node's string value, such as an element's text or an
      // attribute's value.
      string xnValue = xn.ToString();
      string attName = XmlHelper.GetAttributeFromXPathNavigator(xn, "name", "", "");
      string attType = XmlHelper.GetAttributeFromXPathNavigator(xn, "info-type", "", "");
      var dVV = new XmlDocument();
      // With XmlResolver set to null, the load does not resolve external DTDs or entities
      // referenced by the valid values file.
      dVV.XmlResolver = null;
      dVV.Load(vvFile);
      if (dVV != null)
      {
        // if we find xpath on valid value file then we consider this valid
        if (dVV.SelectSingleNode(string.Format(xPathVV, attName, attType, xnValue)) != null)
          return true;

        // else we found error
        Extension.Finding(rule, implementationIndex, stfFile,
          false, new string[] { I18N.L10N("I18N_TXT_RPT_XMLANALYSIS_INVALID_VALUE") + ": " + xn.OuterXml.ToString() } );
        return false;
      }
      else
        // could not open valid value XML file
        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_find_file"), false,
              new string[] { vvFile } );

      return false;
    }

    #endregion
  }
}
