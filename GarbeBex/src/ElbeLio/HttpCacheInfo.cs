/*
 * Holds an HTTP entity tag and last-modified value as strings; the constructors turn missing
 * values into empty strings, while the property setters store whatever they are given, null
 * included.
 */
using System;
using System.Web;
using System.Xml.Xsl;
using System.Xml.XPath;
using LORLEVEL.HtmlTidy;

namespace ElbeLio
{
	public class HttpCacheInfo
	{
		public HttpCacheInfo()
		{
			etag_ = "";
			lastModified_ = "";
		}

		public HttpCacheInfo( string etag, string lastModified )
		{
			this.etag_ = ( etag == null ) ? String.Empty : etag;
			this.lastModified_ = ( lastModified == null ) ? String.Empty : lastModified;
		}

		private string etag_;
		private string lastModified_;

		public string ETag
		{
			get { return etag_; }
			set { etag_ = value; }
		}

		public string LastModified
		{
			get { return lastModified_; }
			set { lastModified_ = value; }
		}

	}
}
