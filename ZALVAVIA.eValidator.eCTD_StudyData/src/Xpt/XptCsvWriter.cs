/*
 * Converts an XPT stream into CSV text by handing a small job object to XptReader as its NAMESTR
 * and observation handlers, so rows are written while the reader streams them and are never
 * collected in the document. Once the NAMESTR records are read, the job writes one header row of
 * variable names. It then writes one row per observation, with fields in NAMESTR order. When only
 * metadata is requested, the header handler returns false and reading stops after that header row.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace ZALVAVIA.eValidator.Xpt
{
    /// <summary>
    /// Writes the content of an XPT file as CSV.
    /// </summary>
    internal class XptCsvWriter
    {
        public static void ConvertToCsv(Stream inputStream, Stream outputStream, string separationString, bool onlyMetaData)
        {
            if (string.IsNullOrEmpty(separationString))
            {
                separationString = ",";
            }
            using (var streamWriter = new StreamWriter(outputStream))
            {
                var xptCsvConvertingJob = new XptCsvConvertingJob(streamWriter, separationString, onlyMetaData);

                // No metadata handler is passed, because the header row needs the column names,
                // and those only exist once the NAMESTR records have been read.
                var xptReader = new XptReader(null, xptCsvConvertingJob.WriteHeaders, xptCsvConvertingJob.WriteObservation);
                xptReader.ReadDocument(inputStream);
            }
        } 
        
        internal static void WriteHeaders(XptDocument xptDocument, StreamWriter writer, string separationString)
        {
            // write header row containing all name strings
            writer.WriteLine(string.Join(separationString, xptDocument.NameStrs.Select(str => QuoteCsvField(str.Name, separationString))));
        }

        internal static string QuoteCsvField(string value, string separationString)
        {
            // A value is quoted when it holds a comma, a quote, CR, LF or the separator, so a
            // comma is quoted even when another separator is used; inner quotes are doubled, e.g.
            // a"b becomes "a""b".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\r") || value.Contains("\n") || value.Contains(separationString))
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.Append("\"");
                foreach (var c in value)
                {
                    stringBuilder.Append(c);
                    if (c == '"')
                    {
                        stringBuilder.Append("\"");
                    }
                }
                stringBuilder.Append("\"");

                return stringBuilder.ToString();
            }
            return value;
        }

        internal static void WriteObservation(XptDocument xptDocument, StreamWriter writer, XptObservation xptObservation, string separationString)
        {
            // write a row for each observation
            var csvFields = new System.Collections.Generic.List<string>(xptDocument.NameStrs.Count);
            foreach (var nameStr in xptDocument.NameStrs)
            {
                // Values are looked up by the NAMESTR object itself; numbers are formatted by
                // ToString in the current culture, so missing numeric values come out as that
                // culture's NaN symbol.
                csvFields.Add(QuoteCsvField(xptObservation.Values[nameStr].ToString(), separationString));
            }
            writer.WriteLine(string.Join(separationString, csvFields));
        }
    }

    internal class XptCsvConvertingJob
    {
        private readonly StreamWriter _writer;
        private readonly string _separationString;
        private readonly bool _onlyMetaData;

        internal XptCsvConvertingJob(StreamWriter writer, string separationString, bool onlyMetaData)
        {
            _writer = writer;
            _separationString = separationString;
            _onlyMetaData = onlyMetaData;
        }

        internal bool WriteHeaders(XptDocument document)
        {
            XptCsvWriter.WriteHeaders(document, _writer, _separationString);
            // Returning false makes XptReader stop right after the header row, so onlyMetaData
            // yields a one-line file.
            return !_onlyMetaData;
        }

        internal bool WriteObservation(XptDocument document, XptObservation observation)
        {
            XptCsvWriter.WriteObservation(document, _writer, observation, _separationString);
            return true;
        }
    }
}
