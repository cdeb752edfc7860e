/*
 * Takes an address that is typed or picked in an open-file dialog and loads it as XML when OK is
 * pressed. The document is kept only if it has an /opml/body element. Errors appear in a message
 * box and leave the dialog open so the address can be corrected; dirDoc is set only on success,
 * just before the dialog closes with OK.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Asks for the address of an OPML directory that is not in the wizard's list (a web address
	/// or a file) and loads it. OK only when the address gave an OPML document; DirDoc holds it.
	/// </summary>
	public class AddDirectory : GlobalizedForm
	{
		private System.Windows.Forms.Label lblAddress;
		private System.Windows.Forms.TextBox txtAddress;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		private XmlDocument dirDoc = null;

		public AddDirectory()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The loaded directory, null until OK.
		/// </summary>
		public XmlDocument DirDoc
		{
			get { return dirDoc; }
		}

		private string Address
		{
			get { return txtAddress.Text.Trim(); }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblAddress = new System.Windows.Forms.Label();
			this.txtAddress = new System.Windows.Forms.TextBox();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblAddress
			// 
			this.lblAddress.Location = new System.Drawing.Point(12, 12);
			this.lblAddress.Name = "lblAddress";
			this.lblAddress.Size = new System.Drawing.Size(370, 16);
			this.lblAddress.TabIndex = 0;
			this.lblAddress.Text = "[lblAddress]";
			// 
			// txtAddress
			// 
			this.txtAddress.Location = new System.Drawing.Point(12, 32);
			this.txtAddress.Name = "txtAddress";
			this.txtAddress.Size = new System.Drawing.Size(290, 20);
			this.txtAddress.TabIndex = 1;
			this.txtAddress.Text = "";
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
			this.btnOk.Location = new System.Drawing.Point(226, 66);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(76, 23);
			this.btnOk.TabIndex = 3;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(306, 66);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// AddDirectory
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(394, 101);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnCancel,
																		  this.btnOk,
																		  this.btnBrowse,
																		  this.txtAddress,
																		  this.lblAddress});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddDirectory";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.ResumeLayout(false);
		}
		#endregion

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = _S("OpmlFilter");
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				txtAddress.Text = dlg.FileName;
			}
			dlg.Dispose();
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			if (Address.Length == 0)
			{
				MsgBox(MessageBoxIcon.Error, "Required");
				return;
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				XmlDocument doc = new XmlDocument();
				// As with the wizard's own directories, no DTDs or entities are fetched.
				doc.XmlResolver = null;
				// XmlDocument.Load accepts a URL or a file path, so both kinds of address go
				// through this one call.
				doc.Load(Address);
				// A well-formed document without that element is refused, and dirDoc stays unset.
				if (doc.SelectSingleNode("/opml/body") == null)
				{
					MsgBox(MessageBoxIcon.Error, "NotOpml");
					return;
				}
				dirDoc = doc;
			}
			catch (Exception ex)
			{
				MsgBox(MessageBoxIcon.Error, "ErrorLoading", ex.Message);
				return;
			}
			finally
			{
				// Restores the cursor on every exit, including the early returns inside the try.
				Cursor.Current = Cursors.Default;
			}
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
