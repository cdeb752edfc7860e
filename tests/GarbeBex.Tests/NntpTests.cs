/*
 * Integration tests that run the newsgroup reader against a live local news server. Small helpers
 * open one NNTP connection per call to read a group's article range or an article's Message-ID.
 * Other helpers post new articles through the inews tool and run NntpManager.Download under a
 * temporarily changed message limit, parsing its RSS output. The tests compare the RSS items'
 * links, descriptions, extension elements and attachments with the articles on the server, and one
 * test runs the full retrieve into an Outlook folder. The group grows from run to run, so every
 * test takes its expectations from the live low and high numbers rather than from fixed counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using GarbeBex.Aggregator;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// Newsgroups read from the INN server that .ci/nntp-setup installs on 127.0.0.1:119 (group
	/// local.garbebex.test, articles 1-4 posted by the setup; more are posted here with inews).
	/// </summary>
	public class NntpTests
	{
		const string Server = "127.0.0.1";
		const string Group = "local.garbebex.test";
		const string AuthGroup = "local.garbebex.auth";
		const string Ext = "http://garbebex.com/schema/extensions";
		const string Att = "http://garbebex.com/schema/attachments";

		// the group's lowest and highest article numbers; fails when there is no server
		static void Range(string group, out int low, out int high)
		{
			NNTP nntp = new NNTP();
			try
			{
				nntp.Connect(Server);
			}
			catch (SocketException e)
			{
				// Only a connect failure is rewrapped with a setup hint. A SelectGroup failure,
				// such as an unknown or login-only group, propagates unchanged once the finally
				// block has disconnected.
				throw new InvalidOperationException("No news server on " + Server + ":119 (run .ci/nntp-setup as root): " + e.Message);
			}
			try
			{
				nntp.SelectGroup(group, out low, out high);
			}
			finally
			{
				nntp.Disconnect();
			}
		}

		static string MessageId(int article)
		{
			NNTP nntp = new NNTP();
			nntp.Connect(Server);
			try
			{
				nntp.SelectGroup(Group);
				// The lazy group with \r$ under Multiline stops before the CR of the CRLF line
				// end, so the value has no trailing \r. When no such header matches,
				// Groups[1].Value is an empty string.
				return Regex.Match(nntp.DownloadArticle(article.ToString()), "^Message-ID: (.*?)\r$", RegexOptions.Multiline).Groups[1].Value;
			}
			finally
			{
				nntp.Disconnect();
			}
		}

		// posts an article with inews and waits until the server counts it; returns its number
		static int Post(string subject, string body)
		{
			int low, high;
			// The high mark read before posting is the baseline that the polling loop below waits
			// to see passed.
			Range(Group, out low, out high);
			// With -h, inews reads a whole article, headers included, from standard input.
			ProcessStartInfo start = new ProcessStartInfo("inews", "-h");
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardError = true;
			using (Process inews = Process.Start(start))
			{
				// One empty line separates the headers from the body.
				byte[] article = Encoding.ASCII.GetBytes("From: Test Poster <poster@garbebex.example>\nNewsgroups: " + Group + "\nSubject: " + subject + "\n\n" + body);
				inews.StandardInput.BaseStream.Write(article, 0, article.Length);
				inews.StandardInput.Close();
				// Standard error is read to the end before WaitForExit, so a full pipe cannot
				// stall the child process, and its text goes into the failure message.
				string error = inews.StandardError.ReadToEnd();
				inews.WaitForExit();
				Assert.True(inews.ExitCode == 0, "inews failed: " + error);
			}
			// Polls up to 100 times at 100 ms, about 10 seconds, until the high mark moves. The
			// assert then demands exactly one new article, so any other article arriving at the
			// same moment fails it.
			int now = high;
			for (int i = 0; i < 100 && now == high; i++)
			{
				Thread.Sleep(100);
				Range(Group, out low, out now);
			}
			Assert.Equal(high + 1, now);
			return now;
		}

		static XmlNodeList Download(string group, string user, string password, bool attachments, int maxItems, ref int mostRecentId)
		{
			// MaxNNTPMessages is a static setting, so it is swapped in for this one call and
			// restored in finally, even when Download throws.
			int oldMax = ConfigInfo.MaxNNTPMessages;
			ConfigInfo.MaxNNTPMessages = maxItems;
			try
			{
				Stream stream;
				// mostRecentId goes in as the last article seen and comes back as the newest
				// article read, as the tests below check.
				NntpManager.Download("nntp://" + Server + "/" + group, user, password, attachments, ref mostRecentId, out stream);
				XmlDocument doc = new XmlDocument();
				doc.Load(stream);
				return doc.SelectNodes("/rss/channel/item");
			}
			finally
			{
				ConfigInfo.MaxNNTPMessages = oldMax;
			}
		}

		static List<string> Ids(XmlNodeList items)
		{
			List<string> ids = new List<string>();
			foreach (XmlNode item in items)
				ids.Add(item["link"].InnerText.Substring(("nntp://" + Server + "/" + Group + "/").Length));
			return ids;
		}

		static XmlNode BySubject(XmlNodeList items, string subject)
		{
			foreach (XmlNode item in items)
				if (item["title"].InnerText == subject)
					return item;
			// Throws instead of returning null, so a missing article fails with its subject in the
			// message.
			throw new InvalidOperationException("no article " + subject);
		}

		static byte[] Content(Attachment a)
		{
			// Reads the stored attachment file through the non-public StoredPath property, found
			// by reflection on the attachment's runtime type.
			return File.ReadAllBytes((string)a.GetType().GetProperty("StoredPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a, null));
		}

		[Fact]
		public void NewsgroupArticlesBecomePostsAndASecondRetrieveAddsOnlyNewOnes()
		{
			int low, high;
			Range(Group, out low, out high);
			int oldMax = ConfigInfo.MaxNNTPMessages;
			// every article, however many earlier runs have posted
			ConfigInfo.MaxNNTPMessages = 100000;
			try
			{
				ApplicationClass app = new ApplicationClass();
				MAPIFolder newsFolder = GetNewsTests.NewNewsFolder(app);
				// Subscribes one outline entry for the group, with attachment download on, through
				// the subscriptions file that CreateFromInitFile reads next.
				GetNewsTests.WriteSubscriptions(GetNewsTests.Outline(Group, "nntp://" + Server + "/" + Group, "ng:downloadAttachments='True'"));

				SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
				SyncData syncData = new SyncData();
				news.SetSyncData(syncData);
				Connect connect = GetNewsTests.NewConnect();
				PostManager postManager = new PostManager(app, connect);
				// Init must succeed before any retrieve. The monitor gets the folder part of the
				// same sync data that the subscription manager holds.
				Assert.True(postManager.Init(new FolderMonitor(connect, news, syncData.folderSyncData), syncData));

				using (GetNewsTests.UiThread ui = new GetNewsTests.UiThread(postManager))
				{
					GetNewsTests.Retrieve(new NewsProcessor(postManager, news));
					Dictionary<string, MAPIFolder> folders = GetNewsTests.SubFolders(newsFolder);
					Assert.Equal(new[] { Group }, new List<string>(folders.Keys));
					MAPIFolder folder = folders[Group];
					// With the limit above the group size, each article from low to high becomes
					// one post. For example, low 1 and high 7 give 7 items.
					Assert.Equal(high - low + 1, folder.Items.Count);

					Dictionary<string, PostItem> posts = GetNewsTests.Posts(folder);
					string plain = posts["Plain text article"].HTMLBody;
					Assert.Contains("ngbody ngplain", plain);
					Assert.Contains("This is a plain text article.<br>", plain);
					// The line that began with a dot arrives with exactly one dot, so the
					// transfer's dot-stuffing has been undone.
					Assert.Contains("\n.A line that starts with a dot.<br>", plain);
					Assert.Equal("Test Poster", posts["Plain text article"].SenderName);

					string html = posts["HTML article"].HTMLBody;
					Assert.DoesNotContain("ngplain", html);
					Assert.Contains("<p>Gr\u00fc\u00dfe aus dem <b>Test</b> &ndash; HTML part.</p>", html);

					PostItem uu = posts["Uuencoded attachment"];
					Assert.Contains("Here comes a file.", uu.HTMLBody);
					// The uuencoded block is taken out of the body and turned into the one
					// attachment.
					Assert.DoesNotContain("begin 644", uu.HTMLBody);
					Assert.Equal(1, uu.Attachments.Count);
					// Outlook collections are 1-based, so Attachments[1] is the first attachment.
					Assert.Equal("hello.txt", uu.Attachments[1].DisplayName);
					Assert.Equal("Hello from the GarbeBex uuencode test.\n", Encoding.ASCII.GetString(Content(uu.Attachments[1])));

					PostItem mime = posts["MIME attachment"];
					Assert.Contains("The binary file is attached.", mime.HTMLBody);
					Assert.Equal("data.bin", mime.Attachments[1].DisplayName);

					// one article more on the server: the second retrieve adds just that one
					string subject = "Between two retrieves " + Guid.NewGuid().ToString("N");
					// The GUID in the subject keeps this article apart from those left by earlier
					// runs, so the lookup by subject finds exactly this one.
					Post(subject, "Posted between two retrieves.\n");
					GetNewsTests.Retrieve(new NewsProcessor(postManager, news));
					// One item more than before shows that the second retrieve skipped the
					// articles already stored.
					Assert.Equal(high - low + 2, folder.Items.Count);
					Assert.Contains("Posted between two retrieves.", GetNewsTests.Posts(folder)[subject].HTMLBody);
				}
			}
			finally
			{
				// Restored even on failure, because other tests read this static limit.
				ConfigInfo.MaxNNTPMessages = oldMax;
			}
		}

		[Fact]
		public void DownloadTakesTheNewestArticlesAfterTheLastOneSeen()
		{
			int low, high;
			Range(Group, out low, out high);

			// a fresh subscription: the newest MaxNNTPMessages articles
			int id = -1;
			// A fresh subscription (id -1) with a limit of 2 gets the two newest articles, newest
			// first, and id becomes the highest article number.
			Assert.Equal(new[] { MessageId(high), MessageId(high - 1) }, Ids(Download(Group, "", "", true, 2, ref id)));
			Assert.Equal(high, id);

			// a window wider than the group: every article, the lowest too
			id = -1;
			// With a limit 10 above the group size, all high - low + 1 articles come back, and the
			// last item is the lowest article.
			List<string> all = Ids(Download(Group, "", "", true, high - low + 10, ref id));
			Assert.Equal(high - low + 1, all.Count);
			Assert.Equal(MessageId(low), all[all.Count - 1]);

			// never below the article seen last
			id = high - 1;
			// Starting from high - 1, only article high is newer. A second call from high returns
			// nothing and leaves id unchanged.
			Assert.Equal(new[] { MessageId(high) }, Ids(Download(Group, "", "", true, 35, ref id)));
			Assert.Equal(high, id);
			Assert.Empty(Download(Group, "", "", true, 35, ref id));
			Assert.Equal(high, id);

			// the check a new subscription makes: the group answers, no article is read
			id = Int32.MaxValue;
			// Int32.MaxValue as the last id seen yields no items and comes back unchanged.
			Assert.Empty(Download(Group, "", "", true, 35, ref id));
			Assert.Equal(Int32.MaxValue, id);

			id = -1;
			// An unknown group surfaces as an ApplicationException that carries the server's reply
			// text.
			Assert.Contains("No such group", Assert.Throws<ApplicationException>(() => Download("local.garbebex.none", "", "", true, 35, ref id)).Message);
		}

		[Fact]
		public void DownloadDecodesPlainMimeAndUuencodedArticles()
		{
			int low, high;
			Range(Group, out low, out high);
			// id 0 with a limit of high covers every article, since the count high - low + 1 never
			// exceeds high.
			int id = 0;
			XmlNodeList items = Download(Group, "", "", true, high, ref id);

			// dot-stuffing undone; plain text encoded to HTML, line ends to <br>
			XmlNode plain = BySubject(items, "Plain text article");
			// CRs are removed before comparing, so the check does not depend on the line-end form
			// of the output.
			Assert.Equal("This is a plain text article.<br>\n.A line that starts with a dot.<br>\nLast line.<br>\n", plain["description"].InnerText.Replace("\r", ""));
			// transformPath names the stylesheet by content kind: plain here, html for the next
			// article.
			Assert.Equal("usenet post (plain).xslt", plain["transformPath", Ext].InnerText);
			Assert.Contains("Newsgroups: " + Group, plain["headers", Ext].InnerText);

			// the text/html part wins over the quoted-printable plain one
			XmlNode html = BySubject(items, "HTML article");
			Assert.Equal("usenet post (html).xslt", html["transformPath", Ext].InnerText);
			Assert.Equal("<html><body><p>Gr\u00fc\u00dfe aus dem <b>Test</b> &ndash; HTML part.</p></body></html>", html["description"].InnerText.Trim());
			// An article without files gets no attachments element at all.
			Assert.Null(html["attachments", Att]);

			// the uuencoded block becomes a file and leaves the body
			XmlNode uu = BySubject(items, "Uuencoded attachment");
			Assert.Equal("Here comes a file.<br>\n<br>\n<br>\n", uu["description"].InnerText.Replace("\r", ""));
			XmlNode file = uu["attachments", Att]["attachment", Att];
			Assert.Equal("hello.txt", file["filename", Att].InnerText);
			Assert.Equal("Hello from the GarbeBex uuencode test.\n", Encoding.ASCII.GetString(Convert.FromBase64String(file["base64data", Att].InnerText)));

			XmlNode mime = BySubject(items, "MIME attachment");
			file = mime["attachments", Att]["attachment", Att];
			Assert.Equal("data.bin", file["filename", Att].InnerText);
			// The bytes are compared in the base64 form in which they are written to the RSS.
			Assert.Equal("AAEC//5HYXJiZUJleCBiaW5hcnkgYXR0YWNobWVudA0K", file["base64data", Att].InnerText);

			// without attachment download, a note instead of the files
			id = 0;
			// The same articles with attachment download off: the MIME file is dropped and the
			// uuencoded article's body gets a notice instead.
			items = Download(Group, "", "", false, high, ref id);
			Assert.Null(BySubject(items, "MIME attachment")["attachments", Att]);
			Assert.Contains("Turn on attachment download", BySubject(items, "Uuencoded attachment")["description"].InnerText);
		}

		[Fact]
		public void TwoUuencodedFilesInOneArticleAreTwoAttachments()
		{
			string subject = "Two files " + Guid.NewGuid().ToString("N");
			// Two uuencoded blocks in one body. The text lines around them must stay in the
			// description, in order.
			int article = Post(subject, "First file:\nbegin 644 legend.txt\n#86)C\n`\nend\nSecond file, send it back:\nbegin 600 b.txt\n#9&5F\n`\nend\nThe end.\n");
			// Starting from article - 1, only articles newer than the one just posted are read.
			int id = article - 1;
			XmlNode item = BySubject(Download(Group, "", "", true, 35, ref id), subject);
			List<string> files = new List<string>();
			foreach (XmlNode a in item["attachments", Att].ChildNodes)
				files.Add(a["filename", Att].InnerText + "=" + Encoding.ASCII.GetString(Convert.FromBase64String(a["base64data", Att].InnerText)));
			// The attachments keep the order of their blocks in the body.
			Assert.Equal(new[] { "legend.txt=abc", "b.txt=def" }, files);
			// Each removed block leaves one empty line, a lone <br>, in its place.
			Assert.Equal("First file:<br>\n<br>\nSecond file, send it back:<br>\n<br>\nThe end.<br>\n", item["description"].InnerText.Replace("\r", ""));
		}

		[Fact]
		public void ALineLongerThanTheReadBufferIsRead()
		{
			string subject = "Long line " + Guid.NewGuid().ToString("N");
			// The short article is posted first. Download reads newest first, so it is read after
			// the long one on the same connection.
			int before = Post(subject + " before", "A short article.\n");
			string longLine = new string('x', 10000);
			Post(subject, "Start.\n" + longLine + "\nEnd.\n");
			int id = before - 1;
			XmlNodeList items = Download(Group, "", "", true, 35, ref id);
			Assert.Equal("Start.<br>\n" + longLine + "<br>\nEnd.<br>\n", BySubject(items, subject)["description"].InnerText.Replace("\r", ""));
			// the article read after it on the same connection
			Assert.Equal("A short article.<br>\n", BySubject(items, subject + " before")["description"].InnerText.Replace("\r", ""));
		}

		[Fact]
		public void LoginGroupNeedsItsCredentials()
		{
			int low, high;
			// The open group is checked first, so a missing server fails here with the setup hint
			// before the login checks run.
			Range(Group, out low, out high);
			// Selecting the login-only group without credentials throws ApplicationException.
			Assert.Throws<ApplicationException>(() => Range(AuthGroup, out low, out high));
			int id = -1;
			Assert.Throws<ApplicationException>(() => Download(AuthGroup, "", "", true, 35, ref id));
			// With a wrong password, the message says the login was refused.
			Assert.Contains("refused the login", Assert.Throws<ApplicationException>(() => Download(AuthGroup, "garbebex", "wrong", true, 35, ref id)).Message);
			XmlNodeList items = Download(AuthGroup, "garbebex", "garbebex-test", true, 35, ref id);
			// Items come newest first, so item 1 is the older article and item 0 the newer one.
			Assert.Equal(new[] { "Members only 1", "Members only 2" }, new[] { items[1]["title"].InnerText, items[0]["title"].InnerText });
		}
	}
}
