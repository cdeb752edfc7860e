using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using GarbeBex.Util;
using static GarbeBex.NewsProcessor;
using GarbeBex.PostService;

namespace GarbeBex.Aggregator
{
	/// <summary>
	/// Manages the list of feed subscriptions and their synchronization with the online service.
	/// </summary>
	public class SubscriptionManager : GlobalizedObject
	{
		private AggregatorConfig config_;
		private string syncToken_;
		private string backupSyncToken_;
		/// <summary>
		/// While true, failed folder and subscription changes are only logged, with no message box.
		/// </summary>
		private bool isSyncing;
        private SyncManager syncManager = null;
        /// <summary>
        /// Volatile because CancelDownloads is called from another thread while DownloadUrlToFile
        /// loops on this flag.
        /// </summary>
        private volatile bool cancelDownloads = false;
        private ArrayList localSubs = null; /* Subscriptions read from the local OPML file */		
		
		private SyncData syncData = null;
        private string InitErrorMessage_;
		private ArrayList siteList_;
		private bool shutdown_ = false;
        private ArrayList backupSubs = null;

		public bool IsSyncing
		{
			get { return isSyncing; }
			set { isSyncing = value; }
		}

        public string SyncStoreFileName
        {
            get { return SyncData.SYNC_STORE; }
        }

        public string GlobalSyncToken
        {
            get { return syncToken_; }
            set { syncToken_ = value; }
        }

        /// <summary>
        /// Sets one proxy for every request in the process. When no proxy is configured, the empty
        /// proxy is selected and the credential step is skipped. Default credentials take
        /// precedence over a configured user, and a domain is used only when it is not empty.
        /// </summary>
        public static void InitProxy()
        {
            WebProxy proxy = null;
            ConfigInfo.ProxyType proxyType = ConfigInfo.ProxyServerType;

            if (proxyType == ConfigInfo.ProxyType.DefaultProxy)
            {
                proxy = WebProxy.GetDefaultProxy();
            }
            else if (proxyType == ConfigInfo.ProxyType.CustomProxy)
            {
                string address = ConfigInfo.ProxyAddress.Trim();
                proxy = new WebProxy(address);
                proxy.BypassProxyOnLocal = ConfigInfo.BypassProxyOnLocal;
            }
            else
            {
                GlobalProxySelection.Select = GlobalProxySelection.GetEmptyWebProxy();
                return;
            }

            if (ConfigInfo.ProxyUseDefaultCredentials)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else if (ConfigInfo.ProxyUser.Length > 0)
            {
                string user = ConfigInfo.ProxyUser;
                string password = ConfigInfo.ProxyPassword;
                string domain = ConfigInfo.ProxyDomain;
                if (domain.Length > 0)
                    proxy.Credentials = new NetworkCredential(user, password, domain);
                else
                    proxy.Credentials = new NetworkCredential(user, password);
            }

            GlobalProxySelection.Select = proxy;
        }

		private SubscriptionManager(AggregatorConfig config)
		{			
			config_ = config;
			siteList_ = new ArrayList();
			InitProxy();
            InitErrorMessage_ = "";

            this.syncData = new SyncData();
			this.syncManager = new SyncManager();
            this.syncManager.MachineName = ConfigInfo.NORLAZASyncMachineID;
		}

        /// <summary>
        /// If SubscriptionManager's Init method fails it will set this error message if the file did not exist.
        /// Calling code should check this for non-empty to detect a non-fatal error.
        /// </summary>
        public string InitErrorMessage
        {
            get { return InitErrorMessage_; }
        }

        public string siteListFileName
        {
            get { return this.config_.subscriptionListFileName_; }
            set { this.config_.subscriptionListFileName_ = value; }
        }

		public bool showOldItems 
		{
			get   
			{
				return ConfigInfo.ShowOldItems;
			}
			set  
			{
				ConfigInfo.ShowOldItems = value;
			}
		}

        private ArrayList siteList
        {
            get { return this.siteList_; }
        }

		public Subscription[] localSubscriptionList 
		{
			get
			{
                Subscription[] subs;

                lock (siteList_)
                {
                    // A snapshot taken under the lock; later changes to the list do not show in
                    // the returned array.
                    subs =
                        (Subscription[])siteList_.ToArray(typeof(Subscription));
                }

                return subs;
			}
		}

