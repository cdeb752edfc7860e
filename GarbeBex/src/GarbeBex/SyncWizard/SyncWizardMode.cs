namespace GarbeBex.SyncWizard
{
	/// <summary>
	/// How this computer's subscriptions and those of the NORLAZA account are combined when sync
	/// is set up: both lists together, the account's list replacing this computer's, or this
	/// computer's list replacing the account's.
	/// </summary>
	public enum SyncWizardMode
	{
		Merge,
		ReplaceLocal,
		ReplaceOnline
	}
}
