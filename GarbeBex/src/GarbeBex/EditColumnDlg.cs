/*
 * Callers set ColumnTypeStrings and ColumnType, then show the dialog. Load fills the combo box and
 * picks the matching type. OK closes with DialogResult.OK only once the name, the type and the
 * XPath are all present.
 */
using System;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// Asks for one column of the column mapping: the name of the Outlook user property, its type
	/// (one of ColumnTypeStrings) and the XPath that picks its value out of each feed item.
	/// </summary>
	public class EditColumnDlg : GlobalizedForm
	{
		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.TextBox txtName;
		private System.Windows.Forms.Label lblType;
		private System.Windows.Forms.ComboBox cboType;
		private System.Windows.Forms.Label lblXPath;
		private System.Windows.Forms.TextBox txtXPath;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;

		/// <summary>
		/// Starts empty so that Load can pass it to AddRange and read its Length even if no list is
		/// set.
		/// </summary>
		private string[] columnTypeStrings = new string[0];
		private string columnType = null;

		public EditColumnDlg()
		{
			InitializeComponent();
		}

		public string ColumnName
		{
			get { return txtName.Text.Trim(); }
			set { txtName.Text = value; }
		}

		/// <summary>
		/// One of ColumnTypeStrings. The callers may set it before the list, so the list box is
		/// filled and the type chosen when the dialog loads.
		/// </summary>
		public string ColumnType
		{
			// Before Load selects an item, this returns the stored value; afterwards it returns
			// the user's choice.
			get { return (cboType.SelectedItem != null) ? (string) cboType.SelectedItem : columnType; }
			set { columnType = value; }
		}

		public string XPath
		{
			get { return txtXPath.Text.Trim(); }
			set { txtXPath.Text = value; }
		}

		public string[] ColumnTypeStrings
		{
			get { return columnTypeStrings; }
			set { columnTypeStrings = value; }
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblName = new System.Windows.Forms.Label();
			this.txtName = new System.Windows.Forms.TextBox();
			this.lblType = new System.Windows.Forms.Label();
			this.cboType = new System.Windows.Forms.ComboBox();
			this.lblXPath = new System.Windows.Forms.Label();
			this.txtXPath = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblName
			// 
			this.lblName.Location = new System.Drawing.Point(12, 15);
			this.lblName.Name = "lblName";
			this.lblName.Size = new System.Drawing.Size(80, 16);
			this.lblName.TabIndex = 0;
			this.lblName.Text = "[lblName]";
			// 
			// txtName
			// 
			this.txtName.Location = new System.Drawing.Point(96, 12);
			this.txtName.Name = "txtName";
			this.txtName.Size = new System.Drawing.Size(286, 20);
			this.txtName.TabIndex = 1;
			this.txtName.Text = "";
			// 
			// lblType
			// 
			this.lblType.Location = new System.Drawing.Point(12, 43);
			this.lblType.Name = "lblType";
			this.lblType.Size = new System.Drawing.Size(80, 16);
			this.lblType.TabIndex = 2;
			this.lblType.Text = "[lblType]";
			// 
			// cboType
			// 
			this.cboType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboType.Location = new System.Drawing.Point(96, 40);
			this.cboType.Name = "cboType";
			this.cboType.Size = new System.Drawing.Size(140, 21);
			this.cboType.TabIndex = 3;
			// 
			// lblXPath
			// 
			this.lblXPath.Location = new System.Drawing.Point(12, 71);
			this.lblXPath.Name = "lblXPath";
			this.lblXPath.Size = new System.Drawing.Size(80, 16);
			this.lblXPath.TabIndex = 4;
			this.lblXPath.Text = "[lblXPath]";
			// 
			// txtXPath
			// 
			this.txtXPath.Location = new System.Drawing.Point(96, 68);
			this.txtXPath.Name = "txtXPath";
			this.txtXPath.Size = new System.Drawing.Size(286, 20);
			this.txtXPath.TabIndex = 5;
			this.txtXPath.Text = "";
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(226, 102);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(76, 23);
			this.btnOk.TabIndex = 6;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(306, 102);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 7;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// EditColumnDlg
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(394, 137);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnCancel,
																		  this.btnOk,
																		  this.txtXPath,
																		  this.lblXPath,
																		  this.cboType,
																		  this.lblType,
																		  this.txtName,
																		  this.lblName});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EditColumnDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.Load += new System.EventHandler(this.EditColumnDlg_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void EditColumnDlg_Load(object sender, System.EventArgs e)
		{
			cboType.Items.Clear();
			cboType.Items.AddRange(columnTypeStrings);
			// With {"text","number"} and columnType "number", this gives 1; an unknown or unset
			// type gives -1.
			int index = (columnType != null) ? Array.IndexOf(columnTypeStrings, columnType) : -1;
			// A new column starts as text, the first type in the list.
			if (index < 0 && columnTypeStrings.Length > 0)
				index = 0;
			// With an empty list, index stays -1, nothing is selected, and OK then shows
			// "Required".
			cboType.SelectedIndex = index;
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			if (ColumnName.Length == 0 || XPath.Length == 0 || cboType.SelectedItem == null)
			{
				MsgBox(MessageBoxIcon.Error, "Required");
				return;
			}
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
