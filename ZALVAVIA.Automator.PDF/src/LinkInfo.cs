/*
 * Describes one link as a plain data record. LinkInfo holds the page it sits on, its target,
 * destination details, action text, script text and a LinkType value whose bits can be combined.
 * One constructor takes every value at once; the other copies all twelve properties from another
 * LinkInfo.
 */
namespace ZALVAVIA.Automator
{


    /// <summary>
    /// Each member after notset is a separate bit, so values combine with |. For example, iseq |
    /// broken is 2 | 256 = 258, and ToString on that value gives "iseq, broken".
    /// </summary>
    [System.Flags]
    public enum LinkType
    {
        notset = 0,
        unknown = 1 << 0,
        iseq = 1 << 1,
        iapp = 1 << 2,
        xapp = 1 << 3,
        extwww = 1 << 4,
        extother = 1 << 5,
        inactive = 1 << 6,
        idoc = 1 << 7,
        broken = 1 << 8,
        multiaction = 1 << 9,
        noinheritzoom = 1 << 10,
        rooted = (1 << 11),
        destproblem = (1 << 12),
        corrupt = (1 << 13),
        newwindow = (1 << 14),
        media = 1 << 15


    }


    public class LinkInfo
    {
        public int Page { get; set; }

        public string Target { get; set; }

        public string TargetFile { get; set; }

        public LinkType LinkType { get; set; }

        public int DestPage { get; set; }

        public string DestName { get; set; }

        public string Name { get; set; }

        public string DestRaw { get; set; }

        public bool IsInternalLink { get; set; }

        public string FullTargetPath { get; set; }

        public string Action { get; set; }

        public string JSCode { get; set; }

        /// <summary>
        /// Target and TargetFile are both set from the same target argument, so they start out
        /// equal. targetPage goes to DestPage, and destName comes after isInternal in the argument
        /// order.
        /// </summary>
        public LinkInfo(int page, string target, LinkType type, int targetPage, string name, string destRaw, bool isInternal, string destName, string fullTargetPath, string action, string jsCode)
        {
            Page = page;
            Target = target;
            LinkType = type;
            TargetFile = target;
            DestPage = targetPage;
            Name = name;
            DestRaw = destRaw;
            IsInternalLink = isInternal;
            DestName = destName;
            FullTargetPath = fullTargetPath;
            Action = action;
            JSCode = jsCode;
          
        }

        /// <summary>
        /// Assigns each property from li in turn. Strings are shared by reference, which is
        /// harmless because strings are immutable. A null li throws NullReferenceException.
        /// </summary>
        public LinkInfo(LinkInfo li)
        {
            Page = li.Page;
            Target = li.Target;
            LinkType = li.LinkType;
            TargetFile = li.TargetFile;
            DestPage = li.DestPage;
            Name = li.Name;
            DestRaw = li.DestRaw;
            IsInternalLink = li.IsInternalLink;
            DestName = li.DestName;
            FullTargetPath = li.FullTargetPath;
            Action = li.Action;
            JSCode = li.JSCode;
        }

    }
}
