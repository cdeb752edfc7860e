// Stand-in for the NORLAZA online service (stubs/Norlaza): the feeds the service knows (the
// files in feeds/ and feeds/premium/), the searches over them (keyword feeds, related content,
// feed search), reading of any RSS/RDF/Atom feed, and the RSS the service hands out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Norlaza
{
	class KnownFeed
	{
		public string Name, Title = "", Link = "", Description = "", XmlUrl;
		public bool Premium;
		public List<Item> Items = new List<Item>();
	}

	static class Feeds
	{
		public const string NG_RSS = "http://garbebex.com/schema/extensions";
		public static List<KnownFeed> Known = new List<KnownFeed>();

		public static void Load(string dataDir, string baseUrl)
		{
			LoadDir(Path.Combine(dataDir, "feeds"), false, baseUrl);
			LoadDir(Path.Combine(Path.Combine(dataDir, "feeds"), "premium"), true, baseUrl);
		}

		static void LoadDir(string dir, bool premium, string baseUrl)
		{
			if (!Directory.Exists(dir))
				return;
			string[] files = Directory.GetFiles(dir, "*.xml");
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				KnownFeed f = new KnownFeed();
				f.Name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
				f.Premium = premium;
				f.XmlUrl = premium ? baseUrl + "ngws/svc/premrss.aspx?f=" + f.Name : baseUrl + "feeds/" + f.Name + ".xml";
				Parse(File.ReadAllText(file).Replace("{base}", baseUrl), f);
				Known.Add(f);
			}
		}

		public static KnownFeed FindPremium(string name)
		{
			foreach (KnownFeed f in Known)
				if (f.Premium && f.Name == name)
					return f;
			return null;
		}

		// ---- reading feeds ----
		static string Child(XmlElement e, params string[] names)
		{
			foreach (string name in names)
				foreach (XmlNode n in e.ChildNodes)
					if (n is XmlElement && n.LocalName == name)
					{
						XmlElement c = (XmlElement)n;
						if (name == "link" && c.HasAttribute("href") && c.GetAttribute("rel") != "self")
							return c.GetAttribute("href");
						if (name == "author" && c.SelectSingleNode("*[local-name()='name']") != null)
							return c.SelectSingleNode("*[local-name()='name']").InnerText.Trim();
						if (c.InnerText.Trim().Length > 0)
							return c.InnerText.Trim();
					}
			return "";
		}

		// Fills title/link/description and the items (in document order) from RSS, RDF or Atom.
		public static void Parse(string xml, KnownFeed f)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			XmlElement root = doc.DocumentElement;
			XmlElement channel = (XmlElement)root.SelectSingleNode("*[local-name()='channel']");
			if (channel == null)
				channel = root;
			f.Title = Child(channel, "title");
			f.Link = Child(channel, "link");
			f.Description = Child(channel, "description", "subtitle", "tagline");
			f.Items.Clear();
			foreach (XmlNode n in doc.SelectNodes("//*[local-name()='item' or local-name()='entry']"))
			{
				XmlElement e = (XmlElement)n;
				Item i = new Item();
				i.Title = Child(e, "title");
				i.Link = Child(e, "link");
				i.Description = Child(e, "encoded", "description", "content", "summary");
				i.Date = Child(e, "pubDate", "date", "updated", "published", "issued");
				i.Author = Child(e, "author", "creator");
				i.Guid = Child(e, "guid", "id");
				i.Key = i.Guid.Length > 0 ? i.Guid : (i.Link.Length > 0 ? i.Link : i.Title + "\n" + i.Description);
				f.Items.Add(i);
			}
		}

		public static KnownFeed Fetch(string url, ICredentials credentials)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.Timeout = 20000;
			req.Proxy = null;
			req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			if (credentials != null)
				req.Credentials = credentials;
			using (WebResponse resp = req.GetResponse())
			using (StreamReader r = new StreamReader(resp.GetResponseStream()))
			{
				KnownFeed f = new KnownFeed();
				f.XmlUrl = url;
				Parse(r.ReadToEnd(), f);
				return f;
			}
		}

		// ---- searches ----
		static string[] Words(string text)
		{
			return text.ToLowerInvariant().Split(new char[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		static bool HasAll(string text, string[] words)
		{
			text = text.ToLowerInvariant();
			foreach (string w in words)
				if (text.IndexOf(w, StringComparison.Ordinal) < 0)
					return false;
			return words.Length > 0;
		}

		static bool HasAny(string text, List<string> words)
		{
			text = text.ToLowerInvariant();
			foreach (string w in words)
				if (text.IndexOf(w, StringComparison.Ordinal) >= 0)
					return true;
			return false;
		}

		// Feed search: every word of the term in the feed's title, description or item titles.
		public static List<KnownFeed> Search(string term)
		{
			List<KnownFeed> result = new List<KnownFeed>();
			string[] words = Words(term ?? "");
			foreach (KnownFeed f in Known)
			{
				StringBuilder text = new StringBuilder(f.Title + " " + f.Description);
				foreach (Item i in f.Items)
					text.Append(" ").Append(i.Title);
				if (HasAll(text.ToString(), words))
					result.Add(f);
			}
			return result;
		}

		// Keyword feed: items of the free feeds with every word of the keyword in title or text.
		public static List<KeyValuePair<KnownFeed, Item>> KeywordItems(string keyword)
		{
			string[] words = Words(keyword);
			List<KeyValuePair<KnownFeed, Item>> result = new List<KeyValuePair<KnownFeed, Item>>();
			foreach (KnownFeed f in Known)
				if (!f.Premium)
					foreach (Item i in f.Items)
						if (HasAll(i.Title + " " + i.Description, words))
							result.Add(new KeyValuePair<KnownFeed, Item>(f, i));
			return result;
		}

		static readonly string[] Common = { "www", "http", "https", "com", "org", "net", "html", "htm", "xml", "rss", "feed", "feeds", "index", "aspx", "php", "example", "default" };

		// Related content: items of the free feeds that link to the same host as the address,
		// or mention one of the words of its host name and path.
		public static List<KeyValuePair<KnownFeed, Item>> RelatedItems(string url)
		{
			Uri uri = new Uri(url);
			List<string> words = new List<string>();
			foreach (string w in (uri.Host + " " + uri.AbsolutePath).ToLowerInvariant().Split(new char[] { '.', '/', '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				if (w.Length >= 3 && Array.IndexOf(Common, w) < 0 && !words.Contains(w))
					words.Add(w);
			List<KeyValuePair<KnownFeed, Item>> result = new List<KeyValuePair<KnownFeed, Item>>();
			foreach (KnownFeed f in Known)
				if (!f.Premium)
					foreach (Item i in f.Items)
					{
						Uri link;
						bool sameHost = Uri.TryCreate(i.Link, UriKind.Absolute, out link) && String.Compare(link.Host, uri.Host, true) == 0;
						if (sameHost || HasAny(i.Title + " " + i.Description, words))
							result.Add(new KeyValuePair<KnownFeed, Item>(f, i));
					}
			return result;
		}

		// ---- writing RSS ----
		public static void WriteChannelStart(XmlWriter w, string title, string link, string description)
		{
			w.WriteStartElement("rss");
			w.WriteAttributeString("version", "2.0");
			w.WriteAttributeString("xmlns", "ng", null, NG_RSS);
			w.WriteStartElement("channel");
			w.WriteElementString("title", title);
			w.WriteElementString("link", link);
			w.WriteElementString("description", description);
		}

		public static void WriteItem(XmlWriter w, Item i, string postId, bool isRead, string source)
		{
			w.WriteStartElement("item");
			w.WriteElementString("title", i.Title);
			if (i.Link.Length > 0) w.WriteElementString("link", i.Link);
			w.WriteElementString("description", i.Description);
			if (i.Author.Length > 0) w.WriteElementString("author", i.Author);
			if (i.Date.Length > 0) w.WriteElementString("pubDate", i.Date);
			w.WriteStartElement("guid");
			w.WriteAttributeString("isPermaLink", "false");
			w.WriteString(i.Key);
			w.WriteEndElement();
			if (source != null) w.WriteElementString("category", source);
			if (postId != null)
			{
				w.WriteElementString("postId", NG_RSS, postId);
				w.WriteElementString("read", NG_RSS, isRead ? "true" : "false");
			}
			w.WriteEndElement();
		}

		public static void WriteFound(XmlWriter w, List<KeyValuePair<KnownFeed, Item>> items)
		{
			int n = 0;
			foreach (KeyValuePair<KnownFeed, Item> p in items)
				if (n++ < 50)
					WriteItem(w, p.Value, null, false, p.Key.Title);
		}
	}
}
