/*
 * Plain data holder for the feed wizard: the static NNTP fields are shared by all instances, while
 * instance fields hold one run's results, credentials and feed URLs.
 */
using System.Collections;
using System.Xml;

namespace GarbeBex.FeedWizard
{
	public class FeedWizardInternalData
	{
		public static string saveNntpServerName = "";
		public static string saveNntpServerUsername = "";
		public static string saveNntpServerPassword = "";
		public static ArrayList saveNntpGroupList = new ArrayList();

		public XmlDocument feedResults = null;
		public string rootNodeName = "";

		public string userName = "";
		public string password = "";

		/// <summary>
		/// Both lists start empty rather than null, so items can be added without a null check.
		/// </summary>
		public ArrayList FeedUrls = new ArrayList();
		public ArrayList DeleteFeedUrls = new ArrayList();

		public FeedWizardInternalData()
		{
		}
	}
}
