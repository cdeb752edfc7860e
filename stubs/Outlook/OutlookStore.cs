// Stand-in for Outlook: the message store (Outlook's personal folders file) behind the object model:
// a folder tree with items, kept as XML in the user's profile
// (ApplicationData/OutlookStandIn/store.xml, attachments in ApplicationData/OutlookStandIn/attachments),
// so entry and store IDs stay valid from one start to the next.
//
// For the MAPI bridge (MapiBridge.cs, same assembly; all members below are internal to the assembly):
//   OutlookStore.Current                 the open store (set when an ApplicationClass opens one)
//   store.StoreID                        store entry ID, uppercase hex
//   store.UnicodeEnabled                 the store keeps Unicode strings (true)
//   store.DeletedItems.EntryID           the waste basket (Deleted Items folder)
//   store.FindItem(eid), FindFolder(eid) null when unknown
//   StoreItem, the object behind PostItem and MailItem (what GetMapiObject gets):
//     SenderName, SenderEmailAddress, ReceivedTime, SentOn, CreationTime, ConversationTopic, UnRead,
//     Subject, Body, HTMLBody, BodyFormat (read/write); raw bodies in the fields bodyText / htmlText;
//     EntryID, Folder (StoreFolder), Store.
//     These writes raise no Outlook event; call item.Touch() afterwards so a saved item is written
//     to the file and the windows show it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Microsoft.Office.Interop.Outlook
{
	internal sealed class OutlookStore
	{
		internal static OutlookStore Current;

		internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);

		internal readonly object Sync = new object();
		internal readonly string FilePath;
		internal readonly string AttachmentDir;
		internal readonly ApplicationClass App;
		internal string StoreID;
		internal bool UnicodeEnabled = true;
		internal StoreFolder Root;

		private readonly Dictionary<string, StoreFolder> folders = new Dictionary<string, StoreFolder>();
		private readonly Dictionary<string, StoreItem> items = new Dictionary<string, StoreItem>();
		private readonly Dictionary<OlDefaultFolders, StoreFolder> defaults = new Dictionary<OlDefaultFolders, StoreFolder>();
		private string idPrefix;
		private long nextId = 1;
		private bool dirty;
		private readonly Timer saveTimer;

		// Raised after any change of a folder or item (the host refreshes its windows).
		internal event EventHandler Changed;

		internal static string DefaultPath
		{
			get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookStandIn"), "store.xml"); }
		}

		internal OutlookStore(string filePath, ApplicationClass app)
		{
			FilePath = Path.GetFullPath(filePath);
			AttachmentDir = Path.Combine(Path.GetDirectoryName(FilePath), "attachments");
			App = app;
			saveTimer = new Timer(delegate
			{
				try
				{
					Save();
				}
				catch (Exception ex)
				{
					// The store stays marked changed and is written at the next change or at exit.
					System.Diagnostics.Trace.WriteLine("Outlook stand-in: cannot save the store: " + ex.Message);
				}
			}, null, Timeout.Infinite, Timeout.Infinite);
			if (File.Exists(FilePath))
			{
				Load();
			}
			else
			{
				CreateNew();
				Save();
			}
			AppDomain.CurrentDomain.ProcessExit += delegate { Save(); };
			Current = this;
		}

		internal StoreFolder DeletedItems
		{
			get { return defaults[OlDefaultFolders.olFolderDeletedItems]; }
		}

		internal StoreFolder GetDefault(OlDefaultFolders kind)
		{
			StoreFolder f;
			if (!defaults.TryGetValue(kind, out f))
			{
				throw new COMException("The default folder does not exist in this store.");
			}
			return f;
		}

		internal StoreFolder FindFolder(string entryId)
		{
			StoreFolder f;
			lock (Sync)
			{
				return entryId != null && folders.TryGetValue(entryId.ToUpperInvariant(), out f) ? f : null;
			}
		}

		internal StoreItem FindItem(string entryId)
		{
			StoreItem i;
			lock (Sync)
			{
				return entryId != null && items.TryGetValue(entryId.ToUpperInvariant(), out i) ? i : null;
			}
		}

		internal string NewEntryID()
		{
			lock (Sync)
			{
				return idPrefix + (nextId++).ToString("X8");
			}
		}

		internal void Register(StoreFolder f)
		{
			lock (Sync) folders[f.entryId] = f;
		}

		internal void Register(StoreItem i)
		{
			lock (Sync) items[i.EntryID] = i;
		}

		internal void Unregister(StoreFolder f)
		{
			lock (Sync) folders.Remove(f.entryId);
		}

		internal void Unregister(StoreItem i)
		{
			lock (Sync) items.Remove(i.EntryID);
		}

		// Schedules a save (changes come in bursts while feeds are written) and tells the windows.
		internal void MarkDirty()
		{
			lock (Sync)
			{
				dirty = true;
				saveTimer.Change(1500, Timeout.Infinite);
			}
			EventHandler h = Changed;
			if (h != null)
			{
				h(this, EventArgs.Empty);
			}
		}

		private void CreateNew()
		{
			StoreID = "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant() + "0000";
			idPrefix = "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
			Root = new StoreFolder(this, NewEntryID(), "Personal Folders", OlItemType.olMailItem);
			Register(Root);
			AddDefault(OlDefaultFolders.olFolderDeletedItems, "Deleted Items");
			AddDefault(OlDefaultFolders.olFolderInbox, "Inbox");
			AddDefault(OlDefaultFolders.olFolderOutbox, "Outbox");
			AddDefault(OlDefaultFolders.olFolderSentMail, "Sent Items");
			AddDefault(OlDefaultFolders.olFolderDrafts, "Drafts");
			dirty = true;
		}

		private void AddDefault(OlDefaultFolders kind, string name)
		{
			StoreFolder f = new StoreFolder(this, NewEntryID(), name, OlItemType.olMailItem);
			f.defaultKind = kind;
			f.ParentFolder = Root;
			Root.Children.Add(f);
			Register(f);
			defaults[kind] = f;
		}

		// --- file ---

		internal void Save()
		{
			lock (Sync)
			{
				if (!dirty)
				{
					return;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				string tmp = FilePath + ".tmp";
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Indent = true;
				settings.NewLineHandling = NewLineHandling.Entitize;
				using (XmlWriter w = XmlWriter.Create(tmp, settings))
				{
					w.WriteStartElement("OutlookStore");
					w.WriteAttributeString("storeId", StoreID);
					w.WriteAttributeString("idPrefix", idPrefix);
					w.WriteAttributeString("nextId", nextId.ToString(CultureInfo.InvariantCulture));
					w.WriteAttributeString("unicode", UnicodeEnabled ? "1" : "0");
					WriteFolder(w, Root);
					w.WriteEndElement();
				}
				if (File.Exists(FilePath))
				{
					File.Delete(FilePath);
				}
				File.Move(tmp, FilePath);
				dirty = false;
			}
		}

		private void WriteFolder(XmlWriter w, StoreFolder f)
		{
			w.WriteStartElement("Folder");
			w.WriteAttributeString("id", f.entryId);
			w.WriteAttributeString("name", Clean(f.name));
			w.WriteAttributeString("itemType", ((int)f.itemType).ToString(CultureInfo.InvariantCulture));
			if (f.defaultKind != 0)
			{
				w.WriteAttributeString("default", ((int)f.defaultKind).ToString(CultureInfo.InvariantCulture));
			}
			if (f.webViewUrl != null)
			{
				w.WriteAttributeString("webViewURL", Clean(f.webViewUrl));
			}
			w.WriteAttributeString("webViewOn", f.webViewOn ? "1" : "0");
			foreach (StoreItem i in f.ItemList)
			{
				WriteItem(w, i);
			}
			foreach (StoreFolder c in f.Children)
			{
				WriteFolder(w, c);
			}
			w.WriteEndElement();
		}

		private static void WriteItem(XmlWriter w, StoreItem i)
		{
			w.WriteStartElement("Item");
			w.WriteAttributeString("id", i.EntryID);
			w.WriteAttributeString("kind", i is MailItem ? "mail" : "post");
			w.WriteAttributeString("unread", i.unread ? "1" : "0");
			w.WriteAttributeString("format", ((int)i.format).ToString(CultureInfo.InvariantCulture));
			w.WriteAttributeString("created", i.CreationTime.ToString("o"));
			w.WriteAttributeString("received", i.ReceivedTime.ToString("o"));
			w.WriteAttributeString("sentOn", i.SentOn.ToString("o"));
			Element(w, "Subject", i.subject);
			Element(w, "Body", i.bodyText);
			Element(w, "Html", i.htmlText);
			Element(w, "SenderName", i.SenderName);
			Element(w, "SenderEmailAddress", i.SenderEmailAddress);
			Element(w, "ConversationTopic", i.ConversationTopic);
			Element(w, "Categories", i.categories);
			foreach (UserPropertyImpl p in i.Properties.List)
			{
				w.WriteStartElement("Property");
				w.WriteAttributeString("name", Clean(p.Name));
				w.WriteAttributeString("type", ((int)p.Type).ToString(CultureInfo.InvariantCulture));
				if (p.value != null)
				{
					w.WriteString(Clean(UserPropertyImpl.Format(p.value)));
				}
				w.WriteEndElement();
			}
			foreach (AttachmentImpl a in i.AttachmentList.List)
			{
				w.WriteStartElement("Attachment");
				w.WriteAttributeString("file", a.StoredName);
				w.WriteAttributeString("name", Clean(a.DisplayName));
				w.WriteAttributeString("fileName", Clean(a.FileName));
				w.WriteEndElement();
			}
			foreach (RecipientImpl r in i.RecipientList.List)
			{
				Element(w, "Recipient", r.Name);
			}
			w.WriteEndElement();
		}

		private static void Element(XmlWriter w, string name, string value)
		{
			if (value != null)
			{
				w.WriteElementString(name, Clean(value));
			}
		}

		// XML 1.0 cannot carry control characters or lone surrogates; they are dropped.
		private static string Clean(string s)
		{
			if (s == null)
			{
				return "";
			}
			StringBuilder sb = null;
			for (int n = 0; n < s.Length; n++)
			{
				char c = s[n];
				bool ok = c >= 0x20 ? c < 0xFFFE : c == '\t' || c == '\n' || c == '\r';
				if (char.IsHighSurrogate(c))
				{
					ok = n + 1 < s.Length && char.IsLowSurrogate(s[n + 1]);
					if (ok)
					{
						if (sb != null) sb.Append(c);
						n++;
						c = s[n];
					}
				}
				else if (char.IsLowSurrogate(c))
				{
					ok = false;
				}
				if (!ok && sb == null)
				{
					sb = new StringBuilder(s.Substring(0, n));
				}
				if (ok && sb != null)
				{
					sb.Append(c);
				}
			}
			return sb == null ? s : sb.ToString();
		}

		private void Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(FilePath);
			XmlElement e = doc.DocumentElement;
			StoreID = e.GetAttribute("storeId");
			idPrefix = e.GetAttribute("idPrefix");
			nextId = long.Parse(e.GetAttribute("nextId"), CultureInfo.InvariantCulture);
			UnicodeEnabled = e.GetAttribute("unicode") != "0";
			Root = ReadFolder((XmlElement)e.SelectSingleNode("Folder"), null);
		}

		private StoreFolder ReadFolder(XmlElement e, StoreFolder parent)
		{
			StoreFolder f = new StoreFolder(this, e.GetAttribute("id"), e.GetAttribute("name"),
				(OlItemType)int.Parse(e.GetAttribute("itemType"), CultureInfo.InvariantCulture));
			f.ParentFolder = parent;
			if (e.HasAttribute("default"))
			{
				f.defaultKind = (OlDefaultFolders)int.Parse(e.GetAttribute("default"), CultureInfo.InvariantCulture);
				defaults[f.defaultKind] = f;
			}
			f.webViewUrl = e.HasAttribute("webViewURL") ? e.GetAttribute("webViewURL") : null;
			f.webViewOn = e.GetAttribute("webViewOn") == "1";
			Register(f);
			foreach (XmlNode n in e.ChildNodes)
			{
				XmlElement c = n as XmlElement;
				if (c == null)
				{
					continue;
				}
				if (c.Name == "Folder")
				{
					f.Children.Add(ReadFolder(c, f));
				}
				else if (c.Name == "Item")
				{
					StoreItem i = ReadItem(c, f);
					f.ItemList.Add(i);
					Register(i);
				}
			}
			return f;
		}

		private StoreItem ReadItem(XmlElement e, StoreFolder f)
		{
			StoreItem i = e.GetAttribute("kind") == "mail" ? (StoreItem)new MailItemImpl(f) : new PostItemImpl(f);
			i.EntryID = e.GetAttribute("id");
			i.unread = e.GetAttribute("unread") == "1";
			i.format = (OlBodyFormat)int.Parse(e.GetAttribute("format"), CultureInfo.InvariantCulture);
			i.CreationTime = ReadDate(e.GetAttribute("created"));
			i.ReceivedTime = ReadDate(e.GetAttribute("received"));
			i.SentOn = ReadDate(e.GetAttribute("sentOn"));
			foreach (XmlNode n in e.ChildNodes)
			{
				XmlElement c = n as XmlElement;
				if (c == null)
				{
					continue;
				}
				switch (c.Name)
				{
					case "Subject": i.subject = c.InnerText; break;
					case "Body": i.bodyText = c.InnerText; break;
					case "Html": i.htmlText = c.InnerText; break;
					case "SenderName": i.SenderName = c.InnerText; break;
					case "SenderEmailAddress": i.SenderEmailAddress = c.InnerText; break;
					case "ConversationTopic": i.ConversationTopic = c.InnerText; break;
					case "Categories": i.categories = c.InnerText; break;
					case "Recipient": i.RecipientList.List.Add(new RecipientImpl(c.InnerText)); break;
					case "Property":
						OlUserPropertyType t = (OlUserPropertyType)int.Parse(c.GetAttribute("type"), CultureInfo.InvariantCulture);
						UserPropertyImpl p = new UserPropertyImpl(i, c.GetAttribute("name"), t);
						p.value = UserPropertyImpl.Convert(c.InnerText, t);
						i.Properties.List.Add(p);
						break;
					case "Attachment":
						i.AttachmentList.List.Add(new AttachmentImpl(i, c.GetAttribute("file"), c.GetAttribute("name"), c.GetAttribute("fileName")));
						break;
				}
			}
			return i;
		}

		private static DateTime ReadDate(string s)
		{
			return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}

		// Outlook's own wording when an ID does not resolve.
		internal static Exception NotFound()
		{
			return new COMException("The operation failed. An object could not be found.");
		}

		internal static bool IsMissing(object o)
		{
			return o == null || o is System.Reflection.Missing;
		}

		// Raises an event the way COM does: a failing sink does not reach the caller.
		internal static void Raise(Delegate handlers, params object[] args)
		{
			if (handlers == null)
			{
				return;
			}
			foreach (Delegate d in handlers.GetInvocationList())
			{
				try
				{
					d.DynamicInvoke(args);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("Outlook stand-in: event handler failed: " + ex);
				}
			}
		}
	}

	// A folder of the store (MAPIFolder).
	internal sealed class StoreFolder : MAPIFolder
	{
		internal readonly OutlookStore Store;
		internal readonly string entryId;
		internal string name;
		internal OlItemType itemType;
		internal OlDefaultFolders defaultKind;
		internal string webViewUrl;
		internal bool webViewOn;
		internal StoreFolder ParentFolder;
		internal readonly List<StoreFolder> Children = new List<StoreFolder>();
		internal readonly List<StoreItem> ItemList = new List<StoreItem>();

		// The events of this folder's Folders and Items collections.
		internal FoldersEvents_FolderAddEventHandler folderAdd;
		internal FoldersEvents_FolderChangeEventHandler folderChange;
		internal FoldersEvents_FolderRemoveEventHandler folderRemove;
		internal ItemsEvents_ItemAddEventHandler itemAdd;
		internal ItemsEvents_ItemChangeEventHandler itemChange;
		internal ItemsEvents_ItemRemoveEventHandler itemRemove;

		internal StoreFolder(OutlookStore store, string entryId, string name, OlItemType itemType)
		{
			Store = store;
			this.entryId = entryId;
			this.name = name;
			this.itemType = itemType;
		}

		public Application Application { get { return Store.App; } }

		public object Parent
		{
			get { return ParentFolder != null ? (object)ParentFolder : Store.App.Session; }
		}

		public string Name
		{
			get { return name; }
			set
			{
				if (value == null || value.Length == 0 || IsProtected)
				{
					throw new COMException("Cannot rename the folder.");
				}
				lock (Store.Sync)
				{
					if (value != name && ParentFolder.FindChild(value) != null)
					{
						throw new COMException("A folder with this name already exists.");
					}
					name = value;
				}
				Changed();
			}
		}

		public string EntryID { get { return entryId; } }

		public string StoreID { get { return Store.StoreID; } }

		public string FolderPath
		{
			get { return ParentFolder == null ? "\\\\" + name : ParentFolder.FolderPath + "\\" + name; }
		}

		public OlItemType DefaultItemType { get { return itemType; } }

		public Folders Folders { get { return new FoldersImpl(Store, this); } }

		public Items Items { get { return new ItemsImpl(this); } }

		public Views Views { get { return new ViewsImpl(); } }

		public string WebViewURL
		{
			get { return webViewUrl; }
			set { webViewUrl = value; Changed(); }
		}

		public bool WebViewOn
		{
			get { return webViewOn; }
			set { webViewOn = value; Changed(); }
		}

		private bool IsProtected
		{
			get { return ParentFolder == null || defaultKind != 0; }
		}

		internal bool IsWithin(StoreFolder ancestor)
		{
			for (StoreFolder f = this; f != null; f = f.ParentFolder)
			{
				if (f == ancestor)
				{
					return true;
				}
			}
			return false;
		}

		internal StoreFolder FindChild(string childName)
		{
			foreach (StoreFolder c in Children)
			{
				if (string.Compare(c.name, childName, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return c;
				}
			}
			return null;
		}

		internal StoreFolder AddChild(string childName, OlItemType type)
		{
			StoreFolder f;
			lock (Store.Sync)
			{
				if (childName == null || childName.Length == 0 || FindChild(childName) != null)
				{
					throw new COMException("Cannot create the folder.");
				}
				f = new StoreFolder(Store, Store.NewEntryID(), childName, type);
				f.ParentFolder = this;
				Children.Add(f);
				Store.Register(f);
			}
			Store.MarkDirty();
			OutlookStore.Raise(folderAdd, f);
			return f;
		}

		private void Changed()
		{
			Store.MarkDirty();
			if (ParentFolder != null)
			{
				OutlookStore.Raise(ParentFolder.folderChange, this);
			}
		}

		public void MoveTo(MAPIFolder DestinationFolder)
		{
			StoreFolder dest = DestinationFolder as StoreFolder;
			if (dest == null || dest.Store != Store || IsProtected || dest.IsWithin(this))
			{
				throw new COMException("Cannot move the folder.");
			}
			if (dest == ParentFolder)
			{
				return;
			}
			lock (Store.Sync)
			{
				if (dest.FindChild(name) != null)
				{
					throw new COMException("Cannot move the folder. A folder with this name already exists.");
				}
			}
			MoveInto(dest);
		}

		private void MoveInto(StoreFolder dest)
		{
			StoreFolder old = ParentFolder;
			lock (Store.Sync)
			{
				old.Children.Remove(this);
				ParentFolder = dest;
				dest.Children.Add(this);
			}
			Store.MarkDirty();
			OutlookStore.Raise(old.folderRemove);
			OutlookStore.Raise(dest.folderAdd, this);
		}

		// As in Outlook: a deleted folder goes to Deleted Items; deleting it there removes it for good.
		public void Delete()
		{
			if (IsProtected)
			{
				throw new COMException("Cannot delete this folder.");
			}
			StoreFolder bin = Store.DeletedItems;
			if (IsWithin(bin))
			{
				StoreFolder old = ParentFolder;
				lock (Store.Sync)
				{
					old.Children.Remove(this);
					Purge();
				}
				Store.MarkDirty();
				OutlookStore.Raise(old.folderRemove);
				return;
			}
			lock (Store.Sync)
			{
				string baseName = name;
				for (int n = 1; bin.FindChild(name) != null; n++)
				{
					name = baseName + n.ToString(CultureInfo.InvariantCulture);
				}
			}
			MoveInto(bin);
		}

		private void Purge()
		{
			foreach (StoreItem i in ItemList)
			{
				i.Purge();
			}
			ItemList.Clear();
			foreach (StoreFolder c in Children)
			{
				c.Purge();
			}
			Children.Clear();
			Store.Unregister(this);
		}

		internal void RaiseItemAdd(StoreItem i)
		{
			OutlookStore.Raise(itemAdd, i);
		}

		internal void RaiseItemChange(StoreItem i)
		{
			OutlookStore.Raise(itemChange, i);
		}

		internal void RaiseItemRemove()
		{
			OutlookStore.Raise(itemRemove);
		}

		internal StoreItem NewItem(OlItemType type)
		{
			return type == OlItemType.olMailItem ? (StoreItem)new MailItemImpl(this) : new PostItemImpl(this);
		}
	}

	// A folder's Folders collection (or the namespace's top folders when the owner is null).
	internal sealed class FoldersImpl : Folders
	{
		private readonly OutlookStore store;
		private readonly StoreFolder owner;
		private List<StoreFolder> walk;
		private int pos;

		internal FoldersImpl(OutlookStore store, StoreFolder owner)
		{
			this.store = store;
			this.owner = owner;
		}

		private List<StoreFolder> Snapshot()
		{
			lock (store.Sync)
			{
				return owner == null ? new List<StoreFolder>(new StoreFolder[] { store.Root }) : new List<StoreFolder>(owner.Children);
			}
		}

		public int Count { get { return Snapshot().Count; } }

		// 1-based index or folder name; throws when there is no such folder.
		public MAPIFolder this[object Index]
		{
			get
			{
				List<StoreFolder> list = Snapshot();
				string s = Index as string;
				if (s != null)
				{
					foreach (StoreFolder f in list)
					{
						if (string.Compare(f.name, s, StringComparison.OrdinalIgnoreCase) == 0)
						{
							return f;
						}
					}
					throw OutlookStore.NotFound();
				}
				int n = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
				if (n < 1 || n > list.Count)
				{
					throw new IndexOutOfRangeException("Array index out of bounds.");
				}
				return list[n - 1];
			}
		}

		// Type is an OlDefaultFolders value; 6 (Inbox) gives a mail folder, as in Outlook.
		public MAPIFolder Add(string Name, object Type)
		{
			if (owner == null)
			{
				throw new COMException("Cannot create the folder.");
			}
			OlItemType t = owner.itemType;
			if (!OutlookStore.IsMissing(Type))
			{
				int kind = Convert.ToInt32(Type, CultureInfo.InvariantCulture);
				// Only the mail folder kinds are accepted. Outlook also creates calendar,
				// contacts, tasks, notes and journal folders for those OlDefaultFolders values,
				// where this stub throws.
				if (kind == (int)OlDefaultFolders.olFolderInbox || kind == (int)OlDefaultFolders.olFolderDrafts
					|| kind == (int)OlDefaultFolders.olFolderSentMail || kind == (int)OlDefaultFolders.olFolderOutbox
					|| kind == (int)OlDefaultFolders.olFolderDeletedItems)
				{
					t = OlItemType.olMailItem;
				}
				else
				{
					throw new COMException("Cannot create a folder of this type.");
				}
			}
			return owner.AddChild(Name, t);
		}

		public MAPIFolder GetFirst()
		{
			walk = Snapshot();
			pos = 0;
			return GetNext();
		}

		public MAPIFolder GetNext()
		{
			if (walk == null || pos >= walk.Count)
			{
				return null;
			}
			return walk[pos++];
		}

		public event FoldersEvents_FolderAddEventHandler FolderAdd
		{
			add { if (owner != null) owner.folderAdd += value; }
			remove { if (owner != null) owner.folderAdd -= value; }
		}

		public event FoldersEvents_FolderChangeEventHandler FolderChange
		{
			add { if (owner != null) owner.folderChange += value; }
			remove { if (owner != null) owner.folderChange -= value; }
		}

		public event FoldersEvents_FolderRemoveEventHandler FolderRemove
		{
			add { if (owner != null) owner.folderRemove += value; }
			remove { if (owner != null) owner.folderRemove -= value; }
		}
	}

	// A folder's Items collection, in the order the items came in.
	internal sealed class ItemsImpl : Items
	{
		private readonly StoreFolder folder;
		private List<StoreItem> walk;
		private int pos;

		internal ItemsImpl(StoreFolder folder)
		{
			this.folder = folder;
		}

		private List<StoreItem> Snapshot()
		{
			lock (folder.Store.Sync)
			{
				return new List<StoreItem>(folder.ItemList);
			}
		}

		public int Count { get { return Snapshot().Count; } }

		// 1-based index or subject.
		public object this[object Index]
		{
			get
			{
				List<StoreItem> list = Snapshot();
				string s = Index as string;
				if (s != null)
				{
					foreach (StoreItem i in list)
					{
						if (i.subject == s)
						{
							return i;
						}
					}
					throw OutlookStore.NotFound();
				}
				int n = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
				if (n < 1 || n > list.Count)
				{
					throw new IndexOutOfRangeException("Array index out of bounds.");
				}
				return list[n - 1];
			}
		}

		// A new item of the given OlItemType (the folder's default type when missing); it joins the
		// folder when it is saved or posted.
		public object Add(object Type)
		{
			// A message class string such as a custom form's class fails in Convert.ToInt32 here.
			// Outlook's Items.Add accepts any valid message class as well as an OlItemType
			// constant.
			OlItemType t = OutlookStore.IsMissing(Type) ? folder.itemType : (OlItemType)Convert.ToInt32(Type, CultureInfo.InvariantCulture);
			if (t != OlItemType.olMailItem && t != OlItemType.olPostItem)
			{
				throw new COMException("Cannot create an item of this type.");
			}
			return folder.NewItem(t);
		}

		public object GetFirst()
		{
			walk = Snapshot();
			pos = 0;
			return GetNext();
		}

		public object GetNext()
		{
			if (walk == null || pos >= walk.Count)
			{
				return null;
			}
			return walk[pos++];
		}

		public event ItemsEvents_ItemAddEventHandler ItemAdd
		{
			add { folder.itemAdd += value; }
			remove { folder.itemAdd -= value; }
		}

		public event ItemsEvents_ItemChangeEventHandler ItemChange
		{
			add { folder.itemChange += value; }
			remove { folder.itemChange -= value; }
		}

		public event ItemsEvents_ItemRemoveEventHandler ItemRemove
		{
			add { folder.itemRemove += value; }
			remove { folder.itemRemove -= value; }
		}
	}

	// The store keeps no custom views, so a name finds none.
	internal sealed class ViewsImpl : Views
	{
		public View this[object Index] { get { return null; } }
	}

	// An item of the store: the common part of PostItem and MailItem.
	internal abstract class StoreItem : ItemEvents_10_Event
	{
		internal StoreFolder Folder;
		internal string subject;
		internal string bodyText;
		internal string htmlText;
		internal OlBodyFormat format = OlBodyFormat.olFormatPlain;
		internal string categories;
		internal bool unread;
		internal bool deleted;
		internal readonly UserPropertiesImpl Properties;
		internal readonly AttachmentsImpl AttachmentList;
		internal readonly RecipientsImpl RecipientList = new RecipientsImpl();
		internal InspectorForm inspector;

		private ItemEvents_10_CloseEventHandler closeEvent;
		private ItemEvents_10_SendEventHandler sendEvent;
		private ItemEvents_10_WriteEventHandler writeEvent;

		protected StoreItem(StoreFolder folder)
		{
			Folder = folder;
			Properties = new UserPropertiesImpl(this);
			AttachmentList = new AttachmentsImpl(this);
			CreationTime = DateTime.Now;
			ReceivedTime = OutlookStore.NoDate;
			SentOn = OutlookStore.NoDate;
		}

		internal OutlookStore Store { get { return Folder.Store; } }

		public Application Application { get { return Store.App; } }

		public object Parent { get { return Folder; } }

		public string EntryID { get; internal set; }

		public string Subject
		{
			get { return subject ?? ""; }
			set { subject = value; }
		}

		public string Body
		{
			get
			{
				if (bodyText != null)
				{
					return bodyText;
				}
				return htmlText != null ? HtmlToText(htmlText) : "";
			}
			set
			{
				bodyText = value;
				htmlText = null;
			}
		}

		public string HTMLBody
		{
			get
			{
				if (htmlText != null)
				{
					return htmlText;
				}
				return "<html><body><pre>" + System.Net.WebUtility.HtmlEncode(bodyText ?? "") + "</pre></body></html>";
			}
			set
			{
				htmlText = value;
				bodyText = null;
				format = OlBodyFormat.olFormatHTML;
			}
		}

		public OlBodyFormat BodyFormat
		{
			get { return format; }
			set
			{
				if (value == OlBodyFormat.olFormatPlain && htmlText != null)
				{
					bodyText = Body;
					htmlText = null;
				}
				format = value;
			}
		}

		public string Categories
		{
			get { return categories ?? ""; }
			set { categories = value; }
		}

		// The read state takes effect at once, without Save.
		public bool UnRead
		{
			get { return unread; }
			set
			{
				unread = value;
				if (EntryID != null && !deleted)
				{
					Touch();
					Folder.RaiseItemChange(this);
				}
			}
		}

		public DateTime ReceivedTime { get; internal set; }

		public DateTime CreationTime { get; internal set; }

		public DateTime SentOn { get; internal set; }

		public string SenderName { get; internal set; }

		public string SenderEmailAddress { get; internal set; }

		public string ConversationTopic { get; internal set; }

		public UserProperties UserProperties { get { return Properties; } }

		public Attachments Attachments { get { return AttachmentList; } }

		public object MAPIOBJECT { get { return MapiBridge.GetMapiObject(this); } }

		// After fields were changed directly: a saved item is written out and shown.
		internal void Touch()
		{
			if (EntryID != null && !deleted)
			{
				Store.MarkDirty();
			}
		}

		public void Save()
		{
			bool cancel = false;
			RaiseWrite(ref cancel);
			if (!cancel)
			{
				Commit();
			}
		}

		// Writes the item into its folder (the first time it gets its entry ID).
		internal void Commit()
		{
			if (deleted)
			{
				throw OutlookStore.NotFound();
			}
			bool isNew;
			lock (Store.Sync)
			{
				isNew = EntryID == null;
				if (isNew)
				{
					EntryID = Store.NewEntryID();
					Folder.ItemList.Add(this);
					Store.Register(this);
				}
				if (ConversationTopic == null)
				{
					ConversationTopic = Subject;
				}
			}
			Store.MarkDirty();
			if (isNew)
			{
				Folder.RaiseItemAdd(this);
			}
			else
			{
				Folder.RaiseItemChange(this);
			}
		}

		// Marks the item sent or posted by the current user.
		protected void Stamp()
		{
			DateTime now = DateTime.Now;
			if (string.IsNullOrEmpty(SenderName))
			{
				SenderName = Environment.UserName;
				SenderEmailAddress = Environment.UserName + "@" + Environment.MachineName;
			}
			SentOn = now;
			ReceivedTime = now;
		}

		internal void MoveToFolder(StoreFolder dest)
		{
			if (EntryID == null)
			{
				Folder = dest;
				return;
			}
			StoreFolder old = Folder;
			lock (Store.Sync)
			{
				old.ItemList.Remove(this);
				Folder = dest;
				dest.ItemList.Add(this);
			}
			Store.MarkDirty();
			old.RaiseItemRemove();
			dest.RaiseItemAdd(this);
		}

		// As in Outlook: a deleted item goes to Deleted Items; deleting it there removes it for good.
		public void Delete()
		{
			CloseInspector();
			if (EntryID == null || deleted)
			{
				deleted = true;
				return;
			}
			if (Folder.IsWithin(Store.DeletedItems))
			{
				StoreFolder old = Folder;
				lock (Store.Sync)
				{
					old.ItemList.Remove(this);
					Purge();
				}
				Store.MarkDirty();
				old.RaiseItemRemove();
				return;
			}
			MoveToFolder(Store.DeletedItems);
		}

		internal void Purge()
		{
			deleted = true;
			Store.Unregister(this);
			foreach (AttachmentImpl a in AttachmentList.List)
			{
				a.DeleteFile();
			}
		}

		public void Display(object Modal)
		{
			if (inspector == null || inspector.IsDisposed)
			{
				inspector = new InspectorForm(this);
			}
			if (!OutlookStore.IsMissing(Modal) && System.Convert.ToBoolean(Modal))
			{
				inspector.ShowDialog();
			}
			else
			{
				inspector.Show();
				inspector.Activate();
			}
		}

		// Closes the item's window; olSave saves it first, olDiscard drops what was not saved.
		public void Close(OlInspectorClose SaveMode)
		{
			bool cancel = false;
			RaiseClose(ref cancel);
			if (cancel)
			{
				return;
			}
			// olPromptForSave is treated like olDiscard: nothing is saved and no prompt appears.
			// Outlook asks the user whether to save.
			if (SaveMode == OlInspectorClose.olSave)
			{
				if (inspector != null)
				{
					inspector.ApplyEdits();
				}
				Save();
			}
			CloseInspector();
		}

		internal void CloseInspector()
		{
			InspectorForm f = inspector;
			inspector = null;
			if (f != null && !f.IsDisposed)
			{
				f.CloseQuietly();
			}
		}

		internal void RaiseClose(ref bool cancel)
		{
			cancel = RaiseCancelable(closeEvent);
		}

		internal void RaiseSend(ref bool cancel)
		{
			cancel = RaiseCancelable(sendEvent);
		}

		internal void RaiseWrite(ref bool cancel)
		{
			cancel = RaiseCancelable(writeEvent);
		}

		private static bool RaiseCancelable(Delegate handlers)
		{
			if (handlers == null)
			{
				return false;
			}
			object[] args = new object[] { false };
			foreach (Delegate d in handlers.GetInvocationList())
			{
				try
				{
					d.DynamicInvoke(args);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine("Outlook stand-in: event handler failed: " + ex);
				}
			}
			return (bool)args[0];
		}

		event ItemEvents_10_CloseEventHandler ItemEvents_10_Event.Close
		{
			add { closeEvent += value; }
			remove { closeEvent -= value; }
		}

		event ItemEvents_10_SendEventHandler ItemEvents_10_Event.Send
		{
			add { sendEvent += value; }
			remove { sendEvent -= value; }
		}

		event ItemEvents_10_WriteEventHandler ItemEvents_10_Event.Write
		{
			add { writeEvent += value; }
			remove { writeEvent -= value; }
		}

		private static readonly Regex dropBlocks = new Regex(@"<(script|style|head)[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex breaks = new Regex(@"<(br|/p|/div|/li|/tr|/h\d)[^>]*>", RegexOptions.IgnoreCase);
		private static readonly Regex tags = new Regex(@"<[^>]*>");

		// The plain text Outlook keeps beside an HTML body.
		internal static string HtmlToText(string html)
		{
			string s = dropBlocks.Replace(html, "");
			s = breaks.Replace(s, "\r\n");
			s = tags.Replace(s, "");
			return System.Net.WebUtility.HtmlDecode(s).Trim();
		}
	}

	internal sealed class PostItemImpl : StoreItem, PostItem
	{
		internal PostItemImpl(StoreFolder folder) : base(folder)
		{
		}

		// Posts the item into its folder as the current user (Send event first, as the Post button).
		public void Post()
		{
			bool cancel = false;
			RaiseSend(ref cancel);
			if (cancel)
			{
				return;
			}
			Stamp();
			Commit();
			CloseInspector();
		}
	}

	internal sealed class MailItemImpl : StoreItem, MailItem
	{
		internal MailItemImpl(StoreFolder folder) : base(folder)
		{
		}

		public Recipients Recipients { get { return RecipientList; } }

		// There is no mail transport: a sent message goes straight to Sent Items.
		public void Send()
		{
			if (RecipientList.List.Count == 0)
			{
				throw new COMException("Outlook does not recognize one or more names.");
			}
			bool cancel = false;
			RaiseSend(ref cancel);
			if (cancel)
			{
				return;
			}
			Stamp();
			MoveToFolder(Store.GetDefault(OlDefaultFolders.olFolderSentMail));
			Commit();
			CloseInspector();
		}
	}

	internal sealed class UserPropertiesImpl : UserProperties
	{
		private readonly StoreItem item;
		internal readonly List<UserPropertyImpl> List = new List<UserPropertyImpl>();

		internal UserPropertiesImpl(StoreItem item)
		{
			this.item = item;
		}

		public int Count { get { return List.Count; } }

		// By name (null when the item has no such property) or 1-based index.
		public UserProperty this[object Index]
		{
			get
			{
				string s = Index as string;
				if (s != null)
				{
					foreach (UserPropertyImpl p in List)
					{
						if (string.Compare(p.Name, s, StringComparison.OrdinalIgnoreCase) == 0)
						{
							return p;
						}
					}
					return null;
				}
				int n = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
				if (n < 1 || n > List.Count)
				{
					throw new IndexOutOfRangeException("Array index out of bounds.");
				}
				return List[n - 1];
			}
		}

		public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
		{
			if (Name == null || Name.Length == 0 || this[Name] != null)
			{
				throw new COMException("The property cannot be added: a property with this name exists.");
			}
			// AddToFolderFields and DisplayFormat are ignored here. In Outlook, AddToFolderFields
			// set to true also adds the property as a field of the item's folder, and
			// DisplayFormat sets how the value is shown.
			UserPropertyImpl p = new UserPropertyImpl(item, Name, Type);
			List.Add(p);
			return p;
		}
	}

	internal sealed class UserPropertyImpl : UserProperty
	{
		private readonly StoreItem item;
		internal object value;

		internal UserPropertyImpl(StoreItem item, string name, OlUserPropertyType type)
		{
			this.item = item;
			Name = name;
			Type = type;
		}

		public string Name { get; private set; }

		public OlUserPropertyType Type { get; private set; }

		// Set values are converted to the property's type, as Outlook does (it refuses what does not convert).
		public object Value
		{
			get
			{
				if (value != null)
				{
					return value;
				}
				switch (Type)
				{
					case OlUserPropertyType.olNumber: return 0.0;
					case OlUserPropertyType.olDateTime: return OutlookStore.NoDate;
					default: return "";
				}
			}
			set
			{
				try
				{
					this.value = value == null ? null : Convert(value, Type);
				}
				catch (FormatException)
				{
					throw new COMException("Type mismatch: cannot convert the value to the property's type.");
				}
				catch (InvalidCastException)
				{
					throw new COMException("Type mismatch: cannot convert the value to the property's type.");
				}
			}
		}

		internal static object Convert(object v, OlUserPropertyType type)
		{
			string s = v as string;
			switch (type)
			{
				case OlUserPropertyType.olNumber:
					return s != null ? double.Parse(s, CultureInfo.InvariantCulture) : System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
				case OlUserPropertyType.olDateTime:
					return s != null ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : System.Convert.ToDateTime(v, CultureInfo.InvariantCulture);
				default:
					return System.Convert.ToString(v, CultureInfo.InvariantCulture);
			}
		}

		internal static string Format(object v)
		{
			if (v is DateTime)
			{
				return ((DateTime)v).ToString("o");
			}
			if (v is double)
			{
				return ((double)v).ToString("R", CultureInfo.InvariantCulture);
			}
			return System.Convert.ToString(v, CultureInfo.InvariantCulture);
		}
	}

	// Attachments are copied into the store's attachment folder when added.
	internal sealed class AttachmentsImpl : Attachments
	{
		private readonly StoreItem item;
		internal readonly List<AttachmentImpl> List = new List<AttachmentImpl>();

		internal AttachmentsImpl(StoreItem item)
		{
			this.item = item;
		}

		public int Count { get { return List.Count; } }

		public Attachment this[object Index]
		{
			get
			{
				int n = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
				if (n < 1 || n > List.Count)
				{
					throw new IndexOutOfRangeException("Array index out of bounds.");
				}
				return List[n - 1];
			}
		}

		public Attachment Add(object Source, object Type, object Position, object DisplayName)
		{
			// Only a file path is accepted. Outlook's Attachments.Add also takes an Outlook item
			// as Source. The Type argument (by value, by reference or embedded item) is ignored
			// here.
			string source = Source as string;
			if (source == null)
			{
				throw new COMException("Only files can be attached.");
			}
			if (!File.Exists(source))
			{
				throw new COMException("Cannot find this file. Verify the path and file name are correct.");
			}
			OutlookStore store = item.Store;
			string fileName = Path.GetFileName(source);
			string stored = store.NewEntryID().Substring(40) + "_" + fileName;
			Directory.CreateDirectory(store.AttachmentDir);
			File.Copy(source, Path.Combine(store.AttachmentDir, stored), true);
			string display = OutlookStore.IsMissing(DisplayName) ? fileName : System.Convert.ToString(DisplayName, CultureInfo.InvariantCulture);
			AttachmentImpl a = new AttachmentImpl(item, stored, display, fileName);
			// Position is used as a 1-based place in this list, clamped to its ends. In Outlook it
			// is the place of the attachment within a Rich Text body.
			int pos = OutlookStore.IsMissing(Position) ? List.Count : System.Convert.ToInt32(Position, CultureInfo.InvariantCulture) - 1;
			List.Insert(Math.Max(0, Math.Min(pos, List.Count)), a);
			return a;
		}
	}

	internal sealed class AttachmentImpl : Attachment
	{
		private readonly StoreItem item;
		internal readonly string StoredName;

		internal AttachmentImpl(StoreItem item, string storedName, string displayName, string fileName)
		{
			this.item = item;
			StoredName = storedName;
			DisplayName = displayName;
			FileName = fileName;
		}

		public string DisplayName { get; private set; }

		public string FileName { get; private set; }

		internal string StoredPath
		{
			get { return Path.Combine(item.Store.AttachmentDir, StoredName); }
		}

		internal void DeleteFile()
		{
			try
			{
				File.Delete(StoredPath);
			}
			catch (IOException)
			{
			}
		}
	}

	internal sealed class RecipientsImpl : Recipients
	{
		internal readonly List<RecipientImpl> List = new List<RecipientImpl>();

		public int Count { get { return List.Count; } }

		public Recipient Add(string Name)
		{
			RecipientImpl r = new RecipientImpl(Name);
			List.Add(r);
			return r;
		}
	}

	internal sealed class RecipientImpl : Recipient
	{
		internal RecipientImpl(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}
