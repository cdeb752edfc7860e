/*
 * Plays Outlook's start-up and shutdown against the Connect class, and provides static helpers
 * that other tests reuse: an RSS builder, a message pump with a deadline, and a recursive folder
 * search. Start makes a uniquely named news folder under the Inbox and points ConfigInfo at it. It
 * registers the add-in's COM entry through reflection and calls OnConnection, OnAddInsUpdate and
 * OnStartupComplete in that order, while a timer accepts the welcome wizard. The test then
 * subscribes to a locally served feed, drives the toolbar, and removes every subscription before
 * Stop disconnects the add-in.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using Exception = System.Exception;

namespace GarbeBex.Tests
{
	public class ConnectTests
	{
		/// <summary>
		/// Each item gets a unique guid built from the title and its index. The day in pubDate is a
		/// literal 0 followed by the index, so it is two digits only for 1 to 9; item 3 gets "Mon,
		/// 03 Jan 2024".
		/// </summary>
		internal static byte[] Rss(string title, int items)
		{
			StringBuilder sb = new StringBuilder("<?xml version='1.0'?><rss version='2.0'><channel><title>" + title + "</title><link>http://example.org/</link><description>d</description>");
			for (int i = 1; i <= items; i++)
			{
				sb.Append("<item><title>" + title + " entry " + i + "</title><link>http://example.org/" + title + "/" + i + "</link><guid>" + title + "-" + i + "</guid><description>body " + i + "</description><pubDate>Mon, 0" + i + " Jan 2024 10:00:00 GMT</pubDate></item>");
			}
			return Encoding.UTF8.GetBytes(sb.Append("</channel></rss>").ToString());
		}

		// Runs the UI thread's messages until the condition holds: the retrieve threads call the
		// add-in's form on this thread.
		internal static void PumpUntil(Func<bool> condition, int seconds)
		{
			// The deadline is checked before each round, so a condition still false after the
			// given seconds fails the test with "timed out". DoEvents runs the queued UI work, and
			// the 20 ms sleep keeps the loop from spinning.
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		internal static MAPIFolder FindFolder(MAPIFolder parent, string name)
		{
			Folders folders = parent.Folders;
			// Depth-first: each child is checked by name before its own subfolders, so the first
			// match in that order wins, and null means no folder at any depth has the name.
			for (MAPIFolder f = folders.GetFirst(); f != null; f = folders.GetNext())
			{
				if (f.Name == name)
					return f;
				MAPIFolder inner = FindFolder(f, name);
				if (inner != null)
					return inner;
			}
			return null;
		}

		internal static int ItemCount(MAPIFolder newsFolder, string feedTitle)
		{
			MAPIFolder f = FindFolder(newsFolder, feedTitle);
			// A feed whose folder does not exist yet counts as 0 items, so a wait on a count also
			// waits for the folder to appear.
			return f == null ? 0 : f.Items.Count;
		}

		// Outlook's start with a news folder set up: the add-in is unlicensed (the licence server
		// stand-in refuses), so the welcome wizard comes up on start; it is finished with OK.
		internal static Connect Start(ApplicationClass app, out MAPIFolder newsFolder, out int wizards)
		{
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			// The GUID keeps each run's news folder separate in the shared store.
			newsFolder = inbox.Folders.Add("News " + Guid.NewGuid().ToString("N"), Type.Missing);
			ConfigInfo.NewsFolderEntryID = newsFolder.EntryID;
			ConfigInfo.NewsFolderStoreID = newsFolder.StoreID;
			ConfigInfo.AlwaysCheckFeedPrefix = true;

			int shown = 0;
			// A WinForms timer ticks on this thread, so it fires only while start-up code pumps
			// messages, such as while the wizard is up. The DialogResult it sets ends the wizard.
			System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
			closer.Interval = 100;
			closer.Tick += delegate
			{
				foreach (Form form in System.Windows.Forms.Application.OpenForms)
				{
					if (form is GarbeBex.WelcomeWizard.WelcomeWizardForm && form.Visible)
					{
						// Each accepted wizard is counted so the test can check how many came up;
						// the return handles at most one form per tick.
						shown++;
						form.DialogResult = DialogResult.OK;
						return;
					}
				}
			};
			closer.Start();
			try
			{
				app.Explorers.Add(inbox, OlFolderDisplayMode.olFolderDisplayNormal);
				// the add-in's entry in Outlook's COM add-in list, as the host program makes it
				object addIns = typeof(ApplicationClass).GetField("AddIns", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
				object entry = addIns.GetType().GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(addIns, new object[] { "GarbeBex.Connect", "GarbeBex" });
				Connect connect = new Connect();
				IDTExtensibility2 addIn = connect;
				Array custom = new object[0];
				addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, entry, ref custom);
				addIn.OnAddInsUpdate(ref custom);
				addIn.OnStartupComplete(ref custom);
				wizards = shown;
				return connect;
			}
			finally
			{
				// Disposing the timer in finally stops it even when start-up throws, so it cannot
				// close a dialog belonging to a later test.
				closer.Dispose();
			}
		}

		internal static void Stop(Connect connect)
		{
			// Same order as the host program at shutdown: OnBeginShutdown first, then
			// OnDisconnection with ext_dm_HostShutdown.
			Array custom = new object[0];
			((IDTExtensibility2)connect).OnBeginShutdown(ref custom);
			((IDTExtensibility2)connect).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		[Fact]
		public void OutlookLoadsTheAddInAndGetNewsRetrieves()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				server.On("/news.xml", "application/rss+xml", Rss("Loaded", 1));
				ApplicationClass app = new ApplicationClass();
				MAPIFolder newsFolder;
				int wizards;
				Connect connect = Start(app, out newsFolder, out wizards);
				try
				{
					// The timer accepted exactly one welcome wizard during start-up.
					Assert.Equal(1, wizards);
					// the news page reaches the add-in through its COM add-in entry
					object progId = "GarbeBex.Connect";
					Assert.Same(connect, app.COMAddIns.Item(ref progId).Object);
					// feed: links open NGFeedExt.exe beside the add-in
					using (Microsoft.Win32.RegistryKey command = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\feed\shell\open\command"))
						Assert.Equal(NGUtils.GetAssemblyDir() + "NGFeedExt.exe %1", command.GetValue(null));
					Explorer explorer = app.ActiveExplorer();
					CommandBar bar = explorer.CommandBars[Connect.APP_NAME];
					// The add-in's toolbar is expected to hold 12 controls; any change to the
					// toolbar must change this count.
					Assert.Equal(12, bar.Controls.Count);
					// the wizard's first retrieve is over
					PumpUntil(() => !NewsProcessor.IsRetrieving(), 60);
					// feed: addresses as NGFeedExt.exe passes them on
					Assert.Equal("Subscribed to Loaded.", connect.AddSubscription("feed:" + server.BaseUrl + "news.xml"));
					// Both conditions are needed, because the count alone can be reached while a
					// retrieve is still running and writing to the store.
					PumpUntil(() => ItemCount(newsFolder, "Loaded") == 1 && !NewsProcessor.IsRetrieving(), 60);

					// Serving three items and then pressing Get News checks that a manual retrieve
					// adds the two new entries next to the first, whose guid is unchanged.
					server.On("/news.xml", "application/rss+xml", Rss("Loaded", 3));
					bar.Controls["Get News"].Execute();
					PumpUntil(() => ItemCount(newsFolder, "Loaded") == 3 && !NewsProcessor.IsRetrieving(), 60);

					// a second explorer gets its own toolbar, wired the same way
					Explorer second = app.Explorers.Add(newsFolder, OlFolderDisplayMode.olFolderDisplayNormal);
					CommandBarButton debug = (CommandBarButton)second.CommandBars[Connect.APP_NAME].Controls["Debug"];
					bool before = ConfigInfo.DebugMode;
					debug.Execute();
					// Each press toggles DebugMode, and the button's state follows it. Two presses
					// leave the setting as it was for later tests.
					Assert.Equal(!before, ConfigInfo.DebugMode);
					Assert.Equal(ConfigInfo.DebugMode ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp, debug.State);
					debug.Execute();
					Assert.Equal(before, ConfigInfo.DebugMode);

					// Removing every subscription and writing the OPML file leaves the shared
					// subscription list empty for later runs.
					foreach (GarbeBex.Aggregator.Subscription s in connect.news.GetCompleteSubscriptionList())
						connect.news.Remove(s, false);
					connect.news.WriteToOPML();
				}
				finally
				{
					// Stop runs even when an assertion fails, so the add-in never stays connected.
					Stop(connect);
				}
			}
		}
	}
}
