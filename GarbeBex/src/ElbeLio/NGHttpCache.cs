/*
 * Reads and writes the HTTP cache table as XML: an httpCache root holding item elements, each with
 * a url child and optional etag and lastModified children. Both classes swallow every exception,
 * so a missing or damaged file yields an empty or partly loaded table, and a failed save is not
 * reported.
 */
using System;
using System.Xml;
using System.IO;

namespace ElbeLio
{
	/// <summary>
	/// Summary description for HttpCacheConsts
	/// </summary>
	class HttpCacheConsts
	{
		internal const string ROOT = "httpCache";
		internal const string ITEM = "item";
		internal const string URL = "url";
		internal const string ETAG = "etag";
		internal const string LASTMOD = "lastModified";
	}

	/// <summary>
	/// Summary description for HttpCacheInfoWriter
	/// </summary>
	public class HttpCacheInfoWriter
	{
		public void Save(System.Collections.Hashtable cache)
		{
			try
			{
				// FileMode.Create truncates the old file. An entry whose value is null is written
				// with its url only.
				using(FileStream fs = new FileStream(HttpCacheManager.CacheFileName(), FileMode.Create))
				{
					XmlTextWriter writer = new XmlTextWriter(fs, null);
					writer.Formatting = Formatting.Indented;
					writer.WriteStartDocument();
					writer.WriteStartElement(HttpCacheConsts.ROOT); // <httpCache>
					foreach(string curUrl in cache.Keys)
					{
						writer.WriteStartElement(HttpCacheConsts.ITEM); // <item>
						writer.WriteElementString(HttpCacheConsts.URL, curUrl);
						HttpCacheInfo info = (HttpCacheInfo)cache[curUrl];
						if(info != null)
						{
							writer.WriteElementString(HttpCacheConsts.ETAG, info.ETag);
							writer.WriteElementString(HttpCacheConsts.LASTMOD, info.LastModified);
						}
						writer.WriteEndElement();
					}
					writer.WriteEndDocument();
					writer.Flush(); writer.Close();
				}
			}
			catch(Exception)
			{
			}
		}
	}

	/// <summary>
	/// Summary description for HttpCacheInfoReader
	/// </summary>
	public class HttpCacheInfoReader
	{
		public void Load(HttpCacheManager mgr)
		{
			try
			{
				using(FileStream fs = new FileStream(HttpCacheManager.CacheFileName(), FileMode.Open))
				{
					XmlTextReader reader = new XmlTextReader(fs);
					reader.XmlResolver = null;
					reader.WhitespaceHandling = WhitespaceHandling.Significant;
					reader.ReadStartElement(HttpCacheConsts.ROOT);
					// The loop continues while the reader, after an item's end tag, is on another
					// item. A root with no items throws on the first ReadStartElement and is
					// swallowed, leaving the table empty.
					do
					{
						reader.ReadStartElement(HttpCacheConsts.ITEM);
						string url = reader.ReadElementString(HttpCacheConsts.URL);
						string etag = readElementStringIfExists(reader, HttpCacheConsts.ETAG, "");
						string lastmod = readElementStringIfExists(reader, HttpCacheConsts.LASTMOD, "");
						mgr.Add(url, new HttpCacheInfo(etag, lastmod));
						reader.ReadEndElement();
					} while(reader.LocalName == HttpCacheConsts.ITEM);
				}
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Returns the default when the reader is not on the named element. Because etag precedes
		/// lastModified, an item without an etag still yields its lastModified.
		/// </summary>
		private string readElementStringIfExists(XmlTextReader rdr, string elemName, string defValue)
		{
			string val;
			if(rdr.LocalName == elemName)
			{
				val = rdr.ReadElementString(elemName);
			}
			else
			{
				val = defValue;
			}
			return val;
		}
	}
}
