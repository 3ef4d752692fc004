/*
 * Encrypts parts of XML documents in place with an X.509 certificate through EncryptedXml,
 * replacing each chosen element with an EncryptedData element. Elements are chosen either by tag
 * name, where every match is encrypted, or by XPath, where only the first match is. The wrappers
 * look up the certificate by the exact subject string in X509Certificate_DistinguishedName, trying
 * the current user's store before the local machine's. File overloads load, encrypt and save back
 * to the same path.
 */
using System;

// for encryption/decryption
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IO;


namespace ZALVAVIA.Automator.Globals
{
    public static class EncryptDecrypt_CertificateBased
    {
         /// <summary>
         /// A node that is not an element, such as an attribute or text node, is left alone without
         /// error; passing false to ReplaceElement replaces the whole element rather than only its
         /// content.
         /// </summary>
         public static void Encrypt(XmlDocument Doc, XmlNode nodeToEncrypt, X509Certificate2 Cert)
        {
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (nodeToEncrypt == null)
                throw new ArgumentNullException("ElementToEncrypt");
            if (Cert == null)
                throw new ArgumentNullException("Cert");

            XmlElement docElement = nodeToEncrypt as XmlElement;

            // Nothing to do if the node is not an element.
            if (docElement == null)
            {
                return;
            }

            ////////////////////////////////////////////////
            // Create a new EncryptedXml object.
            EncryptedXml exml = new EncryptedXml();

            // Encrypt the element with the certificate.
            EncryptedData edElement = exml.Encrypt(docElement, Cert);

            ////////////////////////////////////////////////
            // Replace the element from the original XmlDocument
            // object with the encrypted element.
            EncryptedXml.ReplaceElement( docElement, edElement, false);
        }

        /// <summary>
        /// Encrypts every element in Doc whose tag name equals ElementToEncrypt.
        /// </summary>
        public static void Encrypt(XmlDocument Doc, string ElementToEncrypt, X509Certificate2 Cert)
        {
            // Check the arguments.
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (ElementToEncrypt == null)
                throw new ArgumentNullException("ElementToEncrypt");
            if (Cert == null)
                throw new ArgumentNullException("Cert");

            // Find the specified elements in the XmlDocument object.
            XmlNodeList nodes = Doc.GetElementsByTagName(ElementToEncrypt);

            if (nodes == null)
            {
                return;
            }

            ////////////////////////////////////////////////
            // Create a new EncryptedXml object.
            EncryptedXml exml = new EncryptedXml();

            // Encrypt each element with the certificate.
            while (nodes.Count > 0)
            {
                // nodes[0] is always the next plaintext match: the replaced element is gone from
                // the document and the list is queried again. Matches nested inside an encrypted
                // element are encrypted along with it and are no longer found.
                EncryptedData edElement = exml.Encrypt(nodes[0] as XmlElement, Cert);

                ////////////////////////////////////////////////
                // Replace the element from the original XmlDocument
                // object with the encrypted element.
                EncryptedXml.ReplaceElement(nodes[0] as XmlElement, edElement, false);

                nodes = Doc.GetElementsByTagName(ElementToEncrypt);
                if (nodes == null || nodes.Count == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// PreserveWhitespace keeps the file's formatting outside the encrypted parts. When no
        /// certificate matches, the file name is logged and the file is not rewritten.
        /// </summary>
        private static void EncryptElementBase(string element, string file, Boolean isXPath)
        {
            // read file into doc
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.PreserveWhitespace = true;
            xDoc.Load(file);

            X509Certificate2 Cert = GetCert(X509Certificate_DistinguishedName);
            if (Cert == null)
            {
                Logg.Error("Certificate not found:" + new System.IO.FileInfo(file).Name);
                return;
            }

            if (isXPath)
            {
                // SelectSingleNode takes only the first match; when nothing matches, the null node
                // makes Encrypt throw ArgumentNullException.
                Encrypt(xDoc, xDoc.SelectSingleNode(element), Cert);
            }
            else
            {
                Encrypt(xDoc, element, Cert);
            }

            xDoc.Save(file);
        }
        
        /// <summary>
        /// Works like the file variant but changes the caller's document in memory only, so the
        /// caller must save it.
        /// </summary>
        private static void EncryptElementBase(string element, XmlDocument xDoc, Boolean isXPath)
        {
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2 Cert = GetCert(X509Certificate_DistinguishedName);

            if (Cert == null)
            {
                Logg.Error("Certificate for encryption not found");
                return;
            }

            store.Close();

            if (isXPath)
            {
                Encrypt(xDoc, xDoc.SelectSingleNode(element), Cert);
            }
            else
            {
                Encrypt(xDoc, element, Cert);
            }
        }

        public static void EncryptElement(string elementName, string file)
        {
            EncryptElementBase(elementName, file, false);
        }

        public static void EncryptNode(string xPath, string file)
        {
            EncryptElementBase(xPath, file, true);
        }

        public static void EncryptElement(string elementName, XmlDocument xDoc)
        {
            EncryptElementBase(elementName, xDoc, false);
        }

        public static void EncryptNode(string xPath, XmlDocument xDoc)
        {
            EncryptElementBase(xPath, xDoc, true);
        }


        /// <summary>
        /// Tries the current-user store first, then the local-machine store; returns null when
        /// neither holds a match.
        /// </summary>
        private static X509Certificate2 GetCert(string distinguishedName)
        {
            X509Certificate2 ret = GetCert(distinguishedName, StoreLocation.CurrentUser);
            if (ret == null) ret = GetCert(distinguishedName, StoreLocation.LocalMachine);
            return ret;
        }

        private static X509Certificate2 GetCert(string distinguishedName, StoreLocation loc)
        {
            X509Store store = new X509Store(loc);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates;
            X509Certificate2 Cert = null;

            foreach (X509Certificate2 cert in certificates)
            {
                // Compares case-sensitively against the full Subject string, such as "CN=Example,
                // O=Org"; the first match in store order is returned.
                if (cert.Subject.Equals(distinguishedName))
                {
                    Cert = cert;
                    break;
                }
            }
            store.Close();
            return Cert;
        }

        /// <summary>
        /// Must hold the certificate's full subject before any EncryptElement or EncryptNode call,
        /// since GetCert compares against it exactly.
        /// </summary>
        public static string X509Certificate_DistinguishedName = "";
    }
}
