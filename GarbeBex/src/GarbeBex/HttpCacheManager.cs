/*
 * Keeps a per-URL record of the ETag and Last-Modified values from HTTP downloads, saves it as XML
 * in the install directory, and turns it back into conditional request headers. Download drives
 * the request loop: the caller's delegate builds each request, UpdateRequest adds If-None-Match
 * and If-Modified-Since and turns off automatic redirects, and CheckResponse records the reply's
 * headers and returns the next URL to follow. Redirects are followed by hand, so a permanent move
 * can be reported through newPermUrl and redirectingServer. A Not Modified reply returns true with
 * no stream; otherwise the body is decompressed if it is gzip or deflate, copied fully into memory
 * and handed back.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using GarbeBex.Aggregator;
using GarbeBex.Util;

namespace GarbeBex
{
    /// <summary>
    /// Summary description for HttpCacheManager.
    /// </summary>
    public class HttpCacheManager
    {
        /// <summary>
        /// The one shared instance, created on first use of Current.
        /// </summary>
        private static HttpCacheManager active;

        public static HttpCacheManager Current
        {
            get
            {
                // The outer test skips the lock once the instance exists; the inner test stops two
                // threads that both saw null from each building an instance and reading the file
                // twice.
                if ( active == null )
                {
                    lock ( typeof( HttpCacheManager ) )
                    {
                        if ( active == null )
                            active = new HttpCacheManager();
                    }
                }

                return active;
            }
        }


        ///////////////////////////////
        // Object instance stuff

        public delegate WebRequest CreateRequestDelegate( string url, ICredentials credentials, bool allowZip );

        /// <summary>
        /// Keyed by the string form of the request URI, the same key that UpdateRequest and
        /// CheckResponse compute from req.RequestUri.
        /// </summary>
        private Hashtable cacheInfo;

        private static string cacheDirName;

        /// <summary>
        /// Runs before any member is used, so the directory exists before the reader or writer
        /// opens the cache file in it.
        /// </summary>
        static HttpCacheManager()
        {
            cacheDirName = AggregatorConfig.InstallPath;
            Directory.CreateDirectory( cacheDirName );
        }

        internal static string CacheFileName()
        {
            // Plain concatenation, so the file is inside the directory only when InstallPath ends
            // with a path separator.
            return cacheDirName + "http.xml";
        }

        /// <summary>
        /// Reads 8 KB at a time until a read returns 0. Each read gets 60 seconds; if it has not
        /// finished by then, the input is closed and an ApplicationException is thrown. The result
        /// is left positioned at its end, so the caller must seek back to 0.
        /// </summary>
        private static Stream MemStreamFromStream( Stream input )
        {
            const int bufferLength = 8192;
            int bytesRead;
            byte[] buffer = new byte[bufferLength];

            MemoryStream result = new MemoryStream();
            do
            {
                IAsyncResult ar = input.BeginRead( buffer, 0, bufferLength, null, null );
                bool signaled = ar.AsyncWaitHandle.WaitOne( 60000, true );
                if ( signaled )
                    bytesRead = input.EndRead( ar );
                else
                {
                    input.Close();
                    throw new ApplicationException( "Timed out reading data" );
                }
                if ( bytesRead > 0 ) result.Write( buffer, 0, bytesRead );
            } while ( bytesRead > 0 );

            return result;
        }

        /// <summary>
        /// Returns true when the server answered Not Modified, and responseStream is then null.
        /// Returns false when the body was read into responseStream. forceDownload leaves the
        /// conditional headers off, and addToCache decides whether CheckResponse keeps the reply's
        /// validators.
        /// </summary>
        public static bool Download( CreateRequestDelegate requestBuilder, string url, ICredentials credentials, bool addToCache, bool forceDownload, out string newPermUrl, out string redirectingServer, out Stream responseStream )
        {
            newPermUrl = "";
            redirectingServer = "";

            responseStream = null;

            // local stuff

            int numRedirects = 0;
            WebResponse res = null;
            WebRequest req = null;
            HttpWebResponse httpRes = null;

            // download the feed

            do
            {
                Logger.Log( Logger.Level.DEBUG, "HttpCacheManager downloading {0}", url );

                req = requestBuilder( url, credentials, true );
                if ( req != null )
                    HttpCacheManager.Current.UpdateRequest( req, !forceDownload );

                res = req.GetResponse();
                // An empty string means no redirect; otherwise url becomes the absolute target,
                // and the next pass requests it.
                url = HttpCacheManager.Current.CheckResponse( req, res, addToCache, ref newPermUrl, ref redirectingServer );

                // close response for redirects
                if ( url.Length > 0 )
                {
                    // A redirect's body is not needed, so its connection is released before the
                    // next request.
                    res.Close();
                    res.Dispose();
                }

                // At most five requests are made. If the fifth reply is still a redirect,
                // numRedirects is 5, the loop stops and the exception below is thrown. A chain of
                // four redirects is therefore still followed.
                numRedirects++;
            }
            while ( (url.Length > 0) && (numRedirects < 5) );

            if ( url.Length > 0 )
                throw new System.Exception( "max redirects reached" );

            // A non-HTTP response has no status code here, so its body is always read.
            httpRes = res as HttpWebResponse;

            // The cached copy is still current, so nothing is read and responseStream stays null.
            if ( (httpRes != null) && (httpRes.StatusCode == HttpStatusCode.NotModified) )
            {
                res.Close();
                res.Dispose();

                return true;
            }

            Stream resMemStream = null;

            try
            {
                Stream resStream = res.GetResponseStream();

                Stream tmpStream = null;

                // reply may be compressed
                string enc = res.Headers[ "Content-Encoding" ];
                // The encoding name is compared in lower case. Any other encoding, or no
                // Content-Encoding header, is copied as it arrives.
                if ( enc != null )
                {
                    enc = enc.ToLower();
                    if ( enc == "gzip" )
                    {
                        resStream = new GZipInputStream( resStream );
                        resMemStream = MemStreamFromStream( resStream );
                    }
                    else
                        if ( enc == "deflate" )
                    {
                        // store then decompress the deflated stream - otherwise fails if inflater is an inputstream
                        tmpStream = MemStreamFromStream( resStream );

                        try
                        {
                            // ok first try decompression without headers (we're using the httpwebrequest which instructs for gzip/deflate)
                            tmpStream.Seek( 0, System.IO.SeekOrigin.Begin );
                            // SharpZipLib's default Inflater expects a zlib header in front of the
                            // deflate data.
                            resStream = new InflaterInputStream( tmpStream );
                            resMemStream = MemStreamFromStream( resStream );
                        }
                        catch ( ICSharpCode.SharpZipLib.SharpZipBaseException )
                        {
                            // if that's not it, then try it with headers...
                            if ( resMemStream != null )
                                resMemStream.Close();

                            // The buffered copy is rewound and inflated again with Inflater(true),
                            // which reads raw deflate data without that header.
                            tmpStream.Seek( 0, System.IO.SeekOrigin.Begin );
                            resStream = new InflaterInputStream( tmpStream, new ICSharpCode.SharpZipLib.Zip.Compression.Inflater( true ) );
                            resMemStream = MemStreamFromStream( resStream );
                        }
                    }
                    else
                        resMemStream = MemStreamFromStream( resStream );
                }
                else
                    resMemStream = MemStreamFromStream( resStream );

                // use the data as a stream (just bcas the API was changed from the original design)
                resMemStream.Seek( 0, SeekOrigin.Begin );
                // The caller receives this MemoryStream and is responsible for closing it.
                responseStream = resMemStream;

                // no need to keep the stream anymore...
                resStream.Close();
                if ( tmpStream != null )
                    tmpStream.Close();
            }
            finally
            {
                // Runs even when decompression or a read timeout throws, so the response is always
                // closed before the exception reaches the caller.
                res.Close();
                res.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Each new instance fills its table from the saved cache file through the reader.
        /// </summary>
        public HttpCacheManager()
        {
            cacheInfo = new Hashtable();
            HttpCacheInfoReader r = new HttpCacheInfoReader();
            r.Load( this );
        }

        /// <summary>
        /// Validators are added only when cacheFileExists is true and the URI already has an entry.
        /// Download passes !forceDownload here, so a forced download always receives a full body.
        /// </summary>
        public void UpdateRequest( WebRequest req, bool cacheFileExists )
        {
            HttpWebRequest httpReq = req as HttpWebRequest;
            if ( cacheFileExists && cacheInfo.ContainsKey( req.RequestUri.ToString() ) )
            {
                HttpCacheInfo inf = (HttpCacheInfo)cacheInfo[ req.RequestUri.ToString() ];
                if ( inf != null )
                {
                    Logger.Log( Logger.Level.DEBUG, "HttpCacheManager.UpdateRequest {2} Etag {0} If-None-Match {1}", inf.ETag, inf.LastModified, req.RequestUri.AbsoluteUri );
                    if ( inf.ETag.Length > 0 )
                        req.Headers[ "If-None-Match" ] = inf.ETag;

                    // If-Modified-Since can only be set on an HttpWebRequest. A stored date that
                    // does not parse is skipped, and the request then goes out with the ETag
                    // alone.
                    if ( ( inf.LastModified.Length > 0 ) && ( httpReq != null ) )
                        try
                        {
                            httpReq.IfModifiedSince = DateTime.Parse( inf.LastModified );
                        }
                        catch ( FormatException )
                        {
                        }
                }
            }

            // Turning off automatic redirects makes 3xx replies return to Download, which can then
            // report a permanent move.
            if ( httpReq != null )
                httpReq.AllowAutoRedirect = false;

        }

        /// <summary>
        /// Returns the absolute URL to follow, or an empty string. Every URL checked here gets a
        /// table entry, including URLs that only redirected.
        /// </summary>
        public string CheckResponse( WebRequest req, WebResponse res, bool addToCache, ref string newPermUrl, ref string redirServer )
        {
            HttpCacheInfo inf = null;

            string key = req.RequestUri.ToString();
            if ( cacheInfo.ContainsKey( key ) )
            {
                inf = (HttpCacheInfo)cacheInfo[ key ];
            }
            else
            {
                inf = new HttpCacheInfo();
            }

            string redirectUrl = "";

            Uri reqUri = new Uri( req.RequestUri.ToString() );

            HttpWebResponse httpRes = res as HttpWebResponse;

            HttpStatusCode status = HttpStatusCode.OK;
            if ( httpRes != null )
            {
                status = httpRes.StatusCode;
            }

            Logger.Log( Logger.Level.DEBUG, "HttpCacheManager.CheckResponse: status {0}", status );

            switch ( status )
            {
                case HttpStatusCode.Moved:
                    redirectUrl = new Uri( reqUri, res.Headers[ "location" ] ).ToString();
                    newPermUrl = redirectUrl;
                    // The redirecting server is recorded as the URL whose response announced the
                    // permanent move.
                    redirServer = httpRes.ResponseUri.AbsoluteUri;
                    break;
                case HttpStatusCode.Redirect:
                case HttpStatusCode.MultipleChoices:
                case HttpStatusCode.TemporaryRedirect:
                    redirectUrl = new Uri( reqUri, res.Headers[ "location" ] ).ToString();
                    break;
                case HttpStatusCode.NotModified:
                    break;
                case HttpStatusCode.OK:
                    // Headers that are absent keep whatever values the entry already had.
                    if ( addToCache )
                    {
                        // only for http!
                        if ( res.Headers[ "Etag" ] != null )
                            inf.ETag = res.Headers[ "Etag" ];
                        if ( res.Headers[ "Last-Modified" ] != null )
                            inf.LastModified = res.Headers[ "Last-Modified" ];
                    }
                    else
                    {
                        inf.ETag = "";
                        inf.LastModified = "";
                    }
                    break;
                default:
                    // When caching is off, any status other than a redirect or Not Modified clears
                    // the stored validators.
                    if ( !addToCache )
                    {
                        inf.ETag = "";
                        inf.LastModified = "";
                    }
                    break;
            } // switch

            // update in cache (bcas it may be that it wasn't before if added with this download)
            Hashtable.Synchronized( cacheInfo )[ key ] = inf;

            return redirectUrl;
        }

        /// <summary>
        /// Writes to the table without synchronization. The reader calls it while the constructor
        /// loads the file.
        /// </summary>
        public void Add( string url, HttpCacheInfo i )
        {
            cacheInfo[ url ] = i;
        }

        public void Delete( string url )
        {
            if ( cacheInfo.ContainsKey( url ) )
                Hashtable.Synchronized( cacheInfo ).Remove( url );
        }

        /// <summary>
        /// Writes the whole table, replacing the file's previous contents.
        /// </summary>
        public void Save()
        {
            HttpCacheInfoWriter w = new HttpCacheInfoWriter();
            w.Save( cacheInfo );
        }
    }

    internal class HttpCacheConsts
    {
        internal const string ROOT = "httpCache";
        internal const string ITEM = "item";
        internal const string URL = "url";
        internal const string ETAG = "etag";
        internal const string LASTMOD = "lastModified";
        internal const string COOKIE = "cookie";
    }

    public class HttpCacheInfoWriter
    {
        public void Save( Hashtable cache )
        {
            try
            {
                // FileMode.Create truncates an existing file. Any exception is swallowed, so a
                // failed save does not reach the caller.
                using ( FileStream stream = new FileStream( HttpCacheManager.CacheFileName(), FileMode.Create ) )
                {
                    XmlTextWriter w = new XmlTextWriter( stream, null );
                    w.Formatting = Formatting.Indented;

                    w.WriteStartDocument();

                    w.WriteStartElement( HttpCacheConsts.ROOT );

                    foreach ( string url in cache.Keys )
                    {
                        w.WriteStartElement( HttpCacheConsts.ITEM );
                        w.WriteElementString( HttpCacheConsts.URL, url );

                        // An entry without info is written with its url element only, and the
                        // reader then gives it empty validators.
                        HttpCacheInfo inf = (HttpCacheInfo)cache[ url ];
                        if ( inf != null )
                        {
                            w.WriteElementString( HttpCacheConsts.ETAG, inf.ETag );
                            w.WriteElementString( HttpCacheConsts.LASTMOD, inf.LastModified );
                        }
                        w.WriteEndElement();
                    }

                    w.WriteEndDocument();
                    w.Flush();
                    w.Close();
                }
            }
            catch ( Exception )
            {
            }
        }
    }

    public class HttpCacheInfoReader
    {
        /// <summary>
        /// Expects a root element holding a sequence of item elements, each with a url and an
        /// optional etag and lastModified. Any exception stops the load and keeps the entries added
        /// so far. If the file is missing, the table simply starts empty.
        /// </summary>
        public void Load( HttpCacheManager mgr )
        {
            try
            {
                using ( FileStream stream = new FileStream( HttpCacheManager.CacheFileName(), FileMode.Open ) )
                {
                    XmlTextReader r = new XmlTextReader( stream );
                    // Without a resolver, no external resources named in the file are fetched.
                    r.XmlResolver = null;
                    // Dropping insignificant whitespace between elements lets each Read call land
                    // directly on the next element.
                    r.WhitespaceHandling = WhitespaceHandling.Significant;

                    r.ReadStartElement( HttpCacheConsts.ROOT );
                    do
                    {
                        r.ReadStartElement( HttpCacheConsts.ITEM ); // <item>

                        string itemUrl = r.ReadElementString( HttpCacheConsts.URL );
                        string etag = readElementStringIfExists( r, HttpCacheConsts.ETAG, "" );
                        string lastMod = readElementStringIfExists( r, HttpCacheConsts.LASTMOD, "" );

                        mgr.Add( itemUrl, new HttpCacheInfo( etag, lastMod ) );

                        r.ReadEndElement();	// </item>
                    }
                    while ( r.LocalName == HttpCacheConsts.ITEM );
                }
            }
            catch ( Exception )
            {
            }
        }

        /// <summary>
        /// Consumes the element only when the reader is on an element with that name. Otherwise the
        /// position is left unchanged and the default is returned.
        /// </summary>
        private string readElementStringIfExists( XmlTextReader rdr, string elemName, string defValue )
        {
            if ( rdr.LocalName == elemName )
                return rdr.ReadElementString( elemName );

            return defValue;
        }
    }

    /// <summary>
    /// Summary description for HttpCacheInfo.
    /// </summary>
    public class HttpCacheInfo
    {
        private string etag_;
        private string lastModified_;
        private System.Net.Cookie[] cookies_;

        public HttpCacheInfo()
        {
            etag_ = "";
            lastModified_ = "";
            cookies_ = null;
        }

        public HttpCacheInfo( string etag, string lastModified )
        {
            // Null becomes an empty string, so the Length checks in UpdateRequest never meet null.
            etag_ = (etag == null ? String.Empty : etag );
            lastModified_ = (lastModified == null ? String.Empty: lastModified);
            cookies_ = null;
        }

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

        public System.Net.Cookie[] Cookies
        {
            get { return cookies_; }
            set { cookies_ = value; }
        }
    }
}