        /// <summary>
        /// Lets us know if any of the current subscriptions are on the global interval.
        /// We use this to determine if we can skip this whole interval thing.
        /// </summary>
        public bool AreSubscriptionsOnGlobalInterval()
        {
            lock (siteList_)
            {
                foreach (Subscription sub in siteList_)
                {
                    if (sub.Interval == 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lets us know if any of the current subscriptions are on a custom interval
        /// and that interval has been reached since last checked.
        /// </summary>
        public bool AreSubscriptionsOnCustomInterval(DateTime now)
        {
            lock (siteList_)
            {
                foreach (Subscription sub in siteList_)
                {
                    if (sub.Interval > 0)
                    {
                        // Interval is in minutes. 0 means the feed follows the global interval, so
                        // only positive values are tested here.
                        TimeSpan timeElapsed = now - sub.LastChecked;
                        if (timeElapsed.TotalMinutes >= sub.Interval)
                            return true;
                    }
                }
            }

            return false;
        }

        public Subscription[] GetGlobalIntervalSubscriptionList(DateTime now)
        {
            ArrayList subscriptionList = new ArrayList();

            lock (siteList_) 
            {
                foreach (Subscription sub in siteList_)
                {
                    if (sub.Interval == 0)
                        subscriptionList.Add(sub);
                    else
                    {
                        TimeSpan timeElapsed = now - sub.LastChecked;
                        
                        // Give ourselves a minute leeway
                        if (timeElapsed.TotalMinutes >= sub.Interval - 1)
                            subscriptionList.Add(sub);
                    }
                }
            }

            return (Subscription[])subscriptionList.ToArray(typeof(Subscription));
        }

        public Subscription[] GetCustomIntervalSubscriptionList(DateTime now)
        {
            ArrayList subscriptionList = new ArrayList();
            TimeSpan timeElapsed;

            lock (siteList_)
            {
                foreach (Subscription sub in siteList_)
                {
                    if (sub.Interval > 0)
                    {
                        timeElapsed = now - sub.LastChecked;
                        if (timeElapsed.TotalMinutes >= sub.Interval)
                            subscriptionList.Add(sub);
                    }
                }
            }

            return (Subscription[])subscriptionList.ToArray(typeof(Subscription));
        }

        public Subscription[] GetCompleteSubscriptionList()
        {
            ArrayList subscriptionList = new ArrayList();

            lock (siteList_)
            {
                foreach (Subscription sub in siteList_)
                {
                    subscriptionList.Add(sub);
                }
            }
            return (Subscription[])subscriptionList.ToArray(typeof(Subscription));
        }

        /// <summary>
        /// Get a list of subs which have not been added online and not marked as private
        /// </summary>
        /// <returns></returns>
        public Subscription[] GetNewImportedSubscriptions()
        {
            ArrayList subscriptionList = new ArrayList();
            lock (siteList_)
            {
                foreach (Subscription sub in siteList_)
                {
                    // An Id of 0 or below means the subscription has no online ID yet.
                    if (sub.Id <= 0 && !sub.IsPrivate)
                    {
                        subscriptionList.Add(sub);
                    }
                }
            }
            return (Subscription[])subscriptionList.ToArray(typeof(Subscription));
        }

        /// <summary>
        /// Retrieves the list of online folders and returns them in an XmlNode doc
        /// </summary>
        /// <returns>List of online folders</returns>
        public XmlNode GetOnlineFolders()
        {
            return syncManager.GetOnlineFolders();
        }

        public void BackupSubscriptions()
        { 
            // Keep a copy in case we're offline and screw up our local link, we can flip back
            backupSubs = (ArrayList)siteList_.Clone();            
        }

        public void RestoreSubscriptionBackup()
        { 
            // Now if we're offline, restore the local copy
            siteList_ = backupSubs;
        }

        // Clears the cached local folder EIDs on our subs so the EIDs can be
        // rematched to folders.
        public void ClearLocalFolderEIDFromSubs()
        {
            // An empty EID lets MatchSubscriptionsToFolders and MergeSubscriptions bind the folder
            // again.
            foreach (Subscription sub in siteList_)
            {
                sub.LocalFolderEID = "";
            }
        }

        public void ClearSubscriptionList()
        {
            lock (siteList_)
            {
                siteList_.Clear();
            }

            // Flush the syncdata
            this.syncToken_ = "";
            // The token and LastUpdate are reset too, so the next sync is a full one.
            this.syncData.LastUpdate = DateTime.MinValue;
        }

		public void Shutdown()
		{
			// From here on, RetrieveAndParseSubscription returns null. Each subscription is
			// flagged before the outline and sync state are written out.
			this.shutdown_ = true;
			foreach(Subscription site in this.siteList_)
			{
				site.shutdown = true;
			}
			//We should probably write out what we have in archive memory to the file from here
			WriteToOPML(true, true);
		}

        /// <summary>
        /// This function is so that the dialog boxes can communicate with the aggregator serer and see if the subscription list exists.
        /// </summary>
        /// <param name="sub">Subscription to the site</param>
        /// <returns>bool</returns>
		public bool HasSubscription(Subscription sub)
		{
            lock (siteList_)
            {
                return siteList_.Contains(sub);
            }
		}

		public bool duplicateSubscriptionURL(string url)
		{
            // Matches only entries with Custom credential mode and empty user name, password and
            // domain.
            return duplicateSubscriptionURL(url, Subscription.CredentialMode.Custom, "", "", "");
		}

        public bool duplicateSubscriptionURL(string url, Subscription.CredentialMode credentialMode, string username, string password, string domain)
        {
            bool returnValue = false;
            string lowerCaseUrl = url.ToLower();
            
            lock (siteList_)
            {
                foreach (Subscription item in siteList_)
                {
                    // The URL comparison ignores case, while the credential mode and each
                    // credential must match exactly.
                    if (item.url.ToLower() == lowerCaseUrl)
                        if ((item.SubscriptionCredentialMode == credentialMode) &&
                            (item.UserName.Equals(username)) &&
                            (item.Password.Equals(password)) &&
                            (item.Domain.Equals(domain)))
                        {
                            returnValue = true;
                            break;
                        }
                }
            }

            return returnValue;
        }

        public void Add(Subscription s)
        {
            Add(s, true);
        }

        public void Add(Subscription s, bool flushCache)
        {
            // Adding a subscription that is already listed does nothing, and the sync manager is
            // not called.
            if (!HasSubscription(s))
            {
                // The sync manager is told before the default title is set. The default title is
                // built from the subscription Id.
                syncManager.SubscriptionAdded(s, flushCache);

                if (s.title == "")
                    s.title = this._S("UnknownFeedTitle", s.Id);

                lock (siteList_)
                {
                    siteList_.Add(s);
                }
            }
        }

        public void Remove(Subscription s)
        {
            Remove(s, true);
        }

        /// <summary>
        /// Each removal takes the lock on its own. The service then gets one call for the whole
        /// batch.
        /// </summary>
        public void RemoveBulk(ArrayList subs)
        {
            foreach (Subscription sub in subs)
            {
                lock (siteList_)
                {
                    HttpCacheManager.Current.Delete(sub.url);
                    siteList_.Remove(sub);
                }
            }

            syncManager.DeleteSubscriptions(subs);
        }

        public void Remove(Subscription s, bool flushCache)
        {
            // The subscription is removed locally and from the HTTP cache before the service is
            // told.
            Logger.Log(Logger.Level.INFO, "Removing subscription to {0}", s.url);

            lock (siteList_)
            {
                siteList_.Remove(s);
            }

            HttpCacheManager.Current.Delete(s.url);

            syncManager.SubscriptionDeleted(s, flushCache);
        }

        public void NotifySubscriptionEdited(Subscription s, bool flushCache)
        {
            syncManager.SubscriptionEdited(s, flushCache);
        }

        public void NotifySubscriptionEdited(Subscription s, Subscription.CredentialMode origCredMode, string origUsername, string origPassword, string origDomain, string originalUrl)
        {
            NotifySubscriptionEdited(s, originalUrl, origCredMode, origUsername, origPassword, origDomain, true);
        }

        /// <summary>
        /// The comparisons are exact, so a URL that differs only in case counts as changed. The
        /// delete is sent before the add.
        /// </summary>
        public void NotifySubscriptionEdited(Subscription s, string originalUrl, Subscription.CredentialMode origCredMode, string origUsername, string origPassword, string origDomain, bool flushCache)
        {
            // If none of the credentials or the URL changes, then we know NORLAZA will still recognize it 
            // as the same subscription and we don't need to delete and add a new one
            if(originalUrl.Equals(s.url) &&
               origCredMode.Equals(s.SubscriptionCredentialMode) &&
               origUsername.Equals(s.UserName) &&
               origPassword.Equals(s.Password) &&
               origDomain.Equals(s.Domain))
            {
                syncManager.SubscriptionEdited(s, flushCache);
            }
            else
            {
                syncManager.SubscriptionDeleted(s, flushCache);
                syncManager.SubscriptionAdded(s, flushCache);
            }
        }

        public ArrayList GetSyncStates(DateTime fromWhen)
        {
            return this.syncData.postSyncData.GetSyncStates(fromWhen);
        }

        public ArrayList GetUnreadForRender(DateTime fromWhen, ArrayList folderEIDs)
        {
            return this.syncData.postSyncData.GetUnreadForRender(fromWhen, folderEIDs);
        }

        /// <summary>
        /// Local read and delete states are pushed first. The token is copied before DoReadSync
        /// receives it, so SyncComplete can fall back to this copy if any subscription then fails.
        /// Deleted posts are purged and LastUpdate advanced only when DoReadSync reports success.
        /// Returns null when subscription sync is off, whereas SynchronizePostStates returns an
        /// empty list when there is nothing to send.
        /// </summary>
        public ArrayList ReadSynchronize()
        {
            if (ConfigInfo.NORLAZASyncSubscriptions)
            {
                ArrayList postStates;

                postStates = SynchronizePostStates();
                this.backupSyncToken_ = this.syncToken_;

                if (this.syncManager.DoReadSync(this, this.syncToken_))
                {
                    this.syncData.postSyncData.ClearDeletedPosts();
                    this.syncData.LastUpdate = DateTime.Now;
                }

                return postStates;
            }
            return null;
        }

		public ArrayList SynchronizePostStates()
		{
			PostState[] changes;
			ArrayList retVal = null;

			if(this.syncData.postSyncData.RowCount > 0)
			{
				// Sends the read, deleted and unread items changed since LastUpdate in one call.
				// The reply holds item states to apply locally.
				changes = this.syncManager.SetItemsState(this.syncData.postSyncData.GetReadItems(this.syncData.LastUpdate), this.syncData.postSyncData.GetDeletedItems(this.syncData.LastUpdate), this.syncData.postSyncData.GetUnreadItems(this.syncData.LastUpdate));

                foreach (PostState state in changes)
                {
                    // States for posts not known locally are ignored.
                    if (this.syncData.postSyncData.HasPostId(state.PostID))
                    {
                        // Unread is tested by equality, while Readed and Deleted are tested as
                        // flags, so one state can mark a post both read and deleted.
                        if (state.State == State.Unread)
                        {
                            this.syncData.postSyncData.MarkRead(state.PostID, false);
                        }

                        if ((state.State & State.Readed) != 0)
                        {
                            this.syncData.postSyncData.MarkRead(state.PostID, true);
                        }

                        if ((state.State & State.Deleted) != 0)
                        {
                            this.syncData.postSyncData.MarkDeleted(state.PostID, true);
                        }
                    }
                }

				// The returned list covers changes since LastUpdate, which has not been advanced
				// at this point.
				retVal = this.syncData.postSyncData.GetSyncStates(this.syncData.LastUpdate);
			}
            else
            {   // Nothing in table to sync, just grab them all
                retVal = new ArrayList();
                Logger.Info("syncData has no rows, not attempting a read sync");
            }

			return retVal;
		}

		/// <summary>
		/// In All mode, a single synchronized subscription that did not succeed fails the whole
		/// sync; in every other mode the sync counts as succeeded. On failure the token goes back
		/// to the copy taken in ReadSynchronize, so the next sync asks for the same changes again,
		/// and the outline is not rewritten. On success the file is backed up and rewritten with
		/// the new token. IsSyncing is cleared in both cases.
		/// </summary>
		public void SyncComplete(RetrieveMode retrieveMode) 
		{
            bool success = true;

            if (retrieveMode == RetrieveMode.All)
            {
                lock (siteList_)
                {
                    foreach (Subscription sub in siteList_)
                    {
                        if (sub.Status != Subscription.State.Succeeded)
                        {
                            if (sub.IsSynchronized)
                            {
                                success = false;
                                break;
                            }
                        }
                    }
                }
            }

            if (success)
            {
                BackupOPML();
                DoWriteToOPML(GetSubscriptionFilePath(), true);
            }
            else
            {
                Logger.Warn("Subscription manager detected failed sync, falling back the sync token");
                syncToken_ = backupSyncToken_;
            }
			
			IsSyncing = false;
		}

        /// <summary>
        /// The token and LastUpdate are reset after the manual sync, so the next read sync starts
        /// from nothing. ClearFolderData takes effect only together with ClearSyncData. Clearing
        /// also resets each subscription's token and LastChecked, which makes every feed due at its
        /// next check.
        /// </summary>
        public void DoManualSync(SyncManager.ManualSyncMode mode, bool ClearSyncData, bool ClearFolderData)
		{
            this.syncManager.MachineName = ConfigInfo.NORLAZASyncMachineID;
			this.syncManager.ManualSync(mode, this);
			this.syncToken_ = "";
			this.syncData.LastUpdate = DateTime.MinValue;

            if (ClearSyncData)
            {
                this.syncData.postSyncData.ClearPostData();
                if (ClearFolderData)
                {
                    this.syncData.folderSyncData.ClearFolderData();
                }
                lock (siteList_)
                {
                    foreach (Subscription sub in siteList_)
                    {                        
                        sub.SyncToken = "";
                        sub.LastChecked = DateTime.MinValue;
                    }
                }
            }

            this.WriteToOPML();
		}

		public SyncManager GetSyncManager()
		{
			return this.syncManager;
		}

		/// <summary>
		/// The URL and credentials are captured before retrieval because RetrieveAndParse may
		/// change them. Comparing them afterwards decides whether the service gets an edit or a
		/// delete followed by an add. LastChecked is stamped even when retrieval fails. After
		/// Shutdown the result is discarded and null is returned.
		/// </summary>
		public XmlDocument RetrieveAndParseSubscription(Subscription site, DateTime retrieveTime, bool showOldItems, bool forceDownload, bool checkMD5, Object lockObj, bool updateRetrieveTime)
		{
            // We MUST write the new credentials back into the sub so that the state will persist
            string origUrl = site.url;
            Subscription.CredentialMode origCredMode = site.SubscriptionCredentialMode;
            string origUsername = site.UserName;
            string origPassword = site.Password;
            string origDomain = site.Domain;

			XmlDocument rssDoc = null;

			rssDoc = site.RetrieveAndParse(retrieveTime,showOldItems, forceDownload, checkMD5, lockObj, updateRetrieveTime);

            site.LastChecked = DateTime.Now;

            if (!shutdown_)
            {
                if (rssDoc != null)
                {
                    // We only need to sync this single subscription if the subscription wasn't already written
                    // because we were unable to determine the credentials or TRUE LOCATION earlier before the feed was updated
                    NotifySubscriptionEdited(site, origUrl, origCredMode, origUsername, origPassword, origDomain, false);
                }

                return rssDoc;
            }
            else
                return null;
		}

        private static SubscriptionManager CreateFromInitFileImpl(AggregatorConfig config)
        {
            SubscriptionManager subMan;
            subMan = new SubscriptionManager(config);
            subMan.Init();
            return subMan;
        }

		public static SubscriptionManager CreateFromInitFile()
        {
            return CreateFromInitFileImpl(AggregatorConfig.Create());
		}

		public void SetSyncData(SyncData syncData)
		{
			//This is really used for testing purposes only
			if (this.syncData != null)
				syncData.LastUpdate = this.syncData.LastUpdate;
			// The LastUpdate of the current sync data is carried into the replacement, so swapping
			// it does not restart the sync window.
			this.syncData = syncData;
		}

		public bool Init()
		{
            XmlDocument opmlDoc = null;

            // The list is cleared first. ReadFromOPML reverts to the list it found if reading
            // fails, so a failed read leaves no subscriptions. Init throws when both the main file
            // and the backup fail to load.
            lock (siteList_)
            {
                siteList_.Clear();
            }

            // CREATE THE DIRECTORY IF IT DOESN'T EXIST
            Directory.CreateDirectory(config_.InstallDir);

			// CHECK TO SEE IF THE SUBSCRIPTION FILE ALREADY EXISTS
			if (!System.IO.File.Exists(GetSubscriptionFilePath()))
			{
				// TRY THE ORIGINAL OPML FILE
				if (System.IO.File.Exists(config_.OriginalSubscriptionPath))
				{
					// A missing main file falls back to the original outline. If neither exists,
					// opmlDoc stays null and is passed on as it is.
					opmlDoc = LoadSubscriptionFile(config_.OriginalSubscriptionPath);
				}
			}
			else
			{
				try 
				{
					opmlDoc = LoadSubscriptionFile(GetSubscriptionFilePath());
				} 
				catch (System.Exception ex) 
				{
					// The main file exists but failed to load. The backup is tried next; if it
					// loads, it is moved back over the main file so the next start reads it
					// directly. If the backup fails as well, the first exception is rethrown so
					// the caller sees why the main file failed.
					if (System.IO.File.Exists(GetBackupSubscriptionFilePath()))
					{
						try 
						{
							opmlDoc = LoadSubscriptionFile(GetBackupSubscriptionFilePath());
						}
						catch (Exception) 
						{
							throw ex;
						}
						RestoreBackupOPML();
					} 
					else 
					{
						// With no backup to fall back to, the load error is rethrown unchanged.
						throw;
					}
				} 
			}

			ReadFromOPML(opmlDoc);			
			return true;
		}

		public void ToggleSyncOn()
        {
			// NEW MODE - Send EVERYTHING up and sync all subscriptions

			lock (siteList_)
			{
				foreach (Subscription sub in siteList_)
				{
                    // Privacy follows the credential mode: Default is always private, NORLAZA never
                    // is, and any other mode is decided by the URL.
                    if (sub.SubscriptionCredentialMode == Subscription.CredentialMode.Default)
                        sub.IsPrivate = true;
                    else if (sub.SubscriptionCredentialMode == Subscription.CredentialMode.NORLAZA)
                        sub.IsPrivate = false;
                    else
                        sub.IsPrivate = Subscription.SubscriptionIsPrivate(sub.url);
				}
			}
		}

		private XmlDocument SynchronizeSubscriptions(XmlDocument doc)
		{
			// ONLY SYNCH SUBSCRIPTIONS WHEN ENABLED
			if (ConfigInfo.NORLAZASyncSubscriptions)
			{
				// SEPARATE PRIVATE FROM PUBLIC SUBSCRIPTIONS
				XmlDocument publicDoc = new XmlDocument();
				XmlElement publicOpml = publicDoc.CreateElement("opml");
				publicDoc.AppendChild(publicOpml);
				XmlElement publicBody = publicDoc.CreateElement("body");
				publicOpml.AppendChild(publicBody);
				ArrayList privateNodes = new ArrayList();
				// Only top-level outlines that carry the private attribute take part. Those marked
				// true are kept back from the server and appended after the merge; those marked
				// false are sent for merging. Convert.ToBoolean throws for any value other than
				// "True" or "False", in any letter case.
				foreach (XmlElement node in doc.SelectNodes("/opml/body/outline"))
				{
                    if (node.GetAttribute("private", Subscription.NG_OPML_URL) != "")
                    {
                        if (Convert.ToBoolean(node.GetAttribute("private", Subscription.NG_OPML_URL)))
                            privateNodes.Add(node);
                        else
                            publicBody.AppendChild(publicDoc.ImportNode(node, true));
                    }
				}

				// MERGE THE LIST OF NON-PRIVATE ONES
				XmlNode mergedDoc = this.syncManager.MergeSubscriptions(publicDoc);
				publicBody = (XmlElement)mergedDoc.SelectSingleNode("/opml/body");

				// ADD THE PRIVATE ONES BACK IN
				foreach (XmlElement node in privateNodes)
				{
					publicBody.AppendChild(doc.ImportNode(node, true));
				}
			}

			// RETURN THE DOCUMENT
			return doc;
		}


        public XmlDocument GetOutline()
        {
            return LoadSubscriptionFile();
        }
		
		public bool ReadFromOPML(XmlNode doc)
		{
			bool ret = true;
			XmlNodeReader reader = null;

            // Keep a reference to the local subscriptions in case the server is 
            // unavailable and we need to just stay local
            localSubs = siteList_;

            lock (siteList_)
            {
                try
                {
                    // Check all managed folders as inactive
                    // After merging the server folder structure, any remaining active
                    // folders will be removed from folderSyncData
                    syncData.folderSyncData.SetAllFoldersDeleted();
                    // We create a new arrayList here because if we run into an exception
                    // halfway through reading the file we don't want to end up in an
                    // indeterminate state where the user has half his list then the
                    // initial list. The new list is locked before it is set, so no other thread
                    // walks or changes it while it is filled.
                    ArrayList newList = new ArrayList();
                    lock (newList)
                    {
                        siteList_ = newList;
                        reader = new XmlNodeReader(doc);
                        ret = ReadFromOPML(reader);
                        // Must run after the outline is read, because it needs both the new siteList_
                        // and the earlier localSubs.
                        MergeSubscriptions();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Exception reading subscription outline", ex);
                    // Revert back to the user's list so they're left in a valid state
                    siteList_ = localSubs;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }

			return ret;
		}
		
		private bool ReadFromOPML(XmlNodeReader reader)
		{
			bool ret = false;
			string currFolder = ConfigInfo.DefaultFolderName;
			ArrayList folderIDs = new ArrayList();
            DateTime now = DateTime.Now;
			bool retrieveAtStartup = ConfigInfo.RetrieveAtStartup;

			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.Name == "opml")
					{	// Retrieve OPML specific data
						// When the attribute is absent, MoveToAttribute returns false and the
						// reader stays on the element, whose Value is empty, so the token becomes
						// "".
						reader.MoveToAttribute("token", Subscription.NG_OPML_URL);
						this.syncToken_ = reader.Value;
						
						// Puts the reader back on the element before the next attribute lookup.
						reader.MoveToElement();
						reader.MoveToAttribute("lastSync", Subscription.NG_OPML_URL);
						try
						{
							// Must stay in step with the format written in OPMLWriter. The
							// trailing z is the UTC offset in whole hours without padding, so the
							// text ends in, for example, "+1" or "-5". If parsing fails, including
							// when the attribute is absent, LastUpdate keeps its previous value
							// and only a warning is logged.
							this.syncData.LastUpdate = DateTime.ParseExact(reader.Value, "yyyy-MM-dd HH:mm:ss:fffffffz", DateTimeFormatInfo.InvariantInfo);
						}
						catch(Exception ex)
						{
							Logger.Log(Logger.Level.WARN, "Invalid date for lastUpdate: {0} - {1}", reader.Value, ex.Message);
						}
					}
					if (reader.Name == "outline")
					{	
						// Check for an active subscription
						ret |= ProcessOutline(reader, ref currFolder, retrieveAtStartup, now, folderIDs);
					}
				}
				// We need to detect when we've closed off a folder
				// "outline" will be the only thing closed in the case of a folder
				// otherwise we'll hit a Subscription.CreateFromOPML call
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "outline")
				{
                    // currFolder is a path of folder titles joined by '\n'. Closing an outline
                    // drops the last segment: "News\nTech\nLinux" becomes "News\nTech", and a
                    // single "News" becomes "". The folder ID stack is popped in step with it.
                    string[] folderTokens = currFolder.Split('\n');
                    // If this is true there are multiple folders open
                    if (folderTokens.Length > 0)
                    {
                        currFolder = String.Join("\n", folderTokens, 0, folderTokens.Length - 1);
                        // Keep track of what we've opened so we know what's been
                        // closed when we hit an end tag
                        if (folderIDs.Count > 0)
                            folderIDs.RemoveAt(folderIDs.Count - 1);
                    }
				}
			}
			return ret;
		}

		public bool AddFromOPML(XmlDocument doc)
		{
			bool ret = false;
			XmlNodeReader reader = null;

            lock (siteList_)
            {
                try
                {
                    reader = new XmlNodeReader(doc);
                    ret = ReadFromOPML(reader);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Exception reading subscription outline", ex);
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }

			return ret;
		}		

		/// <summary>
		/// The backup is taken before the file is deleted and rewritten. A failed first write is
		/// retried once after two seconds; a second failure propagates to the caller. Sync state is
		/// saved only when online subscription sync is enabled.
		/// </summary>
		public void WriteToOPML(bool forceWriteSync, bool writeNGTags)
        {
            BackupOPML();

            try
            {
                DoWriteToOPML(GetSubscriptionFilePath(), writeNGTags);
            }
            catch (Exception)
            {
                Thread.Sleep(2000);
                DoWriteToOPML(GetSubscriptionFilePath(), writeNGTags); // if the first write fails wait and try again
            }
            
            if (ConfigInfo.NORLAZASyncSubscriptions)
            {
                syncData.Save(SyncData.SYNC_STORE);
            }
        }

        public void WriteToOPML()
        {
            WriteToOPML(false, true);
        }

        public void WriteTimeStampedBackupOPML()
        {
            DoWriteToOPML(config_.GetSubListFilenameWithTimestamp, true);
        }

		private bool ProcessOutline(XmlNodeReader reader, ref string folderName, bool retrieveAtStartup, DateTime now, ArrayList folderIDs)
		{
			bool ret = false;
			Subscription sub = null;
			try
			{
                // A null result is treated as a folder outline. A read error skips only this
                // outline.
                sub = Subscription.CreateFromOPML(ref reader);
			}
			catch (Exception ex)
			{
                Logger.Error("GarbeBex.Aggregator.Subscription.CreateFromOPML: Unable to read subscription outline", ex);
				return false;
			}

            if (sub != null)
            {
                // Outlines without a URL are dropped and do not count as read.
                if (sub.url == "")
                    return ret;

                if (sub.title == "") // Shouldn't ever happen, but you know how it is...
                    sub.title = this._S("UnknownFeedTitle", sub.Id);

                string id = "";
                string parentID = "";
                string newFolderName = this._S("UnknownFeedTitle", sub.Id);

                // Read in the GarbeBex namespace attributes
                if (reader.MoveToAttribute("ng:id"))
                {
                    // Attributes are looked up by the literal prefixed name "ng:...", so they are
                    // found only when the file uses that prefix. An explicit ng:id wins over the
                    // subscription's own positive Id.
                    id = reader.Value;
                }
                else if (sub.Id > 0)
                {
                    id = sub.Id.ToString();
                }
                // Both spellings of the folder ID attribute are accepted.
                if (reader.MoveToAttribute("ng:folderID") ||
                    reader.MoveToAttribute("ng:folderId"))
                {
                    parentID = reader.Value;
                }
                if (reader.MoveToAttribute("ng:folderName"))
                {
                    sub.FolderName = reader.Value;
                }
                // This happens for folders
                else
                {
                    // Without an explicit folder name, the subscription takes the folder path
                    // currently open in the reader, e.g. "News\nTech".
                    sub.FolderName = folderName;
                }

                if (sub.AutoFolderName)
                {
                    // An auto-named folder is named after the subscription itself, so FolderName
                    // is cleared and the title becomes the folder name in the folder data.
                    newFolderName = sub.title;
                    sub.FolderName = "";
                }

                // Set the last checked if the user doesn't want to retrieve at startup
                // Thus we ensure the next retrieval will be greater than the inteval
                if (!retrieveAtStartup)
                {
                    // Stamping LastChecked with the load time makes each interval count from
                    // startup, so no feed is due right away.
                    sub.LastChecked = now;
                }

                // Get hashtable of our local subs to see if contained ones
                // are private
                Subscription localSub = null;
                // ArrayList.IndexOf matches by Subscription.Equals against the list loaded before
                // this read.
                int idx = localSubs.IndexOf(sub);
                if (idx >= 0)
                {
                    localSub = (Subscription)localSubs[idx];
                }

                // If this is a private subscription, check only local folders
                // and don't set a back reference since the server ID may be different
                if (localSub != null && localSub.IsPrivate)
                {
                    // This can happen if the user converted the folder to a
                    // manual one, we should update the folder ID for them if this
                    // has occured.
                    if (syncData.folderSyncData.HasFolderEID(localSub.LocalFolderEID))
                    {
                        // Maps the EID to itself as the folder ID. No folder row is inserted or
                        // updated for a private subscription.
                        syncData.folderSyncData.SetFolderID(localSub.LocalFolderEID, localSub.LocalFolderEID);
                    }
                }
                // Update the archive
                else if (!syncData.folderSyncData.HasFolderId(id))
                {
                    // For a server ID not yet known, a row is added that carries the
                    // subscription's own local EID.
                    syncData.folderSyncData.InsertFolderData(id, newFolderName, parentID, sub.LocalFolderEID, "", 1, 0, 0);
                }
                else
                {
                    syncData.folderSyncData.UpdateFolderData(id, newFolderName, parentID, "", 1);
                }
                // Synchronize folder dta, this mostly helps when folders are created in the
                // client because in that case the folderSyncData table doesn't have an EID to start with
                if (!sub.LocalFolderEID.Equals(""))
                {
                    // Set after the insert or update so that the row exists. Skipped while the
                    // subscription has no EID yet.
                    syncData.folderSyncData.SetFolderEID(id, sub.LocalFolderEID);
                }

                // And our internal structure
                siteList_.Add(sub);
                ret = true;
            }
            else
            {
                ReadFolderFromOutline(reader, ref folderName, folderIDs);
            }
            return ret;
		}

        private void ReadFolderFromOutline(XmlNodeReader reader, ref string folderName, ArrayList folderIDs)
        { 
            // Must be a folder
            string title = "";
            string folderID = "";
            string parentID = "";
            
            // IsEmptyElement must be read here, before any MoveToAttribute call, because once the
            // reader sits on an attribute it reports false. An empty folder element such as
            // <outline title="A"/> raises no EndElement, so this flag is the only sign that the
            // folder closes at once.
            bool empty = reader.IsEmptyElement;

            // We allow read folders to be top level
            if (reader.MoveToAttribute("title"))
            {
                title = reader.Value;
                // The folder path grows by one '\n'-separated title per nesting level, e.g. "News"
                // and then "News\nTech".
                if (folderName == "")
                    folderName = reader.Value;
                else
                    folderName += '\n' + reader.Value;
            }
            if (reader.MoveToAttribute("ng:id"))
            {
                folderID = reader.Value;
                if (folderIDs.Count > 0)
                    parentID = (string)folderIDs[folderIDs.Count - 1];

                if (!syncData.folderSyncData.HasFolderId(folderID))
                {
                    syncData.folderSyncData.InsertFolderData(folderID, title, parentID, "", folderName, 0, 0, 0);
                }
                else
                {
                    syncData.folderSyncData.UpdateFolderData(folderID, title, parentID, folderName, 0);
                }

                // Only folders with children are pushed, because only they produce the EndElement
                // that pops them in the reader loop. An empty folder has its name segment dropped
                // straight away below.
                if (!folderIDs.Contains(folderID) && !empty)
                {
                    folderIDs.Add(folderID);
                }
            }
            else if (!empty)
            {
                // A folder without an id: its end tag pops the id of the folder around it, which
                // stays the parent of the folders inside.
                folderIDs.Add(folderIDs.Count > 0 ? folderIDs[folderIDs.Count - 1] : "");
            }
            if (empty && title != "")
            {
                // Same pop as in the reader loop: "News\nEmpty" goes back to "News", since
                // this element will produce no end tag of its own.
                string[] folderTokens = folderName.Split('\n');
                // If this is true there are multiple folders open
                if (folderTokens.Length > 0)
                {
                    folderName = String.Join("\n", folderTokens, 0, folderTokens.Length - 1);
                }
            }
        }

		/// <summary>
		/// The current file is parsed first so that a damaged file never replaces the last good
		/// backup; if parsing fails, nothing on disk is touched. The file is moved, not copied, so
		/// there is no main file until the caller writes a new one, and every call is followed by a
		/// write.
		/// </summary>
		private void BackupOPML()
		{
			try
			{
				//The user might have messed up the subscription
				//file, in that case it is a good idea to try
				//and read it, if that fails then don't try
				//to back it up, otherwise we'll likely loose
				//the subscriptions/folders
				LoadSubscriptionFile();
			}
			catch (System.Exception)
            {
				return;
			}

			System.IO.File.Delete(GetBackupSubscriptionFilePath());
			
			try 
			{
				// From here until DoWriteToOPML recreates the main file, the subscriptions exist
				// on disk only as the backup.
				System.IO.File.Move(GetSubscriptionFilePath(), GetBackupSubscriptionFilePath());
			}
			catch (System.Exception ex) 
			{
                Logger.Log(Logger.Level.WARN, "Exception making subscription backup: ", ex);
			}
		}

		private void RestoreBackupOPML()
		{
			// The main file is deleted before the move because File.Move fails when the target
			// exists. A failed move is ignored, which can leave no file at the main path.
			System.IO.File.Delete(GetSubscriptionFilePath());
			try 
			{
				System.IO.File.Move(GetBackupSubscriptionFilePath(), GetSubscriptionFilePath());
			}
			catch (System.Exception)
			{
			}
		}

        public XmlDocument CreatePublicOPML()
        {
            XmlDocument doc = null;
            // The public outline is produced by writing to a temporary file next to the
            // subscription file and reading it back, with private subscriptions removed and
            // writeNGTags off.
            string tempFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetSubscriptionFilePath()), "GarbeBexPublicSubs.opml");
            try
            {
                File.Delete(tempFile);
            }
            catch (System.Exception) { }
            FileStream write = File.Create(tempFile);
            try
            {
                XmlTextWriter writer = new XmlTextWriter(write, new UTF8Encoding());
                OPMLWriter(writer, true, false);
            }
            finally
            {
                write.Close();
            }
            doc = LoadSubscriptionFile(tempFile);
            try
            {
                File.Delete(tempFile);
            }
            catch (System.Exception) { }
            return doc;
        }

		/// <summary>
		/// Writes the whole outline while holding the list lock. Order: subscriptions with no
		/// folder at all, then the folder tree from the root, then any subscription the tree did
		/// not place. tempSubs starts as a copy of the list and loses each subscription once it is
		/// written. Closing the writer also closes the stream passed to it.
		/// </summary>
		private void OPMLWriter(XmlTextWriter writer, bool removePrivateSubscriptions, bool writeNGTags)
		{
            ArrayList tempSubs = new ArrayList();
            ArrayList folderIDsListed = new ArrayList();
            
            lock (siteList_) 
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("opml");

                writer.WriteAttributeString("xmlns", Subscription.NG_OPML_NS_PREFIX, null, Subscription.NG_OPML_URL);
                if(ConfigInfo.NORLAZASyncSubscriptions)
                {
                    if(writeNGTags)
                    {
                        writer.WriteAttributeString(Subscription.NG_OPML_NS_PREFIX, "token", Subscription.NG_OPML_URL, this.syncToken_);					
                        // Written with the same format string that ReadFromOPML parses. Changing
                        // one without the other makes every load keep the previous LastUpdate.
                        writer.WriteAttributeString(Subscription.NG_OPML_NS_PREFIX, "lastSync", Subscription.NG_OPML_URL, this.syncData.LastUpdate.ToString("yyyy-MM-dd HH:mm:ss:fffffffz"));
                    }
                }
                writer.WriteStartElement("body");

                foreach (Subscription sub in siteList_)
                {
                    tempSubs.Add(sub);
                }

                foreach (Subscription sub in siteList_)
                {
                    // Private subscriptions are skipped only when writing the public outline.
                    if (!removePrivateSubscriptions || !sub.IsPrivate)
                    { 
                        // Handle the unmanaged folders
                        // NOTE: These folders MUST be at the top level in the OPML file
                        // or new root subscription trees will created when synchronizing
                        // with the server
                        if (!sub.AutoFolderName &&
                            sub.FolderName == "")
                        {
                            sub.WriteToOPML(writer, writeNGTags);

                            // Remove ourselves from the list
                            tempSubs.Remove(sub);
                        }
                    }
                }

                if (ConfigInfo.NORLAZASyncSubscriptions)
                {
                    // With online sync, the tree is rooted at server folder "0"; otherwise it is
                    // rooted at the configured news folder entry ID.
                    OPMLSubFoldersAndSubscriptionWriter(writer, "0", removePrivateSubscriptions, tempSubs, writeNGTags, folderIDsListed);
                }
                else
                {
                    OPMLSubFoldersAndSubscriptionWriter(writer, ConfigInfo.NewsFolderEntryID, removePrivateSubscriptions, tempSubs, writeNGTags, folderIDsListed);
                }

                // If we're still not empty we've got something whacky going on,
                // ignore our hierarchy and just write us out
                foreach (Subscription sub in tempSubs)
                {
                    if (!removePrivateSubscriptions || !sub.IsPrivate)
                    {
                        Logger.Log(Logger.Level.DEBUG, "OPMLWriter - Subscription not listed under a folder: {0}", sub.title);
                        sub.WriteToOPML(writer, writeNGTags);
                    }
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
		}

        /// <summary>
        /// Writes the subtree under parentFolderID in this order: the folder element, the
        /// subscriptions whose folder resolves to it, then each child folder by recursion.
        /// folderIDs records every folder visited, so a folder reached twice, even through a loop
        /// in the folder data, is written once. Root "0", the news folder and subscription folders
        /// get no element of their own; their contents go to the enclosing level.
        /// </summary>
        private void OPMLSubFoldersAndSubscriptionWriter(XmlTextWriter writer, string parentFolderID, 
            bool removePrivateSubscriptions, ArrayList tempSubs, bool writeNGTags, ArrayList folderIDs)
        {
            bool written = false;

            folderIDs.Add(parentFolderID);

            if(parentFolderID != "0" && 
                !parentFolderID.Equals(ConfigInfo.NewsFolderEntryID) &&
                !syncData.folderSyncData.IsSubscriptionFolder(parentFolderID))
            {
                string folderEID = syncData.folderSyncData.GetFolderEID(parentFolderID);
                string folderName = syncData.folderSyncData.GetFolderName(parentFolderID);

                // Write out the folder and all of it's children
                writer.WriteStartElement("outline");
                writer.WriteAttributeString("title", folderName);
                if(writeNGTags)
                {
                    writer.WriteAttributeString("folderEID", Subscription.NG_OPML_URL, folderEID);
                    writer.WriteAttributeString("folderID", Subscription.NG_OPML_URL, parentFolderID);
                }
                written = true;
            }

            int i = 0;
            // i advances only when nothing is removed, because Remove shifts the next item into
            // slot i.
            while (i < tempSubs.Count)
            {
                Subscription sub = (Subscription)tempSubs[i];

                if (!removePrivateSubscriptions || !sub.IsPrivate)
                { 
                    string folderID = "";
                    // This is a slightly different case for auto folders versus
                    // manual folders
                    if(sub.AutoFolderName)
                    {
                        // An auto-named subscription owns its folder, so it is placed by that
                        // folder's parent. A manual one is placed by the folder itself.
                        folderID = syncData.folderSyncData.GetFolderParentFromEID(sub.LocalFolderEID);
                    }
                    else
                    {
                        folderID = syncData.folderSyncData.GetFolderIDFromEID(sub.LocalFolderEID);
                    }

                    if (parentFolderID.Equals(folderID))
                    {
                        sub.WriteToOPML(writer, writeNGTags);
                        // Removing from tempSubs marks the subscription as written, so
                        // OPMLWriter's final pass does not write it again.
                        tempSubs.Remove(sub);
                    }
                    else
                    {
                        i++;
                    }
                }
                else
                {
                    i++;
                }
            }

            string[] childFolders = syncData.folderSyncData.GetAllChildFoldersForID(parentFolderID);
            for (int j = 0; j < childFolders.Length; j++)
            {
                if (!folderIDs.Contains(childFolders[j]) &&
                    !syncData.folderSyncData.IsSubscriptionFolder(childFolders[j]))
                {
                    OPMLSubFoldersAndSubscriptionWriter(writer, childFolders[j], removePrivateSubscriptions, tempSubs, writeNGTags, folderIDs);
                }
            }

            // Closes the outline opened above, and only if one was written.
            if(written)
                writer.WriteEndElement();
        }

        public void DoWriteToOPML(string fileName, bool writeNGTags)
		{
            // Remove the existing file first
            try
            {
                // The old file is deleted first, ignoring errors, so File.Create starts from an
                // empty file. The HTTP cache is saved with every outline write.
                File.Delete(fileName);
            }
            catch (System.Exception) { }

			FileStream write = File.Create(fileName);  
			try 
			{
				XmlTextWriter writer = new XmlTextWriter(write, new UTF8Encoding());
                OPMLWriter(writer, false, writeNGTags);
			}
			finally 
			{
				write.Close();
			}
            
            // If we're using http caching and we just saved a new opml file 
            // then we need to save the cache settings
            HttpCacheManager.Current.Save();
		}

        public void CancelDownloads()
        {
            cancelDownloads = true;
        }

        /// <summary>
        /// Each read of up to 8192 bytes may wait up to a minute. A stalled read closes everything
        /// and returns false, leaving a partial file. Cancelling stops after the current chunk and
        /// also returns false. Any exception, including a relative or malformed URL, yields false.
        /// </summary>
        public bool DownloadUrlToFile(Subscription s, string url, string filepath)
        {
            // The flag is reset on each call, so a CancelDownloads made before a download starts
            // has no effect on it.
            cancelDownloads = false;
            try
            {
                System.Net.ICredentials creds = null;

                // Unfortunately, because we can't determine the request origin from the form
                // we must determine if we should use the subscription creds or if
                // we shouldn't based on the hostname of the item we're going to download
                // versus the subscription's URL we got it from
                Uri subUri = new Uri(s.url);
                Uri reqUri = new Uri(url);
                // Hosts are compared exactly, ignoring scheme and port. A file on the feed's own
                // host gets the feed's credentials even over another scheme; a subdomain does not.
                if (subUri.Host.Equals(reqUri.Host))
                {
                    // If they are the same we use the subscription credentials,
                    // since this must be a refresh icon and same for stylesheet/favicon
                    creds = s.GetCredentials();
                }
                // Otherwise we don't send the subscription credentials

                System.Net.WebRequest req = AggregatorRequest.CreateRequest(url, creds, false);
                System.Net.WebResponse webResponse = req.GetResponse();
                Stream stream = webResponse.GetResponseStream();

                FileStream imgFile = new FileStream(filepath, FileMode.Create);
                int bytes = 0;
                byte[] buffer = new byte[8192];
                do
                {
                    IAsyncResult result = stream.BeginRead(buffer, 0, 8192, null, null);
                    // The thread will sleep for a minute if we don't see a response in a minute
                    bool success = result.AsyncWaitHandle.WaitOne(1000 * 60, true);
                    if (success)
                    {
                        bytes = stream.EndRead(result);
                    }
                    else
                    {
                        // We timed out before receiving a response or were aborted, abort the download
                        stream.Close();
                        imgFile.Close();
                        webResponse.Close();
                        return false;
                    }

                    if (bytes > 0)
                    {
                        imgFile.Write(buffer, 0, bytes);
                    }
                } while (bytes > 0 && !cancelDownloads);
                imgFile.Flush();
                imgFile.Close();
                stream.Close();
                webResponse.Close();

                if (!cancelDownloads)
                    return true;
                else
                    return false;
            }
            catch(Exception) 
            {
                return false;
            }
        }

		public string GetSubscriptionFilePath()
		{
			return System.IO.Path.Combine(config_.InstallDir, config_.subscriptionListFileName_);
		}

		private XmlDocument LoadSubscriptionFile()
		{
			return LoadSubscriptionFile(GetSubscriptionFilePath());
		}

		private XmlDocument LoadSubscriptionFile(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			// FileShare.ReadWrite lets the file be read while another handle has it open for
			// writing.
			FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try 
			{
				doc.Load(file);
			}
			finally 
			{
				file.Close();
			}
			return doc;
		}	

		//If we couldn't connect to the server earlier, this would have been screwed up... 
		//will this  cause problems? should it be healed on shutdown?
		public void MergeSubscriptions()
		{
            int index;

            // For every earlier subscription also found in the freshly read list (by Subscription
            // equality), the server-side properties are copied onto the old object, and the old
            // object takes the new one's slot at the same index. References that other code holds
            // therefore stay valid and the order is kept. An earlier subscription missing from the
            // new list survives only if it is private; public ones the server no longer lists are
            // dropped.
            foreach (Subscription localSub in localSubs)
            {
                index = siteList_.IndexOf(localSub);
                if(index != -1) 
                {
                    localSub.CopyServerProperties((Subscription)siteList_[index]);
                    
                    // A subscription with no local folder EID whose folder ID belongs to a manual
                    // folder is bound to that folder and has auto-naming turned off.
                    if(localSub.LocalFolderEID == "" && 
                        syncData.folderSyncData.IsManualFolderByID(localSub.FolderId.ToString()))
                    {
                        localSub.LocalFolderEID = syncData.folderSyncData.GetFolderEID(localSub.FolderId.ToString());
                        localSub.FolderName = syncData.folderSyncData.GetFolderName(localSub.FolderId.ToString());
                        localSub.AutoFolderName = false;
                    }

                    siteList_.RemoveAt(index);
                    siteList.Insert(index, localSub);
                }
                // If we can't find it in the online list then it's a private 
                // subscription so add it back in
                else if(localSub.IsPrivate)
                {
                    siteList.Add(localSub);
                }
            }            
		}

		private string GetBackupSubscriptionFilePath()
		{
			return System.IO.Path.Combine(config_.InstallDir, config_.backupSubscriptionListFileName_);
		}
		
		public void MarkItemRead(string postId, bool read)
		{
			this.syncData.postSyncData.MarkRead(postId, read);         
		}

		public void MarkEntryIDRead(string entryId, bool read)
		{     
			this.syncData.postSyncData.MarkEntryIDRead(entryId, read);            
		}

		public void MarkItemDeleted(string postId)
		{
			this.syncData.postSyncData.MarkDeleted(postId, true);
			// Clearing the entry ID detaches the deleted post from its local item.
			this.syncData.postSyncData.SetEntryId(postId, "");
		}

		public void MarkEntryIDDeleted(string entryId, bool deleted)
		{	
			this.syncData.postSyncData.MarkEntryIDDeleted(entryId, deleted);        
		}

		public void MarkEntryLocked(string entryId)
		{
			string postId = this.syncData.postSyncData.GetPostId(entryId);
			this.syncData.postSyncData.LockPost(postId);
		}

        public void MarkEntryUnlocked(string entryId)
		{
			string postId = this.syncData.postSyncData.GetPostId(entryId);
			this.syncData.postSyncData.UnlockPost(postId);
		}

		public string GetEntryIdForPostId(string postId)
		{
			return this.syncData.postSyncData.GetEntryId(postId);
		}

		public string [] GetItemsInFolder(string entryId)
		{
			return this.syncData.postSyncData.GetItemsInFolder(entryId);
		}

		public void MarkAllItemsReadInFolder(string entryId)
		{
			string [] posts = this.syncData.postSyncData.GetItemsInFolder(entryId);
			foreach(string post in posts)
			{
				this.MarkEntryIDRead(post, true);
			}
		}

		public void MarkAllItemsDeletedInFolder(string entryId)
		{
			string [] posts = this.syncData.postSyncData.GetItemsInFolder(entryId);
			foreach(string post in posts)
			{
				this.MarkEntryIDDeleted(post, true);
			}
		}

		public void SetParentFolderForItem(string entryID, string folderEID)
		{
			this.syncData.postSyncData.SetParentFolderForItem(entryID, folderEID);
		}

		public void MoveSubscription(Subscription sub, string parentEID)
		{
			string parentID = "";
            
            try
            {
                // parentEID is turned into a server folder ID. A subscription cannot sit inside a
                // subscription folder, so the walk climbs to the first ordinary ancestor; running
                // off the top gives root "0". A non-numeric ID or a failed server call lands in
                // the catch, which shows a message only when not syncing. FolderId changes only
                // after the server call returns.
                parentID = this.syncData.folderSyncData.GetFolderIDFromEID(parentEID);

                // If the parent is a subscription folder then we need to move it to be the
                // child of the first non-subscription folder
                if (syncData.folderSyncData.IsSubscriptionFolder(parentID))
                {
                    while (parentID != "" && parentID != "0" && syncData.folderSyncData.IsSubscriptionFolder(parentID))
                    {
                        parentID = syncData.folderSyncData.GetParentIDFromChildID(parentID);
                    }
                    // If we end up with an empty parent we're at the root, so we just want to move
                    // it to 0
                    if (parentID == "")
                        parentID = "0";
                }

                if (parentID != "")
                {
                    int iPID = Int32.Parse(parentID);
                    this.syncManager.SubscriptionMoved(sub, iPID);
                    sub.FolderId = iPID;
                }
            }
            catch
            {
                Logger.Log(Logger.Level.ERROR, "SubscriptionMoveFailed for NORLAZA - {0}", sub.FolderName);
                if (!IsSyncing)
                    MsgBox(MessageBoxIcon.Error, "SubscriptionMoveFailed");
            }
		}

		public void OnFolderInfoChanged(object sender, object args)
		{
            syncData.Save(SyncData.SYNC_STORE);
		}

        public void OnFolderMoved(object sender, FolderEventArgs args)
        {
            if (ConfigInfo.NORLAZASyncSubscriptions)
            {
                // Folders with no server ID, or a locked one, are ignored, since such moves come
                // from the sync itself or from an add. The parent ID is 0 when the new parent has
                // no numeric server ID. A folder that matches a subscription, either as its auto
                // folder EID or by a server ID equal to the subscription Id, is sent as a
                // subscription move. It is not sent when the subscription is private or the target
                // is another subscription folder. Any other folder is sent as a folder move. The
                // folder parent, the sync data and the outline are saved only after a move was
                // sent.
                try
                {
                    // It's likely a result of a local sync or an add so we ignore it
                    if (syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID).Equals("") ||
                        syncData.folderSyncData.IsFolderLocked(syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID)))
                        return;

                    bool success = false;

                    int pid;
                    int sid = -1;

                    string syncFolderID = syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID);

                    // If we're not subscribed to it on online then it will always
                    // be 0 - otherwise it'll be the folder ID of the parent
                    try
                    {
                        pid = Int32.Parse(syncData.folderSyncData.GetFolderIDFromEID(args.ParentEID));
                    }
                    catch
                    {
                        pid = 0;
                    }

                    Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Attempting to move folder '{0}'", args.FolderName);

                    // Check for a subscription, first one we get with this match is all we need
                    lock (siteList_)
                    {
                        for (int i = 0; i < siteList_.Count; i++)
                        {
                            if (((Subscription)siteList_[i]).AutoFolderName && ((Subscription)siteList_[i]).LocalFolderEID == args.FolderEID ||
                                ((Subscription)siteList_[i]).Id.ToString().Equals(syncFolderID))
                            {
                                // Update the EID
                                if (((Subscription)siteList_[i]).LocalFolderEID != args.FolderEID)
                                {
                                    // Binds the server folder to the EID the move reported.
                                    syncData.folderSyncData.SetFolderEID(syncFolderID, args.FolderEID);
                                }

                                Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' is a subsciption...", args.FolderName);

                                // Because folders can be moved ONTO auto-folders we need to make sure the
                                // folder we're moving INTO isn't a subscription folder
                                if (!syncData.folderSyncData.IsSubscriptionFolderByEID(args.ParentEID))
                                {
                                    Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' is not being moved to a subscription folder...", args.FolderName);
    
                                    if (!((Subscription)siteList_[i]).IsPrivate)
                                    {
                                        Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' subscription is NOT private...", args.FolderName);
                                        try
                                        {
                                            sid = ((Subscription)siteList_[i]).Id;
                                            ((Subscription)siteList_[i]).title = args.FolderName;
                                            this.syncManager.SubscriptionMoved((Subscription)siteList_[i], pid);
                                            success = true;
                                        }
                                        catch
                                        {
                                            Logger.Log(Logger.Level.ERROR, "SubscriptionMoveFailed for NORLAZA - {0}", args.FolderName);
                                            if (!IsSyncing)
                                                MsgBox(MessageBoxIcon.Error, "SubscriptionMoveFailed");
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' subscription IS private [not sending move to NORLAZA]", args.FolderName);
                                        // This can happen if the user is moving a folder of manually imported subscriptions, since
                                        // the SyncLocalFolder call happens after the folders collection is emptied
                                        // we just update the folder EID in the folderSyncData
                                        syncData.folderSyncData.SetFolderID(args.FolderEID, args.FolderEID);
                                        return;
                                    }
                                }
                                else
                                {
                                    Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' subscription is being moved to another subscription folder [not sending move to NORLAZA]", args.FolderName);
                                    return;
                                }
                                break;
                            }
                        }

                        // Must not be a subscription, try a regular directory on the server
                        if (!success)
                        {
                            Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' could not be matched to a subscription...", args.FolderName);

                            if (syncData.folderSyncData.HasFolderEID(args.FolderEID))
                            {
                                Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Folder '{0}' has an EID in folderSync...", args.FolderName);
                                sid = Int32.Parse(syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID));
                                if (!success && !sid.Equals(""))
                                {
                                    try
                                    {
                                        Logger.Log(Logger.Level.ERROR, "Aggregator.OnFolderMoved - Sending folderMove to NORLAZA...", args.FolderName);
                                        this.syncManager.FolderMoved(sid, pid);
                                        success = true;
                                    }
                                    catch
                                    {
                                        Logger.Log(Logger.Level.ERROR, "FolderMoveFailed for NORLAZA - {0}", args.FolderName);
                                        if (!IsSyncing)
                                            MsgBox(MessageBoxIcon.Error, "SubscriptionRenameFailed");
                                        MsgBox(MessageBoxIcon.Error, "FolderMoveFailed");
                                    }
                                }
                            }
                        }
                    }

                    // We have to do this here since we now need the subscriptions written
                    if (success)
                    {
                        Logger.Log(Logger.Level.INFO, "Updating folder {0}:'{1}' from parent {2} to parent {3}", sid, args.FolderName, syncData.folderSyncData.GetFolderIDFromEID(args.OldParentEID), pid);
                        syncData.folderSyncData.SetFolderParent(sid.ToString(), pid.ToString());
                        syncData.Save(SyncData.SYNC_STORE);

                        WriteToOPML();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Error moving folder: {0}", ex);
                }
            }
        }

