/*
 * Tests posting to a weblog through a plug-in that writes each post it receives as an RSS file
 * into a folder named under its own registry key. The main test builds an Outlook news folder
 * holding one retrieved post item. It wires Connect, MapiHelper and PostManager together directly
 * and by reflection. It then posts a new entry, a quote of the selected item and an entry edited
 * in an Outlook post, reading each file back with TakePost. The other tests call the protected
 * ProcessDescription and GetRssFragment through the Probe subclass, switching the HTML cleanup
 * settings in the registry between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using GarbeBex.Aggregator;
using MapiHelp;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// Post to weblog through the stand-in plug-in in the plugins folder (FolderWeblog, which
	/// writes each post it gets into a folder), started the way Connect's toolbar handlers and
	/// PostEntryToWeblog start it.
	/// </summary>
	public class PostToWeblogTests
	{
		/// <summary>
		/// Exposes the protected description cleanup and RSS fragment builder. The base constructor
		/// gets null and a new Connect.
		/// </summary>
		class Probe : PostToWeblog
		{
			public Probe() : base(null, new Connect()) {}
			public string Description(string html) { return ProcessDescription(html); }
			public XmlDocument Fragment(string subject, string body, string categories, string feedName, string postLink, string customData, bool process)
			{
				return GetRssFragment(subject, body, categories, feedName, postLink, customData, process);
			}
		}

		static void Setting(string name, bool value)
		{
			// Boolean settings are written as DWORD values, 1 or 0.
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
				k.SetValue(name, value ? 1 : 0);
		}

		// The plug-in's own setting: the folder it writes posts to.
		static string NewPostFolder()
		{
			// A unique folder for each call, so files from other runs cannot be taken for this
			// test's post.
			string folder = Path.Combine(Path.GetTempPath(), "weblog-" + Guid.NewGuid().ToString("N"));
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\FolderWeblog"))
				k.SetValue("PostFolder", folder);
			return folder;
		}

		static void SetField(object o, string name, object value)
		{
			// Looks up instance fields only, public or not, on the runtime type. A wrong name
			// gives null from GetField and then a NullReferenceException.
			o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(o, value);
		}

		static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		static Control Named(Form f, string name)
		{
			return f.Controls.Find(name, true)[0];
		}

		static void Later(Form f, Action a)
		{
			// BeginInvoke queues the action on the form's thread, so it runs only after the
			// current callback has returned.
			f.BeginInvoke(new MethodInvoker(a));
		}

		// The post the plug-in wrote last, and only it: each one is taken out of the folder.
		static XmlElement TakePost(string folder)
		{
			// A missing folder counts as zero files, so Assert.Single fails with a count of zero.
			string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
			Assert.Single(files);
			XmlDocument doc = new XmlDocument();
			doc.Load(files[0]);
			// Deleting the file leaves the folder empty for the next post.
			File.Delete(files[0]);
			return (XmlElement)doc.SelectSingleNode("/rss/channel/item");
		}

		static string Text(XmlElement item, string path)
		{
			XmlNode n = item.SelectSingleNode(path);
			// For an attribute path Value gives the text. For an element Value is null, so
			// InnerText is used.
			return n == null ? null : n.Value ?? n.InnerText;
		}

		[Fact]
		public void NewPostQuoteAndPostEntryReachThePlugInsFolder()
		{
			// Deletes these files from the install path, so the subscription manager and post
			// manager start without data from earlier runs.
			foreach (string f in new[] { "GarbeBexSubs.opml", "sync.db", "posts.db" })
				File.Delete(Path.Combine(AggregatorConfig.InstallPath, f));
			string postFolder = NewPostFolder();
			// PostAlwaysEdit false sends the first two posts through the plug-in's own editor.
			// MsgShowSavePostInfo true lets the save message appear later.
			ConfigInfo.PostingPlugInPath = "FolderWeblog.dll";
			ConfigInfo.PostAlwaysEdit = false;
			ConfigInfo.MsgShowSavePostInfo = true;
			Setting("PostCleanUseTidy", false);

			ApplicationClass app = new ApplicationClass();
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			MAPIFolder news = inbox.Folders.Add("News " + Guid.NewGuid().ToString("N"), OlItemType.olPostItem);
			// Points the add-in at the new folder through its store ID and entry ID.
			ConfigInfo.NewsFolderStoreID = news.StoreID;
			ConfigInfo.NewsFolderEntryID = news.EntryID;
			MAPIFolder feed = news.Folders.Add("Some Feed", OlItemType.olPostItem);
			// a retrieved item, as PostManager writes it
			PostItem item = (PostItem)feed.Items.Add(OlItemType.olPostItem);
			item.Subject = "Retrieved entry";
			item.HTMLBody = "<html><head><link rel=\"stylesheet\" href=\"ngstyles.css\"></head><body><div class=\"ngbody\">Entry <b>body</b></div>\r\n<p class=\"ngpostlinks\">Link</p></body></html>";
			item.UserProperties.Add("Feed Name", OlUserPropertyType.olText, false, Type.Missing).Value = "Some Feed";
			item.UserProperties.Add("Post Link", OlUserPropertyType.olText, false, Type.Missing).Value = "http://example.org/entry/1";
			item.Post();
			// The quote below takes its selection from this explorer on the feed folder.
			Explorer explorer = app.Explorers.Add(feed, OlFolderDisplayMode.olFolderDisplayNormal);

			// as OnConnection and StartGarbeBex join them
			Connect connect = new Connect();
			MapiHelper mapi = new MapiHelper();
			Assert.True(mapi.Init());
			SetField(connect, "_mapiHelp", mapi);
			SetField(connect, "applicationObject", app);
			SubscriptionManager subscriptions = SubscriptionManager.CreateFromInitFile();
			SyncData syncData = new SyncData();
			subscriptions.SetSyncData(syncData);
			PostManager postManager = new PostManager(app, connect);
			Assert.True(postManager.Init(new FolderMonitor(connect, subscriptions, syncData.folderSyncData), syncData));
			connect.postManager = postManager;
			bool cancel = false;

			// A new post, written in the plug-in's editor.
			Ui ui = new Ui();
			ui.Top("EditorForm", f =>
			{
				Assert.Equal("", Named(f, "title").Text);
				Named(f, "title").Text = "A new post";
				Named(f, "link").Text = "http://example.org/mine";
				Named(f, "body").Text = "<p>Written in the editor</p>";
				// The click is queued, so the callback for the shown editor returns before the
				// post is made.
				Later(f, () => ((Button)Named(f, "post")).PerformClick());
			});
			ui.Run(() => connect.OnPostToWeblogFromExplorer(null, ref cancel));
			XmlElement post = TakePost(postFolder);
			Assert.Equal("A new post", Text(post, "title"));
			Assert.Equal("http://example.org/mine", Text(post, "source/@url"));
			Assert.Equal("<p>Written in the editor</p>", Text(post, "description"));

			// A quote of the selected item: its body read through MAPI, its feed and link kept.
			explorer.GetType().GetMethod("SetSelection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(explorer, new object[] { new object[] { item } });
			ui.Top("EditorForm", f =>
			{
				Assert.Equal("Retrieved entry", Named(f, "title").Text);
				Later(f, () => ((Button)Named(f, "post")).PerformClick());
			});
			ui.Run(() => connect.OnPostQuoteToWeblogFromExplorer(null, ref cancel));
			post = TakePost(postFolder);
			Assert.Equal("Retrieved entry", Text(post, "title"));
			Assert.Equal("http://example.org/entry/1", Text(post, "source/@url"));
			Assert.Equal("Some Feed", Text(post, "source"));
			Assert.StartsWith("<div class=\"ngbody\">Entry <b>body</b></div>", Text(post, "description"));
			// quoting with the feed name links the source after the quote
			Assert.EndsWith("[<a class=\"ngquotelink\" href=\"http://example.org/entry/1\">Some Feed</a>]", Text(post, "description"));

			// PostEntryToWeblog, edited in an Outlook post: sending it posts it and keeps a copy.
			ConfigInfo.PostAlwaysEdit = true;
			// With PostAlwaysEdit true, the entry opens first in the InspectorForm for editing.
			ui.Top("InspectorForm", f =>
			{
				Assert.Equal("Retrieved entry", Field<TextBox>(f, "subject").Text);
				Field<TextBox>(f, "subject").Text = "Edited in Outlook";
				// The third control of the form is the tool strip, and clicking its first item
				// sends the post.
				ToolStrip bar = (ToolStrip)f.Controls[2];
				Later(f, () => bar.Items[0].PerformClick());
			});
			// After this message, answered No, MsgShowSavePostInfo is false, as checked below.
			ui.Message(text => Assert.Contains("Posted Items", text), DialogResult.No);
			ui.Run(() => connect.PostEntryToWeblog(item.EntryID, feed.StoreID));
			post = TakePost(postFolder);
			Assert.Equal("Edited in Outlook", Text(post, "title"));
			Assert.Equal("http://example.org/entry/1", Text(post, "source/@url"));
			Assert.Contains("Entry <b>body</b>", Text(post, "description"));
			Assert.Contains("ngquotelink", Text(post, "description"));
			Assert.False(ConfigInfo.MsgShowSavePostInfo);
			// Exactly one copy lands in Posted Items under the news folder, and the Drafts folder
			// stays empty.
			Items posted = news.Folders["Posted Items"].Items;
			Assert.Equal(1, posted.Count);
			Assert.Equal("Edited in Outlook", ((PostItem)posted[1]).Subject);
			Assert.Equal(0, app.Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts).Items.Count);

			// Without a plug-in the post buttons are off and posting does nothing.
			ConfigInfo.PostingPlugInPath = "";
			// The explorer is wrapped again after the plug-in path is emptied. The Enabled checks
			// below read the resulting toolbar.
			new GarbeBex.Outlook.ExplorerWrapper(connect, explorer);
			CommandBarControls controls = explorer.CommandBars[Connect.APP_NAME].Controls;
			for (int i = 1; i <= controls.Count; i++)
				if (controls[i].Tag == Connect.APP_NAME + ".Post" || controls[i].Tag == Connect.APP_NAME + ".PostQuote")
					Assert.False(controls[i].Enabled);
			connect.OnPostToWeblogFromExplorer(null, ref cancel);
			// Nothing may be written: either the folder does not exist or it holds no files.
			Assert.False(Directory.Exists(postFolder) && Directory.GetFiles(postFolder).Length > 0);
			ConfigInfo.PostAlwaysEdit = false;
		}

		[Fact]
		public void PlugInPathNamingNoFileShowsCantFindPluginAndClearsIt()
		{
			ConfigInfo.PostingPlugInPath = "NoSuchPlugIn.dll";
			Connect connect = new Connect();
			bool cancel = false;
			Ui ui = new Ui();
			// The two messages are expected in this order, each answered with OK, and afterwards
			// the plug-in path setting is empty.
			ui.Message(text => Assert.Contains("was not found", text), DialogResult.OK);
			ui.Message(text => Assert.Contains("could not be started", text), DialogResult.OK);
			ui.Run(() => connect.OnPostToWeblogFromExplorer(null, ref cancel));
			Assert.Equal("", ConfigInfo.PostingPlugInPath);
		}

		[Fact]
		public void DescriptionIsTheBodyOnOneLineWithPreBlocksKept()
		{
			Setting("PostCleanUseTidy", false);
			Setting("PostRemoveFontTags", false);
			Probe p = new Probe();
			// Empty input gives empty output.
			Assert.Equal("", p.Description(""));
			// The head, the body tag, the o:p elements and the namespace processing instruction
			// are dropped. Runs of line breaks outside pre become one space, while the pre block
			// keeps its CRLF.
			Assert.Equal("<p>a</p> <pre>x\r\n  y</pre> <p>b</p>",
				p.Description("<html><head><title>t</title></head><BODY class=\"x\">\r\n<p>a</p>\r\n\r\n<pre>x\r\n  y</pre>\r\n<p>b<o:p></o:p></p><?xml:namespace prefix = o ns = \"urn:x\" /></body></html>"));
			// Office's numbered spans are unwrapped, others kept
			Assert.Equal("<span>in</span> and <span class=12345-1>keep</span>",
				p.Description("<span class=\"123456789-12345678\"><span>in</span></span> and <span class=12345-1>keep</span>"));
			// With PostCleanHtml off, the o:p elements stay. The setting is switched back on right
			// after.
			Setting("PostCleanHtml", false);
			Assert.Equal("<p>x<o:p></o:p></p>", p.Description("<p>x<o:p></o:p></p>"));
			Setting("PostCleanHtml", true);
		}

		[Fact]
		public void FontTagsAndSizesAreRemovedWhenAsked()
		{
			Setting("PostCleanUseTidy", false);
			Setting("PostRemoveFontTags", true);
			try
			{
				// Face and size attributes are cut, leaving their spaces. Font tags with nothing
				// left are unwrapped, and so is the span whose only style is a font size.
				Assert.Equal("<font   color=red>r</font> n s",
					new Probe().Description("<font face=\"Arial\" size=2 color=red>r</font> <font face='Verdana'><font size=\"3\">n</font></font> <span style=\"font-size:10pt\">s</span>"));
			}
			finally
			{
				Setting("PostRemoveFontTags", false);
			}
		}

		[Fact]
		public void TidyMakesTheDescriptionCleanXhtml()
		{
			Setting("PostCleanUseTidy", true);
			try
			{
				// Tidy output: the XHTML namespace and no doctype, the font tag turned into a
				// class with a matching style rule, and no newline anywhere.
				string d = new Probe().Description("<p>x<font color=red>red</font><br>");
				Assert.Contains("<html xmlns=\"http://www.w3.org/1999/xhtml\">", d);
				Assert.DoesNotContain("<!DOCTYPE", d);
				Assert.Contains("<p>x<span class=\"c1\">red</span><br /></p>", d);
				Assert.Contains("span.c1 {color: red}", d);
				Assert.DoesNotContain("\n", d);
			}
			finally
			{
				Setting("PostCleanUseTidy", false);
			}
		}

		[Fact]
		public void RssFragmentHoldsOneItemWithCategoriesSourceAndCustomData()
		{
			Setting("PostCleanUseTidy", false);
			Probe p = new Probe();
			// Categories are split on commas and blank entries are dropped, so one, ,two gives two
			// categories.
			XmlDocument rss = p.Fragment("Subject", "<body><p>a</p>\r\n<p>b</p></body>", "one, ,two", "Feed", "http://example.org/1", "data", true);
			XmlElement item = (XmlElement)rss.SelectSingleNode("/rss[@version='2.0']/channel/item");
			Assert.Equal("Subject", Text(item, "title"));
			Assert.Equal("<p>a</p> <p>b</p>", Text(item, "description"));
			Assert.Equal(2, item.SelectNodes("category").Count);
			Assert.Equal("two", Text(item, "category[2]"));
			Assert.Equal("Feed", Text(item, "source"));
			Assert.Equal("http://example.org/1", Text(item, "source/@url"));
			Assert.Equal("data", item["customData", "http://garbebex.com/schema/extensions"].InnerText);

			// unprocessed body as it is; no source or custom data without values
			item = (XmlElement)p.Fragment("S", "<body>x\r\ny</body>", "", "", "", "", false).SelectSingleNode("/rss/channel/item");
			Assert.Equal("<body>x\r\ny</body>", Text(item, "description"));
			Assert.Null(item.SelectSingleNode("source"));
			Assert.Equal(2, item.ChildNodes.Count);
		}
	}
}
