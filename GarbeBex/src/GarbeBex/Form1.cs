using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GarbeBex.Util;

namespace GarbeBex
{
	/// <summary>
	/// The hidden form behind Connect.SyncForm. It is created on Outlook's UI thread, and the
	/// retrieve threads call it: every member runs on that thread (Outlook's objects live there)
	/// and hands the work to the PostManager. It keeps the progress of the current retrieve (one
	/// row per feed and an overall state) that the Status dialog shows, and the busy icon in the
	/// notification area.
	/// </summary>
	public class Form1 : GlobalizedForm
	{
		private PostManager postManager;
		private NGNotifyIcon notifyIcon = null;
		private Status progressDlg = null;

		private ArrayList feedNames = new ArrayList();
		private ArrayList dispositions = new ArrayList();
		private ArrayList feedDone = new ArrayList();
		private string overallStatus = "";
		private bool retrieving = false;

		/// <summary>
		/// Raised on the UI thread whenever the progress changes.
		/// </summary>
		public event EventHandler ProgressChanged;

		public Form1(PostManager postManager)
		{
			AlternateResourceClassNames.Add("NewsProcessor");
			this.postManager = postManager;
			this.ShowInTaskbar = false;
			this.FormBorderStyle = FormBorderStyle.None;
			this.Size = new Size(1, 1);
			// the window handle ties the form to the thread that creates it
			CreateHandle();
		}

		#region Progress

		public string[] FeedNames
		{
			get { lock (feedNames) return (string[])feedNames.ToArray(typeof(string)); }
		}

		public string[] FeedDispositions
		{
			get { lock (feedNames) return (string[])dispositions.ToArray(typeof(string)); }
		}

		public bool IsFeedDone(int index)
		{
			lock (feedNames) return (bool)feedDone[index];
		}

		public string OverallStatus
		{
			get { return overallStatus; }
		}

		public bool IsRetrieving
		{
			get { return retrieving; }
		}

