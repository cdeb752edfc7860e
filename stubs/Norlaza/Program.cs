// Stand-in for the NORLAZA online service (stubs/Norlaza): one small local HTTP server for all of
// the account's services under one base address (ConfigInfo.NORLAZABaseURL; NORLAZASyncURL is its
// ngws/svc/Subscription.asmx). SOAP 1.1 doc/literal services (activation - which always refuses -,
// keyword, related, premium, feed search, subscription/folder/post sync), the feeds they hand out,
// and the static feed and OPML directory files in feeds/ and services/.
// Usage: mono NorlazaStandIn.exe [port] [--data DIR]   (port 8931, data = the program's folder)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Norlaza
{
	class Program
	{
		const string SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
		const string NGWS_NS = "http://services.feeds.example/ngws/";
		const string FOLDER_NS = "http://services.feeds.example/svc/Folder.asmx";

		static string baseUrl;
		static readonly object gate = new object();
		static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
		static string dataDir;
		static int nextFeedId;

		static int Main(string[] args)
		{
			int port = 8931;
			dataDir = AppDomain.CurrentDomain.BaseDirectory;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data" && i + 1 < args.Length)
					dataDir = args[++i];
				else
					port = Int32.Parse(args[i], CultureInfo.InvariantCulture);
			}
			baseUrl = "http://127.0.0.1:" + port + "/";
			Account.ServiceBase = baseUrl;
			LoadAccounts(Path.Combine(dataDir, "accounts.xml"));
			Feeds.Load(dataDir, baseUrl);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(baseUrl);
			// the string table's BaseURL (OPML directories) names the same server as localhost
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Console.WriteLine("NORLAZA stand-in listening on " + baseUrl + " (" + accounts.Count + " accounts, " + Feeds.Known.Count + " feeds)");
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
			}
		}

		static void LoadAccounts(string file)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			foreach (XmlElement e in doc.SelectNodes("/accounts/account"))
			{
				Account a = new Account();
				a.Name = e.GetAttribute("name");
				a.Password = e.GetAttribute("password");
				a.Expired = e.GetAttribute("expired") == "true";
				a.KeywordLimit = IntAttr(e, "keywordLimit", 5);
				a.RelatedLimit = IntAttr(e, "relatedLimit", 5);
				a.PremiumLimit = IntAttr(e, "premiumLimit", 0);
				accounts[a.Name] = a;
			}
		}

		static int IntAttr(XmlElement e, string name, int dflt)
		{
			return e.HasAttribute(name) ? Int32.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture) : dflt;
		}

		// ---- HTTP ----
		class Unauthorized : Exception { }

		class HttpError : Exception
		{
			public int Status;
			public HttpError(int status, string message) : base(message) { Status = status; }
		}

		static void Handle(HttpListenerContext ctx)
		{
			string path = ctx.Request.Url.AbsolutePath;
			int status = 200;
			try
			{
				string lower = path.ToLowerInvariant();
				if (lower.EndsWith(".asmx") && ctx.Request.HttpMethod == "POST")
					status = HandleSoap(ctx, lower.Substring(lower.LastIndexOf('/') + 1));
				else if (lower == "/ngws/svc/keywordrss.aspx" || lower == "/ngws/svc/relatedrss.aspx" || lower == "/ngws/svc/premrss.aspx")
					ServiceFeed(ctx, lower);
				else if (lower.StartsWith("/ngws/svc/syncfeed/"))
					SyncFeed(ctx, path.Substring("/ngws/svc/syncfeed/".Length));
				else if (lower.StartsWith("/feeds/") || lower.StartsWith("/services/"))
					StaticFile(ctx, path);
				else
					throw new HttpError(404, "Not found");
			}
			catch (Unauthorized)
			{
				status = 401;
				ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"NORLAZA\"");
				Send(ctx, 401, "text/plain", "Sign-in required");
			}
			catch (HttpError e)
			{
				status = e.Status;
				Send(ctx, e.Status, "text/plain", e.Message);
			}
			catch (Exception e)
			{
				status = 500;
				try { Send(ctx, 500, "text/plain", e.Message); } catch (Exception) { }
			}
			Console.WriteLine("{0} {1} {2}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, status);
		}

		static void Send(HttpListenerContext ctx, int status, string contentType, string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = contentType + "; charset=utf-8";
			ctx.Response.ContentLength64 = data.Length;
			ctx.Response.OutputStream.Write(data, 0, data.Length);
			ctx.Response.Close();
		}

		// Basic credentials of a known account, else a 401 challenge.
		static Account Authenticate(HttpListenerContext ctx)
		{
			string auth = ctx.Request.Headers["Authorization"];
			if (auth == null || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				throw new Unauthorized();
			string pair;
			try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())); }
			catch (FormatException) { throw new Unauthorized(); }
			int colon = pair.IndexOf(':');
			Account a;
			if (colon < 0 || !accounts.TryGetValue(pair.Substring(0, colon), out a) || a.Password != pair.Substring(colon + 1))
				throw new Unauthorized();
			return a;
		}

		static string Xml(Action<XmlWriter> body)
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings s = new XmlWriterSettings();
			s.Encoding = Encoding.UTF8;
			using (XmlWriter w = XmlWriter.Create(new StringWriterUtf8(sb), s))
				body(w);
			return sb.ToString();
		}

		class StringWriterUtf8 : StringWriter
		{
			public StringWriterUtf8(StringBuilder sb) : base(sb, CultureInfo.InvariantCulture) { }
			public override Encoding Encoding { get { return Encoding.UTF8; } }
		}

		static void StaticFile(HttpListenerContext ctx, string path)
		{
			string rel = Uri.UnescapeDataString(path).TrimStart('/');
			if (rel.Contains("..") || !(rel.EndsWith(".xml") || rel.EndsWith(".opml")))
				throw new HttpError(404, "Not found");
			if (rel.StartsWith("feeds/premium/", StringComparison.OrdinalIgnoreCase))
				throw new HttpError(403, "Premium feeds are served through premrss.aspx");
			string file = Path.Combine(dataDir, rel.Replace('/', Path.DirectorySeparatorChar));
			if (!File.Exists(file))
				throw new HttpError(404, "Not found");
			Send(ctx, 200, "text/xml", File.ReadAllText(file).Replace("{base}", baseUrl));
		}

		// ---- service feeds: KeywordRSS.aspx?fid=, RelatedRSS.aspx?fid=, premrss.aspx?f= ----
		static void ServiceFeed(HttpListenerContext ctx, string path)
		{
			Account a = Authenticate(ctx);
			if (a.Expired)
				throw new HttpError(403, "Account Expired");
			string text;
			if (path.EndsWith("premrss.aspx"))
			{
				string name = (ctx.Request.QueryString["f"] ?? "").ToLowerInvariant();
				KnownFeed f = Feeds.FindPremium(name);
				if (f == null)
					throw new HttpError(404, "Unknown premium feed");
				lock (gate)
					if (!a.Premium.Contains(name))
						throw new HttpError(403, "This premium feed is not part of the account");
				text = Xml(delegate(XmlWriter w)
				{
					Feeds.WriteChannelStart(w, f.Title, f.Link, f.Description);
					foreach (Item i in f.Items)
						Feeds.WriteItem(w, i, null, false, null);
					w.WriteEndElement();
					w.WriteEndElement();
				});
			}
			else
			{
				bool keyword = path.EndsWith("keywordrss.aspx");
				int fid;
				Int32.TryParse(ctx.Request.QueryString["fid"], out fid);
				KeyedFeed kf = null;
				lock (gate)
					foreach (KeyedFeed k in keyword ? a.Keywords : a.Related)
						if (k.Id == fid)
							kf = k;
				if (kf == null)
					throw new HttpError(404, "Unknown feed " + fid);
				List<KeyValuePair<KnownFeed, Item>> items = keyword ? Feeds.KeywordItems(kf.Text) : Feeds.RelatedItems(kf.Text);
				text = Xml(delegate(XmlWriter w)
				{
					Feeds.WriteChannelStart(w, (keyword ? "Keyword search: " : "Related to ") + kf.Text, baseUrl, (keyword ? "Items containing " : "Items related to ") + kf.Text);
					w.WriteElementString("feedId", Feeds.NG_RSS, kf.Id.ToString());
					Feeds.WriteFound(w, items);
					w.WriteEndElement();
					w.WriteEndElement();
				});
			}
			Send(ctx, 200, "text/xml", text);
		}

		// ---- synchronized subscription feed: syncfeed/<machine>/<id>.xml?tok=T&unread=True|False ----
		static void SyncFeed(HttpListenerContext ctx, string rest)
		{
			Account a = Authenticate(ctx);
			if (a.Expired)
				throw new HttpError(403, "Account Expired");
			int id;
			int slash = rest.LastIndexOf('/');
			if (slash < 1 || !rest.EndsWith(".xml") || !Int32.TryParse(rest.Substring(slash + 1, rest.Length - slash - 5), out id))
				throw new HttpError(404, "Not found");
			Sub s;
			Machine m;
			lock (gate)
			{
				if (!a.Subs.TryGetValue(id, out s))
					throw new HttpError(404, "Unknown subscription " + id);
				m = a.GetMachine(Uri.UnescapeDataString(rest.Substring(0, slash)), true);
			}
			string error = Refresh(a, s);
			int tok;
			Int32.TryParse(ctx.Request.QueryString["tok"], out tok);
			bool unreadOnly = String.Compare(ctx.Request.QueryString["unread"], "true", true) == 0;
			string text;
			lock (gate)
			{
				if (!s.Fetched)
					throw new HttpError(502, "The feed could not be read: " + error);
				text = Xml(delegate(XmlWriter w)
				{
					Feeds.WriteChannelStart(w, s.Title, s.HtmlUrl, s.Description);
					w.WriteElementString("feedId", Feeds.NG_RSS, s.Id.ToString());
					w.WriteElementString("token", Feeds.NG_RSS, s.MaxSeq.ToString());
					for (int n = s.Items.Count - 1; n >= 0; n--)
					{
						Item i = s.Items[n];
						int state = a.PostState(s, i);
						if (i.Seq <= tok || (state & Account.DELETED) != 0 || (unreadOnly && (state & Account.READ) != 0))
							continue;
						Feeds.WriteItem(w, i, Account.PostId(s, i), (state & Account.READ) != 0, null);
					}
					w.WriteEndElement();
					w.WriteEndElement();
				});
				m.Seen[s.Id] = s.MaxSeq;
			}
			Send(ctx, 200, "text/xml", text);
		}

		// Reads the subscription's feed (outside the lock: it may be one of this server's own
		// feeds) and numbers new items. Returns the error text when the feed could not be read.
		static string Refresh(Account a, Sub s)
		{
			string url;
			lock (gate)
				url = s.XmlUrl;
			KnownFeed f;
			try
			{
				ICredentials cred = url.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase) ? new NetworkCredential(a.Name, a.Password) : null;
				f = Feeds.Fetch(url, cred);
			}
			catch (Exception e)
			{
				return e.Message;
			}
			lock (gate)
			{
				Dictionary<string, Item> known = new Dictionary<string, Item>();
				foreach (Item i in s.Items)
					known[i.Key] = i;
				// the feed lists newest first: number from the bottom so newer items get higher numbers
				for (int n = f.Items.Count - 1; n >= 0; n--)
				{
					Item i = f.Items[n], old;
					if (known.TryGetValue(i.Key, out old))
					{
						i.Seq = old.Seq;
						i.Num = old.Num;
						s.Items[s.Items.IndexOf(old)] = i;
					}
					else
					{
						i.Seq = ++s.MaxSeq;
						i.Num = ++a.NextPostNum;
						s.Items.Add(i);
						known[i.Key] = i;
					}
				}
				if (s.Title.Length == 0) s.Title = f.Title;
				if (s.HtmlUrl.Length == 0) s.HtmlUrl = f.Link;
				if (s.Description.Length == 0) s.Description = f.Description;
				s.Fetched = true;
			}
			return null;
		}

		// ---- SOAP ----
		class Call
		{
			public XmlElement Op;
			public string Name;

			XmlElement Param(string name)
			{
				foreach (XmlNode n in Op.ChildNodes)
					if (n is XmlElement && n.LocalName == name)
						return (XmlElement)n;
				return null;
			}

			public string S(string name)
			{
				XmlElement e = Param(name);
				return e == null ? null : e.InnerText;
			}

			public int I(string name)
			{
				int v;
				if (!Int32.TryParse(S(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
					throw new SoapFault("Parameter " + name + " must be a number");
				return v;
			}

			public bool B(XmlElement e, string name)
			{
				string v = Child(e, name);
				return v == "true" || v == "1";
			}

			public string[] A(string name)
			{
				XmlElement e = Param(name);
				List<string> l = new List<string>();
				if (e != null)
					foreach (XmlNode n in e.ChildNodes)
						if (n is XmlElement)
							l.Add(n.InnerText);
				return l.ToArray();
			}

			public XmlElement X(string name)
			{
				XmlElement e = Param(name);
				if (e != null)
					foreach (XmlNode n in e.ChildNodes)
						if (n is XmlElement)
							return (XmlElement)n;
				return null;
			}

			public XmlElement Struct(string name)
			{
				XmlElement e = Param(name);
				if (e == null)
					throw new SoapFault("Parameter " + name + " is missing");
				return e;
			}

			public static string Child(XmlElement e, string name)
			{
				foreach (XmlNode n in e.ChildNodes)
					if (n is XmlElement && n.LocalName == name)
						return n.InnerText;
				return "";
			}
		}

		static int HandleSoap(HttpListenerContext ctx, string service)
		{
			string ns = service == "folder.asmx" ? FOLDER_NS : NGWS_NS;
			Call call = new Call();
			string result;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
					doc.LoadXml(r.ReadToEnd());
				XmlElement body = (XmlElement)doc.DocumentElement.SelectSingleNode("*[local-name()='Body']");
				foreach (XmlNode n in body.ChildNodes)
					if (n is XmlElement)
					{
						call.Op = (XmlElement)n;
						break;
					}
				call.Name = call.Op.LocalName;
				if (call.Op.NamespaceURI != ns)
					throw new SoapFault("Unknown namespace " + call.Op.NamespaceURI);
				result = Dispatch(ctx, service, call);
			}
			catch (SoapFault f)
			{
				Send(ctx, 500, "text/xml", Xml(delegate(XmlWriter w)
				{
					w.WriteStartElement("soap", "Envelope", SOAP_NS);
					w.WriteStartElement("soap", "Body", SOAP_NS);
					w.WriteStartElement("soap", "Fault", SOAP_NS);
					w.WriteElementString("faultcode", "soap:Server");
					w.WriteElementString("faultstring", f.Message);
					// with a detail element the client sees a SoapException, not a SoapHeaderException
					w.WriteElementString("detail", "");
					w.WriteEndElement();
					w.WriteEndElement();
					w.WriteEndElement();
				}));
				Console.WriteLine("  fault: " + f.Message);
				return 500;
			}
			// result is the inner XML of <NameResult>, or null for a void method
			string text = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SOAP_NS + "\"><soap:Body><"
				+ call.Name + "Response xmlns=\"" + ns + "\">"
				+ (result == null ? "" : "<" + call.Name + "Result>" + result + "</" + call.Name + "Result>")
				+ "</" + call.Name + "Response></soap:Body></soap:Envelope>";
			Send(ctx, 200, "text/xml", text);
			return 200;
		}

		static string Fragment(Action<XmlWriter> body)
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings s = new XmlWriterSettings();
			s.ConformanceLevel = ConformanceLevel.Fragment;
			s.OmitXmlDeclaration = true;
			using (XmlWriter w = XmlWriter.Create(sb, s))
				body(w);
			return sb.ToString();
		}

		static string Esc(string s)
		{
			return System.Security.SecurityElement.Escape(s ?? "");
		}

		static string Dispatch(HttpListenerContext ctx, string service, Call c)
		{
			if (service == "findfeeds.asmx" && c.Name == "SearchForFeeds")
				return Fragment(delegate(XmlWriter w)
				{
					foreach (KnownFeed f in Feeds.Search(c.S("searchTerm")))
					{
						w.WriteStartElement("FeedInfo");
						w.WriteElementString("Title", f.Title);
						w.WriteElementString("Description", f.Description);
						w.WriteElementString("XmlUrl", f.XmlUrl);
						w.WriteElementString("HtmlUrl", f.Link);
						w.WriteEndElement();
					}
				});

			Account a = Authenticate(ctx);
			if (a.Expired)
				throw new SoapFault("Account Expired");
			if (service == "activation.asmx" && c.Name == "TestActivation")
				return Activation(a, c.S("machineName"), c.S("productName"));
			if (service == "subscription.asmx" || service == "folder.asmx" || service == "post.asmx")
				return Sync(a, service, c);
			lock (gate)
			{
				if (service == "keywordsvc.asmx" || service == "relatedsvc.asmx")
				{
					bool keyword = service == "keywordsvc.asmx";
					List<KeyedFeed> list = keyword ? a.Keywords : a.Related;
					switch (c.Name)
					{
						case "GetKeywordFeedList":
						case "GetRelatedFeedList":
							return Fragment(delegate(XmlWriter w)
							{
								foreach (KeyedFeed k in list)
								{
									w.WriteStartElement(keyword ? "KeywordFeedInfo" : "RelatedFeedInfo");
									w.WriteElementString("FeedID", k.Id.ToString());
									w.WriteElementString(keyword ? "Keyword" : "Url", k.Text);
									w.WriteEndElement();
								}
							});
						case "AddFeed":
							string text = (c.S(keyword ? "keyword" : "url") ?? "").Trim();
							if (text.Length == 0)
								throw new SoapFault(keyword ? "A keyword is required" : "An address is required");
							Uri u;
							if (!keyword && !Uri.TryCreate(text, UriKind.Absolute, out u))
								throw new SoapFault("Not an absolute address: " + text);
							foreach (KeyedFeed k in list)
								if (String.Compare(k.Text, text, true) == 0)
									return k.Id.ToString();
							// 0 tells the client the account's limit is reached
							if (list.Count >= (keyword ? a.KeywordLimit : a.RelatedLimit))
								return "0";
							KeyedFeed nk = new KeyedFeed();
							nk.Id = ++nextFeedId;
							nk.Text = text;
							list.Add(nk);
							return nk.Id.ToString();
						case "DeleteFeed":
							int id = c.I("feedId");
							foreach (KeyedFeed k in list)
								if (k.Id == id)
								{
									list.Remove(k);
									return null;
								}
							throw new SoapFault("Unknown feed " + id);
						case "GetRelatedLinks":
							if (keyword)
								break;
							string url = c.S("url") ?? "";
							Uri ru;
							if (!Uri.TryCreate(url, UriKind.Absolute, out ru))
								throw new SoapFault("Not an absolute address: " + url);
							List<KeyValuePair<KnownFeed, Item>> items = Feeds.RelatedItems(url);
							return Fragment(delegate(XmlWriter w)
							{
								foreach (KeyValuePair<KnownFeed, Item> p in items)
								{
									w.WriteStartElement("RelatedLinkInfo");
									w.WriteElementString("Title", p.Value.Title);
									w.WriteElementString("Link", p.Value.Link);
									w.WriteElementString("Description", p.Value.Description);
									w.WriteElementString("FeedTitle", p.Key.Title);
									w.WriteEndElement();
								}
							});
					}
				}
				else if (service == "premiumsvc.asmx" && c.Name == "AddFeed")
				{
					string url = c.S("url") ?? "";
					string prefix = baseUrl + "ngws/svc/premrss.aspx";
					string name = "";
					int q = url.IndexOf("?f=", StringComparison.OrdinalIgnoreCase);
					if (q >= 0)
						name = url.Substring(q + 3).ToLowerInvariant();
					if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || Feeds.FindPremium(name) == null)
						throw new SoapFault("Not a premium feed: " + url);
					if (a.Premium.Contains(name))
						return "true";
					if (a.Premium.Count >= a.PremiumLimit)
						return "false";
					a.Premium.Add(name);
					return "true";
				}
			}
			throw new SoapFault("Unknown method " + c.Name + " of " + service);
		}

		// The licence server never gives a licence: it always answers with the reason why not.
		static string Activation(Account a, string machine, string product)
		{
			if (machine == null || machine.Trim().Length == 0)
				throw new SoapFault("No machine name was sent, so no licence can be given");
			if (product == null || product.Trim().Length == 0)
				throw new SoapFault("No product name was sent, so no licence can be given");
			throw new SoapFault("No licence for machine '" + machine + "': account '" + a.Name + "' holds no activation for " + product);
		}

		static string Sync(Account a, string service, Call c)
		{
			if (c.Name == "GetSubscriptions")
			{
				// Read the subscriptions' feeds first so that new items mark them unseen.
				List<Sub> subs;
				lock (gate)
				{
					a.GetMachine(c.S("machineName"), true);
					subs = new List<Sub>(a.Subs.Values);
				}
				foreach (Sub s in subs)
					Refresh(a, s);
			}
			lock (gate)
			{
				switch (service + "/" + c.Name)
				{
					case "subscription.asmx/GetSyncMachines":
						return Fragment(delegate(XmlWriter w)
						{
							foreach (Machine m in a.Machines)
								w.WriteElementString("string", m.Name);
						});
					case "subscription.asmx/CreateMachine":
						a.GetMachine(c.S("machineName"), true);
						return null;
					case "subscription.asmx/GetSubscriptions":
					{
						Machine m = a.GetMachine(c.S("machineName"), true);
						bool changed = c.S("syncToken") != a.Changes.ToString();
						foreach (Sub s in a.Subs.Values)
							changed |= a.IsUnseen(m, s);
						return Fragment(delegate(XmlWriter w) { a.WriteOutline(w, m, changed, baseUrl); });
					}
					case "subscription.asmx/MergeSubscriptions":
					case "subscription.asmx/ReplaceSubscriptions":
					{
						Machine m = a.GetMachine(c.S("machineName"), true);
						a.ReadOutline(c.X("subscriptions"), c.Name == "ReplaceSubscriptions");
						return Fragment(delegate(XmlWriter w) { a.WriteOutline(w, m, true, baseUrl); });
					}
					case "folder.asmx/GetFolders":
						return Fragment(delegate(XmlWriter w) { a.WriteFolders(w); });
					case "folder.asmx/GetOrCreateFolder":
						return a.GetOrCreateFolder(c.S("name"), c.I("parentId")).ToString();
					case "folder.asmx/RenameFolder":
						a.RenameFolder(c.I("folderId"), c.S("name"));
						return null;
					case "folder.asmx/MoveFolder":
						a.MoveFolder(c.I("folderId"), c.I("parentId"));
						return null;
					case "folder.asmx/DeleteFolder":
						a.DeleteFolder(c.I("folderId"));
						return null;
					case "folder.asmx/AddSubscription":
					case "folder.asmx/UpdateSubscription":
					{
						XmlElement info = c.Struct("subscription");
						Sub s;
						int folderId;
						Int32.TryParse(Call.Child(info, "FolderID"), out folderId);
						if (c.Name == "AddSubscription")
						{
							s = a.FindSub(Call.Child(info, "XmlUrl"));
							if (s == null)
								s = a.NewSub(Call.Child(info, "XmlUrl"), folderId);
						}
						else
						{
							int id;
							Int32.TryParse(Call.Child(info, "FeedID"), out id);
							s = a.GetSub(id);
							string url = Call.Child(info, "XmlUrl");
							if (url.Length > 0)
							{
								Sub other = a.FindSub(url);
								if (other != null && other != s)
									throw new SoapFault("The account already has a subscription to " + url);
								s.XmlUrl = url;
							}
						}
						if (folderId != 0)
							a.GetFolder(folderId);
						s.FolderId = folderId;
						s.Title = Call.Child(info, "FeedName");
						s.HtmlUrl = Call.Child(info, "HtmlUrl");
						s.Description = Call.Child(info, "Description");
						s.FolderName = Call.Child(info, "FolderName");
						s.Username = Call.Child(info, "Username");
						s.PasswordEnc = Call.Child(info, "PasswordEnc");
						s.CredMode = Account.CredModeFor(s.XmlUrl, s.Username);
						a.Changes++;
						return c.Name == "AddSubscription" ? s.Id.ToString() : null;
					}
					case "folder.asmx/DeleteSubscriptions":
						foreach (string id in c.A("feedIds"))
						{
							int n;
							if (Int32.TryParse(id, out n) && a.Subs.Remove(n))
								a.Changes++;
						}
						return null;
					case "folder.asmx/MoveSubscription":
					{
						Sub s = a.GetSub(c.I("feedId"));
						int folderId = c.I("folderId");
						if (folderId != 0)
							a.GetFolder(folderId);
						s.FolderId = folderId;
						a.Changes++;
						return null;
					}
					case "folder.asmx/RenameSubscription":
					{
						Sub s = a.GetSub(c.I("feedId"));
						string name = c.S("name") ?? "";
						if (name.Trim().Length == 0)
							throw new SoapFault("A name is required");
						s.Title = name.Trim();
						a.Changes++;
						return null;
					}
					case "post.asmx/SetItemsState":
					{
						Machine m = a.GetMachine(c.S("machineName"), true);
						List<KeyValuePair<string, int>> states = a.SetItemsState(m, c.A("readItems"), c.A("deletedItems"), c.A("unreadItems"));
						StringBuilder sb = new StringBuilder();
						foreach (KeyValuePair<string, int> p in states)
						{
							string st = p.Value == 0 ? "Unread" : ((p.Value & Account.READ) != 0 ? "Readed" : "") + ((p.Value & Account.READ) != 0 && (p.Value & Account.DELETED) != 0 ? " " : "") + ((p.Value & Account.DELETED) != 0 ? "Deleted" : "");
							sb.Append("<PostState><PostID>").Append(Esc(p.Key)).Append("</PostID><State>").Append(st).Append("</State></PostState>");
						}
						return sb.ToString();
					}
				}
			}
			throw new SoapFault("Unknown method " + c.Name + " of " + service);
		}
	}
}
