namespace GarbeBex.Syndication
{
	using System;
	using System.Xml;
	using System.Diagnostics;
	using System.Web;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;

    public class StringUtils
    {
        private static TraceSwitch traceSwitch = new TraceSwitch("GarbeBex.Syndication", "Tracing for GarbeBex.Syndication.StringUtils");
        public static string SanitizeMarkup(string s)
		{
            return s;
        }
        public static string StringOrFallback(string val, string fallback)
        {
            // Both comparisons are always evaluated with the non-short-circuit '&', which makes no
            // difference here. Null and "" both return the fallback.
            if ((val != null) & (val != ""))
                return val;
            return fallback;
        }

		/// <summary> The family of routines that return string values (if not found, return "").
		/// Of this family, they return the contents of an XmlNode -- either as text, or
		/// as Xml. PLUS there are routines that return a string based on all first-level
		/// nodes under a node. In this case, the XPath does not reference the
		/// text node directly, just the element being searched on.
		///
		/// If somehow multiple nodes are under a given element, PLUS they are separated
		/// by a tag. 
        /// </summary>
        public static string GetChildInnerXml(XmlNamespaceManager nsmanager, XmlNode node, string childPath)
		{
			if (null == node) return "";

            XmlNode child = node.SelectSingleNode(childPath, nsmanager);
			
			if (null == child) return "";

			return child.InnerXml;
		}

        public static string GetMultiChildAsCSV(XmlNamespaceManager nsmanager, XmlNode node, string childPath)
		{
			string value = "";

			if (null == node) return "";

            XmlNodeList childs = node.SelectNodes(childPath, nsmanager);

			if (null == childs) return "";
			if (childs.Count == 0) return "";

			//
			// add them with a comma between (since string functions only take the first "text" node found!)
			//
			foreach(XmlNode child in childs)
			{
				string s = child.InnerText;
				
				// Children with empty text are skipped, so no empty fields or doubled commas
				// appear. For example, "a", "", "b" gives "a,b".
				if ( s.Length > 0) {
					if (value.Length > 0) value += ",";
					value += s;
				}
			}
			
			return value;
		}
		
		/// <summary>
		/// Returns the Xml:Base attribute found on the uriNodeXpath starting at the node
		/// passed as an argument. Then it walks up the ancestors looking for a more specific
		/// Xml:Base. Returns empty string if there's no value for this node and all ancestors.
		/// </summary>
        public static string GetBaseUriForXPath(XmlNamespaceManager nsmanager, XmlNode node, string childPath)
 		{
            if (null == node) return "";

            XmlNode child = node.SelectSingleNode(childPath, nsmanager);

            if (null == child) return "";

            return GetBaseUriForNode(child);
        }

		/// <summary>
		/// Returns the Xml:Base attribute found at the node iself and then walks 
		/// up the ancestors looking for a more specific Xml:Base. Returns empty string if
		/// there's no value for this node and all ancestors.
		/// </summary>
		public static string GetBaseUriForNode(XmlNode n)
		{
			if (null == n) return "";

			XmlAttributeCollection xAttributes = n.Attributes;

			if (xAttributes != null) 
			{
				XmlAttribute att = n.Attributes["xml:base"];

				if (null != att)  // if this query includes the "xml:base"
				{
					// check if we have an absolute string in there..
					String baseUri = att.Value;
					if (IsUriAbsolute(baseUri) == false)
					{
						// get potentially more authoritative answer from an ancestor
						return GetBaseUriForNode(n.ParentNode) +  baseUri;
					}
					return baseUri;
				}
			}

			XmlNode parent;

			// An attribute's ParentNode is null, so the walk up from an attribute continues
			// through its OwnerElement instead.
			if (n.NodeType == XmlNodeType.Attribute) 
			{
				XmlAttribute attr = (XmlAttribute)n;
				parent = attr.OwnerElement;
			} 
			else 
			{
				parent = n.ParentNode;
			}
			
			return (null != parent) ? GetBaseUriForNode(parent) : "";	
		}

		public static bool IsUriAbsolute(string str)
		{
			try 
			{
				// If the string given to the Uri constructor is not a valid
				// url, an exception is thrown.
				new Uri(str);    
				return true;
			}
			catch(Exception) 
			{  
				// Treat exception as failure, uri not absolute.
				return false;
			}
		}

