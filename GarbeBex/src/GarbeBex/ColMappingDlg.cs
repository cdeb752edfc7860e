/*
 * Shows the stored namespace prefixes and custom columns from a ColMappingInfo in two list views
 * and lets the user add, edit and delete them. Public entries are drawn in italics with a null Tag
 * and cannot be edited or deleted; private entries keep their model object in Tag, so the handlers
 * act on that object directly. Adds, edits, deletes and imports change the in-memory
 * ColMappingInfo at once, but only the OK button calls SaveMappings. Export writes whatever is in
 * memory, unsaved edits included. The window's position and size are read from the registry on
 * load and written back on every close.
 */
namespace GarbeBex
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using GarbeBex.Util;
	using Microsoft.Win32;

	/// <summary>
	/// Summary description for ColMappingDlg.
	/// </summary>
	public class ColMappingDlg : GlobalizedForm
	{
		private System.Windows.Forms.HelpProvider helpProvider1;
		private System.Windows.Forms.Panel pnlColMapping;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Panel pnlNamespaces;
		private System.Windows.Forms.ListView lstNamespaces;
		private System.Windows.Forms.Panel pnlNamespacesButtons;
		private System.Windows.Forms.Button btnAddNamespace;
		private System.Windows.Forms.Button btnDeleteNamespace;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Panel pnlColumns;
		private System.Windows.Forms.ListView lstColumns;
		private System.Windows.Forms.Panel pnlColumnButtons;
		private System.Windows.Forms.Button btnAddColumn;
		private System.Windows.Forms.Button btnDeleteColumn;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.Panel pnlButtons;
		private System.Windows.Forms.Button btnExport;
		private System.Windows.Forms.Button btnImport;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Created and loaded in ColMappingDlg_Load, so every list and button handler below relies
		/// on Load having run first.
		/// </summary>
		ColMappingInfo cmi = null;

		/// <summary>
		/// Registry path for stuff related to this dialog
		/// </summary>
		static public new string REG_KEY = ConfigInfo.KEY_NAME + "\\ColumnMappingDialog";
		

		/// <summary>
		/// Contructor for col mapping dialog
		/// </summary>
		public ColMappingDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ColMappingDlg));
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.pnlColMapping = new System.Windows.Forms.Panel();
			this.pnlButtons = new System.Windows.Forms.Panel();
			this.btnExport = new System.Windows.Forms.Button();
			this.btnImport = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.pnlColumns = new System.Windows.Forms.Panel();
			this.lstColumns = new System.Windows.Forms.ListView();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.pnlColumnButtons = new System.Windows.Forms.Panel();
			this.btnAddColumn = new System.Windows.Forms.Button();
			this.btnDeleteColumn = new System.Windows.Forms.Button();
			this.label10 = new System.Windows.Forms.Label();
			this.pnlNamespaces = new System.Windows.Forms.Panel();
			this.lstNamespaces = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.pnlNamespacesButtons = new System.Windows.Forms.Panel();
			this.btnAddNamespace = new System.Windows.Forms.Button();
			this.btnDeleteNamespace = new System.Windows.Forms.Button();
			this.label7 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.pnlColMapping.SuspendLayout();
			this.pnlButtons.SuspendLayout();
			this.pnlColumns.SuspendLayout();
			this.pnlColumnButtons.SuspendLayout();
			this.pnlNamespaces.SuspendLayout();
			this.pnlNamespacesButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlColMapping
			// 
			this.pnlColMapping.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.pnlButtons,
																						this.pnlColumns,
																						this.label10,
																						this.pnlNamespaces,
																						this.label7,
																						this.label1});
			this.pnlColMapping.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlColMapping.DockPadding.All = 10;
			this.pnlColMapping.Name = "pnlColMapping";
			this.pnlColMapping.Size = new System.Drawing.Size(654, 453);
			this.pnlColMapping.TabIndex = 13;
			// 
			// pnlButtons
			// 
			this.pnlButtons.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.btnExport,
																					 this.btnImport,
																					 this.btnOk,
																					 this.btnCancel});
			this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnlButtons.Location = new System.Drawing.Point(10, 407);
			this.pnlButtons.Name = "pnlButtons";
			this.pnlButtons.Size = new System.Drawing.Size(634, 36);
			this.pnlButtons.TabIndex = 18;
			// 
			// btnExport
			// 
			this.btnExport.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnExport.Location = new System.Drawing.Point(170, 12);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(150, 23);
			this.btnExport.TabIndex = 23;
			this.btnExport.Text = "[btnExport]";
			this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
			// 
			// btnImport
			// 
			this.btnImport.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnImport.Location = new System.Drawing.Point(14, 12);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(150, 23);
			this.btnImport.TabIndex = 22;
			this.btnImport.Text = "[btnImport]";
			this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
			// 
			// btnOk
			// 
			this.btnOk.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(326, 12);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(150, 23);
			this.btnOk.TabIndex = 24;
			this.btnOk.Text = "[btnOk]";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.btnCancel.Location = new System.Drawing.Point(482, 12);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(150, 23);
			this.btnCancel.TabIndex = 25;
			this.btnCancel.Text = "[btnCancel]";
			// 
			// pnlColumns
			// 
			this.pnlColumns.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.lstColumns,
																					  this.pnlColumnButtons});
			this.pnlColumns.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlColumns.DockPadding.Bottom = 10;
			this.pnlColumns.DockPadding.Top = 10;
			this.pnlColumns.Location = new System.Drawing.Point(10, 229);
			this.pnlColumns.Name = "pnlColumns";
			this.pnlColumns.Size = new System.Drawing.Size(634, 155);
			this.pnlColumns.TabIndex = 17;
			// 
			// lstColumns
			// 
			this.lstColumns.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.columnHeader3,
																						 this.columnHeader4,
																						 this.columnHeader5});
			this.lstColumns.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lstColumns.FullRowSelect = true;
			this.lstColumns.HideSelection = false;
			this.lstColumns.Location = new System.Drawing.Point(0, 10);
			this.lstColumns.MultiSelect = false;
			this.lstColumns.Name = "lstColumns";
			this.lstColumns.Size = new System.Drawing.Size(546, 135);
			this.lstColumns.TabIndex = 16;
			this.lstColumns.View = System.Windows.Forms.View.Details;
			this.lstColumns.DoubleClick += new System.EventHandler(this.lstColumns_DoubleClick);
			this.lstColumns.SelectedIndexChanged += new System.EventHandler(this.lstColumns_SelectedIndexChanged);
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "[columnHeader3]";
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "[columnHeader4]";
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "[columnHeader5]";
			this.columnHeader5.Width = 120;
			// 
			// pnlColumnButtons
			// 
			this.pnlColumnButtons.Controls.AddRange(new System.Windows.Forms.Control[] {
																							this.btnAddColumn,
																							this.btnDeleteColumn});
			this.pnlColumnButtons.Dock = System.Windows.Forms.DockStyle.Right;
			this.pnlColumnButtons.DockPadding.Left = 20;
			this.pnlColumnButtons.Location = new System.Drawing.Point(546, 10);
			this.pnlColumnButtons.Name = "pnlColumnButtons";
			this.pnlColumnButtons.Size = new System.Drawing.Size(88, 135);
			this.pnlColumnButtons.TabIndex = 15;
			// 
			// btnAddColumn
			// 
			this.btnAddColumn.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnAddColumn.Location = new System.Drawing.Point(2, 0);
			this.btnAddColumn.Name = "btnAddColumn";
			this.btnAddColumn.Size = new System.Drawing.Size(85, 23);
			this.btnAddColumn.TabIndex = 9;
			this.btnAddColumn.Text = "[btnAddColumn]";
			this.btnAddColumn.Click += new System.EventHandler(this.btnAddColumn_Click);
			// 
			// btnDeleteColumn
			// 
			this.btnDeleteColumn.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnDeleteColumn.Enabled = false;
			this.btnDeleteColumn.Location = new System.Drawing.Point(2, 28);
			this.btnDeleteColumn.Name = "btnDeleteColumn";
			this.btnDeleteColumn.Size = new System.Drawing.Size(85, 23);
			this.btnDeleteColumn.TabIndex = 10;
			this.btnDeleteColumn.Text = "[btnDeleteColumn]";
			this.btnDeleteColumn.Click += new System.EventHandler(this.btnDeleteColumn_Click);
			// 
			// label10
			// 
			this.label10.Dock = System.Windows.Forms.DockStyle.Top;
			this.label10.Location = new System.Drawing.Point(10, 213);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(634, 16);
			this.label10.TabIndex = 16;
			this.label10.Text = "[label10]";
			// 
			// pnlNamespaces
			// 
			this.pnlNamespaces.Controls.AddRange(new System.Windows.Forms.Control[] {
																						 this.lstNamespaces,
																						 this.pnlNamespacesButtons});
			this.pnlNamespaces.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlNamespaces.DockPadding.Bottom = 10;
			this.pnlNamespaces.DockPadding.Top = 10;
			this.pnlNamespaces.Location = new System.Drawing.Point(10, 58);
			this.pnlNamespaces.Name = "pnlNamespaces";
			this.pnlNamespaces.Size = new System.Drawing.Size(634, 155);
			this.pnlNamespaces.TabIndex = 15;
			// 
			// lstNamespaces
			// 
			this.lstNamespaces.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							 this.columnHeader1,
																							 this.columnHeader2});
			this.lstNamespaces.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lstNamespaces.FullRowSelect = true;
			this.lstNamespaces.HideSelection = false;
			this.lstNamespaces.Location = new System.Drawing.Point(0, 10);
			this.lstNamespaces.MultiSelect = false;
			this.lstNamespaces.Name = "lstNamespaces";
			this.lstNamespaces.Size = new System.Drawing.Size(546, 135);
			this.lstNamespaces.TabIndex = 17;
			this.lstNamespaces.View = System.Windows.Forms.View.Details;
			this.lstNamespaces.DoubleClick += new System.EventHandler(this.lstNamespaces_DoubleClick);
			this.lstNamespaces.SelectedIndexChanged += new System.EventHandler(this.lstNamespaces_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "[columnHeader1]";
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "[columnHeader2]";
			this.columnHeader2.Width = 180;
			// 
			// pnlNamespacesButtons
			// 
			this.pnlNamespacesButtons.Controls.AddRange(new System.Windows.Forms.Control[] {
																								this.btnAddNamespace,
																								this.btnDeleteNamespace});
			this.pnlNamespacesButtons.Dock = System.Windows.Forms.DockStyle.Right;
			this.pnlNamespacesButtons.DockPadding.Left = 20;
			this.pnlNamespacesButtons.Location = new System.Drawing.Point(546, 10);
			this.pnlNamespacesButtons.Name = "pnlNamespacesButtons";
			this.pnlNamespacesButtons.Size = new System.Drawing.Size(88, 135);
			this.pnlNamespacesButtons.TabIndex = 16;
			// 
			// btnAddNamespace
			// 
			this.btnAddNamespace.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnAddNamespace.Location = new System.Drawing.Point(2, 0);
			this.btnAddNamespace.Name = "btnAddNamespace";
			this.btnAddNamespace.Size = new System.Drawing.Size(85, 23);
			this.btnAddNamespace.TabIndex = 5;
			this.btnAddNamespace.Text = "[btnAddNamespace]";
			this.btnAddNamespace.Click += new System.EventHandler(this.btnAddNamespace_Click);
			// 
			// btnDeleteNamespace
			// 
			this.btnDeleteNamespace.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.btnDeleteNamespace.Enabled = false;
			this.btnDeleteNamespace.Location = new System.Drawing.Point(2, 28);
			this.btnDeleteNamespace.Name = "btnDeleteNamespace";
			this.btnDeleteNamespace.Size = new System.Drawing.Size(85, 23);
			this.btnDeleteNamespace.TabIndex = 6;
			this.btnDeleteNamespace.Text = "[btnDeleteNamespace]";
			this.btnDeleteNamespace.Click += new System.EventHandler(this.btnDeleteNamespace_Click);
			// 
			// label7
			// 
			this.label7.Dock = System.Windows.Forms.DockStyle.Top;
			this.label7.Location = new System.Drawing.Point(10, 42);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(634, 16);
			this.label7.TabIndex = 2;
			this.label7.Text = "[label7]";
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Top;
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(634, 32);
			this.label1.TabIndex = 1;
			this.label1.Text = "[label1]";
			// 
			// ColMappingDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(654, 453);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pnlColMapping});
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.helpProvider1.SetHelpKeyword(this, "refrenderingcols.htm");
			this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Topic);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(660, 480);
			this.Name = "ColMappingDlg";
			this.helpProvider1.SetShowHelp(this, true);
			this.ShowInTaskbar = false;
			this.Text = "[Title]";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ColMappingDlg_Closing);
			this.Load += new System.EventHandler(this.ColMappingDlg_Load);
			this.pnlColMapping.ResumeLayout(false);
			this.pnlButtons.ResumeLayout(false);
			this.pnlColumns.ResumeLayout(false);
			this.pnlColumnButtons.ResumeLayout(false);
			this.pnlNamespaces.ResumeLayout(false);
			this.pnlNamespacesButtons.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
		
		// load dialog
		private void ColMappingDlg_Load(object sender, System.EventArgs e)
		{
			// load window size and position from registry
			try
			{
				// If the key does not exist yet, OpenSubKey returns null and the next GetValue
				// throws, so the catch below handles a first run. If the key exists but a value is
				// missing, Convert.ToInt32(null) gives 0 for that value.
				RegistryKey rk = Registry.CurrentUser.OpenSubKey(REG_KEY);
				// Set to Manual before assigning Top and Left so the stored position is used
				// instead of being replaced when the form is shown.
				this.StartPosition = FormStartPosition.Manual;
				this.Top = Convert.ToInt32(rk.GetValue("Top")); // pos from top
				this.Left = Convert.ToInt32(rk.GetValue("Left")); // pos from left
				this.Height = Convert.ToInt32(rk.GetValue("Height"));
				this.Width = Convert.ToInt32(rk.GetValue("Width"));
				rk.Close();
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.Level.ERROR, "Exception retrieving column mapping dialog window size and position.", ex);
				// Falls back to centring on the parent. Any size or position values assigned
				// before the exception stay in effect.
				this.StartPosition = FormStartPosition.CenterParent;
			}

			// The header texts are bracketed placeholders set in InitializeComponent; each header
			// is passed here with its resource key.
			GlobalizeControl( columnHeader1, "columnHeader1");
			GlobalizeControl( columnHeader2, "columnHeader2");
			GlobalizeControl( columnHeader3, "columnHeader3");
			GlobalizeControl( columnHeader4, "columnHeader4");
			GlobalizeControl( columnHeader5, "columnHeader5");

			this.helpProvider1.HelpNamespace = ConfigInfo.HelpPath;

			// get current mappings...
			this.cmi = new ColMappingInfo();
			// Mappings must be loaded before PopulateColumnMappings reads them through
			// GetNamespaces and GetCustomFields.
			cmi.LoadMappings();

			// populate mappings to the list views...
			PopulateColumnMappings();
		}

		/// <summary>
		/// Clears both lists and refills them from cmi. Public entries are added before private
		/// ones, so after a refill they always appear at the top. Items added later through the Add
		/// buttons are appended at the end.
		/// </summary>
		private void PopulateColumnMappings()
		{
			// clear out lists...
			lstNamespaces.Items.Clear();
			lstColumns.Items.Clear();

			// scan public lists into list...

			// first public
			ParsingNamespace[] pns = cmi.GetNamespaces(true);
			foreach( ParsingNamespace pn in pns)
			{
				this.AddNamespaceToList(pn, true);
			}

			// and now private...
			pns = cmi.GetNamespaces(false);
			foreach( ParsingNamespace pn in pns)
			{
				this.AddNamespaceToList(pn, false);
			}
			
			// first public
			PostItemCustomFieldInternal[] pcfis = cmi.GetCustomFields(true);
			foreach( PostItemCustomFieldInternal pcfi in pcfis)
			{
				this.AddColumnToList(pcfi, true);
			}

			// and now private...
			pcfis = cmi.GetCustomFields(false);
			foreach( PostItemCustomFieldInternal pcfi in pcfis)
			{
				this.AddColumnToList(pcfi, false);
			}
		}

		/// <summary>
		/// The Tag is the only marker of editability: null means public and read-only, while a
		/// ParsingNamespace means private. The italic font is built from the item's current font
		/// plus the Italic flag.
		/// </summary>
		private void AddNamespaceToList(ParsingNamespace ns, bool isPublic)
		{
			ListViewItem lvi = new ListViewItem(ns.Prefix);
			lvi.SubItems.Add(ns.NamespaceURI);
			if (isPublic)
			{
				lvi.Font = new Font(lvi.Font, lvi.Font.Style | FontStyle.Italic);
				lvi.Tag = null;
			}
			else
			{
				lvi.Tag = ns;
			}
			this.lstNamespaces.Items.Add(lvi);
		}

		/// <summary>
		/// Subitems are name, type string and XPath, in that order, matching columnHeader3 to
		/// columnHeader5. lstColumns_DoubleClick writes to SubItems[1] and SubItems[2] by those
		/// positions.
		/// </summary>
		private void AddColumnToList(PostItemCustomFieldInternal field, bool isPublic)
		{
			ListViewItem lvi = new ListViewItem(field.FieldName);
			lvi.SubItems.Add(this.cmi.StringFromType(field.PropType));
			lvi.SubItems.Add(field.Xpath);
			if (isPublic)
			{
				lvi.Font = new Font(lvi.Font, lvi.Font.Style | FontStyle.Italic);
				lvi.Tag = null;
			}
			else
			{
				lvi.Tag = field;
			}
			this.lstColumns.Items.Add(lvi);
		}

		#region Namespaces

		// set state
		private void lstNamespaces_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// MultiSelect is false, so SelectedItems[0] is the only selection. Delete is enabled
			// only when that item has a Tag, which means it is private.
			if (lstNamespaces.SelectedItems.Count > 0)
			{
				ListViewItem lvi = lstNamespaces.SelectedItems[0];
				this.btnDeleteNamespace.Enabled = (lvi.Tag != null);
			}
			else
			{
				this.btnDeleteNamespace.Enabled = false;
			}
		}

		// Delete item
		private void btnDeleteNamespace_Click(object sender, System.EventArgs e)
		{
			if (lstNamespaces.SelectedItems.Count > 0)
			{
				ListViewItem lvi = lstNamespaces.SelectedItems[0];
				// Checked again here even though the button is disabled for public items, so a
				// null Tag is never cast.
				if (lvi.Tag != null)
				{
					ParsingNamespace ns = (ParsingNamespace) lvi.Tag;
					// The namespace is removed from cmi first and then from the list, so the list
					// matches the model.
					this.cmi.DeleteNamespace(ns);
					this.lstNamespaces.Items.Remove(lvi);
				}
			}
		}

		// add item
		private void btnAddNamespace_Click(object sender, System.EventArgs e)
		{
			EditNamespace editDlg = new EditNamespace();
			if (editDlg.ShowDialog(this) == DialogResult.OK)
			{
				// they just add...
				ParsingNamespace ns = cmi.AddNamespace(editDlg.Prefix, editDlg.URI);
				// New entries are always added as private, so they can be edited and deleted
				// straight away.
				this.AddNamespaceToList(ns, false);
			}
		}

		// doubleclick to edit namespaces...
		private void lstNamespaces_DoubleClick(object sender, System.EventArgs e)
		{
			if (lstNamespaces.SelectedItems.Count > 0)
			{
				ListViewItem lvi = lstNamespaces.SelectedItems[0];
				if (lvi.Tag != null)
				{
					// ok, it's editable - pop the dialog...
					ParsingNamespace ns = (ParsingNamespace) lvi.Tag;
					EditNamespace editDlg = new EditNamespace();
					editDlg.Prefix = ns.Prefix;
					editDlg.URI = ns.NamespaceURI;
					if (editDlg.ShowDialog(this) == DialogResult.OK)
					{
						// Updates the ParsingNamespace held in Tag and then the row text. Nothing
						// is written to disk until OK calls SaveMappings.
						ns.Prefix = editDlg.Prefix;
						ns.NamespaceURI = editDlg.URI;
						lvi.Text = ns.Prefix;
						lvi.SubItems[1].Text = ns.NamespaceURI;
					}
				}
			}
		}

		#endregion

		#region Columns

		// set state
		private void lstColumns_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (lstColumns.SelectedItems.Count > 0)
			{
				ListViewItem lvi = lstColumns.SelectedItems[0];
				this.btnDeleteColumn.Enabled = (lvi.Tag != null);
			}
			else
			{
				this.btnDeleteColumn.Enabled = false;
			}
		}

		// Delete item
		private void btnDeleteColumn_Click(object sender, System.EventArgs e)
		{
			if (lstColumns.SelectedItems.Count > 0)
			{
				ListViewItem lvi = lstColumns.SelectedItems[0];
				if (lvi.Tag != null)
				{
					// ok, it's private - it is allowed to be deleted...
					PostItemCustomFieldInternal field = (PostItemCustomFieldInternal) lvi.Tag;
					this.cmi.DeleteColumn(field);
					this.lstColumns.Items.Remove(lvi);
				}
			}
		}

		// add item
		private void btnAddColumn_Click(object sender, System.EventArgs e)
		{
			EditColumnDlg editDlg = new EditColumnDlg();
			// The type choices come from cmi as strings. AddColumn receives the chosen string, and
			// the edit path converts it with TypeFromString.
			editDlg.ColumnTypeStrings = this.cmi.GetColumnTypeStrings();
			if (editDlg.ShowDialog(this) == DialogResult.OK)
			{
				// they just add...
				PostItemCustomFieldInternal field = this.cmi.AddColumn(editDlg.ColumnName, editDlg.ColumnType, editDlg.XPath);
				this.AddColumnToList(field, false);
			}
		}

		// doubleclick to edit columns...
		private void lstColumns_DoubleClick(object sender, System.EventArgs e)
		{
			if (lstColumns.SelectedItems.Count > 0)
			{
				ListViewItem lvi = lstColumns.SelectedItems[0];
				if (lvi.Tag != null)
				{
					// ok, it's editable - pop the dialog...
					PostItemCustomFieldInternal field = (PostItemCustomFieldInternal) lvi.Tag;
					EditColumnDlg editDlg = new EditColumnDlg();
					editDlg.ColumnName = field.FieldName;
					editDlg.ColumnType = cmi.StringFromType(field.PropType);
					editDlg.XPath = field.Xpath;
					editDlg.ColumnTypeStrings = this.cmi.GetColumnTypeStrings();
					if (editDlg.ShowDialog(this) == DialogResult.OK)
					{
						field.FieldName = editDlg.ColumnName;
						// The type goes out to the dialog through StringFromType and comes back
						// through TypeFromString. For example, the string shown for a field's
						// PropType converts back to that same type when the user leaves it
						// unchanged.
						field.PropType = cmi.TypeFromString(editDlg.ColumnType);
						field.Xpath = editDlg.XPath;
						lvi.Text = field.FieldName;
						lvi.SubItems[1].Text = cmi.StringFromType(field.PropType);
						lvi.SubItems[2].Text = field.Xpath;
					}
				}
			}
		}

		#endregion

		// save on ok...
		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// btnOk has DialogResult OK, so the dialog closes after this handler. No other handler
			// calls SaveMappings, so Cancel leaves the stored mappings unchanged.
			this.cmi.SaveMappings();
		}

		// import mappings
		private void btnImport_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openDlg = new OpenFileDialog();
			openDlg.Title = this._S("ImportTitle");
			openDlg.Filter = this._S("FilterList");
			openDlg.FilterIndex = 1;
			openDlg.RestoreDirectory = true;
			if (openDlg.ShowDialog() == DialogResult.OK)
			{
				// import the file
				string filePath = openDlg.FileName;
				// After the import, both lists are rebuilt from cmi and the previous rows are
				// discarded.
				this.cmi.ImportMappings(filePath);
				// refresh lists
				this.PopulateColumnMappings();
			}
		}

		// export mappings
		private void btnExport_Click(object sender, System.EventArgs e)
		{
			SaveFileDialog saveDlg = new SaveFileDialog();
			saveDlg.Title = this._S("ExportTitle");
			saveDlg.Filter = this._S("FilterList");
			saveDlg.FilterIndex = 1;
			saveDlg.RestoreDirectory = true;
			if (saveDlg.ShowDialog() == DialogResult.OK)
			{
				// export the file
				string filePath = saveDlg.FileName;
				// Writes the in-memory mappings, including edits not yet saved with OK.
				this.cmi.ExportMappings(filePath);
			}
		}

		// save window / position on close
		private void ColMappingDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// CreateSubKey opens the key or creates it, so the first close creates the key
				// that Load reads on the next opening. This handler runs on every close, including
				// Cancel.
				RegistryKey rk = Registry.CurrentUser.CreateSubKey(REG_KEY);
				rk.SetValue("Top", this.Top); // pos from top
				rk.SetValue("Left", this.Left); // pos from left
				rk.SetValue("Height", this.Height);
				rk.SetValue("Width", this.Width);
				rk.Close();
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.Level.ERROR, "Exception saving column mapping dialog window size and position.", ex);
			}		
		}
	}
}
