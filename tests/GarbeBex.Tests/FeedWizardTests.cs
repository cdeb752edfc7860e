/*
 * Drives the feed wizard's pages through the statically imported Ui helper. Steps for forms, pages
 * and message boxes are queued with ui.Page, ui.Top and ui.Message, and then ui.Run runs the code
 * that shows those forms. The first test starts the add-in with the welcome wizard, which creates
 * a fresh news folder. It then adds a keyword, directory, search, newsgroup and related-content
 * feed in turn through RunWizard, waits for their posts, checks that each feed landed in its own
 * folder, and finally deletes the keyword feed. The second test walks page navigation, validation
 * messages and the add-directory dialog, then cancels.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using GarbeBex.FeedWizard;
using GarbeBex.WizardBase;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using static GarbeBex.Tests.Ui;
using Exception = System.Exception;

namespace GarbeBex.Tests
{
	/// <summary>
	/// The feed wizard, driven as a user drives it. The toolbar's Feed Wizard stays behind the
	/// licence check, which nothing here passes: the tests begin behind it, with the wizard's form
	/// and, on OK, Connect's own add loop.
	/// </summary>
	public class FeedWizardTests : IClassFixture<FeedWizardTests.Norlaza>, IDisposable
	{
		// The string table's BaseURL, from which the wizard reads the list of directories, names
		// port 8931 of this machine.
		public class Norlaza : NorlazaServer
		{
			/// <summary>
			/// The port goes to the NorlazaServer base, and the wizard's directory and search
			/// requests go to that server.
			/// </summary>
			public Norlaza() : base(8931) { }
		}

		private readonly Norlaza norlaza;

		/// <summary>
		/// IClassFixture makes xunit build one Norlaza for the whole class and pass the same
		/// instance to every test's constructor.
		/// </summary>
		public FeedWizardTests(Norlaza norlaza)
		{
			this.norlaza = norlaza;
		}

		public void Dispose()
		{
			// xunit calls Dispose after each test, so the account set by the first test is cleared
			// and the second test, which needs no account, does not see it.
			ConfigInfo.NORLAZAUsername = "";
			ConfigInfo.NORLAZAPassword = "";
		}

		[Fact]
		public void WizardAddsKeywordDirectorySearchAndNewsgroupFeedsIntoTheirFolders()
		{
			// An explorer on the Inbox is displayed before OnConnection, as it is at Outlook's
			// start-up.
			ApplicationClass app = new ApplicationClass();
			app.Explorers.Add(app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox), OlFolderDisplayMode.olFolderDisplayNormal).Display();
			Connect addIn = new Connect();
			try
			{
				// The start of an unlicensed add-in: the welcome wizard, finished without an account.
				string newsName = "News " + Guid.NewGuid().ToString("N");
				// Steps are queued in the order the pages appear. WWFolderPage gets two steps: the
				// first opens the folder picker, and when the picker closes the same page is
				// active again and Next is pressed.
				Ui ui = new Ui();
				ui.Page("WelcomeWizardForm", "WWFolderPage", (f, p) => Click(p, "btnFolder"));
				ui.Top("FolderPickerForm", f => PickNewFolder(f, "Inbox", newsName));
				ui.Page("WelcomeWizardForm", "WWFolderPage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("WelcomeWizardForm", "WWNorlazaPage", (f, p) => { Get<RadioButton>(p, "radNoAccount").Checked = true; Click(f, "btnWizardNext"); });
				ui.Page("WelcomeWizardForm", "WWWorkingPage", (f, p) => Click(f, "btnWizardFinish"));
				Array custom = new object[0];
				// Only OnConnection goes through ui.Run, because the welcome wizard's steps are
				// played during it. The COM entry is passed as null here, unlike in
				// ConnectTests.Start.
				ui.Run(delegate { addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom); });
				addIn.OnAddInsUpdate(ref custom);
				addIn.OnStartupComplete(ref custom);
				Assert.False(Licensing.IsLicensed);
				// The folder made in the picker became the news folder that ConfigInfo now points
				// to.
				Assert.Equal(newsName, NewsFolder(app).Name);
				// the account, as the Options dialog stores it
				ConfigInfo.NORLAZAUsername = "tester";
				ConfigInfo.NORLAZAPassword = "test-pass";

				// A keyword feed; an empty keyword is refused by the page.
				ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radKeywordSearch").Checked = true; Click(f, "btnWizardNext"); });
				ui.Page("FeedWizardForm", "FWKeywordPage", (f, p) =>
				{
					ListBox list = Get<ListBox>(p, "lstKeywordFeeds");
					Assert.Empty(list.Items);
					// Whitespace only: the Add button stays disabled, and calling its private
					// click handler directly checks that the handler refuses the text too, adding
					// nothing to the list or to FeedUrls.
					Get<TextBox>(p, "txtKeywordFeed").Text = "   ";
					Assert.False(Get<Button>(p, "btnKeywordAdd").Enabled);
					p.GetType().GetMethod("btnKeywordAdd_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(p, new object[] { null, EventArgs.Empty });
					Assert.Empty(list.Items);
					Assert.Empty(((FeedWizardForm) f).FeedUrls);
					Get<TextBox>(p, "txtKeywordFeed").Text = "rocket";
					Click(p, "btnKeywordAdd");
				});
				// FWKeywordPage gets a second step after the Add click; it checks that the keyword
				// was added and moves on.
				ui.Page("FeedWizardForm", "FWKeywordPage", (f, p) =>
				{
					Assert.Equal("rocket", Get<ListBox>(p, "lstKeywordFeeds").Items[0].ToString());
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWFinishPage", (f, p) => Click(f, "btnWizardFinish"));
				// RunWizard returns once AddWizardFeeds has run, but the posts come from a
				// retrieve after that, so the test keeps pumping messages until the subject shows
				// up.
				RunWizard(ui, addIn);
				WaitFor(() => FolderOf(app, "Reusable rocket lands for the tenth time") != null);
				// The keyword feed's folder name contains the keyword.
				Assert.Contains("rocket", FolderOf(app, "Reusable rocket lands for the tenth time").Name);

				// A feed picked from a directory.
				ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radRSS").Checked = true; Click(f, "btnWizardNext"); });
				ui.Page("FeedWizardForm", "FWRssModePage", (f, p) =>
				{
					ComboBox dirs = Get<ComboBox>(p, "cboDirectory");
					// FindStringExact looks the directory up by its visible text. If the text is
					// not found it returns -1, which would clear the selection.
					dirs.SelectedIndex = dirs.FindStringExact("Home and leisure");
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWRssSelectFeedPage", (f, p) =>
				{
					// Ticking a node is what picks that feed to be added.
					FindNode(Get<TreeView>(p, "treeFeeds").Nodes, "Garden Diary").Checked = true;
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWFinishPage", (f, p) => Click(f, "btnWizardFinish"));
				RunWizard(ui, addIn);
				// The wait is on both posts of the picked feed, not only the first one to arrive.
				WaitFor(() => Posts(FolderOf(app, "Garden Diary")).Count == 2);
				Assert.Contains("Compost in ten weeks", Posts(FolderOf(app, "Garden Diary")));

				// A feed found by a search.
				ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radRSS").Checked = true; Click(f, "btnWizardNext"); });
				ui.Page("FeedWizardForm", "FWRssModePage", (f, p) =>
				{
					Get<RadioButton>(p, "radSearch").Checked = true;
					Get<TextBox>(p, "txtSearchTerm").Text = "kernel";
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWRssSelectFeedPage", (f, p) =>
				{
					TreeView tree = Get<TreeView>(p, "treeFeeds");
					// The search results node holds exactly one feed for "kernel".
					Assert.Equal(1, tree.Nodes[0].Nodes.Count);
					FindNode(tree.Nodes, "Linux Notes").Checked = true;
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWFinishPage", (f, p) => Click(f, "btnWizardFinish"));
				RunWizard(ui, addIn);
				WaitFor(() => Posts(FolderOf(app, "Linux Notes")).Count == 3);

				// A newsgroup.
				ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radNNTP").Checked = true; Click(f, "btnWizardNext"); });
				ui.Page("FeedWizardForm", "FWNntpServerPage", (f, p) => { Get<TextBox>(p, "txtNntpServer").Text = "127.0.0.1"; Click(f, "btnWizardNext"); });
				ui.Page("FeedWizardForm", "FWNntpSelectGroupsPage", (f, p) =>
				{
					CheckedListBox groups = Get<CheckedListBox>(p, "lstNntpGroups");
					// If the group is not listed, IndexOf gives -1, SetItemChecked throws, and the
					// test fails there.
					groups.SetItemChecked(groups.Items.IndexOf("local.garbebex.test"), true);
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWFinishPage", (f, p) => Click(f, "btnWizardFinish"));
				RunWizard(ui, addIn);
				WaitFor(() => Posts(FolderOf(app, "local.garbebex.test")).Count > 0);

				// Related content.
				ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radRelatedContent").Checked = true; Click(f, "btnWizardNext"); });
				// Clicking Add keeps the wizard on this page, so a second step for the same page
				// checks the single entry and goes on.
				ui.Page("FeedWizardForm", "FWRelatedContentPage", (f, p) => { Get<TextBox>(p, "txtRelatedFeed").Text = "http://space-journal.example.net/"; Click(p, "btnRelatedAdd"); });
				ui.Page("FeedWizardForm", "FWRelatedContentPage", (f, p) =>
				{
					Assert.Equal(1, Get<ListBox>(p, "lstRelatedFeeds").Items.Count);
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWFinishPage", (f, p) => Click(f, "btnWizardFinish"));
				RunWizard(ui, addIn);
				WaitFor(() => FolderOf(app, "Telescope finds water on a distant planet") != null);

				// Each feed is in its own folder.
				List<string> folders = new List<string>();
				// One subject per feed. The newsgroup is found by its folder name, because Find
				// matches a folder name or a post subject. Five distinct EntryIDs show that no two
				// feeds share a folder.
				foreach (string subject in new[] { "Reusable rocket lands for the tenth time", "Compost in ten weeks", "Shell tricks for busy admins", "local.garbebex.test", "Telescope finds water on a distant planet" })
					folders.Add(FolderOf(app, subject).EntryID);
				Assert.Equal(5, new HashSet<string>(folders).Count);

				// A keyword feed deleted in the wizard is unsubscribed.
				string subsFile = System.IO.Path.Combine(NGUtils.GetUserAppDataPath(), "GarbeBexSubs.opml");
				Assert.Contains("KeywordRSS.aspx", System.IO.File.ReadAllText(subsFile));
				ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
				ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radKeywordSearch").Checked = true; Click(f, "btnWizardNext"); });
				// Deleting the only keyword, at index 0, empties the list, and the following step
				// checks that before Finish.
				ui.Page("FeedWizardForm", "FWKeywordPage", (f, p) => { Get<ListBox>(p, "lstKeywordFeeds").SelectedIndex = 0; Click(p, "btnKeywordDelete"); });
				ui.Page("FeedWizardForm", "FWKeywordPage", (f, p) =>
				{
					Assert.Empty(Get<ListBox>(p, "lstKeywordFeeds").Items);
					Click(f, "btnWizardNext");
				});
				ui.Page("FeedWizardForm", "FWFinishPage", (f, p) => Click(f, "btnWizardFinish"));
				RunWizard(ui, addIn);
				// The file is read right after RunWizard returns, with no wait, so the removal
				// must already be written. The related and newsgroup feeds must still be there.
				string subs = System.IO.File.ReadAllText(subsFile);
				Assert.DoesNotContain("KeywordRSS.aspx", subs);
				Assert.Contains("RelatedRSS.aspx", subs);
				Assert.Contains("news://127.0.0.1/local.garbebex.test", subs);
			}
			finally
			{
				// Each shutdown call is wrapped on its own, so a failure in the first still runs
				// the second, and neither hides the test's own failure.
				Array custom = new object[0];
				try { addIn.OnBeginShutdown(ref custom); } catch (Exception) { }
				try { addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); } catch (Exception) { }
			}
		}

		[Fact]
		public void PagesGoWhereTheirRulesSay()
		{
			// An empty user name means no account, which sends keyword and related-content modes
			// to the upsell page.
			ConfigInfo.NORLAZAUsername = "";
			Ui ui = new Ui();
			ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) =>
			{
				Assert.False(Get<Button>(f, "btnWizardBack").Enabled);
				Click(f, "btnWizardNext");
			});
			// Back from the second page goes to the first.
			ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => Click(f, "btnWizardBack"));
			ui.Page("FeedWizardForm", "FWWelcomePage", (f, p) => Click(f, "btnWizardNext"));
			// Keyword and related feeds without an account: the upsell page, which leads on to the end.
			ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radKeywordSearch").Checked = true; Click(f, "btnWizardNext"); });
			ui.Page("FeedWizardForm", "FWNorlazaUpsellPage", (f, p) => Click(f, "btnWizardNext"));
			ui.Page("FeedWizardForm", "FWFinishPage", (f, p) =>
			{
				Assert.True(Get<Button>(f, "btnWizardFinish").Visible);
				Assert.False(Get<Button>(f, "btnWizardNext").Visible);
				Click(f, "btnWizardBack");
			});
			ui.Page("FeedWizardForm", "FWNorlazaUpsellPage", (f, p) => Click(f, "btnWizardBack"));
			ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radRelatedContent").Checked = true; Click(f, "btnWizardNext"); });
			ui.Page("FeedWizardForm", "FWNorlazaUpsellPage", (f, p) => Click(f, "btnWizardBack"));
			// A news server is needed before the groups.
			ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radNNTP").Checked = true; Click(f, "btnWizardNext"); });
			ui.Page("FeedWizardForm", "FWNntpServerPage", (f, p) => Click(f, "btnWizardNext"));
			// ui.Message checks the text of the message box that Next raises and answers it with
			// OK; the server page then comes back, and its next step goes Back.
			ui.Message(text => Assert.Contains("Enter the name of a news server", text), DialogResult.OK);
			ui.Page("FeedWizardForm", "FWNntpServerPage", (f, p) => Click(f, "btnWizardBack"));
			// Feeds: a search needs a term.
			ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => { Get<RadioButton>(p, "radRSS").Checked = true; Click(f, "btnWizardNext"); });
			ui.Page("FeedWizardForm", "FWRssModePage", (f, p) =>
			{
				ComboBox dirs = Get<ComboBox>(p, "cboDirectory");
				// The first two entries come from the directory list served by the fixture. The
				// last entry is the import choice used further down.
				Assert.Equal(new[] { "Technology and science", "Home and leisure", "Other directory (import an OPML file)..." }, Texts(dirs.Items));
				Get<RadioButton>(p, "radSearch").Checked = true;
				Click(f, "btnWizardNext");
			});
			// Search selected with an empty term is refused the same way as having no directory.
			ui.Message(text => Assert.Contains("Choose a directory or enter a search term", text), DialogResult.OK);
			// The search finds one feed; nothing ticked is refused.
			ui.Page("FeedWizardForm", "FWRssModePage", (f, p) => { Get<TextBox>(p, "txtSearchTerm").Text = "telescope"; Click(f, "btnWizardNext"); });
			ui.Page("FeedWizardForm", "FWRssSelectFeedPage", (f, p) =>
			{
				TreeView tree = Get<TreeView>(p, "treeFeeds");
				Assert.Equal("Feed search results", tree.Nodes[0].Text);
				Assert.Equal(new[] { "Space Journal" }, Texts(tree.Nodes[0].Nodes));
				Click(f, "btnWizardNext");
			});
			// Next with nothing ticked shows this message and stays on the page, so the next step
			// for it goes Back.
			ui.Message(text => Assert.Contains("Tick at least one feed", text), DialogResult.OK);
			ui.Page("FeedWizardForm", "FWRssSelectFeedPage", (f, p) => Click(f, "btnWizardBack"));
			// The last directory entry asks for another directory and goes straight to its feeds.
			ui.Page("FeedWizardForm", "FWRssModePage", (f, p) =>
			{
				ComboBox dirs = Get<ComboBox>(p, "cboDirectory");
				// BeginInvoke sets the index after this step has returned, so the selection change
				// that brings up AddDirectory runs outside the step.
				f.BeginInvoke((Action) delegate { dirs.SelectedIndex = dirs.Items.Count - 1; });
			});
			// An empty address is refused with a message, and the dialog comes up again for the
			// next step.
			ui.Top("AddDirectory", f => Click(f, "btnOk"));
			ui.Message(text => Assert.Contains("Enter the address of a directory", text), DialogResult.OK);
			// An address whose content is not an OPML directory is refused as well, and the dialog
			// asks once more.
			ui.Top("AddDirectory", f => { Get<TextBox>(f, "txtAddress").Text = norlaza.BaseUrl + "feeds/garden-diary.xml"; Click(f, "btnOk"); });
			ui.Message(text => Assert.Contains("does not hold an OPML directory", text), DialogResult.OK);
			// A valid OPML address closes the dialog and goes straight to the feed page, whose
			// root node is the imported directory.
			ui.Top("AddDirectory", f => { Get<TextBox>(f, "txtAddress").Text = norlaza.BaseUrl + "services/dirs/technology.opml"; Click(f, "btnOk"); });
			ui.Page("FeedWizardForm", "FWRssSelectFeedPage", (f, p) =>
			{
				TreeView tree = Get<TreeView>(p, "treeFeeds");
				Assert.Equal("Imported directory", tree.Nodes[0].Text);
				Assert.Equal(new[] { "Computing", "Science", "Business" }, Texts(tree.Nodes[0].Nodes));
				Click(f, "btnWizardBack");
			});
			ui.Page("FeedWizardForm", "FWRssModePage", (f, p) => Click(f, "btnWizardBack"));
			// Cancel on the mode page closes the wizard with DialogResult.Cancel, which is checked
			// after Run.
			ui.Page("FeedWizardForm", "FWSelectModePage", (f, p) => Click(f, "btnWizardCancel"));
			DialogResult result = DialogResult.None;
			FeedWizardForm wizard = null;
			// The wizard is created and shown inside ui.Run so the queued steps drive it; result
			// and wizard are read only after Run returns.
			ui.Run(delegate
			{
				wizard = new FeedWizardForm();
				result = wizard.ShowDialog();
			});
			Assert.Equal(DialogResult.Cancel, result);
			// After Cancel, both the add list and the delete list are empty. The form is disposed
			// here, because a form shown with ShowDialog is not disposed when it closes.
			Assert.Empty(wizard.FeedUrls);
			Assert.Empty(wizard.DeleteFeedUrls);
			wizard.Dispose();
		}

		// Shows the wizard with the steps played beside it; on OK, Connect's add loop.
		private static void RunWizard(Ui ui, Connect addIn)
		{
			// The assert on OK fails the run before any feed is added if the steps end the wizard
			// any other way. The using block disposes each wizard after AddWizardFeeds.
			ui.Run(delegate
			{
				using (FeedWizardForm wizard = new FeedWizardForm())
				{
					Assert.Equal(DialogResult.OK, wizard.ShowDialog());
					addIn.AddWizardFeeds(wizard);
				}
			});
		}

		// Keeps the messages flowing (the retrieve hands its posts to the add-in's form) until the
		// condition holds.
		private static void WaitFor(Func<bool> condition)
		{
			// The 120-second limit is fixed. Unlike ConnectTests.PumpUntil, running out throws
			// TimeoutException instead of failing an Assert.
			DateTime end = DateTime.Now.AddSeconds(120);
			while (!condition())
			{
				if (DateTime.Now > end)
					throw new TimeoutException("The posts did not arrive");
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		private static string[] Texts(System.Collections.IEnumerable items)
		{
			List<string> texts = new List<string>();
			foreach (object o in items)
				texts.Add(o is TreeNode ? ((TreeNode) o).Text : o.ToString());
			return texts.ToArray();
		}

		private static MAPIFolder NewsFolder(ApplicationClass app)
		{
			// Looked up fresh on each call from the IDs held in ConfigInfo, so it follows
			// whichever folder the welcome wizard chose.
			return app.Session.GetFolderFromID(ConfigInfo.NewsFolderEntryID, ConfigInfo.NewsFolderStoreID);
		}

		// The folder under the news folder that holds a post with this subject (or this name).
		private static MAPIFolder FolderOf(ApplicationClass app, string subjectOrName)
		{
			return Find(NewsFolder(app), subjectOrName);
		}

		/// <summary>
		/// The search is depth-first below the given folder, which is not checked itself. A child
		/// matches by name or by holding a post with that subject, and is checked before its own
		/// subfolders, so a parent that matches wins over its children.
		/// </summary>
		private static MAPIFolder Find(MAPIFolder folder, string subjectOrName)
		{
			Folders children = folder.Folders;
			for (MAPIFolder c = children.GetFirst(); c != null; c = children.GetNext())
			{
				if (c.Name == subjectOrName || Posts(c).Contains(subjectOrName))
					return c;
				MAPIFolder below = Find(c, subjectOrName);
				if (below != null)
					return below;
			}
			return null;
		}

		/// <summary>
		/// Only PostItem entries are counted. A null folder gives an empty list, so
		/// Posts(FolderOf(...)).Count stays 0 while the feed's folder does not exist yet, and
		/// WaitFor keeps waiting.
		/// </summary>
		private static List<string> Posts(MAPIFolder folder)
		{
			List<string> subjects = new List<string>();
			if (folder == null)
				return subjects;
			Items items = folder.Items;
			for (object o = items.GetFirst(); o != null; o = items.GetNext())
			{
				if (o is PostItem)
					subjects.Add(((PostItem) o).Subject);
			}
			return subjects;
		}
	}
}
