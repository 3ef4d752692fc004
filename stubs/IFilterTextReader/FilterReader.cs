// Stand-in for the IFilterTextReader library (text extraction through Windows IFilter), with only
// the members the PDF rules (ZALVAVIA.Automator.PDF) call. The text of a PDF file is read with PdfPig: the words of
// each page joined by spaces, pages separated by new lines.
using System;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;

namespace IFilterTextReader
{
    /// <summary>
    /// A Windows job object that ends the filter processes with the program; there are no such
    /// processes here, so it has nothing to hold.
    /// </summary>
    public class Job
    {
        public bool AddProcess(IntPtr processHandle)
        {
            return true;
        }
    }

    public class FilterReader : StringReader
    {
        /// <summary>
        /// Reads the text of the file; the extension and the three options of the IFilter reader
        /// (disable embedded content, include properties, read into memory) do not apply.
        /// </summary>
        public FilterReader(string fileName, string extension, bool option1, bool option2, bool option3)
            : base(ReadText(fileName))
        {
        }

        private static string ReadText(string fileName)
        {
            using (PdfDocument pdf = PdfDocument.Open(fileName))
                return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        }
    }
}
