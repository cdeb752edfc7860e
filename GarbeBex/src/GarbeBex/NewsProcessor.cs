/*
 * Runs a feed retrieval in the background. StartRetrieve claims a process-wide retrieving flag,
 * checks that some subscription is due for the requested mode, and starts one thread that runs
 * RetrieveNews. RetrieveNews builds and sorts the subscription list and shows it in the sync form.
 * It then starts a configured number of worker threads, which take subscriptions one at a time
 * through GetNextSubscription until the list runs out or a cancel is set. For each subscription,
 * ProcessSubscription downloads and parses the feed, rewrites and renders every item, and hands
 * the items to the sync form. After all workers join, subscription state is saved, and a finally
 * block clears the retrieving flag so a new run can start.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Web;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;

using GarbeBex.Aggregator;
using GarbeBex.Util;

namespace GarbeBex
{
	public class NewsProcessor : GlobalizedObject
	{
		/// <summary>
		/// Selects which subscriptions a run processes. All takes the complete list, Interval and
		/// Global take those due at the run's start time, and Specific uses the array given to
		/// StartSpecificRetrieve without loading a list.
		/// </summary>
		public enum RetrieveMode
		{
			All,
			Interval,
			Global,
			Specific,
        }
	
		public event StartRetrieveEventHandler OnStartRetrieve;
		public event EndRetrieveEventHandler OnEndRetrieve;

		/// <summary>
		/// Static, so the flag spans every instance and at most one retrieval runs in the process
		/// at a time. StartRetrieve and IsRetrieving read and write it under
		/// lock(typeof(NewsProcessor)).
		/// </summary>
		private static volatile bool retrieving = false;
		/// <summary>
		/// Set by the static cancel methods and read by GetNextSubscription. StartRetrieve clears
		/// it before each run's thread starts.
		/// </summary>
		private static volatile bool cancel = false;
        /// <summary>
        /// Nothing in this class clears it once set. While set, it suppresses item processing, the
        /// final OPML write and worker error message boxes.
        /// </summary>
        private static volatile bool shutdown = false;

        private RetrieveMode retrieveMode;
        private DateTime retrieveTime;
		/// <summary>
		/// Subscriptions of the current run. Each array position matches the row index passed to
		/// the sync form. nextSubscriptionIndex is the next position to hand out and is guarded by
		/// lock(this).
		/// </summary>
		protected Subscription[] sites = null;
		protected int nextSubscriptionIndex = 0;
        private PostManager postManager = null;
        private SubscriptionManager news = null;

        /// <summary>
        /// Read from configuration once, when the instance is created.
        /// </summary>
        private bool showBusyIcon = ConfigInfo.ShowBusyIcon;
		private int numNewPosts = 0;

        private bool forceDownload = false;
        private bool forceDownloadOldItems = false;

        private static string stylePath = "";
        private static bool suppressStylesheet = false;

		/// <summary>
		/// Guards numNewPosts, which worker threads add to concurrently.
		/// </summary>
		private object numNewPostsLock = new object();

        private bool showLinksAtBottom = false;
        private string defaultStylesheet = "";

        static NewsProcessor()
        {
            stylePath = NGUtils.GetAssemblyDir() + "ngstyles.css";
            suppressStylesheet = ConfigInfo.SuppressStylesheet;
        }
		
		public NewsProcessor(PostManager postManager, SubscriptionManager news)
		{
			this.postManager = postManager;
            this.news = news;

			showLinksAtBottom = ConfigInfo.ShowLinksAtBottom;
			defaultStylesheet = ConfigInfo.DefaultRenderStylesheet;
		}

		/// <summary>
		/// Does nothing for an empty array. The copy taken here is what RetrieveNews uses in
		/// Specific mode, since that mode loads no list of its own. The force flags keep whatever
		/// values the instance already holds.
		/// </summary>
		public void StartSpecificRetrieve(Subscription[] sites)
		{
			if (sites.Length >0)
			{
				this.sites = (Subscription[])sites.Clone();
				StartRetrieve(RetrieveMode.Specific);
			}
		}

        /// <summary>
        /// Like the other overload, but also sets the force flags that ProcessSubscription passes
        /// to RetrieveAndParseSubscription. They stay set for later runs of this instance.
        /// </summary>
        public void StartSpecificRetrieve(Subscription[] sites, bool forceDownload, 
            bool forceDownloadOldItems)
        {
            if (sites.Length > 0)
            {
                this.sites = (Subscription[])sites.Clone();
                this.forceDownload = forceDownload;
                this.forceDownloadOldItems = forceDownloadOldItems;
                StartRetrieve(RetrieveMode.Specific);
            }
        }

		public void StartRetrieve(RetrieveMode mode) 
		{
			// Returns without doing anything until the post manager is initialized.
			if (!postManager.IsInitialized()) return;
		
			// Test and set under one lock, so two callers cannot both start a run. A call made
			// while a run is active returns without effect.
			lock (typeof(NewsProcessor)) 
			{
				if (retrieving != false)
					return;
			
				retrieving = true;
			}

			// One timestamp per run. It is used both to choose the due subscriptions and for every
			// subscription's retrieval.
			retrieveTime = DateTime.Now;
			retrieveMode = mode;

			if (retrieveMode == RetrieveMode.Interval)
			{
                // Interval and Global runs end here when nothing is due. The flag is released and
                // no thread is started.
                if (!news.AreSubscriptionsOnCustomInterval(retrieveTime))
				{
					lock (typeof(NewsProcessor)) 
					{
						retrieving = false;
					}	
					return;
				}
			}

			if (retrieveMode == RetrieveMode.Global) 
			{
                if (!news.AreSubscriptionsOnGlobalInterval())
				{
					lock (typeof(NewsProcessor)) 
					{
						retrieving = false;
					}
					return;
				}
			}
			

			// Reset before the thread starts, so a cancel, the subscriptions handed out and the
			// posts counted in an earlier run do not carry over into this one.
			cancel = false;
			nextSubscriptionIndex = 0;
			numNewPosts = 0;

            // The run continues on its own thread. The finally in RetrieveAndSendToOutlook clears
            // the retrieving flag when the run ends.
            Thread processThread =
                new Thread(new ThreadStart(this.RetrieveAndSendToOutlook));
                processThread.Name = "NewsProcessor.RetrieveAndSendToOutlook";
		
			processThread.Start();
		}

        /// <summary>
        /// Reads the static flag under the same lock that StartRetrieve uses.
        /// </summary>
        public static bool IsRetrieving()
        {
            bool returnMe;
			
			lock( typeof( NewsProcessor ) ) 
			{
                returnMe = retrieving;
			}

            return returnMe;
        }

		/// <summary>
		/// Sets the cancel flag so workers take no further subscriptions once their current one is
		/// done. It also asks the active subscription manager to cancel downloads in progress.
		/// </summary>
		static public void CancelRetrieve() 
		{
			cancel = true;
            if (currentNews != null)
            {
                currentNews.CancelDownloads();
            }
		}

        /// <summary>
        /// Like CancelRetrieve, but also sets shutdown and hides the busy icon. Any error while
        /// hiding the icon is ignored.
        /// </summary>
        static public void CancelRetrieveForShutdown()
        {
            cancel = true;
            shutdown = true;
            if (currentNews != null)
            {
                currentNews.CancelDownloads();
            }
            try
            {
                if (Connect.SyncForm != null)
                {
                    Connect.SyncForm.ShowBusyIcon(false);
                }
            }
            catch (Exception){}
        }

        /// <summary>
        /// Manager of the running retrieval, published so the static cancel methods can reach it.
        /// It is null between runs.
        /// </summary>
        private static SubscriptionManager currentNews = null;
		/// <summary>
		/// Thread body of a run. It raises OnStartRetrieve, shows the busy icon and runs
		/// RetrieveNews. It then updates the icon with the new-post count (0 after a cancel) and
		/// raises OnEndRetrieve. The finally releases the retrieving flag even when one of these
		/// steps throws.
		/// </summary>
		protected void RetrieveAndSendToOutlook() 
		{
            try
            {
                currentNews = news;

                Connect.SyncForm.ResetStats();

                if (ConfigInfo.RefreshProxyOnRetrieve)
                {
                    SubscriptionManager.InitProxy();
                }
			
                if (OnStartRetrieve != null)
                    OnStartRetrieve(this, null);
			
                if (showBusyIcon)
                    Connect.SyncForm.ShowBusyIcon(true);

                RetrieveNews();
			
                if (showBusyIcon)
                    Connect.SyncForm.ShowBusyIcon(false, (cancel?0:numNewPosts));
			
                if (OnEndRetrieve != null)
                    OnEndRetrieve(this, null);

                currentNews = null;
            }
            finally
            {
                lock (typeof(NewsProcessor)) 
                {
                    retrieving = false;
                }
            }
		}

		/// <summary>
		/// Any exception is logged, shown in debug mode and swallowed. RetrieveComplete on the sync
		/// form is called after the try in every case.
		/// </summary>
		protected void RetrieveNews()
		{
			try
			{
				Logger.Log(Logger.Level.INFO, "NewsProcessor.RetrieveNews started");

                ArrayList stateArrays;

                if (news.InitErrorMessage!="")
                {
                    Logger.Error("init error msg:\r\n"+news.InitErrorMessage);
                }

                // Outside Specific mode, and only when NORLAZASyncSubscriptions is configured,
                // subscriptions are synchronized first and the returned states are applied to
                // items.
                if ((retrieveMode != RetrieveMode.Specific) && ConfigInfo.NORLAZASyncSubscriptions)
                {
                    Connect.SyncForm.SetFeedDisposition(-1, 
                        _S("SyncingSubs"), false);
                    Connect.SyncForm.UpdateItemsInCurrentFolder();

                    stateArrays = news.ReadSynchronize();

                    Connect.SyncForm.SetFeedDisposition(-1, 
                        _S("SyncingStates"), false);
                    Connect.SyncForm.SyncItemStates(stateArrays);
                }

				// Get subscription list
				if (retrieveMode == RetrieveMode.All)
				{
                    // Specific mode matches none of these branches and keeps the array set by
                    // StartSpecificRetrieve.
                    sites = news.GetCompleteSubscriptionList();
				}
				else if (retrieveMode == RetrieveMode.Global) 
				{
                    sites = news.GetGlobalIntervalSubscriptionList(retrieveTime);
				}
				else if (retrieveMode == RetrieveMode.Interval) 
				{
                    sites = news.GetCustomIntervalSubscriptionList(retrieveTime);
				}
			
				// Array.Sort without a comparer uses the ordering Subscription defines. Sorting
				// before siteNames is built makes each array position the row index used later by
				// SetFeedDisposition and AddItems.
				Array.Sort(sites);
				int count = sites.GetLength(0);

				string []siteNames = new string[count];
				for (int i=0; i<count; i++)
				{
                    // A feed without a title is listed by its URL.
                    string myTitle = sites[i].title;
					if ((myTitle == null)||(myTitle.Length==0))
					{
						myTitle = sites[i].url;
					}
					siteNames[i] = myTitle;
				}


				news.IsSyncing = true;
				
				Connect.SyncForm.AddFeeds(siteNames);
                Connect.SyncForm.SetFeedDisposition(-1, 
                    _S("SyncingFolders"), false);

				Connect.SyncForm.SyncFolders();

				// Loaded once before the workers start, and every worker reads the result.
				LoadCustomFieldMappings();

				ExtensionManager extManager = null;
				// A shared extension manager brackets the run with BeginRetrieve and EndRetrieve.
				// Each worker also creates its own.
				if (ExtensionManager.ExtensionsLoaded())
				{
					extManager = new ExtensionManager();
					extManager.BeginRetrieve();
				}

                // Workers share the list through GetNextSubscription. With 3 subscriptions and 2
                // threads, the first two are taken at once and the third goes to whichever thread
                // finishes first. A count of 0 starts no workers and processes nothing.
                int threadCount = ConfigInfo.ThreadCount;
				Thread[] threadObj = new Thread[threadCount];
				for (int i=0; i<threadCount; i++) 
				{
					threadObj[i] = new Thread(new ThreadStart(this.ProcessSubscriptionProc));
                    threadObj[i].Name = "NewsProcessor.ProcessSubscriptionProc" + i;
                    
                    threadObj[i].Start();
				}
			
				// Wait for all of the threads to complete
				for (int i=0; i<threadCount; i++)
				{
					// Join waits for every worker to return, so SyncComplete sees the final state
					// of every subscription.
					threadObj[i].Join();
				}

                // We save the RSS after all of the threads are complete
                // instead of during each thread to reduce the window for
                // concurrency errors.
                news.SyncComplete(retrieveMode);

				if (extManager != null)
				{
					extManager.EndRetrieve();
					extManager.Dispose();
				}

                // After a shutdown cancel, the OPML is not written.
                if (!shutdown)
                {
                    if ((retrieveMode != RetrieveMode.Specific) 
                        && ConfigInfo.NORLAZASyncSubscriptions)
                    {
                        Connect.SyncForm.SetFeedDisposition(-1, 
                            _S("RetrieveComplete"), false);
                    }
                    news.WriteToOPML(true, true);
                    if ((retrieveMode != RetrieveMode.Specific)
                        && ConfigInfo.NORLAZASyncSubscriptions)
                    {
                        Connect.SyncForm.SetFeedDisposition(-1, 
                            _S("SyncComplete"), false);
                    }
                }
                
                postManager.UnlockNewPosts();

				Logger.Log(Logger.Level.INFO, "NewsProcessor.RetrieveNews completed");
			}
			catch (Exception e)
			{
				Logger.Log(Logger.Level.ERROR, "Exception in RetrieveNews", e);
				if (ConfigInfo.DebugMode)
					MessageBox.Show("Exception in RetrieveNews:\r\n" + e.Message + "\r\n" + e.StackTrace);
				
				// An exception with exactly this message records the current time, in invariant
				// format, as the expiration date and notifies Licensing.
				if (e.Message.Equals("Account Expired"))
				{
					ConfigInfo.ExpirationDate = DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo);
					Licensing.LicenseUpdated();
				}
			}

			Connect.SyncForm.RetrieveComplete();
		}

        /// <summary>
        /// Gets the next subscription to process, and increments the index
        /// </summary>
        /// <returns>the next subscription to process, or null</returns>
        protected Subscription GetNextSubscription(ref int siteIndex)
        {
            // Checked before taking the lock, so after a cancel each worker stops at its next
            // call. The subscription a worker is already processing still runs to the end.
            if (cancel)
            {
                return null;
            }

            // The lock makes reading and advancing the index a single step, so no two workers get
            // the same subscription. siteIndex carries the position back for the sync form row.
            lock (this)
            {
                if (nextSubscriptionIndex >= sites.Length)
                {
                    return null;
                }


                Subscription returnMe = sites[nextSubscriptionIndex];
                siteIndex = nextSubscriptionIndex;
                nextSubscriptionIndex++;
                return returnMe;
            }
        }


        /// <summary>
        /// Worker thread body that takes subscriptions until GetNextSubscription returns null. An
        /// exception ends only this worker, and the others keep draining the list. The error box is
        /// suppressed during shutdown, and the per-thread extension manager is disposed in every
        /// case.
        /// </summary>
        protected void ProcessSubscriptionProc()
		{
			ExtensionManager extManager = null;
			try
			{
                Logger.Log(Logger.Level.INFO, 
                    "NewsProcessor.{0} starting", 
                    Thread.CurrentThread.Name);

				// Create an extension manager, which will be disposed
				// when this thread is shut down.

				if (ExtensionManager.ExtensionsLoaded())
				{
					extManager = new ExtensionManager();
				}

				int siteIndex = 0;
				Subscription s = GetNextSubscription(ref siteIndex);
				while (s != null)
				{
					ProcessSubscription(s, siteIndex, extManager);
					s = GetNextSubscription(ref siteIndex);
                }
                Logger.Log(Logger.Level.INFO,
                    "NewsProcessor.{0} finished",
                    Thread.CurrentThread.Name);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Level.ERROR, "ProcessSubscription threw exception", e);
                if (!shutdown)
                {
                    MsgBox("ExceptionMethodName", "ProcessSiteProc", (ConfigInfo.DebugMode?(e.Message + "\r\n\r\n" + e.StackTrace):e.Message));
                }
			}
			finally
			{
				if (extManager != null)
				{
					extManager.Dispose();
				}

			}
		}

        /// <summary>
        /// Processes one feed end to end and records its outcome in sync form row siteIndex. Items
        /// are collected in postItem and handed to AddItems in a single call. Temp attachment
        /// folders are deleted afterwards. Whatever count numNewItems reached is added to the run
        /// total, even when the feed fails.
        /// </summary>
        protected void ProcessSubscription(Subscription s, int siteIndex, ExtensionManager extManager)
		{
			Logger.Log(Logger.Level.INFO, "NewsProcessor.{0} starting", Thread.CurrentThread.Name);
			Connect.SyncForm.SetFeedDisposition(siteIndex, 
                _S("Retrieving"), false);
			string dispositionText = "";
			int numNewItems = 0;
			bool wasSet = false;
			ArrayList tempDirs = new ArrayList();

            Logger.Log(Logger.Level.INFO,
                "NewsProcessor.ProcessSubscription, site={0} syncToken = {1}",
                s.url, s.SyncToken);
            // Saved so that a failure can restore it. The catch below puts it back, leaving the
            // sync token as it was before this call.
            string oldSyncToken = s.SyncToken;
            try
            {
                // The updateRetrieveTime argument is true for every mode except Specific.
                bool updateRetrieveTime = (retrieveMode != RetrieveMode.Specific);
                XmlDocument subResult = news.RetrieveAndParseSubscription(s,
                    retrieveTime, ConfigInfo.ShowOldItems || forceDownloadOldItems,
                    forceDownload, true, this, updateRetrieveTime);

                // If a status redirect occurred, and we wanted to accept the redirect,
                // then update the feed location. Currently we do this
                // only for private feeds and preserve the old behavior for public feeds.
                RSSSubscription rssSub = s as RSSSubscription;
                // A redirect is accepted only for private RSS feeds, only when NeverRedirect is
                // off, and only after the user approves moving the subscription. Public feeds keep
                // their URL.
                if ((rssSub != null) && (rssSub.IsRedirected)
                    && !ConfigInfo.NeverRedirect
                    && (rssSub.IsPrivate)
                    && Connect.SyncForm.OKToMoveSubscription(rssSub.title,
                       rssSub.url, rssSub.RedirectURL, rssSub.RedirectingServer))
                {
                    rssSub.AcceptRedirect();
                }


				// subResult has a channel root with link, title and author, plus item children
				// that each carry the elements read below. If an element is missing,
				// SelectSingleNode returns null and the InnerText read throws, so the whole feed
				// is marked Failed.
				if (subResult!=null && !shutdown)
				{
				    XmlNode channelNode = subResult.DocumentElement;
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(subResult.NameTable);
                    // Namespaces from the column mappings let the custom-field XPaths below use
                    // prefixes.
                    foreach (ParsingNamespace ns in parseNamespaces)
                    {
                        nsmgr.AddNamespace(ns.Prefix, ns.NamespaceURI);
                    }
                    
				    string feedLink = channelNode.SelectSingleNode("/channel/link").InnerText;

					string feedName = channelNode.SelectSingleNode("/channel/title").InnerText.Trim();
					string feedAuthor = channelNode.SelectSingleNode("/channel/author").InnerText.Trim();
				
					XmlNodeList newPosts = channelNode.SelectNodes("/channel/item");
				
					numNewItems = 0;
					
					PostItemInfo []postItem = new PostItemInfo[newPosts.Count];
					int items =0;

					DateTime dt = DateTime.Now;

                    Logger.Log(Logger.Level.INFO,
                        "GarbeBex.NewsProcessor.ProcessSubscription: "
                        + newPosts.Count 
                        + " items found");

					// Go through the posts from the last to the first
					for (int i=newPosts.Count-1; i>=0; i--)
					{
						// Items are walked from last to first, so postItem holds them in reverse
						// document order. dt starts at now, grows by 1 ms per item, and serves as
						// the date of any item whose date cannot be parsed. With three undated
						// items, the last gets now, the middle now+1ms and the first now+2ms, so
						// the first item in the feed is the newest.
						XmlNode oneItem = newPosts[i];

						XmlNode postLinkNode = oneItem.SelectSingleNode("link");
						string postLink = postLinkNode.InnerText;

                        string postTitle = oneItem.SelectSingleNode("title").InnerText;

						XmlNode postDescriptionNode = oneItem.SelectSingleNode("description");
						string postDescription = postDescriptionNode.InnerText;
						string postCommentLink = oneItem.SelectSingleNode("commentlink").InnerText;
						
						string postAuthor = oneItem.SelectSingleNode("author").InnerText.Trim();

                        string postCategories = oneItem.SelectSingleNode("categories").InnerText;
	
						string baseUri = oneItem.SelectSingleNode("baseUri").InnerText;
						string id = oneItem.SelectSingleNode("id").InnerText;
						bool isRead = Convert.ToBoolean(oneItem.SelectSingleNode("isRead").InnerText);
						string transformPath = oneItem.SelectSingleNode("transformPath").InnerText;
						
						DateTime pubDate = dt;
						dt = dt.AddMilliseconds(1);
						try
						{
							// build the item's esitmated publish date
							string pubXml = oneItem.SelectSingleNode("date").InnerText;
							
							// A missing date node or an unparsable value throws here and is
							// ignored, so the item keeps the fallback date from dt.
							pubDate = ParseDateTime(pubXml);
						}
						catch (Exception)
						{
						}

						// The node is updated too, because the XSL transform in BuildItem reads
						// the item node rather than these strings.
						if (postLink.Length == 0)
						{
							// If we don't have a link, we default back to the
							// feed's link.
							postLinkNode.InnerText = feedLink;
							postLink = feedLink;
						}

						// convert author XML field to an email address
						string fromAddr = null;
						// GetEmailAddress strips the address out of postAuthor by reference. For
						// the feed author a local copy is passed, so feedAuthor stays unchanged
						// for later items.
						if (postAuthor.Length > 0)
						{
							fromAddr = GetEmailAddress(ref postAuthor);
						}
						else
						{
							string author = feedAuthor;
							fromAddr = GetEmailAddress(ref author);
						}
					
						// fix relative links into absolute links

						if (baseUri.Length == 0)
						{
							// Relative links resolve against the item's base URI, or against its
							// own link when it has none.
							baseUri = postLink;
						}

						postDescription = FixRelativeLinks(baseUri, postDescription);
					
					
						// Fix up anything that has a hyperlink without alt or title
						// tag.  We add the href as the alt/title tag for each
						// area without one.
						Regex linkRe = new Regex("(?<start><a.+?href=['\"](?<href>[^'^\"]*)['\"][^>]*)(?<end>>)",
													RegexOptions.IgnoreCase | RegexOptions.Singleline);
						// Adds a title holding the href to each anchor tag that lacks an alt or
						// title attribute (see LinkMatchEvaluator).
						postDescription = linkRe.Replace(postDescription, new MatchEvaluator(LinkMatchEvaluator));

					
 						// If we downloaded any attachments, need to process their nodes into the description.
 						// The normal pattern is to add a reference to a local file in the message body.
 						ArrayList localAttachments = new ArrayList();

						// Inline attachments arrive as base64, and each is written to its own new
						// temp folder. Written folders are recorded in tempDirs for deletion after
						// the items are added. The filename may come back changed, for example to
						// temp.pdf, and the attachment uses the changed name. A failed write
						// returns an empty name and the attachment is dropped.
						XmlNodeList nodes = oneItem.SelectNodes("attachments/attachment");

						foreach (XmlNode node in nodes)
						{
                            string filename = node.SelectSingleNode("filename").InnerText.Trim();

                            string base64 = node.SelectSingleNode("base64data").InnerText;
							string tempDirName = WriteAttachmentToTempFile(base64, ref filename);
						
							if (tempDirName.Length > 0)
							{
								tempDirs.Add(tempDirName);
								PostItemAttachment attachment = new PostItemAttachment(tempDirName + filename, filename);
								localAttachments.Add(attachment);
							}
						}

						// now find any attachment references
                        string attachmentString = "";
						// Referenced attachments are downloaded to temp folders when the
						// subscription downloads attachments, and otherwise listed as links. Each
						// listed reference gets its own block of heading, link and configuration
						// hint, appended to the description.
						nodes = oneItem.SelectNodes("attachments/attachmentref");
						foreach (XmlNode node in nodes)
						{
                            // add the heading
                            if (!s.DownloadAttachments)
                            {
                                attachmentString += "<p><hr></p><p>" + _S("Attachments") + "</p><p>";
                            }

                            string filename = node.SelectSingleNode("filename").InnerText.Trim();
                            string url = node.SelectSingleNode("url").InnerText;
                            
                            if (s.DownloadAttachments)
                            {
                                string tempDirName = DownloadAttachmentRef(s, url, filename);
                                if (tempDirName.Length > 0)
                                {
                                    tempDirs.Add(tempDirName);
                                    PostItemAttachment attachment = new PostItemAttachment(tempDirName + filename, filename);
                                    localAttachments.Add(attachment);
                                }
                            }
                            else
                            {
                                attachmentString += string.Format("<a href=\"{0}\">{0}</a><br>", url);
                            }
                            if (!s.DownloadAttachments)
                            {
                                attachmentString += "</p><p>" + _S("ConfigDownload") + "</p>";
                            }
						}

						postDescription += attachmentString;

						// Load any custom fields

						ArrayList customFieldList = new ArrayList();
						// Each configured field whose XPath matches this item adds one custom
						// field. Fields that match nothing are skipped.
						if (customFields != null)
						{
							foreach (PostItemCustomFieldInternal ncf in customFields)
							{
                                XmlNode newNode = oneItem.SelectSingleNode(ncf.Xpath, nsmgr);
								if (newNode != null)
								{
									PostItemCustomField postCF = ncf.GetNewCustomField(newNode.InnerText);
									customFieldList.Add(postCF);
								}
							}
						}



						// build the item's transform path
						if (transformPath.Length == 0)
						{
                            // The item's own transform path wins and is made absolute against the
                            // render stylesheet folder. Otherwise the subscription's stylesheet or
                            // the default one is used.
                            transformPath = GetTransformPathForSubscription(s);
						}	
                        else
                        {
                            transformPath = GetRootedTransformPath(transformPath);
                        }


						// Build the item's conversation
						string conversation = null;
                        // Only newsgroup items get a conversation key, taken from the subject with
                        // one reply prefix removed.
                        if (s.IsNNTPSubscription())
						{
							conversation = GetConversation(postTitle);
						}

						// Writing the processed text back into the node is required.
						// GetDescriptionFromXslTransform reads this node both as transform input
						// and for the $ng:description$ substitution.
						postDescriptionNode.InnerText = postDescription;

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("GarbeBex.NewsProcessor.ProcessSubscription: building item {0} for Outlook", s.url);
                        }
                        postItem[items++] = BuildItem(oneItem, nsmgr, transformPath, 
							postTitle, postLink, 
							postDescription, postCommentLink, feedName, pubDate, postAuthor, 
							postCategories, fromAddr, id, conversation, isRead, extManager,
							localAttachments, customFieldList);


						numNewItems++;
					}

                    Logger.Log(Logger.Level.INFO, 
                        "GarbeBex.NewsProcessor.ProcessSubscription: adding " 
                        + numNewItems + " items to Outlook");
					// A count of 1 gives the singular text, while 0 or 5 give the plural text with
					// the count.
					dispositionText = (numNewItems == 1) ? _S("NewPosts1")
						: _S("NewPostsMany", numNewItems);

					// A feed with an empty title is named from its Id before its folder name is
					// computed.
					if (s.title == "")
                    {
                        s.title = _S("UnknownFeedTitle", s.Id);
					}

                    // AddItems returns the folder entry ID, which is stored back on the
                    // subscription. AddItems also sets the row text itself, so wasSet skips the
                    // final SetFeedDisposition.
                    s.LocalFolderEID = Connect.SyncForm.AddItems(s.GetFolderName(), s.LocalFolderEID,
						postItem, extManager, siteIndex, dispositionText, s.Id, s.AutoFolderName);
					wasSet = true;
				}  // End if (subResult != null)

                // A subscription whose status is Gone after retrieval is removed from the manager.
                if (s.status == Subscription.State.Gone)
                {
                    news.Remove(s);
                }
			}
			catch (Exception e) 
			{
                // A failure restores the sync token and marks the subscription Failed, and the row
                // shows the error text.
                s.SyncToken = oldSyncToken;
                s.status = Subscription.State.Failed;

                Logger.Log(Logger.Level.ERROR, "Exception in NewsProcessor.ProcessSubscription: {0}", e.ToString());
                if (ConfigInfo.DebugMode)
					dispositionText = "Error: " + e.Message + " / " + e.StackTrace;
                else
                    dispositionText = _S("Error", e.Message);
			}

			// Delete the temp files
			try
			{
				// Runs after AddItems, so attachment files are needed only until the items are
				// added. The recursive delete removes each folder together with its file.
				foreach (string oneTemp in tempDirs)
				{
					Directory.Delete(oneTemp, true);
				}
			}
			catch (Exception e) 
			{
				Logger.Log(Logger.Level.ERROR, "Exception in NewsProcessor.ProcessSubscription: {0}", e.ToString());
				if (ConfigInfo.DebugMode)
					MessageBox.Show("Error deleting temp directory: " + e.Message + "\r\n" + e.StackTrace);
			}


			// After everything's done, update the disposition text
			if (wasSet == false) 
			{
				// Reached when AddItems was not called, as after an error or during shutdown. An
				// empty text becomes the count text.
				if (dispositionText.Length == 0)
				{
					dispositionText = (numNewItems == 1) ? _S("NewPosts1")
						: _S("NewPostsMany", numNewItems);
				}
				Connect.SyncForm.SetFeedDisposition(siteIndex, dispositionText, true);
			}


			lock(numNewPostsLock)
			{
				numNewPosts += numNewItems;
			}
			Logger.Log(Logger.Level.INFO, "NewsProcessor.{0} complete", Thread.CurrentThread.Name);
		}

		/// <summary>
		/// Trims the subject and removes one leading re: or aw:, in any letter case. "Re: Hello"
		/// gives "Hello", "RE:" alone gives "", and "Re: Re: x" keeps "Re: x".
		/// </summary>
		private string GetConversation(string subject)
		{
			string conversation = subject.Trim();
			string lowerSubject = conversation.ToLower();

			if (lowerSubject.StartsWith("re:") || lowerSubject.StartsWith("aw:"))
			{
				// Strip off the prefix
				if (conversation.Length > 3)
				{
					conversation = conversation.Substring(3);
				}
				else
				{
					conversation = "";
				}
			}
			conversation = conversation.Trim();

			return conversation;
		}

		/// <summary>
		/// Builds a new unique folder path under the temp folder: the temp path, then NG, then a
		/// 32-digit GUID. The path always ends in a backslash so a file name can be appended. The
		/// folder is not created here.
		/// </summary>
		private string GetTempDirName()
		{
			string tempDirName = Path.GetTempPath();
			if (!tempDirName.EndsWith("\\"))
				tempDirName += "\\";
			tempDirName += "NG\\";
            tempDirName += Guid.NewGuid().ToString("N");
			tempDirName += "\\";

			return tempDirName;
		}

		/// <summary>
		/// Decodes base64Data into a file named filename inside a new temp folder and returns that
		/// folder. It returns an empty string on any failure, including invalid base64. If the name
		/// resolves outside the folder or cannot be used, it becomes temp plus the original
		/// extension (report.pdf becomes temp.pdf), and the ref parameter carries the new name back
		/// to the caller.
		/// </summary>
		private string WriteAttachmentToTempFile(string base64Data, ref string filename)
		{
			try
			{
				byte[] attachBytes = Convert.FromBase64String(base64Data);
				string tempDirName = GetTempDirName();
				string returnMe = tempDirName;
				
				Directory.CreateDirectory(tempDirName);
				tempDirName += filename;
				
				// If any problems occur creating the file
				// we use an alternative filename.
				
				Stream filestream = null;
				try
				{
					// A name that resolves outside the new folder, for example through ..\ parts,
					// is treated like an unusable name and goes to the fallback.
					if (!IsPathInDirectory(returnMe, tempDirName))
					{
						throw new ArgumentException("Attachment file name points outside its folder: " + filename);
					}
				    filestream = new FileStream(tempDirName, FileMode.Create);
				}
				catch (ArgumentException)
				{
					//Problem creating our file - probably a really long filename.
					string ending = "";
					// Without a dot in the name, the fallback name is just temp.
					int extloc = filename.LastIndexOf(".");
					if (extloc >= 0)
					{
						ending = filename.Substring(extloc);
					}
					filename = "temp" + ending;

					tempDirName = returnMe + filename;

					if (!IsPathInDirectory(returnMe, tempDirName))
					{
						throw new ArgumentException("Attachment file name points outside its folder: " + filename);
					}
				    filestream = new FileStream(tempDirName, FileMode.Create);

				}
				filestream.Write(attachBytes, 0, attachBytes.Length);
				filestream.Flush();
				filestream.Close();

				return returnMe;
			}
			catch (Exception e) 
			{
                Logger.Log(Logger.Level.ERROR, "Exception in NewsProcessor.WriteAttachmentToTempFile: {0}", e.ToString());
				if (ConfigInfo.DebugMode)
					MessageBox.Show("Error saving attachments: " + e.Message + "\r\n" + e.StackTrace);
				
				return "";
			}
		}

		/// <summary>
		/// Both paths are made full first, so .. segments are resolved before the case-insensitive
		/// prefix comparison.
		/// </summary>
		private static bool IsPathInDirectory(string dir, string path)
		{
			string fullDir = Path.GetFullPath(dir);
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
		}

		// No instance of class FixRelativeLink is used because of thread issues
		private string FixRelativeLinks(string baseUri, string html)
		{
			FixRelativeLinkObj flo = new FixRelativeLinkObj();
			return flo.FixLinks(baseUri, html);
		}

		/// <summary>
		/// Returns the first e-mail address found in s, or null with s unchanged. On a match, the
		/// address is removed from s together with an optional mailto: and one surrounding bracket,
		/// and s is trimmed of spaces and quotes. A leftover name wrapped in parentheses loses
		/// them, so an author written as address (name) leaves just name.
		/// </summary>
		private string GetEmailAddress (ref string s)
		{
			string addr;
			Regex re = new Regex("[\\(\\<\\[]?(mailto:)?(?<email>\\w+([-+.]\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*)[\\)\\>\\]]?");
					  
			Match match = re.Match(s);
			if (match.Success)
			{
				addr = match.Groups["email"].Value;

				int index = s.IndexOf(match.Value);
					
				s = s.Remove(index, match.Value.Length).Trim();
				s = s.TrimStart( new char[] {'"', '\''} );
				s = s.TrimEnd( new char[] {'"', '\''} );
				
				// trim author again in cases like "(your name)"
				re = new Regex("^\\((?<author>[^\\)]+)\\)$");
				match = re.Match(s);
				if (match.Success)
				{
					s = match.Groups["author"].Value;
				}
				return addr;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// A North American zone abbreviation is replaced by GMT, and its offset is added after
		/// parsing. "10:27:00 PDT" parses as 10:27 GMT and becomes 17:27 GMT after 7 hours are
		/// added, which is the same instant. Only the first abbreviation matched in this order is
		/// handled. Because of the zone designator, DateTime.Parse returns the result in local
		/// time.
		/// </summary>
		private DateTime ParseDateTime(string str)
		{
			int xmitTZOffset = 0;
			string s = str.Trim();

			if (s.IndexOf("PST") >= 0)
			{
				s = s.Replace("PST", "GMT");
				xmitTZOffset = 8;
			}
			else if (s.IndexOf("PDT") >= 0)
			{
				s = s.Replace("PDT", "GMT");
				xmitTZOffset = 7;
			}
			else if (s.IndexOf("MST") >= 0)
			{
				s = s.Replace("MST", "GMT");
				xmitTZOffset = 7;
			}
			else if (s.IndexOf("MDT") >= 0)
			{
				s = s.Replace("MDT", "GMT");
				xmitTZOffset = 6;
			}
			else if (s.IndexOf("CST") >= 0)
			{
				s = s.Replace("CST", "GMT");
				xmitTZOffset = 6;
			}
			else if (s.IndexOf("CDT") >= 0)
			{
				s = s.Replace("CDT", "GMT");
				xmitTZOffset = 5;
			}
			else if (s.IndexOf("EST") >= 0)
			{
				s = s.Replace("EST", "GMT");
				xmitTZOffset = 5;
			}
			else if (s.IndexOf("EDT") >= 0)
			{
				s = s.Replace("EDT", "GMT");
				xmitTZOffset = 4;
			}


			//succeeds on formats like "Thu, 4 Jul 2002 10:27:00 GMT"
			//succeeds on formats like "Thu, 4 Jul 2002 10:27:00 -0000"
			//succeeds on formats like "30 Jun 2002 12:00:00 GMT "

			try
			{
				DateTime res = DateTime.Parse(s, CultureInfo.InvariantCulture);
			    res = res.AddHours(xmitTZOffset);
				return res;
			}
			catch (System.Exception )
			{
				// If parsing fails, the original trimmed string is tried against these explicit
				// formats, which expect a numeric zzz offset. A failure here throws to the caller,
				// which keeps its fallback date.
				string[] formatStrings = {"ddd, d MMM yyyy HH:mm:ss zzz","d MMM yyyy HH:mm:ss zzz",
											 "ddd, d MMM yyyy HH:mm zzz","d MMM yyyy HH:mm zzz"};
				return DateTime.ParseExact(str.Trim(),formatStrings,CultureInfo.InvariantCulture,DateTimeStyles.None);
			}
		}

		/// <summary>
		/// Turns one processed item into a PostItemInfo. It builds a plain-text title, an
		/// HTML-decoded feed name and a description rendered by the item's stylesheet. The
		/// attachment and custom-field arrays become null when empty. An extension manager, if
		/// present, may change the PostInfo fields, decides whether the item is created, and
		/// returns a request value passed on to PostItemInfo. The entry ID of any stored post with
		/// this id is looked up last.
		/// </summary>
		private PostItemInfo BuildItem(XmlNode itemNode, XmlNamespaceManager nsmgr, string transformPath,
												string postTitle, string postLink, 
					string postDescription, string postCommentLink, string feedName,
					DateTime pubDate, string postAuthor, 
                    string postCategories, string fromAddr, string id, string conversation,
					bool isRead,
					ExtensionManager extManager,
					ArrayList attachments, ArrayList theCustomFields)
		{
			// We remove any HTML from the title as obtain it from the first text fragment
			// In some cases we use the description and remove the HTMl from it

            string title = postTitle;

            if (title.Length > 0)
            {
                // Removes tags only where < is followed by a non-space, so text such as a < b
                // survives.
                Regex removeLt = new Regex("<[^ ][^>]*>");
                title = removeLt.Replace(title, "");
            }

            if (title.Length == 0)
            {
                // An empty title is built from the description: line breaks and tags are turned
                // into plain text. Text over 80 characters is cut at the last space within the
                // first 80 and ends in an ellipsis. For a 100-character text whose last space in
                // the first 80 is at index 75, the title is those 75 characters plus ...
                Regex removeBRs = new Regex("<br>", RegexOptions.IgnoreCase);
                title = removeBRs.Replace(postDescription, " ");

                Regex removeLts = new Regex("<[^>]*>");
                title = removeLts.Replace(title, "");

                title = title.Replace("&nbsp;", " ");
                title = title.Replace("\r", " ");
                title = title.Replace("\n", " ");

                if (title.Length > 80)
                {
                    title = title.Substring(0, 80);
                    int lastSpace = title.LastIndexOf(' ');
                    if (lastSpace > 0)
                    {
                        title = title.Substring(0, lastSpace);
                    }
                    title = title + "...";
                }

                title = title.Trim();
            }
            else
            {
                title = title.Replace("\r", " ");
                title = title.Replace("\n", " ");
            }

			if (postAuthor.Length > 0)
			{
				Regex removeLts = new Regex("<[^>]*>");
				postAuthor = removeLts.Replace(postAuthor, "");
			}

            // Decoding runs after tag removal, so escaped markup such as &lt;b&gt; ends up as
            // literal text instead of being stripped.
            title = HttpUtility.HtmlDecode(title);

            string feedTitle = feedName;
            if (feedTitle != null) 
            {
                feedTitle = HttpUtility.HtmlDecode(feedTitle).Trim();
            }


            string description = GetDescriptionFromXslTransform(itemNode, transformPath, postLink);

			// set attachment array
            PostItemAttachment[] attachmentArray;
            if (attachments.Count > 0)
			{
                attachmentArray = (PostItemAttachment[])attachments.ToArray(typeof(PostItemAttachment));
			}
            else
            {
                attachmentArray = null;
            }

			// set custom field array
			PostItemCustomField[] customFieldArray;
			
			if (theCustomFields.Count > 0)
			{
				customFieldArray = (PostItemCustomField[])theCustomFields.ToArray(typeof(PostItemCustomField));
			}
			else
			{
				customFieldArray = null;
			}

			bool createItem = true;
			int extensionRequest = 0;
			NGExtension.PostInfo postInfo = new NGExtension.PostInfo();
			postInfo.Title = title;
			postInfo.Description = description;
			
			postInfo.FeedName = feedTitle; 
			postInfo.pubDate = pubDate; 
			postInfo.Author = postAuthor; 
            postInfo.Categories = postCategories;
			postInfo.FromAddr = fromAddr;
			postInfo.PostLink = postLink;

			if (extManager != null)
			{
                // Extensions receive the item's originalItem child, or null when the item has
                // none.
                XmlNode originalItem = itemNode.SelectSingleNode("originalItem");
				extensionRequest = extManager.PreProcessItem(postInfo, originalItem, out createItem);
			}

			// create the item
            PostItemInfo postItemInfo = new PostItemInfo(postInfo.Title, postInfo.Description,
				postInfo.FeedName, postInfo.pubDate, postInfo.Author, postInfo.Categories,
				postInfo.FromAddr, conversation, extensionRequest, postInfo.PostLink, id, createItem, isRead,
				attachmentArray, customFieldArray);

			postItemInfo.EntryID = news.GetEntryIdForPostId(id);
	
			// build a PostItem and return it
			return postItemInfo;
		}

        /// <summary>
        /// Copies the item into a new document, appends an encodedlink element holding the
        /// URL-encoded link for the stylesheet, and runs the transform. Output up to and including
        /// the first ?&gt; is dropped when text follows it. $ng:description$ is then replaced by
        /// the description node's text and $ng:installpath$ by the assembly folder.
        /// </summary>
        private string GetDescriptionFromXslTransform(XmlNode itemNode, string transformPath, string link)
        {
            XmlNode descNode = itemNode.SelectSingleNode("description");
            string origDesc = descNode.InnerText;

            string encLinkStr = HttpUtility.UrlEncode(link);
            
            XmlDocument xd = new XmlDocument();
            XmlNode theItem = xd.ImportNode(itemNode, true);
            xd.AppendChild(theItem);

            XmlNode encodedLink = xd.CreateElement("encodedlink");
            encodedLink.InnerText = encLinkStr;

            theItem.AppendChild(encodedLink);

            XslTransform xt = this.GetTransform(transformPath);

            StringWriter sw = new StringWriter();
            xt.Transform(theItem, null, sw);
            string returnMe = sw.ToString();
            sw.Close();

            int xmlprolog = returnMe.IndexOf("?>");
            if (xmlprolog >= 0 && returnMe.Length > (xmlprolog + 2))
            {
                returnMe = returnMe.Substring(xmlprolog + 2);
            }

            // We now do the GarbeBex types of transforms. If we want to specify any
            // add'l transform, we can define them here as well by finding transforms
            // with $ng: in them.
            string result = returnMe.Replace("$ng:description$", origDesc);
            result = result.Replace("$ng:installpath$", NGUtils.GetAssemblyDir());

            return result;
        }

        /// <summary>
        /// Uses the subscription's render transform path, or the configured default when that path
        /// is empty or s is null. The result is made absolute.
        /// </summary>
        protected string GetTransformPathForSubscription(Subscription s)
        {
            // figure out the transformPath based on the props for this item
            string transformPath = "";

            if (s != null) transformPath = s.RenderTransformPath;
            
            // fall back to the default for this subscription manager
            if (transformPath.Length == 0)
            {
                transformPath = defaultStylesheet;
            }

            return GetRootedTransformPath(transformPath);
        }

        /// <summary>
        /// Finds a rooted renderTransformPath for the given renderTransformPath.  If
        /// not rooted, we assume the file is in the render stylesheets directory.
        /// </summary>
        /// <returns></returns>
        protected string GetRootedTransformPath(string path)
        {
            
            string returnMe = path;
            if (!Path.IsPathRooted(returnMe))
            {
                string renderStylesheetsDir = NGUtils.GetRenderStylesheetDir();
                returnMe = Path.Combine(renderStylesheetsDir, returnMe);
            }
            return returnMe;
        }

        /// <summary>
        /// If the requested stylesheet cannot be loaded, the default stylesheet is loaded instead.
        /// If that also fails, the exception reaches ProcessSubscription and the feed is marked
        /// Failed.
        /// </summary>
        protected XslTransform GetTransform(string transformPath)
        {
            try
            {
                return TransformCache.GetTransform(transformPath);
            }
            catch (Exception)
            {
                // We'd have an issue if we got an exception above, so go to the
                // default and return it.
                string newTransformPath = GetTransformPathForSubscription(null);
                return TransformCache.GetTransform(newTransformPath);
            }
        }


		/// <summary>
		/// Adds a title attribute holding the href when the tag text contains neither " alt=" nor "
		/// title=". For example, &lt;a href="x.htm"&gt; becomes &lt;a href="x.htm"
		/// title="x.htm"&gt;. The check is a plain substring test on the tag text.
		/// </summary>
		public string LinkMatchEvaluator(Match match)
		{
			string prefix = match.Groups["start"].Value;
			string href = match.Groups["href"].Value;
			string suffix = match.Groups["end"].Value; // Should always be ">"

			if (prefix.ToLower().IndexOf(" alt=") < 0 && prefix.ToLower().IndexOf(" title=") < 0)
			{
				return prefix + " title=\"" + href + "\"" + suffix;
			}
			else
			{
				return match.Value;
			}
		}

		/// <summary>
		/// Fills the shared customFields and parseNamespaces from the stored column mappings.
		/// RetrieveNews calls it once per run, before the workers start.
		/// </summary>
		protected void LoadCustomFieldMappings()
		{
			ColMappingInfo colMapping = new ColMappingInfo();
            colMapping.LoadMappings();

			parseNamespaces = colMapping.GetAllNamespaces();
			customFields = colMapping.GetAllCustomFields();
		}

		/// <summary>
		/// Downloads url into a new temp folder under filename and returns the folder. It returns
		/// an empty string when the name resolves outside that folder or the download reports
		/// failure. The folder is created only after the name check passes.
		/// </summary>
		protected string DownloadAttachmentRef(Subscription s, string url, string filename)
		{
			string tempDirName = GetTempDirName();
            string filePath = tempDirName + filename;
            if (!IsPathInDirectory(tempDirName, filePath))
            {
                return "";
            }
			Directory.CreateDirectory(tempDirName);

            bool worked = news.DownloadUrlToFile(s, url, filePath);
            if (worked)
            {
                return tempDirName;
            }

			return "";
		}

        /// <summary>
        /// Set by LoadCustomFieldMappings and only read by worker threads afterwards. A null
        /// customFields skips custom fields.
        /// </summary>
        private PostItemCustomFieldInternal[] customFields = null;
        private ParsingNamespace[] parseNamespaces = null;
	}
}
