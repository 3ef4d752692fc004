// Stand-in for the font analyser of the vendor's PDF library Zalvavia.YAPP, with only the members
// the PDF rules (ZALVAVIA.Automator.PDF) call: the fonts a document uses, read from the font resources of its pages
// and of the form XObjects they draw.
using System.Collections.Generic;
using System.Linq;

namespace Zalvavia.YAPP.Tools
{
    public static class FontsAnalyzer
    {
        private static readonly string[] Standard14 =
        {
            "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic", "Helvetica", "Helvetica-Bold",
            "Helvetica-Oblique", "Helvetica-BoldOblique", "Courier", "Courier-Bold", "Courier-Oblique",
            "Courier-BoldOblique", "Symbol", "ZapfDingbats"
        };

        public class FontInfo
        {
            /// <summary>
            /// The /BaseFont name without a subset prefix ("ABCDEF+").
            /// </summary>
            public string Name { get; set; }
            public bool IsStandard { get; set; }
            public bool IsEmbedded { get; set; }
            public bool IsSubset { get; set; }
        }

        /// <summary>
        /// Each font dictionary used by the pages (resources inherited from the page tree
        /// included) and by their form XObjects, once.
        /// </summary>
        public static IEnumerable<FontInfo> GetFonts(PDIDocument pdf)
        {
            var fonts = new List<FontInfo>();
            var seen = new HashSet<string>();
            for (int i = 0; i < pdf.PageCount; i++)
            {
                PDDictionary node = pdf.GetPage(i);
                for (int depth = 0; node != null && depth < 32; depth++)
                {
                    AddFonts(node.Lookup("Resources"), fonts, seen, 0);
                    node = node.Lookup("Parent").GetDict();
                }
            }
            return fonts;
        }

        private static void AddFonts(PDObject resources, List<FontInfo> fonts, HashSet<string> seen, int depth)
        {
            if (!resources.IsDict() || depth > 16 || !seen.Add(resources.ToString()))
                return;
            PDObject fontDict = resources.GetDict().Lookup("Font");
            if (fontDict.IsDict())
                foreach (string key in fontDict.GetDict().Keys)
                {
                    PDObject font = fontDict.GetDict().Lookup(key);
                    if (font.IsDict() && seen.Add(fontDict.GetDict().LookupNF(key).ToString() + "|" + font.ToString()))
                        fonts.Add(Describe(font.GetDict()));
                }
            PDObject xobjects = resources.GetDict().Lookup("XObject");
            if (xobjects.IsDict())
                foreach (string key in xobjects.GetDict().Keys)
                {
                    PDObject x = xobjects.GetDict().Lookup(key);
                    if (x.IsStream() && x.GetDict().Lookup("Subtype").IsName("Form"))
                        AddFonts(x.GetDict().Lookup("Resources"), fonts, seen, depth + 1);
                }
        }

        private static FontInfo Describe(PDDictionary font)
        {
            string baseFont = font.Lookup("BaseFont").GetName() ?? "";
            bool subset = baseFont.Length > 7 && baseFont[6] == '+' && baseFont.Take(6).All(c => c >= 'A' && c <= 'Z');
            string name = subset ? baseFont.Substring(7) : baseFont;
            PDDictionary described = font;
            PDObject descendants = font.Lookup("DescendantFonts");
            if (descendants.IsArray() && descendants.GetArray().Length > 0 && descendants.GetArray().Get(0).IsDict())
                described = descendants.GetArray().Get(0).GetDict();
            PDObject descriptor = described.Lookup("FontDescriptor");
            bool embedded = descriptor.IsDict() && new[] { "FontFile", "FontFile2", "FontFile3" }.Any(k => !descriptor.GetDict().Lookup(k).IsNull());
            return new FontInfo { Name = name, IsSubset = subset, IsEmbedded = embedded, IsStandard = Standard14.Contains(name) };
        }
    }
}
