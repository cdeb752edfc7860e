using System;
using System.Xml;

namespace NGExtension
{
	/// <summary>
	/// An extension sees every retrieved item before its post is made, may change it or stop the
	/// post, and gets the post once it is made.
	/// </summary>
	public interface IGarbeBexExtension
	{
		void BeginRetrieve();

		/// <summary>
		/// The returned object comes back to PostProcessItem for the same item.
		/// </summary>
		object PreProcessItem(PostInfo postInfo, XmlNode originalItem, ref bool createPost);

		void PostProcessItem(object refObject, object postItem, object appObj);

		void EndRetrieve();
	}

	/// <summary>
	/// The values a post is made from.
	/// </summary>
	public class PostInfo
	{
		public string Title;
		public string Description;
		public string FeedName;
		public DateTime pubDate;
		public string Author;
		public string Categories;
		public string FromAddr;
		public string PostLink;
	}
}
