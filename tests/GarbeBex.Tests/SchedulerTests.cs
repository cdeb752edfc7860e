/*
 * Tests how the scheduler decides when a retrieve is due and what kind it is. The first two tests
 * build a list with `TwoSubscriptions` and ask `IsDue` about chosen future times, without any
 * network use. The third test runs the add-in through `Connect` against a local HTTP server and
 * counts the requests made for each feed. That test sets `TickPeriod` to `Timeout.Infinite` and
 * calls `Tick` itself, and `Settle` waits so that a retrieve started in error is seen. Several
 * settings live in static `ConfigInfo` fields shared across tests, so some of them are put back in
 * `finally`.
 */
using System;
using System.Threading;
using GarbeBex.Aggregator;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace GarbeBex.Tests
{
	public class SchedulerTests
	{
		// A manager with one subscription on the global interval and one on its own 5 minutes.
		private static SubscriptionManager TwoSubscriptions(DateTime lastChecked, out Subscription global, out Subscription own)
		{
			// The saved list is emptied first, so `IsDue` only sees the two subscriptions added
			// here.
			SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
			foreach (Subscription s in news.GetCompleteSubscriptionList())
				news.Remove(s, false);
			global = Subscription.CreateSubscription("http://127.0.0.1:9/global.xml");
			own = Subscription.CreateSubscription("http://127.0.0.1:9/own.xml");
			own.Interval = 5;
			// Both subscriptions start from the same moment, so `own` is due 5 minutes after
			// `lastChecked` and `global` is due 60 minutes after it.
			global.LastChecked = own.LastChecked = lastChecked;
			news.Add(global, false);
			news.Add(own, false);
			return news;
		}

		[Fact]
		public void GlobalIntervalAndOwnIntervalComeDueSeparately()
		{
			ConfigInfo.Interval = 60;
			DateTime t0 = DateTime.Now;
			Subscription global, own;
			SubscriptionManager news = TwoSubscriptions(t0, out global, out own);
			using (Scheduler scheduler = new Scheduler(null, news))
			{
				scheduler.Init(false);
				NewsProcessor.RetrieveMode mode;
				// At t0+4 nothing has passed. At t0+5 only `own` is due, in `Interval` mode. At
				// t0+61 both are due and the mode is `Global`.
				Assert.False(scheduler.IsDue(t0.AddMinutes(4), news, out mode));
				Assert.True(scheduler.IsDue(t0.AddMinutes(5), news, out mode));
				Assert.Equal(NewsProcessor.RetrieveMode.Interval, mode);
				Assert.True(scheduler.IsDue(t0.AddMinutes(61), news, out mode));
				Assert.Equal(NewsProcessor.RetrieveMode.Global, mode);

				// a retrieve of everything (Get News) starts the global interval again
				scheduler.UpdateLastChecked(-1);
				// `own` is reset as well; otherwise its 5 minutes would make the check at +4 true.
				own.LastChecked = DateTime.Now;
				Assert.False(scheduler.IsDue(DateTime.Now.AddMinutes(4), news, out mode));
				// At +59 `own` may already be due again, so only a `Global` answer would fail this
				// check.
				Assert.False(scheduler.IsDue(DateTime.Now.AddMinutes(59), news, out mode) && mode == NewsProcessor.RetrieveMode.Global);

				// with nothing on the global interval, its passing starts nothing
				news.Remove(global, false);
				// With `own` moved an hour ahead, only 1 minute of its 5 has passed at +61. Only
				// the global interval has run out, and no subscription remains on it.
				own.LastChecked = DateTime.Now.AddMinutes(60);
				Assert.False(scheduler.IsDue(DateTime.Now.AddMinutes(61), news, out mode));
			}
		}

		[Fact]
		public void StartupRetrieveWaitsAndComesOnce()
		{
			ConfigInfo.Interval = 60;
			// A 30-second start-up wait: false at 20 s, true in `All` mode at 31 s, and false at
			// 32 s because the start-up retrieve is given only once.
			ConfigInfo.RetrieveStartupWait = 30;
			Subscription global, own;
			SubscriptionManager news = TwoSubscriptions(DateTime.Now, out global, out own);
			try
			{
				using (Scheduler scheduler = new Scheduler(null, news))
				{
					scheduler.Init(true);
					DateTime t0 = DateTime.Now;
					NewsProcessor.RetrieveMode mode;
					Assert.False(scheduler.IsDue(t0.AddSeconds(20), news, out mode));
					Assert.True(scheduler.IsDue(t0.AddSeconds(31), news, out mode));
					Assert.Equal(NewsProcessor.RetrieveMode.All, mode);
					Assert.False(scheduler.IsDue(t0.AddSeconds(32), news, out mode));
				}
				using (Scheduler scheduler = new Scheduler(null, news))
				{
					// a retrieve of everything before the wait is over makes the start-up one needless
					scheduler.Init(true);
					scheduler.UpdateLastChecked(-1);
					NewsProcessor.RetrieveMode mode;
					Assert.False(scheduler.IsDue(DateTime.Now.AddSeconds(31), news, out mode));
				}
			}
			finally
			{
				// The wait is put back because `ConfigInfo` is static and other tests read it.
				ConfigInfo.RetrieveStartupWait = ConfigInfo.DEFAULT_STARTUP_DELAY;
			}
		}

		[Fact]
		public void RetrievesAtStartupAndWhenIntervalsComeDueNotWhileSuspended()
		{
			int globalHits = 0, ownHits = 0;
			// Kept so the `finally` block can restore the tick period for other tests.
			int savedPeriod = Scheduler.TickPeriod;
			using (LocalHttpServer server = new LocalHttpServer())
			{
				// The listener runs these handlers on other threads, so the counts are increased
				// with `Interlocked`.
				server.On("/global.xml", (req, res) => { Interlocked.Increment(ref globalHits); Write(res, ConnectTests.Rss("Global", 1)); });
				server.On("/own.xml", (req, res) => { Interlocked.Increment(ref ownHits); Write(res, ConnectTests.Rss("Own", 1)); });
				// only the start-up look comes from the timer; the later ones are made here
				Scheduler.TickPeriod = Timeout.Infinite;
				ApplicationClass app = new ApplicationClass();
				MAPIFolder newsFolder;
				int wizards;
				Connect connect = ConnectTests.Start(app, out newsFolder, out wizards);
				Scheduler scheduler = null;
				try
				{
					// The add-in's own scheduler is suspended so that only the subscribing below
					// and the scheduler made in this test cause retrieves.
					connect.CurrentScheduler.Suspend();
					ConnectTests.PumpUntil(() => !NewsProcessor.IsRetrieving(), 60);
					connect.AddSubscription(server.BaseUrl + "global.xml");
					ConnectTests.PumpUntil(() => ConnectTests.ItemCount(newsFolder, "Global") == 1 && !NewsProcessor.IsRetrieving(), 60);
					connect.AddSubscription(server.BaseUrl + "own.xml");
					ConnectTests.PumpUntil(() => ConnectTests.ItemCount(newsFolder, "Own") == 1 && !NewsProcessor.IsRetrieving(), 60);
					Subscription own = null;
					foreach (Subscription s in connect.news.GetCompleteSubscriptionList())
						if (s.url.EndsWith("own.xml"))
							own = s;
					// The intervals are set only after both subscriptions have been fetched once.
					// A start-up wait of 0 makes `Init(true)` retrieve at once.
					own.Interval = 5;
					ConfigInfo.Interval = 60;
					ConfigInfo.RetrieveStartupWait = 0;

					// These are the counts before the start-up retrieve; each later check is
					// relative to them.
					int g = globalHits, o = ownHits;
					scheduler = new Scheduler(connect.postManager, connect.news);
					scheduler.Init(true);
					ConnectTests.PumpUntil(() => globalHits == g + 1 && ownHits == o + 1 && !NewsProcessor.IsRetrieving(), 60);

					// nothing due yet
					scheduler.Tick(DateTime.Now);
					Settle();
					Assert.Equal(g + 1, globalHits);
					Assert.Equal(o + 1, ownHits);

					// the own interval has passed: only that subscription
					own.LastChecked = DateTime.Now.AddMinutes(-6);
					scheduler.Tick(DateTime.Now);
					ConnectTests.PumpUntil(() => ownHits == o + 2 && !NewsProcessor.IsRetrieving(), 60);
					Assert.Equal(g + 1, globalHits);

					// the global interval has passed, but the scheduler is suspended
					scheduler.UpdateLastChecked(61);
					scheduler.Suspend();
					scheduler.Tick(DateTime.Now);
					Settle();
					Assert.Equal(g + 1, globalHits);

					// After `Resume`, the same tick fetches the global feed. `own` stays at two
					// fetches because its interval restarted one tick earlier.
					scheduler.Resume();
					scheduler.Tick(DateTime.Now);
					ConnectTests.PumpUntil(() => globalHits == g + 2 && !NewsProcessor.IsRetrieving(), 60);
					Assert.Equal(o + 2, ownHits);

					// the welcome wizard asked for from Options, then cancelled: the add-in's
					// scheduler runs again
					Ui ui = new Ui();
					ui.Top("Options", d => Ui.Click(d, "btnWelcomeWizard"));
					ui.Top("WelcomeWizardForm", w => Ui.Click(w, "btnWizardCancel"));
					ui.Run(() => connect.ShowOptions(5));
					connect.CurrentScheduler.UpdateLastChecked(61);
					connect.CurrentScheduler.Tick(DateTime.Now);
					ConnectTests.PumpUntil(() => globalHits == g + 3 && !NewsProcessor.IsRetrieving(), 60);

					// The subscriptions are removed and the list is written, so the saved file
					// holds none of them for later tests.
					foreach (Subscription s in connect.news.GetCompleteSubscriptionList())
						connect.news.Remove(s, false);
					connect.news.WriteToOPML();
				}
				finally
				{
					// The tick period is restored before disposing, so the next scheduler created
					// uses the usual timer.
					Scheduler.TickPeriod = savedPeriod;
					if (scheduler != null)
						scheduler.Dispose();
					ConnectTests.Stop(connect);
				}
			}
		}

		private static void Write(System.Net.HttpListenerResponse res, byte[] body)
		{
			// The handlers send every feed with an RSS content type.
			res.ContentType = "application/rss+xml";
			res.OutputStream.Write(body, 0, body.Length);
		}

		// Gives a retrieve that should not have started time to show up.
		private static void Settle()
		{
			// Pumps the message loop for one second so that a retrieve a tick started in error has
			// time to begin. It then waits for any retrieve to end, so the hit counts read
			// afterwards are final.
			DateTime end = DateTime.Now.AddSeconds(1);
			while (DateTime.Now < end)
			{
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(20);
			}
			ConnectTests.PumpUntil(() => !NewsProcessor.IsRetrieving(), 60);
		}
	}
}
