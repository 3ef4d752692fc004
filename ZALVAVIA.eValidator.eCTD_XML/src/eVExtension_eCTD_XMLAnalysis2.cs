/*
 * Checks eCTD index XML files across the sequences of one application by selecting nodes or values
 * with an XPath and reporting how they differ between sequences. Each exported check resolves its
 * parameters, finds and loads the current index file, then reads the options string to choose
 * helpers. The helpers find the initial, preceding, following or every sequence's index file, then
 * either compare them pairwise or collect one value per sequence into a dictionary for relation
 * and circular-chain tests. All checks share the Extension helper, which only Initialize creates
 * from the MEF-imported profile and runtime data, so Initialize must run before any check.
 * Sequence context comes from the runtime variables r_app_path, r_app_sequence and
 * r_app_sequence_initial, and sequences are handled as four-digit zero-padded strings such as
 * "0007".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.eValidator
{
    // =======================================
    // Extensions for Xml content analysis
    // ---------------------------------------
    public class eVExtension_eCTD_XMLAnalysis2
    {
        #region Imported objects and general stuff
        // Import these objects through MEF
        [Import]
        private CompositionContainer _myCC = null;

        /// <summary>
        /// Filled by MEF composition, not by the constructor. Besides feeding Extension in
        /// Initialize, CheckTransition reads its BackboneDefinitions to turn a backbone key into a
        /// readable description.
        /// </summary>
        [Import]
        private IProfileData _profileData = null;

        /// <summary>
        /// Runtime workflow data, handed together with the profile data to the Extension helper in
        /// Initialize. Like the other imports it is null until composition has run.
        /// </summary>
        [Import]
        private IWorkflowRuntimeData _runtimeData = null;

        [Import]
        private ILicenseData _licenseData = null;

        /// <summary>
        /// Created only in Initialize. Every check dereferences it in its first statement, so a
        /// check called before Initialize ends in a NullReferenceException.
        /// </summary>
        private Extension Extension;

        // Constants
        const string CATEGORY = "eCTD";
        /// <summary>
        /// Shared as the Subject of every exported check in this class, alongside CATEGORY, which
        /// is also the license key those exports require.
        /// </summary>
        const string SUBJECT = "Xml Analysis";

        /// <summary>
        /// These names serve twice: as keys looked up through GetParamResolved and as the
        /// comma-joined Parameters text of the export attributes, so renaming one changes both the
        /// lookup and the advertised parameter list.
        /// </summary>
        const string P_XML_FILE = "xml_file";
        const string P_PARSE_DTD = "parse_dtd";
        const string P_SAVE_RESULT_TO = "save_result_to";
        const string P_BACKBONES = "backbones";
        const string P_CHECK_MODE = "check_mode";
        const string P_CUSTOM_RELATION = "custom_relation";
        const string P_XPATH = "xpath";
        const string P_BACKBONE_KEY = "backbone_key";

        /// <summary>
        /// The relation parameter is parsed by member name with Enum.TryParse. Every test below
        /// compares with Equals against a single member, so a combined text such as "eq, ne" parses
        /// to 5 and selects none of the relation branches.
        /// </summary>
        [Flags]
        enum CustomRelation 
        { 
            /// <summary>
            /// Enum.TryParse writes 0 when parsing fails, which is notset. An empty or unknown
            /// relation name therefore reaches the comparisons as notset, and no relation branch
            /// reports anything.
            /// </summary>
            notset = 0, 
            eq = 1, // equal (case-sensitive)
            eqic = 2, // equal (case-insensitive)
            ne = 4, // not equal
            /// <summary>
            /// The ordering relations use string.CompareTo, a culture-aware text comparison, not a
            /// numeric one. "10".CompareTo("9") is negative, while the zero-padded
            /// "0010".CompareTo("0009") is positive, so only equal-width numbers order as numbers.
            /// </summary>
            ge = 8, // greater than or equal (string comparison)
            le = 16, // less than or equal (string comparison)
            gt = 32, // greater than (string comparison)
            lt = 64, // less than (string comparison)
            /// <summary>
            /// Only CompareNavigatorNodeValues handles match. There, a node from the first document
            /// passes when any same-path node in the second document has identical InnerXml.
            /// </summary>
            match = 128, // same inner xml of XPathNavigator (with ecd:Location and ecd:Description)
            nomatch = 256, // not same inner xml of XPathNavigator
            circular = 512, // circular inheritance / succession
        }

        #endregion Imported objects and general stuff

        #region eCTD Check Element
        /// <summary>
        /// (eCTD) Check XML file for missing elements.
        /// </summary>
        /// .
        [Export("MethodExport"),
            WorkflowExtensionExport(
                Id = "{2C86A49E-1305-40AA-85BD-C7CF770E150A}",
                Category = CATEGORY,
                Subject = SUBJECT,
                Check = "Check Element History", 
                Parameters = P_XML_FILE + "," + P_XPATH + "," + P_CUSTOM_RELATION + "," + "options" + "," + "namespace_prefix" + "," + P_PARSE_DTD, 
                LicKey = CATEGORY)] // Require the eCTD license
        public void CheckElementHistory(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // The index chooses which of the rule's implementations supplies the action
            // parameters. GetParamResolved then resolves each name against those parameters and
            // the modifier parameters passed in with the call.
            int actionParamIx = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<String, ActionParam> actionParameters = rule.Implementations[actionParamIx].ActionParameters;

            string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParameters, modParams);
            string xPath = Extension.GetParamResolved(P_XPATH, actionParameters, modParams);
            string relation = Extension.GetParamResolved(P_CUSTOM_RELATION, actionParameters, modParams);
            // parse_dtd is resolved as text and turned into a bool. The flag is passed on to every
            // load of the current and previous index files in this check.
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParameters, modParams));
            string options = Extension.GetParamResolved("options", actionParameters, modParams);
            // The trailing arguments make namespace_prefix optional with "" as its fallback. The
            // prefix goes to XmlHelper.GetXPathFromNavCursor whenever a node's path is rebuilt for
            // matching.
            string namespacePrefix = Extension.GetParamResolved("namespace_prefix", actionParameters, modParams, false, "");

            // The file parameter is passed through GetIndexFileFromBackboneKeyOrFile, here with
            // false where the value checks pass true. An empty result ends the check without any
            // finding.
            indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionParamIx, indexFile, false);
            if (string.IsNullOrEmpty(indexFile))
                return;

            // The initial notset is overwritten by TryParse in every case. An unrecognised
            // relation name also ends up as notset, because a failed parse writes 0.
            var funcCustomRelation = CustomRelation.notset;
            Enum.TryParse(relation, out funcCustomRelation);

            // Loading the current file here only establishes that it can be read. A null namespace
            // manager is taken as a load failure and reported as a single finding before any
            // comparison starts.
            XmlDocument xDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            if (Extension.GetXmlNameSpaceManager(indexFile, parseDTD) == null)
            {
                Extension.Finding(rule, actionParamIx, I18N.L10N("i18n_rpt_cannot_load_file"), true, indexFile);
                return;
            }

            // Equals, not Contains, is used here, so only the exact text "check_all_sequences"
            // selects the all-sequence walk, and it then returns without running the other
            // options.
            if (options.Equals("check_all_sequences"))
            {
                CheckPreviousElementsComplete(rule, actionParamIx, indexFile, xPath, funcCustomRelation, namespacePrefix);
                return;
            }
            // Contains lets one options string request both modes. When it holds both, the
            // previous-sequence comparison runs first and the initial-sequence comparison second,
            // each reporting on its own.
            if (options.Contains("check_against_previous_sequence"))
                CheckPreviousElement(rule, actionParamIx, indexFile, xPath, funcCustomRelation, false, namespacePrefix, parseDTD);
            if (options.Contains("check_against_initial_sequence"))
                CheckPreviousElement(rule, actionParamIx, indexFile, xPath, funcCustomRelation, true, namespacePrefix, parseDTD);
        }

        /// <summary>
        /// CheckPreviousElement
        /// Check XML file for missing elements.
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="implementationIndex"></param>
        /// <param name="indexFile"></param>
        /// <param name="xPath"></param>
        /// <param name="relation"></param>
        /// <param name="checkAgainstInitialSequence"></param>
        /// <param name="namespacePrefix"></param>
        /// <param name="parseDTD"></param>
        private void CheckPreviousElement(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation, bool checkAgainstInitialSequence, string namespacePrefix, bool parseDTD = true)
        {
            // Finds one predecessor index file, either the initial sequence's or the nearest
            // earlier one, then runs CompareNavigatorNodes in both directions so that nodes
            // missing on either side are reported.
            XmlDocument xDocCurrIndex = new XmlDocument();
            XmlDocument xDocPrevIndex = new XmlDocument();
            XmlNamespaceManager nsmgrCurr, nsmgrPrev;
            string previousIndexFileName = "";

            // These three runtime variables carry the application folder, the current sequence and
            // the initial sequence. Every sequence helper in this class reads them in the same
            // way.
            string appPath = Extension.GetVariable<string>("r_app_path");
            string currSeq = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");

            // The test is plain string equality, so the current sequence must be written exactly
            // like the initial one, for example "0000" and "0000", to be seen as having no
            // predecessor.
            if (currSeq.Equals(initialSeq))
            {
                // We can stop here, because there is no predecessor
                return;
            }

            // prevSeq keeps the initial sequence as its label unless previous mode finds a
            // different predecessor. It is used only as the sequence label in findings, not for
            // loading any file.
            string prevSeq = initialSeq;
            // Try to retrieve the index file of the predecessor
            if (checkAgainstInitialSequence)
            {
                // In initial mode the initial sequence's index file is looked up for the current
                // index file. An empty name produces a finding and ends the check.
                previousIndexFileName = Extension.GetSpecifiedIndexFile(initialSeq, indexFile);
                if (previousIndexFileName.Length == 0)
                {
                    Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                        false, 
                        string.Format(I18N.L10N("i18n_rpt_cannot_load_initial_sequence_index_file"), initialSeq));
                    return;
                }
            }
            else
            {
                // GetPreviousIndexFile walks downward from the current sequence. It returns ""
                // when no earlier index file exists, or when an earlier sequence folder has no
                // index file.
                previousIndexFileName = GetPreviousIndexFile(indexFile);
                if (previousIndexFileName.Length == 0)
                {
                    Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                        false,
                        I18N.L10N("i18n_rpt_cannot_load_previous_sequence"));
                    return;
                }
                // The label is taken from the predecessor's own path. When sequence folders are
                // skipped, a current "0005" may therefore be compared with "0003".
                prevSeq = Extension.GetSequenceFromFilePath(previousIndexFileName);
            }

            // Only the predecessor's load is guarded. An exception while loading the current file
            // further down reaches the caller instead of becoming a finding.
            try
            {
                xDocPrevIndex = Extension.GetXmlDocument(previousIndexFileName, parseDTD, rule);
                nsmgrPrev = Extension.GetXmlNameSpaceManager(previousIndexFileName, parseDTD);
            }
            catch
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"),
                    false,
                    previousIndexFileName);
                xDocCurrIndex = null;
                return;
            }

            // The current file is loaded again after the predecessor, and its own namespace
            // manager is used so that its prefixes resolve independently of the other file's.
            xDocCurrIndex = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            nsmgrCurr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);

            // First pass: each node the XPath selects in the predecessor must exist at the same
            // rebuilt path in the current file. Otherwise a finding is labelled (prevSeq,
            // currSeq).
            CompareNavigatorNodes(rule, implementationIndex, xDocPrevIndex, nsmgrPrev, xDocCurrIndex, nsmgrCurr, xPath, indexFile, prevSeq, currSeq, namespacePrefix);

            // Next: New check run with xDocCurrIndex and xDocPrevIndex reversed
            CompareNavigatorNodes(rule, implementationIndex, xDocCurrIndex, nsmgrCurr, xDocPrevIndex, nsmgrPrev, xPath, indexFile, currSeq, prevSeq, namespacePrefix);
        }
        /// <summary>
        /// Variant used by the all-sequences walk. It takes both sequence labels explicitly and
        /// loads the predecessor by the given sequence number, but it still returns early when the
        /// runtime current sequence is the initial one.
        /// </summary>
        private void CheckPreviousElement(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, string previousSequence, string sequence, string namespacePrefix, bool parseDTD = true)
        {
            XmlDocument xDocCurrIndex = new XmlDocument();
            XmlDocument xDocPrevIndex = new XmlDocument();
            XmlNamespaceManager nsmgrCurr, nsmgrPrev;
            string previousIndexFileName = "";

            string appPath = Extension.GetVariable<string>("r_app_path");
            string currSeq = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");

            // Stop here, if the most recent sequence IS the initial sequence
            if (currSeq.Equals(initialSeq))
                return;

            // Retrieve the previous index file
            previousIndexFileName = Extension.GetSpecifiedIndexFile(previousSequence, indexFile);
            // An empty name means the given sequence has no index file for this current index
            // file. The finding uses the same message as the previous-sequence case.
            if (previousIndexFileName.Length == 0)
            {
                Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                    false,
                    I18N.L10N("i18n_rpt_cannot_load_previous_sequence"));
                return;
            }
            try
            {
                xDocPrevIndex = Extension.GetXmlDocument(previousIndexFileName, parseDTD, rule);
                nsmgrPrev = Extension.GetXmlNameSpaceManager(previousIndexFileName, parseDTD);
            }
            catch
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"),
                    false,
                    previousIndexFileName);
                xDocCurrIndex = null;
                return;
            }

            // The current file is loaded anew on every call, so the all-sequences walk loads it
            // once per earlier sequence.
            xDocCurrIndex = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            nsmgrCurr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);

            // The labels come from the caller, so findings name the compared sequence numbers
            // rather than the runtime variables.
            CompareNavigatorNodes(rule, implementationIndex, xDocPrevIndex, nsmgrPrev, xDocCurrIndex, nsmgrCurr, xPath, indexFile, previousSequence, sequence, namespacePrefix);

            // Next: New check run with xDocCurrIndex and xDocPrevIndex reversed
            CompareNavigatorNodes(rule, implementationIndex, xDocCurrIndex, nsmgrCurr, xDocPrevIndex, nsmgrPrev, xPath, indexFile, sequence, previousSequence, namespacePrefix);
        }

        /// <summary>
        /// Compares each sequence number from 0 up to, but not including, the last sequence against
        /// the last sequence, in both directions. For a last sequence "0003" it checks 0000, 0001
        /// and 0002 against 0003. The walk starts at 0, not at the initial sequence.
        /// </summary>
        private void CheckPreviousElementsComplete(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation, string namespacePrefix)
        {
            string appPath = Extension.GetVariable<string>("r_app_path");
            string lastSequence = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");

            if (lastSequence.Equals(initialSeq))
            {
                // We can stop here, because there is no predecessor
                return;
            }

            int i = 0;
            int lastSeqInt = 0;

            // A last sequence that is not numeric leaves lastSeqInt at 0, so the loop below never
            // runs and the check reports nothing.
            if (Misc.IsNumeric(lastSequence))
                lastSeqInt = Convert.ToInt32(lastSequence);
            while (i < lastSeqInt)
            {
                // Progress is reported with the four-digit label of the sequence being compared,
                // its position i and the total lastSeqInt.
                rule.ReportProgress(i.ToString("0000"), i, lastSeqInt);

                // Each iteration is isolated: an exception for one sequence is logged and the walk
                // moves on to the next number.
                try
                {
                    // parseDTD is not passed, so the overload's default of true applies. Both
                    // labels are zero-padded, for example "0001" and "0003".
                    CheckPreviousElement(rule, implementationIndex, indexFile, xPath, i.ToString("0000"), lastSeqInt.ToString("0000"), namespacePrefix);
                }
                catch (Exception ex)
                {
                    Logg.Error("(CheckPreviousElementsComplete) Error processing index file for predecessor of sequence " + i.ToString("0000"));
                    Logg.Exc(ex);
                }

                i++;
            }
        }
        #endregion eCTD Check Element

        /// <summary>
        /// Reports the nodes (by XPath) of the previous document that are missing in the other document
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="implementationIndex"></param>
        /// <param name="xDocPrevious"></param>
        /// <param name="nsmgrPrevious"></param>
        /// <param name="xDoc"></param>
        /// <param name="nsmgr"></param>
        /// <param name="xPath"></param>
        /// <param name="indexFileName"></param>
        /// <param name="seqInitial"></param>
        /// <param name="seqOther"></param>
        /// <param name="namespacePrefix"></param>
        private void CompareNavigatorNodes(IWorkflowActivity rule, int implementationIndex, XmlDocument xDocPrevious, XmlNamespaceManager nsmgrPrevious, XmlDocument xDoc, XmlNamespaceManager nsmgr, string xPath, string indexFileName, string seqInitial, string seqOther, string namespacePrefix)
        {
            // For every node the XPath selects in the first document, the node's absolute path is
            // rebuilt and looked up in the second document. A node with no exact counterpart is
            // reported. Callers run it twice with the documents swapped.
            XPathNavigator navIndex = xDocPrevious.CreateNavigator();
            XPathNavigator nav = xDoc.CreateNavigator();

            // The XPath is evaluated against the first document with that document's namespace
            // manager. Any prefix used in it must be declared there, or Select throws an
            // XPathException.
            XPathNodeIterator itPrev = navIndex.Select(xPath, nsmgrPrevious);

            while (itPrev.MoveNext())
            {
                // Find the correct node in the current index file (by XPath)
                if (FindNavigatorNode("/" + XmlHelper.GetXPathFromNavCursor(itPrev.Current.UnderlyingObject, namespacePrefix), nav, nsmgr, namespacePrefix) == null)
                {
                    // The finding names the two sequences in the order given and gives the missing
                    // node's rebuilt path without the leading slash.
                    Extension.Finding(rule, implementationIndex,
                        string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_invalidhistory"), seqInitial, seqOther),
                        true,
                        XmlHelper.GetXPathFromNavCursor(itPrev.Current.UnderlyingObject, namespacePrefix));
                }
            }
        }

        #region eCTD Check Value
        /// <summary>
        /// (eCTD) Checks value history in XML file.
        /// </summary>
        /// .
        [Export("MethodExport"),
            WorkflowExtensionExport(
                Id = "{2FE44DCD-99A5-40BE-AD6B-F0F5F8307429}",
                Category = CATEGORY,
                Subject = SUBJECT,
                Check = "Check Value History", 
                Parameters = P_XML_FILE + "," + P_XPATH + "," + P_CUSTOM_RELATION + "," + "options" + "," + P_PARSE_DTD + ",save_result_to,hide_findings,report_first_finding_only", 
                LicKey = CATEGORY)] // Require the eCTD license
        public void CheckValueHistory(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Same parameter resolution as the element check. This check also reads hide_findings,
            // report_first_finding_only and save_result_to, and only the check_all_sequences2 path
            // uses them.
            int actionParamIx = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<String, ActionParam> actionParameters = rule.Implementations[actionParamIx].ActionParameters;

            string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParameters, modParams);
            string xPath = Extension.GetParamResolved(P_XPATH, actionParameters, modParams);
            string relation = Extension.GetParamResolved(P_CUSTOM_RELATION, actionParameters, modParams);
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParameters, modParams));
            // Here options falls back to "", and an empty value ends the check before the index
            // file is even resolved.
            string options = Extension.GetParamResolved("options", actionParameters, modParams, false, "");
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", actionParameters, modParams, false, "false"));
            bool reportFirstFindingOnly = Misc.BoolFromString(Extension.GetParamResolved("report_first_finding_only", actionParameters, modParams, false, "false"));
            string saveFindingsTo = Extension.GetParamResolved(P_SAVE_RESULT_TO, actionParameters, modParams, false, "");

            if (string.IsNullOrEmpty(options))
                return;

            // The true flag differs from the element check. Its effect lies inside
            // GetIndexFileFromBackboneKeyOrFile.
            indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionParamIx, indexFile, true);
            if (string.IsNullOrEmpty(indexFile))
                return;

            var funcCustomRelation = CustomRelation.notset;
            Enum.TryParse(relation, out funcCustomRelation);

            XmlDocument xDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            if (Extension.GetXmlNameSpaceManager(indexFile, parseDTD) == null)
            {
                Extension.Finding(rule, actionParamIx, I18N.L10N("i18n_rpt_cannot_load_file"), true, indexFile);
                return;
            }

            // Contains also matches "check_all_sequences2", so the inner Equals separates the two
            // walks. Either walk ends the check, so other options in the same string are ignored.
            if (options.Contains("check_all_sequences"))
            {
                if (options.Equals("check_all_sequences2"))
                    CheckPreviousValuesComplete2(rule, actionParamIx, indexFile, xPath, funcCustomRelation, saveFindingsTo, reportFirstFindingOnly, hideFindings);
                else
                    CheckPreviousValuesComplete(rule, actionParamIx, indexFile, xPath, funcCustomRelation);
                return;
            }
            // The remaining options are independent Contains tests that run in the order previous,
            // initial, next, all-next. "check_against_next_sequence" is not a substring of
            // "check_against_all_next_sequences", so each of the two selects only its own mode.
            if (options.Contains("check_against_previous_sequence"))
                CheckPreviousValue(rule, actionParamIx, indexFile, xPath, funcCustomRelation, false, parseDTD);
            if (options.Contains("check_against_initial_sequence"))
                CheckPreviousValue(rule, actionParamIx, indexFile, xPath, funcCustomRelation, true, parseDTD);
                
            if (options.Contains("check_against_next_sequence"))
                CheckNextValues(rule, actionParamIx, indexFile, xPath, funcCustomRelation, false, parseDTD);
            if (options.Contains("check_against_all_next_sequences"))
                CheckNextValues(rule, actionParamIx, indexFile, xPath, funcCustomRelation, true, parseDTD);
        }
        #endregion eCTD Check Value

        #region eCTD Check Value by Navigator

        /// <summary>
        /// (eCTD) Checks value history in XML file (XmlNavigator).
        /// </summary>
        /// .
        [Export("MethodExport"),
            WorkflowExtensionExport(
                Id = "{849DA198-9C91-43C5-97E9-ACBE090F4017}",
                Category = CATEGORY,
                Subject = SUBJECT,
                Check = "Check Value History (Navigator)", 
                Parameters = P_XML_FILE + "," + P_XPATH + "," + P_CUSTOM_RELATION + "," + "options" + "," + "namespace_prefix" + "," + P_PARSE_DTD, 
                LicKey = CATEGORY)] // Require the eCTD license
        public void CheckValueHistoryByNavigator(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Checks values node by node with XPath navigators, comparing InnerXml instead of the
            // InnerText of a single node. It supports the match relation and a namespace prefix
            // for rebuilding paths.
            int actionParamIx = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<String, ActionParam> actionParameters = rule.Implementations[actionParamIx].ActionParameters;

            string indexFile = Extension.GetParamResolved(P_XML_FILE, actionParameters, modParams);
            string xPath = Extension.GetParamResolved(P_XPATH, actionParameters, modParams);
            string relation = Extension.GetParamResolved(P_CUSTOM_RELATION, actionParameters, modParams);
            bool parseDTD = Misc.BoolFromString(Extension.GetParamResolved(P_PARSE_DTD, actionParameters, modParams));
            // Unlike CheckValueHistory, options has no fallback here, and the all-sequences option
            // does not return, so further options in the same string also run.
            string options = Extension.GetParamResolved("options", actionParameters, modParams);
            string namespacePrefix = Extension.GetParamResolved("namespace_prefix", actionParameters, modParams, false, "");

            indexFile = Extension.GetIndexFileFromBackboneKeyOrFile(rule, actionParamIx, indexFile, true);
            if (string.IsNullOrEmpty(indexFile))
                return;

            var funcCustomRelation = CustomRelation.notset;
            Enum.TryParse(relation, out funcCustomRelation);

            XmlDocument xDoc = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            if (Extension.GetXmlNameSpaceManager(indexFile, parseDTD) == null)
            {
                Extension.Finding(rule, actionParamIx, I18N.L10N("i18n_rpt_cannot_load_file"), true, indexFile);
                return;
            }

            // The all-sequences walk compares every earlier sequence with the current file. It can
            // be followed by the previous and initial comparisons when options names them too.
            if (options.Contains("check_all_sequences"))
                CheckPreviousValuesCompleteByNavigator(rule, actionParamIx, indexFile, xPath, funcCustomRelation, namespacePrefix);
            if (options.Contains("check_against_previous_sequence"))
                CheckPreviousValuesByNavigator(rule, actionParamIx, indexFile, xPath, funcCustomRelation, false, namespacePrefix);
            if (options.Contains("check_against_initial_sequence"))
                CheckPreviousValuesByNavigator(rule, actionParamIx, indexFile, xPath, funcCustomRelation, true, namespacePrefix);
        }
        #endregion eCTD Check Value by Navigator

        #region eCTD Check Transition Case

        /// <summary>
        /// (eCTD) Checks if backbone certain transitions are present (#13, #16, #17, #20, #23a)
        /// </summary>
        /// .
        [Export("MethodExport"),
            WorkflowExtensionExport(
                Id = "{570D9FFB-EF8C-46DD-898B-E31B7FDBEE99}",
                Category = CATEGORY,
                Subject = SUBJECT,
                Check = "Check Transition Phase", 
                Parameters = "check_transition_for",
                LicKey = CATEGORY)] // Require the eCTD license
        public void CheckTransition(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            // Reports a transition finding when, for a backbone type prefix, the current
            // sequence's backbone key sorts before a key of the same type seen in an earlier
            // sequence.
            int actionParamIx = Extension.GetActionParamsIndex(rule, modParams);
            Dictionary<String, ActionParam> actionParameters = rule.Implementations[actionParamIx].ActionParameters;

            string transitionFor = Extension.GetParamResolved("check_transition_for", actionParameters, modParams, false, "");
            // The comma-separated transition list gives the type prefixes to test. Each prefix is
            // matched with StartsWith against current keys and earlier keys.
            string[] transitionArr = transitionFor.Split(',');

            var backboneDefs = _profileData.BackboneDefinitions;

            // Both variables default to "". Current entries are bare keys. Earlier entries are
            // read as a label, "#", then the key, because the code splits them at the first "#".
            var currentFiles = Extension.GetVariable<string>("r_backbones_found_current_sequence", "");
            var previousFiles = Extension.GetVariable<string>("r_backbones_found_previous_sequences", "");

            // An empty transition list ends the check here. Without this guard, splitting "" would
            // still give one empty prefix, which StartsWith matches against every key.
            if (!string.IsNullOrEmpty(transitionFor))
            {
                string[] currBackbArr = currentFiles.Split(',');
                string[] prevBackbArr = previousFiles.Split(',');
                foreach (string s in transitionArr)
                {
                    foreach (string currBackb in currBackbArr)
                    {
                        if (currBackb.StartsWith(s))
                        {
                            foreach (string prevBackb in prevBackbArr)
                            {
                                string bakKey = prevBackb.Substring(prevBackb.IndexOf("#") + 1);
                                // With the earlier entry "0002#abc-2" and the current key "abc-1",
                                // both start with the prefix "abc" and "abc-1" sorts before
                                // "abc-2", so a finding is raised. It uses the profile's
                                // description of "abc-2", or "abc-2(?)" when the profile has none,
                                // together with the label "0002".
                                if (bakKey.StartsWith(s))
                                {
                                    // Same type
                                    if (currBackb.CompareTo(bakKey) < 0)
                                    {
                                        // Transition check feature
                                        var bakName = backboneDefs.ContainsKey(bakKey) ? backboneDefs[bakKey].Description : bakKey + "(?)";
                                        // One finding is raised for each matching pair of a
                                        // current key and an earlier key, so one current key can
                                        // produce several findings.
                                        Extension.Finding(rule, actionParamIx,
                                            I18N.L10N("i18n_txt_rpt_identified_xml_files_with_transition_error_subject"),
                                            true,
                                            string.Format(I18N.L10N("i18n_txt_rpt_identified_xml_files_with_transition_error"),
                                                    bakName,
                                                    prevBackb.Substring(0, prevBackb.IndexOf("#"))));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion eCTD Check Transition Case

        /// <summary>
        /// Reads the first XPath match's text from every sequence's index file, 0 up to and
        /// including the last, then compares the highest sequence's value with each other one using
        /// the relation. For the circular relation it also tests the values as a chain of sequence
        /// references.
        /// </summary>
        private void CheckPreviousValuesComplete(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation)
        {
            XmlDocument xDocIndex = new XmlDocument();
            XmlDocument xDocIndexOther = new XmlDocument();

            string newIndexFileName = "";
            Dictionary<string, string> xpathListDocs = new Dictionary<string, string>();

            string appPath = Extension.GetVariable<string>("r_app_path");
            string lastSequence = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");
            // A current sequence equal to the initial one leaves nothing to compare against, so
            // the walk is skipped entirely.
            if (lastSequence.Equals(initialSeq))
                return;

            int n = 0;
            int lastSeqInt = 0;
            // A last sequence that is not numeric leaves lastSeqInt at 0, so only sequence 0000 is
            // read.
            if (Misc.IsNumeric(lastSequence))
                lastSeqInt = Convert.ToInt32(lastSequence);
            while (n <= lastSeqInt)
            {
                rule.ReportProgress(n.ToString("0000"), n, lastSeqInt);

                newIndexFileName = Extension.GetSpecifiedIndexFile(n.ToString("0000"), indexFile);
                // Sequences with no index file, or whose file name does not end in .xml
                // (case-insensitive), are skipped. n advances on both branches, so the loop always
                // ends.
                if (newIndexFileName.Length == 0 || !newIndexFileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                    n++;
                else
                {
                    try
                    {
                        // This walk always parses the DTD, whatever the parse_dtd parameter says.
                        xDocIndex = Extension.GetXmlDocument(newIndexFileName, true, rule);
                        XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(newIndexFileName, true);
                        string xpathValue = "";
                        try
                        {
                            // When the XPath selects no node, SelectSingleNode returns null, and
                            // the exception from reading InnerText is swallowed. The sequence is
                            // still recorded, with "" as its value.
                            xpathValue = xDocIndex.SelectSingleNode(xPath, nsmgr).InnerText;
                        }
                        catch { }

                        // For the circular relation the keys are four-digit sequence labels, so
                        // that FindCircularRelationships can treat each value as a reference to
                        // another key. For example, {"0001":"0000", "0002":"0001"}. Otherwise the
                        // key is the index file path.
                        if (relation.Equals(CustomRelation.circular))
                            xpathListDocs.Add(n.ToString("0000"), xpathValue);
                        else
                            xpathListDocs.Add(newIndexFileName, xpathValue);
                    }
                    catch (Exception ex)
                    {
                        // A load or parse failure for one file is only logged. That sequence is
                        // left out of the comparison, and the walk continues with the next number.
                        Logg.Error("(CheckPreviousValuesComplete) Error loading file " + newIndexFileName);
                        Logg.Exc(ex);
                        xDocIndex = null;
                    }
                    n++;
                }
            }

            // Check for requested circular relationships
            // e.g. XPATH: For each cumulative package, the 'id' in the head suffix is only allowed to occur once.

            // No results, nothing to do
            if (xpathListDocs == null || xpathListDocs.Count == 0)
                return;

            // Compare values from result list
            string checkValue = xpathListDocs.Last().Value;

            // Entries are added in ascending order with adds only, so in practice Last() is the
            // highest sequence read. Each other entry is compared with it, and the else-if chain
            // raises at most one finding per entry.
            foreach (KeyValuePair<string, string> kvp in xpathListDocs)
            {
                if (!xpathListDocs.Last().Key.Equals(kvp.Key))
                {
                    // For eq, any difference is reported with both values and the file path made
                    // relative by removing the application path.
                    if (!checkValue.Equals(kvp.Value) && relation.Equals(CustomRelation.eq))
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_xmlanalysis_differences_found"), false,
                            string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_history_differs"), checkValue, kvp.Value, kvp.Key.Replace(appPath, "")));
                    else if (checkValue.Equals(kvp.Value) && relation.Equals(CustomRelation.ne))
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_history_identical"), checkValue, kvp.Key.Replace(appPath, "")));
                    else if (checkValue.CompareTo(kvp.Value) < 0 && relation.Equals(CustomRelation.ge))
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            checkValue, kvp.Key.Replace(appPath, "") + ":" + kvp.Value);
                    else if (checkValue.CompareTo(kvp.Value) > 0 && relation.Equals(CustomRelation.le))
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            checkValue, kvp.Key.Replace(appPath, "") + ":" + kvp.Value);
                    else if (checkValue.CompareTo(kvp.Value) >= 0 && relation.Equals(CustomRelation.lt))
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            checkValue, kvp.Key.Replace(appPath, "") + ":" + kvp.Value);
                    else if (checkValue.CompareTo(kvp.Value) <= 0 && relation.Equals(CustomRelation.gt))
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            checkValue, kvp.Key.Replace(appPath, "") + ":" + kvp.Value);
                }
            }

            // The circular test runs after the relation loop and only for the circular relation,
            // which none of the branches above handles.
            if (relation.Equals(CustomRelation.circular) && FindCircularRelationships(xpathListDocs))
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, I18N.L10N("i18n_txt_rpt_xmlanalysis_circular_refs"));
                // Keys.Reverse() lists the chain newest first. Each line shows key ==> value, with
                // "(-)" standing in for an empty value.
                foreach (string key in xpathListDocs.Keys.Reverse())
                {
                    Extension.Info(rule, implementationIndex,
                        I18N.L10N("i18n_txt_rpt_xmlanalysis_relationships"), true,
                        key + " ==> " + (string.IsNullOrEmpty(xpathListDocs[key]) ? "(-)" : xpathListDocs[key]));
                }
            }
        }

        // ------------------------------------------------
        // Process sequences from the most recent to the initial one, i.e. read from index file and store value
        private void CheckPreviousValuesComplete2(IWorkflowActivity rule, int implementationIndex, string indexFile, 
            string xPath, CustomRelation relation, string saveResultTo, bool reportFirstFindingOnly, bool hideFindings)
        {
            // Like CheckPreviousValuesComplete, but the walk runs downward from the last sequence
            // to the initial one. The first entry is therefore the newest, and the results can be
            // saved to a variable, findings hidden, or only the first finding reported.
            XmlDocument xDocIndex = new XmlDocument();
            XmlDocument xDocIndexOther = new XmlDocument();

            string newIndexFileName = "";

            // Results stored in dictionary
            Dictionary<string, string> xpathListDocs = new Dictionary<string, string>();

            string appPath = Extension.GetVariable<string>("r_app_path");
            string lastSequence = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");

            // If there is only an initial sequence, we can return
            if (lastSequence.Equals(initialSeq))
                return;

            // When a sequence is not numeric its number stays 0. If both are non-numeric, the walk
            // reads only sequence 0000.
            int lastSeqInt = 0;
            int initialSeqInt = 0;
            if (Misc.IsNumeric(lastSequence))
                lastSeqInt = Convert.ToInt32(lastSequence);
            if (Misc.IsNumeric(initialSeq))
                initialSeqInt = Convert.ToInt32(initialSeq);

            // With a last of 0005 and an initial of 0002, i runs 5, 4, 3, 2. Progress counts
            // upward as lastSeqInt - i, so it reads 0, 1, 2, 3 out of 5.
            int i = lastSeqInt;
            while (i >= initialSeqInt)
            {
                // Progress bar
                rule.ReportProgress(i.ToString("0000"), lastSeqInt - i, lastSeqInt);

                // Get index file for the given sequence
                newIndexFileName = Extension.GetSpecifiedIndexFile(i.ToString("0000"), indexFile);
                // Missing or non-.xml index files are skipped. i must be decremented before
                // continue, or the loop would never end.
                if (newIndexFileName.Length == 0 || !newIndexFileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    i--;
                    // Invalid sequence / index file not found
                    continue;
                }

                try
                {
                    xDocIndex = Extension.GetXmlDocument(newIndexFileName, true, rule);
                    XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(newIndexFileName, true);
                    string xpathValue = "";
                    try
                    {
                        // As in the ascending walk, a missing node turns into a swallowed
                        // NullReferenceException, and the sequence is still stored with "".
                        xpathValue = xDocIndex.SelectSingleNode(xPath, nsmgr).InnerText;
                    }
                    catch { }

                    if (relation.Equals(CustomRelation.circular))
                        xpathListDocs.Add(i.ToString("0000"), xpathValue);
                    else
                        xpathListDocs.Add(newIndexFileName, xpathValue);
                }
                catch (Exception ex)
                {
                    Logg.Error("(CheckPreviousValuesComplete) Error loading file " + newIndexFileName);
                    Logg.Exc(ex);
                    xDocIndex = null;
                }

                i--;
            }

            // The count check only matters when no file could be read. In that case nothing is
            // saved to the result variable and no findings are raised.
            if (xpathListDocs == null || xpathListDocs.Count == 0)
                return;

            // ---------
            // Store list of results, if requested
            if (!string.IsNullOrEmpty(saveResultTo))
            {
                // The result is a "|"-separated list of key:value pairs, newest first, with the
                // application folder and its backslash removed. An example is
                // "0005\index.xml:A|0004\index.xml:B". Circular keys are plain sequence labels and
                // are written unchanged.
                string resultStr = "";

                foreach (KeyValuePair<string, string> kvp in xpathListDocs)
                {
                    resultStr = resultStr + kvp.Key.Replace(appPath + "\\", "") + ":" + kvp.Value + "|";
                }
                // Removes only the trailing separator left by the loop, so the stored text never
                // ends in "|".
                if (resultStr.EndsWith("|"))
                    resultStr = resultStr.Substring(0, resultStr.Length - 1);

                Extension.SetVariable<string>(saveResultTo, resultStr);
            }
            // Findings only, if desired
            if (hideFindings)
                return;

            // The first entry is the newest sequence read. Its value is the reference every other
            // sequence is compared with, and its path is shown as context in Info lines.
            string checkValue = xpathListDocs.First().Value;
            string initialIndexFile = xpathListDocs.First().Key;

            foreach (KeyValuePair<string, string> kvp in xpathListDocs)
            {
                // The reference entry itself is skipped by key. Each other entry gets at most one
                // finding from the else-if chain that follows.
                if (!xpathListDocs.First().Key.Equals(kvp.Key))
                {
                    if (!checkValue.Equals(kvp.Value) && relation.Equals(CustomRelation.eq))
                    {
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_xmlanalysis_differences_found"), false,
                            string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_history_differs"), checkValue, kvp.Value, kvp.Key.Replace(appPath, "")));
                        // With report_first_finding_only, the first reported difference stops the
                        // relation loop. The circular test further down still runs.
                        if (reportFirstFindingOnly)
                            break;
                    }
                    else if (checkValue.Equals(kvp.Value) && relation.Equals(CustomRelation.ne))
                    {
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_history_identical"), checkValue, kvp.Key.Replace(appPath, "")));
                        if (reportFirstFindingOnly)
                            break;
                    }
                    else if (checkValue.CompareTo(kvp.Value) < 0 && relation.Equals(CustomRelation.ge))
                    {
                        // For the ordering relations an Info line first shows the newest file and
                        // its value, then a Finding shows the older file and value that break the
                        // relation. For ge, the newest "0003" against an older "0005" reports
                        // "0005".
                        Extension.Info(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            initialIndexFile.Replace(appPath + "\\", "") + ":" + checkValue);
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            kvp.Key.Replace(appPath + "\\", "") + ":" + kvp.Value);
                        if (reportFirstFindingOnly)
                            break;
                    }
                    else if (checkValue.CompareTo(kvp.Value) > 0 && relation.Equals(CustomRelation.le))
                    {
                        Extension.Info(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            initialIndexFile.Replace(appPath + "\\", "") + ":" + checkValue);
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            kvp.Key.Replace(appPath + "\\", "") + ":" + kvp.Value);
                        if (reportFirstFindingOnly)
                            break;
                    }
                    else if (checkValue.CompareTo(kvp.Value) >= 0 && relation.Equals(CustomRelation.lt))
                    {
                        Extension.Info(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            initialIndexFile.Replace(appPath + "\\", "") + ":" + checkValue);
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            kvp.Key.Replace(appPath + "\\", "") + ":" + kvp.Value);
                        if (reportFirstFindingOnly)
                            break;
                    }
                    else if (checkValue.CompareTo(kvp.Value) <= 0 && relation.Equals(CustomRelation.gt))
                    {
                        Extension.Info(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            initialIndexFile.Replace(appPath + "\\", "") + ":" + checkValue);
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false,
                            kvp.Key.Replace(appPath + "\\", "") + ":" + kvp.Value);
                        if (reportFirstFindingOnly)
                            break;
                    }
                }
            }

            // The circular test uses the full dictionary even when the relation loop stopped
            // early. The chain is listed with the same key ==> value format as the ascending walk.
            if (relation.Equals(CustomRelation.circular) && FindCircularRelationships(xpathListDocs))
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_issues_found"), false, I18N.L10N("i18n_txt_rpt_xmlanalysis_circular_refs"));
                foreach (string key in xpathListDocs.Keys.Reverse())
                {
                    Extension.Info(rule, implementationIndex,
                        I18N.L10N("i18n_txt_rpt_xmlanalysis_relationships"), true,
                        key + " ==> " + (string.IsNullOrEmpty(xpathListDocs[key]) ? "(-)" : xpathListDocs[key]));
                }
            }
        }

        /// <summary>
        /// Compares every earlier sequence's index file, from 0 up to but not including the last,
        /// with the current file through CompareNavigatorNodeValues. The earlier file supplies the
        /// nodes, and the current file is searched for their counterparts.
        /// </summary>
        private void CheckPreviousValuesCompleteByNavigator(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation, string namespacePrefix)
        {
            // The current file and its namespace manager are loaded once, before the sequence
            // test, and reused for every earlier file. These loads always parse the DTD and are
            // not guarded.
            XmlDocument xDocIndex = Extension.GetXmlDocument(indexFile, true, rule);
            XmlNamespaceManager nsmgr = Extension.GetXmlNameSpaceManager(indexFile, true);
            XmlDocument xDocIndexOther = new XmlDocument();

            string newIndexFileName = "";

            string appPath = Extension.GetVariable<string>("r_app_path");
            string lastSequence = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");
            if (lastSequence.Equals(initialSeq))
                return;

            int n = 0;
            int lastSeqInt = 0;
            if (Misc.IsNumeric(lastSequence))
                lastSeqInt = Convert.ToInt32(lastSequence);
            // The last sequence itself is excluded because it is the current file. A non-numeric
            // last sequence gives lastSeqInt 0, so nothing is compared.
            while (n < lastSeqInt)
            {
                rule.ReportProgress(n.ToString("0000"), n, lastSeqInt);

                newIndexFileName = Extension.GetSpecifiedIndexFile(n.ToString("0000"), indexFile);
                if (newIndexFileName.Length == 0 || !newIndexFileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                    n++;
                else
                {
                    try
                    {
                        xDocIndexOther = Extension.GetXmlDocument(newIndexFileName, true, rule);
                        XmlNamespaceManager nsmgrOther = Extension.GetXmlNameSpaceManager(newIndexFileName, true);

                        // An empty subject makes the comparer use its general issues title. The
                        // earlier file's path, relative to the application folder, goes in front
                        // of each finding's details.
                        CompareNavigatorNodeValues(rule, implementationIndex, xDocIndexOther, nsmgrOther, xDocIndex, nsmgr, xPath, relation, "", newIndexFileName.Replace(appPath, ""), namespacePrefix);
                    }
                    catch (Exception ex)
                    {
                        // A failure for one earlier file is logged under the ascending walk's
                        // name, and the walk continues with the next sequence.
                        Logg.Error("(CheckPreviousValuesComplete) Error loading file " + newIndexFileName);
                        Logg.Exc(ex);
                    }

                    n++;
                }
            }
        }
        
        #region CheckPreviousValue Procedure
        /// <summary>
        /// Compares the XPath value of the current index file with that of the initial sequence, or
        /// of the nearest earlier sequence that has an index file, and reports when the relation
        /// does not hold.
        /// </summary>
        private void CheckPreviousValue(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation, bool checkAgainstInitialSequence, bool parseDTD = true)
        {
            XmlDocument xDocIndex = new XmlDocument();
            XmlDocument xDocIndexOther = new XmlDocument();
            XmlNamespaceManager nsmgr, nsmgrOther;

            string previousIndexFileName = "";

            string appPath = Extension.GetVariable<string>("r_app_path");
            string currSeq = Extension.GetVariable<string>("r_app_sequence");
            string prevSeq = Extension.GetVariable<string>("r_app_sequence_initial");
            // Besides matching the initial sequence, a current sequence of "0000" also ends the
            // check, even when the initial sequence is labelled differently.
            if (currSeq.Equals(prevSeq) || currSeq.Equals("0000"))
                return;

            // newSeq starts as the initial sequence and changes only in previous mode. It decides
            // below which subject wording the finding uses.
            string newSeq = prevSeq;
            if (checkAgainstInitialSequence)
            {
                previousIndexFileName = Extension.GetSpecifiedIndexFile(prevSeq, indexFile);
                if (previousIndexFileName.Length == 0)
                {
                    Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                        false, 
                        string.Format(I18N.L10N("i18n_rpt_cannot_load_initial_sequence_index_file"), prevSeq));
                    return;
                }
            }
            else
            {
                previousIndexFileName = GetPreviousIndexFile(indexFile);
                if (previousIndexFileName.Length == 0)
                {
                    Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                        false, 
                        I18N.L10N("i18n_rpt_cannot_load_previous_sequence"));
                    return;
                }
                // When the nearest predecessor is itself the initial sequence, newSeq equals
                // prevSeq again, so the finding is worded as a comparison with the initial
                // sequence.
                newSeq = Extension.GetSequenceFromFilePath(previousIndexFileName);
            }

            try
            {
                xDocIndexOther = Extension.GetXmlDocument(previousIndexFileName, parseDTD, rule);
                nsmgrOther = Extension.GetXmlNameSpaceManager(previousIndexFileName, parseDTD);
            }
            catch
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"),
                    false,
                    previousIndexFileName);
                xDocIndex = null;
                return;
            }

            // The current file is loaded without a guard after the predecessor loaded
            // successfully. Both loads honour parse_dtd.
            xDocIndex = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            nsmgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);

            string subject = "";
            if (!newSeq.Equals(prevSeq))
                subject = I18N.L10N("i18n_txt_rpt_xmlanalysis_comparing_previous");
            else
                subject = string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_comparing_initial"), prevSeq);

            // The predecessor is passed as the other document and the current file as the index
            // document. In CompareElementValues the relation then reads as current relation
            // predecessor.
            CompareElementValues(rule, implementationIndex, xDocIndexOther, nsmgrOther, xDocIndex, nsmgr, xPath, relation, subject);
        }
        #endregion CheckPreviousValue Procedure

        #region CheckNextValues Procedure
        /// <summary>
        /// Compares the current file's XPath value with the index files of sequences whose folder
        /// key sorts after r_app_sequence. It stops after the first such sequence unless every
        /// later sequence is requested.
        /// </summary>
        private void CheckNextValues(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation, bool checkAgainstAllNextSequences, bool parseDTD)
        {
            XmlDocument xDocIndex = new XmlDocument();
            XmlDocument xDocIndexOther = new XmlDocument();
            XmlNamespaceManager nsmgr, nsmgrOther;

            string newIndexFileName = "";

            string appPath = Extension.GetVariable<string>("r_app_path");
            string lastSequence = Extension.GetVariable<string>("r_app_sequence");
            // The folder list is keyed by sequence label. Only its keys are used, and each is
            // compared as text with the last sequence.
            var seqDict = Extension.GetListOfAllSequenceFolders(appPath);
            string sequenceOther = "";

            xDocIndex = Extension.GetXmlDocument(indexFile, parseDTD, rule);
            nsmgr = Extension.GetXmlNameSpaceManager(indexFile, parseDTD);
            foreach (KeyValuePair<string, string> kvp in seqDict)
            {
                // Zero-padded labels make the text comparison follow numeric order, so "0012"
                // comes after "0009". The first later key in the dictionary's enumeration order is
                // treated as the next sequence.
                if (kvp.Key.CompareTo(lastSequence) > 0)
                {
                    sequenceOther = kvp.Key;
                    newIndexFileName = Extension.GetSpecifiedIndexFile(kvp.Key, indexFile);
                    if (newIndexFileName.Length == 0)
                    {
                        Logg.Error(string.Format("Error loading index file for next sequence {0} in CheckNextValues, starting from {1} ", sequenceOther, indexFile));
                        // In single-next mode a later sequence without an index file ends the
                        // check after logging, and no finding is raised. In all-next mode it is
                        // skipped.
                        if (checkAgainstAllNextSequences)
                            continue;
                        else
                            return;
                    }
                    try
                    {
                        xDocIndexOther = Extension.GetXmlDocument(newIndexFileName, parseDTD, rule);
                        nsmgrOther = Extension.GetXmlNameSpaceManager(newIndexFileName, parseDTD);
                    }
                    catch
                    {
                        Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"),
                            false,
                            newIndexFileName);
                        // A file that fails to load is reported as a finding. Whether the walk
                        // continues again depends on the all-next flag.
                        if (checkAgainstAllNextSequences)
                            continue;
                        else
                            return;
                    }

                    string subject = string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_comparing_next"), kvp.Key);
                    // checkPrevious false selects the "next" wording when the later file lacks the
                    // XPath. The relation reads as current relation next, so ge reports when the
                    // current value sorts before the later one.
                    CompareElementValues(rule, implementationIndex, xDocIndexOther, nsmgrOther, xDocIndex, nsmgr, xPath, relation, subject, false);

                    // Single-next mode returns after the first later sequence that was compared.
                    // Keys that sort at or before the last sequence are passed over without any
                    // action.
                    if (!checkAgainstAllNextSequences)
                        return;
                }
            }
        }
        #endregion CheckNextValues Procedure

        #region CheckPreviousValueByNavigator Procedure
        /// <summary>
        /// Navigator version of CheckPreviousValue. It loads the initial or nearest earlier index
        /// file and compares node InnerXml at matching paths with CompareNavigatorNodeValues, and
        /// both loads always parse the DTD.
        /// </summary>
        private void CheckPreviousValuesByNavigator(IWorkflowActivity rule, int implementationIndex, string indexFile, string xPath, CustomRelation relation, bool checkAgainstInitialSequence, string namespacePrefix)
        {
            XmlDocument xDocIndex = new XmlDocument();
            XmlDocument xDocIndexOther = new XmlDocument();
            XmlNamespaceManager nsmgr, nsmgrOther;
            string newIndexFileName = "";

            string appPath = Extension.GetVariable<string>("r_app_path");
            string lastSequence = Extension.GetVariable<string>("r_app_sequence");
            string initialSeq = Extension.GetVariable<string>("r_app_sequence_initial");
            // Only the match with the initial sequence ends the check early. Unlike
            // CheckPreviousValue, there is no separate test for "0000" here.
            if (lastSequence.Equals(initialSeq))
                return;

            string newSeq = initialSeq;
            if (checkAgainstInitialSequence)
            {
                newIndexFileName = Extension.GetSpecifiedIndexFile(initialSeq, indexFile);
                if (newIndexFileName.Length == 0)
                {
                    Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                        false, 
                        string.Format(I18N.L10N("i18n_rpt_cannot_load_initial_sequence_index_file"), initialSeq));
                    return;
                }
            }
            else
            {
                newIndexFileName = GetPreviousIndexFile(indexFile);
                if (newIndexFileName.Length == 0)
                {
                    Extension.Finding(rule, implementationIndex, indexFile.Replace(appPath, ""),
                        false, 
                        I18N.L10N("i18n_rpt_cannot_load_previous_sequence"));
                    return;
                }
                // The predecessor's own sequence label drives the subject wording, just as in
                // CheckPreviousValue.
                newSeq = Extension.GetSequenceFromFilePath(newIndexFileName);
            }

            try
            {
                xDocIndexOther = Extension.GetXmlDocument(newIndexFileName, true, rule);
                nsmgrOther = Extension.GetXmlNameSpaceManager(newIndexFileName, true);
            }
            catch
            {
                Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_rpt_cannot_load_file"), 
                    false, 
                    newIndexFileName);
                xDocIndex = null;
                return;
            }

            xDocIndex = Extension.GetXmlDocument(indexFile, true, rule);
            nsmgr = Extension.GetXmlNameSpaceManager(indexFile, true);

            string subject = "";
            if (!newSeq.Equals(initialSeq))
                subject = I18N.L10N("i18n_txt_rpt_xmlanalysis_comparing_previous");
            else
                subject = string.Format(I18N.L10N("i18n_txt_rpt_xmlanalysis_comparing_initial"), initialSeq);

            // The earlier file supplies the nodes and the current file is searched for
            // counterparts. No extra finding text is added in front of the details.
            CompareNavigatorNodeValues(rule, implementationIndex, xDocIndexOther, nsmgrOther, xDocIndex, nsmgr, xPath, relation, subject, "", namespacePrefix);
        }
        #endregion

        #region CompareElementValues, CompareNavigatorNodeValues
        /// <summary>
        /// Compares the element values (by XPath) and returns the results
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="implementationIndex"></param>
        /// <param name="xDocIndexOther"></param>
        /// <param name="nsmgrOther"></param>
        /// <param name="xDocIndex"></param>
        /// <param name="nsmgrIndex"></param>
        /// <param name="xPath"></param>
        /// <param name="relation"></param>
        /// <param name="subjectText"></param>
        /// <param name="checkPrevious"></param>
        private void CompareElementValues(IWorkflowActivity rule, int implementationIndex, XmlDocument xDocIndexOther, XmlNamespaceManager nsmgrOther, XmlDocument xDocIndex, XmlNamespaceManager nsmgrIndex, string xPath, CustomRelation relation, string subjectText, bool checkPrevious = true)
        {
            // Reads the InnerText of the first node the XPath selects in the other file. If none
            // is found, the SelectSingleNode null turns into an exception, which is reported as a
            // finding worded for the previous or next file, and the comparison stops.
            string seqOther = "";
            try
            {
                seqOther = xDocIndexOther.SelectSingleNode(xPath, nsmgrOther).InnerText;
            }
            catch (Exception ex)
            {
                Extension.Finding(rule, implementationIndex, subjectText, true, 
                    (checkPrevious ? I18N.L10N("i18n_txt_rpt_xmlanalysis_cannot_retrieve_xpath_prev") : I18N.L10N("i18n_txt_rpt_xmlanalysis_cannot_retrieve_xpath_next")) + " : " + xPath);
                Logg.Error(string.Format("Could not retrieve value from index file for comparison: {0}", xPath));
                Logg.Exc(ex);
                return;
            }

            String seqCurrent = "";
            try
            {
                // The current file's value is read the same way. Its failure is reported as a
                // separate finding with the XPath as details.
                seqCurrent = xDocIndex.SelectSingleNode(xPath, nsmgrIndex).InnerText;
            }
            catch (Exception ex)
            {
                Extension.Finding(rule, implementationIndex, 
                    I18N.L10N("i18n_txt_rpt_xmlanalysis_cannot_retrieve_xpath_curr"), 
                    true,
                    xPath);
                Logg.Error(string.Format("Could not retrieve value from current index file for comparison: {0}", xPath));
                Logg.Exc(ex);
                return;
            }

            // eq and ne use case-sensitive Equals on the InnerText values. The finding shows them
            // as "[other] / [current]".
            if (seqCurrent.Equals(seqOther) && relation.Equals(CustomRelation.ne) ||
                !seqCurrent.Equals(seqOther) && relation.Equals(CustomRelation.eq))
            {
                Extension.Finding(rule, implementationIndex, subjectText, false,
                    "[" + seqOther + "] / [" + seqCurrent + "]");
            }
            // The ordering tests read as current relation other. For ge, an other value of "2" and
            // a current value of "10" report a finding, because "10".CompareTo("2") is negative
            // under the text comparison.
            if (relation.Equals(CustomRelation.ge) &&
                seqCurrent.CompareTo(seqOther) < 0)
            {
                Extension.Finding(rule, implementationIndex, subjectText, false, "[" + seqOther + "] / [" + seqCurrent + "]");
            }
            // gt also reports when the two values are equal, since a CompareTo result of 0 fails
            // the strict relation.
            if (relation.Equals(CustomRelation.gt) &&
                seqCurrent.CompareTo(seqOther) <= 0)
            {
                Extension.Finding(rule, implementationIndex, subjectText, false, "[" + seqOther + "] / [" + seqCurrent + "]");
            }
            if (relation.Equals(CustomRelation.le) &&
                seqCurrent.CompareTo(seqOther) > 0)
            {
                Extension.Finding(rule, implementationIndex, subjectText, false, "[" + seqOther + "] / [" + seqCurrent + "]");
            }
            // Each relation has its own if rather than an else-if chain. Only the one equal to the
            // parsed relation can fire, so a call raises at most one relation finding.
            if (relation.Equals(CustomRelation.lt) &&
                seqCurrent.CompareTo(seqOther) >= 0)
            {
                Extension.Finding(rule, implementationIndex, subjectText, false, "[" + seqOther + "] / [" + seqCurrent + "]");
            }
        }

        /// <summary>
        /// For each node the XPath selects in the first document, the node's absolute path is
        /// rebuilt. Its InnerXml is compared with every node in the second document at exactly that
        /// path. A node without a counterpart is reported only under the match relation.
        /// </summary>
        private void CompareNavigatorNodeValues(IWorkflowActivity rule, int implementationIndex, XmlDocument xDocIndexInitial, XmlNamespaceManager nsmgrIndex, 
            XmlDocument xDoc, XmlNamespaceManager nsmgr, string xPath, CustomRelation relation, string subjectText, string findingText, string namespacePrefix)
        {
            XPathNavigator navIndex = xDocIndexInitial.CreateNavigator();
            XPathNavigator nav = xDoc.CreateNavigator();

            // A caller passing an empty subject gets the general issues title, as the
            // all-sequences navigator walk does.
            string subject = string.IsNullOrEmpty(subjectText) ? I18N.L10N("i18n_txt_rpt_issues_found") : subjectText;

            // The XPath runs only against the first document. The second document is searched by
            // each node's rebuilt absolute path instead.
            XPathNodeIterator it = navIndex.Select(xPath, nsmgrIndex);

            bool matchFound = false;

            while (it.MoveNext())
            {
                // The flag is reset for every source node, so each node of the first document
                // needs its own matching counterpart.
                matchFound = false;

                string myPath = XmlHelper.GetXPathFromNavCursor(it.Current.UnderlyingObject, namespacePrefix);

                foreach (var othNav in FindNavigatorNodes("/" + myPath, nav, nsmgr, namespacePrefix))
                {
                    string findingDetails = "";
                    if (!string.IsNullOrEmpty(findingText))
                        findingDetails = findingText + " ===> ";
                    // Details read as optional "findingText ===> ", then path ====> [second
                    // document's InnerXml]/[first document's InnerXml], so the bracket order is
                    // the reverse of CompareElementValues.
                    findingDetails = findingDetails + myPath + " ====> [" + othNav.InnerXml + "]/[" + it.Current.InnerXml + "]";

                    // Ordering relations here compare the second document's node against the
                    // first's. The callers pass the earlier file first, so ge reports when the
                    // current InnerXml sorts before the earlier one.
                    if (othNav.InnerXml.Equals(it.Current.InnerXml) && relation.Equals(CustomRelation.ne) ||
                        !othNav.InnerXml.Equals(it.Current.InnerXml) && relation.Equals(CustomRelation.eq))
                    {
                        // === Xml documents are not equal ===
                        Extension.Finding(rule, implementationIndex, subject, false,
                            findingDetails);
                    }
                    // The first equal counterpart satisfies match and ends the search over
                    // counterparts. A node with several counterparts passes if any one of them is
                    // equal.
                    if (relation.Equals(CustomRelation.match) &&
                        othNav.InnerXml.Equals(it.Current.InnerXml))
                    {
                        matchFound = true;
                        break;
                    }                    
                    if (relation.Equals(CustomRelation.ge) &&
                        othNav.InnerXml.CompareTo(it.Current.InnerXml) < 0)
                    {
                        // === Xml document not ge ===
                        Extension.Finding(rule, implementationIndex, subject, false,
                            findingDetails);
                    }
                    if (relation.Equals(CustomRelation.gt) &&
                        othNav.InnerXml.CompareTo(it.Current.InnerXml) <= 0)
                    {
                        // === Xml document not gt ===
                        Extension.Finding(rule, implementationIndex, subject, false,
                            findingDetails);
                    }
                    if (relation.Equals(CustomRelation.le) &&
                        othNav.InnerXml.CompareTo(it.Current.InnerXml) > 0)
                    {
                        // === Xml document not le ===
                        Extension.Finding(rule, implementationIndex, subject, false,
                            findingDetails);
                    }
                    if (relation.Equals(CustomRelation.lt) && 
                        othNav.InnerXml.CompareTo(it.Current.InnerXml) >= 0)
                    {
                        // === Xml document not lt ===
                        Extension.Finding(rule, implementationIndex, subject, false,
                            findingDetails);
                    }
                }
                // Under match, a source node with no equal counterpart is reported with its own
                // InnerXml. This also covers a node that has no counterpart at all.
                if (!matchFound && relation.Equals(CustomRelation.match))
                {
                    Extension.Finding(rule, implementationIndex, I18N.L10N("i18n_txt_rpt_xmlanalysis_invalidvalueinhistory"), true,
                        it.Current.InnerXml + " " + I18N.L10N("i18n_txt_rpt_xmlanalysis_invalidvalueinhistory_notfound"));
                }
            }
        }

        /// <summary>
        /// Selects nodes with the rebuilt path, then keeps only those whose path, rebuilt again by
        /// XmlHelper.GetXPathFromNavCursor with the same prefix, equals the query text exactly.
        /// Because the method uses yield, the selection runs only when the caller starts
        /// enumerating.
        /// </summary>
        private System.Collections.Generic.IEnumerable<XPathNavigator> FindNavigatorNodes(string xPath, XPathNavigator nav, XmlNamespaceManager nsmgr, string namespacePrefix)
        {
            XPathNodeIterator it = nav.Select(xPath, nsmgr);

            while (it.MoveNext())
                if (("/" + XmlHelper.GetXPathFromNavCursor(it.Current.UnderlyingObject, namespacePrefix)).Equals(xPath))
                    yield return it.Current;
        }

        /// <summary>
        /// Single-result form of FindNavigatorNodes. It returns the first node whose rebuilt path
        /// equals the query text, or null when there is none. CompareNavigatorNodes uses the null
        /// case as its missing-node signal.
        /// </summary>
        private XPathNavigator FindNavigatorNode(string xPath, XPathNavigator nav, XmlNamespaceManager nsmgr, string namespacePrefix)
        {
            XPathNodeIterator it = nav.Select(xPath, nsmgr);

            while (it.MoveNext())
                if (("/" + XmlHelper.GetXPathFromNavCursor(it.Current.UnderlyingObject, namespacePrefix)).Equals(xPath))
                    return it.Current;
            return null;
        }
        #endregion CompareElementValues, CompareNavigatorNodeValues

        /// <summary>
        /// Walks down from the sequence before the current one, or before baseSequence when that is
        /// given, to the initial sequence, and returns the first index file found. It returns ""
        /// when the start is not numeric or nothing suitable is found.
        /// </summary>
        private string GetPreviousIndexFile(string currentIndexFile, string baseSequence = null)
        {
            string appPath = Extension.GetVariable<string>("r_app_path");
            string curSeq = baseSequence;
            if(string.IsNullOrEmpty(baseSequence))
                curSeq = Extension.GetVariable<string>("r_app_sequence");
            string prevSeq = Extension.GetVariable<string>("r_app_sequence_initial");

            if (!Misc.IsNumeric(curSeq))
                return "";

            int currentSeqNumber = Convert.ToInt32(curSeq);
            int initialSeqNumber = 0;
            // If the initial sequence does not parse, initialSeqNumber stays 0 and the walk goes down to 0000.
            int.TryParse(prevSeq, out initialSeqNumber);

            // With a current sequence of 0005 and an initial one of 0000, the search tries 0004,
            // 0003 and so on down to 0000. If there is no 0004 folder but 0003 has an index file,
            // 0003's file is returned.
            for (int i = currentSeqNumber - 1; i >= initialSeqNumber; i--)
            {
                string indexFileName = Extension.GetSpecifiedIndexFile(i.ToString("0000"), currentIndexFile);
                if (string.IsNullOrEmpty(indexFileName))
                {
                    // is there actually a sequence #i anyway?
                    if (Extension.GetListOfAllSequenceFolders(appPath).Keys.Contains(i.ToString("0000")))
                        // there is, but the index file could not be found
                        break;
                }
                else
                    // We have an index file, so this is the predecessor
                    return indexFileName;
            }
            // No index file could be found
            return "";
        }

        // Find circular relationships / inheritance
        private static bool FindCircularRelationships(Dictionary<string, string> d)
        {
            // Treats each value as the key of the next entry and follows the chain from every key,
            // newest first. It returns true as soon as a followed key's value sorts at or after
            // the value that led to it, which covers cycles and self-references.
            foreach (string origKey in d.Keys.Reverse())
            {
                string key = origKey;
                string lastvalue = "";
                do
                {
                    // A key that is not in the dictionary ends this chain, such as a reference to
                    // a sequence that was never read.
                    if (!d.ContainsKey(key))
                        break;
                    lastvalue = d[key];
                    key = lastvalue;
                    // With {"0001":"0002", "0002":"0001"}, starting at "0002" leads to key "0001",
                    // whose value "0002" sorts after "0001", so the result is true. With
                    // {"0001":"0000", "0002":"0001"} each step moves to a smaller value and the
                    // result is false.
                    if (d.ContainsKey(key) && d[key].CompareTo(lastvalue) >= 0)
                        return true;
                } while (d.ContainsKey(key) && !string.IsNullOrEmpty(d[key]));
            }

            return false;
        }

        /// <summary>
        /// MEF fills the imported fields only after construction, so the constructor cannot build
        /// the Extension helper; Initialize does that.
        /// </summary>
        public eVExtension_eCTD_XMLAnalysis2()
            : base()
        {
        }

        #region Initializer
        /// <summary>
        /// (eCTD) XML file analysis initializer.
        /// </summary>
        /// .
        [Export("MethodExport"),
            WorkflowExtensionExport(
                Id = "",
                Category = CATEGORY,
                Subject = SUBJECT,
                Check = "n/a", 
                Parameters = "",
                LicKey = CATEGORY)]
        public void Initialize(string context = null)
        {
            // Builds the shared helper from the imported profile and runtime data. It must run
            // after composition and before any exported check, because every check depends on
            // Extension.
            Extension = new Extension(_profileData, _runtimeData);
        }
        #endregion Initializer
    }
}