        public void OnFolderCreated(object sender, FolderEventArgs args)
        {
            // This can be called when merging folder structures, so we have to check first

            // If sync is enabled to NORLAZA, folder is not a subscription folder and already exists then don't bother
            if (ConfigInfo.NORLAZASyncSubscriptions)
            {
                // This is also called for folders created during merges. It returns early for
                // locked folders, subscription folders, folders that already have a server ID, and
                // while the whole folder table is locked. A folder with the same name already
                // under the same parent only gets the new EID, with no server call. A result of -1
                // from GetOrCreateFolder records nothing.
                if (syncData.folderSyncData.IsFolderLocked(syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID)))
                    return;

                // If it's a subscription or already exists just ignore it
                if (syncData.folderSyncData.IsSubscriptionFolderByEID(args.FolderEID) ||
                    !syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID).Equals(""))
                    return;

                if (syncData.folderSyncData.Locked)
                {
                    Logger.Log(Logger.Level.INFO, "OnFolderCreated - FolderSyncData locked - FolderName: {0}", args.FolderName);
                    return;
                }

                Logger.Log(Logger.Level.DEBUG, "SubscriptionManager.OnFolderCreated called - '{0}'", args.FolderName);

                int pid;

                try
                {
                    if (syncData.folderSyncData.GetFolderIDFromEID(args.ParentEID) != "")
                    {
                        pid = Int32.Parse(syncData.folderSyncData.GetFolderIDFromEID(args.ParentEID));
                    }
                    else
                    {
                        pid = 0;
                    }

                    // Check to see if we already know it
                    string currFolder = syncData.folderSyncData.GetFolderIDFromFolderName(args.FolderName);
                    string fid = syncData.folderSyncData.GetParentIDFromChildID(currFolder);
                    // Stays -1 when the named folder's parent is missing or not numeric, which
                    // does not match the root 0.
                    int ifid = -1;
                    try
                    {
                        ifid = Int32.Parse(fid);
                    }
                    catch {}
                    

                    if (ifid == pid)
                    {
                        Logger.Error("Folder already exists, setting it's EID - {0}", args.FolderEID);
                        
                        syncData.folderSyncData.SetFolderEID(currFolder, args.FolderEID);            

                        return;
                    }
                }
                catch(Exception e)
                {
                    Logger.Error("OnFolderCreated - {0}", e);
                    return;
                }

