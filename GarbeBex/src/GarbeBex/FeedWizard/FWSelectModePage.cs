/*
 * A wizard page that offers four feed modes as radio buttons, with RSS checked by default, and
 * turns the chosen mode into the name of the next page when Next is pressed. Keyword search and
 * related content lead to an upsell page unless a NORLAZAUsername is set.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GarbeBex.FeedWizard
{
	public class FWSelectModePage : GarbeBex.FeedWizard.FeedWizardIntPage
	{
		private System.Windows.Forms.RadioButton radKeywordSearch;
		private System.Windows.Forms.RadioButton radNNTP;
		private System.Windows.Forms.RadioButton radRSS;
		private System.Windows.Forms.RadioButton radRelatedContent;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label lblKeywordSearch;
		private System.Windows.Forms.Label lblRelatedContent;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public FWSelectModePage()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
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
			this.radKeywordSearch = new System.Windows.Forms.RadioButton();
			this.radNNTP = new System.Windows.Forms.RadioButton();
			this.radRSS = new System.Windows.Forms.RadioButton();
			this.radRelatedContent = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.lblKeywordSearch = new System.Windows.Forms.Label();
			this.lblRelatedContent = new System.Windows.Forms.Label();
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
			// radKeywordSearch
			// 
			this.radKeywordSearch.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.radKeywordSearch.Location = new System.Drawing.Point(17, 184);
			this.radKeywordSearch.Name = "radKeywordSearch";
			this.radKeywordSearch.Size = new System.Drawing.Size(463, 24);
			this.radKeywordSearch.TabIndex = 8;
			this.radKeywordSearch.Text = "[radKeywordSearch]";
			// 
			// radNNTP
			// 
			this.radNNTP.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.radNNTP.Location = new System.Drawing.Point(17, 128);
			this.radNNTP.Name = "radNNTP";
			this.radNNTP.Size = new System.Drawing.Size(463, 24);
			this.radNNTP.TabIndex = 7;
			this.radNNTP.Text = "[radNNTP]";
			// 
			// radRSS
			// 
			this.radRSS.Checked = true;
			this.radRSS.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.radRSS.Location = new System.Drawing.Point(17, 72);
			this.radRSS.Name = "radRSS";
			this.radRSS.Size = new System.Drawing.Size(463, 24);
			this.radRSS.TabIndex = 6;
			this.radRSS.TabStop = true;
			this.radRSS.Text = "[radRSS]";
			// 
			// radRelatedContent
			// 
			this.radRelatedContent.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.radRelatedContent.Location = new System.Drawing.Point(17, 256);
			this.radRelatedContent.Name = "radRelatedContent";
			this.radRelatedContent.Size = new System.Drawing.Size(463, 24);
			this.radRelatedContent.TabIndex = 9;
			this.radRelatedContent.Text = "[radRelatedContent]";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(41, 104);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(439, 16);
			this.label1.TabIndex = 10;
			this.label1.Text = "[label1]";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(41, 160);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(439, 16);
			this.label2.TabIndex = 10;
			this.label2.Text = "[label2]";
			// 
			// lblKeywordSearch
			// 
			this.lblKeywordSearch.Location = new System.Drawing.Point(41, 216);
			this.lblKeywordSearch.Name = "lblKeywordSearch";
			this.lblKeywordSearch.Size = new System.Drawing.Size(439, 32);
			this.lblKeywordSearch.TabIndex = 10;
			this.lblKeywordSearch.Text = "[lblKeywordSearch]";
			// 
			// lblRelatedContent
			// 
			this.lblRelatedContent.Location = new System.Drawing.Point(41, 288);
			this.lblRelatedContent.Name = "lblRelatedContent";
			this.lblRelatedContent.Size = new System.Drawing.Size(439, 16);
			this.lblRelatedContent.TabIndex = 10;
			this.lblRelatedContent.Text = "[lblRelatedContent]";
			// 
			// FWSelectModePage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label1,
																		  this.radKeywordSearch,
																		  this.radNNTP,
																		  this.radRSS,
																		  this.radRelatedContent,
																		  this.headerPicture,
																		  this.subtitleLabel,
																		  this.titleLabel,
																		  this.headerSeparator,
																		  this.headerPanel,
																		  this.label2,
																		  this.lblKeywordSearch,
																		  this.lblRelatedContent});
			this.Name = "FWSelectModePage";
			this.ResumeLayout(false);

		}
		#endregion

		#region WIZARD FUNCTIONS
		protected internal override  string OnWizardNext()
		{
			// An empty NORLAZAUsername counts as not configured. The value must not be null here, or
			// Length throws.
			bool bIsConfigured = (ConfigInfo.NORLAZAUsername.Length > 0);

			// All four radio buttons sit directly on this page, so at most one is checked and the
			// first matching branch wins; if none is checked the result is an empty string.
			// bIsConfigured is computed before any branch, so NORLAZAUsername is read even when
			// RSS or NNTP is chosen.
			if (this.radRSS.Checked)
				return "FWRssModePage"; 
			else if (this.radNNTP.Checked)
				return "FWNntpServerPage"; 
			else if (this.radKeywordSearch.Checked)
			{
				if (bIsConfigured)
					return "FWKeywordPage"; 
				else
					return "FWNorlazaUpsellPage";
			}
			else if (this.radRelatedContent.Checked)
			{
				if (bIsConfigured)
					return "FWRelatedContentPage"; 
				else
					return "FWNorlazaUpsellPage";
			}
			else
				return "";
		}


		/// <summary>
		/// Adds nothing to activation; it returns whatever the base reports.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			return true;
		}

		#endregion
	}
}
