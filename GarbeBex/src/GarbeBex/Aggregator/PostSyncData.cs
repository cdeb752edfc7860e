/*
 * Tracks the sync state of posts in memory: _pidMap maps post ids to PostSyncRecord objects and
 * _eidMap maps entry ids back to post ids. State is a bitmask of Read and Deleted. Marking an
 * unknown post creates its record, while marking an unlocked one stamps lastUpdated with the
 * current time, which the date-filtered queries compare against. Load fills both maps either from
 * the rows of the DataView given to the constructor, then deleting those rows from the view, or
 * from an XML file that Save writes. Most public members lock the instance before touching the
 * maps.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Xml;
using System.Text;
using System.IO;
using System.Globalization;
using System.Threading;
using GarbeBex.Util;

namespace GarbeBex.Aggregator
{
	/// <summary>
	/// Contains information regarding posts that we've downloaded form
	/// recent feeds.  This serves a dual purpose:
	/// 1. To identify posts that we've already processed (via GUID)
	/// 2. To identify the state of that post in the IHost (via entryID
	///    and state fields).
	/// </summary>
	public class PostSyncData :IDisposable
	{
		#region Members
		/// <summary>
		/// These names serve both as the DataView column names read by Load and as the XML
		/// attribute names used by Save and Load.
		/// </summary>
		public static string POST_STATE_TABLE_NAME   = "PostStates";
		public static string POST_STATE_COL          = "state";
		public static string POST_ID_COL             = "postId";
		public static string POST_LAST_UPDATED_COL   = "lastUpdated";
		public static string POST_ENTRY_ID_COL       = "entryID";
		public static string POST_LOCKED_FOR_SYNC_COL = "locked";
		public static string POST_PUBLISH_DATE_COL = "pubDate";
		public static string POST_FOLDER_EID_COL = "folderEID";

		public static int POST_ID_COL_ORD             = 0;
		public static int POST_STATE_COL_ORD          = 1;
		public static int POST_LAST_UPDATED_COL_ORD   = 2;
		public static int POST_ENTRY_ID_COL_ORD       = 3;
		public static int POST_LOCKED_FOR_SYNC_COL_ORD = 4;

		/// <summary>
		/// States combine, so 3 means read and deleted; 0 means neither, which is the only state
		/// GetUnreadForRender accepts.
		/// </summary>
		[Flags]
		public enum MaskStates
		{
			Read = 0x0001, //Bitmask flag
			Deleted = 0x0002 //Bitmask flag
		}
		#endregion Members

		#region Constructors
		/// <summary>
		/// The view is only kept for Load; both maps start empty until Load or the insert and mark
		/// methods fill them.
		/// </summary>
		public PostSyncData(DataView postData, bool updateDataFields)
		{
			//Need this in case multiple posts are sharing a syndicated item.
			_pidMap = new Hashtable(101);

			//Need this in case multiple posts are sharing the same syndicated item
			_eidMap = new StringDictionary();

			_dv = postData;

			if(updateDataFields)	{	CheckLastUpdateFields();	}
		}
		#endregion Constructors

		#region IDisposable Members
		public void Dispose()	{}
		#endregion

		/// <summary>
		/// Save formats and Load parses with this exact pattern, so a file whose dates do not match
		/// makes ParseExact throw, and Load stops reading at that post.
		/// </summary>
		public readonly string DATE_TIME_FORMAT_FULL = "yyyy-MM-ddTHH:mm:ss:ffff";

		/// <summary>
		/// Load calls this under its own lock before refilling the maps.
		/// </summary>
		public void ClearPostData()
		{
			_pidMap.Clear();
			_eidMap.Clear();
		}

		#region Thread Synchronized Access Methods

		public int RowCount
		{
			get
			{
				int toret;
				// Counts post records; _eidMap can hold fewer entries, since posts without an
				// entry id are never added to it.
				lock(this)	{	toret = _pidMap.Count;	}
				return toret;
			}
		}

		// Removes the deleted posts from the lookup tables.
		public void ClearDeletedPosts()
		{
			lock(this)
			{
				// DateTime.MinValue lets the date test pass for every later timestamp, but only
				// ids that parse as integers come back, so deleted posts with other ids stay in
				// the maps.
				string[] deletedIDs = GetDeletedItems(DateTime.MinValue);
				foreach(string postId in deletedIDs)
				{
					// The entry id is read before the record is removed, because the lookup needs
					// the record.
					string eid = GetPostDataRow(postId).entryId;
					_pidMap.Remove(postId);
					if(eid != null)  {  _eidMap.Remove(eid);  }
				}
			}
		}

		public void LockPost(string postId)
		{
			// lock is re-entrant for the same thread, so the nested HasPostId and GetPostDataRow
			// calls, which lock again, do not deadlock.
			lock(this)
			{
				if(HasPostId(postId))
				{
					PostSyncRecord rw = GetPostDataRow(postId);
					// While locked, MarkRead, MarkDeleted and SetModifiedTime leave the record
					// unchanged; unknown ids are ignored here.
					rw.locked = true;
				}
			}
		}

		public void UnlockPost(string postId)
		{
			lock(this)
			{
				if(HasPostId(postId))
				{
					PostSyncRecord rw = GetPostDataRow(postId);
					rw.locked = false;
				}
			}
		}

		public void UnlockAll()
		{
			lock(this)
			{
				// UnlockPost changes only a field of each record, not the map, so enumerating the
				// keys stays valid.
				foreach(string pid in _pidMap.Keys)	{	UnlockPost(pid);	}
			}
		}

		public bool IsPostLocked(string postId)
		{
			bool toret = false;
			lock(this)
			{
				if(HasPostId(postId))
				{
					try
					{
						toret = GetPostDataRow(postId).locked;
					}
					catch	{
						PostSyncRecord rw = GetPostDataRow(postId);
						rw.locked = false;
					}
				}
			}
			return toret;
		}
		/// <summary>
		///  Performs a lookup of the entryID property that was
		///  passed in to this object.  If none exists, returns
		///  null.
		/// </summary>
		public string GetEntryId(string postId)
		{
			string toret = null;
			lock(this)
			{
				// null comes back both for unknown posts and for posts stored without an entry id.
				if(HasPostId(postId))  {  toret = GetPostDataRow(postId).entryId;  }
				else	toret = null;
			}
			return toret;
		}

		public string GetPostId(string entryID)
		{
			string toret = null;
			lock(this)
			{
				if(HasEntryId(entryID))
				{
					toret = _eidMap[entryID];
				}
				else	toret = "";
			}
			return toret;
		}

		public void InsertPostData(string postId , bool read , bool deleted, string entryId, DateTime when, string folderEID )
		{
			lock(this)
			{
				// Both flags set gives 1 | 2 = 3.
				int state = 0;
				if(read)	{   state = (int)MaskStates.Read;    }
				if(deleted)	{   state |= (int)MaskStates.Deleted;	}
				// Hashtable.Add and StringDictionary.Add throw on a key that is already present,
				// and NewPostDataRow rejects a null or empty postId.
				_pidMap.Add(postId, NewPostDataRow(postId,state,entryId,when,folderEID));
				if(entryId != null)   {   _eidMap.Add(entryId,postId); }
			}
		}

		public bool HasPostId(string postId)
		{
			bool toret;
			lock(this)	{	toret = _pidMap.ContainsKey(postId);	}
			return toret;
		}

		public bool HasEntryId(string eid)
		{
			bool toret;
			lock(this)	{	toret = _eidMap.ContainsKey(eid);	}
			return toret;
		}

		public void SetEntryId(string postId , string entryId)
		{
			lock(this)
			{
				PostSyncRecord rw = GetPostDataRow(postId);
				rw.entryId = entryId;
				// Any earlier entry id of this post stays mapped to it in _eidMap.
				_eidMap[entryId] = postId;
			}
		}

		public void SetFolderId(string postId, string folderEID)
		{
			lock(this)
			{
				PostSyncRecord rw = GetPostDataRow(postId);
				// An unknown post id yields null from GetPostDataRow, reported here as an
				// out-of-range argument.
				if(rw == null)	{	throw new ArgumentOutOfRangeException("postId", postId, "Post ID not found");  }
				rw.folderEntryId = folderEID;
			}
		}

		public void SetParentFolderForItem(string entryID, string folderEID)
		{
			// An unknown entry id gives an empty post id, which SetFolderId rejects with
			// ArgumentOutOfRangeException.
			SetFolderId(GetPostId(entryID), folderEID);
		}

		public void SetPublishDate(string postId , DateTime pubDate)
		{
			lock(this)
			{
				if(HasPostId(postId))    {	GetPostDataRow(postId).publishDate = pubDate;	}
			}
		}

		public void SetModifiedTime(string postId , DateTime when)
		{
			lock(this)
			{
				if(!HasPostId(postId))
				{
					// An unknown post gets a record with state 0 and no entry or folder id; a
					// locked post keeps its old time.
					_pidMap.Add(postId, NewPostDataRow(postId,0,null,when,null));
				}
				else if(!IsPostLocked(postId))
				{
					GetPostDataRow(postId).lastUpdated = when;
				}
			}
		}

		public void MarkDeleted(string postId , bool deleted)
		{
			if(deleted)   {	MaskItemStateOn(postId,(int)MaskStates.Deleted);	}
			else          {	MaskItemStateOff(postId,(int)MaskStates.Deleted);    }
		}

		public void MarkEntryIDDeleted(string entryID, bool deleted)
		{
			string postID = GetPostId(entryID);
			if(postID == "")	return;
			MarkDeleted(postID, deleted);
			// A deleted entry loses its folder, so GetItemsInFolder and GetUnreadForRender stop
			// listing it.
			if(deleted)	{	SetFolderId(postID, null);	}
		}

		public void MarkRead(string postId , bool readState)
		{
			if(readState)  {	MaskItemStateOn(postId,(int)MaskStates.Read);  }
			else           {	MaskItemStateOff(postId,(int)(MaskStates.Read | MaskStates.Deleted));  }
		}

		public void MarkEntryIDRead(string entryID, bool readState)
		{
			string postID = GetPostId(entryID);
			if(postID != "")
			{
				MarkRead(postID, readState);
			}
		}

		/// <summary>
		/// Checks the "Last Updated" field for all the posts to verify that
		/// they are all updated to be earlier than the present time.  This
		/// is required due to sync not being done when it is time changes.
		/// </summary>
		public void CheckLastUpdateFields()
		{
			
			lock(this)
			{
				DateTime now = DateTime.Now ;
				foreach(PostSyncRecord sr in _pidMap.Values)
				{
					// Timestamps ahead of the local clock are pulled back to now, so "since"
					// queries and the marking methods, which also use DateTime.Now, agree.
					if(sr.lastUpdated.CompareTo(now)>0)    {	sr.lastUpdated = now;  }
				}
			}
		}

		public ArrayList GetSyncStates(DateTime since)
		{
			ArrayList toret;
			lock(this)
			{
				toret = new ArrayList();
				foreach(PostSyncRecord sr in _pidMap.Values)
				{
					// since is inclusive here, whereas FilterMaskStateOn and FilterMaskStateOff
					// require a strictly later time.
					if(sr.lastUpdated.CompareTo(since) >= 0)  {  toret.Add(sr); }
				}
			}
			return toret;
		}

		public ArrayList GetUnreadForRender(DateTime since, ArrayList folderEIDs)
		{
			ArrayList toret;
			lock(this)
			{
				toret = new ArrayList();
				foreach(PostSyncRecord sr in _pidMap.Values)
				{
					// The folder test uses ArrayList.Contains, which compares with Equals, so a
					// record with no folder id matches only if the list holds null.
					if(sr.lastUpdated.CompareTo(since) >= 0 
						&& sr.state == 0
						&& folderEIDs.Contains(sr.folderEntryId)
						)
					{  
						toret.Add(sr); 
					}
				}
			}
			return toret;
		}

		public string[] GetReadItems(DateTime since)
		{
			return FilterMaskStateOn((int)MaskStates.Read,since);
		}

		public string[] GetUnreadItems(DateTime since)
		{
			return FilterMaskStateOff((int)(MaskStates.Read | MaskStates.Deleted),since);
		}

		public string[] GetDeletedItems(DateTime since)
		{
			return FilterMaskStateOn((int)MaskStates.Deleted,since);
		}

		public string[] GetItemsInFolder(string entryId)
		{
			StringCollection toret = new StringCollection();
			lock(this)
			{
				foreach(PostSyncRecord psr in _pidMap.Values)
				{
					// Collects entry ids, not post ids; a matching post without an entry id adds a
					// null element.
					if(psr.folderEntryId == entryId)	{	toret.Add(psr.entryId);	}
				}
			}

			string[] itemEIDs = new string[toret.Count];
			toret.CopyTo(itemEIDs,0);
			return itemEIDs;
		}

		#endregion Thread Synchronized Access Methods

		#region load/save

		/// <summary>
		/// Writes the post sync data to an XML file.
		/// </summary>
		internal void Save(string fileName)
		{
			lock(this)
			{
				try
				{
					// FileMode.Create replaces any existing file; only IOException is caught and
					// logged, and other exceptions reach the caller.
					using(FileStream s = new FileStream(fileName,FileMode.Create,FileAccess.Write)) 
					{
						XmlTextWriter wr = new XmlTextWriter(s, Encoding.UTF8);

						wr.WriteStartElement("postData");
						foreach(string postID in _pidMap.Keys)
						{
							wr.WriteStartElement("post");
							wr.WriteAttributeString(POST_ID_COL , postID);
							PostSyncRecord psr = GetPostDataRow(postID);
							if(psr.entryId != null)
							{
								wr.WriteAttributeString(POST_ENTRY_ID_COL , psr.entryId);
							}
							wr.WriteAttributeString(POST_LAST_UPDATED_COL , psr.lastUpdated.ToString(DATE_TIME_FORMAT_FULL));
							wr.WriteAttributeString(POST_STATE_COL , psr.state.ToString());
							wr.WriteAttributeString(POST_PUBLISH_DATE_COL, psr.publishDate.ToString(DATE_TIME_FORMAT_FULL));
							wr.WriteAttributeString(POST_FOLDER_EID_COL, psr.folderEntryId);
							wr.WriteEndElement();
						}
						wr.WriteEndElement();
						// Closing the writer flushes the buffered XML before the stream itself is
						// closed.
						wr.Close();

						s.Close();
					}
				}  
				catch (IOException ex)
				{
					Logger.Log(Logger.Level.INFO,"Unable to open data set",ex);
				}
			}
		}

		/// <summary>
		/// Loads the post sync data from the data view if it holds rows,
		/// otherwise from the XML file.
		/// </summary>
		internal void Load(string fileName)
		{
			lock(this)
			{
				ClearPostData();

				// Without a filter the view covers every current row, so the delete loop below
				// empties it completely.
				_dv.RowFilter = "";
				if(_dv.Table.Rows.Count > 0)
				{
					//Remove any data that was previosly preffeed
					foreach(DataRow rw in _dv.Table.Rows)
					{
						// Null state or time columns fall back to 0 and DateTime.MinValue; the
						// publish date becomes the current time via the record constructor, and a
						// repeated post id overwrites the earlier record.
						string pid = (string)rw[POST_ID_COL];
						int state = 0;
						if(!Convert.IsDBNull(rw[POST_STATE_COL]))  {  state = Convert.ToInt32(rw[POST_STATE_COL]); }
						DateTime lastUpdated = DateTime.MinValue;
						if(!Convert.IsDBNull(rw[POST_LAST_UPDATED_COL])) lastUpdated = Convert.ToDateTime(rw[POST_LAST_UPDATED_COL]);
						string entryID = null;
						if(!Convert.IsDBNull(rw[POST_ENTRY_ID_COL]))   entryID = (string)rw[POST_ENTRY_ID_COL];

						_pidMap[pid] = new PostSyncRecord(pid,state,lastUpdated,entryID,false,null);
					}
					// Index 0 is deleted each time because every deletion shrinks the view's
					// current rows.
					while(_dv.Count > 0) {  _dv.Delete(0);    }
				}
				else
				{
					try
					{
						using(FileStream s = new FileStream(fileName,FileMode.Open,FileAccess.Read)) 
						{
							XmlTextReader rd = new XmlTextReader(s);
							// The reader stays on postData, so the first Read below reaches the first post.
							rd.MoveToContent();

							while(rd.Read())
							{
								// Other elements are skipped, and a post element with no postId
								// attribute is dropped.
								if (rd.IsStartElement("post"))
								{
									bool hasAttribute = rd.MoveToFirstAttribute();
									string postId = null;
									string entryId = null;
									string folderEID = null;
									int state = 0;
									DateTime lastUpdated = DateTime.MinValue, publishDate = DateTime.MinValue;

									while(hasAttribute)
									{
										if (rd.Name == POST_ID_COL) postId = rd.Value;       
										else if (rd.Name == POST_ENTRY_ID_COL) entryId = rd.Value;       
										else if (rd.Name == POST_LAST_UPDATED_COL)
										{
											// A format mismatch throws; the catch below logs it,
											// and the posts read before it stay loaded.
											lastUpdated = DateTime.ParseExact(rd.Value, DATE_TIME_FORMAT_FULL, DateTimeFormatInfo.InvariantInfo);
										}
										else if (rd.Name == POST_STATE_COL) state = int.Parse(rd.Value);  
										else if (rd.Name == POST_PUBLISH_DATE_COL)
										{
											publishDate = DateTime.ParseExact(rd.Value, DATE_TIME_FORMAT_FULL, DateTimeFormatInfo.InvariantInfo);
										}
										else if (rd.Name == POST_FOLDER_EID_COL)
										{
											folderEID = rd.Value;
										}
										hasAttribute = rd.MoveToNextAttribute();
									}
									if(postId != null)
									{
										// A repeated postId makes Add throw, which also ends
										// reading at this point.
										_pidMap.Add(postId,NewPostDataRow(postId , state , entryId , lastUpdated , folderEID));
										// Set afterwards because the record constructor stamps the
										// current time.
										GetPostDataRow(postId).publishDate = publishDate;
										// Empty entry ids are not mapped.
										if(entryId != null && entryId.Length > 0)
										{
											_eidMap.Add(entryId , postId);
										}
									}
								}
							}
							s.Close();
						}
					}  
					catch (Exception ex)
					{
						Logger.Log(Logger.Level.INFO,"Unable to open data set",ex);
					}
				}

				//Now put the entry id's into the cache
				foreach(string postId in _pidMap.Keys)
				{
					object o = GetPostDataRow(postId).entryId;
					if(!Convert.IsDBNull(o))
					{
						string entryId = Convert.ToString(o);
						if(entryId != null) _eidMap[entryId] = postId;
					}
				}
			}
		}
		#endregion load/save

		#region private utilities

		private string[] FilterMaskStateOn(int maskState , DateTime since)
		{
			StringCollection toret = new StringCollection();
			lock(this)
			{
				foreach(PostSyncRecord psr in _pidMap.Values)
				{
					// Any bit of the mask set is enough; a deleted post with id "42" is returned,
					// while one whose id does not parse as an int is skipped.
					if(   (psr.lastUpdated.CompareTo(since) > 0) && ((psr.state & maskState) != 0)   )
					{
						try
						{
							int.Parse(psr.postId);
							toret.Add(psr.postId);
						}
						catch {}
					}
				}
			}

			string[] itemPostIds = new string[toret.Count];
			toret.CopyTo(itemPostIds,0);
			return itemPostIds;
		}

		private string[] FilterMaskStateOff(int maskState , DateTime since)
		{
			StringCollection toret = new StringCollection();
			lock(this)
			{
				foreach(PostSyncRecord psr in _pidMap.Values)
				{
					// Every bit of the mask must be clear; with mask 3, state 0 passes but state 2
					// (deleted) does not.
					if(   (psr.lastUpdated.CompareTo(since) > 0) && ((psr.state & maskState) == 0)     )
					{
						try
						{
							int.Parse(psr.postId);
							toret.Add(psr.postId);
						}
						catch {}
					}
				}
			}

			string[] itemPostIds = new string[toret.Count];
			toret.CopyTo(itemPostIds,0);
			return itemPostIds;
		}

		private void MaskItemStateOn(string postId , int mask)
		{
			if(postId == null)  return;
			lock(this)
			{
				if(!HasPostId(postId))
				{
					// A new record takes the mask as its whole state, stamped with the current
					// time.
					_pidMap.Add(postId,NewPostDataRow(postId,mask,null,null));
				}
				else if(!IsPostLocked(postId))
				{
					PostSyncRecord rw = GetPostDataRow(postId);
					// Updates only when none of the mask bits is set yet, so repeating a mark does
					// not move lastUpdated.
					if((mask & rw.state) == 0)
					{
						rw.state |= mask;
						rw.lastUpdated = DateTime.Now;
					}
				}
			}
		}

		private void MaskItemStateOff(string postId , int mask)
		{
			lock(this)
			{
				if(!HasPostId(postId))
				{
					_pidMap.Add(postId,NewPostDataRow(postId,0,null,null));
				}
				else if(!IsPostLocked(postId))
				{
					PostSyncRecord rw = GetPostDataRow(postId);
					// Any mask bit set clears all of them; state 1 with mask 3 becomes 0 and gets
					// a fresh timestamp.
					if((mask & rw.state) != 0)
					{
						rw.state &= ~mask;
						rw.lastUpdated = DateTime.Now;
					}
				}
			}
		}

		private PostSyncRecord GetPostDataRow(string postId)
		{
			// Returns null for unknown ids, since the Hashtable indexer yields null for a missing
			// key.
			return (PostSyncRecord)_pidMap[postId];
		}

		private PostSyncRecord NewPostDataRow(string postId, int state, string entryId,
			DateTime when, string folderEID)
		{
			if(postId == null || postId == "")
			{
				throw new ArgumentException("postID not specified" , "postId");
			}

			return new PostSyncRecord(postId,state,when,entryId,false,folderEID);
		}

		private PostSyncRecord NewPostDataRow(string postId, int state, string entryId, string folderEID)
		{
			// Stamps the record with the current local time.
			return NewPostDataRow(postId,state,entryId,DateTime.Now,folderEID);
		}

		#endregion private utilities

		/// <summary>
		/// Post id to PostSyncRecord.
		/// </summary>
		private Hashtable _pidMap;
		/// <summary>
		/// Entry id to post id.
		/// </summary>
		private StringDictionary _eidMap;
		/// <summary>
		/// Source rows read, then deleted, by Load.
		/// </summary>
		private DataView _dv;
	}

	public class PostSyncRecord
	{
		/// <summary>
		/// Orders records by publishDate, earliest first.
		/// </summary>
		public class PublishDateComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				PostSyncRecord xx = x as PostSyncRecord;
				PostSyncRecord yy = y as PostSyncRecord;

				return xx.publishDate.CompareTo(yy.publishDate);
			}
		}

		public string postId;
		public int state;
		public DateTime lastUpdated;
		public string entryId;
		public bool locked;
		public DateTime publishDate;
		public string folderEntryId;

		public PostSyncRecord(string postId, int state, DateTime lastUpdated, string entryId, bool locked, string folderEID)
		{
			this.postId = postId;
			this.state = state;
			this.lastUpdated = lastUpdated;
			this.entryId = entryId;
			this.locked = locked;
			// The publish date always starts as the current time; Load and SetPublishDate
			// overwrite it afterwards.
			this.publishDate = DateTime.Now;
			this.folderEntryId = folderEID;
		}
	}
}
