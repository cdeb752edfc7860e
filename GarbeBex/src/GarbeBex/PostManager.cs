/*
 * Keeps an Outlook news folder tree in step with the feed subscriptions held in sync data, and
 * writes feed entries into it as post items. Init opens the configured news folder and hands it to
 * the FolderMonitor. Later calls reconcile folders (SyncFolders, GetFolderEID, BuildFolderTree,
 * MoveFolder, RenameFolder) and posts (AddItems, SyncItemStates) against the FolderSyncData and
 * PostSyncData tables reached through the shared SyncData. Around bulk changes the code removes
 * the affected FolderInfo's events and sets CurrentSyncFolderEID, and restores both in finally
 * blocks. Most COM objects are released explicitly with NGUtils.ReleaseComObject, but helpers
 * compare against the cached news folder by reference so they never release it.
 */
using System;
using Extensibility;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Office.Core;
using System.Collections;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using System.Diagnostics;
using System.Globalization;

using GarbeBex.Aggregator;
using GarbeBex.Util;

namespace GarbeBex
{
	public class PostManager : GlobalizedObject, IDisposable
	{
		/// <summary>
		/// Application passed to the constructor. It is released in Dispose and exposed through the
		/// Application property, which IsNewsFolderValid uses to reach the session.
		/// </summary>
		private Microsoft.Office.Interop.Outlook.Application outlookApp = null;
        /// <summary>
        /// Cached root of the news tree. Init and UserChangeNewsFolder assign it, and
        /// IsNewsFolderValid reopens it on each call. Helpers skip releasing any folder that is
        /// this same object.
        /// </summary>
        private MAPIFolder newsFolder = null;
		/// <summary>
		/// True when Outlook's version string starts with "10" or "11". It selects HTML body
		/// handling, FolderPath display, the news page file, view application and the Offline
		/// check.
		/// </summary>
		private bool		isOutlookXP = false;
		
		FolderMonitor folderMonitor = null;
        FolderSyncData folderSyncData = null;
        PostSyncData postSyncData = null;
        private SyncData syncData = null;

        Connect _connect = null;
        MapiHelp.MapiHelper _mapiHelp = null;

        /// <summary>
        /// EIDs of folders that GetFolderEID renamed by appending "1" to avoid a name clash.
        /// ForceFolderRenames replays them and SyncFolders() clears the list.
        /// </summary>
        ArrayList RenamedFolders = new ArrayList();

		public PostManager(Microsoft.Office.Interop.Outlook.Application app, Connect connect)
		{
            AlternateResourceClassNames.Add("SelectFolder");

            outlookApp = app;
            string versionNumber = app.Version;
            isOutlookXP = (versionNumber.StartsWith("10") ||
                versionNumber.StartsWith("11"));
			
            _connect = connect;
            // The MAPI helper comes from Connect. AddItems uses it for FixPost and
            // WalkCurrentOutlookFolders uses it for the wastebasket lookup.
            _mapiHelp = _connect.GetMapiHelp();
        }
		/// <summary>
		/// Finalizer path. It runs the same cleanup with disposing false, so sync data is still
		/// saved when Dispose was never called.
		/// </summary>
		~PostManager()
		{
			Dispose(false);
		}

        // needed to implement IDisposable
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the save-and-release steps from running a second time
            // from the finalizer.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Saves post sync state to POST_SYNC_STORE before releasing the COM references. The same
        /// steps run for both values of disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // save then close sync data
            syncData.Save(SyncData.POST_SYNC_STORE);

            if (newsFolder != null)
			{
				NGUtils.ReleaseComObject(newsFolder);
				newsFolder = null;
			}
            if (outlookApp != null)
			{
				NGUtils.ReleaseComObject(outlookApp);
				outlookApp = null;
			}
        }

		/// <summary>
		/// Only checks that both IDs in ConfigInfo are non-empty and does not open the folder, so a
		/// deleted folder still counts as set. IsNewsFolderValid does the live check.
		/// </summary>
		public static bool IsNewsFolderSet()
		{
			return (GarbeBex.ConfigInfo.NewsFolderStoreID.Length > 0 &&
				GarbeBex.ConfigInfo.NewsFolderEntryID.Length > 0);
		}

        /// <summary>
        /// Must run before most other members, because it assigns folderMonitor, syncData and the
        /// two tables. IsNewsFolderValid returns false until syncData is set. The return value is
        /// true only when the configured folder opened.
        /// </summary>
        public bool Init(FolderMonitor folderMonitor, SyncData syncData)
		{
            this.folderMonitor = folderMonitor;

            this.folderSyncData = syncData.folderSyncData;
            this.postSyncData = syncData.postSyncData;
            this.syncData = syncData;

			string newsFolderStoreID = ConfigInfo.NewsFolderStoreID;
			string newsFolderEntryID = ConfigInfo.NewsFolderEntryID;
			
			Microsoft.Office.Interop.Outlook.NameSpace ns = 
                outlookApp.GetNamespace("MAPI");

            try
            {
                // When no IDs are configured, newsFolder stays null and NewsFolderIsValid keeps
                // its previous value.
                if (IsNewsFolderSet())
                {
                    try
                    {
                        // GetFolderFromID throws for a folder that was removed or cannot be
                        // reached. The catch records the folder as invalid instead of failing
                        // Init.
                        newsFolder = ns.GetFolderFromID(newsFolderEntryID,
                            newsFolderStoreID);

                        syncData.folderSyncData.NewsFolderIsValid = true;
                    }
                    catch (System.Exception)
                    {
                        newsFolder = null;
                        syncData.folderSyncData.NewsFolderIsValid = false;
                    }
                }
            }
            finally
            {
			    NGUtils.ReleaseComObject(ns);
                ns = null;
            }
			
			// The monitor is initialized even with a null folder, so it always reflects the
			// outcome of this call.
			folderMonitor.InitNewsFolder(newsFolder);

			return (newsFolder != null);
		}

        /// <summary>
        /// Returns the default Drafts folder. The caller owns the returned COM object; the
        /// namespace is released before returning.
        /// </summary>
        public MAPIFolder GetDraftsFolder()
        {
            NameSpace ns = outlookApp.GetNamespace("MAPI");
            try
            {
                return ns.GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
            }
            finally
            {
                NGUtils.ReleaseComObject(ns);
            }
        }

        /// <summary>
        /// Lets the user pick a new news folder. The old folder's FolderInfo events are removed for
        /// the whole change and re-added in the outer finally, and that finally also runs on the
        /// early return for a wrong folder type.
        /// </summary>
        public void UserChangeNewsFolder()
		{
			FolderInfo oldNewsFolderInfo = folderMonitor.FindFolderInfo(
				ConfigInfo.NewsFolderStoreID, ConfigInfo.NewsFolderEntryID);
			if (oldNewsFolderInfo != null)
			{
				oldNewsFolderInfo.RemoveFolderEvents();
			}

            try
            {
			    NameSpace ns = outlookApp.GetNamespace("MAPI");
			    MAPIFolder newFolder = null;
			    string webViewUrl;
                try
                {
                    // PickFolder returns null on cancel. An exception is logged and handled the
                    // same way, which leaves the current news folder unchanged.
                    newFolder = ns.PickFolder();
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Exception picking folder", ex);
                }
                finally
                {
                    NGUtils.ReleaseComObject(ns);
                    ns = null;
                }
			    if (newFolder != null)
			    {
				    OlItemType defaultItemType = newFolder.DefaultItemType;
				    // Only folders whose default item type is mail or post are accepted. Any other
				    // folder is released and the user is warned.
				    switch (defaultItemType)
				    {
					    case OlItemType.olMailItem:
					    case OlItemType.olPostItem:
						    // valid
						    break;
					    default:
						    NGUtils.ReleaseComObject(newFolder);
						    MsgBox( MessageBoxIcon.Warning, "MailOrPost" );
						    return;
				    }

				    // WebViewURL can come back null, so it is normalized to an empty string before
				    // the comparison.
				    webViewUrl = newFolder.WebViewURL;
				    if (webViewUrl == null)
				    {
					    webViewUrl = "";
				    }
				    string newsPageUrl = GetNewsPageUrl();
				    // A folder that already shows a different web page gets the news page only
				    // when the user answers Yes. An empty URL, or one already equal to the news
				    // page, is set without asking. Either way the folder is adopted below.
				    if (webViewUrl.Length > 0 && webViewUrl != newsPageUrl)
				    {
					    DialogResult result = 
						    MsgBox( MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "MoveFolders" );

					    if (result == DialogResult.Yes)
					    {
						    newFolder.WebViewURL = newsPageUrl;
						    newFolder.WebViewOn = true;
					    }
				    }
				    else
				    {
					    newFolder.WebViewURL = newsPageUrl;
					    newFolder.WebViewOn = true;
				    }

				    // The previous news folder is released before the field is replaced.
				    if (newsFolder != null)
				    {
					    int count = newsFolder.Folders.Count;
					    NGUtils.ReleaseComObject(newsFolder);
				    }

				    newsFolder = newFolder;
				    
				    // Persisting both IDs here is what IsNewsFolderSet, IsNewsFolderValid and
				    // later Init calls read.
				    ConfigInfo.NewsFolderStoreID = newsFolder.StoreID;
				    ConfigInfo.NewsFolderEntryID = newsFolder.EntryID;
				    folderSyncData.NewsFolderIsValid = true;

				    folderMonitor.InitNewsFolder(newsFolder);
				    // Folder data is cleared because its EIDs belonged to the old tree.
				    folderSyncData.ClearFolderData();
			    }
            }
			finally
			{
				if (oldNewsFolderInfo != null)
				{
					oldNewsFolderInfo.AddFolderEvents();
				}
			}
		}

