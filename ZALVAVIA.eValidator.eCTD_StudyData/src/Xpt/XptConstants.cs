/*
 * Fixed texts of the SAS transport (XPT) format: the header record lines, the marker text for a
 * created data set, and the record line width.
 */
namespace ZALVAVIA.eValidator.Xpt
{
	public static class XptConstants
	{
		public const string LibraryHeader = "HEADER RECORD*******LIBRARY HEADER RECORD!!!!!!!000000000000000000000000000000";
		public const string MemberHeader =  "HEADER RECORD*******MEMBER  HEADER RECORD!!!!!!!000000000000000001600000000";
		public const string DscrptrHeader = "HEADER RECORD*******DSCRPTR HEADER RECORD!!!!!!!000000000000000000000000000000";
		public const string NamestrHeader = "HEADER RECORD*******NAMESTR HEADER RECORD!!!!!!!000000";
		public const string ObsHeader =     "HEADER RECORD*******OBS     HEADER RECORD!!!!!!!000000000000000000000000000000";

		public const string SasDataSetIsCreated = "SASDATA";

		/// <summary>
		/// Width in characters of one transport record line.
		/// </summary>
		public const int LineWidth = 80;
	}
}
