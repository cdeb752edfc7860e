/*
 * Keeps one FolderInfo per folder under the news root in a Hashtable keyed by EntryID, and hooks
 * each entry to its Outlook Folders and Items events. Folder events come back into ChildAdded,
 * ChildChanged and ChildRemoved. These update the table under a lock, then raise FolderCreated,
 * FolderMoved, FolderRenamed or FolderDeleted to the SubscriptionManager wired in the constructor,
 * after the lock is released. Item events pass read, parent-folder and deleted states to the same
 * manager. FindLostFolders compares the table with the live tree for changes no event reported.
 * InitNewsFolder must run first, since it sets the root, store and session that every lookup uses.
 */
using System;
using System.Collections;
using Microsoft.Office.Interop.Outlook;

using GarbeBex.Aggregator;
using GarbeBex.Util;

namespace GarbeBex
{
	/// <summary>
	/// The handler type for the four folder events; e carries the new and old parent EntryID and
	/// the new and old name, all filled by FolderMonitor.Args.
	/// </summary>
	public delegate void FolderEventHandler(object sender, FolderEventArgs e);

	/// <summary>
	/// One Outlook folder of the news folder tree, with the events of its Folders and Items
	/// collections. The events are removed while the add-in itself writes into the folder.
	/// </summary>
	public class FolderInfo
	{
		private FolderMonitor monitor;
		/// <summary>
		/// RemoveFolderEvents unhooks from these same collection objects, so both are fetched once,
		/// on the first AddFolderEvents, and kept.
		/// </summary>
		private Folders folders = null;
		private Items items = null;
		/// <summary>
		/// Guards against hooking the handlers twice or unhooking handlers that were never added.
		/// </summary>
		private bool eventsOn = false;

		internal MAPIFolder Folder;
		internal string EntryID;
		internal string Name;
		/// <summary>
		/// "" for the news root, which AddTree registers with an empty parent.
		/// </summary>
		internal string ParentEID;

		internal FolderInfo(FolderMonitor monitor, MAPIFolder folder, string parentEID)
		{
			this.monitor = monitor;
			Folder = folder;
			EntryID = folder.EntryID;
			Name = folder.Name;
			ParentEID = parentEID;
		}

		public void AddFolderEvents()
		{
			// A second call does nothing, so each Outlook event reaches the monitor only once per
			// folder.
			if (eventsOn)
				return;
			if (folders == null)
				folders = Folder.Folders;
			if (items == null)
				items = Folder.Items;
			folders.FolderAdd += new FoldersEvents_FolderAddEventHandler(OnFolderAdd);
			folders.FolderChange += new FoldersEvents_FolderChangeEventHandler(OnFolderChange);
			folders.FolderRemove += new FoldersEvents_FolderRemoveEventHandler(OnFolderRemove);
			items.ItemAdd += new ItemsEvents_ItemAddEventHandler(OnItemAdd);
			items.ItemChange += new ItemsEvents_ItemChangeEventHandler(OnItemChange);
			items.ItemRemove += new ItemsEvents_ItemRemoveEventHandler(OnItemRemove);
			eventsOn = true;
		}

		public void RemoveFolderEvents()
		{
			// Returns early when nothing was hooked, which also covers folders and items still
			// being null.
			if (!eventsOn)
				return;
			folders.FolderAdd -= new FoldersEvents_FolderAddEventHandler(OnFolderAdd);
			folders.FolderChange -= new FoldersEvents_FolderChangeEventHandler(OnFolderChange);
			folders.FolderRemove -= new FoldersEvents_FolderRemoveEventHandler(OnFolderRemove);
			items.ItemAdd -= new ItemsEvents_ItemAddEventHandler(OnItemAdd);
			items.ItemChange -= new ItemsEvents_ItemChangeEventHandler(OnItemChange);
			items.ItemRemove -= new ItemsEvents_ItemRemoveEventHandler(OnItemRemove);
			eventsOn = false;
		}

		private void OnFolderAdd(MAPIFolder folder)
		{
			monitor.ChildAdded(this, folder);
		}

		private void OnFolderChange(MAPIFolder folder)
		{
			monitor.ChildChanged(this, folder);
		}

		/// <summary>
		/// Outlook passes no folder here, so ChildRemoved has to work out which child went by
		/// comparing the table with the live children.
		/// </summary>
		private void OnFolderRemove()
		{
			monitor.ChildRemoved(this);
		}