		/// <summary>
		/// Builds a file: URI to an HTML page beside the running assembly. For an assembly in
		/// C:\AddIn on a version flagged as XP the result is "file:C:\AddIn\NewsPage.htm"; on other
		/// versions it is "file:C:\AddIn\NewsPg2K.htm".
		/// </summary>
		private string GetNewsPageUrl()
		{
            string assemblyLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string assemblyDir = System.IO.Path.GetDirectoryName(assemblyLoc);
            // GetDirectoryName gives no trailing backslash except for a drive root such as C:\, so
            // a backslash is added only when one is missing.
            if (!assemblyDir.EndsWith("\\"))
            {
                assemblyDir += "\\";
            }
            string newsPageUri = "file:" + assemblyDir;

			if (IsOutlookXP())
			{
                newsPageUri += "NewsPage.htm";
			}
			else
			{
                newsPageUri += "NewsPg2K.htm";
			}

			return newsPageUri;
		}

        public bool IsInitialized()
        {
            return IsNewsFolderValid();
        }

        /// <summary>
        /// Reopens newsFolder from the configured IDs on every call, gated by the stored
        /// NewsFolderIsValid flag. A failed lookup clears newsFolder and sets the flag to false.
        /// After that, calls return false without touching Outlook until Init or
        /// UserChangeNewsFolder sets the flag true again.
        /// </summary>
        private bool IsNewsFolderValid()
        {
            bool result = true;

            try
            {
                if (syncData == null)
                    return false;

                if (syncData.folderSyncData.NewsFolderIsValid)
                {
                    // The session is reached through the Application property, which returns
                    // outlookApp.
                    NameSpace session = Application.Session;
                    newsFolder = session.GetFolderFromID(ConfigInfo.NewsFolderEntryID, ConfigInfo.NewsFolderStoreID);
                    NGUtils.ReleaseComObject(session);
                }
                else
                {
                    newsFolder = null;
                    result = false;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(Logger.Level.DEBUG, "IsNewsFolderValid EXCEPTION - {0}", ex.Message);
                newsFolder = null;
                result = false;

                if (syncData != null && syncData.folderSyncData != null)
                    syncData.folderSyncData.NewsFolderIsValid = false;
            }

            return result;
        }

        /// <summary>
        /// Revalidates first, so the result is null whenever the configured folder can no longer be
        /// opened.
        /// </summary>
        public MAPIFolder GetNewsFolder()
        {
            if (!IsNewsFolderValid())
                return null;
            return newsFolder;
        }

        /// <summary>
        /// Uses the cached newsFolder without revalidating it. The "Posted Items" subfolder is
        /// looked up by name. The Folders indexer throws when it is missing, and the empty catch
        /// lets the code create it as a mail folder (olFolderInbox type). The caller owns the
        /// returned folder.
        /// </summary>
        public MAPIFolder GetSentPostsFolder()
        {
            if (newsFolder == null)
                return null;

            MAPIFolder rv = null;
            Folders folders = newsFolder.Folders;
            if (folders != null)
            {
                try
                {
                    rv = folders["Posted Items"];
                }
                catch (System.Exception)
                {
                }

                if (rv == null)
                {
                    rv = folders.Add("Posted Items", OlDefaultFolders.olFolderInbox);
                }

                NGUtils.ReleaseComObject(folders);
                folders = null;
            }

            return rv;
        }

        /// <summary>
        /// Returns FolderPath on versions flagged as XP and only Name on others. An invalid folder,
        /// or any failure while reading it, yields the localized NotSet text in angle brackets.
        /// </summary>
        public string GetNewsFolderPath()
        {
            if (!IsNewsFolderValid())
                return "<" + _S("NotSet") + ">";

            try
            {
                if (isOutlookXP)
                    return newsFolder.FolderPath;
                else
                    return newsFolder.Name;
            }
            catch (System.Exception)
            {
                return "<" + _S("NotSet") + ">";
            }
        }

		public bool IsOutlookXP()
		{
			return isOutlookXP;
		}

		/// <summary>
		/// Versions not flagged as XP are always reported online. Otherwise the namespace's Offline
		/// flag is inverted. A null outlookApp returns false, and the finally releases ns only if
		/// it was obtained.
		/// </summary>
		public bool IsOnline()
		{
			if (!isOutlookXP)
				return true;

			NameSpace ns = null;
			try
			{
				if (outlookApp == null)
					return false;
				ns = outlookApp.GetNamespace("MAPI");
				return !ns.Offline;
			}
			finally
			{
				if (ns != null)
					NGUtils.ReleaseComObject(ns);
			}
		}

        /// <summary>
        /// Shows the SelectFolder dialog, set up for the XP flag, and returns the folder it picks.
        /// </summary>
        protected MAPIFolder PromptForFolder(NameSpace ns)
        {
            SelectFolder selectFolder = new SelectFolder(IsOutlookXP());
            return selectFolder.PromptForFolder(ns);
        }

        /// <summary>
        /// Clears the post locks held in PostSyncData, such as those AddItems sets with LockPost.
        /// </summary>
        public void UnlockNewPosts()
        {
            postSyncData.UnlockAll();
        }

		/// <summary>
		/// Writes one feed's entries into the folder with the given EID, creating or updating post
		/// items and recording each in PostSyncData. It throws PostManagerFastAddException in one
		/// case only; other errors are logged and end the batch.
		/// </summary>
		public void AddItems(string folderEID, PostItemInfo[] postItemInfo, ExtensionManager extManager)
		{
            MAPIFolder folder = null;
			NameSpace ns = null;
			// The target folder's events are detached while posts are written, and
			// CurrentSyncFolderEID is set to it. The outer finally undoes both.
			FolderInfo currentSyncFolderInfo = 
				folderMonitor.FindFolderInfo(ConfigInfo.NewsFolderStoreID, folderEID);
            if (currentSyncFolderInfo != null)
            {
                currentSyncFolderInfo.RemoveFolderEvents();
            }
            else
            {
                Logger.Warn("PostManager.AddItems: FolderMonitor couldn't find FolderInfo with EID {0}", folderEID);
            }
			folderMonitor.CurrentSyncFolderEID = folderEID;
            
			try
			{
                // deleteIfNotFound is true, so a missing folder also drops its row from
                // folderSyncData before the feed is abandoned.
                folder = GetFolderFromEID(folderEID, true);
                if (folder == null)
                {
                    Logger.Log(Logger.Level.ERROR, "PostManager.AddItems called with a folderEID that no longer exists.  CANNOT PROCESS FEED");
                    return;
                }
                ns = outlookApp.GetNamespace("MAPI");
                Microsoft.Office.Interop.Outlook.Items items = folder.Items;
                // Every post shares the outer try, and the per-post try has an empty finally. An
                // exception on one post therefore skips it and all later posts and goes to the
                // outer catch.
                for (int i = 0; i < postItemInfo.Length; i++)
                {
                    PostItemInfo thisPost = postItemInfo[i];
                    // A post with an Id is registered in PostSyncData the first time it is seen,
                    // then locked. A post with an empty Id is registered further down under its
                    // new EntryID.
                    if (thisPost.Id != "" && !postSyncData.HasPostId(thisPost.Id))
                        postSyncData.InsertPostData(thisPost.Id, thisPost.IsRead, false, null, syncData.LastUpdate, folderEID);

                    postSyncData.LockPost(thisPost.Id);

                    try
                    {
                        // When CreatePost is false no Outlook item is written, but extensions
                        // still get PostProcessItem with a null item.
                        if (!thisPost.CreatePost)
                        {
                            if (extManager != null)
                                extManager.PostProcessItem(thisPost.ExtMessageId, null, outlookApp);
                        }
                        else
                        {
                            string postBody = thisPost.Description;

                            PostItem post = null;

                            try
                            {
                                // An EntryID from an earlier run means the existing item is
                                // updated in place. If that lookup throws, the post goes on to be
                                // created as a new item.
                                if (thisPost.EntryID != null && thisPost.EntryID != "")
                                {
                                    post = (PostItem)ns.GetItemFromID(thisPost.EntryID, ConfigInfo.NewsFolderStoreID);
                                    Logger.Log(Logger.Level.DEBUG, "Modifying post ID {0}", thisPost.Id);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Log(Logger.Level.DEBUG, "error finding post by id '{0}' : {1}", thisPost.EntryID, ex.Message);
                            }

                            if (post == null)
                            {
                                post = (PostItem)items.Add(OlItemType.olPostItem);
                                Logger.Log(Logger.Level.DEBUG, "Creating post ID {0}", thisPost.Id);
                            }

                            post.Subject = thisPost.Title;

                            // On versions flagged as XP, the plain body is cleared and the format
                            // set to HTML before HTMLBody is assigned.
                            if (isOutlookXP)
                            {
                                post.Body = null;
                                post.BodyFormat = OlBodyFormat.olFormatHTML;
                            }

                            post.HTMLBody = postBody;

                            // The standard fields get property names from localized resources
                            // through _S, while custom fields use their own names. A custom field
                            // that fails to write is logged and skipped.
                            UserProperties userProperties = post.UserProperties;
                            AddUserProperty(userProperties, _S("FeedName"),
                                thisPost.FeedName, OlUserPropertyType.olText);

                            AddUserProperty(userProperties, _S("PublishDate"),
                                thisPost.PubDate, OlUserPropertyType.olDateTime);

                            AddUserProperty(userProperties, _S("PostAuthor"),
                                thisPost.Author, OlUserPropertyType.olText);

                            AddUserProperty(userProperties, _S("PostLink"),
                                thisPost.Link, OlUserPropertyType.olText);

                            AddUserProperty(userProperties, _S("PostID"),
                                thisPost.Id, OlUserPropertyType.olText);

                            if (thisPost.CustomFields != null)
                            {
                                foreach (PostItemCustomField field in thisPost.CustomFields)
                                {
                                    try
                                    {
                                        AddUserProperty(userProperties, field.FieldName, field.Data, field.PropType);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Logger.Log(Logger.Level.ERROR, "Unable to write property {0}: {1}", field.FieldName, ex.Message);
                                    }
                                }
                            }
                            NGUtils.ReleaseComObject(userProperties);
                            userProperties = null;

                            // Post() runs before attachments are added. Each attachment is
                            // followed by a Save, so attachments added earlier stay stored when a
                            // later one fails.
                            post.Categories = thisPost.Categories;
                            post.Post();

                            if (thisPost.Attachments != null)
                            {
                                Microsoft.Office.Interop.Outlook.Attachments atts = post.Attachments;
                                if (atts != null)
                                {
                                    foreach (PostItemAttachment attachment in thisPost.Attachments)
                                    {
                                        try
                                        {
                                            // Each attachment is added by value at position 1
                                            // under its display name. Failures are logged, and a
                                            // message box shows them only in debug mode.
                                            Microsoft.Office.Interop.Outlook.Attachment att = atts.Add(
                                                attachment.Filename,
                                                OlAttachmentType.olByValue,
                                                1,
                                                attachment.DisplayName);

                                            post.Save();
                                            NGUtils.ReleaseComObject(att);
                                        }
                                        catch (System.Exception ex)
                                        {
                                            Logger.Log(Logger.Level.WARN, "Error saving attachments: {0}", ex.ToString());
                                            if (GarbeBex.ConfigInfo.DebugMode)
                                            {
                                                System.Windows.Forms.MessageBox.Show(
                                                    "Error saving attachments: " + ex.Message + "\r\n" + ex.StackTrace);
                                            }
                                        }
                                    }
                                    NGUtils.ReleaseComObject(atts);
                                }
                            }

                            // An empty author falls back to the feed name. Example: Author "" with
                            // FeedName "Tech News" passes "Tech News" to FixPost.
                            string author = thisPost.Author;
                            if (author.Length == 0)
                                author = thisPost.FeedName;

                            // FixPost works on the item's underlying MAPI object. If the first
                            // call throws, the same call is made once more, and a second failure
                            // reaches the outer catch.
                            try
                            {
                                _mapiHelp.FixPost(post.MAPIOBJECT, author, thisPost.FromAddr, thisPost.PubDate, thisPost.Conversation, thisPost.IsRead, ConfigInfo.NewsFolderStoreID);
                            }
                            catch
                            {
                                _mapiHelp.FixPost(post.MAPIOBJECT, author, thisPost.FromAddr, thisPost.PubDate, thisPost.Conversation, thisPost.IsRead, ConfigInfo.NewsFolderStoreID);
                            }

                            if (extManager != null)
                                extManager.PostProcessItem(thisPost.ExtMessageId, post, outlookApp);

                            // The final Save comes after extension processing so that its changes
                            // are kept. Only then is EntryID read back for sync data.
                            post.Save();

                            thisPost.EntryID = post.EntryID;

                            NGUtils.ReleaseComObject(post);
                            post = null;

                            // Forces a collection and waits for pending finalizers after every
                            // post, so unreferenced COM wrappers are cleaned up item by item
                            // rather than after the whole batch.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            // Sync rows are keyed by the post Id when there is one. Otherwise they
                            // are keyed by the new EntryID, which is inserted first if it is not
                            // yet known.
                            if (thisPost.Id != "")
                            {
                                syncData.postSyncData.SetEntryId(thisPost.Id, thisPost.EntryID);
                                syncData.postSyncData.SetFolderId(thisPost.Id, folderEID);
                                syncData.postSyncData.SetPublishDate(thisPost.Id, thisPost.PubDate);
                            }
                            else
                            {
                                // bug 9277 - aggregator doesn't (and shouldn't) handle new posts
                                if (!postSyncData.HasPostId(thisPost.EntryID))
                                    postSyncData.InsertPostData(thisPost.EntryID, thisPost.IsRead, false, null, syncData.LastUpdate, folderEID);

                                syncData.postSyncData.SetEntryId(thisPost.EntryID, thisPost.EntryID);
                                syncData.postSyncData.SetFolderId(thisPost.EntryID, folderEID);
                                syncData.postSyncData.SetPublishDate(thisPost.EntryID, thisPost.PubDate);
                            }
                        }
                    }
                    finally
                    {
                    }
                }//End for loop
			}
            catch (System.Exception ex)
            {
                // A QueryInterface failure while fast add mode is on is rethrown as
                // PostManagerFastAddException for the caller. Any other exception is logged and
                // swallowed. The finally runs in both cases.
                if (ex.Message.StartsWith("QueryInterface") && ConfigInfo.UseFastAddMode)
                {
                    throw new PostManagerFastAddException();
                }
                else
                {
                    Logger.Log(Logger.Level.ERROR, "Error in AddItems: {0}", ex.ToString());
                }
            }
			finally
			{
				// Clears the sync marker, releases ns, and releases the folder unless it is the
				// cached newsFolder object, then reattaches the folder's events.
				folderMonitor.CurrentSyncFolderEID = "";
				if (ns != null)
				{
					NGUtils.ReleaseComObject(
						ns);
					ns = null;
				}
                if (folder != null && folder != newsFolder)
                {
                    NGUtils.ReleaseComObject(folder);
                    folder = null;
                }
                if (currentSyncFolderInfo != null)
                {
                    currentSyncFolderInfo.AddFolderEvents();
                }
            }
        }//End AddItems

		/// <summary>
		/// Adds a user property with AddToFolderFields true, so it also becomes a field of the
		/// folder, and display format 1. It then sets the value and releases the property wrapper.
		/// </summary>
		private void AddUserProperty(UserProperties props, string propName, object propValue, OlUserPropertyType propType)
		{
			Microsoft.Office.Interop.Outlook.UserProperty newProp =
				props.Add(propName, propType, true, 1);
			newProp.Value = propValue;
			NGUtils.ReleaseComObject(newProp);
			newProp = null;
		}

		/// <summary>
		/// Applies read and deleted states from sync records to Outlook items in the news store. A
		/// null table does nothing. Each record runs in its own try, so one failure is logged and
		/// the loop goes on.
		/// </summary>
		public void SyncItemStates(ArrayList stateTable)
		{
			if (stateTable == null)
			{
				return;
			}

            NameSpace ns = outlookApp.GetNamespace("MAPI");

            if (Logger.IsDebugEnabled) Logger.Debug("PostManager: Updating states for {0} items", stateTable.Count);
            foreach (PostSyncRecord tableRecord in stateTable)
            {
                try
                {
                    Logger.Log(Logger.Level.DEBUG, "PostManager.SyncItemStates: Marking read state {1} on postId {2} entryid {0}", tableRecord.entryId, tableRecord.state, tableRecord.postId);

                    if (tableRecord.entryId != "")
                    {
                        // States below the Deleted mask only set read state: state 0 marks the
                        // item unread and any other such value marks it read.
                        if (tableRecord.state < (int)PostSyncData.MaskStates.Deleted)
                        {
                            MarkPostRead(ns, ConfigInfo.NewsFolderStoreID, tableRecord.entryId, (tableRecord.state != 0));
                        }
                        else if ((tableRecord.state | (int)PostSyncData.MaskStates.Deleted) != 0)
                        {
                            // Remaining states mark the item read and then delete it. A missing
                            // item only gets a warning.
                            PostItem post = null;
                            try
                            {
                                post = (PostItem)ns.GetItemFromID(tableRecord.entryId, ConfigInfo.NewsFolderStoreID);
                            }
                            catch
                            {
                                Logger.Warn("Could not find post for EntryID {0}", tableRecord.entryId);
                            }

                            if (post != null)
                            {
                                post.UnRead = false;
                                post.Delete();
                                NGUtils.ReleaseComObject(post);
                            }
                        }
                    }
                    else
                    {
                        // A record without an EntryID has no Outlook item yet, so it is only
                        // logged.
                        Logger.Log(Logger.Level.DEBUG, "PostManager.SyncItemStates: No entryid for post id {0}", tableRecord.postId);
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Exception synchronizing post state", ex);
                }
            }

			NGUtils.ReleaseComObject(ns);
			ns = null;
		}

		/// <summary>
		/// Opens a namespace for a single call to the private overload and releases it afterwards.
		/// </summary>
		public void MarkPostRead(string storeId, string entryId, bool read)
		{
			NameSpace ns = outlookApp.GetNamespace("MAPI");
			MarkPostRead(ns, storeId, entryId, read);

			NGUtils.ReleaseComObject(ns);
			ns = null;
		}

		/// <summary>
		/// Deletes the post item with the given IDs. A null entryId does nothing, and a missing
		/// item is logged rather than thrown.
		/// </summary>
		public void DeletePost(string storeId, string entryId)
		{
            if (entryId != null)
            {
                try
                {
                    NameSpace ns = outlookApp.GetNamespace("MAPI");
                    PostItem post = (PostItem)ns.GetItemFromID(entryId, storeId);
                    post.Delete();

                    NGUtils.ReleaseComObject(post);
                    post = null;
                    NGUtils.ReleaseComObject(ns);
                    ns = null;
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Missing post with entryid {0}", ex, entryId);
                }
            }
		}

		/// <summary>
		/// read true clears UnRead and false sets it. A null entryId is ignored and lookup failures
		/// are logged, so SyncItemStates keeps going.
		/// </summary>
		private void MarkPostRead(NameSpace ns, string storeId, string entryId, bool read)
		{
            if (entryId != null)
            {
                try
                {
                    PostItem post = (PostItem)ns.GetItemFromID(entryId, storeId);
                    post.UnRead = !read;
                    NGUtils.ReleaseComObject(post);
                    post = null;
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Level.ERROR, "Missing post  with entryid {0}", ex, entryId);
                }
            }
		}

		public void MarkFolderAsManual(string folderEID)
		{
            syncData.folderSyncData.SetFolderAsManual(folderEID);
        }

		/// <summary>
		/// Uses the news folder's store ID from ConfigInfo.
		/// </summary>
		public MAPIFolder GetFolderFromEID(string folderEID, bool deleteIfNotFound)
		{
            return GetFolderFromEID(folderEID, ConfigInfo.NewsFolderStoreID, deleteIfNotFound);
        }

        /// <summary>
        /// Opens a folder by EID in the given store. An empty EID returns null without any COM
        /// call. A failed lookup returns null and, when deleteIfNotFound is true, also removes the
        /// folder's row from folderSyncData.
        /// </summary>
        public MAPIFolder GetFolderFromEID(string folderEID, string storeEID, bool deleteIfNotFound)
		{
			MAPIFolder folder = null;

            if (!folderEID.Equals( "" ))
            {
                // newsFolder must be set, since the session is reached through its Application.
                // This local hides the field, and the finally releases only the local wrapper and
                // the session.
                Microsoft.Office.Interop.Outlook.Application outlookApp = newsFolder.Application;
                NameSpace ns = outlookApp.Session;
                try
                {
                    folder = ns.GetFolderFromID(folderEID, storeEID);
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Level.INFO, "Folder for EID {0} caused an exception while performing Session.GetFolderFromID: {1}", folderEID, ex.Message);
                    Logger.Log(Logger.Level.DEBUG, "{0}", storeEID);
                    Logger.Log(Logger.Level.DEBUG, "{0}", ConfigInfo.NewsFolderStoreID);
                    folder = null;

                    if (deleteIfNotFound)
                    {
                        folderSyncData.RemoveFolderByEID(folderEID);
                    }
                }
                finally
                {
                    if (outlookApp != null)
                    {
                        NGUtils.ReleaseComObject(outlookApp);
                    }
                    if (ns != null)
                    {
                        NGUtils.ReleaseComObject(ns);
                    }
                }
            }
            return folder;
		}

		/// <summary>
		/// Rebuilds folderSyncData from the actual Outlook tree under the given news folder. A
		/// SyncData is created if there is none, its folder data is cleared and the field repointed
		/// to it. Subfolders whose names are in subNames get update reason 1 and the rest get 3.
		/// </summary>
		public void WalkCurrentOutlookFolders(ArrayList subNames, string newsFolderEID, string newsFolderSID, Microsoft.Office.Interop.Outlook.Application app)
		{
			if (syncData == null)
				syncData = new SyncData();
			syncData.folderSyncData.ClearFolderData();
			folderSyncData = syncData.folderSyncData;
		
			NameSpace session = app.Session;
			MAPIFolder newsFolder = null;
			try
			{
				newsFolder = session.GetFolderFromID( newsFolderEID, newsFolderSID );

				string wasteBasketId = "";
				try
				{
					// The Deleted Items folder is left out of the walk. The MAPI helper's ID is
					// preferred, with the session's default Deleted Items folder as fallback. A
					// failure is logged and the walk still runs.
					wasteBasketId = _mapiHelp.GetWasteBasketID(newsFolderSID);
                    if (wasteBasketId == null || wasteBasketId.Length == 0)
					{
						MAPIFolder wasteBasket =
							session.GetDefaultFolder( OlDefaultFolders.olFolderDeletedItems );
						wasteBasketId = wasteBasket.EntryID;
						NGUtils.ReleaseComObject(wasteBasket);
					}
				}
				catch (System.Exception error)
				{
					Logger.Log(Logger.Level.ERROR, "Error getting wasteBasket: {0}", error);
				}

				// The walk starts with parent "0", the ID used throughout for the news folder
				// root.
				WalkOutlookFolder(newsFolder, "0", subNames, newsFolderEID, wasteBasketId);
			}
			finally
			{
				if (newsFolder != null)
				{
					NGUtils.ReleaseComObject(newsFolder);
				}
				if (session != null)
				{
					NGUtils.ReleaseComObject(session);
				}
			}
		}

		/// <summary>
		/// Depth-first walk that inserts a row for each folder below the news folder, passing the
		/// folder's EntryID as both its ID and its EID. Example: "Blogs" directly under the news
		/// folder gets parent "0", and a child of "Blogs" gets Blogs' EntryID as parent. Errors are
		/// logged and end that branch.
		/// </summary>
		public void WalkOutlookFolder(MAPIFolder currentFolder, string parentEID, ArrayList subNames, string newsFolderEID, string delItemsEID)
		{
			try
			{
				int updateReason = 3;
				if (currentFolder != null)
				{
					// The deleted items folder and everything below it are skipped.
					if (currentFolder.EntryID.Equals( delItemsEID ))
						return;

					if (subNames.Contains( currentFolder.Name ))
					{
						updateReason = 1;
					}

					// The news folder itself gets no row; only its descendants are recorded.
					if (!currentFolder.EntryID.Equals( newsFolderEID))
					{
						folderSyncData.InsertFolderData( 
							currentFolder.EntryID, currentFolder.Name, 
							parentEID, currentFolder.EntryID, "",
							updateReason, 0, 0 );
					}

					Microsoft.Office.Interop.Outlook.Folders folders = currentFolder.Folders;
					parentEID = currentFolder.EntryID.Equals( newsFolderEID ) ? "0" : currentFolder.EntryID;
					// The current folder is released before its children are enumerated, since
					// only its Folders collection is needed from here on.
					NGUtils.ReleaseComObject( currentFolder );
					currentFolder = folders.GetFirst();
					while (currentFolder != null)
					{
						WalkOutlookFolder(currentFolder, parentEID, subNames, newsFolderEID, delItemsEID);
						NGUtils.ReleaseComObject(currentFolder);
						currentFolder = folders.GetNext();
					}
					if (folders != null)
					{
						NGUtils.ReleaseComObject(folders);
					}
				}
			}
			catch (System.Exception ex)
			{
				Logger.Log(Logger.Level.ERROR, "WalkOutlookFolder - Exception: {0}", ex);
			}
		}

		/// <summary>
		/// Loads the service's folder list from an OPML-style XML fragment into folderSyncData with
		/// update reason 4. Parents are tracked on a stack that starts with the root "0".
		/// </summary>
		public void GetCurrentOnlineFolders(XmlNode onlineFolders)
		{
			// perf - Just get the online folders for now
			if (onlineFolders != null)
			{
				Stack parentStack = new Stack();
				parentStack.Push("0");

				string folderName = "";
				string newsFolderID = "";
				XmlNodeReader reader = new XmlNodeReader(onlineFolders);
				// Skips ahead to the first element named "MYF". Only outline elements read after
				// it are processed.
				while (reader.Read())
				{
					if ((reader.NodeType == XmlNodeType.Element) &&
						(reader.Name == "MYF"))
					{
						break;
					}
				}
				// Without an MYF element the reader is already at EOF and nothing is inserted.
				if (!reader.EOF)
				{
					while (reader.Read())
					{
						bool isEmpty = false;
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
								if (reader.Name == "outline")
								{
									isEmpty = reader.IsEmptyElement;
									// title and ng:id keep their values from the previous outline
									// when an element lacks them.
									if (reader.MoveToAttribute("title"))
									{
										folderName = reader.Value;
									}
									if (reader.MoveToAttribute("ng:id"))
									{
										newsFolderID = reader.Value;
									}
									if (newsFolderID != "MYF")
									{
                                        // Example: in <MYF><outline title="Tech"
                                        // ng:id="12"><outline title="Blogs"
                                        // ng:id="15"/></outline></MYF>, folder 12 gets parent "0"
                                        // and folder 15 gets parent "12".
                                        folderSyncData.InsertFolderData( 
                                            newsFolderID, folderName, 
                                            (string)parentStack.Peek(), "", "",
                                            4, 0, 0 );
										// Only non-empty elements are pushed, because self-closing
										// elements produce no EndElement that would pop them.
										if (!isEmpty)
										{
											parentStack.Push(newsFolderID);
										}
									}
								}
								break;
							case XmlNodeType.EndElement:
								// The Count check keeps a stray closing tag from popping an empty
								// stack.
								if ((reader.Name == "outline") &&
									(parentStack.Count > 0))
								{
									parentStack.Pop();
								}
								break;
						}
					}
				}
			}
		}

