/*
 * Drives the add-in's Subscriptions dialog and the dialogs it opens the way a user would, against
 * an Outlook object model and local HTTP feeds. Each step for a dialog is queued first with
 * Ui.Top, Ui.Message or Ui.Until and takes effect during the next ui.Run, which opens the dialog
 * or runs the add-in call. Results are then checked in the news folders, the dialog's list and the
 * saved OPML. The first test adds, edits, maps columns, deletes, imports and reopens. The second
 * works with sync settings and puts back the registry values, files and the stylesheet directory
 * it changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using GarbeBex.Aggregator;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;
using static GarbeBex.Tests.Ui;
using Exception = System.Exception;
using Application = System.Windows.Forms.Application;

namespace GarbeBex.Tests
{
	public class SubscriptionsDialogTests : IClassFixture<NorlazaServer>
	{
		/// <summary>
		/// The feeds declare this namespace, and the column mapping binds the prefix m to it, so
		/// the Mood column can read m:mood.
		/// </summary>
		private const string MoodNs = "urn:test:mood";

		/// <summary>
		/// The fixture is taken only so that the NORLAZA server runs and the NORLAZA URL settings
		/// point at it for this class; the argument is not used.
		/// </summary>
		public SubscriptionsDialogTests(NorlazaServer norlaza)
		{
		}

		/// <summary>
		/// Builds an RSS 2.0 feed with one item for each name. Rss("Feed A", "A1") gives one item
		/// titled A1 with guid urn:Feed A:A1 and m:mood "happy A1".
		/// </summary>
		private static byte[] Rss(string title, params string[] items)
		{
			StringBuilder sb = new StringBuilder();
			// The title and item names go into the XML as they are, so they must contain no markup
			// characters.
			sb.Append("<?xml version='1.0'?><rss version='2.0' xmlns:m='" + MoodNs + "'><channel><title>" + title + "</title><link>http://example.com/</link><description>d</description>");
			foreach (string item in items)
				sb.Append("<item><title>" + item + "</title><link>http://example.com/" + item + "</link><guid>urn:" + title + ":" + item + "</guid><description>About " + item + "</description><m:mood>happy " + item + "</m:mood></item>");
			sb.Append("</channel></rss>");
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		// The program's Subscriptions button, with the dialogs driven the way a user would.
		[Fact]
		public void SubscriptionsButtonAddsEditsMapsDeletesAndImports()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				string[] moodItems = { "One", "Two" };
				// The page links its feed only through a relative alternate link, so adding by the
				// page's address has to find moods.xml from it.
				server.On("/page.html", "text/html", Encoding.UTF8.GetBytes("<html><head><title>Moods</title><link rel=\"alternate\" type=\"application/rss+xml\" title=\"RSS\" href=\"moods.xml\"></head><body>Moods</body></html>"));
				// The handler reads moodItems each time it is called, so assigning a new array
				// later changes what the next retrieve sees.
				server.On("/moods.xml", (req, res) => { byte[] b = Rss("Moods", moodItems); res.ContentType = "text/xml"; res.OutputStream.Write(b, 0, b.Length); });
				// A page with no feed link, used later to get the could-not-be-loaded message.
				server.On("/plain.html", "text/html", Encoding.UTF8.GetBytes("<html><head><title>Nothing</title></head><body>No feed here</body></html>"));
				server.On("/a.xml", "text/xml", Rss("Feed A", "A1"));
				server.On("/b.xml", "text/xml", Rss("Feed B", "B1"));
				server.On("/c.xml", "text/xml", Rss("Feed C", "C1"));
				// the retrieve after the add (the second request) waits until the test lets it go
				ManualResetEvent retrieveD = new ManualResetEvent(false);
				// The first request for d.xml is the add dialog reading the feed; from the second
				// on, the handler blocks until retrieveD is set or 60 seconds pass.
				int requestsD = 0;
				server.On("/d.xml", (req, res) => { if (Interlocked.Increment(ref requestsD) > 1) retrieveD.WaitOne(60000); byte[] b = Rss("Feed D", "D1"); res.ContentType = "text/xml"; res.OutputStream.Write(b, 0, b.Length); });
				// A temporary OPML file named by a new GUID, holding two feeds to import; it is
				// deleted in the finally block.
				string opml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".opml");
				File.WriteAllText(opml, "<?xml version='1.0'?><opml version='1.1'><head><title>two</title></head><body>"
					+ "<outline text='Feed A' type='rss' xmlUrl='" + server.BaseUrl + "a.xml'/>"
					+ "<outline text='Feed B' type='rss' xmlUrl='" + server.BaseUrl + "b.xml'/></body></opml>");

				// An explorer must be displayed so that ActiveExplorer returns one, whose command
				// bars FindButton searches later.
				ApplicationClass app = new ApplicationClass();
				app.Explorers.Add(app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox), OlFolderDisplayMode.olFolderDisplayNormal).Display();
				Connect addIn = new Connect();
				Ui ui = new Ui();
				try
				{
					// The column mapping: namespace prefix m, column Mood from the item's m:mood.
					ui.Top("ColMappingDlg", f => Click(f, "btnAddNamespace"));
					ui.Top("EditNamespace", f => { Set(f, "txtPrefix", "m"); Set(f, "txtURI", MoodNs); Click(f, "btnOk"); });
					ui.Top("ColMappingDlg", f => Click(f, "btnAddColumn"));
					ui.Top("EditColumnDlg", f => { Set(f, "txtName", "Mood"); Set(f, "txtXPath", "originalItem/*/m:mood"); Click(f, "btnOk"); });
					ui.Top("ColMappingDlg", f => Click(f, "btnOk"));
					// Runs the queued column-mapping steps: add prefix m, add column Mood, then
					// OK.
					ui.Run(delegate { using (ColMappingDlg dlg = new ColMappingDlg()) dlg.ShowDialog(); });

					// Start-up: the welcome wizard (shown while there is no licence) gets a new news
					// folder and no account.
					ui.Top("WelcomeWizardForm", f => Click(Get<Control>(f, "wwFolderPage"), "btnFolder"));
					ui.Top("FolderPickerForm", f => PickNewFolder(f, null, "News"));
					ui.Top("WelcomeWizardForm", f => Click(f, "btnWizardNext"));
					ui.Top("WelcomeWizardForm", f => Get<Control>(f, "wwNorlazaPage").Visible, f => { Get<RadioButton>(Get<Control>(f, "wwNorlazaPage"), "radNoAccount").Checked = true; Click(f, "btnWizardNext"); });
					ui.Top("WelcomeWizardForm", f => Get<Control>(f, "wwWorkingPage").Visible, f => Click(f, "btnWizardFinish"));
					ui.Run(delegate
					{
						Array custom = new object[0];
						// The add-in instance is passed as null, where the program playing Outlook
						// passes a registered COM add-in entry.
						addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
						addIn.OnAddInsUpdate(ref custom);
						addIn.OnStartupComplete(ref custom);
					});
					CommandBarButton subscriptionsButton = FindButton(app, "Subscriptions");
					// The wizard's first retrieve ends before the user goes on (one retrieve runs at a time).
					DateTime until = DateTime.Now.AddMinutes(1);
					while (NewsProcessor.IsRetrieving() && DateTime.Now < until)
					{
						Application.DoEvents();
						System.Threading.Thread.Sleep(50);
					}

					ListView list = null;
					// Add by the web page's address: the feed is found, subscribed and retrieved.
					// a copied address takes the place of the box's starting http://
					ui.Top("Subscriptions", f => { list = Get<ListView>(f, "lstSubscriptions"); Clipboard.SetText(server.BaseUrl + "copied.xml"); Menu(f, "mnuAddFeed"); });
					ui.Top("AddSubscription", f => { Assert.Equal(server.BaseUrl + "copied.xml", Get<TextBox>(f, "txtUrl").Text); Set(f, "txtUrl", server.BaseUrl + "page.html"); Get<RadioButton>(f, "chkAuto").Checked = true; Click(f, "btnOk"); });
					// The two items One and Two arrive as posts in the Moods folder.
					ui.Until(() => Posts(app, "Moods").Count == 2);
					ui.Top("Subscriptions", f =>
					{
						Assert.Single(list.Items);
						Assert.Equal("Moods", list.Items[0].Text);
						Assert.Equal(server.BaseUrl + "moods.xml", list.Items[0].SubItems[1].Text);
						PostItem post = Posts(app, "Moods").Find(p => p.Subject == "Two");
						// The Mood user property holds the text the mapping's XPath took from the
						// item's m:mood.
						Assert.Equal("happy Two", post.UserProperties["Mood"].Value);
						// Edit: the feed goes into a folder of its own under the news folder.
						list.Items[0].Selected = true;
						Click(f, "btnEdit");
					});
					ui.Top("EditSubscription", f => Click(f, "btnChooseFolder"));
					ui.Top("FolderPickerForm", f => { PickNewFolder(f, NewsFolder(app).Name, "Moved"); });
					// the picker opened again and cancelled: the folder picked stays
					ui.Top("EditSubscription", f => Click(f, "btnChooseFolder"));
					// Cancel is clicked through BeginInvoke, so the click runs from the form's
					// message queue after this callback returns.
					ui.Top("FolderPickerForm", f => f.BeginInvoke((Action) delegate { ButtonText(f, "Cancel").PerformClick(); }));
					// an interval that is no number: the message, and the dialog stays open with the edits
					ui.Top("EditSubscription", f => { Get<CheckBox>(f, "chkInterval").Checked = true; Set(f, "txtInterval", "abc"); Click(f, "btnOk"); });
					// The message box about the interval is answered with OK, and the next step
					// expects the edit dialog to be open still.
					ui.Message(text => Assert.Contains("whole number of minutes", text), DialogResult.OK);
					ui.Top("EditSubscription", f =>
					{
						Assert.Equal("Moved", Get<TextBox>(f, "txtFolderName").Text);
						Set(f, "txtInterval", "30");
						Click(f, "btnOk");
					});
					ui.Top("Subscriptions", f =>
					{
						Assert.Equal("Moved", list.Items[0].SubItems[2].Text);
						// The subscription now points at the Moved folder's entry ID and no longer
						// at the Moods folder.
						Assert.Equal(ConnectTests.FindFolder(NewsFolder(app), "Moved").EntryID, ((Subscription) list.Items[0].Tag).LocalFolderEID);
						// A third item is added; only Three is new, so the retrieve into Moved
						// brings one post.
						moodItems = new string[] { "One", "Two", "Three" };
						list.Items[0].Selected = true;
						Click(f, "btnRetrieve");
					});
					ui.Until(() => Posts(app, "Moved").Count == 1);
					ui.Top("Subscriptions", f =>
					{
						Assert.Equal("Three", Posts(app, "Moved")[0].Subject);
						Assert.Equal("happy Three", Posts(app, "Moved")[0].UserProperties["Mood"].Value);
						// Delete, keeping the folder.
						list.Items[0].Selected = true;
						Click(f, "btnDelete");
					});
					// Two questions follow the delete: Yes confirms it, and No answers the
					// question about the folder that no subscription uses, which keeps the folder.
					ui.Message(text => Assert.Contains("Delete the selected subscription", text), DialogResult.Yes);
					ui.Message(text => Assert.Contains("No subscription uses the folder", text), DialogResult.No);
					ui.Top("Subscriptions", f =>
					{
						Assert.Empty(list.Items);
						Click(f, "btnImport");
					});
					// Import an OPML file with two feeds.
					ui.Top("ImportSubs", f => { Set(f, "txtFile", opml); Click(f, "btnOk"); });
					ui.Top("Subscriptions", f =>
					{
						Assert.Equal(2, list.Items.Count);
						Assert.Equal("Feed A", list.Items[0].Text);
						Assert.Equal("Feed B", list.Items[1].Text);
						list.Items[0].Selected = true;
						Click(f, "btnEdit");
					});
					// Edit: a folder picked, then the news folder itself chosen: that is where it goes.
					ui.Top("EditSubscription", f => Click(f, "btnChooseFolder"));
					ui.Top("FolderPickerForm", f => PickNewFolder(f, NewsFolder(app).Name, "Elsewhere"));
					// Choosing the base option after a folder was picked sends the feed to the
					// news folder itself.
					ui.Top("EditSubscription", f => { Get<RadioButton>(f, "chkBase").Checked = true; Click(f, "btnOk"); });
					ui.Top("Subscriptions", f =>
					{
						Assert.Equal(ConfigInfo.NewsFolderEntryID, ((Subscription) list.Items[0].Tag).LocalFolderEID);
						Menu(f, "mnuAddFeed");
					});
					// Add into a folder named, none picked: the folder is made.
					ui.Top("AddSubscription", f =>
					{
						Set(f, "txtUrl", server.BaseUrl + "c.xml");
						Get<RadioButton>(f, "chkSpecific").Checked = true;
						Set(f, "txtFolderName", "Typed");
						Click(f, "btnOk");
					});
					// A folder that was named but not picked is made when the feed is added, and
					// it gets the one post.
					ui.Until(() => Posts(app, "Typed").Count == 1);
					ui.Top("Subscriptions", f => Menu(f, "mnuAddFeed"));
					// Add into a folder picked, the picker opened again and cancelled: the folder picked stays.
					ui.Top("AddSubscription", f =>
					{
						Set(f, "txtUrl", server.BaseUrl + "d.xml");
						// The folder tab has to be selected before its controls are used.
						Get<TabControl>(f, "tabControl1").SelectedTab = Get<TabPage>(f, "tabPageFolder");
						Click(f, "btnChooseFolder");
					});
					ui.Top("FolderPickerForm", f => PickNewFolder(f, NewsFolder(app).Name, "Picked"));
					ui.Top("AddSubscription", f => Click(f, "btnChooseFolder"));
					ui.Top("FolderPickerForm", f => f.BeginInvoke((Action) delegate { ButtonText(f, "Cancel").PerformClick(); }));
					ui.Top("AddSubscription", f => Click(f, "btnOk"));
					// This step waits until the fourth subscription is listed; the d.xml retrieve
					// is still blocked, and setting retrieveD lets it go on.
					ui.Top("Subscriptions", f => list.Items.Count == 4, f =>
					{
						Assert.Equal(ConnectTests.FindFolder(NewsFolder(app), "Picked").EntryID, ((Subscription) list.Items[3].Tag).LocalFolderEID);
						retrieveD.Set();
					});
					ui.Until(() => Posts(app, "Picked").Count == 1);
					ui.Top("Subscriptions", f => Menu(f, "mnuAddFeed"));
					// A page without a feed: the message, and nothing added.
					ui.Top("AddSubscription", f => { Set(f, "txtUrl", server.BaseUrl + "plain.html"); Click(f, "btnOk"); });
					// The page has no feed, so the add is refused, and Cancel closes the dialog
					// with nothing added.
					ui.Message(text => Assert.Contains("could not be loaded", text), DialogResult.OK);
					ui.Top("AddSubscription", f => Click(f, "btnCancel"));
					ui.Top("Subscriptions", f =>
					{
						Assert.Equal(4, list.Items.Count);
						// The size is set before closing so that the reopened dialog can be
						// checked for the same size.
						f.Size = new System.Drawing.Size(600, 400);
						Click(f, "btnClose");
					});
					// Runs everything queued since the start-up run: the button opens the
					// Subscriptions dialog.
					ui.Run(delegate { subscriptionsButton.Execute(); });
					// reopened, it has the size it was closed with
					ui.Top("Subscriptions", f => { Assert.Equal(new System.Drawing.Size(600, 400), f.Size); Click(f, "btnClose"); });
					ui.Run(delegate { subscriptionsButton.Execute(); });

					// The saved subscription file keeps the imported feeds, while moods.xml
					// (deleted) and plain.html (never added) are gone from it.
					string saved = File.ReadAllText(Path.Combine(NGUtils.GetUserAppDataPath(), "GarbeBexSubs.opml"));
					Assert.Contains(server.BaseUrl + "a.xml", saved);
					Assert.Contains(server.BaseUrl + "b.xml", saved);
					Assert.DoesNotContain("moods.xml", saved);
					Assert.DoesNotContain("plain.html", saved);
				}
				finally
				{
					Array custom = new object[0];
					// Each shutdown call is wrapped separately, so a failure in one still lets the
					// other run and the cleanup go on.
					try { addIn.OnBeginShutdown(ref custom); } catch (Exception) { }
					try { addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); } catch (Exception) { }
					File.Delete(opml);
					// Setting retrieveD again frees a d.xml handler left waiting if the test
					// failed before it was set.
					retrieveD.Set();
				}
			}
		}

		// With sync on: the import puts the feeds it brings back into their own folders, editing
		// several feeds at once leaves alone what differs between them, and an editor that fails
		// says so and saves nothing.
		[Fact]
		public void WithSyncImportKeepsFoldersAndEditingSeveralKeepsWhatDiffers()
		{
			// Registry values that this test changes, kept so the finally block can restore or
			// delete them.
			string[] settings = { "NORLAZAUsername", "NORLAZAPasswordEnc", "NORLAZASyncMachineID", "NORLAZASyncSubscriptions", "DefaultStylesheet" };
			object[] saved = new object[settings.Length];
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
				for (int i = 0; i < settings.Length; i++)
					saved[i] = key.GetValue(settings[i]);
			// These files are deleted before the test and again afterwards, so the manager starts
			// from no subscriptions and no sync data.
			string[] files = { "GarbeBexSubs.opml", "GarbeBexSubs.opml.backup", "sync.db", "posts.db" };
			string opml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".opml");
			// The trailing separator is removed so that ".gone" is appended to the directory's own
			// name.
			string stylesheets = NGUtils.GetRenderStylesheetDir().TrimEnd(Path.DirectorySeparatorChar);
			try
			{
				ConfigInfo.NORLAZAUsername = "second";
				ConfigInfo.NORLAZAPassword = "second-pass";
				ConfigInfo.NORLAZASyncMachineID = "Desk";
				ConfigInfo.NORLAZASyncSubscriptions = true;
				foreach (string f in files)
					File.Delete(Path.Combine(AggregatorConfig.InstallPath, f));
				SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
				// An empty SyncData is set, so the import runs with sync data that holds nothing.
				news.SetSyncData(new SyncData());
				// from another profile (addresses that nothing fetches here): a synchronized feed in
				// a folder and with a stylesheet of its own, and a private one
				File.WriteAllText(opml, "<?xml version='1.0'?><opml xmlns:ng='" + Subscription.NG_OPML_URL + "'><body>"
					+ "<outline title='Garden' xmlurl='http://192.0.2.1/garden.xml' ng:folderType='manual' ng:folderName='Garden' ng:folderEID='garden-eid' ng:renderTransform='usenet post (plain).xslt' ng:private='false'/>"
					+ "<outline title='Private' xmlurl='http://192.0.2.2/private.xml' ng:folderType='auto' ng:private='true'/></body></opml>");

				ListView list = null;
				Ui ui = new Ui();
				// Queued like the other steps; the dialog is opened by the Run near the end, with
				// the news manager made here.
				ui.Top("Subscriptions", f => { list = Get<ListView>(f, "lstSubscriptions"); Click(f, "btnImport"); });
				ui.Top("ImportSubs", f => { Set(f, "txtFile", opml); Click(f, "btnOk"); });
				ui.Top("Subscriptions", f => list.Items.Count == 2, f =>
				{
					// The imported feed keeps the folder entry ID given by ng:folderEID in the
					// OPML.
					Assert.Equal("garden-eid", ((Subscription) list.Items[0].Tag).LocalFolderEID);
					list.Items[0].Selected = true;
					list.Items[1].Selected = true;
					Click(f, "btnEdit");
				});
				// OK (from the address box) with the sync box and the stylesheet undecided
				ui.Top("EditSubscription", f =>
				{
					// The two feeds differ in being private, so with both selected the sync box
					// shows neither state.
					Assert.Equal(CheckState.Indeterminate, Get<CheckBox>(f, "chkSynchronize").CheckState);
					// Focus moves from the address box to OK before the click, as it would when
					// the user leaves the box.
					Get<Control>(f, "txtUrl").Focus();
					Get<Control>(f, "btnOk").Focus();
					Click(f, "btnOk");
				});
				Subscription garden = null, other = null;
				// saved, and the list read again
				ui.Top("Subscriptions", f => list.SelectedItems.Count == 0, f =>
				{
					garden = (Subscription) list.Items[0].Tag;
					other = (Subscription) list.Items[1].Tag;
					Assert.Equal("Garden", garden.title);
					Assert.False(garden.IsPrivate);
					Assert.True(other.IsPrivate);
					Assert.Equal("usenet post (plain).xslt", garden.RenderTransformPath);
					// The private feed had no renderTransform in the OPML, so its path is empty.
					Assert.Equal("", other.RenderTransformPath);
					// the default stylesheet of Options is gone, and "this stylesheet" is ticked with none chosen
					ConfigInfo.DefaultRenderStylesheet = "gone.xslt";
					list.Items[1].Selected = true;
					Click(f, "btnEdit");
				});
				ui.Top("EditSubscription", f =>
				{
					Get<CheckBox>(f, "chkIncludeInNewsPage").Checked = false;
					Get<RadioButton>(f, "radUseSpecificStylesheet").Checked = true;
					Click(f, "btnOk");
				});
				// After the error the dialog stays open, and the next step picks a stylesheet and
				// saves.
				ui.Message(text => Assert.Contains("An error occurred", text), DialogResult.OK);
				ui.Top("EditSubscription", f => { Get<ComboBox>(f, "cboStylesheet").SelectedItem = "usenet post (html).xslt"; Click(f, "btnOk"); });
				ui.Top("Subscriptions", f => list.SelectedItems.Count == 0, f =>
				{
					Assert.Equal("usenet post (html).xslt", other.RenderTransformPath);
					Assert.False(other.IncludeInNewsPage);
					// no stylesheets at all: the editor cannot show the feed; it says so and closes
					Directory.Move(stylesheets, stylesheets + ".gone");
					list.Items[0].Selected = true;
					Click(f, "btnEdit");
				});
				ui.Message(text => Assert.Contains("An error occurred", text), DialogResult.OK);
				ui.Top("Subscriptions", f => Click(f, "btnClose"));
				ui.Run(delegate { using (Subscriptions dlg = new Subscriptions(news, null)) dlg.ShowDialog(); });
				// After the failed editor the garden feed keeps its address, stylesheet, news-page
				// setting and privacy.
				Assert.Equal("http://192.0.2.1/garden.xml", garden.url);
				Assert.Equal("usenet post (plain).xslt", garden.RenderTransformPath);
				Assert.True(garden.IncludeInNewsPage);
				Assert.False(garden.IsPrivate);
			}
			finally
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
					for (int i = 0; i < settings.Length; i++)
					{
						if (saved[i] == null)
							key.DeleteValue(settings[i], false);
						else
							key.SetValue(settings[i], saved[i]);
					}
				foreach (string f in files)
					File.Delete(Path.Combine(AggregatorConfig.InstallPath, f));
				File.Delete(opml);
				if (Directory.Exists(stylesheets + ".gone"))
					Directory.Move(stylesheets + ".gone", stylesheets);
			}
		}

		/// <summary>
		/// Looks through the add-in's command bar, whose controls are numbered from 1, for the
		/// control tagged with the application name, a dot and the given name, and throws when none
		/// matches.
		/// </summary>
		private static CommandBarButton FindButton(ApplicationClass app, string name)
		{
			CommandBarControls controls = app.ActiveExplorer().CommandBars[Connect.APP_NAME].Controls;
			for (int i = 1; i <= controls.Count; i++)
			{
				CommandBarControl c = controls[i];
				if (c.Tag == Connect.APP_NAME + "." + name)
					return (CommandBarButton) c;
			}
			throw new InvalidOperationException("no button " + name);
		}

		/// <summary>
		/// The news folder is found from the entry and store IDs kept in ConfigInfo.
		/// </summary>
		private static MAPIFolder NewsFolder(ApplicationClass app)
		{
			return app.Session.GetFolderFromID(ConfigInfo.NewsFolderEntryID, ConfigInfo.NewsFolderStoreID);
		}

		// The posts of the folder of that name anywhere under the news folder.
		private static List<PostItem> Posts(ApplicationClass app, string folderName)
		{
			List<PostItem> posts = new List<PostItem>();
			MAPIFolder folder = ConnectTests.FindFolder(NewsFolder(app), folderName);
			// When there is no folder of that name, the list stays empty, so callers waiting on a
			// count wait until the folder is made.
			if (folder != null)
			{
				Items items = folder.Items;
				// Items are walked with GetFirst and GetNext until null, and items that are not
				// posts are skipped.
				for (object o = items.GetFirst(); o != null; o = items.GetNext())
				{
					if (o is PostItem)
						posts.Add((PostItem) o);
				}
			}
			return posts;
		}

		private static void Set(Form form, string field, string text)
		{
			Get<Control>(form, field).Text = text;
		}

		/// <summary>
		/// The menu item's click is posted with BeginInvoke, so a dialog it opens does not block
		/// this callback.
		/// </summary>
		private static void Menu(Form form, string item)
		{
			MenuItem m = Get<MenuItem>(form, item);
			form.BeginInvoke((Action) delegate { m.PerformClick(); });
		}
	}
}
