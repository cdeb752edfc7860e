using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using Syndication.Extensibility;

namespace GarbeBex
{
	/// <summary>
	/// Shows which item goes to which plug-in while the plug-in posts it. The plug-in gets the
	/// item once the dialog is shown, so its own editor opens over this dialog. An exception from
	/// the plug-in closes the dialog and is thrown again from ShowDialog.
	/// </summary>
	public class PostingStatus : GlobalizedForm
	{
		private System.Windows.Forms.Label lblStatus;

		private XmlDocument rss = null;
		private IBlogExtension plugIn = null;
		private bool edited = false;
		private Exception error = null;

		public PostingStatus()
		{
			InitializeComponent();
		}

		public XmlDocument Rss
		{
			get { return rss; }
			set { rss = value; }
		}

		public IBlogExtension PlugIn
		{
			get { return plugIn; }
			set { plugIn = value; }
		}

		/// <summary>
		/// True when the user has already edited the item, so the plug-in posts it as it is.
		/// </summary>
		public bool Edited
		{
			get { return edited; }
			set { edited = value; }
		}

		private void InitializeComponent()
		{
			this.lblStatus = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// PostingStatus
			// 
			this.ClientSize = new System.Drawing.Size(360, 80);
			this.Controls.Add(this.lblStatus);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PostingStatus";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Post to Weblog";
			this.ResumeLayout(false);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			BeginInvoke(new MethodInvoker(PostItem));
		}

		private void PostItem()
		{
			try
			{
				XmlNode title = rss.SelectSingleNode("/rss/channel/item/title");
				lblStatus.Text = _S("Posting", title != null ? title.InnerText : "", plugIn.DisplayName);
				lblStatus.Refresh();
				plugIn.BlogItem(rss, edited);
				DialogResult = DialogResult.OK;
			}
			catch (Exception ex)
			{
				error = ex;
				DialogResult = DialogResult.Abort;
			}
		}

		public new DialogResult ShowDialog()
		{
			error = null;
			DialogResult result = base.ShowDialog();
			if (error != null)
				throw error;
			return result;
		}
	}
}