        public SyncData SyncData
        {
            get { return syncData; }
        }

        /// <summary>
        /// Hands the search to the monitor only while the news folder can be opened.
        /// </summary>
        public void FindLostFolders()
        {
            if (IsNewsFolderValid())
            {
                folderMonitor.FindLostFolders();
            }
        }

        // This is called right after getting the list of 
        // folders from the service
        public void SyncFolders()
		{
            // RenamedFolders is emptied at the start of every pass, so ForceFolderRenames only
            // sees renames made since then.
            RenamedFolders.Clear();
            folderMonitor.OnFolderInfoChanged();
            // The whole pass holds the folder data lock, released in finally. The nested
            // LockFolderSyncData calls in SyncFolders(string, ArrayList) each pair with their own
            // unlock.
            folderSyncData.LockFolderSyncData();
            try
            {
                ArrayList SyncedFolderIDs = new ArrayList();

                // Nothing is reconciled unless NORLAZASyncSubscriptions is set. The monitor
                // notice, the lock and the RenamedFolders reset still happen.
                if (ConfigInfo.NORLAZASyncSubscriptions)
                {
                    folderSyncData.RemoveDeletedFolders();

                    if (IsNewsFolderValid())
                    {
                        string ngFolderID = "";
                        SyncFolders(ngFolderID, SyncedFolderIDs);
                    }

                    // Moved and renamed flags are reset only after the recursive pass, because
                    // UpdateFolder reads them to choose update reason 1.
                    folderSyncData.ResetAllMoved();
                    folderSyncData.ResetAllRenamed();

                    folderSyncData.SaveFolderData();
                }
            }
            finally
            {
                folderSyncData.UnlockFolderSyncData();
            }
        }

