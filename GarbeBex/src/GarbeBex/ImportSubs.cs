/*
 * Imports an OPML file chosen by typed path or Browse. The file is loaded into an XmlDocument, and
 * outlines whose feed address is already subscribed are removed. The rest goes to
 * SubscriptionManager.AddFromOPML, and the subscription list is saved with WriteToOPML. On any
 * failure a message box with a resource key is shown and the dialog stays open.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;

using GarbeBex.Aggregator;
using GarbeBex.Util;

namespace GarbeBex
{
	/// <summary>
	/// Imports the feeds of an OPML file into the subscription list. Feeds already subscribed are
	/// left out; the others are added with the folders the file gives them and the list is saved.
	/// OK is the result only when at least one feed came in.
	/// </summary>
	public class ImportSubs : GlobalizedForm
	{
		private System.Windows.Forms.Label lblFile;
		private System.Windows.Forms.TextBox txtFile;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		/// <summary>
		/// Set once in the constructor and used for the duplicate check, the import and the save.
		/// </summary>
		private SubscriptionManager news = null;

		public ImportSubs(SubscriptionManager news)
		{
			InitializeComponent();
			this.news = news;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblFile = new System.Windows.Forms.Label();
			this.txtFile = new System.Windows.Forms.TextBox();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblFile
			// 
			this.lblFile.Location = new System.Drawing.Point(12, 12);
			this.lblFile.Name = "lblFile";
			this.lblFile.Size = new System.Drawing.Size(370, 16);
			this.lblFile.TabIndex = 0;
			this.lblFile.Text = "[lblFile]";
			// 
			// txtFile
			// 
			this.txtFile.Location = new System.Drawing.Point(12, 32);
			this.txtFile.Name = "txtFile";
			this.txtFile.Size = new System.Drawing.Size(286, 20);
			this.txtFile.TabIndex = 1;
			this.txtFile.Text = "";
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(306, 31);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(76, 23);
			this.btnBrowse.TabIndex = 2;
			this.btnBrowse.Text = "[btnBrowse]";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(226, 68);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(76, 23);
			this.btnOk.TabIndex = 3;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(306, 68);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// ImportSubs
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(394, 103);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnCancel,
																		  this.btnOk,
																		  this.btnBrowse,
																		  this.txtFile,
																		  this.lblFile});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ImportSubs";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.ResumeLayout(false);
		}
		#endregion

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openDlg = new OpenFileDialog();
			openDlg.Filter = _S("FilterList");
			openDlg.FilterIndex = 1;
			openDlg.RestoreDirectory = true;
			if (openDlg.ShowDialog(this) == DialogResult.OK)
			{
				txtFile.Text = openDlg.FileName;
			}
			openDlg.Dispose();
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			string path = txtFile.Text.Trim();
			// A path that is empty after trimming gives an error without touching the file system.
			if (path.Length == 0)
			{
				MsgBox(MessageBoxIcon.Error, "NoFile");
				return;
			}

			// The wait cursor goes back to the default before each message box, as well as in the
			// finally block.
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				XmlDocument doc = new XmlDocument();
				try
				{
					doc.Load(path);
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.Level.ERROR, "Exception loading OPML file for import", ex);
					Cursor.Current = Cursors.Default;
					MsgBox(MessageBoxIcon.Error, "CantLoad", ex.Message);
					return;
				}

				// Must come before AddFromOPML so that feeds already in the list are not added a
				// second time.
				RemoveSubscribed(doc);

				// AddFromOPML is true when at least one feed outline was added.
				if (!news.AddFromOPML(doc))
				{
					Cursor.Current = Cursors.Default;
					MsgBox(MessageBoxIcon.Warning, "NoFeeds");
					return;
				}

				// The list is saved only when at least one feed was added; the OK result then
				// closes the dialog.
				news.WriteToOPML();
				DialogResult = DialogResult.OK;
				Close();
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Drops the feed outlines whose address is already in the list, by the same rule that the
		/// Add dialog uses for a feed without a login.
		/// </summary>
		private void RemoveSubscribed(XmlDocument doc)
		{
			ArrayList subscribed = new ArrayList();
			// Matches are collected first and removed afterwards, because the list that
			// GetElementsByTagName returns is live and would change while it is enumerated.
			foreach (XmlElement outline in doc.GetElementsByTagName("outline"))
			{
				string url = outline.GetAttribute("xmlUrl");
				// Both attribute spellings are accepted. Outlines with neither, such as grouping
				// folders, are kept.
				if (url.Length == 0)
					url = outline.GetAttribute("xmlurl");
				if (url.Length > 0 && news.duplicateSubscriptionURL(url))
					subscribed.Add(outline);
			}
			foreach (XmlElement outline in subscribed)
			{
				// Removing an outline also removes any outlines nested inside it.
				outline.ParentNode.RemoveChild(outline);
			}
		}
	}
}