		public void ResetStats()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(ResetStats));
				return;
			}
			lock (feedNames)
			{
				feedNames.Clear();
				dispositions.Clear();
				feedDone.Clear();
			}
			overallStatus = "";
			retrieving = true;
			OnProgressChanged();
		}

		public void AddFeeds(string[] names)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<object>(AddFeedsObj), new object[] {names});
				return;
			}
			lock (feedNames)
			{
				foreach (string name in names)
				{
					feedNames.Add(name);
					dispositions.Add("");
					feedDone.Add(false);
				}
			}
			if (ConfigInfo.ShowProgress)
				ShowProgressDlg();
			OnProgressChanged();
		}

		private void AddFeedsObj(object names)
		{
			AddFeeds((string[])names);
		}

		/// <summary>
		/// The state text of one feed's row; index -1 is the overall state.
		/// </summary>
		public void SetFeedDisposition(int index, string text, bool done)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<object>(SetFeedDispositionObj), new object[] {new object[] {index, text, done}});
				return;
			}
			if (index < 0)
			{
				overallStatus = text;
			}
			else
			{
				lock (feedNames)
				{
					if (index >= feedNames.Count)
						return;
					dispositions[index] = text;
					feedDone[index] = done;
				}
			}
			OnProgressChanged();
		}

		private void SetFeedDispositionObj(object args)
		{
			object[] a = (object[])args;
			SetFeedDisposition((int)a[0], (string)a[1], (bool)a[2]);
		}

		public void RetrieveComplete()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(RetrieveComplete));
				return;
			}
			try
			{
				// folders the retrieve renamed to make room for a subscription's folder
				postManager.ForceFolderRenames();
			}
			catch (Exception e)
			{
				Logger.Log(Logger.Level.ERROR, "Form1.RetrieveComplete: {0}", e);
			}
			retrieving = false;
			overallStatus = _S("RetrieveComplete");
			OnProgressChanged();
		}

		public void ShowProgressDlg()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(ShowProgressDlg));
				return;
			}
			if (progressDlg == null || progressDlg.IsDisposed)
				progressDlg = new Status();
			progressDlg.Show();
			progressDlg.Activate();
		}

		private void OnProgressChanged()
		{
			if (ProgressChanged != null)
				ProgressChanged(this, EventArgs.Empty);
		}

		#endregion

		#region Busy icon

		public void ShowBusyIcon(bool busy)
		{
			ShowBusyIcon(busy, 0);
		}

		/// <summary>
		/// Shows the busy icon while retrieving; when done, a balloon tells the number of new posts
		/// (ConfigInfo.ShowNewMessageNotification) before the icon goes.
		/// </summary>
		public void ShowBusyIcon(bool busy, int newPosts)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<object>(ShowBusyIconObj), new object[] {new object[] {busy, newPosts}});
				return;
			}
			if (busy)
			{
				if (notifyIcon == null)
				{
					notifyIcon = new NGNotifyIcon();
					notifyIcon.Init();
					notifyIcon.InitStatusCallback(new EventHandler(OnShowStatus));
					notifyIcon.InitUserClickCallback(new EventHandler(OnShowStatus));
					// placeholder art
					notifyIcon.Icon = SystemIcons.Application;
					notifyIcon.PostInit();
				}
				notifyIcon.Text = Connect.APP_NAME + " - " + _S("Retrieving");
				notifyIcon.Visible = true;
			}
			else if (notifyIcon != null && notifyIcon.Visible)
			{
				if (newPosts > 0 && ConfigInfo.ShowNewMessageNotification)
				{
					string text = (newPosts == 1) ? _S("NewPosts1") : _S("NewPostsMany", newPosts);
					notifyIcon.ShowBalloonAndHide(NGNotifyIcon.BalloonIcon.Info, text, Connect.APP_NAME, 10000);
				}
				else
				{
					notifyIcon.Visible = false;
				}
			}
		}

		private void ShowBusyIconObj(object args)
		{
			object[] a = (object[])args;
			ShowBusyIcon((bool)a[0], (int)a[1]);
		}

		private void OnShowStatus(object sender, EventArgs e)
		{
			ShowProgressDlg();
		}

		#endregion

		#region Outlook work

		/// <summary>
		/// Puts the items into the subscription's folder (found or created by name) and returns
		/// the folder's EntryID. When the fast add mode fails, it is turned off and the items are
		/// added again.
		/// </summary>
		public string AddItems(string folderName, string localFolderEID, PostItemInfo[] items, ExtensionManager ext,
			int siteIndex, string disposition, int subscriptionId, bool autoFolderName)
		{
			if (InvokeRequired)
			{
				return (string)Invoke(new Func<object>(delegate {
					return AddItems(folderName, localFolderEID, items, ext, siteIndex, disposition, subscriptionId, autoFolderName);
				}));
			}
			string folderEID = postManager.GetFolderEID(folderName, subscriptionId, autoFolderName);
			try
			{
				postManager.AddItems(folderEID, items, ext);
			}
			catch (PostManagerFastAddException)
			{
				Logger.Log(Logger.Level.WARN, "Form1.AddItems: fast add mode failed, adding again without it");
				ConfigInfo.UseFastAddMode = false;
				postManager.AddItems(folderEID, items, ext);
			}
			SetFeedDisposition(siteIndex, disposition, true);
			return folderEID;
		}

		public void SyncItemStates(ArrayList states)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<object>(SyncItemStatesObj), new object[] {states});
				return;
			}
			postManager.SyncItemStates(states);
		}

		private void SyncItemStatesObj(object states)
		{
			SyncItemStates((ArrayList)states);
		}

		/// <summary>
		/// Brings the folders in line with the online folders, then has the folder monitor look
		/// for folders the user changed while nobody watched.
		/// </summary>
		public void SyncFolders()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(SyncFolders));
				return;
			}
			postManager.SyncFolders();
			postManager.FindLostFolders();
		}

		public void UpdateItemsInCurrentFolder()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(UpdateItemsInCurrentFolder));
				return;
			}
			postManager.UpdateItemsInCurrentFolder();
		}

		/// <summary>
		/// Asks the user whether a feed that redirects is to be kept under its new address.
		/// </summary>
		public bool OKToMoveSubscription(string title, string url, string redirectUrl, string redirectingServer)
		{
			if (InvokeRequired)
			{
				return (bool)Invoke(new Func<object>(delegate {
					return OKToMoveSubscription(title, url, redirectUrl, redirectingServer);
				}));
			}
			return MsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question, "OKToMoveSubscription",
				title, url, redirectUrl, redirectingServer) == DialogResult.Yes;
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (notifyIcon != null)
				{
					notifyIcon.Visible = false;
					notifyIcon.Dispose();
					notifyIcon = null;
				}
				if (progressDlg != null)
				{
					progressDlg.Dispose();
					progressDlg = null;
				}
			}
			base.Dispose(disposing);
		}
	}
}