        /// <summary>
        /// Walks up the Parent chain until a folder's EntryID matches the news folder's. Any
        /// exception, such as the cast failing when Parent is not a folder, ends the walk with
        /// false.
        /// </summary>
        public bool IsFolderUnderNewsFolder(MAPIFolder aFolder)
        {
            bool isFound = false;
            while (aFolder != null)
            {
                try
                {
                    if (aFolder.EntryID.Equals(newsFolder.EntryID))
                    {
                        isFound = true;
                        break;
                    }
                    aFolder = (MAPIFolder)aFolder.Parent;
                }
                catch
                {
                    break;
                }
            }
            return isFound;
        }

        /// <summary>
        /// Chooses the action for one child folder: 0 does nothing, 1 moves and renames an existing
        /// Outlook folder from the sync data, and 2 finds or creates a missing Outlook folder.
        /// </summary>
        private int UpdateFolder(string ngFolderID, MAPIFolder childFolder, MAPIFolder parentFolder)
        {
            bool wasRenamed = syncData.folderSyncData.HasFolderBeenRenamed(ngFolderID);
            bool isSync = !folderSyncData.IsSubscriptionFolder(ngFolderID);
            bool hasEID = childFolder != null;
            bool hasServiceCounterpart = syncData.folderSyncData.HasChildren(ngFolderID);
            bool wasMoved = false;

            // Move detection applies only to private folders when both folders are known. The
            // folder counts as moved when its real Outlook parent differs from parentFolder, and
            // it is then marked moved. Any failure leaves wasMoved false.
            if(childFolder != null && parentFolder != null && folderSyncData.IsPrivateFolder(childFolder.EntryID))
            {
                string childName = childFolder.Name;
                string parentName = parentFolder.Name;
                try
                {
                    MAPIFolder curParent = (MAPIFolder)childFolder.Parent;
                    wasMoved = !curParent.EntryID.Equals(parentFolder.EntryID);
                    if (wasMoved)
                        folderSyncData.MarkFolderAsMoved(childFolder.EntryID);
                }
                catch{}
            }

            // Example: a renamed folder that still exists gives 1. A folder missing in Outlook
            // that is not a subscription folder and has children in folderSyncData gives 2. A
            // missing subscription folder gives 0.
            int updateReason = 0;
            if ((wasRenamed || wasMoved) && hasEID)
            {
                // folder renamed or moved so sync it from ngFolder
                updateReason = 1;
            }
            else if (!hasEID && isSync && hasServiceCounterpart)
            {
                // even though the Outlook folder didn't exist,
                // we still need to know that the service has it,
                // so we can back-fill it here
                updateReason = 2;
            }
            return updateReason;
        }

