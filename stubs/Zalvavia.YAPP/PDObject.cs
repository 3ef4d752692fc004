// Stand-in for the object model of the vendor's PDF library Zalvavia.YAPP (PDObject and its
// dictionary, array, stream, reference, page and form-field kinds), with only the members the PDF
// rules (ZALVAVIA.Automator.PDF) call. Every object wraps a PdfPig token of the document read by PDIDocument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UglyToad.PdfPig.Tokens;

namespace Zalvavia.YAPP
{
    /// <summary>
    /// The permission bits of the /P entry of the encryption dictionary (PDF 32000, table 22).
    /// </summary>
    [Flags]
    public enum UserAccessPermissions
    {
        AllowPrinting = 1 << 2,
        AllowModifyContents = 1 << 3,
        AllowExtractContent = 1 << 4,
        AllowModifyAnnotations = 1 << 5,
        AllowFillIn = 1 << 8,
        AllowScreenReaders = 1 << 9,
        AllowDocumentAssembly = 1 << 10,
        AllowFaithfulPrinting = 1 << 11
    }

    /// <summary>
    /// A PDF object of a document. A missing value is an object whose IsNull() is true, never C#
    /// null; IsNone() marks a link or outline item without any action. References are kept as read
    /// (IsRef) until a lookup resolves them. ToString() gives the object in PDF syntax.
    /// </summary>
    public class PDObject
    {
        internal readonly PDIDocument Doc;
        internal readonly IToken Token;
        internal readonly bool None;

        internal PDObject(PDIDocument doc, IToken token, bool none = false)
        {
            Doc = doc;
            Token = token;
            None = none;
        }

        internal static PDObject Make(PDIDocument doc, IToken token)
        {
            if (token is DictionaryToken || token is StreamToken)
                return new PDDictionary(doc, token);
            if (token is ArrayToken)
                return new PDArray(doc, (ArrayToken)token);
            return new PDObject(doc, token);
        }

        internal DictionaryToken DictToken
        {
            get { return Token is StreamToken ? ((StreamToken)Token).StreamDictionary : Token as DictionaryToken; }
        }

        // Navigation: paths like "/Catalog/Pages/Kids/1/Contents" (array positions 1-based),
        // "/Page[0]/Annots" (page 0-based), or keys relative to this object.
        public PDObject GetObject(string path)
        {
            return Doc.Walk(this, path);
        }

        public PDObject GetObject(string path, PDObject context)
        {
            return Doc.Walk(context, path);
        }

        public PDObject GetObject(int num, int gen)
        {
            return Doc.Resolve(new IndirectReferenceToken(new UglyToad.PdfPig.Core.IndirectReference(num, gen)));
        }

        public bool IsNull() { return !None && (Token == null || Token is NullToken); }
        public bool IsNone() { return None; }
        public bool IsName() { return Token is NameToken; }
        public bool IsName(string name) { return Token is NameToken && ((NameToken)Token).Data == name; }
        public bool IsString() { return Token is StringToken || Token is HexToken; }
        public bool IsArray() { return Token is ArrayToken; }
        public bool IsArray(int length) { return Token is ArrayToken && ((ArrayToken)Token).Length == length; }
        public bool IsDict() { return Token is DictionaryToken; }
        public bool IsNum() { return Token is NumericToken; }
        public bool IsInt() { return Token is NumericToken && ((NumericToken)Token).Data % 1 == 0; }
        public bool IsStream() { return Token is StreamToken; }
        public bool IsRef() { return Token is IndirectReferenceToken; }

        public bool DictIs(string type)
        {
            NameToken t;
            return DictToken != null && DictToken.TryGet(NameToken.Type, out t) && t.Data == type;
        }

        public PDDictionary GetDict() { return DictToken == null ? null : (this as PDDictionary ?? new PDDictionary(Doc, Token)); }
        public PDArray GetArray() { return Token is ArrayToken ? (this as PDArray ?? new PDArray(Doc, (ArrayToken)Token)) : null; }
        public PDStream GetStream() { return Token is StreamToken ? new PDStream(Doc, (StreamToken)Token) : null; }

