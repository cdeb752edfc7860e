/*
 * Collects a prefix and a URI through two properties that trim what was typed. OK closes with
 * DialogResult.OK only when both are non-empty, and Cancel closes through the button's
 * DialogResult.
 */
using System;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// Asks for an XML namespace of the column mapping: the prefix the XPath expressions use and
	/// the namespace URI it stands for. Both are needed, as the mapping file keeps no namespace
	/// that lacks either.
	/// </summary>
	public class EditNamespace : GlobalizedForm
	{
		private System.Windows.Forms.Label lblPrefix;
		private System.Windows.Forms.TextBox txtPrefix;
		private System.Windows.Forms.Label lblURI;
		private System.Windows.Forms.TextBox txtURI;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		public EditNamespace()
		{
			InitializeComponent();
		}

		public string Prefix
		{
			get { return txtPrefix.Text.Trim(); }
			set { txtPrefix.Text = value; }
		}

		public string URI
		{
			get { return txtURI.Text.Trim(); }
			set { txtURI.Text = value; }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblPrefix = new System.Windows.Forms.Label();
			this.txtPrefix = new System.Windows.Forms.TextBox();
			this.lblURI = new System.Windows.Forms.Label();
			this.txtURI = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblPrefix
			// 
			this.lblPrefix.Location = new System.Drawing.Point(12, 15);
			this.lblPrefix.Name = "lblPrefix";
			this.lblPrefix.Size = new System.Drawing.Size(80, 16);
			this.lblPrefix.TabIndex = 0;
			this.lblPrefix.Text = "[lblPrefix]";
			// 
			// txtPrefix
			// 
			this.txtPrefix.Location = new System.Drawing.Point(96, 12);
			this.txtPrefix.Name = "txtPrefix";
			this.txtPrefix.Size = new System.Drawing.Size(100, 20);
			this.txtPrefix.TabIndex = 1;
			this.txtPrefix.Text = "";
			// 
			// lblURI
			// 
			this.lblURI.Location = new System.Drawing.Point(12, 43);
			this.lblURI.Name = "lblURI";
			this.lblURI.Size = new System.Drawing.Size(80, 16);
			this.lblURI.TabIndex = 2;
			this.lblURI.Text = "[lblURI]";
			// 
			// txtURI
			// 
			this.txtURI.Location = new System.Drawing.Point(96, 40);
			this.txtURI.Name = "txtURI";
			this.txtURI.Size = new System.Drawing.Size(286, 20);
			this.txtURI.TabIndex = 3;
			this.txtURI.Text = "";
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(226, 74);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(76, 23);
			this.btnOk.TabIndex = 4;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(306, 74);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// EditNamespace
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(394, 109);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnCancel,
																		  this.btnOk,
																		  this.txtURI,
																		  this.lblURI,
																		  this.txtPrefix,
																		  this.lblPrefix});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EditNamespace";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.ResumeLayout(false);
		}
		#endregion

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Because Prefix and URI trim, a value of only spaces is refused here too, and the
			// caller reads the trimmed text.
			if (Prefix.Length == 0 || URI.Length == 0)
			{
				MsgBox(MessageBoxIcon.Error, "Required");
				return;
			}
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