                int fidLocal = -1;

                try
                {
                    fidLocal = syncManager.GetOrCreateFolder(args.FolderName, pid);                    
                }
                catch
                { 
                    Logger.Log(Logger.Level.ERROR, "FolderCreateFailed for NORLAZA - {0}", args.FolderName);
                    if (!IsSyncing)
                        MsgBox(MessageBoxIcon.Error, "FolderCreateFailed");
                    return;
                }
                if (fidLocal != -1)
                {
                    syncData.folderSyncData.InsertFolderData(fidLocal.ToString(), args.FolderName, pid.ToString(), args.FolderEID, "", 0, 0, 0);
                    syncData.folderSyncData.SetFolderParent(fidLocal.ToString(), pid.ToString());
                }
            }
        }

        public void OnFolderDeleted(object sender, FolderEventArgs args)
        {
            // The delete is sent only while msg stays empty. That requires sync to be on, the
            // folder not to be a subscription folder, and its server ID to be numeric and not 0.
            // Otherwise the reason is logged at Info level.
            string msg = "";
            string folderID = "";
            int iFolderID = -1;

            // If sync is not enabled to NORLAZA the folder is not a subscription folder
            // then don't bother sending the delete up
            if (!ConfigInfo.NORLAZASyncSubscriptions)
            {
                msg = "Folder '" + args.FolderName + "' deleted, but sync with online is not turned on - DELETE NOT SENT TO NORLAZA";
            }
            else if(syncData.folderSyncData.IsSubscriptionFolderByEID(args.FolderEID))
            {
                msg = "Folder '{0}' deleted, it is listed as a subscription folder' - DELETE NOT SENT TO NORLAZA";
            }
            else // Paranoia
            {
                folderID = syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID);
                if (folderID == "" || folderID == "0")
                {
                    msg = "Folder '" + args.FolderName + "' deleted, but folder ID was not valid: '" + folderID + "' - DELETE NOT SENT TO NORLAZA";
                }
                else
                {
                    try
                    {
                        iFolderID = Int32.Parse(folderID);
                    }
                    catch (Exception ex)
                    {
                        msg = "Folder '" + args.FolderName + "' deleted, but folder ID was not valid: '" + folderID + " / " + ex.Message + "' - DELETE NOT SENT TO NORLAZA";
                    }
                }
            }

            // A message is set if something happened to disallow the deletion
            if (msg == "")
            {
                try
                {
                    this.syncManager.FolderDeleted(iFolderID);
                }
                catch
                {
                    Logger.Error("FolderDeleteFailed for NORLAZA - {0}", args.FolderName);
                    if (!IsSyncing)
                        MsgBox(MessageBoxIcon.Error, "FolderDeleteFailed");
                }
            }
            else
            {
                Logger.Info(msg);
            }
        }

        public void OnFolderRenamed(object sender, FolderEventArgs args)
        {
            // With sync on, renaming an auto folder renames its subscription online; a private one
            // is not sent. The folder-level rename runs only for tracked folders that are not
            // subscription folders. Manual subscriptions in that folder take the new name so the
            // next outline write keeps them there. With sync off, renaming an auto folder turns it
            // into a manual folder with that name.
            if (ConfigInfo.NORLAZASyncSubscriptions)
            {
                if (syncData.folderSyncData.IsFolderLocked(syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID)) ||
                    syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID).Equals(""))
                    return;

                bool success = false;

                lock (siteList_)
                {
                    for (int i = 0; i < siteList_.Count; i++)
                    {
                        if (((Subscription)siteList_[i]).AutoFolderName && ((Subscription)siteList_[i]).LocalFolderEID == args.FolderEID)
                        {
                            if (((Subscription)siteList_[i]).IsPrivate)
                            {
                                break;
                            }

                            try
                            {
                                ((Subscription)siteList_[i]).title = args.FolderName;
                                this.syncManager.SubscriptionRenamed((Subscription)siteList_[i]);
                                success = true;
                                break;
                            }
                            catch
                            {
                                Logger.Log(Logger.Level.ERROR, "SubscriptionRenameFailed for NORLAZA - {0} to {1}", args.OldFolderName, args.FolderName);
                                if (!IsSyncing)
                                    MsgBox(MessageBoxIcon.Error, "SubscriptionRenameFailed");
                                return;
                            }
                        }
                    }

                    if (syncData.folderSyncData.HasFolderEID(args.FolderEID) &&
                        !syncData.folderSyncData.IsSubscriptionFolderByEID(args.FolderEID))
                    {
                        int iFolderID = Int32.Parse(syncData.folderSyncData.GetFolderIDFromEID(args.FolderEID));

                        if (!success && !iFolderID.Equals(""))
                        {
                            try
                            {
                                this.syncManager.FolderRenamed(iFolderID, args.FolderName);
                                success = true;
                            }
                            catch
                            {
                                Logger.Log(Logger.Level.ERROR, "FolderRenameFailed for NORLAZA - {0} to {1}", args.OldFolderName, args.FolderName);
                                if (!IsSyncing)
                                    MsgBox(MessageBoxIcon.Error, "FolderRenameFailed");
                            }
                        }

                        // For sanity, if this is an auto-name folder we have to update
                        // OUR list of subs as well or else the hierarchy will get changed
                        foreach (Subscription sub in siteList_)
                        {
                            // Update the folder name for any subs connected with the EID so 
                            // that when we write to it the EID holds valid values
                            if (sub.LocalFolderEID.Equals(args.FolderEID) &&
                                !sub.AutoFolderName)
                            {
                                sub.FolderName = args.FolderName;
                            }
                        }
                        // And update the sync data
                        syncData.folderSyncData.SetFolderName(iFolderID.ToString(), args.FolderName);
                        syncData.Save(SyncData.SYNC_STORE);
                    }
                }

                // Let the OPML writer update the file
                if (success)
                {
                    WriteToOPML();
                }
            }
            else // Handle manual conversions for HTTP subs
            {
                lock (siteList_)
                {
                    for (int i = 0; i < siteList_.Count; i++)
                    {
                        if (((Subscription)siteList_[i]).AutoFolderName && ((Subscription)siteList_[i]).LocalFolderEID == args.FolderEID)
                        {
                            try
                            {
                                ((Subscription)siteList_[i]).AutoFolderName = false;
                                ((Subscription)siteList_[i]).FolderName = args.FolderName;
                                ((Subscription)siteList_[i]).LocalFolderEID = args.FolderEID;
                                break;
                            }
                            catch
                            {
                                Logger.Log(Logger.Level.ERROR, "SubscriptionFolderChangeFailed for NGOE - {0} to {1}", args.OldFolderName, args.FolderName);
                                return;
                            }
                        }
                    }
                }
            }
        }

        public bool IsSubscriptionFolder(string folderEID)
        {
            // Counts any subscription bound to the EID, whether auto-named or manual. The list is
            // read without the lock.
            bool found = false;

            foreach (Subscription s in siteList_)
            {
                if (s.LocalFolderEID.Equals(folderEID))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        public void MergeFolderStructure(string storeID, string newsFolderEID)
        {   
            // Save any changes to folder structure here
            syncData.Save(SyncData.SYNC_STORE);

            // The walk starts at server root "0". The save afterwards keeps the IDs and parents it
            // set.
            ArrayList foldersProcessed = new ArrayList();
            CompareFoldersForNGOSID("0", storeID, newsFolderEID, foldersProcessed);

            syncData.Save(SyncData.SYNC_STORE);
        }

        public void CompareFoldersForNGOSID(string norlazaParentID, string storeID, string newsFolderEID, ArrayList folderIDsProcessed)
        {
            try
            {
                // Handles one level per call: child folders of norlazaParentID are matched by name
                // between the two tables. Names found in both get their IDs linked, and names
                // found only in the first table are created online under norlazaParentID. Each
                // matched or created entry is then walked in turn, and folderIDsProcessed stops a
                // folder from being walked twice. Any exception ends this level with a warning and
                // leaves the deeper levels untouched.
                Hashtable localEIDsByName = new Hashtable();
                Hashtable onlineFolderIDsByName = new Hashtable();
                ArrayList matchedFolderNames = new ArrayList();
                ArrayList foldersToProcess = new ArrayList();
                syncData.folderSyncData.GetChildrenForNGOSID(norlazaParentID, localEIDsByName, onlineFolderIDsByName);

                foreach (DictionaryEntry de in localEIDsByName)
                {
                    string folderName = (string)de.Key;
                    string onlineFolderID = (string)onlineFolderIDsByName[folderName];

                    if (onlineFolderID != null)
                    {
                        syncData.folderSyncData.SetParentIDs(onlineFolderID, (string)de.Value);
                        // In case the parent on NORLAZA has the same name as a child, we need to make sure
                        // we associate the right ID with the right EID - doing this will over-ride the first path
                        syncData.folderSyncData.SetFolderID(onlineFolderID, (string)de.Value);
                        matchedFolderNames.Add(folderName);
                        onlineFolderIDsByName.Remove(folderName);
                        foldersToProcess.Add(onlineFolderID);
                        Logger.Log(Logger.Level.DEBUG, "Folder exists in both places: {0}", folderName);
                    }
                }

                // Removed after the loop because a Hashtable cannot be changed while it is being
                // enumerated.
                foreach (string s in matchedFolderNames)
                {
                    localEIDsByName.Remove(s);
                }

                foreach (DictionaryEntry de in localEIDsByName)
                {
                    try
                    {
                        // Must be a folder online that is not local
                        string folderName = syncData.folderSyncData.GetFolderName((string)de.Value);
                        // Int32.Parse throws for a non-numeric parent, and the catch skips only
                        // this folder.
                        int newOnlineFolder = this.syncManager.GetOrCreateFolder(folderName, Int32.Parse(norlazaParentID));
                        syncData.folderSyncData.SetParentIDs(newOnlineFolder.ToString(), (string)de.Value);
                        syncData.folderSyncData.SetFolderID(newOnlineFolder.ToString(), (string)de.Value);
                        foldersToProcess.Add(newOnlineFolder.ToString());
                        Logger.Log(Logger.Level.DEBUG, "Folder created online: {0}", (string)de.Key);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.Level.WARN, "CompareFoldersForNGOSID - Could not create online folder {0} with parent ID {1}: {2}", de.Value, norlazaParentID, ex);
                    }
                }

                foreach (string s in foldersToProcess)
                {
                    if (!folderIDsProcessed.Contains(s))
                    {
                        folderIDsProcessed.Add(s);
                        CompareFoldersForNGOSID(s, storeID, newsFolderEID, folderIDsProcessed);
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log(Logger.Level.WARN, "CompareFoldersForNGOSID - Exception {0}", e);
            }
        }

        public void MatchSubscriptionsToFolders()
        {
            string folderID="";

            // Manual subscriptions are bound, by folder name, to that folder's EID and server ID,
            // and the folder is marked manual. The folder data is saved once at the end.
            foreach (Subscription sub in siteList_)
            {                
                if (!sub.AutoFolderName)
                {
                    folderID = syncData.folderSyncData.GetFolderIDFromFolderName(sub.FolderName);
                    if (folderID != "")
                    {
                        sub.LocalFolderEID = syncData.folderSyncData.GetFolderEID(folderID);
                        try
                        {
                            sub.FolderId = Int32.Parse(folderID);
                        }
                        catch 
                        {
                            Logger.Warn("MatchSubscriptionsToFolders - Subscription is not AutoFolder and FolderID is not an integer: {0}", folderID);
                        }

                        syncData.folderSyncData.SetFolderAsManual(syncData.folderSyncData.GetFolderEID(folderID));
                    }
                }
                else
                {
                    folderID = syncData.folderSyncData.GetFolderIDFromFolderName(sub.title);
                    if (folderID != "")
                    {
                        sub.LocalFolderEID = syncData.folderSyncData.GetFolderEID(folderID);
                    }
                }
            }
            
            // Persist any changes to the file
            syncData.Save(SyncData.SYNC_STORE);
        }

        public void MoveSubToNewWebFolder(Subscription s, int folderId)
        {
            try
            {
                this.syncManager.SubscriptionMoved(s, folderId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.WARN, "MoveSubToNewWebFolder - Could not move subscription {0} to folder {1}: {2}", s.title, folderId, ex);
            }
        }

        public void ClearFolderMergeData()
        {
            syncData.folderSyncData.ClearFolderMergeData();
        }

        public void ResetManualFoldersToNormal(ArrayList manualFolderEIDs)
        {
            // After the work is done, folders that have manual and their EIDs aren't in the
            // list of matched manual folders - convert them back to normal
            foreach (string m in manualFolderEIDs)
            {
                // A folder in the list stays manual only if some manual subscription is still
                // bound to its EID.
                bool found = false;
                foreach (Subscription s in siteList_)
                {
                    if (!s.AutoFolderName && s.LocalFolderEID.Equals(m))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    syncData.folderSyncData.SetFolderAsNormal(m);
                }
            }
        }
	}
}
