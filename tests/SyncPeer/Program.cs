// Test helper for SyncTests (no stand-in): one user's profile of the add-in (its own HOME: registry,
// data folder and Outlook store), joined as Connect.StartGarbeBex joins it, and driven one command per
// line on stdin; each answer is one line on stdout starting with ">> ok" or ">> error".
// Commands (tab-separated): setup BASEURL USER PASSWORD MACHINE SYNC(true|false) | add URL | retrieve
// | tree | posts PATH | read PATH SUBJECT | deletepost PATH SUBJECT | syncreadstates | newfolder PARENTPATH NAME
// | move PATH PARENTPATH | rename PATH NAME | delete PATH | remove URL | subs | quit.  PATH: folder names under the news folder, '/'.
// With SYNCPEER_DEBUG set the log (GarbeBex.log in the data folder) has the SOAP messages.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GarbeBex;
using GarbeBex.Aggregator;
using MapiHelp;
using Microsoft.Office.Interop.Outlook;

namespace SyncPeer
{
	static class Program
	{
		static ApplicationClass app;
		static MAPIFolder newsFolder;
		static SubscriptionManager news;
		static PostManager postManager;
		static Connect connect;
		static Form1 form;

		[STAThread]
		static int Main()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				string[] a = line.Split('\t');
				if (a[0] == "quit")
					break;
				string answer;
				try
				{
					answer = "ok " + Run(a);
				}
				catch (System.Exception e)
				{
					answer = "error " + e.ToString().Replace('\n', ' ').Replace('\r', ' ');
				}
				Console.Out.WriteLine(">> " + answer);
				Console.Out.Flush();
			}
			if (news != null)
				OnUi(delegate { news.Shutdown(); return ""; });
			return 0;
		}

		static string Run(string[] a)
		{
			switch (a[0])
			{
				case "setup":
					return Setup(a[1], a[2], a[3], a[4], Boolean.Parse(a[5]));
				case "retrieve":
					Retrieve();
					return "";
				case "syncreadstates":
					// from a thread other than the UI thread, as the news page calls it
					connect.SyncReadStates();
					return "";
			}
			return OnUi(delegate
			{
				switch (a[0])
				{
					case "add":
						return Add(a[1]);
					case "tree":
						return String.Join("|", Tree(newsFolder, "").ToArray());
					case "posts":
						return Posts(Find(a[1]));
					case "read":
						connect.MarkPostRead(newsFolder.StoreID, Post(Find(a[1]), a[2]).EntryID);
						return "";
					case "deletepost":
						connect.DeletePost(newsFolder.StoreID, Post(Find(a[1]), a[2]).EntryID);
						return "";
					case "newfolder":
						Find(a[1]).Folders.Add(a[2], OlItemType.olPostItem);
						return "";
					case "move":
						Find(a[1]).MoveTo(Find(a[2]));
						return "";
					case "subs":
						List<string> subs = new List<string>();
						foreach (Subscription sub in news.localSubscriptionList)
							subs.Add(sub.title + (sub.IsPrivate ? " (private)" : ""));
						subs.Sort(StringComparer.Ordinal);
						return String.Join("|", subs.ToArray());
					case "remove":
						foreach (Subscription sub in news.localSubscriptionList)
							if (sub.url == a[1])
								news.Remove(sub);
						news.WriteToOPML();
						return "";
					case "delete":
						Find(a[1]).Delete();
						return "";
					case "rename":
						Find(a[1]).Name = a[2];
						return "";
				}
				throw new ArgumentException("unknown command " + a[0]);
			});
		}

		static string OnUi(Func<string> f)
		{
			return form == null ? f() : (string)form.Invoke(f);
		}

		// the account, the machine and a news folder, then the classes as Connect.StartGarbeBex and
		// InitPostManager join them, with Connect.SyncForm on a thread of its own with a message loop
		static string Setup(string baseUrl, string user, string password, string machine, bool sync)
		{
			ConfigInfo.NORLAZAUsername = user;
			ConfigInfo.NORLAZAPassword = password;
			Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME).SetValue("NORLAZABaseURL", baseUrl);
			Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME).SetValue("NORLAZASyncURL", baseUrl + "ngws/svc/Subscription.asmx");
			ConfigInfo.NORLAZASyncMachineID = machine;
			ConfigInfo.NORLAZASyncSubscriptions = sync;
			// no message boxes
			ConfigInfo.DebugMode = false;
			if (Environment.GetEnvironmentVariable("SYNCPEER_DEBUG") != null)
				GarbeBex.Util.Logger.SetThreshold(GarbeBex.Util.Logger.Level.DEBUG);

			app = new ApplicationClass();
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			newsFolder = inbox.Folders.Add("News", OlItemType.olPostItem);
			ConfigInfo.NewsFolderStoreID = newsFolder.StoreID;
			ConfigInfo.NewsFolderEntryID = newsFolder.EntryID;
			// the window the user works in (Outlook runs the add-in with one)
			app.Explorers.Add(newsFolder, OlFolderDisplayMode.olFolderDisplayNormal);

			news = SubscriptionManager.CreateFromInitFile();
			SyncData syncData = new SyncData();
			news.SetSyncData(syncData);
			connect = new Connect();
			MapiHelper mapi = new MapiHelper();
			mapi.Init();
			typeof(Connect).GetField("_mapiHelp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connect, mapi);
			postManager = new PostManager(app, connect);
			connect.postManager = postManager;
			connect.news = news;
			connect.syncData = syncData;
			FolderMonitor folderMonitor = new FolderMonitor(connect, news, syncData.folderSyncData);
			connect.folderMonitor = folderMonitor;
			if (!postManager.Init(folderMonitor, syncData))
				throw new InvalidOperationException("PostManager.Init failed");

			ManualResetEvent ready = new ManualResetEvent(false);
			Thread ui = new Thread(() => { form = new Form1(postManager); ready.Set(); System.Windows.Forms.Application.Run(); });
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			ready.WaitOne();
			Connect.SyncForm = form;
			return "";
		}

		// as the feed wizard's OK (Connect.AddWizardFeeds) adds a feed of the account
		static string Add(string url)
		{
			Subscription sub = Subscription.Discover(url, Subscription.CredentialMode.NORLAZA, "", "", "");
			if (sub.status != Subscription.State.Succeeded)
				throw new InvalidOperationException("discovery failed: " + sub.status);
			sub.AutoFolderName = true;
			sub.FolderName = "";
			news.Add(sub, false);
			news.WriteToOPML(true, true);
			return sub.Id.ToString();
		}

		static void Retrieve()
		{
			NewsProcessor np = new NewsProcessor(postManager, news);
			ManualResetEvent ended = new ManualResetEvent(false);
			np.OnEndRetrieve += (s, e) => ended.Set();
			np.StartRetrieve(NewsProcessor.RetrieveMode.All);
			if (!ended.WaitOne(120000))
				throw new TimeoutException("retrieve did not end");
			while (NewsProcessor.IsRetrieving())
				Thread.Sleep(20);
		}

		static List<string> Tree(MAPIFolder folder, string path)
		{
			List<string> result = new List<string>();
			Folders folders = folder.Folders;
			for (MAPIFolder f = folders.GetFirst(); f != null; f = folders.GetNext())
			{
				result.Add(path + f.Name);
				result.AddRange(Tree(f, path + f.Name + "/"));
			}
			result.Sort(StringComparer.Ordinal);
			return result;
		}

		static MAPIFolder Find(string path)
		{
			MAPIFolder folder = newsFolder;
			foreach (string name in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				MAPIFolder next = null;
				Folders folders = folder.Folders;
				for (MAPIFolder f = folders.GetFirst(); f != null; f = folders.GetNext())
					if (f.Name == name)
						next = f;
				if (next == null)
					throw new ArgumentException("no folder " + path);
				folder = next;
			}
			return folder;
		}

		static PostItem Post(MAPIFolder folder, string subject)
		{
			Items items = folder.Items;
			for (object i = items.GetFirst(); i != null; i = items.GetNext())
				if (((PostItem)i).Subject == subject)
					return (PostItem)i;
			throw new ArgumentException("no post " + subject);
		}

		// subject=read|unread;...
		static string Posts(MAPIFolder folder)
		{
			List<string> result = new List<string>();
			Items items = folder.Items;
			for (object i = items.GetFirst(); i != null; i = items.GetNext())
				result.Add(((PostItem)i).Subject + "=" + (((PostItem)i).UnRead ? "unread" : "read"));
			result.Sort(StringComparer.Ordinal);
			return String.Join(";", result.ToArray());
		}
	}
}
