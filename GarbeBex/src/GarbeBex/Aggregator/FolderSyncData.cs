/*
 * Holds a folder hierarchy in memory as rows of a DataTable, reached through one DataView, and
 * offers lookups, flag updates, subtree removal and translation between the table's folder ids and
 * local entry ids (EIDs). Most methods set the view's RowFilter to match one column, then read or
 * edit the first row that passes, all under lock(this). The filter is shared state, so a method
 * that calls another one must set its own filter again after that call returns. Full paths are
 * built by walking parent ids up to "0" and joining the names with newlines. SetAllFoldersDeleted,
 * the flag-clearing UpdateFolderData overload and RemoveDeletedFolders together allow a sweep:
 * mark every row, clear the mark on rows that are seen again, then drop the rows still marked.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.OleDb;
using System.Threading;
using System.Web;
using System.Windows.Forms;

using System.Collections;

using GarbeBex.Util;

namespace GarbeBex.Aggregator
{
	public class FolderSyncData : IDisposable
	{
		public static string FOLDER_STRUCT_TABLE_NAME	= "FolderStructure";

		/// <summary>
		/// Ids and parent ids are stored as strings, and a parent id of "0" marks a top-level
		/// folder; lookups compare them as quoted strings in RowFilter expressions.
		/// </summary>
		public static string FOLDER_ID_COL						= "folderID";
		public static string FOLDER_NAME_COL				    = "folderName";
		public static string FOLDER_PARENT_ID_COL				= "folderParentID";
		public static string FOLDER_LOCAL_EID_COL				= "localFolderEID";
		public static string FOLDER_FULL_PATH_COL				= "folderFullPath";

		/// <summary>
		/// Holds an int type code: 0 normal, 1 subscription, 2 manual, and 3 and 4 for the merge
		/// rows that ClearFolderMergeData drops.
		/// </summary>
		public static string FOLDER_IS_SUBSCRIPTION_FOLDER_COL  = "isSubscriptionFolder";
		/// <summary>
		/// The moved, renamed, deleted and locked columns hold int flags, with 1 meaning set and 0
		/// meaning clear.
		/// </summary>
		public static string FOLDER_HAS_MOVED_COL				= "hasMoved";
		public static string FOLDER_RENAMED_COL					= "folderRenamed";
		public static string FOLDER_DELETED_COL					= "folderDeleted";
		public static string FOLDER_LOCKED_COL                  = "folderLocked";

		/// <summary>
		/// Every lookup overwrites this view's RowFilter, and the filter stays as it was last set
		/// after the method returns.
		/// </summary>
		private System.Data.DataView _dvFldr;
        private bool newsFolderIsSet = false;
        /// <summary>
        /// Counts nested LockFolderSyncData calls; Locked reports whether it is above zero.
        /// </summary>
        private int lockCount = 0;
        
		/// <summary>
		/// For each row that has a folder id and a local EID that reads as empty (an empty string,
		/// or DBNull, whose ToString is also empty), stores a path built from the name chain. Runs
		/// without the lock and leaves RowFilter as the last BuildFullPath call set it.
		/// </summary>
		public FolderSyncData(DataView folderData, bool updateDataFields)
		{
			_dvFldr = folderData;
			foreach(DataRow dr in _dvFldr.Table.Rows)
			{
				if(!Convert.IsDBNull(dr[FOLDER_ID_COL]))
				{
                    if (Convert.IsDBNull(dr[FOLDER_ID_COL]) || dr[FOLDER_LOCAL_EID_COL].ToString() == "")
					{
						string folderID  = (string)dr[FOLDER_ID_COL];
						dr[FOLDER_FULL_PATH_COL] = BuildFullPath(folderID);
					}
				}
			}
		}

		public void Dispose()
		{
			_dvFldr.Dispose();
		}

		/// <summary>
		/// Removes the rows from the table outright, rather than marking them deleted as Delete
		/// does elsewhere.
		/// </summary>
		public void ClearFolderData()
		{
			_dvFldr.Table.Rows.Clear();
		}
        public int RowCount
        {
            get
            {
                return _dvFldr.Table.Rows.Count;
            }
        }
		/// <summary>
		/// Drops the merge rows, those of type 3 (local) and 4 (online). Deleted rows leave the
		/// view, so the loop ends once Count reaches 0.
		/// </summary>
		public void ClearFolderMergeData()
		{
			lock(this)
			{
                _dvFldr.RowFilter = FOLDER_IS_SUBSCRIPTION_FOLDER_COL + " = 3";
                while (_dvFldr.Count > 0)
                {
                    _dvFldr[0].Delete();
                }

                _dvFldr.RowFilter = FOLDER_IS_SUBSCRIPTION_FOLDER_COL + " = 4";
                while (_dvFldr.Count > 0)
                {
                    _dvFldr[0].Delete();
                }
			}
		}

		/// <summary>
		/// True when a row with this name, its quotes doubled for the filter, sits under the given
		/// parent and has type 1. An empty parent is mapped to "0", so name "News" with parent ""
		/// matches a type-1 row whose parent is "0".
		/// </summary>
		public bool SubFolderExists(string folderName, string folderParentId) 
		{
			if(folderParentId == "")
			{
				folderParentId = "0";
			}

			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_NAME_COL + " = '" + folderName.Replace("'", "''") + "'";
				for(int row = 0; row < _dvFldr.Count; row++)
				{
					if(!Convert.IsDBNull(_dvFldr[row][FOLDER_PARENT_ID_COL]) &&
						!Convert.IsDBNull(_dvFldr[row][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) && 
						((string)_dvFldr[row][FOLDER_PARENT_ID_COL]).Equals(folderParentId) && 
						(((int)_dvFldr[row][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 1))
					{
						retVal = true;
						break;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Same search as SubFolderExists but for type 0, and an empty parent is not mapped to "0",
		/// so it matches only rows whose parent id is literally empty.
		/// </summary>
		public bool NonSubFolderExists(string folderName, string folderParentId) 
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_NAME_COL + " = '" + folderName.Replace("'", "''") + "'";
				for(int row = 0; row < _dvFldr.Count; row++)
				{
					if(!Convert.IsDBNull(_dvFldr[row][FOLDER_PARENT_ID_COL]) &&
						!Convert.IsDBNull(_dvFldr[row][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) && 
						((string)_dvFldr[row][FOLDER_PARENT_ID_COL]).Equals(folderParentId) && 
						(((int)_dvFldr[row][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 0))
					{
						retVal = true;
						break;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Works in two phases. First it sets id -1 on the type-0 rows with this name and parent;
		/// this keeps them inside the name filter, so the index loop is undisturbed. Then it
		/// deletes every row whose id reads "-1", and each deletion drops that row from the view.
		/// </summary>
		public void DeleteNonSubFolder(string folderName, string folderParentId) 
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_NAME_COL + " = '" + folderName.Replace("'", "''") + "'";
				for(int row = 0; row < _dvFldr.Count; row++)
				{
					if(!Convert.IsDBNull(_dvFldr[row][FOLDER_PARENT_ID_COL]) &&
						!Convert.IsDBNull(_dvFldr[row][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) && 
						((string)_dvFldr[row][FOLDER_PARENT_ID_COL]).Equals(folderParentId) && 
						(((int)_dvFldr[row][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 0))
					{
						_dvFldr[row][FOLDER_ID_COL] = -1;
					}
				}

				_dvFldr.RowFilter = FOLDER_ID_COL + " = '-1'";
				while(_dvFldr.Count > 0)
				{
					_dvFldr[0].Delete();
				}
			}
		}

		/// <summary>
		/// Updates an existing row found by id and adds none when no row matches. When the incoming
		/// folder is type 0 and a type-1 folder with the same name and parent already exists, the
		/// type-0 rows of that name and parent are deleted instead of updated.
		/// </summary>
		public void UpdateFolderData(string folderId, string folderName, string folderParentId, string folderFullPath, int  isSubscriptionFolder)
		{
			lock(this)
			{
				// this can happen because we have set the parent id to 0 above and the
				// webparent id will = the child id
				if(folderId.Equals(folderParentId) && !folderId.Equals(""))
					return;

				// SubFolderExists replaces RowFilter, so it must run before the id filter below is
				// set.
				bool exists = isSubscriptionFolder == 0 && 
					SubFolderExists(folderName, folderParentId);

                _dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
				if(_dvFldr.Count > 0)
				{
					if(!exists)
					{
						if(folderParentId.Equals(""))
						{
							folderParentId = "0";
						}
					
						// Once set, the moved flag stays 1 until it is cleared elsewhere.
						if(!Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]) && 
							(!((string)_dvFldr[0][FOLDER_PARENT_ID_COL]).Equals(folderParentId)))
						{
							_dvFldr[0][FOLDER_HAS_MOVED_COL] = 1;
						}
						else
						{
							if(!Convert.IsDBNull(_dvFldr[0][FOLDER_HAS_MOVED_COL]))
							{
								if((int)_dvFldr[0][FOLDER_HAS_MOVED_COL] != 1)
								{
									_dvFldr[0][FOLDER_HAS_MOVED_COL] = 0;
								}
							}
						}

						// A stored name of "A" with an incoming " B " compares against the trimmed
						// "B", so renamed becomes 1; a DBNull stored name gives 0.
						if(!Convert.IsDBNull(_dvFldr[0][FOLDER_NAME_COL]) && !((string)_dvFldr[0][FOLDER_NAME_COL]).Equals(folderName.Trim()))
						{
							_dvFldr[0][FOLDER_RENAMED_COL] = 1;
						}
						else
						{
							_dvFldr[0][FOLDER_RENAMED_COL] = 0;
						}

						_dvFldr[0][FOLDER_NAME_COL]                  = folderName.Trim();
						_dvFldr[0][FOLDER_PARENT_ID_COL]             = folderParentId;
						_dvFldr[0][FOLDER_FULL_PATH_COL]             = folderFullPath.Trim();

						// A stored type of 2 (manual), or DBNull, is kept; any other stored type
						// takes the incoming value.
						if(!Convert.IsDBNull(_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL])
							&& (int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] != 2)
						{
							_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]        = isSubscriptionFolder;
						}

						// Clearing the deleted flag keeps this row from being dropped when
						// RemoveDeletedFolders runs after SetAllFoldersDeleted.
						_dvFldr[0][FOLDER_DELETED_COL]               = 0;
					}
					else
					{
						DeleteNonSubFolder(folderName, folderParentId);
					}
				}
			}
		}

		/// <summary>
		/// Overwrites name, parent, local EID, path and type on the first row with this id. It does
		/// none of the flag bookkeeping, the self-parent check or the empty-parent mapping that the
		/// other overload does.
		/// </summary>
		public  void UpdateFolderData(string folderId, string folderName, string folderParentId, string localFolderEId, string folderFullPath, int isSubscriptionFolder)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_NAME_COL]                      = folderName.Trim();
					_dvFldr[0][FOLDER_PARENT_ID_COL]                 = folderParentId;
					_dvFldr[0][FOLDER_LOCAL_EID_COL]                 = localFolderEId;
					_dvFldr[0][FOLDER_FULL_PATH_COL]                 = folderFullPath.Trim();
					_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]    = isSubscriptionFolder;
				}
			}
		}

		/// <summary>
		/// Adds a row with the deleted flag at 0, unless the id is empty or equals its own parent;
		/// an empty parent is stored as "0".
		/// </summary>
		public void InsertFolderData(string folderId, string folderName, string folderParentId, string localFolderEId, string folderFullPath, int isSubscriptionFolder, int hasFolderMoved, int folderRenamed)
		{
			lock(this)
			{
				if(folderId.Equals(folderParentId) && !folderId.Equals(""))
				{
					// we probably just got back from a call renaming the folder
					return;
				}

				if(folderId.Equals(""))
				{
					return;
				}

				if(folderParentId.Equals(""))
				{
					folderParentId = "0";
				}
				
				// The array is positional, so its order must match the table's column order.
				_dvFldr.Table.Rows.Add(NewFolderDataRow(folderId, folderName.Trim(), folderParentId, localFolderEId,
					folderFullPath.Trim(), isSubscriptionFolder, hasFolderMoved, folderRenamed, 0));
				// Recomputes the path from the name chain and writes it over the path passed in,
				// on the first row with this id.
				SetFolderFullPath(folderId);
			}
		}

		/// <summary>
		/// Builds the positional values for Rows.Add in the order id, name, parent, local EID, full
		/// path, type, moved, renamed, deleted; any columns beyond these take their defaults.
		/// </summary>
		private object[] NewFolderDataRow(string folderId, string folderName, string folderParentId, string localFolderEId, string folderFullPath, int isSubscriptionFolder, int hasFolderMoved, int folderRenamed, int folderDeleted)
		{
			object[] dataRow 					= new object[9];

			dataRow[0] 						= folderId;
			dataRow[1] 					= folderName;
			dataRow[2]  			        = folderParentId;
			dataRow[3] 				    	= localFolderEId;
			dataRow[4]  					= folderFullPath;

			dataRow[5]      			    = isSubscriptionFolder;
			dataRow[6]  					= hasFolderMoved;
			dataRow[7]       				= folderRenamed;
			dataRow[8]           			= folderDeleted;

			return dataRow;
		}


		public  void ClearFolderEID(string folderId)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_LOCAL_EID_COL] = "";
				}
			}
		}

		/// <summary>
		/// A plain flag that is read and written without taking the lock.
		/// </summary>
		public bool NewsFolderIsValid
		{
			get
			{
				return newsFolderIsSet;
			}
			set
			{
				newsFolderIsSet = value;
			}
		}

        /// <summary>
        /// Sets the locked flag on one row; this is separate from the whole-object counter that
        /// LockFolderSyncData keeps.
        /// </summary>
        public void LockFolder(string folderID)
        {
            lock (this)
            {
                _dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
                if (_dvFldr.Count > 0)
                {
                    _dvFldr[0][FOLDER_LOCKED_COL] = 1;
                }
            }
		}
		
		public void LockFolderByFullPath(string fullFolderPath)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_FULL_PATH_COL + " = '" + fullFolderPath.Replace("'", "''") + "'";
				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_LOCKED_COL] = 1;
				}                          
			}
		}

        /// <summary>
        /// Each call needs a matching UnlockFolderSyncData; the object counts as Locked while more
        /// increments than decrements have been made.
        /// </summary>
        public void LockFolderSyncData()
        {
            lock (this)
            {
                Interlocked.Increment(ref lockCount);
            }
        }

        /// <summary>
        /// Extra unlock calls drive the count below zero, so Locked stays false until enough lock
        /// calls bring it back above zero.
        /// </summary>
        public bool Locked
        {
            get
            {
                bool lockedData = false;
                lock (this)
                {
                    lockedData = lockCount > 0;
                }
                return lockedData;
            }
        }

        public void UnlockFolder(string folderID)
        {
            lock (this)
            {
                _dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
                if (_dvFldr.Count > 0)
                {
                    _dvFldr[0][FOLDER_LOCKED_COL] = 0;
                }
            }
		}
		
		public void UnlockFolderByFullPath(string fullFolderPath)
		{
            lock (this)
            {
				_dvFldr.RowFilter = FOLDER_FULL_PATH_COL + " = '" + fullFolderPath.Replace("'", "''") + "'";
				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_LOCKED_COL] = 0;
				}                          
            }
		}

        public void UnlockFolderSyncData()
        {
            lock (this)
            {
                Interlocked.Decrement(ref lockCount);
            }
        }

		/// <summary>
		/// Sets the moved flag to 1 on the first row with this local EID.
		/// </summary>
		public void MarkFolderAsMoved(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_HAS_MOVED_COL] = 1;
				}
			}
		}
                       
		/// <summary>
		/// Sets the moved flag to 0 on the first row with this local EID, the opposite of
		/// MarkFolderAsMoved.
		/// </summary>
		public void MarkFolderMoved(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_HAS_MOVED_COL] = 0;
				}
			}
		}

		/// <summary>
		/// Sets the renamed flag to 0 on the first row with this local EID.
		/// </summary>
		public void MarkFolderRenamed(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_RENAMED_COL] = 0;
				}
			}
		}

		public bool IsSubscriptionFolder(string folderID)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
				if(_dvFldr.Count > 0)
				{
					retVal = !Convert.IsDBNull(_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) &&
						((int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 1;
				}
			}
			return retVal;
		}

		public bool IsSubscriptionFolderByEID(string folderEID)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
				if(_dvFldr.Count > 0)
				{
					retVal = !Convert.IsDBNull(_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) &&
						((int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 1;
				}
			}
			return retVal;
		}

		public bool IsManualFolderByID(string folderID)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
				if(_dvFldr.Count > 0)
				{
					retVal = !Convert.IsDBNull(_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) &&
						((int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 2;
				}
			}
			return retVal;
		}

        /// <summary>
        /// Looks only at the first row with this name, whatever its parent.
        /// </summary>
        public bool IsFolderLockedByName(string folderName)
        {
            bool retVal = false;
            lock (this)
            {
                _dvFldr.RowFilter = FOLDER_NAME_COL + " = '" + folderName.Replace("'", "''") + "'";
                if (_dvFldr.Count > 0)
                {
                    if (!Convert.IsDBNull(_dvFldr[0][FOLDER_LOCKED_COL]))
                    {
                        retVal = ((int)_dvFldr[0][FOLDER_LOCKED_COL]) == 1;
                    }
                }
            }
            return retVal;
        }

        public bool IsFolderLocked(string folderID)
        {
            bool retVal = false;
            lock (this)
            {
                _dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
                if (_dvFldr.Count > 0)
                {
                    if (!Convert.IsDBNull(_dvFldr[0][FOLDER_LOCKED_COL]))
                    {
                        retVal = ((int)_dvFldr[0][FOLDER_LOCKED_COL]) == 1;
                    }
                }
            }
            return retVal;
        }

		/// <summary>
		/// True when the row's folder id parses as an integer: an id of "42" gives true, and a
		/// non-numeric id makes int.Parse throw, which leaves false.
		/// </summary>
		public bool IsPrivateFolder(string folderEID)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
				if(_dvFldr.Count > 0)
				{
					if(!Convert.IsDBNull(_dvFldr[0][FOLDER_ID_COL]))
					{
						string folderID  = (string)_dvFldr[0][FOLDER_ID_COL];
						try
						{
							int.Parse(folderID);
							retVal = true;
						}
						catch
						{}
					}
				}
			}
			return retVal;	
		}

		/// <summary>
		/// Writes one info log line per table row without taking the lock; the flag columns are not
		/// included.
		/// </summary>
		public void SaveOffFolders()
		{
			foreach(DataRow dr in _dvFldr.Table.Rows)
			{
				Logger.Log(Logger.Level.INFO,
					dr[FOLDER_NAME_COL] + " | " +
					dr[FOLDER_PARENT_ID_COL] + " | " +
					dr[FOLDER_LOCAL_EID_COL] + " | " +
					dr[FOLDER_FULL_PATH_COL] + " | " +
					dr[FOLDER_IS_SUBSCRIPTION_FOLDER_COL] + " | ");
			}
		}

		public  void SaveFolderData()
		{
		}

		/// <summary>
		/// The full path of the folder's parent, "" for a top-level folder.
		/// </summary>
		public string BuildParentFullPath(string folderID)
		{
			string fullPath = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
				{
					string parentID  = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
					fullPath = this.BuildFullPath(parentID);
				}
			}
			return fullPath;
		}

		/// <summary>
		/// Prepends each ancestor's name with a newline. For folder "7" named "B" whose parent "3"
		/// is "A" under "0", the result is "A\nB". It returns "" when the row is missing or its
		/// name or parent is DBNull.
		/// </summary>
		public string BuildFullPath(string folderID)
		{
			string fullPath = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_NAME_COL]) && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
				{
					fullPath  = (string)_dvFldr[0][FOLDER_NAME_COL];

					string lastID = folderID;
					folderID  = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
					// The walk stops at "0", at an empty id, at a parent equal to the id just
					// visited, or at a missing ancestor, which keeps the partial path built so
					// far.
					while(!folderID.Equals("0") && !folderID.Equals("") && !folderID.Equals(lastID))
					{
						_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

						if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_NAME_COL]) && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
						{
							lastID = folderID;
							fullPath  = (string)_dvFldr[0][FOLDER_NAME_COL] + "\n" + fullPath;
							folderID  = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
						}
						else
						{
							break;
						}
					}
				}
			}
			return fullPath;
		}

		/// <summary>
		/// Deletes rows flagged as deleted only when their id parses as an integer. A deleted row
		/// leaves the view, so the index stays put; non-numeric ids are skipped by advancing the
		/// index. With flagged ids "5" and "abc", only "5" is removed.
		/// </summary>
		public void RemoveDeletedFolders()
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_DELETED_COL + " = " + 1;
				int row = 0;
				while(row < _dvFldr.Count)
				{
					string folderID  = (string)_dvFldr[row][FOLDER_ID_COL];
					try
					{
						int.Parse(folderID);
						_dvFldr[row].Delete();
					}
					catch
					{
						row++;
					}
				}
			}
		}

		/// <summary>
		/// Deletes only the first row with this local EID.
		/// </summary>
		public void RemoveFolderByEID(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0].Delete();
				}
			}
		}

		/// <summary>
		/// Deletes the subtree depth-first, children before the folder itself. The rows are walked
		/// from a copy, passing over those a deeper call has deleted already.
		/// </summary>
		public void RemoveFolder(string folderID)
		{
			lock(this)
			{
				foreach(DataRow dr in _dvFldr.Table.Select())
				{
					// Reading values from a deleted row throws, so rows already removed by a
					// deeper call are passed over.
					if(dr.RowState != DataRowState.Deleted && dr.RowState != DataRowState.Detached &&
						!Convert.IsDBNull(dr[FOLDER_PARENT_ID_COL]) && ((string)dr[FOLDER_PARENT_ID_COL]).Equals(folderID))
					{
						RemoveFolder((string)dr[FOLDER_ID_COL]);
					}
				}

				// The filter is set after the recursion, because each recursive call leaves its
				// own filter in place.
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0].Delete();
				}				
			}
		}
		public bool HasFolderId(string folderId)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
				retVal = _dvFldr.Count > 0;
			}
			return retVal;
		}

		public bool HasFolderMoved(string folderId)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";

				if(_dvFldr.Count > 0)
				{
					retVal = !Convert.IsDBNull(_dvFldr[0][FOLDER_HAS_MOVED_COL]) &&
						(((int)_dvFldr[0][FOLDER_HAS_MOVED_COL]) == 1);
				}
			}
			return retVal;
		}

		public bool HasFolderEID(string folderEId)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEId + "'";
				if(_dvFldr.Count > 0)
				{
					retVal = true;
				}
			}
			return retVal;
		}

		public bool HasFolderBeenRenamed(string folderId)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";

				if(_dvFldr.Count > 0)
				{
					retVal = !Convert.IsDBNull(_dvFldr[0][FOLDER_RENAMED_COL]) &&
						(((int)_dvFldr[0][FOLDER_RENAMED_COL]) == 1);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Counts children of every type, merge rows 3 and 4 included.
		/// </summary>
		public bool HasChildren(string folderId)
		{
			bool retVal = false;
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_PARENT_ID_COL + " = '" + folderId + "'";
				if(_dvFldr.Count > 0)
				{
					retVal = true;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Collects folder ids from rows whose EID is DBNull, whatever their type, and from type-1
		/// rows whose EID is "". A type-0 row with EID "" is left out. Rows without an id are
		/// skipped.
		/// </summary>
		public string[] GetSubscriptionFoldersWithNoEID()
		{
			StringCollection childIds = new StringCollection();
			lock(this)
			{
				foreach(DataRow dr in _dvFldr.Table.Rows)
				{
					if(!Convert.IsDBNull(dr[FOLDER_ID_COL]))
					{
						if(!Convert.IsDBNull(dr[FOLDER_LOCAL_EID_COL]))
						{
							string folderEID = (string)dr[FOLDER_LOCAL_EID_COL];
							bool folderIsSubscription = ((int)dr[FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) == 1;

							if(folderEID == "")
							{
								if(folderIsSubscription)
								{
									childIds.Add(Convert.ToString(dr[FOLDER_ID_COL]));
								}
							}

						}
						else
						{
							childIds.Add(Convert.ToString(dr[FOLDER_ID_COL]));
						}
					}
				}
			}

			string[] children = new string[childIds.Count];
			childIds.CopyTo(children, 0);
			return children;
		}

		/// <summary>
		/// Returns "" when no row has this id or its EID is DBNull.
		/// </summary>
		public string GetFolderEID(string folderId)
		{
			string EID = "";
			
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_LOCAL_EID_COL]))
				{
					EID  = (string)_dvFldr[0][FOLDER_LOCAL_EID_COL];
				}
			}
			return EID;
		}

		/// <summary>
		/// A failure in the filter or the lookup is logged and "" is returned.
		/// </summary>
		public string GetFolderEIDFromFullPath(string fullFolderPath)
		{

			string folderEID = "";
			string filter    = "";
				
			try
			{
				lock(this)
				{
					_dvFldr.RowFilter = FOLDER_FULL_PATH_COL + " = '" + fullFolderPath.Replace("'", "''") + "'";
						
					if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_LOCAL_EID_COL]))
					{
						folderEID  = (string)_dvFldr[0][FOLDER_LOCAL_EID_COL];
					}
				}
			}
			catch(Exception e)
			{
				Logger.Log(Logger.Level.ERROR, "Error getting EID by path - {0} : '{1}'", FOLDER_FULL_PATH_COL + " = '" + filter + "'", e);
			}

			return folderEID;
		}

		public string GetFolderIDFromFullPath(string fullFolderPath)
		{
			string norlazaID = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_FULL_PATH_COL + " = '" + fullFolderPath.Replace("'", "''") + "'";
						
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_ID_COL]))
				{
					norlazaID  = (string)_dvFldr[0][FOLDER_ID_COL];
                }
			}

			return norlazaID;
		}

		public string GetFolderIDFromFolderName(string folderName)
		{
			string norlazaID = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_NAME_COL + " = '" + folderName.Replace("'", "''") + "'";
						
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_ID_COL]))
				{
					norlazaID  = (string)_dvFldr[0][FOLDER_ID_COL];
				}
			}
			return norlazaID;
		}

		public string GetFullFolderPath(string folderId)
		{
			string fullPath = "";
			
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_FULL_PATH_COL]))
				{
					fullPath  = (string)_dvFldr[0][FOLDER_FULL_PATH_COL];
				}
			}
			return fullPath;
		}

		public string GetFullFolderPathFromEID(string folderEId)
		{
			// An empty EID returns at once; otherwise it would match rows whose EID is still
			// unassigned ("").
			if(folderEId == "")
				return "";

			string fullFolderPath = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEId + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_FULL_PATH_COL]))
				{
					fullFolderPath  = (string)_dvFldr[0][FOLDER_FULL_PATH_COL];
				}
			}
			return fullFolderPath;
		}

		public string GetFolderName(string folderId)
		{
			string folderName = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_NAME_COL]))
				{
					folderName  = (string)_dvFldr[0][FOLDER_NAME_COL];
				}
			}
			return folderName;
		}

		public string GetFolderNameFromEID(string folderEId)
		{
			if(folderEId == "")
				return "";

			string folderName = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEId + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_NAME_COL]))
				{
					folderName  = (string)_dvFldr[0][FOLDER_NAME_COL];
				}
			}
			return folderName;
		}

		/// <summary>
		/// There is no empty-EID guard here, so "" returns the id of the first row whose EID is "".
		/// </summary>
		public string GetFolderIDFromEID(string folderEId)
		{
			string NORLAZAId = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEId + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_ID_COL]))
				{
					NORLAZAId  = (string)_dvFldr[0][FOLDER_ID_COL];
				}
			}
			return NORLAZAId;
		}

		/// <summary>
		/// A top-level folder (parent "0") gives "0"; otherwise it gives the parent's EID, or ""
		/// when the parent row or its EID is missing.
		/// </summary>
		public string GetParentEID(string folderEID)
		{
			if(folderEID == "")
				return "";

			string parentEId = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
				{
					string parentOLId  = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
					
					if(parentOLId.Equals("0"))
					{
						parentEId = "0";
					}
					else
					{
						// The parent id is read before GetFolderEID replaces the filter.
						parentEId = GetFolderEID(parentOLId);
					}
				}
			}
			return parentEId;
		}

		/// <summary>
		/// Like GetParentEID, except that a top-level folder maps to ConfigInfo.NewsFolderEntryID.
		/// </summary>
		public string GetParentEIDFromChildID(string folderID)
		{
			string parentEId = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
				{
					string parentOLId  = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
					
					if(parentOLId.Equals("0"))
					{
						parentEId = ConfigInfo.NewsFolderEntryID;
					}
					else
					{
						parentEId = GetFolderEID(parentOLId);
					}
				}
			}
			return parentEId;
		}

		public string GetParentIDFromChildID(string folderID)
		{
			string parentID = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
				{
					parentID = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
				}
			}
			return parentID;
		}

		public string GetFolderParentFromEID(string folderEID)
		{
			if(folderEID == "")
				return "";

			string parentID = "";
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_PARENT_ID_COL]))
				{
					parentID  = (string)_dvFldr[0][FOLDER_PARENT_ID_COL];
				}
			}
			return parentID;	
		}

		/// <summary>
		/// Scans the table rows directly rather than the view, so RowFilter is left untouched. An
		/// empty id is treated as the top level "0".
		/// </summary>
		public string[] GetAllChildFoldersForID(string ngFolderID)
		{

			if(ngFolderID.Equals(""))
			{
				ngFolderID = "0";
			}

			StringCollection childIds = new StringCollection();
			lock(this)
			{
                foreach (DataRow dr in _dvFldr.Table.Rows)
				{
					if(!Convert.IsDBNull(dr[FOLDER_PARENT_ID_COL]))
					{
						string parentNGId = (string)dr[FOLDER_PARENT_ID_COL];
						if(parentNGId.Equals(ngFolderID))
						{
							childIds.Add(Convert.ToString(dr[FOLDER_ID_COL]));
						}
					}
				}
			}

			string[] children = new string[childIds.Count];
			childIds.CopyTo(children, 0);
			return children;
		}


		/// <summary>
		/// Adds the direct children of this parent to the caller's tables, keyed by upper-cased
		/// name. Type-3 rows map to their local EID and type-4 rows to their folder id. The
		/// Contains checks keep the first entry per name and avoid Hashtable.Add throwing on a
		/// duplicate key.
		/// </summary>
		public void GetChildrenForNGOSID(string norlazaParentID, Hashtable localChildren, Hashtable webChildren)
		{
			lock(this)
			{
                _dvFldr.RowFilter = FOLDER_PARENT_ID_COL + " = '" + norlazaParentID + "'";
                for(int i = 0; i < _dvFldr.Count; i ++)
				{
					if(!Convert.IsDBNull(_dvFldr[i][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) && !Convert.IsDBNull(_dvFldr[i][FOLDER_NAME_COL]))
					{
						if((int)_dvFldr[i][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] == 3)
						{
							if(!localChildren.Contains(((string)_dvFldr[i][FOLDER_NAME_COL]).ToUpper()))
							{
								localChildren.Add(((string)_dvFldr[i][FOLDER_NAME_COL]).ToUpper(), _dvFldr[i][FOLDER_LOCAL_EID_COL]);
							}
						}
						else if((int)_dvFldr[i][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] == 4)
						{
							if(!webChildren.Contains(((string)_dvFldr[i][FOLDER_NAME_COL]).ToUpper()))
							{
								webChildren.Add(((string)_dvFldr[i][FOLDER_NAME_COL]).ToUpper(), _dvFldr[i][FOLDER_ID_COL]);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the moved flag to 1 and returns false in every case.
		/// </summary>
		public bool SetFolderToMove(string folderId)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_HAS_MOVED_COL] = 1;
				}
			}
			return false;
		}

		/// <summary>
		/// Makes folderId the holder of this EID. Other rows with the same EID and a non-null,
		/// different id are deleted first; a deletion leaves the view, so the index advances only
		/// past rows that are kept. For example, EID "E1" on rows "5" and "9" with folderId "9"
		/// deletes row "5".
		/// </summary>
		public void SetFolderEID(string folderId, string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
                    
				int row = 0;
				while(row < _dvFldr.Count)
				{
					if(!Convert.IsDBNull(_dvFldr[row][FOLDER_ID_COL]) && !((string)_dvFldr[row][FOLDER_ID_COL]).Equals(folderId))
					{
						_dvFldr[row].Delete();
					}
					else
					{
						row++;
					}
				}

				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_LOCAL_EID_COL] = folderEID;
				}
			}
		}


		public void SetFolderAsSubscription(string folderId)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] = 1;
				}
			}
		}

		public void SetFolderEIDFromFullPath(string fullPath, string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_FULL_PATH_COL + " = '" + fullPath.Replace("'", "''") + "'";
                    
				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_LOCAL_EID_COL] = folderEID;
				}
			}
		}

		/// <summary>
		/// Gives folderId to the first row with this EID. When the two differ, every existing row
		/// with that id is deleted first; when they are equal the deletion is skipped, so a row
		/// whose id already equals the EID survives.
		/// </summary>
		public void SetFolderID(string folderId, string folderEID)
		{
			lock(this)
			{
				if(!folderId.Equals(folderEID))
				{
					_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderId + "'";
                    
					//
					//  Sometimes we will be renaming a subscription that isn't
					//  really a top level subscription (placed within the hierarchy)
					//  so we fix this by removing the one that was just created
					while(_dvFldr.Count > 0)
					{
						_dvFldr[0].Delete();					
					}
				}

				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_ID_COL] = folderId;
				}
			}
		}

		/// <summary>
		/// Each assignment changes the parent id, so the row leaves the filter and the loop ends
		/// once no row has folderEID as its parent. If norlazaID equals folderEID, a matching row
		/// never leaves the filter.
		/// </summary>
		public void SetParentIDs(string norlazaID, string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_PARENT_ID_COL + " = '" + folderEID + "'";
            
				while(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_PARENT_ID_COL] = norlazaID;
				}
			}
		}

		/// <summary>
		/// Stores the name untrimmed and leaves the renamed flag as it is.
		/// </summary>
		public void SetFolderName(string folderID, string folderName)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

				if(_dvFldr.Count > 0)
				{
					Logger.Log(Logger.Level.INFO,"Renaming folder {0} from {1} to {2}", 
						folderID, _dvFldr[0][FOLDER_NAME_COL], folderName);
					_dvFldr[0][FOLDER_NAME_COL] = folderName;
				}
			}
		}

		/// <summary>
		/// BuildFullPath replaces RowFilter, so the path is built before the id filter is set. If
		/// the assignment throws, the error is logged and the row is left unchanged.
		/// </summary>
		public void SetFolderFullPath(string folderID)
		{
			lock(this)
			{
				string path  = BuildFullPath(folderID);

				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

				if(_dvFldr.Count > 0)
				{
					try
					{
						_dvFldr[0][FOLDER_FULL_PATH_COL] = path;
					}
					catch
					{
						Logger.Log(Logger.Level.ERROR, "******************** COULD NOT BUILD FULL PATH FOR FOLDER ID {0}", folderID);
					}
				}
			}
		}

		/// <summary>
		/// Only this row's path is rebuilt; its descendants keep the full paths they had stored.
		/// </summary>
		public void SetFolderParent(string folderID, string folderParentID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_ID_COL + " = '" + folderID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_PARENT_ID_COL] = folderParentID;
					// The row view on the left is evaluated before BuildFullPath changes the
					// filter, so the path is written to this folder's row.
					_dvFldr[0][FOLDER_FULL_PATH_COL] = BuildFullPath(folderID);
				}
			}
		}

		public void SetFolderMoved(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";

				if(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_HAS_MOVED_COL] = 1;
				}
			}
		}

		/// <summary>
		/// Sets the moved flag to 0 on every row.
		/// </summary>
		public void SetAllFoldersMoved()
		{
			lock(this)
			{
				foreach(DataRow dr in _dvFldr.Table.Rows)
				{
					dr[FOLDER_HAS_MOVED_COL] = 0;
				}
			}
		}

		/// <summary>
		/// Clearing the flag drops the row from the moved = 1 filter, so index 0 is always the next
		/// row and the loop ends.
		/// </summary>
		public void ResetAllMoved()
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_HAS_MOVED_COL + " = 1";

				while(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_HAS_MOVED_COL] = 0;
				}
			}
		}

		/// <summary>
		/// Works like ResetAllMoved, using the renamed flag.
		/// </summary>
		public void ResetAllRenamed()
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_RENAMED_COL + " = 1";

				while(_dvFldr.Count > 0)
				{
					_dvFldr[0][FOLDER_RENAMED_COL] = 0;
				}
			}
		}

		public void SetAllFoldersDeleted()
		{
			lock(this)
			{
				foreach(DataRow dr in _dvFldr.Table.Rows)
				{
					dr[FOLDER_DELETED_COL] = 1;
				}
			}
		}

		/// <summary>
		/// Sets the deleted flag to 1 on every row, the same as SetAllFoldersDeleted.
		/// </summary>
		public void SetFolderNameByEID()
		{
			lock(this)
			{
				foreach(DataRow dr in _dvFldr.Table.Rows)
				{
					dr[FOLDER_DELETED_COL] = 1;
				}
			}
		}

		/// <summary>
		/// Only the current type is checked: 0, 3 or 4 become 2, while 1 stays 1. The type is cast
		/// without a DBNull check.
		/// </summary>
		public void SetFolderAsManual(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
				if(_dvFldr.Count > 0)
				{
					if((int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] == 0 ||
						(int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] > 1)
					{
						_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] = 2;
					}
				}
			}
		}

		/// <summary>
		/// Only a manual type (2) goes back to 0.
		/// </summary>
		public void SetFolderAsNormal(string folderEID)
		{
			lock(this)
			{
				_dvFldr.RowFilter = FOLDER_LOCAL_EID_COL + " = '" + folderEID + "'";
				if(_dvFldr.Count > 0 && !Convert.IsDBNull(_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL]) &&
					(int)_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] == 2)
				{
					_dvFldr[0][FOLDER_IS_SUBSCRIPTION_FOLDER_COL] = 0;
				}
			}
		}

		/// <summary>
		/// Replaces each row's folder id with its local EID, then rewrites parent ids into the same
		/// EID space. For example, row "12" with EID "E1" gets id "E1", and its child's parent "12"
		/// becomes "E1".
		/// </summary>
		public void ToggleFolderIDs()
		{
			Hashtable outlookIdByNorlazaId = new Hashtable();

			lock(this)
			{
				foreach(DataRow dr in _dvFldr.Table.Rows)
				{
					if(!Convert.IsDBNull(dr[FOLDER_ID_COL]) && !Convert.IsDBNull(dr[FOLDER_LOCAL_EID_COL]))
					{
						string norlazaId  = (string)dr[FOLDER_ID_COL];
						string outlookId  = (string)dr[FOLDER_LOCAL_EID_COL];
                        
						dr[FOLDER_ID_COL] = outlookId;
                            
						// When several rows share an id, the first EID seen is the one kept in the
						// map.
						if(!outlookIdByNorlazaId.Contains(norlazaId))
						{
							outlookIdByNorlazaId.Add(norlazaId, outlookId);
						}
					}
				}

				// The map must be complete before any parent is translated, which is why this is a
				// second pass.
				foreach(DataRow dr in _dvFldr.Table.Rows)
				{
					if(!Convert.IsDBNull(dr[FOLDER_PARENT_ID_COL]))
					{
						string norlazaId  = (string)dr[FOLDER_PARENT_ID_COL];
						string outlookId;

						// A top-level parent maps to the news folder's entry id rather than to a
						// row's EID.
						if(norlazaId == "0")
						{
							outlookId = ConfigInfo.NewsFolderEntryID;
						}
						else
						{
							outlookId = (string)outlookIdByNorlazaId[norlazaId];
						}
                        dr[FOLDER_PARENT_ID_COL] = outlookId;
					}
				}
			}
		}
	}
}
