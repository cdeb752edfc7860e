/*
 * Keeps a local XML cache of subscription changes and exchanges it with a remote sync web service.
 * Each change is an outline element under an "ngopml" root. When sync is enabled, adding, editing
 * or deleting a site replaces any pending outline with the same URL and credentials, appends a new
 * one, sets the pending flag and can save the cache to disk. DoReadSync first tries to upload
 * pending outlines through DoWriteSync and downloads changes only when nothing is left pending;
 * ProcessReadSites then applies the downloaded outlines to the caller's site list. ManualSync
 * clears the cache, replaces, fetches or merges the whole list, then clears the cache again.
 */
using System;
using System.Xml;
using System.Collections;
using System.Windows.Forms;
using ElbeLio;

namespace ElbeLio
{
	public class SyncManager
	{
        #region Statics

		/// <summary>
		/// Built in the static constructor by concatenating the per-user app data path with
		/// "sync.xml"; no separator is added between them.
		/// </summary>
		private static string cacheFileName;
        private static string servicesUrl = "";

        /// <summary>
        /// Runs once, before the first use of the class. CreateDirectory makes sure the folder
        /// exists, and does nothing if it already does, so later Save calls have somewhere to
        /// write.
        /// </summary>
        static SyncManager()
        {
            string appDataPath = GarbeBex.NGUtils.GetUserAppDataPath();

            System.IO.Directory.CreateDirectory(appDataPath);
            cacheFileName = appDataPath + "sync.xml";
            servicesUrl = GarbeBex.ConfigInfo.NORLAZASyncURL;
        }

        #endregion

        #region Members

		/// <summary>
		/// Holds the pending changes: the "ngopml" root element and, under it, one outline per site
		/// that is waiting to be uploaded as an add, edit or deletion.
		/// </summary>
		private XmlDocument syncDoc = null;
        /// <summary>
        /// Maps the "ng" prefix so the XPath queries in SiteDeleted and SiteEdited can match the
        /// namespaced credential attributes.
        /// </summary>
        private XmlNamespaceManager xmlns = null;

        private string machineId = "Machine1";
        /// <summary>
        /// Set to true when an outline is queued. Cleared only after PutChanges succeeds or when
        /// ManualSync starts and ends.
        /// </summary>
        private bool writeSyncItemsCached = false;

        #endregion

        #region Constructor and Accessors

        /// <summary>
        /// Loads the disk cache only when subscription sync is enabled. Any load failure, such as a
        /// missing file or bad XML, is swallowed and an empty root is built instead. A document
        /// whose root is not "ngopml" is also discarded.
        /// </summary>
        public SyncManager()
        {
            syncDoc = new XmlDocument();
            xmlns = new XmlNamespaceManager(syncDoc.NameTable);
            xmlns.AddNamespace("ng", "http://garbebex.com/schema/opml");

            bool bLoaded = false;

            try
            {
                if (GarbeBex.ConfigInfo.NORLAZASyncSubscriptions)
                {
                    syncDoc.Load(cacheFileName);
                    if (syncDoc.DocumentElement.LocalName.Equals("ngopml"))
                    {
                        bLoaded = true;
                        // Outlines left in the cache are changes not yet uploaded.
                        writeSyncItemsCached = syncDoc.DocumentElement.HasChildNodes;
                    }
                }
            }
            catch (Exception ex) { }

            if (!bLoaded)
            {
                // Clears anything a failed or rejected load left behind before building a fresh
                // root. The root declares the ng namespace so later ng: attributes are written
                // with that prefix.
                syncDoc.RemoveAll();
                XmlNode node = syncDoc.CreateElement("ngopml");
                node.Attributes.Append(NewAttribute(syncDoc, "xmlns", "ng", "http://www.w3.org/2000/xmlns/", "http://garbebex.com/schema/opml"));

                syncDoc.AppendChild(node);
            }
    
            
        }

