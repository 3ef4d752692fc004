using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace ZALVAVIA.Automator.Globals
{
    /// <summary>
    /// XML building, reading, loading, signature verification, DTD/XSD validation and XSLT
    /// transformation used by the engine and the extensions.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Receives one validation message with its position in the file.
        /// </summary>
        public delegate void ExtensionCallback(string line, string column, string message);

        /// <summary>
        /// Receives one validation message of a fragment with its context.
        /// </summary>
        public delegate void ExtensionCallback_Fragment(string context, string message);

        /// <summary>
        /// When set, no DTD or schema is fetched from the web while loading or validating.
        /// </summary>
        public static bool UseOfflineValidation { get; set; }

        #region Building

        /// <summary>
        /// Creates an attribute; a leading "@" of the name is dropped.
        /// </summary>
        public static XmlAttribute Attr(XmlDocument doc, string name, string value)
        {
            name = name.TrimStart('@');
            XmlAttribute a = name.StartsWith("xml:") ? doc.CreateAttribute(name, "http://www.w3.org/XML/1998/namespace") : doc.CreateAttribute(name);
            a.Value = value;
            return a;
        }

        /// <summary>
        /// Creates an element with the given text and an optional attribute; it is not appended.
        /// </summary>
        public static XmlNode Child(XmlDocument doc, string name, string value = "", XmlAttribute attr = null)
        {
            XmlElement e = doc.CreateElement(name);
            if (!string.IsNullOrEmpty(value))
                e.InnerText = value;
            if (attr != null)
                e.Attributes.Append(attr);
            return e;
        }

        /// <summary>
        /// Appends "@name" as an attribute, any other name as a child element, to parent and
        /// returns the new node.
        /// </summary>
        public static XmlNode Append(XmlDocument doc, XmlNode parent, string name, string value)
        {
            if (name.StartsWith("@"))
                return parent.Attributes.Append(Attr(doc, name, value));
            return parent.AppendChild(Child(doc, name, value));
        }

        #endregion

        #region Reading

        /// <summary>
        /// The node's text converted to T; a missing node or a text that does not convert gives
        /// defaultValue.
        /// </summary>
        public static T ValueFromNode<T>(XmlNode node, T defaultValue = default(T))
        {
            if (node == null)
                return defaultValue;
            string text = node.InnerText;
            try
            {
                if (typeof(T) == typeof(string))
                    return (T)(object)text;
                if (string.IsNullOrEmpty(text))
                    return defaultValue;
                if (typeof(T) == typeof(bool))
                    return (T)(object)Misc.BoolFromString(text.Trim());
                if (typeof(T).IsEnum)
                    return (T)Enum.Parse(typeof(T), text.Trim(), true);
                return (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string GetXmlValue(XmlNode node, string xpath, string defaultValue)
        {
            return GetXmlValue(node, xpath, null, defaultValue);
        }

        /// <summary>
        /// The text of the first node that xpath selects under node, or defaultValue.
        /// </summary>
        public static string GetXmlValue(XmlNode node, string xpath, XmlNamespaceManager nsmgr, string defaultValue = "")
        {
            if (node == null)
                return defaultValue;
            XmlNode n = nsmgr == null ? node.SelectSingleNode(xpath) : node.SelectSingleNode(xpath, nsmgr);
            return n == null ? defaultValue : n.InnerText;
        }

        public static string GetAttributeFromXPathNavigator(XPathNavigator nav, string localName, string namespaceURI, string defaultValue)
        {
            string value = nav.GetAttribute(localName, namespaceURI);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Loads a file; DTD processing as asked, remote DTDs only when not offline.
        /// </summary>
        public static XmlDocument LoadXmlFile(string file, DtdProcessing dtdProcessing = DtdProcessing.Ignore)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = dtdProcessing;
            settings.XmlResolver = dtdProcessing == DtdProcessing.Parse ? GetResolver() : null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(file, settings))
                doc.Load(reader);
            return doc;
        }

        /// <summary>
        /// Adds the document's namespaces to nsmgr: as "xxx" the namespace of the leaf elements
        /// (eCTD leaves sit in no namespace under a prefixed root) or else of the root, the
        /// prefixes declared on the root, and "xlink".
        /// </summary>
        public static void SetNamespaces(XmlNamespaceManager nsmgr, XmlDocument doc)
        {
            if (doc == null || doc.DocumentElement == null)
                return;
            foreach (XmlAttribute a in doc.DocumentElement.Attributes)
            {
                if (a.Prefix == "xmlns")
                    nsmgr.AddNamespace(a.LocalName, a.Value);
            }
            XmlNode leaf = doc.SelectSingleNode("//*[local-name()='leaf']");
            nsmgr.AddNamespace("xxx", (leaf ?? doc.DocumentElement).NamespaceURI);
            if (string.IsNullOrEmpty(nsmgr.LookupNamespace("xlink")))
                nsmgr.AddNamespace("xlink", "http://www.w3.org/1999/xlink");
        }

        #endregion

        #region Text

        /// <summary>
        /// Drops the characters that XML does not allow.
        /// </summary>
        public static string ReplaceNonXmlChars(string text)
        {
            return FilterXmlChars(text, null);
        }

        /// <summary>
        /// Drops the characters that XML does not allow, unpaired surrogates included.
        /// </summary>
        public static string ReplaceNonXmlCharsEx(string text)
        {
            return FilterXmlChars(text, null);
        }

        /// <summary>
        /// Replaces the characters that XML does not allow with a space.
        /// </summary>
        public static string MakeStringXmlCompliant(string text)
        {
            return FilterXmlChars(text, " ");
        }

        private static string FilterXmlChars(string text, string replacement)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    sb.Append(c).Append(text[++i]);
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
                else if (replacement != null)
                {
                    sb.Append(replacement);
                }
            }
            return sb.ToString();
        }

        #endregion

        #region Files

        /// <summary>
        /// Verifies the enveloped XML signature of a file against an RSA public key (XML form).
        /// A file without a signature verifies only when requireSignature is false.
        /// </summary>
        public static bool VerifyXmlFile(string file, string rsaKeyXml, bool preserveWhitespace, bool requireSignature)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = preserveWhitespace;
                doc.XmlResolver = null;
                doc.Load(file);
                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count == 0)
                    return !requireSignature;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(rsaKeyXml);
                    SignedXml signedXml = new SignedXml(doc);
                    signedXml.LoadXml((XmlElement)signatures[0]);
                    return signedXml.CheckSignature(rsa);
                }
            }
            catch (Exception e)
            {
                Logg.Exc(e);
                return false;
            }
        }

        public static void SaveXml(XmlDocument doc, string file)
        {
            doc.Save(file);
        }

        /// <summary>
        /// Transforms doc with the stylesheet file into an HTML copy beside the target XML file,
        /// named as the target with the ending .html.
        /// </summary>
        public static void TransformToHtml(XmlDocument doc, string target, string xsltFile)
        {
            XslCompiledTransform xsl = new XslCompiledTransform();
            xsl.Load(xsltFile, new XsltSettings(true, false), new XmlUrlResolver());
            using (XmlWriter writer = XmlWriter.Create(Path.ChangeExtension(target, ".html"), xsl.OutputSettings))
                xsl.Transform(doc, null, writer);
        }

        #endregion

        #region Paths

        /// <summary>
        /// The element path of the node behind a navigator cursor, without the leading "/";
        /// elements in a namespace without a prefix get the given prefix.
        /// </summary>
        public static string GetXPathFromNavCursor(object underlyingObject, string prefix)
        {
            XmlNode node = underlyingObject as XmlNode;
            if (node is XmlAttribute)
                return GetXPathFromNavCursor(((XmlAttribute)node).OwnerElement, prefix) + "/@" + node.Name;
            string path = "";
            for (; node != null && node.NodeType == XmlNodeType.Element; node = node.ParentNode)
            {
                string name = (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(node.NamespaceURI) && string.IsNullOrEmpty(node.Prefix))
                    ? prefix.TrimEnd(':') + ":" + node.LocalName : node.Name;
                path = name + (path.Length > 0 ? "/" + path : "");
            }
            return path;
        }

        /// <summary>
        /// The path of element names from the root to the node, e.g. "/ectd/m1/leaf".
        /// </summary>
        public static string GetAbsoluteNodePath(XmlNode node)
        {
            string path = "";
            for (; node != null && node.NodeType == XmlNodeType.Element; node = node.ParentNode)
                path = "/" + node.Name + path;
            return path;
        }

        #endregion

        #region Validation

        public static void ValidateXmlFile_DTD(string file, ExtensionCallback callback, string dtdFile)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.ValidationType = ValidationType.DTD;
            settings.XmlResolver = string.IsNullOrEmpty(dtdFile) ? GetResolver() : new DtdResolver(dtdFile);
            settings.ValidationEventHandler += (s, e) => callback(e.Exception.LineNumber.ToString(), e.Exception.LinePosition.ToString(), e.Message);
            Read(XmlReader.Create(file, settings));
        }

        public static void ValidateXmlFile_Schema(string file, ExtensionCallback callback, string schemaLocation, string schemaNamespace)
        {
            ValidateXmlFile_Schema(file, (s, e) => callback(e.Exception.LineNumber.ToString(), e.Exception.LinePosition.ToString(), e.Message), schemaLocation, schemaNamespace);
        }

        /// <summary>
        /// Validates a file against the schema at schemaLocation for schemaNamespace (empty for
        /// no target namespace); the handler receives every error and warning.
        /// </summary>
        public static void ValidateXmlFile_Schema(string file, ValidationEventHandler handler, string schemaLocation, string schemaNamespace)
        {
            XmlReaderSettings settings = SchemaSettings(schemaLocation, schemaNamespace);
            settings.ValidationEventHandler += handler;
            Read(XmlReader.Create(file, settings));
        }

        /// <summary>
        /// As ValidateXmlFile_Schema, with the schema taken from a local copy in cacheLocation
        /// when one of the same file name exists there.
        /// </summary>
        public static void ValidateXmlFile_Schema_LocalCache(string file, ExtensionCallback callback, string cacheLocation, string schemaLocation, string schemaNamespace)
        {
            string cached = Path.Combine(cacheLocation, Path.GetFileName(new Uri(schemaLocation, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(schemaLocation).LocalPath : schemaLocation));
            ValidateXmlFile_Schema(file, callback, File.Exists(cached) ? cached : schemaLocation, schemaNamespace);
        }

        /// <summary>
        /// Validates one element's XML against a schema, with the namespaces of the whole
        /// document in scope.
        /// </summary>
        public static void ValidateXmlFragment_Schema(string file, XmlDocument doc, string fragmentXml, ExtensionCallback_Fragment callback, string schemaLocation, string schemaNamespace)
        {
            XmlReaderSettings settings = SchemaSettings(schemaLocation, schemaNamespace);
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.ValidationEventHandler += (s, e) => callback(file, e.Message);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            SetNamespaces(nsmgr, doc);
            XmlParserContext context = new XmlParserContext(doc.NameTable, nsmgr, null, XmlSpace.None);
            Read(XmlReader.Create(new StringReader(fragmentXml), settings, context));
        }

        /// <summary>
        /// Validates one element's XML against a DTD: documentPreamble is the DOCTYPE line to put
        /// before it; dtdLocation, when given, replaces the DTD it names.
        /// </summary>
        public static void ValidateXmlFragment_DTD(string file, string documentPreamble, string fragmentXml, ExtensionCallback_Fragment callback, string dtdLocation)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.ValidationType = ValidationType.DTD;
            settings.XmlResolver = string.IsNullOrEmpty(dtdLocation) ? GetResolver() : new DtdResolver(dtdLocation);
            settings.ValidationEventHandler += (s, e) => callback(file, e.Message);
            XmlParserContext context = new XmlParserContext(null, null, null, XmlSpace.None);
            context.BaseURI = new Uri(Path.GetFullPath(file)).AbsoluteUri;
            Read(XmlReader.Create(new StringReader(documentPreamble + fragmentXml), settings, context));
        }

        private static XmlReaderSettings SchemaSettings(string schemaLocation, string schemaNamespace)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.XmlResolver = GetResolver();
            settings.Schemas.XmlResolver = GetResolver() ?? new XmlUrlResolver();
            settings.Schemas.Add(string.IsNullOrEmpty(schemaNamespace) ? null : schemaNamespace, schemaLocation);
            return settings;
        }

        private static void Read(XmlReader reader)
        {
            using (reader)
                while (reader.Read()) { }
        }

        private static XmlResolver GetResolver()
        {
            return UseOfflineValidation ? (XmlResolver)new XmlUrlResolverLocalOnly() : new XmlUrlResolver();
        }

        /// <summary>
        /// Resolves only local files, for offline validation.
        /// </summary>
        private class XmlUrlResolverLocalOnly : XmlUrlResolver
        {
            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                if (!absoluteUri.IsFile)
                    throw new XmlException("Offline validation: " + absoluteUri);
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
        }

        /// <summary>
        /// Hands a given DTD file out for the DTD a document names.
        /// </summary>
        private class DtdResolver : XmlUrlResolver
        {
            private readonly string _dtdFile;

            public DtdResolver(string dtdFile)
            {
                _dtdFile = dtdFile;
            }

            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                if (absoluteUri.AbsolutePath.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase))
                    return File.OpenRead(_dtdFile);
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
        }

        #endregion
    }
}
