using System;

namespace ZALVAVIA.Automator.Globals
{
	public static class I18N 
	{

#pragma warning disable 1591

		public static string L10N(string text)
		{
			// The product name is swapped for the configured translation only outside the
			// debugger.
			if (!System.Diagnostics.Debugger.IsAttached)
				return text.Replace("ZALVAVIA.Automator", Config.GetAppSetting("AppNameTranslation"));
			return text;
		}
	}
}
