// Stand-in for the document class of the vendor's PDF library Zalvavia.YAPP, with only the
// members the PDF rules (ZALVAVIA.Automator.PDF) call. The file is read with PdfPig; everything reported comes from
// that reading: info dictionary, version, encryption and permissions, pages, outlines, link
// actions and destinations (through the navigator paths of PDObject.GetObject).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Tokens;

namespace Zalvavia.YAPP
{
    public class PDIDocument
    {
        private PdfDocument _pdf;
        private List<KeyValuePair<IndirectReference?, DictionaryToken>> _pages;

        public string Filename { get; private set; }
        public bool Valid { get; private set; }
        public bool Encrypted { get; private set; }
        public bool IsUserPasswordSet { get; private set; }
        public bool IsOwnerPasswordSet { get; private set; }
        public UserAccessPermissions UserAccessPermissions { get; private set; }
        public bool Linearized { get; private set; }
        public string Version { get; private set; }
        public string Author { get; private set; }
        public string CreationDate { get; private set; }
        public string Creator { get; private set; }
        public string Keywords { get; private set; }
        public string ModifyDate { get; private set; }
        public string Producer { get; private set; }
        public string Subject { get; private set; }
        public string Title { get; private set; }

        public int PageCount
        {
            get { return _pages == null ? 0 : _pages.Count; }
        }

        /// <summary>
        /// The root of the navigator paths ("/Catalog/...", "/Page[i]/...").
        /// </summary>
        public PDObject Navigator
        {
            get { return new PDObject(this, _pdf == null ? null : Catalog); }
        }

        private DictionaryToken Catalog
        {
            get { return _pdf.Structure.Catalog.CatalogDictionary; }
        }

        /// <summary>
        /// Opens a PDF file. The two flags of the vendor library are not needed. A file that needs
        /// a user password is not an error: it comes back not valid, encrypted, with no pages and
        /// the permissions of its encryption dictionary. A file that is no readable PDF throws.
        /// </summary>
        public static PDIDocument Load(string path, bool flag1, bool flag2)
        {
            var doc = new PDIDocument { Filename = path };
            byte[] bytes = File.ReadAllBytes(path);
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
            Match first = Regex.Match(text, @"\d+\s+\d+\s+obj(.*?)endobj", RegexOptions.Singleline);
            doc.Linearized = first.Success && first.Groups[1].Value.Contains("/Linearized");
            try
            {
                doc._pdf = PdfDocument.Open(bytes);
            }
            catch (PdfDocumentEncryptedException)
            {
                // The encryption dictionary is read from the file text, as PdfPig gives no
                // document without the password.
                doc.Encrypted = doc.IsUserPasswordSet = true;
                Match enc = Regex.Match(text, @"/Encrypt\s+(\d+)\s+(\d+)\s+R");
                Match dict = enc.Success ? Regex.Match(text, @"(?<!\d)" + enc.Groups[1].Value + @"\s+" + enc.Groups[2].Value + @"\s+obj(.*?)endobj", RegexOptions.Singleline) : Regex.Match(text, @"/Encrypt\s*<<(.*?)>>", RegexOptions.Singleline);
                Match p = Regex.Match(dict.Groups[1].Value, @"/P\s+(-?\d+)");
                doc.UserAccessPermissions = (UserAccessPermissions)(p.Success ? int.Parse(p.Groups[1].Value) : 0);
                doc.IsOwnerPasswordSet = Regex.IsMatch(dict.Groups[1].Value, @"/O\s*[(<]");
                return doc;
            }
            doc.Version = doc._pdf.Version.ToString("0.0", CultureInfo.InvariantCulture);
            doc.Encrypted = doc._pdf.IsEncrypted;
            doc.UserAccessPermissions = (UserAccessPermissions)(-1);
            IToken encrypt = doc._pdf.Structure.Trailer.EncryptionToken;
            if (encrypt != null)
            {
                PDObject e = doc.Resolve(encrypt);
                if (e.IsDict())
                {
                    if (e.GetDict().Lookup("P").IsNum())
                        doc.UserAccessPermissions = (UserAccessPermissions)e.GetDict().Lookup("P").GetInt();
                    doc.IsOwnerPasswordSet = e.GetDict().Lookup("O").IsString();
                }
            }
            var info = doc._pdf.Information;
            doc.Author = info.Author;
            doc.CreationDate = info.CreationDate;
            doc.Creator = info.Creator;
            doc.Keywords = info.Keywords;
            doc.ModifyDate = info.ModifiedDate;
            doc.Producer = info.Producer;
            doc.Subject = info.Subject;
            doc.Title = info.Title;
            doc._pages = new List<KeyValuePair<IndirectReference?, DictionaryToken>>();
            IToken pages;
            if (doc.Catalog.TryGet(NameToken.Pages, out pages))
                doc.CollectPages(pages, null, 0);
            doc.Valid = true;
            return doc;
        }

