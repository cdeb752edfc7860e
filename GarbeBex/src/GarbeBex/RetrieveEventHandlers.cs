using System;

namespace GarbeBex
{
	/// <summary>
	/// Raised by NewsProcessor when a retrieve starts (OnStartRetrieve) and when it has ended
	/// (OnEndRetrieve); the event arguments are null.
	/// </summary>
	public delegate void StartRetrieveEventHandler(object sender, EventArgs e);

	public delegate void EndRetrieveEventHandler(object sender, EventArgs e);
}
