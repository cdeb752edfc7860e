using System;
using System.Xml;
using System.Net;
using System.Web;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using GarbeBex.Util;
using GarbeBex.Syndication;

namespace GarbeBex.Aggregator
{
	/// <summary>
	/// A subscription to a feed in RSS, RDF, or Atom format
	/// </summary>
	public class RSSSubscription : Subscription
	{
        /// <summary>
        /// Constructor
        /// </summary>
		public RSSSubscription()
        {
            lastItemMD5_ = "";
            lastItemGuid_ = "";
            redirectUrl_ = "";
		}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uri">The URL for the newly constructed subscription</param>
        internal RSSSubscription( string uri ) : base( uri )
        {
            lastItemMD5_ = "";
            lastItemGuid_ = "";
            redirectUrl_ = "";
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uri">The URL for the newly constructed subscription</param>
        /// <param name="credentialMode">The way in which credentials will be presented to the server when the subscription changes</param>
        /// <param name="username">The username that will be presented (if necessary)</param>
        /// <param name="password">The password that will be presented (if necessary)</param>
        /// <param name="domain">The domain that will be presented (if necessary)</param>
        internal RSSSubscription( string uri, CredentialMode credentialMode, string username, string password, string domain ) : base( uri, credentialMode, username, password, domain )
        {
            redirectUrl_ = "";
        }

        #region PUBLIC INTERFACE

        /// <summary>
        /// Indicates that the user has acknowledged the redirection of this subscription and wishes to make the change.
        /// </summary>
        public void AcceptRedirect()
        {
            // Adopting the redirect target clears it, so IsRedirected turns false until the next
            // download records a new one.
            url = redirectUrl_;
            redirectUrl_ = "";
        }


        /// <summary>
        /// The URL to which this subscription has been redirected.
        /// </summary>
        public string RedirectURL
        {
            get{ return redirectUrl_; }
        }

        /// <summary>
        /// The server that issued the redirect for this subscription.
        /// </summary>
        public string RedirectingServer
        {
            get{ return redirectServer_; }
        }

        /// <summary>
        /// Indicates whether or not this subscription has been redirected.
        /// </summary>
        public bool IsRedirected
        {
            // Redirected only when a redirect target was recorded and it differs from the current
            // URL; an empty target always means not redirected.
            get{ return( redirectUrl_ != "" && redirectUrl_ != url ); }
        }
        #endregion
		
		#region OVERRIDES
		
		/// <summary>
		/// Resolution runs in two phases: first the URL is parsed as a feed, and only when parsing
		/// throws is it fetched as a web page whose feed links are tried in turn.
		/// </summary>
		protected override void ResolveSubscription()
		{
			// first, see if this is a valid feed at all

			// now we'll try to download the feed to see if it's valid
			bool needsDiscovery = false;

			Stream stream = null;
			try
			{
				// A forced download with no caching, so the check never reuses a cached copy.
				stream = Go(false, true);
				try
				{
					// try to parse the feed directly
					ParseAndPullInfo(stream);
				}
				catch( Exception )
				{
					// if it fails, then we should attempt to autodiscover
					needsDiscovery = true;
				}
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
					stream.Dispose();
				}
			}

			// Direct parsing failed, so autodiscovery is needed.
			if (needsDiscovery)
			{
				// first, see if the response is a redirect
				WebResponse response = null;
				bool redirected = false;
				int redirectCount = 0;
				string location = url;
				do
				{
					redirected = false;

					// create a request, but don't allow it to redirect
					HttpWebRequest rq = (HttpWebRequest) AggregatorRequest.CreateRequest(location, GetCredentials(), false);
					rq.AllowAutoRedirect = false;

					// issue the request, returning the response
					response = rq.GetResponse();
					HttpWebResponse hw = (HttpWebResponse) response;

					// follow redirects ourselves, up to a limit
					if (hw.StatusCode == HttpStatusCode.Moved || hw.StatusCode == HttpStatusCode.Redirect || hw.StatusCode == HttpStatusCode.MultipleChoices || hw.StatusCode == HttpStatusCode.TemporaryRedirect)
					{
						// The Location header may be relative, so it is resolved against the URL
						// that produced it.
						location = new Uri(new Uri(location), hw.Headers["location"]).ToString();
						response.Close();
						response.Dispose();
						response = null;
						redirected = true;
						redirectCount++;
					}
				}
				while (redirected && redirectCount < 5);

				bool discovered = false;
				if (response != null)
				{
					// read the page so we can look for links to feeds
					Stream responseStream = response.GetResponseStream();
					StreamReader reader = new StreamReader(responseStream);
					string page = reader.ReadToEnd();
					reader.Close();
					responseStream.Close();
					response.Close();
					response.Dispose();

					// Candidate links are resolved against the final redirect location, where the
					// page was read.
					StringCollection candidates = AutoDiscovery.FindPotentialRSSFeeds(page, location);
					Uri baseUri = new Uri(location);
					foreach (string candidate in candidates)
					{
						Uri candidateUri = new Uri(baseUri, candidate);
						// url is overwritten per candidate, so after a failed discovery it holds
						// the last candidate tried rather than the original address.
						url = candidateUri.AbsoluteUri;
						try
						{
							stream = Go(false, true);
							ParseAndPullInfo(stream);
							discovered = true;
							// The first candidate that downloads and parses wins; later ones are
							// never tried.
							break;
						}
						catch( Exception )
						{
						}
						finally
						{
							if (stream != null)
							{
								stream.Close();
								stream.Dispose();
							}
						}
					}
				}
	            
				if (!discovered)
				{
					// Reached both when no candidate parsed and when the redirect limit left no
					// page to read.
					throw new Exception("Could not find a valid RSS or RDF file.");
				}
			}
		}


