/*
 * Calls MapiHelper directly on items and stores of the Outlook session. One test has FixPost
 * rewrite the sender, received time, conversation topic and read state of a posted item. Another
 * shows FixPost failing on an object that is no MAPI message, and a third checks the store queries
 * for Unicode support and the Deleted Items folder. Each test expects Init to return true.
 */
using System;
using MapiHelp;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace GarbeBex.Tests
{
	public class MapiHelperTests
	{
		[Fact]
		public void FixPostWritesSenderDateConversationAndReadState()
		{
			ApplicationClass app = new ApplicationClass();
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			PostItem post = (PostItem)inbox.Items.Add(OlItemType.olPostItem);
			post.Subject = "Entry";
			post.HTMLBody = "<p>entry ä</p>";
			post.Post();
			MapiHelper mapi = new MapiHelper();
			Assert.True(mapi.Init());

			DateTime published = new DateTime(2005, 3, 4, 5, 6, 7, DateTimeKind.Utc);
			// The bool argument sets the read state; true leaves the post read.
			mapi.FixPost(post.MAPIOBJECT, "Feed Author", "author@example.org", published, "Entry thread", true, inbox.StoreID);

			// Reloaded from the store by EntryID, so the checks read the stored item.
			PostItem saved = (PostItem)app.Session.GetItemFromID(post.EntryID, inbox.StoreID);
			Assert.Equal("Feed Author", saved.SenderName);
			Assert.Equal(published, saved.ReceivedTime.ToUniversalTime());
			Assert.Equal("Entry thread", saved.ConversationTopic);
			Assert.False(saved.UnRead);
			// The HTML body, including its non-ASCII letter, must come back unchanged.
			Assert.Equal("<p>entry ä</p>", mapi.GetHtmlBody(saved.MAPIOBJECT));

			// Empty email and topic with false: the post becomes unread, and the earlier topic
			// stays.
			mapi.FixPost(saved.MAPIOBJECT, "Feed Author", "", published, "", false, inbox.StoreID);
			Assert.True(saved.UnRead);
			Assert.Equal("Entry thread", saved.ConversationTopic);
		}

		[Fact]
		public void FixPostWithoutMapiMessageFailsInQueryInterface()
		{
			MapiHelper mapi = new MapiHelper();
			Assert.True(mapi.Init());
			// PostManager falls back from fast add mode on this message
			System.Exception e = Assert.ThrowsAny<System.Exception>(() =>
				mapi.FixPost(new object(), "a", "b", DateTime.Now, "c", true, ""));
			// The message text starts with QueryInterface, which a caller can match on.
			Assert.StartsWith("QueryInterface", e.Message);
		}

		[Fact]
		public void StoreReportsUnicodeAndItsDeletedItemsFolder()
		{
			ApplicationClass app = new ApplicationClass();
			MAPIFolder inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			MAPIFolder deleted = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
			MapiHelper mapi = new MapiHelper();
			Assert.True(mapi.Init());

			Assert.True(mapi.IsMsgStoreUnicodeEnabled(inbox.StoreID));
			Assert.Equal(deleted.EntryID, mapi.GetWasteBasketID(inbox.StoreID));
			// a store the session does not know
			Assert.False(mapi.IsMsgStoreUnicodeEnabled("0011223344"));
			// An unknown store gives false and an empty ID rather than an exception.
			Assert.Equal("", mapi.GetWasteBasketID("0011223344"));
		}
	}
}
