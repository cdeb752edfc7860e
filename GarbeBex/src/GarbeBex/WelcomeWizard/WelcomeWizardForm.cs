using System;
using System.Windows.Forms;

using GarbeBex.Aggregator;
using GarbeBex.WizardBase;

namespace GarbeBex.WelcomeWizard
{
	/// <summary>
	/// The welcome wizard, run on the first start and from the toolbar and the Options dialog:
	/// the news folder, the NORLAZA account and its activation, this computer's name for sync and
	/// how the subscriptions are combined. OK means the wizard's settings were stored; Cancel
	/// leaves them as they were (the pages store only the account they sign in with).
	/// </summary>
	public class WelcomeWizardForm : WizardForm
	{
		private WWFolderPage wwFolderPage;
		private WWNorlazaPage wwNorlazaPage;
		private WWMachinePage wwMachinePage;
		private WWSyncPage wwSyncPage;
		private WWInvalidPlanPage wwInvalidPlanPage;
		private WWWorkingPage wwWorkingPage;
		private WWManualActivatePage wwManualActivatePage;

		private WelcomeWizardInternalData internalData = new WelcomeWizardInternalData();
		private string newsFolderStoreId = "";
		private string newsFolderEntryId = "";

		/// <summary>
		/// The wizard keeps its own SubscriptionManager read from the subscription file; the
		/// caller reads the file again after OK. The news folder chosen here is used from the
		/// add-in's next start of its folders (postManager is the running add-in's and is not
		/// switched).
		/// </summary>
		public WelcomeWizardForm(Microsoft.Office.Interop.Outlook.Application app, PostManager postManager)
		{
			internalData.idApp = app;
			internalData.News = SubscriptionManager.CreateFromInitFile();

			InitializeComponent();
		}

		/// <summary>
		/// The pages are added in Next/Back order: the folder, the account, then the sync pages
		/// that follow a successful activation, the last page, and the page shown when the
		/// activation fails, which only leads back to the account page.
		/// </summary>
		private void InitializeComponent()
		{
			this.wwFolderPage = new WWFolderPage();
			this.wwNorlazaPage = new WWNorlazaPage();
			this.wwMachinePage = new WWMachinePage();
			this.wwSyncPage = new WWSyncPage();
			this.wwInvalidPlanPage = new WWInvalidPlanPage();
			this.wwWorkingPage = new WWWorkingPage();
			this.wwManualActivatePage = new WWManualActivatePage();
			this.SuspendLayout();
			// 
			// WelcomeWizardForm
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.wwFolderPage,
				this.wwNorlazaPage,
				this.wwMachinePage,
				this.wwSyncPage,
				this.wwInvalidPlanPage,
				this.wwWorkingPage,
				this.wwManualActivatePage});
			this.Name = "WelcomeWizardForm";
			this.Text = "[WelcomeWizardForm]";
			this.ResumeLayout(false);
		}

		public WelcomeWizardInternalData InternalData
		{
			get { return internalData; }
		}

		public string NewsFolderStoreId
		{
			get { return newsFolderStoreId; }
			set { newsFolderStoreId = value; }
		}

		public string NewsFolderEntryId
		{
			get { return newsFolderEntryId; }
			set { newsFolderEntryId = value; }
		}
	}
}
