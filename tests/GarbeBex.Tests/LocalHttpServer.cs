/*
 * Runs an HttpListener on a loopback port, with one background thread dispatching each request by
 * its exact URL path to the handler registered with On. Tests replace handlers while serving, for
 * example to change a feed between fetches, so the table is locked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GarbeBex.Tests
{
	/// <summary>
	/// A loopback HTTP server for the tests: each path answers through a handler that may set
	/// status, headers and body; every request is counted.
	/// </summary>
	public class LocalHttpServer : IDisposable
	{
		private HttpListener listener = new HttpListener();
		private Dictionary<string, Action<HttpListenerRequest, HttpListenerResponse>> handlers = new Dictionary<string, Action<HttpListenerRequest, HttpListenerResponse>>();
		public readonly string BaseUrl;
		public int Requests;

		public LocalHttpServer()
		{
			// Port 0 lets the OS pick a free port; the probe is then stopped so the HttpListener
			// can take that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			BaseUrl = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(BaseUrl);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void On(string path, Action<HttpListenerRequest, HttpListenerResponse> handler)
		{
			lock (handlers) handlers[path] = handler;
		}

		public void On(string path, string contentType, byte[] body)
		{
			On(path, (req, res) => { res.ContentType = contentType; res.OutputStream.Write(body, 0, body.Length); });
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				// GetContext throws once Dispose has closed the listener, which ends the loop.
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				Interlocked.Increment(ref Requests);
				Action<HttpListenerRequest, HttpListenerResponse> handler;
				lock (handlers) handlers.TryGetValue(ctx.Request.Url.AbsolutePath, out handler);
				try
				{
					// Unknown paths get a 404. A handler that throws, including one with a failed
					// assertion, turns into a 500.
					if (handler == null) ctx.Response.StatusCode = 404;
					else handler(ctx.Request, ctx.Response);
				}
				catch (Exception) { ctx.Response.StatusCode = 500; }
				try { ctx.Response.Close(); } catch (Exception) { }
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
