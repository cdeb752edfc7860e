using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

namespace GarbeBex.FeedWizard
{
	/// <summary>
	/// Shows how many newsgroups have come in while a news server's group list downloads, with a
	/// Cancel button. The download runs on a thread of its own over the connection the caller
	/// opened (and logged into); the dialog closes when it ends.
	/// </summary>
	public class GroupDownloadStatus : GlobalizedForm
	{
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.ProgressBar progress;
		private System.Windows.Forms.Button btnCancel;

		private NNTP nntp;
		private ArrayList groups = null;
		private Exception error = null;

		private GroupDownloadStatus(NNTP nntp)
		{
			this.nntp = nntp;
			InitializeComponent();
		}

		/// <summary>
		/// Downloads the group list of the server nntp is connected to. Returns the group names,
		/// or null when the user cancelled; a failed download throws here, on the caller's thread.
		/// </summary>
		public static ArrayList GetGroups(IWin32Window owner, NNTP nntp)
		{
			using (GroupDownloadStatus dlg = new GroupDownloadStatus(nntp))
			{
				dlg.ShowDialog(owner);
				if (dlg.error != null)
					throw dlg.error;
				return dlg.groups;
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblStatus = new System.Windows.Forms.Label();
			this.progress = new System.Windows.Forms.ProgressBar();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new System.Drawing.Point(12, 12);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(310, 16);
			this.lblStatus.TabIndex = 0;
			this.lblStatus.Text = "[lblStatus]";
			// 
			// progress
			// 
			this.progress.Location = new System.Drawing.Point(12, 34);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(310, 16);
			this.progress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progress.TabIndex = 1;
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(246, 60);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(76, 23);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "[btnCancel]";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// GroupDownloadStatus
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(334, 95);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnCancel,
																		  this.progress,
																		  this.lblStatus});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GroupDownloadStatus";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "[Title]";
			this.ResumeLayout(false);
		}
		#endregion

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			lblStatus.Text = _S("Downloading", 0);
			Thread thread = new Thread(new ThreadStart(Download));
			thread.IsBackground = true;
			thread.Start();
		}

		private void Download()
		{
			try
			{
				groups = nntp.GetNewsgroups(new NNTP.GroupProgress(OnProgress));
			}
			catch (Exception ex)
			{
				error = ex;
			}
			BeginInvoke(new MethodInvoker(Close));
		}

		// Called on the download thread every hundred groups.
		private void OnProgress(int numGroups)
		{
			BeginInvoke(new MethodInvoker(delegate { lblStatus.Text = _S("Downloading", numGroups); }));
		}

		/// <summary>
		/// Asks the download to stop; it ends at the next group line and the dialog closes then.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			btnCancel.Enabled = false;
			nntp.AbortDownloadGroups();
		}
	}
}
