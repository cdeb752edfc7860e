/*
 * Lets the user manage a server-side list of related feeds through a web service and records the
 * resulting RSS URLs in the wizard's shared data. On activation the page fetches the current list
 * from the service. Add and Delete call the service at once, then mirror each change into
 * InternalData.FeedUrls or DeleteFeedUrls, using URLs of the form RelatedRSS.aspx?fid=<id>. Those
 * two lists are cleared on activation unless the user came back from the finish page, so edits
 * from the current pass survive a back-step. Add is enabled only while the text box holds
 * non-blank text, and Delete only while a row is selected.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Data.SqlClient;
using System.Web.SessionState;
using Microsoft.Win32;
using System.Web.Services;

namespace GarbeBex.FeedWizard
{
	public class FWRelatedContentPage : FeedWizardIntPage
	{
		private System.Windows.Forms.LinkLabel lnkRelatedFeeds;

		private System.Windows.Forms.Label label18;

		private System.Windows.Forms.Button btnRelatedAdd;

		private System.Windows.Forms.TextBox txtRelatedFeed;

		private System.Windows.Forms.Button btnRelatedDelete;

		/// <summary>
		/// Items are KeywordRelatedFeedInfo objects; the delete handler casts SelectedItem back to
		/// that type.
		/// </summary>
		private System.Windows.Forms.ListBox lstRelatedFeeds;

		private System.Windows.Forms.Label label19;

		private System.Windows.Forms.Label label20;

		private System.ComponentModel.IContainer components = null;
		public FWRelatedContentPage()
		{
			this.AlternateResourceClassNames.Add("FWKeywordPage");
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.lnkRelatedFeeds = new System.Windows.Forms.LinkLabel();
			this.label18 = new System.Windows.Forms.Label();
			this.btnRelatedAdd = new System.Windows.Forms.Button();
			this.txtRelatedFeed = new System.Windows.Forms.TextBox();
			this.btnRelatedDelete = new System.Windows.Forms.Button();
			this.lstRelatedFeeds = new System.Windows.Forms.ListBox();
			this.label19 = new System.Windows.Forms.Label();
			this.label20 = new System.Windows.Forms.Label();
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
			// lnkRelatedFeeds
			// 
			this.lnkRelatedFeeds.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lnkRelatedFeeds.Location = new System.Drawing.Point(368, 216);
			this.lnkRelatedFeeds.Name = "lnkRelatedFeeds";
			this.lnkRelatedFeeds.Size = new System.Drawing.Size(120, 23);
			this.lnkRelatedFeeds.TabIndex = 12;
			this.lnkRelatedFeeds.TabStop = true;
			this.lnkRelatedFeeds.Text = "[lnkRelatedFeeds]";
			this.lnkRelatedFeeds.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkRelatedFeeds_LinkClicked);
			// 
			// label18
			// 
			this.label18.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label18.Location = new System.Drawing.Point(48, 248);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(304, 16);
			this.label18.TabIndex = 13;
			this.label18.Text = "[label18]";
			// 
			// btnRelatedAdd
			// 
			this.btnRelatedAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnRelatedAdd.Enabled = false;
			this.btnRelatedAdd.Location = new System.Drawing.Point(368, 272);
			this.btnRelatedAdd.Name = "btnRelatedAdd";
			this.btnRelatedAdd.TabIndex = 15;
			this.btnRelatedAdd.Text = "[btnRelatedAdd]";
			this.btnRelatedAdd.Click += new System.EventHandler(this.btnRelatedAdd_Click);
			// 
			// txtRelatedFeed
			// 
			this.txtRelatedFeed.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtRelatedFeed.Location = new System.Drawing.Point(48, 272);
			this.txtRelatedFeed.Name = "txtRelatedFeed";
			this.txtRelatedFeed.Size = new System.Drawing.Size(312, 20);
			this.txtRelatedFeed.TabIndex = 14;
			this.txtRelatedFeed.Text = "";
			this.txtRelatedFeed.TextChanged += new System.EventHandler(this.txtRelatedFeed_TextChanged);
			// 
			// btnRelatedDelete
			// 
			this.btnRelatedDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnRelatedDelete.Enabled = false;
			this.btnRelatedDelete.Location = new System.Drawing.Point(368, 152);
			this.btnRelatedDelete.Name = "btnRelatedDelete";
			this.btnRelatedDelete.TabIndex = 11;
			this.btnRelatedDelete.Text = "[btnRelatedDelete]";
			this.btnRelatedDelete.Click += new System.EventHandler(this.btnRelatedDelete_Click);
			// 
			// lstRelatedFeeds
			// 
			this.lstRelatedFeeds.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lstRelatedFeeds.HorizontalScrollbar = true;
			this.lstRelatedFeeds.Location = new System.Drawing.Point(48, 152);
			this.lstRelatedFeeds.Name = "lstRelatedFeeds";
			this.lstRelatedFeeds.Size = new System.Drawing.Size(312, 82);
			this.lstRelatedFeeds.TabIndex = 10;
			this.lstRelatedFeeds.SelectedIndexChanged += new System.EventHandler(this.lstRelatedFeeds_SelectedIndexChanged);
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(48, 128);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(440, 16);
			this.label19.TabIndex = 9;
			this.label19.Text = "[label19]";
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(48, 72);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(440, 48);
			this.label20.TabIndex = 8;
			this.label20.Text = "[label20]";
			// 
			// FWRelatedContentPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lnkRelatedFeeds,
																		  this.label18,
																		  this.btnRelatedAdd,
																		  this.txtRelatedFeed,
																		  this.btnRelatedDelete,
																		  this.lstRelatedFeeds,
																		  this.label19,
																		  this.label20,
																		  this.headerPicture,
																		  this.subtitleLabel,
																		  this.titleLabel,
																		  this.headerSeparator,
																		  this.headerPanel});
			this.Name = "FWRelatedContentPage";
			this.ResumeLayout(false);

		}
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
		/// <summary>
		/// Returns false, so the page is not shown, when the base check refuses or when the service
		/// call throws.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if (! base.OnSetActive())
				return false;
			// Arriving from FWFinishPage keeps the pending add and delete URLs; any other arrival
			// starts them empty. The list box is refilled from the server in both cases.
			if (! Wizard.GetPreviousPageName().Equals("FWFinishPage")) 
			{
				InternalData.FeedUrls.Clear();
                InternalData.DeleteFeedUrls.Clear();
			}
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				// first get the list from the server
				lstRelatedFeeds.Items.Clear();
				GarbeBex.RelatedService.RelatedSvc relatedSvc = this.GetRelatedServiceProxy();
				GarbeBex.RelatedService.RelatedFeedInfo[] relatedFeeds = relatedSvc.GetRelatedFeedList();
				foreach(GarbeBex.RelatedService.RelatedFeedInfo rfi in relatedFeeds)
				{
					KeywordRelatedFeedInfo krfi = new KeywordRelatedFeedInfo();
					krfi.FeedID = rfi.FeedID; 
					krfi.UrlKeyword = rfi.Url;
					lstRelatedFeeds.Items.Add(krfi);
				}
				return true;
			} 
			catch (Exception ex) 
			{
				// The cursor is reset before the message box so the box is not shown under the
				// wait cursor; finally resets it again.
				Cursor.Current = Cursors.Default;
				MsgBox(MessageBoxIcon.Error, "ErrorGettingFeeds", (ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message));
				return false;
			} 
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}
		/// <summary>
		/// Builds a fresh proxy on every call, using the system default web proxy, the configured
		/// base URL and the configured credentials.
		/// </summary>
		private GarbeBex.RelatedService.RelatedSvc GetRelatedServiceProxy()
		{
			GarbeBex.RelatedService.RelatedSvc relatedSvc = new GarbeBex.RelatedService.RelatedSvc();
			relatedSvc.Proxy = System.Net.GlobalProxySelection.Select;
			// The service path is appended to the base URL directly, with no separator added.
			relatedSvc.Url = ConfigInfo.NORLAZABaseURL + "ngws/svc/RelatedSvc.asmx";
			relatedSvc.Credentials = new System.Net.NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);
			
			return relatedSvc;
		}
		private void lstRelatedFeeds_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			btnRelatedDelete.Enabled = (lstRelatedFeeds.SelectedIndex >= 0);
		}
		private void btnRelatedDelete_Click(object sender, System.EventArgs e)
		{
			try 
			{
				Cursor.Current = Cursors.WaitCursor;
				KeywordRelatedFeedInfo krfi = (KeywordRelatedFeedInfo)lstRelatedFeeds.SelectedItem;
				if (krfi != null)
				{
					GarbeBex.RelatedService.RelatedSvc relatedSvc = this.GetRelatedServiceProxy();
					// The server delete runs first; if it throws, the catch reports it and the
					// list box and pending URLs stay unchanged.
					relatedSvc.DeleteFeed(krfi.FeedID);

					string relatedRssUrl = ConfigInfo.NORLAZABaseURL + "ngws/svc/RelatedRSS.aspx?fid=" + krfi.FeedID;
					// The URL is queued for deletion and also dropped from FeedUrls if it was
					// added in this pass, so an add followed by a delete leaves it only in
					// DeleteFeedUrls. The loop breaks right after Remove, so enumeration does not
					// continue over the changed collection.
					InternalData.DeleteFeedUrls.Add(new FeedUrlInfo(relatedRssUrl, true));
					lstRelatedFeeds.Items.Remove(krfi);
					foreach(FeedUrlInfo fui in InternalData.FeedUrls)
					{
						if (fui.Url.Equals(relatedRssUrl))
						{
							InternalData.FeedUrls.Remove(fui);
							break;
						}
					}
				}
			}
			catch (Exception ex) 
			{
				Cursor.Current = Cursors.Default;
				MsgBox(MessageBoxIcon.Error, "ErrorDeletingFeed", (ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message));
			} 
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}
		private void btnRelatedAdd_Click(object sender, System.EventArgs e)
		{
			try 
			{
				string url = txtRelatedFeed.Text.Trim();
				if (url.Length == 0)
					return;
				try
				{
					// The Uri is built only as a check; text such as "feed" with no scheme throws,
					// and the user sees "InvalidUrl".
					new Uri(url);
				}
				catch (Exception)
				{
					MsgBox(MessageBoxIcon.Error, "InvalidUrl");
					return;
				}
				Cursor.Current = Cursors.WaitCursor;
				GarbeBex.RelatedService.RelatedSvc relatedSvc = this.GetRelatedServiceProxy();
				// add the feed [and we know too much about implementation]
				int result = relatedSvc.AddFeed(url);
				// A result of 0 is shown as "MaxFeeds"; any other value is used as the new feed
				// id. For example, a result of 57 adds a list entry with id 57 and queues
				// ...RelatedRSS.aspx?fid=57 in FeedUrls.
				if (result == 0)
				{
					Cursor.Current = Cursors.Default;
					MsgBox(MessageBoxIcon.Error, "MaxFeeds");
					return;
				}
				// this is the result of the insert, the feed id
				KeywordRelatedFeedInfo krfi = new KeywordRelatedFeedInfo();
				krfi.FeedID = result;
				krfi.UrlKeyword = url;
				lstRelatedFeeds.Items.Add(krfi);
				txtRelatedFeed.Text = "";

				string relatedRssUrl = ConfigInfo.NORLAZABaseURL + "ngws/svc/RelatedRSS.aspx?fid=" + result;
				InternalData.FeedUrls.Add(new FeedUrlInfo(relatedRssUrl, true));
			}
			catch (Exception ex) 
			{
				Cursor.Current = Cursors.Default;
				MsgBox(MessageBoxIcon.Error, "ErrorAddingFeed", (ConfigInfo.DebugMode ? ex.Message + "\r\n\r\n" + ex.StackTrace : ex.Message));
			} 
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}
		private void txtRelatedFeed_TextChanged(object sender, System.EventArgs e)
		{
			// Blank or whitespace-only text keeps Add disabled, which matches the trim-and-return
			// check in the click handler.
			btnRelatedAdd.Enabled = (txtRelatedFeed.Text.Trim().Length > 0);
		}
		private void lnkRelatedFeeds_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Opens the page with the shell's default handler for the URL, built from the
			// "BaseURL" string rather than from ConfigInfo.
			System.Diagnostics.Process.Start(_S("BaseURL") + "ngs/subscriber/RelatedFeeds.aspx");
		}
	}
}
