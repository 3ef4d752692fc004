/*
 * Decodes one fixed-length observation row into a map from each NAMESTR to its value, reading each
 * variable's bytes at its Position for its Length. Numeric variables become doubles, with SAS
 * missing values as NaN; character variables become trimmed ASCII strings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZALVAVIA.eValidator.Xpt
{
    public class XptObservation
    {
        /// <summary>
        /// Keys are the document's own NAMESTR instances, so lookups must use those same objects.
        /// </summary>
        public Dictionary<XptNameStr, object> Values = new Dictionary<XptNameStr, object>();

        public XptObservation(byte[] bytes, List<XptNameStr> nameStrs)
        {
            // traverse each record in nameStr and fill observation values
            foreach (XptNameStr nameStr in nameStrs)
            {
                switch (nameStr.Type)
                {
                    case XptNameStrType.Numeric:
                        Values.Add(nameStr, XptDataConverter.ConvertToDouble(bytes, nameStr.Position, nameStr.Length));
                        break;
                    case XptNameStrType.Char:
                        Values.Add(nameStr, Encoding.ASCII.GetString(bytes, nameStr.Position, nameStr.Length).Trim());
                        break;
                    default:
                        // Any type code other than numeric or char aborts decoding of the whole
                        // row.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("XptObservation: {");
            foreach (var entry in Values)
            {
                stringBuilder.Append(entry.Key.Name).Append(": ").Append(entry.Value).Append(",");
            }
            stringBuilder.Append("}");
            return stringBuilder.ToString();
        }
    }
}