		private void OnItemAdd(object item)
		{
			monitor.ItemAdded(this, item);
		}

		private void OnItemChange(object item)
		{
			monitor.ItemChanged(this, item);
		}

		/// <summary>
		/// Outlook passes no item here, so ItemRemoved compares the folder's current posts with
		/// those the subscription manager has recorded for it.
		/// </summary>
		private void OnItemRemove()
		{
			monitor.ItemRemoved(this);
		}
	}

	/// <summary>
	/// Watches the folder tree under the news folder. Folders the user creates, moves, renames or
	/// deletes there are raised as FolderCreated / FolderMoved / FolderRenamed / FolderDeleted
	/// (the subscription manager follows them); read and deleted states of the posts go into the
	/// post sync data. Changes the add-in makes itself (CurrentSyncFolderEID, removed folder
	/// events) raise nothing.
	/// </summary>
	public class FolderMonitor
	{
		public event FolderEventHandler FolderMoved;
		public event FolderEventHandler FolderRenamed;
		public event FolderEventHandler FolderDeleted;
		public event FolderEventHandler FolderCreated;
		public event EventHandler FolderInfoChanged;

		private SubscriptionManager news;
		/// <summary>
		/// Holds the root and every descendant; every read or write of the table locks on the table
		/// itself.
		/// </summary>
		private Hashtable folderInfos = new Hashtable();
		private NameSpace session = null;
		/// <summary>
		/// Stays "" until InitNewsFolder gets a folder; FindFolderInfo compares storeID ignoring
		/// letter case.
		/// </summary>
		private string rootEID = "";
		private string storeID = "";
		/// <summary>
		/// Folder events and item events about this folder are not raised or recorded, but the
		/// table is still kept up to date.
		/// </summary>
		private string currentSyncFolderEID = "";

		public FolderMonitor(Connect c, SubscriptionManager news, FolderSyncData fsd)
		{
			this.news = news;
			FolderMoved += new FolderEventHandler(news.OnFolderMoved);
			FolderRenamed += new FolderEventHandler(news.OnFolderRenamed);
			FolderDeleted += new FolderEventHandler(news.OnFolderDeleted);
			FolderCreated += new FolderEventHandler(news.OnFolderCreated);
			FolderInfoChanged += new EventHandler(news.OnFolderInfoChanged);
		}

		/// <summary>
		/// The folder the add-in is writing to right now; "" when none.
		/// </summary>
		public string CurrentSyncFolderEID
		{
			get { return currentSyncFolderEID; }
			// Null is stored as "", so the EntryID comparisons in the event methods never see
			// null.
			set { currentSyncFolderEID = (value == null) ? "" : value; }
		}

		/// <summary>
		/// Starts watching the tree under newsFolder (null: nothing is watched).
		/// </summary>
		public void InitNewsFolder(MAPIFolder newsFolder)
		{
			lock (folderInfos)
			{
				// Old entries are unhooked before the table is cleared, so folders of the previous
				// tree raise nothing afterwards.
				foreach (FolderInfo info in folderInfos.Values)
				{
					info.RemoveFolderEvents();
				}
				folderInfos.Clear();
				rootEID = "";
				storeID = "";
				// With null the table stays empty and rootEID is "", but session keeps whatever
				// value it had before.
				if (newsFolder == null)
					return;

				rootEID = newsFolder.EntryID;
				storeID = newsFolder.StoreID;
				session = newsFolder.Application.Session;
				AddTree(newsFolder, "");
			}
		}

		public FolderInfo FindFolderInfo(string storeId, string entryId)
		{
			// A null EntryID or a folder in another store gives null without taking the lock.
			if (entryId == null || string.Compare(storeId, storeID, true) != 0)
				return null;
			lock (folderInfos)
			{
				return (FolderInfo)folderInfos[entryId];
			}
		}

		/// <summary>
		/// The EntryID of the folder at this path under the news folder (levels separated by
		/// newlines, letter case ignored), or "".
		/// </summary>
		public string FindFolderByName(string name)
		{
			lock (folderInfos)
			{
				foreach (FolderInfo info in folderInfos.Values)
				{
					// The root is skipped because GetPath would give only its bare name. Example:
					// folder B under A under the root has the path A, separator, B. The first
					// match in table order wins.
					if (info.EntryID != rootEID && string.Compare(GetPath(info), name, true) == 0)
						return info.EntryID;
				}
			}
			return "";
		}

