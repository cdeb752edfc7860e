using System;
using System.Threading;

using GarbeBex.Aggregator;
using GarbeBex.Util;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GarbeBex.Tests")]

namespace GarbeBex
{
	/// <summary>
	/// Starts the automatic retrieves: once at start-up, after ConfigInfo.RetrieveStartupWait
	/// seconds, then whenever ConfigInfo.Interval minutes have gone by since the last check
	/// (subscriptions on the global interval), and whenever a subscription with its own Interval
	/// is due. A timer looks every minute; the look runs on Outlook's UI thread through the
	/// GUIScheduler once GUIScheduler.Init has attached it. Nothing starts while suspended, while
	/// another retrieve runs, or while Outlook is offline unless ConfigInfo.RetrieveWhenOffline.
	/// </summary>
	public class Scheduler : IDisposable
	{
		// how often the timer looks whether a retrieve is due
		internal static int TickPeriod = 60 * 1000;

		private PostManager			postManager	= null;
		private SubscriptionManager	news		= null;
		private GUIScheduler		gui			= null;
		private System.Threading.Timer	timer	= null;

		private object		stateLock		= new object ();
		private bool		suspended		= false;
		private bool		disposed		= false;
		private bool		startupPending	= false;
		private DateTime	startupDue;
		private DateTime	lastChecked		= DateTime.Now;
		private DateTime	startingAt;
		private NewsProcessor.RetrieveMode	startingMode;
		private int			interval		= ConfigInfo.Interval;

		public Scheduler (PostManager pm, SubscriptionManager news)
		{
			this.postManager	= pm;
			this.news			= news;
		}

		// Ticks go through the GUIScheduler from now on, with the managers Connect holds.
		internal void Attach (GUIScheduler gui)
		{
			this.gui = gui;
		}

		public void Init (bool retrieveAtStartup)
		{
			int wait = Math.Max (0, ConfigInfo.RetrieveStartupWait);
			lock (stateLock)
			{
				interval		= ConfigInfo.Interval;
				lastChecked		= DateTime.Now;
				startupPending	= retrieveAtStartup;
				startupDue		= lastChecked.AddSeconds (wait);
			}
			Logger.Log (Logger.Level.INFO, "Scheduler.Init: retrieve at startup {0} after {1}s, interval {2} min", retrieveAtStartup, wait, interval);

			int firstTick = retrieveAtStartup ? wait * 1000 : TickPeriod;
			timer = new System.Threading.Timer (new TimerCallback (OnTimer), null, firstTick, TickPeriod);
		}

		public void Suspend ()
		{
			lock (stateLock)
			{
				suspended = true;
			}
		}

		public void Resume ()
		{
			lock (stateLock)
			{
				suspended = false;
			}
		}

		// Options or the subscription list changed: the interval is read again.
		public void Update ()
		{
			lock (stateLock)
			{
				interval = ConfigInfo.Interval;
			}
		}

		// A retrieve of everything starts now (minutes < 0) or started that many minutes ago: the
		// global interval counts from then, and no start-up retrieve is needed any more.
		public void UpdateLastChecked (int minutes)
		{
			lock (stateLock)
			{
				lastChecked		= (minutes < 0) ? DateTime.Now : DateTime.Now.AddMinutes (-minutes);
				startupPending	= false;
			}
		}

		public void Dispose ()
		{
			lock (stateLock)
			{
				disposed = true;
			}
			if (timer != null)
			{
				timer.Dispose ();
				timer = null;
			}
		}

		private void OnTimer (object state)
		{
			try
			{
				GUIScheduler g = gui;
				if (g != null)
				{
					g.Run (new System.Windows.Forms.MethodInvoker (Tick));
				}
				else
				{
					Tick ();
				}
			}
			catch (System.Exception e)
			{
				Logger.Log (Logger.Level.ERROR, "Exception in Scheduler.OnTimer", e);
			}
		}

		private void Tick ()
		{
			try
			{
				Tick (DateTime.Now);
			}
			catch (System.Exception e)
			{
				Logger.Log (Logger.Level.ERROR, "Exception in Scheduler.Tick", e);
			}
		}

		// Looks whether a retrieve is due at the given time and starts it.
		internal void Tick (DateTime now)
		{
			lock (stateLock)
			{
				if (suspended || disposed)
					return;
			}

			PostManager			pm			= postManager;
			SubscriptionManager	manager		= news;
			GUIScheduler		g			= gui;
			if (g != null)
			{
				// Connect makes a new subscription manager after Options and the welcome wizard.
				pm		= g.PostManager;
				manager	= g.News;
			}
			if (pm == null || manager == null || NewsProcessor.IsRetrieving ())
				return;

			if (!ConfigInfo.RetrieveWhenOffline && !pm.IsOnline ())
			{
				Logger.Log (Logger.Level.DEBUG, "Scheduler: Outlook is offline, no retrieve");
				return;
			}

			NewsProcessor.RetrieveMode mode;
			if (IsDue (now, manager, out mode))
			{
				Logger.Log (Logger.Level.INFO, "Scheduler: starting a retrieve, mode {0}", mode);
				lock (stateLock)
				{
					startingAt		= now;
					startingMode	= mode;
				}
				NewsProcessor np = new NewsProcessor (pm, manager);
				np.OnStartRetrieve	+= new StartRetrieveEventHandler (OnStartRetrieve);
				np.OnEndRetrieve	+= new EndRetrieveEventHandler (OnEndRetrieve);
				np.StartRetrieve (mode);
			}
		}

		// The start-up retrieve takes everything; after it, the global interval counts from the
		// last check, and subscriptions with their own interval count from their own last check.
		internal bool IsDue (DateTime now, SubscriptionManager manager, out NewsProcessor.RetrieveMode mode)
		{
			mode = NewsProcessor.RetrieveMode.All;
			lock (stateLock)
			{
				if (startupPending)
				{
					if (now < startupDue)
						return false;
					startupPending = false;
					return true;
				}

				if ((now - lastChecked).TotalMinutes >= interval)
				{
					if (manager.AreSubscriptionsOnGlobalInterval ())
					{
						mode = NewsProcessor.RetrieveMode.Global;
						return true;
					}
					// nothing on the global interval: this counts as the check
					lastChecked = now;
				}
			}

			if (manager.AreSubscriptionsOnCustomInterval (now))
			{
				mode = NewsProcessor.RetrieveMode.Interval;
				return true;
			}
			return false;
		}

		// A retrieve the scheduler asked for has begun: the global interval counts from when it
		// was asked for (an interval-only retrieve leaves it).
		private void OnStartRetrieve (object sender, EventArgs e)
		{
			lock (stateLock)
			{
				if (startingMode != NewsProcessor.RetrieveMode.Interval)
				{
					lastChecked = startingAt;
				}
			}
		}

		private void OnEndRetrieve (object sender, EventArgs e)
		{
			Logger.Log (Logger.Level.INFO, "Scheduler: retrieve ended, global interval counts from {0}", lastChecked);
		}
	}
}
