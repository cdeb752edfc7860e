using System;
using Microsoft.Office.Interop.Outlook;
using GarbeBex.Syndication;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using GarbeBex.Aggregator;

namespace GarbeBex
{
	/// <summary>
	/// One feed folder on the news page: its name below the folder shown ("Tech\Blog"), its IDs,
	/// its newest posts (ArticleInfo, newest first) and how many of its posts are unread.
	/// </summary>
	public class SummaryPageFolderInfo
	{
		public string FolderName;
		public string EntryId;
		public string StoreId;
		public ArrayList Articles;
		public int UnreadCount;
	}

	/// <summary>
	/// Builds the HTML the news folder's home page (NewsPage.htm, NewsPg2K.htm) shows: the newest
	/// posts of every feed folder, one folder's posts, and the related links of a post. The page's
	/// links call its script subs ShowFolder(entryId, storeId) and ShowRelated(entryId, storeId).
	/// </summary>
	public class SummaryPage : GlobalizedObject
	{
		// Longest excerpt, in characters; a longer text is cut at a word and ends in "...".
		private const int EXCERPT_LENGTH = 300;

		private bool isOutlookXP;
		private SubscriptionManager news;

		public SummaryPage(bool isOutlookXP, SubscriptionManager news, PostManager pm, Connect c)
		{
			// the names of the posts' user properties are PostManager's
			AlternateResourceClassNames.Add("PostManager");

			this.isOutlookXP = isOutlookXP;
			this.news = news;
		}

		/// <summary>
		/// The newest posts of every feed folder at or below the given folder whose feed is shown
		/// on the news page (Subscription.IncludeInNewsPage), folders in name order. summary gets
		/// the unread count and, with ConfigInfo.NewsPageShowSidebar, the list of the folders;
		/// stylesheetName gets the add-in's style sheet.
		/// </summary>
		public string Render(Application app, string entryId, string storeId, ref string summary, ref string stylesheetName)
		{
			NameSpace session = app.Session;
			MAPIFolder folder = session.GetFolderFromID(entryId, storeId);

			ArrayList folderInfos = new ArrayList();
			CollectFolders(session, folder, "", GetNewsPageFolders(), folderInfos);
			folderInfos.Sort(new SummaryPageFolderInfoComparer());

			StringBuilder html = new StringBuilder();
			StringBuilder sidebar = new StringBuilder("<ul class=\"ngsidebar\">");
			int unread = 0;
			foreach (SummaryPageFolderInfo info in folderInfos)
			{
				RenderFolder(html, info);
				sidebar.Append("<li>" + FolderLink(info, info.FolderName) + " (" + info.UnreadCount + ")</li>");
				unread += info.UnreadCount;
			}
			sidebar.Append("</ul>");
			if (folderInfos.Count == 0)
			{
				html.Append("<div class=\"ngheaders\">" + _S("NoFeeds") + "</div>");
			}

			summary = "<div class=\"ngheaders\">" + _S("Summary", unread, folderInfos.Count) + "</div>";
			if (ConfigInfo.NewsPageShowSidebar && folderInfos.Count > 0)
			{
				summary += sidebar.ToString();
			}
			stylesheetName = NGUtils.GetAssemblyDir() + "ngstyles.css";

			NGUtils.ReleaseComObject(folder);
			NGUtils.ReleaseComObject(session);
			return html.ToString();
		}

		/// <summary>
		/// The newest posts of one folder, whether or not its feed is on the news page. prefix goes
		/// before the folder's name in the heading.
		/// </summary>
		public string RenderForFolder(Application app, string entryId, string storeId, string prefix)
		{
			NameSpace session = app.Session;
			MAPIFolder folder = session.GetFolderFromID(entryId, storeId);

			StringBuilder html = new StringBuilder();
			RenderFolder(html, ReadFolder(session, folder, prefix + folder.Name));

			NGUtils.ReleaseComObject(folder);
			NGUtils.ReleaseComObject(session);
			return html.ToString();
		}

