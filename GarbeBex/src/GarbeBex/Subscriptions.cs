/*
 * A modal dialog that shows the subscriptions held by a SubscriptionManager in a sortable ListView
 * and lets the user add, edit, delete, import, export and retrieve them. The constructor reads
 * saved bounds from ConfigInfo, Load fills the list from news.localSubscriptionList, and Closing
 * writes the bounds back. Each ListViewItem keeps its Subscription in Tag, so the handlers reach
 * the manager's objects through the selection, then either patch the affected rows or clear and
 * reload the list. Changes are persisted through the manager's OPML write calls, and folder work
 * goes through the PostManager. Most handlers catch every exception and show it only when
 * ConfigInfo.DebugMode is set.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using System.IO;
using System.Resources;
using GarbeBex.Aggregator;
using GarbeBex.FeedWizard;

namespace GarbeBex
{
	/// <summary>
	/// The form only holds the SubscriptionManager and PostManager it is given. It creates one
	/// ListViewColumnSorter, which both the initial load and the column clicks reuse.
	/// </summary>
	public class Subscriptions : GlobalizedForm
	{
		private System.Windows.Forms.Button btnExport;
		private System.Windows.Forms.Button btnEdit;
		private System.Windows.Forms.Button btnImport;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.Button btnDelete;
		private System.Windows.Forms.ListView lstSubscriptions;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.HelpProvider helpProvider1;
		private ListViewColumnSorter columnSorter;
		private System.Windows.Forms.Button btnHelp;
		private System.Windows.Forms.Button btnRetrieve;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem mnuAddFeed;
		private System.Windows.Forms.MenuItem mnuFeedWizard;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;

		/// <summary>
		/// Its localSubscriptionList is the source of every row. The same instance is passed on to
		/// the import, edit, add and retrieve helpers opened from this form.
		/// </summary>
		private SubscriptionManager news = null;
		private PostManager postManager = null;
		// the saved outer size, set in Load after the form's scaling so it is not scaled again
		private Size restoredSize = Size.Empty;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        public Subscriptions(SubscriptionManager news, PostManager postManager)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The expected format is "x,y,width,height", as written by Subscriptions_Closing. Any
			// other count of parts leaves the designer's CenterScreen position and an empty
			// restoredSize.
			string bounds = ConfigInfo.SubscriptionsDialogBounds;
			string[] parts = bounds.Split(new char[]{','});
			if(parts.Length == 4)
			{
				// InitializeComponent sets CenterScreen, so switching to Manual is what makes the
				// saved Location take effect.
				this.StartPosition = FormStartPosition.Manual;
				this.Location = new Point(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]));

				int width = 0;
				int height = 0;
				// Each side is clamped against the matching screen side. For example, a saved
				// height of 1200 on a 1080-pixel-high virtual screen becomes 1005.
				height = Convert.ToInt32(parts[3]);
				width = Convert.ToInt32(parts[2]);

				// VirtualScreen spans all monitors. A size that fits the combined desktop is
				// therefore kept even when it is larger than a single monitor.
				Rectangle r = SystemInformation.VirtualScreen;
				if(r.Height < height)
					height = r.Height - 75;

				if(r.Width < width)
					width = r.Width - 75;

				restoredSize = new Size(width, height); 
			}
			
			this.news = news; 
			this.postManager = postManager;
			// The sorter is attached before any rows are added, so the Sort call in
			// LoadSubscriptions already uses it.
			this.columnSorter = new ListViewColumnSorter(); 
			this.lstSubscriptions.ListViewItemSorter = this.columnSorter; 
		
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Subscriptions)); 
			btnExport = new System.Windows.Forms.Button();
			btnEdit = new System.Windows.Forms.Button();
			btnImport = new System.Windows.Forms.Button();
			btnAdd = new System.Windows.Forms.Button();
			btnDelete = new System.Windows.Forms.Button();
			lstSubscriptions = new System.Windows.Forms.ListView();
			columnHeader1 = new System.Windows.Forms.ColumnHeader();
			columnHeader2 = new System.Windows.Forms.ColumnHeader();
			columnHeader3 = new System.Windows.Forms.ColumnHeader();
			columnHeader4 = new System.Windows.Forms.ColumnHeader();
			columnHeader5 = new System.Windows.Forms.ColumnHeader();
			btnClose = new System.Windows.Forms.Button();
			helpProvider1 = new System.Windows.Forms.HelpProvider();
			btnHelp = new System.Windows.Forms.Button();
			btnRetrieve = new System.Windows.Forms.Button();
			contextMenu1 = new System.Windows.Forms.ContextMenu();
			mnuAddFeed = new System.Windows.Forms.MenuItem();
			mnuFeedWizard = new System.Windows.Forms.MenuItem();
			SuspendLayout();
			btnExport.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			btnExport.Location = new System.Drawing.Point(565, 144);
			btnExport.Name = "btnExport";
			btnExport.Size = new System.Drawing.Size(91, 23);
			btnExport.TabIndex = 5;
			btnExport.Text = "[btnExport]";
			btnExport.Click += new System.EventHandler(this.btnExport_Click);
			btnEdit.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			btnEdit.Enabled = false;
			btnEdit.Location = new System.Drawing.Point(565, 48);
			btnEdit.Name = "btnEdit";
			btnEdit.Size = new System.Drawing.Size(91, 23);
			btnEdit.TabIndex = 2;
			btnEdit.Text = "[btnEdit]";
			btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
			btnImport.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			btnImport.Location = new System.Drawing.Point(565, 112);
			btnImport.Name = "btnImport";
			btnImport.Size = new System.Drawing.Size(91, 23);
			btnImport.TabIndex = 4;
			btnImport.Text = "[btnImport]";
			btnImport.Click += new System.EventHandler(this.btnImport_Click);
			btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			btnAdd.Image = ((System.Drawing.Bitmap)(resources.GetObject("btnAdd.Image")));
			btnAdd.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			btnAdd.Location = new System.Drawing.Point(565, 16);
			btnAdd.Name = "btnAdd";
			btnAdd.Size = new System.Drawing.Size(91, 23);
			btnAdd.TabIndex = 1;
			btnAdd.Text = "[btnAdd]";
			btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			btnDelete.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			btnDelete.Enabled = false;
			btnDelete.Location = new System.Drawing.Point(565, 80);
			btnDelete.Name = "btnDelete";
			btnDelete.Size = new System.Drawing.Size(91, 23);
			btnDelete.TabIndex = 3;
			btnDelete.Text = "[btnDelete]";
			btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			lstSubscriptions.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			lstSubscriptions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.columnHeader1,
																						  this.columnHeader2,
																						  this.columnHeader3,
																						  this.columnHeader4,
																						  this.columnHeader5});
			lstSubscriptions.FullRowSelect = true;
			lstSubscriptions.HideSelection = false;
			lstSubscriptions.Location = new System.Drawing.Point(16, 16);
			lstSubscriptions.Name = "lstSubscriptions";
			lstSubscriptions.Size = new System.Drawing.Size(544, 308);
			lstSubscriptions.Sorting = System.Windows.Forms.SortOrder.Ascending;
			lstSubscriptions.TabIndex = 0;
			lstSubscriptions.View = System.Windows.Forms.View.Details;
			lstSubscriptions.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lstSubscriptions_KeyDown);
			lstSubscriptions.DoubleClick += new System.EventHandler(this.lstSubscriptions_DoubleClick);
			lstSubscriptions.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstSubscriptions_ColumnClick);
			lstSubscriptions.SelectedIndexChanged += new System.EventHandler(this.lstSubscriptions_SelectedIndexChanged);
			columnHeader1.Text = "[columnHeader1]";
			columnHeader1.Width = 160;
			columnHeader2.Text = "[columnHeader2]";
			columnHeader2.Width = 200;
			columnHeader3.Text = "[columnHeader3]";
			btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btnClose.Location = new System.Drawing.Point(565, 300);
			btnClose.Name = "btnClose";
			btnClose.Size = new System.Drawing.Size(91, 23);
			btnClose.TabIndex = 8;
			btnClose.Text = "[btnClose]";
			btnClose.Click += new System.EventHandler(this.btnClose_Click);
			btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			btnHelp.Location = new System.Drawing.Point(565, 268);
			btnHelp.Name = "btnHelp";
			btnHelp.Size = new System.Drawing.Size(91, 23);
			btnHelp.TabIndex = 7;
			btnHelp.Text = "[btnHelp]";
			btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			btnRetrieve.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			btnRetrieve.Enabled = false;
			btnRetrieve.Location = new System.Drawing.Point(565, 176);
			btnRetrieve.Name = "btnRetrieve";
			btnRetrieve.Size = new System.Drawing.Size(91, 23);
			btnRetrieve.TabIndex = 6;
			btnRetrieve.Text = "[btnRetrieve]";
			btnRetrieve.Click += new System.EventHandler(this.btnRetrieve_Click);
			contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					mnuAddFeed,
																					mnuFeedWizard});
			mnuAddFeed.Index = 0;
			mnuAddFeed.Text = "[mnuAddFeed]";
			mnuAddFeed.Click += new System.EventHandler(this.mnuAddFeed_Click);
			mnuFeedWizard.Index = 1;
			mnuFeedWizard.Text = "[mnuFeedWizard]";
			mnuFeedWizard.Click += new System.EventHandler(this.mnuFeedWizard_Click);
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(664, 338);
			this.Controls.Add(this.btnRetrieve);
			this.Controls.Add(this.btnHelp);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.btnExport);
			this.Controls.Add(this.btnEdit);
			this.Controls.Add(this.btnImport);
			this.Controls.Add(this.btnAdd);
			this.Controls.Add(this.btnDelete);
			this.Controls.Add(this.lstSubscriptions);
			this.helpProvider1.SetHelpKeyword(this, "refsubscriptionlist.htm");
			this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Topic);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Subscriptions";
			this.helpProvider1.SetShowHelp(this, true);
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "[Title]";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Subscriptions_Closing);
			this.Load += new System.EventHandler(this.Subscriptions_Load);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Order of steps: restore the size, pass the column headers and menu items to
		/// GlobalizeControl under their own names, then fill the list behind a wait cursor.
		/// </summary>
		private void Subscriptions_Load(object sender, System.EventArgs e)
		{
			if (!restoredSize.IsEmpty)
				this.Size = restoredSize;
			GlobalizeControl(this.columnHeader1, "columnHeader1");
			GlobalizeControl(this.columnHeader2, "columnHeader2");
			GlobalizeControl(this.columnHeader3, "columnHeader3");
			GlobalizeControl(this.columnHeader4, "columnHeader4");
			GlobalizeControl(this.columnHeader5, "columnHeader5");
			GlobalizeControl(this.mnuAddFeed, "mnuAddFeed");
			GlobalizeControl(this.mnuFeedWizard, "mnuFeedWizard");

			Cursor.Current = Cursors.WaitCursor; 
			try
			{
				// btnHelp_Click reads HelpNamespace back, so it has to be set here before the help
				// button can work.
				helpProvider1.HelpNamespace = ConfigInfo.HelpPath;

				LoadSubscriptions();
			}
			catch(Exception oException)
			{
				// An exception thrown part way through loading leaves whatever rows were already
				// added. The user sees a message only in debug mode.
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
			finally
			{
				Cursor.Current = Cursors.Default; 
			}
		}

		/// <summary>
		/// Appends one row per subscription and never clears, so callers that reload must clear
		/// Items first. The columns are title, url, folder, last checked, and a Yes/No flag. A null
		/// list adds nothing, but the sort still runs.
		/// </summary>
		private void LoadSubscriptions()
		{
			Subscription[] sites = news.localSubscriptionList;
			if(null != sites)
			{
				lstSubscriptions.BeginUpdate();
				foreach(Subscription t in sites)
				{
					ListViewItem lvi = new ListViewItem(t.title);
					lvi.Tag = t;
					
					lvi.SubItems.Add(t.url);
					string folderName = t.FolderName;
					
					// A null FolderName is turned into an empty string so that the Length test
					// below cannot throw.
					if(folderName == null)
						folderName = "";

					// The auto-folder flag takes precedence over any stored name. Only a manual,
					// empty name shows the FolderBase text.
					if(t.AutoFolderName == true)
					{
						folderName = _S("FolderAuto");
					}
					else if(folderName.Length == 0)
					{
						folderName = _S("FolderBase");
					}
					
					lvi.SubItems.Add(folderName);
					lvi.SubItems.Add(t.LastChecked.ToString());
                    // The flag is inverted: "Yes" is shown when the subscription is not private.
                    lvi.SubItems.Add(!t.IsPrivate ? _S("Yes") : _S("No"));
					lstSubscriptions.Items.Add(lvi);
				}
				lstSubscriptions.EndUpdate();
			}
			// Every reload resets sorting to the first column, ascending, which discards a column
			// the user chose earlier.
			columnSorter.SortColumn = 0;
			columnSorter.Order = SortOrder.Ascending;
			lstSubscriptions.Sort();
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			// delete...
			try
			{
				int iCount = lstSubscriptions.SelectedItems.Count;
				if(iCount > 0)
				{
					// The selection count picks the singular or plural confirmation key.
					if(MsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question, iCount == 1 ? "VerifyDelete1" : "VerifyDeleteMany" ) == DialogResult.Yes)
					{
						ArrayList deletedFolders = new ArrayList();
                        ArrayList aSubToDelete = new ArrayList();

						lstSubscriptions.BeginUpdate();
						foreach(ListViewItem selectedItem in lstSubscriptions.SelectedItems)
						{
							Subscription sub = (Subscription)selectedItem.Tag;
							string eid = sub.LocalFolderEID;

							// Only distinct, non-empty EIDs are collected, so each local folder is
							// checked and offered for deletion once even if several deleted
							// subscriptions shared it.
							if(eid != null && eid.Length > 0 && deletedFolders.Contains(eid) == false)
							{
								deletedFolders.Add(eid);
							}

                            aSubToDelete.Add(sub);
							lstSubscriptions.Items.Remove(selectedItem);
						}

                        // SiteUsingFolder scans news.localSubscriptionList. The removal therefore
                        // has to come first, or a folder used only by the deleted subscriptions
                        // would still count as in use.
                        news.RemoveBulk(aSubToDelete);
						lstSubscriptions.EndUpdate();
						news.WriteToOPML();			

						//for every site in the list, make sure that the destination folder isn't used
						Cursor.Current = Cursors.WaitCursor; 

						StringCollection unusedFolders = new StringCollection();

						foreach(string eid in deletedFolders)
						{
							if(SiteUsingFolder(eid) == false)
							{
								unusedFolders.Add(eid);
							}
						}

						//if there are folders to be deleted, ask the user if it is OK to delete the folders
						Cursor.Current = Cursors.Default; 

						if(unusedFolders.Count > 0)
						{
							string sMessage = "";
							if(unusedFolders.Count == 1)
							{
								// With one folder its name fills the message. With several, the
								// names are joined with ", ", for example "A, B, C".
								sMessage = _S("UnusedFolder1", postManager.GetFolderName(unusedFolders[0]));
							}
							else
							{
								string folders = "";
								foreach(string eid in unusedFolders)
								{
									if(folders.Length > 0)
										folders += ", ";

									folders += postManager.GetFolderName(eid);
								}
								sMessage = _S("UnusedFolderMany", folders);
							}

							//have the user confirm and delete the folders
							if(MessageBox.Show(this, sMessage, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
							{
								foreach(string eid in unusedFolders)
								{
									// Folders are removed only after this second confirmation.
									// Answering No keeps the folders, but the subscriptions are
									// already deleted and written out.
									postManager.DeleteFolderByEID(eid);
								}
							}
						}
					}
				}
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		/// <summary>
		/// The argument is compared with LocalFolderEID. The comparison is
		/// case-sensitive, and subscriptions with a null EID never match a non-empty value.
		/// </summary>
		private bool SiteUsingFolder(string folderEID)
		{
			// A linear scan that returns at the first subscription whose EID matches.
			foreach(Subscription sub in news.localSubscriptionList)
			{
				if(String.Compare(sub.LocalFolderEID, folderEID) == 0)
				{
					return true;
				}
			}
			return false;
		}

		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			// The point is in button coordinates, so (Width, 0) opens the menu at the button's top
			// right corner.
			contextMenu1.Show(this.btnAdd, new Point(this.btnAdd.Width, 0));
		}

		private void btnImport_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The backup is taken before the dialog, even if it is later cancelled, so that a
				// failed merge sync can restore it.
				news.BackupSubscriptions(); 

				// The token is remembered so it can be put back after the merge sync has run.
				string token = news.GlobalSyncToken; 
				ImportSubs importDialog = new ImportSubs(news);
				DialogResult dr = importDialog.ShowDialog(this); 
				if(dr == DialogResult.OK)
				{
					Cursor.Current = Cursors.WaitCursor; 

					//reload the subscription list
					this.lstSubscriptions.Items.Clear(); 

                    if (ConfigInfo.NORLAZASyncSubscriptions == true)
                    {
                        //get the list of new subscriptions, to move them back to their folders after the merge
                        Subscription[] subsArray = news.GetNewImportedSubscriptions();

                        //do a merge sync to upload the new subs to NORLAZA
                        try
                        {
                            news.DoManualSync(SyncManager.ManualSyncMode.Merge, false, false);
                        }
                        catch (Exception ex)
                        {
                            // A failed merge is reported and the backup restored, but the token
                            // restore and folder moves below still run.
                            MsgBox("Exception", ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message);
                            news.RestoreSubscriptionBackup();
                        }

                        //restore the original sync token
                        news.GlobalSyncToken = token;

                        //move the new sites back to their original folders
                        foreach (Subscription sub in subsArray)
                        {
                            // Only manually placed subscriptions with a non-empty folder name are
                            // moved. Auto-folder and base-folder ones are left where the merge put
                            // them.
                            if (sub.AutoFolderName == false && sub.FolderName != "")
                            {
                                news.MoveSubscription(sub, sub.LocalFolderEID);
                            }
                        }
                    }
					this.LoadSubscriptions();
				}
			}
			catch(Exception oException)
			{
				MsgBox("Exception", ConfigInfo.DebugMode ? oException.Message + "\r\n\r\n" + oException.StackTrace : oException.Message);
			}
			finally
			{
				Cursor.Current = Cursors.Default; 
			}
		}

		/// <summary>
		/// After editing, the whole list is rebuilt, because EditSelectedSites itself only updates
		/// the url and folder cells.
		/// </summary>
		private void btnEdit_Click(object sender, System.EventArgs e)
		{
			try
			{
				this.EditSelectedSites();

				lstSubscriptions.BeginUpdate();
				lstSubscriptions.Items.Clear();
				LoadSubscriptions();
				lstSubscriptions.EndUpdate();
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		/// <summary>
		/// Snapshots the credential mode, user name, password and domain of each selected
		/// subscription before the editor opens. After OK the same Subscription objects are read
		/// back, so these arrays are the only record of the earlier values passed to
		/// NotifySubscriptionEdited.
		/// </summary>
		private void EditSelectedSites()
		{
			int iCount = lstSubscriptions.SelectedItems.Count;
			if(iCount > 0)
			{
				// All five arrays are indexed in step: entry i belongs to the i-th selected row.
				Subscription.CredentialMode[] subMode = new Subscription.CredentialMode[iCount];

				string[] startUsernames = new string[iCount];
				string[] startPasswords = new string[iCount];
				string[] startDomains = new string[iCount];

				Subscription[] subs = new Subscription[iCount];

				//record the current states of the subscriptions
				for(int i = 0; i < iCount; i++)
				{
					subs[i] = (Subscription)(lstSubscriptions.SelectedItems[i].Tag); 
					subMode[i] = subs[i].SubscriptionCredentialMode;
					startUsernames[i] = subs[i].UserName; 
					startPasswords[i] = subs[i].Password; 
					startDomains[i] = subs[i].Domain; } 

				EditSubscription editor = new EditSubscription(subs, postManager, news);
				if(editor.ShowDialog() == DialogResult.OK)
				{
					for(int i = 0; i < iCount; i++)
					{
						// Row i of SelectedItems is taken to be the same row whose Tag filled
						// subs[i] before the dialog.
						ListViewItem lvi = lstSubscriptions.SelectedItems[i];
						
						string sFolderName = subs[i].FolderName;
						if(subs[i].AutoFolderName == true)
						{
							sFolderName = _S("FolderAuto");
						}
						else if(sFolderName.Length == 0)
						{
							sFolderName = _S("FolderBase");
						}

						// The old url is read from the row before it is overwritten, so the
						// manager receives both the old and the new address.
						string sOldUrl = lvi.SubItems[1].Text;

						//update the listview
						lvi.SubItems[1].Text = subs[i].url; 
						lvi.SubItems[2].Text = sFolderName;

						news.NotifySubscriptionEdited(subs[i], sOldUrl, subMode[i], startUsernames[i], startPasswords[i], startDomains[i], false);  
					} 

					//write out the list
					news.WriteToOPML();
				}
				// The editor is disposed after both OK and Cancel.
				editor.Dispose(); 
			}
		}

		/// <summary>
		/// Delete, Edit and Retrieve start disabled in the designer. They are enabled exactly while
		/// at least one row is selected.
		/// </summary>
		private void lstSubscriptions_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int iCount = lstSubscriptions.SelectedItems.Count;
			btnDelete.Enabled = iCount > 0;
			btnEdit.Enabled = iCount > 0;
			btnRetrieve.Enabled = iCount > 0;
			
		}

		private void btnExport_Click(object sender, System.EventArgs e)
		{
			try
			{
				SaveFileDialog oDialog = new SaveFileDialog();
				oDialog.Filter = _S("FilterList");
				oDialog.FilterIndex = 1;
				oDialog.RestoreDirectory = true;
				DialogResult oResult = oDialog.ShowDialog();
				if(oResult == DialogResult.OK)
				{
					// Repaints the area uncovered by the file dialog before the wait cursor
					// appears.
					this.Refresh(); 
					Cursor.Current = Cursors.WaitCursor; 
					try
					{
						// export the currently in memory subscription tree structure to the OPML file
						// rather than an export of the file
						string filename = oDialog.FileName;

						// The second argument is false here, whereas the wizard's writes pass
						// true.
						news.DoWriteToOPML(filename, false);
					}
					finally
					{
						Cursor.Current = Cursors.Default; 
					}
				}
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		/// <summary>
		/// Builds a flat OPML document with an empty head and one outline per subscription,
		/// carrying the title, description, xmlUrl and htmlUrl attributes. Any existing file is
		/// deleted first. The parameterless UTF8Encoding writes no byte order mark.
		/// </summary>
		private void ExportToFile(string filename)
		{
			// File.Delete does not throw when the file does not exist, so a new file name is
			// accepted.
			File.Delete(filename);
			XmlTextWriter wtr = new XmlTextWriter(filename, new UTF8Encoding());
			wtr.Formatting = Formatting.Indented;
			wtr.WriteStartDocument();
			wtr.WriteStartElement("opml");
			wtr.WriteElementString("head", "");
			wtr.WriteStartElement("body");
			Subscription[] subs = news.localSubscriptionList;
			foreach(Subscription sub in subs)
			{
				wtr.WriteStartElement("outline");
				wtr.WriteAttributeString("title", sub.title);
				wtr.WriteAttributeString("description", sub.description);
				wtr.WriteAttributeString("xmlUrl", sub.url);
				wtr.WriteAttributeString("htmlUrl", sub.link);
				wtr.WriteEndElement();
			}
			// Closes body, then opml, in reverse order of opening.
			wtr.WriteEndElement();
			wtr.WriteEndElement();
			wtr.WriteEndDocument();
			wtr.Close();
		}

		/// <summary>
		/// Double-clicking runs the same edit-and-reload sequence as the Edit button.
		/// </summary>
		private void lstSubscriptions_DoubleClick(object sender, System.EventArgs e)
		{
			try
			{
				this.EditSelectedSites();

				lstSubscriptions.BeginUpdate();
				lstSubscriptions.Items.Clear();
				LoadSubscriptions();
				lstSubscriptions.EndUpdate();
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		private void btnHelp_Click(object sender, System.EventArgs e)
		{
			// Opens the same topic that the help provider shows for F1 on this form.
			Help.ShowHelp(this, helpProvider1.HelpNamespace, "refsubscriptionlist.htm");
		}

		/// <summary>
		/// Clicking the sorted column toggles its direction. Clicking another column sorts by it
		/// ascending. For example, with column 0 sorted, clicking column 2 gives column 2
		/// ascending, and clicking it again gives descending.
		/// </summary>
		private void lstSubscriptions_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			try
			{
				// Determine if the clicked column is already the column that is being sorted.
				if( e.Column == columnSorter.SortColumn ) 
				{
					// Reverse the current sort direction for this column.
					if (columnSorter.Order == SortOrder.Ascending)
					{
						columnSorter.Order = SortOrder.Descending; 
					}
					else
					{
						columnSorter.Order = SortOrder.Ascending; 
					}
				}
				else
				{
					// Set the column number that is to be sorted; default to ascending.
					columnSorter.SortColumn = e.Column; 
					columnSorter.Order = SortOrder.Ascending; 
				}

				// Perform the sort with these new sort options.
				this.lstSubscriptions.Sort(); 
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		private void btnRetrieve_Click(object sender, System.EventArgs e)
		{
			try
			{
				int iCount = lstSubscriptions.SelectedItems.Count;

				if(iCount > 0)
				{
					// The modifier keys are read when the click is handled. Shift sets aggMerge,
					// Control sets download, and both can be set at once.
					bool aggMerge =  (Control.ModifierKeys & Keys.Shift) == Keys.Shift ;
					bool download =	 (Control.ModifierKeys & Keys.Control) == Keys.Control ;

					Subscription[] subs = new Subscription[iCount];
					for(int i = 0; i < iCount; i++)
					{
						subs[i] = (Subscription)(lstSubscriptions.SelectedItems[i].Tag); 
					} 

					// A new NewsProcessor is created for each request, and retrieval covers only
					// the selected subscriptions.
					NewsProcessor processor = new NewsProcessor(postManager, news);
					processor.StartSpecificRetrieve(subs, aggMerge, download);
				}
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		private void mnuAddFeed_Click(object sender, System.EventArgs e)
		{
			try
			{
				AddSubscription addSub = new AddSubscription(news, postManager);
				DialogResult dr = addSub.ShowDialog(this);
				if(dr == DialogResult.OK)
				{
					// The row is built as in LoadSubscriptions, except that the last-checked cell
					// shows the current time. The list is not re-sorted, so the row goes wherever
					// Items.Add puts it.
					Subscription newSub = addSub.NewSubscription;

					ListViewItem lvi = new ListViewItem(newSub.title);
					lvi.Tag = newSub;
					lvi.SubItems.Add(newSub.url);
					string folderName = newSub.FolderName;

					if(newSub.AutoFolderName == true)
					{
						folderName = _S("FolderAuto");
					}
					else if(folderName.Length == 0)
					{
						folderName = _S("FolderBase");
					}

					lvi.SubItems.Add(folderName);
					lvi.SubItems.Add(DateTime.Now.ToString());
					lvi.SubItems.Add(!newSub.IsPrivate ? _S("Yes") : _S("No"));
					lstSubscriptions.Items.Add(lvi);

					// and start the retrieval process...
					NewsProcessor processor = new NewsProcessor(postManager, news);
					// Retrieval starts for the new subscription alone.
					processor.StartSpecificRetrieve(new Subscription[]{newSub});
				}
				addSub.Dispose(); 
			}
			catch(Exception oException)
			{
				if(ConfigInfo.DebugMode)
				{
					MessageBox.Show("Exception - " + oException.Message + "\r\n" + oException.StackTrace);
				}
			}
		}

		/// <summary>
		/// Applies the wizard's result in order: first remove the deleted URLs, then discover and
		/// add the new ones, write the OPML once, and start retrieval for the added subscriptions.
		/// </summary>
		private void mnuFeedWizard_Click(object sender, System.EventArgs e)
		{
			try
			{
				FeedWizardForm wizardForm = new FeedWizardForm();
				DialogResult dr = wizardForm.ShowDialog(this);
				
				// if the user clicked OK...
				if(dr == DialogResult.OK)
				{
					// check to see if something needs to be written out to the OPML file
					bool needsWrite = false;
					
					// first, do the deleted subscriptions as we may remove a subscription that will be added again
					foreach(FeedWizard.FeedUrlInfo feedInfo in wizardForm.DeleteFeedUrls)
					{
						Subscription[] locals = news.localSubscriptionList;
						foreach(Subscription sub in locals)
						{
							// URLs are compared case-insensitively through ToLower. The break
							// after a match means each wizard URL removes at most one
							// subscription.
							if(sub.url.ToLower() == feedInfo.Url.ToLower())
							{
								news.Remove(sub, false);
								needsWrite = true;
								
								foreach(ListViewItem lvi in lstSubscriptions.Items)
								{
									// Rows are matched by reference to the removed Subscription
									// held in Tag.
									if(lvi.Tag == sub)
										lvi.Remove();
								}
								
								break;
							}
						}
					}
					
					int count = wizardForm.FeedUrls.Count;
					if(count > 0)
					{
						// duplicates are already removed, so start processing
						ArrayList aSubs = new ArrayList(); 
						
						try
						{
							// user must wait
							Cursor.Current = Cursors.WaitCursor;

							foreach(FeedWizard.FeedUrlInfo feedInfo in wizardForm.FeedUrls)
							{
								// a COM interop conflict with the FeedWizard causes errors if the duplicate check is
								//   performed within the wizard, so this check will always fail on the first attempt
								//   unless it is performed again here...
								string url = feedInfo.Url; 
								// A URL that is already subscribed is skipped without any message.
								if(this.news.duplicateSubscriptionURL(url) == false)
								{
									// discover the subscription info from each url
									Subscription.CredentialMode mode = feedInfo.NORLAZA ? Subscription.CredentialMode.NORLAZA : Subscription.CredentialMode.Custom;
									GarbeBex.Aggregator.Subscription newSub = Subscription.Discover(url, mode, feedInfo.Username, feedInfo.Password, ""); 
									// Only subscriptions whose discovery succeeded are added.
									// Failed discoveries are dropped without a message.
									if(newSub.status == Subscription.State.Succeeded)
									{
										// set up the auto folder settings
										if(ConfigInfo.DefaultFolderTypeAuto == true)
										{
											newSub.AutoFolderName = true; 
											newSub.FolderName = "";
										}
										else
										{
											// manual control over the folder is requested
											// make sure the destination folder is available, otherwise default to base
											Microsoft.Office.Interop.Outlook.MAPIFolder destinationFolder = null;
											try
											{
												// The default folder is used only when it is set and
												// differs from the news folder. Otherwise, or when
												// the lookup throws, which the empty catch swallows,
												// destinationFolder stays null and the subscription
												// goes to the base folder.
												if(ConfigInfo.NewsFolderEntryID.Equals(ConfigInfo.DefaultFolderEntryID) == false && ConfigInfo.DefaultFolderEntryID != "")
												{
													destinationFolder = postManager.GetFolderFromEID(ConfigInfo.DefaultFolderEntryID, false); 
												}
											}
											catch{}

											if(destinationFolder == null)
											{
												newSub.AutoFolderName = false; 
												newSub.FolderName = "";
											}
											else
											{
												newSub.AutoFolderName = false; 
												newSub.FolderName = destinationFolder.Name; 
												newSub.LocalFolderEID = destinationFolder.EntryID;

                                                if (ConfigInfo.NORLAZASyncSubscriptions == true)
                                                {
                                                    //move the sub to the correct folder if NORLAZA sync is on
                                                    news.MoveSubscription(newSub, destinationFolder.EntryID);
                                                }
											}
											// The COM folder is released only after its Name and
											// EntryID have been copied into the subscription.
											if(destinationFolder != null)
												NGUtils.ReleaseComObject(destinationFolder); 
										}

										// add the item to the list in the form
										ListViewItem lvi = new ListViewItem(newSub.title);
										lvi.Tag = newSub;
										lvi.SubItems.Add(newSub.url);
										string folderName = newSub.FolderName;

										if(newSub.AutoFolderName == true)
										{
											folderName = _S("FolderAuto");
										}
										else if(folderName.Length == 0)
										{
											folderName = _S("FolderBase");
										}

										lvi.SubItems.Add(folderName);
										lvi.SubItems.Add(DateTime.Now.ToString());
										lvi.SubItems.Add(!newSub.IsPrivate ? _S("Yes") : _S("No"));
										lstSubscriptions.Items.Add(lvi);

										// and add it to the local list and let the manager write out the modified list
										news.Add(newSub, false);
										needsWrite = true;

										aSubs.Add(newSub); 
									}
								}
							}
						}
						finally
						{
							Cursor.Current = Cursors.Default; 
						}

						// write out to the local file
						news.WriteToOPML(true, true);
						// Clearing the flag prevents a second write below. That later write only
						// covers the case where deletions happened but the wizard returned no new
						// URLs.
						needsWrite = false;

						// and start the retrieval process...
						// count > 0 to handle the case when a user cancels the retrieval process while
						//  performing the duplicate check in the feed wizard
						if(aSubs.Count > 0)
						{
							// Only subscriptions that were actually added are retrieved.
							NewsProcessor processor = new NewsProcessor(postManager, news);
							processor.StartSpecificRetrieve((Subscription[]) aSubs.ToArray(typeof(Subscription)));
						}
					} // handles the case count > 0
					
					// write out to the local file if necessary
					if(needsWrite)
					{
						news.WriteToOPML(true, true);
					}
				}
			}
			catch(Exception oException)
			{
				// Unlike most handlers here, this one reports errors to the user regardless of
				// debug mode.
				MsgBox("ErrorAddingFeeds", oException.Message);
			}

		}

		/// <summary>
		/// Handle the delete key
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void lstSubscriptions_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Delete)
			{
				// Passes null for the event arguments, which btnDelete_Click does not read.
				btnDelete_Click(sender, null);
			}
		}

		private void Subscriptions_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The format matches the parsing in the constructor. Width and Height are the outer
			// size, the same measure that Load restores through Size. This also runs when the
			// dialog is closed with Escape through CancelButton.
			ConfigInfo.SubscriptionsDialogBounds = string.Format("{0},{1},{2},{3}", this.Location.X, this.Location.Y, this.Width, this.Height); 
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			// Close raises Closing, which saves the bounds before the form goes away.
			this.Close(); 
		}

    } // END class Subscriptions
} // END namespace GarbeBex
