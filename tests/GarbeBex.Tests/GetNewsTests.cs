/*
 * Drives feed retrieval end to end against a loopback HTTP server. NewNewsFolder and
 * WriteSubscriptions reset the add-in's data files and news folder. SubscriptionManager, SyncData,
 * Connect, PostManager and FolderMonitor are then joined, and NewsProcessor.StartRetrieve runs
 * while UiThread keeps Connect.SyncForm on an STA message loop. Retrieve blocks until a run has
 * ended, and SubFolders and Posts read back the folders and posts for assertions. Smaller tests
 * call Subscription fetching, folder naming and FolderMonitor events directly. The helpers write
 * shared static state (ConfigInfo IDs, files under AggregatorConfig.InstallPath,
 * Connect.SyncForm), so each test resets what it uses first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using GarbeBex.Aggregator;
using MapiHelp;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// Get News: feeds served on this machine, retrieved through NewsProcessor into the Outlook
	/// stand-in by the real PostManager, with the classes joined as the add-in joins them.
	/// </summary>
	public class GetNewsTests
	{
		// Connect.SyncForm on a thread of its own with a message loop, as on Outlook's UI thread.
		internal class UiThread : IDisposable
		{
			/// <summary>
			/// Assigned on the new thread; the constructor waits on ready before returning, so
			/// callers never see it null.
			/// </summary>
			public Form1 Form;
			readonly Thread thread;

			public UiThread(PostManager postManager)
			{
				ManualResetEvent ready = new ManualResetEvent(false);
				// The form is built on the thread that then runs its message loop, so Invoke from
				// other threads is marshalled onto that loop.
				thread = new Thread(() => { Form = new Form1(postManager); ready.Set(); System.Windows.Forms.Application.Run(); });
				// Windows Forms needs a single-threaded apartment, and the state has to be set
				// before Start.
				thread.SetApartmentState(ApartmentState.STA);
				thread.IsBackground = true;
				thread.Start();
				ready.WaitOne();
				Connect.SyncForm = Form;
			}

			public void Dispose()
			{
				// Cleared first so that nothing marshals work onto the form while it is being
				// disposed.
				Connect.SyncForm = null;
				// Dispose and ExitThread run on the form's own thread, as Windows Forms requires;
				// Invoke blocks until both have run.
				Form.Invoke(new MethodInvoker(() => { Form.Dispose(); System.Windows.Forms.Application.ExitThread(); }));
				// Mono may keep a second message loop polling after ExitThread; the thread is a background one.
				thread.Join(5000);
			}
		}

		// A fresh add-in data folder and a fresh news folder in the stand-in's store.
		internal static MAPIFolder NewNewsFolder(ApplicationClass app)
		{
			// File.Delete does not throw for an absent file, so this also works on a first run.
			// The OPML, its backup and both databases are removed, so no subscriptions or sync
			// state survive from an earlier test.
			foreach (string f in new[] { "GarbeBexSubs.opml", "GarbeBexSubs.opml.backup", "sync.db", "posts.db" })
				File.Delete(Path.Combine(AggregatorConfig.InstallPath, f));
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			// The GUID in "N" form makes the name unique, so tests sharing one store never meet
			// each other's folder.
			MAPIFolder news = inbox.Folders.Add("News " + Guid.NewGuid().ToString("N"), OlItemType.olPostItem);
			// Later assertions rely on these static IDs naming this folder; for example,
			// GetFolderEID with an empty name returns its EntryID.
			ConfigInfo.NewsFolderStoreID = news.StoreID;
			ConfigInfo.NewsFolderEntryID = news.EntryID;
			return news;
		}

		internal static void WriteSubscriptions(params string[] outlines)
		{
			// Outlines are concatenated as given inside one body element with no escaping, so
			// titles and URLs must already be valid inside a single-quoted XML attribute. The ng
			// prefix is bound here for the ng: attributes that Outline writes.
			File.WriteAllText(Path.Combine(AggregatorConfig.InstallPath, "GarbeBexSubs.opml"),
				"<?xml version='1.0'?><opml xmlns:ng='http://garbebex.com/schema/opml'><body>" + string.Join("", outlines) + "</body></opml>");
		}

		internal static string Outline(string title, string url, string extra)
		{
			// extra is pasted verbatim before the closing slash, e.g.
			// "ng:downloadAttachments='True'" for the enclosure feed; every outline gets
			// folderType auto.
			return "<outline title='" + title + "' xmlurl='" + url + "' ng:folderType='auto' " + extra + "/>";
		}

		internal static Connect NewConnect()
		{
			Connect connect = new Connect();
			MapiHelper mapi = new MapiHelper();
			Assert.True(mapi.Init());
			// The helper goes into Connect's private field by reflection. If that field were
			// renamed, GetField would return null and SetValue would throw NullReferenceException
			// in every test that builds a Connect.
			typeof(Connect).GetField("_mapiHelp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connect, mapi);
			return connect;
		}

		internal static void Retrieve(NewsProcessor np)
		{
			ManualResetEvent ended = new ManualResetEvent(false);
			EndRetrieveEventHandler onEnd = (s, e) => ended.Set();
			// Subscribed before StartRetrieve, so an end that comes quickly cannot be missed.
			np.OnEndRetrieve += onEnd;
			np.StartRetrieve(NewsProcessor.RetrieveMode.All);
			// Waits up to 60 seconds; a timeout fails the test instead of hanging it.
			Assert.True(ended.WaitOne(60000), "retrieve did not end");
			// Removed so that a later Retrieve on the same NewsProcessor does not set this run's
			// event.
			np.OnEndRetrieve -= onEnd;
			// The end event alone is not taken as the end. Polling in 20 ms steps until
			// IsRetrieving reports false keeps callers from reading folders or starting the next
			// run while a retrieve is still reported.
			while (NewsProcessor.IsRetrieving())
				Thread.Sleep(20);
		}

		internal static Dictionary<string, MAPIFolder> SubFolders(MAPIFolder folder)
		{
			Dictionary<string, MAPIFolder> result = new Dictionary<string, MAPIFolder>();
			Folders folders = folder.Folders;
			// Keyed by folder name; if two folders share a name, the later one overwrites the
			// earlier.
			for (MAPIFolder f = folders.GetFirst(); f != null; f = folders.GetNext())
				result[f.Name] = f;
			return result;
		}

		internal static Dictionary<string, PostItem> Posts(MAPIFolder folder)
		{
			Dictionary<string, PostItem> result = new Dictionary<string, PostItem>();
			Items items = folder.Items;
			for (object i = items.GetFirst(); i != null; i = items.GetNext())
				result.Add(((PostItem)i).Subject, (PostItem)i);
			return result;
		}

		static byte[] Bytes(string s)
		{
			return Encoding.UTF8.GetBytes(s);
		}

		static string Rss(string title, string items)
		{
			// Items are inserted raw after the fixed channel title, link and description.
			return "<?xml version='1.0'?><rss version='2.0'><channel><title>" + title + "</title><link>http://example.org/</link><description>d</description>" + items + "</channel></rss>";
		}

		[Fact]
		public void GetNewsPutsEachItemOnceIntoItsFeedsFolder()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				string b = server.BaseUrl;
				int gzipServed = 0, notModified = 0;
				string gzipFeed = Rss("Gzip Feed",
					"<item><title>First gzip</title><link>" + b + "posts/1.html</link><guid>" + b + "g1</guid><author>alice@example.org (Alice)</author>" +
					"<pubDate>Tue, 01 Mar 2005 10:00:00 GMT</pubDate><description>&lt;p&gt;One &lt;a href=\"rel/page.html\"&gt;relative&lt;/a&gt;&lt;/p&gt;</description></item>" +
					"<item><title>Second gzip</title><link>" + b + "posts/2.html</link><guid>" + b + "g2</guid><description>Two</description></item>");
				// Runs on the server thread. A failed Accept-Encoding assertion throws, and
				// LocalHttpServer turns that into a 500, so the feed would then never reach a
				// folder.
				server.On("/gzip.xml", (req, res) =>
				{
					Assert.Contains("gzip", req.Headers["Accept-Encoding"]);
					MemoryStream packed = new MemoryStream();
					// leaveOpen is true so that packed stays readable after the using block
					// disposes the GZipStream, which is when the gzip trailer is written.
					using (GZipStream z = new GZipStream(packed, CompressionMode.Compress, true))
						z.Write(Bytes(gzipFeed), 0, Bytes(gzipFeed).Length);
					res.AddHeader("Content-Encoding", "gzip");
					res.ContentType = "application/rss+xml";
					res.OutputStream.Write(packed.ToArray(), 0, (int)packed.Length);
					// Interlocked because the count is written on the server thread and read on
					// the test thread; the second run must bring it to 2.
					Interlocked.Increment(ref gzipServed);
				});
				// The enclosure's declared length of 11 matches the 11 bytes served at
				// /files/notes.txt, and downloadAttachments is set on this feed's outline.
				server.On("/enclosure.xml", "application/rss+xml", Bytes(Rss("Enclosure Feed",
					"<item><title>With file</title><link>" + b + "e/1.html</link><guid>" + b + "e1</guid><description>See the notes</description>" +
					"<enclosure url='" + b + "files/notes.txt' length='11' type='text/plain'/></item>" +
					"<item><title>Without file</title><link>" + b + "e/2.html</link><guid>" + b + "e2</guid><description>Nothing attached</description></item>")));
				server.On("/files/notes.txt", "text/plain", Bytes("hello notes"));
				server.On("/atom.xml", (req, res) =>
				{
					// Conditional GET: a request carrying the ETag from the earlier answer gets a
					// 304 with no body and is counted.
					if (req.Headers["If-None-Match"] == "\"v1\"")
					{
						res.StatusCode = 304;
						Interlocked.Increment(ref notModified);
						return;
					}
					res.AddHeader("ETag", "\"v1\"");
					res.ContentType = "application/atom+xml";
					byte[] body = Bytes("<?xml version='1.0'?><feed xmlns='http://www.w3.org/2005/Atom'><title>Atom Feed</title><link href='http://example.org/'/><id>urn:f</id><updated>2005-03-02T10:00:00Z</updated>" +
						"<entry><title>Atom one</title><link rel='alternate' href='" + b + "a/1'/><id>" + b + "a1</id><author><name>Bob</name></author><updated>2005-03-02T11:00:00Z</updated><content type='html'>&lt;b&gt;bold&lt;/b&gt;</content></entry>" +
						"<entry><title>Atom two</title><link rel='alternate' href='" + b + "a/2'/><id>" + b + "a2</id><author><name>Bob</name></author><updated>2005-03-02T12:00:00Z</updated><content>plain</content></entry></feed>");
					res.OutputStream.Write(body, 0, body.Length);
				});
				// 410 Gone; the test later expects this subscription to be removed from the list.
				server.On("/gone.xml", (req, res) => { res.StatusCode = 410; });
				// An HTML page with no feed link; it must fail for itself without stopping the
				// other feeds.
				server.On("/page.html", "text/html", Bytes("<html><body>no feed here"));

				ApplicationClass app = new ApplicationClass();
				MAPIFolder newsFolder = NewNewsFolder(app);
				WriteSubscriptions(Outline("Gzip Feed", b + "gzip.xml", ""), Outline("Enclosure Feed", b + "enclosure.xml", "ng:downloadAttachments='True'"),
					Outline("Atom Feed", b + "atom.xml", ""), Outline("Gone Feed", b + "gone.xml", ""), Outline("Not a feed", b + "page.html", ""));

				// as Connect.StartGarbeBex and InitPostManager join them
				SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
				SyncData syncData = new SyncData();
				news.SetSyncData(syncData);
				Connect connect = NewConnect();
				PostManager postManager = new PostManager(app, connect);
				FolderMonitor folderMonitor = new FolderMonitor(connect, news, syncData.folderSyncData);
				// Init receives the monitor and sync data created above; a false result fails here
				// rather than during retrieval.
				Assert.True(postManager.Init(folderMonitor, syncData));

				using (UiThread ui = new UiThread(postManager))
				{
					// Outlook is only touched on the thread SyncForm was created on
					List<int> outlookThreads = new List<int>();
					// FolderAdd fires once for each feed folder created under the news folder; the
					// lock guards the list in case handlers run on different threads.
					newsFolder.Folders.FolderAdd += f => { lock (outlookThreads) outlookThreads.Add(Thread.CurrentThread.ManagedThreadId); };
					NewsProcessor np = new NewsProcessor(postManager, news);
					Retrieve(np);
					// Reads the UI thread's managed ID by running on that thread. All three
					// entries, one per feed folder, must equal it.
					int uiThread = (int)ui.Form.Invoke(new Func<int>(() => Thread.CurrentThread.ManagedThreadId));
					Assert.Equal(new[] { uiThread, uiThread, uiThread }, outlookThreads);

					Dictionary<string, MAPIFolder> folders = SubFolders(newsFolder);
					// Only the three feeds that delivered items get folders; the 410 feed and the
					// HTML page get none.
					Assert.Equal(new[] { "Atom Feed", "Enclosure Feed", "Gzip Feed" }, new SortedSet<string>(folders.Keys));

					Dictionary<string, PostItem> gzip = Posts(folders["Gzip Feed"]);
					Assert.Equal(new[] { "First gzip", "Second gzip" }, new SortedSet<string>(gzip.Keys));
					PostItem first = gzip["First gzip"];
					Assert.Contains("class=\"ngtitle\"", first.HTMLBody);
					// The relative href rel/page.html is resolved against the item's link
					// .../posts/1.html, giving .../posts/rel/page.html.
					Assert.Contains("href=\"" + b + "posts/rel/page.html\"", first.HTMLBody);
					// The sender is the parenthesised name from the RSS author field, not the
					// address.
					Assert.Equal("Alice", first.SenderName);
					Assert.Equal(new DateTime(2005, 3, 1, 10, 0, 0, DateTimeKind.Utc), first.ReceivedTime.ToUniversalTime());
					Assert.Equal("Gzip Feed", first.UserProperties["Feed Name"].Value);

					Dictionary<string, PostItem> enclosure = Posts(folders["Enclosure Feed"]);
					// Both items arrive, but only the one with an enclosure carries the downloaded
					// file.
					Assert.Equal(2, enclosure.Count);
					Assert.Equal(1, enclosure["With file"].Attachments.Count);
					// Outlook attachment collections are 1-based, so [1] is the first attachment.
					Assert.Equal("notes.txt", enclosure["With file"].Attachments[1].DisplayName);
					Assert.Equal(0, enclosure["Without file"].Attachments.Count);

					Dictionary<string, PostItem> atom = Posts(folders["Atom Feed"]);
					Assert.Equal(new[] { "Atom one", "Atom two" }, new SortedSet<string>(atom.Keys));
					Assert.Equal("Bob", atom["Atom one"].SenderName);
					// Atom content of type html is unescaped into the body as markup.
					Assert.Contains("<b>bold</b>", atom["Atom one"].HTMLBody);

					// the 410 feed is gone from the subscriptions; the page that is no feed failed alone
					List<string> urls = new List<string>();
					foreach (Subscription s in news.GetCompleteSubscriptionList())
						urls.Add(s.url);
					Assert.DoesNotContain(b + "gone.xml", urls);
					Assert.Contains(b + "page.html", urls);
					// FeedNames and FeedDispositions are parallel arrays, so a feed's status is
					// read at the index of its name.
					string[] names = ui.Form.FeedNames, states = ui.Form.FeedDispositions;
					Assert.StartsWith("Error", states[Array.IndexOf(names, "Not a feed")]);
					Assert.Equal("2 new posts", states[Array.IndexOf(names, "Gzip Feed")]);

					// the second run, on the same NewsProcessor: the Atom feed answers 304, the others
					// send the same items again
					Retrieve(np);
					// One gzip request per run.
					Assert.Equal(2, gzipServed);
					// Only the second Atom request carried If-None-Match, so it alone got a 304.
					Assert.Equal(1, notModified);
					folders = SubFolders(newsFolder);
					Assert.Equal(3, folders.Count);
					// Still two posts each: items fetched again are not posted a second time.
					Assert.Equal(2, folders["Gzip Feed"].Items.Count);
					Assert.Equal(2, folders["Enclosure Feed"].Items.Count);
					Assert.Equal(2, folders["Atom Feed"].Items.Count);
				}
			}
		}

		[Fact]
		public void StatusWindowShowsTheFeedsOfTheLatestRetrieve()
		{
			// No PostManager is given; only the form's status window is used.
			using (UiThread ui = new UiThread(null))
			{
				// two retrieves of one feed each, as NewsProcessor reports them to SyncForm; the
				// user closes the status window in between
				string[] row = (string[])ui.Form.Invoke(new Func<string[]>(() =>
				{
					// The whole sequence runs inside Invoke on the UI thread, since the form and
					// its status window belong to it. item keeps row 0 of the last Status window
					// found.
					ListViewItem item = null;
					foreach (string feed in new[] { "First Feed", "Second Feed" })
					{
						// ResetStats, AddFeeds and SetFeedDisposition are called in this order, as
						// for one retrieve; index 0 is the only row each time.
						ui.Form.ResetStats();
						ui.Form.AddFeeds(new[] { feed });
						ui.Form.SetFeedDisposition(0, feed + " done", true);
						// The Status window is found among the application's open forms, and its
						// list view is looked up by the name lvFeeds.
						foreach (Form f in System.Windows.Forms.Application.OpenForms)
							if (f is Status)
							{
								item = ((ListView)f.Controls["lvFeeds"]).Items[0];
								// Closing the window after the first feed means the second
								// retrieve has to bring it back showing its own row.
								if (feed == "First Feed")
									f.Close();
							}
					}
					return new[] { item.Text, item.SubItems[1].Text };
				}));
				// The reopened window shows the second feed and its disposition, not a leftover
				// row from the first.
				Assert.Equal(new[] { "Second Feed", "Second Feed done" }, row);
			}
		}

		static Subscription Feed(string url)
		{
			return Subscription.CreateSubscription(url);
		}

		static XmlDocument Fetch(Subscription s)
		{
			// As the tests below assert, this returns the parsed channel holding only unseen
			// items, or null when nothing is new.
			return s.RetrieveAndParse(DateTime.Now, false, false, true, new object(), true);
		}

		[Fact]
		public void OnlyItemsNotSeenBeforeAreNew()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				string items = "<item><title>One</title><link>http://example.org/1</link><description>a</description></item>" +
					"<item><title>Two</title><link>http://example.org/2</link><description>b</description></item>";
				server.On("/feed.xml", "text/xml", Bytes(Rss("Feed", items)));
				Subscription s = Feed(server.BaseUrl + "feed.xml");

				// The XPath starts at channel because the returned document's root is the channel
				// element, not rss.
				Assert.Equal(2, Fetch(s).SelectNodes("/channel/item").Count);
				// the same items again: nothing new
				Assert.Null(Fetch(s));
				// one more item and one changed item
				server.On("/feed.xml", "text/xml", Bytes(Rss("Feed", items.Replace(">b<", ">b, edited<") +
					"<item><title>Three</title><link>http://example.org/3</link><description>c</description></item>")));
				// Two's description changed, so without a guid it counts as new again; One is
				// unchanged and is left out.
				XmlNodeList fresh = Fetch(s).SelectNodes("/channel/item/title");
				Assert.Equal(new[] { "Two", "Three" }, new[] { fresh[0].InnerText, fresh[1].InnerText });

				// with UseGuid an item is the same while its guid is, whatever else changes
				server.On("/guid.xml", "text/xml", Bytes(Rss("Feed", "<item><title>G</title><guid>urn:g1</guid><description>v1</description></item>")));
				Subscription g = Feed(server.BaseUrl + "guid.xml");
				// With UseGuid the guid alone decides, so the changed description below brings
				// nothing new.
				g.UseGuid = true;
				Assert.NotNull(Fetch(g));
				server.On("/guid.xml", "text/xml", Bytes(Rss("Feed", "<item><title>G</title><guid>urn:g1</guid><description>v2</description></item>")));
				Assert.Null(Fetch(g));
			}
		}

		[Fact]
		public void NotModifiedBringsNothingAndGoneMarksTheFeed()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				string lastModified = "Tue, 01 Mar 2005 10:00:00 GMT";
				List<string> conditions = new List<string>();
				server.On("/feed.xml", (req, res) =>
				{
					// Records both conditional headers for each request; a missing header
					// concatenates as empty, so an unconditional request is recorded as "|".
					conditions.Add(req.Headers["If-None-Match"] + "|" + req.Headers["If-Modified-Since"]);
					if (req.Headers["If-None-Match"] == "\"e1\"")
					{
						res.StatusCode = 304;
						return;
					}
					res.AddHeader("ETag", "\"e1\"");
					res.AddHeader("Last-Modified", lastModified);
					byte[] body = Bytes(Rss("Feed", "<item><title>One</title><link>http://example.org/1</link></item>"));
					res.OutputStream.Write(body, 0, body.Length);
				});
				server.On("/gone.xml", (req, res) => { res.StatusCode = 410; });
				server.On("/broken.xml", (req, res) => { res.StatusCode = 500; });

				Subscription s = Feed(server.BaseUrl + "feed.xml");
				// The first fetch gets a 200 with ETag and Last-Modified. The second sends the
				// stored ETag, receives a 304 and returns null, while status stays Succeeded.
				Assert.NotNull(Fetch(s));
				Assert.Null(Fetch(s));
				Assert.Equal(Subscription.State.Succeeded, s.status);
				Assert.Equal("|", conditions[0]);
				// StartsWith, because an If-Modified-Since value may follow the bar.
				Assert.StartsWith("\"e1\"|", conditions[1]);

				Subscription gone = Feed(server.BaseUrl + "gone.xml");
				// A 410 yields null, as when nothing is new, but marks the status Gone.
				Assert.Null(Fetch(gone));
				Assert.Equal(Subscription.State.Gone, gone.status);

				Subscription broken = Feed(server.BaseUrl + "broken.xml");
				// A 500 is not swallowed: the WebException reaches the caller, and status is
				// Failed afterwards.
				Assert.Throws<WebException>(() => Fetch(broken));
				Assert.Equal(Subscription.State.Failed, broken.status);
			}
		}

		[Fact]
		public void AutodiscoveryFindsTheFeedOfAPageReachedThroughARedirect()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				// the page has moved, for good or for now, to another folder; its feed link is relative
				server.On("/old", (req, res) => { res.StatusCode = 301; res.AddHeader("Location", "/blog/index.html"); });
				// A relative Location, resolved against /now, also leads to /blog/index.html.
				server.On("/now", (req, res) => { res.StatusCode = 302; res.AddHeader("Location", "blog/index.html"); });
				// The feed href is relative, so it must be resolved against the page's final URL
				// /blog/index.html, giving /blog/feed.xml. Resolved against the requested URL it
				// would give /feed.xml, which has no handler.
				server.On("/blog/index.html", "text/html", Bytes("<html><head><link rel=\"alternate\" type=\"application/rss+xml\" href=\"feed.xml\"></head><body>blog</body></html>"));
				server.On("/blog/feed.xml", "text/xml", Bytes(Rss("Blog", "<item><title>One</title><link>http://example.org/1</link></item>")));

				foreach (string page in new[] { "old", "now" })
				{
					Subscription s = Subscription.Discover(server.BaseUrl + page);
					Assert.Equal(server.BaseUrl + "blog/feed.xml", s.url);
					// The title comes from the feed's channel element, so discovery also fetched
					// the feed itself.
					Assert.Equal("Blog", s.title);
				}
			}
		}

		[Fact]
		public void EachSubscriptionGetsTheFolderNamedAfterIt()
		{
			Subscription auto = Feed("http://example.org/a.xml");
			auto.AutoFolderName = true;
			auto.FolderName = "Tech";
			auto.title = "Q &amp; A";
			// With AutoFolderName set, FolderName acts as a parent joined to the title by a
			// newline, and the title's &amp; is unescaped.
			Assert.Equal("Tech\nQ & A", auto.GetFolderName());
			auto.FolderName = "";
			Assert.Equal("Q & A", auto.GetFolderName());
			Subscription manual = Feed("http://example.org/m.xml");
			manual.AutoFolderName = false;
			manual.FolderName = "Q & A";
			manual.title = "Other title";
			// A manual subscription uses FolderName as it is and ignores the title.
			Assert.Equal("Q & A", manual.GetFolderName());

			ApplicationClass app = new ApplicationClass();
			MAPIFolder newsFolder = NewNewsFolder(app);
			SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
			SyncData syncData = new SyncData();
			news.SetSyncData(syncData);
			Connect connect = NewConnect();
			PostManager postManager = new PostManager(app, connect);
			Assert.True(postManager.Init(new FolderMonitor(connect, news, syncData.folderSyncData), syncData));

			// FolderName is empty by this point, so this asks for "Q & A" directly under the news
			// folder.
			string autoEID = postManager.GetFolderEID(auto.GetFolderName(), auto.Id, true);
			string otherEID = postManager.GetFolderEID("Other", 0, true);
			// a manual subscription naming the same folder shares it
			Assert.Equal(autoEID, postManager.GetFolderEID(manual.GetFolderName(), manual.Id, false));
			Assert.NotEqual(autoEID, otherEID);
			// Exactly two subfolders: the manual lookup reused "Q & A" instead of adding another.
			Assert.Equal(new[] { "Other", "Q & A" }, new SortedSet<string>(SubFolders(newsFolder).Keys));
			Assert.Equal("Q & A", app.Session.GetFolderFromID(autoEID, newsFolder.StoreID).Name);
			// no folder name and no auto name: the news folder itself
			Assert.Equal(newsFolder.EntryID, postManager.GetFolderEID("", 0, false));

			// the account's outline places a feed in Tech/Linux, neither of them made here yet
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<opml xmlns:ng='http://garbebex.com/schema/opml'><body><outline title='Tech' ng:id='901'><outline title='Linux' ng:id='902'>" +
				Outline("Kernel", "http://example.org/kernel.xml", "ng:id='903' ng:folderID='902'") + "</outline></outline></body></opml>");
			// Loads the nested outlines, so the subscription with id 903 knows its folder 902 and
			// that folder's parent 901.
			news.ReadFromOPML(doc);
			// Creates the missing Tech and Linux folders on the way down, then Kernel inside
			// Linux.
			string eid = postManager.GetFolderEID("Kernel", 903, true);
			Assert.Equal(new[] { "Other", "Q & A", "Tech" }, new SortedSet<string>(SubFolders(newsFolder).Keys));
			MAPIFolder linux = SubFolders(SubFolders(newsFolder)["Tech"])["Linux"];
			Assert.Equal(eid, SubFolders(linux)["Kernel"].EntryID);
		}

		[Fact]
		public void FolderMonitorReportsTheUsersFolderChangesOnly()
		{
			ApplicationClass app = new ApplicationClass();
			MAPIFolder newsFolder = NewNewsFolder(app);
			MAPIFolder feed = newsFolder.Folders.Add("Feed", OlItemType.olPostItem);
			MAPIFolder other = newsFolder.Folders.Add("Other", OlItemType.olPostItem);
			SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
			Subscription sub = Feed("http://example.org/feed.xml");
			sub.AutoFolderName = true;
			// Ties the subscription to the Feed folder by EntryID, so folder events can be matched
			// to it.
			sub.LocalFolderEID = feed.EntryID;
			news.Add(sub);
			FolderMonitor monitor = new FolderMonitor(NewConnect(), news, new SyncData().folderSyncData);
			List<string> seen = new List<string>();
			monitor.FolderRenamed += (o, e) => seen.Add("renamed " + e.OldFolderName + ">" + e.FolderName);
			// ParentEID is compared with Other's EntryID to record where the folder was moved.
			monitor.FolderMoved += (o, e) => seen.Add("moved " + e.FolderName + (e.ParentEID == other.EntryID ? " to Other" : ""));
			monitor.FolderDeleted += (o, e) => seen.Add("deleted " + e.FolderName);
			monitor.FolderCreated += (o, e) => seen.Add("created " + e.FolderName);
			// Starts watching the news folder tree; FindFolderByName then resolves a name below it
			// to an EntryID.
			monitor.InitNewsFolder(newsFolder);
			Assert.Equal(feed.EntryID, monitor.FindFolderByName("Feed"));

			// Renaming the subscription's folder is both reported as an event and written into the
			// subscription.
			feed.Name = "Renamed";
			// the subscription manager follows: the auto folder became the subscription's own folder
			Assert.False(sub.AutoFolderName);
			Assert.Equal("Renamed", sub.FolderName);
			feed.MoveTo(other);
			MAPIFolder sub1 = other.Folders.Add("Sub", OlItemType.olPostItem);
			// While Other is the current sync folder its rename is not reported, which is why no
			// entry for that rename appears in the expected list.
			monitor.CurrentSyncFolderEID = other.EntryID;
			other.Name = "Other2";
			// Cleared again, so the deletion of Sub is reported.
			monitor.CurrentSyncFolderEID = "";
			sub1.Delete();
			Assert.Equal(new[] { "renamed Feed>Renamed", "moved Renamed to Other", "created Sub", "deleted Sub" }, seen);
			// Names below the news folder form a newline-separated path, parent first.
			Assert.Equal(feed.EntryID, monitor.FindFolderByName("Other2\nRenamed"));
		}
	}
}