        public string MachineId
        {
            get
            {
                return machineId;
            }
            set
            {
                machineId = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the server sent back at least one outline. It returns false when
        /// there were no changes, when uploads are still pending, or on any exception; the
        /// exception is shown to the user only in debug mode.
        /// </summary>
        public bool DoReadSync(ArrayList siteList)
        {
            try
            {
                if (writeSyncItemsCached)
                {
                    this.DoWriteSync();
                }

                // DoWriteSync swallows its own errors and leaves the flag set, so checking the
                // flag again here stops the download while local changes are still unsent.
                if (this.writeSyncItemsCached)
                {
                    return false;
                }

                GarbeBex.SyncService.Sync sync = this.GetSyncServiceProxy();

                XmlElement subsElement = sync.GetChanges(this.machineId);             
                // completeSiteList is false because these are incremental changes applied on top
                // of the existing list.
                return ProcessReadSites(subsElement, siteList, false);
            }
            catch (Exception ex)
            {
                if (GarbeBex.ConfigInfo.DebugMode)
                {
                    MessageBox.Show("Error in ReadSync - " + ex.Message + "\r\n\r\n" + ex.StackTrace, "GarbeBex");
                }
                return false;
            }

        }

        /// <summary>
        /// Saves the cache before uploading, so pending outlines are on disk even if PutChanges
        /// throws. After a successful upload, the root is emptied and saved again. On any exception
        /// the outlines and the flag stay as they are for the next attempt.
        /// </summary>
        public void DoWriteSync()
        {
            try
            {
                this.SaveCacheFile();
                
                XmlNode syncNode = this.syncDoc.DocumentElement;

                // With no outlines under the root, no service call is made and the flag is left
                // unchanged.
                if (syncNode.ChildNodes != null && syncNode.ChildNodes.Count > 0)
                {
                    GarbeBex.SyncService.Sync sync = this.GetSyncServiceProxy();

                    sync.PutChanges(this.machineId, this.syncDoc.DocumentElement);
                    this.writeSyncItemsCached = false;
                    this.ClearSyncDoc();
                    this.SaveCacheFile();
                }
            }
            catch (Exception ex)
            {
                if (GarbeBex.ConfigInfo.DebugMode)
                {
                    MessageBox.Show("Error in WriteSync - " + ex.Message + "\r\n\r\n" + ex.StackTrace, "GarbeBex");
                }
            }            
        }

        public void SiteAdded(Site site)
        {
            SiteAdded(site, true);
        }

        /// <summary>
        /// An added site is queued exactly like an edit: as an outline with the site's full data.
        /// </summary>
        public void SiteAdded(Site site, bool flushCache)
        {
            SiteEdited(site, flushCache);
        }

        /// <summary>
        /// Queues a deletion marker: an outline with ng:deleted="true" plus the identifying fields.
        /// A non-empty password is stored encrypted, and an empty one stays empty.
        /// </summary>
        public void SiteDeleted(string url, Site.CredentialMode credMode, string username, string password, string domain, bool flushCache)
        {
            if (GarbeBex.ConfigInfo.NORLAZASyncSubscriptions)
            {
                // an outlet with this site's URL and this credential mode could already be
                // set to be synced
                string strXpathQuery = @"/ngopml/outline[@xmlurl=""{0}"" and @ng:useDefaultCredentials=""{1}"" and @ng:username=""{2}"" and @ng:passwordenc=""{3}"" and @ng:domain=""{4}""]";
                // The values are inserted verbatim between the quotes, so a pending outline
                // matches only if every field, including the encrypted password text, is
                // identical.
                string xpathQuery = string.Format(strXpathQuery, url, ElbeLio.Site.GetCredentialModeString(credMode), username,
                    password.Length > 0 ? GarbeBex.NGUtils.EncryptString(password) : "", domain);
                XmlNodeList subsToDelete = this.syncDoc.DocumentElement.SelectNodes(xpathQuery, xmlns);
                // Removes earlier pending entries for the same key so that only the latest change
                // is uploaded. For example, a site added and then deleted before a sync leaves a
                // single deleted outline.
                if (subsToDelete != null && subsToDelete.Count > 0)
                {
                    foreach (XmlNode subToDelete in subsToDelete)
                    {
                        syncDoc.DocumentElement.RemoveChild(subToDelete);
                    }
                }

                XmlNode outlineNode = syncDoc.CreateElement("outline");

                outlineNode.Attributes.Append(NewAttribute(syncDoc, "xmlurl", url));
                outlineNode.Attributes.Append(NewAttribute(syncDoc, "ng", "deleted", "http://garbebex.com/schema/opml", "true"));
                outlineNode.Attributes.Append(NewAttribute(syncDoc, "ng", "useDefaultCredentials", "http://garbebex.com/schema/opml", ElbeLio.Site.GetCredentialModeString(credMode)));
                outlineNode.Attributes.Append(NewAttribute(syncDoc, "ng", "username", "http://garbebex.com/schema/opml", username));
                outlineNode.Attributes.Append(NewAttribute(syncDoc, "ng", "passwordenc", "http://garbebex.com/schema/opml",
                    password.Length > 0 ? GarbeBex.NGUtils.EncryptString(password) : ""));
                outlineNode.Attributes.Append(NewAttribute(syncDoc, "ng", "domain", "http://garbebex.com/schema/opml", domain));

                syncDoc.DocumentElement.AppendChild(outlineNode);

                // Passing flushCache false lets callers queue many changes and save once.
                writeSyncItemsCached = true;

                if (flushCache)
                {
                    this.SaveCacheFile();
                }

            }
        }

        public void SiteEdited(Site site)
        {
            SiteEdited(site, true);
        }

        /// <summary>
        /// Matches on the site's current URL and credentials, so an edit that changes credentials
        /// leaves any pending outline for the old key in place beside the new one.
        /// </summary>
        public void SiteEdited(Site site, bool flushCache)
        {
            if (GarbeBex.ConfigInfo.NORLAZASyncSubscriptions)
            {
                // an outlet with this site's URL and this credential mode could already be
                // set to be synced
                string strXpathQuery = @"/ngopml/outline[@xmlurl=""{0}"" and @ng:useDefaultCredentials=""{1}"" and @ng:username=""{2}"" and @ng:passwordenc=""{3}"" and @ng:domain=""{4}""]";
                string xpathQuery = string.Format(strXpathQuery, site.url, 
                    ElbeLio.Site.GetCredentialModeString(site.SiteCredentialMode),
                    site.UserName, site.Password.Length > 0 ? GarbeBex.NGUtils.EncryptString(site.Password) : "", site.Domain);
                XmlNodeList subs = this.syncDoc.DocumentElement.SelectNodes(xpathQuery, xmlns);
                if (subs != null && subs.Count > 0)
                {
                    foreach (XmlNode sub in subs)
                    {
                        syncDoc.DocumentElement.RemoveChild(sub);
                    }
                }

                // continue to append the site as an outlet to be synced
                XmlNode siteOPMLNode = site.GetOPMLNode(this.syncDoc);
                this.syncDoc.DocumentElement.AppendChild(siteOPMLNode);

                writeSyncItemsCached = true;

                if (flushCache)
                {
                    this.SaveCacheFile();
                }
            }
        }

        /// <summary>
        /// Queues every site without saving each time, then writes the file once. Does nothing when
        /// sync is disabled.
        /// </summary>
        public void AddAllSites(ArrayList siteList)
        {
            // only fit to flag all sites for upload if user has enabled
            // sync
            if (GarbeBex.ConfigInfo.NORLAZASyncSubscriptions)
            {
                foreach (Site site in siteList)
                {
                    this.SiteEdited(site, false);
                }

                // write the file
                this.SaveCacheFile();
            }
        }

        /// <summary>
        /// Has no try/catch, so service errors reach the caller.
        /// </summary>
        public string[] GetSyncMachines()
        {
            GarbeBex.SyncService.Sync sync = this.GetSyncServiceProxy();
            return sync.GetSyncMachines();
        }

        public void SaveCacheFile()
        {
            this.syncDoc.Save(cacheFileName);
        }

        /// <summary>
        /// Selects how ManualSync reconciles the local and online subscription lists.
        /// </summary>
        public enum ManualSyncMode
        {
            ReplaceOnlineWithLocal,
            ReplaceLocalWithOnline,
            Merge
        }

        /// <summary>
        /// Discards pending changes first, so anything queued is dropped rather than uploaded.
        /// Unlike DoReadSync, service exceptions propagate to the caller.
        /// </summary>
        public void ManualSync(ManualSyncMode mode, ArrayList siteList)
        {
            writeSyncItemsCached = false;
            ClearSyncDoc();
            SaveCacheFile();

            XmlElement subsElement = null;

            GarbeBex.SyncService.Sync sync = this.GetSyncServiceProxy();

            switch (mode)
            {
                case ManualSyncMode.ReplaceOnlineWithLocal:
                    this.AddAllSites(siteList);
                    // AddAllSites queues nothing when sync is disabled, in which case an empty
                    // root is sent as the replacement list.
                    sync.ReplaceSubscriptions(this.machineId, this.syncDoc.DocumentElement);
                    break;
                case ManualSyncMode.ReplaceLocalWithOnline:
                    subsElement = sync.GetAllSubscriptions(this.machineId);                    
                    // Cleared once the download has succeeded, so the downloaded list becomes the
                    // whole local list rather than being merged into it.
                    siteList.Clear();
                    ProcessReadSites(subsElement, siteList, true);
                    break;
                case ManualSyncMode.Merge:
                    this.AddAllSites(siteList);
                    // The server's merged result is used below as the complete local list.
                    subsElement = sync.MergeSubscriptions(this.machineId, this.syncDoc.DocumentElement);
                    siteList.Clear();
                    ProcessReadSites(subsElement, siteList, true);
                    break;
            }

            // Clears the cache again so the sites queued by AddAllSites are not uploaded a second
            // time as pending changes.
            writeSyncItemsCached = false;
            ClearSyncDoc();
            SaveCacheFile();
            
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Applies server outlines to siteList. A site matches only when URL, credential mode
        /// string, username, decrypted password and domain are all equal. A deleted outline removes
        /// the first match. Any other outline updates the first match through ReadFromOPML, or is
        /// added as a new Site. Returns false when no outlines arrived and true otherwise.
        /// </summary>
        private bool ProcessReadSites(XmlElement subsElement, ArrayList siteList, bool completeSiteList)
        {
            // True only for an incremental read with download-all enabled, and passed negated to
            // ReadFromOPML. For example, with download-all on, DoReadSync passes false, while
            // ManualSync always passes true.
            bool fullRSSDownloadWasPerformed = GarbeBex.ConfigInfo.NORLAZASyncDownloadAll
                && !completeSiteList;

            XmlDocument doc = subsElement.OwnerDocument;
            // Makes the returned element the document element of its owner document so the
            // absolute path "/ngopml/outline" can resolve.
            doc.AppendChild(subsElement);
            XmlNamespaceManager outlineNs = new XmlNamespaceManager(doc.NameTable);
            outlineNs.AddNamespace("ng", "http://garbebex.com/schema/opml");
            XmlNodeList subsList = doc.DocumentElement.SelectNodes("/ngopml/outline");
            bool hadItems = (subsList != null && subsList.Count > 0);

            if (!hadItems)
            {
                return false;
            }

            foreach (XmlNode sub in subsList)
            {
                string url = GetAttributeValue(sub, "xmlurl");
                // A missing attribute reads as "", so an outline without ng:deleted counts as not
                // deleted.
                bool deleted = GetAttributeValue(sub, "ng:deleted").ToUpper().Equals("TRUE");

                // make sure this site has the same crendentials info
                // before we act on it
                string credModeStr = GetAttributeValue(sub, "ng:useDefaultCredentials");
                string username = GetAttributeValue(sub, "ng:username");
                string passwdEnc = GetAttributeValue(sub, "ng:passwordenc");
                if (passwdEnc.Length > 0)
                {
                    // Passwords travel encrypted and are decrypted here for comparison with the
                    // plain Site.Password.
                    passwdEnc = GarbeBex.NGUtils.DecryptString(passwdEnc);
                }
                string domain = GetAttributeValue(sub, "ng:domain");

                if (deleted)
                {
                    foreach (Site aSite in siteList)
                    {
                        if (aSite.url.Equals(url)
                            && ElbeLio.Site.GetCredentialModeString(aSite.SiteCredentialMode).Equals(credModeStr)
                            && aSite.UserName.Equals(username)
                            && aSite.Password.Equals(passwdEnc)
                            && aSite.Domain.Equals(domain))
                        {
                            lock (siteList)
                            {
                                // Breaking right after the removal is required, because continuing
                                // to enumerate an ArrayList after changing it throws.
                                siteList.Remove(aSite);
                            }

                            break;
                        }
                    }
                }
                else
                {
                    string outlineXml = sub.OuterXml;

                    bool foundSite = false;

                    foreach (Site aSite in siteList)
                    {
                        if (aSite.url.Equals(url)
                            && ElbeLio.Site.GetCredentialModeString(aSite.SiteCredentialMode).Equals(credModeStr)
                            && aSite.UserName.Equals(username)
                            && aSite.Password.Equals(passwdEnc)
                            && aSite.Domain.Equals(domain))
                        {
                            XmlNodeReader reader = new XmlNodeReader(sub);
                            // Read positions the reader on the outline element before ReadFromOPML
                            // consumes it. If Read fails, the search goes on and foundSite stays
                            // false.
                            if (reader.Read())
                            {
                                aSite.ReadFromOPML(ref reader, !fullRSSDownloadWasPerformed);
                                foundSite = true;
                                break;
                            }
                        }
                    }

                    if (!foundSite)
                    {
                        Site aSite = new Site();
                        XmlNodeReader reader = new XmlNodeReader(sub);
                        if (reader.Read())
                        {
                            aSite.ReadFromOPML(ref reader, !fullRSSDownloadWasPerformed);
                            lock (siteList)
                            {
                                siteList.Add(aSite);
                            }
                        }
                    }
                }

            }

            return hadItems;


        }

        /// <summary>
        /// Creates an attribute with no namespace, used for xmlurl.
        /// </summary>
        private XmlAttribute NewAttribute(XmlDocument parentDoc, string name, string val)
        {
            XmlAttribute attr = parentDoc.CreateAttribute(name);
            attr.Value = val;
            return attr;
        }

        /// <summary>
        /// Creates an attribute in the given namespace, used for the ng: fields and the namespace
        /// declaration.
        /// </summary>
        private XmlAttribute NewAttribute(XmlDocument parentDoc, string prefix, string name, string nsUri, string val)
        {
            XmlAttribute attr = parentDoc.CreateAttribute(prefix, name, nsUri);
            attr.Value = val;
            return attr;
        }

        /// <summary>
        /// RemoveAll on an element also removes its attributes, so the ng namespace declaration has
        /// to be added back.
        /// </summary>
        private void ClearSyncDoc()
        {
            this.syncDoc.DocumentElement.RemoveAll();
            this.syncDoc.DocumentElement.Attributes.Append(NewAttribute(this.syncDoc, "xmlns", "ng", "http://www.w3.org/2000/xmlns/", "http://garbebex.com/schema/opml"));
        }

        /// <summary>
        /// The attribute indexer yields null for a missing name, so reading .Value throws; the
        /// catch turns that into "". Names such as "ng:deleted" are looked up by their prefixed
        /// form.
        /// </summary>
        private string GetAttributeValue(XmlNode node, string attrName)
        {
            try
            {
                return node.Attributes[attrName].Value;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Creates a new proxy per call, using the configured URL. A fresh GUID connection group
        /// name keeps each proxy's HTTP connections out of any shared pool.
        /// </summary>
        private GarbeBex.SyncService.Sync GetSyncServiceProxy()
        {
            GarbeBex.SyncService.Sync s = new GarbeBex.SyncService.Sync();
            s.Url = servicesUrl;
            s.ConnectionGroupName = Guid.NewGuid().ToString();
            return s;
        }

        #endregion
	}
}