		/// <summary>
		/// Compares the watched folders with the tree as it is now and raises what the events
		/// missed: folders gone from the tree, moved, renamed or new.
		/// </summary>
		public void FindLostFolders()
		{
			// Nothing is checked until InitNewsFolder has set the session.
			if (session == null)
				return;
			// Holds handler and args pairs, so the events are raised only after the lock is
			// released.
			ArrayList raise = new ArrayList();
			lock (folderInfos)
			{
				// A copy is iterated because RemoveTree deletes entries during the loop.
				foreach (FolderInfo info in new ArrayList(folderInfos.Values))
				{
					// Entries that RemoveTree already dropped, as descendants of a folder handled
					// earlier in this loop, are skipped.
					if (info.EntryID == rootEID || !folderInfos.ContainsKey(info.EntryID))
						continue;
					MAPIFolder folder = GetFolder(info.EntryID);
					// A folder that cannot be opened, or that now sits outside the root, is
					// dropped with its whole subtree and reported as deleted from its last known
					// parent.
					if (folder == null || !IsUnderRoot(folder))
					{
						RemoveTree(info);
						raise.Add(new object[] {FolderDeleted, Args(info.EntryID, info.ParentEID, info.ParentEID, info.Name, info.Name)});
						continue;
					}
					// A folder can be both moved and renamed; in that case FolderMoved goes first
					// and carries the new name and the old one.
					string parentEID = ((MAPIFolder)folder.Parent).EntryID;
					if (parentEID != info.ParentEID)
					{
						raise.Add(new object[] {FolderMoved, Args(info.EntryID, parentEID, info.ParentEID, folder.Name, info.Name)});
						info.ParentEID = parentEID;
					}
					if (folder.Name != info.Name)
					{
						raise.Add(new object[] {FolderRenamed, Args(info.EntryID, parentEID, parentEID, folder.Name, info.Name)});
						info.Name = folder.Name;
					}
				}
				// Once the known folders are checked, the live tree is walked from the root to
				// find folders that are not in the table.
				FolderInfo root = (FolderInfo)folderInfos[rootEID];
				if (root != null)
					FindNewFolders(root.Folder, rootEID, raise);
			}
			foreach (object[] r in raise)
			{
				Raise((FolderEventHandler)r[0], (FolderEventArgs)r[1]);
			}
		}