		/// <summary>
		/// Links the NORLAZA related service finds for the post's link (Connect has checked that
		/// there is an account).
		/// </summary>
		public string RenderRelatedLinks(Application app, string entryId, string storeId)
		{
			NameSpace session = app.Session;
			object item = session.GetItemFromID(entryId, storeId);
			PostItem post = item as PostItem;
			string subject = "";
			string link = "";
			if (post != null)
			{
				subject = post.Subject;
				UserProperties props = post.UserProperties;
				link = PropertyText(props, _S("PostLink"));
				NGUtils.ReleaseComObject(props);
			}
			NGUtils.ReleaseComObject(item);
			NGUtils.ReleaseComObject(session);

			if (link.Length == 0)
			{
				return _S("NoLink");
			}

			GarbeBex.RelatedService.RelatedSvc relatedSvc = new GarbeBex.RelatedService.RelatedSvc();
			relatedSvc.Proxy = System.Net.GlobalProxySelection.Select;
			relatedSvc.Url = ConfigInfo.NORLAZABaseURL + "ngws/svc/RelatedSvc.asmx";
			relatedSvc.Credentials = new System.Net.NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);
			GarbeBex.RelatedService.RelatedLinkInfo[] links = relatedSvc.GetRelatedLinks(link);

			StringBuilder html = new StringBuilder();
			html.Append("<div class=\"ngtitle\">" + HttpUtility.HtmlEncode(_S("RelatedTitle", subject)) + "</div>");
			if (links == null || links.Length == 0)
			{
				html.Append("<div class=\"ngheaders\">" + _S("NoRelatedLinks") + "</div>");
			}
			else
			{
				foreach (GarbeBex.RelatedService.RelatedLinkInfo l in links)
				{
					html.Append("<div class=\"ngitem\"><a href=\"" + HttpUtility.HtmlAttributeEncode(l.Link) + "\">" + HttpUtility.HtmlEncode(l.Title) + "</a>");
					html.Append("<div class=\"ngheaders\">" + HttpUtility.HtmlEncode(l.FeedTitle) + "</div>");
					html.Append("<div class=\"ngbody\">" + HttpUtility.HtmlEncode(MakeExcerpt(l.Description)) + "</div></div>");
				}
			}
			return html.ToString();
		}

		/// <summary>
		/// Entry IDs of the subscriptions' folders, each with whether it goes on the news page. A
		/// folder shared by several feeds goes on it when one of them does.
		/// </summary>
		private Hashtable GetNewsPageFolders()
		{
			Hashtable shown = new Hashtable();
			foreach (Subscription s in news.GetCompleteSubscriptionList())
			{
				string eid = s.LocalFolderEID;
				if (eid != null && eid.Length > 0)
				{
					shown[eid] = s.IncludeInNewsPage || (shown[eid] != null && (bool)shown[eid]);
				}
			}
			return shown;
		}

		/// <summary>
		/// Adds the folder and its subfolders that are on the news page; folderName is the path
		/// below the folder shown ("" for that folder itself, which then goes by its name).
		/// </summary>
		private void CollectFolders(NameSpace session, MAPIFolder folder, string folderName, Hashtable shown, ArrayList folderInfos)
		{
			object include = shown[folder.EntryID];
			if (include != null && (bool)include)
			{
				folderInfos.Add(ReadFolder(session, folder, folderName.Length > 0 ? folderName : folder.Name));
			}

			Folders subFolders = folder.Folders;
			for (MAPIFolder sub = subFolders.GetFirst(); sub != null; sub = subFolders.GetNext())
			{
				string subName = sub.Name;
				if (folderName.Length > 0)
				{
					subName = folderName + "\\" + subName;
				}
				CollectFolders(session, sub, subName, shown, folderInfos);
				NGUtils.ReleaseComObject(sub);
			}
			NGUtils.ReleaseComObject(subFolders);
		}

		/// <summary>
		/// The folder's posts, newest first (by the feed's publish date), at most
		/// ConfigInfo.NewsPagePosts; the first ConfigInfo.NewsPageExcerpts of them get an excerpt.
		/// </summary>
		private SummaryPageFolderInfo ReadFolder(NameSpace session, MAPIFolder folder, string folderName)
		{
			SummaryPageFolderInfo info = new SummaryPageFolderInfo();
			info.FolderName = folderName;
			info.EntryId = folder.EntryID;
			info.StoreId = folder.StoreID;

			// MAPIFolder.FolderPath came with Outlook 2002
			string folderPath = isOutlookXP ? folder.FolderPath : folderName;
			string feedNameProp = _S("FeedName");
			string linkProp = _S("PostLink");
			string dateProp = _S("PublishDate");

			ArrayList articles = new ArrayList();
			Items items = folder.Items;
			for (object item = items.GetFirst(); item != null; item = items.GetNext())
			{
				PostItem post = item as PostItem;
				if (post != null)
				{
					if (post.UnRead)
					{
						info.UnreadCount++;
					}
					UserProperties props = post.UserProperties;
					DateTime published = post.ReceivedTime;
					UserProperty publishedProp = props[dateProp];
					if (publishedProp != null)
					{
						published = Convert.ToDateTime(publishedProp.Value);
						NGUtils.ReleaseComObject(publishedProp);
					}
					articles.Add(new ArticleInfo(post.Subject, folderPath,
						StringUtils.StringOrFallback(PropertyText(props, feedNameProp), folder.Name),
						published, post.EntryID, info.StoreId, "", PropertyText(props, linkProp)));
					NGUtils.ReleaseComObject(props);
				}
				NGUtils.ReleaseComObject(item);
			}
			NGUtils.ReleaseComObject(items);

			// ArticleInfoComparer sorts oldest first
			articles.Sort(new ArticleInfoComparer());
			articles.Reverse();
			info.Articles = articles.GetRange(0, Math.Min(articles.Count, Math.Max(ConfigInfo.NewsPagePosts, 0)));

			int excerpts = Math.Min(info.Articles.Count, ConfigInfo.NewsPageExcerpts);
			for (int i = 0; i < excerpts; i++)
			{
				ArticleInfo article = (ArticleInfo)info.Articles[i];
				object item = session.GetItemFromID(article.EntryId, article.StoreId);
				PostItem post = item as PostItem;
				if (post != null)
				{
					article.Excerpt = MakeExcerpt(post.HTMLBody);
				}
				NGUtils.ReleaseComObject(item);
			}
			return info;
		}

