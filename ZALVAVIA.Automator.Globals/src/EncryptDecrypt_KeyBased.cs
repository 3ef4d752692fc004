using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Xml;

using ZALVAVIA.Automator.Resources;

namespace ZALVAVIA.Automator.Globals
{
    public static class EncryptDecrypt_KeyBased
    {
        /// <summary>Encrypt specific XmlElements with a random AES session key that is itself encrypted with the RSA key</summary>
        public static void Encrypt_RSA(XmlDocument xDoc, string elementToEncrypt, string keyName, bool useXPath = false)
        {
            if (xDoc == null) throw new ArgumentNullException("Parameter xDoc must not be null");
            if (elementToEncrypt == null) throw new ArgumentNullException("Parameter elementToEncrypt must not be null");

            try
            {
                XmlNodeList elementsToEncrypt = null;

                // get all elements to be encrypted
                if (useXPath)
                {
                    elementsToEncrypt = xDoc.SelectNodes(elementToEncrypt);
                }
                else
                {
                    elementsToEncrypt = xDoc.GetElementsByTagName(elementToEncrypt);
                }

                // nothing to encrypt, return
                if (elementsToEncrypt == null)
                {
                    return;
                }

                // read RSA key from KeyContainerXml
                CspParameters cspParams = new CspParameters();
                cspParams.KeyContainerName = Guid.NewGuid().ToString();
                RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider(cspParams);
                rsaProvider.FromXmlString(EncryptDecrypt_KeyBased.SecureStringToString(EncryptDecrypt_KeyBased.KeyContainerXml));

                // AES of randomn symmetric key for encrypt 
                RijndaelManaged sessionKey = new RijndaelManaged();
                sessionKey.KeySize = 256;

                // encrypt elements iteratively (always the first element of the current list is encrypted, then the list is read again)
                while (elementsToEncrypt.Count > 0)
                {
                    EncryptedXml encryptedXml = new EncryptedXml();

                    // encrypt the first element of the NodeList
                    byte[] rgbOutput = encryptedXml.EncryptData(elementsToEncrypt[0] as XmlElement, (SymmetricAlgorithm)sessionKey, false);

                    //Construct an EncryptedData object and populate
                    // it with the desired encryption information.
                    EncryptedData edElement = new EncryptedData();
                    edElement.Type = EncryptedXml.XmlEncElementUrl;
                    edElement.Id = elementToEncrypt + Guid.NewGuid().ToString();

                    // the algorithms which are used for symmetric encryption
                    edElement.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);

                    // encrypt session key and seralize it (so it can be used in decryption)
                    EncryptedKey ek = new EncryptedKey();
                    byte[] encryptedKey = EncryptedXml.EncryptKey(sessionKey.Key, rsaProvider, false);
                    ek.CipherData = new CipherData(encryptedKey);
                    ek.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);
                    DataReference dref = new DataReference();
                    dref.Uri = "#" + edElement.Id;
                    ek.AddReference(dref);

                    edElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(ek));

                    //Add a KeyName to the encrypted key.
                    KeyInfoName kin = new KeyInfoName();
                    kin.Value = string.IsNullOrEmpty(keyName) ? "jw_ev5_key" : keyName;
                    ek.KeyInfo.AddClause(kin);

                    // Save the encrypted element.
                    edElement.CipherData.CipherValue = rgbOutput;
                    try
                    {
                        //Replace the element from the original XmlDocument object with the EncryptedData element.
                        EncryptedXml.ReplaceElement(elementsToEncrypt[0] as XmlElement, edElement, false);
                    }
                    catch { }

                    // get all new elements after encryption
                    if (useXPath)
                    {
                        elementsToEncrypt = xDoc.SelectNodes(elementToEncrypt);
                    }
                    else
                    {
                        elementsToEncrypt = xDoc.GetElementsByTagName(elementToEncrypt);
                    }

                    // end loop if there are no new elements to encrypt
                    if (elementsToEncrypt == null || elementsToEncrypt.Count == 0)
                    {
                        break;
                    }
                }

