/*
 * Provides XPath helpers that pull inner markup, comma-joined text, mixed text and the nearest
 * xml:base out of DOM nodes, returning "" rather than null when nothing is selected. It also has a
 * tolerant loader: it first tries a strict XML load, and if that fails it decodes the raw bytes,
 * patches control characters, leading junk, HTML entities and stray ampersands, then reloads and
 * returns one tagged message line per repair. A second part stores tagged fields of any object in
 * an existing XML file. Field attributes give a slash path and a default, SerializeByAttributes
 * turns each tagged field into a typed variable, and SerializeContainer loads the file, lets each
 * variable read or write its node, and saves. Last, a SOAP proxy for sync operations derives from
 * a protocol class that adds an Authorization header to every outgoing request.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using System.ComponentModel;
using System.Xml;
using System.Net;
using System.Web;

namespace ElbeLio
{   
    #region SERIALIZE_BY_ATTRIBUTES
    /// <summary>
    /// Event data carrying one Site reference, set by the constructor and exposed as a public
    /// field.
    /// </summary>
    public class SiteEventArgs : System.EventArgs
    {
        public Site site = null;
        public SiteEventArgs (Site s)
        {
            site = s;
        }
    }
    public class StringUtils
    {
        public static string SanitizeMarkup (string s)
        {
            return s;
        }
        //
        // Returns the first value if not null/empty; else, the second value is returned
        //
        public static string StringOrFallback (string val, string fallback)
        {
            // Both null and "" select the fallback; a whitespace-only value such as " " counts as
            // a value and is returned.
            if (null != val && "" != val)
                return val;
            return fallback;
        }

        // Returns empty string if node or selected node is null

        public static string GetChildInnerXml (XmlNamespaceManager nsmanager, XmlNode node, string childPath)
        {
            if (null == node)
                return "";

            // childPath is evaluated relative to node, and nsmanager must map any prefix it uses
            // or the query throws; the result is the child's contents as markup, e.g. <a><b/>x</a>
            // gives "<b/>x".
            XmlNode child = node.SelectSingleNode (childPath, nsmanager);

            if (null == child)
                return "";

            return child.InnerXml;
        }


        //
        // Note - return empty string if node is null
        //

        public static string GetMultiChildAsCSV (XmlNamespaceManager nsmanager, XmlNode node, string childPath)
        {
            if (null == node)
                return "";

            // Every match is visited in document order, so nodes "a", "" and "b" give "a,b".
            XmlNodeList list = node.SelectNodes (childPath, nsmanager);

            if (null == list)
                return "";

            if (0 == list.Count)
                return "";

            string ret = "";
            foreach (XmlNode child in list)
            {
                string t = child.InnerText;

                // Empty texts are skipped, so they never produce doubled commas.
                if (t.Length > 0)
                {
                    // separate non-empty values with commas
                    if (ret.Length > 0)
                        ret += ",";

                    ret += t;
                }
            }

            return ret;
        }

        public static string GetBaseUriForXPath (XmlNamespaceManager nsmanager, XmlNode node, string childPath)
        {
            if (null == node)
                return "";

            // Only the first match is used, and its base comes from the ancestor walk in
            // GetBaseUriForNode.
            XmlNode child = node.SelectSingleNode (childPath, nsmanager);

            if (null == child)
                return "";

            return GetBaseUriForNode (child);
        }

        // recursively find xml:base by searching up the tree if not found on node
        public static string GetBaseUriForNode (XmlNode n)
        {
            // Returns the raw value of the nearest xml:base on the node or its ancestors, not
            // resolved against outer ones: an outer "site/" with an inner "img/" yields "img/".
            if (null == n)
                return "";

            XmlAttributeCollection atts = n.Attributes;

            if (null != atts)
            {
                // The indexer looks up the qualified name, so it finds the attribute written with
                // the xml prefix.
                XmlAttribute att = n.Attributes ["xml:base"];
                if (null != att)
                    return att.Value;
            }

            XmlNode parent;

            // An attribute's ParentNode is null in the DOM, so the walk goes through OwnerElement
            // to reach the element that carries it.
            if (XmlNodeType.Attribute == n.NodeType)
            {
                parent = ((XmlAttribute) n).OwnerElement;
            }
            else
            {
                parent = n.ParentNode;
            }

            if (null != parent)
                return GetBaseUriForNode (parent);

            // Reaching the document node, which has no attributes and no parent, ends the search
            // with "".
            return "";
        }

        /// <summary>
        /// Determines if the uri is in an absolute or relative form.
        /// </summary>

        public static bool IsUriAbsolute (string str)
        {
            try
            {
                // The Uri constructor throws for a relative string such as "feed.xml" and for
                // null, and the catch turns any such failure into false.
                new Uri (str);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // this version expanded the elements to be their XML source

        public static string GetChildAsText (XmlNamespaceManager nsmanager, XmlNode node, string childPath)
        {
            if (null == node)
                return "";

            XmlNode child = node.SelectSingleNode (childPath, nsmanager);

            if (null == child)
                return "";

            XmlNodeList children = child.ChildNodes;

            // Leaf case: an attribute or text node returns its Value, while a childless element
            // has a null Value and gives "".
            if (null == children || 0 == children.Count)
            {
                if (null == child.Value)
                    return "";

                return child.Value;
            }

            // The child's markup length is used as a capacity estimate, since the output is built
            // from pieces of that markup.
            StringBuilder t = new StringBuilder (child.OuterXml.Length);
            XmlNodeType type;

            foreach (XmlNode grandChild in children)
            {
                type = grandChild.NodeType;
                // Text and CDATA children contribute their unescaped values and element children
                // their full markup, while comments and processing instructions are dropped, so
                // <d>Hi <b>x</b>!</d> gives "Hi <b>x</b>!".
                if (XmlNodeType.Text == type || XmlNodeType.CDATA == type)
                {
                    t.Append (grandChild.Value);
                }
                else
                {
                    if (XmlNodeType.Element == type)
                    {
                        t.Append (grandChild.OuterXml);
                    }
                }
            }

            return t.ToString();
        }

        public static string GetSingleNodeChildAsXml (XmlNamespaceManager nsmanager, XmlNode node, string childPath)
        {
            if (null == node)
                return "";

            XmlNode child = node.SelectSingleNode (childPath, nsmanager);

            if (null == child)
                return "";

            // Gives the same result as GetChildInnerXml.
            return child.InnerXml;
        }

        //
        // Loads XML directly into a DOM. Attempts to handle "virtually" invalid code - e.g.
        // entity references
        // and control characters. Returns messages describing the repairs on success.
        //
        // NOTE - Throws exceptions on critical loading errors.
        //

        #region "Virtually-Invalid XML Handling"
        public static string LoadXmlStreamIntoString (System.IO.Stream stream)
        {
            // Decodes the whole stream to a string, choosing the encoding from a byte order mark,
            // an XML declaration or UTF-8 as the fallback; the stream must be seekable because it
            // is rewound.
            byte [] bytes = new byte [4];

            int readCount = stream.Read (bytes, 0, 4);

            // A stream shorter than four bytes cannot be probed and is rejected.
            if (4 != readCount)
                throw new Exception ("XML stream ended abruptly");

            Encoding encoding = null;

            // Only the first byte is tested for a mark: 0xFE selects big-endian UTF-16, 0xFF
            // little-endian UTF-16 and 0xEF UTF-8; any other start that is not the declaration
            // check leaves encoding null for the UTF-8 fallback.
            byte b0 = bytes [0];

            // BOM
            if (0xFE == b0)
                encoding = Encoding.GetEncoding ("UTF-16BE");
            else
                if (0xFF == b0)
                    encoding = Encoding.GetEncoding ("UTF-16LE");
                else
                    if (0xEF == b0)
                        encoding = Encoding.UTF8;
                    else
                        if (0x3C == b0 && 0x3F == bytes [1] && 0x78 == bytes [2] && 0x6D == bytes [3])
                        {
                            // might encoded as UTF-8 without a BOM. We read "<?xm"
                            // We'll read lines up to the end of the processing instruction
                            // and look for an encoding declaration there.
                            // if not we'll fallback to UTF-8 encoding.

                            encoding = Encoding.UTF8;
                            // This reader continues after the four bytes already consumed, so the
                            // collected text starts just after the declaration's opening
                            // characters, which the regex does not need.
                            StreamReader sr = new StreamReader (stream, encoding, false);

                            string firstLine = "";
                            string line;

                            do
                            {
                                // Lines are gathered until one contains "?>", so a declaration
                                // split over several lines is still searched as a whole.
                                line = sr.ReadLine ();
                                firstLine += line + "\r\n";
                            }
                            while (-1 == line.IndexOf ("?>"));

                            // Trace for `encoding="ISO-8859-1"`: the first match ends at the
                            // opening quote, the substring after it starts with the name, the
                            // second match finds the closing quote, and enc becomes "ISO-8859-1".
                            Match m = System.Text.RegularExpressions.Regex.Match (firstLine, @"encoding\W*=\W*('|"")");
                            if (m.Success)
                            {
                                string enc = firstLine.Substring (m.Index + m.Length);
                                m = System.Text.RegularExpressions.Regex.Match (enc, @"('|"")");
                                if (m.Success)
                                {
                                    enc = enc.Substring (0, m.Index);

                                    // GetEncoding throws for a name it does not know, and the
                                    // exception reaches the caller.
                                    encoding = Encoding.GetEncoding (enc);
                                }
                            }
                        }

            if (null == encoding)
                encoding = Encoding.UTF8;

            // Rewinding is required because both the four-byte probe and the declaration reader
            // advanced the stream; decoding below starts from byte zero.
            stream.Position = 0;

            StreamReader reader = new StreamReader (stream, encoding, false);
            return reader.ReadToEnd ();
        }

        /// <summary>
        /// Loads doc in place and returns "" if the strict parse succeeds; otherwise it repairs the
        /// text and returns the repair messages, each wrapped in &lt;strict&gt; or &lt;loose&gt;
        /// and ended with CRLF.
        /// </summary>
        public static string LoadXmlHtmlCombo (ref XmlDocument doc, Stream stream)
        {
            StringBuilder LHCMessages = new StringBuilder();

            try
            {
                // The setting stays on the same document, so it also applies to the LoadXml of the
                // repaired text.
                doc.PreserveWhitespace = true;
                doc.Load (stream);
                return "";
            }
            catch (XmlException e)
            {
                // The parser message is HTML-encoded so that it can sit inside the tagged message
                // line.
                LHCMessages.Append ("<strict>" + HttpUtility.HtmlEncode (e.Message) + "</strict>\r\n");
            }
            catch (Exception)
            {
                // e.g. (empty file) "Root element is missing."
            }

            // The failed strict load consumed part of the stream, so reading starts again from the
            // beginning.
            stream.Seek (0, System.IO.SeekOrigin.Begin);

            string content = LoadXmlStreamIntoString (stream);

            // The caller's stream is closed only on this repair path; after a strict success it is
            // left open.
            stream.Close ();

            int contentLength = content.Length;

            StringBuilder buffer = new StringBuilder (content);

            int i;

            // Each control character other than whitespace is replaced one for one with '@', so
            // offsets do not shift; e.g. code 1 at index 7 becomes '@' and is reported at 7.
            for (i = 0; i < contentLength; i++)
            {
                char c = buffer [i];

                if (c < ' ' && !Char.IsWhiteSpace (c))
                {
                    buffer [i] = '@';
                    LHCMessages.Append ("<loose>Invalid character (code " + (int) c + ") found at character number  " + i + ".</loose>\r\n");
                }
            }

            // Text before the first '<' is cut, and contentLength is reduced to match, so the loop
            // bounds and any later reported positions refer to the trimmed text.
            int whereFirstMarkupStarts = content.IndexOf ('<');

            if (0 != whereFirstMarkupStarts)
            {
                buffer.Remove (0, whereFirstMarkupStarts);
                contentLength -= whereFirstMarkupStarts;
            }

            content = buffer.ToString();

            // System.Text.StringBuilder.Append (string value, int startIndex, int count)

            buffer = new StringBuilder ((contentLength) + (contentLength / 4));

            // Each pass copies plain text up to the next '&' or CDATA opening, then handles that
            // single construct and moves i past it.
            for (i = 0; i < contentLength; )
            {
                int find = i;

                // is this an entity reference?

                int ampersandIndex = content.IndexOf ('&', find);

                if (ampersandIndex < 0)
                    ampersandIndex = contentLength;

                // is this a CDATA section?

                int CDataIndex = content.IndexOf ("<![CDATA[", find, ampersandIndex - find);

                if (CDataIndex < 0)
                    CDataIndex = contentLength;

                // Trace for "a<![CDATA[x&y]]>&b": the ampersand is at 11 and the CDATA at 1, so i
                // becomes 1, "a" is copied, the section runs up to 16, and the next pass starts at
                // the '&' at 16.
                i = Math.Min (ampersandIndex, CDataIndex);

                // reached the end...

                if (i == contentLength)
                {
                    buffer.Append (content, find, contentLength - find);
                    break;
                }

                buffer.Append (content, find, i - find);

                if ('<' == content [i])
                {
                    // a CDATA section...

                    int end = content.IndexOf ("]]>", i);

                    // An unterminated section is copied through to the end of the text.
                    if (-1 == end)
                        end = contentLength;
                    else
                        end += 3;

                    // '<![CDATA[' up to and including ']]>', or to the end if unterminated

                    buffer.Append (content, i, end - i);

                    i = end;
                }
                else
                {
                    if ('&' == content [i])
                    {
                        // entity reference...

                        // skip over valid entity references... 

                        int j = i + 1, find2 = i + 16;

                        if (find2 > contentLength)
                            find2 = contentLength;

                        while (j < find2 && ';' != content [j])
                            j++;

                        // No ';' in the window means the '&' is escaped to "&amp;". Only the '&'
                        // itself is consumed, so the characters after it are scanned again as
                        // ordinary text.
                        if (j == find2)
                        {
                            // ran out of characters, so just append & and continue

                            buffer.Append ("&amp;");

                            // The message is built after this increment, so it reports the index
                            // just past the '&'.
                            i += 1; // after the &

                            LHCMessages.Append ("<loose>A stray ampersand character ('&amp;') was found at character number " + i + ". Please use '&amp;amp;' instead.</loose>\r\n");
                        }
                        else
                        {
                            if (i + 1 == j)
                            {
                                // "&;" is not repaired: it aborts the whole load with an exception
                                // the caller must handle.
                                throw new OverflowException ("Entity reference cannot be empty (&;)");
                            }
                            else
                            {
                                // The token runs from '&' through ';', e.g. "&nbsp;".
                                string token = content.Substring (i, j - i + 1);

                                // predefined XML entities are kept as they are...

                                switch (String.IsInterned (token))
                                {
                                    case "&quot;":
                                    case "&amp;":
                                    case "&lt;":
                                    case "&gt;":
                                    case "&apos;":
                                        break;

                                    default:
                                        {
                                            // &#...; vs entity...

                                            // HTML named entities are reported and decoded to
                                            // literal characters; numeric references are valid
                                            // XML and are kept as they are.
                                            if ('#' != token [1])
                                            {
                                                LHCMessages.Append ("<loose>The HTTP character entity '" + HttpUtility.HtmlEncode (token) + "' (which is not a valid XML character entity) was found at character number " + i + ".</loose>\r\n");

                                                // HtmlDecode turns a named HTML entity into its
                                                // literal character, e.g. "&eacute;" becomes "é".
                                                token = HttpUtility.HtmlDecode (token);
                                            }

                                            break;
                                        }
                                }

                                buffer.Append (token);

                                // Resumes scanning just after the ';'.
                                i = j + 1;
                            }
                        }
                    }
                    else
                    {
                        // i is always the index of a '&' or a CDATA opening here, so this branch
                        // is not expected to run.
                        throw new Exception ("Bug. Expecting either an entity reference or a CDATA");
                    }
                }
            }

            // The repaired text is parsed strictly; if it is still not well formed, LoadXml throws
            // and no messages are returned.
            doc.LoadXml (buffer.ToString());

            return LHCMessages.ToString();
        }
        #endregion

        
        #endregion
    }

    #region "Attribute Serialization"
    /// <summary>
    /// Base class for one value bound to a slash-separated path; the base Write and Read do
    /// nothing, and subclasses supply the XML work.
    /// </summary>
    public class SerialXmlVar
    {
        protected string path_;
        public SerialXmlVar (string path)
        {
            path_ = path;
        }

        public virtual void Write (XmlNode root)
        {
        }

        public virtual void Read (XmlNode root)
        {
        }
    }

    class StringSerialXmlVar : SerialXmlVar
    {
        /// <summary>
        /// value_ is the current value; default_ is restored whenever Read finds no node or the
        /// query fails.
        /// </summary>
        private string value_;
        private string default_;

        public StringSerialXmlVar (string path, string defaultValue)
            : base (path)
        {
            value_ = defaultValue;
            default_ = defaultValue;
        }

        public override void Write (XmlNode root)
        {
            XmlNode current = root;
            // A document has a null OwnerDocument, so when root is the document it serves as the
            // element factory itself.
            XmlDocument owner = (null == root.OwnerDocument ? (XmlDocument) root : root.OwnerDocument);

            // Each segment is used both as an XPath step and as an element name, so segments must
            // be plain element names; existing nodes are reused and missing ones created, e.g.
            // "/cfg/user/name" builds cfg, user and name under root.
            foreach (string name in path_.Split ('/'))
            {
                // Empty segments from a leading '/' or from "//" are skipped.
                if ("" == name)
                    continue;

                XmlNode newNode = current.SelectSingleNode (name);

                if (null == newNode)
                {
                    newNode = owner.CreateElement (name);
                    current.AppendChild (newNode);
                }
                current = newNode;
            }

            // Setting InnerText replaces whatever the final node held.
            current.InnerText = value_;
        }
        public override void Read (XmlNode root)
        {
            try
            {
                // The whole path is evaluated as one query; with a leading '/' it is absolute from
                // the document, which matches where Write builds the nodes when the document is
                // the root.
                XmlNode node = root.SelectSingleNode (path_);
                value_ = (null == node ? default_ : node.InnerText);
            }
            catch (Exception)
            {
                // Any query failure, such as an invalid path, falls back to the default.
                value_ = default_;
            }
        }

        public override string ToString ()
        {
            return value_;
        }

        public string Value
        {
            get
            {
                return value_;
            }
            set
            {
                value_ = value;
            }
        }
    }

    class IntSerialXmlVar : SerialXmlVar
    {
        /// <summary>
        /// The string variable carries the path and does all node work; this class only converts
        /// text to and from int.
        /// </summary>
        private StringSerialXmlVar stringImpl_;
        private int value_;

        public IntSerialXmlVar (string path, int defaultValue)
            : base (path)
        {
            stringImpl_ = new StringSerialXmlVar (path, defaultValue.ToString ());
            value_ = defaultValue;
        }
        public override void Write (XmlNode root)
        {
            // The current int is copied into the string variable first, because it writes only its
            // own Value.
            stringImpl_.Value = value_.ToString ();
            stringImpl_.Write (root);
        }
        public override void Read (XmlNode root)
        {
            stringImpl_.Read (root);
            // Int32.Parse throws on non-numeric text; a missing node yields the default text,
            // which always parses.
            value_ = Int32.Parse (stringImpl_.Value);
        }

        public int Value
        {
            get
            {
                return value_;
            }
            set
            {
                value_ = value;
            }
        }
    }

    class BoolSerialXmlVar : SerialXmlVar
    {
        private StringSerialXmlVar stringImpl_;
        private bool value_;

        public BoolSerialXmlVar (string path, bool defaultValue)
            : base (path)
        {
            // The default is stored as bool.ToString text, i.e. "True" or "False".
            stringImpl_ = new StringSerialXmlVar (path, defaultValue.ToString ());
            value_ = defaultValue;
        }
        public override void Write (XmlNode root)
        {
            // Values are written in lower case, e.g. "true".
            stringImpl_.Value = value_.ToString ().ToLower ();
            stringImpl_.Write (root);
        }
        public override void Read (XmlNode root)
        {
            stringImpl_.Read (root);
            // Only "true" and "True" read as true, the latter covering the default text when the
            // node is missing; "TRUE" or "1" read as false.
            value_ = (stringImpl_.Value == "true" || stringImpl_.Value == "True");
        }

        public bool Value
        {
            get
            {
                return value_;
            }
            set
            {
                value_ = value;
            }
        }
    }

    class SerializeContainer
    {
        /// <summary>
        /// Variables are kept in insertion order, which is the order they read and write.
        /// </summary>
        private ArrayList vars_;
        public SerializeContainer ()
        {
            vars_ = new ArrayList ();
        }
        public void Add (SerialXmlVar var)
        {
            vars_.Add (var);
        }
        public void Write (string filename)
        {
            XmlDocument doc = new XmlDocument ();
            // The file must already exist and hold XML, because it is loaded before writing; nodes
            // that no variable covers are kept as they are.
            doc.Load (filename);
            foreach (SerialXmlVar var in vars_)
                var.Write (doc);
            doc.Save (filename);
        }
        public void Read (string filename)
        {
            XmlDocument doc = new XmlDocument ();
            doc.Load (filename);
            // Read only fills the variables; copying their values back into fields is left to the
            // caller.
            foreach (SerialXmlVar var in vars_)
                var.Read (doc);
        }
    }

    /// <summary>
    /// Marks a string field for storage at Path, with DefaultValue used when the file lacks the
    /// node; XmlIntSerialize and XmlBoolSerialize follow the same pattern for int and bool.
    /// </summary>
    [AttributeUsage (AttributeTargets.Field)]
    public class XmlStringSerialize : Attribute
    {
        private string path_;
        private string defaultValue_;

        public XmlStringSerialize (string path, string defaultValue)
        {
            path_ = path;
            defaultValue_ = defaultValue;
        }

        public string DefaultValue
        {
            get
            {
                return defaultValue_;
            }
        }

        public string Path
        {
            get
            {
                return path_;
            }
        }
    }

    [AttributeUsage (AttributeTargets.Field)]
    public class XmlIntSerialize : Attribute
    {
        private string path_;
        private int defaultValue_;

        public XmlIntSerialize (string path, int defaultValue)
        {
            path_ = path;
            defaultValue_ = defaultValue;
        }

        public int DefaultValue
        {
            get
            {
                return defaultValue_;
            }
        }

        public string Path
        {
            get
            {
                return path_;
            }
        }
    }

    [AttributeUsage (AttributeTargets.Field)]
    public class XmlBoolSerialize : Attribute
    {
        private string path_;
        private bool defaultValue_;

        public XmlBoolSerialize (string path, bool defaultValue)
        {
            path_ = path;
            defaultValue_ = defaultValue;
        }

        public bool DefaultValue
        {
            get
            {
                return defaultValue_;
            }
        }

        public string Path
        {
            get
            {
                return path_;
            }
        }
    }


    public class SerializeByAttributes
    {
        /// <summary>
        /// Builds a typed variable seeded with the field's current value, or returns null for an
        /// untagged field; if several serialize attributes are present, the last one checked wins,
        /// and the int and bool casts throw when the field has another type.
        /// </summary>
        private static SerialXmlVar WriteIfSerialized (object objectToSerialize, System.Reflection.FieldInfo info)
        {
            SerialXmlVar xmlVar = null;
            foreach (object attr in info.GetCustomAttributes (true))
            {
                if (attr is XmlStringSerialize)
                {
                    XmlStringSerialize ss = (XmlStringSerialize) attr;
                    StringSerialXmlVar sVar = new StringSerialXmlVar (ss.Path, ss.DefaultValue);
                    // The as-cast gives null when the field does not hold a string.
                    sVar.Value = info.GetValue (objectToSerialize) as string;
                    xmlVar = sVar;
                }
                if (attr is XmlIntSerialize)
                {
                    XmlIntSerialize ss = (XmlIntSerialize) attr;
                    IntSerialXmlVar sVar = new IntSerialXmlVar (ss.Path, ss.DefaultValue);
                    sVar.Value = (int) info.GetValue (objectToSerialize);
                    xmlVar = sVar;
                }
                if (attr is XmlBoolSerialize)
                {
                    XmlBoolSerialize ss = (XmlBoolSerialize) attr;
                    BoolSerialXmlVar sVar = new BoolSerialXmlVar (ss.Path, ss.DefaultValue);
                    sVar.Value = (bool) info.GetValue (objectToSerialize);
                    xmlVar = sVar;
                }
            }
            return xmlVar;
        }
        public static void Write (object objectToSerialize, string filename)
        {
            SerializeContainer container = new SerializeContainer ();
            // Instance and static fields, public and non-public, are all considered, so tagged
            // static fields are stored too.
            foreach (System.Reflection.FieldInfo info in objectToSerialize.GetType ().GetFields (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                SerialXmlVar var = WriteIfSerialized (objectToSerialize, info);
                if (null != var)
                    container.Add (var);
            }
            container.Write (filename);
        }

        public static void Read (object objectToSerialize, string filename)
        {
            SerializeContainer container = new SerializeContainer ();
            Hashtable fields = new Hashtable ();
            foreach (System.Reflection.FieldInfo info in objectToSerialize.GetType ().GetFields (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                SerialXmlVar var = WriteIfSerialized (objectToSerialize, info);
                if (null != var)
                {
                    container.Add (var);
                    // Each field appears once in GetFields, so the key is unique and Add does not
                    // throw.
                    fields.Add (info, var);
                }
            }

            // Reading replaces the seeded values: a field whose node is missing gets the attribute
            // default, not the value it held before.
            container.Read (filename);

            foreach (System.Reflection.FieldInfo info in fields.Keys)
            {
                // The variable's runtime type selects the matching typed Value, which is boxed
                // back into the field.
                if (fields [info] is StringSerialXmlVar)
                {
                    StringSerialXmlVar ssVar = (StringSerialXmlVar) fields [info];
                    info.SetValue (objectToSerialize, ssVar.Value);
                }
                else
                {
                    if (fields [info] is IntSerialXmlVar)
                    {
                        IntSerialXmlVar sVar = (IntSerialXmlVar) fields [info];
                        info.SetValue (objectToSerialize, sVar.Value);
                    }
                    else
                    {
                        if (fields [info] is BoolSerialXmlVar)
                        {
                            BoolSerialXmlVar bVar = (BoolSerialXmlVar) fields [info];
                            info.SetValue (objectToSerialize, bVar.Value);
                        }
                    }
                }
            }
        }
    }
    #endregion
}
namespace GarbeBex.SyncService {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SyncSoap", Namespace="http://services.garbebex.com/ngws/")]
    public class Sync : ElbeLio.NGCustomSoapHttpClientProtocol {

        /// <summary>
        /// Url is only a default and can be changed before any call.
        /// </summary>
        public Sync()
        {
            this.Url = "http://localhost/ngservices/ngws/svc/sync.asmx";
            // 300000 ms is five minutes.
            this.Timeout = 300000; // longer than the system default
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.garbebex.com/ngws/GetChanges", RequestNamespace="http://services.garbebex.com/ngws/", ResponseNamespace="http://services.garbebex.com/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlElement GetChanges(string machineId) {
            // The name passed to Invoke must equal this method's name, arguments go in parameter
            // order, and results[0] holds the returned element.
            object[] results = this.Invoke("GetChanges", new object[] {
                        machineId});
            return ((System.Xml.XmlElement)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetChanges(string machineId, System.AsyncCallback callback, object asyncState) {
            // The asynchronous pair: the callback fires on completion, and EndGetChanges must be
            // given the same IAsyncResult to get the result or the exception.
            return this.BeginInvoke("GetChanges", new object[] {
                        machineId}, callback, asyncState);
        }

        /// <remarks/>
        public System.Xml.XmlElement EndGetChanges(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Xml.XmlElement)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.garbebex.com/ngws/PutChanges", RequestNamespace="http://services.garbebex.com/ngws/", ResponseNamespace="http://services.garbebex.com/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void PutChanges(string machineId, System.Xml.XmlElement changes) {
            // The operation has no return value, so the result array is ignored.
            this.Invoke("PutChanges", new object[] {
                        machineId,
                        changes});
        }

        /// <remarks/>
        public System.IAsyncResult BeginPutChanges(string machineId, System.Xml.XmlElement changes, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PutChanges", new object[] {
                        machineId,
                        changes}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndPutChanges(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.garbebex.com/ngws/GetSyncMachines", RequestNamespace="http://services.garbebex.com/ngws/", ResponseNamespace="http://services.garbebex.com/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetSyncMachines() {
            // An empty argument array because the operation takes no parameters.
            object[] results = this.Invoke("GetSyncMachines", new object[0]);
            return ((string[])(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetSyncMachines(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetSyncMachines", new object[0], callback, asyncState);
        }

        /// <remarks/>
        public string[] EndGetSyncMachines(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.garbebex.com/ngws/GetAllSubscriptions", RequestNamespace="http://services.garbebex.com/ngws/", ResponseNamespace="http://services.garbebex.com/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlElement GetAllSubscriptions(string machineId) {
            // Same pattern as GetChanges: one argument, result in results[0].
            object[] results = this.Invoke("GetAllSubscriptions", new object[] {
                        machineId});
            return ((System.Xml.XmlElement)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetAllSubscriptions(string machineId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetAllSubscriptions", new object[] {
                        machineId}, callback, asyncState);
        }
        
        /// <remarks/>
        public System.Xml.XmlElement EndGetAllSubscriptions(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Xml.XmlElement)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.garbebex.com/ngws/ReplaceSubscriptions", RequestNamespace="http://services.garbebex.com/ngws/", ResponseNamespace="http://services.garbebex.com/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void ReplaceSubscriptions(string machineId, System.Xml.XmlElement subscriptions) {
            // Sends the element as is; nothing is returned.
            this.Invoke("ReplaceSubscriptions", new object[] {
                        machineId,
                        subscriptions});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginReplaceSubscriptions(string machineId, System.Xml.XmlElement subscriptions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ReplaceSubscriptions", new object[] {
                        machineId,
                        subscriptions}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndReplaceSubscriptions(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.garbebex.com/ngws/MergeSubscriptions", RequestNamespace="http://services.garbebex.com/ngws/", ResponseNamespace="http://services.garbebex.com/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlElement MergeSubscriptions(string machineId, System.Xml.XmlElement subscriptions) {
            // Both arguments go in parameter order, and the merged element comes back in
            // results[0].
            object[] results = this.Invoke("MergeSubscriptions", new object[] {
                        machineId,
                        subscriptions});
            return ((System.Xml.XmlElement)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginMergeSubscriptions(string machineId, System.Xml.XmlElement subscriptions, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("MergeSubscriptions", new object[] {
                        machineId,
                        subscriptions}, callback, asyncState);
        }
        
        /// <remarks/>
        public System.Xml.XmlElement EndMergeSubscriptions(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Xml.XmlElement)(results[0]));
        }
    }
}
namespace ElbeLio
{
    #region NGWS_INTERACTION_CLASS
    /// <summary>
    /// Base for SOAP proxies such as Sync; it changes only how each HTTP request is built.
    /// </summary>
    public class NGCustomSoapHttpClientProtocol : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        public NGCustomSoapHttpClientProtocol()
        {
        }
        protected override WebRequest GetWebRequest(Uri uri)
        {
            // The framework calls this for every SOAP call, synchronous or asynchronous, so each
            // request gets the header.
            WebRequest webRequest = base.GetWebRequest(uri);
            // Add custom authorization header.
            string authRes = GarbeBex.NGUtils.GetBasicAuthString(GarbeBex.ConfigInfo.NORLAZAUsername, GarbeBex.ConfigInfo.NORLAZAPassword);
            // The value comes from GarbeBex.NGUtils.GetBasicAuthString with the configured user
            // name and password, read again on each request, so a credential change applies to the
            // next call.
            webRequest.Headers.Add("Authorization", authRes);

            // The request uses the proxy's Timeout, e.g. the five minutes set in the Sync
            // constructor.
            webRequest.Timeout = base.Timeout;
            // Return the WebRequest object.
            return webRequest;
        }
    }
    #endregion
}