        /// <summary>
        /// The root ID "" maps to the news folder. Any other ID opens its stored EID without
        /// deleting a missing row. A missing parent that is not a subscription folder is rebuilt by
        /// CreateDeletedParentFolder.
        /// </summary>
        private MAPIFolder GetParentFolder(string ngFolderID)
        {
            MAPIFolder parentFolder = null;

            if (ngFolderID == "")
            {
                parentFolder = newsFolder;
            }
            else
            {
                parentFolder = GetFolderFromEID(
                    folderSyncData.GetFolderEID(ngFolderID), false);
            }
            
			if (parentFolder == null &&
				!folderSyncData.IsSubscriptionFolder(ngFolderID))
			{
				parentFolder = CreateDeletedParentFolder(ngFolderID);
			}

            return parentFolder;
        }

		/// <summary>
		/// Recursively reconciles the Outlook children of one folder ID against folderSyncData,
		/// starting from the root "". syncedFolderIDs records visited IDs across the whole
		/// recursion.
		/// </summary>
		public void SyncFolders(string ngFolderID, ArrayList syncedFolderIDs)
		{
            // Any ID other than the root "" with no children in folderSyncData is a leaf and
            // returns at once.
            if (ngFolderID != "" && !syncData.folderSyncData.HasChildren(ngFolderID))
            {
                return;
            }

            MAPIFolder parentFolder = null;
            MAPIFolder childFolder = null;
            
            // The ID is recorded before descending, so an ID that appears twice in the data cannot
            // recurse forever.
            syncedFolderIDs.Add(ngFolderID);

            parentFolder = GetParentFolder(ngFolderID);
            if (parentFolder != null)
            {
                Logger.Debug("SyncFolders - current parent = '{0}'", parentFolder.Name);

                Microsoft.Office.Interop.Outlook.Folders folders = parentFolder.Folders;
                
                string [] childFolderIDs =
                    folderSyncData.GetAllChildFoldersForID(ngFolderID);

                for (int i = 0; i < childFolderIDs.Length; ++i)
                {
                    // Update or delete subfolders under existing parent folder
                    // Here, a folder could be one of
                    //	1. renamed
                    //  2. moved to another place in the hierarchy
                    //	3. deleted

                    // Regardless, of which we must re-create or update it
                    // to reflect the FolderSyncData

                    string childName = folderSyncData.GetFolderName(childFolderIDs[i]);
                    string childEid = folderSyncData.GetFolderEID(childFolderIDs[i]);
                    // A missing Outlook folder comes back null without its row being deleted,
                    // which lets UpdateFolder choose reason 2.
                    childFolder = GetFolderFromEID( childEid, false );

                    int updateReason = UpdateFolder(childFolderIDs[i], childFolder, parentFolder);

                    Logger.Debug("SyncFolders - current folder = '{0}' | Update reason {1}", 
                        childName, updateReason);
                    switch (updateReason)
                    {
                        case 1:
                            // This will be called if the user changed a folder's name or position
                            // in the tree outside of the GarbeBex as long as the user had not
                            // moved or renamed another parent.  If they had moved or renamed a
                            // parent folder, then UpdateReason 2 is evaluated causing the local
                            // folder to be moved to the news folder root.  Back-filling the folder
                            // from this point downstream is not possible because Outlook has no
                            // facility to move items without first knowing the new parent folder's
                            // EID.  This forces detection of changes on a per-folder level.
                            Logger.Debug("SyncFolders - FOLDER RENAMED OR MOVED - current folder = '{0}'", 
                                childName);
                            // Reason 1 implies childFolder is non-null. Folder data and this
                            // folder stay locked, and CurrentSyncFolderEID is set, until the
                            // finally. A flagged move runs before the rename.
                            folderSyncData.LockFolderSyncData();
                            syncData.folderSyncData.LockFolder(childFolderIDs[i]);
                            folderMonitor.CurrentSyncFolderEID = childFolder.EntryID;
                            try
                            {
                                if (syncData.folderSyncData.HasFolderMoved(childFolderIDs[i]))
                                {
                                    MoveFolder(childFolder);
                                }
                                RenameFolder(childFolder);
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Debug("SyncFolders - UpdateReason=1 - current folder = '{0}' - Exception {1}",
                                    childName, ex);
                            }
                            finally
                            {
                                syncData.folderSyncData.UnlockFolder(childFolderIDs[i]);
                                folderMonitor.CurrentSyncFolderEID = "";
                                folderSyncData.UnlockFolderSyncData();
                            }
                            break;
                        case 2:
                            folderSyncData.LockFolderSyncData();
                            syncData.folderSyncData.LockFolder(childFolderIDs[i]);
                            try
                            {
                                // must use GetFirst/GetNext approach because indexed
                                // getting of folders do not persist correctly across
                                // transactions, ie, if not enumerated, index will not
                                // reference the correct folder after a GetFolderFromID
                                // or another API operation that touches a folder object.
                                // In consequence, the first item returned from an index
                                // accessor will always be correct, but will likely not
                                // be correct on subsequent accesses. This bug was verified
                                // by == failing on subsequent calls when isSyncFolder verbosity
                                // was set to true. The fix for this problem is to use
                                // GetFirst/GetNext and re-get the folder each time instead of
                                // copying around the result from GetFirst/GetNext.

                                MAPIFolder subFolder = folders.GetFirst();
                                while (subFolder != null)
                                {
                                    if (subFolder.Name.Equals(folderSyncData.GetFolderName(childFolderIDs[i])))
                                    {
                                        Logger.Debug("SyncFolders - UpdateReason=2 - current folder = '{0}' FOUND: {1}",
                                            childName, subFolder.EntryID);
                                        break;
                                    }
                                    subFolder = folders.GetNext();
                                }

                                // A same-named sibling is reused if one was found; otherwise a
                                // post folder is created. Either way its EID is stored, so the
                                // recursion below and later passes can find it.
                                if (subFolder != null)
                                {
                                    childFolder = subFolder;
                                }
                                else
                                {
                                    childFolder = folders.Add(
                                        folderSyncData.GetFolderName(childFolderIDs[i]),
                                        OlItemType.olPostItem);
                                }
                                folderSyncData.SetFolderEID(childFolderIDs[i], childFolder.EntryID);
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Debug("SyncFolders - UpdateReason=2 - current folder = '{0}' - Exception {1}",
                                    childName, ex);
                            }
                            finally
                            {
                                folderSyncData.UnlockFolderSyncData();
                                syncData.folderSyncData.UnlockFolder(childFolderIDs[i]);
                            }
                            break;
                    }
                    // Each child is descended into at most once per pass.
                    if (!syncedFolderIDs.Contains(childFolderIDs[i]))
                    {
                        SyncFolders(childFolderIDs[i], syncedFolderIDs);
                    }
                }

                if (folders != null) 
                    NGUtils.ReleaseComObject(folders);
                folders = null;
            }

            // Only the last childFolder from the loop is released here, and the news folder never
            // is.
            if (parentFolder != null && parentFolder != newsFolder)
            {
                NGUtils.ReleaseComObject(parentFolder);
            }
            if (childFolder != null && childFolder != newsFolder)
            {
                NGUtils.ReleaseComObject(childFolder);
            }

            parentFolder = null;
            childFolder = null;
        }

