/*
 * Holds one formatted run of Excel rich text as plain values that XML serialization can handle.
 * CreateFrom copies an EPPlus ExcelRichText into a segment, and MergeInto writes a segment's
 * values back onto a run. The colour travels as an alpha-first hex string through ColorExtensions,
 * so a round trip keeps the alpha channel.
 */
using OfficeOpenXml.Style;
using System;
using System.Xml.Serialization;

namespace ZALVAVIA.Automator
{
    [Serializable]
    [XmlType(TypeName = "Segment")]
    public class RichTextSegment
    {
        public int Index { get; set; }
        public string FontName { get; set; }
        public bool IsBold { get; set; }
        public string FontColor { get; set; }
        public bool IsItalic { get; set; }
        public bool IsUnderlined { get; set; }
        public bool IsStrikethrough { get; set; }
        public float FontSize { get; set; }
        /// <summary>
        /// Serialized as the standard xml:space attribute rather than as an element.
        /// </summary>
        [XmlAttribute("space", Namespace = "http://www.w3.org/XML/1998/namespace")]
        public string PreserveSpaces { get; set; }
        public ExcelVerticalAlignmentFont VerticalAlignment { get; set; }
        public string Text { get; set; }

        public RichTextSegment()
        {
            this.PreserveSpaces = "preserve";
        }

        public void MergeInto(ExcelRichText excelRichText)
        {
            excelRichText.Bold = this.IsBold;
            // A null or empty FontColor keeps the run's current colour; text that is neither a
            // colour name nor 6 or 8 hex digits throws ArgumentException.
            excelRichText.Color = this.FontColor.ToSystemDrawingColor(excelRichText.Color);
            excelRichText.FontName = this.FontName;
            excelRichText.Italic = this.IsItalic;
            // Any value other than "preserve", such as the "default" written by CreateFrom, turns
            // PreserveSpace off.
            excelRichText.PreserveSpace = PreserveSpaces.Equals("preserve");
            excelRichText.Size = this.FontSize;
            excelRichText.Strike = this.IsStrikethrough;
            excelRichText.UnderLine = this.IsUnderlined;
            excelRichText.VerticalAlign = this.VerticalAlignment;
            excelRichText.Text = this.Text;
        }

        public static RichTextSegment CreateFrom(ExcelRichText excelRichText, int index = 0)
        {
            var sampleItem = new RichTextSegment();
            sampleItem.Index = index;
            sampleItem.IsBold = excelRichText.Bold;
            // A null format gives alpha-first hex, so opaque red becomes "#FFFF0000", which
            // MergeInto parses back.
            sampleItem.FontColor = ColorExtensions.ToString(excelRichText.Color, null);
            sampleItem.FontName = excelRichText.FontName;
            sampleItem.IsItalic = excelRichText.Italic;
            sampleItem.FontSize = excelRichText.Size;
            sampleItem.IsStrikethrough = excelRichText.Strike;
            sampleItem.IsUnderlined = excelRichText.UnderLine;
            sampleItem.VerticalAlignment = excelRichText.VerticalAlign;
            sampleItem.PreserveSpaces = excelRichText.PreserveSpace ? "preserve" : "default";
            sampleItem.Text = excelRichText.Text;
            return sampleItem;
        }
    }
}