                // Last work to do, clear the key from the resource 
                // so that it will not persist anymore. 
                rsaProvider.PersistKeyInCsp = false;
                rsaProvider.Clear();
                sessionKey.Clear();
            }
            catch (System.Exception ex)
            {
                Logg.Exc(ex);
                throw ex;
            }
        }

        /// <summary>Decrypt a specific XmlElement with one of the keys from the container </summary>
        public static void Decrypt_RSA(XmlDocument xDoc, string keyName)
        {
            if (xDoc == null) throw new ArgumentNullException("Decrypt_RSA: xDoc Parameter must not be null!");

            XmlDocument keyDoc = new XmlDocument();
            keyDoc.XmlResolver = null;
            keyDoc.LoadXml(SecureStringToString(EncryptDecrypt_KeyBased.KeyContainerXml));
            bool keyFound = false; 
            foreach (XmlNode keyNode in keyDoc.SelectNodes("//RSAKeyValue"))
            {
                if (String.IsNullOrEmpty(keyNode.OuterXml))
                    continue;
                try
                {
                    EncryptDecrypt_KeyBased.Decrypt_RSA_SingleKey(xDoc, keyName ?? keyNode.ParentNode.Attributes["id"].Value, StringToSecureString(keyNode.OuterXml));
                    keyFound = true;
                    break;
                }
                catch 
                { }
            }
            if (!keyFound)
                throw new Exception("RSA101");//No valid key found!
        }

        /// <summary>Decrypt a specific XmlElement with one key</summary>
        public static void Decrypt_RSA_SingleKey(XmlDocument xDoc, string keyName, SecureString theKey)
        {
            if (xDoc == null) throw new ArgumentNullException("Decrypt: xDoc Parameter must not be null!");
            if (theKey == null) throw new ArgumentNullException("Decrypt: key Parameter must not be null!");

            RSACryptoServiceProvider rsaProvider = null;
            try
            {
                // read RSA key from the given secure string
                CspParameters cspParams = new CspParameters();
                cspParams.KeyContainerName = Guid.NewGuid().ToString();
                rsaProvider = new RSACryptoServiceProvider(cspParams);
                rsaProvider.FromXmlString(EncryptDecrypt_KeyBased.SecureStringToString(theKey));

                // Create a new EncryptedXml object over the xml document.
                EncryptedXml exml = new EncryptedXml(xDoc);

                // Add a key-name mapping.
                // This method can only decrypt documents
                // that present the specified key name.
                exml.AddKeyNameMapping(String.IsNullOrEmpty(keyName) ? "jw_ev5_key" : keyName, rsaProvider);

                // Decrypt the xml.
                exml.DecryptDocument();
            }
            catch (System.Exception ex)
            {
                Logg.Exc(ex);
                throw ex;
            }
            finally
            {
                if (rsaProvider != null)
                {
                    rsaProvider.PersistKeyInCsp = false;
                    rsaProvider.Clear();
                }
            }
        }

        /// <summary>Encrypt a specific XmlElement with AES</summary>
        public static void Encrypt_AES(XmlDocument xDoc, string elementToEncrypt, bool useXPath = false)
        {
            if (xDoc == null) throw new ArgumentNullException("Parameter xDoc must not be null");
            if (elementToEncrypt == null) throw new ArgumentNullException("Parameter elementToEncrypt must not be null");

            try
            {
                XmlNodeList elementsToEncrypt = null;

                // get all elements to be encrypted
                if (useXPath)
                {
                    elementsToEncrypt = xDoc.SelectNodes(elementToEncrypt);
                }
                else
                {
                    elementsToEncrypt = xDoc.GetElementsByTagName(elementToEncrypt);
                }

                // nothing to encrypt, return
                if (elementsToEncrypt == null)
                {
                    return;
                }

                // AES of randomn symmetric key for encrypt 
                AesCryptoServiceProvider aesKey = new AesCryptoServiceProvider();

                //A 64 bit/8 byte salt ( can be any value you want )
                byte[] salt = Encoding.UTF8.GetBytes("SALT1234");

                // Pbkdf2 implementation to get secure randomized keys from a plain secret
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(SecureStringToString(EncryptDecrypt_KeyBased.KeyContainerXml), salt);

                //Using the PBKDF2 stuff we generate our randomized yet secure key (the derived IV bytes precede the key bytes)
                aesKey.Padding = PaddingMode.ISO10126;
                aesKey.IV = pdb.GetBytes(aesKey.BlockSize / 8);
                aesKey.Key = pdb.GetBytes(aesKey.KeySize / 8);

                // encrypt elements iteratively (always the first element of the current list is encrypted, then the list is read again)
                while (elementsToEncrypt.Count > 0)
                {
                    EncryptedXml encryptedXml = new EncryptedXml();

                    // every element gets its own random initialization vector, which is stored in front of its cipher value
                    aesKey.GenerateIV();

                    // encrypt the first element of the NodeList
                    byte[] rgbOutput = encryptedXml.EncryptData(elementsToEncrypt[0] as XmlElement, (SymmetricAlgorithm)aesKey, false);

                    //Construct an EncryptedData object and populate
                    // it with the desired encryption information.
                    EncryptedData edElement = new EncryptedData();
                    edElement.Type = EncryptedXml.XmlEncElementUrl;

                    // the algorithms which are used for symmetric encryption
                    edElement.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
                    edElement.CipherData.CipherValue = rgbOutput;

                    try
                    {
                        //Replace the element from the original XmlDocument object with the EncryptedData element.
                        EncryptedXml.ReplaceElement(elementsToEncrypt[0] as XmlElement, edElement, false);
                    }
                    catch { }

                    // get all new elements after encryption
                    if (useXPath)
                    {
                        elementsToEncrypt = xDoc.SelectNodes(elementToEncrypt);
                        if (elementsToEncrypt.Count == 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        elementsToEncrypt = xDoc.GetElementsByTagName(elementToEncrypt);
                        // end loop if there are no new elements to encrypt
                        if (elementsToEncrypt == null || elementsToEncrypt.Count == 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                Logg.Exc(ex);
                throw ex;
            }
        }

        /// <summary>Decrypt a specific XmlElement with an AES Key</summary>
        public static void Decrypt_AES(XmlDocument xDoc)
        {
			if (xDoc == null) throw new ArgumentNullException("Decrypt_AES: xDoc Parameter must not be null!");

            XmlDocument keyDoc = new XmlDocument();
            keyDoc.XmlResolver = null;
            string keyString = SecureStringToString(EncryptDecrypt_KeyBased.KeyContainerXml);
            bool keyFound = false;// If a matching key is not found the exception is passed to the caller, so the caller can react by reporting the failure OR try another method.
            if (keyString.StartsWith("<keys>"))
            {
                keyDoc.LoadXml(keyString);
                foreach (XmlNode keyNode in keyDoc.SelectNodes("//AESKeyValue"))
                {
                    if (String.IsNullOrEmpty(keyNode.OuterXml))
                        continue;
                    try
                    {
                        Decrypt_AES_SingleKey(xDoc, StringToSecureString(keyNode.InnerText));
                        keyFound = true;
                        break;
                    }
                    catch
                    { }
                }
            }
            else
            {
                try
                {
                    Decrypt_AES_SingleKey(xDoc, StringToSecureString(keyString));
                    keyFound = true;
                }
                catch
                { }
            }
            if (!keyFound)
                throw new Exception("AES101");//No valid key found!
        }

        /// <summary>Decrypt a specific XmlElement with an AES key</summary>
        public static void Decrypt_AES_SingleKey(XmlDocument xDoc, SecureString theKey)
        {
			if (xDoc == null) throw new ArgumentNullException("Decrypt: xDoc Parameter must not be null!");
            if (theKey == null) throw new ArgumentNullException("Decrypt: key Parameter must not be null!");

            try
            {
                // get all encrypted elements
                XmlNodeList encryptedElements = xDoc.GetElementsByTagName("EncryptedData");

                // nothing to decrypt, return
                if (encryptedElements == null || encryptedElements.Count == 0)
                {
                    return;
                }

                // AES of randomized symmetric salted key for encrypt 
                AesCryptoServiceProvider aesKey = new AesCryptoServiceProvider();

                // a 64 bit/8 byte salt ( can be any value you want )
                byte[] salt = Encoding.UTF8.GetBytes("SALT1234");

                // Pbkdf2 implementation to get secure randomized keys from a plain secret
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(SecureStringToString(theKey), salt);

                // Using the PBKDF2 stuff we generate our randomized yet secure key and initialization vector
                aesKey.Padding = PaddingMode.ISO10126;
                aesKey.IV = pdb.GetBytes(aesKey.BlockSize / 8);
                aesKey.Key = pdb.GetBytes(aesKey.KeySize / 8);

                while (encryptedElements.Count > 0)
                {
                    // Create a new EncryptedXml object over the xml document.
                    EncryptedXml exml = new EncryptedXml(xDoc);

                    EncryptedData ed = new EncryptedData();
                    ed.LoadXml(encryptedElements[0] as XmlElement);

                    // Decrypt the xml.
                    byte[] rgbOutput = exml.DecryptData(ed, (SymmetricAlgorithm)aesKey);

                    // replace the encrypted element with the decrypted xml
                    exml.ReplaceData(encryptedElements[0] as XmlElement, rgbOutput);

                    encryptedElements = xDoc.GetElementsByTagName("EncryptedData");
                }
            }
            catch (System.Exception ex)
            {
                Logg.Exc(ex);
                throw ex;
            }
        }

        /// <summary>check if the xml file is encrypted</summary>
        public static bool IsEncrypted(XmlDocument xDoc)
        {
            try
            {
                // get all encrypted elements
                XmlNodeList encryptedElements = xDoc.GetElementsByTagName("EncryptedData");

                // nothing is encrypted, return false
                if (encryptedElements == null || encryptedElements.Count == 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Global Key Container</summary>
        public static SecureString KeyContainerXml = new SecureString();

        /// <summary>Convert a string to a Secure String</summary>
        public static SecureString StringToSecureString(string input)
        {
            SecureString result = new SecureString();
            int strSize = input.Length;
            char[] ch = input.ToCharArray(0, strSize);

            foreach (char c in ch)
            {
                result.AppendChar(c);
            }

            return result;
        }
        
		/// Convert a SecureString to a string
        public static string SecureStringToString(this SecureString input)
        {
            string result = "";

            IntPtr Ptr = SecureStringToBSTR(input);
            result = PtrToStringBSTR(Ptr);
            return result;
        }

        /// <summary>Copies the contents of a SecureString to an unmanaged BSTR</summary>
        private static IntPtr SecureStringToBSTR(SecureString ss)
        {
            IntPtr result = new System.IntPtr();

            result = Marshal.SecureStringToBSTR(ss);
            return result;
        }

        /// <summary>Reads the string from a BSTR obtained from SecureStringToBSTR and zeroes and frees the BSTR</summary>
        private static string PtrToStringBSTR(IntPtr ptr)
        {
            string result = Marshal.PtrToStringBSTR(ptr);
            Marshal.ZeroFreeBSTR(ptr);
            return result;
        }
    }
}