        /// <summary>
        /// Recreates a folder whose Outlook counterpart is gone. Its EID is cleared and its
        /// ancestors rebuilt with BuildFolderTree. The folder is then found by name under the
        /// deepest ancestor, or created there, and its new EID stored. Returns null when that
        /// ancestor cannot be opened.
        /// </summary>
        private MAPIFolder CreateDeletedParentFolder(string ngFolderID)
        {
            MAPIFolder parentFolder = null;
            folderSyncData.ClearFolderEID(ngFolderID);

            string newFolderEID =
                BuildFolderTree(ngFolderID);
            parentFolder = GetFolderFromEID(newFolderEID, false);

            if (parentFolder != null)
            {
                Microsoft.Office.Interop.Outlook.Folders subFolders = parentFolder.Folders;
                MAPIFolder subFolder = subFolders.GetFirst();
                while (subFolder != null)
                {
                    if (subFolder.Name.Equals(folderSyncData.GetFolderName(ngFolderID)))
                        break;
                    subFolder = subFolders.GetNext();
                }
                parentFolder = subFolder != null ? subFolder :
                    subFolders.Add(folderSyncData.GetFolderName(ngFolderID), OlItemType.olPostItem);
                folderSyncData.SetFolderEID(ngFolderID, parentFolder.EntryID);
            }

            return parentFolder;
        }

		public void MoveFolder(MAPIFolder currentFolder)
		{
			MAPIFolder newFolder = null;
			
			try
			{
                // newParentID is the parent's ID in folderSyncData. "" or "0" means the news
                // folder root; any other ID opens the parent's stored EID.
                string newParentID = folderSyncData.GetFolderParentFromEID(currentFolder.EntryID);
                string tmpName = currentFolder.Name;
                if (newParentID.Equals("") || newParentID.Equals("0"))
				{
					newFolder = newsFolder;
				}
				else
				{
                    string newParentFolderEID = folderSyncData.GetFolderEID(newParentID);
                    newFolder = GetFolderFromEID(newParentFolderEID, false);
				}
                tmpName = newFolder.Name;
                // Failures are logged and the folder stays where it was. This includes a parent
                // that could not be opened, which fails at newFolder.Name.
                currentFolder.MoveTo(newFolder);
				folderSyncData.MarkFolderMoved(currentFolder.EntryID);
			}
			catch (System.Exception ex)
			{
                Logger.Log(Logger.Level.INFO, "MoveFolderFailed!!: {0} - {1}", 
                    currentFolder.Name, ex.Message);
 			}
			// The target is released unless it is the cached news folder.
			if (newFolder != null && newFolder != newsFolder)
			{
				NGUtils.ReleaseComObject(newFolder);
			}
			newFolder = null;
		}
        /// <summary>
        /// Applies the name stored in folderSyncData to a folder whose EID it knows, then marks it
        /// renamed. Unknown folders are left alone and failures are logged.
        /// </summary>
        public void RenameFolder(MAPIFolder currentFolder)
		{
			string originalName = currentFolder.Name;
			try
			{
                if (folderSyncData.HasFolderEID(currentFolder.EntryID))
                {
				    currentFolder.Name = folderSyncData.GetFolderNameFromEID(currentFolder.EntryID);
                    folderSyncData.MarkFolderRenamed(currentFolder.EntryID);
                }
			}
			catch (System.Exception ex)
			{
                Logger.Log(Logger.Level.INFO, "RenameFolderFailed!!: '{0}'->'{1}' - {2}", 
                    originalName, folderSyncData.GetFolderNameFromEID(currentFolder.EntryID), ex.Message);
 			}
		}

