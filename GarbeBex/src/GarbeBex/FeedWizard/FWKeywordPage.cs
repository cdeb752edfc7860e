/*
 * Lets the user manage keyword feeds held by a remote keyword web service. On activation the page
 * fetches the current feed list. Add and Delete call the service at once and update the list box.
 * Each change is also queued in the wizard's shared internal data: a URL built from the configured
 * base URL and the feed ID goes into FeedUrls on add, or into DeleteFeedUrls on delete. Both
 * queues are emptied on activation unless the user came back from the finish page, so pending
 * changes survive a Back from there.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using System.Net;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Summary description for FWKeywordPage.
	/// </summary>
	public class FWKeywordPage : FeedWizardIntPage
	{
		private System.Windows.Forms.LinkLabel lnkKeywordFeeds;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.Button btnKeywordAdd;
		private System.Windows.Forms.TextBox txtKeywordFeed;
		private System.Windows.Forms.Button btnKeywordDelete;
		private System.Windows.Forms.ListBox lstKeywordFeeds;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label15;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public FWKeywordPage()
		{
			// This call is required by the Windows.Forms Designer.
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
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lnkKeywordFeeds = new System.Windows.Forms.LinkLabel();
			this.label17 = new System.Windows.Forms.Label();
			this.btnKeywordAdd = new System.Windows.Forms.Button();
			this.txtKeywordFeed = new System.Windows.Forms.TextBox();
			this.btnKeywordDelete = new System.Windows.Forms.Button();
			this.lstKeywordFeeds = new System.Windows.Forms.ListBox();
			this.label16 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// titleLabel
			// 
			this.titleLabel.Text = "[titleLabel]";
			// 
			// subtitleLabel
			// 
			this.subtitleLabel.Text = "[subtitleLabel]";
			// 
			// lnkKeywordFeeds
			// 
			this.lnkKeywordFeeds.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lnkKeywordFeeds.Location = new System.Drawing.Point(368, 216);
			this.lnkKeywordFeeds.Name = "lnkKeywordFeeds";
			this.lnkKeywordFeeds.Size = new System.Drawing.Size(104, 23);
			this.lnkKeywordFeeds.TabIndex = 12;
			this.lnkKeywordFeeds.TabStop = true;
			this.lnkKeywordFeeds.Text = "[lnkKeywordFeeds]";
			this.lnkKeywordFeeds.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkKeywordFeeds_LinkClicked);
			// 
			// label17
			// 
			this.label17.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label17.Location = new System.Drawing.Point(48, 248);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(304, 16);
			this.label17.TabIndex = 13;
			this.label17.Text = "[label17]";
			//
			// btnKeywordAdd
			//
			this.btnKeywordAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnKeywordAdd.Enabled = false;
			this.btnKeywordAdd.Location = new System.Drawing.Point(368, 272);
			this.btnKeywordAdd.Name = "btnKeywordAdd";
			this.btnKeywordAdd.TabIndex = 15;
			this.btnKeywordAdd.Text = "[btnKeywordAdd]";
			this.btnKeywordAdd.Click += new System.EventHandler(this.btnKeywordAdd_Click);
			// 
			// txtKeywordFeed
			// 
			this.txtKeywordFeed.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.txtKeywordFeed.Location = new System.Drawing.Point(48, 272);
			this.txtKeywordFeed.Name = "txtKeywordFeed";
			this.txtKeywordFeed.Size = new System.Drawing.Size(312, 20);
			this.txtKeywordFeed.TabIndex = 14;
			this.txtKeywordFeed.Text = "";
			this.txtKeywordFeed.TextChanged += new System.EventHandler(this.txtKeywordFeed_TextChanged);
			// 
			// btnKeywordDelete
			//
			this.btnKeywordDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnKeywordDelete.Enabled = false;
			this.btnKeywordDelete.Location = new System.Drawing.Point(368, 152);
			this.btnKeywordDelete.Name = "btnKeywordDelete";
			this.btnKeywordDelete.TabIndex = 11;
			this.btnKeywordDelete.Text = "[btnKeywordDelete]";
			this.btnKeywordDelete.Click += new System.EventHandler(this.btnKeywordDelete_Click);
			// 
			// lstKeywordFeeds
			// 
			this.lstKeywordFeeds.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
			this.lstKeywordFeeds.HorizontalScrollbar = true;
			this.lstKeywordFeeds.Location = new System.Drawing.Point(48, 152);
			this.lstKeywordFeeds.Name = "lstKeywordFeeds";
			this.lstKeywordFeeds.Size = new System.Drawing.Size(312, 82);
			this.lstKeywordFeeds.TabIndex = 10;
			this.lstKeywordFeeds.SelectedIndexChanged += new System.EventHandler(this.lstKeywordFeeds_SelectedIndexChanged);
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(48, 128);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(304, 16);
			this.label16.TabIndex = 9;
			this.label16.Text = "[label16]";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(48, 72);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(432, 48);
			this.label15.TabIndex = 8;
			this.label15.Text = "[label15]";
			// 
			// FWKeywordPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lnkKeywordFeeds,
																		  this.label17,
																		  this.btnKeywordAdd,
																		  this.txtKeywordFeed,
																		  this.btnKeywordDelete,
																		  this.lstKeywordFeeds,
																		  this.label16,
																		  this.label15,
																		  this.headerPicture,
																		  this.subtitleLabel,
																		  this.titleLabel,
																		  this.headerSeparator,
																		  this.headerPanel});
			this.Name = "FWKeywordPage";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Shared state lives on the hosting FeedWizardForm; the cast assumes the page is hosted in
		/// that form.
		/// </summary>
		private FeedWizardInternalData InternalData
		{
			get { return ((FeedWizardForm)Wizard).InternalData; }
		}

		protected internal override string OnWizardNext()
		{
			return "FWFinishPage";
		}

		protected internal override string OnWizardBack()
		{
			return "FWSelectModePage";
		}

		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			// Arriving from the finish page keeps the queued add and delete URLs; arriving from
			// any other page starts with both queues empty.
			if (!Wizard.GetPreviousPageName().Equals("FWFinishPage"))
			{
				this.InternalData.FeedUrls.Clear();
				this.InternalData.DeleteFeedUrls.Clear();
			}

			try
			{
				Cursor.Current = Cursors.WaitCursor;

				// The list is rebuilt from the service on each activation, so it shows what the
				// server holds rather than edits made earlier on this page.
				lstKeywordFeeds.Items.Clear();

				GarbeBex.KeywordService.KeywordSvc ks = GetKeywordServiceProxy();
				GarbeBex.KeywordService.KeywordFeedInfo[] feeds = ks.GetKeywordFeedList();

				foreach (GarbeBex.KeywordService.KeywordFeedInfo fi in feeds)
				{
					KeywordRelatedFeedInfo kwfi = new KeywordRelatedFeedInfo();
					kwfi.FeedID = fi.FeedID;
					kwfi.UrlKeyword = fi.Keyword;

					lstKeywordFeeds.Items.Add(kwfi);
				}
				return true;
			}
			catch (Exception ex)
			{
				Cursor.Current = Cursors.Default;
				// A failed fetch shows the error, with the stack trace added only in debug mode,
				// and reports false to the wizard.
				MsgBox(MessageBoxIcon.Error, "ErrorGettingFeeds", ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message);
				return false;
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		private void btnKeywordDelete_Click(object sender, System.EventArgs e)
		{
			try
			{
				Cursor.Current = Cursors.WaitCursor;

				KeywordRelatedFeedInfo feedInfo = (KeywordRelatedFeedInfo)lstKeywordFeeds.SelectedItem;
				if (feedInfo != null)
				{
					GarbeBex.KeywordService.KeywordSvc ks = GetKeywordServiceProxy();
					// The feed is deleted on the server immediately; its URL, built the same way
					// as in Add, is then queued in DeleteFeedUrls.
					ks.DeleteFeed(feedInfo.FeedID);

					string url = ConfigInfo.NORLAZABaseURL + "ngws/svc/KeywordRSS.aspx?fid=" + feedInfo.FeedID;
					this.InternalData.DeleteFeedUrls.Add(new FeedUrlInfo(url, true));

					lstKeywordFeeds.Items.Remove(feedInfo);

					// find this feed and see if it was going to be a newly added feed. if so, remove it from the Add list
					// since it won't have an ID, we have to match it by it's URL
					foreach (FeedUrlInfo fi in this.InternalData.FeedUrls)
					{
						// A URL queued by Add matches here because both handlers build it from the
						// same base URL and feed ID, e.g. ID 42 gives the same
						// ...KeywordRSS.aspx?fid=42 string; break stops the loop right after it
						// changes the list it is walking.
						if (fi.Url.Equals(url))
						{
							this.InternalData.FeedUrls.Remove(fi);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Cursor.Current = Cursors.Default;
				MsgBox(MessageBoxIcon.Error, "ErrorDeletingFeed", ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		private void btnKeywordAdd_Click(object sender, System.EventArgs e)
		{
			try
			{
				string keyword = txtKeywordFeed.Text.Trim();
				if (keyword.Length == 0)
					return;

				Cursor.Current = Cursors.WaitCursor;

				GarbeBex.KeywordService.KeywordSvc ks = GetKeywordServiceProxy();
				int feedID = ks.AddFeed(keyword);

				// An ID of 0 from the service is treated as the feed limit being reached, and
				// nothing is added to the list box or the queue.
				if (feedID == 0)
				{
					Cursor.Current = Cursors.Default;
					MsgBox(MessageBoxIcon.Error, "MaxFeeds");
					return;
				}

				KeywordRelatedFeedInfo kwfi = new KeywordRelatedFeedInfo();
				kwfi.FeedID = feedID;
				kwfi.UrlKeyword = keyword;

				lstKeywordFeeds.Items.Add(kwfi);

				// Clearing the box raises TextChanged, which disables Add again until new text is
				// typed.
				txtKeywordFeed.Text = "";

				string url = ConfigInfo.NORLAZABaseURL + "ngws/svc/KeywordRSS.aspx?fid=" + feedID;
				this.InternalData.FeedUrls.Add(new FeedUrlInfo(url, true));
			}
			catch (Exception ex)
			{
				Cursor.Current = Cursors.Default;
				MsgBox(MessageBoxIcon.Error, "ErrorAddingFeed", ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		private GarbeBex.KeywordService.KeywordSvc GetKeywordServiceProxy()
		{
			// Each call builds a new proxy with the global proxy selection, the service endpoint
			// under the configured base URL, and the configured user name and password.
			GarbeBex.KeywordService.KeywordSvc ks = new GarbeBex.KeywordService.KeywordSvc();

			ks.Proxy = GlobalProxySelection.Select;
			ks.Url = ConfigInfo.NORLAZABaseURL + "ngws/svc/KeywordSvc.asmx";

			ks.Credentials = new System.Net.NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);

			return ks;
		}

		private void lnkKeywordFeeds_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// This link uses the BaseURL string, not ConfigInfo.NORLAZABaseURL as the service calls
			// do.
			System.Diagnostics.Process.Start(_S("BaseURL") + "ngs/subscriber/KeywordFeeds.aspx");
		}

		private void lstKeywordFeeds_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// SelectedIndex is -1 when nothing is selected, which disables Delete.
			btnKeywordDelete.Enabled = (lstKeywordFeeds.SelectedIndex >= 0);
		}

		private void txtKeywordFeed_TextChanged(object sender, System.EventArgs e)
		{
			btnKeywordAdd.Enabled = (txtKeywordFeed.Text.Trim().Length > 0);
		}
	}
}
