using GarbeBex.Aggregator;
using GarbeBex.SyncWizard;

namespace GarbeBex.WelcomeWizard
{
	/// <summary>
	/// What the welcome wizard's pages gather and share while the wizard runs.
	/// </summary>
	public class WelcomeWizardInternalData
	{
		public Microsoft.Office.Interop.Outlook.Application idApp = null;
		public SubscriptionManager News = null;

		public string NewsFolderEID = "";
		public string NewsFolderSID = "";

		/// <summary>
		/// The computer's name for sync; null until WWMachinePage has named it, so the wizard
		/// sets up sync only when that page was passed.
		/// </summary>
		public string MachineName = null;
		public SyncWizardMode Mode = SyncWizardMode.Merge;

		/// <summary>
		/// Why the activation failed, shown by WWManualActivatePage.
		/// </summary>
		public string ErrorMessage = "";

		public WelcomeWizardInternalData()
		{
		}
	}
}
