/*
 * Tests three things about the subscription list: when an address counts as a duplicate, whether
 * an exported OPML list imports with its settings, and which folder path each imported feed gets
 * from nested OPML outlines. `EmptyList` gives each test a manager with nothing in it, so counts
 * and indexes only reflect what the test adds. In the folder test, a `SyncData` is attached before
 * the import so the outlines' `ng:id` values can be checked in its folder data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GarbeBex.Aggregator;
using Xunit;

namespace GarbeBex.Tests
{
	public class SubscriptionListTests
	{
		private static SubscriptionManager EmptyList()
		{
			// The list is cleared after loading, so subscriptions left over in the saved file do
			// not change the counts.
			SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
			news.ClearSubscriptionList();
			return news;
		}

		[Fact]
		public void DuplicateAddressCountsOnlyWithTheSameLogin()
		{
			SubscriptionManager news = EmptyList();
			news.Add(Subscription.CreateSubscription("http://feeds.example/Secret.xml", Subscription.CredentialMode.Custom, "bob", "pw", ""), false);

			// the address compares without case, the login exactly
			Assert.True(news.duplicateSubscriptionURL("HTTP://feeds.example/secret.xml", Subscription.CredentialMode.Custom, "bob", "pw", ""));
			// The stored subscription has a custom login of `bob`/`pw`. A different password, or
			// the default credential mode, gives a different subscription.
			Assert.False(news.duplicateSubscriptionURL("http://feeds.example/Secret.xml", Subscription.CredentialMode.Custom, "bob", "other", ""));
			Assert.False(news.duplicateSubscriptionURL("http://feeds.example/Secret.xml", Subscription.CredentialMode.Default, "", "", ""));
			// the same feed without a login is another subscription
			Assert.False(news.duplicateSubscriptionURL("http://feeds.example/Secret.xml"));

			// A subscription with no login matches a plain address with no login.
			news.Add(Subscription.CreateSubscription("http://feeds.example/open.xml"), false);
			Assert.True(news.duplicateSubscriptionURL("http://feeds.example/open.xml"));
		}

		[Fact]
		public void ExportedListImportsWithItsSettings()
		{
			SubscriptionManager news = EmptyList();
			// The `&` in the password lets the final check see whether the raw text reached the
			// file.
			Subscription sub = Subscription.CreateSubscription("http://feeds.example/a.xml", Subscription.CredentialMode.Custom, "bob", "p&w", "dom");
			sub.title = "Feed A";
			sub.AutoFolderName = false;
			sub.FolderName = "Tech";
			sub.Interval = 30;
			sub.UseGuid = false;
			sub.RenderTransformPath = "plain.xslt";
			news.Add(sub, false);
			Subscription nntp = Subscription.CreateSubscription("nntp://news.example/comp.lang.c");
			nntp.title = "comp.lang.c";
			news.Add(nntp, false);

			// A unique temporary file is used so that runs do not overwrite each other; it is
			// deleted in `finally`.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".opml");
			try
			{
				news.DoWriteToOPML(file, true);
				XmlDocument doc = new XmlDocument();
				doc.Load(file);

				SubscriptionManager other = EmptyList();
				Assert.True(other.AddFromOPML(doc));
				// The import keeps the order of the export, which is why `subs[0]` is the feed and
				// `subs[1]` is the NNTP group.
				Subscription[] subs = other.localSubscriptionList;
				Assert.Equal(2, subs.Length);

				Subscription a = subs[0];
				Assert.Equal("http://feeds.example/a.xml", a.url);
				Assert.Equal("Feed A", a.title);
				Assert.Equal(Subscription.CredentialMode.Custom, a.SubscriptionCredentialMode);
				Assert.Equal("bob", a.UserName);
				Assert.Equal("p&w", a.Password);
				Assert.Equal("dom", a.Domain);
				Assert.False(a.AutoFolderName);
				Assert.Equal("Tech", a.FolderName);
				Assert.Equal(30, a.Interval);
				Assert.False(a.UseGuid);
				Assert.Equal("plain.xslt", a.RenderTransformPath);
				Assert.True(subs[1].IsNNTPSubscription());
				Assert.Equal("comp.lang.c", subs[1].title);

				// the password is not written as it was typed
				Assert.DoesNotContain("p&amp;w", File.ReadAllText(file));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void FoldersWithoutAnIdKeepTheFolderPathsOfWhatFollows()
		{
			SubscriptionManager news = EmptyList();
			SyncData data = new SyncData();
			// The sync data is attached before the import so that folder ids read from `ng:id` end
			// up in its `folderSyncData`.
			news.SetSyncData(data);
			XmlDocument doc = new XmlDocument();
			// Tech (id 801) contains Empty and Misc (both without an id), Linux (802) and feed B.
			// Misc holds feed A, and feed C is at the top level.
			doc.LoadXml("<opml xmlns:ng='http://garbebex.com/schema/opml'><body>" +
				"<outline title='Tech' ng:id='801'>" +
				"<outline title='Empty'/>" +
				"<outline title='Misc'><outline title='A' xmlurl='http://feeds.example/a.xml' ng:folderType='manual'/></outline>" +
				"<outline title='Linux' ng:id='802'/>" +
				"<outline title='B' xmlurl='http://feeds.example/b.xml' ng:folderType='manual'/>" +
				"</outline>" +
				"<outline title='C' xmlurl='http://feeds.example/c.xml' ng:folderType='manual'/>" +
				"</body></opml>");
			Assert.True(news.AddFromOPML(doc));

			Dictionary<string, string> folders = new Dictionary<string, string>();
			foreach (Subscription s in news.localSubscriptionList)
				folders[s.title] = s.FolderName;
			// Nested folder names are joined with a newline; a feed at the top level gets an empty
			// name.
			Assert.Equal("Tech\nMisc", folders["A"]);
			Assert.Equal("Tech", folders["B"]);
			Assert.Equal("", folders["C"]);
			// a folder after one without an id still sits in the folder around both
			Assert.Equal("801", data.folderSyncData.GetParentIDFromChildID("802"));
		}
	}
}