		private void RenderFolder(StringBuilder html, SummaryPageFolderInfo info)
		{
			html.Append("<div class=\"ngfolder\"><div class=\"ngtitle\">" + FolderLink(info, info.FolderName) + "</div>");
			if (info.Articles.Count == 0)
			{
				html.Append("<div class=\"ngheaders\">" + _S("NoPosts") + "</div>");
			}
			foreach (ArticleInfo a in info.Articles)
			{
				string subject = HttpUtility.HtmlEncode(a.Subject);
				html.Append("<div class=\"ngitem\">");
				if (a.Link.Length > 0)
				{
					html.Append("<a href=\"" + HttpUtility.HtmlAttributeEncode(a.Link) + "\">" + subject + "</a>");
				}
				else
				{
					html.Append(subject);
				}
				html.Append("<div class=\"ngheaders\">" + HttpUtility.HtmlEncode(a.PublishDateTime.ToString("g") + " - " + a.FeedName));
				if (a.Link.Length > 0)
				{
					html.Append(" | " + ScriptLink("ShowRelated", a.EntryId, a.StoreId, _S("Related")));
				}
				html.Append("</div>");
				if (a.Excerpt.Length > 0)
				{
					html.Append("<div class=\"ngbody\">" + HttpUtility.HtmlEncode(a.Excerpt) + "</div>");
				}
				html.Append("</div>");
			}
			html.Append("</div>");
		}

		private static string FolderLink(SummaryPageFolderInfo info, string text)
		{
			return ScriptLink("ShowFolder", info.EntryId, info.StoreId, text);
		}

		/// <summary>
		/// A link that calls one of the page's script subs with an item's or folder's IDs.
		/// </summary>
		private static string ScriptLink(string sub, string entryId, string storeId, string text)
		{
			return "<a href=\"#\" language=\"JavaScript\" onclick=\"" + sub + "('" + entryId + "', '" + storeId + "'); return false;\">"
				+ HttpUtility.HtmlEncode(text) + "</a>";
		}

		private static string PropertyText(UserProperties props, string name)
		{
			UserProperty prop = props[name];
			if (prop == null)
			{
				return "";
			}
			string text = Convert.ToString(prop.Value);
			NGUtils.ReleaseComObject(prop);
			return text;
		}

		/// <summary>
		/// Plain text of a post's description: the add-in's stylesheets put it in the "ngbody" div,
		/// after the title and links (and before them when the links are at the bottom).
		/// </summary>
		private static string MakeExcerpt(string html)
		{
			if (html == null)
			{
				return "";
			}
			int start = html.IndexOf("class=\"ngbody");
			if (start >= 0)
			{
				start = html.IndexOf('>', start) + 1;
				int end = html.IndexOf("class=\"nglinks", start);
				if (end >= 0)
				{
					end = html.LastIndexOf('<', end);
				}
				html = end >= start ? html.Substring(start, end - start) : html.Substring(start);
			}
			html = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			string text = HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
			text = Regex.Replace(text, "\\s+", " ").Trim();
			if (text.Length > EXCERPT_LENGTH)
			{
				int cut = text.LastIndexOf(' ', EXCERPT_LENGTH);
				text = text.Substring(0, cut > 0 ? cut : EXCERPT_LENGTH) + "...";
			}
			return text;
		}
	}
}
