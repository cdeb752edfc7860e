/*
 * Holds the subscription list as Site objects, loads it from an OPML file at startup and writes it
 * back, and decides which sites are due for a retrieve. Most access to siteList_ locks on the list
 * itself, and readers get array copies so callers can iterate without holding that lock. Adds,
 * removes and edits are reported to a SyncManager. Writes first move the last file that still
 * parses aside as a backup, and Init falls back to that backup when the main file cannot be
 * loaded. Outside callers get an instance only through CreateFromInitFile, which installs the
 * process-wide proxy and runs Init.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using GarbeBex;
using System.IO;

namespace ElbeLio
{
	/// <summary>
	/// Summary description for Aggie.
	/// </summary>
	public class Aggie
	{
		/// <summary>
		/// Supplies the install directory and file names; the siteListFileName property reads and
		/// writes straight through to it.
		/// </summary>
		private AggieConfig config_;
		private string InitErrorMessage_;
		/// <summary>
		/// Also serves as the lock object, so the list reference itself must never be replaced.
		/// </summary>
		private ArrayList siteList_;

		/// <summary>
		/// IESettings uses the default system proxy and CustomProxy uses the trimmed configured
		/// address. Any other type installs an empty proxy and returns before the credentials step,
		/// because proxyInfo would still be null there. Default credentials take precedence over a
		/// configured user.
		/// </summary>
		public void InitProxy() {
			WebProxy proxyInfo = null;

			switch (GarbeBex.ConfigInfo.ProxyServerType) {
				case GarbeBex.ConfigInfo.ProxyType.IESettings:
					proxyInfo = WebProxy.GetDefaultProxy();
					break;
				case GarbeBex.ConfigInfo.ProxyType.CustomProxy:
					string server = GarbeBex.ConfigInfo.ProxyAddress.Trim();
					proxyInfo = new System.Net.WebProxy(server);
					proxyInfo.BypassProxyOnLocal = GarbeBex.ConfigInfo.BypassProxyOnLocal;
					break;
				default:
					GlobalProxySelection.Select = GlobalProxySelection.GetEmptyWebProxy();
					return;
			}

			if (GarbeBex.ConfigInfo.ProxyUseDefaultCredentials) {
				proxyInfo.Credentials = CredentialCache.DefaultCredentials;
			} else {
				// With an empty user name the proxy gets no credentials at all.
				if (GarbeBex.ConfigInfo.ProxyUser.Length > 0) {
					string user = GarbeBex.ConfigInfo.ProxyUser;
					string pass = GarbeBex.ConfigInfo.ProxyPassword;
					string domain = GarbeBex.ConfigInfo.ProxyDomain;

					if (domain.Length > 0) {
						proxyInfo.Credentials = new NetworkCredential(user, pass, domain);
					} else {
						proxyInfo.Credentials = new NetworkCredential(user, pass);
					}
				}
			}

			System.Net.GlobalProxySelection.Select = proxyInfo;
		}

		public string InitErrorMessage {
			get { return InitErrorMessage_; }
		}

		public string siteListFileName {
			get { return config_.siteListFileName_; }
			set { config_.siteListFileName_ = value; }
		}

		/// <summary>
		/// Stored in the shared ConfigInfo rather than per instance, so it affects every reader of
		/// that setting.
		/// </summary>
		public bool showOldItems {
			get { return GarbeBex.ConfigInfo.ShowOldItems; }
			set { GarbeBex.ConfigInfo.ShowOldItems = value; }
		}

		private ArrayList siteList {
			get { return siteList_; }
		}

		/// <summary>
		/// The copy is taken under the lock, so later Add or Remove calls do not change the
		/// returned array, though its elements are the same Site objects.
		/// </summary>
		public Site[] localSiteList {
			get {
				Site[] tempCopy;
				lock(siteList_) {
					tempCopy = (Site[])siteList_.ToArray( typeof(Site) );
				}
				return tempCopy;
			}
		}

		/// <summary>
		/// An Interval of 0 marks a site that follows the global timer, as
		/// GetGlobalIntervalSiteList also treats it.
		/// </summary>
		public bool AreSitesOnGlobalInterval() {
			lock(siteList_) {
				foreach (Site s in siteList_) {
					if (s.Interval == 0) return true; 
				}
			}
			return false;
		}

		/// <summary>
		/// Interval is in minutes. With Interval 30 and LastChecked at 10:00, a now of 10:30
		/// returns true and 10:29 returns false.
		/// </summary>
		public bool AreSitesOnCustomInterval(DateTime now) 
		{
			lock(siteList_) {
				foreach (Site s in siteList_) {
					if (s.Interval > 0) {
						TimeSpan timeSinceLastRetrieve = now - s.LastChecked;
						if (timeSinceLastRetrieve.TotalMinutes >= s.Interval) return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Besides all Interval 0 sites, this also takes custom sites that are due within a minute
		/// (threshold Interval - 1), so they are fetched on this pass. With Interval 30 and 29
		/// minutes elapsed, the site is included here although GetCustomIntervalSiteList would
		/// still skip it. With Interval 1 the threshold is 0, so the site is always included.
		/// </summary>
		public Site[] GetGlobalIntervalSiteList(DateTime now) 
		{
			ArrayList list = new ArrayList();
			lock(siteList_) {
				foreach (Site s in siteList_) {
					if (s.Interval == 0) {
						list.Add(s);
					} else {
						TimeSpan timeSinceLastRetrieve = now - s.LastChecked;
						if (timeSinceLastRetrieve.TotalMinutes >= (s.Interval - 1)) {
							list.Add(s);
						}
					}
				}
			}
			return (Site[])list.ToArray( typeof(Site) );
		}

		public Site[] GetCustomIntervalSiteList(DateTime now) 
		{
			ArrayList list = new ArrayList();
			lock(siteList_) {
				foreach (Site s in siteList_) {
					if (s.Interval > 0) {
						TimeSpan timeSinceLastRetrieve = now - s.LastChecked;
						if (timeSinceLastRetrieve.TotalMinutes >= s.Interval) list.Add(s);
					}
				}
			}
			return (Site[])list.ToArray( typeof(Site) );
		}

		public Site[] GetCompleteSiteList() {
			return localSiteList;
		}

		private SyncManager syncManager = null;
		private GarbeBex.PostManager postManager = null;
		public void SetPostManager(GarbeBex.PostManager postManager) {
			this.postManager = postManager;
		}

		/// <summary>
		/// volatile so that a CancelDownloads call on another thread is seen by the read loop in
		/// DownloadUrlToFile.
		/// </summary>
		private volatile bool cancelDownloads = false;
		/// <summary>
		/// Once set, RetrieveAndParseSite returns null and WriteToOPML saves the sync cache instead
		/// of doing a write sync.
		/// </summary>
		private bool shutdown_ = false;
		/// <summary>
		/// The flag is set before WriteToOPML so that the final write skips the write sync; each
		/// site is flagged before the list is saved.
		/// </summary>
		public void Shutdown() {
			shutdown_ = true;
			lock(siteList_) {
				foreach (Site s in siteList_) {
					s.shutdown = true;
				}
			}
			WriteToOPML();
			syncManager.SaveCacheFile();
		}

		/// <summary>
		/// The proxy is installed before any other work. The sync machine id is copied here, and
		/// DoManualSync copies it again.
		/// </summary>
		private Aggie(AggieConfig config) 
		{
			config_ = config;
			siteList_ = new System.Collections.ArrayList();
			
			InitProxy();
			InitErrorMessage_ = "";

			syncManager = new SyncManager();
			syncManager.MachineId = GarbeBex.ConfigInfo.NORLAZASyncMachineID;
		}

		public bool duplicateSiteURL(string url) 
		{
			return duplicateSiteURL(url, Site.CredentialMode.Custom, "", "", "");
		}

		/// <summary>
		/// The URL is compared without regard to case, while credential mode, user name, password
		/// and domain must match exactly. The same feed with different credentials therefore counts
		/// as a separate site. The one-argument overload checks only against Custom mode with empty
		/// credentials.
		/// </summary>
		public bool duplicateSiteURL(string url, Site.CredentialMode credentialMode, string username, string password, string domain){
			bool dup = false;
			string urllower = url.ToLower();
			lock (siteList_) {
				foreach (Site curr in siteList_) {
					if (curr.url.ToLower() == urllower &&
						curr.SiteCredentialMode == credentialMode &&
						curr.UserName.Equals(username) &&
						curr.Password.Equals(password) &&
						curr.Domain.Equals(domain)) {
						dup = true;
						break;
					}
				}
			}
			return dup;
		}

		public void Add(ref Site s) {
			Add(ref s, true);
		}

		/// <summary>
		/// A duplicate is dropped silently: it is neither added nor reported to the sync manager.
		/// </summary>
		public void Add(ref Site s, bool flushCache) {
			if (! duplicateSiteURL(s.url, s.SiteCredentialMode, s.UserName, s.Password, s.Domain)) {
				lock(siteList_) {
					siteList_.Add(s);
				}
				syncManager.SiteAdded(s, flushCache);
			}
		}

		public void Remove(Site s) {
			Remove(s, true);
		}

		/// <summary>
		/// Also drops the cached ETag and Last-Modified values for the URL, so a site added again
		/// later is fetched without conditional headers.
		/// </summary>
		public void Remove(Site s, bool flushCache) {
			lock(siteList_) { 
				siteList_.Remove(s);
			}
			HttpCacheManager.Current.Delete(s.url);
			syncManager.SiteDeleted(s.url, s.SiteCredentialMode, s.UserName, s.Password, s.Domain, flushCache);
		}

		public void NotifySiteEdited(Site s, bool flushCache) {
			syncManager.SiteEdited(s, flushCache);
		}

		public void NotifySiteEdited(Site s, Site.CredentialMode origCredMode, string origUsername, string origPassword, string origDomain, string originalUrl) {
			NotifySiteEdited(s, originalUrl, origCredMode, origUsername, origPassword, origDomain, true);
		}

		/// <summary>
		/// URL, credential mode and credentials together form the site's identity. If any of them
		/// changed, sync is told that the old identity was deleted and the new one added, not that
		/// the site was edited. The URL comparison here is case-sensitive.
		/// </summary>
		public void NotifySiteEdited(Site s, string originalUrl, Site.CredentialMode origCredMode, string origUsername, string origPassword, string origDomain, bool flushCache) {
			if (originalUrl.Equals(s.url) &&
				origCredMode.Equals(s.SiteCredentialMode) &&
				origUsername.Equals(s.UserName) &&
				origPassword.Equals(s.Password) &&
				origDomain.Equals(s.Domain)) {
				syncManager.SiteEdited(s, flushCache);
			} else {
				syncManager.SiteDeleted(originalUrl, origCredMode, origUsername, origPassword, origDomain, flushCache);
				syncManager.SiteAdded(s, flushCache);
			}
		}

		/// <summary>
		/// Runs only when subscription sync is enabled. When DoReadSync returns true, the OPML file
		/// is backed up and rewritten directly, which skips the write sync that WriteToOPML would
		/// start.
		/// </summary>
		public void ReadSynchronize() {
			if (GarbeBex.ConfigInfo.NORLAZASyncSubscriptions) {
				if (syncManager.DoReadSync(siteList_)) {
					BackupOPML();
					DoWriteToOPML();
				}
			}
		}

		public void DoManualSync(SyncManager.ManualSyncMode mode) {
			syncManager.MachineId = GarbeBex.ConfigInfo.NORLAZASyncMachineID;
			syncManager.ManualSync(mode,siteList_);
		}

		public SyncManager GetSyncManager() {
			return syncManager;
		}

		/// <summary>
		/// The identity fields are captured before the call, so that if retrieval changes any of
		/// them NotifySiteEdited reports a delete plus an add. The edit is reported only for a
		/// non-null document and without flushing the sync cache. After Shutdown the result is
		/// discarded and null is returned.
		/// </summary>
		public XmlDocument RetrieveAndParseSite(Site site, DateTime retrieveTime, bool showOldItems, bool forceDownload, bool checkMD5, Object lockObj, bool updateRetrieveTime) {
			string origUrl = site.url;
			Site.CredentialMode origCredMode = site.SiteCredentialMode;
			string origUser = site.UserName;
			string origPassword = site.Password;
			string origDomain = site.Domain;
			XmlDocument doc = site.RetrieveAndParse(retrieveTime, showOldItems, forceDownload, checkMD5, lockObj, updateRetrieveTime);
			if (!shutdown_) {
				if (doc != null) {
					NotifySiteEdited(site, origUrl, origCredMode, origUser, origPassword, origDomain, false);
				}
				return doc;
			} else {
				return null;
			}
		}

		private static Aggie CreateFromInitFileImpl(ref AggieConfig config) 
		{
			Aggie ag = new Aggie(config);
			ag.Init();
			return ag;
		}

		public static Aggie CreateFromInitFile() 
		{
			AggieConfig config = AggieConfig.Create();
			return CreateFromInitFileImpl(ref config);
		}

		/// <summary>
		/// Clears the list and then loads the OPML file, so calling it again replaces every site. A
		/// missing main file loads OriginalSubscriptionPath instead. If the main file fails to
		/// load, the backup is loaded and then moved back over the main file. When there is no
		/// backup, or the backup also fails, the main file's exception is thrown. Any return value
		/// is true; failures surface as exceptions.
		/// </summary>
		public bool Init() {
			bool ok = false;
			XmlNodeReader reader = null;

			lock(siteList_) {
				siteList_.Clear();
			}

			XmlDocument doc = new XmlDocument();
			// Without a resolver, DTDs and external references in the file are not fetched.
			doc.XmlResolver = null;

			// Paths are built by plain concatenation, so InstallDir must end with a directory
			// separator.
			Directory.CreateDirectory( config_.InstallDir );

			if (!File.Exists(config_.InstallDir + config_.siteListFileName_)) {
				// no 'default' subscriptions (first run in particular)
				// load original subscriptions file
				string opmlPath = config_.OriginalSubscriptionPath;
				FileStream fs = new FileStream(opmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try {
					doc.Load(fs);
				} finally {
					fs.Close();
				}
			} else {
				try {
					FileStream fs = new FileStream(config_.InstallDir + config_.siteListFileName_, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					try {
						doc.Load(fs);
					} finally {
						fs.Close();
					}
				} catch (Exception e) {
					if (File.Exists(config_.InstallDir + config_.backupSiteListFileName_)) {
						try {
							FileStream fstmp = new FileStream(config_.InstallDir + config_.backupSiteListFileName_, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
							try {
								doc.Load(fstmp);
							} finally {
								fstmp.Close();
							}
						} catch (Exception) {
							// Rethrows the main file's error, not the backup's.
							throw e;
						}
						RestoreBackupOPML();
					} else {
						throw;
					}
				}
			}

			reader = new XmlNodeReader(doc);

			bool retrieveAtStartup = GarbeBex.ConfigInfo.RetrieveAtStartup;
			DateTime now = DateTime.Now;
			lock(siteList_) {
				// Every element named outline that the reader reaches, at any depth, creates a
				// Site. ReadFromOPML receives the reader by ref and reads from its current
				// position.
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element &&
						reader.LocalName == "outline") {
						Site s = new Site();
						s.ReadFromOPML(ref reader);
						// Stamping LastChecked makes every interval count from startup, so a site
						// with Interval 30 is first due 30 minutes later.
						if (!retrieveAtStartup) {
							// don't retrieve at startup, disable retrieve browse triggers
							s.LastChecked = now;
						}
						siteList_.Add(s);
					}
				}
			}
			ok = true;
			if (reader != null) {
				reader.Close();
			}

			return ok;
		}

		/// <summary>
		/// A failed write is retried once after two seconds, and a second failure propagates. With
		/// sync enabled, a write sync happens only if the instance is not shutting down and is
		/// online. A missing postManager counts as online, and forceWriteSync skips the online
		/// check. In every other case only the sync cache file is saved.
		/// </summary>
		public void WriteToOPML(bool forceWriteSync) {
			BackupOPML();
			try {
				DoWriteToOPML();
			} catch (Exception) {
				// if we pass in a non-existent directory or something, let it ride but give it a sec to try again
				Thread.Sleep(2000);
				DoWriteToOPML();
			}

			if (GarbeBex.ConfigInfo.NORLAZASyncSubscriptions) {
				bool online = true;
				if (!forceWriteSync) {
					if (postManager != null) {
						if (!postManager.IsOnline()) {
							online = false;
						}
					}
				}

				if (!shutdown_ && online) {
					syncManager.DoWriteSync();
				} else {
					syncManager.SaveCacheFile();
				}
			}
		}

		public void WriteToOPML() {
			WriteToOPML(false);
		}

		/// <summary>
		/// The current file is moved over the backup only if it opens and parses as XML. An
		/// unreadable or malformed file returns early, so it never replaces an earlier good backup.
		/// A failed move is ignored.
		/// </summary>
		private void BackupOPML() {
			// verify the current file is good
			try {
				FileStream fsCurrent = new FileStream(config_.InstallDir + config_.siteListFileName_, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try {
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(fsCurrent);
				} catch (Exception) {
					throw;
				} finally {
					fsCurrent.Close();
				}
			} catch (Exception) {
				return;
			}
			File.Delete(config_.InstallDir + config_.backupSiteListFileName_);
			try {
				File.Move(config_.InstallDir + config_.siteListFileName_, config_.InstallDir + config_.backupSiteListFileName_);
			} catch (Exception) { }
		}

		/// <summary>
		/// The backup is moved, not copied, so no backup exists until the next BackupOPML.
		/// </summary>
		private void RestoreBackupOPML() {
			File.Delete(config_.InstallDir + config_.siteListFileName_);
			try {
				File.Move(config_.InstallDir + config_.backupSiteListFileName_, config_.InstallDir + config_.siteListFileName_);
			} catch (Exception) { }
		}

		/// <summary>
		/// Holding the list lock keeps the list from changing mid-write. An ignored Delete failure
		/// is harmless because FileMode.Create truncates the file anyway. The HTTP cache file is
		/// saved with every list write.
		/// </summary>
		private void DoWriteToOPML() {
			lock(siteList_) {
				try {
					File.Delete(config_.InstallDir + config_.siteListFileName_);
				} catch (Exception) {
					// sometimes fs is still locked
				}
				FileStream fs = new FileStream(config_.InstallDir + config_.siteListFileName_, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				try {
					XmlTextWriter opml = new XmlTextWriter(fs, new System.Text.UTF8Encoding());
					opml.Formatting = Formatting.Indented;
					opml.WriteStartDocument();
					opml.WriteStartElement("opml");
					opml.WriteAttributeString("xmlns", "ng", null, "http://garbebex.example/schema/opml");
					opml.WriteStartElement("body");
					foreach (Site s in siteList_) {
						s.WriteToOPML(opml);
					}

					opml.WriteEndElement();
					opml.WriteEndElement();
					opml.WriteEndDocument();
					opml.Flush();
					opml.Close();
				} finally {
					fs.Close();
				}

				HttpCacheManager.Current.Save();
			}
		}

		/// <summary>
		/// DownloadUrlToFile clears this flag when it starts, so a cancel takes effect only during
		/// a running download, checked after each chunk.
		/// </summary>
		public void CancelDownloads() {
			cancelDownloads = true;
		}

		/// <summary>
		/// Returns true only when the response was read to its end without a cancel. A 60-second
		/// stall on a single read, a cancel, or any exception returns false.
		/// </summary>
		public bool DownloadUrlToFile(Site s, String url, string filepath) {
			cancelDownloads = false;

			try {
				ICredentials creds = null;
				Uri s_uri = new Uri(s.url);
				Uri url_uri = new Uri(url);
				// Only the host strings are compared; scheme and port are not.
				if (s_uri.Host.Equals(url_uri.Host)) {
					// only use credentials when downloading the url from 
					// the same host as the subscription URL

					creds = s.GetCredentials();
				}
				// allowZip is false, so no Accept-Encoding is sent and the body is written exactly
				// as received.
				WebRequest req = AggieRequest.CreateRequest(url, creds, false);
				WebResponse res = req.GetResponse();
				FileStream ostream = null;
				try {
					Stream istream = res.GetResponseStream();
					ostream = new FileStream(filepath, FileMode.Create);
					int bytesRead = 0;
					byte[] buf = new byte[8192];
					do {
						bool completed = false;
						IAsyncResult readResult = istream.BeginRead(buf, 0, 8192, null, null);
						// read with a timeout
						completed = readResult.AsyncWaitHandle.WaitOne(60000, true);
						if (completed) {
							bytesRead = istream.EndRead(readResult);
						} else {
							istream.Close();
							return false;
						}
						if (bytesRead > 0) ostream.Write(buf, 0, bytesRead);
					} while (bytesRead > 0 && !cancelDownloads);
					ostream.Flush();
					istream.Close();
				} finally {
					// The file and the response are closed on a timeout or an error as well.
					if (ostream != null) ostream.Close();
					res.Close();
				}
				// A cancel that arrives after the last chunk still makes the result false.
				if (!cancelDownloads) return true;
				return false;
			} catch (Exception) {
				return false;
			}
		}
	}
}
