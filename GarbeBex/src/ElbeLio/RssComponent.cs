/*
 * Holds one RSS item in memory and rebuilds it as XML. RssComponent stores the eight named text
 * fields and routes any other name given to its indexer into a hashtable. RssItemInfo adds a
 * transform path, the original item node and two attachment lists, and GetItemNode writes all of
 * these into a new element owned by the caller's document. The signature methods hash either
 * title+link+description or the post guid, and each has two string forms: decimal bytes or Base64.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using LORLEVEL.HtmlTidy;

namespace ElbeLio
{
	//stores in-memory information about an RssItem
	public class RssItemInfo : RssComponent
	{
		public RssItemInfo( XmlNode itemNode, string title, string link, string 
			description, string commentlink, string postguid, string author, string categories,
			string baseUri, string transformPath)
			: base( title, link, description, commentlink, postguid, author, categories, baseUri )
		{
			// Only a reference is kept; GetItemNode later imports a deep copy into the target
			// document.
			originalNode = itemNode;
			transformPath_ = transformPath;
		}

		/// <summary>
		/// attachments holds inline base64 data; attachmentRefs holds file name/URL pairs. Both end
		/// up under one "attachments" element.
		/// </summary>
		ArrayList attachments = new ArrayList();
		ArrayList attachmentRefs = new ArrayList();

		XmlNode originalNode = null;

		public void AddAttachment( string filename, string data )
		{
			RssItemAttachment ra = new RssItemAttachment();
			ra.Filename = filename;
			ra.DataBase64 = data;
			attachments.Add( ra );
		}

		public void AddAttachmentRef( string filename, string url )
		{
			RssItemAttachmentRef ra = new RssItemAttachmentRef();
			ra.Filename = filename;
			ra.Url = url;
			attachmentRefs.Add( ra );
		}

		//builds an item node from the data in this
		//object's memory, including a copy of the original item node
		public XmlNode GetItemNode( XmlDocument parentDoc )
		{
			// Each text field goes through StringUtils.SanitizeMarkup and is set as InnerText,
			// which escapes XML special characters when written.
			XmlNode itemNode = parentDoc.CreateElement( "item" );

			XmlNode titleNode = parentDoc.CreateElement( "title" );
			titleNode.InnerText = StringUtils.SanitizeMarkup( title_ );
			itemNode.AppendChild( titleNode );

			XmlNode linkNode = parentDoc.CreateElement( "link" );
			linkNode.InnerText = StringUtils.SanitizeMarkup( link_ );
			itemNode.AppendChild( linkNode );

			XmlNode descNode = parentDoc.CreateElement( "description" );
			descNode.InnerText = StringUtils.SanitizeMarkup( description_ );
			itemNode.AppendChild( descNode );

			XmlNode commentLinkNode = parentDoc.CreateElement( "commentlink" );
			commentLinkNode.InnerText = StringUtils.SanitizeMarkup( commentlink_ );
			itemNode.AppendChild( commentLinkNode );

			XmlNode authorNode = parentDoc.CreateElement( "author" );
			authorNode.InnerText = StringUtils.SanitizeMarkup( author_ );
			itemNode.AppendChild( authorNode );

			XmlNode categoryNode = parentDoc.CreateElement( "categories" );
			categoryNode.InnerText = StringUtils.SanitizeMarkup( categories_ );
			itemNode.AppendChild( categoryNode );

			XmlNode baseUriNode = parentDoc.CreateElement( "baseUri" );
			baseUriNode.InnerText = StringUtils.SanitizeMarkup( baseUri_ );
			itemNode.AppendChild( baseUriNode );

			XmlNode transformPathNode = parentDoc.CreateElement( "transformPath" );
			transformPathNode.InnerText = StringUtils.SanitizeMarkup( transformPath_ );
			itemNode.AppendChild( transformPathNode );

			// The date comes only from properties_, that is, from a value set through the indexer
			// under "date". When it is absent the element is empty.
			XmlNode dateNode = parentDoc.CreateElement( "date" );
			string dateString = "";
			if( properties_[ "date" ] != null )
				dateString = properties_["date"].ToString();
			dateNode.InnerText = StringUtils.SanitizeMarkup( dateString );
			itemNode.AppendChild( dateNode );

			// The element appears only when either list is non-empty. Inline attachments come
			// first, then references, and their file names, data and URLs are written without
			// sanitizing.
			if( attachments.Count > 0 || attachmentRefs.Count > 0 )
			{
				XmlNode attachmentNode = parentDoc.CreateElement( "attachments" );
				itemNode.AppendChild( attachmentNode );

				foreach( RssItemAttachment ra in attachments )
				{
					XmlNode att = parentDoc.CreateElement( "attachment" );
					attachmentNode.AppendChild( att );

					XmlNode fnameNode = parentDoc.CreateElement( "filename" );
					fnameNode.InnerText = ra.Filename;
					att.AppendChild( fnameNode );

					XmlNode dataNode = parentDoc.CreateElement( "base64data" );
					dataNode.InnerText = ra.DataBase64;
					att.AppendChild( dataNode );
				}
				foreach( RssItemAttachmentRef ra in attachmentRefs )
				{
					XmlNode att = parentDoc.CreateElement( "attachmentref" );
					attachmentNode.AppendChild( att );

					XmlNode fnameNode = parentDoc.CreateElement( "filename" );
					fnameNode.InnerText = ra.Filename;
					att.AppendChild( fnameNode );

					XmlNode dataNode = parentDoc.CreateElement( "url" );
					dataNode.InnerText = ra.Url;
					att.AppendChild( dataNode );
				}

			}

			XmlNode originalRoot = parentDoc.CreateElement( "originalItem" );
			itemNode.AppendChild( originalRoot );

			// A node from another document cannot be appended directly, so a deep copy owned by
			// parentDoc is imported and wrapped in originalItem.
			XmlNode originalCopy = parentDoc.ImportNode( originalNode, true );
			originalRoot.AppendChild( originalCopy );

			return itemNode;
		}

		//Creates a signature for this item from its title, link and description,
		//used for duplicate detection; the hash is written as decimal byte values
		public string GetOldSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			// The fields are joined with no separator, and null fields add nothing. So title "ab"
			// with link "c" hashes the same as "a" with "bc".
			string s = title_ + link_ + description_;
			byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
			byte[] h = hasher.ComputeHash(b);
			return ConvertOld(h);
		}

		//Same as above, except using Base 64 conversion instead of the old decimal conversion
		public string GetSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			string s = title_ + link_ + description_;
			byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
			byte[] h = hasher.ComputeHash(b);
			return Convert(h);
		}

		//deprecated conversion routine
		private static string ConvertOld(byte[] hash)
		{
			// Each byte is written in decimal with no padding or separator. Example: bytes {1, 23,
			// 200} give "123200".
			string ret = "";
			for (int i = 0; i < hash.Length; i++) 
			{
				ret += hash[i].ToString();
			}
			return ret;
		}

		//new conversion routine
		private static string Convert(byte[] hash)
		{
			// Base64 of a 16-byte hash is 24 characters; of a 20-byte hash, 28.
			return System.Convert.ToBase64String(hash);
		}

		//Creates a signature for the postguid field, or an empty string if there is none
		public string GetOldGuidSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			// An empty guid returns "" without hashing, so such items have no guid signature.
			if (postguid_.Length == 0)
			{
				return "";
			}
			byte[] b = System.Text.Encoding.UTF8.GetBytes(postguid_);
			byte[] h = hasher.ComputeHash(b);
			return ConvertOld(h);
		}

		//Same as above, using Base64 conversion
		public string GetGuidSignature(System.Security.Cryptography.HashAlgorithm hasher)
		{
			if (postguid_.Length == 0)
			{
				return "";
			}
			byte[] b = System.Text.Encoding.UTF8.GetBytes(postguid_);
			byte[] h = hasher.ComputeHash(b);
			return Convert(h);
		}
	}

	public class RssItemAttachment
	{
		/// <summary>
		/// Carries one inline attachment, with its content already Base64-encoded.
		/// </summary>
		public string DataBase64;
		public string Filename;
	}

	public class RssItemAttachmentRef
	{
		/// <summary>
		/// Carries an attachment stored elsewhere, referenced by URL.
		/// </summary>
		public string Url;
		public string Filename;
	}

	//individual items in a channel in an RSS document
	public class RssComponent
	{
		protected string title_;
		protected string link_;
		protected string description_;
		protected string commentlink_;
		protected string postguid_;
		protected string author_;
		protected string categories_;
		protected string baseUri_;
		protected string transformPath_ = "";
		/// <summary>
		/// Extra named values set through the indexer; keys are compared exactly, case included.
		/// </summary>
		protected Hashtable properties_;
		protected RssComponent( string title, string link, string description, string commentlink,
			string postguid, string author, string categories, string baseUri
			)
		{
			title_ = title;
			link_ = link;
			description_ = description;
			commentlink_ = commentlink;
			postguid_ = postguid;
			author_ = author;
			categories_ = categories;
			baseUri_ = baseUri;
			properties_ = new Hashtable();
		}

		public string Title { get { return title_; } }
		public string Link { get { return link_; } }
		public string Description { get { return description_; } set { description_ = value; } }
		public string CommentLink { get { return commentlink_; } }
		public string PostGuid { get { return postguid_; } }
		public string Author { get { return author_; } }
		public string Categories { get { return categories_; } }

		/// <summary>
		/// Names are matched case-sensitively against the fixed fields, and any other name goes to
		/// properties_. transformPath is not among them, so setting it here stores a separate entry
		/// and leaves transformPath_ untouched.
		/// </summary>
		public object this[ string name ]
		{
			get
			{
				if( name == "title" ) return title_;
				if( name == "link" ) return link_;
				if( name == "description" ) return description_;
				if( name == "commentlink" ) return commentlink_;
				if( name == "postguid" ) return postguid_;
				if( name == "author" ) return author_;
				if( name == "categories" ) return categories_;
				if( name == "baseUri" ) return baseUri_;
				// An unknown name that was never set returns null.
				return properties_[ name ];
			}
			set
			{
				// A non-string value assigned to a fixed field becomes null through "as string".
				if( name == "title" ) { title_ = value as string; return; }
				if( name == "link" ) { link_ = value as string; return; }
				if( name == "description" ) { description_ = value as string; return; }
				if( name == "commentlink" ) { commentlink_ = value as string; return; }
				if( name == "postguid" ) { postguid_ = value as string; return; }
				if( name == "author" ) { author_ = value as string; return; }
				if( name == "categories" ) { categories_ = value as string; return; }
				if( name == "baseUri" ) { baseUri_ = value as string; return; }

				properties_[ name ] = value;
			}
		}
	}
}
