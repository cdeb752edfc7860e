using System;

namespace GarbeBex.WizardBase
{
	/// <summary>
	/// The wizard buttons a page asks for through WizardForm.SetWizardButtons. Buttons not named
	/// are disabled; Finish and DisabledFinish show the Finish button in place of Next.
	/// </summary>
	[Flags]
	public enum WizardButton
	{
		Back = 1,
		Next = 2,
		Finish = 4,
		DisabledFinish = 8,
		DisabledCancel = 16
	}
}
