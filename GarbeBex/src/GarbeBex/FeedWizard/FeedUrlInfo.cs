/*
 * Holds a feed URL, optional credentials and a NORLAZA flag in public fields. Constructors without
 * credentials store empty strings, and NORLAZA is false unless passed in.
 */
using System.Windows.Forms;

namespace GarbeBex.FeedWizard
{
	public class FeedUrlInfo
	{
		public string Url;
		public string Username;
		public string Password;
		public bool NORLAZA;

		public FeedUrlInfo(string url, string username, string password)
		{
			Url = url;
			Username = username;
			Password = password;
            NORLAZA = false;
		}

		public FeedUrlInfo(string url, bool NORLAZA)
		{
			Url = url;
			Username = "";
			Password = "";
			this.NORLAZA = NORLAZA;
		}

		public FeedUrlInfo(string url)
		{
			Url = url;
			Username = "";
			Password = "";
			this.NORLAZA = false;
		}
	}
}