        /// <summary>
        /// Keeps an Outlook folder's name equal to the last component of a subscription path. An
        /// empty name and the news folder itself are ignored.
        /// </summary>
        public void CheckFolderName(object mapiFolder, string newName)
        {
            if (newName == "")
                return;

            MAPIFolder folder = (MAPIFolder)mapiFolder;
  
            // test if we are on the root folder
            if (folder != null && newsFolder != null && 
                folder.EntryID.Equals(newsFolder.EntryID))
            {
                return;
            }
            
            // Example: if GetFolderComponents splits newName into "Tech" and "Blogs", the folder
            // is named "Blogs".
            string[] parts = Subscription.GetFolderComponents(newName);
            newName = parts[parts.Length-1];

            if (!folder.Name.Equals( newName ))
            {
                folder.Name = newName;
            }
        }

		/// <summary>
		/// Asks the monitor to push each rename that GetFolderEID made for a name clash.
		/// </summary>
		public void ForceFolderRenames()
		{
			foreach (string folderEID in RenamedFolders)
			{
				folderMonitor.ForceOnlineRename(folderEID);
			}
		}

		/// <summary>
		/// Returns the EID of the Outlook folder for a subscription, finding or creating it and
		/// recording it in folderSyncData. The whole call holds the folder data lock, and the
		/// folder's own lock once its ID is known.
		/// </summary>
		public string GetFolderEID(string folderName, int subscriptionID, bool AutoFolder)
		{
			MAPIFolder folder = null;
			Folders subFolders = null;
			MAPIFolder parentFolder = null;


			string newFolderID = "";

            folderSyncData.LockFolderSyncData();
			string currentEID = ConfigInfo.NewsFolderEntryID;
			string parentFolderEID;
			try
			{
                // A blank name without AutoFolder returns the news folder EID at once. The finally
                // still runs and unlocks.
                if (folderName == "" && !AutoFolder)
                {
                    Logger.Log(Logger.Level.WARN, "PostManager.GetFolderEID - FolderName is blank, returning the NewsFolderEID");
                    return ConfigInfo.NewsFolderEntryID;
                }
                // With an empty table the folder is found by name through FolderInfos, or else
                // created directly under the news folder.
                if (folderSyncData.RowCount == 0)
                {
                    Logger.Log(Logger.Level.WARN, "PostManager.GetFolderEID - folderSyncData is empty - looking for folder using FolderInfos.");
                    currentEID = folderMonitor.FindFolderByName(folderName);
                    if (currentEID == "")
                    {
                        Logger.Log(Logger.Level.WARN, "PostManager.GetFolderEID - folderSyncData is empty - find folder using FolderInfos failed - creating folder in base news folder");
                        subFolders = newsFolder.Folders;
                        // The row is inserted with an empty ID, because newFolderID is still ""
                        // here, and with root parent "0".
                        folderSyncData.InsertFolderData(newFolderID,
                            folderName, "0", "", "",
                            1, 0, 0);
                        folder = subFolders.Add(folderName,
                            OlItemType.olPostItem);
                        ApplyView(folder);
                    }
                    else
                    {
                        folder = GetFolderFromEID(currentEID, false);
                        Logger.Log(Logger.Level.INFO, "PostManager.GetFolderEID - folderSyncData is empty - folder found {0} : {1}", folder.Name, folder.EntryID);
                    }
                    currentEID = folder.EntryID;
                }
                else
                {
                    // The subscription ID is the row ID when it is non-zero; otherwise the row is
                    // looked up by folder name.
                    if (subscriptionID != 0)
                    {
                        newFolderID = subscriptionID.ToString();
                    }
                    if (newFolderID == "")
                    {
                        Logger.Error("Could not find folder '{0}' in sync.db using subscription ID - looking by name, subscription ID = {1}, autoFolder = {2}",
                            folderName, subscriptionID, AutoFolder);
                        newFolderID = folderSyncData.GetFolderIDFromFolderName(folderName);
                    }

                    folderSyncData.LockFolder(newFolderID);
                    parentFolderEID = folderSyncData.GetParentEIDFromChildID(newFolderID);
                    // No recorded parent EID means the ancestors are created from the full path,
                    // and the deepest one becomes the parent. If it still cannot be opened, the
                    // news folder is used.
                    if (parentFolderEID == "")
                    {
                        Logger.Error("Could not find a parent folder EID for folder '{0}' - will build backwards from this point, subscription ID = {1}, autoFolder = {2}",
                            folderName, subscriptionID, AutoFolder);
                        parentFolderEID = BuildFolderTree(newFolderID);
                    }
                    parentFolder = GetFolderFromEID(parentFolderEID, false);
                    if (parentFolder == null)
                    {
                        Logger.Error("Could not find a parent using EID '{0}' for folder '{1}' - using base news folder, subscription ID = {2}, autoFolder = {3}",
                            parentFolderEID, folderName, subscriptionID, AutoFolder);
                        parentFolder = newsFolder;
                    }

                    subFolders = parentFolder.Folders;
                    folder = subFolders.GetFirst();
                    while (folder != null)
                    {
                        if (folder.Name.Equals(folderName))
                        {
                            // A same-named sibling that the sync data knows as a non-subscription
                            // folder is renamed out of the way, e.g. "News" becomes "News1". Its
                            // EID is queued for ForceFolderRenames and the search goes on. The
                            // first other match ends the loop.
                            if (syncData.folderSyncData.HasFolderEID(folder.EntryID) &&
                                !syncData.folderSyncData.IsSubscriptionFolderByEID(folder.EntryID))
                            {
                                Logger.Info("Web Folder '{0}' found under '{1}' - Folder being renamed to '{2}' - FolderEID: {3}",
                                    folder.Name, parentFolder.Name, folder.Name + "1", folder.EntryID);
                                folder.Name += "1";
                                RenamedFolders.Add(folder.EntryID);
                            }
                            else
                            {
                                Logger.Info("Folder '{0}' found under '{1}' - FolderEID: {2}",
                                    folder.Name, parentFolder.Name, folder.EntryID);
                                break;
                            }
                        }
                        NGUtils.ReleaseComObject(folder);
                        folder = subFolders.GetNext();
                    }
                    if (folder == null)
                    {
                        // Only an ID that is not already in the table gets a new row before the
                        // folder is created.
                        if (newFolderID == "0" || newFolderID == "")
                            newFolderID = "-1";			// -1 means always rebuild this folder
                        if (!folderSyncData.HasFolderId(newFolderID))
                        {
                            folderSyncData.InsertFolderData(newFolderID,
                                folderName, "0", "", "",
                                1, 0, 0);
                        }
                        folder = subFolders.Add(folderName,
                            OlItemType.olPostItem);
                        Logger.Info("Folder '{0}' not found so folder was created under parent '{1}' - (FolderEID: {2})",
                            folder.Name, parentFolder.Name, folder.EntryID);
                    }

                    currentEID = folder.EntryID;
                    // The found or created folder's EID is stored and the row marked as a
                    // subscription. The data is then saved to SYNC_STORE.
                    folderSyncData.SetFolderEID(newFolderID, currentEID);
                    folderSyncData.SetFolderAsSubscription(newFolderID);
                    if (newFolderID == "-1")
                    {
                        folderSyncData.SetFolderID(folder.EntryID, folder.EntryID);
                    }
                    ApplyView(folder);
				    syncData.Save( SyncData.SYNC_STORE );
                }
			}
            catch (System.Exception ex)
            {
                // On an exception the EID found so far is returned, which starts as the news
                // folder's EntryID. The finally still releases and unlocks.
                Logger.Error("Error in GetFolderEID('{0}',{1},{2}):{3}", folderName, subscriptionID, AutoFolder, ex);
            }
			finally
			{
                if (folder != null)
                {
			        NGUtils.ReleaseComObject(folder);
                }
				if (subFolders != null)
				{
					NGUtils.ReleaseComObject(subFolders);
				}
				if (parentFolder != null && parentFolder != newsFolder)
				{
					NGUtils.ReleaseComObject(parentFolder);
				}
				folderSyncData.UnlockFolder(newFolderID);
                folderSyncData.UnlockFolderSyncData();
			}

			return currentEID;
		}
		
