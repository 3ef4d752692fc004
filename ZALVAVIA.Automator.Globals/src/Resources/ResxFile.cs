using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ZALVAVIA.Automator.Resources
{
    /// <summary>
    /// Reads the translations of a resx file, or of a profile's resx block, as key to text.
    /// </summary>
    public static class ResxFile
    {
        /// <summary>
        /// File name of a translation set in the Resources folder of the configuration, e.g.
        /// "ZALVAVIA.Automator.General.en-US.resources.resx".
        /// </summary>
        public static string FileName(string setName, string culture)
        {
            return "ZALVAVIA.Automator." + setName + "." + culture + ".resources.resx";
        }

        public static Dictionary<string, string> Read(Stream stream)
        {
            var texts = new Dictionary<string, string>();
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(stream);
            foreach (XmlNode data in doc.SelectNodes("//data[@name]"))
            {
                XmlNode value = data.SelectSingleNode("value");
                texts[data.Attributes["name"].Value] = value == null ? "" : value.InnerText;
            }
            return texts;
        }
    }
}
