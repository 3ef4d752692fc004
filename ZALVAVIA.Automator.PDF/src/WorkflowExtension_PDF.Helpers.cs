/*
 * Helper members of the partial WorkflowExtension_PDF class. AddLinkToVar writes one LinkInfo as a
 * child element of an XML document's root. GetXObjectContents lazily yields inflated stream
 * contents from a page's dependent objects, skipping image XObjects. A static dictionary and a
 * CheckMode flags enum are also declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel.Composition;

using ZALVAVIA.Automator;
using ZALVAVIA.Automator.Globals;



using Zalvavia.YAPP;




using System.Xml;








namespace ZALVAVIA.Automator
{
    public partial class WorkflowExtension_PDF
    {

        /// <summary>
        /// Appends a "bookmark" element when isBookmark is true, otherwise a "link" element, with
        /// twelve children in alphabetical order. Null or empty strings become "". LinkType is
        /// written as flag names, for example "iseq, broken", and IsInternalLink as "True" or
        /// "False". x must already have a root element, because DocumentElement is used directly.
        /// </summary>
        private void AddLinkToVar(XmlDocument x, LinkInfo li, bool isBookmark = false)
        {
            XmlNode currentLink = x.DocumentElement.AppendChild(XmlHelper.Child(x, isBookmark ? "bookmark" : "link", ""));
            currentLink.AppendChild(XmlHelper.Child(x, "action", string.IsNullOrEmpty(li.Action) ? "" : li.Action));


            currentLink.AppendChild(XmlHelper.Child(x, "destname", string.IsNullOrEmpty(li.DestName) ? "" : li.DestName));
            currentLink.AppendChild(XmlHelper.Child(x, "destpage", li.DestPage.ToString()));
            currentLink.AppendChild(XmlHelper.Child(x, "destraw", string.IsNullOrEmpty(li.DestRaw) ? "" : li.DestRaw));
            currentLink.AppendChild(XmlHelper.Child(x, "fulldestpath", string.IsNullOrEmpty(li.FullTargetPath) ? "" : li.FullTargetPath));
            currentLink.AppendChild(XmlHelper.Child(x, "isinternal", li.IsInternalLink.ToString()));
            currentLink.AppendChild(XmlHelper.Child(x, "jscode", string.IsNullOrEmpty(li.JSCode) ? "" : li.JSCode));

            currentLink.AppendChild(XmlHelper.Child(x, "linktype", li.LinkType.ToString()));
            currentLink.AppendChild(XmlHelper.Child(x, "name", string.IsNullOrEmpty(li.Name) ? "" : li.Name));
            currentLink.AppendChild(XmlHelper.Child(x, "page", li.Page.ToString()));
            currentLink.AppendChild(XmlHelper.Child(x, "target", string.IsNullOrEmpty(li.Target) ? "" : li.Target));
            currentLink.AppendChild(XmlHelper.Child(x, "targetfile", string.IsNullOrEmpty(li.TargetFile) ? "" : li.TargetFile));



        }

        /// <summary>
        /// Static, so every instance of the class shares this one dictionary from string keys to
        /// DateTime values.
        /// </summary>
        private static Dictionary<string, DateTime> _duration = new Dictionary<string, DateTime>();

        /// <summary>
        /// Flag bits for document restrictions. Bits 9 to 11 are unused, so cannot_open is 4096,
        /// and a combination such as no_print | encrypted is 1 | 128 = 129.
        /// </summary>
        [Flags]
        private enum CheckMode
        {
            notset = 0,
            no_print = 1 << 0,
            no_modify_content = 1 << 1,
            no_copy_content = 1 << 2,
            no_commenting = 1 << 3,
            no_accessibility = 1 << 4,
            no_field_fill_and_sign = 1 << 5,
            no_assembly = 1 << 6,
            encrypted = 1 << 7,
            owner_password = 1 << 8,
            cannot_open = 1 << 12
        }

        public WorkflowExtension_PDF()
        {
        }







        /// <summary>
        /// Runs lazily: nothing happens, not even the GetPage call, until the result is enumerated,
        /// and each stream is inflated only when it is reached.
        /// </summary>
        private IEnumerable<string> GetXObjectContents(Zalvavia.YAPP.PDIDocument pdi, int page)
        {
            foreach (Zalvavia.YAPP.PDObject o in pdi.GetPage(page).GetDepending().Where(o => o.IsStream()))
            {
                Zalvavia.YAPP.PDObject streamDict = o.GetStream().GetDict();
                // Only streams whose dictionary is an XObject with Subtype Image are skipped. Any
                // other stream, whether an XObject or not, is inflated and returned.
                if (streamDict.DictIs("XObject"))
                {
                    if (streamDict.GetDict().Lookup("Subtype").IsName("Image"))
                    {
                        continue;
                    }
                }
                yield return InflateStream(o);
            }
        }








    }
}
