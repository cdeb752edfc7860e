/*
 * Shows the feeds, their states and the overall status of the retrieve kept by Connect.SyncForm,
 * and hides instead of closing. Each time the dialog becomes visible, it moves its ProgressChanged
 * handler to the current SyncForm if that changed, then redraws. Progress events from other
 * threads are marshalled to the UI thread with BeginInvoke. Stop calls
 * NewsProcessor.CancelRetrieve, and Dispose unhooks the handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// The status dialog: the feeds of the current (or last) retrieve with the state of each, the
	/// overall state, and Stop to cancel the retrieve. It shows the progress Connect.SyncForm
	/// keeps. Closing only hides it.
	/// </summary>
	public class Status : GlobalizedForm
	{
		private ListView lvFeeds;
		private ColumnHeader colFeed;
		private ColumnHeader colStatus;
		private Label lblStatus;
		private Button btnStop;
		private Button btnClose;
		private Form1 source = null;

		public Status()
		{
			InitializeComponent();
			GlobalizeControl(colFeed, "colFeed");
			GlobalizeControl(colStatus, "colStatus");
		}

		private void InitializeComponent()
		{
			this.lvFeeds = new ListView();
			this.colFeed = new ColumnHeader();
			this.colStatus = new ColumnHeader();
			this.lblStatus = new Label();
			this.btnStop = new Button();
			this.btnClose = new Button();
			this.SuspendLayout();

			this.lvFeeds.Name = "lvFeeds";
			this.lvFeeds.View = View.Details;
			this.lvFeeds.FullRowSelect = true;
			this.lvFeeds.Columns.AddRange(new ColumnHeader[] {this.colFeed, this.colStatus});
			this.lvFeeds.Location = new Point(8, 8);
			this.lvFeeds.Size = new Size(416, 200);
			this.lvFeeds.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.colFeed.Text = "Feed";
			this.colFeed.Width = 220;
			this.colStatus.Text = "Status";
			this.colStatus.Width = 170;

			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Location = new Point(8, 216);
			this.lblStatus.Size = new Size(416, 20);
			this.lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.lblStatus.Text = "";

			this.btnStop.Name = "btnStop";
			this.btnStop.Location = new Point(268, 240);
			this.btnStop.Size = new Size(75, 23);
			this.btnStop.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnStop.Text = "Stop";
			this.btnStop.Click += new EventHandler(this.btnStop_Click);

			this.btnClose.Name = "btnClose";
			this.btnClose.Location = new Point(349, 240);
			this.btnClose.Size = new Size(75, 23);
			this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new EventHandler(this.btnClose_Click);

			this.ClientSize = new Size(432, 271);
			this.Controls.AddRange(new Control[] {this.lvFeeds, this.lblStatus, this.btnStop, this.btnClose});
			this.CancelButton = this.btnClose;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Name = "Status";
			this.Text = "Status";
			this.VisibleChanged += new EventHandler(this.Status_VisibleChanged);
			this.ResumeLayout(false);
		}

		private void Status_VisibleChanged(object sender, EventArgs e)
		{
			if (Visible)
			{
				// The handler moves only when SyncForm changed, so it is never added twice to the
				// same form.
				if (source != Connect.SyncForm)
				{
					if (source != null)
						source.ProgressChanged -= new EventHandler(OnProgressChanged);
					source = Connect.SyncForm;
					if (source != null)
						source.ProgressChanged += new EventHandler(OnProgressChanged);
				}
				RefreshProgress();
			}
		}

		/// <summary>
		/// On the UI thread a hidden dialog is not redrawn; VisibleChanged redraws it when it is
		/// shown again.
		/// </summary>
		private void OnProgressChanged(object sender, EventArgs e)
		{
			// the progress changes on the thread of Connect.SyncForm
			if (InvokeRequired)
				BeginInvoke(new MethodInvoker(RefreshProgress));
			else if (Visible)
				RefreshProgress();
		}

		private void RefreshProgress()
		{
			if (source == null || IsDisposed)
				return;
			string[] names = source.FeedNames;
			string[] states = source.FeedDispositions;
			lvFeeds.BeginUpdate();
			// Rows are rebuilt only when the feed count changes, for example from 3 to 4;
			// otherwise the existing rows are relabelled in place.
			if (lvFeeds.Items.Count != names.Length)
			{
				lvFeeds.Items.Clear();
				foreach (string name in names)
				{
					lvFeeds.Items.Add(new ListViewItem(new string[] {name, ""}));
				}
			}
			// Both bounds are checked, so a states array shorter than names leaves the extra rows'
			// status unchanged.
			for (int i = 0; i < names.Length && i < states.Length; i++)
			{
				lvFeeds.Items[i].Text = names[i];
				lvFeeds.Items[i].SubItems[1].Text = states[i];
			}
			lvFeeds.EndUpdate();
			lblStatus.Text = source.OverallStatus;
			btnStop.Enabled = source.IsRetrieving;
		}

		private void btnStop_Click(object sender, EventArgs e)
		{
			NewsProcessor.CancelRetrieve();
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			Hide();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// the dialog is kept for the next time
			e.Cancel = true;
			Hide();
			base.OnClosing(e);
		}

		protected override void Dispose(bool disposing)
		{
			// Unhooking here keeps SyncForm's event from still referring to this disposed dialog.
			if (disposing && source != null)
			{
				source.ProgressChanged -= new EventHandler(OnProgressChanged);
				source = null;
			}
			base.Dispose(disposing);
		}
	}
}
