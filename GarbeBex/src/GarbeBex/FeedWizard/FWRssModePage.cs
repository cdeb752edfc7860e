using System;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Wizard page to specify which mode we want to be in, 
	/// either browse Directory or search for a directory listing
	/// </summary>
	public class FWRssModePage : FeedWizardIntPage
	{
		// controls
		private System.Windows.Forms.TextBox txtSearchTerm;
		private System.Windows.Forms.ComboBox cboDirectory;
		private System.Windows.Forms.Label lblSearchTerm;
		private System.Windows.Forms.Label lblDirectory;
		private System.Windows.Forms.RadioButton radBrowse;
		private System.Windows.Forms.RadioButton radSearch;
		private System.ComponentModel.IContainer components = null;

		// members
		private GarbeBex.FindFeedsService.FeedInfo[] foundFeeds = null;

		/// <summary>
		/// Constructor - Call super class constructor and then the C# generated one.
		/// </summary>
		public FWRssModePage() : base()
		{
			InitializeComponent();
	
		}

		/// <summary>
		/// Dispose - clean up an managed/unmanaged resourcs we're using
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

		// VS.NET Wizard Designer code
		private void InitializeComponent()
		{
			this.txtSearchTerm = new System.Windows.Forms.TextBox();
			this.lblSearchTerm = new System.Windows.Forms.Label();
			this.cboDirectory = new System.Windows.Forms.ComboBox();
			this.lblDirectory = new System.Windows.Forms.Label();
			this.radBrowse = new System.Windows.Forms.RadioButton();
			this.radSearch = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// txtSearchTerm
			this.txtSearchTerm.SetBounds(57, 224, 336, 20);
			this.txtSearchTerm.Name = "txtSearchTerm";
			this.txtSearchTerm.TabIndex = 9;
			this.txtSearchTerm.Text = "";
			this.txtSearchTerm.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			// cboDirectory
			this.cboDirectory.SetBounds(57, 128, 336, 21);
			this.cboDirectory.Name = "cboDirectory";
			this.cboDirectory.TabIndex = 6;
			this.cboDirectory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDirectory.SelectedIndexChanged += new System.EventHandler(this.cboDirectory_SelectedIndexChanged);
			this.cboDirectory.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			// lblSearchTerm
			this.lblSearchTerm.SetBounds(57, 200, 423, 16);
			this.lblSearchTerm.Name = "lblSearchTerm";
			this.lblSearchTerm.TabIndex = 8;
			this.lblSearchTerm.Text = "[lblSearchTerm]";
			// lblDirectory
			this.lblDirectory.SetBounds(57, 104, 423, 16);
			this.lblDirectory.Name = "lblDirectory";
			this.lblDirectory.TabIndex = 5;
			this.lblDirectory.Text = "[lblDirectory]";
			// radBrowse
			this.radBrowse.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.radBrowse.Location = new System.Drawing.Point(33, 72);
			this.radBrowse.Name = "radBrowse";
			this.radBrowse.Size = new System.Drawing.Size(447, 24);
			this.radBrowse.TabIndex = 4;
			this.radBrowse.Text = "[radBrowse]";
			this.radBrowse.CheckedChanged += new System.EventHandler(this.radBrowse_CheckedChanged);
			// radSearch
			this.radSearch.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.radSearch.Location = new System.Drawing.Point(33, 168);
			this.radSearch.Name = "radSearch";
			this.radSearch.Size = new System.Drawing.Size(447, 24);
			this.radSearch.TabIndex = 7;
			this.radSearch.Text = "[radSearch]";

			// FWRssModePage
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		   this.radSearch,
																		   this.radBrowse,
																		   this.txtSearchTerm,
																		   this.lblSearchTerm,
																		   this.cboDirectory,
																		   this.lblDirectory,
																		   this.headerPicture,
																		   this.subtitleLabel,
																		   this.titleLabel,
																		   this.headerSeparator,
																		   this.headerPanel
																	   });
			// titleLabel
			this.titleLabel.Text = "[titleLabel]";
			this.Name = "FWRssModePage";
			// subtitleLabel
			this.subtitleLabel.Text = "[subtitleLabel]";
			this.ResumeLayout(false);

		}	

		/// <summary>
		/// Helper property to get the current FeedWizardInternalData instance
		/// </summary>
		private FeedWizardInternalData InternalData
		{
			get
			{
				return ((FeedWizardForm) Wizard).InternalData;
			}
		}

		/// <summary>
		/// Return the relevant previous wizard page
		/// </summary>		
		protected internal override string OnWizardBack()
		{
			return "FWSelectModePage";
		}

		/// <summary>
		/// Return the relevant next wizard page
		/// </summary>		
		protected internal override string OnWizardNext()
		{
			try
			{
				// if search mode, populate the results tree view based on the search result
				if(radSearch.Checked && txtSearchTerm.Text.Length > 0)
				{
					Cursor.Current = Cursors.WaitCursor;

					FindFeedsService.FindFeeds proxy = new FindFeedsService.FindFeeds();
					// A fresh connection group per search keeps this request off pooled
					// connections from earlier calls.
					proxy.ConnectionGroupName = System.Guid.NewGuid().ToString();

					// Any failure from the service, including a null result enumerated below,
					// lands in the catch, which shows ErrorSearchingFeeds and keeps the wizard on
					// this page.
					foundFeeds = proxy.SearchForFeeds(txtSearchTerm.Text.Trim());

					// create a new xml document to create an opml structure in the results treeview
					// we do this so that the treeview can be updated by the same algorithm that processes an Opml file
					InternalData.feedResults = new XmlDocument();

					XmlNode opmlNode = InternalData.feedResults.CreateElement("opml");
					InternalData.feedResults.AppendChild(opmlNode);

					XmlNode bodyNode = InternalData.feedResults.CreateElement("body");
					opmlNode.AppendChild(bodyNode);

					foreach(FindFeedsService.FeedInfo fi in foundFeeds)
					{						
						XmlNode feedNode = InternalData.feedResults.CreateElement("outline");

						XmlAttribute attribute;
						attribute = InternalData.feedResults.CreateAttribute("title");
						attribute.Value = fi.Title;
						feedNode.Attributes.Append(attribute);

						attribute = InternalData.feedResults.CreateAttribute("description");
						attribute.Value = fi.Description;                                
						feedNode.Attributes.Append(attribute);

						// Lowercase attribute names are written here. The select page looks for
						// both "xmlurl" and "xmlUrl".
						attribute = InternalData.feedResults.CreateAttribute("xmlurl");
						attribute.Value = fi.XmlUrl;
						feedNode.Attributes.Append(attribute);

						attribute = InternalData.feedResults.CreateAttribute("htmlurl");
						attribute.Value = fi.HtmlUrl;
						feedNode.Attributes.Append(attribute);

						bodyNode.AppendChild(feedNode);
					}

					InternalData.rootNodeName = "Feed search results";
					return "FWRssSelectFeedPage";
				}
				else
				{
					// otherwise, populate the tree view with the opml file
					if(radBrowse.Checked && cboDirectory.SelectedIndex >= 0)
					{
						Cursor.Current = Cursors.WaitCursor;
						OpmlDirectoryInfo oInfo = (OpmlDirectoryInfo)cboDirectory.SelectedItem;
						InternalData.feedResults = new XmlDocument();
						// No resolver is set, so external DTDs and entities in the loaded file are
						// not fetched.
						InternalData.feedResults.XmlResolver = null;
						InternalData.feedResults.Load(oInfo.Url);
						// The directory title becomes the root node caption on the select page.
						InternalData.rootNodeName = oInfo.Title;
					
						return "FWRssSelectFeedPage";
					}
					else
					{
						// This also covers search mode with an empty term, since the first branch
						// needs text.
						MsgBox( MessageBoxIcon.Error, "SelectSomething" );
						return null;
					}
				}
			}
			catch (Exception exp)
			{
				MsgBox( MessageBoxIcon.Error, "ErrorSearchingFeeds", exp.Message );
				return null;
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Populate the selectable opml feed list
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if( !base.OnSetActive() )
			{ return false; }

			// Setting browse mode fires radBrowse_CheckedChanged only when the value changes, so
			// the enabled states come from that handler.
			radBrowse.Checked = true;
			try
			{
				Cursor.Current = Cursors.WaitCursor;

				cboDirectory.Items.Clear();

				XmlDocument dirDoc = new XmlDocument();
				dirDoc.XmlResolver = null;
				// The directory list is downloaded again each time the page is shown, and the
				// combo box is emptied first so entries are not duplicated.
				dirDoc.Load(_S("BaseURL") + "services/ngdirs.opml");

				XmlNodeList outlines = dirDoc.SelectNodes("/opml/body/outline");
				foreach(XmlNode node in outlines)
				{
					string title = GetNodeAttributeValue(node, "@title");
					string xmlUrl = GetNodeAttributeValue(node, "@xmlurl");
					OpmlDirectoryInfo oInfo = new OpmlDirectoryInfo(title, xmlUrl);
					cboDirectory.Items.Add(oInfo);
				}

				// The trailing entry has an empty Url, which cboDirectory_SelectedIndexChanged
				// treats as the request to import a directory.
				OpmlDirectoryInfo otherInfo = new OpmlDirectoryInfo(_S("OpmlOther"), "");
				cboDirectory.Items.Add(otherInfo);

				// Selecting index 0 fires SelectedIndexChanged. If the download listed no
				// directories, this index is the import entry, so the import dialog opens at once.
				cboDirectory.SelectedIndex = 0;

				return true;
			}
			catch (Exception exp)
			{
				MsgBox( MessageBoxIcon.Error, "ErrorSearchingDirs", exp.Message );
				return false;
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		private void radBrowse_CheckedChanged(object sender, System.EventArgs e)
		{
			lblDirectory.Enabled = radBrowse.Checked;
			cboDirectory.Enabled = radBrowse.Checked;
			lblSearchTerm.Enabled = !radBrowse.Checked;
			txtSearchTerm.Enabled = !radBrowse.Checked;
		}

		/// <summary>
		/// Helper function to get the value of an attribute
		/// </summary>
		private string GetNodeAttributeValue(XmlNode node, string attrib)
		{
			XmlNode attribNode = node.SelectSingleNode(attrib);
			if(attribNode != null)
			{
				return attribNode.Value;			
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// When a new directory is selected, clear the search term; for the "other" entry
		/// let the user import a directory and go straight to the feed selection page
		/// </summary>		
		private void cboDirectory_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Changing the directory clears any search term, so a stale term cannot go with a
			// directory pick.
			txtSearchTerm.Text = "";
			OpmlDirectoryInfo oInfo = (OpmlDirectoryInfo)cboDirectory.SelectedItem;
			// The empty Url belongs only to the import entry added in OnSetActive.
			if(oInfo.Url.Length == 0)
			{
				AddDirectory dlg = new AddDirectory();
				DialogResult result = dlg.ShowDialog(this);
				if(result == DialogResult.OK)
				{
					InternalData.feedResults = dlg.DirDoc;
					InternalData.rootNodeName = _S("ImportedDirectory");
					// A successful import skips OnWizardNext and goes straight to feed selection
					// with the imported document.
					Wizard.ActivatePage("FWRssSelectFeedPage");
				}
			}
		}
	}

	/// <summary>
	/// Helper class to populate the Directories combobox
	/// </summary>
	public class OpmlDirectoryInfo
	{
		public string Title;
		public string Url;
        
		public OpmlDirectoryInfo(string title, string url)
		{
			this.Title = title;
			this.Url = url;
		}

		/// <summary>
		/// ToString - Override base class ToString() method
		/// </summary>
		/// <returns>string - String representation of the object</returns>
		public override string ToString()
		{
			// The combo box shows items through ToString, so this controls the text the user sees.
			return Title;
		}
	}
}
