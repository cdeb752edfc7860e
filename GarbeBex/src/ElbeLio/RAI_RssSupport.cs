/*
 * Parses Atom, RSS, RDF and scriptingNews feeds from a stream into an RssChannelInfo holding one
 * RssItemInfo per feed item. Load reads the XML, then PrepareParserForRssVersion looks at the root
 * element and fills a shared set of fields with namespace prefixes and XPath expressions for that
 * format. ExtractChannelInfo and ExtractItemsInfo then evaluate those same expressions through
 * StringUtils helpers, so the preparation step must run first. The channel must also be built
 * before the items, because each item is added to it and Atom items can take its author.
 * RssChannelInfo can also emit a short channel element holding just its title, link and author.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Collections;

namespace ElbeLio
{
    public class RssChannelInfo : RssComponent
    {
        /// <summary>
        /// Holds the RssItemInfo objects in the order Add was called, which for a parsed feed is
        /// document order.
        /// </summary>
        private ArrayList items_;

        public string Comments
        {
            get { return properties_["comments"] as string; }
        }

        /// <summary>
        /// Copies the list into a new array on every call, so changing the returned array does not
        /// change the channel. With no items it returns a zero-length array, not null.
        /// </summary>
        public RssItemInfo[] Items
        {
            get
            {
                RssItemInfo[] infos = new RssItemInfo[items_.Count];
                if (infos.Length > 0)
                {
                    int i = 0;
                    foreach (RssItemInfo ii in items_)
                    {
                        infos[i++] = ii;
                    }
                }
                return infos;
            }
        }

        /// <summary>
        /// Only title, link, description and author reach the base constructor; the other base
        /// arguments are passed as empty strings. The comments text is kept separately in
        /// properties_, where the Comments property reads it back.
        /// </summary>
        public RssChannelInfo(string title, string link, string description,
            string baseUrl, string comments, string author)
            : base(title, link, description, "", "", author, "", "")
        {
            properties_["comments"] = comments;
            items_ = new ArrayList();
        }

        public void Add(RssItemInfo itemInfo)
        {
            items_.Add(itemInfo);
        }

        //  This method emits an abbreviated version of the original channel XML.
        //  It includes the channel title, link, and author info, but not any
        //  channel items.
        public XmlNode GetChannelNode(XmlDocument parentDoc)
        {
            // The element is created by parentDoc but not appended to it; the caller decides where
            // it goes.
            XmlNode channelNode = parentDoc.CreateElement("channel");

            XmlNode nTitle = parentDoc.CreateElement("title");
            // Each value goes through StringUtils.SanitizeMarkup before it becomes element text.
            nTitle.InnerText = StringUtils.SanitizeMarkup(this.title_);
            channelNode.AppendChild(nTitle);

            XmlNode nLink = parentDoc.CreateElement("link");
            nLink.InnerText = StringUtils.SanitizeMarkup(this.link_);
            channelNode.AppendChild(nLink);

            XmlNode nAuthor = parentDoc.CreateElement("author");
            nAuthor.InnerText = StringUtils.SanitizeMarkup(this.author_);
            channelNode.AppendChild(nAuthor);

            return channelNode;
        }
    }

    public class RssDocument
    {
        /// <summary>
        /// When true, ExtractItemsInfo lets any non-empty alternate description (full content,
        /// XHTML body) replace the plain description.
        /// </summary>
        bool substituteLongDescriptionWhenAvailable_ = true;

        private XmlDocument doc_;
        private XmlNode root_;
        /// <summary>
        /// Built fresh on each load from the loaded document's name table; every XPath query below
        /// resolves its prefixes through it.
        /// </summary>
        private XmlNamespaceManager nsm_;

        /// <summary>
        /// Channel paths are evaluated with root_ as the context node; the scriptingNews ones are
        /// absolute and start at the document root instead.
        /// </summary>
        private string channelTitlePath_;
        private string channelLinkPath_;
        private string channelDescriptionPath_;
        private string channelAuthorPath_;
        private string channelAuthorEmailPath_;

        /// <summary>
        /// Selects the item nodes from root_; the item paths that follow are evaluated with each
        /// item node as the context.
        /// </summary>
        private string itemCollectionPath_;
        private string itemTitlePath_;
        private string itemLinkPath_;
        private string itemDescriptionPath_;
        private string itemCommentLinkPath_;
        private string itemDatePath_;
        /// <summary>
        /// Fallback date path, tried only when itemDatePath_ finds nothing; it is empty for every
        /// format except Atom.
        /// </summary>
        private string itemDatePath2_;
        private string itemGuidPath_;
        private string itemGuidIsPermalinkPath_;
        private string itemAuthorPath_;
        private string itemAuthorEmailPath_;
        private string itemCategoryPath_;

        private string attachmentPath_;
        private string attachmentRefPath_;

        private string itemTransformPath_;

        /// <summary>
        /// Tried in list order, and each non-empty match overwrites the one before, so the last
        /// path that matches decides the description.
        /// </summary>
        private ArrayList alternateItemDescriptionPaths_;

        /// <summary>
        /// Null until a load succeeds, and set back to null when a load fails, so Channel returns
        /// null after a failed Load.
        /// </summary>
        private RssChannelInfo channelInfo_;

        private void ResetToNull()
        {
            doc_ = null;
            root_ = null;
            channelInfo_ = null;
        }

        public RssChannelInfo Channel
        {
            get
            {
                return channelInfo_;
            }
        }

        /// <summary>
        /// Clears the earlier state first so a failed load never leaves a mix of old and new data.
        /// The steps must run in this order: the parser is set up from the root element, the
        /// channel is built, and then items are added to that channel.
        /// </summary>
        public void Load(Stream stream, bool validate)
        {
            ResetToNull();

            doc_ = new XmlDocument();
            if (!validate)
            {
                // With no resolver, external resources such as a DTD referenced by the feed are
                // not fetched while loading.
                doc_.XmlResolver = null;
            }

            try
            {
                // Fills doc_ through the ref argument and returns a comments string, which becomes
                // the channel's Comments value.
                string comments = StringUtils.LoadXmlHtmlCombo(ref doc_, stream);

                root_ = doc_.DocumentElement;

                PrepareParserForRssVersion();

                ExtractChannelInfo(comments);
                ExtractItemsInfo();
            }
            catch (Exception)
            {
                // Any failure, including an unknown root element, leaves the object empty and is
                // passed on to the caller unchanged.
                ResetToNull();
                throw;
            }
        }

        /// <summary>
        /// Called only from PrepareParserForRssVersion, after nsm_ exists and the dc, content and
        /// extension prefixes are registered.
        /// </summary>
        private void PrepareParserForAtom()
        {
            alternateItemDescriptionPaths_ = new ArrayList();

            String ns = doc_.DocumentElement.NamespaceURI;
            // Binds the atom prefix to whatever namespace the root element uses, so the paths
            // below match that feed's own namespace.
            nsm_.AddNamespace("atom", ns);

            channelTitlePath_       = "atom:title";
            channelLinkPath_        = "atom:link[@rel='alternate']/@href";
            channelDescriptionPath_ = "atom:tagline";
            channelAuthorPath_      = "atom:author/atom:name";
            channelAuthorEmailPath_ = "atom:author/atom:email";

            itemCollectionPath_ = "atom:entry";
            itemTitlePath_      = "atom:title";
            itemLinkPath_       = "atom:link[@rel='alternate']/@href";
            itemDescriptionPath_= "atom:summary";
            itemCommentLinkPath_= "atom:comments";
            itemGuidPath_       = "atom:id";
            // Empty, so ExtractItemsInfo never reads an isPermaLink value for Atom entries.
            itemGuidIsPermalinkPath_ = "";
            itemDatePath_       = "atom:modified";
            itemDatePath2_      = "atom:created";
            itemAuthorPath_     = "atom:author/atom:name";
            itemAuthorEmailPath_= "atom:author/atom:email";
            // The unprefixed category step only matches category elements that have no namespace.
            itemCategoryPath_   = "dc:subject | category";

            itemTransformPath_  = "ng:transformPath";

            // Plain text comes first, then HTML, then XHTML; because later matches overwrite
            // earlier ones, an entry with both HTML and XHTML content ends up with the XHTML.
            alternateItemDescriptionPaths_.Add("atom:content[@type=\"text/plain\"] | atom:content[@type=\"multipart/alternative\"]/atom:content[@type=\"text/plain\"]");
            alternateItemDescriptionPaths_.Add("atom:content[@type=\"text/html\"] | atom:content[@type=\"multipart/alternative\"]/atom:content[@type=\"text/html\"]");
            alternateItemDescriptionPaths_.Add("atom:content[@type=\"application/xhtml+xml\"] | atom:content[@type=\"multipart/alternative\"]/atom:content[@type=\"application/xhtml+xml\"]");

            attachmentPath_     = "nga:attachments/nga:attachment";
            attachmentRefPath_  = "enclosure";
        }

        private void PrepareParserForRssVersion()
        {
            // Each call makes a new manager, so prefixes from a previous document do not carry
            // over.
            nsm_ = new XmlNamespaceManager(doc_.NameTable);

            nsm_.AddNamespace("content", "http://purl.org/rss/1.0/modules/content/");
            nsm_.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            nsm_.AddNamespace("xhtml", "http://www.w3.org/1999/xhtml");
            nsm_.AddNamespace("nga", "http://garbebex.com/schema/attachments");
            nsm_.AddNamespace("ng", "http://garbebex.com/schema/extensions");

            // Atom is detected by local name only and gets its own path set; nothing below runs
            // for it.
            if ( root_.LocalName == "feed" )
            {
                PrepareParserForAtom();
                return;
            }

            //  These are all possible relative paths based from the document element, no matter
            //  what RSS version is being used.

            channelTitlePath_       =       "channel/title";
            // These unprefixed defaults match only elements without a namespace, which suits RSS
            // documents whose root has no namespace.
            channelLinkPath_        =       "channel/link";
            channelDescriptionPath_ =       "channel/description";
            channelAuthorPath_      =       "channel/managingEditor " +
                                      "| channel/dc:creator";
            // Empty, so ExtractChannelInfo does not add an email to the RSS channel author.
            channelAuthorEmailPath_ =       "";
            //  NOTE    This is an XPath Union, where multiple parallel paths can be specified
            //          with weighted preference given to the first.  According to MSDN:
            //          "The node-set returned is the union of the nodes selected by the
            //          location path according to each of the rules of the processing of
            //          the sequence. "

            itemCollectionPath_     =       "channel/item";
            itemTitlePath_          =       "title";
            itemLinkPath_           =       "link";
            itemDescriptionPath_    =       "description";
            itemCommentLinkPath_    =       "comments";
            itemGuidPath_           =       "guid";
            itemGuidIsPermalinkPath_=       "guid/@isPermaLink";
            itemAuthorEmailPath_    =       "";
            itemDatePath_           =       "dc:date " +
                                      "| pubDate";
            // Empty, so RSS items get no fallback date.
            itemDatePath2_          =       "";
            itemAuthorPath_         =       "dc:creator " +
                                      "| author";
            itemCategoryPath_       =       "dc:subject " +
                                      "| category";

            // Both RSS and RDF start from these two alternates; RDF appends a third one below.
            alternateItemDescriptionPaths_ = new ArrayList();
            alternateItemDescriptionPaths_.Add("content:encoded");
            alternateItemDescriptionPaths_.Add("xhtml:body");

            attachmentPath_         =       "nga:attachments/nga:attachment";
            attachmentRefPath_      =       "enclosure";
            itemTransformPath_      =       "ng:transformPath";

            // Only rss and RDF roots reach the later branches by local name; scriptingNews is
            // compared by its full name, so a prefixed scriptingNews root falls through to the
            // exception.
            if ( root_.LocalName == "rss" )
            {
                string ns = doc_.DocumentElement.NamespaceURI;
                // Unprefixed XPath steps cannot match elements in a namespace, so a namespaced rss
                // root needs its own prefix on every step.
                if ( ns != String.Empty )
                {
                    nsm_.AddNamespace( "rss", ns );

                    channelTitlePath_       =   "rss:channel/rss:title";
                    channelLinkPath_        =   "rss:channel/rss:link";
                    channelDescriptionPath_ =   "rss:channel/rss:description";
                    channelAuthorPath_      =   "rss:channel/rss:managingEditor " +
                                          "| rss:channel/dc:creator";

                    itemCollectionPath_     =   "rss:channel/rss:item";
                    itemTitlePath_          =   "rss:title";
                    itemLinkPath_           =   "rss:link";
                    itemDescriptionPath_    =   "rss:description";
                    itemCommentLinkPath_    =   "rss:comments";
                    itemGuidPath_           =   "rss:guid";
                    itemGuidIsPermalinkPath_=   "rss:guid/@isPermaLink";
                    //  NOTE    The namespaced forms are tried together with the dc: and
                    //          unprefixed forms of the defaults.

                    //  Almost certainly inefficient, but it works...
                    itemAuthorPath_         =   "rss:author | " + itemAuthorPath_;
                    itemCategoryPath_       =   "rss:category | " + itemCategoryPath_;
                    itemDatePath_           =   "rss:pubDate | " + itemDatePath_;
                }
            }
            else if ( root_.Name == "scriptingNews" )
            {
                // Only channel title, link and description and the item title, link and
                // description are replaced; every other path keeps the plain RSS default set
                // above.
                channelTitlePath_       =   "/scriptingNews/header/channelTitle";
                channelLinkPath_        =   "/scriptingNews/header/channelLink";
                channelDescriptionPath_ =   "/scriptingNews/header/channelDescription";

                // RDF and scriptingNews feeds keep their items outside the channel element, so the
                // collection paths do not go through channel.
                itemCollectionPath_     =   "/scriptingNews/item";
                itemTitlePath_          =   "link/linetext";
                itemLinkPath_           =   "link/url";
                itemDescriptionPath_    =   "text";
            }
            else if ( root_.LocalName == "RDF" )
            {
                // Two namespaces are bound here, and every RDF path is a union of both, so either
                // one is accepted.
                nsm_.AddNamespace( "rss", "http://purl.org/rss/1.0/" );
                nsm_.AddNamespace( "nsrss", "http://my.netscape.com/rdf/simple/0.9/" );
                nsm_.AddNamespace( "rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );

                channelTitlePath_       =   "rss:channel/rss:title       "   +
                                            "| nsrss:channel/nsrss:title";
                channelLinkPath_        =   "rss:channel/rss:link        "   +
                                            "| nsrss:channel/nsrss:link";
                channelDescriptionPath_ =   "rss:channel/rss:description "   +
                                            "| nsrss:channel/nsrss:description";

                itemCollectionPath_     =   "rss:item "                      +
                                            "| nsrss:item";
                itemTitlePath_          =   "rss:title       "              +
                                            "| nsrss:title";
                itemLinkPath_           =   "rss:link        "              +
                                            "| nsrss:link";
                itemDescriptionPath_    =   "rss:description "              +
                                            "| nsrss:description";

                // Appended after content:encoded and xhtml:body, so when it matches it takes
                // precedence over both.
                alternateItemDescriptionPaths_.Add("content:items/rdf:Bag/rdf:li/content:item/rdf:value");
            }
            else
            {
                // Load catches this, clears its state and passes the exception on.
                throw new Exception("Failed to identify root element (" +
                    root_.Name + "). Must be 'feed', " +
                    "'rss', 'scriptingNews', or 'RDF'.");
            }
        }

        private void ExtractChannelInfo( string comments )
        {
            String title = StringUtils.GetChildAsText(nsm_, root_, channelTitlePath_);
            String link = StringUtils.GetChildAsText(nsm_, root_, channelLinkPath_);
            String description =
                StringUtils.GetChildAsText(nsm_, root_, channelDescriptionPath_);
            String author =
                StringUtils.GetChildAsText(nsm_, root_, channelAuthorPath_);

            // The email is added only when the path exists for the format and the lookup returns
            // text; for example author A and email B give "A (B)".
            if ( channelAuthorEmailPath_.Length > 0 )
            {
                String authorEmail =
                    StringUtils.GetChildAsText(nsm_, root_, channelAuthorEmailPath_);
                if ( authorEmail.Length > 0 )
                {
                    author += " (" + authorEmail + ")";
                }
            }

            // The channel is built with the link as read from the feed; a resolved link replaces
            // it below.
            channelInfo_ = new RssChannelInfo( 
                                                title,
                                                link,
                                                description,
                                                "",     //  hope this doesn't cause problems...
                                                comments,
                                                author
                                              );

            //  Resolve channel-wide relative URI link path.
            if ( !StringUtils.IsUriAbsolute(link) )
            {
                try
                {
                    string base_uri =
                        StringUtils.GetBaseUriForXPath(nsm_, root_, channelLinkPath_);
                    Uri uri = new Uri(base_uri);
                    Uri newUri = new Uri(uri, link);
                    link = newUri.AbsoluteUri;
                    // The channel already exists, so the resolved link is written through the
                    // indexer.
                    channelInfo_["link"] = link;
                }
                catch(Exception)
                {
                    //  Just leave the relative URI as it was.
                }
            }
        }

        private void ExtractItemsInfo()
        {
            // No matching items is not an error: the channel simply stays empty.
            XmlNodeList collections = root_.SelectNodes(itemCollectionPath_, nsm_);
            if ( collections == null || collections.Count == 0 ) return;

            //  A feed is the RSS-2-like Atom format, which means that we handle inheriting
            //  certain properties slightly differently.
            bool isFeed = ( root_.LocalName == "feed" );

            foreach ( XmlNode item in collections )
            {
                String title = "";
                if ( isFeed )
                {
                    // Atom titles can carry markup, so the entry's mode attribute decides between
                    // text and inner XML.
                    title = GetMultiModeAtomContent(item, itemTitlePath_);
                }
                else
                {
                    title = StringUtils.GetChildAsText(nsm_, item, itemTitlePath_);
                }
                String link =
                    StringUtils.GetChildAsText(nsm_, item, itemLinkPath_);
                String description =
                    StringUtils.GetChildAsText(nsm_, item, itemDescriptionPath_);
                String comment =
                    StringUtils.GetChildAsText(nsm_, item, itemCommentLinkPath_);
                String guid =
                    StringUtils.GetChildAsText(nsm_, item, itemGuidPath_);
                String guidIsPermalink = "";
                if (itemGuidIsPermalinkPath_.Length > 0)
                {
                    guidIsPermalink =
                        StringUtils.GetChildAsText(nsm_, item, itemGuidIsPermalinkPath_);
                }
                String author =
                    StringUtils.GetChildAsText(nsm_, item, itemAuthorPath_);
                String category =
                    StringUtils.GetMultiChildAsCSV(nsm_, item, itemCategoryPath_);
                // Records the base URI of the plain description node; it is replaced if an
                // alternate description is used.
                String descriptionBase =
                    StringUtils.GetBaseUriForXPath(nsm_, item, itemDescriptionPath_);
                String transformPath =
                    StringUtils.GetChildAsText(nsm_, item, itemTransformPath_);
                if (itemAuthorEmailPath_.Length > 0)
                {
                    String authorEmail =
                        StringUtils.GetChildAsText(nsm_, item, itemAuthorEmailPath_);
                    if ( authorEmail.Length > 0 )
                    {
                        author += " (" + authorEmail + ")";
                    }
                }

                if ( isFeed && author.Length == 0 )
                {
                    // Uses the channel author, which can already include the email suffix added in
                    // ExtractChannelInfo.
                    author = channelInfo_.Author;
                }

                //  In RSS 0.91 and 1.0, this indicates that <guid> is the permalink for
                //  the item (RSS 2.0 changed this notation to the opposite (i.e.,
                //  RSS 2.0 spec states that when isPermalink="false" the <guid> is a 
                //  unique identifier).)
                bool resolveLinkUsingGuid = false;
                if ( !isFeed )
                {
                    // The guid is used as the link only when the item has no link.
                    if ( link == null || link.Length == 0 )
                    {
                        // Any value other than false (in any case) or 0 lets the guid stand in,
                        // including an empty value; isPermaLink="FALSE" lowers to false and leaves
                        // the link empty.
                        if ( guidIsPermalink.ToLower() != "false" && guidIsPermalink != "0" )
                        {
                            link = guid;
                            resolveLinkUsingGuid = true;
                        }
                    }
                }

                //  Resolve item-wide relative URI link path.
                if ( !StringUtils.IsUriAbsolute(link) )
                {
                    // When the guid supplied the link, there is no link node, so the base URI
                    // comes from the guid node instead.
                    string xpath = resolveLinkUsingGuid ? itemGuidPath_ : itemLinkPath_;
                    try
                    {
                        string base_uri =
                            StringUtils.GetBaseUriForXPath(nsm_, item, xpath);
                        Uri uri = new Uri(base_uri);
                        // If the base is empty or not a valid URI, the constructor throws and the
                        // catch keeps the link as it was.
                        Uri newUri = new Uri(uri, link);
                        link = newUri.AbsoluteUri;
                    }
                    catch(Exception)
                    {
                        //  Just leave the relative URI as it was.
                    }
                }
                
                //  Resolve item-wide relative URI comment path.
                if ( !StringUtils.IsUriAbsolute(comment) )
                {
                    try
                    {
                        string base_uri =
                            StringUtils.GetBaseUriForXPath(nsm_, item, itemCommentLinkPath_);
                        Uri uri = new Uri(base_uri);
                        Uri newUri = new Uri(uri, comment);
                        comment = newUri.AbsoluteUri;
                    }
                    catch(Exception)
                    {
                        //  Just leave the relative URI as it was.
                    }
                }

                //  Check for alternate description values.
                if ( substituteLongDescriptionWhenAvailable_ )
                {
                    // For each path that matches, the description and its base URI are replaced
                    // together, so relative references in the new text resolve against the node it
                    // came from.
                    foreach ( string path in alternateItemDescriptionPaths_ )
                    {
                        string newDescription = "";
                        if (path.StartsWith("atom:content"))
                        {
                            newDescription = GetMultiModeAtomContent(item, path);
                        }
                        else if (path == "xhtml:body")
                        {
                            // XHTML bodies are kept as XML markup rather than flattened to text.
                            newDescription = StringUtils.GetSingleNodeChildAsXml(nsm_, item, path);
                        }
                        else
                        {
                            newDescription = StringUtils.GetChildAsText(nsm_, item, path);
                        }
                        if (newDescription != "")
                        {
                            description = newDescription;
                            descriptionBase = StringUtils.GetBaseUriForXPath(nsm_, item, path);
                        }
                    }
                }

                //  Create the RssItemInfo object with the gathered information from 
                //  the above queries and attempts to resolve relative URI paths.
                RssItemInfo info = new RssItemInfo( item, 
                                               title,
                                               link,
                                               description,
                                               comment,
                                               guid,
                                               author,
                                               category,
                                               descriptionBase,
                                               transformPath );

                // Now extract attachments data (BIN64 attachents format)
                XmlNodeList attachments = item.SelectNodes(attachmentPath_, nsm_);
                // Each attachment's file name and base64 text are passed on as strings; nothing is
                // decoded here.
                foreach (XmlNode attachment in attachments)
                {
                    string attachment_file = StringUtils.GetChildAsText(nsm_, attachment, "nga:filename");
                    string attachment_data = StringUtils.GetChildAsText(nsm_, attachment, "nga:base64data");
                    info.AddAttachment(attachment_file, attachment_data);
                }

                // Now extract attachments data (MediaRSS enclosures format)
                XmlNodeList attachmentRefs = item.SelectNodes(attachmentRefPath_, nsm_);
                foreach (XmlNode attachmentRef in attachmentRefs)
                {
                    string url = StringUtils.GetChildAsText(nsm_, attachmentRef, "@url");
                    string filename = "";  // by default, assume we're just going to take filename at end of url

                    // try to trim off the filename from end of url - just being a bit polite
                    int last_slash_index = url.LastIndexOf("/");
                    // The text after the last slash becomes the file name; for example a url
                    // ending in /media/ep1.mp3 gives ep1.mp3. A url with no slash, one ending in a
                    // slash, or an empty url gives temp.
                    if (last_slash_index >= 0 && url.Length > (last_slash_index + 1))
                    {
                        filename = url.Substring(last_slash_index + 1);
                    }
                    else
                    {
                        filename = "temp"; // fall back to generic filename
                    }
                    info.AddAttachmentRef(filename, url);
                }

                // Extract the post date (NOTE: there are up to two XPath expressions that could contain the date...)
                String date = StringUtils.GetChildAsText(nsm_, item, itemDatePath_);  // because Atom puts dates in two elements
                // For Atom this reads atom:modified first and falls back to atom:created only when
                // modified is absent or empty.
                if ((date.Length == 0) && (itemDatePath2_.Length > 0))
                {
                    date = StringUtils.GetChildAsText(nsm_, item, itemDatePath2_);
                }
                // The date is stored on the item only when one was found, so an item with no date
                // has no date entry at all.
                if ( date != "" )
                {
                    info["date"] = date;
                }

                // Items are added in the order SelectNodes returned them.
                channelInfo_.Add( info );
            }
        }

        /// <summary>
        /// Returns an empty string when the path matches nothing. A mode attribute equal to escaped
        /// (exact, case-sensitive) gives the node's text. Any other mode, or no mode, gives its
        /// inner XML markup.
        /// </summary>
        private String GetMultiModeAtomContent(XmlNode item, String path)
        {
            String newDescription = "";
            XmlNode node = item.SelectSingleNode(path, nsm_);
            if (node != null)
            {
                bool escaped = false;
                XmlAttribute mode = node.Attributes["mode"];
                if (mode != null)
                {
                    escaped = mode.Value.Equals("escaped");
                }
                if (escaped)
                {
                    // Both helpers evaluate the path again from the item, not from the node found
                    // above.
                    newDescription = StringUtils.GetChildAsText(nsm_, item, path);
                }
                else
                {
                    newDescription = StringUtils.GetSingleNodeChildAsXml(nsm_, item, path);
                }
            }
            return newDescription;
        }
    }
}
