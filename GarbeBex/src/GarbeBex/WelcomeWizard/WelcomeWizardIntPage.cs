using System.Windows.Forms;
using GarbeBex.WizardBase;

namespace GarbeBex.WelcomeWizard
{
	/// <summary>
	/// Base of the welcome wizard's interior pages. The header picture is left blank; the pages
	/// add the header controls to their Controls themselves.
	/// </summary>
	public class WelcomeWizardIntPage : GarbeBex.WizardBase.IntWizardPage
	{
		public WelcomeWizardIntPage()
		{
			this.headerPicture.SizeMode = PictureBoxSizeMode.StretchImage;
			this.Name = "WelcomeWizardIntPage";
		}
	}
}