		/// <summary>
		/// Returns the contents of the child as a string - usually, this
		/// string will be "xml", however, regardless of context.
		/// 
		/// If no children exist, it's empty...
		///
		/// NOTE: you can use text with "nesting" search paths.
		///
		///
		/// CDATA sections are returned as text, not as CDATA
		/// </summary> 
		public static string GetChildAsText(XmlNamespaceManager nsmanager, XmlNode node, string childPath)
		{
            if (node == null)
                return "";
            XmlNode child = node.SelectSingleNode(childPath, nsmanager);
            if (child == null)
                return "";
		
			XmlNodeList childs = child.ChildNodes;
			// A node with no children, such as an attribute or text node, returns its own Value.
			// An empty element returns "".
			if (childs == null || childs.Count == 0)
			{
				return (child.Value == null) ? "" : child.Value;
			}

			/*
			 * Uses a StringBuilder for text() nodes and the outer XML
			 * of element nodes.
			 */
			StringBuilder sb = new StringBuilder(child.OuterXml.Length); 
            foreach (XmlNode item in childs)
			{
				XmlNodeType nt = item.NodeType;
				// Text and CDATA are appended as raw text while child elements keep their markup,
				// so the result mixes unescaped text with XML.
				if (nt == XmlNodeType.CDATA || nt == XmlNodeType.Text)
				{
					sb.Append(item.Value);
				}
				else if (nt == XmlNodeType.Element)
				{
					sb.Append(item.OuterXml);
				}
				else
				{
					Trace.WriteLine("*** Ignoring XmlNodeType: " + nt + ", OuterXml: " + item.OuterXml);
				}
            }
            return sb.ToString();
        }

        /// <summary> The family of routines that return Xml. (if not found, return "").
        /// This member returns xml content as well (inner xml at that).
        ///
        /// The difference between "Child" and "First-level" children (see above)
        /// is that the first-level will take ALL children regardless of their
        /// type -- in fact it's assumed that the target node will have MULTIPLE
        /// types of children (although not within the scope of rss 0.91, which is
        /// why the more(further) down routines are also available).
        /// </summary> 
        public static string GetSingleNodeChildAsXml(XmlNamespaceManager nsmanager, XmlNode node, string childPath)
		{
			if (node == null) return "";

            XmlNode child = node.SelectSingleNode(childPath, nsmanager);
			
			if (child == null) return "";

			return child.InnerXml;
		}

		/// <summary> The family of routines that return string values (if not found, return "").
		/// Of this family, they return the contents of an XmlNode -- either as text, or
		/// as Xml. PLUS there are routines that return a string based on all first-level
		/// nodes under a node. In this case, the XPath does not reference the
		/// text node directly, just the element being searched on.
		///
		/// If somehow multiple nodes are under a given element, PLUS they are separated
		/// by a tag. 
        /// </summary>
        public static string GetSingleNodeChildAsText(XmlNamespaceManager nsmanager, XmlNode node, String childPath)
		{
            if (null == node) return "";

            XmlNode child = node.SelectSingleNode(childPath, nsmanager);
			
			if (null == child) return "";
			
			return child.InnerText;
		}
		/// <summary>
		/// Shifted over from TimeSucker to expose this better in library. Attempt 
		/// to load a file  as text while taking into account the encoding in the 
		/// stream and some defaulting behavior described in the xml specification.
		/// </summary>
		public static string LoadXmlStreamIntoString(Stream stream, ref Encoding encoding)
		{
			// Only the first four bytes are examined; a stream shorter than four bytes throws
			// rather than defaulting, even if it holds a tiny valid document.
			byte[] TestEncoding = new byte[4];
           
			// Peek at first 4 bytes to determine encoding and advance stream.
			int nTestBytes = stream.Read(TestEncoding,0,4);
			if (nTestBytes != 4)
			{
				throw (new Exception("XML stream ended abruptly"));
			}
			// Set default encoding
			encoding = null;

			// [see RFC 2376 Section 3]
			switch (TestEncoding[0])
			{
				case 0xfe:
					// UNICODE big-endian
					encoding = System.Text.Encoding.GetEncoding("UTF-16BE");
					break;
		
				case 0xff:
					encoding = System.Text.Encoding.GetEncoding("UTF-16LE");
					break;
		
				case 0xef: // UTF-8 - the state of the union
					encoding = System.Text.Encoding.UTF8; break;
				case 0x3c: // '<' Match the string '<?xml', encoding in header. This stream didn't specify an encoding in the stream 
					// A document starting with "<?xm" is read as UTF-8 until the first line
					// containing "?>", then any encoding="..." value in that text replaces UTF-8.
					// For example, encoding="iso-8859-1" yields the Latin-1 encoding.
					if ('?' == (char)TestEncoding[1] && 'x' == (char)TestEncoding[2] && 'm' == (char)TestEncoding[3])
					{
						encoding = System.Text.Encoding.UTF8;
						StreamReader SR = new StreamReader(stream, encoding, false); // false => Let TestEncoding control behavior
						string inp = "";
						string lin;
						do
						{
							lin = SR.ReadLine();
							inp = inp + lin + "\r\n";
						}
						while (lin.IndexOf("?>") < 0);
	
						// For the magic incantation encoding="..."
						Match m = Regex.Match(inp, @"encoding\W*=\W*('|"")");
						if (m.Success == true)
						{
							inp = inp.Substring(m.Index + m.Length);
							m = Regex.Match(inp, @"('|"")");
							if (m.Success == true)
							{
								inp = inp.Substring(0, m.Index);
								encoding = System.Text.Encoding.GetEncoding(inp);
							}
						}
					}
					break;
				default:
					break;
			}
			// Default to UTF-8 when no declaration and no byte order marker.
			if (encoding == null) encoding = System.Text.Encoding.UTF8;
		// Read:
		stream.Position = 0; // This is to allow XmlTextReader to use the Encoding above..
		// Passing false keeps the reader from replacing the encoding chosen above with one it
		// detects itself.
		StreamReader sr = new StreamReader(stream, encoding, false);
		return sr.ReadToEnd();
		}

