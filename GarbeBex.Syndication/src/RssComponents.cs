/*
 * Holds the data parsed from one feed and writes it back out as XML. RssComponent keeps the fields
 * that channels and items share, plus a Hashtable property bag; one string indexer reaches both.
 * RssItemInfo adds the source XML node, a read flag and two attachment lists. It serializes all of
 * this into an "item" element and hashes its content or guid into signatures. RssChannelInfo
 * collects items in the order they are added and writes a small "channel" element. A parser fills
 * these objects through the constructors, the Add methods and the indexer (for example "date"),
 * then reads them back through GetItemNode, Items and the getters.
 */
using System;
using System.Collections;
using System.Xml;

namespace GarbeBex.Syndication
{
	/// <summary>
	/// Base for channel and item data. Fields are protected so subclasses can fill those the
	/// constructor does not take, such as ratingurl_ and transformPath_.
	/// </summary>
	public class RssComponent
	{
        protected string title_;
        public string Title
        {
            get { return title_; }
        }
        
        protected string link_;
		protected string id_;
        protected string description_;
		protected string commentlink_;
		protected string postguid_;
		protected string ratingurl_;
		protected string author_;
		protected string categories_;
		protected string baseUri_;
        /// <summary>
        /// Starts as empty rather than null so serialization always has a string; RssItemInfo
        /// overwrites it from its constructor.
        /// </summary>
        protected string transformPath_ = "";
		/// <summary>
		/// Bag for any named value without a dedicated field, such as "date" on items or "comments"
		/// on channels; created once in the constructor and never replaced.
		/// </summary>
		protected Hashtable properties_;
		
		public string Id           { get { return id_; } }
		public string Link         { get { return link_; } }
		public string Description  { get { return description_; } set { description_ = value; } }
		public string CommentLink  { get { return commentlink_; } }
		public string PostGuid     { get { return postguid_; } }
		public string RatingUrl    { get { return ratingurl_; } }
		public string Author       { get { return author_; } }
		public string Categories   { get { return categories_; } }
		public string BaseUri      { get { return baseUri_; } }


        /// <summary>
        /// The constructor stores the values exactly as given and leaves ratingurl_ at null and
        /// transformPath_ at "" for subclasses to set.
        /// </summary>
        protected RssComponent(string title, string id, string link, string description, string commentlink,
			string postguid, string author, string categories, string baseUri)
        {
            title_ = title;
            id_ = id;
            link_ = link;
            description_ = description;
			commentlink_ = commentlink;
			postguid_ = postguid;
			author_ = author;
			categories_ = categories;
			baseUri_ = baseUri;
			properties_ = new Hashtable();
        }

		/// <summary>
		/// The getter and setter map the same names to fields; any other name goes to the property
		/// bag.
		/// </summary>
		public Object this[string name] {
			// Lookup is an exact, case-sensitive string match, so "Title" misses the field and
			// falls through to the bag, where an unknown key returns null.
			get
			{
				if(name == "title") return title_;
				if(name == "id") return id_;
				if(name == "link") return link_;
				if(name == "description") return description_;
				if(name == "commentlink") return commentlink_;
				if(name == "postguid") return postguid_;
				if(name == "author") return author_;
				if(name == "categories") return categories_;
				if(name == "baseUri") return baseUri_;
				return properties_[name];
			}
			set
			{
				// For the fixed names the value is cast with "as string", so a non-string value
				// stores null in the field instead of throwing; other names keep the object as is.
				// Note "ratingurl" is not among the fixed names, so setting it lands in the bag,
				// not in RatingUrl.
				if(name == "title") title_ = (value as string);
				else if(name == "id") id_ = (value as string);
				else if(name == "link") link_ = (value as string);
				else if(name == "description") description_ = (value as string);
				else if(name == "commentlink") commentlink_ = (value as string);
				else if(name == "postguid") postguid_ = (value as string);
				else if(name == "author") author_ = (value as string);
				else if(name == "categories") categories_ = (value as string);
				else if(name == "baseUri") baseUri_ = (value as string);
				else properties_[name] = value;
			}
		}
	}

    /// <summary>
    /// One feed entry. It keeps the element it was parsed from so GetItemNode can embed an
    /// unchanged copy next to the normalized fields.
    /// </summary>
    public class RssItemInfo : RssComponent
    {
        /// <summary>
        /// Source element; owned by the parsed document, hence the ImportNode in GetItemNode before
        /// it can join another document.
        /// </summary>
        private XmlNode originalNode;
        private bool isRead_;

