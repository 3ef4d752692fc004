/*
 * Registers a MEF-exported workflow action. The action compares two dotted version strings under a
 * named relation and writes the outcome into workflow variables. Initialize must run first,
 * because it builds the Extension helper from the imported profile and runtime data. CheckVersion
 * then uses that helper to resolve parameters, report errors and set variables. CheckVersion
 * resolves every parameter, validates and parses both versions, and evaluates the relation. Any
 * invalid input is passed to HandleError and returns before any variable is written.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ZALVAVIA.Automator.Globals;

namespace ZALVAVIA.Automator
{
  public class WorkflowExtension_Internal_Versioning
  {
    [Import] private CompositionContainer _myCC;

    /// <summary>
    /// Filled in by MEF composition; Initialize hands it, together with _runtimeData, to the
    /// Extension helper.
    /// </summary>
    [Import] private IProfileData _profileData;

    [Import] private IWorkflowRuntimeData _runtimeData;

    [Import] private ILicenseData _licenseData;

    private Extension Extension;

    private const string CATEGORY = "Internal";
    private const string VERSIONING = "Versioning";

    public static CompositionContainer _debugCC = null;

    [Export("MethodExport")]
    [WorkflowExtensionExportAttribute(Id = "", Category = WorkflowExtension_Internal_Versioning.CATEGORY,
      Subject = "", Check = "", Parameters = "", LicKey = "General")]
    public void Initialize(string context = null)
    {
      // CheckVersion dereferences this field, so invoking it before Initialize throws a
      // NullReferenceException.
      Extension = new Extension(_profileData, _runtimeData);
    }

    private static readonly Regex VersionStringRegex =
      new Regex(@"^[0-9]+\.[0-9]+(\.[0-9]+){0,2}$");

    /// <summary>
    /// These parameter names are also joined into the Parameters list of the CheckVersion export
    /// attribute.
    /// </summary>
    public const string P_EXPECTED_VERSION = "expected_version";
    public const string P_ACTUAL_VERSION = "actual_version";
    public const string P_SAVE_SUCCESS_TO = "save_success_to";
    public const string P_SAVE_RESULT_TO = "save_result_to";
    public const string P_SAVE_ERROR_TO = "save_error_to";
    public const string P_REPORT_ERROR = "report_error";
    public const string P_RELATION = "relation";

    [Export("MethodExport")]
    [WorkflowExtensionExportAttribute(
      Id = "{BCCBEA17-667C-4D96-A4D4-4A3EEA42576A}", Category = WorkflowExtension_Internal_Versioning.CATEGORY,
      Subject = WorkflowExtension_Internal_Versioning.VERSIONING,
      Check = "Compare version",
      Parameters =
        WorkflowExtension_Internal_Versioning.P_EXPECTED_VERSION + "," +
        WorkflowExtension_Internal_Versioning.P_ACTUAL_VERSION + "," +
        WorkflowExtension_Internal_Versioning.P_SAVE_SUCCESS_TO + "," +
        WorkflowExtension_Internal_Versioning.P_SAVE_ERROR_TO + "," +
        WorkflowExtension_Internal_Versioning.P_REPORT_ERROR + "," +
        WorkflowExtension_Internal_Versioning.P_RELATION + "," +
        WorkflowExtension_Internal_Versioning.P_SAVE_RESULT_TO,
      LicKey = "General")]
    public void CheckVersion(IWorkflowActivity activity,
      System.Collections.Generic.Dictionary<string, ActionParam> modParams)
    {
      // The resolved index selects which implementation's ActionParameters are read. The same
      // index is passed to HandleError on each failure path.
      var implementationIndex = Extension.GetActionParamsIndex(activity, modParams);
      var actionParams = activity.Implementations[implementationIndex].ActionParameters;
      var expectedVersionString = Extension.GetParamResolved(P_EXPECTED_VERSION,
        actionParams, modParams, false, string.Empty);
      var actualVersionString = Extension.GetParamResolved(P_ACTUAL_VERSION, actionParams,
        modParams, false, string.Empty);
      var saveSuccessVar = Extension.GetParamResolved(P_SAVE_SUCCESS_TO, actionParams,
        modParams, false, string.Empty);
      var saveResultVar = Extension.GetParamResolved(P_SAVE_RESULT_TO, actionParams,
        modParams, false, string.Empty);
      var saveErrorVar = Extension.GetParamResolved(P_SAVE_ERROR_TO, actionParams,
        modParams, false, string.Empty);
      // When report_error is absent, it falls back to "false" before conversion to bool.
      var reportError = Misc.BoolFromString(Extension.GetParamResolved(P_REPORT_ERROR,
        actionParams, modParams, false, "false"));
      var relation =
        Extension.GetParamResolved(P_RELATION, actionParams, modParams, false, string.Empty);

      // The null test comes first because Regex.IsMatch throws on a null input.
      if (expectedVersionString == null || !VersionStringRegex.IsMatch(expectedVersionString))
      {
        Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError,
          string.Format(I18N.L10NEx(LocalDef.I18N_TXT_RPT_INTERNAL_IS_NO_VERSION_STRING,
            "\"{0}\" is no valid version string"), expectedVersionString));
        return;
      }

      if (actualVersionString == null || !VersionStringRegex.IsMatch(actualVersionString))
      {
        Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError,
          string.Format(I18N.L10NEx(LocalDef.I18N_TXT_RPT_INTERNAL_IS_NO_VERSION_STRING,
            "\"{0}\" is no valid version string"), actualVersionString));
        return;
      }

      // Comparison is numeric per component, so "1.10" is greater than "1.9". Unset components
      // count as -1, so "1.2" is less than "1.2.0" and not equal to it.
      var expectedVersion = new System.Version(expectedVersionString);
      var actualVersion = new System.Version(actualVersionString);
      var result = false;
      // The relation tests actual against expected. For example, "ge" with actual "2.0" and
      // expected "1.5" yields true. Matching is case-sensitive.
      switch (relation)
      {
        case "ne":
          result = !actualVersion.Equals(expectedVersion);
          break;

        case "eq":
          result = actualVersion.Equals(expectedVersion);
          break;

        case "le":
          result = actualVersion.CompareTo(expectedVersion) <= 0;
          break;

        case "lt":
          result = actualVersion.CompareTo(expectedVersion) < 0;
          break;

        case "ge":
          result = actualVersion.CompareTo(expectedVersion) >= 0;
          break;

        case "gt":
          result = actualVersion.CompareTo(expectedVersion) > 0;
          break;

        // An unknown, differently cased or empty relation such as "GE" or "" ends here as an
        // error.
        default:
          Extension.HandleError(activity, implementationIndex, saveSuccessVar, saveErrorVar, reportError,
            string.Format(I18N.L10NEx(LocalDef.I18N_TXT_RPT_INTERNAL_IS_NO_RELATION,
              "\"{0}\" is no valid relation"), relation));
          return;
      }

      // The success flag records that the comparison ran and is set to true even when result is
      // false. A blank variable name skips the write.
      if (string.IsNullOrWhiteSpace(saveSuccessVar) == false)
        Extension.SetVariable(saveSuccessVar, true);

      if (string.IsNullOrWhiteSpace(saveResultVar) == false)
        Extension.SetVariable(saveResultVar, result);
    }
  }

  /// <summary>
  /// Holds localization keys that are passed to I18N.L10NEx along with English fallback text for
  /// report messages.
  /// </summary>
  public static class LocalDef
  {
    public const string I18N_TXT_RPT_GENERAL_RESULT_FROM_OTHER_RULE = "i18n_txt_rpt_general_result_from_other_rule";
    public const string I18N_TXT_RPT_INTERNAL_IS_NO_VERSION_STRING = "i18n_txt_rpt_internal_is_no_version_string";
    public const string I18N_TXT_RPT_INTERNAL_IS_NO_RELATION = "i18n_txt_rpt_internal_is_no_relation";
  }
}
