/*
 * Path helpers for eCTD data. GetSequenceFromFilePath finds the sequence folder of a file below
 * one of several application folders. GetLeafPath builds an XPath-like location of an XML node
 * from the root down.
 */
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ZALVAVIA.Automator.Globals
{
	public static class eCTD
	{
		/// <summary>
		/// appPath and the |-separated altAppPaths are tried in order, all lowercased. "C:\Sub"
		/// with "c:\sub\0003\m1\a.pdf" gives "0003", and "????" means no match.
		/// </summary>
		public static string GetSequenceFromFilePath(string file, string appPath, string altAppPaths)
		{
			var pathes = (appPath + "|" + altAppPaths).ToLower().Split(new char[] { '|' });
			file = file.ToLower();

			foreach (var p in pathes)
			{
				if (string.IsNullOrEmpty(p)) continue;
				var myAppPath = p; if (!p.EndsWith(@"\")) myAppPath = p + @"\";
				if (file.StartsWith(myAppPath))
				{
					file = file.Replace(myAppPath, "");
					// The first folder below the matching application path is the sequence; a file
					// lying directly in that folder has no further backslash and has no sequence.
					var slash = file.IndexOf(@"\");
					if (slash < 0) return "????";
					return file.Substring(0, slash);
				}
			}

			return "????";

		}

		public static string GetLeafPath(XmlNode n, bool bIncludingDocumentElement, bool includeAttributes = true)
		{
			var s = "";

			if (n != null && n.ParentNode != null)
			{
				if (bIncludingDocumentElement)
				{
					if (n.NodeType == XmlNodeType.Document) return "";
				}
				else
				{
					if (n.ParentNode.NodeType == XmlNodeType.Document) return "";
				}
				s = GetLeafPath(n.ParentNode, bIncludingDocumentElement, includeAttributes) + "/" + ResolveNodeLocation(n,includeAttributes);
			}
			return s;
		}

		private static string ResolveNodeLocation(XmlNode n, bool includeAttributes = true)
		{
			var s = n.Name;

			if (n.Attributes != null)
			{
				// Sorting by name makes the predicates independent of attribute order in the
				// document.
				var sortedAttributeList = new SortedList<string, string>();
				if(includeAttributes)
				{
					foreach (XmlAttribute a in n.Attributes) sortedAttributeList.Add(a.Name, a.Value);
					foreach (var o in sortedAttributeList) s += "[@" + o.Key + "='" + o.Value + "']";
				}
			}
			if(n.Name.Equals("node-extension"))
			{
				if (n.SelectSingleNode("title") != null)
				{
					s += "[title='" + n.SelectSingleNode("title").InnerText + "']";
				}
			}
			return s;
		}

	}
}
