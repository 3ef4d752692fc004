/*
 * Validates that a document's text belongs to an expected category by profiling the text and
 * ranking it against stored category profiles. `Initialize` builds the `Extension` helper, and
 * `ValidateCategory` depends on it for reading parameters, reporting errors and setting variables,
 * so `Initialize` must run first. `ValidateCategory` resolves its parameters with defaults, picks
 * a tokenizer, profiler and ranker for the chosen algorithm, and calls `Compare` to score every
 * profile under the parent category. It then decides validity from the expected category's rank
 * and score, and writes the results to variables, findings and the log. Category profiles are read
 * from disk once per process through static lazy dictionaries, keyed by the relative sub-directory
 * path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
// ReSharper disable InconsistentNaming
using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Profiler;
using ZALVAVIA.eValidator.Categorization.Profiles;
using ZALVAVIA.eValidator.Categorization.Rankers;
using ZALVAVIA.eValidator.Categorization.Tokenizers;

namespace ZALVAVIA.eValidator
{
    public class eVExtension_CVM
    {
        /// <summary>
        /// These fields are filled by MEF composition. `_profileData` and `_runtimeData` are handed
        /// to the `Extension` helper in `Initialize`.
        /// </summary>
        [Import]
        private CompositionContainer _myCC;
        [Import]
        private IProfileData _profileData;
        [Import]
        private IWorkflowRuntimeData _runtimeData;
        [Import]
        private ILicenseData _licenseData;

        #region Addon Definitions

        private const string CATEGORY = "Content Validation Module";

        private const string SUBJECT = "General";

        /// <summary>
        /// These names appear in the `Parameters` list of the `ValidateCategory` export attribute
        /// and are looked up by the same strings, so both places must stay in step.
        /// </summary>
        private const string P_EXPECTED_CATEGORY = "expected_category";
        private const string P_INPUT_FILE = "input_file";
        private const string P_INPUT_TEXT = "input_text";
        private const string P_ALGORITHM = "algorithm";
        private const string P_PARENT_CATEGORY = "parent_category";
        private const string P_MAX_TOKEN_LENGTH = "max_token_length";
        private const string P_TOKEN_COUNT = "token_count";
        private const string P_MIN_CONFIDENCE = "min_confidence";
        private const string P_MIN_DIFFERENCE = "min_difference";
        private const string P_REPORT_ERROR = "report_error";
        private const string P_SAVE_CONFIDENCE_TO = "save_confidence_to";
        private const string P_SAVE_VALID_TO = "save_valid_to";
        private const string P_SAVE_RANKING_TO = "save_ranking_to";
        private const string P_SAVE_RANK_TO = "save_rank_to";
        private const string P_SAVE_ERROR_TO = "save_error_to";
        private const string P_CREATE_FINDING_IF_INVALID = "create_finding_if_invalid";

        private const string ALGORITHM_NGRAM = "ngram";
        private const string ALGORITHM_SHORT_WORDS = "shortwords";

        /// <summary>
        /// Default variable names used when `save_confidence_to` or `save_valid_to` is not given.
        /// </summary>
        private const string VARIABLE_RESULT = "CVM.probability";
        private const string VARIABLE_VALID = "CVM.valid";
        #endregion

        private ZALVAVIA.Automator.Globals.Extension Extension;

        /// <summary>
        /// Resolved relative to `Config.ConfigPath`, with one sub-directory per algorithm below it.
        /// </summary>
        private const string PROFILES_SUBDIR = "Repositories\\CVM\\Profiles";
        private const string PROFILES_DIR_NGRAM = "ngram";
        private const string PROFILES_DIR_SHORT_WORDS = "shortWords";

        /// <summary>
        /// The profile tree is loaded on first access and then shared by all instances. With this
        /// `Lazy` constructor, an exception thrown by the loader (for example the
        /// `ArgumentException` for a missing root directory) is cached and rethrown on every later
        /// access.
        /// </summary>
        private static readonly Lazy<Dictionary<string, List<TokenProbabilityProfile>>> _ngramProfilesLazy =
            new Lazy<Dictionary<string, List<TokenProbabilityProfile>>>(
                () => LoadCategoryProfiles<TokenProbabilityProfile>(Path.Combine(
                    Config.ConfigPath,
                    PROFILES_SUBDIR,
                    PROFILES_DIR_NGRAM)));

        private static readonly Lazy<Dictionary<string, List<TokenCountProfile>>> _shortWordsProfilesLazy =
            new Lazy<Dictionary<string, List<TokenCountProfile>>>(
                () => LoadCategoryProfiles<TokenCountProfile>(Path.Combine(
                    Config.ConfigPath,
                    PROFILES_SUBDIR,
                    PROFILES_DIR_SHORT_WORDS)));

        private static Dictionary<string, List<TokenProbabilityProfile>> NgramProfiles
        {
            get { return _ngramProfilesLazy.Value; }
        }

        private static Dictionary<string, List<TokenCountProfile>> ShortWordsProfiles
        {
            get { return _shortWordsProfilesLazy.Value; }
        }




        #region script interface

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "",
            Category = CATEGORY,
            Subject = SUBJECT,
            Check = "",
            Parameters = "",
            LicKey = "eCTD"
         )]
        public void Initialize(string context = null)
        {
            // `ValidateCategory` uses `Extension` for all of its parameter and result handling, so
            // this must run before it.
            Extension = new ZALVAVIA.Automator.Globals.Extension(_profileData, _runtimeData);
        }

        [Export("MethodExport")]
        [WorkflowExtensionExport(Id = "{9e0bcebf-2c34-49d2-a0b0-420b537e2a75}",
            Category = CATEGORY, 
            Subject = "Language/Category validation",
            Check = "Validate Category",
            Parameters = P_EXPECTED_CATEGORY + "," + 
                         P_INPUT_FILE + "," + 
                         P_INPUT_TEXT + "," + 
                         P_ALGORITHM + "," + 
                         P_PARENT_CATEGORY + "," + 
                         P_MAX_TOKEN_LENGTH + "," + 
                         P_TOKEN_COUNT + "," + 
                         P_MIN_CONFIDENCE + "," + 
                         P_MIN_DIFFERENCE + "," + 
                         P_REPORT_ERROR + "," + 
                         P_SAVE_CONFIDENCE_TO + "," + 
                         P_SAVE_VALID_TO + "," + 
                         P_SAVE_ERROR_TO + "," + 
                         P_SAVE_RANKING_TO + "," + 
                         P_SAVE_RANK_TO + "," + 
                         P_CREATE_FINDING_IF_INVALID, 
            LicKey = "eCTD"
         )]
        public void ValidateCategory(IWorkflowActivity activity, Dictionary<string, ActionParam> modParams)
        {
            // Get current index for activity
            int currentIndex = Extension.GetActionParamsIndex(activity, modParams);
            // Parameters of the implementation at the current index. `GetParamResolved` combines
            // them with `modParams`.
            Dictionary<string, ActionParam> actionParams = activity.Implementations[currentIndex].ActionParameters;
            string expectedCategory = Extension.GetParamResolved(P_EXPECTED_CATEGORY, actionParams, modParams);
            int maxTokenLength;
            // When a value is missing or unparsable, these defaults apply: maxTokenLength 4,
            // tokenCount 300, minConfidence 20 and minDifference 5. The last two are on the
            // percentage scale that `expectedValue` uses below.
            if (!Int32.TryParse(Extension.GetParamResolved(P_MAX_TOKEN_LENGTH, actionParams, modParams), out maxTokenLength))
            {
                maxTokenLength = 4;
            }
            int tokenCount;
            if (!Int32.TryParse(Extension.GetParamResolved(P_TOKEN_COUNT, actionParams, modParams), out tokenCount))
            {
                tokenCount = 300;
            }
            double minConfidence;
            if (!Double.TryParse(Extension.GetParamResolved(P_MIN_CONFIDENCE, actionParams, modParams), out minConfidence))
            {
                minConfidence = 20;
            }
            double minDifference;
            if (!Double.TryParse(Extension.GetParamResolved(P_MIN_DIFFERENCE, actionParams, modParams), out minDifference))
            {
                minDifference = 5;
            }
            // `report_error` is read with `GetParam` rather than `GetParamResolved`, with "false"
            // as its default.
            var reportError = Misc.BoolFromString(Extension.GetParam(P_REPORT_ERROR, actionParams, modParams, "false"));
            var varValid = Extension.GetParamResolved(P_SAVE_VALID_TO, actionParams, modParams, false, VARIABLE_VALID);
            var varConfidence = Extension.GetParamResolved(P_SAVE_CONFIDENCE_TO, actionParams, modParams, false, VARIABLE_RESULT);
            // These three have no default name; when left blank, the matching result is not
            // stored.
            var varError = Extension.GetParamResolved(P_SAVE_ERROR_TO, actionParams, modParams);
            var varRankings = Extension.GetParamResolved(P_SAVE_RANKING_TO, actionParams, modParams);
            var varRank = Extension.GetParamResolved(P_SAVE_RANK_TO, actionParams, modParams);
            var createFindingIfInvalid = Misc.BoolFromString(Extension.GetParamResolved(P_CREATE_FINDING_IF_INVALID, actionParams, modParams, false, "true"));
            var documentText = Extension.GetParamResolved(P_INPUT_TEXT, actionParams, modParams);
            var documentPath = Extension.GetParamResolved(P_INPUT_FILE, actionParams, modParams);
            // Inline text wins. The file is read only when no text was given and the path exists.
            if (String.IsNullOrWhiteSpace(documentText) && File.Exists(documentPath))
            {
                documentText = File.ReadAllText(documentPath);
            }

            if (String.IsNullOrWhiteSpace(documentText))
            {
                // Empty input is reported through `HandleError`, with the path appended when one
                // was supplied, and validation stops.
                Extension.HandleError(activity, currentIndex, varValid, varError, reportError, string.Format(I18N.L10NEx(LocalDef.I18N_TXT_RPT_CVM_NO_TEXT_INPUT, "No text to validate. {0}"), (String.IsNullOrWhiteSpace(documentPath) ? "" : documentPath)));
                return;
            }

            var parentCategory = Extension.GetParamResolved(P_PARENT_CATEGORY, actionParams, modParams);
            // The algorithm defaults to `shortwords` and is lower-cased, so the `switch` below
            // matches it case-insensitively.
            var algorithm = Extension.GetParamResolved(P_ALGORITHM, actionParams, modParams, false, ALGORITHM_SHORT_WORDS).ToLowerInvariant();

            Logg.Info("CVM Starting validation for \"" + documentPath + "\"");
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            List<Tuple<string, double>> rankings;
            switch (algorithm)
            {
                case ALGORITHM_NGRAM:
                    // `Enumerable.Range(2, maxTokenLength)` yields `maxTokenLength` values
                    // starting at 2, so the default of 4 gives n-gram lengths 2, 3, 4 and 5.
                    NGramUnderscoreFillTokenizer ngramTokenizer = new NGramUnderscoreFillTokenizer(Enumerable.Range(2, maxTokenLength));
                    TokenProbabilityProfiler ngramProfiler = new TokenProbabilityProfiler(profileSize: tokenCount);
                    TokenPercentageRanker ngramRanker = new TokenPercentageRanker();
                    List<TokenProbabilityProfile> ngramCategoryProfiles;
                    // Keys in the profile dictionary are relative directory paths ending in a
                    // backslash, such as "A\\B\\". The root directory's profiles sit under the
                    // empty string.
                    if (parentCategory == null || !NgramProfiles.TryGetValue(parentCategory, out ngramCategoryProfiles))
                    {
                        Extension.HandleError(activity, currentIndex, varValid, varError, reportError,
                            string.Format("The parent category \"{0}\" is unknown", parentCategory));
                        return;
                    }
                    rankings = Compare(ngramCategoryProfiles, documentText, ngramTokenizer, ngramProfiler, ngramRanker);
                    break;
                case ALGORITHM_SHORT_WORDS:
                    WordTokenizer shortWordsTokenizer = new WordTokenizer(maxTokenLength, new char[0], new char[0]);
                    TokenCountProfiler shortWordsProfiler = new TokenCountProfiler(profileSize: tokenCount);
                    PercentageContainedRanker shortWordsRanker = new PercentageContainedRanker();
                    List<TokenCountProfile> shortWordsCategoryProfiles;
                    if (parentCategory == null || !ShortWordsProfiles.TryGetValue(parentCategory, out shortWordsCategoryProfiles))
                    {
                        Extension.HandleError(activity, currentIndex, varValid, varError, reportError,
                            string.Format("The parent category \"{0}\" is unknown", parentCategory));
                        return;
                    }
                    rankings = Compare(shortWordsCategoryProfiles, documentText, shortWordsTokenizer, shortWordsProfiler, shortWordsRanker);
                    break;
                default:
                    Extension.HandleError(activity, currentIndex, varValid, varError, reportError, 
                        string.Format(I18N.L10NEx(LocalDef.I18N_TXT_RPT_CVM_INVALID_ALGORITHM, "\"{0}\" is not a valid algorithm"), algorithm));
                    return;
            }

            StringBuilder rankingBuilder = new StringBuilder();
            // `rank` is 1-based, so an `expectedIndex` still at 0 after the loop means the
            // expected category was not among the ranked profiles.
            int rank = 1;
            int expectedIndex = 0;
            double expectedValue = 0.0;
            foreach (var ranking in rankings)
            {
                // Each entry is appended as "rank;name;score;" with the score in invariant
                // culture, so the stored ranking does not depend on the machine's locale.
                rankingBuilder.Append(rank).Append(";").Append(ranking.Item1).Append(";").Append(ranking.Item2.ToString(CultureInfo.InvariantCulture)).Append(';');
                // Category names match case-insensitively. If several names match, the last one
                // wins, and the rank variable is overwritten each time.
                if (ranking.Item1.Equals(expectedCategory, StringComparison.InvariantCultureIgnoreCase))
                {
                    expectedIndex = rank;
                    // The raw score is multiplied by 100 so it can be compared with
                    // `minConfidence` and `minDifference`.
                    expectedValue = ranking.Item2 * 100.0;

                    if (!String.IsNullOrWhiteSpace(varRank))
                    {
                        Extension.SetVariable(varRank, expectedIndex);
                    }
                }
                rank++;
            }

            if (expectedIndex == 0)
            {
                Extension.HandleError(activity, currentIndex, varValid, varError, reportError,
                    string.Format(I18N.L10NEx(LocalDef.I18N_TXT_RPT_CVM_INVALID_CATEGORY, "The expected category \"{0}\" is unknown"), expectedCategory));
                return;
            }

            string rankingResult = rankingBuilder.ToString();
            // The result is invalid when the expected score is below `minConfidence`, or when the
            // expected category is not first and the first entry's scaled score exceeds it by more
            // than `minDifference`. For example, with a first entry of 0.40 (40) and the expected
            // one at 0.37 (37), the gap of 3 is within 5 and 37 is at least 20, so the result is
            // valid.
            var valid = !(expectedValue < minConfidence
                || (expectedIndex != 1 && rankings[0].Item2 * 100.0 - expectedValue > minDifference));

            if (!String.IsNullOrWhiteSpace(varRankings))
            {
                Extension.SetVariable(varRankings, rankingResult);
            }
            if (!String.IsNullOrWhiteSpace(varConfidence))
            {
                Extension.SetVariable(varConfidence, expectedValue);
            }
            if (!String.IsNullOrWhiteSpace(varValid))
            {
                Extension.SetVariable(varValid, valid);
            }
            // `create_finding_if_invalid` defaults to "true", so an invalid result produces a
            // finding unless this is turned off.
            if (!valid && createFindingIfInvalid)
            {   // Add a finding to the report
                Extension.FindingPDF(activity, currentIndex, 
                    documentPath, 
                    activity.Implementations[currentIndex].ReportSubjectI18N, 
                    true,
                    "Please check the language of the file \"" + documentPath + "\" manually."
                );
            }

            stopwatch.Stop();
            // The certainty logged here is the scaled `expectedValue`, and the time covers
            // profiling and ranking.
            Logg.Info("CVM Finished validation for \"" + documentPath + "\" with a certainty of " + expectedValue + " after a time of " + stopwatch.Elapsed);
            Logg.Info("CVM Ranking for \"" + documentPath + "\": " + rankingResult);
        }


        #endregion

        #region Ranking

        /// <summary>
        /// Profiles the document text with the same tokenizer and profiler settings as the
        /// algorithm selected in `ValidateCategory`. It then lets the ranker score every category
        /// profile against it and reduces each result to a (profile name, score) pair. The ranker's
        /// order is preserved, and `ValidateCategory` treats the first entry as the best match.
        /// </summary>
        private List<Tuple<string, double>> Compare<TProfile>(List<TProfile> categoryProfiles,
            string documentText,
            ITokenizer tokenizer,
            IProfiler<TProfile> profiler,
            IRanker<TProfile> ranker)
            where TProfile : IProfile
        {
            var documentProfile = profiler.CreateProfile("DocumentProfile", tokenizer, documentText);

            return ranker.Rank(categoryProfiles, documentProfile)
                .Select(rank => Tuple.Create(rank.Item1.Name, rank.Item2)).ToList();
        }

        #endregion

        #region Profile Management

        /// <summary>
        /// Starts the recursive walk at the algorithm's root directory with an empty category
        /// prefix, so the root's own profiles land under the key "".
        /// </summary>
        private static Dictionary<string, List<TProfile>> LoadCategoryProfiles<TProfile>(string storagePath)
            where TProfile : IProfile
        {
            Dictionary<string, List<TProfile>> result = new Dictionary<string, List<TProfile>>();
            LoadCategoryProfiles(result, storagePath, String.Empty);
            Logg.Info("CVM Successfully loaded Profiles");
            return result;
        }

        /// <summary>
        /// Adds one dictionary entry per directory and then recurses into sub-directories.
        /// `storagePath` is rebuilt each time from `rootPath` plus the accumulated relative path.
        /// For example, root/A/B yields the keys "", "A\\" and "A\\A\\B\\"… more precisely "",
        /// "A\\" and "A\\B\\".
        /// </summary>
        private static void LoadCategoryProfiles<TProfile>(
            Dictionary<string, List<TProfile>> allProfiles,
            string storagePath,
            string parentCategory) where TProfile : IProfile
        {
            string rootPath = storagePath;
            if (!String.IsNullOrWhiteSpace(parentCategory))
            {   // Extend path
                storagePath = Path.Combine(storagePath, parentCategory);
            }
            else
            {
                parentCategory = String.Empty;
            }

            // A missing directory throws, which stops the whole load.
            if (!Directory.Exists(storagePath))
            {
                throw new ArgumentException();
            }
            var directoryInfo = new DirectoryInfo(storagePath);
            // Only `.profile` files directly in this directory are read; deeper levels are handled
            // by the recursion.
            FileInfo[] profileFiles = directoryInfo.EnumerateFiles("*.profile", SearchOption.TopDirectoryOnly).ToArray();

            List<TProfile> profiles = new List<TProfile>(profileFiles.Length);
            XmlSerializer serializer = new XmlSerializer(typeof(TProfile));
            try
            {
                foreach (FileInfo profileFile in profileFiles)
                {
                    using (var reader = profileFile.OpenRead())
                    using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        profiles.Add((TProfile)serializer.Deserialize(xmlReader));
                    }
                }
            }
            catch (Exception ex)
            {
                Logg.Error("CVM Unable to load Profiles from " + storagePath + ".");
                Logg.Exc(ex);
            }

            allProfiles.Add(parentCategory, profiles);

            // Recursively enumerate sub-directories
            foreach (var subDi in directoryInfo.EnumerateDirectories())
            {
                // `rootPath` is passed rather than `storagePath` because `parentCategory` already
                // carries the full relative path, which also becomes the next dictionary key.
                LoadCategoryProfiles(allProfiles, rootPath, parentCategory + subDi.Name + "\\");
            }
        }

        #endregion
    }

    /// <summary>
    /// Localization keys passed to `I18N.L10NEx`, each alongside the English fallback text given at
    /// its call site.
    /// </summary>
    public class LocalDef
    {
        public const string I18N_TXT_RPT_CVM_NO_TEXT_INPUT = "i18n_txt_rpt_cvm_no_text_input";
        public const string I18N_TXT_RPT_CVM_INVALID_ALGORITHM = "i18n_txt_rpt_cvm_invalid_algorithm";
        public const string I18N_TXT_RPT_CVM_INVALID_CATEGORY = "i18n_txt_rpt_cvm_invalid_category";
    }
}
