/*
 * Builds the WebRequest used for downloads. It attaches optional credentials and a 60-second
 * timeout, and for HTTP adds the user agent built in the static constructor, optional gzip/deflate
 * negotiation and a new connection group per request, so pooled connections are not reused between
 * requests.
 */
using System;
using System.Net;

namespace ElbeLio
{
	/// <summary>
	/// Summary description for AggieRequest.
	/// </summary>
	public class AggieRequest 
	{
		private const int defaultTimeout_ = 60000;
		private static readonly string userAgent_;
		public static WebRequest CreateRequest(string url, ICredentials credentials, bool allowZip) 
		{
			WebRequest req = WebRequest.Create(url);
			if (credentials != null) {
				req.Credentials = credentials;
			}
			req.Timeout = defaultTimeout_;
			HttpWebRequest hreq = req as HttpWebRequest;
			if (hreq != null) {
				hreq.UserAgent = userAgent_;
				if (allowZip) {
					req.Headers["Accept-Encoding"] = "deflate, gzip";
				}
				hreq.ConnectionGroupName = Guid.NewGuid().ToString();

				// Keep-alive stays on when credentials are passed or the proxy authenticates,
				// either through default credentials or a configured user name.
				if (credentials == null) {
					if (!IsAuthenticatedProxy()) {
						hreq.KeepAlive = false;
					}
				}
			}
			return req;
		}

		private static bool IsAuthenticatedProxy() {
			if (GarbeBex.ConfigInfo.ProxyServerType == GarbeBex.ConfigInfo.ProxyType.NoProxy) return false;
			if (GarbeBex.ConfigInfo.ProxyUseDefaultCredentials) return true;
			if (GarbeBex.ConfigInfo.ProxyUser.Length > 0) return true;
			return false;
		}
		static AggieRequest() {
			userAgent_ = VersionInfo.UserAgent 
				+ " (http://www.garbebex.example; " 
				+ Environment.OSVersion.ToString()
				+ "; .NET CLR " + Environment.Version.ToString() + ")";
		}
	}
} // namespace ElbeLio
