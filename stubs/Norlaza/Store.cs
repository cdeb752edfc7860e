// Stand-in for the NORLAZA online service (stubs/Norlaza): the per-account bookkeeping of the
// service - accounts read from accounts.xml, keyword/related/premium feed lists, machines, the
// synchronized folder tree and subscriptions, and post (read/deleted) states with change counters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Norlaza
{
	class SoapFault : Exception
	{
		public SoapFault(string message) : base(message) { }
	}

	class Machine
	{
		public string Name;
		public int LastPostSeq;
		// subscription id -> the newest item number this machine read from the subscription's feed
		public Dictionary<int, int> Seen = new Dictionary<int, int>();
		// post id -> the state change this machine reported last (clients report again all that
		// changed since their last retrieve)
		public Dictionary<string, int> Sent = new Dictionary<string, int>();
	}

	class Folder
	{
		public int Id, ParentId;
		public string Name;
		public bool Mark;
	}

	class Item
	{
		public string Key, Title, Link, Description, Date, Author, Guid;
		// Seq numbers the items of one subscription; Num numbers all posts of the account
		public int Seq, Num;
	}

	class Sub
	{
		public int Id, FolderId;
		public string Title = "", XmlUrl = "", HtmlUrl = "", Description = "", FolderName = "", Username = "", PasswordEnc = "", CredMode = "false";
		public bool Mark;
		public int MaxSeq;
		public bool Fetched;
		public List<Item> Items = new List<Item>();
	}

	class PostRec
	{
		public int State, Seq;
		public Machine By;
	}

	class KeyedFeed
	{
		public int Id;
		public string Text;
	}

	class Account
	{
		public string Name, Password;
		public bool Expired;
		public int KeywordLimit, RelatedLimit, PremiumLimit;
		public List<KeyedFeed> Keywords = new List<KeyedFeed>(), Related = new List<KeyedFeed>();
		public List<string> Premium = new List<string>();
		public List<Machine> Machines = new List<Machine>();
		public Dictionary<int, Folder> Folders = new Dictionary<int, Folder>();
		public Dictionary<int, Sub> Subs = new Dictionary<int, Sub>();
		public Dictionary<string, PostRec> Posts = new Dictionary<string, PostRec>();
		public int NextId, Changes, PostSeq, NextPostNum;

		public const int READ = 1, DELETED = 2;

		// the service's own base address: its feeds are read with the account's credentials
		public static string ServiceBase = "";

		public static string CredModeFor(string url, string username)
		{
			return url.StartsWith(ServiceBase, StringComparison.OrdinalIgnoreCase) && username.Length == 0 ? "norlaza" : "false";
		}

		public Machine GetMachine(string name, bool create)
		{
			if (name == null || name.Trim().Length == 0)
				throw new SoapFault("A machine name is required");
			foreach (Machine m in Machines)
				if (String.Compare(m.Name, name.Trim(), true, CultureInfo.InvariantCulture) == 0)
					return m;
			if (!create)
				throw new SoapFault("Unknown machine '" + name + "'");
			Machine nm = new Machine();
			nm.Name = name.Trim();
			Machines.Add(nm);
			return nm;
		}

		// ---- folders ----
		public Folder GetFolder(int id)
		{
			Folder f;
			if (!Folders.TryGetValue(id, out f))
				throw new SoapFault("Unknown folder " + id);
			return f;
		}

		void CheckParent(int parentId)
		{
			if (parentId != 0)
				GetFolder(parentId);
		}

		public int GetOrCreateFolder(string name, int parentId)
		{
			if (name == null || name.Trim().Length == 0)
				throw new SoapFault("A folder name is required");
			CheckParent(parentId);
			foreach (Folder f in Folders.Values)
				if (f.ParentId == parentId && f.Name == name)
				{
					f.Mark = true;
					return f.Id;
				}
			Folder nf = new Folder();
			nf.Id = ++NextId;
			nf.Name = name;
			nf.ParentId = parentId;
			nf.Mark = true;
			Folders[nf.Id] = nf;
			Changes++;
			return nf.Id;
		}

		public void RenameFolder(int id, string name)
		{
			if (name == null || name.Trim().Length == 0)
				throw new SoapFault("A folder name is required");
			Folder f = GetFolder(id);
			foreach (Folder o in Folders.Values)
				if (o != f && o.ParentId == f.ParentId && o.Name == name)
					throw new SoapFault("A folder named '" + name + "' already exists there");
			f.Name = name;
			Changes++;
		}

		public void MoveFolder(int id, int parentId)
		{
			Folder f = GetFolder(id);
			CheckParent(parentId);
			// walk up from the new parent: reaching the folder itself would make a loop
			for (int p = parentId; p != 0; p = Folders[p].ParentId)
				if (p == id)
					throw new SoapFault("A folder cannot be moved into itself or its subfolders");
			f.ParentId = parentId;
			Changes++;
		}

		public void DeleteFolder(int id)
		{
			GetFolder(id);
			List<int> gone = new List<int>();
			gone.Add(id);
			for (int i = 0; i < gone.Count; i++)
				foreach (Folder f in Folders.Values)
					if (f.ParentId == gone[i])
						gone.Add(f.Id);
			foreach (int g in gone)
				Folders.Remove(g);
			foreach (Sub s in new List<Sub>(Subs.Values))
				if (gone.Contains(s.FolderId))
					Subs.Remove(s.Id);
			Changes++;
		}

		// ---- subscriptions ----
		public Sub GetSub(int id)
		{
			Sub s;
			if (!Subs.TryGetValue(id, out s))
				throw new SoapFault("Unknown subscription " + id);
			return s;
		}

		public Sub FindSub(string url)
		{
			foreach (Sub s in Subs.Values)
				if (String.Compare(s.XmlUrl, url, true, CultureInfo.InvariantCulture) == 0)
					return s;
			return null;
		}

		public Sub NewSub(string url, int folderId)
		{
			if (url == null || url.Trim().Length == 0)
				throw new SoapFault("A feed address is required");
			Uri u;
			if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u))
				throw new SoapFault("Not an absolute feed address: " + url);
			CheckParent(folderId);
			Sub s = new Sub();
			s.Id = ++NextId;
			s.XmlUrl = url.Trim();
			s.CredMode = CredModeFor(s.XmlUrl, "");
			s.FolderId = folderId;
			Subs[s.Id] = s;
			Changes++;
			return s;
		}

		// ---- outlines (GetSubscriptions / Merge / Replace) ----
		public const string NG_OPML = "http://garbebex.com/schema/opml";

		// Reads an opml element: folder outlines by title (nested), subscription outlines by
		// feed address. With replace, subscriptions found again move to where the outline puts
		// them and everything not in the outline is dropped afterwards.
		public void ReadOutline(XmlElement opml, bool replace)
		{
			foreach (Folder f in Folders.Values) f.Mark = false;
			foreach (Sub s in Subs.Values) s.Mark = false;
			int before = Changes;
			XmlElement body = null;
			if (opml != null)
				body = opml.LocalName == "body" ? opml : (XmlElement)opml.SelectSingleNode("*[local-name()='body']");
			if (body != null)
				ReadOutlines(body, 0, replace);
			if (replace)
			{
				foreach (Sub s in new List<Sub>(Subs.Values))
					if (!s.Mark) { Subs.Remove(s.Id); Changes++; }
				foreach (Folder f in new List<Folder>(Folders.Values))
					if (!f.Mark) { Folders.Remove(f.Id); Changes++; }
			}
			// a merge or replace always hands out a new token
			if (Changes == before)
				Changes++;
		}

		void ReadOutlines(XmlElement parent, int folderId, bool replace)
		{
			foreach (XmlNode n in parent.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e == null || e.LocalName != "outline")
					continue;
				string url = Attr(e, "xmlurl", "xmlUrl");
				if (url.Length == 0)
					url = e.GetAttribute("syncXmlUrl", NG_OPML);
				if (url.Length == 0)
				{
					string title = Attr(e, "title", "text");
					if (title.Length > 0)
						ReadOutlines(e, GetOrCreateFolder(title, folderId), replace);
					continue;
				}
				Sub s = FindSub(url);
				if (s == null)
				{
					s = NewSub(url, folderId);
					ReadSubAttributes(s, e);
				}
				else if (replace)
				{
					if (s.FolderId != folderId) { s.FolderId = folderId; Changes++; }
					ReadSubAttributes(s, e);
				}
				s.Mark = true;
			}
		}

		void ReadSubAttributes(Sub s, XmlElement e)
		{
			string title = Attr(e, "title", "text").Trim();
			if (title.Length > 0 && title != s.Title) { s.Title = title; Changes++; }
			s.HtmlUrl = Attr(e, "htmlurl", "htmlUrl");
			s.Description = e.GetAttribute("description");
			if (e.HasAttribute("useDefaultCredentials", NG_OPML)) s.CredMode = e.GetAttribute("useDefaultCredentials", NG_OPML);
			if (e.HasAttribute("username", NG_OPML)) s.Username = e.GetAttribute("username", NG_OPML);
			if (e.HasAttribute("passwordenc", NG_OPML)) s.PasswordEnc = e.GetAttribute("passwordenc", NG_OPML);
			if (e.HasAttribute("folderName", NG_OPML) && e.GetAttribute("folderType", NG_OPML) == "manual")
				s.FolderName = e.GetAttribute("folderName", NG_OPML);
		}

		static string Attr(XmlElement e, string a, string b)
		{
			return e.HasAttribute(a) ? e.GetAttribute(a) : e.GetAttribute(b);
		}

		// Writes the outline for one machine. Subscriptions whose feed this machine has not read
		// since their newest item came are written unseen.
		public void WriteOutline(XmlWriter w, Machine m, bool withBody, string baseUrl)
		{
			w.WriteStartElement("opml");
			// the outline is not in the SOAP response's namespace
			w.WriteAttributeString("xmlns", "");
			w.WriteAttributeString("version", "1.1");
			w.WriteAttributeString("xmlns", "ng", null, NG_OPML);
			w.WriteAttributeString("token", NG_OPML, Changes.ToString(CultureInfo.InvariantCulture));
			if (withBody)
			{
				w.WriteStartElement("body");
				WriteLevel(w, m, 0, baseUrl);
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}

		void WriteLevel(XmlWriter w, Machine m, int folderId, string baseUrl)
		{
			foreach (Sub s in SortedSubs())
			{
				if (s.FolderId != folderId)
					continue;
				w.WriteStartElement("outline");
				w.WriteAttributeString("title", s.Title.Length > 0 ? s.Title : s.XmlUrl);
				w.WriteAttributeString("description", s.Description);
				w.WriteAttributeString("xmlurl", s.XmlUrl);
				w.WriteAttributeString("htmlurl", s.HtmlUrl);
				// the machine's own address of the feed, so that its reads count for it
				w.WriteAttributeString("syncXmlUrl", NG_OPML, baseUrl + "ngws/svc/syncfeed/" + Uri.EscapeDataString(m.Name) + "/" + s.Id + ".xml");
				w.WriteAttributeString("id", NG_OPML, s.Id.ToString());
				w.WriteAttributeString("folderID", NG_OPML, s.FolderId.ToString());
				w.WriteAttributeString("folderType", NG_OPML, s.FolderName.Length > 0 ? "manual" : "auto");
				if (s.FolderName.Length > 0)
					w.WriteAttributeString("folderName", NG_OPML, s.FolderName);
				w.WriteAttributeString("useDefaultCredentials", NG_OPML, s.CredMode);
				w.WriteAttributeString("username", NG_OPML, s.Username);
				w.WriteAttributeString("passwordenc", NG_OPML, s.PasswordEnc);
				w.WriteAttributeString("unseen", NG_OPML, IsUnseen(m, s) ? "true" : "false");
				w.WriteAttributeString("unread", NG_OPML, HasUnread(s) ? "true" : "false");
				w.WriteAttributeString("private", NG_OPML, "False");
				w.WriteEndElement();
			}
			foreach (Folder f in SortedFolders())
			{
				if (f.ParentId != folderId)
					continue;
				w.WriteStartElement("outline");
				w.WriteAttributeString("title", f.Name);
				w.WriteAttributeString("id", NG_OPML, f.Id.ToString());
				WriteLevel(w, m, f.Id, baseUrl);
				w.WriteEndElement();
			}
		}

		// GetFolders: the folder tree under an element named MYF
		public void WriteFolders(XmlWriter w)
		{
			w.WriteStartElement("MYF");
			w.WriteAttributeString("xmlns", "");
			w.WriteAttributeString("xmlns", "ng", null, NG_OPML);
			WriteFolderLevel(w, 0);
			w.WriteEndElement();
		}

		void WriteFolderLevel(XmlWriter w, int parentId)
		{
			foreach (Folder f in SortedFolders())
			{
				if (f.ParentId != parentId)
					continue;
				w.WriteStartElement("outline");
				w.WriteAttributeString("title", f.Name);
				w.WriteAttributeString("id", NG_OPML, f.Id.ToString());
				WriteFolderLevel(w, f.Id);
				w.WriteEndElement();
			}
		}

		List<Sub> SortedSubs()
		{
			List<Sub> l = new List<Sub>(Subs.Values);
			l.Sort(delegate(Sub a, Sub b) { return a.Id.CompareTo(b.Id); });
			return l;
		}

		List<Folder> SortedFolders()
		{
			List<Folder> l = new List<Folder>(Folders.Values);
			l.Sort(delegate(Folder a, Folder b) { return a.Id.CompareTo(b.Id); });
			return l;
		}

		public bool IsUnseen(Machine m, Sub s)
		{
			int seen;
			return m == null || !m.Seen.TryGetValue(s.Id, out seen) || s.MaxSeq > seen;
		}

		public bool HasUnread(Sub s)
		{
			foreach (Item i in s.Items)
				if ((PostState(s, i) & (READ | DELETED)) == 0)
					return true;
			return false;
		}

		// the client syncs only post ids that are whole numbers (PostSyncData.FilterMaskStateOn)
		public static string PostId(Sub s, Item i)
		{
			return i.Num.ToString(CultureInfo.InvariantCulture);
		}

		public int PostState(Sub s, Item i)
		{
			PostRec r;
			return Posts.TryGetValue(PostId(s, i), out r) ? r.State : 0;
		}

		// ---- post states ----
		// Applies this machine's states (unread, then read, then deleted: the later list wins for
		// a post named twice) and returns the states other machines set since this machine's
		// previous call. A change the machine reports again is no new change, until it has been
		// told of another machine's change to that post.
		public List<KeyValuePair<string, int>> SetItemsState(Machine m, string[] read, string[] deleted, string[] unread)
		{
			SetStates(m, unread, 0, READ);
			SetStates(m, read, READ, 0);
			SetStates(m, deleted, DELETED, 0);
			List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();
			foreach (KeyValuePair<string, PostRec> p in Posts)
				if (p.Value.Seq > m.LastPostSeq && p.Value.By != m)
				{
					result.Add(new KeyValuePair<string, int>(p.Key, p.Value.State));
					m.Sent.Remove(p.Key);
				}
			m.LastPostSeq = PostSeq;
			return result;
		}

		void SetStates(Machine m, string[] ids, int set, int clear)
		{
			if (ids == null)
				return;
			foreach (string id in ids)
			{
				int sent;
				if (id == null || id.Length == 0 || (m.Sent.TryGetValue(id, out sent) && sent == (set | clear << 2)))
					continue;
				m.Sent[id] = set | clear << 2;
				PostRec r;
				if (!Posts.TryGetValue(id, out r))
				{
					r = new PostRec();
					Posts[id] = r;
				}
				int state = (r.State | set) & ~clear;
				if (state == r.State && r.Seq > 0)
					continue;
				r.State = state;
				r.Seq = ++PostSeq;
				r.By = m;
			}
		}
	}
}