        /// <summary>
        /// Returns the live list, not a copy, so entries a caller adds here are also written by
        /// GetItemNode.
        /// </summary>
        public ArrayList GetAttachmentRefs()
        {
            return attachmentRefs;
        }

        /// <summary>
        /// Inline attachment: the content travels as base64 text inside the feed.
        /// </summary>
        public void AddAttachment(string filename, string data)
        {
            RssItemAttachment a = new RssItemAttachment();
            a.Filename = filename;
            a.DataBase64 = data;
            attachments.Add(a);
        }

        /// <summary>
        /// Attachment by reference: only a location and type are kept, no content.
        /// </summary>
        public void AddAttachmentRef(string filename, string url, string mimeType)
        {
            RssItemAttachmentRef a = new RssItemAttachmentRef();
            a.Filename = filename;
            a.Url = url;
            a.MimeType = mimeType;
            attachmentRefs.Add(a);
        }

        private ArrayList attachments = new ArrayList();
        private ArrayList attachmentRefs = new ArrayList();

        public RssItemInfo(XmlNode itemNode, string title, string id, string link, string description, string commentlink,
			string postguid, string author, string categories, string baseUri, string transformPath,
			string ratingUrl, bool isRead)
            : base(title, id, link, description, commentlink, postguid, author, categories, baseUri)
        {
            originalNode = itemNode;
			transformPath_ = transformPath;
			ratingurl_ = ratingUrl;
			isRead_ = isRead;
        }

