using System;
using System.Collections;
using System.Windows.Forms;

using GarbeBex.WizardBase;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// The feed wizard, run from the toolbar and the Subscriptions dialog: feeds from a directory
	/// or a search, newsgroups from a news server, and the keyword and related-content feeds of
	/// the NORLAZA account. On OK the caller removes DeleteFeedUrls and subscribes to FeedUrls.
	/// </summary>
	public class FeedWizardForm : WizardForm
	{
		private FWWelcomePage fwWelcomePage;
		private FWSelectModePage fwSelectModePage;
		private FWRssModePage fwRssModePage;
		private FWRssSelectFeedPage fwRssSelectFeedPage;
		private FWNntpServerPage fwNntpServerPage;
		private FWNntpSelectGroupsPage fwNntpSelectGroupsPage;
		private FWKeywordPage fwKeywordPage;
		private FWRelatedContentPage fwRelatedContentPage;
		private FWNorlazaUpsellPage fwNorlazaUpsellPage;
		private FWFinishPage fwFinishPage;

		private FeedWizardInternalData internalData = new FeedWizardInternalData();

		public FeedWizardForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The welcome page must come first and the mode page second: both go on with Next to the
		/// adjacent page. The others are reached by name.
		/// </summary>
		private void InitializeComponent()
		{
			this.fwWelcomePage = new FWWelcomePage();
			this.fwSelectModePage = new FWSelectModePage();
			this.fwRssModePage = new FWRssModePage();
			this.fwRssSelectFeedPage = new FWRssSelectFeedPage();
			this.fwNntpServerPage = new FWNntpServerPage();
			this.fwNntpSelectGroupsPage = new FWNntpSelectGroupsPage();
			this.fwKeywordPage = new FWKeywordPage();
			this.fwRelatedContentPage = new FWRelatedContentPage();
			this.fwNorlazaUpsellPage = new FWNorlazaUpsellPage();
			this.fwFinishPage = new FWFinishPage();
			this.SuspendLayout();
			// 
			// FeedWizardForm
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.fwWelcomePage,
				this.fwSelectModePage,
				this.fwRssModePage,
				this.fwRssSelectFeedPage,
				this.fwNntpServerPage,
				this.fwNntpSelectGroupsPage,
				this.fwKeywordPage,
				this.fwRelatedContentPage,
				this.fwNorlazaUpsellPage,
				this.fwFinishPage});
			this.Name = "FeedWizardForm";
			this.Text = "[FeedWizardForm]";
			this.ResumeLayout(false);
		}

		public FeedWizardInternalData InternalData
		{
			get { return internalData; }
		}

		/// <summary>The feeds to subscribe to (FeedUrlInfo).</summary>
		public ArrayList FeedUrls
		{
			get { return internalData.FeedUrls; }
		}

		/// <summary>The feeds to unsubscribe from (FeedUrlInfo).</summary>
		public ArrayList DeleteFeedUrls
		{
			get { return internalData.DeleteFeedUrls; }
		}
	}
}
