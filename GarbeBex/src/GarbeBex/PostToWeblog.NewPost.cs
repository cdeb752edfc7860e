using System;
using System.Windows.Forms;
using System.Xml;

using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace GarbeBex
{
	// The Outlook editor path: the post is written in an Outlook post item and handed to the
	// plug-in when the user sends it.
	public partial class PostToWeblog
	{
		/// <summary>
		/// Opens a new post in the Drafts folder, quoting quoteItem the way PostThisItem does, and
		/// keeps this instance in pendingList until the post is sent or closed. The quoted item's
		/// feed name, link and custom data are kept for the RSS built on send.
		/// </summary>
		protected void StartNewPost(object quoteItem)
		{
			string body = "";
			string subject = "";
			string categories = "";
			string quoteFeedName = "";

			saveFeedName = "";
			savePostLink = "";
			saveCustomData = "";

			OutlookInterop.PostItem qp = quoteItem as OutlookInterop.PostItem;
			if (qp != null)
			{
				body = _mapiHelp.GetHtmlBody(qp.MAPIOBJECT);
				subject = qp.Subject;
				categories = qp.Categories;
				saveFeedName = GetFeedNameFromPost(qp);
				savePostLink = GetPostLinkFromPost(qp);
				saveCustomData = GetCustomDataFromPost(qp);
				if (ConfigInfo.QuoteWithFeedName)
					quoteFeedName = saveFeedName;
			}
			else
			{
				OutlookInterop.MailItem qm = quoteItem as OutlookInterop.MailItem;
				if (qm != null)
				{
					body = _mapiHelp.GetHtmlBody(qm.MAPIOBJECT);
					subject = qm.Subject;
					categories = qm.Categories;
				}
			}

			body = RemoveStylesheetLink(body);
			if (quoteFeedName.Length > 0)
				body = AdjustQuoteLink(body, quoteFeedName, savePostLink);

			OutlookInterop.MAPIFolder drafts = postManager.GetDraftsFolder();
			OutlookInterop.Items items = drafts.Items;
			thePost = (OutlookInterop.PostItem)items.Add(OutlookInterop.OlItemType.olPostItem);
			NGUtils.ReleaseComObject(items);
			NGUtils.ReleaseComObject(drafts);

			thePost.Subject = subject;
			thePost.HTMLBody = body;
			thePost.Categories = categories;

			OutlookInterop.ItemEvents_10_Event events = (OutlookInterop.ItemEvents_10_Event)thePost;
			events.Send += new OutlookInterop.ItemEvents_10_SendEventHandler(OnPostSend);
			events.Close += new OutlookInterop.ItemEvents_10_CloseEventHandler(OnPostClose);
			pendingList.Add(this);

			thePost.Display(false);
		}

		/// <summary>
		/// Hands the edited post to the plug-in instead of posting it into Drafts. When the plug-in
		/// fails the post stays open. After posting, a copy goes to the Posted Items folder,
		/// asked first when PostPromptSave is set (with PostPromptSaveOfflineOnly only while
		/// Outlook is offline); then the post is closed and this instance released.
		/// </summary>
		private void OnPostSend(ref bool Cancel)
		{
			Cancel = true;
			try
			{
				XmlDocument rss = GetRssFragment(thePost.Subject, thePost.HTMLBody,
					thePost.Categories,
					saveFeedName,
					savePostLink,
					saveCustomData,
					true);
				PostingStatus postingStatus = new PostingStatus();
				postingStatus.Rss = rss;
				postingStatus.PlugIn = plugIn;
				postingStatus.Edited = true;
				if (postingStatus.ShowDialog() != DialogResult.OK)
					return;
			}
			catch (Exception ex)
			{
				MsgBox("PluginError", ex.Message);
				return;
			}

			bool save = true;
			if (ConfigInfo.PostPromptSave && (!ConfigInfo.PostPromptSaveOfflineOnly || !postManager.IsOnline()))
				save = MsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question, "SavePost") == DialogResult.Yes;
			if (save)
				SavePostedCopy();

			OutlookInterop.PostItem post = thePost;
			RemovePostItemHandler();
			if (post.EntryID != null && post.EntryID.Length > 0)
				post.Delete();
			else
				post.Close(OutlookInterop.OlInspectorClose.olDiscard);
			EndPost();
		}

		/// <summary>
		/// Posts a copy of the sent post into the Posted Items folder of the news folder; without a
		/// news folder there is nowhere to keep it.
		/// </summary>
		private void SavePostedCopy()
		{
			OutlookInterop.MAPIFolder sent = postManager.GetSentPostsFolder();
			if (sent == null)
				return;
			OutlookInterop.Items items = sent.Items;
			OutlookInterop.PostItem copy = (OutlookInterop.PostItem)items.Add(OutlookInterop.OlItemType.olPostItem);
			copy.Subject = thePost.Subject;
			copy.HTMLBody = thePost.HTMLBody;
			copy.Categories = thePost.Categories;
			copy.Post();
			NGUtils.ReleaseComObject(copy);
			NGUtils.ReleaseComObject(items);

			if (ConfigInfo.MsgShowSavePostInfo)
			{
				if (MsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Information, "SavePostInfo", sent.Name) == DialogResult.No)
					ConfigInfo.MsgShowSavePostInfo = false;
			}
			NGUtils.ReleaseComObject(sent);
		}

		/// <summary>
		/// The user closed the post without sending it: what was saved stays in Drafts.
		/// </summary>
		private void OnPostClose(ref bool Cancel)
		{
			RemovePostItemHandler();
			EndPost();
		}

		private void EndPost()
		{
			Dispose();
			thePost = null;
			pendingList.Remove(this);
		}

		public void RemovePostItemHandler()
		{
			if (thePost == null)
				return;
			OutlookInterop.ItemEvents_10_Event events = (OutlookInterop.ItemEvents_10_Event)thePost;
			events.Send -= new OutlookInterop.ItemEvents_10_SendEventHandler(OnPostSend);
			events.Close -= new OutlookInterop.ItemEvents_10_CloseEventHandler(OnPostClose);
		}
	}
}