        private void CollectPages(IToken node, IndirectReference? reference, int depth)
        {
            if (node is IndirectReferenceToken)
                reference = ((IndirectReferenceToken)node).Data;
            PDObject o = Resolve(node);
            if (!o.IsDict() || depth > 64)
                return;
            PDObject kids = o.GetDict().LookupNF("Kids");
            if (o.DictIs("Pages") || kids.IsArray())
            {
                if (kids.IsArray())
                    foreach (IToken kid in ((ArrayToken)kids.Token).Data)
                        CollectPages(kid, null, depth + 1);
            }
            else
                _pages.Add(new KeyValuePair<IndirectReference?, DictionaryToken>(reference, (DictionaryToken)o.Token));
        }

        public PDIPage GetPage(int index)
        {
            if (index < 0 || index >= PageCount)
                throw new ArgumentOutOfRangeException("index", index, "The document has " + PageCount + " pages.");
            return new PDIPage(this, _pages[index].Value, () => _pdf.GetPage(index + 1));
        }

        public bool HasOutline()
        {
            PDObject outlines = Navigator.GetObject("/Catalog/Outlines");
            return outlines.IsDict() && !outlines.GetDict().Lookup("First").IsNull();
        }

        /// <summary>
        /// The 0-based page of a named destination (/Dests or the /Names/Dests tree), or -1. The
        /// name may be given bare or in PDF syntax ("/Name", "(Name)").
        /// </summary>
        public int GetPageFromNamedDestination(string name)
        {
            if (name.StartsWith("/"))
                name = name.Substring(1);
            else if (name.StartsWith("(") && name.EndsWith(")"))
                name = name.Substring(1, name.Length - 2);
            return PageOfDestination(NamedDestination(name));
        }

        public void Close()
        {
            if (_pdf != null)
                _pdf.Dispose();
        }

        internal PDObject Resolve(IToken token)
        {
            try
            {
                for (int i = 0; token is IndirectReferenceToken && i < 32; i++)
                    token = _pdf.Structure.GetObject(((IndirectReferenceToken)token).Data).Data;
            }
            catch
            {
                token = null;
            }
            return PDObject.Make(this, token is IndirectReferenceToken ? null : token);
        }

        internal byte[] Decode(StreamToken stream)
        {
            return stream.Decode(_pdf.Structure.FilterProvider, _pdf.Structure.TokenScanner).ToArray();
        }

        /// <summary>
        /// Follows a navigator path from an object. Besides dictionary keys and 1-based array
        /// positions it knows the link and outline pseudo-keys: ActionEx (the action, or a GoTo
        /// made from /Dest, or "None"), and relative to an action Actionkind (/S), Destfile and
        /// DestfileRaw (the file of /F), Destination (the explicit destination array), Destname
        /// (a named destination) and Destpage (the 0-based target page).
        /// </summary>
        internal PDObject Walk(PDObject from, string path)
        {
            PDObject current = from;
            foreach (string key in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (_pdf == null || current == null)
                    return new PDObject(this, null);
                Match page = Regex.Match(key, @"^Page\[(\d+)\]$");
                int n;
                if (key == "Catalog")
                    current = PDObject.Make(this, Catalog);
                else if (page.Success)
                {
                    int i = int.Parse(page.Groups[1].Value);
                    current = PDObject.Make(this, i < PageCount ? _pages[i].Value : null);
                }
                else if (current.IsArray() && int.TryParse(key, out n))
                    current = n >= 1 && n <= current.GetArray().Length ? current.GetArray().Get(n - 1) : new PDObject(this, null);
                else if (current.IsNone() || current.DictToken == null)
                    current = new PDObject(this, null);
                else
                    current = PseudoKey(current.GetDict(), key);
            }
            return current;
        }

