/*
 * Builds a tree of the news folder and all folders below it, lets the user pick one, and hands
 * that folder to the caller. PromptForFolder opens the news folder from the IDs in ConfigInfo.
 * AddFolder walks it recursively and stores each folder both as its node's Tag and in folders.
 * btnOk_Click checks the item type and sets picked. The finally block in PromptForFolder releases
 * every listed folder except picked, which the caller then owns.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using GarbeBex.Util;

using Microsoft.Office.Interop.Outlook;

namespace GarbeBex
{
	/// <summary>
	/// Lets the user pick the news folder or one of the folders under it, shown as a tree. Only
	/// folders that hold mail or posts can be chosen. Outlook 2002 and later show the folder
	/// path beside the tree.
	/// </summary>
	public class SelectFolder : GlobalizedForm
	{
		private System.Windows.Forms.Label lblSelect;
		private System.Windows.Forms.TreeView treeFolders;
		private System.Windows.Forms.Label lblPath;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		private bool isOutlookXP = false;
		private ArrayList folders = new ArrayList();
		private MAPIFolder picked = null;

		public SelectFolder(bool isOutlookXP)
		{
			InitializeComponent();
			this.isOutlookXP = isOutlookXP;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblSelect = new System.Windows.Forms.Label();
			this.treeFolders = new System.Windows.Forms.TreeView();
			this.lblPath = new System.Windows.Forms.Label();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblSelect
			// 
			this.lblSelect.Location = new System.Drawing.Point(12, 12);
			this.lblSelect.Name = "lblSelect";
			this.lblSelect.Size = new System.Drawing.Size(290, 16);
			this.lblSelect.TabIndex = 0;
			this.lblSelect.Text = "[lblSelect]";
			// 
			// treeFolders
			// 
			this.treeFolders.HideSelection = false;
			this.treeFolders.Location = new System.Drawing.Point(12, 32);
			this.treeFolders.Name = "treeFolders";
			this.treeFolders.Size = new System.Drawing.Size(290, 240);
			this.treeFolders.TabIndex = 1;
			this.treeFolders.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeFolders_AfterSelect);
			// 
			// lblPath
			// 
			this.lblPath.Location = new System.Drawing.Point(12, 278);
			this.lblPath.Name = "lblPath";
			this.lblPath.Size = new System.Drawing.Size(290, 16);
			this.lblPath.TabIndex = 2;
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(146, 300);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(76, 23);
			this.btnOk.TabIndex = 3;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(226, 300);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// SelectFolder
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(314, 335);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnCancel,
																		  this.btnOk,
																		  this.lblPath,
																		  this.treeFolders,
																		  this.lblSelect});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectFolder";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Shows the folders under the news folder and returns the one picked, or null when the
		/// user cancels or the news folder cannot be found. Every other folder is released.
		/// </summary>
		public MAPIFolder PromptForFolder(NameSpace ns)
		{
			// Reset so that a cancelled second prompt on the same form does not return the first
			// prompt's folder.
			picked = null;
			try
			{
				// Throws when the stored IDs no longer name a folder; the catch then shows
				// NoNewsFolder and null is returned.
				MAPIFolder newsFolder = ns.GetFolderFromID(ConfigInfo.NewsFolderEntryID, ConfigInfo.NewsFolderStoreID);
				TreeNode root = AddFolder(newsFolder);
				treeFolders.Nodes.Add(root);
				root.Expand();
				treeFolders.SelectedNode = root;

				// btnOk_Click keeps the choice; Cancel leaves none.
				ShowDialog();
			}
			catch (System.Exception ex)
			{
				Logger.Log(Logger.Level.ERROR, "Exception selecting a folder under the news folder", ex);
				MsgBox(MessageBoxIcon.Error, "NoNewsFolder");
			}
			finally
			{
				foreach (MAPIFolder folder in folders)
				{
					if (folder != picked)
						NGUtils.ReleaseComObject(folder);
				}
				folders.Clear();
			}
			return picked;
		}

		private TreeNode AddFolder(MAPIFolder folder)
		{
			// Added before the children are read, so it is still released if reading them throws.
			folders.Add(folder);
			TreeNode node = new TreeNode(folder.Name);
			node.Tag = folder;

			Folders children = folder.Folders;
			MAPIFolder child = children.GetFirst();
			// GetNext returns null after the last child, which ends the loop.
			while (child != null)
			{
				node.Nodes.Add(AddFolder(child));
				child = children.GetNext();
			}
			NGUtils.ReleaseComObject(children);
			return node;
		}

		private void treeFolders_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			lblPath.Text = isOutlookXP ? ((MAPIFolder) e.Node.Tag).FolderPath : "";
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			if (treeFolders.SelectedNode == null)
				return;

			MAPIFolder folder = (MAPIFolder) treeFolders.SelectedNode.Tag;
			OlItemType itemType = folder.DefaultItemType;
			// For example, a folder whose default type is appointments is refused and the dialog
			// stays open.
			if (itemType != OlItemType.olMailItem && itemType != OlItemType.olPostItem)
			{
				MsgBox(MessageBoxIcon.Warning, "MailOrPost");
				return;
			}
			picked = folder;
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
