using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GarbeBex.Aggregator;
using GarbeBex.SyncWizard;
using GarbeBex.Util;
using GarbeBex.WizardBase;

namespace GarbeBex.WelcomeWizard
{
	/// <summary>
	/// The last page: it sums up the plan, and Finish does the work - the news folder is stored
	/// and, when this computer was named for sync, sync is turned on and the subscriptions are
	/// combined with the account's as chosen.
	/// </summary>
	public class WWWorkingPage : WelcomeWizardIntPage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblPlan;
		private System.ComponentModel.IContainer components = null;

		public WWWorkingPage()
		{
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.lblPlan = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// titleLabel
			// 
			this.titleLabel.Text = "[titleLabel]";
			// 
			// subtitleLabel
			// 
			this.subtitleLabel.Text = "[subtitleLabel]";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(48, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(432, 40);
			this.label1.TabIndex = 5;
			this.label1.Text = "[label1]";
			// 
			// lblPlan
			// 
			this.lblPlan.Location = new System.Drawing.Point(48, 120);
			this.lblPlan.Name = "lblPlan";
			this.lblPlan.Size = new System.Drawing.Size(432, 80);
			this.lblPlan.TabIndex = 6;
			// 
			// WWWorkingPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.lblPlan,
				this.label1,
				this.headerPicture,
				this.subtitleLabel,
				this.titleLabel,
				this.headerSeparator,
				this.headerPanel});
			this.Name = "WWWorkingPage";
			this.ResumeLayout(false);
		}
		#endregion

		private WelcomeWizardInternalData InternalData
		{
			get { return (Wizard as WelcomeWizardForm).InternalData; }
		}

		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			if (InternalData.MachineName == null)
				lblPlan.Text = _S("NoSync");
			else
				lblPlan.Text = _S("SyncPlan", InternalData.MachineName, _S("Mode" + InternalData.Mode));

			Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Finish);
			return true;
		}

		/// <summary>
		/// Back returns to the page this one was reached from.
		/// </summary>
		protected internal override string OnWizardBack()
		{
			return Wizard.GetPreviousPageName();
		}

		/// <summary>
		/// A failed sync is shown and keeps the wizard open; nothing else can fail here.
		/// </summary>
		protected internal override bool OnWizardFinish()
		{
			WelcomeWizardForm form = (WelcomeWizardForm)Wizard;
			ConfigInfo.NewsFolderStoreID = form.NewsFolderStoreId;
			ConfigInfo.NewsFolderEntryID = form.NewsFolderEntryId;
			Logger.Info("WWWorkingPage: news folder {0}", form.NewsFolderEntryId);

			if (InternalData.MachineName == null)
				return true;

			Cursor.Current = Cursors.WaitCursor;
			try
			{
				ConfigInfo.NORLAZASyncSubscriptions = true;
				InternalData.News.DoManualSync(ToManualSyncMode(InternalData.Mode), false, false);
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.Level.ERROR, "WWWorkingPage: sync failed", ex);
				ConfigInfo.NORLAZASyncSubscriptions = false;
				MsgBox(MessageBoxIcon.Error, "SyncFailed", ex.Message);
				return false;
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		private static SyncManager.ManualSyncMode ToManualSyncMode(SyncWizardMode mode)
		{
			switch (mode)
			{
				case SyncWizardMode.ReplaceLocal:
					return SyncManager.ManualSyncMode.ReplaceLocalWithOnline;
				case SyncWizardMode.ReplaceOnline:
					return SyncManager.ManualSyncMode.ReplaceOnlineWithLocal;
				default:
					return SyncManager.ManualSyncMode.Merge;
			}
		}
	}
}