		/// <summary>
		/// Returns null whenever nothing new was downloaded (not modified, skipped synchronized
		/// subscription, or Gone); callers must handle a null stream.
		/// </summary>
		protected override Stream Go( bool addToCache, bool forceDownload )
		{
            Stream stream = null;

			try
			{
                SetStatus(State.Working);

				// we're checking to see if the file has been modified
				// it uses a cached local resource if there has been no mod,
				// else it pulls it and ensures it's a valid xml file

                stream = null;

				// track if a redirect has occurred
				string feedUrl = url;
				// Cleared before each download so a stale redirect is not reported;
				// HttpCacheManager.Download refills it through its out parameter.
				redirectUrl_ = "";

				// track the response status... if true, it means we didn't get a valid response
                bool noDownload = false;

				// determine how to download the subscription
				if( IsSynchronized == true )
				{
                    // if forceDownload == true then remove any sync token
                    if (forceDownload == true)
                    {
                    	// Dropping the sync token makes the synchronized download fetch everything
                    	// instead of only changes since the token.
                    	SyncToken = "";
                        
                    }

                	// we only check for changes in synchronized subscriptions if this subscription has been marked as unseen or if forceDownload == true
                	// this greatly reduces the the amount of bandwidth required to check for changes to synchronized subscriptions and
                	// will increase the speed of GarbeBex greatly when synchronization is enabled
                	if( forceDownload == true || Unseen == true )
                    {
						noDownload = HttpCacheManager.Download(new HttpCacheManager.CreateRequestDelegate(AggregatorRequest.CreateRequest), 
							  					  			    SyncUrl, GetCredentials(), 
									  		                    addToCache, forceDownload, 
									  				            out redirectUrl_, out redirectServer_, out stream);

                    }
                    else
                    {
                    	Logger.Info("Not downloading subscription to {0}; unseen {1}, forceDownload is {2}",url,Unseen,forceDownload);
                    	// Treated like an unchanged channel, so status still becomes Succeeded and
                    	// null is returned.
                    	noDownload = true;
                    }

                }
                else
                {
				    // now stream contains our xml file, validated
					noDownload = HttpCacheManager.Download(new HttpCacheManager.CreateRequestDelegate(AggregatorRequest.CreateRequest), 
						  					  			    feedUrl, GetCredentials(), 
									  		                addToCache, forceDownload, 
									  				        out redirectUrl_, out redirectServer_, out stream);
                }

				// pass our results to the rest of the program
				if( noDownload == true )
				{
					SetErrorMessage( "Channel has not changed since last read.");
				}

				SetStatus(State.Succeeded);
				if( noDownload == true )
				{
					return null;
				}

			}
			catch( WebException we )
			{
				HttpWebResponse hw = we.Response as HttpWebResponse;
				// A 304 surfacing as an exception is a success with nothing new, so it is not
				// rethrown.
				if( hw != null && hw.StatusCode == HttpStatusCode.NotModified )
				{
					SetErrorMessage( "Channel has not changed since last read.");
					SetStatus(State.Succeeded);

					// we gotta call .Close manually to avoid seeing a too many sockets open error :/
					hw.Close();
				}
				else if( hw != null && hw.StatusCode == HttpStatusCode.Gone )
				{
					// A 410 marks the feed permanently removed; the status is set but the
					// exception is swallowed.
					SetStatus(State.Gone);
					SetErrorMessage(we.Message );

					// we gotta call .Close manually to avoid seeing a too many sockets open error :/
					hw.Close();
				}
				else
				{
					SetStatus(State.Failed);
					SetErrorMessage(we.Message );

					// we gotta call .Close manually to avoid seeing a too many sockets open error :/
					if( hw != null )
					{
						hw.Close();
					}

					// Any other web failure is rethrown after the status and message are recorded.
					throw;
				}

				return null;
			}
			catch( Exception e )
			{
				SetStatus(State.Failed);
				SetErrorMessage( e.Message );

				throw;
			}

			return stream;
		}
		
