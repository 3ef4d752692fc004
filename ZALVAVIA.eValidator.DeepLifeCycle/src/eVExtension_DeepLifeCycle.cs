/*
 * Scans every sequence of an application for leaf life-cycle patterns that are reported as
 * findings. Initialize builds the Extension helper and empties the per-file cache, and it must run
 * before CheckLifeCycle. CheckLifeCycle resolves the index file and builds its history tables
 * once. Each table groups a leaf created with operation new, every later leaf that modifies it,
 * and those leaves' append, replace and delete operations keyed by four-digit sequence. It then
 * runs the one pattern check named by the pattern parameter, which walks the tables and reports
 * through Extension.FindingDeepLC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.CommandLine;
using ZALVAVIA.Automator.Globals;

/// <summary>
/// Name: eVExtension_DeepLifeCycle
/// Date: 05.08.2014
/// Description:	R4.0 
/// </summary>
/// 

namespace ZALVAVIA.eValidator
{
    /// <summary>
    /// The fields marked [Import] are filled by MEF composition; Initialize reads _profileData and
    /// _runtimeData, so composition has to happen before Initialize is called.
    /// </summary>
    public class eVExtension_DeepLifeCycle
    {

        #region Members


        
        /// <summary>
        /// MEF
        /// </summary>
        [Import]
        CompositionContainer _myCC;

        /// <summary>
        /// MEF
        /// </summary>
        [Import]
        IProfileData _profileData;

        /// <summary>
        /// MEF
        /// </summary>
        [Import]
        IWorkflowRuntimeData _runtimeData;

        /// <summary>
        /// MEF
        /// </summary>
        [Import]
        ILicenseData _licenseData;


        /// <summary>
        /// Holds reference to extension object
        /// </summary>
        Extension Extension;


        /// <summary>
        /// in which section of the *.apf file this extension will be displayed
        /// </summary>
        const string CATEGORY = "eCTD";

        /// <summary>
        /// in which section of the *.apf file this extension will be displayed
        /// </summary>
        const string SUBJECT = "Life Cycle";


        /// <summary>
        /// the xml file to check
        /// </summary>
        const string P_XML_FILE = "xml_file";

        /// <summary>
        /// To store references to all opened xmldocuments
        /// </summary>
        Dictionary<string, Dictionary<string, HistoryTableLCM>> _backbones; 
        #endregion Members


        /// <summary>
        /// Method to initialize Implicit Objects in Extensions.cs store in Extension.cs
        /// </summary>
        /// <param name="context"></param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "", Category = "eCTD", Subject = "Life Cycle", Check = "", Parameters = "", LicKey = "eCTD")]
        public void Initialize(string context = null)
        {
            // Tables cached by an earlier run are dropped, so history built for one run is never
            // reused after a new Initialize.
            if (_backbones != null)
                _backbones.Clear();
            _backbones = new Dictionary<string, Dictionary<string, HistoryTableLCM>>();

            // Every other method reaches variables, files and findings through Extension, so
            // Initialize must have run before CheckLifeCycle is called.
            Extension = new Extension(this._profileData, _runtimeData);
        }

        /// <summary>
        /// Method to Check the index.xml
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="modParams"></param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{CDFD4701-32D6-423A-BA5C-64492DE17907}", Category = "eCTD", Subject = "Life Cycle", Check = "Deep Life Cycle Scans", Parameters = "xml_file,pattern,suppress_past_findings", LicKey = "eCTD")]
        public void CheckLifeCycle(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // get current implementation parameters
            int implementationIndex = Extension.GetActionParamsIndex(rule, modParams);
            // Parameter values are read from the implementation chosen by GetActionParamsIndex;
            // modParams can still take part when each value is resolved below.
            Dictionary<string, ActionParam> actionParams = rule.Implementations[implementationIndex].ActionParameters;

            // Only the raw value is read here; it is turned into an index file path a few lines
            // further down.
            string paramXmlFile = Extension.GetParamResolved(P_XML_FILE, actionParams, modParams, false);

            // optional param
            string paramPattern = Extension.GetParamResolved("pattern", actionParams, modParams, false);

            // optional param to suppress past findings of current index file in reports
            bool suppressPastFindings = Misc.BoolFromString(Extension.GetParamResolved("suppress_past_findings", actionParams, modParams, false, "false"));

            // check param
            paramXmlFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, implementationIndex, paramXmlFile, true);
            // An empty result means no index file could be resolved, and nothing is checked.
            if (string.IsNullOrEmpty(paramXmlFile))
            {
                return;
            }

            // History tables are built once per index file and cached in _backbones, so later
            // rules on the same file only run their pattern check. The suppressPastFindings value
            // in force on this first build is the one used for findings raised while building.
            if (!_backbones.ContainsKey(paramXmlFile))
                _backbones.Add(paramXmlFile, BuildHistoryTablesLCM(rule, implementationIndex, paramXmlFile, suppressPastFindings));

            // BuildHistoryTablesLCM returns null when the initial sequence cannot be loaded, and
            // that null is cached as well, so later calls for the same file also stop here until
            // Initialize runs again.
            if (!_backbones.ContainsKey(paramXmlFile) || _backbones[paramXmlFile]==null)
            {
                return;
            }


            // The pattern name is parsed without regard to case; a parsed value that none of the
            // cases below covers runs no check.
            switch ((EnumLifeCyclePatterns)Enum.Parse(typeof(EnumLifeCyclePatterns), paramPattern, true))
            {
                case EnumLifeCyclePatterns.MultipleDelete:
                    // Reports a leaf history that contains more than one delete.
                    CheckLCforMultipleDelete(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
                case EnumLifeCyclePatterns.BranchingAppend:
                    // Reports appends made in a later sequence to a leaf that a replace had
                    // already targeted.
                    CheckLCforBranchingAppend(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
                case EnumLifeCyclePatterns.BranchingAppendSTF:
                    // Reports repeated appends to one target, but only in tables marked as study
                    // tables.
                    CheckLCforBranchingAppendSTF(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
                case EnumLifeCyclePatterns.BranchingDelete:
                    CheckLCforBranchingDelete(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
                case EnumLifeCyclePatterns.BranchingReplace:
                    CheckLCforBranchingReplace(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
                case EnumLifeCyclePatterns.OperationOnDeleted:
                    CheckLCforOperationOnDeleted(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
                case EnumLifeCyclePatterns.AppendOnAppend:
                    CheckLCforAppendOnAppend(rule, implementationIndex, _backbones[paramXmlFile], suppressPastFindings);
                    break;
            }
        }
        #region buildhistory
        /// <summary>
        /// Walks the sequences from the initial one to the highest and feeds each sequence's index
        /// file into UpdateHistoryTable. The result maps the id of each leaf created with operation
        /// new to its history table. A missing sequence is skipped, and a sequence that fails to
        /// load is logged, reported, and skipped too. Null is returned only when the initial
        /// sequence's index file cannot be found.
        /// </summary>
        private Dictionary<string, HistoryTableLCM> BuildHistoryTablesLCM(IWorkflowActivity rule, int implementationIndex, string currentIndexFile, bool suppressPastFindings)
        {
            // r_app_sequence is the highest sequence and is the loop's upper bound;
            // r_app_sequence_initial is where the loop starts.
            string strSequenceHighest = Extension.GetVariable<string>("r_app_sequence");
            string strSequenceInit = Extension.GetVariable<string>("r_app_sequence_initial");
            string r_app_path = Extension.GetVariable<string>("r_app_path");
            string r_alternative_root_paths = Extension.GetVariable<string>("r_alternative_root_paths", "");
            if (!string.IsNullOrEmpty(r_alternative_root_paths))
                r_alternative_root_paths.Split('|');


            // A highest sequence that is not numeric is reported as a finding, and the method
            // carries on to the conversion below.
            if (!Misc.IsNumeric(strSequenceHighest))
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_previous_sequence"), false, strSequenceHighest + ":" + I18N.L10N("i18n_rpt_sequence_not_numeric"));

            // Keys have the form sequence + "#" + leaf ID. For example, a leaf with ID abc created
            // in sequence 4 is keyed "0004#abc".
            Dictionary<string, HistoryTableLCM> historyTables = new Dictionary<string, HistoryTableLCM>();// <"0004#alternativeIDOfLeafFile", hTableLCM> hTableLCM id is actually sel

            // The initial sequence's index file must exist before any history is built; without it
            // the whole scan is abandoned.
            string IndexFileOfSequence = Extension.GetSpecifiedIndexFile(strSequenceInit, currentIndexFile);
            if (IndexFileOfSequence.Length == 0)
            {
                Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, currentIndexFile.Replace(r_app_path, ""), false, string.Format(I18N.L10N("i18n_rpt_cannot_load_initial_sequence_index_file"), strSequenceInit));
                return null;
            }

            // iSequenceNow is inclusive. With initial "0000" and highest "0003", sequences 0, 1, 2
            // and 3 are each looked up.
            int iSequenceNow = Convert.ToInt32(strSequenceHighest);

            // iterate through each sequence in application
            for (int iSequence = (Misc.IsNumeric(strSequenceInit) ? Convert.ToInt32(strSequenceInit) : 0); iSequence <= iSequenceNow; )
            {
                // Progress is reported for every sequence number tried, including numbers that
                // have no index file.
                rule.ReportProgress(iSequence.ToString("0000"), iSequence, iSequenceNow);

                // Sequence folders are addressed by four-digit, zero-padded names, so 7 becomes
                // "0007".
                IndexFileOfSequence = Extension.GetSpecifiedIndexFile(iSequence.ToString("0000"), currentIndexFile);
                if (IndexFileOfSequence.Length == 0)

                {
                    iSequence++;
                    continue;
                }

                // A failure in one sequence is caught here so that the sequences after it are
                // still added to the same tables.
                try
                {
                    UpdateHistoryTable(rule, IndexFileOfSequence, iSequence, historyTables);
                }
                catch (Exception e)
                {
                    // The failure is logged with its exception and also raised as a finding that
                    // names the index file.
                    Logg.Error("Could not load sequence index file " + IndexFileOfSequence);
                    Logg.Exc(e);
                    Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_rpt_cannot_process_index_file"), true, IndexFileOfSequence);


                }
                // The counter is advanced after both success and failure; the skip branch above
                // advances it on its own before continuing.
                iSequence++;
            }
            return historyTables;
        }
        /// <summary>
        /// Reads every leaf of one sequence's index file into the shared tables. A new leaf starts
        /// a table. A leaf that modifies another is added to the table that already lists the leaf
        /// it points at, together with one operation entry for its sequence. Because tables are
        /// found through earlier sequences' entries, sequences must be fed in ascending order.
        /// </summary>
        private void UpdateHistoryTable(IWorkflowActivity rule, string indexFile, int iSequence, Dictionary<string, HistoryTableLCM> historyTables)
        {
            XmlDocument xmlDoc = Extension.GetXmlDocument(indexFile, true, rule, null);
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(indexFile, true);

            // A file that does not load, or has no namespace manager, is only logged; its leaves
            // are absent from every table and no finding is raised here.
            if (nsmgr == null || xmlDoc == null)
            {
                Logg.Error(I18N.L10N("i18n_rpt_cannot_load_index_file") + ": " + indexFile);
                return;
            }
            string operation;
            string modLeaf;
            string oriLeaf;
            HistoryTableLCM hTab;
            // The xxx prefix in the XPath must be mapped by the namespace manager from
            // GetXmlNameSpaceManager, otherwise no leaf can be selected.
            foreach (XmlNode leaf in xmlDoc.SelectNodes("//xxx:leaf", nsmgr))
            {
                // info from leaf
                operation = XmlHelper.GetXmlValue(leaf, "@operation", nsmgr);// new, (append), (replace),(delete))
                modLeaf = XmlHelper.GetXmlValue(leaf, "@modified-file", nsmgr);// sequence where origionial leaf came from/ NOTE: include leaves in a sequence where operation == "new" is wrong not suppored by tags
                // Id identifies this leaf by its own sequence and ID attribute. For example, ID x1
                // in sequence 5 gives "0005#x1".
                string Id = iSequence.ToString("0000") + "#" + XmlHelper.GetXmlValue(leaf, "@ID", nsmgr);// unique id of leaf with (uniqunes in sequence established by xlink units with more than possible reference)
                // oriLeaf is built from the modified-file reference. For example,
                // "../0002/index.xml#abc" gives "0002#abc". When neither part is found the result
                // is just "#".
                oriLeaf = GetSequenceFromModifiedLeaf(modLeaf) + "#" + GetIdFromModifiedLeaf(modLeaf);// sequence in which the Leaf was oroiginaly created
                // Only new leaves start a table. Leaves with any other operation are attached to
                // an existing table below.
                if (operation.Equals("new"))
                {
                    // A repeated Id keeps its first table; the later duplicate leaf is ignored.
                    if (!historyTables.ContainsKey(Id))
                    {
                        historyTables.Add(Id, new HistoryTableLCM(Id, iSequence.ToString("0000"), XmlHelper.GetXmlValue(leaf, "@xlink:href", nsmgr)));
                        // Whether the table counts as a study table is fixed here from the
                        // creating leaf, and the STF checks filter on this flag.
                        if (IsStf(rule, leaf, nsmgr, indexFile, iSequence))
                            historyTables[Id].IsStf = true;
                        else
                            historyTables[Id].IsStf = false;
                    }
                }
                else if (!oriLeaf.Equals("#"))// path to origional is always not empty but record again to prevent not closed tags
                {
                    // The target is looked up by its "sequence#ID" key in every table's
                    // ParticipatingLeafs. A target that is listed in no table leaves this leaf
                    // unrecorded.
                    hTab = GetTableForParticipatingId(oriLeaf, historyTables);
                    if (hTab != null)
                    {
                        // The same leaf is listed only once, even if it appears again.
                        if (!hTab.ParticipatingLeafs.Contains(Id))
                        {
                            hTab.ParticipatingLeafs.Add(Id);

                        }
                        // Any exception while this operation is recorded is swallowed, and
                        // processing moves on to the next leaf.
                        try
                        {
                            // Operations are grouped per sequence. One sequence can modify the
                            // same history more than once, so each entry holds a list.
                            if (!hTab.DictOA.ContainsKey(iSequence.ToString("0000")))//dic of Optable with key of sequence
                                hTab.DictOA.Add(iSequence.ToString("0000"), new List<OA>());

                            // Operation values other than append, replace and delete add nothing
                            // to the list.
                            switch (operation)
                            {
                                case "append":
                                    // Count - 1 is the index of the last ParticipatingLeafs entry,
                                    // which is this leaf when it was just added. IndexOf(oriLeaf)
                                    // is the target's index; it is not -1 here, because the table
                                    // was found through that very entry.
                                    hTab.DictOA[iSequence.ToString("0000")].Add(new OA(EnumOA.Append, hTab.ParticipatingLeafs.Count - 1, hTab.ParticipatingLeafs.IndexOf(oriLeaf), XmlHelper.GetXmlValue(leaf, "@xlink:href", nsmgr)));
                                    break;
                                case "replace":
                                    hTab.DictOA[iSequence.ToString("0000")].Add(new OA(EnumOA.Replace, hTab.ParticipatingLeafs.Count - 1, hTab.ParticipatingLeafs.IndexOf(oriLeaf), XmlHelper.GetXmlValue(leaf, "@xlink:href", nsmgr)));
                                    break;
                                case "delete":
                                    // A delete carries an empty href, because it points to no new
                                    // file.
                                    hTab.DictOA[iSequence.ToString("0000")].Add(new OA(EnumOA.Delete, hTab.ParticipatingLeafs.Count - 1, hTab.ParticipatingLeafs.IndexOf(oriLeaf), ""));
                                    break;
                            }
                        }
                        catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Eases sequnece determination where origional leaf (lastest version) was created
        /// </summary> 
        /// <param name="modified">contains the sequence where leaf was created</param>
        private string GetSequenceFromModifiedLeaf(string modified)
        {
            // Takes the first four-digit path segment between slashes. For example,
            // "../../0003/m1/index.xml#a" gives "0003".
            Regex seqOnly = new Regex(@"/[0-9][0-9][0-9][0-9]/");
            Match test = seqOnly.Match(modified);
            if (test.Success)
                return test.Value.Substring(1, 4);


            // No such segment gives "", so the "sequence#ID" key then starts with "#".
            return "";
        }
        /// <summary>
        /// Eases identification of origional leaf with usage of a.m. sequence
        /// </summary> 
        /// <param name="modified">contains the alternative leaf ID where leaf was created </param>
        private string GetIdFromModifiedLeaf(string modified)
        {
            // The text after the first "#" is the leaf ID. A "#" at position 0 is not accepted, so
            // "#abc" gives "".
            int occurenceOfHash = modified.IndexOf(@"#");
            if (occurenceOfHash > 0)
                return modified.Substring(occurenceOfHash + 1, modified.Length - occurenceOfHash - 1);

            return "";
        }

        /// <summary>
        /// check wether the leaf file opreates a study
        /// </summary> 
        /// <param name="leaf">leaf to check</param>
        private bool IsStf(IWorkflowActivity rule, XmlNode leaf, XmlNamespaceManager nsmgr, string indexFile, int iSequence)
        {
            // determine absolute application root path with/without rewrite rule confusion, force check directory must exist
            string strAppPath = Extension.GetVariable<string>("r_app_path"); 
            string alternativeRootPaths = Extension.GetVariable<string>("r_alternative_root_paths", ""); 
            
            // An element whose name starts with "study", in any case, counts as a study leaf
            // without looking at its file.
            if (leaf.Name.ToLower().StartsWith("study"))
                return true;

            // Otherwise the referenced file decides: only an existing .xml file whose root element
            // name contains "study" counts.
            string href = XmlHelper.GetXmlValue(leaf, "@xlink:href", nsmgr);
            if (href.Length > 0)
            {
                if (!href.ToLower().EndsWith(".xml"))
                    return false;

                // The path is made to end in a backslash, so the sequence folder can be appended
                // directly, for example "C:\app" plus sequence 3 gives "C:\app\0003".
                if (!strAppPath.EndsWith(@"\"))
                    strAppPath += @"\";

                // The href is resolved against the folder of the sequence in which the leaf was
                // created, not against the current sequence.
                string fullBeginLeafFilename = Extension.BuildFullPath(strAppPath + iSequence.ToString("0000"), href, true);

                // A missing referenced file makes the leaf a non-study leaf and raises no error
                // here.
                if (!Extension.FileExists(fullBeginLeafFilename))
                    return false; 

                // try to open document
                XmlDocument doc = new XmlDocument();
                doc = Extension.GetXmlDocument(fullBeginLeafFilename, false, rule);

                // A document that fails to load counts as a non-study leaf.
                if (doc != null && doc.DocumentElement.Name.Contains("study"))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Eases assigning operation to the table for which sel stayed the same
        /// </summary>
        /// <param name="Id">Sequence of the leaf + hash + origional id of connecting leaf</param>
        /// <returns></returns>
        private HistoryTableLCM GetTableForParticipatingId(string Id, Dictionary<string, HistoryTableLCM> historyTables)
        {
            // The search is linear over all tables and returns the first table that lists the id.
            // If the same id is listed in two tables, only the first one enumerated gets the
            // operation.
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                if (sel.Value.ParticipatingLeafs.Contains(Id))
                {
                    return sel.Value;
                }
            }

            // Null tells UpdateHistoryTable to skip the leaf.
            return null;
        }
        #endregion
        #region checkingmethods

        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        ///
        /// Patterns checked: MultipleDelete 
        /// </summary>
        private void CheckLCforMultipleDelete(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {
            // prototype holds the first delete met in the current table; findingAlreadyPresented
            // makes sure that first delete is reported only once.
            OA prototype;
            bool findingAlreadyPresented;
            // iterate trough all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                // Both values are reset for each table, so deletes are only compared within one
                // leaf history.
                prototype = null;
                findingAlreadyPresented = false;
                // search and check ops
                foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)// continue search with next sequence
                {
                    foreach (OA op in operationsOfSequence.Value)// one sequence may contain many modleafs
                    {
                        if (op.operation.Equals(EnumOA.Delete))
                        {
                            // Deletes after the first produce findings. For example, deletes in
                            // sequences 0003, 0005 and 0007 give three findings: one for the first
                            // delete, raised with the first repeat, and one for each repeat.
                            if (prototype != null)
                            {
                                if (!findingAlreadyPresented)
                                {
                                    // LeafId is used as an index into ParticipatingLeafs, so each
                                    // finding names the leaf's "sequence#ID" entry.
                                    Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_multipledelete"), false, sel.Key + I18N.L10N("i18n_txt_rpt_lcm_deleted_at") + sel.Value.ParticipatingLeafs[prototype.LeafId].ToString());
                                    findingAlreadyPresented = true;
                                }

                                Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_multipledelete"), false, sel.Key + I18N.L10N("i18n_txt_rpt_lcm_deleted_at") + sel.Value.ParticipatingLeafs[op.LeafId].ToString());

                            }
                            else
                                prototype = op;

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        /// 
        /// Patterns checked: OperationOnDeleted
        /// </summary>
        private void CheckLCforOperationOnDeleted(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {

            // iterate through all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                // Each delete is paired with any operation on the same target (ModLeafId) in a
                // strictly later sequence. Operations in the same sequence as the delete are not
                // reported.
                foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)
                {
                    foreach (OA op in operationsOfSequence.Value)
                    {
                        if (op.operation.Equals(EnumOA.Delete))
                        {
                            // One finding is raised for each later operation; it names that leaf
                            // and the leaf that deleted the target.
                            foreach (OA trailer in FindOperationsAfterThisDelete(operationsOfSequence.Key, op.ModLeafId, sel.Value))
                            {
                                Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_operationondeleted"), false, sel.Value.ParticipatingLeafs[trailer.LeafId].ToString()
                                 + I18N.L10N("i18n_txt_rpt_lcm_target_already_deleted_at") + sel.Value.ParticipatingLeafs[op.LeafId].ToString());
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        /// 
        /// Patterns checked: AppendOnAppend
        /// </summary>
        private void CheckLCforAppendOnAppend(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {
            // iterate through all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                // Study tables are skipped here; repeated appends in them are covered by
                // CheckLCforBranchingAppendSTF.
                if (!sel.Value.IsStf)
                {


                    foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)
                    {
                        foreach (OA op in operationsOfSequence.Value)
                        {
                            if (op.operation.Equals(EnumOA.Append))
                            {
                                // The search is keyed by op.LeafId, the appending leaf itself.
                                // Findings are later appends whose target is that appending leaf,
                                // which is an append on an append.
                                foreach (OA trailer in FindAppendsAfterThisAppend(operationsOfSequence.Key, op.LeafId, sel.Value))
                                {
                                    Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_appendonappend"), false, sel.Value.ParticipatingLeafs[trailer.LeafId].ToString());
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        /// 
        /// Patterns checked: BranchingAppend
        /// </summary>
        private void CheckLCforBranchingAppend(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {

            // iterate through all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)
                {
                    foreach (OA op in operationsOfSequence.Value)
                    {
                        // The pattern starts from a replace. Each later append that targets the
                        // same leaf the replace targeted is reported as a branch.
                        if (op.operation.Equals(EnumOA.Replace))
                        {
                            // The operation's own ModLeafId is passed, so the replacing leaf
                            // itself is not the target being searched for.
                            foreach (OA trailer in FindAppendsAfterThisAppend(operationsOfSequence.Key, op.ModLeafId, sel.Value))
                            {
                                    Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_branchingappend"), false, sel.Value.ParticipatingLeafs[trailer.LeafId].ToString()
                                    + I18N.L10N("i18n_txt_rpt_lcm_leaf_causes_branch_at") + sel.Value.ParticipatingLeafs[op.ModLeafId].ToString());
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        /// 
        /// Patterns checked: BranchingAppendSTF
        /// </summary>
        private void CheckLCforBranchingAppendSTF(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {

            // iterate through all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                // Only study tables are checked, the mirror of the filter in
                // CheckLCforAppendOnAppend.
                if (sel.Value.IsStf)
                {
                    foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)
                    {
                        foreach (OA op in operationsOfSequence.Value)
                        {
                            if (op.operation.Equals(EnumOA.Append))
                            {
                                // An append is paired with later appends to the same target, so
                                // two appends to one leaf in different sequences are reported once
                                // for each later one.
                                foreach (OA trailer in FindAppendsAfterThisAppend(operationsOfSequence.Key, op.ModLeafId, sel.Value))
                                {
                                        Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_branchingappend_stf"), false, sel.Value.ParticipatingLeafs[trailer.LeafId].ToString()
                                        + I18N.L10N("i18n_txt_rpt_lcm_leaf_causes_branch_at") + sel.Value.ParticipatingLeafs[op.ModLeafId].ToString());
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        /// 
        /// Patterns checked: BranchingReplace
        /// </summary>
        private void CheckLCforBranchingReplace(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {

            // iterate through all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)
                {
                    foreach (OA op in operationsOfSequence.Value)
                    {
                        // A replace is paired with each later replace of the same target; every
                        // pair is reported, so three replaces of one leaf give three findings
                        // (first-second, first-third, second-third).
                        if (op.operation.Equals(EnumOA.Replace))
                        {
                            foreach (OA trailer in FindReplacesAfterThisReplace(operationsOfSequence.Key, op.ModLeafId, sel.Value))
                            {
                                    Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_branchingreplace"), false, sel.Value.ParticipatingLeafs[trailer.LeafId].ToString()
                                    + I18N.L10N("i18n_txt_rpt_lcm_leaf_causes_branch_at") + sel.Value.ParticipatingLeafs[op.ModLeafId].ToString());
                                
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Method to check the index.xml for lifecycle patterns
        /// 
        /// Patterns checked: BranchingDelete
        /// </summary>
        private void CheckLCforBranchingDelete(IWorkflowActivity rule, int implementationIndex, Dictionary<string, HistoryTableLCM> historyTables, bool suppressPastFindings)
        {

            // iterate through all leaf matrices
            foreach (KeyValuePair<string, HistoryTableLCM> sel in historyTables)
            {
                foreach (KeyValuePair<string, List<OA>> operationsOfSequence in sel.Value.DictOA)
                {
                    foreach (OA op in operationsOfSequence.Value)
                    {
                        // A replace is paired with each later delete of the same target.
                        if (op.operation.Equals(EnumOA.Replace))
                        {
                            foreach (OA trailer in FindDeletesAfterThisReplace(operationsOfSequence.Key, op.ModLeafId, sel.Value))
                            {
                                Extension.FindingDeepLC(rule, suppressPastFindings, implementationIndex, I18N.L10N("i18n_txt_rpt_lcm_deepscan_branchingdelete"), false, sel.Value.ParticipatingLeafs[trailer.LeafId].ToString()
                                    + I18N.L10N("i18n_txt_rpt_lcm_leaf_causes_branch_at") + sel.Value.ParticipatingLeafs[op.ModLeafId].ToString());
                            }
                        }
                    }
                }
            }
        }
        ///<summary>
        /// eases search operations that target a leaf that was deleted afterwards
        /// </summary>
        private IEnumerable<OA> FindOperationsAfterThisDelete(string sequence, int deletedLeaf, HistoryTableLCM tab)
        {
            // Yields lazily every operation of the table that targets deletedLeaf in a sequence
            // strictly after the given one; the operation kind is not checked here.
            foreach (KeyValuePair<string, List<OA>> operationsOfSequence in tab.DictOA)
            {
                foreach (OA op in operationsOfSequence.Value)
                {
                    if (op.ModLeafId == deletedLeaf)
                    {
                        // The sequence keys are compared as strings, which orders them by number
                        // because all keys are four-digit and zero-padded, for example "0010"
                        // after "0009".
                        if (operationsOfSequence.Key.CompareTo(sequence) > 0)
                            yield return op;
                    }
                }
            }
        }
        ///<summary>
        /// eases search for append operations on a leaf in later sequences
        /// </summary>
        private IEnumerable<OA> FindAppendsAfterThisAppend(string sequence, int theAppendingLeaf, HistoryTableLCM tab)
        {
            // Yields later appends whose ModLeafId equals the given index, whatever kind of
            // operation the caller started from.
            foreach (KeyValuePair<string, List<OA>> operationsOfSequence in tab.DictOA)
            {
                foreach (OA op in operationsOfSequence.Value)
                {
                    // Both conditions are needed: same target index and a strictly later sequence,
                    // with append as the only accepted kind.
                    if (op.ModLeafId == theAppendingLeaf)
                        if (operationsOfSequence.Key.CompareTo(sequence) > 0 && op.operation.Equals(EnumOA.Append))
                            yield return op;
                }
            }
        }
        ///<summary>
        /// eases search for replace operations on a leaf in later sequences
        /// </summary>
        private IEnumerable<OA> FindReplacesAfterThisReplace(string sequence, int replacedLeaf, HistoryTableLCM tab)
        {
            // Same filter as FindAppendsAfterThisAppend, but only replace operations are yielded.
            foreach (KeyValuePair<string, List<OA>> operationsOfSequence in tab.DictOA)
            {
                foreach (OA op in operationsOfSequence.Value)
                {
                    if (op.ModLeafId == replacedLeaf)
                        if (operationsOfSequence.Key.CompareTo(sequence) > 0 && op.operation.Equals(EnumOA.Replace))
                            yield return op;
                }
            }
        }
        ///<summary>
        /// eases search for delete operations on a leaf that has been replaced beforte
        /// </summary>
        private IEnumerable<OA> FindDeletesAfterThisReplace(string sequence, int replacedLeaf, HistoryTableLCM tab)
        {
            // Same filter again, but only delete operations in strictly later sequences are
            // yielded.
            foreach (KeyValuePair<string, List<OA>> operationsOfSequence in tab.DictOA)
            {
                foreach (OA op in operationsOfSequence.Value)
                {
                    if (op.ModLeafId == replacedLeaf)
                        if (operationsOfSequence.Key.CompareTo(sequence) > 0 && op.operation.Equals(EnumOA.Delete))
                            yield return op;
                }
            }
        }
        #endregion
    }
}
