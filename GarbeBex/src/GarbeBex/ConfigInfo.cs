using System;
using Microsoft.Win32;

namespace GarbeBex
{
	/// <summary>
	/// Summary description for ConfigInfo.
	/// </summary>
	public class ConfigInfo
	{
        public static readonly string KEY_NAME = @"Software\RAI\GarbeBex";

		public const int DEFAULT_STARTUP_RETRIEVE = 0;
		public const int DEFAULT_STARTUP_DELAY = 0;
		public const int DEFAULT_POLL_INTERVAL = 60;

		public ConfigInfo() {}

		private static bool neverRedirect_ = false;
		public static bool NeverRedirect
		{
			get { return neverRedirect_; }
			set { neverRedirect_ = value; }
		}
		
		public static int Interval
		{
			get { return ReadCurrentUserInt("Interval", DEFAULT_POLL_INTERVAL); }
			set { WriteCurrentUser("Interval", value); }
		}

		public static string NewsFolderStoreID
		{
			get { return ReadCurrentUserString("NewsFolderStoreIDv10", ""); }
			set { WriteCurrentUser("NewsFolderStoreIDv10", value); }
		}

		public static string NewsFolderEntryID
		{
			get { return ReadCurrentUserString("NewsFolderEntryIDv10", ""); }
			set { WriteCurrentUser("NewsFolderEntryIDv10", value); }
		}

		public static bool DebugMode
		{
			get 
			{ 
				bool defDebugMode = false;
#if DEBUG
				defDebugMode = true;
#endif
				return ReadCurrentUserBool("DebugMode", defDebugMode); 
			}
			set { WriteCurrentUser("DebugMode", value); }
		}
		
		public static bool ShowBusyIcon
		{
			get { return ReadCurrentUserBool("ShowBusyIcon", true); }
			set { WriteCurrentUser("ShowBusyIcon", value); }
		}

		public static bool ShowProgress
		{
			get { return ReadCurrentUserBool("ShowProgress", true); }
			set { WriteCurrentUser("ShowProgress", value); }
		}

		public static int CBRowIndex
		{
			get { return ReadCurrentUserInt("CBRowIndex", -1); }
			set { WriteCurrentUser("CBRowIndex", value); }
		}

		public static int CBLeft
		{
			get { return ReadCurrentUserInt("CBLeft", -1); }
			set { WriteCurrentUser("CBLeft", value); }
		}

		public static int CBTop
		{
			get { return ReadCurrentUserInt("CBTop", -1); }
			set { WriteCurrentUser("CBTop", value); }
		}

		public static int CBPos
		{
			get { return ReadCurrentUserInt("CBPos", -1); }
			set { WriteCurrentUser("CBPos", value); }
		}

		public static bool CBVisible
		{
			get { return ReadCurrentUserBool("CBVisible", true); }
			set { WriteCurrentUser("CBVisible", value); }
		}

		public static string ProxyAddress
		{
			get { return ReadCurrentUserString("ProxyAddress", ""); }
			set { WriteCurrentUser("ProxyAddress", value); }
		}

		public static string ProxyUser
		{
			get { return ReadCurrentUserString("ProxyUser", ""); }
			set { WriteCurrentUser("ProxyUser", value); }
		}

		public static string ProxyPassword
		{
			get
			{
				string val = ReadCurrentUserString("ProxyPasswordEnc", "");
				if (val.Length > 0)
					return NGUtils.DecryptString(val);
				else
					return ReadCurrentUserString("ProxyPassword", "");
			}
			set
			{
				WriteCurrentUser("ProxyPasswordEnc", NGUtils.EncryptString(value));
				// the old clear-text value is dropped, so an emptied password stays empty
				WriteCurrentUser("ProxyPassword", "");
			}
		}

		public static string ProxyDomain
		{
			get { return ReadCurrentUserString("ProxyDomain", ""); }
			set { WriteCurrentUser("ProxyDomain", value); }
		}

		public static bool ProxyUseDefaultCredentials
		{
			get { return ReadCurrentUserBool("ProxyUseDefaultCredentials", true); }
			set { WriteCurrentUser("ProxyUseDefaultCredentials", value); }
		}

		public static bool BypassProxyOnLocal
		{
			get { return ReadCurrentUserBool("BypassProxyOnLocal", true); }
			set { WriteCurrentUser("BypassProxyOnLocal", value); }
		}