		public void OnFolderInfoChanged()
		{
			if (FolderInfoChanged != null)
				FolderInfoChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Raises a rename for a folder the add-in renamed itself, so the online side hears of it.
		/// </summary>
		public void ForceOnlineRename(string folderEID)
		{
			// info.Name still holds the name from before the add-in's own rename; the folder's
			// current name becomes the new name in the event.
			FolderInfo info = FindFolderInfo(storeID, folderEID);
			if (info == null)
				return;
			string oldName = info.Name;
			info.Name = info.Folder.Name;
			Raise(FolderRenamed, Args(info.EntryID, info.ParentEID, info.ParentEID, info.Name, oldName));
		}

		/// <summary>
		/// Takes the read states of the first count posts of the folder (-1: all) into the post
		/// sync data.
		/// </summary>
		public void UpdateFolderItems(string folderEID, int count)
		{
			FolderInfo info = FindFolderInfo(storeID, folderEID);
			if (info == null)
				return;
			Items items = info.Folder.Items;
			int n = 0;
			// n counts every item, posts or not. Example: with count 2 and a first item that is
			// neither a PostItem nor a MailItem, only one post is read.
			for (object item = items.GetFirst(); item != null && (count < 0 || n < count); item = items.GetNext(), n++)
			{
				string entryID;
				bool unRead;
				if (ReadItem(item, out entryID, out unRead))
					news.MarkEntryIDRead(entryID, !unRead);
			}
			// Only the Items collection is released; the items themselves are not.
			NGUtils.ReleaseComObject(items);
		}

		internal void ChildAdded(FolderInfo parent, MAPIFolder folder)
		{
			FolderEventArgs args;
			FolderEventHandler handler;
			lock (folderInfos)
			{
				string eid = folder.EntryID;
				FolderInfo info = (FolderInfo)folderInfos[eid];
				// A folder that is already known under another parent has moved within the tree;
				// ChildRemoved left it in the table for this report.
				if (info != null)
				{
					// A FolderAdd for a folder that is already under this parent is a repeat and
					// raises nothing.
					if (info.ParentEID == parent.EntryID)
						return;
					args = Args(eid, parent.EntryID, info.ParentEID, folder.Name, info.Name);
					info.ParentEID = parent.EntryID;
					info.Name = folder.Name;
					handler = FolderMoved;
				}
				else
				{
					// The whole subtree is added and hooked, but only its top folder gets a
					// FolderCreated.
					AddTree(folder, parent.EntryID);
					args = Args(eid, parent.EntryID, "", folder.Name, "");
					handler = FolderCreated;
				}
			}
			if (args.FolderEID != currentSyncFolderEID)
				Raise(handler, args);
		}

		internal void ChildChanged(FolderInfo parent, MAPIFolder folder)
		{
			FolderEventArgs args;
			lock (folderInfos)
			{
				FolderInfo info = (FolderInfo)folderInfos[folder.EntryID];
				string name = folder.Name;
				// Unknown folders, and changes that leave the name as it was, raise nothing.
				if (info == null || info.Name == name)
					return;
				args = Args(info.EntryID, parent.EntryID, parent.EntryID, name, info.Name);
				info.Name = name;
			}
			if (args.FolderEID != currentSyncFolderEID)
				Raise(FolderRenamed, args);
		}

		internal void ChildRemoved(FolderInfo parent)
		{
			ArrayList gone = new ArrayList();
			lock (folderInfos)
			{
				Hashtable present = new Hashtable();
				Folders folders = parent.Folder.Folders;
				// The set of children that are still present, built from the live Folders
				// collection.
				for (MAPIFolder f = folders.GetFirst(); f != null; f = folders.GetNext())
				{
					present[f.EntryID] = f;
				}
				foreach (FolderInfo info in new ArrayList(folderInfos.Values))
				{
					if (info.ParentEID != parent.EntryID || present.ContainsKey(info.EntryID))
						continue;
					// moved within the tree: the new parent's FolderAdd reports it
					MAPIFolder folder = GetFolder(info.EntryID);
					if (folder != null && IsUnderRoot(folder))
						continue;
					// The subtree leaves the table, and only the missing child gets a
					// FolderDeleted; its descendants get no event of their own.
					RemoveTree(info);
					gone.Add(Args(info.EntryID, parent.EntryID, parent.EntryID, info.Name, info.Name));
				}
			}
			foreach (FolderEventArgs args in gone)
			{
				if (args.FolderEID != currentSyncFolderEID)
					Raise(FolderDeleted, args);
			}
		}

		internal void ItemAdded(FolderInfo info, object item)
		{
			string entryID;
			bool unRead;
			// Records which folder of the tree now holds the post, including posts moved in from
			// another folder of the tree.
			if (info.EntryID != currentSyncFolderEID && ReadItem(item, out entryID, out unRead))
				news.SetParentFolderForItem(entryID, info.EntryID);
		}

		internal void ItemChanged(FolderInfo info, object item)
		{
			string entryID;
			bool unRead;
			// MarkEntryIDRead takes "read", so the item's UnRead flag is inverted.
			if (info.EntryID != currentSyncFolderEID && ReadItem(item, out entryID, out unRead))
				news.MarkEntryIDRead(entryID, !unRead);
		}

		/// <summary>
		/// Posts of the folder that left the news folder tree (deleted) are marked deleted; posts
		/// moved to another folder of the tree are reported by that folder's ItemAdd.
		/// </summary>
		internal void ItemRemoved(FolderInfo info)
		{
			if (info.EntryID == currentSyncFolderEID)
				return;
			Hashtable present = new Hashtable();
			Items items = info.Folder.Items;
			for (object item = items.GetFirst(); item != null; item = items.GetNext())
			{
				string entryID;
				bool unRead;
				if (ReadItem(item, out entryID, out unRead))
					present[entryID] = true;
			}
			foreach (string entryID in news.GetItemsInFolder(info.EntryID))
			{
				// Entries that are empty or still in the folder are skipped; the others are looked
				// up by ID in the news store.
				if (entryID == null || entryID == "" || present.ContainsKey(entryID))
					continue;
				object item = null;
				try
				{
					item = session.GetItemFromID(entryID, storeID);
				}
				catch (System.Exception)
				{
				}
				// An item that cannot be found (the lookup threw) or is neither a PostItem nor a
				// MailItem leaves parent null, so it is marked deleted.
				MAPIFolder parent = null;
				if (item is PostItem)
					parent = ((PostItem)item).Parent as MAPIFolder;
				else if (item is MailItem)
					parent = ((MailItem)item).Parent as MAPIFolder;
				if (parent == null || !IsUnderRoot(parent))
					news.MarkEntryIDDeleted(entryID, true);
			}
		}

		private void AddTree(MAPIFolder folder, string parentEID)
		{
			// The entry is registered and hooked before its children are visited, depth first, so
			// each child's ParentEID is an EntryID already in the table.
			FolderInfo info = new FolderInfo(this, folder, parentEID);
			folderInfos[info.EntryID] = info;
			info.AddFolderEvents();
			Folders folders = folder.Folders;
			for (MAPIFolder child = folders.GetFirst(); child != null; child = folders.GetNext())
			{
				AddTree(child, info.EntryID);
			}
		}

		private void RemoveTree(FolderInfo info)
		{
			info.RemoveFolderEvents();
			folderInfos.Remove(info.EntryID);
			// Each level scans the whole table for children, iterating a copy because the
			// recursion removes entries.
			foreach (FolderInfo child in new ArrayList(folderInfos.Values))
			{
				if (child.ParentEID == info.EntryID)
					RemoveTree(child);
			}
		}

		private void FindNewFolders(MAPIFolder folder, string parentEID, ArrayList raise)
		{
			Folders folders = folder.Folders;
			for (MAPIFolder child = folders.GetFirst(); child != null; child = folders.GetNext())
			{
				// Known children are searched further down. Unknown ones are added by AddTree with
				// their whole subtree and not searched again, so each gets one FolderCreated.
				if (folderInfos.ContainsKey(child.EntryID))
				{
					FindNewFolders(child, child.EntryID, raise);
				}
				else
				{
					AddTree(child, parentEID);
					raise.Add(new object[] {FolderCreated, Args(child.EntryID, parentEID, "", child.Name, "")});
				}
			}
		}

		private string GetPath(FolderInfo info)
		{
			string path = info.Name;
			FolderInfo parent = (FolderInfo)folderInfos[info.ParentEID];
			// The walk stops at the root, whose name is left out, or at a parent that is not in
			// the table.
			while (parent != null && parent.EntryID != rootEID)
			{
				path = parent.Name + Subscription.FOLDER_SEPARATOR + path;
				parent = (FolderInfo)folderInfos[parent.ParentEID];
			}
			return path;
		}

		private MAPIFolder GetFolder(string entryID)
		{
			try
			{
				// Any failure, such as a deleted or moved folder, gives null.
				return session.GetFolderFromID(entryID, storeID);
			}
			catch (System.Exception)
			{
				return null;
			}
		}

		private bool IsUnderRoot(MAPIFolder folder)
		{
			// A folder counts as under the root when it is the root or any ancestor is. A parent
			// that is not a MAPIFolder, such as the store at the top, or a failed call gives
			// false.
			while (folder != null)
			{
				try
				{
					if (folder.EntryID == rootEID)
						return true;
					folder = folder.Parent as MAPIFolder;
				}
				catch (System.Exception)
				{
					break;
				}
			}
			return false;
		}

		private static bool ReadItem(object item, out string entryID, out bool unRead)
		{
			entryID = null;
			unRead = false;
			if (item is PostItem)
			{
				entryID = ((PostItem)item).EntryID;
				unRead = ((PostItem)item).UnRead;
			}
			else if (item is MailItem)
			{
				entryID = ((MailItem)item).EntryID;
				unRead = ((MailItem)item).UnRead;
			}
			// Only PostItem and MailItem give an EntryID; anything else, or an empty ID, gives
			// false.
			return entryID != null && entryID != "";
		}

		private static FolderEventArgs Args(string folderEID, string parentEID, string oldParentEID, string folderName, string oldFolderName)
		{
			FolderEventArgs args = new FolderEventArgs();
			args.FolderEID = folderEID;
			args.ParentEID = parentEID;
			args.OldParentEID = oldParentEID;
			args.FolderName = folderName;
			args.OldFolderName = oldFolderName;
			return args;
		}

		private void Raise(FolderEventHandler handler, FolderEventArgs args)
		{
			if (handler == null)
				return;
			// An exception from a subscriber is logged and does not reach the Outlook event or the
			// loop that raised it; subscribers after it in the invocation list are not called.
			try
			{
				handler(this, args);
			}
			catch (System.Exception ex)
			{
				Logger.Log(Logger.Level.ERROR, "FolderMonitor: folder event handler failed: {0}", ex);
			}
		}
	}
}