        /// <summary>
        /// Builds a detached element in parentDoc and appends the fields in a fixed order: id,
        /// isRead, title, link, description, commentlink, author, categories, baseUri, ratingUrl,
        /// transformPath, date, then optional attachments and the source copy. The caller must
        /// append the returned node where it wants it.
        /// </summary>
        public XmlNode GetItemNode(XmlDocument parentDoc)
        {
            XmlNode itemNode = parentDoc.CreateElement("item");

            XmlNode idNode = parentDoc.CreateElement("id");
            idNode.InnerText = id_;
            itemNode.AppendChild(idNode);

            XmlNode isReadNode = parentDoc.CreateElement("isRead");
            // Invariant culture gives "True" or "False" regardless of the machine's locale, so the
            // output does not vary by system settings.
            isReadNode.InnerText = isRead_.ToString(System.Globalization.CultureInfo.InvariantCulture);
            itemNode.AppendChild(isReadNode);

            XmlNode titleNode = parentDoc.CreateElement("title");
            // Each text field passes through StringUtils.SanitizeMarkup before being set as
            // InnerText; id and the attachment fields are written as they are.
            titleNode.InnerText = StringUtils.SanitizeMarkup(title_);
            itemNode.AppendChild(titleNode);

            XmlNode linkNode = parentDoc.CreateElement("link");
            linkNode.InnerText = StringUtils.SanitizeMarkup(link_);
            itemNode.AppendChild(linkNode);

            XmlNode descriptionNode = parentDoc.CreateElement("description");
            descriptionNode.InnerText = StringUtils.SanitizeMarkup(description_);
            itemNode.AppendChild(descriptionNode);

            XmlNode commentLinkNode = parentDoc.CreateElement("commentlink");
            commentLinkNode.InnerText = StringUtils.SanitizeMarkup(commentlink_);
            itemNode.AppendChild(commentLinkNode);

            XmlNode authorNode = parentDoc.CreateElement("author");
            authorNode.InnerText = StringUtils.SanitizeMarkup(author_);
            itemNode.AppendChild(authorNode);

            XmlNode categoriesNode = parentDoc.CreateElement("categories");
            categoriesNode.InnerText = StringUtils.SanitizeMarkup(categories_);
            itemNode.AppendChild(categoriesNode);

            XmlNode baseUriNode = parentDoc.CreateElement("baseUri");
            baseUriNode.InnerText = StringUtils.SanitizeMarkup(baseUri_);
            itemNode.AppendChild(baseUriNode);

            XmlNode ratingUrlNode = parentDoc.CreateElement("ratingUrl");
            ratingUrlNode.InnerText = StringUtils.SanitizeMarkup(ratingurl_);
            itemNode.AppendChild(ratingUrlNode);

            XmlNode transformPathNode = parentDoc.CreateElement("transformPath");
            transformPathNode.InnerText = StringUtils.SanitizeMarkup(transformPath_);
            itemNode.AppendChild(transformPathNode);

            XmlNode dateNode = parentDoc.CreateElement("date");
            // Date is not a field but a bag entry set by the parser; missing dates become an empty
            // "date" element so the element is always present.
            string dateText = "";
            if (properties_["date"] != null)
            {
                dateText = properties_["date"].ToString();
            }
            dateNode.InnerText = StringUtils.SanitizeMarkup(dateText);
            itemNode.AppendChild(dateNode);

			// Attachments
			if (attachments.Count > 0 || attachmentRefs.Count > 0)
			{
                // The attachments element appears only when at least one list is non-empty. Inline
                // attachments are written first, then references, each in insertion order.
                XmlNode attachmentsNode = parentDoc.CreateElement("attachments");
                itemNode.AppendChild(attachmentsNode);

                foreach (RssItemAttachment attachment in attachments)
                {
                    XmlNode attachmentNode = parentDoc.CreateElement("attachment");
                    attachmentsNode.AppendChild(attachmentNode);

                    XmlNode filenameNode = parentDoc.CreateElement("filename");
                    filenameNode.InnerText = attachment.Filename;
                    attachmentNode.AppendChild(filenameNode);

                    XmlNode dataNode = parentDoc.CreateElement("base64data");
                    dataNode.InnerText = attachment.DataBase64;
                    attachmentNode.AppendChild(dataNode);
                }

                foreach (RssItemAttachmentRef attachmentRef in attachmentRefs)
                {
                    // A reference writes filename and url; its MimeType is kept in memory only.
                    XmlNode attachmentRefNode = parentDoc.CreateElement("attachmentref");
                    attachmentsNode.AppendChild(attachmentRefNode);

                    XmlNode filenameNode = parentDoc.CreateElement("filename");
                    filenameNode.InnerText = attachmentRef.Filename;
                    attachmentRefNode.AppendChild(filenameNode);

                    XmlNode urlNode = parentDoc.CreateElement("url");
                    urlNode.InnerText = attachmentRef.Url;
                    attachmentRefNode.AppendChild(urlNode);
                }
			}

			// and the origin node
			{
                // The source element goes under "originalItem". ImportNode with deep=true copies
                // it and its whole subtree into parentDoc, since a node from the source document
                // cannot be appended to another document directly.
                XmlNode importedNode = parentDoc.CreateElement("originalItem");
                itemNode.AppendChild(importedNode);

                // Note that we must import the spooled node.
				importedNode.AppendChild(parentDoc.ImportNode(originalNode, true));

				return itemNode;
			}
        }

		/// <summary>
		/// Same lookup GetItemNode uses for the date element; returns "" when no date was stored.
		/// </summary>
		public string GetDateStr()
		{
			string itemdate = "";
			if(properties_["date"] != null)
			{
				itemdate = properties_["date"].ToString();
			}
			return itemdate;
		}

		/// <summary>
		/// Hashes title, link and description joined with no separator, so a boundary shift between
		/// fields (for example title "ab", link "c" versus title "a", link "bc") gives the same
		/// input and the same signature. The result uses the decimal byte format of ConvertOld.
		/// </summary>
		public string GetOldSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			string data = title_+link_+description_;
			byte[] dataAsBytes = System.Text.Encoding.UTF8.GetBytes(data);
			byte[] hash = hasher.ComputeHash(dataAsBytes);
			return ConvertOld(hash);
		}

