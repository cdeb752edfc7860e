using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using GarbeBex.Aggregator;
using GarbeBex.PostService;
using GarbeBex.SyncWizard;
using GarbeBex.WelcomeWizard;
using Microsoft.Win32;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// Online sync with the NORLAZA account (the stand-in): two profiles of one account, each in a
	/// child process with its own HOME (tests/SyncPeer), and the merge and post-state rules in this
	/// process.
	/// </summary>
	public class SyncTests : IClassFixture<NorlazaServer>, IDisposable
	{
		static readonly string[] Settings = { "NORLAZAUsername", "NORLAZAPasswordEnc", "NORLAZASyncMachineID", "NORLAZASyncSubscriptions", "NewsFolderStoreIDv10", "NewsFolderEntryIDv10" };

		readonly NorlazaServer server;
		readonly object[] saved = new object[Settings.Length];

		public SyncTests(NorlazaServer server)
		{
			this.server = server;
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
				for (int i = 0; i < Settings.Length; i++)
					saved[i] = key.GetValue(Settings[i]);
		}

		public void Dispose()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
				for (int i = 0; i < Settings.Length; i++)
				{
					if (saved[i] == null)
						key.DeleteValue(Settings[i], false);
					else
						key.SetValue(Settings[i], saved[i]);
				}
		}

		/// <summary>
		/// One profile of the add-in (tests/SyncPeer) in a child process with a HOME of its own.
		/// </summary>
		class Profile : IDisposable
		{
			readonly Process process;
			readonly BlockingCollection<string> answers = new BlockingCollection<string>();
			readonly string home = Path.Combine(Path.GetTempPath(), "syncpeer-" + Guid.NewGuid().ToString("N"));

			public Profile(NorlazaServer server, string machine, bool sync)
			{
				Directory.CreateDirectory(home);
				string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyncPeer.exe");
				ProcessStartInfo psi = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + exe + "\"") : new ProcessStartInfo(exe);
				psi.UseShellExecute = false;
				psi.RedirectStandardInput = true;
				psi.RedirectStandardOutput = true;
				psi.WorkingDirectory = home;
				// the registry, the data folder and the Outlook store follow HOME
				psi.EnvironmentVariables["HOME"] = home;
				psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
				psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
				process = Process.Start(psi);
				process.OutputDataReceived += (s, e) =>
				{
					if (e.Data != null && e.Data.StartsWith(">> "))
						answers.Add(e.Data.Substring(3));
				};
				process.BeginOutputReadLine();
				Do("setup", server.BaseUrl, "tester", "test-pass", machine, sync ? "true" : "false");
			}

			public string Do(params string[] command)
			{
				process.StandardInput.WriteLine(string.Join("\t", command));
				process.StandardInput.Flush();
				string answer;
				Assert.True(answers.TryTake(out answer, 180000), command[0] + ": no answer");
				Assert.True(answer.StartsWith("ok"), command[0] + ": " + answer);
				return answer.Substring(2).Trim();
			}

			public void Dispose()
			{
				try
				{
					process.StandardInput.WriteLine("quit");
					if (!process.WaitForExit(30000))
						process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
				process.Dispose();
				try { Directory.Delete(home, true); } catch (IOException) { }
			}
		}

		[Fact]
		public void TwoProfilesOfOneAccountStayInStep()
		{
			string feed = server.BaseUrl + "feeds/space-journal.xml";
			const string rocket = "Reusable rocket lands for the tenth time", telescope = "Telescope finds water on a distant planet";
			using (Profile first = new Profile(server, "Desk", true))
			using (Profile second = new Profile(server, "Laptop", true))
			{
				// a subscription added on the first shows up on the second at its next retrieve
				first.Do("add", feed);
				first.Do("retrieve");
				second.Do("retrieve");
				Assert.Equal("Space Journal", second.Do("tree"));
				Assert.Equal(rocket + "=unread;" + telescope + "=unread", second.Do("posts", "Space Journal"));

				// read (news page) and deleted on the second, then read states synchronized on both
				second.Do("read", "Space Journal", rocket);
				second.Do("deletepost", "Space Journal", telescope);
				second.Do("syncreadstates");
				Assert.Equal(rocket + "=unread;" + telescope + "=unread", first.Do("posts", "Space Journal"));
				first.Do("syncreadstates");
				Assert.Equal(rocket + "=read", first.Do("posts", "Space Journal"));

				// a folder made on the first, the feed's folder moved into it, then renamed
				first.Do("newfolder", "", "Space");
				first.Do("move", "Space Journal", "Space");
				second.Do("retrieve");
				Assert.Equal("Space|Space/Space Journal", second.Do("tree"));
				first.Do("rename", "Space", "Cosmos");
				second.Do("retrieve");
				Assert.Equal("Cosmos|Cosmos/Space Journal", second.Do("tree"));
				// and back the other way
				second.Do("rename", "Cosmos", "Universe");
				first.Do("retrieve");
				Assert.Equal("Universe|Universe/Space Journal", first.Do("tree"));
			}

			// with sync off the same work sends nothing to the account
			int before = server.Output.Length;
			using (Profile offline = new Profile(server, "Offline", false))
			{
				offline.Do("add", feed);
				offline.Do("retrieve");
				offline.Do("read", "Space Journal", rocket);
				offline.Do("syncreadstates");
				offline.Do("newfolder", "", "Space");
				offline.Do("rename", "Space", "Cosmos");
				offline.Do("retrieve");
				Assert.Equal("Cosmos|Space Journal", offline.Do("tree"));
			}
			string sent = server.Output.Substring(before);
			Assert.Contains("GET /feeds/space-journal.xml", sent);
			Assert.DoesNotContain(".asmx", sent);
			Assert.DoesNotContain("syncfeed", sent);
		}

		// this process as a profile of the account "second"
		static SubscriptionManager SignIn(string machine, params string[] outlines)
		{
			ConfigInfo.NORLAZAUsername = "second";
			ConfigInfo.NORLAZAPassword = "second-pass";
			ConfigInfo.NORLAZASyncMachineID = machine;
			ConfigInfo.NORLAZASyncSubscriptions = true;
			foreach (string f in new[] { "GarbeBexSubs.opml", "GarbeBexSubs.opml.backup", "sync.db", "posts.db" })
				File.Delete(Path.Combine(AggregatorConfig.InstallPath, f));
			File.WriteAllText(Path.Combine(AggregatorConfig.InstallPath, "GarbeBexSubs.opml"),
				"<?xml version='1.0'?><opml xmlns:ng='http://garbebex.com/schema/opml'><body>" + string.Join("", outlines) + "</body></opml>");
			SubscriptionManager news = SubscriptionManager.CreateFromInitFile();
			news.SetSyncData(new SyncData());
			return news;
		}

		static SortedSet<string> Titles(IEnumerable subs)
		{
			SortedSet<string> titles = new SortedSet<string>();
			foreach (Subscription s in subs)
				titles.Add(s.title + (s.IsPrivate ? " (private)" : "") + (s.Id > 0 ? "" : " (no id)"));
			return titles;
		}

		[Fact]
		public void ImportedSubscriptionsMergeWithTheAccount()
		{
			// the account already has a feed from another machine
			SignIn("Laptop");
			SyncManager laptop = new SyncManager();
			laptop.MachineName = "Laptop";
			Subscription linux = Subscription.CreateSubscription(server.BaseUrl + "feeds/linux-notes.xml", Subscription.CredentialMode.NORLAZA, "", "", "");
			linux.title = "Linux Notes";
			laptop.SubscriptionAdded(linux, true);
			Assert.True(linux.Id > 0);

			// this machine imported a feed of the account and a private one (Subscriptions.cs, Import)
			SubscriptionManager news = SignIn("Desk",
				"<outline title='Garden Diary' xmlurl='" + server.BaseUrl + "feeds/garden-diary.xml' ng:useDefaultCredentials='norlaza' ng:folderType='auto'/>",
				"<outline title='Intranet' xmlurl='http://127.0.0.1:1/intranet.xml' ng:folderType='auto'/>");
			string token = news.GlobalSyncToken;
			Assert.Equal(new[] { "Garden Diary (no id)" }, Titles(news.GetNewImportedSubscriptions()));
			news.DoManualSync(SyncManager.ManualSyncMode.Merge, false, false);
			news.GlobalSyncToken = token;

			// both lists joined here; the private feed stayed here only
			Assert.Equal(new[] { "Garden Diary", "Intranet (private) (no id)", "Linux Notes" }, Titles(news.GetCompleteSubscriptionList()));
			XmlElement online = laptop.TestOnlineSubscription(null);
			List<string> urls = new List<string>();
			foreach (XmlElement o in online.SelectNodes("body//outline[@xmlurl]"))
				urls.Add(o.GetAttribute("xmlurl"));
			urls.Sort(StringComparer.Ordinal);
			Assert.Equal(new[] { server.BaseUrl + "feeds/garden-diary.xml", server.BaseUrl + "feeds/linux-notes.xml" }, urls);

			// the merged list is saved and read back as it is
			Assert.Equal(Titles(news.GetCompleteSubscriptionList()), Titles(SubscriptionManager.CreateFromInitFile().GetCompleteSubscriptionList()));
		}

		[Fact]
		public void SwitchingSyncOnInOptionsSendsTheAccountFeedsThatWerePrivate()
		{
			// added with the NORLAZA account while sync was off, so private
			SubscriptionManager news = SignIn("Desk",
				"<outline title='Space Journal' xmlurl='" + server.BaseUrl + "feeds/space-journal.xml' ng:useDefaultCredentials='norlaza' ng:private='true' ng:folderType='auto'/>");
			ConfigInfo.NORLAZASyncSubscriptions = false;
			// with a wrong password the account refuses the merge, and the message says why
			using (Options dlg = new Options(null, news, 0))
			{
				Ui ui = new Ui();
				ui.Top("Options", f =>
				{
					OptionsTests.Find<TextBox>(f, "txtPassword").Text = "wrong-pass";
					OptionsTests.Find<CheckBox>(f, "chkSyncSubscriptions").Checked = true;
					Ui.Click(f, "btnOk");
				});
				ui.Message(text => Assert.Contains("The request failed", text), DialogResult.OK);
				ui.Run(() => dlg.ShowDialog());
			}
			ConfigInfo.NORLAZAPassword = "second-pass";
			ConfigInfo.NORLAZASyncSubscriptions = false;
			using (Options dlg = new Options(null, news, 0))
				Assert.Equal(DialogResult.OK, OptionsTests.Run(dlg, d =>
				{
					OptionsTests.Find<CheckBox>(d, "chkSyncSubscriptions").Checked = true;
					OptionsTests.Find<Button>(d, "btnOk").PerformClick();
				}));
			Assert.True(ConfigInfo.NORLAZASyncSubscriptions);

			// the OK alone sent it up, and the next read sync keeps it
			SyncManager laptop = new SyncManager();
			laptop.MachineName = "Laptop";
			Assert.Contains(server.BaseUrl + "feeds/space-journal.xml", laptop.TestOnlineSubscription(null).OuterXml);
			news.ReadSynchronize();
			Assert.Contains("Space Journal", Titles(news.GetCompleteSubscriptionList()));
		}

		static Dictionary<string, int> States(ArrayList records)
		{
			Dictionary<string, int> states = new Dictionary<string, int>();
			foreach (PostSyncRecord r in records)
				states[r.postId] = r.state;
			return states;
		}

		[Fact]
		public void PostStatesOfOtherMachinesApplyToKnownPostsOnly()
		{
			SubscriptionManager news = SignIn("Desk");
			SyncData data = new SyncData();
			news.SetSyncData(data);
			foreach (string id in new[] { "7001", "7002", "7003" })
				data.postSyncData.SetModifiedTime(id, DateTime.Now.AddMinutes(-5));
			news.MarkItemRead("7003", true);
			// an item this machine has no record of, read or deleted on the news page, is passed over
			news.MarkEntryIDRead("no-such-entry", true);
			news.MarkEntryIDDeleted("no-such-entry", true);
			// the last retrieve synchronized all of it
			Thread.Sleep(20);
			data.LastUpdate = DateTime.Now;
			Thread.Sleep(20);

			SyncManager laptop = new SyncManager();
			laptop.MachineName = "Laptop";
			laptop.SetItemsState(new[] { "7001", "7999" }, new[] { "7002" }, new[] { "7003" });

			// read, deleted and unread again from the other machine; the post unknown here is left out
			ArrayList changed = news.SynchronizePostStates();
			Dictionary<string, int> states = States(changed);
			Assert.Equal(new[] { "7001", "7002", "7003" }, new SortedSet<string>(states.Keys));
			Assert.Equal(1, states["7001"]);
			Assert.Equal(2, states["7002"] & 2);
			Assert.Equal(0, states["7003"]);
			Assert.False(data.postSyncData.HasPostId("7999"));

			// this machine's change goes to the other one, and the other one's own does not come back
			news.MarkItemRead("7001", false);
			news.SynchronizePostStates();
			PostState[] back = laptop.SetItemsState(new string[0], new string[0], new string[0]);
			Assert.Single(back);
			Assert.Equal("7001", back[0].PostID);
			Assert.Equal(State.Unread, back[0].State);

			// with sync off nothing is sent
			ConfigInfo.NORLAZASyncSubscriptions = false;
			news.MarkItemRead("7001", true);
			news.SynchronizePostStates();
			ConfigInfo.NORLAZASyncSubscriptions = true;
			Assert.Empty(laptop.SetItemsState(new string[0], new string[0], new string[0]));

			// states and publish dates are the same after a restart
			DateTime published = new DateTime(2005, 3, 1, 10, 0, 0);
			data.postSyncData.SetPublishDate("7002", published);
			data.Save(SyncData.SYNC_STORE);
			ArrayList reloaded = new SyncData().postSyncData.GetSyncStates(DateTime.MinValue);
			Assert.Equal(States(data.postSyncData.GetSyncStates(DateTime.MinValue)), States(reloaded));
			foreach (PostSyncRecord r in reloaded)
				if (r.postId == "7002")
					Assert.Equal(published, r.publishDate);
		}
	
		static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		[Fact]
		public void WelcomeWizardJoinsThisMachineToTheAccount()
		{
			// the account has a feed from another machine; this profile has none and no sync yet
			SignIn("Laptop");
			SyncManager laptop = new SyncManager();
			laptop.MachineName = "Laptop";
			Subscription linux = Subscription.CreateSubscription(server.BaseUrl + "feeds/linux-notes.xml", Subscription.CredentialMode.NORLAZA, "", "", "");
			linux.title = "Linux Notes";
			laptop.SubscriptionAdded(linux, true);
			SignIn("Laptop");
			ConfigInfo.NORLAZASyncSubscriptions = false;

			using (WelcomeWizardForm wizard = new WelcomeWizardForm(new Microsoft.Office.Interop.Outlook.ApplicationClass(), null))
			{
				WWMachinePage machinePage = Field<WWMachinePage>(wizard, "wwMachinePage");
				Assert.True(machinePage.OnSetActive());
				List<string> listed = new List<string>();
				foreach (object m in Field<ListBox>(machinePage, "lstMachines").Items)
					listed.Add((string)m);
				Assert.Contains("Laptop", listed);
				Assert.DoesNotContain("Den", listed);

				// a new machine name: the machine is made, and with feeds online only they replace the local ones
				Field<TextBox>(machinePage, "txtMachineName").Text = "Den";
				Assert.Equal("WWWorkingPage", machinePage.OnWizardNext());
				Assert.Equal(SyncWizardMode.ReplaceLocal, wizard.InternalData.Mode);
				Assert.Contains("Den", laptop.GetSyncMachines());
				Assert.True(Field<WWWorkingPage>(wizard, "wwWorkingPage").OnWizardFinish());
			}
			Assert.True(ConfigInfo.NORLAZASyncSubscriptions);
			Assert.Equal("Den", ConfigInfo.NORLAZASyncMachineID);
			Assert.Contains("Linux Notes", Titles(SubscriptionManager.CreateFromInitFile().GetCompleteSubscriptionList()));
		}
	}
}
