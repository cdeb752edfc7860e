using System;
using System.Windows.Forms;

using GarbeBex.Aggregator;

namespace GarbeBex
{
	/// <summary>
	/// The Scheduler's side on Outlook's UI thread. It is made there (in StartGarbeBex) before the
	/// Scheduler; Init, once the scheduler exists, attaches it, so that the scheduler's looks run on
	/// this thread (Outlook's objects belong to it) and use the post and subscription managers
	/// Connect holds at the time.
	/// </summary>
	public class GUIScheduler : IDisposable
	{
		private Connect	connect	= null;
		private Control	marshal	= null;

		public GUIScheduler (Connect c)
		{
			connect	= c;
			marshal	= new Control ();
		}

		public void Init ()
		{
			// The window handle that carries the calls over belongs to the thread that makes it.
			marshal.CreateControl ();
			IntPtr handle = marshal.Handle;

			Scheduler scheduler = connect.CurrentScheduler;
			if (scheduler != null)
			{
				scheduler.Attach (this);
			}
		}

		internal PostManager PostManager
		{
			get { return connect.postManager; }
		}

		internal SubscriptionManager News
		{
			get { return connect.news; }
		}

		// Runs the call on the UI thread, without waiting for it.
		internal void Run (MethodInvoker call)
		{
			Control c = marshal;
			if (c != null && c.IsHandleCreated && !c.IsDisposed)
			{
				c.BeginInvoke (call);
			}
		}

		public void Dispose ()
		{
			Control c = marshal;
			marshal = null;
			if (c != null)
			{
				// Disposed on its own thread.
				if (c.IsHandleCreated && c.InvokeRequired)
				{
					c.BeginInvoke (new MethodInvoker (c.Dispose));
				}
				else
				{
					c.Dispose ();
				}
			}
		}
	}
}