		/// <summary>
		/// Same input as GetOldSignature, but the hash is rendered as base64 by Convert.
		/// </summary>
		public string GetSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			string data = title_+link_+description_;
			byte[] dataAsBytes = System.Text.Encoding.UTF8.GetBytes(data);
			byte[] hash = hasher.ComputeHash(dataAsBytes);
			return Convert(hash);
		}

		/// <summary>
		/// Appends each byte in decimal with no padding or separator. For bytes {1, 23} the result
		/// is "123", which the bytes {12, 3} also produce.
		/// </summary>
		private static string ConvertOld(byte[] hash) {
			string output = "";
			for (int i = 0; i < hash.Length; i++)
				output += hash[i].ToString();
			return output;
		}

		/// <summary>
		/// Standard base64 text of the hash; for bytes {1, 23} this gives "ARc=".
		/// </summary>
		private static string Convert(byte[] hash) {
            return System.Convert.ToBase64String(hash);
		}

		/// <summary>
		/// An empty guid returns "" instead of hashing zero bytes, so every item without a guid
		/// gets the same empty signature. postguid_ must not be null, because Length is read
		/// directly.
		/// </summary>
		public string GetOldGuidSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			if(postguid_.Length == 0)
			{
				return "";
			}

			byte[] dataAsBytes = System.Text.Encoding.UTF8.GetBytes(postguid_);
			byte[] hash = hasher.ComputeHash(dataAsBytes);
			return ConvertOld(hash);
		}

		/// <summary>
		/// Same guard and input as GetOldGuidSignature, with base64 output.
		/// </summary>
		public string GetGuidSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			if(postguid_.Length == 0)
			{
				return "";
			}

			byte[] dataAsBytes = System.Text.Encoding.UTF8.GetBytes(postguid_);
			byte[] hash = hasher.ComputeHash(dataAsBytes);
			return Convert(hash);
		}

		public bool IsRead
		{
			get
			{
				return isRead_;
			}
		}
    }

    /// <summary>
    /// Inline attachment record: plain public fields, filled by AddAttachment.
    /// </summary>
    public class RssItemAttachment
    {
        public string DataBase64;
        public string Filename;
    }

    /// <summary>
    /// Attachment reference record, filled by AddAttachmentRef.
    /// </summary>
    public class RssItemAttachmentRef
    {
        public string Url;
        public string Filename;
        public string MimeType;
    }

    /// <summary>
    /// Feed-level data plus the item list. Comment-related values live in the property bag rather
    /// than in fields.
    /// </summary>
    public class RssChannelInfo : RssComponent
    {
		/// <summary>
		/// Copies the list into a new array on each call, in add order, so changing the returned
		/// array does not change the channel; with no items it returns an empty array, not null.
		/// </summary>
		public RssItemInfo[] Items
		{
			get
			{
				RssItemInfo[] items = new RssItemInfo[items_.Count];
				if(items.Length != 0)
				{
					int i = 0;
					foreach(RssItemInfo item in items_)
					{
						items[i++] = item;
					}
				}
				return items;
			}
		}

		/// <summary>
		/// Read from the bag; the constructor stores the comments argument under this key, while
		/// "commentRss" and "commentAPI" are null unless set through the indexer.
		/// </summary>
		public string Comments
		{
			get
			{
				return properties_["comments"] as string;
			}
		}

		public string CommentRss
		{
			get
			{
				return properties_["commentRss"] as string;
			}
		}

		public string CommentAPI
		{
			get
			{
				return properties_["commentAPI"] as string;
			}
		}

		public string MCEImageUrl = "";

        private ArrayList items_;
        public string Token = "";

        /// <summary>
        /// The fields a channel does not use (commentlink, postguid, categories, baseUri) are
        /// passed to the base as empty strings, so they read as "" rather than null.
        /// </summary>
        public RssChannelInfo(string title, string id, string link, string description, string baseUrl,
            string comments, string author, string mceImageUrl, string token)
            : base(title, id, link, description, "", "", author, "", "")
        {
            properties_["comments"] = comments;
            items_ = new ArrayList();
            MCEImageUrl = mceImageUrl;
            Token = token;
        }

        public void Add(RssItemInfo itemInfo)
        {
            items_.Add(itemInfo);
        }

        /// <summary>
        /// Writes only title, link and author; items are not included, so a caller adds item nodes
        /// separately through GetItemNode.
        /// </summary>
        public XmlNode GetChannelNode(XmlDocument parentDoc)
        {
            XmlNode newNode = parentDoc.CreateElement("channel");

            XmlNode titleNode = parentDoc.CreateElement("title");
            titleNode.InnerText = StringUtils.SanitizeMarkup(title_);
            newNode.AppendChild(titleNode);

            XmlNode linkNode = parentDoc.CreateElement("link");
            linkNode.InnerText = StringUtils.SanitizeMarkup(link_);
            newNode.AppendChild(linkNode);

            XmlNode authorNode = parentDoc.CreateElement("author");
            authorNode.InnerText = StringUtils.SanitizeMarkup(author_);
            newNode.AppendChild(authorNode);

            return newNode;
        }
    }
}
