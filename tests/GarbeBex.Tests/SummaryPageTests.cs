using System;
using System.Text;
using System.Web;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// The news folder's home page as its script calls the add-in (NewsPage.htm: RenderSummary,
	/// RenderSummaryForFolder, RenderRelatedLinks), after feeds were retrieved into the news folder.
	/// </summary>
	public class SummaryPageTests
	{
		// A feed whose items have the given January 2024 days as publish dates, in the given order.
		static byte[] Feed(string title, string description, params int[] days)
		{
			StringBuilder sb = new StringBuilder("<?xml version='1.0'?><rss version='2.0'><channel><title>" + title + "</title><link>http://example.org/</link><description>d</description>");
			foreach (int d in days)
			{
				sb.Append("<item><title>" + title + " day " + d + "</title><link>http://example.org/" + title + "/" + d + "</link><guid>" + title + "-" + d + "</guid>"
					+ "<description>" + HttpUtility.HtmlEncode(description.Replace("{0}", d.ToString())) + "</description>"
					+ "<pubDate>" + new DateTime(2024, 1, d, 10, 0, 0).ToString("ddd, dd MMM yyyy HH:mm:ss") + " GMT</pubDate></item>");
			}
			return Encoding.UTF8.GetBytes(sb.Append("</channel></rss>").ToString());
		}

		// Starts the add-in, subscribes to each feed of the server through Connect and waits until
		// the retrieve has put the given number of posts in each feed's folder.
		static Connect StartAndRetrieve(ApplicationClass app, LocalHttpServer server, out MAPIFolder newsFolder, string[] titles, int[] counts)
		{
			int wizards;
			Connect connect = ConnectTests.Start(app, out newsFolder, out wizards);
			ConnectTests.PumpUntil(() => !NewsProcessor.IsRetrieving(), 60);
			foreach (string title in titles)
			{
				Assert.Equal("Subscribed to " + title + ".", connect.AddSubscription(server.BaseUrl + title + ".xml"));
				ConnectTests.PumpUntil(() => !NewsProcessor.IsRetrieving(), 60);
			}
			MAPIFolder news = newsFolder;
			ConnectTests.PumpUntil(() =>
			{
				for (int i = 0; i < titles.Length; i++)
					if (ConnectTests.ItemCount(news, titles[i]) != counts[i])
						return false;
				return !NewsProcessor.IsRetrieving();
			}, 60);
			return connect;
		}

		static void StopAndUnsubscribe(Connect connect)
		{
			foreach (GarbeBex.Aggregator.Subscription s in connect.news.GetCompleteSubscriptionList())
				connect.news.Remove(s, false);
			connect.news.WriteToOPML();
			ConnectTests.Stop(connect);
		}

		// The date the page shows for a post: its Publish Date property.
		static string ShownDate(MAPIFolder folder, string subject)
		{
			PostItem post = (PostItem)folder.Items[subject];
			return HttpUtility.HtmlEncode(((DateTime)post.UserProperties["Publish Date"].Value).ToString("g"));
		}

		[Fact]
		public void NewsPageListsEachShownFeedWithItsNewestPosts()
		{
			using (LocalHttpServer server = new LocalHttpServer())
			{
				server.On("/Beta.xml", "application/rss+xml", Feed("Beta", "beta {0}", 1, 2));
				server.On("/Compost.xml", "application/rss+xml", Feed("Compost", "compost {0}", 3));
				server.On("/Hidden.xml", "application/rss+xml", Feed("Hidden", "hidden {0}", 4));
				ApplicationClass app = new ApplicationClass();
				MAPIFolder newsFolder;
				Connect connect = StartAndRetrieve(app, server, out newsFolder, new string[] { "Compost", "Beta", "Hidden" }, new int[] { 1, 2, 1 });
				string savedUser = ConfigInfo.NORLAZAUsername;
				string savedPassword = ConfigInfo.NORLAZAPassword;
				try
				{
					foreach (GarbeBex.Aggregator.Subscription s in connect.news.GetCompleteSubscriptionList())
						if (s.title == "Hidden")
							s.IncludeInNewsPage = false;
					MAPIFolder beta = ConnectTests.FindFolder(newsFolder, "Beta");
					MAPIFolder compost = ConnectTests.FindFolder(newsFolder, "Compost");

					string summary = "";
					string stylesheet = "";
					string page = connect.RenderSummary(newsFolder.EntryID, newsFolder.StoreID, ref summary, ref stylesheet);

					// each shown feed's folder, in name order, links to its own page
					int betaAt = page.IndexOf("ShowFolder('" + beta.EntryID + "', '" + beta.StoreID + "'); return false;\">Beta</a>");
					int compostAt = page.IndexOf("ShowFolder('" + compost.EntryID + "', '" + compost.StoreID + "'); return false;\">Compost</a>");
					Assert.True(betaAt >= 0 && compostAt > betaAt, page);
					// posts with title, link and date, newest first
					Assert.Contains("<a href=\"http://example.org/Compost/3\">Compost day 3</a>", page);
					Assert.Contains(ShownDate(compost, "Compost day 3") + " - Compost", page);
					int newest = page.IndexOf("<a href=\"http://example.org/Beta/2\">Beta day 2</a>");
					int older = page.IndexOf("<a href=\"http://example.org/Beta/1\">Beta day 1</a>");
					Assert.True(newest > betaAt && older > newest && compostAt > older, page);
					Assert.Contains(ShownDate(beta, "Beta day 1") + " - Beta", page);
					// a feed that is not on the news page is left out
					Assert.DoesNotContain("Hidden", page);
					// the summary: unread posts, and the feeds' folders beside the page
					Assert.Contains("3 unread posts in 2 feeds", summary);
					Assert.Contains(">Beta</a> (2)</li>", summary);
					ConfigInfo.NewsPageShowSidebar = false;
					connect.RenderSummary(newsFolder.EntryID, newsFolder.StoreID, ref summary, ref stylesheet);
					ConfigInfo.NewsPageShowSidebar = true;
					Assert.DoesNotContain("Beta", summary);
					Assert.Equal(NGUtils.GetAssemblyDir() + "ngstyles.css", stylesheet);

					// one folder's page
					string folderPage = connect.RenderSummaryForFolder(beta.EntryID, beta.StoreID, "");
					Assert.Contains("Beta day 2", folderPage);
					Assert.Contains("Beta day 1", folderPage);
					Assert.DoesNotContain("Compost", folderPage);

					// related links need a NORLAZA account
					ConfigInfo.NORLAZAUsername = "";
					PostItem post = (PostItem)beta.Items["Beta day 2"];
					Assert.Contains("ShowRelated('" + post.EntryID + "', '" + beta.StoreID + "')", page);
					Assert.Equal(GlobalizedObject._S(typeof(Connect), "Connect_NotAuthorizedNORLAZA", GlobalizedObject._S(typeof(Connect), "BaseURL")),
						connect.RenderRelatedLinks(post.EntryID, beta.StoreID));
					// with one, the account's service finds them by the post's link
					using (NorlazaServer norlaza = new NorlazaServer())
					{
						ConfigInfo.NORLAZAUsername = "tester";
						ConfigInfo.NORLAZAPassword = "test-pass";
						PostItem compostPost = (PostItem)compost.Items["Compost day 3"];
						string related = connect.RenderRelatedLinks(compostPost.EntryID, compost.StoreID);
						Assert.Contains("<a href=\"http://garden-diary.example.com/compost\">Compost in ten weeks</a>", related);
						Assert.Contains("Garden Diary", related);
						Assert.DoesNotContain("tomatoes", related);
						Assert.Contains("No related links were found.", connect.RenderRelatedLinks(post.EntryID, beta.StoreID));
					}
				}
				finally
				{
					ConfigInfo.NORLAZAUsername = savedUser;
					ConfigInfo.NORLAZAPassword = savedPassword;
					StopAndUnsubscribe(connect);
				}
			}
		}

		[Fact]
		public void NewsPageShowsTheNewestPostsAndExcerptsOfTheNewestFirst()
		{
			string words = "";
			for (int i = 0; i < 80; i++)
				words += " lorem";
			using (LocalHttpServer server = new LocalHttpServer())
			{
				// listed out of date order
				server.On("/Excerpts.xml", "application/rss+xml", Feed("Excerpts", "<p>Day <b>{0}</b> &amp; more</p><script>hidden()</script><p>" + words + "</p>", 2, 5, 1, 4, 3));
				ApplicationClass app = new ApplicationClass();
				MAPIFolder newsFolder;
				Connect connect = StartAndRetrieve(app, server, out newsFolder, new string[] { "Excerpts" }, new int[] { 5 });
				int savedPosts = ConfigInfo.NewsPagePosts;
				int savedExcerpts = ConfigInfo.NewsPageExcerpts;
				try
				{
					ConfigInfo.NewsPagePosts = 3;
					ConfigInfo.NewsPageExcerpts = 2;
					MAPIFolder folder = ConnectTests.FindFolder(newsFolder, "Excerpts");
					string page = connect.RenderSummaryForFolder(folder.EntryID, folder.StoreID, "News\\");
					Assert.Contains(">News\\Excerpts</a>", page);

					// the three newest, newest first
					int day5 = page.IndexOf(">Excerpts day 5</a>");
					int day4 = page.IndexOf(">Excerpts day 4</a>");
					int day3 = page.IndexOf(">Excerpts day 3</a>");
					Assert.True(day5 >= 0 && day4 > day5 && day3 > day4, page);
					Assert.DoesNotContain("Excerpts day 2", page);
					Assert.DoesNotContain("Excerpts day 1", page);

					// the two newest get an excerpt: the description's text without its markup
					// and scripts, not the title or links, cut at a word to at most 300 characters
					string[] bodies = page.Split(new string[] { "<div class=\"ngbody\">" }, StringSplitOptions.None);
					Assert.Equal(3, bodies.Length);
					Assert.Contains(">Excerpts day 5</a>", bodies[0]);
					Assert.DoesNotContain("Excerpts day 4", bodies[0]);
					Assert.Contains(">Excerpts day 4</a>", bodies[1]);
					string excerpt = HttpUtility.HtmlDecode(bodies[1].Substring(0, bodies[1].IndexOf("</div>")));
					Assert.StartsWith("Day 5 & more lorem lorem", excerpt);
					Assert.EndsWith(" lorem...", excerpt);
					Assert.True(excerpt.Length <= 303, excerpt);
					Assert.True(excerpt.Length > 290, excerpt);
					Assert.DoesNotContain("hidden", excerpt);

					// no excerpts
					ConfigInfo.NewsPageExcerpts = 0;
					Assert.DoesNotContain("ngbody", connect.RenderSummaryForFolder(folder.EntryID, folder.StoreID, ""));
				}
				finally
				{
					ConfigInfo.NewsPagePosts = savedPosts;
					ConfigInfo.NewsPageExcerpts = savedExcerpts;
					StopAndUnsubscribe(connect);
				}
			}
		}
	}
}
