/*
 * Keeps a per-URL table of ETag and Last-Modified values, loaded from http.xml in the install path
 * when the singleton is first used and written back by Save. Download drives one fetch. On each
 * hop it builds a request through the supplied delegate; UpdateRequest adds conditional headers
 * and turns off automatic redirects, and CheckResponse records validators and returns the next
 * location. The body is then buffered fully in memory, decoded by Content-Encoding, and returned
 * rewound to position 0.
 */
using System;
using System.Net;
using System.IO;
using System.Collections;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace ElbeLio
{
	/// <summary>
	/// Summary description for HttpCacheManager
	/// </summary>
	public class HttpCacheManager
	{
		/// <summary>
		/// Created lazily by Current, with a second null check inside a lock on the type so two
		/// threads cannot both construct it.
		/// </summary>
		private static HttpCacheManager active;
		private Hashtable cacheInfo;

		private static string cacheDirName;

		public delegate WebRequest CreateRequestDelegate(string url, ICredentials credentials, bool allowZip);

		static HttpCacheManager()
		{
			// The file name is appended by plain concatenation, so this path must end with a
			// directory separator.
			cacheDirName = AggieConfig.InstallPath;

            Directory.CreateDirectory(cacheDirName);
		}

		//HttpCacheManager needs to be a singleton
		public static HttpCacheManager Current
		{
			get
			{
				if( active == null )
				{           //if it's not instantiated
					lock( typeof( HttpCacheManager ))
					{    //if two threads try at the same instant, one will wait
						if( active == null )
						{   //for the first thread to finish instantiating
							active = new HttpCacheManager();   //finally we instantiate it!
						}
					}
				}
				return active;
			}
		}

		internal static string CacheFileName()
		{
			return cacheDirName + "http.xml";
		}

		/// <summary>
		/// Reads to end of stream in 8 KB chunks, allowing 60 seconds for each read. A stall closes
		/// the input and throws ApplicationException. The returned stream is left positioned at its
		/// end, so callers must seek back.
		/// </summary>
		private static Stream MemStreamFromStream(Stream input)
		{
			int bytesRead = 0;
			byte[] buf = new byte[8192];
			MemoryStream memBody = new MemoryStream();
			do
			{
				IAsyncResult res = input.BeginRead(buf, 0, 8192, null, null);
				// read with a timeout of 60 seconds
				bool completed = res.AsyncWaitHandle.WaitOne(60000, true);
				if(completed)
				{
					bytesRead = input.EndRead(res);
				}
				else
				{
					input.Close();
					throw (new ApplicationException("Timed out reading data"));
				}
				if(bytesRead > 0) memBody.Write(buf, 0, bytesRead);
			}
			while(bytesRead > 0);

			return memBody;
		}

		/// <summary>
		/// Returns true for 304 Not Modified, leaving responseStream null. Returns false with the
		/// body in responseStream. At most five requests are made, and a redirect on the fifth
		/// throws. For a 301 from A to B followed by a 200 at B, two requests are made and
		/// newPermUrl is B. forceDownload passes false to UpdateRequest, so no conditional headers
		/// are sent.
		/// </summary>
		public static bool Download(CreateRequestDelegate requestBuilder, string url, ICredentials credentials, bool addToCache, bool forceDownload, out string newPermUrl, out Stream responseStream)
		{
			newPermUrl = "";
			responseStream = null;
			
			// download with max redirects
			int attempts = 0;
			WebResponse res = null;
			do
			{
				WebRequest req = requestBuilder(url, credentials, true);
				if (req != null) {
					Current.UpdateRequest(req, !forceDownload);
				}
				res = req.GetResponse();
				url = Current.CheckResponse(req, res, addToCache, ref newPermUrl);
				if (url.Length > 0) 
				{
					res.Close();
					res.Dispose();
				}
				attempts++;
			}
			while(url.Length > 0 && attempts < 5);

			// not sure if .Net allows this... but just in case
			if (url.Length > 0) {
				throw new Exception("max redirects reached");
			}

			HttpWebResponse hres = res as HttpWebResponse;
			if (hres != null) {
				// check for matching If-Modified-Since or matching Etag
				if (hres.StatusCode == HttpStatusCode.NotModified) {
					res.Close();
					res.Dispose();
					return true;
				}
			}

			Stream outputStream = null;
			try {
				Stream istream = res.GetResponseStream();
				Stream ostream = null;

				string contentEncoding = res.Headers["Content-Encoding"];

				// open temp stream
				if (contentEncoding != null) {
					contentEncoding = contentEncoding.ToLower();
					if (contentEncoding == "gzip") {
						istream = new GZipInputStream(istream);
						outputStream = MemStreamFromStream(istream);
					} else if (contentEncoding == "deflate") {
						ostream = MemStreamFromStream(istream);
						// deflate streams come in two flavours, so try both ways to get inflation
						try {
							ostream.Seek(0, SeekOrigin.Begin);
							istream = new InflaterInputStream(ostream);
							outputStream = MemStreamFromStream(istream);
						} catch (ICSharpCode.SharpZipLib.ZipException) {
							if (outputStream != null) {
								outputStream.Close();
							}
							ostream.Seek(0, SeekOrigin.Begin);
							istream = new InflaterInputStream(ostream, new Inflater(true));
							outputStream = MemStreamFromStream(istream);
						}
					} else {
						outputStream = MemStreamFromStream(istream);
					}
				} else {
					outputStream = MemStreamFromStream(istream);
				}

				outputStream.Seek(0, SeekOrigin.Begin);
				responseStream = outputStream;

				istream.Close();
				if (ostream != null) {
					ostream.Close();
				}
				return false;
			} finally {
				res.Close();
				res.Dispose();
			}
		}

		public HttpCacheManager()
		{
			cacheInfo = new Hashtable();
			HttpCacheInfoReader reader = new HttpCacheInfoReader();
			reader.Load(this);
		}

		/// <summary>
		/// Validators are looked up under RequestUri.ToString(), the same key that CheckResponse
		/// stores. An unparsable Last-Modified value is skipped. Automatic redirects are off so
		/// that Download sees each 3xx itself and can report a 301 target.
		/// </summary>
		public void UpdateRequest(WebRequest req, bool cacheFileExists)
		{
			HttpWebRequest hreq = req as HttpWebRequest;
			if (cacheFileExists && cacheInfo.ContainsKey(req.RequestUri.ToString()))
			{
				HttpCacheInfo entry = (HttpCacheInfo) cacheInfo[req.RequestUri.ToString()];
				if(entry != null)
				{
					if(entry.ETag.Length > 0)
					{
						req.Headers["If-None-Match"] = entry.ETag;
					}
					if(entry.LastModified.Length > 0 && hreq != null)
					{
						try
						{
							hreq.IfModifiedSince = DateTime.Parse( entry.LastModified );
						}
						catch(FormatException)
						{
						}
					}
				}
			}
			if (hreq != null)
			{
				hreq.AllowAutoRedirect = false;
			}
		}

		/// <summary>
		/// Every call stores an entry for the request URL, redirects included. On a 200 with
		/// addToCache, only the headers that are present overwrite the stored values. Without
		/// addToCache, a 200 or any non-redirect status clears both values. Location is resolved
		/// against the request URI, so relative targets work. Non-redirect statuses return an empty
		/// string.
		/// </summary>
		public string CheckResponse(WebRequest req, WebResponse res, bool addToCache, ref string newPermUrl)
		{
			HttpCacheInfo entry = null;
			string uriString = req.RequestUri.ToString();
			if(cacheInfo.ContainsKey(uriString))
			{
				entry = (HttpCacheInfo)cacheInfo[uriString];
			}
			else
			{
				entry = new HttpCacheInfo();
			}

			string redirectUrl = "";
			Uri baseUri = new Uri(uriString);
			HttpWebResponse httpRes = res as HttpWebResponse;
			HttpStatusCode status = HttpStatusCode.OK;
			if (httpRes != null) {
				status = httpRes.StatusCode;
			}
			switch(status)
			{
				case HttpStatusCode.Moved: // HTTP 301
					redirectUrl = new Uri(baseUri, res.Headers["location"]).ToString();
					newPermUrl = redirectUrl;
					break;
				case HttpStatusCode.MultipleChoices: // HTTP 300
				case HttpStatusCode.Redirect: // HTTP 302
				case HttpStatusCode.TemporaryRedirect: // HTTP 307
					redirectUrl = new Uri(baseUri, res.Headers["location"]).ToString();
					break;
				case HttpStatusCode.OK: // HTTP 200
					if(addToCache)
					{
						if(res.Headers["Etag"] != null)
						{
							entry.ETag = res.Headers["Etag"];
						}
						if(res.Headers["Last-Modified"] != null)
						{
							entry.LastModified = res.Headers["Last-Modified"];
						}
					}
					else
					{
						entry.ETag = "";
						entry.LastModified = "";
					}
					break;
				default:
					if(!addToCache)
					{
						entry.ETag = "";
						entry.LastModified = "";
					}
					break;
			}
			Hashtable.Synchronized(cacheInfo)[uriString] = entry;

			return redirectUrl;
		}

		/// <summary>
		/// Used by HttpCacheInfoReader while the constructor is loading the table.
		/// </summary>
		public void Add(string url, HttpCacheInfo i)
		{
			cacheInfo[url] = i;
		}

		public void Delete(string url)
		{
			if(cacheInfo.ContainsKey(url))
			{
				Hashtable.Synchronized(cacheInfo).Remove(url);
			}
		}

		/// <summary>
		/// Writes the whole table, replacing the previous file.
		/// </summary>
		public void Save()
		{
			HttpCacheInfoWriter wr = new HttpCacheInfoWriter();
			wr.Save(cacheInfo);
		}
	}
}