		protected override void HandleAttribute( XmlReader reader, bool readLastReadInfo )
		{
			if (readLastReadInfo == true)
			{
				// Seen-item signatures are read back only when last-read information is requested.
				if( reader.Name == "lastItemMD5" )
				{
					lastItemMD5_ = reader.Value;
				}
				else if( reader.Name == "lastItemGuid" )
				{
					lastItemGuid_ = reader.Value;
				}
			}

			return;
		}

		protected override void WriteOPMLAttributes( XmlWriter writer )
		{
			writer.WriteAttributeString( "lastItemMD5", lastItemMD5_ );
			writer.WriteAttributeString( "lastItemGuid", lastItemGuid_ );

			return;
		}

		protected override void AppendOPMLAttributes( XmlNode n )
		{
			n.Attributes.Append( NewAttribute(n.OwnerDocument, "lastItemMD5", lastItemMD5_ ) );
			n.Attributes.Append( NewAttribute(n.OwnerDocument, "lastItemGuid", lastItemGuid_ ) );

			return;
		}
		#endregion

		#region PROTECTED METHODS

		/// <summary>
		/// Records each item's signature as most recent and reports whether it was unseen; the
		/// lists are most-recent-first so truncation keeps newest entries.
		/// </summary>
		protected override bool IsItemNew( RssItemInfo item )
		{
			bool itemIsNew = true;

			// get MD5 sigs
			string sig = item.GetSignature(md5_);
			// The content signature is always checked, even when the guid decides newness, so both
			// lists stay current.
			bool hasSig = itemMD5Sigs_.Contains(sig);

			// see if the current one is found...
			if (hasSig == true)
			{
				// found it  ... refrehs this guid and continue
				itemMD5Sigs_.Remove(sig);
				itemMD5Sigs_.Insert(0, sig);
			}
			else 
			{
				// if not... compute and check the pre-RFC2822-compliant signature
				string oldsig = item.GetOldSignature(md5_);
				hasSig = itemMD5Sigs_.Contains(oldsig);

				if (hasSig == true)
				{
					// found an old one, assume the client is using RFC2822-compliance
					itemMD5Sigs_.Remove(oldsig);
					// A match on the older signature form is replaced by the new form, migrating
					// stored signatures without reporting the item as new.
					itemMD5Sigs_.Insert(0, sig);
				}
			}

			// probably a new item, drop a guid into the list
			if( hasSig == false )
			{
				itemMD5Sigs_.Insert( 0, sig );
			}
		
			// check the guid signatures too...
			bool hasGuidSig = false;
			string gsig = item.GetGuidSignature( md5_);
			// Items without a guid give an empty guid signature, which is never stored and makes
			// the content signature decide.
			if (gsig.Length > 0 )
			{
				if (itemGuidSigs_.Contains(gsig) == true)
				{
					// found it  ... refrehs this guid and continue
					hasGuidSig = true;
					itemGuidSigs_.Remove(gsig);
					itemGuidSigs_.Insert(0, gsig);
				}
				else 
				{
					// if not... compute and check the pre-RFC2822-compliant signature
					string oldgsig = item.GetOldGuidSignature( md5_);
					if (oldgsig.Length > 0 && itemGuidSigs_.Contains(oldgsig) == true)
					{
						// found an old one, assume the client is using RFC2822-compliance
						hasGuidSig = true;
						itemGuidSigs_.Remove(oldgsig);
						itemGuidSigs_.Insert(0, gsig);
					}
				}

				// probably a new item, drop a guid into the list
				if (hasGuidSig == false)
				{
					itemGuidSigs_.Insert(0, gsig );
				}
			}
		
			// make the final determination
			if (UseGuid == true && gsig.Length > 0)
			{
				itemIsNew = (hasGuidSig == false);
			}
			else
			{
				itemIsNew = (hasSig == false);
			}

			// log this decision
			if (Logger.IsDebugEnabled )
			{
				Logger.Debug("GarbeBex.Aggregator.RSSSubscription: id {0} link {1} itemIsNew {2}", 
					item.Id, item.Link, itemIsNew );
			}

			// return the final decision about newness
			return itemIsNew;
		}

