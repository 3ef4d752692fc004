using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Collections.Generic;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ZALVAVIA.eValidator
{
    public class eVExtension_NeeS
    {

        private const string CATEGORY = "NeeS";
        private const string SUBJECT = "Tables of Contents";

        [Import]
        private CompositionContainer _myCC;
        [Import]
        private IProfileData _profileData;
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;
        private Extension Extension;

        //Params
        private const string P_PATH = "path";

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "", Category = "NeeS", Subject = "Tables of Contents", Check = "", Parameters = "", LicKey = "NeeS")]
        [WorkflowExtensionExport(Id = "", Category = "VNeeS", Subject = "Tables of Contents", Check = "", Parameters = "", LicKey = "NeeS")]
        public void Initialize(string context = null)
        {
            Extension = new Extension(_profileData, _runtimeData);
        }


        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{5B4E9859-7220-483B-A2F5-D849E7C4EF01}", Category = "NeeS", Subject = "Tables of Contents", Check = "Module TOC existence (crit. #1.4)", Parameters = "path", LicKey = "NeeS")]
        public void Check_NeeS_Criterion_1_4(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            #region COMMON - DO NOT EDIT
            int moduleIndex = Extension.GetActionParamsIndex(rule, modParams);
            
            Dictionary<string, ActionParam> cmdParameters = rule.Implementations[moduleIndex].ActionParameters;

            string rulePath = Extension.GetParamResolved(P_PATH, cmdParameters, modParams, false);
            if (String.IsNullOrEmpty(rulePath))
            {
                rulePath = Extension.GetVariable<string>("r_sequence_path_backslash");
            }
            #endregion

            bool m1_toc = System.IO.File.Exists(System.IO.Path.Combine(rulePath, "m1\\m1-toc.pdf"));
            bool m2_toc = System.IO.File.Exists(System.IO.Path.Combine(rulePath, "m2\\m2-toc.pdf"));
            bool m3_toc = System.IO.File.Exists(System.IO.Path.Combine(rulePath, "m3\\m3-toc.pdf"));
            bool m4_toc = System.IO.File.Exists(System.IO.Path.Combine(rulePath, "m4\\m4-toc.pdf"));
            bool m5_toc = System.IO.File.Exists(System.IO.Path.Combine(rulePath, "m5\\m5-toc.pdf"));

            if (m1_toc || m2_toc || m3_toc || m4_toc || m5_toc)
            {
                if (!m1_toc && System.IO.Directory.Exists(System.IO.Path.Combine(rulePath, "m1")))
                    Extension.Finding(rule, moduleIndex, I18N.L10N("i18n_txt_rpt_missing_tocs"), false, I18N.L10N("i18n_txt_rpt_missing_m1_toc"));
                if (!m2_toc && System.IO.Directory.Exists(System.IO.Path.Combine(rulePath, "m2")))
                    Extension.Finding(rule, moduleIndex, I18N.L10N("i18n_txt_rpt_missing_tocs"), false, I18N.L10N("i18n_txt_rpt_missing_m2_toc"));
                if (!m3_toc && System.IO.Directory.Exists(System.IO.Path.Combine(rulePath, "m3")))
                    Extension.Finding(rule, moduleIndex, I18N.L10N("i18n_txt_rpt_missing_tocs"), false, I18N.L10N("i18n_txt_rpt_missing_m3_toc"));
                if (!m4_toc && System.IO.Directory.Exists(System.IO.Path.Combine(rulePath, "m4")))
                    Extension.Finding(rule, moduleIndex, I18N.L10N("i18n_txt_rpt_missing_tocs"), false, I18N.L10N("i18n_txt_rpt_missing_m4_toc"));
                if (!m5_toc && System.IO.Directory.Exists(System.IO.Path.Combine(rulePath, "m5")))
                    Extension.Finding(rule, moduleIndex, I18N.L10N("i18n_txt_rpt_missing_tocs"), false, I18N.L10N("i18n_txt_rpt_missing_m5_toc"));
            }
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{199F0B24-407C-4B77-BE93-98BCE54707AB}", Category = "VNeeS", Subject = "Tables of Contents", Check = "Module TOC existence", Parameters = "path", LicKey = "NeeS")]
        public void Check_VNeeS_008_009(IWorkflowActivity rule, Dictionary<string, ActionParam> modParams)
        {
            #region COMMON - DO NOT EDIT
            int moduleIndex = Extension.GetActionParamsIndex(rule, modParams);

            Dictionary<string, ActionParam> cmdParameters = rule.Implementations[moduleIndex].ActionParameters;

            string rulePath = Extension.GetParamResolved(P_PATH, cmdParameters, modParams, false);
            if (String.IsNullOrEmpty(rulePath))
            {
                rulePath = Extension.GetVariable<string>("r_sequence_path_backslash");
            }
            #endregion


            string[] tocs = Directory.GetFiles(rulePath, "*-toc.pdf", SearchOption.AllDirectories);
            foreach (string toc in tocs)
            {
                string fileName = Path.GetFileName(toc).ToLower();
                // Compared with backslashes below (Mono gives '/').
                string directoryName = Path.GetDirectoryName(toc).ToLower().Replace(Path.DirectorySeparatorChar, '\\');

                if (fileName.StartsWith("p1-") && !directoryName.EndsWith(@"\p1") ||
                    fileName.StartsWith("p2-") && !directoryName.EndsWith(@"\p2") ||
                    fileName.StartsWith("p3-") && !directoryName.EndsWith(@"\p3") ||
                    fileName.StartsWith("p4-") && !directoryName.EndsWith(@"\p4") ||
                    fileName.StartsWith("p5-") && !directoryName.EndsWith(@"\p5") ||
                    fileName.StartsWith("p6-") && !directoryName.EndsWith(@"\p6") ||
                    fileName.StartsWith("m2-") && !Regex.IsMatch(directoryName, @"\\m2[^\\]*$") ||
                    fileName.StartsWith("m3-") && !Regex.IsMatch(directoryName, @"\\m3[^\\]*$")
                )
                {
                    Extension.Finding(rule, moduleIndex, "?", false, "Incorrect folder location for TOC: " + toc);
                }
            }
        }
    }

    public class LocalDef
    {
        public const string I18N_TXT_RPT_MISSING_TOCS = "i18n_txt_rpt_missing_tocs";
        public const string I18N_TXT_RPT_MISSING_M1_TOC = "i18n_txt_rpt_missing_m1_toc";
        public const string I18N_TXT_RPT_MISSING_M2_TOC = "i18n_txt_rpt_missing_m2_toc";
        public const string I18N_TXT_RPT_MISSING_M3_TOC = "i18n_txt_rpt_missing_m3_toc";
        public const string I18N_TXT_RPT_MISSING_M4_TOC = "i18n_txt_rpt_missing_m4_toc";
        public const string I18N_TXT_RPT_MISSING_M5_TOC = "i18n_txt_rpt_missing_m5_toc";
        public const string I18N_TXT_RPT_MISSING_P1_TOC = "i18n_txt_rpt_missing_p1_toc";
        public const string I18N_TXT_RPT_MISSING_P2_TOC = "i18n_txt_rpt_missing_p2_toc";
        public const string I18N_TXT_RPT_MISSING_P3_TOC = "i18n_txt_rpt_missing_p3_toc";
        public const string I18N_TXT_RPT_MISSING_P4_TOC = "i18n_txt_rpt_missing_p4_toc";
        public const string I18N_TXT_RPT_MISSING_P5_TOC = "i18n_txt_rpt_missing_p5_toc";
        public const string I18N_TXT_RPT_MISSING_P6_TOC = "i18n_txt_rpt_missing_p6_toc";
    }
}
