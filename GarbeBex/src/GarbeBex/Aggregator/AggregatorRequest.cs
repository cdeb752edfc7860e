/*
 * Builds outgoing web requests with a shared timeout and optional credentials; for HTTP it also
 * adds the API token header, the user agent, optional compression and a per-host connection group.
 * Persistent connections stay off unless credentials are given or the configured proxy needs
 * authentication.
 */
namespace GarbeBex.Aggregator
{
	using System;
	using System.Net;

	public class AggregatorRequest
	{
		public static WebRequest CreateRequest(
				string url, ICredentials credentials, bool allowZip)
		{
			WebRequest request = WebRequest.Create(url);
			if (credentials != null)
				request.Credentials = credentials;
			request.Timeout = defaultTimeout_;
			HttpWebRequest httpRequest = request as HttpWebRequest;
			if (httpRequest != null)
			{
				httpRequest.Headers["X-NGAPIToken"] = 
						SyncManager.PRODUCT_TOKEN;
				httpRequest.UserAgent = userAgent_;
				if (allowZip)
					request.Headers["Accept-Encoding"] = "deflate, gzip";
				httpRequest.ConnectionGroupName = request.RequestUri.Host;

				// By default, don't use persistent connections unless we
				// are using NTLM authentication (due to problems w/ some
				// older proxy servers).
				if (credentials == null && !IsAuthenticatedProxy())
					httpRequest.KeepAlive = false;
			}
			return request;
		}

		/// <summary>
		/// Any configured proxy counts as authenticated when it uses default credentials or has a
		/// non-empty user name.
		/// </summary>
		public static bool IsAuthenticatedProxy()
		{
			ConfigInfo.ProxyType type = ConfigInfo.ProxyServerType;
			if (type == ConfigInfo.ProxyType.NoProxy)
				return false;
			if (ConfigInfo.ProxyUseDefaultCredentials) 
				return true;
			if (ConfigInfo.ProxyUser.Length > 0)
				return true;
			return false;
		}

		/// <summary>
		/// Sixty seconds, in milliseconds, as WebRequest.Timeout expects.
		/// </summary>
		const int defaultTimeout_ = 60*1000;
		static readonly string userAgent_ = 
				VersionInfo.UserAgent +
				" (http://www.garbebex.com; " +
				Environment.OSVersion.ToString() + "; " +
				".NET CLR " + Environment.Version.ToString() + ")";
	}
}