		/// <summary>
		/// LoadXmlHtmlCombo(thisDoc, thisStream) first tries a strict load of the document. If that
		/// fails, it reloads the stream as text, replaces invalid characters, stray ampersands and
		/// HTML character entities, and loads the result. Returns the problems found as
		/// &lt;strict&gt; and &lt;loose&gt; entries, or an empty string if the strict load succeeded.
		/// </summary> 
		public static String LoadXmlHtmlCombo(ref XmlDocument doc, Stream stream)
        {
            StringBuilder strErrs = new StringBuilder();
            try
            {
                // Resolver is cleared so a strict load never fetches external DTDs or entities.
                doc.PreserveWhitespace = true;
                doc.XmlResolver = null;
                doc.Load(stream);
                return "";
            }
            catch (XmlException strict)
            {
                strErrs.Append("<strict>" + HttpUtility.HtmlEncode(strict.Message) + "</strict>\r\n");
                System.Diagnostics.Trace.WriteLine("LoadXmlHtmlCombo strict loading failed.\r\n" + strict.Message);
            }
            catch (Exception t)
            {
                System.Diagnostics.Trace.WriteLine("LoadXmlHtmlCombo ignoring unplanned exception.\r\n" + t.Message);
            }
            // The stream must be seekable; it is rewound to reread the whole document as text and
            // is closed afterwards, so the caller cannot reuse it.
            stream.Seek(0, SeekOrigin.Begin);
            Encoding encoding = null;
            string entireDoc = LoadXmlStreamIntoString(stream, ref encoding);
            stream.Close();

            if (traceSwitch.Level == TraceLevel.Verbose)
                Trace.WriteLine(entireDoc);

            int docSize = entireDoc.Length;

            StringBuilder eBuf = new StringBuilder(entireDoc);

            // check for invalid XML chars
            for (int ci = 0; ci < docSize; ci++)
            {
                char cc = eBuf[ci];
                if (cc < 0x20 && (!char.IsWhiteSpace(cc)))
                {
                    eBuf[ci] = '@'; // a valid XML char
                    strErrs.Append("<loose>Invalid character (code " + (int)cc + ") found at character number  " + ci + ".</loose>\r\n");
                }
            }

            // Remove anything before the first '<'...
            int lt = entireDoc.IndexOf('<');
            if (lt != 0)
            {
                eBuf.Remove(0, lt);
                docSize -= lt;
            }
            entireDoc = eBuf.ToString();

            // Make a new buffer that has enough room to hold 25% more of its original size...
            eBuf = new StringBuilder(docSize + docSize / 4);

            int docIndex = 0;
            while (docIndex < docSize)
            {
                int oldDocIndex = docIndex;
                int ampersandIndex = entireDoc.IndexOf('&', oldDocIndex);
                if (ampersandIndex < 0) ampersandIndex = docSize;
                // CDATA is looked for only before the next '&', so an ampersand inside a CDATA
                // section is reached first and may still be rewritten.
                int cdataIndex = entireDoc.IndexOf("<![CDATA[", oldDocIndex, ampersandIndex - oldDocIndex);
                if (cdataIndex < 0) cdataIndex = docSize;

                docIndex = Math.Min(ampersandIndex, cdataIndex); // Increment docIndex to point to first interesting thing..

                if (docIndex == docSize) // Didn't find anything, so copy the rest
                {
                    eBuf.Append(entireDoc, oldDocIndex, docSize - oldDocIndex);
                    break;
                }
                if (traceSwitch.Level == TraceLevel.Verbose)
                    Trace.WriteLine("[[" + entireDoc.Substring(oldDocIndex, docIndex - oldDocIndex) + "]]");

                eBuf.Append(entireDoc, oldDocIndex, docIndex - oldDocIndex);

                if (entireDoc[docIndex] == '<')
                {
                    // An unterminated CDATA section copies everything to the end; otherwise the
                    // copy ends with "]]>" and the scan goes on after it.
                    int cdataEnd = entireDoc.IndexOf("]]>", docIndex);
                    if (cdataEnd < 0)
                        cdataEnd = docSize;
                    else
                        cdataEnd += 3;
                    eBuf.Append(entireDoc, docIndex, cdataEnd - docIndex);
                    docIndex = cdataEnd;
                }
                else if (entireDoc[docIndex] == '&')
                {
                    int cx = docIndex + 1;
                    // An entity counts only if its ';' lies within 15 characters after '&'. For
                    // example, "&AT&T" has no ';' in range, so only its '&' becomes "&amp;" and
                    // the scan continues at the next character.
                    int tEnd = docIndex + 16;
                    if (tEnd > docSize)
                        tEnd = docSize;

                    while (cx < tEnd && entireDoc[cx] != ';')
                        cx++;

                    if (cx == tEnd)
                    {
                        eBuf.Append("&amp;"); // HtmlEncode not useful for re-parseability
                        docIndex++;
                        strErrs.Append("<loose>A stray ampersand character ('&amp;') was found at character number " + docIndex + ". Please use '&amp;amp;' instead.</loose>\r\n");
                    }
                    else
                    {
                        // "&;" throws instead of being repaired, which aborts the whole loose
                        // load.
                        if (docIndex + 1 == cx)
                            throw (new OverflowException("Entity reference cannot be empty (&" + ";)"));
                        string subStr = entireDoc.Substring(docIndex, cx - docIndex + 1);
                        switch (subStr)
                        {
                            case "&quot;":
                            case "&amp;":
                            case "&lt;":
                            case "&gt;":
                            case "&apos;":
                                {
                                    break;
                                }
                            default:
                                // Numeric references ("&#...;") pass through unchanged. Named HTML
                                // entities are decoded to their characters, so "&nbsp;" becomes
                                // U+00A0.
                                if (subStr[1] != '#')
                                {
                                    // Not in the Xml Entity table and not a numeric reference: replace with the decoded character.
                                    strErrs.Append("<loose>The HTTP character entity '" + HttpUtility.HtmlEncode(subStr) + "' (which is not a valid XML character entity) was found at character number " + docIndex + ".</loose>\r\n");
                                    subStr = HttpUtility.HtmlDecode(subStr);
                                }
                                break;
                        }
                        eBuf.Append(subStr);
                        docIndex = cx + 1;
                    }
                }
                else
                {
                    throw (new Exception("Bug. Expecting either an entity reference or a CDATA"));
                }
            }
            
            if (traceSwitch.Level == TraceLevel.Verbose)
                Trace.WriteLine(eBuf.ToString());


            // This manager maps any undeclared prefix to a placeholder namespace, so markup with
            // unbound prefixes still parses.
            XmlNamespaceManager nsmgr = new XmlAnyNamespaceManager(doc.NameTable);
            XmlParserContext ctx = new XmlParserContext(doc.NameTable, nsmgr, "", System.Xml.XmlSpace.Preserve, encoding);
            try
            {
                XmlTextReader xtr = new XmlTextReader(eBuf.ToString(), XmlNodeType.Document, ctx);
                xtr.XmlResolver = null;
                doc.Load(xtr);
            }
            catch (Exception t)
            {
                System.Diagnostics.Trace.WriteLine("Error parsing loose translation of buffer: " + t.Message);
                System.Diagnostics.Trace.WriteLine(eBuf.ToString());
                // Rethrowing means the caller sees a failure only when the repaired text is still
                // not well-formed; otherwise it receives the list of changes made.
                throw;
            }

            return strErrs.ToString();
        }
    }

    #region XmlAnyNamespaceManager
    class XmlAnyNamespaceManager : XmlNamespaceManager
    {
        /// <summary>
        /// Every prefix that cannot be resolved is bound to this single namespace, so different
        /// unknown prefixes cannot be told apart after loading.
        /// </summary>
        private readonly string UNKNOWN_NS = "urn:garbebex-com:unknown";

        public XmlAnyNamespaceManager(XmlNameTable nt) : base(nt) { }

        public override string LookupNamespace(string prefix)
        {
            string ns = base.LookupNamespace(prefix);
            if (ns == null)
            {
                base.AddNamespace(prefix, this.UNKNOWN_NS);
                ns = this.UNKNOWN_NS;
            }
            return ns;
        }

        public virtual bool HasPrefix(string prefix)
        {
            return true;
        }
    }
    #endregion
}
