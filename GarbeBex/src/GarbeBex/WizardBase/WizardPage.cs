using System;
using System.Windows.Forms;

namespace GarbeBex.WizardBase
{
	/// <summary>
	/// WizardPage is the base class of every page of a WizardForm. The form collects its pages as
	/// they are added to its Controls and calls the On* members below as the user moves through
	/// them.
	/// </summary>
	public class WizardPage : GlobalizedUserControl
	{
		public WizardPage()
		{
		}

		/// <summary>
		/// The wizard this page is on, or null before the page is added to one.
		/// </summary>
		protected WizardForm Wizard
		{
			get { return this.Parent as WizardForm; }
		}

		/// <summary>
		/// Called before the page is shown; false keeps the current page. Pages that want other
		/// buttons than Back and Next set them after calling this.
		/// </summary>
		protected internal virtual bool OnSetActive()
		{
			Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Next);
			return true;
		}

		/// <summary>
		/// Called before the page is left; false keeps it.
		/// </summary>
		protected internal virtual bool OnKillActive()
		{
			return true;
		}

		/// <summary>
		/// The name of the page that Next goes to: WizardForm.NextPage for the following page,
		/// null to stay.
		/// </summary>
		protected internal virtual string OnWizardNext()
		{
			return WizardForm.NextPage;
		}

		/// <summary>
		/// The name of the page that Back goes to: WizardForm.NextPage for the preceding page,
		/// null to stay.
		/// </summary>
		protected internal virtual string OnWizardBack()
		{
			return WizardForm.NextPage;
		}

		/// <summary>
		/// Called when Finish is clicked; true closes the wizard with OK.
		/// </summary>
		protected internal virtual bool OnWizardFinish()
		{
			return true;
		}
	}
}
