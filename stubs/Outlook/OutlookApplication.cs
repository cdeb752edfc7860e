// Stand-in for Outlook: the Application with its session (NameSpace) and explorer windows.
// A program playing Outlook (stubs/OutlookHost) or a test creates `new ApplicationClass()`, which opens
// the store in the user's profile, opens explorers with Explorers.Add(...).Display() and closes them
// with Explorer.Close().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

// The program playing Outlook drives the windows through the internal members.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OutlookHost")]

namespace Microsoft.Office.Interop.Outlook
{
	public class ApplicationClass : Application
	{
		internal readonly OutlookStore Store;
		private readonly NameSpaceImpl session;
		private readonly ExplorersImpl explorers;
		internal readonly COMAddInsImpl AddIns = new COMAddInsImpl();

		// Raised by Explorer.Display (the host opens the explorer's window).
		internal event EventHandler ExplorerDisplayed;

		public ApplicationClass() : this(OutlookStore.DefaultPath)
		{
		}

		internal ApplicationClass(string storePath)
		{
			session = new NameSpaceImpl(this);
			explorers = new ExplorersImpl(this);
			Store = new OutlookStore(storePath, this);
			MapiBridge.RegisterStore(Store);
		}

		public Explorer ActiveExplorer()
		{
			return explorers.Active;
		}

		public Explorers Explorers { get { return explorers; } }

		public NameSpace GetNamespace(string Type)
		{
			if (Type != "MAPI")
			{
				throw new COMException("Unknown namespace type: " + Type);
			}
			return session;
		}

		public NameSpace Session { get { return session; } }

		// A new unsaved item: a message is kept in Drafts when saved, a post goes to the current folder.
		public object CreateItem(OlItemType ItemType)
		{
			if (ItemType == OlItemType.olMailItem)
			{
				return Store.GetDefault(OlDefaultFolders.olFolderDrafts).NewItem(OlItemType.olMailItem);
			}
			ExplorerImpl exp = explorers.Active;
			StoreFolder folder = exp != null ? exp.Folder : Store.GetDefault(OlDefaultFolders.olFolderInbox);
			return folder.NewItem(OlItemType.olPostItem);
		}

		// Outlook 2003.
		public string Version { get { return "11.0.8169.0"; } }

		public COMAddIns COMAddIns { get { return AddIns; } }

		internal void OnExplorerDisplayed(ExplorerImpl e)
		{
			EventHandler h = ExplorerDisplayed;
			if (h != null)
			{
				h(e, EventArgs.Empty);
			}
		}

		// Outlook's exit: the store is written out.
		internal void Quit()
		{
			Store.Save();
		}
	}

	internal sealed class NameSpaceImpl : NameSpace
	{
		private readonly ApplicationClass app;

		internal NameSpaceImpl(ApplicationClass app)
		{
			this.app = app;
		}

		private void CheckStore(object storeId)
		{
			string s = storeId as string;
			if (s != null && s.Length > 0 && string.Compare(s, app.Store.StoreID, StringComparison.OrdinalIgnoreCase) != 0)
			{
				throw OutlookStore.NotFound();
			}
		}

		public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore)
		{
			CheckStore(EntryIDStore);
			StoreFolder f = app.Store.FindFolder(EntryIDFolder);
			if (f == null)
			{
				throw OutlookStore.NotFound();
			}
			return f;
		}

		public object GetItemFromID(string EntryIDItem, object EntryIDStore)
		{
			CheckStore(EntryIDStore);
			StoreItem i = app.Store.FindItem(EntryIDItem);
			if (i == null)
			{
				throw OutlookStore.NotFound();
			}
			return i;
		}

		public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
		{
			return app.Store.GetDefault(FolderType);
		}

		// Outlook's Select Folder dialog; null when the user cancels.
		public MAPIFolder PickFolder()
		{
			using (FolderPickerForm form = new FolderPickerForm(app.Store))
			{
				return form.ShowDialog() == System.Windows.Forms.DialogResult.OK ? form.Picked : null;
			}
		}

		// There is no server to lose: the personal store is always online.
		public bool Offline { get { return false; } }