		/// <summary>
		/// Must run before IsItemNew, which relies on md5_ and both signature lists being created
		/// here.
		/// </summary>
		protected override void PrepareParse( bool checkMD5 )
		{
			if (checkMD5)
			{
				// create a new md5 signer
				md5_ = new MD5CryptoServiceProvider();

				// and parse the CSV into a dictionary
				itemMD5Sigs_ = ParseCSVIntoDictionary(lastItemMD5_);
				itemGuidSigs_ = ParseCSVIntoDictionary(lastItemGuid_);
			}
		}

		protected override void FinishParse( bool checkMD5, int numItemsInFeed )
		{
			// and if we're checking signatures
			if (checkMD5 == true)
			{
				// then we reconstruct our CSVs
				lastItemMD5_ = CollapseDictionaryKeysIntoCSV(itemMD5Sigs_, numItemsInFeed);
				lastItemGuid_ = CollapseDictionaryKeysIntoCSV(itemGuidSigs_, numItemsInFeed);

				// and clear the md5 signer
				md5_.Clear();
			}
		}
		#endregion

		#region PRIVATE METHODS
		/// <summary>
		/// Splits on commas and drops empty parts, so null, an empty string or ",," all give an
		/// empty list.
		/// </summary>
		private static ArrayList ParseCSVIntoDictionary(string csv)
		{
			ArrayList al = new ArrayList();
			if( csv != null )
			{
				string[] parts = csv.Split(',');
				for( int i=0; i < parts.Length; i++ )
				{
					if (parts[i].Length > 0)
					{
						al.Add(parts[i]);
					}
				}
			}

			return al;

		}

		private static string CollapseDictionaryKeysIntoCSV(ArrayList dictionary, int minItems )
		{
			// track whether we should be taking min items into account
			bool checkitems = (minItems > 0);

			// Keeps at most max(50, twice the feed size) newest signatures; a 40-item feed keeps
			// up to 80, a 10-item feed up to 50.
			int keepCount = Math.Min( dictionary.Count, Math.Max(50,minItems * 2));

			// pull out our sigs into a csv
			string result = "";
			bool first = true;
			for( int i = 0; i < keepCount; i++ )
			{
				string s = (string) dictionary[i];

				// With a positive item count, only entries ending in "=" are kept; a count of zero
				// or less keeps every entry.
				if (checkitems == false || s.EndsWith("=") == true )
				{
					if (first == false)
					{
						result += ",";
					}
					else
					{
						first = false;
					}

					result += s;
				}
			}
			
			return result;
		}

		#endregion
		
        #region MEMBERS
        private string lastItemMD5_;
        private string lastItemGuid_;
        private string redirectUrl_;
        private string redirectServer_;

        private ArrayList itemMD5Sigs_;			// a dictionary would be better...
        private ArrayList itemGuidSigs_;		// a dictionary would be better...
        private MD5 md5_;

		#endregion
	}
}
