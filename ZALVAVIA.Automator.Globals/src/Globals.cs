/*
 * Static helpers used across the program: string tests and conversions, and hashing of files and
 * text rendered as lowercase hex. They also check where a report folder lies relative to an
 * application folder, turn a report regex back into readable text, and size thread and cache
 * counts from machine data read through WMI. The IO class joins paths, enumerates folders lazily
 * and recursively, copies folder trees and cleans names. Failed WMI queries and enumerations are
 * logged through Logg and replaced by defaults or empty results.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

using System.ComponentModel.Composition;
using System.Globalization;
using System.Management;
using System.Text;
using System.ComponentModel.Composition.Hosting;
using System.Security.Cryptography;
using System.Collections;
using System.Xml.XPath;
using System.Xml.Schema;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;



namespace ZALVAVIA.Automator.Globals
{
	public static class Misc
	{
		/// <summary>
		/// int.Parse uses the current culture and integer style, so "42" and " -7 " pass, while
		/// "4.2", "" and null fail through the catch.
		/// </summary>
		public static bool IsNumeric(this string s)
		{
			try
			{
				int.Parse(s); return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Only a decimal point is allowed, and it is always '.': "3.14" passes, but a sign, spaces
		/// or separators make "-1", " 2" or "1,000" fail.
		/// </summary>
		public static bool IsDouble(string s)
		{
			try
			{
				double.Parse(s,System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture); return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// A bool is returned as it is, and a non-string object throws on the cast. Text is
		/// lowercased and yes, 1, no and 0 are rewritten; anything but "true" then becomes "False".
		/// So "YES" gives true, "10" becomes "TrueFalse" and gives false, and empty text gives
		/// false.
		/// </summary>
		public static bool BoolFromString(this object o)
		{
			if (o == null) return false;
			if (o is Boolean) return (bool)o;
			var s = (string)o;
			if (!String.IsNullOrEmpty(s)) s = s.ToLowerInvariant().Replace("yes", bool.TrueString).Replace("1", bool.TrueString).Replace("no", bool.FalseString).Replace("0", bool.FalseString);
			if (!s.Equals(bool.TrueString,StringComparison.InvariantCultureIgnoreCase)) s = bool.FalseString;

			return (!string.IsNullOrEmpty(s) && (bool)Convert.ChangeType(s, typeof(bool)));
		}

		/// <summary>
		/// A path that does not exist gives an empty string instead of throwing. Otherwise each of
		/// the 16 hash bytes becomes two hex digits, 32 lowercase characters in all.
		/// </summary>
		public static String GetMD5FromFile(this String strFile)
		{
			if (!File.Exists(strFile)) return "";

			byte[] hash;
			MD5 md5 = new MD5CryptoServiceProvider();
			StreamReader sr = new StreamReader(strFile);
			hash = md5.ComputeHash(sr.BaseStream);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.AppendFormat("{0:X2}", hash[i]);
			}
			sr.Close();
			return sb.ToString().ToLower();

		}

		/// <summary>
		/// Renders hex the same way as GetMD5FromFile for any algorithm, e.g. 64 characters for
		/// SHA-256. There is no existence check, so a missing file throws from the StreamReader.
		/// </summary>
		public static String GetHashFromFile(String strFile, HashAlgorithm alg)
		{
			byte[] hash;
			StreamReader sr = new StreamReader(strFile);
			hash = alg.ComputeHash(sr.BaseStream);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.AppendFormat("{0:X2}", hash[i]);
			}
			sr.Close();
			return sb.ToString().ToLower();

		}


		/// <summary>
		/// The text is hashed as UTF-8 bytes, so equal strings give equal hashes on any machine.
		/// </summary>
		public static String GetHashFromString(string text, HashAlgorithm alg)
		{
			byte[] hash = alg.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.AppendFormat("{0:X2}", hash[i]);
			}
			return sb.ToString().ToLower();
		}

		/// <summary>
		/// Returns false, meaning no collision, in four cases. The report folder is the
		/// application's parent or lies below it. The application folder is a direct subfolder of
		/// the report folder, or its parent is one. Or both paths are equal. For app C:\A\B, report
		/// C:\A gives false and report C:\X gives true. Trailing backslashes are trimmed first so
		/// the prefixes line up. The report folder must exist because its subfolders are listed.
		/// </summary>
		public static bool IsReportFolderCollision(string appPath, string reportPath)
		{
			if (appPath.EndsWith("\\")) appPath = appPath.Substring(0, appPath.Length - 1);
			if (reportPath.EndsWith("\\")) reportPath = reportPath.Substring(0, reportPath.Length - 1);

			// Subfolder paths are stored lowercase and every probe below is lowercased too,
			// because Contains compares exactly.
			var subDirs = new LowerCaseList();
			subDirs.AddRangeLowerCase(Directory.GetDirectories(reportPath));

			if (Directory.GetParent(appPath) != null && (reportPath + "\\").StartsWith(Directory.GetParent(appPath).FullName.ToLower() + "\\", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			else if (appPath.StartsWith(reportPath, StringComparison.OrdinalIgnoreCase) && subDirs.Contains(appPath.ToLower()))
			{
				return false;
			}
			else if (Directory.GetParent(appPath) != null && appPath.StartsWith(reportPath, StringComparison.OrdinalIgnoreCase) && subDirs.Contains(Directory.GetParent(appPath).FullName.ToLower()))
			{
				return false;
			}
			else if (appPath.StartsWith(reportPath, StringComparison.OrdinalIgnoreCase) && appPath.ToLower().Equals(reportPath, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			return true;

		}

		/// <summary>
		/// A pattern containing "(?x)#" yields the comment text after those five characters,
		/// trimmed, with doubled backslashes halved. Otherwise every ^ and one trailing $ are
		/// dropped and escaped dots restored: "^m1\.pdf$" gives "m1.pdf". Either result then passes
		/// through I18N.L10N.
		/// </summary>
		public static string GetReportStringFromRegex(string regexString)
		{
			string report = regexString;

			if (report.Contains("(?x)#"))
			{
				report = report.Substring(report.IndexOf("(?x)#") + 5).Trim();
				report = report.Replace(@"\\", @"\");
			}
			else
			{
				report = report.Replace("^", "");

				if (report.EndsWith("$"))
					report = report.Substring(0, report.Length - 1);

				report = report.Replace(@"\.", ".");
			}

			return I18N.L10N(report);
		}
		
		/// <summary>
		/// Sums physical cores over all Win32_Processor instances, so two processors with 4 cores
		/// each give 8; logical processor counts are only logged. A total of one core maps to 0,
		/// and a failed query keeps whatever was summed so far.
		/// </summary>
		public static int GetOptimalNumberOfThreads()
		{
			int numCores = 0;

			try
			{
				foreach (var item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
				{

					int nCore = Convert.ToInt32(item["NumberOfCores"]);
					int nProc = Convert.ToInt32(item["NumberOfLogicalProcessors"]);
					Logg.Info("Cores/logical processors: " + nCore + "/" + nProc);
					numCores += nCore;
				}
			}
			catch(Exception ex)
			{
				Logg.Error("Error getting machine processor configuration.");
				Logg.Exc(ex);
			}

			if (numCores == 1) numCores = 0;

			return Math.Max(0,numCores);
		}
		
		/// <summary>
		/// Memory is cut to whole GiB by integer division and stays 1 if the query fails. The
		/// result is GiB minus maxThreads plus 3, never below 3: 16 GiB with 8 threads gives 11,
		/// and 4 GiB with 8 threads gives -1, so 3.
		/// </summary>
		public static int GetOptimalPDFCacheSize(int maxThreads)
		{

			Int64 lMemSize = 1;

			try
			{
				foreach (var item in new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
				{
					string sMemSize = item["TotalPhysicalMemory"].ToString();
					Logg.Info("Memory size: " + sMemSize);
					lMemSize = (Convert.ToInt64(sMemSize) / 1024 / 1024 / 1024);
				}
			}
			catch (Exception ex)
			{
				Logg.Error("Error getting machine memory configuration.");
				Logg.Exc(ex);
			}

			return Math.Max(3, Convert.ToInt32(lMemSize) - maxThreads + 3);

		}


		/// <summary>
		/// Requires seven space-separated fields: four one- or two-digit numbers, a month as digits
		/// or three letters, a literal ? and a four-digit year. Wildcards, ranges or lists in any
		/// field fail the match.
		/// </summary>
		public static bool IsOneTimeExecutionCronString(string cronString)
		{
			Regex rx = new Regex(@"^([0-9]{1,2} ){4}([a-zA-Z]{3}|[0-9]{1,2}) \? [0-9]{4}$");

			return rx.IsMatch(cronString);
		}
	}

	internal class LowerCaseList : List<string>
	{
		public void AddRangeLowerCase(IEnumerable<string> items)
		{
			foreach (var i in items)
				Add(i.ToLower());
		}
	}

	public static class StringExtensions
	{
		/// <summary>
		/// Replaces every match under the given comparison, so ("aAa", "a", "b", OrdinalIgnoreCase)
		/// gives "bbb". The search resumes after the inserted text, so a newValue containing
		/// oldValue is not replaced again.
		/// </summary>
		public static string Replace(this string originalString, string oldValue, string newValue, StringComparison comparisonType)
		{
			int startIndex = 0;
			while (true)
			{
				startIndex = originalString.IndexOf(oldValue, startIndex, comparisonType);
				if (startIndex == -1)
					break;

				originalString = originalString.Substring(0, startIndex) + newValue + originalString.Substring(startIndex + oldValue.Length);

				startIndex += newValue.Length;
			}

			return originalString;
		}
	}

	public static class IO
	{
		/// <summary>
		/// Drops one trailing backslash of the first path and turns forward slashes into
		/// backslashes. Each leading ..\ of the second path removes the last segment of the first:
		/// "C:\a\b\" with "..\c.txt" gives "C:\a\c.txt". Once the first path has no backslash left,
		/// further ..\ prefixes are just dropped. The first path must not be empty.
		/// </summary>
		public static string BuildFullPath1(string strPath1, string strPath2)
		{
			if (strPath1.Substring(strPath1.Length - 1, 1).Equals(@"\"))
			{
				strPath1 = strPath1.Substring(0, strPath1.Length - 1);
			}

			strPath1 = strPath1.Replace(@"/", @"\");
			strPath2 = strPath2.Replace(@"/", @"\");

			while (true)
			{
				if (strPath2.Length >= 3 && strPath2.Substring(0, 3).Equals(@"..\"))
				{
					int i = strPath1.LastIndexOf(@"\");
					if (i >= 0)
					{
						if (i == 0) strPath1 = "";
						if (i > 0) strPath1 = strPath1.Substring(0, i);
					}

					strPath2 = strPath2.Substring(3);
				}
				else
				{
					break;
				}
			}

			return strPath1 + @"\" + strPath2;
		}

		

		private static object _myLock = new object();

		/// <summary>
		/// With AllDirectories, every subfolder is walked whatever the pattern, and its files come
		/// before those of path itself. The optional regex is unanchored and tested against the
		/// full path, so it can match folder names as well. An error while a folder's sequences are
		/// set up is logged and yields nothing for that folder. Subfolders are reached only when
		/// the result is enumerated.
		/// </summary>
		public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOpt, string searchRegEx = null)
		{
			var rexSearchPattern = new Regex(string.IsNullOrEmpty(searchRegEx)?".*":searchRegEx);

			try
			{
				
				var dirs = Enumerable.Empty<string>();


				if (searchOpt == SearchOption.AllDirectories)
				{
					if(string.IsNullOrEmpty(searchRegEx))
						dirs = Directory.EnumerateDirectories(path)
						.SelectMany(x => EnumerateFiles(x, searchPattern, searchOpt, searchRegEx));
					else
						dirs = Directory.EnumerateDirectories(path)
						.SelectMany(x => EnumerateFiles(x, searchPattern, searchOpt, searchRegEx))
						.Where(file => rexSearchPattern.IsMatch(file));

				}

				if (string.IsNullOrEmpty(searchRegEx))
					return dirs.Concat(Directory.EnumerateFiles(path, searchPattern));
				else
					return dirs.Concat(Directory.EnumerateFiles(path, searchPattern).Where(file => rexSearchPattern.IsMatch(file)));

			}
			catch(Exception exc)
			{
				Logg.Error("Error enumerating files:" + path + " / Search Pattern:" + searchPattern);
				Logg.Exc(exc);
				return Enumerable.Empty<string>();
			}

		}


		/// <summary>
		/// Works like EnumerateFiles, but for folders: recursion enters every subfolder, while
		/// searchPattern and the regex choose which folders are returned. Results from deeper
		/// levels come before a folder's direct children.
		/// </summary>
		public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOpt, string searchRegEx = null)
		{

			var rexSearchPattern = new Regex(string.IsNullOrEmpty(searchRegEx) ? ".*" : searchRegEx);

			try
			{

				var dirs = Enumerable.Empty<string>();

				if (searchOpt == SearchOption.AllDirectories)
				{
					if (string.IsNullOrEmpty(searchRegEx))
						dirs = Directory.EnumerateDirectories(path)
							.SelectMany(x => EnumerateDirectories(x, searchPattern, searchOpt, searchRegEx));
					else
						dirs = Directory.EnumerateDirectories(path)
							.SelectMany(x => EnumerateDirectories(x, searchPattern, searchOpt, searchRegEx))
							.Where(dir => rexSearchPattern.IsMatch(dir));

				}

				if (string.IsNullOrEmpty(searchRegEx))
					return dirs.Concat(Directory.EnumerateDirectories(path, searchPattern));
				else
					return dirs.Concat(Directory.EnumerateDirectories(path, searchPattern).Where(dir => rexSearchPattern.IsMatch(dir)));
			}
			catch (Exception exc)
			{
				Logg.Error("Error enumerating directories:" + path + " / Search Pattern:" + searchPattern);
				Logg.Exc(exc);
				return Enumerable.Empty<string>();
			}
		}
		
		
		/// <summary>
		/// Files already in the target are overwritten when names match, and extra files there are
		/// kept.
		/// </summary>
		public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
		{
			if (!Directory.Exists(target.FullName))
			{
				Directory.CreateDirectory(target.FullName);
			}

			foreach (var fi in source.GetFiles())
			{
					fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
			}

			foreach (var diSourceSubDir in source.GetDirectories())
			{
				var nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
				CopyAll(diSourceSubDir, nextTargetSubDir);
			}
		}

		/// <summary>
		/// Replaces the nine characters Windows forbids in names with replaceChar, so "a/b:c" gives
		/// "a_b_c".
		/// </summary>
		public static string MakeValidFileOrFolderName(string fileOrFolder, string replaceChar = "_")
		{

			


			fileOrFolder = fileOrFolder.Replace(@"/", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"\", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@":", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"?", replaceChar);
			fileOrFolder = fileOrFolder.Replace("\"", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@">", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"<", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"|", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"*", replaceChar);
			
			return fileOrFolder;
		}

		/// <summary>
		/// Also replaces #, &amp; and +, which carry meaning inside a URL.
		/// </summary>
		public static string MakeValidFileOrFolderNameForURL(string fileOrFolder, string replaceChar = "_")
		{

			fileOrFolder = fileOrFolder.Replace(@"/", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"\", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@":", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"?", replaceChar);
			fileOrFolder = fileOrFolder.Replace("\"", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@">", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"<", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"|", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"*", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"#", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"?", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"&", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"+", replaceChar);
			return fileOrFolder;
		}

		/// <summary>
		/// Keeps backslash and colon so folder and drive parts survive, while forward slashes are
		/// replaced rather than treated as separators: "sub\a?b" gives "sub\a_b".
		/// </summary>
		public static string MakeValidRelativePath(string fileOrFolder, string replaceChar = "_")
		{
			fileOrFolder = fileOrFolder.Replace(@"/", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"?", replaceChar);
			fileOrFolder = fileOrFolder.Replace("\"", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@">", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"<", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"|", replaceChar);
			fileOrFolder = fileOrFolder.Replace(@"*", replaceChar);

			return fileOrFolder;
		}


	}
}