		public Folders Folders { get { return new FoldersImpl(app.Store, null); } }
	}

	internal sealed class ExplorersImpl : Explorers
	{
		private readonly ApplicationClass app;
		private readonly List<ExplorerImpl> list = new List<ExplorerImpl>();
		private ExplorersEvents_NewExplorerEventHandler newExplorer;

		internal ExplorersImpl(ApplicationClass app)
		{
			this.app = app;
		}

		public int Count
		{
			get { lock (list) return list.Count; }
		}

		// The explorer the user worked in last.
		internal ExplorerImpl Active
		{
			get
			{
				lock (list)
				{
					ExplorerImpl best = null;
					foreach (ExplorerImpl e in list)
					{
						if (best == null || e.LastActivated >= best.LastActivated)
						{
							best = e;
						}
					}
					return best;
				}
			}
		}

		public Explorer Add(object Folder, OlFolderDisplayMode DisplayMode)
		{
			StoreFolder folder = Folder as StoreFolder;
			if (folder == null)
			{
				folder = app.Store.GetDefault(OlDefaultFolders.olFolderInbox);
			}
			ExplorerImpl e = new ExplorerImpl(app, folder);
			lock (list)
			{
				list.Add(e);
			}
			OutlookStore.Raise(newExplorer, e);
			return e;
		}

		internal void Remove(ExplorerImpl e)
		{
			lock (list)
			{
				list.Remove(e);
			}
		}

		public event ExplorersEvents_NewExplorerEventHandler NewExplorer
		{
			add { newExplorer += value; }
			remove { newExplorer -= value; }
		}
	}

	internal sealed class ExplorerImpl : Explorer
	{
		private static long activations;
		private readonly ApplicationClass app;
		private readonly CommandBarsImpl commandBars = new CommandBarsImpl();
		private ExplorerEvents_10_CloseEventHandler closeEvent;
		private ArrayList selection = new ArrayList();
		internal StoreFolder Folder;
		internal long LastActivated;
		internal bool IsClosed;

		// Raised after Close (the host closes the window).
		internal event EventHandler Closed;
		// Raised when the current folder changes.
		internal event EventHandler FolderSwitched;

		internal ExplorerImpl(ApplicationClass app, StoreFolder folder)
		{
			this.app = app;
			Folder = folder;
			Activate();
		}

		internal CommandBarsImpl Bars { get { return commandBars; } }

		public CommandBars CommandBars { get { return commandBars; } }

		public Selection Selection
		{
			get
			{
				lock (this) return new SelectionImpl(new ArrayList(selection));
			}
		}

		public MAPIFolder CurrentFolder { get { return Folder; } }

		internal void Activate()
		{
			LastActivated = System.Threading.Interlocked.Increment(ref activations);
		}

		internal void SetSelection(ICollection items)
		{
			lock (this) selection = new ArrayList(items);
		}

		internal void SetCurrentFolder(StoreFolder folder)
		{
			Folder = folder;
			SetSelection(new object[0]);
			EventHandler h = FolderSwitched;
			if (h != null)
			{
				h(this, EventArgs.Empty);
			}
		}

		public void Display()
		{
			app.OnExplorerDisplayed(this);
		}

		// Closes the window: the Close event goes out while the explorer is still counted.
		public void Close()
		{
			if (IsClosed)
			{
				return;
			}
			IsClosed = true;
			OutlookStore.Raise(closeEvent);
			((ExplorersImpl)app.Explorers).Remove(this);
			EventHandler h = Closed;
			if (h != null)
			{
				h(this, EventArgs.Empty);
			}
		}

		event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close
		{
			add { closeEvent += value; }
			remove { closeEvent -= value; }
		}
	}

	internal sealed class SelectionImpl : Selection
	{
		private readonly ArrayList items;

		internal SelectionImpl(ArrayList items)
		{
			this.items = items;
		}

		public int Count { get { return items.Count; } }

		public object this[object Index]
		{
			get
			{
				int n = Convert.ToInt32(Index);
				if (n < 1 || n > items.Count)
				{
					throw new IndexOutOfRangeException("Array index out of bounds.");
				}
				return items[n - 1];
			}
		}
	}
}
