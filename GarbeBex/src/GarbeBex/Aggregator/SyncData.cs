using System;
using System.Data;
using System.IO;

using GarbeBex.Util;

namespace GarbeBex.Aggregator
{
	/// <summary>
	/// In-memory sync state kept in one DataSet and written to disk as XML with its schema; posts
	/// also have a file of their own.
	/// </summary>
	public class SyncData : IDisposable
	{
		// module variables for sync DB file names
		public static string SYNC_STORE               = NGUtils.GetUserAppDataPath() + "sync.db";
		public static string POST_SYNC_STORE          = NGUtils.GetUserAppDataPath() + "posts.db";

		// module variables for db version application/check
		private static string currentVersion		= "1";
		private static string VERSION_TABLE         = "SyncDBVersionInfo";
		private static string VERSION_COL           = "Version";

		// module variables for data tables
		private DataSet _ds;
		private DataTable _postTable;
		private DataTable _folderTable;
		private DataTable _versionTable;

		// module variables for data views
		private DataView _dvVersionInfo;

		// module variables for sub classes
		private FolderSyncData _folderSyncData;
		private PostSyncData   _postSyncData;                  
		// module properties:
		// sub classes
		public FolderSyncData folderSyncData
		{
			get { return _folderSyncData; }
		}
		public PostSyncData postSyncData
		{
			get { return _postSyncData; }
		}


		private DateTime  lastUpdate_ = DateTime.MinValue;
		public DateTime LastUpdate
		{
			get { return lastUpdate_; }
			set { lastUpdate_ = value; }
		}

		public SyncData()
		{
			// check if the db has been upgraded to the new version
			bool dbVersionisChanged = false;
			string dbVersion = "";
		  
			// create an empty in memory copy of sync db
			_ds = new DataSet("SyncData");

			// create the tables
			// post table
			_postTable = _ds.Tables.Add(PostSyncData.POST_STATE_TABLE_NAME);
			_postTable.Columns.Add(PostSyncData.POST_ID_COL).Unique           = true;
			_postTable.Columns.Add(PostSyncData.POST_STATE_COL).DataType      = Type.GetType("System.Int32");
			_postTable.Columns.Add(PostSyncData.POST_LAST_UPDATED_COL).DataType = Type.GetType("System.DateTime");
			_postTable.Columns.Add(PostSyncData.POST_ENTRY_ID_COL).DataType   = Type.GetType("System.String");
			_postTable.Columns.Add(PostSyncData.POST_LOCKED_FOR_SYNC_COL).DataType   = Type.GetType("System.Int32");

			// folder table
			_folderTable = _ds.Tables.Add(FolderSyncData.FOLDER_STRUCT_TABLE_NAME);
			_folderTable.Columns.Add(FolderSyncData.FOLDER_ID_COL).DataType       = Type.GetType("System.String");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_NAME_COL).DataType     = Type.GetType("System.String");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_PARENT_ID_COL).DataType = Type.GetType("System.String");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_LOCAL_EID_COL).DataType = Type.GetType("System.String");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_FULL_PATH_COL).DataType = Type.GetType("System.String");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_IS_SUBSCRIPTION_FOLDER_COL).DataType = Type.GetType("System.Int32");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_HAS_MOVED_COL).DataType = Type.GetType("System.Int32");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_RENAMED_COL).DataType = Type.GetType("System.Int32");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_DELETED_COL).DataType = Type.GetType("System.Int32");
			_folderTable.Columns.Add(FolderSyncData.FOLDER_LOCKED_COL).DataType = Type.GetType("System.Int32");

			// add the version table
			_versionTable = _ds.Tables.Add(VERSION_TABLE);
			_versionTable.Columns.Add(VERSION_COL).DataType = Type.GetType("System.String");


			// load the database from disk
			try
			{
				// A missing or unreadable store is logged and skipped, leaving empty tables and an
				// empty version.
				Load(SYNC_STORE);
			}
			catch(Exception _e) 
			{
				Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Unable to load data set: " + _e.Message);
			}

			_dvVersionInfo = new DataView(_versionTable);

			// check the dataset version with the current version
			if (_dvVersionInfo.Count > 0)
			{
			  dbVersion = (string) _dvVersionInfo[0][VERSION_COL];
			}
			// An empty or differing stored version flags a change, which is passed to both
			// sub-stores.
			dbVersionisChanged = !currentVersion.Equals(dbVersion);

			// create the sub classes
			_postSyncData   = new PostSyncData(new DataView(_postTable), dbVersionisChanged);
			// load the post sync data from its file
			postSyncData.Load(POST_SYNC_STORE);

			_folderSyncData = new FolderSyncData(new DataView(_folderTable), dbVersionisChanged);

		}//end of method         

		/// <summary>
		/// Disposing also saves, so the file on disk is rewritten on every disposal.
		/// </summary>
		public void Dispose()
		{
			// save the latest
			Save(SYNC_STORE);

			// dispose off objects
			_postSyncData.Dispose();
			_folderSyncData.Dispose();
			_dvVersionInfo.Dispose();
			_postTable.Dispose();
			_folderTable.Dispose();
			_versionTable.Dispose();
			_ds.Dispose();

		}//end of method

		public void Load(string fileName)
		{
			// Locking the DataSet serializes Load against Save.
			lock(_ds)
			{
				try
				{
					Stream fs = new FileStream(fileName,FileMode.Open, FileAccess.Read);

					try
					{
						// ReadSchema takes the schema stored with the file along with its rows.
						_ds.ReadXml( fs, XmlReadMode.ReadSchema );
					}
					finally
					{
						if (fs != null) fs.Dispose();
					}//end of try/finally
				}
				catch (IOException _e)
				{
					Logger.Log(GarbeBex.Util.Logger.Level.INFO, "Unable to open data set: " + _e.Message);
				}
			}
		}//end of method

		public void Save(string fileName)
		{
			lock(_ds)
			{
				// update the version info table first
				if (_dvVersionInfo.Count > 0)
				{
					// The current version is stamped before writing, so a saved store is never
					// flagged as changed on the next load.
					_dvVersionInfo[0][VERSION_COL] = currentVersion;
				}
				else
				{
					_dvVersionInfo.Table.Rows.Add(new object[]{currentVersion});
				}

				_ds.WriteXml(fileName, XmlWriteMode.WriteSchema);
			}

			// The post file is saved outside the lock.
			postSyncData.Save(POST_SYNC_STORE);

		}//end of method


	}//end of class

}//end of namespace