        private PDObject PseudoKey(PDDictionary dict, string key)
        {
            switch (key)
            {
                case "ActionEx":
                    if (dict.Lookup("A").IsDict())
                        return dict.Lookup("A");
                    if (!dict.Lookup("Dest").IsNull())
                        return new PDDictionary(this, new DictionaryToken(new Dictionary<NameToken, IToken>
                        {
                            { NameToken.S, NameToken.Create("GoTo") },
                            { NameToken.D, dict.LookupNF("Dest").Token }
                        }));
                    return new PDObject(this, null, true);
                case "Actionkind":
                    return dict.Lookup("S").IsName() ? dict.Lookup("S") : new PDObject(this, null);
                case "Destfile":
                case "DestfileRaw":
                    PDObject f = dict.Lookup("F");
                    if (f.IsDict())
                        f = key == "Destfile" && f.GetDict().Lookup("UF").IsString() ? f.GetDict().Lookup("UF") : f.GetDict().Lookup("F");
                    return f.IsString() ? f : new PDObject(this, null);
                case "Destname":
                    PDObject d = dict.Lookup("D");
                    return d.IsName() || d.IsString() ? d : new PDObject(this, null);
                case "Destination":
                    return PDObject.Make(this, Destination(dict));
                case "Destpage":
                    ArrayToken dest = Destination(dict);
                    if (dest == null || dest.Length == 0)
                        return new PDObject(this, null);
                    if (dest.Data[0] is NumericToken)
                        return new PDObject(this, dest.Data[0]);
                    int p = PageOfDestination(dest);
                    return new PDObject(this, p < 0 ? null : new NumericToken(p));
                default:
                    return dict.Lookup(key);
            }
        }

        /// <summary>
        /// The explicit destination array of an action: /D itself, or for a local GoTo the array a
        /// named destination stands for.
        /// </summary>
        private ArrayToken Destination(PDDictionary action)
        {
            PDObject d = action.Lookup("D");
            if ((d.IsName() || d.IsString()) && action.Lookup("S").IsName("GoTo"))
                return NamedDestination(d.GetName() ?? d.GetString());
            return d.Token as ArrayToken;
        }

        private int PageOfDestination(ArrayToken dest)
        {
            if (dest == null || dest.Length == 0)
                return -1;
            if (dest.Data[0] is NumericToken)
                return (int)((NumericToken)dest.Data[0]).Data;
            var r = dest.Data[0] as IndirectReferenceToken;
            for (int i = 0; r != null && i < PageCount; i++)
                if (_pages[i].Key.HasValue && _pages[i].Key.Value.Equals(r.Data))
                    return i;
            return -1;
        }

        private ArrayToken NamedDestination(string name)
        {
            if (_pdf == null || name == null)
                return null;
            PDObject dests = Navigator.GetObject("/Catalog/Dests");
            PDObject target = dests.IsDict() ? dests.GetDict().Lookup(name) : new PDObject(this, null);
            if (target.IsNull())
                target = FromNameTree(Navigator.GetObject("/Catalog/Names/Dests"), name, 0);
            if (target.IsDict())
                target = target.GetDict().Lookup("D");
            return target.Token as ArrayToken;
        }

        private PDObject FromNameTree(PDObject node, string name, int depth)
        {
            if (node.IsDict() && depth < 32)
            {
                PDObject names = node.GetDict().Lookup("Names");
                for (int i = 0; names.IsArray() && i + 1 < names.GetArray().Length; i += 2)
                    if (names.GetArray().Get(i).GetString() == name)
                        return names.GetArray().Get(i + 1);
                PDObject kids = node.GetDict().Lookup("Kids");
                for (int i = 0; kids.IsArray() && i < kids.GetArray().Length; i++)
                {
                    PDObject found = FromNameTree(kids.GetArray().Get(i), name, depth + 1);
                    if (!found.IsNull())
                        return found;
                }
            }
            return new PDObject(this, null);
        }
    }
}