		/// <summary>
		/// Makes sure every ancestor named in the folder's full path exists under the news folder.
		/// It walks all components but the last, creating missing ones as post folders, and never
		/// creates the last component itself. Each prefix path is mapped to its EID. The EID
		/// returned is that of the folder found or created at the deepest level. It is the news
		/// folder's EID when the path has one component only.
		/// </summary>
		private string BuildFolderTree(string folderID)
		{
            // Example: for components A, B, C the walk visits A and then B. If B is missing under
            // A it is created, the mappings for "A" and "A\nB" are set, and B's EID is returned.
            string fullPath = folderSyncData.BuildFullPath(folderID);
			string[] folderParts = Subscription.GetFolderComponents(fullPath);
			
			MAPIFolder folder = newsFolder;
			MAPIFolder subFolder = null;

            Folders subFolders = folder.Folders;

			string subFolderEID = "";

            try
            {
			    for (int i = 0; i < folderParts.Length - 1; i++)
			    {
				    if (subFolders != null)
				    {
					    subFolder = subFolders.GetFirst();
					    while (subFolder != null)
					    {
						    if (subFolder.Name.Equals(folderParts[i]))
						    {
							    subFolderEID = subFolder.EntryID;
							    NGUtils.ReleaseComObject(subFolders);
							    subFolders = subFolder.Folders;
							    // The news folder itself is never released when the walk steps
							    // down a level.
							    if (folder != newsFolder)
							    {
								    NGUtils.ReleaseComObject(folder);
							    }
							    folder = subFolder;
                                Logger.Info("BuildFolderTree - Folder Part '{0}' found!!", folderParts[i]);
							    break;
						    }
						    NGUtils.ReleaseComObject(subFolder);
						    subFolder = subFolders.GetNext();
					    }

					    // subFolder is null here only when no sibling matched, because a match
					    // breaks out of the loop with subFolder set.
					    if (subFolder == null)
					    {
                            Logger.Info("BuildFolderTree - Folder Part '{0}' not found!!", folderParts[i]);
						    folder = subFolders.Add(folderParts[i], OlItemType.olPostItem);
						    subFolderEID = folder.EntryID;
						    ApplyView(folder);
						    NGUtils.ReleaseComObject(subFolders);
						    subFolders = folder.Folders;
						    subFolder = folder;
                        }

                        // always update the path to eid mapping

                        folderSyncData.SetFolderEIDFromFullPath(CreateFullPathFromParts(folderParts, i+1), subFolderEID);
				    }
			    }
            }
            catch (System.Exception error)
            {
                // An error stops the walk, and the deepest folder reached so far is still
                // returned.
                Logger.Error("BuildFolderTree - {0}", error);
			}

            if (subFolder != null)
            {
				Logger.Debug("BuildFolderTree - Creating folder using full path - '{0}' : {1}", 
                    fullPath, subFolder.EntryID);
            }
            else
            {
                // Also the result when the first step fails before any folder is reached.
                subFolder = newsFolder;
				Logger.Debug("BuildFolderTree FAILED - using NewsFolder");
            }
			return subFolder.EntryID;
        }

		/// <summary>
		/// Applies the "GarbeBexView" view on versions flagged as XP; other versions do nothing.
		/// </summary>
		private void ApplyView(MAPIFolder folder)
		{
			if (isOutlookXP)
			{
				Microsoft.Office.Interop.Outlook.Views views = null;
				Microsoft.Office.Interop.Outlook.View view = null;
				try
				{
					views = folder.Views;
					view = views["GarbeBexView"];
					if (view != null)
					{
						try
						{
							view.Apply();
						}
						catch (System.Exception)
						{
							// only valid against current folder
						}
					}
				}
				finally
				{
					if (view != null)
					{
						NGUtils.ReleaseComObject(view);
					}
					if (views != null)
					{
						NGUtils.ReleaseComObject(views);
					}
				}
			}
		}

		/// <summary>
		/// Joins the first pathDepth components with "\n", the form used as keys by
		/// SetFolderEIDFromFullPath. Example: components A, B, C with depth 2 give "A\nB", and
		/// depth 0 gives "".
		/// </summary>
		private string CreateFullPathFromParts(string [] folderParts, int pathDepth)
		{
			string fullPathName = "";
			for (int i = 0;i < pathDepth; ++i)
			{
				if (i == 0)
				{
					fullPathName = folderParts[i];
				}
				else if (i > 0)
				{
					fullPathName += folderParts[i];
				}
				if (i < pathDepth-1)
				{
					fullPathName += "\n";
				}
			}

			return fullPathName;
		}

		/// <summary>
		/// Finds or creates a nested path under parentFolder, matching names without regard to case
		/// under the current UI culture. An empty name returns the news folder.
		/// </summary>
		private MAPIFolder CreateFolder(MAPIFolder parentFolder, string folderName)
		{
			Folders folders = null;
			MAPIFolder folder = null;

			if (folderName == "")
			{
				return newsFolder;
			}

			try
			{
				string [] pathParts = Subscription.GetFolderComponents(folderName);
				folders = parentFolder.Folders;
				folder = folders.GetFirst();
				int i = 0;
				// On a match, i advances, the prefix is mapped to that folder's EID and the walk
				// descends. A mismatch moves to the next sibling. The loop ends when every part
				// has matched or a level runs out of siblings.
				while (folder != null && i < pathParts.Length)
				{
                    if (string.Compare(folder.Name, pathParts[i], true,
                        System.Globalization.CultureInfo.CurrentUICulture) == 0)
					{
						++i;

                        folderSyncData.SetFolderEIDFromFullPath(
                            CreateFullPathFromParts(pathParts, i), folder.EntryID);

						if (i < pathParts.Length)
						{
							folders = folder.Folders;
							folder = folders.GetFirst();
						}
					}
					else
					{
						folder = folders.GetNext();
					}
				}
				// The remaining parts are created in a chain from where the match stopped.
				// Example: with A present and B missing, B and C are created under A and C is
				// returned.
				if (folder == null)
				{
					for (;i < pathParts.Length; ++i)
					{
						folder = folders.Add(pathParts[i], OlItemType.olPostItem);
						ApplyView(folder);

						if (i < pathParts.Length-1)
						{
							folders = folder.Folders;
						}
					}
				}
			}
			finally
			{
				folders = null;
			}

			return folder;
		}

		/// <summary>
		/// Same case-insensitive walk as CreateFolder but with no creation. It returns the deepest
		/// folder when every component matched and null as soon as one is missing.
		/// </summary>
		private MAPIFolder FindFolder(MAPIFolder startFolder, string folderName)
		{
			Folders folders = null;
			try
			{
				folders = startFolder.Folders;
			}
			catch (System.Exception error)
			{
				Logger.Log(Logger.Level.WARN, "Error in FindFolder: {0}", error.ToString());
				return null;
			}

			try
			{
				string [] pathParts = Subscription.GetFolderComponents(folderName);
				MAPIFolder folder = folders.GetFirst();
				int i = 0;
				while (folder != null && i < pathParts.Length)
				{
                    if (string.Compare(folder.Name, pathParts[i], true,
                        System.Globalization.CultureInfo.CurrentUICulture) == 0)
					{
						++i;

						if (i < pathParts.Length)
						{
							folders = folder.Folders;
							folder = folders.GetFirst();
						}
					}
					else
					{
						folder = folders.GetNext();
					}
				}

				return folder;
			}
			finally
			{
				folders = null;
			}
		}

		/// <summary>
		/// Asks the monitor to refresh items in the folder shown in the active explorer, passing
		/// -1, and only while the news folder is valid.
		/// </summary>
		public void UpdateItemsInCurrentFolder()
		{
			if (IsNewsFolderValid())
			{
				Microsoft.Office.Interop.Outlook.Application outlookApp = newsFolder.Application;
				MAPIFolder folder = outlookApp.ActiveExplorer().CurrentFolder;
				if (folder != null)
				{
					folderMonitor.UpdateFolderItems(folder.EntryID, -1);
				}

				NGUtils.ReleaseComObject(outlookApp);
			}
		}

		/// <summary>
		/// Looks the path up under the news folder; a found folder is released at once and only its
		/// existence is reported.
		/// </summary>
		public bool FolderExists(string folderName)
		{
			MAPIFolder testFolder = FindFolder(newsFolder, folderName);
			if (testFolder != null)
			{
				NGUtils.ReleaseComObject(testFolder);
				testFolder = null;
				return true;
			}

			return false;
		}

        public string GetFolderName(string folderEID)
        {
            return folderSyncData.GetFolderNameFromEID(folderEID);
        }

        /// <summary>
        /// Uses deleteIfNotFound true, so an EID that no longer opens also loses its row in
        /// folderSyncData. A failed delete is logged.
        /// </summary>
        public void DeleteFolderByEID(string folderEID)
        {
            MAPIFolder folder = GetFolderFromEID(folderEID, true);
			if (folder != null)
			{
                try
                {
				    folder.Delete();
				    NGUtils.ReleaseComObject(folder);
				    folder = null;
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Level.WARN, "Could not delete folder with EID {0} - {1}", folderEID, ex);
                }
			}
        }

		/// <summary>
		/// Deletes the folder at the given path under the news folder when FindFolder locates it;
		/// otherwise nothing happens.
		/// </summary>
		public void DeleteFolder(string folderName)
		{
			MAPIFolder testFolder = FindFolder(newsFolder, folderName);
			if (testFolder != null)
			{
				testFolder.Delete();
				NGUtils.ReleaseComObject(testFolder);
				testFolder = null;
			}
        }

        public Microsoft.Office.Interop.Outlook.Application Application
        {
            get { return outlookApp; }
        }
	}
}
