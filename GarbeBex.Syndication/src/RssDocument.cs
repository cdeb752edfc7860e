/*
 * Parses a feed stream into an RssChannelInfo with its items, for RSS 0.9x/2.0, RSS 1.0/RDF,
 * scriptingNews and Atom 0.3/1.0. Load resets state and loads the XML. PrepareParserForRssVersion
 * then chooses namespace prefixes and a full set of XPath strings based on the root element.
 * ExtractChannelInfo builds the channel, and ExtractItemsInfo builds one RssItemInfo per matched
 * item using the same paths. The XPath fields and nsm_ are shared state set once per load and must
 * be in place before either extractor runs. Any exception clears state and is rethrown, so Channel
 * is null after a failed load.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace GarbeBex.Syndication
{
	public class RssDocument
	{
        private const string LOG_NAME = "GarbeBex.Syndication.RssUtils";

        /// <summary>
        /// Namespace URIs bound to prefixes in PrepareParserForRssVersion; the XPath strings below
        /// refer to them only by those prefixes.
        /// </summary>
        public static readonly string RSS10_CONTENT_NS = "http://purl.org/rss/1.0/modules/content/";
        public static readonly string DC_NS = "http://purl.org/dc/elements/1.1/";
        public static readonly string FEEDBURNER_NS = "http://rssnamespace.org/feedburner/ext/1.0";
        public static readonly string NG_RSS_NS = "http://garbebex.com/schema/extensions";
        public static readonly string NG_ATTACHMENT_NS = "http://garbebex.com/schema/attachments";
        public static readonly string XHTML_NS = "http://www.w3.org/1999/xhtml";
		// ATOM 1.0
		public static readonly string ATOM_1_NS = "http://www.w3.org/2005/Atom";
		// ATOM 0.3, an alternate XMLNS used in some wild feeds
		public static readonly string ATOM_0_3_NS = "http://purl.org/atom/ns#";
		// Side channel for extended comment data
		public static readonly string WFW_COMMENT_NS = "http://wellformedweb.org/CommentAPI/";

        private XmlDocument doc_;
		private XmlNode root_;
		/// <summary>
		/// Prefix map for every SelectNodes call; built against doc_.NameTable, so it is valid only
		/// for the document it was made with.
		/// </summary>
		private XmlNamespaceManager nsm_;

		// XPaths
		private string channelTitlePath_;
		/// <summary>
		/// These XPath fields have no defaults. Each load sets them according to the detected
		/// format, and they are evaluated relative to root_ for channel paths or to each item node
		/// for item paths.
		/// </summary>
		private string channelIdPath_;
		private string channelLinkPath_;
		private string channelDescriptionPath_;
		private string channelAuthorPath_;
		private string channelAuthorEmailPath_;
        private string channelMCEImageUrlPath_;
        private string channelSyncTokenPath_;

        private string itemCollectionPath_;
		private string itemTitlePath_;
        private string itemIdPath_;
        private string itemReadPath_;
        private string itemLinkPath_;
		private string itemDescriptionPath_;
		private string itemCommentLinkPath_;
        private string itemDatePath_;
        /// <summary>
        /// Fallback date path, tried only when the primary one yields nothing; empty for RSS, where
        /// no fallback applies.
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
		private string itemRatingUrlPath_;

		/// <summary>
		/// Richer description sources tried after the plain description. Order matters: in
		/// ExtractItemsInfo every non-empty match overwrites the previous one, so the last
		/// non-empty entry wins.
		/// </summary>
		private ArrayList alternateItemDescriptionPaths_;

		private RssChannelInfo channelInfo_;

		/// <summary>
		/// Clears results but not the XPath fields or nsm_; those are rebuilt by the next
		/// successful preparation step.
		/// </summary>
		private void ResetToNull()
		{
			doc_ = null;
			root_ = null;
			channelInfo_ = null;
		}

		public RssDocument()
		{}

        /// <summary>
        /// When true (the default, and nothing here changes it), alternate description paths may
        /// replace the plain description.
        /// </summary>
        private bool substituteLongDescriptionWhenAvailable_ = true;

		public RssChannelInfo Channel
		{
			get
			{
				return channelInfo_;
			}
		}

		/// <summary>
		/// Order is fixed: the document and root_ must exist before the parser setup reads the
		/// root, and channelInfo_ must exist before items, since items are added to it and Atom
		/// items take its author.
		/// </summary>
		public void Load(Stream s)
		{
            ResetToNull();
            
			doc_ = new XmlDocument();
			// Do not attempt to download referenced files
			// while parsing.  Particularly cough up dtd files
			// and do nothing else.
			doc_.XmlResolver = null;

			try
			{
				// load the document and prepare for processing rss version
				string comments = StringUtils.LoadXmlHtmlCombo(ref doc_, s);
				// LoadXmlHtmlCombo receives doc_ by ref and the parsing continues from doc_
				// afterwards; the string it returns becomes the channel's "comments" value.
				root_ = doc_.DocumentElement;
				PrepareParserForRssVersion();
	
				// process channel info
				ExtractChannelInfo(comments);
	
				// process feed items
				ExtractItemsInfo();
			}
			catch(Exception)
			{
				// Resetting here means a partial channel from a failing item is discarded instead
				// of being left visible through Channel; "throw;" keeps the original stack trace.
				ResetToNull();
				throw;
			}
		}

		/// <summary>
		/// Runs only from PrepareParserForRssVersion, after nsm_ exists with "atom" bound to the
		/// Atom 1.0 namespace. Paths are relative to the feed element for the channel and to each
		/// entry for items.
		/// </summary>
		private void PrepareParserForAtom()
		{
			alternateItemDescriptionPaths_ = new ArrayList();

			// Common XPath stuff
			channelIdPath_ = "ng:feedId";
			channelSyncTokenPath_ = "ng:token";
			channelAuthorPath_ = "atom:author/atom:name";
			channelAuthorEmailPath_ = "atom:author/atom:email";

			// entry
			itemCollectionPath_ = "atom:entry";
			itemTitlePath_ = "atom:title";
			itemDescriptionPath_ = "atom:summary";
			itemAuthorPath_ = "atom:author/atom:name";
			itemAuthorEmailPath_ = "atom:author/atom:email";
			itemGuidPath_ = "atom:id";
			itemGuidIsPermalinkPath_ = "";

			// Atom 1.0 is told apart from older Atom by the root namespace alone; any other
			// namespace on a "feed" root takes the 0.3 branch.
			if(doc_.DocumentElement.NamespaceURI.Equals(ATOM_1_NS))
			{
				// Atomic XPath stuff
				channelTitlePath_ = "atom:title";
				channelDescriptionPath_ = "atom:subtitle";
				// Picks a link with no rel, rel="alternate", or an HTML self link. If several
				// match, the single-value text helper decides which is used.
				channelLinkPath_ = "atom:link[not(@rel) or @rel='alternate' or (@rel='self' and @type='text/html')]/@href";

				// entry
				itemLinkPath_ = "atom:link[not(@rel) or @rel='alternate']/@href";
				itemDatePath_ = "atom:updated";
                itemDatePath2_ = "atom:published";
				nsm_.AddNamespace("wfw", WFW_COMMENT_NS);
				itemCommentLinkPath_ = "wfw:commentRss";
				// Content without a type attribute is text.
				alternateItemDescriptionPaths_.Add("atom:content[@type=\"text\" or not(@type)]");
				alternateItemDescriptionPaths_.Add("atom:content[@type=\"html\"]");
				alternateItemDescriptionPaths_.Add("atom:content[@type=\"xhtml\"]");
				// In XPath a missing @type makes each != test false, so untyped content is not
				// treated as an attachment; typed non-text content and inline attachment elements
				// are.
				attachmentPath_ = "atom:content[@type!='text' and @type!='html' and @type!='xhtml'] | nga:attachments/nga:attachment";
				attachmentRefPath_ = "atom:link[@rel='enclosure'] | atom:content[@src!='']";
				itemCategoryPath_ = "dc:subject | atom:category/@term";
			}
			else
			{
				// Binding "atom" again to the root's own namespace makes the shared "atom:" paths
				// above match Atom 0.3 documents, which use a different namespace than the one
				// bound earlier.
				nsm_.AddNamespace("atom", doc_.DocumentElement.NamespaceURI);

				// Atomic XPath stuff
				channelTitlePath_ = "atom:title";
				channelLinkPath_ = "atom:link[@rel='alternate']/@href";
				channelDescriptionPath_ = "atom:tagline";

				// entry
				itemLinkPath_ = "atom:link[@rel='alternate']/@href";
				itemCommentLinkPath_ = "atom:comments";
				itemDatePath_ = "atom:modified";
                itemDatePath2_ = "atom:created";
				alternateItemDescriptionPaths_.Add(
					"atom:content[@type=\"text/plain\"] | atom:content[@type=\"multipart/alternative\"]/atom:content[@type=\"text/plain\"]");
				alternateItemDescriptionPaths_.Add(
					"atom:content[@type=\"text/html\"] | atom:content[@type=\"multipart/alternative\"]/atom:content[@type=\"text/html\"]");
				alternateItemDescriptionPaths_.Add(
					"atom:content[@type=\"application/xhtml+xml\"] | atom:content[@type=\"multipart/alternative\"]/atom:content[@type=\"application/xhtml+xml\"]");
				// this falls back to the generic version in practice.
				alternateItemDescriptionPaths_.Add(
					"atom:content");
				attachmentPath_ = "nga:attachments/nga:attachment";
				attachmentRefPath_ = "enclosure";
				itemCategoryPath_ = "dc:subject | category";
			}

            // Common XPath stuff
            itemIdPath_ = "ng:postId";
			itemReadPath_ = "ng:read";
			itemRatingUrlPath_ = "feedburner:origLink";
			itemTransformPath_ = "ng:transformPath";
            channelMCEImageUrlPath_ = "ng:mceImage/@url";
            
        }

		/// <summary>
		/// Every load rebuilds the namespace manager and all paths, so nothing carries over from a
		/// previous document.
		/// </summary>
		private void PrepareParserForRssVersion()
		{
			// namespace manager for xpath queries
			nsm_ = new XmlNamespaceManager(doc_.NameTable);
			nsm_.AddNamespace("content", RSS10_CONTENT_NS);
			nsm_.AddNamespace("dc", DC_NS);
			nsm_.AddNamespace("xhtml", XHTML_NS);
			nsm_.AddNamespace("nga", NG_ATTACHMENT_NS);
			nsm_.AddNamespace("ng", NG_RSS_NS);
			nsm_.AddNamespace("feedburner", FEEDBURNER_NS);
			nsm_.AddNamespace("atom", ATOM_1_NS);

			// Root local name selects the format: "feed" means Atom; the rest start from
			// unprefixed RSS paths and may override them below.
			if(root_.LocalName == "feed")
			{
				PrepareParserForAtom();
			}
			else
			{
				// common defaults
				channelTitlePath_ = "channel/title";
				channelIdPath_ = "channel/ng:feedId";
				channelLinkPath_ = "channel/link";
				channelDescriptionPath_ = "channel/description";
				channelAuthorPath_ = "channel/managingEditor | channel/dc:creator";
				// Empty email paths turn off the author-email merge in both extractors.
				channelAuthorEmailPath_ = "";
				channelMCEImageUrlPath_ = "channel/ng:mceImage/@url";
                channelSyncTokenPath_ = "channel/ng:token";

				// Covers items under channel as well as items placed directly under the root.
				itemCollectionPath_ = "channel/item | item";
				itemIdPath_ = "ng:postId";
				itemReadPath_ = "ng:read";
				itemTitlePath_ = "title";
				itemLinkPath_ = "link";
				itemDescriptionPath_ = "description";
				itemCommentLinkPath_ = "comments";
				itemGuidPath_ = "guid";
				itemGuidIsPermalinkPath_ = "guid/@isPermaLink";
				itemAuthorEmailPath_ = "";
				itemRatingUrlPath_ = "feedburner:origLink";
				itemDatePath_ = "dc:date | pubDate";
                itemDatePath2_ = "";
				itemAuthorPath_ = "dc:creator | author";
				itemCategoryPath_ = "dc:subject | category";

				alternateItemDescriptionPaths_ = new ArrayList();
				alternateItemDescriptionPaths_.Add("content:encoded");
				alternateItemDescriptionPaths_.Add("xhtml:body");

				attachmentPath_ = "nga:attachments/nga:attachment";
				attachmentRefPath_ = "enclosure";
	
				itemTransformPath_ = "ng:transformPath";

				// RSS without a namespace keeps the unprefixed defaults. With a default namespace,
				// plain names would not match in XPath, so an "rss" prefix is bound to it and the
				// paths are rewritten to use it.
				if(root_.LocalName == "rss")
				{
					string defaultNs = doc_.DocumentElement.NamespaceURI;
					if(defaultNs != string.Empty)
					{
						nsm_.AddNamespace("rss", defaultNs);

						channelTitlePath_ = "rss:channel/rss:title";
						channelIdPath_ = "rss:channel/ng:feedId";
						channelLinkPath_ = "rss:channel/rss:link";
						channelDescriptionPath_ = "rss:channel/rss:description";
                        channelMCEImageUrlPath_ = "rss:channel/ng:mceImage/@url";
                        channelSyncTokenPath_ = "rss:channel/ng:token";
                        channelAuthorPath_ = "rss:channel/rss:managingEditor | rss:channel/dc:creator";

						itemCollectionPath_ = "rss:channel/rss:item";
						itemTitlePath_ = "rss:title";
						itemLinkPath_ = "rss:link";
						itemDescriptionPath_ = "rss:description";
						itemCommentLinkPath_ = "rss:comments";
						itemGuidPath_ = "rss:guid";
						itemGuidIsPermalinkPath_ = "rss:guid/@isPermaLink";
						// The namespaced variants are prepended to the existing unions, so the dc
						// and unprefixed alternatives still match as well.
						itemAuthorPath_ = "rss:author | " + itemAuthorPath_;
						itemCategoryPath_ = "rss:category | " + itemCategoryPath_;
						itemDatePath_ = "rss:pubDate | " + itemDatePath_;
					}
				}
                else if (root_.Name == "scriptingNews")
                {
                    channelTitlePath_ = "/scriptingNews/header/channelTitle";
                    channelLinkPath_ = "/scriptingNews/header/channelLink";
                    channelDescriptionPath_ = "/scriptingNews/header/channelDescription";
                    channelMCEImageUrlPath_ = "/scriptingNews/header/ng:mceImage/@url";

                    itemCollectionPath_ = "/scriptingNews/item";
                    itemTitlePath_ = "link/linetext";
                    itemLinkPath_ = "link/url";
                    itemDescriptionPath_ = "text";
                }
				else if(root_.LocalName == "RDF")
				{
					// Both RDF vocabularies are bound, and each path is a union of the two, so
					// either form matches without detecting which one the file uses.
					nsm_.AddNamespace("rss", "http://purl.org/rss/1.0/");
					nsm_.AddNamespace("nsrss", "http://my.netscape.com/rdf/simple/0.9/");
					nsm_.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");

					channelTitlePath_ =
						"rss:channel/rss:title       | nsrss:channel/nsrss:title";
					channelLinkPath_ =
						"rss:channel/rss:link        | nsrss:channel/nsrss:link";
					channelDescriptionPath_ =
						"rss:channel/rss:description | nsrss:channel/nsrss:description";
					channelMCEImageUrlPath_ =
						"rss:channel/ng:mceImage/@url";

					itemCollectionPath_ =
						"rss:item | nsrss:item";
					itemTitlePath_ =
						"rss:title       | nsrss:title";
					// The guid comes from the item's rdf:about attribute; with no permalink flag
					// path, a missing link is promoted from it.
					itemGuidPath_ =
						"@rdf:about";
					itemGuidIsPermalinkPath_ = "";
					itemLinkPath_ =
						"rss:link        | nsrss:link";
					itemDescriptionPath_ =
						"rss:description | nsrss:description";

					alternateItemDescriptionPaths_.Add(
						"content:items/rdf:Bag/rdf:li/content:item/rdf:value");
				}
				else
				{
					// Any other root aborts the load; the catch in Load clears state and rethrows
					// this exception.
					throw new Exception(
						"Failed to identify root element (" + root_.Name + "). Must be 'feed', 'rss', 'scriptingNews', or 'RDF'.");
				}
			}
		}

		/// <summary>
		/// Builds channelInfo_ from root-relative paths. Atom titles and subtitles go through the
		/// type/mode-aware helpers, while other formats read plain text.
		/// </summary>
		private void ExtractChannelInfo(string comments)
		{
			bool atom = root_.LocalName == "feed";
            string title = "";
            if (atom)
            {
                // Uses itemTitlePath_, which for both Atom branches is "atom:title", the same as
                // the channel title path; evaluated against root_, it reads the feed's own title.
                title = GetMultiModeAtomText(root_, itemTitlePath_);
            }
            else
            {
                title = StringUtils.GetChildAsText(nsm_, root_, channelTitlePath_);
            }
			string id = StringUtils.GetChildAsText(nsm_, root_, channelIdPath_);
			string link = StringUtils.GetChildAsText(nsm_, root_, channelLinkPath_);
            string description = "";
            if (atom)
            {
                description = GetMultiModeAtomContent(root_, channelDescriptionPath_);
            }
            else
            {
                description = StringUtils.GetChildAsText(nsm_, root_, channelDescriptionPath_);
            }
			string author = StringUtils.GetChildAsText(nsm_, root_, channelAuthorPath_);
			string mceImageUrl = StringUtils.GetChildAsText(nsm_, root_, channelMCEImageUrlPath_);
            string token = StringUtils.GetChildAsText(nsm_, root_, channelSyncTokenPath_);
			if(channelAuthorEmailPath_.Length > 0)
			{
				string email = StringUtils.GetChildAsText(nsm_, root_, channelAuthorEmailPath_);
				if(email.Length > 0)
				{
					// Email is appended in parentheses only when both path and value are
					// non-empty; author "A" with email "e" becomes "A (e)", and an empty author
					// gives " (e)".
					author = author + " ("+email+")";
				}
			}

			channelInfo_ = new RssChannelInfo(title, id, link, description, "", comments, author, mceImageUrl, token);
			// The channel is already built, so a resolved link is written back through the
			// indexer. If the base URI is missing or malformed, the Uri constructor throws and the
			// relative link is kept.
			if(!StringUtils.IsUriAbsolute(link))
			{
				// try to convert it to absolute (if need be)
				// We pretty much assume this is http.
				try
				{
					Uri baseUri = new Uri(StringUtils.GetBaseUriForXPath(nsm_, root_, channelLinkPath_));
					Uri absoluteUri = new Uri(baseUri, link);
					link = absoluteUri.AbsoluteUri;
					channelInfo_["link"] = link;
				}
				catch(Exception)
				{
					// just use what we have
				}
			}
		}

		/// <summary>
		/// Builds one RssItemInfo per node matched by itemCollectionPath_, in document order, and
		/// adds each to channelInfo_. With no matches the channel simply has no items.
		/// </summary>
		private void ExtractItemsInfo()
		{
			XmlNodeList items = root_.SelectNodes(itemCollectionPath_, nsm_);

			if(items == null || items.Count == 0)
			{
				return;
			}

			bool atom = root_.LocalName == "feed";
			foreach(XmlNode item in items)
			{
				string title = "";
				if(atom)
				{
					title = GetMultiModeAtomText(item, itemTitlePath_);
				}
				else
				{
					title = StringUtils.GetChildAsText(nsm_, item, itemTitlePath_);
				}
				string id = StringUtils.GetChildAsText(nsm_, item, itemIdPath_);
				string link = StringUtils.GetChildAsText(nsm_, item, itemLinkPath_);
				string description = StringUtils.GetChildAsText(nsm_, item, itemDescriptionPath_);
				string commentlink = StringUtils.GetChildAsText(nsm_, item, itemCommentLinkPath_);
				string postguid = StringUtils.GetChildAsText(nsm_, item, itemGuidPath_);
                string ratingUrl = StringUtils.GetChildAsText(nsm_, item, itemRatingUrlPath_);
                bool isRead = false;
                string isReadStr = StringUtils.GetChildAsText(nsm_, item, itemReadPath_);
                // Convert.ToBoolean accepts "true" or "false" in any case; any other text throws,
                // which ends the whole load through Load's catch.
                if(isReadStr != "")
                {
                    isRead = Convert.ToBoolean(isReadStr);
                }
				string isPermaLink = "";
				if(itemGuidIsPermalinkPath_.Length > 0)
				{
					isPermaLink = StringUtils.GetChildAsText(nsm_, item, itemGuidIsPermalinkPath_);
				}
				string author = StringUtils.GetChildAsText(nsm_, item, itemAuthorPath_);
				string categories = StringUtils.GetMultiChildAsCSV(nsm_, item, itemCategoryPath_);
				// Base URI of the plain description node; it is replaced if an alternate
				// description wins below.
				string baseUri = StringUtils.GetBaseUriForXPath(nsm_, item, itemDescriptionPath_);
                string transformPath = StringUtils.GetChildAsText(nsm_, item, itemTransformPath_);

				if(itemAuthorEmailPath_.Length > 0)
				{
					string email = StringUtils.GetChildAsText(nsm_, item, itemAuthorEmailPath_);
					if(email.Length > 0)
					{
						author = author + " (" + email + ")";
					}
				}

				// Always inherit the feed author for now.  If the
				// feed doesn't provide an author for each item, then
				// it's assumed the single author is used.
				if(atom && author.Length == 0)
				{
					author = channelInfo_.Author;
				}

				bool permalinkFlag = false;
				if(!atom)
				{
					// If there is no item link, and no explicit indication
					// that the guid is not the permalink, then we'll
					// "promote" the guid to the link slot.
					if(link == null || link.Length == 0)
					{
						// For RSS, an item with no link uses its guid unless isPermaLink says
						// "false" (in any case) or "0"; a missing attribute counts as permission.
						// The flag records that the link came from the guid.
						if(isPermaLink.ToLower() != "false" && isPermaLink != "0")
						{
							link = postguid;
							permalinkFlag = true;
						}
					}
				}

				if(!StringUtils.IsUriAbsolute(link))
				{
					// Try to convert to absolute. Since the links can be highly variable
					// in how they structured we have to be very using the right xpath
					// for the uri base.
					string baseUriNode = permalinkFlag ? itemGuidPath_ : itemLinkPath_;
					try
					{
						Uri linkBaseUri = new Uri(StringUtils.GetBaseUriForXPath(nsm_, item, baseUriNode));
						Uri absoluteUri = new Uri(linkBaseUri, link);
						link = absoluteUri.AbsoluteUri;
					}
					catch(Exception)
					{
						// just go with what we have
					}
				}

				// Empty comment links are skipped; relative ones are resolved against the base URI
				// of the comment node, and failures keep the original text.
				if(commentlink != "" && !StringUtils.IsUriAbsolute(commentlink))
				{
					try
					{
						Uri commentBaseUri = new Uri(StringUtils.GetBaseUriForXPath(nsm_, item, itemCommentLinkPath_));
						Uri absoluteUri = new Uri(commentBaseUri, commentlink);
						commentlink = absoluteUri.AbsoluteUri;
					}
					catch(Exception)
					{
						// just go with what we have
					}
				}

				if(substituteLongDescriptionWhenAvailable_)
				{
					// Each matching alternate replaces the description and its base URI. With RSS
					// content:encoded and xhtml:body both present, the xhtml body wins because it
					// is checked last.
					foreach(string alternateDescriptionPath in alternateItemDescriptionPaths_)
					{
						string alternateDescriptionText = "";
						if(alternateDescriptionPath.StartsWith("atom:content"))
						{
							alternateDescriptionText = GetMultiModeAtomContent(item, alternateDescriptionPath);
						}
						else if(alternateDescriptionPath == "xhtml:body")
						{
							// xhtml:body is read as markup rather than text so its child elements
							// survive in the description.
							alternateDescriptionText = StringUtils.GetSingleNodeChildAsXml(nsm_, item, alternateDescriptionPath);
						}
						else
						{
							alternateDescriptionText = StringUtils.GetChildAsText(nsm_, item, alternateDescriptionPath);
						}
						if(alternateDescriptionText != "")
						{
							description = alternateDescriptionText;
							baseUri = StringUtils.GetBaseUriForXPath(nsm_, item, alternateDescriptionPath);
						}
					}
				}

				RssItemInfo itemInfo = new RssItemInfo(item, title, id, link, description, commentlink,
					postguid, author, categories, baseUri, transformPath, ratingUrl, isRead);

				// look for an attachment
                XmlNodeList attachmentNodes = item.SelectNodes(attachmentPath_, nsm_);
                foreach (XmlNode attachment in attachmentNodes)
                {
                    string fileName = StringUtils.GetChildAsText(nsm_, attachment, "nga:filename");
                    string base64data = StringUtils.GetChildAsText(nsm_, attachment, "nga:base64data");
                    itemInfo.AddAttachment(fileName, base64data);
                }

                // process any attachmentrefs as well.
                XmlNodeList attachmentRefNodes = item.SelectNodes(attachmentRefPath_, nsm_);
                foreach (XmlNode attachmentRef in attachmentRefNodes)
                {
                    // The first of url, src or href supplies the location. The filename is the
                    // text after the last '/'; for "a/b.mp3" it is "b.mp3". With no '/' or a
                    // trailing '/', "temp" is used instead.
                    string url = StringUtils.GetChildAsText(nsm_, attachmentRef, "@url|@src|@href");
                    string mimeType = StringUtils.GetChildAsText(nsm_, attachmentRef, "@type");
                    string filename = "";
                    int i = url.LastIndexOf("/");
                    if (i >= 0 && url.Length > i + 1 )
                    {
                        filename = url.Substring(i + 1);
                    }
                    else
                    {
                        filename = "temp";
                    }
                    itemInfo.AddAttachmentRef(filename, url, mimeType);
                }

                string date = StringUtils.GetChildAsText(nsm_, item, itemDatePath_);
                // The fallback path is tried only when the primary date is empty, for example
                // Atom's published date when updated is missing.
                if(date.Length == 0 && itemDatePath2_.Length > 0)
                {
                    date = StringUtils.GetChildAsText(nsm_, item, itemDatePath2_);
                }
                // Stored in the bag only when non-empty, so GetDateStr and GetItemNode return ""
                // for undated items.
                if (date != "")
                {
                    itemInfo["date"] = date;
                }

                channelInfo_.Add(itemInfo);
			}
		}

		/// <summary>
		/// Chooses between plain and single-node text for one Atom text construct. A type attribute
		/// means plain unless it is "xhtml"; without type, an Atom 0.3 mode attribute means plain
		/// only for "escaped"; with neither, plain. Returns "" when the path matches nothing.
		/// </summary>
		private string GetMultiModeAtomText(XmlNode item, string path)
		{
			string text = "";
			XmlNode node = item.SelectSingleNode(path, nsm_);
			if(node != null)
			{
				bool plainText = true;
				XmlAttribute attr = node.Attributes["type"];
				if(attr != null)
				{
					// Type takes precedence: when it is present, mode is never consulted.
					plainText = !attr.Value.Equals("xhtml");
				}
				else
				{
					attr = node.Attributes["mode"];
					if(attr != null)
					{
						plainText = attr.Value.Equals("escaped");
					}
				}
				if(plainText)
				{
					text = StringUtils.GetChildAsText(nsm_, item, path);
				}
				else
				{
					text = StringUtils.GetSingleNodeChildAsText(nsm_, item, path);
				}
			}
			return text;
		}
		
		
		/// <summary>
		/// Same choice as GetMultiModeAtomText, but non-plain content is returned as XML markup, so
		/// xhtml content keeps its elements; a missing node gives "".
		/// </summary>
		private string GetMultiModeAtomContent(XmlNode item, string path)
		{
			string content = "";
			XmlNode node = item.SelectSingleNode(path, nsm_);
			if(node != null)
			{
				bool plainContent = true;
				XmlAttribute attr = node.Attributes["type"];
				if(attr != null)
				{
					plainContent = !attr.Value.Equals("xhtml");
				}
				else
				{
					attr = node.Attributes["mode"];
					if(attr != null)
					{
						// Mode values other than "escaped" (for example "xml") count as markup.
						plainContent = attr.Value.Equals("escaped");
					}
				}
				if(plainContent)
				{
					content = StringUtils.GetChildAsText(nsm_, item, path);
				}
				else
				{
					content = StringUtils.GetSingleNodeChildAsXml(nsm_, item, path);
				}
			}
			return content;
		}
	}
}
