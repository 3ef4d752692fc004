/*
 * Gathers a PDF's outline (bookmark) entries and runs three rule checks over them.
 * GetBookmarksByAction and CheckBookmarkExistence read their parameters and skip ignored or
 * non-.pdf paths. They open the file, or take a document passed in through modParams, and walk its
 * outline via GetBookmarks, then the recursive GetBookmarks2, then ProcessBookmark, which turns
 * each titled item into a LinkInfo with LinkType flags. Per-file lists go into the shared
 * _listBookmarks cache and counts go through UpdateLinkTotals. CheckBookmarkTotalThresholds reads
 * only those shared stores, so it reports on whatever earlier calls on this object have gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Text.RegularExpressions;
using System.ComponentModel.Composition;
using ZALVAVIA.Automator.Globals;
using Zalvavia.YAPP;
using System.Security.Cryptography;

namespace ZALVAVIA.Automator
{
    public partial class WorkflowExtension_PDF
    {
        //#################################################################################
        /// <summary>
        /// Get PDF bookmarks (Declared as RuleException in Xml)
        /// </summary>
        /// <param name="activity">Rule activity</param>
        /// <param name="modParams">Rule parameters</param>
        [Export("MethodExport"), WorkflowExtensionExport(Id = "{92DBAFD4-E47E-4924-89B0-E44D74111918}", Category = "PDF", Subject = "Bookmarks", Check = "Bookmarks, by Action type", Parameters = "pdf,ignore_file_list,show_ignored,action_types,include_encrypted,search_javascript_for,hide_findings,save_result_to", LicKey = "PDF")]
        public void GetBookmarksByAction(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // index picks the implementation whose ActionParameters are read; every GetParam call
            // below also receives modParams, so a value can come from either source.
            int index = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> parameters = activity.Implementations[index].ActionParameters;
            string strFile = Extension.GetParamResolved(P_PDF, parameters, modParams, false);
            string strIgnoredFileList = Extension.GetParam(P_IGNORE_FILE_LIST, parameters, modParams);
            // Used as a case-insensitive regular expression over each bookmark's Action name, or
            // "*" to accept any non-empty action.
            string strActionTypes = Extension.GetParamResolved("action_types", parameters, modParams, false);
            // Defaults to empty, which turns off the JavaScript text filter further down.
            string strJSCodeFilter = Extension.GetParamResolved("search_javascript_for", parameters, modParams, false, "");
            bool showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", parameters, modParams, "false"));
            bool includeEncrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", parameters, modParams, "false"));
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", parameters, modParams, false, "false"));
            string storeResultToVar = Extension.GetParamResolved("save_result_to", parameters, modParams, false, "").Trim();

            // Clearing the output first means an early return leaves an empty string rather than a
            // value from an earlier run.
            if (!string.IsNullOrEmpty(storeResultToVar))
            {
                Extension.SetVariable<string>(storeResultToVar, "");
            }

            // Ignored documents and any path not ending in .pdf (case-insensitive) return here, so
            // they produce neither findings nor XML.
            if (IgnoreThisDocument(activity, index, strFile, strIgnoredFileList, showIgnored) || !strFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            List<LinkInfo> listBookmarks; //List of all bookmarks

            // Only a document opened by this method is closed at the end; one handed in through
            // modParams stays open for the caller.
            bool pdiDocumentLoadedInternally = false;
            PDIDocument pdi = null;

            // The cache is keyed by the resolved path string, so a second rule on the same file
            // reuses the list without opening the PDF, whatever include_encrypted says this time.
            if (_listBookmarks.ContainsKey(strFile))
            {
                //Optimization by caching of the list of bookmarks
                listBookmarks = _listBookmarks[strFile];
            }
            else
            {
                listBookmarks = new List<LinkInfo>();

                // modParams can carry an already opened document under P_PDIDOCUMENT, which is
                // used instead of loading the file again.
                if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
                {
                    if (!File.Exists(strFile))
                    {
                        Logg.Error("File not found:" + strFile);
                        return;
                    }

                    // A null result from TryLoadPDF ends the rule with no finding and no output
                    // beyond the cleared variable.
                    pdi = TryLoadPDF(strFile);
                    if (pdi == null)
                        return;

                    pdiDocumentLoadedInternally = true;
                }
                else
                {
                    pdi = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
                }

                // totalsOnly and deepTreeScan are false, so every titled outline item is turned
                // into a LinkInfo and added to listBookmarks.
                GetBookmarks(strFile, pdi, LinkType.unknown, false, false, ref listBookmarks, includeEncrypted);

                // The document is closed right after the walk because everything below works only
                // on the LinkInfo list; errors from Close are swallowed.
                try
                {
                    if (pdiDocumentLoadedInternally)
                        pdi.Close();
                }
                catch { }

                // Runs before the per-entry updates and also when the list is empty, so a PDF
                // without bookmarks is still registered in the cache.
                AddFileToCachedBookmarkList(strFile);
                foreach (LinkInfo l in listBookmarks)
                {
                    UpdateCachedBookmarkList(strFile, l);
                }
            }

            // The result XML has one "root" element; AddLinkToVar adds each matching bookmark
            // beneath it.
            XmlDocument xml = new XmlDocument();
            xml.AppendChild(XmlHelper.Child(xml, "root", ""));
            

            foreach (LinkInfo actInfo in listBookmarks)
            {
                // A bookmark with an empty Action never matches, not even with "*".
                bool isMatch = false;

                if (!string.IsNullOrEmpty(actInfo.Action))
                {
                    // Regex.IsMatch looks for a match anywhere, so "GoTo" also matches "GoToR". An
                    // invalid pattern throws here; it is logged and that bookmark counts as not
                    // matching, and the same happens again for each later bookmark.
                    try
                    {
                        if (strActionTypes.Equals("*"))
                        {
                            isMatch = true;
                        }
                        else if (Regex.IsMatch(actInfo.Action, strActionTypes, RegexOptions.IgnoreCase))
                        {
                            isMatch = true;
                        }
                    }
                    catch (Exception Exc)
                    {
                        Logg.Exc(Exc);
                    }
                }

                if (isMatch)
                {
                    #region Possible JS code filter
                    // The filter is a case-sensitive substring test on JSCode. With filter
                    // "app.alert", only bookmarks whose stored action text contains it stay, and
                    // any bookmark without JSCode is dropped.
                    if (!string.IsNullOrEmpty(strJSCodeFilter))
                    {
                        if (string.IsNullOrEmpty(actInfo.JSCode) || !actInfo.JSCode.Contains(strJSCodeFilter))
                        {
                            continue;
                        }
                    }
                    #endregion

                    // The finding receives the file, the slash-joined title path and the action
                    // name.
                    if (!hideFindings)
                        Extension.Finding(activity, index, "Bookmarks with specified action type(s)", false, new string[] { strFile, actInfo.Name, actInfo.Action });
                    
                    if (!string.IsNullOrEmpty(storeResultToVar))
                    {
                        AddLinkToVar(xml, actInfo, true);
                    }
                }
            }

            // The named variable ends up holding the name of a second variable, and the XML goes
            // there. With save_result_to "res", res becomes "res_" and res_ holds
            // "<root>...</root>".
            if (!string.IsNullOrEmpty(storeResultToVar))
            {
                Extension.SetVariable<string>(storeResultToVar, storeResultToVar + "_");
                Extension.SetVariable<string>(storeResultToVar + "_", xml.OuterXml);
            }


            // When the list came from the cache, pdi is still null and the flag false, so nothing
            // is closed.
            try
            {
                if (pdiDocumentLoadedInternally)
                    pdi.Close();
            }
            catch { }
        }

        
        //#################################################################################
        /// <summary>
        /// Check Bookmark threshold limit for a PDF (Declared as RuleException in Xml)
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="modParams"></param>
        [Export("MethodExport"), WorkflowExtensionExport(Id = "{5701F5F3-62D1-4B95-BB2A-2D6DE7B6BB12}", Category = "PDF", Subject = "Bookmarks", Check = "Bookmark totals", Parameters = "link_type,threshold,save_result_to,hide_findings", LicKey = "PDF")]
        public void CheckBookmarkTotalThresholds(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Same parameter lookup as the other rules, but no file is opened; the check works
            // only on totals and lists gathered by earlier calls.
            int index = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> parameters = activity.Implementations[index].ActionParameters;
            string linkType = Extension.GetParamResolved(P_LINK_TYPE, parameters, modParams, false);
            string strThreshold = Extension.GetParamResolved(P_THRESHOLD, parameters, modParams, false);
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", parameters, modParams, false, "false"));
            string storeResultToVar = Extension.GetParamResolved("save_result_to", parameters, modParams, false, "");

            // Preset to "0" so the variable reads zero whenever the threshold is not exceeded.
            if (!string.IsNullOrEmpty(storeResultToVar))
            {
                Extension.SetVariable<string>(storeResultToVar, "0");
            }

            // A non-numeric threshold leaves -1. Any count of zero or more then exceeds it, so
            // even 0 bookmarks gives a finding with "0".
            int threshold = -1;

            if (Misc.IsNumeric(strThreshold))
            {
                threshold = int.Parse(strThreshold);
            }

            // On failure Enum.TryParse writes the enum's zero value into tp, replacing notset.
            // Which branch runs below then depends on whether notset is that value. It also
            // accepts comma-separated flag names such as "broken, corrupt".
            LinkType tp = LinkType.notset;
            Enum.TryParse(linkType, out tp);

            // Adds a one-line note to the report when baseline optimisation is on and a previous
            // cache exists, unless findings are hidden.
            if (_runtimeData.Get<bool>("r_baseline_optimization_enabled", false) && _runtimeData.Get<XmlDocument>("r_baseline_optimization_previous_cache", null) != null && !hideFindings)
                Extension.Info(activity, index, "Attention!", true, new string[] { Globals.I18N.L10N("i18n_txt_rpt_baseline_note") });

            long num = 0;
            // Without a link type the stored grand total is compared; with one, matching entries
            // are counted in the bookmark cache.
            if (tp.Equals(LinkType.notset))
            {
                #region Simple total bookmark check

                try
                {
                    // Reads the first counter stored under the "#" key. If that key is missing,
                    // the dictionary throws, the error is logged, and no finding or value is set.
                    if (_linkTotals["#"][0] > threshold)
                    {
                        if (!hideFindings)
                            Extension.Finding(activity, index, Globals.I18N.L10N("i18n_txt_rpt_pdf_total"), false, new string[] { _linkTotals["#"][0].ToString() });

                        if (!string.IsNullOrEmpty(storeResultToVar))
                        {
                            Extension.SetVariable<string>(storeResultToVar, _linkTotals["#"][0].ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logg.Error("Error getting bookmark totals");
                    Logg.Exc(ex);
                }

                #endregion
            }
            else
            {
                #region Advanced bookmark check

                num = 0;
                
                // Counts over every file in _listBookmarks, not over one PDF. Any shared flag
                // counts, so with tp = broken|corrupt an entry carrying both still adds only 1.
                foreach (KeyValuePair<string, List<LinkInfo>> pair in _listBookmarks)
                {
                    foreach (LinkInfo inf in pair.Value)
                    {
                        if ((inf.LinkType & tp) != 0)
                        {
                            num++;
                        }
                    }
                }

                // The comparison is strict: with threshold 5, exactly 5 matching entries produce
                // nothing.
                if (num > threshold)
                {
                    if (!hideFindings)
                        Extension.Finding(activity, index, Globals.I18N.L10N("i18n_txt_rpt_pdf_total"), false, new string[] { num.ToString() });

                    if (!string.IsNullOrEmpty(storeResultToVar))
                    {
                        Extension.SetVariable<string>(storeResultToVar, num.ToString());
                    }
                }
                #endregion
            }
        }

        //#################################################################################
        /// <summary>
        /// Check if a PDF has bookmarks (Declared as RuleException in Xml)
        /// </summary>
        /// <param name="activity">Rule activity</param>
        /// <param name="modParams">Rule parameters</param>
        [Export("MethodExport"), WorkflowExtensionExport(Id = "{90D72EC9-7EB9-4E91-89CE-D7FED2AD36C7}", Category = "PDF", Subject = "Misc", Check = "Bookmarks existence", Parameters = "pdf,ignore_file_list,page_threshold,bookmarks_min_count,show_ignored,include_encrypted,hide_findings,save_result_to,report_text", LicKey = "PDF")]
        public void CheckBookmarkExistence(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            int index = Extension.GetActionParamsIndex(activity, modParams);
            Dictionary<string, ActionParam> parameters = activity.Implementations[index].ActionParameters;
            string strFile = Extension.GetParamResolved(P_PDF, parameters, modParams, false);
            string strIgnoredFileList = Extension.GetParam(P_IGNORE_FILE_LIST, parameters, modParams);
            string strPageThreshold = Extension.GetParamResolved("page_threshold", parameters, modParams, false);
            string strBookmarksMinCount = Extension.GetParamResolved("bookmarks_min_count", parameters, modParams, false);
            bool showIgnored = Misc.BoolFromString(Extension.GetParam("show_ignored", parameters, modParams, "false"));
            bool includeEncrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", parameters, modParams, "false"));
            bool hideFindings = Misc.BoolFromString(Extension.GetParamResolved("hide_findings", parameters, modParams, false, "false"));
            string storeResultToVar = Extension.GetParamResolved("save_result_to", parameters, modParams, false, "").Trim();
            string reportText = Extension.GetParamResolved("report_text", parameters, modParams, false, "").Trim();

            if (!string.IsNullOrEmpty(storeResultToVar))
            {
                Extension.SetVariable<string>(storeResultToVar, "");
            }

            // Only documents with more pages than this default of 10 are judged; an 8-page PDF
            // without an outline gives no finding.
            int pageThreshold = 10;

            if (Misc.IsNumeric(strPageThreshold))
                pageThreshold = int.Parse(strPageThreshold);


            if (Misc.IsNumeric(strBookmarksMinCount))
            {
                int.Parse(strBookmarksMinCount);
            }

            // Ignored and non-.pdf paths return before any file access.
            if (IgnoreThisDocument(activity, index, strFile, strIgnoredFileList, showIgnored) || !strFile.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            // Test runs stop after the ignore check and never open the file.
            if (activity.IsTest)
                return;

            List<LinkInfo> listBookmarks; 

            bool pdiDocumentLoadedInternally = false;
            PDIDocument pdi = null;

            // Unlike GetBookmarksByAction, the document is opened even when the file is already
            // cached, because HasOutline and PageCount are read from it below.
            listBookmarks = new List<LinkInfo>();

            if (modParams == null || !modParams.ContainsKey(P_PDIDOCUMENT))
            {
                if (!File.Exists(strFile))
                {
                    Logg.Error("File not found:" + strFile);

                    if (!string.IsNullOrEmpty(storeResultToVar))
                    {
                        // The leading "!" marks this value as an error text, unlike the normal
                        // results set further down.
                        Extension.SetVariable<string>(storeResultToVar, "!File not found.");
                    }

                    return;
                }

                pdi = TryLoadPDF(strFile);
                if (pdi == null)
                    return;

                pdiDocumentLoadedInternally = true;
            }
            else
            {
                pdi = (PDIDocument)modParams[P_PDIDOCUMENT].Value;
            }

            // The walk runs only on a cache miss; the cached list feeds the internal-link test
            // below.
            if (!_listBookmarks.ContainsKey(strFile))
            {
                GetBookmarks(strFile, pdi, LinkType.unknown, false, false, ref listBookmarks, includeEncrypted);
                
                AddFileToCachedBookmarkList(strFile);
                foreach (LinkInfo l in listBookmarks)
                {
                    UpdateCachedBookmarkList(strFile, l);
                }
            }

            if (pdi != null)
            {
                // With no outline and too many pages, the output becomes "no bookmarks|" plus the
                // page count, such as "no bookmarks|42".
                if (!pdi.HasOutline() && pdi.PageCount > pageThreshold)
                {
                    if (!string.IsNullOrEmpty(storeResultToVar))
                    {
                        Extension.SetVariable<string>(storeResultToVar, "no bookmarks|" + pdi.PageCount);
                    }

                    // At most one of these two findings fires: report_text, when given, replaces
                    // the page count as the second argument.
                    if (!hideFindings && string.IsNullOrEmpty(reportText))
                    {
                        Extension.FindingPDF(activity, index, strFile, activity.Implementations[index].ReportSubjectI18N, true, new string[] { strFile, pdi.PageCount.ToString() });
                    }

                    if (!hideFindings && !string.IsNullOrEmpty(reportText))
                    {
                        Extension.FindingPDF(activity, index, strFile, activity.Implementations[index].ReportSubjectI18N, true, new string[] { strFile, reportText });
                    }
                }
                else if (pdi.HasOutline() && pdi.PageCount > pageThreshold)
                {
                    // With an outline present, the file passes only if at least one cached entry
                    // has IsInternalLink set. An outline with no titled items, or an encrypted
                    // file read without include_encrypted, leaves the list empty and is reported
                    // as "only external bookmarks".
                    bool hasInternalBookmarkInPDF = false;
                    foreach (LinkInfo inf in _listBookmarks[strFile])
                    {
                        if (inf.IsInternalLink)
                        {
                            hasInternalBookmarkInPDF = true;
                            break;
                        }
                    }

                    if (!hasInternalBookmarkInPDF)
                    {
                        if (!string.IsNullOrEmpty(storeResultToVar))
                        {
                            Extension.SetVariable<string>(storeResultToVar, "only external bookmarks");
                        }

                        if (!hideFindings && string.IsNullOrEmpty(reportText))
                        {
                            Extension.FindingPDF(activity, index, strFile, "Bookmarks exist, but all of them are external ones", true, new string[] { strFile, pdi.PageCount.ToString() });
                        }

                        if (!hideFindings && !string.IsNullOrEmpty(reportText))
                        {
                            Extension.FindingPDF(activity, index, strFile, activity.Implementations[index].ReportSubjectI18N, true, new string[] { strFile, reportText });
                        }
                    }
                }
            }

            // A document taken from modParams is left open here.
            try
            {
                if (pdiDocumentLoadedInternally)
                    pdi.Close();
            }
            catch { }
        }

        //###########################################################################
        /// <summary>
        /// Processes all outlines within a specified link
        /// </summary>
        /// <param name="strFile">Full path to file</param>
        /// <param name="inputPDF">Input PDF document</param>
        /// <param name="typesToLookFor">LinkType flag for outlines/bookmarks to look for</param>
        /// <param name="totalsOnly">Shows is method is to get link totals or get link details</param>
        /// <param name="deepTreeScan">Defines is a page/link is to be tested on its existance (slow)</param>
        /// <param name="listBookmarks">Reference to list that is used to store all bookmarks</param>
        /// <param name="includeEncrypted">Found bookmarks in encrypted files are reported too</param>
        private void GetBookmarks(string strFile, PDIDocument inputPDF, LinkType typesToLookFor, bool totalsOnly, bool deepTreeScan, ref List<LinkInfo> listBookmarks, bool includeEncrypted = false)
        {
            // Encrypted documents are logged. Unless includeEncrypted is set, listBookmarks comes
            // back unchanged, so callers cache an empty list for the file.
            if (inputPDF.Encrypted)
            {
                Logg.Info("GetBookmarks(): Document is encrypted:" + strFile);
                if (!includeEncrypted)
                    return;
            }

            // The walk starts at the catalog's Outlines dictionary. That root has no Title, so it
            // is not counted itself, but its children are walked.
            PDObject item = inputPDF.Navigator.GetObject("/Catalog/Outlines"); // The root of all outlines
            if (!item.IsNull())
            {
                // Starting empty keeps a separator off the front of top-level titles.
                string fullTitle = "";
                GetBookmarks2(strFile, inputPDF, item, typesToLookFor, totalsOnly, deepTreeScan, fullTitle, ref listBookmarks);
            }
        }

        //###########################################################################
        /// <summary>
        /// Processes all outlines within a specified link
        /// </summary>
        /// <param name="inputPDF">Input PDF document</param>
        /// <param name="item">Item that contains bookmark</param>
        /// <param name="typesToLookFor">LinkType flag for outlines/bookmarks to look for</param>
        /// <param name="totalsOnly">Shows is method is to get link totals or get link details</param>
        /// <param name="deepTreeScan">Defines is a page/link is to be tested on its existance (slow)</param>
        /// <param name="fullTitle">Full title of the bookmark (includes parent bookmakr names too)</param>
        /// <param name="listBookmarks">Reference to list that is used to store all bookmarks</param>
        private void GetBookmarks2(string strFile, PDIDocument inputPDF, PDObject item, LinkType typesToLookFor, bool totalsOnly, bool deepTreeScan, string fullTitle, ref List<LinkInfo> listBookmarks)
        {
            // A non-dictionary item ends this branch, along with any children it might have had.
            if (!item.IsDict())
                return;

            PDObject title = item.GetDict().Lookup("Title");
            if (title.IsString())
            {
                string bookmarkStr = "";

                // If decoding the title fails, the item is still counted and processed, with an
                // empty title segment.
                try
                {
                    bookmarkStr = title.GetUnicodeString();
                }
                catch { }

                if (bookmarkStr == null)
                    bookmarkStr = "";

                // A parent "Chapter 1" with child "Intro" gives "Chapter 1/ Intro". fullTitle is a
                // by-value string, so each sibling starts again from the parent's path.
                fullTitle = fullTitle + (string.IsNullOrEmpty(fullTitle) ? "" : "/ ") + bookmarkStr;

                // Every titled item adds 1 to the file's first counter, whether or not details are
                // collected.
                UpdateLinkTotals(strFile, 1, 0);
                if (!totalsOnly)
                {
                    ProcessBookmark(strFile, inputPDF, item, fullTitle, typesToLookFor, deepTreeScan, ref listBookmarks);
                }
            }

            // LookupNF keeps the entries as references, so their object number and generation can
            // be compared with Last in the loop.
            PDObject First = item.GetDict().LookupNF("First");
            PDObject Last = item.GetDict().LookupNF("Last");
            
            // Children are walked only when both First and Last are present.
            if (!First.IsNull() && !Last.IsNull())
            {
                PDObject childRef = First;

                // The sibling chain is followed through Next. It stops when Next is not a
                // reference, when a child is not a dictionary, or after the child whose reference
                // equals Last.
                while (childRef.IsRef())
                {
                    PDObject child = inputPDF.Navigator.GetObject(childRef.GetRef().Num, childRef.GetRef().Gen);
                    if (!child.IsDict())
                        break;

                    GetBookmarks2(strFile, inputPDF, child, typesToLookFor, totalsOnly, deepTreeScan, fullTitle, ref listBookmarks);
                    // A reference matches Last only when both Num and Gen are equal.
                    if (childRef.GetRef().Num == Last.GetRef().Num && childRef.GetRef().Gen == Last.GetRef().Gen)
                        break;

                    childRef = child.GetDict().LookupNF("Next");
                }
            }
        }

        //#########################################################################
        /// <summary>
        /// Process and parse a specified bookmark
        /// </summary>
        /// <param name="link"></param>
        /// <param name="strTitle"></param>
        /// <param name="listBookmarks"></param>
        private void ProcessBookmark(string file, PDIDocument inputPDF, PDObject link, string strTitle, LinkType typesToLookFor, bool deepTreeScan, ref List<LinkInfo> listBookmarks)
        {
            #region Grab Action / Destination etc

            // Every value comes from the document's Navigator relative to the object under
            // /ActionEx. Later steps test each object's kind (IsNull, IsString, IsName, IsInt)
            // before reading it.
            PDObject linkDict = inputPDF.Navigator.GetObject("/ActionEx", link);
            PDObject docFile = inputPDF.Navigator.GetObject("/Destfile", linkDict);
            PDObject actionKind = inputPDF.Navigator.GetObject("/Actionkind", linkDict);
            PDObject docURI = inputPDF.Navigator.GetObject("/URI", linkDict);
            PDObject docDestinationName = inputPDF.Navigator.GetObject("/Destination", linkDict);
            PDObject docDestname = inputPDF.Navigator.GetObject("/Destname", linkDict);
            PDObject docDestpage = inputPDF.Navigator.GetObject("/Destpage", linkDict);
            PDObject docFileRaw = inputPDF.Navigator.GetObject("/DestfileRaw", linkDict);

            #endregion

            string hrefFilteredClean = "";
            // Counts as internal when Destination is a 5-element array whose fifth element is null
            // or a number no greater than 0. A fifth element of 0 qualifies; 3 does not.
            bool isInternalLink = docDestinationName.IsArray(5) && (docDestinationName.GetArray().Get(4).IsNull() || (docDestinationName.GetArray().Get(4).IsNum() && docDestinationName.GetArray().Get(4).GetNum() <= 0));

            // A GoToR with a name or string destination and any Launch action also count as
            // internal for this local flag. It only decides noinheritzoom below and is never
            // stored on the entry.
            isInternalLink |= (docDestname.IsName() || docDestname.IsString()) && !actionKind.IsNull() && actionKind.GetName().Equals("GoToR");

            if (!actionKind.IsNull())
                isInternalLink |= actionKind.GetName().Equals("Launch");

            LinkInfo actInfo = new LinkInfo(0, "", LinkType.notset, 0, "", "", false, "", "", "", "");

            // noinheritzoom is set up front; later branches for unknown, web, media, JavaScript
            // and inactive entries clear it again.
            if (!isInternalLink)
            {
                actInfo.LinkType |= LinkType.noinheritzoom; //If not internal link, it cannot inherit parents zoom setting
            }

            #region More Action/Destination grabbing code

            // DestRaw takes the raw file destination when it can be read; otherwise it keeps the
            // constructor's value until the fallbacks near the end.
            try
            {
                actInfo.DestRaw = docFileRaw.GetUnicodeString();
            }
            catch { }


            if (!actionKind.IsNull()) //Done for action
            {
                try
                {
                    // Tests the printed /A dictionary text. A /Next that is not "/Next[]" once
                    // spaces are removed sets multiaction, and "/NewWindow true" sets newwindow.
                    // Both depend on the exact text produced by ToString.
                    string linkDictAsStr = inputPDF.Navigator.GetObject("/A", link).ToString();
                    if (linkDictAsStr.Contains("/Next") && !linkDictAsStr.Replace(" ", "").Contains("/Next[]"))
                    {
                        actInfo.LinkType |= LinkType.multiaction;
                    }

                    if (linkDictAsStr.Contains("/NewWindow true"))
                    {
                        actInfo.LinkType |= LinkType.newwindow;
                    }
                }
                catch { }
                
                try
                {
                    actInfo.Action = actionKind.GetName();
                }
                catch { }

                // An action kind with no action object is only marked inactive; no target is
                // classified.
                if (linkDict.IsNone())
                {
                    actInfo.LinkType |= LinkType.inactive;
                    
                }
                else
                {
                    // A file target is resolved against the source PDF's folder unless it is
                    // rooted. For C:\docs\a.pdf with target "sub\b.pdf", BuildFullPath receives
                    // C:\docs and "sub\b.pdf".
                    if (docFile.IsString())
                    {
                        actInfo.Target = docFile.GetUnicodeString();
                        if (actInfo.Target == null)
                            actInfo.Target = "";

                        actInfo.TargetFile = actInfo.Target;

                        try
                        {
                            if (Path.IsPathRooted(actInfo.Target))
                            {
                                actInfo.LinkType |= LinkType.rooted; 
                                hrefFilteredClean = actInfo.Target;
                            }
                            else
                                hrefFilteredClean = Extension.BuildFullPath(new FileInfo(file).DirectoryName, actInfo.Target, false);
                        }
                        catch
                        {
                            // If either path call throws, the entry is stored as unknown and
                            // returned at once. It then misses the Name, IsInternalLink, DestName
                            // and FullTargetPath steps at the end of the method.
                            if ((actInfo.LinkType & LinkType.rooted) == LinkType.rooted)   //Unset
                                actInfo.LinkType = actInfo.LinkType - (int)LinkType.rooted;

                            actInfo.LinkType |= LinkType.unknown;
                            if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                                actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;

                            listBookmarks.Add(actInfo);
                            return;
                        }
                    }


                    // GoTo marks an in-document link and reads its page. GoToR and Launch go on to
                    // check the target file and classify its location.
                    switch (actionKind.GetName())
                    {
                        case "GoTo":
                            actInfo.LinkType |= LinkType.idoc;
                            try
                            {
                                actInfo.DestPage = docDestpage.GetInt();
                            }
                            catch { }

                            break;
                        case "GoToR":
                        case "Launch":
                            try
                            {
                                actInfo.DestPage = docDestpage.GetInt();
                            }
                            catch { }

                            // A missing target that is not a web or mail address becomes broken,
                            // and an existing one is checked for corruption. An action without a
                            // file target keeps hrefFilteredClean empty and goes through these
                            // same tests.
                            if (!Extension.FileExists(hrefFilteredClean))
                            {
                                if (!IsWebLinkOrEMail(hrefFilteredClean))
                                    actInfo.LinkType |= LinkType.broken;
                            }
                            else if (IsCorruptedPDF(hrefFilteredClean, true))
                            {
                                actInfo.LinkType |= LinkType.corrupt;
                            }

                            // Location classes are tried in order and the first match wins:
                            // sequence folder (iseq), application folder (iapp), the folder above
                            // it (xapp), web or mail (extwww), then anything else (extother).
                            if (Extension.IsFileInContextFolder(hrefFilteredClean, Extension.GetVariable<string>("r_sequence_path_backslash", "???"), false))
                            {
                                actInfo.LinkType |= LinkType.iseq;
                            }
                            else if (Extension.IsFileInContextFolder(hrefFilteredClean, Extension.GetVariable<string>("r_app_path", "???"), false))
                            {
                                actInfo.LinkType |= LinkType.iapp;
                            }
                            else
                            {
                                // "???" is what an unset variable returns. A trailing backslash is
                                // removed so GetParent goes up one level: "C:\app\" becomes
                                // "C:\app", and "C:\" is checked. Any error keeps appDir
                                // unchanged.
                                string appDir = Extension.GetVariable<string>("r_app_path", "???");

                                try //Check if one directory step higher
                                {
                                    if (appDir.EndsWith(@"\"))
                                        appDir = appDir.Substring(0, appDir.Length - 1);

                                    appDir = Directory.GetParent(appDir).ToString();
                                }
                                catch { }

                                if (Extension.IsFileInContextFolder(hrefFilteredClean, appDir, false))
                                {
                                    actInfo.LinkType |= LinkType.xapp;
                                }
                                else if (IsWebLinkOrEMail(hrefFilteredClean))
                                {
                                    actInfo.LinkType |= LinkType.extwww;
                                }
                                else
                                {
                                    if (hrefFilteredClean != null)
                                        actInfo.LinkType |= LinkType.extother;
                                }
                            }
                           
                            break;
                        case "URI":
                        case "Movie":
                            // URI and Movie targets are always classed extwww. Rootedness is
                            // tested only when the decoded text is not null.
                            actInfo.Target = docURI.GetUnicodeString();

                            try
                            {
                                if (actInfo.Target != null)
                                {
                                    try
                                    {
                                        if (Path.IsPathRooted(actInfo.Target))
                                            actInfo.LinkType |= LinkType.rooted;
                                    }
                                    catch
                                    {

                                    }
                                }

                                actInfo.LinkType |= LinkType.extwww;
                                if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                                    actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                            }
                            catch
                            {
                                actInfo.LinkType |= LinkType.unknown;
                                if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                                    actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                            }

                            break;
                        case "JavaScript":
                            // The whole /A text becomes JSCode, which is what the
                            // search_javascript_for filter in GetBookmarksByAction searches.
                            string linkDictAsStr = inputPDF.Navigator.GetObject("/A", link).ToString();
                            actInfo.Action = "JavaScript";
                            actInfo.JSCode = linkDictAsStr;
                            actInfo.LinkType |= LinkType.unknown;
                            if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                            {
                                actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                            }
                            break;
                        // Every other named action kind is stored as unknown, with its name as
                        // Action.
                        default:
                            actInfo.LinkType |= LinkType.unknown;
                            if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                                actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                            break;
                    }
                }
               
            }
            else //Simple A actions to be done
            {
                // Without an action kind, the printed /A entry decides. The tests are ordered, so
                // text containing both "JavaScript" and "Sound" is treated as JavaScript. Empty
                // text or "null" leaves the entry inactive.
                bool hasActualAction = false;

                try
                {
                    string linkDictAsStr = link.GetDict().Lookup("A").ToString();

                    if (linkDictAsStr.Contains("JavaScript"))
                    {
                        actInfo.Action = "JavaScript";
                        hasActualAction = true;
                        actInfo.JSCode = linkDictAsStr;
                        actInfo.LinkType |= LinkType.unknown;
                        if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                        {
                            actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                        }
                    }
                    else if (linkDictAsStr.Contains("Sound"))
                    {
                        hasActualAction = true;
                        actInfo.Action = linkDictAsStr;
                        actInfo.LinkType |= LinkType.media;
                        if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                        {
                            actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                        }
                    }
                    else if (linkDictAsStr.Contains("GoTo3DView"))
                    {
                        hasActualAction = true;
                        actInfo.Action = linkDictAsStr;
                        actInfo.LinkType |= LinkType.media;
                        if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                        {
                            actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                        }
                    }
                    else if (!string.IsNullOrEmpty(linkDictAsStr) && !linkDictAsStr.Equals("null"))
                    {
                        hasActualAction = true;
                        actInfo.Action = linkDictAsStr;
                        actInfo.LinkType |= LinkType.unknown; 
                        if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                            actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                    }
                }
                catch
                {
                }

                if (!hasActualAction)
                {
                    actInfo.LinkType |= LinkType.inactive;
                    if ((actInfo.LinkType & LinkType.noinheritzoom) == LinkType.noinheritzoom)
                        actInfo.LinkType = actInfo.LinkType - (int)LinkType.noinheritzoom;
                }
            }

            // For GoTo, Target is set to "(internal)" when Destpage is an integer, or to
            // "(broken)" with the broken flag; either replaces any earlier Target.
            if (!actionKind.IsNull() && actionKind.GetCmd().Equals("GoTo"))
            {
                docFile = inputPDF.Navigator.GetObject("/Destpage", linkDict);
                if (docFile.IsInt())
                {
                    actInfo.Target = "(internal)";
                }
                else
                {
                    actInfo.Target = "(broken)";
                    actInfo.LinkType |= LinkType.broken;
                }
            }
            #endregion

            actInfo.Name = strTitle;

            try //Copy target/destination file regardless of LinkType
            {
                // DestRaw falls back first to TargetFile and then to Target. A GoTo without a raw
                // destination therefore ends with DestRaw "(internal)" or "(broken)".
                if (string.IsNullOrEmpty(actInfo.DestRaw))
                {
                    actInfo.DestRaw = actInfo.TargetFile;
                }
                

            }
            catch { }

            try //Copy target page
            {
                if (string.IsNullOrEmpty(actInfo.DestRaw))
                {
                    actInfo.DestRaw = actInfo.Target;
                }
            }
            catch { }


            // The stored IsInternalLink is true only for GoTo or a missing action name, so GoToR
            // and Launch entries stay external here. CheckBookmarkExistence relies on this field.
            if (actionKind == null || actionKind.GetName() == null || actionKind.GetName().Equals("GoTo"))
            {
                actInfo.IsInternalLink = true;
            }

            // DestName keeps the printed name or string, which TestLinkDestination then looks up
            // as a named destination.
            if (docDestname != null && (docDestname.IsName() || docDestname.IsString()))
            {
                actInfo.DestName = docDestname.ToString();
            }

            // Empty for entries without a file target, such as GoTo, URI or actions found only
            // through the /A text.
            actInfo.FullTargetPath = hrefFilteredClean;
            listBookmarks.Add(actInfo);
        }

        //###########################################################################
        /// <summary>
        /// Checks is a web address or a path
        /// </summary>
        /// <param name="address">Address</param>
        /// <returns></returns>
        private bool IsWebLinkOrEMail(string address)
        {
            lock (ThisLock)
            {
                try
                {
                    string webLinkPattern = Extension.GetVariable<string>("r_weblink_pattern", "^(?i)https://|^(?i)http://|[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.(?:[a-zA-Z]{2}|(?i)com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)$|^(?i)file://");
                    Regex r = new Regex(webLinkPattern);

                    Match m = r.Match(address);
                    if (m.Success)
                    {
                        return true;
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        //#######################################################################
        /// <summary>
        /// Checks physical destination. For DeepScan and ExactPageScan
        /// </summary>
        /// <param name="inputPDF"></param>
        /// <param name="inf"></param>
        /// <returns></returns>
        private bool TestLinkDestination(string docFullName, LinkInfo inf, PDIDocument inputPDF, bool deepTreeScan)
        {
            // True here means there is nothing more to test: already-broken links, links outside
            // idoc, iapp and iseq, and non-PDF targets return true without opening anything.
            if ((inf.LinkType & LinkType.broken) == LinkType.broken)
                return true;

            if ((inf.LinkType & LinkType.iapp) != LinkType.iapp && (inf.LinkType & LinkType.iseq) != LinkType.iseq && (inf.LinkType & LinkType.idoc) != LinkType.idoc)
                return true;

            if (!string.IsNullOrEmpty(inf.FullTargetPath) && !inf.FullTargetPath.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            else if (!string.IsNullOrEmpty(inf.FullTargetPath) || (!inf.IsInternalLink)) //Bad link
            {
                if (!Extension.FileExists(inf.FullTargetPath))
                    return true;
            }
           
            
            PDIDocument pdiDoc = null;

            try
            {
                // Internal entries are checked against the source document; others are fetched
                // through GetPDIDocumenFromCache.
                if (inf.IsInternalLink)
                {
                    //Always look in the OriginalPDF and never in the target one!
                    pdiDoc = inputPDF;
                }
                else
                {
                    pdiDoc = GetPDIDocumenFromCache(inf.FullTargetPath);
                }

                // A named destination takes precedence. A lookup result of -1 is turned into an
                // exception, so it ends in the catch and returns false.
                if (!string.IsNullOrEmpty(inf.DestName))
                {
                    if (pdiDoc.GetPageFromNamedDestination(inf.DestName) == -1)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
                else if (deepTreeScan)
                {
                    pdiDoc.GetPage(inf.DestPage);
                }
                else if (pdiDoc.PageCount < inf.DestPage + 1)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                // Every failure ends here, including a null pdiDoc, whose first member call
                // throws.
                return false;
            }
        }
       
    }
}