		public static bool ShowOldItems
		{
			get { return ReadCurrentUserBool("ShowOldItems", false); }
			set { WriteCurrentUser("ShowOldItems", value); }
		}
	
		public static bool RetrieveAtStartup
		{
			get { return ReadCurrentUserBool("RetrieveAtStartup", false); }
			set { WriteCurrentUser("RetrieveAtStartup", value); }
		}

		public static int RetrieveStartupWait
		{
			get { return ReadCurrentUserInt("RetrieveStartupWait", DEFAULT_STARTUP_RETRIEVE); }
			set { WriteCurrentUser("RetrieveStartupWait", value); }
		}

		public static int ThreadCount
		{
			get { return ReadCurrentUserInt("ThreadCount", 3); }
			set 
			{ 
				RegistryKey myReg = Registry.CurrentUser.CreateSubKey(KEY_NAME);
				myReg.SetValue("ThreadCount", value); 
				myReg.Close();
			}
		}
		
		public static int NewsPagePosts
		{
			get { return ReadCurrentUserInt("NewsPagePosts", 10); }
			set { WriteCurrentUser("NewsPagePosts", value); }
		}

		public static int NewsPageExcerpts
		{
			get { return ReadCurrentUserInt("NewsPageExcerpts", 1); }
			set { WriteCurrentUser("NewsPageExcerpts", value); }
		}

		public static bool NewsPageShowSidebar
		{
			get { return ReadCurrentUserBool("NewsPageShowSidebar", true); }
			set { WriteCurrentUser("NewsPageShowSidebar", value); }
		}
		

		public static string DefaultFolderEntryID
		{
			get { return ReadCurrentUserString("DefaultFolderEntryID", ""); }
			set { WriteCurrentUser("DefaultFolderEntryID", value); }
		}

		public static string DefaultFolderName
		{
			get { return ReadCurrentUserString("DefaultFolderName", ""); }
			set { WriteCurrentUser("DefaultFolderName", value); }
		}

		public static bool DefaultFolderTypeAuto
		{
			get { return ReadCurrentUserBool("DefaultFolderTypeAuto", true); }
			set { WriteCurrentUser("DefaultFolderTypeAuto", value); }
		}

		public static bool RetrieveWhenOffline
		{
			get { return ReadCurrentUserBool("RetrieveWhenOffline", false); }
			set { WriteCurrentUser("RetrieveWhenOffline", value); }
		}

		public static string LicenseKey
		{
			get 
			{
				string keyVal = ReadCurrentUserString("LicenseKey", "");
				
				// pull from HKLM if there's nothing else
				if (keyVal.Equals(""))
				{
					RegistryKey myReg = Registry.LocalMachine.OpenSubKey(KEY_NAME);
					if (myReg != null)
					{
						keyVal = myReg.GetValue("LicenseKey", "").ToString();
						myReg.Close();
					}
				}

				return keyVal; 
			}
			set { WriteCurrentUser("LicenseKey", value); }
		}

		public static string ExpInfo
		{
			get { return ReadCurrentUserString("ExpInfo20", ""); }
		}