        public PDRef GetRef()
        {
            var r = Token as IndirectReferenceToken;
            return r == null ? null : new PDRef { Num = (int)r.Data.ObjectNumber, Gen = r.Data.Generation };
        }

        public string GetName() { return Token is NameToken ? ((NameToken)Token).Data : null; }

        public string GetString()
        {
            if (Token is StringToken) return ((StringToken)Token).Data;
            if (Token is HexToken) return ((HexToken)Token).Data;
            return null;
        }

        /// <summary>
        /// The text of a string; PdfPig has already decoded UTF-16 (with byte order mark) and
        /// PDFDocEncoding.
        /// </summary>
        public string GetUnicodeString() { return GetString(); }

        /// <summary>
        /// The name (or text) of the object, e.g. the action kind "GoTo".
        /// </summary>
        public string GetCmd() { return GetName() ?? GetString() ?? ""; }

        public int GetInt() { return (int)((NumericToken)Token).Data; }
        public float GetNum() { return (float)((NumericToken)Token).Data; }

        public override string ToString()
        {
            if (None) return "None";
            var sb = new StringBuilder();
            Write(sb, Token);
            return sb.ToString();
        }

        internal static void Write(StringBuilder sb, IToken t)
        {
            if (t == null || t is NullToken) sb.Append("null");
            else if (t is NameToken) sb.Append('/').Append(((NameToken)t).Data);
            else if (t is StringToken) sb.Append('(').Append(((StringToken)t).Data.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(')');
            else if (t is HexToken) sb.Append('<').Append(((HexToken)t).GetHexString()).Append('>');
            else if (t is NumericToken) sb.Append(((NumericToken)t).Data.ToString(CultureInfo.InvariantCulture));
            else if (t is BooleanToken) sb.Append(((BooleanToken)t).Data ? "true" : "false");
            else if (t is IndirectReferenceToken)
            {
                var r = ((IndirectReferenceToken)t).Data;
                sb.Append(r.ObjectNumber).Append(' ').Append(r.Generation).Append(" R");
            }
            else if (t is ArrayToken)
            {
                sb.Append('[');
                var a = ((ArrayToken)t).Data;
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    Write(sb, a[i]);
                }
                sb.Append(']');
            }
            else if (t is DictionaryToken || t is StreamToken)
            {
                var d = t is StreamToken ? ((StreamToken)t).StreamDictionary : (DictionaryToken)t;
                sb.Append("<<");
                foreach (var kv in d.Data)
                {
                    sb.Append('/').Append(kv.Key).Append(' ');
                    Write(sb, kv.Value);
                }
                sb.Append(">>");
                if (t is StreamToken) sb.Append(" stream");
            }
            else sb.Append(t);
        }
    }

    public class PDDictionary : PDObject
    {
        internal PDDictionary(PDIDocument doc, IToken token) : base(doc, token) { }

        /// <summary>
        /// The value of a key with references resolved; a null object when the key is absent.
        /// </summary>
        public PDObject Lookup(string key)
        {
            return Doc.Resolve(LookupNF(key).Token);
        }

        /// <summary>
        /// The value of a key as written (references not followed).
        /// </summary>
        public PDObject LookupNF(string key)
        {
            IToken value;
            return Make(Doc, DictToken.TryGet(NameToken.Create(key), out value) ? value : null);
        }

        public IEnumerable<string> Keys
        {
            get { return DictToken.Data.Keys.ToList(); }
        }
    }

    public class PDArray : PDObject
    {
        internal PDArray(PDIDocument doc, ArrayToken token) : base(doc, token) { }

        public int Length
        {
            get { return ((ArrayToken)Token).Length; }
        }

        public PDObject Get(int i) { return Doc.Resolve(((ArrayToken)Token).Data[i]); }
        public PDObject GetNF(int i) { return Make(Doc, ((ArrayToken)Token).Data[i]); }
        public PDObject this[int i] { get { return Get(i); } }
    }

    public class PDStream
    {
        private readonly PDIDocument _doc;
        private readonly StreamToken _stream;

