/*
 * Works out where the app keeps user data and where the subscription list shipped beside the
 * program sits. The static constructor reads the user app data path once, and both InstallDir and
 * InstallPath return it. Instances come only from Create, because the constructor is private.
 */
using System;
using System.Reflection;
using System.IO;
namespace ElbeLio {

	/// <summary>
	/// Summary description for AggieConfig.
	/// </summary>
	public class AggieConfig {

        private const string defaultSiteListFileName = "GarbeBexSubs.opml";

        private static string installDir;

        static AggieConfig()
        {
            installDir = GarbeBex.NGUtils.GetUserAppDataPath();
        }


        public  string InstallDir
        {
            get { return installDir; }
        }

		public static string InstallPath {
			get { return installDir; }
		}

		public string OriginalSubscriptionPath {
			get {
				string execPath = Assembly.GetExecutingAssembly().Location;
				string execDir = Path.GetDirectoryName(execPath);

				// Path.GetDirectoryName usually returns no trailing separator, except for a root
				// directory such as "C:\".
				if (!execDir.EndsWith(@"\")) {
					execDir += @"\";
				}
				// The result uses the per-instance siteListFileName_. An assembly in C:\App with
				// the default name gives C:\App\GarbeBexSubs.opml.
				return execDir + siteListFileName_;
			}
		}


		public string siteListFileName_ = defaultSiteListFileName;
		/// <summary>
		/// The default backup name is GarbeBexSubs.opml.backup.
		/// </summary>
		public string backupSiteListFileName_ = defaultSiteListFileName + ".backup";

		private AggieConfig() {
		}

		public static AggieConfig Create() {
			return new AggieConfig();
		}
	}
}
