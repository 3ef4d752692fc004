using System.Text;

namespace ZALVAVIA.eValidator.Xpt
{
    /// <summary>
    /// https://support.sas.com/techsup/technote/ts140.html
    /// </summary>
    public class XptNameStr
    {
        // indices in byte[]
        /// <summary>
        /// Variable type: numerical (value is '1') or string (value is '2').
        /// </summary>
        public XptNameStrType Type { get; set; }

        /// <summary>
        ///  Hash value computed from the variable name. Can be '0' if the variable order in the output is not know when trasformed from SAS dataset into portable file.
        /// </summary>
        public short HashOfName { get; set; }

        /// <summary>
        /// Length of a variable in bytes.
        /// </summary>
        public short Length { get; set; }
        /// <summary>
        /// Position of a variable in an observation (row/record).
        /// </summary>
        public short Index { get; set; }

        /// <summary>
        /// Name of the SAS variable (column).
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Descriptive label for a SAS variable.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// SAS format for a SAS variable.
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// Length of the format field.
        /// </summary>
        public short FormatFieldLength { get; set; }
        /// <summary>
        /// Number of decimals in a numeric SAS variable.
        /// </summary>
        public short FormatNumberOfDecimals { get; set; }
        /// <summary>
        /// Specify the justification of numeric, character, COMMA, and DOLLAR format.
        /// </summary>
        public XptJustification FormatJustification { get; set; }

        /// <summary>
        /// Informat for a SAS variable.
        /// </summary>
        public string InputFormat { get; set; }
        /// <summary>
        /// Informat length.
        /// </summary>
        public short InputFormatLength { get; set; }
        /// <summary>
        /// Informat decimals.
        /// </summary>
        public short InputFormatDecimals { get; set; }

        /// <summary>
        /// Byte position of variable in byte array representing observation.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Parses one NAMESTR record; the offsets follow the fixed record layout and the array must
        /// hold at least 88 bytes.
        /// </summary>
        public XptNameStr(byte[] bytes)
        {
            Type = (XptNameStrType)XptDataConverter.ConvertToShort(bytes, 0);
            HashOfName = XptDataConverter.ConvertToShort(bytes, 2);
            Length = XptDataConverter.ConvertToShort(bytes, 4);
            Index = XptDataConverter.ConvertToShort(bytes, 6);
            // Text fields are space-padded, hence the Trim; column lookups rely on the trimmed
            // Name.
            Name = Encoding.ASCII.GetString(bytes, 8, 8).Trim();
            Label = Encoding.ASCII.GetString(bytes, 16, 40).Trim();
            Format = Encoding.ASCII.GetString(bytes, 56, 8).Trim();
            FormatFieldLength = XptDataConverter.ConvertToShort(bytes, 64);
            FormatNumberOfDecimals = XptDataConverter.ConvertToShort(bytes, 66);
            FormatJustification = (XptJustification)XptDataConverter.ConvertToShort(bytes, 68);
            InputFormat = Encoding.ASCII.GetString(bytes, 72, 8).Trim();
            InputFormatLength = XptDataConverter.ConvertToShort(bytes, 80);
            InputFormatDecimals = XptDataConverter.ConvertToShort(bytes, 82);
            Position = XptDataConverter.ConvertToInt(bytes, 84);
        }

        public override string ToString()
        {
            return string.Format("Type: {0}, HashOfName: {1}, Length: {2}, Index: {3}, Name: {4}, Label: {5}, Format: {6}, FormatFieldLength: {7}, FormatNumberOfDecimals: {8}, FormatJustification: {9}, InputFormat: {10}, InputFormatLength: {11}, InputFormatDecimals: {12}, Position: {13}",
                Type, HashOfName, Length, Index, Name, Label, Format, FormatFieldLength, FormatNumberOfDecimals, FormatJustification, InputFormat, InputFormatLength, InputFormatDecimals, Position);
        }
    }
}