		public static bool ShowIEContextMenu
		{
			get 
			{ 
				RegistryKey myReg = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\MenuExt\Subscribe in GarbeBex");
				bool result = (myReg != null);
				if (myReg != null)
					myReg.Close();
				return result;
			}
			set 
			{
				if (value)
				{
					RegistryKey myReg = 
						Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\MenuExt\Subscribe in GarbeBex");
					if (myReg != null)
					{
						string asmFileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
						string installDir = System.IO.Path.GetDirectoryName(asmFileName);
						if (!installDir.EndsWith(@"\"))
							installDir += @"\";
						string addrFile = installDir + "addref.htm";

						// 32 = MENUEXT_ANCHOR
						// 2 = MENUEXT_DOCUMENT
						myReg.SetValue("Contexts", 32 + 2);
						myReg.SetValue(null, addrFile);
						myReg.Close();
					}
				}
				else
				{
					// delete the old one, no longer needed
					RegistryKey myReg = 
						Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\MenuExt");
					if (myReg != null)
						myReg.DeleteSubKey("Subscribe in GarbeBex", false);
				}
			}
		}

		/// <summary>
		/// Gets the GarbeBex.chm path for displaying help information
		/// </summary>
		public static string HelpPath
		{
			get
			{
				string asmFile = System.Reflection.Assembly.GetExecutingAssembly().Location;
				string install = System.IO.Path.GetDirectoryName(asmFile);
				if (!install.EndsWith(@"\"))
					install += @"\";
				return install + "GarbeBex.chm";
			}
		}

		/// <summary>
		/// Determines whether we should show a notification when new messages stream in
		/// </summary>
		public static bool ShowNewMessageNotification
		{
			get { return ReadCurrentUserBool("ShowNewMessageNotification", true); }
			set { WriteCurrentUser("ShowNewMessageNotification", value); }
		}

		/// <summary>
		/// Gets the path where the COM dll that is used for posting is installed
		/// </summary>
		public static string PostingPlugInPath
		{
			get { return ReadCurrentUserString("PostingPlugInPath", ""); }
			set { WriteCurrentUser("PostingPlugInPath", value); }
		}

        public static bool PostRemoveFontTags
        {
            get { return ReadCurrentUserBool("PostRemoveFontTags", false); }
            set { WriteCurrentUser("PostRemoveFontTags", value); }
        }

		/// <summary>
		/// Determines whether the posting clean-up forumla should be used.
		/// </summary>
		public static bool PostCleanHtml
		{
			get { return ReadCurrentUserBool("PostCleanHtml", true); }
			set { WriteCurrentUser("PostCleanHtml", value); }
		}

		public static bool PostCleanRemovePrefixes
		{
			get { return ReadCurrentUserBool("PostCleanRemovePrefixes", true); }
		}

		public static bool PostCleanRemoveSpans
		{
			get { return ReadCurrentUserBool("PostCleanRemoveSpans", true); }
		}

		public static bool PostCleanRemoveXmlns
		{
			get { return ReadCurrentUserBool("PostCleanRemoveXmlns", true); }
		}

		public static bool PostCleanUseTidy
		{
			get { return ReadCurrentUserBool("PostCleanUseTidy", true); }
		}
		
		public static bool PostAlwaysEdit
		{
			get { return ReadCurrentUserBool("PostAlwaysEdit", false); }
			set { WriteCurrentUser("PostAlwaysEdit", value); }
		}

		public static bool PostPromptSave
		{
			get { return ReadCurrentUserBool("PostPromptSave", true); }
			set { WriteCurrentUser("PostPromptSave", value); }
		}

		public static bool PostPromptSaveOfflineOnly
		{
			get { return ReadCurrentUserBool("PostPromptSaveOfflineOnly", true); }
			set { WriteCurrentUser("PostPromptSaveOfflineOnly", value); }
		}

		public static bool ShowLinksAtBottom
		{
			get { return ReadCurrentUserBool("ShowLinksAtBottom", false); }
			set { WriteCurrentUser("ShowLinksAtBottom", value); }
		}

		public static bool QuoteWithFeedName
		{
			get { return ReadCurrentUserBool("QuoteWithFeedName", true); }
			set { WriteCurrentUser("QuoteWithFeedName", value); }
		}

		public enum ProxyType { DefaultProxy = 0, CustomProxy = 1, NoProxy = 2 };

		public static ProxyType ProxyServerType
		{
			get 
			{ 
				int proxyType = ReadCurrentUserInt("ProxyServerType", -1);
				if (proxyType == -1)
				{
					if (UseDefaultProxy)
						proxyType = (int)ProxyType.DefaultProxy;
					else if (ProxyAddress.Trim().Length > 0)
						proxyType = (int)ProxyType.CustomProxy;
					else
						proxyType = (int)ProxyType.NoProxy;
				}
				if (proxyType == -1)
					proxyType = (int)ProxyType.DefaultProxy;
				return (ProxyType)proxyType; 
			}
			set { WriteCurrentUser("ProxyServerType", (int)value); }
		}

		protected static bool UseDefaultProxy
		{
			get { return ReadCurrentUserBool("UseDefaultProxy", true); }
		}

		public static bool ProfileConfigExists()
		{
			RegistryKey profTopCU = Registry.CurrentUser.OpenSubKey(KEY_NAME + @"\Profiles");
			bool existVar = false;
			if (profTopCU != null)
			{
				existVar = true;
				profTopCU.Close();
			}

			return existVar;
		}

		public static bool ProfileConfigExists(string profileName)
		{
			RegistryKey profile = Registry.CurrentUser.OpenSubKey(KEY_NAME + @"\Profiles\" + profileName);
			bool existVar = false;
			if (profile != null)
			{
				existVar = true;
				profile.Close();
			}

			return existVar;
		}

		public static bool GetProfileConfigEnabled(string profileName)
		{
			RegistryKey profile = Registry.CurrentUser.OpenSubKey(KEY_NAME + @"\Profiles\" + profileName);
			int enabledVal = 0;
			if (profile != null)
			{
				enabledVal = int.Parse(profile.GetValue("Enabled", 0).ToString());
				profile.Close();
			}

			return enabledVal != 0;
		}

		public static void SetProfileConfigEnabled(string profileName, bool enabled)
		{
			RegistryKey profile = Registry.CurrentUser.CreateSubKey(KEY_NAME + @"\Profiles\" + profileName);
			profile.SetValue("Enabled", enabled ? 1 : 0);
			profile.Close();
		}

		public static bool MsgShowSavePostInfo
		{
			get { return ReadCurrentUserBool("MsgShowSavePostInfo", true); }
			set { WriteCurrentUser("MsgShowSavePostInfo", value); }
		}
		
		public static bool StartedThisVersion
		{
			get { return ReadCurrentUserBool(GetVersionStartedKeyName(), false); }
			set { WriteCurrentUser(GetVersionStartedKeyName(), value ? 1 : 0); }
		}




		public static bool SuppressStylesheet
		{
			get { return ReadCurrentUserBool("SuppressStylesheet", true); }
			set { WriteCurrentUser("SuppressStylesheet", value); }
		}

		public static string DefaultRenderStylesheet
		{
			get
			{
				string nameVal = ReadCurrentUserString("DefaultStylesheet", "");

				// old config is handled completely differently
				if (nameVal.Length == 0)
				{
					if (ConfigInfo.ShowLinksAtBottom)
						nameVal = "default (links at bottom).xslt";
					else
						nameVal = "default.xslt";
				}

				return nameVal;
			}
			set { WriteCurrentUser("DefaultStylesheet", value); }
		}




		public static int MaxNNTPMessages
		{
			get { return ReadCurrentUserInt("MaxNNTPMessages", 35); }
			set { WriteCurrentUser("MaxNNTPMessages", value); }
		}


		public static ExtensionConfig[] Extensions
		{
			get
			{
                RegistryKey extTopCU = Registry.CurrentUser.OpenSubKey(KEY_NAME + "\\Extensions");
	
				if (extTopCU != null)
				{
					string[] subKeys = extTopCU.GetSubKeyNames();
					extTopCU.Close();
					if (subKeys.Length == 0)
						return null;

					ExtensionConfig[] extConf = new ExtensionConfig[subKeys.Length];
					for (int i = 0; i < subKeys.Length; i++)
					{
						RegistryKey extKeyCU = Registry.CurrentUser.OpenSubKey(KEY_NAME + "\\Extensions\\" + subKeys[i]);
						if (extKeyCU != null)
						{
							string sAssemblyLocation = extKeyCU.GetValue("Assembly", "").ToString();
							string sType = extKeyCU.GetValue("Type", "").ToString();
							extKeyCU.Close();
							extConf[i] = new ExtensionConfig(sAssemblyLocation, sType);
						}
					}
					return extConf;
				}

				return null;
			}
		}

#region NORLAZA Configuration

		public static bool NORLAZASyncSubscriptions
		{
			get { return ReadCurrentUserBool("NORLAZASyncSubscriptions", false); }
			set { WriteCurrentUser("NORLAZASyncSubscriptions", value); }
		}

		public static string NORLAZASyncMachineID
		{
			get { return ReadCurrentUserString("NORLAZASyncMachineID", "Machine1"); }
			set { WriteCurrentUser("NORLAZASyncMachineID", value); }
		}

		public static string NORLAZAUsername
		{
			get { return ReadCurrentUserString("NORLAZAUsername", ""); }
			set { WriteCurrentUser("NORLAZAUsername", value); }
		}

		public static string NORLAZAPassword
		{
			get
			{
				string pwdVal = ReadCurrentUserString("NORLAZAPasswordEnc", "");
				if (pwdVal.Length > 0)
					pwdVal = NGUtils.DecryptString(pwdVal);

				return pwdVal;
			}
			set { WriteCurrentUser("NORLAZAPasswordEnc", NGUtils.EncryptString(value)); }
		}

 
		public static string InstallDir
		{
			set { WriteCurrentUser(null, value); }
		}

		public static string NORLAZABaseURL
		{
			get
			{ 
				return ReadCurrentUserString("NORLAZABaseURL", "http://services.garbebex.example/"); 
			}
		}

		public static string NORLAZASyncURL
		{
			get
			{ 
				return ReadCurrentUserString("NORLAZASyncURL", "https://services.garbebex.example/ngws/svc/Subscription.asmx");
			}
		}

		
		public static bool AlwaysCheckFeedPrefix
		{
			get { return ReadCurrentUserBool("AlwaysCheckFeedPrefix", true); }
			set { WriteCurrentUser("AlwaysCheckFeedPrefix", value); }
		}

		public static bool RefreshProxyOnRetrieve
		{
			get { return ReadCurrentUserBool("RefreshProxyOnRetrieve", true); }
		}

		public static bool UseSlowSort
		{
			get { return ReadCurrentUserInt("UseSlowSort", 1) != 0; }
		}

		public static bool UseFastAddMode
		{
			get { return ReadCurrentUserBool("UseFastAddMode", true); }
			set { WriteCurrentUser("UseFastAddMode", value); }
		}

		public static string ExpirationDate
		{
			get { return ReadCurrentUserString("ExpirationDate", ""); }
			set { WriteCurrentUser("ExpirationDate", value); }
		}

		public static string LastCheckDate
		{
			get { return ReadCurrentUserString("LastCheckDate", ""); }
			set { WriteCurrentUser("LastCheckDate", value); }
		}

		public static string SubscriptionsDialogBounds
		{
			get { return ReadCurrentUserString("SubscriptionsDialogBounds", ""); }
			set { WriteCurrentUser("SubscriptionsDialogBounds", value); }
		}

#endregion
		
		// Mono's registry is not safe for threads (a key opened while another thread closes one
		// reads as empty), and the retrieve threads read settings: every access takes this lock.
		private static readonly object registryLock = new object();

		private static void WriteCurrentUser(string valueName, int newVal)
		{
			lock (registryLock)
			{
			RegistryKey appKey = Registry.CurrentUser.CreateSubKey(KEY_NAME);
			try
			{
				appKey.SetValue(valueName, newVal);
			}
			finally
			{
				appKey.Close();
			}
			}
		}

		private static void WriteCurrentUser(string valueName, bool newVal)
		{
			WriteCurrentUser(valueName, (newVal) ? 1 : 0);
		}
		private static void WriteCurrentUser(string valueName, string newVal)
		{
			lock (registryLock)
			{
			RegistryKey appKey = Registry.CurrentUser.CreateSubKey(KEY_NAME);
			appKey.SetValue(valueName, newVal);
			appKey.Close();
			}
		}

		private static bool ReadCurrentUserBool(string valueName, bool defValue)
		{
			return (ReadCurrentUserInt(valueName, ((defValue) ? 1 : 0)) != 0);
		}

		private static int ReadCurrentUserInt(string valueName, int defValue)
		{
			int retVal = defValue;

			lock (registryLock)
			{
			RegistryKey appKey = Registry.CurrentUser.OpenSubKey(KEY_NAME);
			if (appKey != null)
			{
				try
				{
					retVal = int.Parse(appKey.GetValue(valueName, defValue).ToString());
				}
				finally
				{
					appKey.Close();
				}
			}
			}

			return retVal;
		}

		private static string ReadCurrentUserString(string valueName, string defaultValue)
		{
			string retVal = defaultValue;

			lock (registryLock)
			{
			RegistryKey appKey = Registry.CurrentUser.OpenSubKey(KEY_NAME);
			if (appKey != null)
			{
				try
				{
					retVal = appKey.GetValue(valueName, defaultValue).ToString();
				}
				finally
				{
					appKey.Close();
				}
			}
			}

			return retVal;
		}


		private static string GetVersionStartedKeyName()
		{
			System.Version ver =
				System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

			string notFirstTimeStr = "Started";
			string notFirstTimeFormat = "_{0}_{1}_{2}_{3}";

			string keyName =
				notFirstTimeStr + string.Format(notFirstTimeFormat, 
				ver.Major, ver.Minor, ver.Build, ver.Revision);

			return keyName;
		}
	}
}
