/*
 * These tests check that RssDocument reads RSS 2.0 (with and without a default namespace), RDF and
 * Atom 1.0 feeds into one RssChannelInfo shape, and that AutoDiscovery finds feed addresses in an
 * HTML page. Every feed test goes through Load, which wraps the XML text in a stream and reads
 * back the parsed channel. The assertions fix how fields map across the formats: a permalink guid
 * as the link, pubDate under the key date, dc:creator as the author, the Atom feed's author passed
 * to its entries, and content chosen over summary.
 */
using System.IO;
using System.Text;
using GarbeBex.Syndication;
using Xunit;

namespace GarbeBex.Tests
{
	public class SyndicationTests
	{
		/// <summary>
		/// The text is encoded as UTF-8, which matches the XML declarations here: they name no
		/// encoding, and XML then defaults to UTF-8.
		/// </summary>
		static RssChannelInfo Load(string xml)
		{
			RssDocument doc = new RssDocument();
			doc.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
			return doc.Channel;
		}

		[Fact]
		public void LoadsRss20()
		{
			// The first item has a relative link and a guid marked as no permalink; the second has
			// no link and a guid without isPermaLink, which RSS 2.0 treats as a permalink.
			RssChannelInfo channel = Load(@"<?xml version='1.0'?><rss version='2.0'><channel><title>News</title><link>http://example.org/</link><description>d</description>
<item><title>First</title><link>/a/1.html</link><description>Hello &amp; welcome</description><guid isPermaLink='false'>id-1</guid><pubDate>Sat, 12 Dec 2026 10:00:00 GMT</pubDate><enclosure url='http://example.org/a.mp3' length='3' type='audio/mpeg'/></item>
<item><title>Second</title><guid>http://example.org/a/2.html</guid></item></channel></rss>");
			Assert.Equal("News", channel.Title);
			Assert.Equal(2, channel.Items.Length);
			RssItemInfo first = channel.Items[0];
			Assert.Equal("First", first.Title);
			// The escaped &amp; comes back as a single ampersand, so the description is
			// entity-decoded text.
			Assert.Equal("Hello & welcome", first.Description);
			RssItemInfo second = channel.Items[1];
			// a permalink guid stands in for the missing link
			Assert.Equal("http://example.org/a/2.html", second.Link);
		}

		[Fact]
		public void LoadsRss20WithDefaultNamespace()
		{
			// The default namespace puts every element in it, so title and pubDate must still be
			// found when they are not in the empty namespace.
			RssChannelInfo channel = Load(@"<?xml version='1.0'?><rss version='2.0' xmlns='http://backend.userland.com/rss2'><channel><title>News</title><link>http://example.org/</link><description>d</description>
<item><title>First</title><link>http://example.org/a/1.html</link><pubDate>Sat, 12 Dec 2026 10:00:00 GMT</pubDate></item></channel></rss>");
			RssItemInfo item = channel.Items[0];
			Assert.Equal("First", item.Title);
			// The indexer gives pubDate's text unchanged under the key date, not a reformatted
			// date.
			Assert.Equal("Sat, 12 Dec 2026 10:00:00 GMT", item["date"]);
		}

		[Fact]
		public void RepairsMalformedFeedWithCdata()
		{
			// &nbsp; is no XML entity, so the feed is repaired by the loose load
			RssChannelInfo channel = Load(@"<?xml version='1.0'?><rss version='2.0'><channel><title>News</title><link>http://example.org/</link><description>d</description>
<item><title>First</title><description><![CDATA[<b>bold</b>]]>&nbsp;text</description></item></channel></rss>");
			// The CDATA part keeps its markup as text, and &nbsp; ends up as U+00A0, the no-break
			// space.
			Assert.Equal("<b>bold</b>\u00a0text", channel.Items[0].Description);
		}

		[Fact]
		public void LoadsRdf()
		{
			// In RDF the items are siblings of channel under the root, not children of it, so they
			// must still be gathered into the channel.
			RssChannelInfo channel = Load(@"<?xml version='1.0'?><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#' xmlns='http://purl.org/rss/1.0/' xmlns:dc='http://purl.org/dc/elements/1.1/'>
<channel rdf:about='http://example.org/'><title>RDF feed</title><link>http://example.org/</link><description>d</description></channel>
<item rdf:about='http://example.org/r/1'><title>Rdf item</title><link>http://example.org/r/1</link><dc:creator>Ann</dc:creator></item></rdf:RDF>");
			Assert.Equal("RDF feed", channel.Title);
			Assert.Single(channel.Items);
			RssItemInfo item = channel.Items[0];
			Assert.Equal("Rdf item", item.Title);
			Assert.Equal("http://example.org/r/1", item.Link);
			Assert.Equal("Ann", item.Author);
		}

		[Fact]
		public void LoadsAtom10()
		{
			// The first entry's html content is escaped markup. The second entry has both a
			// summary and untyped content.
			RssChannelInfo channel = Load(@"<?xml version='1.0'?><feed xmlns='http://www.w3.org/2005/Atom'><title>Atom feed</title><link href='http://example.org/'/><author><name>Bob</name></author><updated>2026-12-12T10:00:00Z</updated><id>urn:f</id>
<entry><title>Atom entry</title><link rel='alternate' href='http://example.org/e/1'/><id>urn:e1</id><updated>2026-12-12T10:00:00Z</updated><content type='html'>&lt;b&gt;bold&lt;/b&gt;</content></entry>
<entry><title>Plain entry</title><id>urn:e2</id><updated>2026-12-12T10:00:00Z</updated><summary>Short</summary><content>The whole text</content></entry></feed>");
			Assert.Equal("Atom feed", channel.Title);
			RssItemInfo entry = channel.Items[0];
			Assert.Equal("Atom entry", entry.Title);
			Assert.Equal("http://example.org/e/1", entry.Link);
			// entries inherit the feed's author
			Assert.Equal("Bob", entry.Author);
			// Contains, not Equal, so the description may hold more than the unescaped markup.
			Assert.Contains("<b>bold</b>", entry.Description);
			// content without a type is text, and it wins over the summary
			Assert.Equal("The whole text", channel.Items[1].Description);
		}

		[Fact]
		public void AutoDiscoveryFindsDeclaredFeedsAgainstThePage()
		{
			string page = "<html><head><link rel='alternate' type=\"application/rss+xml\" href=\"/feed.xml\"><link type=\"application/atom+xml\" href=\"http://other.example/atom.xml\"></head></html>";
			// The href /feed.xml resolves against the page's host and drops /blog/. The second
			// link has no rel but is still returned, and the order follows the page.
			var feeds = AutoDiscovery.FindPotentialRSSFeeds(page, "http://example.org/blog/index.html");
			Assert.Equal(new[] { "http://example.org/feed.xml", "http://other.example/atom.xml" }, new[] { feeds[0], feeds[1] });
		}

		[Fact]
		public void AutoDiscoveryGuessesBesideThePageWhenNoneDeclared()
		{
			// With no declared feeds, the guesses are built in the page's own folder, /blog/.
			var feeds = AutoDiscovery.FindPotentialRSSFeeds("<html><head></head></html>", "http://example.org/blog/index.html");
			Assert.True(feeds.Contains("http://example.org/blog/rss.xml"));
			Assert.True(feeds.Contains("http://example.org/blog/atom.xml"));
			// With false as the third argument, a page that declares nothing gives no addresses at
			// all.
			Assert.Empty(AutoDiscovery.FindPotentialRSSFeeds("<html></html>", "http://example.org/", false));
		}
	}
}
