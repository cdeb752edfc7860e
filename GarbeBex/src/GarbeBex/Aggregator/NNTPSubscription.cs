/*
 * Downloads a subscription's content through NntpManager.Download, choosing credentials from the
 * subscription's credential mode, and marks every instance private. A most-recent id links the
 * steps: HandleAttribute reads it from the subscription's OPML entry, Go sends it and stores the
 * returned value only when caching, and the two OPML writers save it back as nntpMostRecent.
 */
using System;
using System.Xml;
using System.IO;

namespace GarbeBex.Aggregator
{
	public class NNTPSubscription : Subscription
	{
		/// <summary>
		/// Stays -1 until an OPML attribute or a caching download sets it, and returns to -1 when
		/// the stored attribute cannot be parsed.
		/// </summary>
		private int nntpMostRecentId_ = -1;

		public NNTPSubscription()
		{
			IsPrivate = true;
		}

		internal NNTPSubscription(string uri) : base(uri) 
		{
			IsPrivate = true; 
		}

		internal NNTPSubscription(string uri, CredentialMode credentialMode, string username, string password, string domain)
			: base(uri, credentialMode, username, password, domain) 
		{
			IsPrivate = true;
		}

		protected override void ResolveSubscription()
		{
			// addToCache is false here, so the stored id is neither sent nor changed; the using
			// block disposes the stream once parsing ends.
			using (Stream stream = this.Go(false, true))
			{
				this.ParseAndPullInfo(stream);
			}
		}

		protected override Stream Go(bool addToCache, bool forceDownload)
		{
			try
			{
				SetStatus(State.Working);

				Stream stream = null;
				// Credentials remain empty strings for any mode other than NORLAZA or Custom.
				string un = "";
				string pw = "";
				if (SubscriptionCredentialMode == CredentialMode.NORLAZA)
				{
					un = ConfigInfo.NORLAZAUsername;
					pw = ConfigInfo.NORLAZAPassword;
				}
				else if (SubscriptionCredentialMode == CredentialMode.Custom)
				{
					un = UserName;
					pw = Password;
				}

				int id = -1;
				if (addToCache) 
				{
					id = nntpMostRecentId_;
				}
				else
				{
					// Outside cache mode Int32.MaxValue is sent instead of the stored id, and
					// whatever id Download hands back is dropped.
					id = Int32.MaxValue;
				}

				GarbeBex.NntpManager.Download(this.url, un, pw, this.DownloadAttachments, ref id, out stream);

				if (addToCache) 
				{
					this.nntpMostRecentId_ = id;
				}

				SetStatus(State.Succeeded);
				return stream;
			}
			catch(Exception e)
			{
				// Status and message are recorded before the rethrow, so callers still receive the
				// original exception.
				SetStatus(State.Failed);
				SetErrorMessage(e.Message);
				throw;
			}
		}

		protected override void HandleAttribute(XmlReader reader, bool readLastReadInfo)
		{
			if (reader.Name == "ng:nntpMostRecent" 
				&& reader.NamespaceURI == NG_OPML_URL)
			{
				string value = reader.Value;
				// An empty attribute keeps the current id; a non-numeric or out-of-range value
				// resets it to -1.
				if (value.Length > 0)
				{
					try
					{
						nntpMostRecentId_ = Int32.Parse(value);
					}
					catch (Exception)
					{
						nntpMostRecentId_ = -1;
					}
				}
			}
		}

		protected override void WriteOPMLAttributes(XmlWriter writer)
		{
			writer.WriteAttributeString("nntpMostRecent", NG_OPML_URL, nntpMostRecentId_.ToString());
		}

		protected override void AppendOPMLAttributes(XmlNode n)
		{
			n.Attributes.Append(
				NewAttribute(n.OwnerDocument, "nntpMostRecent", NG_OPML_URL, nntpMostRecentId_.ToString())
				);
		}
	}
}
