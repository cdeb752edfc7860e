using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Wizard page for the RSS wizard
	/// Displays the currently selected feeds and allows for multiple selections
	/// </summary>
	public class FWRssSelectFeedPage : FeedWizardIntPage
	{
		// controls
		private TreeView treeFeeds;
		private LinkLabel lnkVisitSite;
		private TextBox txtRSSFeedDescription;
		private Label label10;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Constructor - Call super class constructor and then the C# generated one.
		/// </summary>
		public FWRssSelectFeedPage() : base()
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

		// VS.NET Wizard Designer code.
		private void InitializeComponent()
		{
			this.treeFeeds = new System.Windows.Forms.TreeView();
			this.lnkVisitSite = new System.Windows.Forms.LinkLabel();
			this.txtRSSFeedDescription = new System.Windows.Forms.TextBox();
			this.label10 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// titleLabel
			this.titleLabel.Text = "[titleLabel]";
			// subtitleLabel
			this.subtitleLabel.Text = "[subtitleLabel]";
			// treeFeeds
			this.treeFeeds.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.treeFeeds.CheckBoxes = true;
			this.treeFeeds.HideSelection = false;
			this.treeFeeds.ImageIndex = -1;
			this.treeFeeds.Location = new System.Drawing.Point(18, 72);
			this.treeFeeds.Name = "treeFeeds";
			this.treeFeeds.SelectedImageIndex = -1;
			this.treeFeeds.Size = new System.Drawing.Size(446, 136);
			this.treeFeeds.TabIndex = 5;
			this.treeFeeds.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeFeeds_AfterCheck);
			this.treeFeeds.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeFeeds_AfterSelect);
			// lnkVisitSite
			this.lnkVisitSite.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.lnkVisitSite.Location = new System.Drawing.Point(18, 256);
			this.lnkVisitSite.Name = "lnkVisitSite";
			this.lnkVisitSite.Size = new System.Drawing.Size(110, 23);
			this.lnkVisitSite.TabIndex = 8;
			this.lnkVisitSite.TabStop = true;
			this.lnkVisitSite.Text = "[lnkVisitSite]";
			this.lnkVisitSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkVisitSite_LinkClicked);
			// txtRSSFeedDescription
			this.txtRSSFeedDescription.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.txtRSSFeedDescription.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtRSSFeedDescription.Location = new System.Drawing.Point(141, 224);
			this.txtRSSFeedDescription.Multiline = true;
			this.txtRSSFeedDescription.Name = "txtRSSFeedDescription";
			this.txtRSSFeedDescription.ReadOnly = true;
			this.txtRSSFeedDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtRSSFeedDescription.Size = new System.Drawing.Size(317, 72);
			this.txtRSSFeedDescription.TabIndex = 7;
			this.txtRSSFeedDescription.Text = "";
			// label10
			this.label10.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.label10.Location = new System.Drawing.Point(18, 224);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(110, 23);
			this.label10.TabIndex = 6;
			this.label10.Text = "[label10]";
			// FWRssSelectFeedPage
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		   this.treeFeeds,
																		   this.lnkVisitSite,
																		   this.txtRSSFeedDescription,
																		   this.label10,
																		   this.headerPicture,
																		   this.subtitleLabel,
																		   this.titleLabel,
																		   this.headerSeparator,
																		   this.headerPanel});
			this.Name = "FWRssSelectFeedPage";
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
			return "FWRssModePage";
		}

		/// <summary>
		/// Return the relevant next wizard page
		/// </summary>		
		protected internal override string OnWizardNext()
		{
			ArrayList feedList = new ArrayList();

			// loop through the top level nodes (folders) and find the selected feeds
			foreach(TreeNode tn in treeFeeds.Nodes)
			{
				GetSelectedFeeds(tn, feedList);
			}

			// update the FeedUrls array with the selected feeds
			InternalData.FeedUrls.Clear();
			int feedCount = feedList.Count;
			// Zero feeds collected means nothing was ticked, or only folder nodes were ticked,
			// since folders carry a null Tag and are skipped.
			if(feedCount > 0)
			{
				// identify premium feeds so we can call them as such
				string PremiumRSS = ConfigInfo.NORLAZABaseURL + "ngws/svc/premrss.aspx";
				for(int t = 0; t < feedCount; t++)
				{
					bool isPremium = false;
					FindFeedsService.FeedInfo fi = (FindFeedsService.FeedInfo) feedList[t];
					// Premium feeds are matched by prefix, lowercased on the feed side only, so
					// the prefix must stay in lower case or nothing will match.
					if( fi.XmlUrl.ToLower().StartsWith( PremiumRSS ) )
					{
						PremiumService.PremiumSvc svc = GetPremiumServiceProxy();
						// Each premium feed is registered with the account service one at a time.
						// A refusal is treated as the paid limit being reached.
						if( !svc.AddFeed( fi.XmlUrl ) )
						{
							if( MsgBox( MessageBoxButtons.YesNo, MessageBoxIcon.Error, "MaxPremiumFeeds" ) == DialogResult.Yes )
							{
								System.Diagnostics.Process.Start( _S("BaseURL") + "ngs/subscriber/PremFeedSub.aspx" );
							}

							// Returning null keeps the wizard on this page. Feeds added before the
							// refusal stay in FeedUrls, and any earlier AddFeed calls are not
							// undone.
							return null;
						}

						isPremium = true;
					}

					// FeedUrls was cleared above, so it holds only the current selection. Pressing
					// Next again rebuilds it rather than appending.
					InternalData.FeedUrls.Add( new FeedUrlInfo( fi.XmlUrl, isPremium ) );
				}

				return "FWFinishPage";
			}
			else
			{
				MsgBox( MessageBoxIcon.Error, "SelectSomething" );
				return null;
			}
		}

		/// <summary>
		/// Populate the tree view
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if( !base.OnSetActive() )
			{ return false; }

			// The tree is rebuilt from feedResults each time the page is shown, so checks from an
			// earlier visit are lost.
			treeFeeds.Nodes.Clear();
			txtRSSFeedDescription.Text = "";
			
			// add a root node for the set of results
			TreeNode rootTreeNode = new TreeNode(InternalData.rootNodeName);
			// A null Tag marks a folder, which is how the check and selection handlers tell
			// folders from feeds.
			rootTreeNode.Tag = null;
			treeFeeds.Nodes.Add(rootTreeNode);

			XmlNodeList outlines = InternalData.feedResults.SelectNodes("/opml/body/outline");
			foreach(XmlNode node in outlines )
			{
				ProcessOutlineElement(node, rootTreeNode);
			}
      
			rootTreeNode.Expand();
			return true;
		}

		/// <summary>
		/// Get the selected feeds out of the checked nodes in the tree, 
		/// so we can subscribe to the selected ones
		/// </summary>
		private void GetSelectedFeeds(TreeNode tn, ArrayList feedList)
		{
			// Checked nodes whose Tag is null are folders and add nothing. The walk still descends
			// so that feeds ticked inside them are found.
			if(tn.Checked)
			{
				FindFeedsService.FeedInfo fi = (FindFeedsService.FeedInfo) tn.Tag;
				if(fi != null)
				{
					feedList.Add(fi);
				}
			}

			foreach(TreeNode innerTn in tn.Nodes)
			{
				GetSelectedFeeds(innerTn, feedList);
			}
		}

		/// <summary>
		/// Recursive function used to process outline nodes in an OPML file
		/// </summary>
		private void ProcessOutlineElement(XmlNode node, TreeNode tn)
		{
			TreeNode outNode = null;
			// if this outline node has an XmlUrl attribute, create a feed otherwise, create a directory
			string xmlUrl = GetNodeAttributeValue(node, "@xmlurl|@xmlUrl");
			// A missing attribute yields an empty string, so an outline with no feed URL becomes a
			// folder.
			if(xmlUrl.Length > 0)
			{
				// create the result node
				string nodeTitle = GetNodeAttributeValue(node, "@title");
				string nodeDescription = GetNodeAttributeValue(node, "@description");
				string nodeHtmlUrl = GetNodeAttributeValue(node, "@htmlurl|@htmlUrl");

				FindFeedsService.FeedInfo fi = new FindFeedsService.FeedInfo();
				fi.Title = nodeTitle;
				fi.Description = nodeDescription;
				fi.XmlUrl = xmlUrl;
				fi.HtmlUrl = nodeHtmlUrl;
			
				outNode = new TreeNode(nodeTitle);
				outNode.Tag = fi;
				
				tn.Nodes.Add(outNode);

			}
			else // create folder node
			{
				string nodeTitle = GetNodeAttributeValue(node, "@title");
				outNode = new TreeNode(nodeTitle);			
				outNode.Tag = null;

				tn.Nodes.Add(outNode);
			}

			// process child outline nodes
			XmlNodeList outlines = node.SelectNodes("outline");
			foreach(XmlNode innerNode in outlines )
			{
				// Children are nested under the new node whether it is a feed or a folder. A feed
				// with child outlines therefore still shows them.
				ProcessOutlineElement(innerNode, outNode);
			}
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

		private void lnkVisitSite_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// With no selected node, SelectedNode is null and the exception is swallowed by
				// the catch below.
				FindFeedsService.FeedInfo fi = (FindFeedsService.FeedInfo) treeFeeds.SelectedNode.Tag;
				if(fi != null)
				{
					Uri siteUri;
					// Only absolute http or https addresses are opened. Any other scheme in the
					// directory data is ignored.
					if(Uri.TryCreate(fi.HtmlUrl, UriKind.Absolute, out siteUri)
						&& (siteUri.Scheme == Uri.UriSchemeHttp || siteUri.Scheme == Uri.UriSchemeHttps))
					{
						System.Diagnostics.Process.Start(siteUri.AbsoluteUri);
					}
				}
			}
			catch(Exception exp)
			{
				if( ConfigInfo.DebugMode )
				{
					MessageBox.Show( "Exception - " + exp.Message + "\r\n" + exp.StackTrace );
				}
			}
		}

		/// <summary>
		/// When a new feed is selected, update the description text box
		/// </summary>		
		private void treeFeeds_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			try
			{
				FindFeedsService.FeedInfo fi = (FindFeedsService.FeedInfo) treeFeeds.SelectedNode.Tag;
				if(fi != null)
				{
					txtRSSFeedDescription.Text = fi.Description + "\r\n\r\n" + _S("FeedUrl") + " " + fi.XmlUrl;
				}
				else
				{
					txtRSSFeedDescription.Text = "";
				}
			}
			catch(Exception exp)
			{
				if( ConfigInfo.DebugMode )
				{
					MessageBox.Show( "Exception - " + exp.Message + "\r\n" + exp.StackTrace );
				}
			}
		}

		/// <summary>
		/// When a folder node is checked, check all its children; uncheck the parents of a changed node
		/// </summary>		
		private void treeFeeds_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			try
			{
				// Unknown is the action for programmatic changes, including those made by
				// SetChildrenChecked and SetParentChecked. Skipping them stops each of those
				// changes from re-entering this handler.
				if(e.Action != TreeViewAction.Unknown)
				{
					// get the treenode we're acting upon
					TreeNode tn = e.Node;
					// Only folders cascade to their children. Checking a single feed affects that
					// feed and its ancestors only.
					if(tn.Tag == null)
					{
						SetChildrenChecked(tn, tn.Checked);
						if(tn.Checked)
							tn.ExpandAll();
					}

					// uncheck the node's parents
					TreeNode ptn = tn.Parent;
					if(ptn != null)
					{
						// Any change below a parent clears every ancestor, so a checked folder
						// never stands for a partly changed subtree.
						SetParentChecked(ptn, false);
					}
				}
			}
			catch(Exception exp)
			{
				if( ConfigInfo.DebugMode )
				{
					MessageBox.Show( "Exception - " + exp.Message + "\r\n" + exp.StackTrace );
				}
			}

		}

		/// <summary>
		/// Recursive function to set all children nodes to the passed checked value
		/// </summary>
		private void SetChildrenChecked(TreeNode tn, bool isChecked)
		{
			tn.Checked = isChecked;
			foreach(TreeNode child in tn.Nodes)
			{
				SetChildrenChecked(child, isChecked);
			}
		}

		/// <summary>
		/// Recursive function to set a node and its parents to the passed checked value
		/// </summary>
		private void SetParentChecked(TreeNode tn, bool isChecked)
		{
			tn.Checked = isChecked;
			TreeNode ptn = tn.Parent;
			if(ptn != null)
			{
				SetParentChecked(ptn, isChecked);
			}
		}

		/// <summary>
		/// Populate the premium service proxy
		/// </summary>
		private PremiumService.PremiumSvc GetPremiumServiceProxy()
		{
			PremiumService.PremiumSvc svc = new PremiumService.PremiumSvc();
			svc.Url = ConfigInfo.NORLAZABaseURL + @"ngws/svc/PremiumSvc.asmx";
			svc.Credentials = new System.Net.NetworkCredential( ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword );
			return svc;
		}
	
	}
}
