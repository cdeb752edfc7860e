using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using static GarbeBex.Tests.Ui;
using Exception = System.Exception;
using Application = System.Windows.Forms.Application;

namespace GarbeBex.Tests
{
	public class SubscriptionsDialogTests
	{
		private const string MoodNs = "urn:test:mood";

		private static byte[] Rss(string title, params string[] items)
		{
			StringBuilder sb = new StringBuilder();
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
				server.On("/page.html", "text/html", Encoding.UTF8.GetBytes("<html><head><title>Moods</title><link rel=\"alternate\" type=\"application/rss+xml\" title=\"RSS\" href=\"moods.xml\"></head><body>Moods</body></html>"));
				server.On("/moods.xml", (req, res) => { byte[] b = Rss("Moods", moodItems); res.ContentType = "text/xml"; res.OutputStream.Write(b, 0, b.Length); });
				server.On("/plain.html", "text/html", Encoding.UTF8.GetBytes("<html><head><title>Nothing</title></head><body>No feed here</body></html>"));
				server.On("/a.xml", "text/xml", Rss("Feed A", "A1"));
				server.On("/b.xml", "text/xml", Rss("Feed B", "B1"));
				string opml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".opml");
				File.WriteAllText(opml, "<?xml version='1.0'?><opml version='1.1'><head><title>two</title></head><body>"
					+ "<outline text='Feed A' type='rss' xmlUrl='" + server.BaseUrl + "a.xml'/>"
					+ "<outline text='Feed B' type='rss' xmlUrl='" + server.BaseUrl + "b.xml'/></body></opml>");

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
					ui.Top("Subscriptions", f => { list = Get<ListView>(f, "lstSubscriptions"); Menu(f, "mnuAddFeed"); });
					ui.Top("AddSubscription", f => { Set(f, "txtUrl", server.BaseUrl + "page.html"); Get<RadioButton>(f, "chkAuto").Checked = true; Click(f, "btnOk"); });
					ui.Until(() => Posts(app, "Moods").Count == 2);
					ui.Top("Subscriptions", f =>
					{
						Assert.Single(list.Items);
						Assert.Equal("Moods", list.Items[0].Text);
						Assert.Equal(server.BaseUrl + "moods.xml", list.Items[0].SubItems[1].Text);
						PostItem post = Posts(app, "Moods").Find(p => p.Subject == "Two");
						Assert.Equal("happy Two", post.UserProperties["Mood"].Value);
						// Edit: the feed goes into a folder of its own under the news folder.
						list.Items[0].Selected = true;
						Click(f, "btnEdit");
					});
					ui.Top("EditSubscription", f => Click(f, "btnChooseFolder"));
					ui.Top("FolderPickerForm", f => { PickNewFolder(f, NewsFolder(app).Name, "Moved"); });
					// an interval that is no number: the message, and the dialog stays open with the edits
					ui.Top("EditSubscription", f => { Get<CheckBox>(f, "chkInterval").Checked = true; Set(f, "txtInterval", "abc"); Click(f, "btnOk"); });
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
						Menu(f, "mnuAddFeed");
					});
					// A page without a feed: the message, and nothing added.
					ui.Top("AddSubscription", f => { Set(f, "txtUrl", server.BaseUrl + "plain.html"); Click(f, "btnOk"); });
					ui.Message(text => Assert.Contains("could not be loaded", text), DialogResult.OK);
					ui.Top("AddSubscription", f => Click(f, "btnCancel"));
					ui.Top("Subscriptions", f =>
					{
						Assert.Equal(2, list.Items.Count);
						f.Size = new System.Drawing.Size(600, 400);
						Click(f, "btnClose");
					});
					ui.Run(delegate { subscriptionsButton.Execute(); });
					// reopened, it has the size it was closed with
					ui.Top("Subscriptions", f => { Assert.Equal(new System.Drawing.Size(600, 400), f.Size); Click(f, "btnClose"); });
					ui.Run(delegate { subscriptionsButton.Execute(); });

					string saved = File.ReadAllText(Path.Combine(NGUtils.GetUserAppDataPath(), "GarbeBexSubs.opml"));
					Assert.Contains(server.BaseUrl + "a.xml", saved);
					Assert.Contains(server.BaseUrl + "b.xml", saved);
					Assert.DoesNotContain("moods.xml", saved);
					Assert.DoesNotContain("plain.html", saved);
				}
				finally
				{
					Array custom = new object[0];
					try { addIn.OnBeginShutdown(ref custom); } catch (Exception) { }
					try { addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); } catch (Exception) { }
					File.Delete(opml);
				}
			}
		}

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

		private static MAPIFolder NewsFolder(ApplicationClass app)
		{
			return app.Session.GetFolderFromID(ConfigInfo.NewsFolderEntryID, ConfigInfo.NewsFolderStoreID);
		}

		// The posts of the folder of that name anywhere under the news folder.
		private static List<PostItem> Posts(ApplicationClass app, string folderName)
		{
			List<PostItem> posts = new List<PostItem>();
			MAPIFolder folder = ConnectTests.FindFolder(NewsFolder(app), folderName);
			if (folder != null)
			{
				Items items = folder.Items;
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

		private static void Menu(Form form, string item)
		{
			MenuItem m = Get<MenuItem>(form, item);
			form.BeginInvoke((Action) delegate { m.PerformClick(); });
		}
	}
}
