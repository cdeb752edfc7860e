namespace GarbeBex.Aggregator
{
	using System;
	using System.IO;
	using System.Web;
	using System.Reflection;

	/// <summary>
	/// Class used to store the installation dirs for the
	/// GarbeBex application.  This way, we can keep all implicit
	/// files and config files in directories that the app has write
	/// access to.
	/// </summary>
	public class AggregatorConfig
	{
		public string InstallDir
		{
			get { return installDir; }
		}

		public static string InstallPath
		{ 
			get { return installDir; }
		}

		public string GetSubListFilenameWithTimestamp
		{
			get {
				// Keeps the text before the first dot, so "GarbeBexSubs.opml" becomes
				// "GarbeBexSubs" plus month, day, year, hour, minute and second digits, then
				// ".opml".
				String[] split = subscriptionListFileName_.Split(new Char[] {'.'});
				return Path.Combine(InstallPath, split[0] + DateTime.Now.ToString("MMddyyyyHHmmss") + ".opml");
			} 
		}

		/// <summary>
		/// Points next to the running assembly rather than under the per-user data directory.
		/// </summary>
		public string OriginalSubscriptionPath
		{
			get {
				string executingPath = Assembly.GetExecutingAssembly().Location;
				string dir = Path.GetDirectoryName(executingPath);
				if (!dir.EndsWith("\\"))
					dir += "\\";
				return Path.Combine(dir, subscriptionListFileName_);
			}
		}

		const string defaultSubscriptionListFileName = "GarbeBexSubs.opml";
		public string subscriptionListFileName_ = defaultSubscriptionListFileName;
		public string backupSubscriptionListFileName_ = defaultSubscriptionListFileName + ".backup";
		//Storing settings in ApplicationData dir. instead of implicit app directory
		static string installDir;

		/// <summary>
		/// Resolved once per process; InstallDir and InstallPath both return this shared per-user
		/// path.
		/// </summary>
		static AggregatorConfig() {
			installDir = NGUtils.GetUserAppDataPath();
				
		}
		/// <summary>
		/// Instances come only from Create.
		/// </summary>
		private AggregatorConfig() {}

		public static AggregatorConfig Create() {
			return new AggregatorConfig();
		}
	}
}
