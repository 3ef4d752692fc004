/*
 * Three exported workflow checks verify that VNeeS table-of-contents PDFs reference the files they
 * should through hyperlinks or bookmarks, and report each missing, unexpected or add-info
 * reference through Extension.FindingPDF. Each check reads its parameters from the activity
 * implementation chosen by Extension.GetActionParamsIndex. It then takes a ToC's hyperlinks and
 * bookmarks from the _listHyperlinks and _listBookmarks caches, keyed by file path, or loads the
 * PDF and pushes every extracted item back into those caches. References are compared with files
 * on disk as lowercased full paths built by Extension.BuildFullPath and passed through SystemPath.
 * Check_VNeeS_011_CTD appends each module ToC it finds to the runtime value r_m2_m3_tocsies.
 * Check_VNeeS_011 reads that value when its toc_file is empty, so that branch only sees module
 * ToCs recorded by an earlier CTD run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using Zalvavia.YAPP;

using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;


namespace ZALVAVIA.Automator
{
    public partial class WorkflowExtension_PDF
    {
        /// <summary>
        /// Check if PDF file has correct references (Hyperlinks and Bookmarks as per the rules described in VNeeS 0.10)
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="toc_file"></param>
        /// <param name="forbid_links_to_add_info">when true, check if there are links and references to files in add-info directory even though they are not allowed</param>
        /// <param name="strict_nees_mode">when true, assume that ALL links must point to ToC pdf file</param>
        /// <param name="ignore_file_list">when set, ignore missing link references to these file names</param>
        /// <param name="include_encrypted">when true, parse encrypted files</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{16E269BF-6198-4698-8005-0A70ADF1A5E1}",
            Category = "PDF", Subject = "Tables of Contents",
            Check = "Main TOC references (VNeeS_010 2.3)",
            Parameters = "toc_file,strict_nees_mode,ignore_file_list,forbid_links_to_add_info,include_encrypted",
            LicKey = "PDF")]
        public void Check_VNeeS_010(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // get action name with index
            int idx = Extension.GetActionParamsIndex(activity, modParams); // get the index of resolved params

            // Parameters come from the implementation at idx, with modParams passed to every
            // lookup. Each flag is given the string "false" as its fallback before
            // Misc.BoolFromString turns it into a bool.
            Dictionary<string, ActionParam> parameters = activity.Implementations[idx].ActionParameters;
            string toc_file = Extension.GetParamResolved("toc_file", parameters, modParams, false);
            bool strict_nees_mode = Misc.BoolFromString(Extension.GetParamResolved("strict_nees_mode", parameters, modParams, false, "false"));
            string ignore_file_list = Extension.GetParam(P_IGNORE_FILE_LIST, parameters, modParams, "");
            bool forbid_links_to_add_info = Misc.BoolFromString(Extension.GetParamResolved("forbid_links_to_add_info", parameters, modParams, false, "false"));
            // include_encrypted is only passed on to GetHyperlinks and GetBookmarks below, which
            // decide whether encrypted files are parsed.
            bool include_encrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", parameters, modParams, "false"));

            // exit when file doesn't exist
            if (!File.Exists(toc_file))
                return;

            // Everything below is anchored on the ToC's own folder: expected part ToCs are looked
            // up under it, link targets are resolved against it, and it is stripped from paths in
            // finding messages.
            string path = new FileInfo(toc_file).DirectoryName;

            // get list of files that should be referenced (either bookmarks or links)
            List<string> targetFiles = new List<string>();
            // A part ToC becomes an expected target only when it exists, so a sequence without,
            // say, a p5 folder gets no missing-link finding for p5. Entries are stored through
            // SystemPath and lowercased because the link paths compared against them below are
            // built the same way.
            if (File.Exists(Path.Combine(path, @"p1\p1-toc.pdf"))) 
                targetFiles.Add(Path.Combine(path, SystemPath(@"p1\p1-toc.pdf")).ToLower());
            if (File.Exists(Path.Combine(path, @"p2\p2-toc.pdf")))
                targetFiles.Add(Path.Combine(path, SystemPath(@"p2\p2-toc.pdf")).ToLower());
            if (File.Exists(Path.Combine(path, @"p3\p3-toc.pdf")))
                targetFiles.Add(Path.Combine(path, SystemPath(@"p3\p3-toc.pdf")).ToLower());
            if (File.Exists(Path.Combine(path, @"p3\3e-gmo\p3e-toc.pdf"))) // 3E GMO
                targetFiles.Add(Path.Combine(path, SystemPath(@"p3\3e-gmo\p3e-toc.pdf")).ToLower());
            if (File.Exists(Path.Combine(path, @"p4\p4-toc.pdf")))
                targetFiles.Add(Path.Combine(path, SystemPath(@"p4\p4-toc.pdf")).ToLower());
            if (File.Exists(Path.Combine(path, @"p5\p5-toc.pdf")))
                targetFiles.Add(Path.Combine(path, SystemPath(@"p5\p5-toc.pdf")).ToLower());
            if (File.Exists(Path.Combine(path, @"p6\p6-toc.pdf")))
                targetFiles.Add(Path.Combine(path, SystemPath(@"p6\p6-toc.pdf")).ToLower()); // it's not mandatory to have p6 rules, in which case this file will not exist at this location

            // look for m2-toc.pdf and m3-toc.pdf but ignore those in add-info folders
            foreach (string f in Directory.EnumerateDirectories(path))
            {
                // EnumerateDirectories is not recursive, so only module ToCs one level below path
                // count, such as path\m2\m2-toc.pdf. Folders whose names end in add-info, in any
                // casing, are skipped. These entries are lowercased like the part ToCs so the
                // string comparison below can match them.
                if (!f.EndsWith("add-info", StringComparison.InvariantCultureIgnoreCase))
                {
                    string m2 = Path.Combine(f, "m2-toc.pdf");
                    string m3 = Path.Combine(f, "m3-toc.pdf");

                    if (File.Exists(m2))
                        targetFiles.Add(m2.ToLower());
                    if (File.Exists(m3))
                        targetFiles.Add(m3.ToLower());
                }
            }

            // hyperlinks
            List<LinkInfo> listHyperlinks;
            // The cache is keyed by the toc_file string exactly as given, so the same file reached
            // through a differently spelled path is parsed again.
            if (_listHyperlinks.ContainsKey(toc_file))
            {
                listHyperlinks = _listHyperlinks[toc_file];
            }
            else
            {
                listHyperlinks= new List<LinkInfo>();
                try
                {
                    // When TryLoadPDF yields null the whole check returns at once, with no
                    // finding, nothing cached and no bookmark or reference checks.
                    PDIDocument pdidoc = TryLoadPDF(toc_file);
                    if (pdidoc == null)
                        return;

                    try
                    {
                        // A failure while extracting is reported as a finding and logged, but the
                        // method carries on. Whatever listHyperlinks holds at that point is still
                        // cached and checked.
                        GetHyperlinks(pdidoc, toc_file, LinkType.notset, false, false, ref listHyperlinks, include_encrypted);
                    }
                    catch (Exception ex)
                    {
                        Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_hyperlinks"), false, toc_file);
                        Logg.Error("Could not process hyperlinks from " + toc_file);
                        Logg.Exc(ex);
                    }
                    try {
                        // Errors from Close are swallowed so that they don't reach the outer catch
                        // and produce a second cannot-load finding for a file that did load.
                        pdidoc.Close();
                    }
                    catch { }

                    if (listHyperlinks != null) {
                        foreach (var l in listHyperlinks)
                        {
                            // Each extracted link is pushed into the cache for toc_file, so later
                            // checks on the same ToC reuse it instead of opening the PDF again.
                            UpdateCachedHyperlinkList(toc_file, l);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A load failure leaves listHyperlinks as the list created above, so the
                    // reference checks below still run over it.
                    Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_rpt_cannot_load_file"), false, toc_file);
                    Logg.Error("Could not load " + toc_file);
                    Logg.Exc(ex);
                }
                
            }

            //// bookmarks
            // note that references to files like gtoc and p1-toc etc can either be hyperlinks or bookmarks
            List<LinkInfo> listBookmarks;
            {
                // Bookmarks use the same cache-or-load steps, which means an uncached ToC is
                // opened a second time here. A null load again ends the whole check, even when
                // hyperlinks were already read.
                if (_listBookmarks.ContainsKey(toc_file))
                {
                    listBookmarks = _listBookmarks[toc_file];
                }
                else
                {
                    listBookmarks = new List<LinkInfo>();
                    try
                    {
                        PDIDocument pdidoc = TryLoadPDF(toc_file);
                        if (pdidoc == null)
                            return;

                        try
                        {
                            // GetBookmarks takes the file name before the document, the reverse of
                            // the GetHyperlinks argument order.
                            GetBookmarks(toc_file, pdidoc, LinkType.notset, false, false, ref listBookmarks, include_encrypted);
                        }
                        catch (Exception ex)
                        {
                            Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_bookmarks"), true, toc_file);
                            Logg.Error("Could not process bookmarks from " + toc_file);
                            Logg.Exc(ex);
                        }
                        try {
                            pdidoc.Close();
                        }
                        catch { }

                        if (listBookmarks != null) {
                            foreach (var l in listBookmarks)
                            {
                                UpdateCachedBookmarkList(toc_file, l);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_rpt_cannot_load_file"), true, toc_file);
                        Logg.Error("Could not load " + toc_file);
                        Logg.Exc(ex);
                    }
                }
            }

            // for each target file, find a referencing hyperlink OR bookmark either to the file (p1-toc.pdf, p2-toc.pdf, p3-toc.pdf, 3e-gmo)
            // OR to a page within the file
            // OR a direct reference to the document file (not a PDF)
            if (targetFiles.Count > 0)
            {                
                // first, check found references
                foreach (var link in listHyperlinks)
                {
                    // Each target is resolved against path, passed through SystemPath and
                    // lowercased into the same form as the targetFiles entries, so a plain string
                    // comparison decides the match. The add-info test looks for either separator
                    // so both slash styles are caught.
                    string linkfull = SystemPath(Extension.BuildFullPath(path, link.TargetFile)).ToLower();

                    // report any reference to module-toc-local documents (eg m3/add-info/somefile.pdf)
                    if ((linkfull.Contains("/add-info/") || linkfull.Contains("\\add-info\\")) & forbid_links_to_add_info)
                        Extension.FindingPDF(activity, idx, toc_file, Path.GetFileName(toc_file), false, "Found link pointing to document in add-info (which is not allowed): " + linkfull.Replace(path.ToLower() + "\\", ""));

                    // A match removes the entry, so one reference satisfies a target. A second
                    // link to the same ToC then falls into the else branch, but its -toc.pdf
                    // ending keeps it from being reported. For example, two links to p1/p1-toc.pdf
                    // give one removal and no finding.
                    if (targetFiles.Contains(linkfull.ToLower()))
                    {
                        targetFiles.Remove(linkfull);
                    }
                    else
                    {
                        // In strict mode, a reference is reported when it is not an expected
                        // target, has a TargetFile and does not end in -toc.pdf. The message
                        // strips the lowercased path plus a backslash, so "c:\seq\m1\cover.pdf"
                        // under path "c:\seq" shows as "m1\cover.pdf".
                        if (strict_nees_mode &&
                            !string.IsNullOrEmpty(link.TargetFile) &&
                            !link.TargetFile.ToLower().EndsWith("-toc.pdf")) // perf boost, only mark actual links, not internal refs
                        {
                            // unexpected reference
                            Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_txt_rpt_issues_found"), false, I18N.L10N("i18n_txt_rpt_pdf_unexpected_link_in_vnees_main_toc") + linkfull.Replace(path.ToLower() + "\\", ""));
                        }
                    }
                    // ReportBrokenLink runs for every hyperlink, matched or not, so broken targets
                    // are reported independently of the expected-target bookkeeping.
                    ReportBrokenLink(activity, idx, link, toc_file);
                }

                // Bookmarks work on the same targetFiles list. A target already matched by a
                // hyperlink is gone, so a bookmark to it lands in the else branch, where its
                // -toc.pdf ending keeps it from being reported.
                foreach (var link in listBookmarks)
                {
                    string linkfull = SystemPath(Extension.BuildFullPath(path, link.TargetFile)).ToLower();
                    
                    // report any reference to module-toc-local documents (eg m3/add-info/somefile.pdf)
                    if ((linkfull.Contains("/add-info/") || linkfull.Contains("\\add-info\\")) & forbid_links_to_add_info)
                        Extension.FindingPDF(activity, idx, toc_file, Path.GetFileName(toc_file), true, "Found bookmark pointing to document in add-info (which is not allowed): " + linkfull.Replace(path.ToLower() + "\\", ""));

                    if (targetFiles.Contains(linkfull.ToLower()))
                    {
                        targetFiles.Remove(linkfull);
                    }
                    else
                    {
                        if (strict_nees_mode &&
                            !string.IsNullOrEmpty(link.TargetFile) &&
                            !link.TargetFile.ToLower().EndsWith("-toc.pdf")) // perf boost, only mark actual links, not internal refs
                        {
                            // unexpected reference
                            Extension.FindingPDF(activity, idx, toc_file, toc_file, false, I18N.L10N("i18n_txt_rpt_pdf_unexpected_bookmark_in_vnees_main_toc") + linkfull.Replace(path.ToLower() + "\\", ""));
                        }
                    }
                    // As with hyperlinks, every bookmark is passed on for the broken-reference
                    // check, whether or not it matched a target.
                    ReportBrokenBookmark(activity, idx, link, toc_file);
                }


                // report still remaining target files to the user, as they were not found
                foreach (string f in targetFiles)
                {
                    // Whatever remains was matched by neither a hyperlink nor a bookmark. Prefix
                    // stripping works because the entries are lowercase, so "c:\seq\p4\p4-toc.pdf"
                    // under path "c:\seq" is reported as "p4\p4-toc.pdf".
                    Extension.FindingPDF(activity, idx, toc_file, toc_file, false, I18N.L10N("i18n_txt_rpt_pdf_missing_link_in_vnees_main_toc") + f.Replace(path.ToLower() + "\\", ""));
                }

            }
            else
            {
                // get all files
                string[] files = Globals.IO.EnumerateFiles(path, "*.*", System.IO.SearchOption.AllDirectories).ToArray();
                // check each to see if they are correctly referenced, as target files were not found above
                foreach (string f in files)
                {
                    // reference to gtoc.pdf
                    if (!f.Equals(Path.Combine(path, "gtoc.pdf"), StringComparison.InvariantCultureIgnoreCase))
                    {
                        // With no expected ToCs on disk, the check walks every file below path, of
                        // any extension, except gtoc.pdf directly in path. An add-info file gives
                        // a finding when the flag is set and gtoc.pdf in path links to it.
                        // IsLinked is asked about gtoc.pdf in path, not about toc_file.
                        if (SystemPath(f).ToLower().Contains(SystemPath(@"\add-info\")) && IsLinked(Path.Combine(path, "gtoc.pdf"), f) && forbid_links_to_add_info)
                            Extension.FindingPDF(activity, idx, Path.GetFileName(toc_file), "gtoc.pdf should not have a link or bookmark to files in add-info", true, f);
                        
                        // With an empty ignore list, every add-info file is skipped from the
                        // missing-link test. With a non-empty list only IgnoreFile decides, so
                        // add-info files are then checked unless IgnoreFile excludes them.
                        if (string.IsNullOrEmpty(ignore_file_list))
                        {
                            if (SystemPath(f).ToLower().Contains(SystemPath(@"\add-info\")))
                                continue;
                        }
                        else
                        {
                            if (IgnoreFile(f.ToLower(), ignore_file_list))
                                continue;
                        }

                        // go through links present in the toc file, find if any link to the current evaluated file
                        bool isReferenced = false;
                        foreach (var link in listHyperlinks)
                        {
                            // Only links flagged iseq, not flagged idoc or rooted, and with a
                            // target file can match a file. In this branch a match goes to
                            // ReportBrokenLink, and isReferenced only records that a reference was
                            // found.
                            if ( (link.LinkType & LinkType.iseq) == LinkType.iseq && 
                                 (link.LinkType & LinkType.idoc) != LinkType.idoc && 
                                 (link.LinkType & LinkType.rooted) != LinkType.rooted && 
                                 !string.IsNullOrEmpty(link.TargetFile) &&                                  
                                 SystemPath(Extension.BuildFullPath(path, link.TargetFile)).ToLower().Equals(SystemPath(f).ToLower())
                                )
                            {
                                // found link, report it as an invalid one
                                isReferenced = true;
                                // The loop does not stop at the first match, so every hyperlink
                                // resolving to this file is passed to ReportBrokenLink.
                                ReportBrokenLink(activity, idx, link, toc_file);
                            }
                        }
                        // Bookmarks are searched only when no hyperlink matched, so for a file
                        // reached by both, only its hyperlinks go through the broken-reference
                        // check.
                        if (!isReferenced)
                        {
                            // if link could not be found in hyperlinks above, search in bookmarks extracted from the pdf file
                            foreach (var link in listBookmarks)
                            {
                                if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
                                     (link.LinkType & LinkType.idoc) != LinkType.idoc &&
                                     (link.LinkType & LinkType.rooted) != LinkType.rooted &&
                                     !string.IsNullOrEmpty(link.TargetFile) &&
                                     SystemPath(Extension.BuildFullPath(path, link.TargetFile)).ToLower().Equals(SystemPath(f).ToLower())
                                    )
                                {
                                    // found link, report it as an invalid one
                                    isReferenced = true;
                                    ReportBrokenBookmark(activity, idx, link, toc_file);
                                }
                            }
                        }

                        if (!isReferenced)
                        {
                            // Unlike the findings in the other branch, the unreferenced file is
                            // reported with its full path as enumerated, not stripped of path.
                            Extension.FindingPDF(activity, idx, toc_file, toc_file, false, I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + f);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Check if module toc files has correct reference (Hyperlinks and Bookmarks as per the rules described in VNeeS 0.10)
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="toc_file">gtoc filename</param>
        /// <param name="ignore_file_list"></param>
        /// <param name="include_encrypted">when true, parse encrypted files</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{5DA3C4F4-7376-40DE-9261-C8C779D6372B}",
            Category = "PDF", Subject = "Tables of Contents",
            Check = "Module TOC references (VNeeS_011)",
            Parameters = "toc_file,ignore_file_list,forbid_links_to_add_info,include_encrypted",
            LicKey = "PDF")]
        public void Check_VNeeS_011(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // path and target_dir are assigned only when toc_file is non-empty; the empty case
            // returns before using them.
            string path;
            string target_dir;
            // use_app_path stays true while toc_file itself is used. It turns false only when the
            // gtoc.pdf fallback below is taken, and then the final missing-link findings are
            // suppressed.
            bool use_app_path = true;

            // get action name with index
            int idx = Extension.GetActionParamsIndex(activity, modParams); // get the index of resolved params

            Dictionary<string, ActionParam> parameters = activity.Implementations[idx].ActionParameters;
            string toc_file = Extension.GetParamResolved("toc_file", parameters, modParams, false);
            string ignore_file_list = Extension.GetParam(P_IGNORE_FILE_LIST, parameters, modParams, "");
            bool forbid_links_to_add_info = Misc.BoolFromString(Extension.GetParamResolved("forbid_links_to_add_info", parameters, modParams, false, "false"));
            bool include_encrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", parameters, modParams, "false"));

            // With no toc_file, the check covers the whole folder named by
            // r_sequence_path_backslash using IsLinked alone, without the link caches, and returns
            // when done.
            if (String.IsNullOrEmpty(toc_file))
            {
                // check if there is file without link
                DirectoryInfo dinfo = new DirectoryInfo(Extension.GetVariable<string>("r_sequence_path_backslash"));
                // Every file below the folder is checked, in any subfolder and of any extension.
                foreach (string pdffile in Globals.IO.EnumerateFiles(dinfo.FullName, "*.*", System.IO.SearchOption.AllDirectories))
                {
                    string fileDirectory = new FileInfo(pdffile).DirectoryName;
                    // gtoc.pdf directly in the folder is skipped, whatever its casing.
                    if (pdffile.Equals(Path.Combine(dinfo.FullName, "gtoc.pdf"), StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    // Files inside an add-info folder are never reported as missing. They only
                    // produce a finding when gtoc.pdf links to them and forbid_links_to_add_info
                    // is set.
                    if (SystemPath(pdffile).ToLower().Contains(SystemPath(@"\add-info\")))
                    {
                        if (IsLinked(Path.Combine(dinfo.FullName, "gtoc.pdf"), pdffile) && forbid_links_to_add_info)
                            Extension.FindingPDF(activity, idx, Path.GetFileName(toc_file), "gtoc.pdf should not have a link or bookmark to files in add-info", true, pdffile);
                    
                    }
                    else 
                    {
                        if (string.IsNullOrEmpty(ignore_file_list))
                            {
                                if (SystemPath(pdffile).ToLower().Contains(SystemPath(@"\add-info\")))
                                    continue;
                            }
                            else
                            {
                                // A non-empty ignore list lets IgnoreFile, given the lowercased
                                // path, exclude a file from the missing-link test.
                                if (IgnoreFile(pdffile.ToLower(), ignore_file_list))
                                    continue;
                            }
                        // A file counts as referenced when gtoc.pdf or any part ToC at its fixed
                        // place links to it. The && chain stops at the first IsLinked that returns
                        // true, so later ToCs are not consulted.
                        if (!IsLinked(Path.Combine(dinfo.FullName, "gtoc.pdf"), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p1\p1-toc.pdf")), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p2\p2-toc.pdf")), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p3\p3-toc.pdf")), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p3\3e-gmo\p3e-toc.pdf")), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p4\p4-toc.pdf")), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p5\p5-toc.pdf")), pdffile) &&
                            !IsLinked(Path.Combine(dinfo.FullName, SystemPath(@"p6\p6-toc.pdf")), pdffile))
                        {
                            bool found = false;
                            // Otherwise the module ToCs recorded in r_m2_m3_tocsies are tried,
                            // split on '|'. Empty entries are skipped: an unset value "" splits
                            // into one empty string, so nothing is tried, found stays false and
                            // the file is reported.
                            foreach (string f in _runtimeData.Get<string>("r_m2_m3_tocsies","").Split('|') )
                            {
                                if (!string.IsNullOrEmpty(f))
                                {
                                    if (IsLinked(f, pdffile))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            // Only a file linked from none of the part ToCs and none of the
                            // recorded module ToCs becomes a finding.
                            if (!found)
                                Extension.FindingPDF(activity, idx, toc_file, toc_file, false, I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + pdffile);
                        }
                    }
                }
                return;
            }
            else
            {
                // Both folders start as the ToC's own directory; only the gtoc.pdf fallback below
                // moves target_dir.
                path = Path.GetDirectoryName(toc_file);

                target_dir = Path.GetDirectoryName(toc_file);

            }
            // A folder that does not exist ends the check without a finding.
            if (!Directory.Exists(path))
                    return;

            use_app_path = true;
            // A missing toc_file is replaced by gtoc.pdf under r_app_path, and target_dir follows
            // it. path keeps the original folder, so files are still enumerated below path.
            // use_app_path becomes false, which stops the final missing-link findings.
            if (!File.Exists(toc_file))
            {
                 toc_file = Path.Combine(Extension.GetVariable<string>("r_app_path"), "gtoc.pdf");
                 target_dir = Path.GetDirectoryName(toc_file);
                 use_app_path = false;
            }

            // p3e is the 3E GMO ToC in the 3e-gmo folder beside the current ToC. It is only read
            // or merged when toc_file contains "p3-toc", a case-sensitive test on the whole path
            // string.
            string p3e = Path.Combine(Path.GetDirectoryName(toc_file), @"3e-gmo\p3e-toc.pdf");

            List<LinkInfo> listHyperlinks;
            List<LinkInfo> listHyperlinks3e = new List<LinkInfo>();
            // On a cache hit for toc_file, the cached links are used, and for a p3 ToC the cached
            // p3e links are added to them. The p3e cache is consulted only when toc_file itself
            // was cached.
            if (_listHyperlinks.ContainsKey(toc_file))
            {
                listHyperlinks = _listHyperlinks[toc_file];

                if (_listHyperlinks.ContainsKey(p3e) && toc_file.Contains("p3-toc"))
                {
                    foreach (LinkInfo l in _listHyperlinks[p3e])
                    {
                        try
                        {
                            listHyperlinks.Add(l);
                        }
                        catch { }
                    }
                }
            }
            else
            {
                listHyperlinks = new List<LinkInfo>();
                try
                {
                    PDIDocument pdidoc = TryLoadPDF(toc_file);
                    // A ToC that cannot be loaded ends the check here without a finding and
                    // without caching anything.
                    if (pdidoc == null) // cannot load file, eg corrupted
                        return;

                    try
                    {
                        GetHyperlinks(pdidoc, toc_file, LinkType.notset, false, false, ref listHyperlinks, include_encrypted);

                        
                        // Special check for P3-toc PDF, there is possibility for Addinfo 3E GMO file also, so parse it also.
                        if (toc_file.Contains("p3-toc"))
                        {
                            // The 3E GMO ToC is parsed into its own list and then merged, so that
                            // its links are checked together with those of p3-toc. Any exception
                            // while doing so lands in the catch below and is reported as a
                            // hyperlink failure of toc_file.
                            if (File.Exists(p3e))
                            {
                                PDIDocument pdidoc3e = TryLoadPDF(p3e);
                                GetHyperlinks(pdidoc3e, p3e, LinkType.notset, false, false, ref listHyperlinks3e, include_encrypted);

                                foreach (LinkInfo l in listHyperlinks3e)
                                {
                                    try
                                    {
                                        listHyperlinks.Add(l);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_hyperlinks"), true, toc_file);
                        Logg.Error("Could not process hyperlinks from " + toc_file);
                        Logg.Exc(ex);
                    }
                    try
                    {
                        pdidoc.Close();
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_rpt_cannot_load_file"), true, toc_file);
                    Logg.Error("Could not load " + toc_file);
                    Logg.Exc(ex);
                }

                // The cache for toc_file receives the merged list, p3e links included, while the
                // p3e cache receives only the p3e links.
                if (listHyperlinks != null)
                {
                    foreach (var l in listHyperlinks)
                    {
                        UpdateCachedHyperlinkList(toc_file, l);
                    }
                }
                if (listHyperlinks3e != null)
                {
                    foreach (var l in listHyperlinks3e)
                    {
                        UpdateCachedHyperlinkList(p3e, l);
                    }
                }
            }

            //// bookmarks
            List<LinkInfo> listBookmarks;
            // Bookmarks follow the same cache, load and merge steps as hyperlinks, with
            // listBookmarkes3e holding the p3e bookmarks.
            List<LinkInfo> listBookmarkes3e = new List<LinkInfo>();
            if (_listBookmarks.ContainsKey(toc_file))
            {
                listBookmarks = _listBookmarks[toc_file];
                if (_listBookmarks.ContainsKey(p3e) && toc_file.Contains("p3-toc"))
                {
                    foreach (LinkInfo l in _listBookmarks[p3e])
                    {
                        try
                        {
                            listBookmarks.Add(l);
                        }
                        catch { }
                    }
                }
            }
            else
            {
                listBookmarks = new List<LinkInfo>();
                try
                {
                    PDIDocument pdidoc = TryLoadPDF(toc_file);
                    if (pdidoc == null) // cannot load file, eg corrupted
                        return;

                    try
                    {
                        GetBookmarks(toc_file, pdidoc, LinkType.notset, false, false, ref listBookmarks, include_encrypted);
                        // Special check for P3-toc PDF, there is possibility for Addinfo 3E GMO file also, so parse it also.
                        if (toc_file.Contains("p3-toc"))
                        {
                            if (File.Exists(p3e))
                            {
                                PDIDocument pdidoc3e = TryLoadPDF(p3e);
                                GetBookmarks(p3e, pdidoc3e, LinkType.notset, false, false, ref listBookmarkes3e, include_encrypted);

                                foreach (LinkInfo l in listBookmarkes3e)
                                {
                                    try
                                    {
                                        listBookmarks.Add(l);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_bookmarks"), true, toc_file);
                        Logg.Error("Could not process bookmarks from " + toc_file);
                        Logg.Exc(ex);
                    }
                    try
                    {
                        pdidoc.Close();
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    Extension.FindingPDF(activity, idx, toc_file, I18N.L10N("i18n_rpt_cannot_load_file"), true, toc_file);
                    Logg.Error("Could not load " + toc_file);
                    Logg.Exc(ex);
                }

                if (listBookmarks != null)
                {
                    foreach (var l in listBookmarks)
                    {
                        UpdateCachedBookmarkList(toc_file, l);
                    }
                }

                if (listBookmarkes3e != null)
                {
                    foreach (var l in listBookmarkes3e)
                    {
                        UpdateCachedBookmarkList(p3e, l);
                    }
                }
            }


            // Check if any claim to add-info folder, it is not allowed in guideline.
            foreach (LinkInfo link in listHyperlinks)
            {
                // When the flag is set, every hyperlink whose raw TargetFile contains an add-info
                // folder, with either separator, is reported. The target is shown as held in
                // TargetFile, not resolved.
                if ((link.TargetFile.ToLower().Contains("/add-info/".ToLower()) || link.TargetFile.ToLower().Contains("\\add-info\\".ToLower())) & forbid_links_to_add_info)
                    Extension.FindingPDF(activity, idx, toc_file, Path.GetFileName(toc_file) + " - should not have a link or bookmark to files in add-info", true, link.TargetFile);

            }

            // Check if any bookmarks to add-info folder, it is not allowed in guideline. 
            foreach (LinkInfo link in listBookmarks)
            {
                // Bookmarks get the same add-info test and the same finding text as hyperlinks.
                if ((link.TargetFile.ToLower().Contains("/add-info/".ToLower()) || link.TargetFile.ToLower().Contains("\\add-info\\".ToLower())) & forbid_links_to_add_info)
                    Extension.FindingPDF(activity, idx, toc_file, Path.GetFileName(toc_file) + " - should not have a link or bookmark to files in add-info", true, link.TargetFile);

            }

            // i counts processed files and is used only for progress reporting.
            int i = 0;

            List<string> files = new List<string>();
            // Candidates are all files below path, in any subfolder and of any extension.
            files.AddRange(Globals.IO.EnumerateFiles(path, "*.*", System.IO.SearchOption.AllDirectories));

            // Go through all files and check if they are pointed.
            foreach (string pdffile in files)
            {
                // The label is toc_file with path removed plus the file name, for example
                // "\m2-toc.pdf:a.pdf". i is post-incremented, so the first report gives 0 of
                // files.Count. Failures from progress reporting are ignored.
                try { activity.ReportProgress(toc_file.Replace(path, "") + ":" + Path.GetFileName(pdffile), (double)i++, (double)files.Count); }
                catch { }

                bool isLinked = false;

                // first, check found references
                foreach (var link in listHyperlinks)
                {
                    // Only links flagged iseq, not idoc or rooted, and with a target can match.
                    // The loop does not break, but any match sets isLinked.
                    if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
                         (link.LinkType & LinkType.idoc) != LinkType.idoc &&
                         (link.LinkType & LinkType.rooted) != LinkType.rooted &&
                         !string.IsNullOrEmpty(link.TargetFile)
                         )
                    {
                        // Each target is resolved twice, against target_dir and against its 3e-gmo
                        // subfolder. This covers the links merged from p3e-toc.pdf, the ToC that
                        // sits in that subfolder. A match on either form counts.
                        string linkfull = SystemPath(Extension.BuildFullPath(target_dir, link.TargetFile)).ToLower();
                        string linkfull_3e = SystemPath(Extension.BuildFullPath(Path.Combine(target_dir, "3e-gmo"), link.TargetFile)).ToLower();

                        if (linkfull.Equals(SystemPath(pdffile).ToLower()) || linkfull_3e.Equals(SystemPath(pdffile).ToLower()) )
                            isLinked = true;
                    }
                }

                if (!isLinked)
                {
                    foreach (var link in listBookmarks)
                    {
                        if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
                             (link.LinkType & LinkType.idoc) != LinkType.idoc &&
                             (link.LinkType & LinkType.rooted) != LinkType.rooted &&
                             !string.IsNullOrEmpty(link.TargetFile)
                             )
                        {
                            // Bookmarks resolve their first form against path, while hyperlinks
                            // use target_dir. The two are the same folder unless the gtoc.pdf
                            // fallback moved target_dir.
                            string linkfull = SystemPath(Extension.BuildFullPath(path, link.TargetFile)).ToLower();
                            string linkfull_3e = SystemPath(Extension.BuildFullPath(Path.Combine(target_dir, "3e-gmo"), link.TargetFile)).ToLower();

                            if (linkfull.Equals(SystemPath(pdffile).ToLower()) || linkfull_3e.Equals(SystemPath(pdffile).ToLower()) )
                                isLinked = true;
                        }
                    }
                }

                // An unlinked file is reported only while toc_file itself is used, and never when
                // it is one of the ToC files, matched by path suffix in any casing. m2-toc.pdf and
                // m3-toc.pdf are excluded in any folder.
                if (!isLinked && use_app_path && !pdffile.EndsWith(SystemPath(@"\gtoc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p1\p1-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p2\p2-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p3\p3-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p3\3e-gmo\p3e-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p4\p4-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p5\p5-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"\m2-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"\m3-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) &&
                    !pdffile.EndsWith(SystemPath(@"p6\p6-toc.pdf"), StringComparison.InvariantCultureIgnoreCase)
                    )
                {
                    Extension.FindingPDF(activity, idx, toc_file, toc_file, false, I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + pdffile);
                }
            }
        }

        /// <summary>
        /// Check if CTD toc files has correct reference (Hyperlinks and Bookmarks as per the rules described in VNeeS 0.10)
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="toc_file">File, normally gtoc.pdf file</param>
        /// <param name="ignore_file_list"></param>
        /// <param name="include_encrypted">when true, parse encrypted files</param>
        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{131A78DC-9044-4DE7-99F3-3453001ED189}",
            Category = "PDF", Subject = "Tables of Contents",
            Check = "Module TOC references (VNeeS_011 2.4, CTD sections)",
            Parameters = "toc_file,ignore_file_list,forbid_links_to_add_info,include_encrypted",
            LicKey = "PDF")]
        public void Check_VNeeS_011_CTD(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            string path;
            string target_dir;

            // get action name with index
            int idx = Extension.GetActionParamsIndex(activity, modParams); // get the index of resolved params

            Dictionary<string, ActionParam> parameters = activity.Implementations[idx].ActionParameters;
            string toc_file = Extension.GetParamResolved("toc_file", parameters, modParams, false);
            string ignore_file_list = Extension.GetParam(P_IGNORE_FILE_LIST, parameters, modParams, "");
            bool forbid_links_to_add_info = Misc.BoolFromString(Extension.GetParamResolved("forbid_links_to_add_info", parameters, modParams, false, "false"));
            bool include_encrypted = Misc.BoolFromString(Extension.GetParam("include_encrypted", parameters, modParams, "false"));

            // toc_file is used as a search pattern, not a path. Every file under r_app_path whose
            // name matches, in any subfolder, is checked as a module ToC. For example,
            // "m2-toc.pdf" yields one ToC per folder that holds such a file.
            string[] toc_files = Directory.GetFiles(_runtimeData.Get<string>("r_app_path"), toc_file, System.IO.SearchOption.AllDirectories);
            foreach (string f in toc_files)
            {
                path = Path.GetDirectoryName(f);
                target_dir = Path.GetDirectoryName(f);

                // Each found ToC is appended to r_m2_m3_tocsies, with '|' between entries, before
                // it is loaded. For example, "" becomes "x\m2-toc.pdf", then
                // "x\m2-toc.pdf|y\m3-toc.pdf". Check_VNeeS_011 reads this list when it has no
                // toc_file.
                string m2_m3 = _runtimeData.Get<string>("r_m2_m3_tocsies", "");
                if (!string.IsNullOrEmpty(m2_m3)) m2_m3 += "|";
                m2_m3 += f;
                _runtimeData.Set<string>("r_m2_m3_tocsies", m2_m3);

                // A missing folder ends the whole method, not just this ToC, so later ToCs are
                // neither checked nor recorded.
                if (!Directory.Exists(path))
                    return;

                List<LinkInfo> listHyperlinks;
                // Links are cached per ToC path, so a ToC already parsed by another check is not
                // opened again.
                if (_listHyperlinks.ContainsKey(f))
                {
                    listHyperlinks = _listHyperlinks[f];
                }
                else
                {
                    listHyperlinks = new List<LinkInfo>();
                    try
                    {
                        PDIDocument pdidoc = TryLoadPDF(f);
                        // continue skips only this ToC, so the remaining ToCs are still checked.
                        if (pdidoc == null) // cannot load file, eg corrupted
                            continue;

                        try
                        {
                            GetHyperlinks(pdidoc, f, LinkType.notset, false, false, ref listHyperlinks, include_encrypted);
                        }
                        catch (Exception ex)
                        {
                            Extension.FindingPDF(activity, idx, f, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_hyperlinks"), true, f);
                            Logg.Error("Could not process hyperlinks from " + f);
                            Logg.Exc(ex);
                        }
                        try
                        {
                            pdidoc.Close();
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        Extension.FindingPDF(activity, idx, f, I18N.L10N("i18n_rpt_cannot_load_file"), true, f);
                        Logg.Error("Could not load " + f);
                        Logg.Exc(ex);
                    }

                    // Extracted links go into the cache for f, whether or not extraction failed
                    // part way.
                    if (listHyperlinks != null)
                    {
                        foreach (var l in listHyperlinks)
                        {
                            UpdateCachedHyperlinkList(f, l);
                        }
                    }
                }

                //// bookmarks
                List<LinkInfo> listBookmarks = new List<LinkInfo>();
                // Bookmarks follow the same cache-or-load steps as hyperlinks.
                if (_listBookmarks.ContainsKey(f))
                {
                    listBookmarks = _listBookmarks[f];
                }
                else
                {
                    listBookmarks = new List<LinkInfo>();
                    try
                    {
                        PDIDocument pdidoc = TryLoadPDF(f);
                        // This also skips only this ToC.
                        if (pdidoc == null) // cannot load file, eg corrupted
                            continue;

                        try
                        {
                            GetBookmarks(f, pdidoc, LinkType.notset, false, false, ref listBookmarks, include_encrypted);
                        }
                        catch (Exception ex)
                        {
                            Extension.FindingPDF(activity, idx, f, I18N.L10N("i18n_txt_rpt_pdf_could_not_get_bookmarks"), true, f);
                            Logg.Error("Could not process bookmarks from " + f);
                            Logg.Exc(ex);
                        }
                        try
                        {
                            pdidoc.Close();
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        Extension.FindingPDF(activity, idx, f, I18N.L10N("i18n_rpt_cannot_load_file"), true, f);
                        Logg.Error("Could not load " + f);
                        Logg.Exc(ex);
                    }

                    if (listBookmarks != null)
                    {
                        foreach (var l in listBookmarks)
                        {
                            UpdateCachedBookmarkList(f, l);
                        }
                    }
                }

                // Check if any claim to add-info folder, it is not allowed in guideline.
                foreach (LinkInfo link in listHyperlinks)
                {
                    // With the flag set, each hyperlink or bookmark whose raw TargetFile holds an
                    // add-info folder is reported against this ToC, not resolved.
                    if ((link.TargetFile.ToLower().Contains("/add-info/".ToLower()) || link.TargetFile.ToLower().Contains("\\add-info\\".ToLower())) & forbid_links_to_add_info)
                        Extension.FindingPDF(activity, idx, f, Path.GetFileName(f) + " - should not have a link or bookmark to files in add-info", true, link.TargetFile);

                }

                // Check if any bookmarks to add-info folder, it is not allowed in guideline. 
                foreach (LinkInfo link in listBookmarks)
                {
                    if ((link.TargetFile.ToLower().Contains("/add-info/".ToLower()) || link.TargetFile.ToLower().Contains("\\add-info\\".ToLower())) & forbid_links_to_add_info)
                        Extension.FindingPDF(activity, idx, f, Path.GetFileName(f) + " - should not have a link or bookmark to files in add-info", true, link.TargetFile);

                } 

                DirectoryInfo dinfo = new DirectoryInfo(target_dir);
                int i = 0;
                // Candidates are all files below the ToC's own folder, so each module ToC is
                // checked only against its own subtree.
                List<string> files = new List<string>();
                files.AddRange(Globals.IO.EnumerateFiles(target_dir, "*.*", System.IO.SearchOption.AllDirectories));

                // Go through all files and check if they are pointed.
                foreach (string pdffile in files)
                {
                    // The label is the ToC's name relative to its folder plus the file name, and i
                    // starts again at 0 for every ToC.
                    try { activity.ReportProgress(f.Replace(target_dir, "") + ":" + Path.GetFileName(pdffile), (double)i++, (double)files.Count); }
                    catch { }

                    bool isLinked = false;

                    // first, check found references
                    foreach (var link in listHyperlinks)
                    {
                        // Here path and target_dir are the same folder, so hyperlinks and
                        // bookmarks resolve alike. Matching uses the same flag rule as the other
                        // checks.
                        if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
                             (link.LinkType & LinkType.idoc) != LinkType.idoc &&
                             (link.LinkType & LinkType.rooted) != LinkType.rooted &&
                             !string.IsNullOrEmpty(link.TargetFile) &&
                             SystemPath(Extension.BuildFullPath(path, link.TargetFile)).ToLower().Equals(SystemPath(pdffile).ToLower())
                            )
                            isLinked = true;
                    }

                    // Bookmarks are only searched when no hyperlink matched this file.
                    if (!isLinked)
                    {
                        foreach (var link in listBookmarks)
                        {
                            if ((link.LinkType & LinkType.iseq) == LinkType.iseq &&
                                 (link.LinkType & LinkType.idoc) != LinkType.idoc &&
                                 (link.LinkType & LinkType.rooted) != LinkType.rooted &&
                                 !string.IsNullOrEmpty(link.TargetFile) &&
                                 SystemPath(Extension.BuildFullPath(target_dir, link.TargetFile)).ToLower().Equals(SystemPath(pdffile).ToLower())
                                )
                                isLinked = true;
                        }
                    }

                    // Module ToC files themselves are never reported as missing, in any folder.
                    // Every other unlinked file below the ToC's folder, of any extension, is
                    // reported against f.
                    if (!isLinked
                        && !pdffile.EndsWith(SystemPath(@"\m2-toc.pdf"), StringComparison.InvariantCultureIgnoreCase) 
                        && !pdffile.EndsWith(SystemPath(@"\m3-toc.pdf"), StringComparison.InvariantCultureIgnoreCase))
                    {
                        Extension.FindingPDF(activity, idx, f, f, false, I18N.L10N("i18n_txt_rpt_pdf_missing_link_to") + pdffile);
                    }

                }

            }
        }
    }
}
