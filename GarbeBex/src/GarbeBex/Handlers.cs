/*
 * Holds one feed article's metadata as public fields, and orders such records oldest first by
 * publish time for non-generic sorts such as ArrayList.Sort.
 */
using System;

namespace GarbeBex
{
	public class ArticleInfo
	{
		public string Subject;
		public string FolderPath;
		public string FeedName;
		public DateTime PublishDateTime;
		public string EntryId;
		public string StoreId;
		public string Excerpt;
		public string Link;

		/// <summary>
		/// Copies each argument into its matching field unchanged, with no checks or defaults.
		/// </summary>
		public ArticleInfo( string subject, string folderPath, string feedName, DateTime publishDateTime, string entryId, string storeId, string excerpt, string link)
		{		
			this.Subject = subject;
			this.FolderPath = folderPath;
			this.FeedName = feedName;
			this.PublishDateTime = publishDateTime;
			this.EntryId = entryId;
			this.StoreId = storeId;
			this.Excerpt = excerpt;
			this.Link = link;
		}
	}

	public class ArticleInfoComparer : System.Collections.IComparer
	{
		public int Compare(object x, object y)
		{
			ArticleInfo a = (ArticleInfo)x;
			ArticleInfo b = (ArticleInfo)y;
			
			// Earlier dates sort first and equal times give 0; any argument that is not an
			// ArticleInfo fails at the casts above.
			return a.PublishDateTime.CompareTo(b.PublishDateTime);
		}
	}


}