        internal PDStream(PDIDocument doc, StreamToken stream)
        {
            _doc = doc;
            _stream = stream;
        }

        /// <summary>
        /// Replaces buffer with the decoded data of the stream and returns its length. The
        /// second argument (a read mode or offset in the vendor library) is not needed here: the
        /// whole stream always comes decoded.
        /// </summary>
        public int GetData(ref byte[] buffer, int mode)
        {
            buffer = _doc.Decode(_stream);
            return buffer.Length;
        }

        public PDDictionary GetDict()
        {
            return new PDDictionary(_doc, _stream.StreamDictionary);
        }
    }

    public class PDRef
    {
        public int Num { get; set; }
        public int Gen { get; set; }
    }

    public class PDFieldInfo
    {
        public string Name { get; set; }
        public PDObject Value { get; set; }
    }

    /// <summary>
    /// A page: its dictionary plus the sizes PdfPig reads (with inherited boxes and rotation).
    /// </summary>
    public class PDIPage : PDDictionary
    {
        private readonly Lazy<UglyToad.PdfPig.Content.Page> _page;

        internal PDIPage(PDIDocument doc, DictionaryToken dict, Func<UglyToad.PdfPig.Content.Page> page) : base(doc, dict)
        {
            _page = new Lazy<UglyToad.PdfPig.Content.Page>(page);
        }

        public float Width { get { return (float)_page.Value.Width; } }
        public float Height { get { return (float)_page.Value.Height; } }

        private float UserUnit
        {
            get
            {
                NumericToken u;
                return DictToken.TryGet(NameToken.Create("UserUnit"), out u) ? (float)u.Data : 1f;
            }
        }

        public float ScaledWidth { get { return Width * UserUnit; } }
        public float ScaledHeight { get { return Height * UserUnit; } }
        public int Rotate { get { return _page.Value.Rotation.Value; } }

        /// <summary>
        /// The form fields whose widgets sit on this page: the field name (/T, from the widget or
        /// its parent field) and value (/V, likewise inherited).
        /// </summary>
        public PDFieldInfo[] GetFieldInfo()
        {
            var fields = new List<PDFieldInfo>();
            PDObject annots = Lookup("Annots");
            if (!annots.IsArray())
                return fields.ToArray();
            for (int i = 0; i < annots.GetArray().Length; i++)
            {
                PDObject annot = annots.GetArray().Get(i);
                if (!annot.IsDict() || !annot.GetDict().Lookup("Subtype").IsName("Widget"))
                    continue;
                PDDictionary field = annot.GetDict();
                while (field.Lookup("T").IsNull() && field.Lookup("Parent").IsDict())
                    field = field.Lookup("Parent").GetDict();
                if (field.Lookup("T").IsString())
                    fields.Add(new PDFieldInfo { Name = field.Lookup("T").GetUnicodeString(), Value = field.Lookup("V") });
            }
            return fields.ToArray();
        }

        /// <summary>
        /// Every object reachable from the page dictionary (not through /Parent), each once.
        /// </summary>
        public IEnumerable<PDObject> GetDepending()
        {
            var seen = new HashSet<UglyToad.PdfPig.Core.IndirectReference>();
            var found = new List<PDObject>();
            Collect(Token, seen, found);
            return found;
        }

        private void Collect(IToken token, HashSet<UglyToad.PdfPig.Core.IndirectReference> seen, List<PDObject> found)
        {
            var r = token as IndirectReferenceToken;
            if (r != null)
            {
                if (!seen.Add(r.Data))
                    return;
                PDObject o = Doc.Resolve(token);
                found.Add(o);
                token = o.Token;
            }
            if (token is ArrayToken)
                foreach (IToken t in ((ArrayToken)token).Data)
                    Collect(t, seen, found);
            var d = token is StreamToken ? ((StreamToken)token).StreamDictionary : token as DictionaryToken;
            if (d != null)
                foreach (var kv in d.Data)
                    if (kv.Key != "Parent" && kv.Key != "P")
                        Collect(kv.Value, seen, found);
        }
    }
}
